/*
 * Turns inventory-screen actions into short status strings for the caller to show: quick-stacking
 * the player's items into nearby registered chests, sorting the player inventory, or sorting the
 * open chest. Each one returns null when there is nothing to act on, such as no local player, GUI,
 * registry or owned container. The field refs read InventoryGui's private dragged item and open
 * container, so the held item is passed to the stacking and sorting routines. A negative result
 * from InventorySort is reported as the held item blocking the sort.
 */
using System;
using HarmonyLib;
using Ironbound.Configuration;
using Ironbound.Features.Equipment;
using Ironbound.Features.NearbyStorage;
using Ironbound.Networking;

namespace Ironbound.Features.QualityOfLife;

/// <summary>
/// Quick-stack and sort commands for the inventory screen.
/// </summary>
internal static class QuickStackCommand
{
    /// <summary>
    /// VanillaChestSort reuses these refs to check the held item and to find the open chest.
    /// </summary>
    internal static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    internal static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

    internal static string Run(InventoryGui gui, Func<ItemDrop.ItemData, bool> include)
    {
        var player = Player.m_localPlayer;
        var registry = player && gui ? StorageRuntime.Registry : null;
        if (registry is null)
            return null;
        // The message says whether the server controls the setting.
        if (!StorageRuntime.Settings.Enabled.Value)
            return ServerConfig.Instance?.Controlled(StorageRuntime.Settings.Enabled) == true
                ? "Nearby Chests is off on this server" : "Nearby Chests is off";

        // The predicate is true for assigned items whatever include says, and for any item that
        // include rejects.
        var result = QuickStack.Run(player, registry, item =>
            Assigned(item) || !include(item), DragItem(gui), OpenContainer(gui));
        // A pending stack is reported through the registry even when no items moved.
        if (result.Pending)
            registry.ShowPending(player);
        if (result.Items <= 0)
            return result.Pending ? "Waiting for a chest" : "Nothing to stack";
        // For example, 1 item into 2 chests reads "1 item → 2 chests".
        return $"{result.Items} item{(result.Items == 1 ? "" : "s")} → {result.Chests} chest{(result.Chests == 1 ? "" : "s")}";
    }

    internal static string Sort(InterfaceSettings settings, InventoryGui gui, SortMode mode)
    {
        var player = Player.m_localPlayer;
        if (!player || !gui)
            return null;
        var skipped = InventorySort.Run(
            player, mode, settings.Features.SortKeepHotbar.Value, DragItem(gui));
        if (skipped < 0)
            return "Put the held item down first";
        return mode switch
        {
            SortMode.Category => "Sorted by type",
            SortMode.Weight => "Sorted by weight",
            _ => "Sorted by name",
        };
    }

    internal static string SortChest(InventoryGui gui, SortMode mode)
    {
        if (!gui)
            return null;
        var container = OpenContainer(gui);
        // Only the owner of the container may sort it; a container with no inventory also returns
        // null.
        if (!container || !container.IsOwner() || container.GetInventory() is not { } inventory)
            return null;
        var skipped = InventorySort.Run(inventory, mode, DragItem(gui));
        if (skipped < 0)
            return "Put the held item down first";
        return mode switch
        {
            SortMode.Category => "Chest sorted by type",
            SortMode.Weight => "Chest sorted by weight",
            _ => "Chest sorted by name",
        };
    }

    /// <summary>
    /// Equipped character slots and the arrow slot count as assigned, so they are never stacked
    /// away.
    /// </summary>
    private static bool Assigned(ItemDrop.ItemData item) =>
        CharacterSlots.InSlot(item) || BetterArcheryCompat.IsArrowSlot(item.m_gridPos);
}
