// Tests of the HUD jobs: vitals, food, power, status strips, character panel and portrait, key guide, recovery readout, the game's HUD hidden, and the preview.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Host;
using TMPro;
using UnityEngine;
using Xunit;

namespace Ironbound.Tests
{
    /// <summary>
    /// Each test starts a session through Hosted.Start, drives it with text commands and asserts on
    /// what `ui NAME` prints: names, sizes as [WxH], alpha as a=, and centres as "at x,y" on a
    /// 1920x1080 screen.
    /// </summary>
    public class HudTests
    {
        /// <summary>
        /// Sections are joined by plain string concatenation (see the power and status tests), so
        /// this must end in a newline for the next header to start on its own line.
        /// </summary>
        private const string Ironbound = "[HUD]\nStyle = Ironbound\n";

        /// <summary>What `ui NAME` prints, without the text outlines' copies of each label.</summary>
        private static string Ui(Session s, string name) => string.Join("\n", s.Run("ui " + name).Split('\n').Where(l => !l.Contains(" outline ")));

        [Fact]
        public void VitalsShowLossesCriticalHealthExtraBarsExhaustionAndWeapon()
        {
            // Hosted.Start writes this text as the settings file before the session exists, so the
            // Ironbound style is active from the first frame.
            using var s = Hosted.Start(Ironbound);
            s.Run("wait 5");
            Assert.Contains("Track [232x9] a=0.40", Ui(s, "Health"));
            // Six jumps in a row use up enough stamina for the stamina bar to switch to its
            // exhausted track.
            for (int i = 0; i < 6; i++) s.Run("key Space");
            Assert.Contains("Exhausted track", Ui(s, "Stamina"));
            string hud = Ui(s, "Ironbound HUD");
            // With no eitr and no adrenaline the block is 76 px tall; after the eitr and
            // adrenaline bars are added it is 94, so the two bars add 18 px together.
            Assert.StartsWith("Ironbound HUD [513x76]", hud);
            Assert.DoesNotContain("Eitr", hud);
            Assert.DoesNotContain("Adrenaline", hud);
            Assert.Contains("Equipped weapon [513x28] \"Unarmed\"", hud);

            // Magecap gives the eitr pool (50 in the next asserts), the trinket brings the
            // adrenaline bar (max 20), and the sword replaces "Unarmed" in the weapon line.
            foreach (string line in new[] { "give MushroomMagecap", "use MushroomMagecap", "give TrinketBronze", "equip TrinketBronze", "give SwordBronze", "equip SwordBronze" }) s.Run(line);
            // From 25 of 35 health, 10 damage leaves 15. On the 232 px track, fill is 15/35·232 ≈
            // 99.4 and the recent-loss segment still spans the old 25/35·232 ≈ 165.7.
            s.Run("hurt 10");
            hud = Ui(s, "Ironbound HUD");
            Assert.StartsWith("Ironbound HUD [513x94]", hud);
            Assert.Matches("Eitr \\[513x6\\][^§]*\"\\d <size=85%>/ 50</size>\"", hud);
            Assert.Contains("\"1 <size=85%>/ 20</size>\"", hud);
            Assert.Contains("Equipped weapon [513x28] \"Bronze sword\"", hud);
            Assert.Contains("\"15 <size=75%>/ 35</size>\"", hud);
            Assert.Contains("Recent loss [165.7x9]", hud);
            Assert.Contains("Fill [99.4x9]", hud);
            Assert.DoesNotContain("Critical", hud);
            s.Run("wait 3");
            hud = Ui(s, "Ironbound HUD");
            // Three seconds later the recent-loss segment has shrunk to the fill's 99.4 px.
            Assert.Contains("Recent loss [99.4x9]", hud);
            Assert.DoesNotContain("Adrenaline", hud);
            // Seven more damage takes health from 15 to 8 of 35, which turns on the bar's glow and
            // the full-screen vignette.
            s.Run("hurt 7");
            Assert.Contains("Critical glow", Ui(s, "Health"));
            Assert.Matches(@"^Critical health vignette \[1920x1080\] a=0\.[1-2]\d at", Ui(s, "Critical health vignette"));

            // The new section is appended and reloaded with F7; without numbers, no "<size=" tag
            // remains anywhere in the vitals text.
            File.AppendAllText(s.ConfigPath(), "[HUD.Vitals]\nShowNumbers = false\n");
            s.Run("key F7");
            Assert.DoesNotContain("size=", Ui(s, "Ironbound HUD"));
        }

