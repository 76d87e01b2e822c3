using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace Ironbound.Features.Equipment;

// Off-grid slots for the local player's inventory: worn gear, extra utility items, a quiver and
// provisions sit on rows past the grid. Slot contents are just the items' own m_gridPos, so they
// need no separate persistence; code that spills or counts the grid is patched to leave them be.
internal static class CharacterSlots
{
    /// <summary>
    /// Order matters: an item's home is the first index of its type, so Utility goes to index 4 and
    /// indices 6 and 7 are reached only through ExtraUtility. Index 8 (QuiverIndex) lies past the
    /// end of this array, so the quiver has no entry here.
    /// </summary>
    internal static readonly ItemDrop.ItemData.ItemType[] Gear =
    {
        ItemDrop.ItemData.ItemType.Helmet,
        ItemDrop.ItemData.ItemType.Chest,
        ItemDrop.ItemData.ItemType.Legs,
        ItemDrop.ItemData.ItemType.Shoulder,
        ItemDrop.ItemData.ItemType.Utility,
        ItemDrop.ItemData.ItemType.Trinket,
        ItemDrop.ItemData.ItemType.Utility,
        ItemDrop.ItemData.ItemType.Utility
    };

    internal const int GearRow = 64;
    internal const int ProvisionRow = 65;
    internal const int QuiverRow = 66;
    internal const int QuiverIndex = 8;
    internal const int Provisions = 6;

    internal static Vector2i GearSlot(int index) => index == QuiverIndex ? new Vector2i(0, QuiverRow) : new Vector2i(index, GearRow);
    /// <summary>
    /// Both the current quiver cell (0, QuiverRow) and the old one (QuiverIndex, GearRow) count as
    /// the quiver, so items still at the old position are recognised before Migrate moves them.
    /// </summary>
    internal static bool IsQuiverSlot(Vector2i pos) => pos.y == QuiverRow && pos.x == 0 || pos.y == GearRow && pos.x == QuiverIndex;
    // Which gear index a slot coordinate holds.
    internal static int SlotIndex(Vector2i pos) => IsQuiverSlot(pos) ? QuiverIndex : pos.x;
    /// <summary>
    /// The x &lt; Gear.Length bound excludes (8, GearRow), which is admitted only through
    /// IsQuiverSlot.
    /// </summary>
    internal static bool IsGearSlot(Vector2i pos) => pos.y == GearRow && pos.x >= 0 && pos.x < Gear.Length || IsQuiverSlot(pos);
    internal static Vector2i ProvisionSlot(int index) => new Vector2i(index, ProvisionRow);
    internal static bool IsProvisionSlot(Vector2i pos) => pos.y == ProvisionRow && pos.x >= 0 && pos.x < Provisions;
    internal static readonly int[] ExtraUtility = { 6, 7 };
    internal static bool IsExtraUtility(Vector2i pos) => pos.y == GearRow && Array.IndexOf(ExtraUtility, pos.x) >= 0;
    /// <summary>
    /// Extra utility slots hold items that are not worn the normal way, so Settle does not evict
    /// unequipped items from them.
    /// </summary>
    internal static bool IsWornSlot(Vector2i pos) => IsGearSlot(pos) && !IsExtraUtility(pos);
    internal static bool IsSlot(Vector2i pos) => IsGearSlot(pos) || IsProvisionSlot(pos);
    internal static bool InSlot(ItemDrop.ItemData item) => IsSlot(item.m_gridPos);

    /// <summary>
    /// Both switches default to off, which leaves every slot closed until they are assigned.
    /// </summary>
    internal static Func<bool> Enabled = () => false;
    internal static Func<bool> ExtraUtilityEnabled = () => false;

    // Only the local player's own inventory gets the slots; everywhere else is the game's plain grid.
    internal static bool IsPlayer(Inventory inventory)
        => Player.m_localPlayer && ReferenceEquals(Player.m_localPlayer.GetInventory(), inventory);

    // Rows that count as the grid: BetterArchery's hidden rows are left out for the player.
    internal static int GridRows(Inventory inventory)
        => IsPlayer(inventory) && BetterArcheryCompat.Active ? BetterArcheryCompat.BaseRows : inventory.GetHeight();

    internal static bool InGrid(Inventory inventory, Vector2i pos)
        => pos.x >= 0 && pos.y >= 0 && pos.x < inventory.GetWidth() && pos.y < GridRows(inventory);

