/*
 * Renames and prunes settings that BepInEx read from the config file but has not bound yet. It
 * reads the ConfigFile's unbound entries by reflection, copies them into a section/key map, and
 * lets ConfigSchema.Migrate rewrite that map. Only when the result differs does it copy the file
 * once to a backup and write the migrated entries back into the same dictionary.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Ironbound.Configuration
{
    internal static class ConfigMigration
    {
        internal static void Upgrade(ConfigFile config)
        {
            if (BrandingMigration.ImportConfig(config.ConfigFilePath)) config.Reload();

            var orphans = HarmonyLib.AccessTools
                .Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config, null)
                as Dictionary<ConfigDefinition, string>;

            // Never replace unreadable bindings with a new empty file.
            if (orphans == null)
                throw new System.InvalidOperationException(
                    "Cannot read unbound configuration; refusing to reset saved settings.");

            var values = new Dictionary<(string Section, string Key), string>();
            foreach (var entry in orphans) values[(entry.Key.Section, entry.Key.Key)] = entry.Value;
            ConfigSchema.Migrate(values);
            // A changed count means entries were dropped or merged; otherwise each migrated pair
            // is compared with its old value.
            bool changed = values.Count != orphans.Count;
            foreach (var entry in values) changed |= !orphans.TryGetValue(
                new ConfigDefinition(entry.Key.Section, entry.Key.Key), out var old)
                || old != entry.Value;
            if (!changed) return;

            if (System.IO.File.Exists(config.ConfigFilePath))
            {
                // The backup is made only once, so a later migration cannot overwrite the first
                // pre-migration copy.
                var before = config.ConfigFilePath + ".before-modules.bak";
                if (!System.IO.File.Exists(before)) System.IO.File.Copy(config.ConfigFilePath, before);
            }
            orphans.Clear();
            foreach (var entry in values)
                orphans[new ConfigDefinition(entry.Key.Section, entry.Key.Key)] = entry.Value;
        }
    }
}