        [Fact]
        public void FoodRingsFillCountDownAndPulseWhenFoodCanBeEatenAgain()
        {
            using var s = Hosted.Start(Ironbound);
            // With nothing eaten, each of the three food slots shows only its duration track.
            Assert.Equal(3, Regex.Matches(Ui(s, "Ironbound Active Food"), @"Duration Track \[46x46\] a=0\.50").Count);
            foreach (string line in new[] { "give CookedMeat", "give Raspberry", "use CookedMeat", "use Raspberry" }) s.Run(line);
            string food = Ui(s, "Ironbound Active Food");
            Assert.Matches("sprite=CookedMeat\\s+Countdown \\[52x18\\] \"20m\"[^§]*sprite=Raspberry\\s+Countdown \\[52x18\\] \"10m\"", food);
            // After two foods only the third, empty slot keeps its track, and no Remaining ring is
            // drawn yet.
            Assert.Single(Regex.Matches(food, @"Duration Track \[46x46\] a=0\.50"));
            Assert.DoesNotMatch(@"Remaining \[46x46\] a=", food);

            // Setting the second food's time to 42 s directly switches its countdown from minutes
            // to seconds and brings up its Remaining ring.
            s.Player.GetFoods()[1].m_time = 42f;
            s.Run("wait 0.1");
            food = Ui(s, "Ironbound Active Food");
            Assert.Contains("\"42s\"", food);
            Assert.Single(Regex.Matches(food, @"Remaining \[46x46\] a=0\.\d\d"));
            // With 0.5 s left and a 1 s wait the raspberry runs out, so two slots are empty again.
            s.Player.GetFoods()[1].m_time = 0.5f;
            s.Run("wait 1");
            Assert.Equal(2, Regex.Matches(Ui(s, "Ironbound Active Food"), @"Duration Track \[46x46\] a=0\.50").Count);
        }

        [Fact]
        public void PowerEmblemGoesFromUnclaimedToActiveCooldownAndReady()
        {
            // 0.1 minutes is a 6 s power and 0.2 minutes a 12 s cooldown. After 6.5 s the power
            // has ended, and about 5.5 s of cooldown remain, shown as 6.
            using var s = Hosted.Start(Ironbound + "[Gameplay.ForsakenPowers]\nDurationMinutes = 0.1\nCooldownMinutes = 0.2\n");
            string power = Ui(s, "Forsaken Power");
            Assert.Contains("Caption [198x26] \"UNCLAIMED\"", power);
            Assert.Contains("\"A POWER AWAITS\"", power);
            s.Run("spawn BossStone_Eikthyr stone");
            Assert.StartsWith("Guardian stone\nEikthyr", s.Run("look stone"));
            s.Run("key E");
            power = Ui(s, "Forsaken Power");
            Assert.Contains("Name [198x33] \"EIKTHYR\"", power);
            Assert.Contains("Label [20x26] \"F\"", power);
            Assert.Contains("State [198x24] \"<color=#C5A65C>Ready</color>\"", power);
            Assert.DoesNotContain("Ready Pulse", power);

            s.Run("key F");
            Assert.Contains("\"Run & jump - <color=#C5A65C><mspace=0.6em>6</mspace></color>\"", Ui(s, "State"));
            s.Run("wait 6.5");
            Assert.Contains("\"Cooldown - <color=#C5A65C><mspace=0.6em>6</mspace></color>\"", Ui(s, "State"));
            while (!Ui(s, "State").Contains("Ready")) s.Run("wait 0.1");
            Assert.Contains("Ready Pulse", Ui(s, "Forsaken Power"));
            s.Run("wait 1");
            Assert.DoesNotContain("Ready Pulse", Ui(s, "Forsaken Power"));
        }

