/*
 * Caps a float setting at a ceiling held in another config entry, which travels as a RangeLimit
 * tag on the entry's description; each helper returns the smaller of value and ceiling.
 */
using BepInEx.Configuration;
using System;
using System.Linq;

namespace Ironbound.Configuration
{
    internal sealed class RangeLimit
    {
        private readonly ConfigEntry<float> maximum;

        internal RangeLimit(ConfigEntry<float> maximum)
        {
            this.maximum = maximum;
        }

        internal float Maximum => maximum.Value;

        internal static RangeLimit For(ConfigEntryBase entry) =>
            entry.Description.Tags.OfType<RangeLimit>().FirstOrDefault();

        /// <summary>
        /// A NaN on either side falls back to that entry's default, so a NaN preference defaulting
        /// to 5 against a maximum of 3 gives 3.
        /// </summary>
        internal static float Effective(ConfigEntry<float> preference, ConfigEntry<float> maximum) =>
            Math.Min(
                float.IsNaN(preference.Value) ? (float)preference.DefaultValue : preference.Value,
                float.IsNaN(maximum.Value) ? (float)maximum.DefaultValue : maximum.Value);

        internal static float Display(ConfigEntryBase entry)
        {
            var raw = Convert.ToSingle(entry.BoxedValue);
            // Untagged entries are compared against float.MaxValue, so their raw value passes
            // through.
            return Math.Min(raw, For(entry)?.Maximum ?? float.MaxValue);
        }
    }
}
