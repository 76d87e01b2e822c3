// Working replacement of BepInEx's ConfigFile: binds settings to a readable .cfg file, keeps unbound values, saves and reloads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly BepInPlugin ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Reads the file when it exists; it is only written on Save.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public event EventHandler ConfigReloaded;

        public string ConfigFilePath { get; }

        /// <summary>While true, every changed value and every new binding writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ICollection<ConfigDefinition> Keys => entries.Keys;

        /// <summary>Values read from the file that no Bind has taken yet; Save writes them back.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Returns the entry already bound to the definition, or creates it and gives it the value
        /// the file holds for it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            }
            if (entries.TryGetValue(configDefinition, out var existing))
            {
                return existing as ConfigEntry<T>
                    ?? throw new InvalidOperationException($"Setting {configDefinition} is already bound as {existing.SettingType}.");
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (OrphanedEntries.Remove(configDefinition, out var saved))
            {
                entry.SetSerializedValue(saved);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
            TryGetEntry(new ConfigDefinition(section, key), out entry);

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(configDefinition, out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        /// <summary>
        /// Reads the file again: bound entries take its values, other keys become orphans. A line
        /// that is no header, comment or assignment throws before anything changes.
        /// </summary>
        public void Reload()
        {
            var values = new List<(ConfigDefinition Definition, string Value)>();
            var section = "";
            var number = 0;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                number++;
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var split = line.IndexOf('=');
                // A line with no key before an '=' throws here, so none of the file is applied;
                // BepInEx skips a line without '=' and reads the rest.
                if (split <= 0)
                {
                    throw new FormatException($"{ConfigFilePath}:{number}: expected [Section], # comment or Key = value, found \"{line}\".");
                }
                values.Add((new ConfigDefinition(section, line.Substring(0, split).Trim()), line.Substring(split + 1).Trim()));
            }
            // Setting values must not rewrite the file that is being read.
            var saveOnSet = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                OrphanedEntries.Clear();
                foreach (var (definition, value) in values)
                {
                    if (entries.TryGetValue(definition, out var entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        OrphanedEntries[definition] = value;
                    }
                }
            }
            finally
            {
                SaveOnConfigSet = saveOnSet;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Writes every bound entry, with its description, type, default and acceptable values as
        /// comments, and every orphan, section by section. Kept out of line so that it can be patched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            var text = new StringBuilder();
            if (ownerMetadata != null)
            {
                text.AppendLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                text.AppendLine($"## Plugin GUID: {ownerMetadata.GUID}");
                text.AppendLine();
            }
            var sections = entries.Keys.Select(definition => definition.Section)
                .Concat(OrphanedEntries.Keys.Select(definition => definition.Section))
                .Distinct()
                .OrderBy(section => section, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.AppendLine($"[{section}]");
                foreach (var entry in entries.Values.Where(entry => entry.Definition.Section == section))
                {
                    text.AppendLine();
                    Describe(entry, text);
                    text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                }
                foreach (var orphan in OrphanedEntries.Where(orphan => orphan.Key.Section == section))
                {
                    text.AppendLine();
                    text.AppendLine($"{orphan.Key.Key} = {orphan.Value}");
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            // An exception thrown by a handler here reaches the code that set the value and skips
            // the save below; BepInEx calls each handler on its own, logs what it throws and still
            // saves.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        private static void Describe(ConfigEntryBase entry, StringBuilder text)
        {
            foreach (var line in entry.Description.Description.Split('\n'))
            {
                if (line.Trim().Length > 0)
                {
                    text.AppendLine("## " + line.Trim());
                }
            }
            text.AppendLine("# Setting type: " + entry.SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null)
            {
                text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            }
            else if (entry.SettingType.IsEnum)
            {
                // For a [Flags] enum, BepInEx also writes a line saying several values may be
                // joined with commas; this stub does not.
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
            }
        }
    }
}