        [Fact]
        public void StatusStripsSortBuffsDebuffsComfortAndCombat()
        {
            using var s = Hosted.Start(Ironbound);
            foreach (string line in new[] { "give BeltStrength", "give MeadTasty", "give Wood 5", "equip BeltStrength", "use MeadTasty", "spawn fire_pit fire", "look fire", "key E", "wait 0.2" }) s.Run(line);
            string strip = Ui(s, "Ironbound Status");
            // The strip lists Strength, then Tasty with 10:00, then Comfort 2 with the campfire
            // icon, in that order.
            Assert.Matches("\"Strength\"[^§]*\"Tasty\"\\s+Value \\[30x28\\] \"10:00\"[^§]*\"Comfort\"\\s+Value \\[6x28\\] \"2\" a=0.75\\s+Icon \\[20x20\\] sprite=CampFire", strip);
            // The empty debuff strip is 0x0 at y 978.1. One 24 px row moves its centre to 966.1,
            // which is 12 px, half the row.
            Assert.Equal("Ironbound Debuffs [0x0] at 960,978.1", Ui(s, "Ironbound Debuffs"));

            // Poison shows only in the debuff strip, while the buff strip gains "In combat".
            s.Run("hurt 4 poison");
            s.Run("wait 1");
            string debuffs = Ui(s, "Ironbound Debuffs");
            Assert.StartsWith("Ironbound Debuffs [87x24] at 960,966.1", debuffs);
            Assert.Contains("Name [44x24] \"Poisoned\"", debuffs);
            Assert.DoesNotContain("Poisoned", Ui(s, "Ironbound Status"));
            Assert.Contains("\"In combat\"", Ui(s, "Ironbound Status"));
            Assert.True(s.Player.GetHealth() < 25f);
        }

        [Fact]
        public void CharacterPanelShowsNameArmourWeightAndParty()
        {
            using var server = new NetworkTests.Remote(Ironbound, options: "--character Ragna");
            // The session joins the remote on its port, then waits until the other player's health
            // bar appears under "Visible players".
            using var s = Hosted.Start(Ironbound, o => o.Connect = server.Port);
            s.Run("move 40 31 30");
            NetworkTests.Until(s, () => Ui(s, "Visible players").Contains("Health [186x4]"));
            string panel = Ui(s, "Ironbound Character");
            Assert.Contains("Name [205x43] \"HOST\"", panel);
            Assert.Contains("Heading [270x18] \"PARTY  ·  1\"", panel);
            Assert.Matches("Name \\[130x24\\] \"Ragna\"\\s+Distance \\[55x24\\] \"50m\" a=0.60\\s+Health \\[186x4\\]", panel);
            Assert.Contains("Carry weight [112x22] \"0 <size=85%>/ 300</size>\"", panel);
            // The label's colour is read before loading up, so a change can be detected without
            // knowing the exact colours.
            TMP_Text weight = UiTree.Find("Carry weight").GetComponent<TMP_Text>();
            Color normal = weight.color;
            // The helmet gives armour 8, and 200 stone push the weight to 405 against the 300
            // limit, which changes the label's colour.
            foreach (string line in new[] { "give HelmetBronze", "equip HelmetBronze", "give Stone 200", "wait 0.6" }) s.Run(line);
            panel = Ui(s, "Ironbound Character");
            Assert.Contains("Armor [64x22] \"8\"", panel);
            Assert.Contains("\"405 <size=85%>/ 300</size>\"", panel);
            Assert.NotEqual(normal, weight.color);
        }

        /// <summary>
        /// This list is static and filled by the Camera.Render postfix below; tests run one at a
        /// time, so only one session writes to it.
        /// </summary>
        private static readonly List<string> Rendered = new List<string>();

        /// <summary>Notes what a portrait render would draw: the meshes under the portrait studio.</summary>
        private static void Render(Camera __instance)
        {
            // The list is cleared on every render, so it holds only the meshes of the latest
            // portrait.
            Rendered.Clear();
            // Disabled renderers are skipped, which is how a hidden helmet drops out. Skinned
            // meshes are named by their shared mesh and all others by their MeshFilter.
            foreach (Renderer r in __instance.transform.parent.GetComponentsInChildren<Renderer>())
                if (r.enabled) Rendered.Add(r is SkinnedMeshRenderer skin ? skin.sharedMesh.name : r.GetComponent<MeshFilter>().sharedMesh.name);
        }