    private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed");
    private static readonly MethodInfo UpdateEffects = AccessTools.Method(typeof(Humanoid), "UpdateEquipmentStatusEffects");
    private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> Items = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
    private static readonly List<ItemDrop.ItemData> appliedExtras = new();

    // Does this slot take this item? Fixed kinds for the gear slots, quivers for the quiver slot,
    // consumables for the provisions row, ammo on BetterArchery's arrow slots.
    internal static bool Accepts(Inventory inventory, Vector2i pos, ItemDrop.ItemData item)
    {
        // A disabled extra slot refuses everything, even a Utility item that matches Gear[pos.x].
        if (IsExtraUtility(pos) && !ExtraUtilityEnabled()) return false;
        // The quiver test must come first: at (0, QuiverRow) Gear[pos.x] would read Helmet.
        if (IsGearSlot(pos))
            return IsQuiverSlot(pos)
                ? BetterArcheryCompat.Active && BetterArcheryCompat.IsQuiver(item)
                : item.m_shared.m_itemType == Gear[pos.x];
        if (IsProvisionSlot(pos))
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        if (IsPlayer(inventory) && BetterArcheryCompat.IsArrowSlot(pos))
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
        // Any other coordinate is accepted only if it lies inside the visible grid.
        return InGrid(inventory, pos);
    }

    // Slots only gate the local player's inventory, and only while they are enabled;
    // BetterArchery's arrow cells take only ammo either way.
    internal static bool Allows(Inventory inventory, Vector2i pos, ItemDrop.ItemData item)
        => !IsSlot(pos) ? !BetterArcheryCompat.IsArrowSlot(pos) || !IsPlayer(inventory) || Accepts(inventory, pos, item)
            : !IsPlayer(inventory) || (Enabled() && Accepts(inventory, pos, item));

    // Would this drop (item from `from` onto slot pos of the grid's inventory) be allowed? The
    // engine swaps or stacks whatever sits on the target, so the displaced item must be
    // storable by the source too.
    internal static bool CanDrop(Inventory to, Inventory from, ItemDrop.ItemData item, Vector2i pos)
    {
        // Checked before anything else, so an item the slot refuses is never merged or swapped
        // into it.
        if (!Allows(to, pos, item)) return false;
        var target = to.GetItemAt(pos.x, pos.y);
        if (target == null || ReferenceEquals(target, item)) return true;     // landing spot / plain self-move
        // This mirrors the engine's stacking rule: same name, stackable, and equal quality when
        // the item has quality levels. Only then does the item merge instead of displacing the
        // target.
        if (target.m_shared.m_name == item.m_shared.m_name
            && target.m_shared.m_maxStackSize != 1
            && (!(item.m_shared.m_maxQuality > 1) || target.m_quality == item.m_quality))
            return true;                                                       // merging, not displacing
        // A swap puts target where item came from.
        return Allows(from, item.m_gridPos, target);
    }

    // Index into Gear for this item's kind, -1 if none.
    internal static int GearIndex(ItemDrop.ItemData item) => Array.IndexOf(Gear, item.m_shared.m_itemType);

    internal static Vector2i? WornSlot(ItemDrop.ItemData item)
    {
        int i = GearIndex(item);
        if (i >= 0) return GearSlot(i);
        if (BetterArcheryCompat.Active && BetterArcheryCompat.IsQuiver(item)) return GearSlot(QuiverIndex);
        return null;
    }

