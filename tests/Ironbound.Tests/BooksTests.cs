// Tests of the books (skills, trophies, compendium, achievements) over the game's info dialogs, the weapon dial and the plants' status in their hover text.
using Host;
using UnityEngine;
using Xunit;

namespace Ironbound.Tests
{
    public class BooksTests
    {
        private const string Books = "[HUD.Skills]\nStyle = Ironbound\n[HUD.Trophies]\nStyle = Ironbound\n[HUD.Compendium]\nStyle = Ironbound\n[HUD.Achievements]\nStyle = Ironbound\n";

        private static void Run(Session s, params string[] commands)
        {
            foreach (string command in commands) s.Run(command);
        }

        /// <summary>The game's skills dialog opens under the overlay, hidden; a tab opens the trophies instead; Close shuts it and leaves it as it was; a Vanilla book keeps the game's dialog.</summary>
        [Fact]
        public void BookCoversTheGameDialogAndSwitchesByTab()
        {
            using var s = Hosted.Start("[HUD.Skills]\nStyle = Ironbound\n[HUD.Trophies]\nStyle = Ironbound\n");
            InventoryGui gui = InventoryGui.instance;
            Run(s, "key Tab", "click Skills", "wait");
            string book = s.Run("ui Ironbound Skills");
            foreach (string part in new[] { "Library [", "Details [", "Preview [", "\"Skills\"", "\"Trophies\"", "\"Compendium\"", "\"Achievements\"", "Close [", "Description [470x356] \"Swords.\"" }) Assert.Contains(part, book);
            Assert.True(gui.m_skillsDialog.gameObject.activeSelf);
            Assert.Equal("no visible UI object SkillsDialog", s.Run("ui SkillsDialog"));
            Run(s, "click Trophies", "wait");
            Assert.False(gui.m_skillsDialog.gameObject.activeSelf);
            Assert.Null(gui.m_skillsDialog.GetComponent<CanvasGroup>());
            Assert.StartsWith("Ironbound Trophies [", s.Run("ui Ironbound Trophies"));
            Assert.Equal("no visible UI object Ironbound Skills", s.Run("ui Ironbound Skills"));
            Run(s, "click Close", "wait");
            Assert.Equal("no visible UI object Ironbound Trophies", s.Run("ui Ironbound Trophies"));
            Assert.False(gui.m_trophiesPanel.activeSelf);
            Assert.Null(gui.m_trophiesPanel.GetComponent<CanvasGroup>());
            Run(s, "click Texts", "wait");
            Assert.Contains("TopicList [300x480] \"Active effects\"", s.Run("ui TextsDialog"));
            Assert.Equal("no visible UI object Ironbound Compendium", s.Run("ui Ironbound Compendium"));
        }

        /// <summary>Four jumps and a mead: Jump at 2 with +15 from the mead, a third of the way to 3 on its bar, and its description; at 100 the next-level bar reads Mastered.</summary>
        [Fact]
        public void SkillsBookShowsLevelBonusAndProgress()
        {
            using var s = Hosted.Start(Books);
            Run(s, "key Space", "key Space", "key Space", "key Space", "give MeadLeap", "use MeadLeap", "key Tab", "click Skills", "wait", "click Jump", "wait");
            Assert.Contains("\"<color=#9A9184>TOTAL</color>   2 / 2300\"", s.Run("ui Total"));
            Assert.Contains("\"17\"", s.Run("ui Scroll"));
            Assert.Contains("\"Jump\"", s.Run("ui Title"));
            Assert.Contains("\"2\"", s.Run("ui Level"));
            Assert.Contains("\"+15\"", s.Run("ui Bonus"));
            Assert.Contains("\"32%\"", s.Run("ui Next Value"));
            Assert.Contains("\"Jump higher and tire less doing it.\"", s.Run("ui Description"));
            s.Player.GetSkills().SetSkillLevel(Skills.SkillType.Jump, 100f);
            s.Run("wait");
            Assert.Contains("\"Mastered\"", s.Run("ui Next Value"));
        }

