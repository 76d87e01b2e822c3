// Working replacement of BepInEx's ConfigDescription: a setting's help text, acceptable values and tags.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }

        /// <summary>Limits the value; null when any value of the type is allowed.</summary>
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>Extra objects for whoever shows the setting.</summary>
        public object[] Tags { get; }
    }
}
