/*
 * Loads Ironbound under BepInEx and wires its settings, server sync, mount service, Harmony
 * patches and, when a graphics device exists, every HUD panel and window. Awake binds and migrates
 * configuration, then publishes settings objects and live delegates through static hooks so
 * patched game methods can reach them without a reference to this plugin. Update ticks the network
 * and settings services and handles hotkeys. LateUpdate settles character slots and then ticks
 * each panel in a fixed order, so panels read this frame's state. OnDestroy releases everything in
 * a set order, each step on its own, and it also runs when Awake fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Ironbound.Configuration;
using Ironbound.Features.Equipment;
using Ironbound.Features.Gameplay;
using Ironbound.Features.Mounts;
using Ironbound.Features.NearbyStorage;
using Ironbound.HUD;
using Ironbound.Networking;
using Ironbound.UI;
using Ironbound.UI.Windows;
using UnityEngine;

namespace Ironbound
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInIncompatibility("com.zentafen.ragnarok")]
    [BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.VersionCheckOnly, Jotunn.Utils.VersionStrictness.Minor)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.zentafen.ironbound";
        public const string PluginName = "Ironbound";
        /// <summary>
        /// Sent to ServerConfig and the settings window, and shown in the badge and the load log.
        /// </summary>
        public const string PluginVersion = "0.5.7";
        /// <summary>The skill that mount bonds train and read.</summary>
        internal const Skills.SkillType MountSkill = ModSkills.Riding;

        /// <summary>
        /// Stays null until Initialize reaches patching, so Unpatch has nothing to undo when Awake
        /// fails earlier.
        /// </summary>
        private Harmony harmony;
        private JotunnIntegration jotunn;
        /// <summary>
        /// Like window, theme, mountClient and the panel fields down to compass, this is assigned
        /// only in BuildInterface and stays null without a graphics device; every tick and dispose
        /// reaches these through the null-conditional operator.
        /// </summary>
        private UiLocalization localization;
        private ContainerRegistry containers;
        private InterfaceSettings ui;
        private ConfigWindow window;
        private Theme theme;
        private IronboundHud hud;
        private InventoryPanel inventoryPanel;
        private InfoPanel infoPanel;
        private InventoryScale inventoryScale;
        private ChestPanel chestPanel;
        private HoverPrompt hoverPrompt;
        private CrosshairAmmo crosshairAmmo;
        private MountHudLayout mountHud;
        private CombatIndicator combatIndicator;
        private Features.QualityOfLife.ChestHoverPreview chestHoverPreview;
        private IronboundActionBar actionBar;
        private BuildTaskPanel buildTask;
        private BuildMenuPanel buildMenu;
        private Features.QualityOfLife.ChestSearch chestSearch;
        private Features.QualityOfLife.WeaponDial weaponDial;
        private Features.QualityOfLife.VanillaQuickStack vanillaQuickStack;
        private Features.QualityOfLife.VanillaChestSort vanillaChestSort;
        private VanillaCharacterPanel vanillaCharacter;
        private MinimapInfo minimapInfo;
        private MinimapSkin minimapSkin;
        private LargeMapLayer largeMapLayer;
        private TamedAnimalMarkers tamedAnimals;
        private NotificationFeed notifications;
        private PopupCommands popupCommands;
        private Compendium compendium;
        private SkillsBook skillsBook;
        private TrophiesBook trophiesBook;
        private AchievementsBook achievementsBook;
        private CraftPanel craftPanel;
        private Features.QualityOfLife.VanillaCraftFilter vanillaCraftFilter;
        private Features.QualityOfLife.VanillaProvisionBar vanillaProvisions;
        private CompassStrip compass;
        /// <summary>
        /// Created in Initialize on every run, headless or not, and ticked first in each Update.
        /// </summary>
        private ServerConfig serverConfig;
        private MountService mounts;
        private MountClient mountClient;
        private StationModifiers stationModifiers;
        private ConfigEntry<bool> showBadge;
        private ConfigEntry<string> badgeText;
        private ConfigEntry<KeyboardShortcut> reloadConfigKey;
        private ConfigEntry<KeyboardShortcut> toggleBadgeKey;
        /// <summary>
        /// Set on the first OnDestroy, so the call from a failed Awake and the engine's later call
        /// do not release anything twice.
        /// </summary>
        private bool disposed;

        private void Awake()
        {
            // Autosave is off during setup, so the many Bind calls and the migration write the
            // file once at Config.Save. The previous flag is restored in finally, even when setup
            // throws.
            bool restoreAutosave = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                // Runs before any entry is bound in Initialize.
                ConfigMigration.Upgrade(Config);
                Initialize();
                Config.Save();
            }
            catch
            {
                // Disabling the component stops Unity from calling Update, LateUpdate and OnGUI,
                // which read fields that may never have been set. OnDestroy then releases whatever
                // was built, and the exception is rethrown so the load still fails.
                enabled = false;
                OnDestroy();
                throw;
            }
            finally
            {
                Config.SaveOnConfigSet = restoreAutosave;
            }
        }

        private void Initialize()
        {
            // Called before anything is bound or hooked, so if it throws, the cleanup in Awake has
            // nothing yet to release.
            JotunnIntegration.Require();
            // The badge entries are read every frame by Update and OnGUI, so edits take effect
            // after a reload with no rebuild.
            showBadge = Config.Bind("HUD.Development", "ShowBadge", false, "Show the development status badge. F8 toggles it.");
            badgeText = Config.Bind("HUD.Development", "BadgeText", "Ironbound loaded", "Text shown in the badge. Edit this file and press F7 to test live configuration.");
            reloadConfigKey = Config.Bind("HUD.Development", "ReloadConfigKey", new KeyboardShortcut(KeyCode.F7), "Reload this plugin's configuration.");
            toggleBadgeKey = Config.Bind("HUD.Development", "ToggleBadgeKey", new KeyboardShortcut(KeyCode.F8), "Toggle the development status badge.");
            ui = new InterfaceSettings(Config);
            // These are delegates, not copied values, so each call reads the current config entry;
            // a change made in the settings window or by a reload applies on the next check
            // without rewiring.
            CharacterSlots.Enabled = () => ui.Features.CharacterSlots.Value;
            CharacterSlots.ExtraUtilityEnabled = () => ui.Features.ExtraUtilitySlots.Value;
            ProvisionKeys.Keys = ui.Features.ProvisionKeys;
            Features.QualityOfLife.PlantHoverStatus.Enabled = () => ui.Features.PlantStatus.Value;
            var gameplay = new GameplaySettings(Config);
            // Settings objects are published through static properties before the Harmony patches
            // are applied below, so no patched method runs while they are unset.
            GameplaySettings.Current = gameplay;
            var turrets = new SailingAndTurrets(Config);
            SailingAndTurrets.Current = turrets;
            stationModifiers = new StationModifiers(Config);
            StationModifiers.Current = stationModifiers;
            TombstoneRecovery.Enabled = () => ui.Features.AutoEquipOnReclaim.Value;
            // The quiver slot patch treats the slots as shown by Ironbound whenever the inventory
            // layout value for these settings is above zero.
            BetterArcheryQuiverSlotsPatch.ShownByIronbound = () => InventoryPanel.LayoutOf(ui) > 0;
            StorageRuntime.Settings = new StorageSettings(Config);
            // The registry shares the same StorageSettings instance that is published just above
            // and is synced below.
            containers = new ContainerRegistry(StorageRuntime.Settings);
            StorageRuntime.Registry = containers;
            // Built before ServerConfig because its Settings.Synced entries are added to both sync
            // lists. Station modifiers and turrets also supply their own Synced lists, so entries
            // added there need no change in this method.
            mounts = new MountService(new MountSettings(Config), Logger);
            // The first list is what the server sync covers. The second is the part of it a modded
            // server always holds, whether or not it locks the rest: storage, reclaim and mounts.
            serverConfig = new ServerConfig(Config, Logger, PluginVersion,
                new ConfigEntryBase[] { StorageRuntime.Settings.Enabled,
                    StorageRuntime.Settings.Range, ui.Features.CharacterSlots, ui.Features.ExtraUtilitySlots,
                    ui.Features.AutoEquipOnReclaim,
                    gameplay.PowerDuration, gameplay.PowerCooldown, gameplay.HarvestMultiplier,
                    gameplay.SkillLossModifier, gameplay.SkillXpModifier, gameplay.RunCost,
                    gameplay.AttackCost, gameplay.JumpCost, gameplay.EitrCost }
                .Concat(stationModifiers.Synced).Concat(turrets.Synced).Concat(mounts.Settings.Synced),
                new ConfigEntryBase[] { StorageRuntime.Settings.Enabled,
                    StorageRuntime.Settings.Range, ui.Features.AutoEquipOnReclaim }
                    .Concat(mounts.Settings.Synced));
            // GraphicsDeviceType.Null means Unity is running without rendering, as in batch mode.
            // No interface is built then, but settings, sync, mounts and patches still load.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                BuildInterface();
            }

            // A fresh GUID suffix gives each load its own Harmony id, so unpatching by that id removes only
            // this instance's patches.
            harmony = new Harmony($"{PluginGuid}.{Guid.NewGuid():N}");
            // PatchAll applies every Harmony patch class in this assembly. It runs after the
            // static hooks above and after BuildInterface, so patched methods find their settings
            // and panels already in place.
            harmony.PatchAll(typeof(Plugin).Assembly);
            // The registry and station modifiers are initialized only after patching.
            containers.Initialize();
            stationModifiers.Initialize();
            Logger.LogInfo(string.Format("Ironbound {0} loaded. {1}: settings; HUD: {2}; nearby chests range {3}m.",
                PluginVersion, ui.WindowKey.Value, ui.Hud.Value, StorageRuntime.Settings.Range.Value));
        }

        /// <summary>
        /// Creates the interface objects. Dependencies passed as lambdas, such as () =&gt;
        /// inventoryPanel.Wanted, read the field when called, so only objects passed in directly
        /// must exist before their users.
        /// </summary>
        private void BuildInterface()
        {
            localization = new UiLocalization(Info.Metadata);
            // The result may be null; GuiRecreated is hooked only after a null check, and
            // MountClient, WeaponDial and ConfigWindow receive it as is.
            jotunn = JotunnIntegration.Create(Logger);
            mountClient = new MountClient(mounts, jotunn);
            theme = new Theme();
            hud = new IronboundHud(ui, theme);
            inventoryPanel = new InventoryPanel(ui, theme);
            // A lambda rather than a value lets the scale and chest panel follow the inventory
            // panel's Wanted flag and slot size as they change.
            inventoryScale = new InventoryScale(ui, () => inventoryPanel.Wanted);
            chestPanel = new ChestPanel(ui, theme, () => inventoryPanel.Wanted, () => inventoryPanel.SlotSize);
            hoverPrompt = new HoverPrompt(ui, theme);
            crosshairAmmo = new CrosshairAmmo(ui, theme);
            mountHud = new MountHudLayout(ui, theme);
            combatIndicator = new CombatIndicator(ui, theme);
            chestHoverPreview = new Features.QualityOfLife.ChestHoverPreview(ui, theme);
            actionBar = new IronboundActionBar(ui, theme);
            buildTask = new BuildTaskPanel(ui, theme);
            buildMenu = new BuildMenuPanel(ui, theme);
            chestSearch = new Features.QualityOfLife.ChestSearch(ui, theme);
            weaponDial = new Features.QualityOfLife.WeaponDial(ui, theme, jotunn);
            infoPanel = new InfoPanel(ui, theme, () => inventoryPanel.Wanted);
            // The quick stack and the character panel take the inventory panel object itself, so
            // it must be created first.
            vanillaQuickStack = new Features.QualityOfLife.VanillaQuickStack(ui, theme, inventoryPanel);
            vanillaChestSort = new Features.QualityOfLife.VanillaChestSort(theme, () => inventoryPanel.Wanted);
            vanillaCharacter = new VanillaCharacterPanel(ui, theme, inventoryPanel);
            minimapInfo = new MinimapInfo(ui, theme);
            minimapSkin = new MinimapSkin(ui, theme);
            largeMapLayer = new LargeMapLayer();
            tamedAnimals = new TamedAnimalMarkers(ui);
            notifications = new NotificationFeed(ui, theme);
            popupCommands = new PopupCommands(notifications);
            compendium = new Compendium(ui, theme);
            skillsBook = new SkillsBook(ui, theme);
            trophiesBook = new TrophiesBook(ui, theme);
            achievementsBook = new AchievementsBook(ui, theme);
            craftPanel = new CraftPanel(ui, theme);
            vanillaCraftFilter = new Features.QualityOfLife.VanillaCraftFilter(ui, theme, () => craftPanel.Wanted);
            hud.KeysDock = () => craftPanel.Shown;
            vanillaProvisions = new Features.QualityOfLife.VanillaProvisionBar(ui, () => hud.Active);
            // Crafting filters and sorting stay on while the Ironbound craft panel is wanted, even
            // with the CraftFilters option off.
            Features.QualityOfLife.CraftFilter.Enabled = () => craftPanel.Wanted || ui.Features.CraftFilters.Value;
            Features.QualityOfLife.CraftFilter.SortEnabled = () => craftPanel.Wanted || ui.Features.CraftFilters.Value;
            Theme.ChipEdges = () => ui.Edges.Value == FrameEdges.Chipped;
            // Rows scrolled per step: with FollowSystemScroll on, the value from
            // SystemScroll.Lines() is used when it yields a float, otherwise ScrollSpeed. For
            // example, with no system value and ScrollSpeed 3, the result is 3.
            Ugui.ScrollRows = () => ui.FollowSystemScroll.Value ? SystemScroll.Lines() is float rows ? rows : ui.ScrollSpeed.Value : ui.ScrollSpeed.Value;
            compass = new CompassStrip(ui, theme);
            // ChestsInRange is passed as a method, so the window can fetch a fresh count each time
            // it draws.
            window = new ConfigWindow(Config, ui, theme, PluginVersion, ChestsInRange, jotunn);
            // Closes the settings window whenever Jotunn recreates its GUI.
            if (jotunn != null) jotunn.GuiRecreated = () => window?.SetOpen(false);
            window.AddAction("HUD", "Preview HUD", "Draws the whole Ironbound HUD on sample values over the screen, in either style. Press again to hide it.", () => hud.Preview = !hud.Preview);
            window.AddAction("HUD.Notifications", "Test notifications", "Sends a sample unlock and two small messages through Valheim, so they show in the style that is on. In a world only.", NotificationFeed.Test);
            // ZDOID.None is sent as the target, because the release works without a mount in
            // reach.
            window.AddAction("QualityOfLife.Mounts", "Release mount bond", "Release your bond without approaching the mount. Its saddle and position are preserved.", () => mounts?.Send(MountCommand.Release, ZDOID.None));
            window.AddStatus("QualityOfLife.Mounts", () => mounts.Available ? mounts.CompanionSummary : "Waiting for a Ironbound mount server, or enter a local world.");
            // Each vanilla HUD part is hidden only while the Ironbound HUD is active and, for
            // status, power and keys, its own option is on.
            VanillaHudPatch.HideVanilla = () => hud.Active;
            VanillaHudPatch.HideStatus = () => hud.Active && ui.HudStatus.Value;
            VanillaHudPatch.HidePower = () => hud.Active && ui.HudPower.Value;
            VanillaHudPatch.HideKeys = () => hud.Active && ui.HudKeys.Value;
        }

        /// <summary>
        /// Services, network and window ticks run every frame. Only the hotkeys, provision keys and
        /// badge toggle below are skipped while the settings window is open.
        /// </summary>
        private void Update()
        {
            serverConfig?.Tick();
            mounts?.Tick();
            mountClient?.Tick();
            stationModifiers?.Tick();
            window?.Update();
            chestSearch?.Update();
            weaponDial?.Update();
            jotunn?.Tick();
            if (UiState.WindowOpen) return;
            if (reloadConfigKey.Value.IsDown())
            {
                // A failed reload is logged rather than thrown, so the provision keys and badge
                // toggle after it still run this frame.
                try
                {
                    Config.Reload();
                    Logger.LogInfo("Ironbound configuration reloaded.");
                }
                catch (Exception exception)
                {
                    Logger.LogError($"Could not reload configuration: {exception}");
                }
            }

            ProvisionKeys.Update();
            // Setting the entry saves the file only if autosave was on when Awake began, since
            // Awake restored that flag.
            if (toggleBadgeKey.Value.IsDown()) showBadge.Value = !showBadge.Value;
        }

        private void OnGUI()
        {
            // The badge hides while the settings window is open, and always while the entry is
            // false.
            if (!showBadge.Value || UiState.WindowOpen)
            {
                return;
            }

            GUI.Box(new Rect(16f, 16f, 340f, 54f), $"{badgeText.Value}\nv{PluginVersion} | {ui.WindowKey.Value} settings | F6 code | F7 config");
        }

        /// <summary>
        /// Runs after every Update, so panels tick on state the services advanced this frame;
        /// character slots are settled before any panel ticks.
        /// </summary>
        private void LateUpdate()
        {
            mountClient?.LateUpdate();
            // Unity's object truth test treats a destroyed player the same as null.
            if (Player.m_localPlayer)
            {
                if (CharacterSlots.Enabled())
                {
                    // The item being dragged in the inventory GUI, or null when there is no GUI,
                    // is passed so Settle can take it into account.
                    CharacterSlots.Settle(Player.m_localPlayer, InventoryGui.instance ? SlotActions.DragItem(InventoryGui.instance) : null);
                }
                else
                {
                    // A removed layout must not leave worn gear nowhere reachable.
                    CharacterSlots.Empty(Player.m_localPlayer.GetInventory());
                }

                CharacterSlots.SyncEffects(Player.m_localPlayer);
            }
            chestSearch?.LateUpdate();
            actionBar?.Tick();
            hoverPrompt?.Tick();
            crosshairAmmo?.Tick();
            chestHoverPreview?.Tick();
            TombstoneRecovery.Tick();
            combatIndicator?.Tick();
            hud?.Tick();
            buildTask?.Tick();
            buildMenu?.Tick();
            // While the Ironbound inventory panel is wanted, the three vanilla add-ons are
            // disposed every frame before they tick. Their Tick still runs below, so each must
            // accept Tick after Dispose.
            if (inventoryPanel?.Wanted == true)
            {
                vanillaQuickStack?.Dispose();
                vanillaChestSort?.Dispose();
                vanillaCharacter?.Dispose();
            }
            // The inventory panel ticks before the info, chest and scale panels, so they read its
            // Wanted and SlotSize after its own Tick this frame.
            inventoryPanel?.Tick();
            infoPanel?.Tick();
            chestPanel?.Tick();
            vanillaQuickStack?.Tick();
            vanillaChestSort?.Tick();
            vanillaCharacter?.Tick();
            inventoryScale?.Tick();
            minimapInfo?.Tick();
            minimapSkin?.Tick();
            largeMapLayer?.Tick();
            tamedAnimals?.Tick();
            notifications?.Tick();
            popupCommands?.Tick();
            compendium?.Tick();
            skillsBook?.Tick();
            trophiesBook?.Tick();
            achievementsBook?.Tick();
            craftPanel?.Tick();
            // Ticks after the craft panel, whose Wanted flag it reads.
            vanillaCraftFilter?.Tick();
            vanillaProvisions?.Tick();
            compass?.Tick();
            mountHud?.Tick();
            jotunn?.Tick();
        }

        /// <summary>
        /// Status text for the settings window: a dash when there is no local player or registry,
        /// otherwise the number of containers the registry reports near the player, with false
        /// passed as is.
        /// </summary>
        private static string ChestsInRange()
        {
            Player player = Player.m_localPlayer;
            if (!player || StorageRuntime.Registry == null) return "—";
            return StorageRuntime.Registry.Nearby(player, false).Count.ToString();
        }

        /// <summary>
        /// Runs once, when the engine destroys the plug-in or when Awake fails. Harmony is undone
        /// early so no patch reaches a panel that is already gone; panels go before the theme and
        /// translations they draw with.
        /// </summary>
        private void OnDestroy()
        {
            if (disposed) return;
            // Every dispose helper uses the null-conditional operator, so after a failed Awake
            // only the objects that were built are released.
            disposed = true;
            Cleanup("jotunn", DisposeJotunn);
            Cleanup("harmony", Unpatch);
            Cleanup("mount client", DisposeMountClient);
            Cleanup("mounts", DisposeMounts);
            Cleanup("chest search", DisposeChestSearch);
            Cleanup("weapon dial", DisposeWeaponDial);
            Cleanup("action bar", DisposeActionBar);
            Cleanup("build task", DisposeBuildTask);
            Cleanup("build menu", DisposeBuildMenu);
            Cleanup("hover prompt", DisposeHoverPrompt);
            Cleanup("crosshair ammo", DisposeCrosshairAmmo);
            Cleanup("mount hud", DisposeMountHud);
            Cleanup("combat indicator", DisposeCombatIndicator);
            Cleanup("chest hover preview", DisposeChestHoverPreview);
            Cleanup("station modifiers", DisposeStationModifiers);
            Cleanup("server config", DisposeServerConfig);
            Cleanup("containers", DisposeContainers);
            Cleanup("window", DisposeWindow);
            Cleanup("vanilla quick stack", DisposeVanillaQuickStack);
            Cleanup("vanilla chest sort", DisposeVanillaChestSort);
            Cleanup("vanilla character", DisposeVanillaCharacter);
            Cleanup("minimap info", DisposeMinimapInfo);
            Cleanup("minimap skin", DisposeMinimapSkin);
            Cleanup("large map layer", DisposeLargeMapLayer);
            Cleanup("tamed animals", DisposeTamedAnimals);
            Cleanup("popup commands", DisposePopupCommands);
            Cleanup("notifications", DisposeNotifications);
            Cleanup("compendium", DisposeCompendium);
            Cleanup("skills book", DisposeSkillsBook);
            Cleanup("trophies book", DisposeTrophiesBook);
            Cleanup("achievements book", DisposeAchievementsBook);
            Cleanup("craft panel", DisposeCraftPanel);
            Cleanup("vanilla craft filter", DisposeVanillaCraftFilter);
            Cleanup("vanilla provisions", DisposeVanillaProvisions);
            Cleanup("compass", DisposeCompass);
            Cleanup("info panel", DisposeInfoPanel);
            Cleanup("chest panel", DisposeChestPanel);
            Cleanup("inventory scale", DisposeInventoryScale);
            // The inventory panel goes after the info, chest and scale panels and the vanilla
            // add-ons, which hold it or read it through lambdas.
            Cleanup("inventory panel", DisposeInventoryPanel);
            Cleanup("hud", DisposeHud);
            Cleanup("theme", DisposeTheme);
            Cleanup("localization", DisposeLocalization);
            // Static state kept between frames is cleared last, so a reload starts clean; the
            // slot effects are worked out again now that the patches are gone.
            Cleanup("static state", () =>
            {
                UiState.Reset();
                Features.QualityOfLife.CraftAmount.Unload();
                Features.QualityOfLife.CraftFilter.Reset();
                Features.QualityOfLife.ItemTrash.Reset();
                TombstoneRecovery.Reset();
                CharacterSlots.ClearEffects();
            });
        }

        /// <summary>
        /// Hands each release to UiLifetime.Cleanup with a handler that logs any exception under
        /// the step's name, so one failing step can be found by name in the log.
        /// </summary>
        private void Cleanup(string name, Action release)
        {
            UiLifetime.Cleanup(release, exception => Logger.LogError($"Ironbound cleanup failed ({name}): {exception}"));
        }
        private void DisposeJotunn() { jotunn?.Dispose(); }
        /// <summary>
        /// Removes only the patches made under this load's Harmony id.
        /// </summary>
        private void Unpatch() { harmony?.UnpatchAll(harmony.Id); }
        private void DisposeMountClient() { mountClient?.Dispose(); }
        private void DisposeMounts() { mounts?.Dispose(); }
        private void DisposeChestSearch() { chestSearch?.Dispose(); }
        private void DisposeWeaponDial() { weaponDial?.Dispose(); }
        private void DisposeActionBar() { actionBar?.Dispose(); }
        private void DisposeBuildTask() { buildTask?.Dispose(); }
        private void DisposeBuildMenu() { buildMenu?.Dispose(); }
        private void DisposeHoverPrompt() { hoverPrompt?.Dispose(); }
        private void DisposeCrosshairAmmo() { crosshairAmmo?.Dispose(); }
        private void DisposeMountHud() { mountHud?.Dispose(); }
        private void DisposeCombatIndicator() { combatIndicator?.Dispose(); }
        private void DisposeChestHoverPreview() { chestHoverPreview?.Dispose(); }
        private void DisposeStationModifiers() { stationModifiers?.Dispose(); }
        private void DisposeServerConfig() { serverConfig?.Dispose(); }
        private void DisposeContainers() { containers?.Dispose(); }
        private void DisposeWindow() { window?.Dispose(); }
        private void DisposeVanillaQuickStack() { vanillaQuickStack?.Dispose(); }
        private void DisposeVanillaChestSort() { vanillaChestSort?.Dispose(); }
        private void DisposeVanillaCharacter() { vanillaCharacter?.Dispose(); }
        private void DisposeMinimapInfo() { minimapInfo?.Dispose(); }
        private void DisposeMinimapSkin() { minimapSkin?.Dispose(); }
        private void DisposeLargeMapLayer() { largeMapLayer?.Dispose(); }
        private void DisposeTamedAnimals() { tamedAnimals?.Dispose(); }
        private void DisposePopupCommands() { popupCommands?.Dispose(); }
        private void DisposeNotifications() { notifications?.Dispose(); }
        private void DisposeCompendium() { compendium?.Dispose(); }
        private void DisposeSkillsBook() { skillsBook?.Dispose(); }
        private void DisposeTrophiesBook() { trophiesBook?.Dispose(); }
        private void DisposeAchievementsBook() { achievementsBook?.Dispose(); }
        private void DisposeCraftPanel() { craftPanel?.Dispose(); }
        private void DisposeVanillaCraftFilter() { vanillaCraftFilter?.Dispose(); }
        private void DisposeVanillaProvisions() { vanillaProvisions?.Dispose(); }
        private void DisposeCompass() { compass?.Dispose(); }
        private void DisposeInfoPanel() { infoPanel?.Dispose(); }
        private void DisposeChestPanel() { chestPanel?.Dispose(); }
        private void DisposeInventoryScale() { inventoryScale?.Dispose(); }
        private void DisposeInventoryPanel() { inventoryPanel?.Dispose(); }
        private void DisposeHud() { hud?.Dispose(); }
        private void DisposeTheme() { theme?.Dispose(); }
        private void DisposeLocalization() { localization?.Dispose(); }
    }
}
