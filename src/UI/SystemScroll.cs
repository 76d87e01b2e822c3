/*
 * Returns the Windows mouse-wheel line count, asking the system at most once every 3 seconds of
 * unscaled time, and null outside the Windows player, on failure or when the count is zero.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Ironbound.UI;

/// <summary>Windows SPI_GETWHEELSCROLLLINES, flattening the WHEEL_PAGESCROLL sentinel to 12.</summary>
internal static class SystemScroll
{
    private const uint GetWheelScrollLines = 104, PageScroll = uint.MaxValue;
    /// <summary>
    /// A start of -100 makes the first call read the setting at once.
    /// </summary>
    private static float cached = -1, readAt = -100;
    private static bool unavailable;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, ref uint value, uint winIni);

    internal static float? Lines()
    {
        if (unavailable || Application.platform != RuntimePlatform.WindowsPlayer) return null;
        // Within 3 seconds the cached value is reused.
        if (Time.unscaledTime - readAt < 3) return cached > 0 ? cached : default(float?);
        readAt = Time.unscaledTime;
        try
        { uint value = 3; if (!SystemParametersInfo(GetWheelScrollLines, 0, ref value, 0)) return default(float?); cached = value == PageScroll ? 12 : value; }
        catch (Exception) { unavailable = true; return default(float?); }
        return cached > 0 ? cached : default(float?);
    }
}
