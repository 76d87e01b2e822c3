// Working replacement of BepInEx's ConfigDefinition: a setting's section and key, compared by value.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Only null is refused; BepInEx also rejects sections and keys containing characters
            // such as '=' or '['.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public static bool operator ==(ConfigDefinition left, ConfigDefinition right) =>
            left is null ? right is null : left.Equals(right);

        public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !(left == right);

        public override string ToString() => Section + "." + Key;
    }
}
