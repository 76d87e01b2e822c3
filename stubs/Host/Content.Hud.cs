// Host content for the HUD jobs: a mead, poison and campfire effects, a fire pit, adrenaline in the trinket, the player's model with hair and beard, and helmet models.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Host
{
    public static partial class Content
    {
        private static void Hud()
        {
            Effect<SE_Poison>("Poison", "$se_poison", "Poisoned", 10f);
            Effect<SE_Stats>("CampFire", "$se_campfire", "Campfire", 0f);
            Effect<SE_Stats>("Potion_tasty", "$se_tasty", "Tasty", 600f, e => e.m_staminaRegenMultiplier = 1.25f);
            Item("MeadTasty", "Tasty mead", ItemType.Consumable, s => { s.m_consumeStatusEffect = Effect("Potion_tasty"); s.m_maxStackSize = 10; });
            Prefabs["TrinketBronze"].GetComponent<ItemDrop>().m_itemData.m_shared.m_maxAdrenaline = 20f;

            GameObject fire = Prefab("fire_pit", typeof(ZNetView), typeof(Piece), typeof(Fireplace));
            Piece(fire, "$piece_firepit", "Campfire", ("Stone", 5), ("Wood", 2));
            fire.GetComponent<Piece>().m_comfort = 1;
            fire.GetComponent<Fireplace>().m_fuelItem = Prefabs["Wood"].GetComponent<ItemDrop>();

            // The body is skinned to two bones; hair and beard bind to the same two.
            GameObject player = Prefabs["Player"];
            Transform visual = Child(player.transform, "Visual");
            Transform hips = Child(Child(visual, "Armature"), "Hips");
            Transform head = Child(hips, "Head");
            SkinnedMeshRenderer body = Child(visual, "body").gameObject.AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = Skin("body");
            body.bones = new[] { hips, head };
            body.rootBone = hips;
            VisEquipment equipment = player.GetComponent<VisEquipment>();
            equipment.m_bodyModel = body;
            equipment.m_helmet = Child(head, "Helmet_attach");
            foreach (string look in new[] { "Hair1", "Beard1" })
            {
                ItemDrop item = Item(look, look, ItemType.Customization);
                Child(item.transform, "attach_skin").gameObject.AddComponent<SkinnedMeshRenderer>().sharedMesh = Skin(look);
            }
            foreach (string helmet in new[] { "HelmetLeather", "HelmetBronze" })
            {
                Transform attach = Child(Prefabs[helmet].transform, "attach");
                // The helmet mesh carries only a name and no vertices or triangles, unlike the
                // game's helmet models, which have geometry.
                attach.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = helmet };
                attach.gameObject.AddComponent<MeshRenderer>();
            }
        }

        private static Transform Child(Transform parent, string name)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            return child;
        }

        /// <summary>A mesh skinned to the body's two bones.</summary>
        private static Mesh Skin(string name) => new Mesh { name = name, bindposes = new Matrix4x4[2] };
    }
}