    // Per refresh: equipped gear moves to its slot, and unequipped items left on a worn slot (or
    // on an extra slot that is switched off) move back into the grid.
    internal static void Settle(Player player, ItemDrop.ItemData dragged)
    {
        var inventory = player.GetInventory();
        Migrate(inventory);
        bool changed = false;

        // Equipped gear from the grid or an extra slot finds its slot, swapping with its occupant.
        foreach (var item in inventory.GetAllItems())
        {
            if (ReferenceEquals(item, dragged) || !player.IsItemEquiped(item)) continue;
            // Items with no worn slot, or already in it, are skipped.
            if (WornSlot(item) is not Vector2i slot || item.m_gridPos == slot) continue;
            // Only items in the grid or an extra slot move. Items in the provisions row or
            // BetterArchery's rows stay where they are.
            if (!InGrid(inventory, item.m_gridPos) && !IsExtraUtility(item.m_gridPos)) continue;
            var wornThere = inventory.GetItemAt(slot.x, slot.y);
            // The dragged item is never swapped out from under the cursor.
            if (wornThere != null && ReferenceEquals(wornThere, dragged)) continue;
            // A swap, not an overwrite: the occupant takes the equipped item's old cell, so no two
            // items ever share a position.
            if (wornThere != null) wornThere.m_gridPos = item.m_gridPos;
            item.m_gridPos = slot;
            changed = true;
        }

        // Unequipped items on a worn slot, or on a disabled extra slot, go to a free grid cell.
        foreach (var item in inventory.GetAllItems())
        {
            if (ReferenceEquals(item, dragged) || player.IsItemEquiped(item)) continue;
            if (!IsWornSlot(item.m_gridPos) && !(IsExtraUtility(item.m_gridPos) && !ExtraUtilityEnabled())) continue;
            // With a full grid the item stays where it is and is tried again on the next refresh.
            if (FreeGridSlot(inventory) is Vector2i free)
            {
                item.m_gridPos = free;
                changed = true;
            }
        }

        if (changed) Notify(inventory);
    }

    // The inventory last checked for items in the old slot layout.
    private static Inventory migrated;

    // Older layouts kept the quiver on the gear row's ninth cell, and gear and provisions on the
    // two rows just below the grid; move such items to the current slots.
    private static void Migrate(Inventory inventory)
    {
        // Runs at most once per inventory instance; ClearEffects resets this so a new or reloaded
        // inventory is checked again.
        if (ReferenceEquals(migrated, inventory)) return;
        migrated = inventory;
        var legacy = inventory.GetItemAt(QuiverIndex, GearRow);
        // The old quiver cell moves only when the new one is free, so no occupant is overwritten.
        if (legacy != null && inventory.GetItemAt(0, QuiverRow) == null)
        {
            legacy.m_gridPos = GearSlot(CharacterSlots.QuiverIndex);
            Notify(inventory);
        }
        // BetterArchery uses the rows below the grid itself.
        if (BetterArcheryCompat.Active) return;
        // Old gear row = height, old provisions row = height + 1. For example, with a height of 4
        // those are rows 4 and 5.
        int legacyGear = inventory.GetHeight();
        int legacyFood = legacyGear + 1;
        bool moved = false;
        foreach (var item in inventory.GetAllItems())
        {
            var pos = item.m_gridPos;
            if (pos.y == legacyGear && pos.x >= 0 && pos.x < Gear.Length)
            {
                item.m_gridPos = GearSlot(pos.x);
            }
            else if (pos.y == legacyFood && pos.x >= 0 && pos.x < Provisions)
            {
                item.m_gridPos = ProvisionSlot(pos.x);
            }
            else continue;
            moved = true;
        }
        if (moved) Notify(inventory);
    }

    // Using a utility item toggles it between an extra slot and the grid: out of an extra slot to
    // a free grid cell, or from the grid into a free extra slot while the main utility slot is taken.
    internal static bool UseUtility(Player player, ItemDrop.ItemData item)
    {
        if (!Enabled() || !ExtraUtilityEnabled() || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility) return false;
        var inventory = player.GetInventory();
        if (IsExtraUtility(item.m_gridPos))
        {
            if (FreeGridSlot(inventory) is not Vector2i free) return false;
            item.m_gridPos = free;
            Notify(inventory);
            return true;
        }
        if (!InGrid(inventory, item.m_gridPos)) return false;
        // For Utility, GearIndex is 4, the main utility slot.
        var home = GearSlot(GearIndex(item));
        // If the main slot is empty this returns false, so the normal equip path runs instead.
        if (inventory.GetItemAt(home.x, home.y) == null) return false;
        foreach (int x in ExtraUtility)
        {
            if (inventory.GetItemAt(x, GearRow) == null)
            {
                item.m_gridPos = GearSlot(x);
                Notify(inventory);
                return true;
            }
        }
        return false;
    }

