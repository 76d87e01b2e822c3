// Stand-in for the game's input layer ZInput: named buttons bound to keys, read once per frame from the engine's input.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The game reads its input through named buttons ("Inventory", "Use", "Jump", …), each bound to a
/// key. Buttons registered by name (and "Joy!"+name for a gamepad button with its layout entry) join
/// the same tables.
/// </summary>
public class ZInput
{
    /// <summary>The key a button listens to; disposing it unbinds the button.</summary>
    public sealed class KeyBinding : IDisposable
    {
        public KeyBinding(KeyCode key)
        {
            Key = key;
        }

        public KeyCode Key { get; private set; }

        public bool Disposed { get; private set; }

        public void Dispose() => Disposed = true;
    }

    public class ButtonDef
    {
        public ButtonDef(string name, KeyCode key)
        {
            ButtonAction = new KeyBinding(key);
        }

        public KeyBinding ButtonAction { get; }

        private bool Live => !ButtonAction.Disposed && ButtonAction.Key != KeyCode.None;

        public bool Pressed() => Live && Input.GetKey(ButtonAction.Key);

        public bool PressedDown() => Live && Input.GetKeyDown(ButtonAction.Key);

        public bool PressedUp() => Live && Input.GetKeyUp(ButtonAction.Key);
    }

    /// <summary>A gamepad button as the controller layout screen lists it.</summary>
    public class LayoutButton
    {
        public LayoutButton(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static ZInput instance;

    /// <summary>The engine's axis names read for the mouse and the right stick.</summary>
    public const string MouseXAxis = "Mouse X";
    public const string MouseYAxis = "Mouse Y";
    public const string RightStickXAxis = "JoyAxis 4";
    public const string RightStickYAxis = "JoyAxis 5";

    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    private readonly Dictionary<LayoutButton, string> m_presentationButtons = new Dictionary<LayoutButton, string>();
    private bool m_gamepadActive;

    /// <summary>Creates the input layer with the game's default bindings.</summary>
    public static void Initialize()
    {
        instance = new ZInput();
        instance.Reset();
    }

    /// <summary>Drops the input layer (the world is gone).</summary>
    public static void Shutdown()
    {
        instance = null;
    }

    /// <summary>The default bindings: movement on WASD, actions on their keys and mouse buttons, the hotbar on 1–8, the gamepad buttons.</summary>
    public void Reset()
    {
        m_buttons.Clear();
        m_presentationButtons.Clear();
        AddButton("Forward", KeyCode.W);
        AddButton("Backward", KeyCode.S);
        AddButton("Left", KeyCode.A);
        AddButton("Right", KeyCode.D);
        AddButton("Jump", KeyCode.Space);
        AddButton("Run", KeyCode.LeftShift);
        AddButton("Crouch", KeyCode.LeftControl);
        AddButton("AutoRun", KeyCode.Q);
        AddButton("Use", KeyCode.E);
        AddButton("Hide", KeyCode.R);
        AddButton("Sit", KeyCode.X);
        AddButton("GP", KeyCode.F);
        AddButton("Inventory", KeyCode.Tab);
        AddButton("Map", KeyCode.M);
        AddButton("AltPlace", KeyCode.LeftShift);
        AddButton("Attack", KeyCode.Mouse0);
        AddButton("SecondaryAttack", KeyCode.Mouse2);
        AddButton("Block", KeyCode.Mouse1);
        AddButton("BuildMenu", KeyCode.Mouse1);
        AddButton("Remove", KeyCode.Mouse2);
        for (int i = 1; i <= 8; i++) AddButton("Hotbar" + i, KeyCode.Alpha0 + i);
        AddButton("JoyButtonA", KeyCode.JoystickButton0);
        AddButton("JoyButtonB", KeyCode.JoystickButton1);
        AddButton("JoyButtonX", KeyCode.JoystickButton2);
        AddButton("JoyButtonY", KeyCode.JoystickButton3);
        AddButton("JoyLBumper", KeyCode.JoystickButton4);
        AddButton("JoyRBumper", KeyCode.JoystickButton5);
        AddButton("JoyBack", KeyCode.JoystickButton6);
        AddButton("JoyStart", KeyCode.JoystickButton7);
        AddButton("JoyLStick", KeyCode.JoystickButton8);
        AddButton("JoyRStick", KeyCode.JoystickButton9);
        AddButton("JoyLTrigger", KeyCode.JoystickButton10);
        AddButton("JoyRTrigger", KeyCode.JoystickButton11);
    }

    /// <summary>Binds a named button to a key, replacing an earlier binding of that name.</summary>
    public void AddButton(string name, KeyCode key)
    {
        if (m_buttons.TryGetValue(name, out ButtonDef old)) old.ButtonAction.Dispose();
        m_buttons[name] = new ButtonDef(name, key);
    }

    /// <summary>Binds a gamepad button as "Joy!"+name and lists it on the controller layout.</summary>
    public void AddGamepadButton(string name, KeyCode joystickButton)
    {
        string joyName = "Joy!" + name;
        AddButton(joyName, joystickButton);
        foreach (LayoutButton layout in new List<LayoutButton>(m_presentationButtons.Keys))
        {
            if (layout.Name == joyName) m_presentationButtons.Remove(layout);
        }
        m_presentationButtons[new LayoutButton(joyName)] = joystickButton.ToString();
    }

    public bool HasButton(string name) => m_buttons.ContainsKey(name);

    /// <summary>A button answers for its key under its name and for its pad button under "Joy!"+name.</summary>
    private static bool Test(string name, Func<ButtonDef, bool> test)
    {
        if (instance == null) return false;
        return instance.m_buttons.TryGetValue(name, out ButtonDef key) && test(key)
            || instance.m_buttons.TryGetValue("Joy!" + name, out ButtonDef pad) && test(pad);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Test(name, def => def.PressedDown());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Test(name, def => def.PressedUp());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Test(name, def => def.Pressed());

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);

    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);

    /// <summary>The wheel this frame (zooms the camera).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxis(MouseXAxis), Input.GetAxis(MouseYAxis));

    public static float GetJoyRightStickX() => Input.GetAxis(RightStickXAxis);

    public static float GetJoyRightStickY() => Input.GetAxis(RightStickYAxis);

    public static Vector3 pointerPosition => Input.mousePosition;

    public static bool IsGamepadActive() => instance != null && instance.m_gamepadActive;

    public static bool IsMouseActive() => !IsGamepadActive();

    public static bool IsTouchActive() => false;

    /// <summary>The key a button is bound to, as shown in hints ("Tab", "E", "1", "Mouse1"); empty when unbound.</summary>
    public string GetBoundKeyString(string name, bool emptyStringOnMissingBinding = false)
    {
        if (!m_buttons.TryGetValue(name, out ButtonDef def) || def.ButtonAction.Key == KeyCode.None)
            return emptyStringOnMissingBinding ? "" : "$menu_none";
        KeyCode key = def.ButtonAction.Key;
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return ((int)(key - KeyCode.Alpha0)).ToString();
        return key.ToString();
    }
}
