/*
 * Makes stations and recipes pick items from the player's own inventory before chest items. Each
 * prefix reruns the original through Carried, which clears ResourceScope.Current and sets
 * Suspended, so the nested call sees no scope. Re-entering prefixes pass straight through. If
 * nothing is found, the normal method runs with the scope still active. Both values are restored
 * in finally, even on exceptions.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Ironbound.Features.NearbyStorage;

internal static class InventoryFirst
{
    /// <summary>
    /// ThreadStatic, so each thread has its own flag.
    /// </summary>
    [ThreadStatic]
    internal static bool Suspended;

    internal static T Carried<T>(Func<T> choose)
    {
        var previous = ResourceScope.Current;
        var wasSuspended = Suspended;
        Suspended = true;
        ResourceScope.Current = null;
        try { return choose(); }
        finally { Suspended = wasSuspended; ResourceScope.Current = previous; }
    }
}

[HarmonyPatch]
internal static class InventoryFirstStationPatch
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var type in new[] { typeof(Smelter), typeof(CookingStation), typeof(Fermenter) })
            yield return AccessTools.Method(type, "FindCookableItem", [typeof(Inventory)]);
    }

    [HarmonyPriority(Priority.First)]
    private static bool Prefix(object __instance, System.Reflection.MethodBase __originalMethod, Inventory inventory,
        ref ItemDrop.ItemData __result)
    {
        // Acts only while a scope is active for this exact inventory.
        if (InventoryFirst.Suspended || ResourceScope.Current == null || !ResourceScope.Current.Matches(inventory))
            return true;
        // Invoking the original re-enters this prefix, which returns at once because Suspended is
        // set.
        var carried = InventoryFirst.Carried(() => (ItemDrop.ItemData)__originalMethod.Invoke(__instance, [inventory]));
        if (carried == null) return true;
        __result = carried;
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
internal static class InventoryFirstIngredientPatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Player __instance, Inventory inventory, Recipe recipe, int qualityLevel,
        out int amount, out int extraAmount, int craftMultiplier, ref ItemDrop.ItemData __result)
    {
        // The out values must be set before any return; the original overwrites them when it runs.
        amount = extraAmount = 0;
        var settings = StorageRuntime.Settings;
        // Applies to the local player only.
        if (InventoryFirst.Suspended || settings == null || !settings.Enabled.Value || __instance != Player.m_localPlayer)
            return true;
        int carriedAmount = 0, carriedExtra = 0;
        var carried = InventoryFirst.Carried(() => __instance.GetFirstRequiredItem(
            inventory, recipe, qualityLevel, out carriedAmount, out carriedExtra, craftMultiplier));
        if (carried == null) return true;
        amount = carriedAmount;
        extraAmount = carriedExtra;
        __result = carried;
        return false;
    }
}
