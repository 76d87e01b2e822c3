using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ironbound.Features.NearbyStorage;

/// <summary>
/// Thread-static stack of scopes; each restores its parent on Dispose, so scopes must be disposed
/// in reverse order.
/// </summary>
internal sealed class ResourceScope : IDisposable
{
    [ThreadStatic]
    internal static ResourceScope Current;
    private readonly ResourceScope previous;
    private readonly ContainerRegistry registry;
    private readonly List<Container> containers;
    internal readonly Player Player;
    internal readonly Inventory Inventory;
    internal readonly bool Execute;
    private bool pending;
    internal bool Pending => pending;
    internal bool RequestRemote = true;
    internal bool NotifyPending = true;
    private readonly bool crafting;
    private bool craftingRequirementsMet;

    internal ResourceScope(Player player, ContainerRegistry registry, bool execute, bool crafting = false)
    {
        previous = Current;
        Player = player;
        Inventory = player.GetInventory();
        this.registry = registry;
        // Execute is inherited, so a preview nested inside an executing scope still withdraws only
        // from owned chests.
        Execute = execute || previous?.Execute == true;
        RequestRemote = previous?.RequestRemote ?? true;
        this.crafting = crafting;
        // A real nested scope must sample chests independently. Reusing its parent's
        // prepositioned chest set is correct for ordinary nested recipe checks but stale
        // for RPC staging: the first item would probe chest A, request it again a frame
        // later after its preposition had expired, and mask chest B.
        containers = previous != null && previous.Player == player && (!Execute || previous.Execute)
            ? previous.containers
            : registry.Nearby(player, Execute);
        if (Execute) foreach (var container in containers) registry.Refresh(container);
        Current = this;
    }

    internal bool Matches(Inventory inventory) => Inventory == inventory;

    // Containing scopes exist only to stage RPCs. An innocent scope between
    // GetRequirements and Remove must not hide a nested withdrawal failure.
    internal void ReportCraftingRequirements(Player player, bool met)
    {
        // Marks the nearest crafting scope for the same player, so the pending notice is
        // suppressed once the requirements are met.
        for (var scope = this; scope != null; scope = scope.previous)
            if (scope.crafting && scope.Player == player) { scope.craftingRequirementsMet |= met; break; }
    }

    internal IEnumerable<Inventory> Sources(string name = null, int quality = -1, bool matchWorldLevel = true)
    {
        foreach (var container in containers)
        {
            if (!registry.CanAccess(container, Player)) continue;
            registry.Refresh(container);
            var inventory = container.GetInventory();
            // Unowned chests in execute scopes are never yielded; they are requested only when
            // they hold the item.
            if (Execute && !registry.IsOwned(container))
            {
                if (RequestRemote && name != null && inventory.CountItems(name, quality, matchWorldLevel) > 0)
                {
                    registry.Request(container, Player);
                    pending = true;
                }
            }
            else yield return inventory;
        }
    }

    internal int Count(string name, int quality, bool matchWorldLevel)
    {
        // In execute scopes, count only what is locally owned. The first Remove attempt
        // requests missing remote chests; a complete refund may then succeed synchronously.
        if (!Execute) return registry.PreviewCount(Player, name, quality, matchWorldLevel);
        return Sources(name, quality, matchWorldLevel).Sum(i => i.CountItems(name, quality, matchWorldLevel));
    }

    internal ItemDrop.ItemData Find(string name, int quality, bool isPrefabName)
    {
        foreach (var container in containers)
        {
            if (!registry.CanAccess(container, Player)) continue;
            registry.Refresh(container);
            var item = container.GetInventory().GetItem(name, quality, isPrefabName);
            if (item == null) continue;
            if (Execute && !registry.IsOwned(container))
            {
                if (RequestRemote) { registry.Request(container, Player); pending = true; }
                continue;
            }
            return item;
        }
        return null;
    }
    internal void Remove(string name, int amount, int quality, bool matchWorldLevel)
    {
        // The player inventory goes first, matching the order in the withdrawal error message.
        var sources = new List<Inventory> { Inventory };
        sources.AddRange(Sources(name, quality, matchWorldLevel));
        try { InventoryWithdrawal.Remove(sources, name, amount, quality, matchWorldLevel); }
        catch (InvalidOperationException exception)
        {
            var available = Count(name, quality, matchWorldLevel);
            var owned = containers.Count(c => c && registry.IsOwned(c));
            throw new InvalidOperationException($"{exception.Message} scopeCount={available} " +
                $"execute={Execute} nested={previous != null} chests={containers.Count} " +
                $"owned={owned} pending={pending} frame={Time.frameCount}", exception);
        }
    }

    internal bool Remove(ItemDrop.ItemData item, int amount)
    {
        // Clone identity must survive prefab clearing. Search the same ordered sources
        // as withdrawal, but only on the first source that actually owns this ItemData.
        foreach (var inventory in Sources())
            if (inventory.ContainsItem(item)) return inventory.RemoveItem(item, amount);
        return false;
    }

    public void Dispose()
    {
        Current = previous;
        if (Execute) registry.InvalidatePreview();
        if (pending && NotifyPending && (!crafting || !craftingRequirementsMet))
        {
            // A nested scope is a temporary containing call stack. Its totals may be
            // incomplete, so its caller's GetRequirements has final ownership of this.
            if (previous != null) previous.pending = true;
            else registry.ShowPending(Player);
        }
    }
}
