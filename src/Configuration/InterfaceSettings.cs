/*
 * Defines the mod's interface options as BepInEx config entries, each held in a read-only field
 * that the constructor sets once. The constructor first builds the feature settings. It then binds
 * every interface entry, grouping anchored panels into HudPlacement objects that carry Position,
 * MarginX and MarginY. After binding, it copies values from flat keys left over in the "HUD"
 * section. Last, it steps a stored LayoutVersion from its current value up to 13. Each step
 * rewrites a value only while it still equals an earlier default, so values a player chose are
 * left alone.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Ironbound.Configuration
{
    /// <summary>
    /// Has no state beyond the entries bound in its constructor. The fields are readonly, so a
    /// caller reads a setting through its .Value and never swaps the entry.
    /// </summary>
    internal sealed class InterfaceSettings
    {
        /// <summary>
        /// The section names below are built by concatenation, so VitalsSection is "HUD.Vitals" and
        /// MinimapSection is "HUD.Minimap". Renaming HudSection therefore moves all four
        /// subsections and the LayoutVersion key.
        /// </summary>
        internal const string HudSection = "HUD";
        internal const string VitalsSection = HudSection + ".Vitals";
        internal const string StatusSection = HudSection + ".Status";
        internal const string KeysSection = HudSection + ".Keys";
        internal const string MinimapSection = HudSection + ".Minimap";

        internal readonly ConfigEntry<KeyboardShortcut> WindowKey;
        internal readonly ConfigEntry<InputManager.GamepadButton> WindowGamepad;
        internal readonly ConfigEntry<float> Scale;
        internal readonly ConfigEntry<float> ScrollSpeed;
        internal readonly ConfigEntry<FrameEdges> Edges;
        internal readonly ConfigEntry<bool> FollowSystemScroll;
        internal readonly ConfigEntry<HudStyle> Hud;
        internal readonly ConfigEntry<bool> CrosshairAmmo;
        internal readonly ConfigEntry<float> HudScale;
        internal readonly ConfigEntry<bool> HudNumbers;
        internal readonly ConfigEntry<bool> HudFood;
        internal readonly ConfigEntry<bool> HudPower;
        internal readonly ConfigEntry<bool> HudStatus;
        /// <summary>
        /// A HudPlacement bundles an anchor and two margin entries under one section. The migration
        /// steps below read and reset those three entries directly.
        /// </summary>
        internal readonly HudPlacement Character;
        internal readonly HudPlacement Power;
        internal readonly HudPlacement SkillToast;
        internal readonly ConfigEntry<bool> CharacterPortrait;
        internal readonly ConfigEntry<bool> PortraitHelmet;
        internal readonly ConfigEntry<bool> Party;
        internal readonly HudPlacement Vitals;
        internal readonly HudPlacement Status;
        internal readonly ConfigEntry<bool> HudKeys;
        internal readonly HudPlacement Keys;
        internal readonly ConfigEntry<InventoryStyle> Inventory;
        internal readonly ConfigEntry<float> InventoryOpacity;
        internal readonly ConfigEntry<float> InventoryScale;
        internal readonly ConfigEntry<int> BuildColumns;
        internal readonly ConfigEntry<int> BuildRows;
        internal readonly ConfigEntry<bool> BuildOnlyAvailable;
        internal readonly ConfigEntry<bool> BuildCountNearby;
        internal readonly ConfigEntry<KeyboardShortcut> BuildPreviousCategory;
        internal readonly ConfigEntry<KeyboardShortcut> BuildNextCategory;
        internal readonly ConfigEntry<KeyboardShortcut> BuildFavoriteKey;
        internal readonly ConfigEntry<KeyboardShortcut> BuildSearchKey;
        internal readonly ConfigEntry<bool> ChestPreview;
        internal readonly ConfigEntry<float> ChestPreviewX;
        internal readonly ConfigEntry<float> ChestPreviewY;
        internal readonly ConfigEntry<float> ChestPreviewScale;
        internal readonly ConfigEntry<int> ChestPreviewColumns;
        internal readonly ConfigEntry<bool> ActionBar;
        internal readonly ConfigEntry<PanelStyle> WeaponDialStyle;
        internal readonly ConfigEntry<float> ActionBarScale;
        internal readonly ConfigEntry<float> ActionBarX;
        internal readonly ConfigEntry<float> ActionBarBottom;
        internal readonly ConfigEntry<float> ActionBarSpacing;
        internal readonly ConfigEntry<float> ActionBarPaddingX;
        internal readonly ConfigEntry<float> ActionBarPaddingY;
        internal readonly ConfigEntry<bool> ProvisionBar;
        internal readonly ConfigEntry<ProvisionPlacement> VanillaProvisionPlacement;
        internal readonly ConfigEntry<bool> MinimapInfo;
        internal readonly ConfigEntry<bool> TamedAnimalDots;
        internal readonly ConfigEntry<bool> Clock24h;
        internal readonly ConfigEntry<PanelStyle> MinimapStyle;
        internal readonly ConfigEntry<bool> ChestSearchMapMarker;
        internal readonly ConfigEntry<PanelStyle> NotificationStyle;
        internal readonly ConfigEntry<PanelStyle> CompendiumStyle;
        internal readonly ConfigEntry<PanelStyle> SkillsStyle;
        internal readonly ConfigEntry<PanelStyle> TrophiesStyle;
        internal readonly ConfigEntry<PanelStyle> AchievementsStyle;
        internal readonly ConfigEntry<PanelStyle> CraftingStyle;
        internal readonly HudPlacement Notifications;
        internal readonly ConfigEntry<bool> Compass;
        internal readonly ConfigEntry<bool> CompassHome;
        internal readonly ConfigEntry<bool> CompassPortals;
        internal readonly ConfigEntry<bool> CompassShips;
        internal readonly ConfigEntry<bool> CompassPlayers;
        internal readonly ConfigEntry<float> CompassPortalRange;
        /// <summary>
        /// These two backdrop entries and the two opacity entries below are filled by
        /// deconstructing the tuples that Backdrop returns. They are bound only so that stored
        /// values persist.
        /// </summary>
        internal readonly ConfigEntry<HudBackground> CompassBackground;
        internal readonly ConfigEntry<HudBackground> MinimapBackground;
        internal readonly ConfigEntry<float> CompassBackgroundOpacity;
        internal readonly ConfigEntry<float> MinimapBackgroundOpacity;

        /// <summary>
        /// Built first in the constructor, before any interface entry is bound.
        /// </summary>
        internal readonly FeatureSettings Features;

        internal InterfaceSettings(ConfigFile config)
        {
            // Runs before the interface bindings, so any entries it binds exist in the same
            // ConfigFile first.
            Features = new FeatureSettings(config);

            WeaponDialStyle = config.Bind("HUD.WeaponDial", "Style", PanelStyle.FollowHud,
                "Ironbound: obsidian and crimson with a gold halo. Vanilla: dark glass with Valheim's orange " +
                "highlight and font. FollowHud matches the HUD style.");
            ActionBar = config.Bind("HUD.Hotbar", "Enabled", true,
                "Use the Ironbound action-bar panel while the Ironbound HUD is selected. Vanilla HUD keeps the " +
                "original hotbar.");
            // AcceptableValueRange makes BepInEx clamp the value into the range, so a file value
            // of 3 loads as 1.5 here.
            ActionBarScale = config.Bind("HUD.Hotbar", "Scale", 1f,
                new ConfigDescription("Size of the action-bar panel.", new AcceptableValueRange<float>(0.5f, 1.5f)));
            ActionBarX = config.Bind("HUD.Hotbar", "OffsetX", 0f,
                new ConfigDescription("Horizontal offset from bottom centre, in HUD pixels.", new AcceptableValueRange<float>(-1000f, 1000f)));
            ActionBarBottom = config.Bind("HUD.Hotbar", "BottomMargin", 24f,
                new ConfigDescription("Distance above the bottom edge, in HUD pixels.", new AcceptableValueRange<float>(0f, 1000f)));
            // The default of 4 is also the value that layout step 4 writes over a stored 7.
            ActionBarSpacing = config.Bind("HUD.Hotbar", "SlotSpacing", 4f,
                new ConfigDescription("Space between hotbar slots, in unscaled HUD pixels.", new AcceptableValueRange<float>(0f, 30f)));
            ActionBarPaddingX = config.Bind("HUD.Hotbar", "HorizontalPadding", 8f,
                new ConfigDescription("Inner left and right margins of the hotbar background, in unscaled HUD pixels.", new AcceptableValueRange<float>(2f, 40f)));
            ActionBarPaddingY = config.Bind("HUD.Hotbar", "VerticalPadding", 10f,
                new ConfigDescription("Inner top and bottom margins of the hotbar background. Allows room for the raised equipped slot.", new AcceptableValueRange<float>(6f, 24f)));
            ChestPreview = config.Bind("HUD.ChestPreview", "Enabled", true,
                "Show a read-only item grid when aiming at an accessible chest within normal interaction range.");
            ChestPreviewX = config.Bind("HUD.ChestPreview", "OffsetX", 80f,
                new ConfigDescription("Horizontal offset from screen centre; positive moves right, in HUD pixels. With the Ironbound HUD the action prompt (\"[E] Open\") shares this left edge.", new AcceptableValueRange<float>(-2000f, 2000f)));
            ChestPreviewY = config.Bind("HUD.ChestPreview", "OffsetY", 80f,
                new ConfigDescription("Vertical offset from screen centre; positive moves down, in HUD pixels.", new AcceptableValueRange<float>(-1200f, 1200f)));
            ChestPreviewScale = config.Bind("HUD.ChestPreview", "Scale", 1f,
                new ConfigDescription("Size of the compact chest preview.", new AcceptableValueRange<float>(0.5f, 2f)));
            ChestPreviewColumns = config.Bind("HUD.ChestPreview", "Columns", 6,
                new ConfigDescription("Item columns in the compact preview. Empty inventory slots are omitted.", new AcceptableValueRange<int>(1, 12)));
            // The default shortcut is F10 with no modifiers, and the player can rebind it in the
            // file.
            WindowKey = config.Bind("HUD.Window", "ConfigWindowKey",
                new KeyboardShortcut(KeyCode.F10),
                "Open or close the Ironbound configuration window.");
            // Defaults to None, which the description ties to leaving controller input untouched.
            WindowGamepad = config.Bind("HUD.Window", "GamepadButton", InputManager.GamepadButton.None,
                "Optional controller button to toggle settings. None leaves controller input unchanged. " +
                "Choose a button not used by your other mods.");
            Scale = config.Bind("HUD.Window", "Scale", 1f,
                new ConfigDescription("Size of Ironbound windows relative to a 1080p screen.", new AcceptableValueRange<float>(0.75f, 1.5f)));
            Edges = config.Bind("HUD.Window", "FrameEdges", FrameEdges.Solid,
                "Edges of Ironbound's frames, bars, slots and buttons: Solid (clean square edges) or Chipped " +
                "(worn, jagged metal).");
            // When this is on, the description says ScrollSpeed below is used only when no Windows
            // setting exists.
            FollowSystemScroll = config.Bind("HUD.Window", "FollowWindowsScroll", true,
                "Scroll lists as far per mouse-wheel notch as Windows does (Mouse settings: lines to scroll each time). Off, or when there is no Windows setting, ScrollSpeed is used.");
            ScrollSpeed = config.Bind("HUD.Window", "ScrollSpeed", 3f,
                new ConfigDescription("How far one mouse-wheel notch scrolls Ironbound's lists (crafting, Compendium, this window), in rows of about 40 pixels. Also applies to Valheim's recipe list while the Ironbound crafting filters are on.", new AcceptableValueRange<float>(1f, 8f)));

            // Defaults to Vanilla. Many Style entries in this constructor default to FollowHud,
            // which their descriptions resolve against this choice.
            Hud = config.Bind(HudSection, "Style", HudStyle.Vanilla,
                "Vanilla keeps Valheim's HUD. Ironbound replaces health, stamina, eitr, food and status effects " +
                "with the Ironbound HUD.");
            CrosshairAmmo = config.Bind(HudSection, "CrosshairAmmo", true,
                "Show the selected arrow/bolt icon and carried count below the crosshair while a bow or crossbow " +
                "is equipped. Includes quiver stacks. Works with either HUD style; local display only.");
            HudScale = config.Bind(HudSection, "Scale", 1f,
                new ConfigDescription("Size of every part of the Ironbound HUD.", new AcceptableValueRange<float>(0.6f, 1.6f)));
            // This and the next three entries live in "HUD.Vitals" and "HUD.Status". MigrateFrom03
            // fills them from older keys of the same names stored directly under "HUD".
            HudNumbers = config.Bind(VitalsSection, "ShowNumbers", true,
                "Show current and maximum values beside the bars.");
            HudFood = config.Bind(VitalsSection, "ShowFood", true,
                "Show active foods and their remaining time beside Forsaken power.");
            HudPower = config.Bind(VitalsSection, "ShowForsakenPower", true,
                "Show your Forsaken power as the emblem beside the bars, replacing Valheim's power box.");
            // The current default is BottomCenter with margins 0 and 118. Layout steps 1 and 3
            // reset older stored defaults to this one.
            Vitals = new HudPlacement(config, VitalsSection, "health, stamina and eitr",
                ScreenAnchor.BottomCenter, 0f, 118f);
            NotificationStyle = config.Bind("HUD.Notifications", "Style", PanelStyle.FollowHud,
                "Ironbound shows animated pickup text above the vitals, recipe milestones beside the minimap and a separate feed for other messages; Vanilla keeps Valheim's. FollowHud uses the Ironbound notifications whenever the Ironbound HUD is on. Includes compact skill pills, milestone banners and outlined centre messages.");
            // Defaults to BottomLeft with margins 40 and 140. Layout step 1 resets a stored
            // MiddleLeft 40/0 to this.
            Notifications = new HudPlacement(config, "HUD.Notifications", "notifications",
                ScreenAnchor.BottomLeft, 40f, 140f);
            CraftingStyle = config.Bind("HUD.Crafting", "Style", PanelStyle.FollowHud,
                "Ironbound shows the crafting panel in Ironbound style with a search box and category filters; Vanilla keeps Valheim's. FollowHud uses the Ironbound panel whenever the Ironbound HUD is on. Crafting itself is Valheim's either way.");
            CompendiumStyle = config.Bind("HUD.Compendium", "Style", PanelStyle.FollowHud,
                "Ironbound shows the Compendium (the texts dialog: journal, Hugin's lessons, runestones) as a Ironbound screen with chapters and an art panel; Vanilla keeps Valheim's. FollowHud uses the Ironbound screen whenever the Ironbound HUD is on.");
            SkillsStyle = config.Bind("HUD.Skills", "Style", PanelStyle.FollowHud,
                "Ironbound shows the skills dialog as a Ironbound screen in the Compendium's frame (every skill with its level, the chosen one's bonus, progress and description); Vanilla keeps Valheim's. FollowHud uses the Ironbound screen whenever the Ironbound HUD is on.");
            TrophiesStyle = config.Bind("HUD.Trophies", "Style", PanelStyle.FollowHud,
                "Ironbound shows the trophies as a Ironbound screen in the Compendium's frame (every trophy in the game, the ones you have taken lit, the chosen one's lore beside them); Vanilla keeps Valheim's. FollowHud uses the Ironbound screen whenever the Ironbound HUD is on.");
            AchievementsStyle = config.Bind("HUD.Achievements", "Style", PanelStyle.FollowHud,
                "Ironbound shows the achievements as a Ironbound screen in the Compendium's frame (every badge, the unlocked ones lit, the chosen one's conditions beside them); Vanilla keeps Valheim's. FollowHud uses the Ironbound screen whenever the Ironbound HUD is on.");
            HudStatus = config.Bind(StatusSection, "Enabled", true,
                "Show buffs and debuffs in the Ironbound status strip. Off brings back Valheim's top-right list.");
            // Defaults to TopLeft with MarginX 150. Layout steps 12 and 13 both look for a TopLeft
            // anchor with this MarginX or with 0.
            Status = new HudPlacement(config, StatusSection, "status effect strip",
                ScreenAnchor.TopLeft, 150f, 72f);
            HudKeys = config.Bind(KeysSection, "Enabled", true,
                "Show the context key guide (building, combat, inventory, fishing) as a compact vertical list. Off brings back Valheim's bottom bar.");
            Keys = new HudPlacement(config, KeysSection, "key guide",
                ScreenAnchor.MiddleRight, 24f, 0f);
            Inventory = config.Bind("HUD.Inventory", "Style", InventoryStyle.FollowHud,
                "Ironbound shows the Ironbound grid and item card; Vanilla uses Valheim's wood, native slots and " +
                "tooltips with the same categories, Quick Stack and character dashboard. FollowHud uses the " +
                "Ironbound inventory whenever the Ironbound HUD is on. Clicks, Shift-split, Ctrl-move and " +
                "right-click use work as in Valheim.");
            InventoryScale = config.Bind("HUD.Inventory", "Scale", 1f,
                new ConfigDescription("Size of the Ironbound inventory and its character column, growing from the top-left into the free space before the info board and crafting panel. Vanilla uses its native size and shrinks only as needed to fit the new panels. 1 is Valheim's own size.", new AcceptableValueRange<float>(0.75f, 1.3f)));
            // The default of 0.95 is also where layout steps 6 to 9 move the value, from 0.95
            // through 0.58, 0.42 and 0.72 back to 0.95.
            InventoryOpacity = config.Bind("HUD.Inventory", "BackgroundOpacity", 0.95f,
                new ConfigDescription("Smoked-glass opacity of the Ironbound inventory, crafting, chest and character panels.", new AcceptableValueRange<float>(0.2f, 1f)));

            // The defaults of 5 columns and 4 rows are what layout step 11 writes over a stored
            // 12×6.
            BuildColumns = config.Bind("HUD.BuildMenu", "Columns", 5,
                new ConfigDescription("Number of build-piece columns in the Ironbound picker. Also adjustable below the grid.", new AcceptableValueRange<int>(4, 16)));
            BuildRows = config.Bind("HUD.BuildMenu", "Rows", 4,
                new ConfigDescription("Number of fully visible build-piece rows in the Ironbound picker. Also adjustable below the grid.", new AcceptableValueRange<int>(3, 10)));
            BuildOnlyAvailable = config.Bind("HUD.BuildMenu", "OnlyBuildable", false,
                "Show only pieces the native game currently considers buildable.");
            BuildCountNearby = config.Bind("HUD.BuildMenu", "CountNearbyChests", true,
                "Include permitted nearby building stock in preview counts. Server building-storage rules still control actual resource use.");
            BuildPreviousCategory = config.Bind("HUD.BuildMenu", "PreviousCategoryKey", new KeyboardShortcut(KeyCode.Q),
                "Previous category while the build menu is open.");
            BuildNextCategory = config.Bind("HUD.BuildMenu", "NextCategoryKey", new KeyboardShortcut(KeyCode.E),
                "Next category while the build menu is open.");
            BuildFavoriteKey = config.Bind("HUD.BuildMenu", "FavoriteKey", new KeyboardShortcut(KeyCode.F),
                "Toggle the inspected piece's native favorite while the build menu is open.");
            BuildSearchKey = config.Bind("HUD.BuildMenu", "SearchKey", new KeyboardShortcut(KeyCode.Slash),
                "Focus build-piece search. The slash character is also recognized on non-US keyboard layouts.");

            ProvisionBar = config.Bind("HUD.Provisions", "ShowInHud", true,
                "Show the carried provision shortcut row on the vanilla HUD. The Ironbound HUD shows active food beside Forsaken power.");
            VanillaProvisionPlacement = config.Bind("HUD.Provisions", "VanillaPlacement", ProvisionPlacement.BesidePower,
                "Where the provision row sits on the vanilla HUD. BesidePower: next to the Forsaken power icon, at its size. AfterHotbar: in the top row after hotbar slot 8.");
            MinimapInfo = config.Bind(MinimapSection, "Enabled", true,
                "Show the day and clock above the minimap, and the current and next weather below it (with either HUD style).");
            Clock24h = config.Bind(MinimapSection, "TwentyFourHourClock", true,
                "24-hour clock (14:30). Off: 12-hour (2:30 PM).");
            TamedAnimalDots = config.Bind(MinimapSection, "TamedAnimalDots", true,
                "Show small yellow dots for loaded, living tamed animals in explored areas. Tamed animals are shared; " +
                "Valheim does not assign a permanent player owner. Local display only; dots disappear when animals die or unload.");
            // Bound under a "QualityOfLife.NearbyChests" section rather than a HUD section, even
            // though it is held here with the interface entries.
            ChestSearchMapMarker = config.Bind("QualityOfLife.NearbyChests", "ChestSearchMarker", false,
                "Mark the selected chest-search result on the map for the existing 20-second guide. Respects fog, " +
                "access and server range limits. Local display only.");
            // The minimap's legacy backdrop pair is bound right after this, in the same
            // "HUD.Minimap" section.
            MinimapStyle = config.Bind(MinimapSection, "Style", PanelStyle.FollowHud,
                "Ironbound frames the minimap in Ironbound style (dark plate, gold rim, crimson north mark) and restyles the biome name; Vanilla keeps Valheim's frame. FollowHud uses the Ironbound frame whenever the Ironbound HUD is on.");
            (MinimapBackground, MinimapBackgroundOpacity) = Backdrop(config, MinimapSection,
                "day, clock and weather strips");
            // The compass's legacy backdrop pair follows in "HUD.Compass", so both panels use the
            // same key names under different sections.
            Compass = config.Bind("HUD.Compass", "Enabled", true,
                "Show a compass strip at the top centre of the screen (with either HUD style). It follows the camera.");
            (CompassBackground, CompassBackgroundOpacity) = Backdrop(config, "HUD.Compass", "compass");
            CompassHome = config.Bind("HUD.Compass", "ShowHome", true,
                "Mark your bed (your spawn point) on the compass, at any distance.");
            CompassPortals = config.Bind("HUD.Compass", "ShowPortals", true,
                "Mark portals on the compass, the nearest six within PortalRange.");
            CompassPortalRange = config.Bind("HUD.Compass", "PortalRange", 800f,
                new ConfigDescription("How far away (metres) a portal can be and still show on the compass.", new AcceptableValueRange<float>(100f, 5000f)));
            CompassPlayers = config.Bind("HUD.Compass", "ShowPlayers", true,
                "Mark other players on the compass with their names, only those who chose to be visible on the map.");
            CompassShips = config.Bind("HUD.Compass", "ShowShips", true,
                "Mark ships near you on the compass (not the one you are aboard).");

            CharacterPortrait = config.Bind("HUD.Character", "ShowPortrait", true,
                "Show a front-facing portrait of your character inside the rune circle. Disable to use the rune glyph.");
            PortraitHelmet = config.Bind("HUD.Character", "ShowHelmet", true,
                "Show the equipped helmet in the character portrait. Turn off to show the face and normal hair. Only affects the portrait.");
            Character = new HudPlacement(config, "HUD.Character", "character and food panel",
                ScreenAnchor.TopLeft, 40f, 34f);
            Power = new HudPlacement(config, "HUD.Power", "Forsaken power",
                ScreenAnchor.BottomLeft, 40f, 34f);
            // Defaults to BottomCenter with margins 0 and 228. Layout step 5 resets a stored
            // MiddleRight 40/-190 to this.
            SkillToast = new HudPlacement(config, "HUD.SkillToast", "skill improved toast (default docks above the health/vitals panel)",
                ScreenAnchor.BottomCenter, 0f, 228f);
            Party = config.Bind("HUD.Character", "ShowPlayers", true,
                "Show up to three players sharing their map position. Health is shown only for loaded characters; " +
                "no party membership is inferred.");

            // Must run after HudNumbers, HudFood, HudStatus, Vitals and Status are bound, because
            // its table refers to those entries. It also runs before the layout steps, so
            // placements copied from old keys are what those steps compare.
            MigrateFrom03(config);
            // Binds with a default of 0, so a file without this key runs every step below. Each
            // step ends by storing its number, so later loads skip the steps already done.
            ConfigEntry<int> layoutVersion = config.Bind(HudSection, "LayoutVersion", 0,
                "Internal layout migration version.");
            // Each block tests the version read after the previous block. This lets a file at
            // version 4 go through steps 5 to 13 in one pass, in order.
            if (layoutVersion.Value < 1)
            {
                // MigratePlacement resets a panel to its current defaults only if all three stored
                // values match the old triple exactly.
                MigratePlacement(Vitals, ScreenAnchor.BottomLeft, 40f, 40f);
                MigratePlacement(Status, ScreenAnchor.BottomRight, 40f, 40f);
                MigratePlacement(Notifications, ScreenAnchor.MiddleLeft, 40f, 0f);
                layoutVersion.Value = 1;
            }
            if (layoutVersion.Value < 2)
            {
                // This step has no value change. It only advances the version.
                layoutVersion.Value = 2;
            }
            if (layoutVersion.Value < 3)
            {
                // Catches files left at BottomCenter 0/144, including those step 1 just reset
                // while the defaults differed.
                MigratePlacement(Vitals, ScreenAnchor.BottomCenter, 0f, 144f);
                layoutVersion.Value = 3;
            }
            if (layoutVersion.Value < 4)
            {
                // Compares with ==, which works here because 7 and 4 are exactly representable
                // floats read from the file.
                if (ActionBarSpacing.Value == 7f)
                {
                    ActionBarSpacing.Value = 4f;
                }
                layoutVersion.Value = 4;
            }
            if (layoutVersion.Value < 5)
            {
                MigratePlacement(SkillToast, ScreenAnchor.MiddleRight, 40f, -190f);
                layoutVersion.Value = 5;
            }
            if (layoutVersion.Value < 6)
            {
                // Mathf.Approximately lets a float read back from text, such as 0.95, still match.
                // On a fresh file the default of 0.95 enters this chain and leaves step 9 as 0.95
                // again.
                if (Mathf.Approximately(InventoryOpacity.Value, 0.95f))
                {
                    InventoryOpacity.Value = 0.58f;
                }
                layoutVersion.Value = 6;
            }
            if (layoutVersion.Value < 7)
            {
                // This step only catches 0.58, whether written by step 6 in this same pass or
                // stored earlier.
                if (Mathf.Approximately(InventoryOpacity.Value, 0.58f))
                {
                    InventoryOpacity.Value = 0.42f;
                }
                layoutVersion.Value = 7;
            }
            if (layoutVersion.Value < 8)
            {
                if (Mathf.Approximately(InventoryOpacity.Value, 0.42f))
                {
                    InventoryOpacity.Value = 0.72f;
                }
                layoutVersion.Value = 8;
            }
            if (layoutVersion.Value < 9)
            {
                if (Mathf.Approximately(InventoryOpacity.Value, 0.72f))
                {
                    // DefaultValue is typed object, so it is cast back to float. It yields 0.95,
                    // the default passed to Bind.
                    InventoryOpacity.Value = (float)InventoryOpacity.DefaultValue;
                }
                layoutVersion.Value = 9;
            }
            if (layoutVersion.Value < 10)
            {
                // A stored 0.85 is reset to the 0.95 default. Any other value is kept.
                if (Mathf.Approximately(InventoryOpacity.Value, 0.85f))
                {
                    InventoryOpacity.Value = (float)InventoryOpacity.DefaultValue;
                }
                layoutVersion.Value = 10;
            }
            if (layoutVersion.Value < 11)
            {
                // Both values must match, so a stored 12 columns with 5 rows stays unchanged.
                if (BuildColumns.Value == 12 && BuildRows.Value == 6)
                {
                    BuildColumns.Value = 5;
                    BuildRows.Value = 4;
                }
                layoutVersion.Value = 11;
            }
            if (layoutVersion.Value < 12)
            {
                // Only a TopLeft strip with MarginX exactly 150 is changed. On a fresh file the
                // default TopLeft/150 becomes 0 here.
                if (Status.Position.Value == ScreenAnchor.TopLeft && Status.MarginX.Value == 150f)
                {
                    Status.MarginX.Value = 0f;
                }
                layoutVersion.Value = 12;
            }
            if (layoutVersion.Value < 13)
            {
                // Turns a TopLeft MarginX of 0 into 150. A fresh file therefore ends at 150 again,
                // and any file below version 13 with TopLeft/0 is also moved to 150.
                if (Status.Position.Value == ScreenAnchor.TopLeft && Status.MarginX.Value == 0f)
                {
                    Status.MarginX.Value = 150f;
                }
                layoutVersion.Value = 13;
            }
        }

        /// <summary>
        /// Gets its result by comparing the anchor and both margins with the given old values,
        /// using exact float equality. On any mismatch the placement is left as the player set it.
        /// </summary>
        private static void MigratePlacement(HudPlacement placement, ScreenAnchor old, float x, float y)
        {
            if (placement.Position.Value != old || placement.MarginX.Value != x || placement.MarginY.Value != y)
            {
                return;
            }

            // Each DefaultValue is an object and is cast back to its entry type. Those defaults
            // come from the HudPlacement constructor arguments, for example BottomCenter, 0 and
            // 118 for Vitals.
            placement.Position.Value = (ScreenAnchor)placement.Position.DefaultValue;
            placement.MarginX.Value = (float)placement.MarginX.DefaultValue;
            placement.MarginY.Value = (float)placement.MarginY.DefaultValue;
        }

        /// <summary>
        /// The two legacy backdrop entries of a panel. They no longer do anything, but stay
        /// registered so the values already in the config file are kept.
        /// </summary>
        private static (ConfigEntry<HudBackground> Background, ConfigEntry<float> Opacity) Backdrop(ConfigFile config, string section, string what)
        {
            // Each call binds the keys "Background" and "BackgroundOpacity" in the section it is
            // given, so calls for different sections never collide.
            ConfigEntry<HudBackground> background = config.Bind(section, "Background", HudBackground.None,
                "Legacy backdrop setting, retained for compatibility. HUD backdrops have been removed.");
            // The range makes BepInEx clamp the stored opacity into 0 to 1.
            ConfigEntry<float> opacity = config.Bind(section, "BackgroundOpacity", 0.5f,
                new ConfigDescription("Legacy backdrop opacity; ignored.", new AcceptableValueRange<float>(0f, 1f)));
            return (background, opacity);
        }

        /// <summary>
        /// Copies values from the flat keys under "HUD" that match no bound entry into the newer,
        /// sectioned entries. The value carries over as its stored text.
        /// </summary>
        private void MigrateFrom03(ConfigFile config)
        {
            (string Key, ConfigEntryBase Entry)[] migrations =
            {
                ("ShowNumbers", HudNumbers), ("ShowFood", HudFood), ("ShowStatusEffects", HudStatus),
                ("VitalsPosition", Vitals.Position), ("VitalsMarginX", Vitals.MarginX), ("VitalsMarginY", Vitals.MarginY),
                ("StatusPosition", Status.Position), ("StatusMarginX", Status.MarginX), ("StatusMarginY", Status.MarginY)
            };
            // Reads BepInEx's OrphanedEntries through Harmony reflection. This dictionary holds
            // text for keys found in the file that no Bind has claimed. The null-conditional and
            // the as-cast make orphans null if the property is missing or has another type.
            System.Collections.Generic.Dictionary<ConfigDefinition, string> orphans =
                AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config, null) as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
            if (orphans == null)
            {
                return;
            }

            // Keys with no orphaned value are skipped, so a file that never had the old layout
            // changes nothing here.
            foreach ((string key, ConfigEntryBase entry) in migrations)
            {
                // The lookup always uses the "HUD" section. For example, ("HUD", "ShowNumbers")
                // fills the entry bound as ("HUD.Vitals", "ShowNumbers").
                ConfigDefinition definition = new ConfigDefinition(HudSection, key);
                if (orphans.TryGetValue(definition, out string serialized))
                {
                    // SetSerializedValue parses the stored text into the entry's own type, such as
                    // bool, float or ScreenAnchor.
                    entry.SetSerializedValue(serialized);
                    // The key is removed from the orphan dictionary after copying, so it no longer
                    // counts as orphaned.
                    orphans.Remove(definition);
                }
            }
        }
    }
}
