// Host content for the HUD-in-the-world jobs: a bed (home), a portal, an altar of five long-named offerings (the build task panel's chips run to three rows), and the meadows' weathers that the forecast rolls from.
using UnityEngine;

namespace Host
{
    public static partial class Content
    {
        private static void HudWorld()
        {
            GameObject bed = Prefab("bed", typeof(ZNetView), typeof(Piece), typeof(Bed));
            Piece(bed, "$piece_bed", "Bed", ("Wood", 8));
            Word("piece_bed_setspawn", "Set spawn");
            Word("msg_spawnpointset", "Spawn point set");
            Piece(Prefab("portal_wood", typeof(ZNetView), typeof(Piece)), "$piece_portal", "Portal", ("Wood", 20));
            GameObject altar = Prefab("piece_offeraltar", typeof(ZNetView), typeof(Piece));
            Piece(altar, "$piece_offeraltar", "Offering altar", ("ArmorBronzeLegs", 1), ("ArmorBronzeChest", 1), ("MeadBaseMinorHealing", 1), ("MeadMinorHealing", 1), ("BlackMetalScrap", 5));
            Word("piece_offeraltar_description", "Lay armour, mead and metal on its stones, and the gods may look kindly on the hall.");
            Prefabs["_HammerPieceTable"].GetComponent<PieceTable>().m_pieces.Add(altar);
            if (!EnvMan.instance) return;
            // The meadows roll mostly clear skies, now and then mist.
            var meadows = new BiomeSector { Biome = Heightmap.Biome.Meadows };
            foreach (var (name, weight) in new[] { ("Clear", 5f), ("Misty", 1f) })
            {
                var env = new EnvSetup { m_name = name };
                EnvMan.instance.m_environments.Add(env);
                meadows.m_environments.Add(new EnvEntry { m_weight = weight, m_env = env });
            }
            EnvMan.instance.m_biomes.Add(meadows);
        }
    }
}
