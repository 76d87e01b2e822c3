// Host content for the mount companion: the Lox's saddle item and visual, and the player's spawn and skill-up effects.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Host
{
    public static partial class Content
    {
        /// <summary>Lets the Lox be saddled with its item, gives it a body to show, and gives the player its particle effects.</summary>
        private static void Mounts()
        {
            ItemDrop saddle = Item("SaddleLox", "Lox saddle", ItemType.Utility, s => s.m_weight = 10f);
            GameObject lox = Prefabs["Lox"];
            lox.GetComponent<Tameable>().m_saddleItem = saddle;
            var visual = new GameObject("Visual");
            visual.transform.SetParent(lox.transform, false);
            visual.AddComponent<SkinnedMeshRenderer>();
            lox.GetComponent<Character>().m_visual = visual;
            Player player = Prefabs["Player"].GetComponent<Player>();
            player.m_spawnEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Particles("vfx_spawn") } };
            player.m_skillLevelupEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Particles("vfx_skillup") } };
        }

        private static GameObject Particles(string name)
        {
            GameObject prefab = Prefab(name, typeof(ParticleSystem));
            prefab.AddComponent<AudioSource>();
            return prefab;
        }
    }
}
