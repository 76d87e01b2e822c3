/*
 * Maps saved setting locations between old section names and the current layout. Sections renames
 * whole sections, Overrides moves single keys, and hard-coded rules retire or redirect chest and
 * quick-stack keys. CanonicalSection applies these old-to-new, and WireSection runs the tables
 * backwards. Migrate rewrites a section/key map in place with them, then renames old style and
 * badge values, while Visible hides a few keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ironbound.Configuration
{
    internal static class ConfigSchema
    {
        /// <summary>
        /// Each target name appears once, so WireSection's reverse search finds a single old name.
        /// </summary>
        private static readonly Dictionary<string, string> Sections = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Interface"] = "HUD.Window",
            ["Inventory"] = "HUD.Inventory",
            ["Inventory.Crafting"] = "HUD.Crafting",
            ["Inventory.Compendium"] = "HUD.Compendium",
            ["Inventory.Skills"] = "HUD.Skills",
            ["Inventory.Trophies"] = "HUD.Trophies",
            ["Inventory.Achievements"] = "HUD.Achievements",
            ["Inventory.Provisions"] = "QualityOfLife.Provisions",
            ["Inventory.Sort"] = "QualityOfLife.InventorySort",
            ["Inventory.QuickStack"] = "QualityOfLife.QuickStack",
            ["NearbyChests"] = "QualityOfLife.NearbyChests",
            ["HUD.Plants"] = "QualityOfLife.Plants",
            ["HUD.ChestSearch"] = "QualityOfLife.ChestSearch",
            ["Server"] = "Gameplay.Server",
            ["Development"] = "HUD.Development"
        };

        /// <summary>
        /// These are checked before the section table, so Inventory/CharacterSlots goes to
        /// Gameplay.Equipment rather than HUD.Inventory.
        /// </summary>
        private static readonly (string Section, string Key, string Target)[] Overrides =
        {
            ("Inventory", "CharacterSlots", "Gameplay.Equipment"),
            ("Inventory", "ExtraUtilitySlots", "Gameplay.Equipment"),
            ("Inventory", "AutoEquipOnReclaim", "QualityOfLife.DeathRecovery"),
            ("Inventory.Crafting", "VanillaFilters", "QualityOfLife.Crafting"),
            ("Inventory.Provisions", "ShowInHud", "HUD.Provisions"),
            ("HUD.WeaponDial", "Enabled", "QualityOfLife.WeaponDial"),
            ("HUD.WeaponDial", "Key", "QualityOfLife.WeaponDial"),
            ("HUD.Minimap", "ChestSearchMarker", "QualityOfLife.NearbyChests")
        };

        /// <summary>
        /// Keys that Migrate deletes instead of moving, matched under both their old and new
        /// section names.
        /// </summary>
        private static bool RetiredChestSetting(string section, string key)
        {
            if ((section == "QualityOfLife.NearbyChests" || section == "NearbyChests" ||
                 section == "QualityOfLife.QuickStack" || section == "Inventory.QuickStack")
                && (key == "KeepWeapons" || key == "KeepConsumables" || key == "KeepTools")) return true;
            if ((section == "QualityOfLife.ChestSearch" || section == "HUD.ChestSearch")
                && (key == "Enabled" || key == "Range" || key == "PersonalRange")) return true;
            if ((section == "QualityOfLife.QuickStack" || section == "Inventory.QuickStack")
                && key == "Enabled") return true;
            return (section == "QualityOfLife.NearbyChests" || section == "NearbyChests")
                && (key == "Crafting" || key == "Building" || key == "Stations");
        }

        internal static string CanonicalSection(string section, string key)
        {
            // ChestSearch/Shortcut goes to NearbyChests, although the ChestSearch section as a
            // whole maps to QualityOfLife.ChestSearch.
            if ((section == "QualityOfLife.ChestSearch" || section == "HUD.ChestSearch")
                && key == "Shortcut") return "QualityOfLife.NearbyChests";
            // Every quick-stack key except Enabled folds into NearbyChests; Enabled is deleted by
            // RetiredChestSetting instead.
            if ((section == "QualityOfLife.QuickStack" || section == "Inventory.QuickStack")
                && key != "Enabled") return "QualityOfLife.NearbyChests";
            foreach (var item in Overrides)
                if (item.Section == section && item.Key == key) return item.Target;
            // Sections beginning QoL. keep their suffix under Gameplay., so QoL.Foo becomes
            // Gameplay.Foo.
            if (section.StartsWith("QoL.", StringComparison.Ordinal))
                return "Gameplay." + section.Substring(4);
            return Sections.TryGetValue(section, out var value) ? value : section;
        }

        /// <summary>
        /// A key-level override wins first, then the section table, then Gameplay.X back to QoL.X.
        /// Gameplay.Server therefore returns Server from the table before the prefix rule. The
        /// chest and quick-stack redirects have no inverse, so NearbyChests/Shortcut comes back
        /// under NearbyChests.
        /// </summary>
        internal static string WireSection(string section, string key)
        {
            foreach (var item in Overrides)
                if (item.Target == section && item.Key == key) return item.Section;
            foreach (var item in Sections)
                if (item.Value == section) return item.Key;
            return section.StartsWith("Gameplay.", StringComparison.Ordinal)
                ? "QoL." + section.Substring("Gameplay.".Length) : section;
        }

        internal static bool Visible(string section, string key)
        {
            // Returns false only for HUD/LayoutVersion and for Background or BackgroundOpacity
            // under the nine listed HUD sections.
            if (section == "HUD" && key == "LayoutVersion") return false;
            if (new[] { "Background", "BackgroundOpacity" }.Contains(key) && new[] {
                    "HUD.Vitals", "HUD.Status", "HUD.Keys", "HUD.Minimap",
                    "HUD.Compass", "HUD.Character", "HUD.Power",
                    "HUD.Notifications", "HUD.SkillToast"
                }.Contains(section)) return false;
            return true;
        }

        internal static void Migrate(IDictionary<(string Section, string Key), string> values)
        {
            // Iterates a snapshot so entries can be removed and added while looping. Hotbar
            // SecondRow and SwitchRowKey are dropped along with the retired chest keys.
            foreach (var item in new List<KeyValuePair<(string Section, string Key), string>>(values))
                if (RetiredChestSetting(item.Key.Section, item.Key.Key)
                    || ((item.Key.Section == "HUD.Hotbar" || item.Key.Section == "QualityOfLife.Hotbar")
                        && (item.Key.Key == "SecondRow" || item.Key.Key == "SwitchRowKey")))
                {
                    values.Remove(item.Key);
                    continue;
                }
                else
                {
                    var target = (CanonicalSection(item.Key.Section, item.Key.Key), item.Key.Key);
                    if (target != item.Key)
                    {
                        // A value already at the canonical location wins and the old entry is
                        // discarded. If two old entries map to the same empty target, whichever
                        // the loop reaches first is kept.
                        if (!values.ContainsKey(target)) values[target] = item.Value;
                        values.Remove(item.Key);
                    }
                }

            // This pass runs on the renamed keys, so style and badge values are matched under
            // canonical sections.
            foreach (var key in new List<(string Section, string Key)>(values.Keys))
            {
                // Ragnarok is matched case-insensitively for Style, while BadgeText changes only
                // for the two exact strings.
                if (key.Key == "Style" && RenamedStyleSection(key.Section)
                    && string.Equals(values[key], "Ragnarok", StringComparison.OrdinalIgnoreCase))
                    values[key] = "Ironbound";
                if (key.Section == "HUD.Development" && key.Key == "BadgeText"
                    && (values[key] == "Ragnarök loaded" || values[key] == "Ragnarok loaded"))
                    values[key] = "Ironbound loaded";
            }
        }

        /// <summary>
        /// Section names are compared as they stand after Migrate's first pass has renamed them.
        /// </summary>
        private static bool RenamedStyleSection(string section) =>
            section == "HUD" || section == "HUD.Inventory" || section == "HUD.WeaponDial"
                || section == "HUD.Minimap" || section == "HUD.Notifications"
                || section == "HUD.Crafting" || section == "HUD.Compendium"
                || section == "HUD.Skills" || section == "HUD.Trophies"
                || section == "HUD.Achievements";
    }
}