        /// <summary>Two of four trophies taken: the wall in the game's order, the taken ones in colour; the first taken one's lore; an untaken one is "Unknown trophy".</summary>
        [Fact]
        public void TrophiesBookShowsTheWall()
        {
            using var s = Hosted.Start(Books);
            Run(s, "give TrophyDeer", "give TrophyBoar", "key Tab", "click Trophies", "wait");
            string wall = s.Run("ui Ironbound Trophies");
            Assert.Contains("\"<color=#9A9184>TAKEN</color>   2 / 4\"", wall);
            Assert.Matches("sprite=TrophyBoar\n(.|\n)*sprite=TrophyDeer\n(.|\n)*sprite=TrophyNeck \\(monochrome\\) a=0.45(.|\n)*sprite=TrophyEikthyr \\(monochrome\\)", wall);
            Assert.Contains("Title [470x44] \"Boar\"", wall);
            Assert.Contains("Boars root in the meadows", wall);
            Run(s, "click Icon", "wait");
            Assert.Contains("\"Unknown trophy\"", s.Run("ui Title"));
        }

        /// <summary>A runestone, Hugin's lesson and a note read: four chapters; the runestone's page names Eikthyr and shows his power; the lesson shows the player's own power once taken.</summary>
        [Fact]
        public void CompendiumSortsTextsIntoChapters()
        {
            using var s = Hosted.Start(Books);
            Run(s, "spawn RuneStone_Meadows stone", "look stone", "key E", "spawn Hugin hugin", "look hugin", "key E", "spawn RuneStone_Note note", "look note", "key E", "key Tab", "click Texts", "wait");
            Assert.Matches("\"Journal\"(.|\n)*\"Active effects\"(.|\n)*\"Hugin's Lessons\"(.|\n)*\"Runestones\"(.|\n)*\"Notes\"", s.Run("ui Ironbound Compendium"));
            Run(s, "click Runestones");
            Assert.Contains("\"The first guardian\"", s.Run("ui Title"));
            Assert.Contains("<color=#CDAE7C>Eikthyr</color>", s.Run("ui Body"));
            Assert.Contains("sprite=GP_Eikthyr", s.Run("ui Glyph"));
            Run(s, "click Hugin's Lessons");
            Assert.Contains("\"Fire\"", s.Run("ui Title"));
            Assert.DoesNotContain("GP_Eikthyr", s.Run("ui Glyph"));
            Run(s, "key Escape", "key Tab", "spawn BossStone_Eikthyr boss 0 31 3", "look boss", "key E", "key Tab", "click Texts", "wait", "click Hugin's Lessons");
            Assert.Contains("sprite=GP_Eikthyr", s.Run("ui Glyph"));
        }

        /// <summary>The badges by group, none unlocked: unmet conditions hide their names and numbers, a locked secret one its text; three jumps and a death unlock two, and the secret one shows itself.</summary>
        [Fact]
        public void AchievementsBookShowsBadgesAndConditions()
        {
            using var s = Hosted.Start(Books);
            Run(s, "key Tab", "click Achievements", "wait");
            string book = s.Run("ui Ironbound Achievements");
            Assert.Contains("\"<color=#9A9184>UNLOCKED</color>   0 / 4\"", book);
            Assert.Matches("sprite=01_leap_locked a=0.35(.|\n)*sprite=01_forager_locked(.|\n)*sprite=02_builder_locked(.|\n)*sprite=03_fallen_locked", book);
            Assert.Contains("Title [470x44] \"Light on your feet\"", book);
            Assert.Contains("Name [330x24] \"???\" a=0.40\n        Count [120x24] \"??? / ???\"", book);
            Run(s, "click Icon", "wait");
            Assert.Contains("\"Secret achievement\"", s.Run("ui Title"));
            Assert.Contains("\"Secret · Locked\"", s.Run("ui Kind"));
            Assert.Contains("\"Keep playing to reveal it.\"", s.Run("ui Body"));
            Assert.DoesNotContain("CONDITIONS", s.Run("ui Conditions Label"));
            Run(s, "key Escape", "key Tab", "key Space", "key Space", "key Space", "die", "key Tab", "click Achievements", "wait");
            book = s.Run("ui Ironbound Achievements");
            Assert.Contains("UNLOCKED</color>   2 / 4\"", book);
            Assert.Contains("sprite=01_leap\n", book);
            Assert.Contains("Title [470x44] \"Not yet\"", book);
            Assert.Contains("\"Secret · Unlocked\"", book);
            Assert.Contains("Name [330x24] \"Deaths\"\n        Count [120x24] \"1 / 1\"", book);
        }

