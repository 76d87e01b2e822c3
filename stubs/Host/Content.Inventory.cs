// Host content for the inventory windows: ore that may not be teleported, a quest item that may not be deleted, the leather set's effect, and the words of the item tooltips.
using ItemType = ItemDrop.ItemData.ItemType;

namespace Host
{
    public static partial class Content
    {
        private static void InventoryWindows()
        {
            Prefabs["CopperOre"].GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;
            Item("CryptKey", "Swamp key", ItemType.Material, s => s.m_questItem = true);
            var set = Effect<SE_Stats>("SetEffect_Leather", "$se_leatherset", "Leather set", 0f, e => e.m_staminaRegenMultiplier = 1.1f);
            foreach (string piece in new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" })
            {
                Prefabs[piece].GetComponent<ItemDrop>().m_itemData.m_shared.m_setStatusEffect = set;
            }
            foreach (var (token, english) in new[] { ("inventory_slash", "Slash"), ("inventory_pierce", "Pierce"), ("inventory_blunt", "Blunt"), ("inventory_fire", "Fire"),
                ("item_noteleport", "Can't be teleported"), ("item_seteffect", "Set effect"), ("item_parts", "parts"), ("se_staminaregen", "Stamina regen") })
            {
                Word(token, english);
            }
        }
    }
}
