using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Ironbound.Features.NearbyStorage;

/// <summary>
/// Items counts units moved, Chests counts distinct chests that received any, Pending means an
/// ownership request was sent.
/// </summary>
internal readonly struct QuickStackResult(int items, int chests, bool pending)
{
    internal readonly int Items = items;
    internal readonly int Chests = chests;
    internal readonly bool Pending = pending;
}

internal static class QuickStack
{
    private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed");

    internal static QuickStackResult Run(Player player, ContainerRegistry registry, Func<ItemDrop.ItemData, bool> keep,
        ItemDrop.ItemData dragged, Container open = null)
    {
        var local = player.GetInventory();
        var owned = open && open.IsOwner() && open.GetInventory() != null;
        // A racing grant can take the very chest that was just opened. The remote client
        // can then still mutate its stale inventory, but has no authority to persist it
        // and may even reopen from a newer server snapshot on the next tick. Treat this as
        // unresolved and retry rather than moving items into an authority that vanished.
        if (open && (!owned || !registry.CanAccess(open, player, true))) return new(0, 0, false);
        // Chests already on-screen need to become local-authoritative before their stale
        // inventory is mutated; sleeping expired ones need an ownership request.
        var eligible = !owned ? registry.Nearby(player, true) : new List<Container> { open };
        foreach (var container in eligible)
            if (container != open) registry.Refresh(container);
        var moved = 0; var pending = false; var touched = new HashSet<Container>();
        // Transfer each stack directly between inventories. Do not add through one chest
        // and gate the source removal on that same chest: AddItem can stack into an existing
        // compatible item anywhere in the target without reporting a destination slot.
        // Snapshot first: AddItem/RemoveItem can reorder, merge or remove items while
        // enumerating InventoryGrid.m_inventory, and skipping an item that was handled by
        // that reordering strands valuable drops. Without multiple eligible chests, most
        // items either fail to move or RemoveItem returns immediately and the simple pass
        // remains unchanged.
        foreach (var item in local.GetAllItems().ToList())
        {
            if (item == dragged || item.m_equipped || player.IsItemEquiped(item) || item.m_shared.m_questItem ||
                keep(item)) continue;
            foreach (var container in eligible)
            {
                var ownerMove = open && container == open;
                // The open chest may be used while open because its ownership was just checked.
                if (!registry.CanAccess(container, player, ownerMove)) continue;
                var inventory = container.GetInventory();
                if (!inventory.ContainsItemByName(item.m_shared.m_name)) continue;
                // A remote chest gets an ownership request and is retried later instead of being
                // changed without authority.
                if (!ownerMove && !registry.IsOwned(container)) { registry.Request(container, player); pending = true; continue; }
                var stack = item.m_stack;
                if (inventory.AddItem(item)) { local.RemoveItem(item); moved += stack; touched.Add(container); break; }
                if (item.m_stack < stack) // The target's accepted part stacked even though it AddItem returned false.
                { moved += stack - item.m_stack; touched.Add(container); Changed.Invoke(local, new object[] { false, false }); }
            }
        }
        if (moved > 0) registry.InvalidatePreview();
        return new(moved, touched.Count, pending);
    }
}
