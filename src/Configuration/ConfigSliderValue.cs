/*
 * Turns slider positions and typed numbers into config values clamped to a range, as a boxed int
 * or as a float rounded to two decimals. Step picks a slider increment from the key's name, Snap
 * rounds to it, and TryRead parses text.
 */
using System;
using System.Globalization;

namespace Ironbound.Configuration
{
    internal static class ConfigSliderValue
    {
        internal static object Convert(float value, bool integer, float min, float max)
        {
            // Integer mode uses Math.Round's default midpoint rule, so 2.5 becomes 2, whereas Snap
            // rounds midpoints away from zero.
            var clamped = Math.Max(min, Math.Min(max, value));
            return integer
                ? (object)(int)Math.Round(clamped)
                : (float)Math.Max(min, Math.Min(max, Math.Round(clamped, 2)));
        }

        internal static float Step(string key, bool integer)
        {
            // The first match wins, so MarginScale gets 10 from the Margin rule rather than .05.
            if (key.EndsWith("Percent", StringComparison.Ordinal)) return 5f;
            if (key.EndsWith("Capacity", StringComparison.Ordinal)) return 10f;
            if (key.EndsWith("Range", StringComparison.Ordinal)) return 5f;
            if (key.StartsWith("Margin", StringComparison.Ordinal)) return 10f;
            if (key.EndsWith("Minutes", StringComparison.Ordinal)) return 1f;
            if (key.EndsWith("Opacity", StringComparison.Ordinal)
                || key.EndsWith("Scale", StringComparison.Ordinal)) return .05f;
            return integer ? 1f : .1f;
        }

        internal static object Snap(float value, bool integer, float min, float max, float step)
        {
            // The ends return the exact bound so a limit off the step grid stays reachable: with
            // step 5 and max 12, value 11 gives 10 but 12 gives 12.
            if (value <= min) return Convert(min, integer, min, max);
            if (value >= max) return Convert(max, integer, min, max);
            return Convert((float)(Math.Round(value / step, MidpointRounding.AwayFromZero) * step),
                integer, min, max);
        }

        internal static bool TryRead(string text, bool integer, bool percent,
            float min, float max, out object value)
        {
            value = Convert(min, integer, min, max);
            // Invariant culture is tried first, then the user's culture; on failure value keeps
            // the clamped minimum.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                && !float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
                return false;
            if (float.IsNaN(number) || float.IsInfinity(number)) return false;
            // Percent input is divided by 100, so 50 becomes 0.5 before clamping.
            value = Convert(percent ? number / 100f : number, integer, min, max);
            return true;
        }
    }
}