    // Utility items sitting in the extra slots that are not equipped the normal way.
    internal static IEnumerable<ItemDrop.ItemData> ActiveExtras(Player player)
    {
        if (!Enabled() || !ExtraUtilityEnabled()) yield break;
        var inventory = player.GetInventory();
        foreach (int x in ExtraUtility)
        {
            var item = inventory.GetItemAt(x, GearRow);
            if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility || player.IsItemEquiped(item)) continue;
            yield return item;
        }
    }

    // Refresh the player's equipment effects only when the active extras changed.
    internal static void SyncEffects(Player player)
    {
        ItemDrop.ItemData first = null;
        ItemDrop.ItemData second = null;
        foreach (var item in ActiveExtras(player))
        {
            if (first == null) first = item;
            else second = item;
        }
        // 0, 1 or 2 extras; ExtraUtility has only two cells, so `second` is set at most once.
        int count = first == null ? 0 : second == null ? 1 : 2;
        // Compared by reference and in order, so refreshing effects with the same items in the
        // same slots is skipped.
        if (appliedExtras.Count == count
            && (count == 0 || ReferenceEquals(appliedExtras[0], first))
            && (count < 2 || ReferenceEquals(appliedExtras[1], second)))
            return;
        appliedExtras.Clear();
        if (first != null) appliedExtras.Add(first);
        if (second != null) appliedExtras.Add(second);
        // This re-runs the patched UpdateEquipmentStatusEffects, which calls AddExtraEffects.
        UpdateEffects.Invoke(player, null);
    }

    internal static void ClearEffects()
    {
        migrated = null;
        appliedExtras.Clear();
        if (Player.m_localPlayer != null) UpdateEffects.Invoke(Player.m_localPlayer, null);
    }

    // Called from the patched UpdateEquipmentStatusEffects with the set of worn effects.
    internal static void AddExtraEffects(HashSet<StatusEffect> effects, Humanoid humanoid)
    {
        // Only the local player's slots add effects; other humanoids and remote players are left
        // alone.
        if (humanoid != Player.m_localPlayer || humanoid is not Player player) return;
        foreach (var item in ActiveExtras(player))
        {
            // Items without an equip effect add nothing. The set ignores an effect that is already
            // present.
            if (item.m_shared.m_equipStatusEffect) effects.Add(item.m_shared.m_equipStatusEffect);
        }
    }

    // Move every slot item into free grid cells.
    internal static void Empty(Inventory inventory)
    {
        Migrate(inventory);
        bool moved = false;
        foreach (var item in inventory.GetAllItems())
        {
            if (!IsSlot(item.m_gridPos)) continue;
            // Once the grid is full, the remaining slot items stay in their slots.
            if (FreeGridSlot(inventory) is Vector2i free)
            {
                item.m_gridPos = free;
                moved = true;
            }
        }
        if (moved) Notify(inventory);
    }

    // First free grid cell, searching from the bottom row up.
    internal static Vector2i? FreeGridSlot(Inventory inventory)
    {
        // Bottom row first, so items evicted from slots fill the grid from the end rather than the
        // top.
        for (int y = GridRows(inventory) - 1; y >= 0; y--)
        {
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                if (inventory.GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return null;
    }

    internal static int ItemsInGrid(Inventory inventory)
    {
        int count = 0;
        foreach (var item in inventory.GetAllItems())
        {
            if (InGrid(inventory, item.m_gridPos)) count++;
        }
        return count;
    }

    internal static bool AnyOutsideGrid(Inventory inventory)
    {
        foreach (var item in inventory.GetAllItems())
        {
            if (!InGrid(inventory, item.m_gridPos)) return true;
        }
        return false;
    }

    internal static void Notify(Inventory inventory) => Changed.Invoke(inventory, new object[] { false, false });

    // Take the slot items out of the inventory's list for the length of a call; null if none.
    internal static List<ItemDrop.ItemData> Shelter(Inventory inventory)
    {
        if (inventory == null) return null;
        var items = Items(inventory);
        var held = items.Where(i => IsSlot(i.m_gridPos)).ToList();
        if (held.Count == 0) return null;
        // Removed by reference, leaving only grid items in the list while the wrapped call runs.
        items.RemoveAll(held.Contains);
        return held;
    }

    internal static void Unshelter(Inventory inventory, List<ItemDrop.ItemData> held)
    {
        if (inventory == null || held == null) return;
        var items = Items(inventory);
        foreach (var item in held)
        {
            // Items the wrapped call already put back are not added twice.
            if (!items.Contains(item)) items.Add(item);
        }
        Notify(inventory);
    }
}

// Slot coordinates lie outside the grid: AddItem may place items there when the slot accepts them.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
internal static class SlotAddItemPatch
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref int x, ref int y, ref bool skipValidPositionCheck, ref bool __result)
    {
        var pos = new Vector2i(x, y);
        // A caller that skips the check places the item itself. Only the old quiver coordinate is
        // rewritten, to (0, QuiverRow).
        if (skipValidPositionCheck && CharacterSlots.IsSlot(pos))
        {
            // Either quiver coordinate lands on the quiver slot.
            if (CharacterSlots.IsQuiverSlot(pos)) (x, y) = (0, CharacterSlots.QuiverRow);
            return true;
        }
        // Non-slot positions, and inventories other than the local player's, keep the game's
        // behaviour unchanged.
        if (!CharacterSlots.IsSlot(pos) || !CharacterSlots.IsPlayer(__instance)) return true;
        if (!CharacterSlots.Allows(__instance, pos, item))
        {
            __result = false;
            return false;
        }
        // Without this, the engine's grid bounds check would reject every slot coordinate.
        skipValidPositionCheck = true;    // slots lie outside the grid's bounds check
        return true;
    }
}

