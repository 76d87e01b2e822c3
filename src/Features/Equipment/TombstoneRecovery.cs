/*
 * Tags the local player's worn, extra-utility and provision-slot items with marker strings when a
 * tombstone is created. When those items move from the player's own grave back into the player's
 * inventory, the transfer prefix collects the matching markers. A MoveAll then first places
 * planned items into their old slots. The postfix clears provision markers and queues worn and
 * extra-utility items, which Tick re-equips or repositions for up to 10 seconds. The static Queue
 * and Enabled delegate are shared by every step, and Reset clears both.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Ironbound.Features.Equipment;

internal static class TombstoneRecovery
{
    /// <summary>
    /// Marker values have the form "playerId:column:token", with column -1 for worn items.
    /// </summary>
    internal const string Marker = "com.zentafen.ragnarok.reclaim";
    internal const string ProvisionMarker = "com.zentafen.ragnarok.reclaimslot";
    /// <summary>
    /// Plan slot codes from 16 upward mean provision columns; lower codes are gear slot indices, so
    /// Position only decodes correctly while those stay below 16.
    /// </summary>
    private const int ProvisionOffset = 16;
    internal static System.Func<bool> Enabled = () => false;
    /// <summary>
    /// Items waiting to be re-equipped, keyed by item instance and drained by Tick.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, Pending> Queue = new();

    internal static void Remember(Player player)
    {
        if (player != Player.m_localPlayer) return;
        // A new death discards any pending re-equips from the previous one.
        Queue.Clear();
        HashSet<ItemDrop.ItemData> extras = new(CharacterSlots.ActiveExtras(player));
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            // Old tags are stripped from every item first, even when the feature is off, so a tag
            // from an earlier death never survives.
            item.m_customData.Remove(Marker);
            item.m_customData.Remove(ProvisionMarker);
            // E.g. player 42's worn helmet gets "42:-1:<token>", and an extra utility item in
            // column 5 gets "42:5:<token>"; the token differs per item and per death.
            if (Enabled() && (player.IsItemEquiped(item) || extras.Contains(item)))
                item.m_customData[Marker] = player.GetPlayerID() + ":" +
                    (extras.Contains(item) ? item.m_gridPos.x : -1) + ":" + Guid.NewGuid().ToString("N");
            // Independent of the gear tag, so one item can carry both markers.
            if (Enabled() && CharacterSlots.Enabled() && CharacterSlots.IsProvisionSlot(item.m_gridPos))
                item.m_customData[ProvisionMarker] = player.GetPlayerID() + ":" +
                    item.m_gridPos.x + ":" + Guid.NewGuid().ToString("N");
        }
    }

    internal static HashSet<string> BeforeTransfer(Inventory destination, Inventory source)
    {
        Player player = Player.m_localPlayer;
        // Returning null tells RestoreSlots and AfterTransfer to do nothing for this transfer.
        if (!Enabled() || !player || destination != player.GetInventory()) return null;
        HashSet<string> markers = new();
        // The trailing colon keeps player 4 from matching tags written for player 42.
        string owner = player.GetPlayerID() + ":";
        foreach (ItemDrop.ItemData item in source.GetAllItems())
        {
            if (item.m_customData.TryGetValue(Marker,
                out string marker) && marker.StartsWith(owner, StringComparison.Ordinal))
                markers.Add(marker);
            if (item.m_customData.TryGetValue(ProvisionMarker,
                out string provision) && provision.StartsWith(owner, StringComparison.Ordinal))
                markers.Add(provision);
        }
        // The grave scan runs only when tags were found, since it searches every TombStone in the
        // scene.
        return markers.Count > 0 && OwnGrave(source, player) != null ? markers : null;
    }

    /// <summary>
    /// Finds the tombstone whose container wraps this inventory and whose ZDO owner field equals
    /// the player's ID.
    /// </summary>
    private static ZNetView OwnGrave(Inventory source, Player player)
    {
        foreach (TombStone grave in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
        {
            Container container = grave.GetComponent<Container>();
            ZNetView view = grave.GetComponent<ZNetView>();
            if (container && container.GetInventory() == source && view && view.IsValid() &&
                view.GetZDO().GetLong(ZDOVars.s_owner) == player.GetPlayerID()) return view;
        }
        return null;
    }
    private static bool Tag(ItemDrop.ItemData item, string key, long owner, out int slot)
    {
        slot = -1;
        return item.m_customData.TryGetValue(key, out string stored) &&
            GraveRecoveryTag.TryRead(stored, owner, out slot);
    }

    /// <summary>
    /// Provision tags are checked first: the column must be below Provisions and the inventory
    /// width, and the slot must accept the item; column 2 gives code 18.
    /// </summary>
    private static int RecoverySlot(ItemDrop.ItemData item, Player player)
    {
        if (!CharacterSlots.Enabled()) return -1;
        long owner = player.GetPlayerID();
        if (Tag(item, ProvisionMarker, owner, out int supply) && supply is >= 0 and < CharacterSlots.Provisions &&
            supply < player.GetInventory().GetWidth() && CharacterSlots.Accepts(player.GetInventory(),
            CharacterSlots.ProvisionSlot(supply), item)) return ProvisionOffset + supply;
        // Gear slots are restored only for single items, not stacks.
        if (item.m_stack != 1 || !Tag(item, Marker, owner, out int extra)) return -1;
        // A non-negative tag is an extra utility column and is kept only if it is listed, the
        // feature is on, it fits the width and the item is still a Utility.
        if (extra >= 0) return Array.IndexOf(CharacterSlots.ExtraUtility, extra) >= 0 &&
            CharacterSlots.ExtraUtilityEnabled() && extra < player.GetInventory().GetWidth() &&
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility ? extra : -1;
        // Only -1 looks up the worn slot for the item; any other negative value yields no slot.
        Vector2i? slot = extra != -1 ? null : CharacterSlots.WornSlot(item);
        return slot.HasValue && slot.Value.x < player.GetInventory().GetWidth() ?
            CharacterSlots.SlotIndex(slot.Value) : -1;
    }

    /// <summary>
    /// Gives items already in the inventory the same code space, so the plan sees which slots are
    /// taken.
    /// </summary>
    private static int OccupiedSlot(ItemDrop.ItemData item)
    {
        if (CharacterSlots.IsGearSlot(item.m_gridPos)) return CharacterSlots.SlotIndex(item.m_gridPos);
        return CharacterSlots.IsProvisionSlot(item.m_gridPos) ?
            ProvisionOffset + item.m_gridPos.x : -1;
    }

    private static Vector2i Position(int slot)
    {
        return slot < ProvisionOffset ? CharacterSlots.GearSlot(slot) :
            CharacterSlots.ProvisionSlot(slot - ProvisionOffset);
    }

    /// <summary>
    /// Slots in the result follow the order of source.GetAllItems(), which RestoreSlots depends on.
    /// </summary>
    private static GraveRecoveryPlan Plan(Player player, Inventory source)
    {
        Inventory destination = player.GetInventory();
        return GraveRecoveryPlan.Create(
            destination.GetWidth(),
            CharacterSlots.GridRows(destination),
            destination.GetAllItems().Select(item => Describe(item, OccupiedSlot(item))).ToArray(),
            source.GetAllItems().Select(item => Describe(item, RecoverySlot(item, player))).ToArray());
    }

    internal static bool CanAutoReclaim(TombStone grave, Player player)
    {
        if (!Enabled() || !CharacterSlots.Enabled() || player != Player.m_localPlayer ||
            !player || player.IsDead()) return false;
        Container container = grave.GetComponent<Container>();
        if (!container || !OwnGrave(container.GetInventory(), player)) return false;
        Inventory source = container.GetInventory();
        // E.g. carrying 200 with a 150 grave gives 350; against a 300 limit the auto-reclaim is
        // refused.
        float incoming = player.GetInventory().GetTotalWeight() + source.GetTotalWeight();
        if (incoming > player.GetMaxCarryWeight()) return false;
        GraveRecoveryPlan plan = Plan(player, source);
        // Every grave item must fit and at least one must have a slot; otherwise the game's own
        // fit result stands.
        return plan.AllFit && plan.Slots.Any(slot => slot >= 0);
    }

    // Puts recognized equipment back into its old slot before Valheim's all-item
    // transfer can place items sequentially and disagree with the capacity prediction.
    internal static void RestoreSlots(Inventory destination, Inventory source, HashSet<string> markers)
    {
        Player player = Player.m_localPlayer;
        if (markers == null || !Enabled() || !CharacterSlots.Enabled() || !player ||
            destination != player.GetInventory()) return;
        ZNetView grave = OwnGrave(source, player);
        // Only the ZDO owner of the grave moves items here.
        if (!grave || !grave.IsOwner()) return;
        // Snapshot, because moving items changes the source inventory during the loop.
        ItemDrop.ItemData[] items = source.GetAllItems().ToArray();
        GraveRecoveryPlan plan = Plan(player, source);
        for (int index = 0; index < items.Length; ++index)
        {
            if (plan.Slots[index] < 0) continue;
            Vector2i target = Position(plan.Slots[index]);
            // Items already moved or whose target is taken are left for the normal transfer.
            if (!source.ContainsItem(items[index]) ||
                destination.GetItemAt(target.x, target.y) != null) continue;
            destination.MoveItemToThis(source, items[index], items[index].m_stack,
                target.x, target.y);
        }
    }

    internal static void AfterTransfer(Inventory destination, HashSet<string> markers)
    {
        Player player = Player.m_localPlayer;
        if (markers == null || !player || destination != player.GetInventory()) return;
        foreach (ItemDrop.ItemData item in destination.GetAllItems())
        {
            // Provision items need no follow-up once they arrive, so their tag is dropped here.
            if (item.m_customData.TryGetValue(ProvisionMarker, out string supply) &&
                markers.Contains(supply)) item.m_customData.Remove(ProvisionMarker);
            if (!item.m_customData.TryGetValue(Marker, out string marker) ||
                !markers.Contains(marker) || !GraveRecoveryTag.TryRead(marker,
                player.GetPlayerID(), out int slot)) continue;
            // Worn (-1) and listed extra-utility columns are queued with a 10-second deadline;
            // other tags stay on the item.
            if (slot == -1 ||
                Array.IndexOf(CharacterSlots.ExtraUtility, slot) >= 0)
                Queue[item] = new Pending
                {
                    Player = player,
                    Extra = slot,
                    Until = Time.unscaledTime + 10f
                };
        }
    }

    internal static void Tick()
    {
        // Iterates a copy so entries can be removed inside the loop.
        foreach (KeyValuePair<ItemDrop.ItemData, Pending> pair in Queue.ToArray())
        {
            ItemDrop.ItemData item = pair.Key;
            Pending pending = pair.Value;
            Player player = pending.Player;
            if (!player || player != Player.m_localPlayer ||
                !player.GetInventory().ContainsItem(item)) { Queue.Remove(item); continue; }
            // A stale entry is not retried but still passes through the cleanup below.
            bool stale = !Enabled() || player.IsDead() ||
                Time.unscaledTime > pending.Until;
            // Attempts are spaced at least 0.25 seconds apart; NextAttempt starts at 0, so the
            // first one is immediate.
            if (!stale && Time.unscaledTime < pending.NextAttempt) continue;
            pending.NextAttempt = Time.unscaledTime + 0.25f;
            // Extra-utility items get a single attempt: the grid position is set directly if the
            // target is empty or already holds this item, and the entry finishes either way.
            if (!stale && pending.Extra >= 0)
            {
                Inventory inventory = player.GetInventory();
                Vector2i target = CharacterSlots.GearSlot(pending.Extra);
                if (CharacterSlots.Enabled() && CharacterSlots.ExtraUtilityEnabled() &&
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility &&
                    (inventory.GetItemAt(target.x, target.y) == null ||
                     inventory.GetItemAt(target.x, target.y) == item))
                {
                    item.m_gridPos = target;
                    CharacterSlots.SyncEffects(player);
                }
                stale = true;
            }
            else if (!stale)
                stale = player.IsItemEquiped(item) || player.EquipItem(item);
            if (stale)
            {
                if (Enabled() && CharacterSlots.Enabled() && !player.IsDead())
                    CharacterSlots.Settle(player, InventoryGui.instance ? SlotActions.DragItem(InventoryGui.instance) : null);
                // Removing the tag keeps later transfers from matching this item again.
                item.m_customData.Remove(Marker);
                Queue.Remove(item);
                CharacterSlots.Notify(player.GetInventory());
            }
        }
    }

    internal static void Reset()
    {
        Queue.Clear();
        Enabled = () => false;
    }

    private sealed class Pending
    {
        internal Player Player;
        internal int Extra;
        internal float Until;
        internal float NextAttempt;
    }

    /// <summary>
    /// Weapons, tools, shields, utility, misc and trinket items are flagged core for the plan.
    /// </summary>
    internal static GraveRecoveryPlan.Item Describe(ItemDrop.ItemData item, int slot)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        bool core = item.IsWeapon() ||
            type == ItemDrop.ItemData.ItemType.Tool ||
            type == ItemDrop.ItemData.ItemType.Shield ||
            type == ItemDrop.ItemData.ItemType.Utility ||
            type == ItemDrop.ItemData.ItemType.Misc ||
            type == ItemDrop.ItemData.ItemType.Trinket;
        return new GraveRecoveryPlan.Item(item.m_shared.m_name, item.m_stack,
            item.m_shared.m_maxStackSize, item.m_quality, item.m_shared.m_maxQuality,
            item.m_worldLevel, item.m_gridPos.x, item.m_gridPos.y, core, slot);
    }
}

/// <summary>
/// Prefix tags items before they go into the grave; Postfix strips tags from whatever stayed in the
/// inventory, so only items that went to the grave keep them.
/// </summary>
[HarmonyPatch(typeof(Player), "CreateTombStone")]
internal static class RememberGraveEquipmentPatch
{
    private static void Prefix(Player __instance) =>
        TombstoneRecovery.Remember(__instance);

    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        foreach (ItemDrop.ItemData item in __instance.GetInventory().GetAllItems())
        {
            item.m_customData.Remove(TombstoneRecovery.Marker);
            item.m_customData.Remove(TombstoneRecovery.ProvisionMarker);
        }
    }
}

[HarmonyPatch]
internal static class ReclaimEquipmentPatch
{
    /// <summary>
    /// Patches every public overload of MoveAll and MoveItemToThis.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() =>
        typeof(Inventory).GetMethods().Where(method => method.Name == nameof(Inventory.MoveAll) ||
            method.Name == nameof(Inventory.MoveItemToThis));

    private static void Prefix(Inventory __instance, Inventory fromInventory,
        MethodBase __originalMethod, out HashSet<string> __state)
    {
        __state = TombstoneRecovery.BeforeTransfer(__instance, fromInventory);
        // Only MoveAll restores slots; RestoreSlots itself calls MoveItemToThis, which runs this
        // prefix again without recursing into another restore.
        if (__originalMethod.Name == nameof(Inventory.MoveAll))
            TombstoneRecovery.RestoreSlots(__instance, fromInventory, __state);
    }
    private static void Postfix(Inventory __instance, HashSet<string> __state) =>
        TombstoneRecovery.AfterTransfer(__instance, __state);
}

[HarmonyPatch(typeof(TombStone), "EasyFitInInventory")]
internal static class GraveSlotFitPatch
{
    private static void Postfix(TombStone __instance, Player player, ref bool __result)
    {
        // Only ever turns a false result into true.
        if (!__result && TombstoneRecovery.CanAutoReclaim(__instance, player))
            __result = true;
    }
}