        [Fact]
        public void PortraitRendersTheModelAgainWhenGearOrHelmetSettingChanges()
        {
            // A separate Harmony id lets the finally block remove only this postfix, even after a
            // failed assert, so later tests render unpatched.
            var harmony = new Harmony("tests.portrait");
            harmony.Patch(AccessTools.Method(typeof(Camera), nameof(Camera.Render)), postfix: new HarmonyMethod(typeof(HudTests), nameof(Render)));
            try
            {
                using var s = Hosted.Start(Ironbound);
                // A 1.2 s wait leaves time for a portrait render after each change.
                s.Run("wait 1.2");
                Assert.Equal(new[] { "body", "Hair1", "Beard1" }, Rendered);
                string panel = Ui(s, "Ironbound Character");
                Assert.Contains("Face [84x84] texture=Ironbound Character Portrait", panel);
                Assert.DoesNotContain("Rune", panel);

                foreach (string line in new[] { "give HelmetBronze", "equip HelmetBronze", "wait 1.2" }) s.Run(line);
                Assert.Equal(new[] { "HelmetBronze", "body", "Hair1", "Beard1" }, Rendered);
                File.AppendAllText(s.ConfigPath(), "[HUD.Character]\nShowHelmet = false\n");
                s.Run("key F7");
                s.Run("wait 1.2");
                Assert.Equal(new[] { "body", "Hair1", "Beard1" }, Rendered);

                // No header is written here, so the key falls under [HUD.Character], the last
                // header appended above.
                File.AppendAllText(s.ConfigPath(), "ShowPortrait = false\n");
                s.Run("key F7");
                panel = Ui(s, "Ironbound Character");
                Assert.Contains("Rune [38x46] \"ᚱ\"", panel);
                Assert.DoesNotContain("Face", panel);
                // Errors yields the log lines that start with "[Error" or "[Warning".
                Assert.Empty(s.Errors());
            }
            finally
            {
                harmony.UnpatchAll("tests.portrait");
            }
        }

        [Fact]
        public void KeyGuideFollowsTheActiveHintGroupAndDocks()
        {
            using var s = Hosted.Start(Ironbound);
            // Unarmed, the guide has no hints and measures 0x0.
            Assert.StartsWith("Ironbound Key Hints [0x0]", Ui(s, "Ironbound Key Hints"));
            foreach (string line in new[] { "give SwordBronze", "equip SwordBronze", "wait 0.2" }) s.Run(line);
            string keys = Ui(s, "Ironbound Key Hints");
            Assert.Matches("\"Mouse0\"\\s+Label \\[34.5x18\\] \"Attack\"[^§]*\"Mouse1\"\\s+Label \\[29.3x18\\] \"Block\"", keys);
            // With the sword, the guide sits at bottom centre and the game's own CombatHints are
            // hidden.
            Assert.Equal(new Vector2(960, 15), Centre(keys));
            Assert.StartsWith("no visible UI object", Ui(s, "CombatHints"));

            // Tab opens the inventory; the guide switches to the Close hint and docks at the right
            // edge.
            s.Run("key Tab");
            s.Run("wait 0.2");
            keys = Ui(s, "Ironbound Key Hints");
            Assert.Matches("\"Tab\"\\s+Label \\[35.5x15.6\\] \"Close\"", keys);
            Assert.Equal(new Vector2(1855.8f, 540), Centre(keys));
            s.Run("key Tab");
            // Wood is given before reopening so the crafting panel appears, and the guide then
            // lines up with its x.
            s.Run("give Wood 10");
            s.Run("key Tab");
            s.Run("wait 0.2");
            Assert.Equal(Centre(Ui(s, "Ironbound Crafting")).x, Centre(Ui(s, "Ironbound Key Hints")).x);
        }