// Items in the extra utility slots add their status effects to the set of worn effects.
// IL: after the HashSet is built and stored, call AddExtraEffects before m_equipmentStatusEffects is read.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
internal static class ExtraUtilityEffectsPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var il = instructions.ToList();
        var active = AccessTools.Field(typeof(Humanoid), "m_equipmentStatusEffects");
        int set = il.FindIndex(i => i.opcode == System.Reflection.Emit.OpCodes.Newobj
            && i.operand is System.Reflection.ConstructorInfo c
            && c.DeclaringType == typeof(HashSet<StatusEffect>));
        int load = set < 0 ? -1 : il.FindIndex(set, i => i.LoadsField(active));
        // The code expects a new HashSet stored straight into a local, and a later read of
        // m_equipmentStatusEffects preceded by ldarg.0. load < 1 also keeps load - 1 a valid
        // index.
        if (set < 0 || load < 1 || !il[set + 1].IsStloc() || !il[load - 1].IsLdarg(0))
        {
            UnityEngine.Debug.LogError("[Ironbound] Extra utility slots: UpdateEquipmentStatusEffects changed shape; their effects are off.");
            return il;
        }
        var load_set = Load(il[set + 1]);                 // respects locals beyond index 3
        // Branches that targeted the ldarg.0 now land on the inserted call, so no path skips it.
        load_set.MoveLabelsFrom(il[load - 1]);            // jumps to the old instruction run the insert too
        // The insertion comes before ldarg.0, so the stack the original read expects stays
        // untouched.
        il.InsertRange(load - 1, new[]
        {
            load_set,
            new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),
            new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                AccessTools.Method(typeof(CharacterSlots), nameof(CharacterSlots.AddExtraEffects)))
        });
        return il;
    }

    /// <summary>
    /// Locals 0–3 have short opcodes. Any other store keeps its operand, which names the same local
    /// for ldloc.
    /// </summary>
    private static CodeInstruction Load(CodeInstruction store)
        => store.opcode == System.Reflection.Emit.OpCodes.Stloc_0 ? new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_0)
         : store.opcode == System.Reflection.Emit.OpCodes.Stloc_1 ? new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_1)
         : store.opcode == System.Reflection.Emit.OpCodes.Stloc_2 ? new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_2)
         : store.opcode == System.Reflection.Emit.OpCodes.Stloc_3 ? new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_3)
         : new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc, store.operand);
}

// Drops onto slots go through CanDrop: the engine's same-position merge and swap would
// otherwise store an item in a slot that does not take it. The same goes for dragging an
// item across grids: the destination's item is swapped into the source slot.
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
internal static class SlotDropItemPatch
{
    private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
    {
        // The target grid's inventory is checked against the source, so cross-grid swaps are
        // covered too.
        if (CharacterSlots.CanDrop(__instance.GetInventory(), fromInventory, item, pos)) return true;
        __result = false;
        return false;
    }
}

