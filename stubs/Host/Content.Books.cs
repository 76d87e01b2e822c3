// Host content for the books, the weapon dial and the plants: trophies with their lore, a mead that raises a skill, runestones and the raven whose texts the player learns, the achievements, the iron sword slow to draw, a sapling and a ripe crop.
using ItemType = ItemDrop.ItemData.ItemType;

namespace Host
{
    public static partial class Content
    {
        private static void Books()
        {
            BookWords();
            Trophies();
            Effect<SE_Stats>("Leaping", "$se_leaping", "Leaping", 600f, e => { e.m_skillLevel = Skills.SkillType.Jump; e.m_skillLevelModifier = 15f; });
            Item("MeadLeap", "Leaping mead", ItemType.Consumable, s => { s.m_consumeStatusEffect = Effect("Leaping"); s.m_maxStackSize = 10; });
            Texts();
            AchievementLists();
            Drop("SwordIron").m_itemData.m_shared.m_equipDuration = 1f;
            Plants();
        }

        private static void BookWords()
        {
            Word("inventory_activeeffects", "Active effects");
            Word("inventory_achievement_secret", "Secret achievement");
            Word("inventory_achievement_secret_description", "Keep playing to reveal it.");
            Word("piece_rune_read", "Read");
            Word("raven_interact", "Talk");
            Word("raven_hugin", "Hugin");
            Word("piece_plant_healthy", "Healthy");
            Word("piece_plant_wrongbiome", "Wrong biome");
            Word("skill_swim_description", "Swim farther before you tire.");
        }

        /// <summary>Four trophies on two rows of the wall; the boar's and the stag's carry lore.</summary>
        private static void Trophies()
        {
            foreach (var (prefab, english, x, y, lore) in new[]
            {
                ("TrophyNeck", "Neck trophy", 2, 0, null),
                ("TrophyEikthyr", "Eikthyr trophy", 0, 1, "The stag's antlers still crackle with the storm."),
                ("TrophyBoar", "Boar trophy", 0, 0, "Boars root in the meadows and charge when cornered."),
                ("TrophyDeer", "Deer trophy", 1, 0, null),
            })
            {
                Item(prefab, english, ItemType.Trophy, s => { s.m_trophyPos = new UnityEngine.Vector2Int(x, y); s.m_maxStackSize = 20; s.m_weight = 0.5f; });
                if (lore != null) Word("item_" + prefab.ToLowerInvariant() + "_lore", lore);
            }
        }

        /// <summary>A runestone of lore that names the first guardian, a hunter's note, and Hugin with a lesson.</summary>
        private static void Texts()
        {
            RuneStone lore = Prefab("RuneStone_Meadows", typeof(ZNetView), typeof(RuneStone)).GetComponent<RuneStone>();
            lore.m_name = "$piece_runestone";
            lore.m_label = "$lore_meadows_label";
            lore.m_text = "$lore_meadows";
            RuneStone note = Prefab("RuneStone_Note", typeof(ZNetView), typeof(RuneStone)).GetComponent<RuneStone>();
            note.m_name = "$piece_note";
            note.m_label = "$note_camp_label";
            note.m_text = "$note_camp";
            RuneStone hugin = Prefab("Hugin", typeof(ZNetView), typeof(RuneStone)).GetComponent<RuneStone>();
            hugin.m_name = "$raven_hugin";
            hugin.m_label = "$tutorial_fire_label";
            hugin.m_text = "$tutorial_fire_text";
            hugin.m_action = "$raven_interact";
            Word("piece_runestone", "Runestone");
            Word("piece_note", "Note");
            Word("lore_meadows_label", "The first guardian");
            Word("lore_meadows", "Where the meadows end, <color=orange>Eikthyr</color> waits among the stones.");
            Word("note_camp_label", "A hunter's note");
            Word("note_camp", "Left the spare arrows under the <color=yellow>old oak</color>.");
            Word("tutorial_fire_label", "Fire");
            Word("tutorial_fire_text", "Build a campfire to keep warm and cook your meat.");
        }

        /// <summary>One list of four: two in the first group, one in the second, a secret one in the third.</summary>
        private static void AchievementLists()
        {
            var list = new AchievementList();
            list.m_achievements.Add(Deed("leap", "01", "Light on your feet", "Jump three times.", a => a.m_statTrigger.Add(new Achievement.StatTrigger { m_stat = PlayerStatType.Jumps, m_amountAboveEquals = 3f })));
            list.m_achievements.Add(Deed("fallen", "03", "Not yet", "Die once.", a =>
            {
                a.m_isSecret = true;
                a.m_statTrigger.Add(new Achievement.StatTrigger { m_stat = PlayerStatType.Deaths, m_amountAboveEquals = 1f });
            }));
            list.m_achievements.Add(Deed("builder", "02", "Builder", "Raise a workbench.", a =>
            {
                a.m_statTrigger.Add(new Achievement.StatTrigger { m_stat = PlayerStatType.Builds, m_amountAboveEquals = 1f });
                a.m_piecePlacedTriggers.Add(new Achievement.NamedTrigger { m_stat = "piece_workbench", m_amount = 1f });
            }));
            list.m_achievements.Add(Deed("forager", "01", "Forager", "Pick berries from a bush.", a => a.m_pickableTriggers.Add(new Achievement.NamedTrigger { m_stat = "RaspberryBush", m_amount = 1f })));
            Achievements.m_instance?.m_achievementLists.Add(list);
            Word("stat_Jumps", "Jumps");
            Word("stat_Builds", "Pieces built");
            Word("stat_Deaths", "Deaths");
        }

        /// <summary>An achievement whose locked icon's name starts with its group number, as the game's do.</summary>
        private static Achievement Deed(string token, string group, string english, string description, System.Action<Achievement> setup)
        {
            var achievement = new Achievement
            {
                m_name = "$achievement_" + token,
                m_description = "$achievement_" + token + "_description",
                m_icon = Icon(group + "_" + token),
                m_iconLocked = Icon(group + "_" + token + "_locked"),
                m_clickable = true,
            };
            Word("achievement_" + token, english);
            Word("achievement_" + token + "_description", description);
            setup(achievement);
            return achievement;
        }

        /// <summary>A barley sapling that grows only in the meadows and plains, and ripe barley to pick.</summary>
        private static void Plants()
        {
            Plant sapling = Prefab("sapling_barley", typeof(ZNetView), typeof(Plant)).GetComponent<Plant>();
            sapling.m_name = "$piece_sapling_barley";
            sapling.m_growTime = 3000f;
            sapling.m_growTimeMax = 5000f;
            sapling.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Plains;
            Pickable barley = Prefab("Pickable_Barley", typeof(ZNetView), typeof(Pickable)).GetComponent<Pickable>();
            barley.m_itemPrefab = Prefabs["Barley"];
            barley.m_amount = 2;
            Word("piece_sapling_barley", "Barley sapling");
        }
    }
}
