/*
 * Binds the mod's BepInEx settings and exposes them as readonly ConfigEntry fields: feature
 * toggles and hotkeys, gameplay tuning values, and placement for HUD blocks. Each class binds its
 * entries in its constructor from a ConfigFile, so entries exist only after that constructor has
 * run. FeatureSettings also rewrites provision keys still at an earlier default set.
 * GameplaySettings gives static helpers that read the instance held in Current and fall back to
 * vanilla values while it is null. HudPlacement binds one section per UI block, and its Apply
 * method turns the anchor and margins into RectTransform values.
 */
using System.Collections.Generic;
using System;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace Ironbound.Configuration
{
    /// <summary>
    /// Holds the toggles and input bindings for the quality-of-life and equipment features; every
    /// entry is bound once in the constructor, and the provision key migration runs after all six
    /// slot keys exist.
    /// </summary>
    internal sealed class FeatureSettings
    {
        internal readonly ConfigEntry<bool> WeaponDial, PlantStatus, CharacterSlots, ExtraUtilitySlots,
                                            AutoEquipOnReclaim, CraftFilters, SortKeepHotbar, ItemDelete, ItemDeleteConfirm;
        internal readonly ConfigEntry<KeyboardShortcut> WeaponDialKey;
        internal readonly ConfigEntry<InputManager.GamepadButton> WeaponDialGamepad;
        /// <summary>
        /// One entry per provision slot; the array length fixes the slot count at six, and the
        /// constructor loop fills every element.
        /// </summary>
        internal readonly ConfigEntry<KeyboardShortcut>[] ProvisionKeys = new ConfigEntry<KeyboardShortcut>[6];

        internal FeatureSettings(ConfigFile config)
        {
            WeaponDialGamepad = config.Bind("QualityOfLife.WeaponDial", "GamepadButton",
                InputManager.GamepadButton.None,
                "Optional controller button: hold to open the weapon dial, aim with the right stick, release " +
                "to select. None leaves controller input unchanged.");
            WeaponDial = config.Bind("QualityOfLife.WeaponDial", "Enabled", true,
                "Hold the dial key to lay your weapons, shields and tools around the screen's centre; move the " +
                "mouse towards one and let go to take it in hand. Let go in the middle to cancel.");
            WeaponDialKey = config.Bind("QualityOfLife.WeaponDial", "Key",
                new KeyboardShortcut(KeyCode.V),
                "Hold to open the weapon dial. V by default; the side mouse buttons work too.");
            PlantStatus = config.Bind("QualityOfLife.Plants", "ShowGrowthStatus", true,
                "Show plant growth status and estimated remaining time in the normal hover text. Uses elapsed " +
                "world seconds (not accelerated day/night hours). Works with either HUD style.");
            CharacterSlots = config.Bind("Gameplay.Equipment", "CharacterSlots", true,
                "Show the character panel beside the inventory (Ironbound or vanilla style): worn gear (head, " +
                "chest, legs, cape, utility, trinket) and six provision slots for food and meads. Items there " +
                "do not take grid slots. Off moves them back into the grid.");
            ExtraUtilitySlots = config.Bind("Gameplay.Equipment", "ExtraUtilitySlots", true,
                "Two more utility slots in the character panel. Valheim wears one utility item; items in the " +
                "extra slots add their effect too (Megingjord, wishbone, Wisplight at once). Only the first " +
                "shows on your character.");
            AutoEquipOnReclaim = config.Bind("QualityOfLife.DeathRecovery", "AutoEquipOnReclaim", true,
                "Defined and locked by the server. Immediately equip the gear worn at death when reclaiming " +
                "your own tombstone, including extra utility slots. Use takes everything directly when it fits, " +
                "counting empty character/provision slots as well as the backpack and respecting carry weight. " +
                "Take All restores marked gear into empty character slots before filling the backpack. Applies " +
                "to deaths recorded while this option is enabled; spare equipment stays in the backpack.");
            CraftFilters = config.Bind("QualityOfLife.Crafting", "VanillaFilters", true,
                "With Valheim's crafting panel, add recipe/ingredient search, category and armor filters, " +
                "sorting, quantity controls and bag/nearby material counts using native art and fonts.");
            SortKeepHotbar = config.Bind("QualityOfLife.InventorySort", "KeepHotbar", true,
                "Sorting leaves the top inventory row (the hotbar) in place and sorts the rows below it.");
            ItemDelete = config.Bind("QualityOfLife.Delete", "Enabled", true,
                "Show a Delete button in the inventory. Pick up an item (Shift-click to split off part of " +
                "a stack), then click Delete or release the item over it to destroy it. Works for your " +
                "inventory and an open chest.");
            ItemDeleteConfirm = config.Bind("QualityOfLife.Delete", "Confirm", true,
                "Ask with a small Delete / Cancel card beside the button before destroying the held item. " +
                "Off: Delete destroys it at once.");
            // Binds Slot1Key to Slot6Key; KeyCode.Alpha4 + i walks the consecutive digit key
            // codes, so slot 1 defaults to Alt+4 and slot 6 to Alt+9.
            for (int i = 0; i < ProvisionKeys.Length; ++i)
            {
                ProvisionKeys[i] = config.Bind("QualityOfLife.Provisions",
                    $"Slot{i + 1}Key",
                    new KeyboardShortcut(KeyCode.Alpha4 + i, KeyCode.LeftAlt),
                    $"Use the item in provision slot {i + 1} (eat, drink), like a hotbar key. Valheim's own " +
                    $"hotbar key does not fire with it. " +
                    "Defaults start at Alt+4 to stay clear of Better Archery's quiver keys (Alt+1-3).");
            }

            // If the file still holds the earlier Alt+1-6 defaults, replace them with the current
            // ones once. Anyone who rebinds afterwards is never overwritten.
            bool oldDefaults = true;
            // Serialized strings are compared, so every slot must still equal Alt+1 to Alt+6 in
            // order; if even one slot has a different binding, no entry is touched.
            for (int i = 0; i < ProvisionKeys.Length; ++i)
            {
                oldDefaults &= ProvisionKeys[i].Value.Serialize() ==
                               new KeyboardShortcut(KeyCode.Alpha1 + i, KeyCode.LeftAlt).Serialize();
            }

            if (oldDefaults)
            {
                // Each entry is set to its bound default (Alt+4 upward); on later loads the check
                // above no longer matches, so the reset happens only once.
                foreach (var key in ProvisionKeys) key.Value = (KeyboardShortcut)key.DefaultValue;
            }
        }
    }

    /// <summary>
    /// Holds server-side style tuning for costs, skills, Forsaken powers and harvest yield, plus
    /// static lookups and helpers that game patches can call without holding an instance.
    /// </summary>
    internal sealed class GameplaySettings
    {
        /// <summary>
        /// Static helpers read this instance; while it is null, Cooldown returns the vanilla value
        /// and Harvest uses a multiplier of 1.
        /// </summary>
        internal static GameplaySettings Current;
        internal readonly ConfigEntry<float> PowerDuration, PowerCooldown;
        internal readonly ConfigEntry<int> HarvestMultiplier, SkillLossModifier, SkillXpModifier,
                                           RunCost, AttackCost, JumpCost, EitrCost;

        internal GameplaySettings(ConfigFile config)
        {
            // Percent is a local function declared at the end of the constructor; C# allows
            // calling it before its declaration, and it captures config.
            RunCost = Percent("RunStaminaModifierPercent", "running stamina drain");
            AttackCost = Percent("AttackStaminaModifierPercent",
                                 "attack, weapon draw and weapon reload stamina costs");
            JumpCost = Percent("JumpStaminaModifierPercent", "jump stamina cost");
            EitrCost = Percent("AttackEitrModifierPercent",
                               "attack, weapon draw and weapon reload eitr costs");
            // Range -100 to 900 lets XP drop to nothing at -100 or rise to ten times normal at
            // +900.
            SkillXpModifier = config.Bind("Gameplay.Skills", "ExperienceGainModifierPercent", 0,
                new ConfigDescription("Adjust XP earned by all skills: 0 = normal, +50 = 50% more, +100 = double, -50 = half, -100 = no XP. Multiplies normal XP, including world and active buff modifiers. Does not change existing levels, the level cap, or vanilla's per-action overflow behavior.",
                    new AcceptableValueRange<int>(-100, 900)));
            SkillLossModifier = config.Bind("Gameplay.Death", "SkillLossModifierPercent", 0,
                new ConfigDescription("Adjust the normal skill-level loss on death after world difficulty modifiers: 0 = unchanged, -50 = half the loss, -100 = no loss, +100 = double. At -100, progress toward the next skill level is also preserved. Normal death protection still applies. Does not override the world's separate full skill-reset death rule.",
                    new AcceptableValueRange<int>(-100, 100)));
            PowerDuration = config.Bind("Gameplay.ForsakenPowers", "DurationMinutes", 10f,
                new ConfigDescription("Active duration of Forsaken powers, including buffs shared with nearby players. Applies on the next activation.",
                    new AcceptableValueRange<float>(0.1f, 60f)));
            PowerCooldown = config.Bind("Gameplay.ForsakenPowers", "CooldownMinutes", 15f,
                new ConfigDescription("Cooldown after activating a Forsaken power. Applies on the next activation.",
                    new AcceptableValueRange<float>(0.1f, 120f)));
            HarvestMultiplier = config.Bind("Gameplay.Harvesting", "YieldMultiplier", 1,
                new ConfigDescription("Whole-number yield multiplier for plants, crops, berries, mushrooms and beehive honey. Multiplies the normal harvest (including world resource modifiers). Normal auto-pickup and inventory limits apply. Does not multiply loose dropped items, mined resources, enemy loot or hive production speed.",
                    new AcceptableValueRange<int>(1, 10)));

            // Shared binder for the four resource cost entries: same section, default 0 and range
            // -100 to 900, with only the key and the action text in the description differing.
            ConfigEntry<int> Percent(string name, string action)
            {
                return config.Bind("Gameplay.ResourceCosts", name, 0, new ConfigDescription(
                    "Percentage adjustment to " + action + ": 0 = normal, -50 = half, -100 = no cost, " +
                    "+50 = 50% more. Normal skill/equipment/world modifiers and action requirements still apply.",
                    new AcceptableValueRange<int>(-100, 900)));
            }
        }

        /// <summary>
        /// Forsaken power status effect names stored as GetStableHashCode hashes, so membership
        /// checks compare ints instead of strings.
        /// </summary>
        internal static readonly HashSet<int> Powers = new HashSet<int>
        {
            "GP_Eikthyr".GetStableHashCode(),
            "GP_TheElder".GetStableHashCode(),
            "GP_Bonemass".GetStableHashCode(),
            "GP_Moder".GetStableHashCode(),
            "GP_Yagluth".GetStableHashCode(),
            "GP_Queen".GetStableHashCode(),
            "GP_Fader".GetStableHashCode()
        };

        /// <summary>
        /// Converts the configured minutes to seconds, e.g. 15 minutes gives 900; the vanilla
        /// argument is returned unchanged only when Current is null.
        /// </summary>
        internal static float Cooldown(float vanilla) =>
            Current != null ? Current.PowerCooldown.Value * 60f : vanilla;

        /// <summary>
        /// With multiplier 3, an amount of 4 gives 12; checked makes an int overflow throw
        /// OverflowException instead of wrapping to a negative yield.
        /// </summary>
        internal static int Harvest(int amount) => checked(amount * (Current?.HarvestMultiplier.Value ?? 1));

        /// <summary>
        /// Ordinal comparison makes the lookup case-sensitive, so names must match the prefab names
        /// exactly.
        /// </summary>
        private static readonly HashSet<string> Plants = new HashSet<string>(StringComparer.Ordinal)
        {
            // Item prefab names counted as plant harvests.
            "Raspberry", "Blueberries", "Cloudberry", "Mushroom", "MushroomYellow", "MushroomBlue",
            "MushroomJotunPuffs", "MushroomMagecap", "Carrot", "CarrotSeeds", "Turnip", "TurnipSeeds",
            "Onion", "OnionSeeds", "Barley", "Flax", "Dandelion", "Thistle", "Vineberry", "Fiddlehead"
        };

        /// <summary>
        /// A pickable counts as a plant if its m_harvestable flag is set; otherwise its item prefab
        /// must exist (Unity's bool test is false for a missing object) and its name must be in
        /// Plants.
        /// </summary>
        internal static bool IsPlant(Pickable pickable) => pickable.m_harvestable ||
            (pickable.m_itemPrefab && Plants.Contains(pickable.m_itemPrefab.name));
    }

    // Placement of a player-facing UI block: nine-box anchor plus X/Y offsets, along with the
    // legacy backdrop settings.
    internal sealed class HudPlacement
    {
        internal readonly ConfigEntry<ScreenAnchor> Position;
        internal readonly ConfigEntry<float> MarginX, MarginY;
        internal readonly ConfigEntry<HudBackground> Background;
        internal readonly ConfigEntry<float> BackgroundOpacity;

        /// <summary>
        /// Binds five entries under the given section; what is inserted into the descriptions, and
        /// both margins default to 40 and are clamped to -500 to 500.
        /// </summary>
        internal HudPlacement(ConfigFile config, string section, string what, ScreenAnchor position,
                              float marginX = 40f, float marginY = 40f)
        {
            Position = config.Bind(section, "Position", position, $"Screen position of the {what}.");
            MarginX = config.Bind(section, "MarginX", marginX,
                new ConfigDescription($"Horizontal distance of the {what} from the chosen screen edge, in pixels at 1080p. When centred horizontally, positive values move it right.",
                    new AcceptableValueRange<float>(-500f, 500f)));
            MarginY = config.Bind(section, "MarginY", marginY,
                new ConfigDescription($"Vertical distance of the {what} from the chosen screen edge, in pixels at 1080p. When centred vertically, positive values move it up.",
                    new AcceptableValueRange<float>(-500f, 500f)));
            // Bound only so the keys stay in the file; nothing shown here reads Background or
            // BackgroundOpacity.
            Background = config.Bind(section, "Background", HudBackground.None,
                "Legacy backdrop setting, retained for compatibility. HUD backdrops have been removed.");
            BackgroundOpacity = config.Bind(section, "BackgroundOpacity", 0.5f,
                new ConfigDescription("Legacy backdrop opacity; ignored.", new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>Pins the rectangle's anchors and pivot to the configured nine-box position and
        /// offsets it by the margins, measured inwards from the right and top edges.</summary>
        internal void Apply(RectTransform rect)
        {
            // For Position values 0 to 8, index % 3 picks the column (x 0, 0.5, 1) and index / 3
            // the row from the top (y 1, 0.5, 0); e.g. index 5 gives x = 1, y = 0.5, the middle of
            // the right edge.
            int index = (int)Position.Value;
            Vector2 anchor = new Vector2((index % 3) * 0.5f, 1f - (index / 3) * 0.5f);
            // Anchors and pivot share one point so the offset is measured from that corner or
            // edge; only the pivot is compared, and the assignment is skipped when it already
            // matches.
            if (rect.pivot != anchor) rect.anchorMax = rect.anchorMin = rect.pivot = anchor;
            // Margins are negated on the right (x = 1) and top (y = 1) so positive values move
            // inwards; e.g. top-right with margins 40 and 40 gives (-40, -40), while centre and
            // left or bottom use the values as they are.
            var offset = new Vector2(anchor.x == 1f ? -MarginX.Value : MarginX.Value,
                                     anchor.y == 1f ? -MarginY.Value : MarginY.Value);
            // Writes only on change, so calling Apply repeatedly leaves an already placed rect
            // untouched.
            if (rect.anchoredPosition != offset) rect.anchoredPosition = offset;
        }
    }
}
