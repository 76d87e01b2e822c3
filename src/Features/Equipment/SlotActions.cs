/*
 * Makes inventory clicks equip or unequip items that land in worn or extra-utility positions.
 * Click replays a grid click, with Shift as split and Ctrl as move, and drops any drop that
 * CharacterSlots.CanDrop rejects. SlotSelectPatch records the drag before OnSelectedItem runs and
 * afterwards fits both the target cell and the drag's origin. Right-clicks on the player's own
 * grid may be taken over by CharacterSlots.UseUtility. Item creation through the patched AddItem
 * overload goes to its requested position when that cell is a usable empty slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
namespace Ironbound.Features.Equipment;

internal static class SlotActions
{
    /// <summary>
    /// Field refs into InventoryGui's private drag state, read by Click and by the selection and
    /// right-click patches.
    /// </summary>
    internal static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    internal static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");

    internal static void Click(InventoryGui gui, InventoryGrid grid, Vector2i pos, ItemDrop.ItemData item, bool right)
    {
        if (right) { grid.m_onRightClick?.Invoke(grid, item, pos); return; }
        InventoryGrid.Modifier modifier = 0;
        // Shift wins over Ctrl when both are held.
        if (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift)) modifier = InventoryGrid.Modifier.Split;
        else if (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)) modifier = InventoryGrid.Modifier.Move;
        var drag = DragItem(gui);
        var source = DragInventory(gui);
        // A rejected drop does nothing, and no selection callback fires.
        if (drag != null && source != null && !CharacterSlots.CanDrop(grid.GetInventory(), source, drag, pos)) return;
        grid.m_onSelected?.Invoke(grid, item, pos, modifier);
    }

    internal static void Fit(Player player, Inventory inventory, Vector2i pos)
    {
        var item = inventory.GetItemAt(pos.x, pos.y);
        if (item == null) return;
        bool equipped = player.IsItemEquiped(item);
        // A worn slot equips what it holds and an extra utility slot unequips it; items already in
        // the wanted state are left alone.
        if (CharacterSlots.IsWornSlot(pos) && !equipped) player.EquipItem(item, true);
        else if (CharacterSlots.IsExtraUtility(pos) && equipped) player.UnequipItem(item, true);
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
internal static class SlotSelectPatch
{
    /// <summary>
    /// Captures the drag item and its origin before the selection moves or swaps them; a null state
    /// tells Postfix to do nothing.
    /// </summary>
    private static void Prefix(InventoryGui __instance, out Drop __state)
    {
        __state = null;
        Player player = Player.m_localPlayer;
        var drag = SlotActions.DragItem(__instance);
        if (!player || drag == null || !CharacterSlots.Enabled()) return;
        bool local = SlotActions.DragInventory(__instance) == player.GetInventory();
        // Gear and worn origins count only when the drag came from the player's own inventory.
        __state = new Drop { Item = drag, Origin = drag.m_gridPos, FromGear = local && CharacterSlots.IsGearSlot(drag.m_gridPos), FromWorn = local && CharacterSlots.IsWornSlot(drag.m_gridPos) };
    }

    private static void Postfix(InventoryGrid grid, Vector2i pos, Drop __state)
    {
        Player player = Player.m_localPlayer;
        if (__state == null || !player) return;
        Inventory inventory = player.GetInventory();
        bool targetLocal = grid.GetInventory() == inventory;
        if (targetLocal) SlotActions.Fit(player, inventory, pos);
        // The origin cell may now hold the swapped-in item, so it is fitted too.
        if (__state.FromGear) SlotActions.Fit(player, inventory, __state.Origin);
        // An equipped item dragged out of a worn slot into another cell of the player's grid is
        // unequipped.
        if (__state.FromWorn && targetLocal && CharacterSlots.InGrid(inventory, pos) && inventory.GetItemAt(pos.x, pos.y) is { } dropped && player.IsItemEquiped(dropped)) player.UnequipItem(dropped, true);
    }

    internal sealed class Drop { internal ItemDrop.ItemData Item; internal Vector2i Origin; internal bool FromGear, FromWorn; }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
internal static class SlotRightClickPatch
{
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        // Returns false, skipping the original handler, only when the item is on the player's own
        // grid, nothing is dragged and UseUtility accepts it; otherwise UseUtility is never
        // called.
        return item == null || !player || grid.GetInventory() != player.GetInventory() || SlotActions.DragItem(__instance) != null || !CharacterSlots.UseUtility(player, item);
    }
}

/// <summary>
/// Targets the AddItem overload whose seventh parameter is the Vector2i position that the
/// transpiler forwards.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
internal static class SlotItemCreation
{
    /// <summary>
    /// A usable destination must be a slot position, lie within the grid width and be empty.
    /// </summary>
    internal static bool HasDestination(Inventory inventory, Vector2i position) => CharacterSlots.IsSlot(position) && position.x < inventory.GetWidth() && inventory.GetItemAt(position.x, position.y) == null;
    internal static Vector2i FindDestination(Inventory inventory, bool topFirst, Vector2i position) => HasDestination(inventory, position) ? position : FindEmpty(inventory, topFirst);
    /// <summary>
    /// Falls back to a plain AddItem when the requested slot is not usable or refuses the item.
    /// </summary>
    internal static bool AddCreated(Inventory inventory, ItemDrop.ItemData item, Vector2i position) => HasDestination(inventory, position) && inventory.AddItem(item, position) || inventory.AddItem(item);

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var addItem = AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) });
        int finds = 0, adds = 0;
        for (int i = 0; i < code.Count; i++)
        {
            MethodInfo replacement;
            if (code[i].Calls(FindSlot)) { replacement = AccessTools.Method(typeof(SlotItemCreation), nameof(FindDestination)); finds++; }
            else if (code[i].Calls(addItem)) { replacement = AccessTools.Method(typeof(SlotItemCreation), nameof(AddCreated)); adds++; }
            else continue;
            // Argument 0 is the inventory instance, so Ldarg 7 loads the position, and the static
            // replacement receives the original call's arguments plus that position.
            var load = new CodeInstruction(OpCodes.Ldarg, 7);
            // Moving the labels makes branches that targeted the call land on the load first.
            load.MoveLabelsFrom(code[i]);
            // After the insert, i points back at the original call, which is rewritten in place;
            // the loop then steps past it.
            code.Insert(i++, load);
            // Call replaces the original opcode because both replacements are static.
            code[i].opcode = OpCodes.Call;
            code[i].operand = replacement;
        }
        // Exactly one call of each kind must be rewritten; otherwise the transpiler throws instead
        // of returning a partly redirected method.
        if (finds != 1 || adds != 1) throw new InvalidOperationException("Inventory item creation changed shape; refusing unsafe slot upgrades.");
        return code;
    }

    private static readonly MethodInfo FindSlot = AccessTools.Method(typeof(Inventory), nameof(Inventory.FindEmptySlot));
    /// <summary>
    /// Open instance delegate, so the Inventory is passed as the first argument.
    /// </summary>
    private static readonly Func<Inventory, bool, Vector2i> FindEmpty = AccessTools.MethodDelegate<Func<Inventory, bool, Vector2i>>(FindSlot);
}
