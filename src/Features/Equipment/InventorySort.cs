/*
 * Sorts either the player's grid or a chest: it merges partial stacks of identical items, orders
 * them by the chosen mode, and then rewrites grid positions row by row. The player version can
 * leave the first row out and never deletes an equipped stack, while the chest version treats
 * nothing as equipped. Both return -1 without changes while an item is dragged; otherwise they
 * return the count of items left after merging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Ironbound.Features.Equipment;

internal static class InventorySort
{
    internal static int Run(Player player, SortMode mode, bool keepHotbar, ItemDrop.ItemData dragged)
    {
        // Nothing is mutated on this safety return.
        if (dragged != null) return -1;
        Inventory inventory = player.GetInventory();
        // With keepHotbar, row 0 is excluded from both the item set and the layout.
        int start = keepHotbar ? 1 : 0, rows = CharacterSlots.GridRows(inventory), width = inventory.GetWidth();
        var items = inventory.GetAllItems().Where(i => CharacterSlots.InGrid(inventory, i.m_gridPos) && i.m_gridPos.y >= start).ToList();
        Merge(player.IsItemEquiped, inventory, items);
        items.Sort(Comparer(mode));
        // Positions follow sorted order, left to right and then downward; e.g. width 8 puts the
        // ninth item at (0, start+1).
        for (int ordinal = 0, y = start; y < rows && ordinal < items.Count; y++)
            for (int x = 0; x < width && ordinal < items.Count; x++) items[ordinal++].m_gridPos = new Vector2i(x, y);
        CharacterSlots.Notify(inventory);
        return items.Count;
    }

    internal static int Run(Inventory chest, SortMode mode, ItemDrop.ItemData dragged)
    {
        if (dragged != null) return -1;
        var items = chest.GetAllItems().ToList();
        Merge(_ => false, chest, items);
        items.Sort(Comparer(mode));
        int width = chest.GetWidth();
        for (int ordinal = 0, y = 0; y < chest.GetHeight() && ordinal < items.Count; y++)
            for (int x = 0; x < width && ordinal < items.Count; x++) items[ordinal++].m_gridPos = new Vector2i(x, y);
        CharacterSlots.Notify(chest);
        return items.Count;
    }

    private static void Merge(Func<ItemDrop.ItemData, bool> equipped, Inventory inventory, List<ItemDrop.ItemData> items)
    {
        // Only stackable items without custom data merge, grouped by name, quality and world
        // level, and groups with a single stack are left alone.
        var groups = items.Where(i => i.m_shared.m_maxStackSize > 1 && i.m_customData.Count == 0)
            .GroupBy(i => (i.m_shared.m_name, i.m_quality, i.m_worldLevel)).Where(g => g.Count() > 1).ToList();
        foreach (var group in groups)
        {
            // Equipped stacks come first and then the fullest, so they are refilled first and are
            // the last to run empty.
            var stacks = group.OrderByDescending(equipped).ThenByDescending(i => i.m_stack).ToList();
            int remaining = stacks.Sum(i => i.m_stack), capacity = stacks[0].m_shared.m_maxStackSize;
            foreach (var stack in stacks)
            {
                // Example: capacity 50 and stacks 30, 25, 20 sum to 75 and become 50, 25, 0; the
                // emptied stack leaves the inventory and the list unless it is equipped.
                stack.m_stack = Math.Min(capacity, remaining);
                remaining -= stack.m_stack;
                if (stack.m_stack <= 0 && !equipped(stack)) { inventory.RemoveItem(stack); items.Remove(stack); }
            }
        }
    }

    /// <summary>
    /// Category compares rank and then ByName; Weight puts heavier items first, since b is compared
    /// to a, and then uses ByName; any other mode uses ByName alone.
    /// </summary>
    private static Comparison<ItemDrop.ItemData> Comparer(SortMode mode) => mode switch
    {
        SortMode.Category => (a, b) => Chain(Rank(a).CompareTo(Rank(b)), ByName(a, b)),
        SortMode.Weight => (a, b) => Chain(b.GetWeight(-1).CompareTo(a.GetWeight(-1)), ByName(a, b)),
        _ => ByName
    };
    /// <summary>
    /// Localized name ignoring case, then higher quality first, then larger stack first.
    /// </summary>
    private static int ByName(ItemDrop.ItemData a, ItemDrop.ItemData b) => Chain(string.Compare(Name(a), Name(b), StringComparison.InvariantCultureIgnoreCase), Chain(b.m_quality.CompareTo(a.m_quality), b.m_stack.CompareTo(a.m_stack)));
    private static int Chain(int first, int then) => first != 0 ? first : then;
    private static string Name(ItemDrop.ItemData item) => Localization.instance == null ? item.m_shared.m_name : Localization.instance.Localize(item.m_shared.m_name);
    /// <summary>
    /// Lower ranks sort earlier: weapons, shields, ammo, torches and tools, worn gear, consumables,
    /// fish, materials, trophies, then everything else.
    /// </summary>
    private static int Rank(ItemDrop.ItemData item) => item.m_shared.m_itemType switch
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Attach_Atgeir or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => 0,
        ItemDrop.ItemData.ItemType.Shield => 1, ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable => 2, ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Tool => 3,
        ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Hands or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Trinket => 4,
        ItemDrop.ItemData.ItemType.Consumable => 5, ItemDrop.ItemData.ItemType.Fish => 6, ItemDrop.ItemData.ItemType.Material => 7, ItemDrop.ItemData.ItemType.Trophy => 8, _ => 9
    };
}
