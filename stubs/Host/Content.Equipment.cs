// Host content for the equipment jobs: a second utility item whose worn effect stacks beside the belt's, and the words of the chest and grave actions.
using ItemType = ItemDrop.ItemData.ItemType;

namespace Host
{
    public static partial class Content
    {
        private static void Equipment()
        {
            Word("inventory_takeall", "Take all");
            Word("msg_tombstone_emptied", "Tombstone emptied");
            Effect<SE_Stats>("Wishbone", "$se_wishbone", "Wishbone", 0f);
            Item("Wishbone", "Wishbone", ItemType.Utility, s => { s.m_equipStatusEffect = Effect("Wishbone"); s.m_weight = 0.1f; });
        }
    }
}