        /// <summary>Hold V: the dial lists the weapons, the game sees a radial, the view stays; aiming names the iron sword; letting go queues it, and running waits until it is drawn.</summary>
        [Fact]
        public void WeaponDialEquipsWhatIsAimedAt()
        {
            using var s = Hosted.Start();
            Run(s, "give SwordIron", "give ShieldWood", "give Torch", "hold V", "wait 0.3");
            Quaternion facing = s.Player.transform.rotation;
            string dial = s.Run("ui Ironbound Weapon Dial");
            Assert.Equal(3, dial.Split("Piece [").Length - 1);
            Assert.Contains("sprite=ShieldWood", dial);
            Assert.StartsWith("RadialHints [", s.Run("ui RadialHints"));
            Run(s, "stick 0.9 -0.5", "wait 0.2");
            Assert.Contains("\"Wood shield\"", s.Run("ui Ironbound Weapon Dial/Dial/Title"));
            Run(s, "stick 0 0", "mouse -300 200", "wait 0.2");
            Assert.Contains("\"Iron sword\"", s.Run("ui Title"));
            Assert.Contains("\"Slash 55\"", s.Run("ui Detail"));
            Assert.Equal(facing, s.Player.transform.rotation);
            Run(s, "release V", "hold W+LeftShift", "wait 0.4");
            Assert.Equal(0.8f, s.Player.transform.position.z, 1);
            Assert.Equal("SwordIron (0, 0) x1 q1\nShieldWood (1, 0) x1 q1\nTorch (2, 0) x1 q1", s.Run("inv"));
            Run(s, "wait 1", "release W+LeftShift");
            Assert.Contains("SwordIron (0, 0) x1 q1 equipped", s.Run("inv"));
            Assert.True(s.Player.transform.position.z > 3f);
        }

        /// <summary>Let go without aiming and nothing is drawn; over the open inventory the dial does not open.</summary>
        [Fact]
        public void WeaponDialNeedsAimAndAFreeScreen()
        {
            using var s = Hosted.Start();
            Run(s, "give SwordIron", "hold V", "wait 0.2", "release V", "wait 1.2");
            Assert.Equal("SwordIron (0, 0) x1 q1", s.Run("inv"));
            Run(s, "key Tab", "hold V", "wait 0.2");
            Assert.Equal("no visible UI object Ironbound Weapon Dial", s.Run("ui Ironbound Weapon Dial"));
        }

        /// <summary>A sapling counts down, or is blocked in the wrong biome; ripe barley is ready; a picked bush counts down its regrowth.</summary>
        [Fact]
        public void PlantStatusShowsInHoverText()
        {
            using var s = Hosted.Start();
            Run(s, "spawn sapling_barley sapling", "spawn Pickable_Barley barley 2 31 0", "spawn RaspberryBush bush -2 31 0");
            Assert.Matches("^Barley sapling \\( Healthy \\)\nGrowing — ready in ~1h \\d+m$", s.Run("look sapling"));
            Assert.EndsWith("Pick up\nReady to harvest", s.Run("look barley"));
            Run(s, "look bush", "key E", "wait 1");
            Assert.Equal("Raspberries\nRegrowing — ready in ~4m 59s", s.Run("look bush"));
            Run(s, "move 1500 31 0", "spawn sapling_barley far");
            Assert.Equal("Barley sapling ( Wrong biome )\nGrowth blocked — fix the condition above", s.Run("look far"));
        }

        /// <summary>With the status off the game's own hover text stays as it is.</summary>
        [Fact]
        public void PlantStatusOffKeepsTheGameText()
        {
            using var s = Hosted.Start("[QualityOfLife.Plants]\nShowGrowthStatus = false\n");
            Run(s, "spawn sapling_barley sapling", "spawn RaspberryBush bush -2 31 0", "look bush", "key E");
            Assert.Equal("Barley sapling ( Healthy )", s.Run("look sapling"));
            Assert.Equal("", s.Run("look bush"));
        }
    }
}