// Items outside the grid take no grid cell: free space is counted over the grid alone.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
internal static class SlotGetEmptySlotsPatch
{
    private static void Postfix(Inventory __instance, ref int __result)
    {
        if (!CharacterSlots.AnyOutsideGrid(__instance)) return;
        // Worked example: a grid 8 wide with 4 rows holding 10 items gives 32 − 10 = 22. Slot
        // items take no grid cell.
        __result = __instance.GetWidth() * CharacterSlots.GridRows(__instance)
                   - CharacterSlots.ItemsInGrid(__instance);
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
internal static class SlotHaveEmptySlotPatch
{
    private static void Postfix(Inventory __instance, ref bool __result)
    {
        if (!CharacterSlots.AnyOutsideGrid(__instance)) return;
        // This goes through the patched GetEmptySlots, so slot items are not counted.
        __result = __instance.GetEmptySlots() > 0;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
internal static class SlotCanAddItemPatch
{
    private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
    {
        if (!CharacterSlots.AnyOutsideGrid(__instance)) return;
        // A stack of zero or less means the whole stack of the item.
        if (stack <= 0) stack = item.m_stack;
        // Worked example: 10 free in partial stacks plus 2 empty cells × 50 gives 110 ≥ stack.
        int capacity = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                       + __instance.GetEmptySlots() * item.m_shared.m_maxStackSize;
        __result = capacity >= stack;
    }
}

// Slot items moved into a grave get cells in its grid, which grows a row when it is full.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave))]
internal static class SlotGravePatch
{
    private static void Postfix(Inventory __instance)
    {
        var spilled = __instance.GetAllItems().Where(i => CharacterSlots.IsSlot(i.m_gridPos)).ToList();
        if (spilled.Count == 0) return;
        foreach (var item in spilled)
        {
            if (CharacterSlots.FreeGridSlot(__instance) is not Vector2i pos)
            {
                // With no free cell, the grave gains a row and the item takes that row's first
                // cell.
                __instance.SetHeight(__instance.GetHeight() + 1);
                pos = new Vector2i(0, __instance.GetHeight() - 1);
            }
            item.m_gridPos = pos;
        }
        CharacterSlots.Notify(__instance);
    }
}

// Code that drops items outside the grid gets the slot items hidden, and the finalizer gives them back.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropInvalidItems))]
internal static class SlotDropInvalidPatch
{
    /// <summary>
    /// Only players are sheltered. For other humanoids __state is null and Unshelter does nothing.
    /// </summary>
    private static void Prefix(Humanoid __instance, out List<ItemDrop.ItemData> __state)
        => __state = __instance is Player ? CharacterSlots.Shelter(__instance.GetInventory()) : null;
    /// <summary>
    /// A finalizer runs even if DropInvalidItems throws, so slot items are always restored.
    /// Returning __exception rethrows it unchanged.
    /// </summary>
    private static Exception Finalizer(Humanoid __instance, List<ItemDrop.ItemData> __state, Exception __exception)
    {
        CharacterSlots.Unshelter(__instance.GetInventory(), __state);
        return __exception;
    }
}

[HarmonyPatch]
internal static class SlotBetterArcheryShelterPatch
{
    private static IEnumerable<MethodBase> Targets()
    {
        if (AccessTools.Method("BetterArchery.QuiverInventoryRepair:RecoverHiddenRowItems") is MethodBase m) yield return m;
        if (AccessTools.TypeByName("BetterArchery.Tombstone") is Type t
            && AccessTools.Inner(t, "TombStone_OnTakeAllSuccess_Patch") is Type p
            && AccessTools.Method(p, "Postfix") is MethodBase q) yield return q;
    }
    /// <summary>
    /// The patch applies only when BetterArchery is loaded and at least one target method exists.
    /// </summary>
    private static bool Prepare() => BetterArcheryCompat.Loaded && Targets().Any();
    private static IEnumerable<MethodBase> TargetMethods() => Targets();
    /// <summary>
    /// Uses the first Player argument if there is one, otherwise the local player. A null result
    /// makes Shelter and Unshelter do nothing.
    /// </summary>
    private static Inventory Subject(object[] __args)
        => (__args.OfType<Player>().FirstOrDefault() ?? Player.m_localPlayer)?.GetInventory();
    private static void Prefix(object[] __args, out List<ItemDrop.ItemData> __state)
        => __state = CharacterSlots.Shelter(Subject(__args));
    private static Exception Finalizer(object[] __args, List<ItemDrop.ItemData> __state, Exception __exception)
    {
        CharacterSlots.Unshelter(Subject(__args), __state);
        return __exception;
    }
}
