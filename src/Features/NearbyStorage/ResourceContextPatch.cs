/*
 * Harmony patches that let the local player's crafting, building and station actions use items in
 * nearby storage. Prefix opens a ResourceScope around each target method when the feature is
 * enabled, and Finalizer always disposes it, even if the method throws. While a scope is current,
 * the Inventory patches add nearby counts, supply missing items and hand removals to the scope.
 * Only scopes marked Execute take over removals; checks only read. Placement also gets a final
 * requirement check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static Ironbound.Plugin;

namespace Ironbound.Features.NearbyStorage;
/// <summary>Scopes all affected crafting and building methods without global inventory surgery.</summary>
[HarmonyPatch]
static class ResourceContextPatch
{
  static IEnumerable<MethodBase> TargetMethods()
  {
    yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirementItems));
    yield return AccessTools.Method(typeof(Player), nameof(Player.GetFirstRequiredItem));
    // HaveRequirements is overloaded, so the (Piece, RequirementMode) overload is chosen
    // explicitly.
    yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), [typeof(Piece), typeof(Player.RequirementMode)]);
    yield return AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece));
    yield return AccessTools.Method(typeof(Player), nameof(Player.ConsumeResources));
    yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement));
    yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting));
    foreach (var method in new[] { nameof(Smelter.OnAddFuel), nameof(Smelter.OnAddOre) })
      yield return AccessTools.Method(typeof(Smelter), method);
    foreach (var method in new[] { nameof(Fireplace.Interact), nameof(Fireplace.UseItem) })
    {
      // The same method names are looked up on both Fireplace and Fermenter.
      yield return AccessTools.Method(typeof(Fireplace), method);
      yield return AccessTools.Method(typeof(Fermenter), method);
    }
    // Different generations of cooking stations use these focused executable paths.
    foreach (var method in new[] { "OnAddFuelSwitch", "OnInteract", "OnUseItem" })
      yield return AccessTools.Method(typeof(CookingStation), method);
  }

  /// <summary>
  /// A null __state means no scope was opened, and Finalizer then has nothing to dispose.
  /// </summary>
  static void Prefix(object __instance, MethodBase __originalMethod, object[] __args, out ResourceScope __state)
  {
    __state = null;
    if (InventoryFirst.Suspended) return;
    var settings = StorageRuntime.Settings;
    // Station methods receive the user as an argument, so the first Player argument is used when
    // the instance is not a Player.
    var player = __instance as Player ?? __args.OfType<Player>().FirstOrDefault();
    if (!settings.Enabled.Value || player == null || player != Player.m_localPlayer) return;

    var name = __originalMethod.Name;
    var execute = false;
    if (__originalMethod.DeclaringType == typeof(Player))
    {
      // Discovery checks only look at the player's own inventory.
      if (name == nameof(Player.HaveRequirementItems) && (bool)__args[1]) return;
      if (name == nameof(Player.HaveRequirements) && (Player.RequirementMode)__args[1] == Player.RequirementMode.IsKnown) return;
      execute = name is nameof(Player.TryPlacePiece) or nameof(Player.ConsumeResources);
      // In no-cost mode, spending and building checks get no scope, so vanilla behaviour applies.
      if (player.NoCostCheat() && (execute || name == nameof(Player.HaveRequirements))) return;
    }
    else if (__originalMethod.DeclaringType == typeof(InventoryGui))
      execute = name is nameof(InventoryGui.DoCrafting);
    else
      // Every patched resource consumer executes.
      execute = true;
    // The last flag marks InventoryGui.DoCrafting scopes.
    __state = new(player, StorageRuntime.Registry, execute, __originalMethod.DeclaringType == typeof(InventoryGui) && name == nameof(InventoryGui.DoCrafting));
  }
  /// <summary>
  /// The exception is returned unchanged so Harmony rethrows it after the scope closes.
  /// </summary>
  static Exception Finalizer(Exception __exception, ResourceScope __state)
  {
    __state?.Dispose();
    return __exception;
  }
}

/// <summary>Reports recipe requirement results checked without discovery.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), [typeof(Recipe), typeof(bool), typeof(int), typeof(int)])]
static class CraftingRequirementsResultPatch
{
  [HarmonyPriority(Priority.Last)]
  static void Postfix(Player __instance, bool discover, bool __result)
  {
    // Only non-discovery checks are reported, and only while a scope is open.
    if (!discover) ResourceScope.Current?.ReportCraftingRequirements(__instance, __result);
  }
}

[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
static class BuildAuthorityPatch
{
  [HarmonyPriority(Priority.Last)]
  static bool Prefix(Player __instance, Piece piece, ref bool __result)
  {
    // Runs last. Inside a scope the CanBuild check is repeated; if it fails, placement returns
    // false and the original method is skipped.
    if (ResourceScope.Current == null || __instance.NoCostCheat()) return true;
    if (__instance.HaveRequirements(piece, Player.RequirementMode.CanBuild)) return true;
    __result = false;
    return false;
  }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
static class CountItemsPatch
{
  static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
  {
    var scope = ResourceScope.Current;
    // Only inventories the scope matches get the nearby count added to their own.
    if (name is not null && scope is not null && scope.Matches(__instance))
      __result += scope.Count(name, quality, matchWorldLevel);
  }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), [typeof(string), typeof(bool)])]
static class HaveItemPatch
{
  static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
  {
    var scope = ResourceScope.Current;
    // The scope is asked only when the inventory itself has none, with quality -1.
    if (!__result && scope is not null && scope.Matches(__instance))
      __result = scope.Count(name, -1, matchWorldLevel) > 0;
  }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetItem), [typeof(string), typeof(int), typeof(bool)])]
static class GetItemPatch
{
  static void Postfix(Inventory __instance, string name, int quality, bool isPrefabName, ref ItemDrop.ItemData __result)
  {
    var scope = ResourceScope.Current;
    // Falls back to a nearby item only when the inventory has no match.
    if (__result is null && scope is not null && scope.Matches(__instance)) __result = scope.Find(name, quality, isPrefabName);
  }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), [typeof(string), typeof(int), typeof(int), typeof(bool)])]
static class RemoveNamedItemPatch
{
  static bool Prefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased)
  {
    var scope = ResourceScope.Current;
    // Execute scopes take the whole removal and skip the original; read-only scopes leave it to
    // vanilla.
    if (scope == null || !scope.Execute || !scope.Matches(__instance)) return true;
    scope.Remove(name, amount, itemQuality, worldLevelBased);
    return false;
  }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), [typeof(ItemDrop.ItemData), typeof(int)])]
static class RemoveSpecificItemPatch
{
  static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
  {
    var scope = ResourceScope.Current;
    // Items held by this inventory are removed normally. Only items it does not contain, such as
    // those found in nearby storage, go to the scope.
    if (scope == null || !scope.Execute || !scope.Matches(__instance) || __instance.ContainsItem(item)) return true;
    __result = scope.Remove(item, amount);
    return false;
  }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveOneItem))]
static class RemoveOneItemPatch
{
  static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
  {
    var scope = ResourceScope.Current;
    if (scope == null || !scope.Execute || !scope.Matches(__instance) || __instance.ContainsItem(item)) return true;
    __result = scope.Remove(item, 1);
    return false;
  }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.ItemCheated), [typeof(Piece.Requirement[]), typeof(int), typeof(bool)])]
static class CheatedResourcePatch
{
  static void Postfix(Inventory __instance, Piece.Requirement[] resources, int quality, bool matchWorldLevel, ref bool __result)
  {
    var scope = ResourceScope.Current;
    if (!__result && scope is not null && scope.Matches(__instance))
      __result = scope.Sources().Any(i => i.ItemCheated(resources, quality, matchWorldLevel));
  }
}
