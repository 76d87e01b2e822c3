// Stand-in for the archery plug-in (GUID ishid4.mods.betterarchery) that Ironbound works beside: its quiver settings, the hidden row it adds under the player's grid for arrows, its quiver item worn in a slot of its own, and the quiver slots it draws on the game's grid.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterArchery
{
    [BepInPlugin("ishid4.mods.betterarchery", "BetterArchery", "1.9.8")]
    public class BetterArchery : BaseUnityPlugin
    {
        /// <summary>Rows added under the player's grid; the last one holds the arrow cells.</summary>
        internal const int HiddenRows = 1;
        internal const int ArrowCells = 3;

        public static ConfigEntry<bool> ConfigQuiverEnabled;
        public static ConfigEntry<KeyboardShortcut> HoldingKeyCode;
        public static ConfigEntry<KeyboardShortcut>[] KeyCodes;

        /// <summary>The row of the arrow cells; 0 until a player's grid has the hidden row.</summary>
        public static int QuiverRowIndex;

        /// <summary>No inventory-expansion plug-in runs beside this one here.</summary>
        public static bool isInventoryExpansionModPresent { get; private set; }

        /// <summary>The quiver each character wears in this plug-in's own slot.</summary>
        internal static readonly Dictionary<Humanoid, ItemDrop.ItemData> Worn = new Dictionary<Humanoid, ItemDrop.ItemData>();

        private Harmony harmony;

        private void Awake()
        {
            ConfigQuiverEnabled = Config.Bind("Quiver", "Enable Quiver", true, "Adds a quiver slot and three arrow slots under the inventory.");
            HoldingKeyCode = Config.Bind("Quiver", "Holding Key", new KeyboardShortcut(KeyCode.None), "Held with a slot key to pick that arrow slot.");
            KeyCodes = new ConfigEntry<KeyboardShortcut>[ArrowCells];
            for (int i = 0; i < ArrowCells; i++)
            {
                KeyCodes[i] = Config.Bind("Quiver", "Arrow Slot " + (i + 1), new KeyboardShortcut(KeyCode.Alpha1 + i), "Picks this arrow slot.");
            }
            Worn.Clear();
            QuiverRowIndex = 0;
            QuiverItem.Register();
            harmony = new Harmony("ishid4.mods.betterarchery");
            harmony.PatchAll(typeof(BetterArchery).Assembly);
        }

        private void OnDestroy()
        {
            harmony?.UnpatchAll(harmony.Id);
            Worn.Clear();
            QuiverRowIndex = 0;
        }

        /// <summary>The player's rows without the hidden one.</summary>
        public static int GetBaseInventoryRows()
            => Player.m_localPlayer ? Player.m_localPlayer.GetInventory().GetHeight() - HiddenRows : 0;

        public static bool IsQuiverEquipped() => Player.m_localPlayer && Worn.ContainsKey(Player.m_localPlayer);

        internal static bool IsQuiver(ItemDrop.ItemData item)
            => item != null && item.m_dropPrefab && item.m_dropPrefab.GetComponent<CustomSlotItem>() is CustomSlotItem slot && slot.m_slotName == "quiver";
    }

    /// <summary>Marks an item prefab as worn in one of this plug-in's slots.</summary>
    public class CustomSlotItem : MonoBehaviour
    {
        public string m_slotName;
    }

    /// <summary>The quiver item, added to the game's item table as the plug-in starts.</summary>
    internal static class QuiverItem
    {
        internal static void Register()
        {
            if (!ObjectDB.instance || ObjectDB.instance.GetItemPrefab("BowQuiver")) return;
            var shelf = new GameObject("BetterArchery prefabs");
            shelf.SetActive(false);
            var prefab = new GameObject("BowQuiver");
            prefab.transform.SetParent(shelf.transform, false);
            prefab.AddComponent<ZNetView>();
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            prefab.AddComponent<CustomSlotItem>().m_slotName = "quiver";
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_quiver";
            shared.m_description = "$item_quiver_description";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_weight = 1f;
            var texture = new Texture2D(32, 32) { name = "BowQuiver" };
            shared.m_icons = new[] { Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) };
            shared.m_icons[0].name = "BowQuiver";
            Localization.instance?.AddWord("item_quiver", "Quiver");
            Localization.instance?.AddWord("item_quiver_description", "Holds arrows.");
            ObjectDB.instance.m_items.Add(prefab);
            if (ZNetScene.instance) ZNetScene.instance.m_prefabs.Add(prefab);
        }
    }

    /// <summary>Every player's grid gets the hidden row under its own rows.</summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerRows
    {
        private static void Postfix(Player __instance)
        {
            if (!BetterArchery.ConfigQuiverEnabled.Value) return;
            Inventory inventory = __instance.GetInventory();
            inventory.SetHeight(inventory.GetHeight() + BetterArchery.HiddenRows);
            BetterArchery.QuiverRowIndex = inventory.GetHeight() - 1;
        }
    }

    /// <summary>What the game places in the first free cell of the player's grid keeps off the hidden row.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
    internal static class HiddenRowFree
    {
        private static void Postfix(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            int rows = BetterArchery.GetBaseInventoryRows();
            if (BetterArchery.QuiverRowIndex <= 0 || !Player.m_localPlayer || Player.m_localPlayer.GetInventory() != __instance || __result.y < rows) return;
            __result = new Vector2i(-1, -1);
            for (int row = 0; row < rows && __result.x < 0; row++)
            {
                int y = topFirst ? row : rows - 1 - row;
                for (int x = 0; x < __instance.GetWidth(); x++)
                {
                    if (__instance.GetItemAt(x, y) != null) continue;
                    __result = new Vector2i(x, y);
                    break;
                }
            }
        }
    }

    /// <summary>A quiver is worn in the plug-in's own slot, beside the game's gear.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class QuiverEquip
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!BetterArchery.IsQuiver(item)) return true;
            __result = __instance.GetInventory().ContainsItem(item) && !__instance.IsItemEquiped(item);
            if (!__result) return false;
            if (BetterArchery.Worn.TryGetValue(__instance, out ItemDrop.ItemData old)) old.m_equipped = false;
            BetterArchery.Worn[__instance] = item;
            item.m_equipped = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class QuiverUnequip
    {
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item != null && BetterArchery.Worn.TryGetValue(__instance, out ItemDrop.ItemData worn) && worn == item) BetterArchery.Worn.Remove(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetEquippedItems))]
    internal static class QuiverWorn
    {
        private static void Postfix(Humanoid __instance, List<ItemDrop.ItemData> __result)
        {
            if (BetterArchery.Worn.TryGetValue(__instance, out ItemDrop.ItemData quiver)) __result.Add(quiver);
        }
    }

    /// <summary>The game's grid shows the arrow cells of the hidden row and hides its other cells.</summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
    public static class InventoryGrid_UpdateGui_Patch
    {
        private static void Postfix(InventoryGrid __instance, Player player)
        {
            if (player && player == Player.m_localPlayer && BetterArchery.QuiverRowIndex > 0) CreateQuiverSlots(__instance);
        }

        public static void CreateQuiverSlots(InventoryGrid grid)
        {
            foreach (InventoryElement element in Hidden(grid))
            {
                bool arrow = element.m_pos.y == BetterArchery.QuiverRowIndex && element.m_pos.x < BetterArchery.ArrowCells;
                if (element.gameObject.activeSelf != arrow) element.gameObject.SetActive(arrow);
            }
        }

        public static void RemoveQuiverSlots(InventoryGrid grid)
        {
            foreach (InventoryElement element in Hidden(grid))
            {
                if (element.gameObject.activeSelf) element.gameObject.SetActive(false);
            }
        }

        private static IEnumerable<InventoryElement> Hidden(InventoryGrid grid)
        {
            int rows = BetterArchery.GetBaseInventoryRows();
            Transform root = grid.m_gridRoot ? grid.m_gridRoot : grid.transform;
            foreach (Transform child in root)
            {
                InventoryElement element = child.GetComponent<InventoryElement>();
                if (element && element.m_pos.y >= rows) yield return element;
            }
        }
    }

    /// <summary>
    /// Puts back into the grid what lies in a hidden place: past the player's rows, or on a cell of
    /// the hidden row that is no arrow cell.
    /// </summary>
    public static class QuiverInventoryRepair
    {
        public static void RecoverHiddenRowItems(Player player)
        {
            if (!player || BetterArchery.QuiverRowIndex <= 0) return;
            Inventory inventory = player.GetInventory();
            int rows = BetterArchery.GetBaseInventoryRows();
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                Vector2i pos = item.m_gridPos;
                if (pos.y >= 0 && pos.y < rows || pos.y == BetterArchery.QuiverRowIndex && pos.x >= 0 && pos.x < BetterArchery.ArrowCells) continue;
                if (Free(inventory, rows) is Vector2i free) item.m_gridPos = free;
            }
        }

        private static Vector2i? Free(Inventory inventory, int rows)
        {
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    if (inventory.GetItemAt(x, y) == null) return new Vector2i(x, y);
                }
            }
            return null;
        }

        /// <summary>The loaded inventory is repaired before play.</summary>
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.LoadPlayerData))]
        private static class OnLoad
        {
            private static void Postfix(Player player) => RecoverHiddenRowItems(player);
        }
    }

    /// <summary>After a grave is emptied, what came back is repaired like a loaded inventory.</summary>
    public static class Tombstone
    {
        [HarmonyPatch(typeof(TombStone), "OnTakeAllSuccess")]
        public static class TombStone_OnTakeAllSuccess_Patch
        {
            public static void Postfix()
            {
                QuiverInventoryRepair.RecoverHiddenRowItems(Player.m_localPlayer);
            }
        }
    }
}
