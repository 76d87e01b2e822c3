/*
 * Connects the mod's input bindings and input blocking to Jotunn and the game's input tables.
 * Create checks the installed Jotunn version, then reads private tables of Jotunn's InputManager
 * and the game's ZInput by reflection, and throws at once if any is missing. Each Binding
 * registers a Jotunn button from its config entries and registers again whenever a setting
 * changes. Tick, called from outside, switches GUIManager.BlockInput on and off to follow the
 * modal and typing state. Dispose releases every binding and any block this instance set, and the
 * static current instance serves AllowsButton.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Ironbound.UI;

internal sealed class JotunnIntegration : IDisposable
{
    internal const string Guid = "com.jotunn.jotunn";
    internal const string MinimumVersion = "2.30.2";
    /// <summary>
    /// The instance most recently built by Create; cleared on Dispose only if it still points at
    /// that instance.
    /// </summary>
    private static JotunnIntegration current;
    private readonly BepInEx.Logging.ManualLogSource log;
    private readonly Dictionary<string, ButtonConfig> buttons;
    private readonly FieldInfo nativeButtons;
    private readonly PropertyInfo buttonAction;
    private readonly FieldInfo presentationButtons;
    private readonly PropertyInfo layoutButtonName;
    /// <summary>
    /// ownsBlock is true while a BlockInput(true) call made by this instance is assumed to be in
    /// effect.
    /// </summary>
    private bool ownsBlock, disposed;
    /// <summary>
    /// Scene in which ownsBlock was last valid; a different handle means the block no longer
    /// applies.
    /// </summary>
    private int sceneHandle;
    internal Action GuiRecreated;
    private readonly List<Binding> bindings = new();

    private JotunnIntegration(BepInEx.Logging.ManualLogSource log)
    {
        this.log = log;
        _ = InputManager.Instance;
        // Jotunn's button registry, read so Unregister can remove only the objects this mod added.
        var registry = AccessTools.Field(typeof(InputManager), "Buttons");
        buttons = registry?.GetValue(null) as Dictionary<string, ButtonConfig>
            ?? throw new NotSupportedException("Jotunn button cleanup registry changed.");
        nativeButtons = AccessTools.Field(typeof(ZInput), "m_buttons");
        buttonAction = AccessTools.Inner(typeof(ZInput), "ButtonDef").GetProperty("ButtonAction");
        presentationButtons = AccessTools.Field(typeof(ZInput), "m_presentationButtons");
        layoutButtonName = AccessTools.Inner(typeof(ZInput), "LayoutButton").GetProperty("Name");
        // Any missing member or non-dictionary field stops construction instead of failing later
        // during cleanup.
        if (nativeButtons == null || buttonAction == null || presentationButtons == null
            || layoutButtonName == null
            || !typeof(IDictionary).IsAssignableFrom(presentationButtons.FieldType)
            || !typeof(IDictionary).IsAssignableFrom(nativeButtons.FieldType))
            throw new NotSupportedException("Custom input cleanup API changed.");
        sceneHandle = SceneManager.GetActiveScene().handle;
        GUIManager.OnCustomGUIAvailable += OnGuiAvailable;
    }

    internal static void Require()
    {
        // Absent Jotunn and versions below the minimum both throw.
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out var jotunn) || jotunn.Metadata.Version < new Version(MinimumVersion))
            throw new InvalidOperationException("Ironbound requires Jotunn 2.30.2 or newer. Install it in BepInEx/plugins and restart Valheim.");
    }

    internal static JotunnIntegration Create(BepInEx.Logging.ManualLogSource log)
    {
        Require();
        var integration = new JotunnIntegration(log);
        current = integration;
        log.LogInfo("Jotunn input/UI integration enabled.");
        return integration;
    }

    internal Binding AddButton(string name, ConfigEntry<KeyboardShortcut> key, bool settingsToggle = false)
    {
        var binding = new Binding(this, name, key, settingsToggle);
        // Refresh registers the button immediately when the entry holds a key.
        bindings.Add(binding); binding.Refresh(); return binding;
    }

    internal Binding AddGamepadButton(string name, ConfigEntry<InputManager.GamepadButton> key,
        bool settingsToggle = false)
    {
        var binding = new Binding(this, name, key, settingsToggle);
        bindings.Add(binding); binding.Refresh(); return binding;
    }

    /// <summary>
    /// True when <paramref name="name"/> is a registered binding that stays active in custom GUIs.
    /// </summary>
    internal static bool AllowsButton(string name)
    {
        // Without a live instance no button passes.
        if (current == null) return false;
        foreach (var binding in current.bindings)
            if (binding.SettingsToggle && binding.Registered && binding.Name == name) return true;
        return false;
    }

    internal void Tick()
    {
        if (disposed) return;
        var scene = SceneManager.GetActiveScene();
        // After a scene change the earlier block is treated as gone, so a wanted block is set
        // again.
        if (scene.handle != sceneHandle) { ownsBlock = false; sceneHandle = scene.handle; }
        // Input is only blocked in the main scene while a modal is open or text is being typed.
        var wanted = scene.name == "main" && (UiState.ModalOpen || UiState.Typing);
        // BlockInput is called only when the wanted state changes, not every frame.
        if (wanted == ownsBlock) return;
        GUIManager.BlockInput(wanted); ownsBlock = wanted;
    }

    private void OnGuiAvailable()
    {
        // A rebuilt GUI drops the earlier block, and subscribers get a chance to rebuild their
        // parts.
        ownsBlock = false; sceneHandle = SceneManager.GetActiveScene().handle;
        GuiRecreated?.Invoke();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        GUIManager.OnCustomGUIAvailable -= OnGuiAvailable;
        GuiRecreated = null;
        try
        {
            // Each binding is cleaned up with a callback that logs failures as warnings.
            foreach (var binding in bindings)
                UiLifetime.Cleanup(binding.Dispose,
                    exception => log.LogWarning($"Input binding cleanup failed: {exception}"));
        }
        finally
        {
            bindings.Clear();
            try
            {
                // Unblocks only when this instance set the block and the scene has not changed
                // since; the finally clauses still reset ownsBlock and current if cleanup throws.
                if (ownsBlock && SceneManager.GetActiveScene().handle == sceneHandle)
                    GUIManager.BlockInput(false);
            }
            finally { ownsBlock = false; if (ReferenceEquals(current, this)) current = null; }
        }
    }

    internal sealed class Binding : IDisposable
    {
        private readonly JotunnIntegration owner;
        /// <summary>
        /// Name appends the mod suffix to this short name, and that full name is the lookup key.
        /// </summary>
        private readonly string shortName;
        private readonly ConfigEntry<KeyboardShortcut> key;
        private readonly ConfigEntry<InputManager.GamepadButton> gamepad;
        /// <summary>
        /// Non-null exactly while this binding holds a registered Jotunn button.
        /// </summary>
        private ButtonConfig config;
        private bool disposed;

        internal readonly bool SettingsToggle;

        internal Binding(JotunnIntegration owner, string name, ConfigEntry<KeyboardShortcut> key, bool settingsToggle)
        {
            this.owner = owner; shortName = name; this.key = key; SettingsToggle = settingsToggle;
            // Changing the key re-registers the button; Dispose removes this handler.
            key.SettingChanged += OnChanged;
        }

        internal Binding(JotunnIntegration owner, string name, ConfigEntry<InputManager.GamepadButton> gamepad,
            bool settingsToggle)
        {
            this.owner = owner; shortName = name; this.gamepad = gamepad; SettingsToggle = settingsToggle;
            gamepad.SettingChanged += OnChanged;
        }

        internal string Name => shortName + "!com.zentafen.ironbound";
        internal bool Registered => config != null;
        /// <summary>
        /// Registered bindings are read through ZInput; otherwise only the main key is polled
        /// directly with modifiers ignored, and gamepad-only bindings report false.
        /// </summary>
        internal bool Down => Registered ? ZInput.instance != null && ZInput.GetButtonDown(Name)
            : key != null && key.Value.MainKey != KeyCode.None && Input.GetKeyDown(key.Value.MainKey);
        internal bool Held => Registered ? ZInput.instance != null && ZInput.GetButton(Name)
            : key != null && key.Value.MainKey != KeyCode.None && Input.GetKey(key.Value.MainKey);
        private void OnChanged(object sender, EventArgs args) => Refresh();

        internal void Refresh()
        {
            if (disposed) return;
            // The old button is removed first, so a key change never leaves two registrations.
            Unregister();
            var keyCode = key?.Value.MainKey ?? KeyCode.None; var pad = gamepad?.Value ?? InputManager.GamepadButton.None;
            // With neither a key nor a gamepad button set, the binding stays unregistered.
            if (keyCode == KeyCode.None && pad == InputManager.GamepadButton.None) return;
            // Mouse buttons are not registered as bindings.
            if (keyCode >= KeyCode.Mouse0 && keyCode <= KeyCode.Mouse6) return;
            try
            {
                // A name already held by another registration throws into the catch below.
                if (owner.buttons.ContainsKey(Name)) throw new InvalidOperationException("Button name is already registered: " + Name);
                // Only settings toggles stay active in custom GUIs, which is what AllowsButton
                // checks.
                config = new ButtonConfig { Name = shortName, Key = keyCode, GamepadButton = pad,
                    ActiveInGUI = true, ActiveInCustomGUI = SettingsToggle };
                InputManager.Instance.AddButton("com.zentafen.ironbound", config);
            }
            catch (Exception exception)
            {
                // Clears any partial registration; keyboard bindings then fall back to polling the
                // key, and gamepad-only bindings do nothing.
                Unregister();
                owner.log.LogWarning($"Jotunn button registration failed{(key != null ? "; using native key: " : "; controller binding disabled: ")}{exception.Message}");
            }
        }

        /// <summary>
        /// Removes the button from Jotunn's registry and from the game's native input tables. Only the
        /// exact object this binding registered is removed.
        /// </summary>
        private void Unregister()
        {
            if (config == null) return;
            // A registry entry replaced by another object is left alone, but config is still
            // cleared below.
            if (owner.buttons.TryGetValue(Name, out var registered) && ReferenceEquals(registered, config))
            {
                owner.buttons.Remove(Name);
                if (ZInput.instance != null)
                {
                    if (owner.nativeButtons.GetValue(ZInput.instance) is IDictionary native)
                    {
                        // Removes both the keyboard entry and the Joy! entry and disposes each
                        // removed entry's action.
                        foreach (var name in new[] { Name, "Joy!" + Name })
                            if (native.Contains(name))
                            {
                                var value = native[name]; native.Remove(name);
                                (owner.buttonAction.GetValue(value) as IDisposable)?.Dispose();
                            }
                        // Presentation entries are keyed by layout objects, matched by name and
                        // copied to an array before removal so the dictionary is not changed while
                        // being enumerated.
                        if (owner.presentationButtons.GetValue(ZInput.instance) is IDictionary presentation)
                            foreach (var button in presentation.Keys.Cast<object>()
                                         .Where(layout => (string)owner.layoutButtonName.GetValue(layout) == "Joy!" + Name)
                                         .ToArray()) presentation.Remove(button);
                    }
                }
            }
            config = null;
        }

        public void Dispose()
        {
            if (disposed) return; disposed = true;
            if (key != null) key.SettingChanged -= OnChanged;
            if (gamepad != null) gamepad.SettingChanged -= OnChanged;
            Unregister();
        }
    }
}
