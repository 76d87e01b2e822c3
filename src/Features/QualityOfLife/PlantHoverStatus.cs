/*
 * Adds a growth line to plant hover text and a harvest or regrowth line to pickable hover text,
 * through two Harmony postfixes that both check the shared Enabled switch. The time left comes
 * from a timestamp in the object's ZDO (planting or picking ticks) measured against ZNet world
 * time, then formatted by Remaining. Enabled returns false until something assigns it, so by
 * default nothing is appended.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Ironbound.Configuration;
using UnityEngine;

namespace Ironbound.Features.QualityOfLife;

/// <summary>
/// Appends plant growth and harvest status exposed by vanilla Valheim.
/// </summary>
internal static class PlantHoverStatus
{
    /// <summary>
    /// Reflected handle to Plant's GetGrowTime, invoked with no arguments on each hover; its result
    /// is cast to float.
    /// </summary>
    private static readonly MethodInfo GrowTime =
        AccessTools.Method(typeof(Plant), "GetGrowTime");

    internal static Func<bool> Enabled = () => false;

    internal static string Remaining(double seconds)
    {
        // Negative input clamps to zero and fractions round up, so 59.2 becomes 60 and prints "1m
        // 0s"; 3725 prints "1h 2m", because seconds are dropped from an hour upward.
        var rounded = (long)Math.Ceiling(Math.Max(0, seconds));
        if (rounded >= 3600)
            return $"{rounded / 3600}h {rounded % 3600 / 60}m";
        if (rounded >= 60)
            return $"{rounded / 60}m {rounded % 60}s";
        return $"{rounded}s";
    }

    internal static void AppendPlant(Plant plant, ZNetView view, ref string text)
    {
        if (!Enabled() || !view || !view.IsValid() || !ZNet.instance)
            return;
        // Any status other than Healthy returns here, before the timestamp is read.
        if (plant.GetStatus() != Plant.Status.Healthy)
        {
            text += "\nGrowth blocked — fix the condition above";
            return;
        }

        var plantedAt = view.GetZDO().GetLong(ZDOVars.s_plantTime, 0L);
        // The 0 default means no planting time has been stored yet.
        if (plantedAt <= 0)
        {
            text += "\nGrowing — waiting for growth data";
            return;
        }

        // The tick difference becomes seconds; a timestamp ahead of world time gives a negative
        // age, which the next line clamps to zero.
        var age = (ZNet.instance.GetTime().Ticks - plantedAt) / (double)TimeSpan.TicksPerSecond;
        // For example, a 3000 s grow time at 1200 s of age leaves 1800 s, shown as "~30m 0s"; zero
        // or less means the plant is due but has not grown yet.
        var remaining = (float)GrowTime.Invoke(plant, null) - Math.Max(0, age);
        text += remaining > 0
            ? "\nGrowing — ready in ~" + Remaining(remaining)
            : "\nMaturing — awaiting growth update";
    }
}

[HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
internal static class PlantGrowthHoverPatch
{
    private static void Postfix(Plant __instance, ZNetView ___m_nview, ref string __result) =>
        PlantHoverStatus.AppendPlant(__instance, ___m_nview, ref __result);
}

[HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
internal static class HarvestGrowthHoverPatch
{
    private static void Postfix(Pickable __instance, ZNetView ___m_nview, ref string __result)
    {
        // Only pickables that GameplaySettings.IsPlant accepts get a line.
        if (!PlantHoverStatus.Enabled() || !GameplaySettings.IsPlant(__instance)
            || !___m_nview || !___m_nview.IsValid() || !ZNet.instance
            || __instance.GetEnabled == 0)
        {
            return;
        }

        if (!__instance.GetPicked())
        {
            // An unpicked plant gets the line only when vanilla produced some text.
            if (!string.IsNullOrEmpty(__result))
                __result += "\nReady to harvest";
            return;
        }

        if (__instance.m_respawnTimeMinutes <= 0f)
            return;
        var pickedAt = ___m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
        // Both 0 and 1 count as no usable pick time.
        if (pickedAt <= 1L)
            return;

        var age = (ZNet.instance.GetTime().Ticks - pickedAt) / (double)TimeSpan.TicksPerSecond;
        // Respawn minutes become seconds; 10 minutes at 240 s of age leaves 360 s, shown as "6m
        // 0s".
        var remaining = __instance.m_respawnTimeMinutes * 60d - Math.Max(0, age);
        // This replaces the whole vanilla text with the localized name plus the regrowth line.
        __result = Localization.instance.Localize(__instance.GetHoverName()) +
            (remaining > 0
                ? "\nRegrowing — ready in ~" + PlantHoverStatus.Remaining(remaining)
                : "\nRegrowth due — awaiting world update");
    }
}