        private static Vector2 Centre(string ui)
        {
            // Only the first " at x,y" in the text is read; with no match the groups are empty and
            // float.Parse throws.
            Match at = Regex.Match(ui, @" at ([\d.]+),([\d.]+)");
            // The invariant culture keeps "." as the decimal point whatever the machine's locale.
            return new Vector2(float.Parse(at.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(at.Groups[2].Value, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void RecoveryReadoutShowsRegainWhileBelowMaximumOnly()
        {
            using var s = Hosted.Start(Ironbound);
            s.Run("wait 0.5");
            // At full health and stamina no "/s" rate is printed.
            Assert.DoesNotContain("/s", Ui(s, "Vitals recovery"));
            foreach (string line in new[] { "give CookedMeat", "give Raspberry", "use CookedMeat", "use Raspberry", "wait 0.5" }) s.Run(line);
            string recovery = Ui(s, "Vitals recovery");
            Assert.Contains("Health per second [70x20] \"+0.3/s\"", recovery);
            // Eating raises both maximums, so both vitals are below full: +0.3/s health and +6.0/s
            // stamina.
            Assert.Contains("Stamina per second [70x20] \"+6.0/s\"", recovery);
            s.Run("wait 6");
            recovery = Ui(s, "Vitals recovery");
            Assert.Contains("\"+0.3/s\"", recovery);
            // After 6 s stamina is full and its text is empty, while health is still regaining.
            Assert.EndsWith("Stamina per second [70x20]", recovery);
        }

        /// <summary>The game's HUD, after the player took up a power (so the game shows its power box).</summary>
        private static string Claimed(Session s)
        {
            // Claiming the stone makes the game build its power box, so both the plain and the
            // styled HUD have one to compare.
            foreach (string line in new[] { "spawn BossStone_Eikthyr stone", "look stone", "key E" }) s.Run(line);
            return Ui(s, "hud");
        }

        [Fact]
        public void GameHudPartsHideWithTheirSwitchesAndComeBackOnVanilla()
        {
            string vanilla;
            // The plain session is disposed before the styled one starts, because sessions share
            // the engine's statics.
            using (var plain = Hosted.Start()) vanilla = Claimed(plain);
            using var s = Hosted.Start(Ironbound + "[HUD.Status]\nEnabled = false\n");
            string hud = Claimed(s);
            // With [HUD.Status] off, the game's StatusEffects stays visible and no Ironbound
            // Status is built.
            foreach (string part in new[] { "HealthPanel", "StaminaPanel", "EitrPanel", "AdrenalinePanel", "GuardianPower" }) Assert.DoesNotContain(part, hud);
            Assert.Contains("StatusEffects", hud);
            Assert.DoesNotContain("Ironbound Status", hud);
            File.AppendAllText(s.ConfigPath(), "[HUD.Vitals]\nShowForsakenPower = false\n");
            s.Run("key F7");
            Assert.Contains("GuardianPower", Ui(s, "hud"));

            // Switching the style to Vanilla in the F10 window should bring back every hidden part
            // of the game's HUD.
            foreach (string line in new[] { "key F10", "click HUD", "click Row Style/Control/Segment Vanilla", "key Escape" }) s.Run(line);
            // The same parts show, though those built again sit later among their siblings.
            Assert.Equal(vanilla.Split('\n').Order(), Ui(s, "hud").Split('\n').Order());
        }

        [Fact]
        public void PreviewActionTogglesTheSampleHud()
        {
            using var s = Hosted.Start();
            // The session runs without the Ironbound style, so the preview's sample values come
            // from the preview itself and not from the player.
            foreach (string line in new[] { "key F10", "click HUD", "click Action Preview HUD/Run" }) s.Run(line);
            string preview = Ui(s, "Ironbound HUD Preview");
            Assert.Contains("Equipped weapon [513x28] \"Bronze axe\"", preview);
            Assert.Contains("Name [205x43] \"RAGNHILD\"", preview);
            Assert.Contains("Name [198x33] \"EIKTHYR\"", preview);
            Assert.Contains("\"Build menu\"", preview);
            Assert.DoesNotContain("Ironbound HUD [", Ui(s, "hud"));
            // A second Run hides the preview again, leaving only its empty full-screen root.
            s.Run("click Action Preview HUD/Run");
            Assert.Equal("Ironbound HUD Preview [1920x1080] at 960,540", Ui(s, "Ironbound HUD Preview"));
            Assert.Empty(s.Errors());
        }
    }
}
