/*
 * Removes an amount of an item across ordered sources on an all-or-nothing basis. It totals the
 * matching stacks in each source, asks WithdrawalPlan for a per-source split, and throws before
 * touching any inventory if no split exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ironbound.Features.NearbyStorage;

internal static class InventoryWithdrawal
{
    internal static void Remove(IReadOnlyList<Inventory> sources, string name, int amount, int quality, bool matchWorldLevel)
    {
        // A negative quality matches any quality.
        var available = sources.Select(i => i.GetAllItems()
            .Where(item => item.m_shared.m_name == name &&
                (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
            .Sum(item => item.m_stack)).ToArray();
        if (!WithdrawalPlan.TryCreate(amount, available, out var removed))
            throw new InvalidOperationException(
                "Ironbound: resources changed after the availability check; refusing a partial withdrawal. " +
                $"item={name} requested={amount} quality={quality} worldLevel={matchWorldLevel}/{Game.m_worldLevel} " +
                $"available=[{string.Join(",", available)}] (player first, then usable chests)");
        var scope = ResourceScope.Current;
        // Removals run with no active scope; the previous scope is restored in finally, even if a
        // removal throws.
        ResourceScope.Current = null;
        try
        {
            for (var index = 0; index < sources.Count; ++index)
                if (removed[index] > 0)
                    sources[index].RemoveItem(name, removed[index], quality, matchWorldLevel);
        }
        finally { ResourceScope.Current = scope; }
    }
}
