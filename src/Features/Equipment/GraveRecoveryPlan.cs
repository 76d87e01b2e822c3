/*
 * Works out where grave items would go in a width-by-height grid that already holds the carried
 * items, changing only lists it creates itself. Create first gives each grave item its fixed slot
 * when no carried item or earlier grave item has claimed it. Otherwise it tries the item's own
 * cell, then merges into matching stacks, and last takes the first empty cell. All passes share
 * one list of simulated stacks, so each placement blocks or feeds later ones in grave order. Only
 * the restored slots and whether every leftover found room are returned; the simulated layout is
 * discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Ironbound.Features.Equipment;

internal sealed class GraveRecoveryPlan
{
    private GraveRecoveryPlan(int[] slots, bool allFit) { Slots = slots; AllFit = allFit; }
    /// <summary>
    /// Per grave item, in input order, the slot it was restored to, or -1 when it was left for the
    /// grid passes.
    /// </summary>
    internal readonly int[] Slots;
    /// <summary>
    /// False when at least one grave item with an amount still left found no empty cell.
    /// </summary>
    internal readonly bool AllFit;

    internal static GraveRecoveryPlan Create(
        int width, int height,
        IReadOnlyList<Item> carried, IReadOnlyList<Item> grave)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        var stacks = new List<Stack>();
        // Slots taken by carried items; HashSet.Add returning false later is what rejects a taken
        // slot, including one claimed by an earlier grave item.
        var usedSlots = new HashSet<int>();
        foreach (Item item in carried)
        {
            stacks.Add(new Stack(item, item.X, item.Y, item.Amount));
            if (item.Slot >= 0) usedSlots.Add(item.Slot);
        }

        // Restore an item to its fixed slot when that slot is still free.
        int[] restoredSlots = new int[grave.Count];
        int[] remaining = new int[grave.Count];
        for (int i = 0; i < grave.Count; i++)
        {
            restoredSlots[i] = -1;
            Item item = grave[i];
            // An item with no positive amount is never restored and, through Math.Max, ends with
            // zero remaining, so every later pass skips it.
            if (item.Amount > 0 && item.Slot >= 0 && usedSlots.Add(item.Slot))
            {
                restoredSlots[i] = item.Slot;
                // The restored stack sits at -1,-1, so it occupies no grid cell but can still
                // absorb same-kind amounts in the merge pass.
                stacks.Add(new Stack(item, -1, -1, item.Amount));
            }
            else remaining[i] = Math.Max(0, item.Amount);
        }

        // First, preserve the exact grid cell whenever it accepts the item.
        for (int i = 0; i < grave.Count; i++)
        {
            Item item = grave[i];
            // Items whose saved cell lies outside the grid go straight to the later passes.
            if (remaining[i] == 0 || item.X < 0 || item.Y < 0 || item.X >= width || item.Y >= height) continue;
            Stack occupant = At(stacks, item.X, item.Y);
            if (occupant == null) { stacks.Add(new Stack(item, item.X, item.Y, remaining[i])); remaining[i] = 0; continue; }
            // A different name or world level blocks the cell, and the item then looks elsewhere.
            if (occupant.Item.Name != item.Name || occupant.Item.WorldLevel != item.WorldLevel) continue;
            // Quality has to match only when the occupant's MaxQuality is above 1.
            if (occupant.Item.MaxQuality <= 1 || occupant.Item.Quality == item.Quality) Merge(occupant, ref remaining[i]);
        }

        // Then merge compatible stacks anywhere, and finally fill empty cells
        // top-to-bottom or bottom-to-top.
        bool fits = true;
        for (int i = 0; i < grave.Count; i++)
        {
            Item item = grave[i];
            if (remaining[i] == 0) continue;
            // Only items whose Limit exceeds 1 merge here; the scan covers carried stacks,
            // restored-slot stacks and stacks placed earlier in this method.
            if (item.Limit > 1) foreach (Stack target in stacks)
            {
                if (target.Item.Name == item.Name && target.Item.Quality == item.Quality && target.Item.WorldLevel == item.WorldLevel) Merge(target, ref remaining[i]);
            }
            if (remaining[i] == 0) continue;
            bool placed = false;
            for (int ordinal = 0; ordinal < height && !placed; ordinal++)
            {
                // Example with height 4: TopFirst scans rows 0,1,2,3, otherwise rows 3,2,1,0;
                // within a row x runs left to right.
                int y = item.TopFirst ? ordinal : height - ordinal - 1;
                for (int x = 0; x < width; x++)
                {
                    if (At(stacks, x, y) != null) continue;
                    // Whatever is left goes into the first empty cell as a single stack.
                    stacks.Add(new Stack(item, x, y, remaining[i])); remaining[i] = 0; placed = true; break;
                }
            }
            if (!placed) fits = false;
        }
        return new GraveRecoveryPlan(restoredSlots, fits);
    }

    private static void Merge(Stack target, ref int remaining)
    {
        // Moves only the room left below the target's Limit; e.g. Limit 50, Amount 40 and
        // remaining 25 move 10 and leave 15. A target at or over its Limit takes 0.
        int amount = Math.Min(remaining, Math.Max(0, target.Item.Limit - target.Amount));
        target.Amount += amount; remaining -= amount;
    }
    private static Stack At(List<Stack> stacks, int x, int y)
    {
        foreach (Stack stack in stacks) if (stack.X == x && stack.Y == y) return stack;
        return null;
    }

    internal readonly struct Item
    {
        /// <summary>
        /// slot defaults to -1, which every check in Create treats as no fixed slot.
        /// </summary>
        internal Item(string name, int amount, int limit, int quality, int maxQuality, int worldLevel, int x, int y, bool topFirst, int slot = -1)
        {
            Name = name; Amount = amount; Limit = limit; Quality = quality; MaxQuality = maxQuality; WorldLevel = worldLevel; X = x; Y = y; TopFirst = topFirst; Slot = slot;
        }
        internal readonly string Name; internal readonly int Amount, Limit, Quality, MaxQuality, WorldLevel, X, Y, Slot;
        internal readonly bool TopFirst;
    }

    private sealed class Stack
    {
        internal Stack(Item item, int x, int y, int amount) { Item = item; X = x; Y = y; Amount = amount; }
        internal Item Item; internal int Amount, X, Y;
    }
}
