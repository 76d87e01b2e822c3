// Tests of the HUD-in-the-world jobs: hover prompt, crosshair ammo, combat indicator, action bar, build task panel, compass, minimap info and skin, large map, mount panel, tamed animal dots.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Ironbound.Tests
{
    /// <summary>
    /// Each test starts its own hosted game session with Hosted.Start, passing config text, and
    /// drives it through text commands with Run. It then checks the printed UI tree, or reads
    /// components straight from the scene. The using declarations dispose each session when the
    /// test ends.
    /// </summary>
    public class HudWorldTests
    {
        private const string Ironbound = "[HUD]\nStyle = Ironbound\n";

        /// <summary>What `ui NAME` prints, without the text outlines' copies of each label.</summary>
        private static string Ui(Session s, string name) => string.Join("\n", s.Run("ui " + name).Split('\n').Where(l => !l.Contains(" outline ")));

        private static void Reload(Session s, string cfg)
        {
            File.AppendAllText(s.ConfigPath(), cfg);
            // F7 makes the running game reload the config file; the commands after it in each test
            // see the new values.
            s.Run("key F7");
            // Gives the reload 0.2 s to rebuild the UI before the caller inspects it.
            s.Run("wait 0.2");
        }

        /// <summary>
        /// The Ironbound prompt replaces the game's hover text with rows of key caps, and the
        /// game's HoverName and crosshair sprite are hidden. Switching back to Vanilla restores
        /// both.
        /// </summary>
        [Fact]
        public void HoverPromptRedrawsTheGameTextAsKeycapRowsWithTheThemedReticle()
        {
            using var s = Hosted.Start(Ironbound);
            // The short wait lets the prompt redraw after the look target changes.
            foreach (string line in new[] { "spawn piece_chest_wood chest", "look chest", "wait 0.1" }) s.Run(line);
            // The game text is split into rows: a name row with "Chest ( Empty )", then an action
            // row with an E key cap at alpha 0.90 beside the label "Open". The [^§]* spans cross
            // any number of lines, because § never appears in the output.
            Assert.Matches("Hover line \\[117x22\\]\\s+Label \\[117x22\\] \"Chest \\( Empty \\)\"\\s+Hover line \\[57x22\\]\\s+Keycap[^§]*Key \\[12x20\\] \"E\" a=0.90\\s+Label \\[28x22\\] \"Open\"", Ui(s, "Ironbound Hover Prompt"));
            // While the Ironbound style is on, the game's own hover text object is not visible.
            Assert.Equal("no visible UI object HoverName", s.Run("ui HoverName"));
            Assert.DoesNotContain("sprite=", s.Run("ui Crosshair"));

            // Tames a Lox and saddles it; the second look refreshes the target after the saddle is
            // used, so the prompt shows the mount's actions.
            foreach (string line in new[] { "spawn Lox Lox 3 31 0", "console tame", "key F5", "give SaddleLox", "look Lox", "use SaddleLox", "look Lox", "wait 0.1" }) s.Run(line);
            // A held key combination is drawn as a dim "Hold" word, then key caps for Shift, a "+"
            // cap and H.
            Assert.Matches("Hold \\[24x22\\] \"Hold\" a=0.60\\s+Keycap[^§]*\"Shift\"[^§]*Key \\[8x22\\] \"\\+\"[^§]*\"H\" a=0.90\\s+Label \\[64x22\\] \"Bind mount\"", Ui(s, "Ironbound Hover Prompt"));

            Reload(s, "[HUD]\nStyle = Vanilla\n");
            Assert.Equal("no visible UI object Ironbound Hover Prompt", s.Run("ui Ironbound Hover Prompt"));
            // In Vanilla the game's single text line comes back with its own color and bold markup
            // around the key.
            Assert.StartsWith("HoverName [500x60] \"Lox ( Tame, Hungry )\\n[<color=yellow><b>E</b></color>] Ride", s.Run("ui HoverName"));
            Assert.Contains("sprite=crosshair", s.Run("ui Crosshair"));
        }

        [Fact]
        public void CrosshairAmmoCountsArrowsTurnsRedWithoutAndHidesUnderMenus()
        {
            // No config is passed here, so the ammo readout shows under the default HUD style too.
            using var s = Hosted.Start();
            foreach (string line in new[] { "give Bow", "equip Bow", "wait 0.2" }) s.Run(line);
            // With a bow and no arrows, the readout holds only the count "×0", at 992,510 and
            // alpha 0.65.
            Assert.Equal("Ironbound Crosshair Ammo [16x24] at 992,510\n  Ammo count [16x24] \"×0\" a=0.65", Ui(s, "Ironbound Crosshair Ammo"));
            Color empty = UiTree.Find("Ammo count").GetComponent<TMP_Text>().color;
            // Redness is tested as r greater than twice g, so the exact tint can change as long as
            // red stays dominant.
            Assert.True(empty.r > 2 * empty.g);
            s.Run("give ArrowWood 30");
            s.Run("wait 0.2");
            // Once arrows are held, an ArrowWood icon appears, and the count widens from 16 to 22
            // px and dims to 0.60.
            Assert.Contains("Ammo icon [20x20] sprite=ArrowWood a=0.90\n  Ammo count [22x24] \"×30\" a=0.60", Ui(s, "Ironbound Crosshair Ammo"));
            Color stocked = UiTree.Find("Ammo count").GetComponent<TMP_Text>().color;
            // The stocked color fails the red test, so the tint depends on having ammo.
            Assert.False(stocked.r > 2 * stocked.g);
            // A shot uses up one arrow.
            foreach (string line in new[] { "hold Mouse0", "wait 1", "release Mouse0", "wait 0.2" }) s.Run(line);
            Assert.Contains("Ammo count [22x24] \"×29\"", Ui(s, "Ironbound Crosshair Ammo"));
            // Tab opens the inventory and the readout hides.
            s.Run("key Tab");
            Assert.Equal("no visible UI object Ironbound Crosshair Ammo", s.Run("ui Ironbound Crosshair Ammo"));
            // Tab closes the inventory again before Escape opens the menu, so the second check is
            // about the menu alone.
            s.Run("key Tab");
            s.Run("key Escape");
            s.Run("wait 0.2");
            Assert.Equal("no visible UI object Ironbound Crosshair Ammo", s.Run("ui Ironbound Crosshair Ammo"));
        }

        [Fact]
        public void CombatIndicatorCountsDownTheQuietTimeInEitherHud()
        {
            // Under the default style the indicator is its own Status Notice, starting at 15 s
            // after an attack.
            using (var s = Hosted.Start())
            {
                foreach (string line in new[] { "give SwordBronze", "equip SwordBronze", "attack", "wait 0.3" }) s.Run(line);
                Assert.Matches("^Ironbound Status Notice \\[104x24\\] at 960,966.1[^§]*Name \\[50x24\\] \"In combat\"\\s+Value \\[17x24\\] \"15s\"", Ui(s, "Ironbound Status Notice"));
                s.Run("wait 2");
                // After 2 s of waiting it reads 13s: the readout counts down in whole seconds.
                Assert.Contains("\"13s\"", Ui(s, "Ironbound Status Notice"));
            }
            // CombatQuietSeconds comes from the QualityOfLife.Mounts section. At 5 the countdown
            // starts at "5s", and entering combat by taking damage (hurt) shows it too.
            using (var s = Hosted.Start(Ironbound + "[QualityOfLife.Mounts]\nCombatQuietSeconds = 5\n"))
            {
                s.Run("hurt 3");
                s.Run("wait 0.3");
                // Under the Ironbound style the countdown lives inside the Ironbound Status panel,
                // and the separate notice stays hidden.
                Assert.Matches("\"In combat\"\\s+Value \\[12x28\\] \"5s\"", Ui(s, "Ironbound Status"));
                Assert.Equal("no visible UI object Ironbound Status Notice", s.Run("ui Ironbound Status Notice"));
                s.Run("wait 5");
                // Once the 5 quiet seconds pass, "In combat" is gone from the whole UI tree.
                Assert.DoesNotContain("In combat", s.Run("ui"));
            }
        }

        [Fact]
        public void ActionBarMirrorsTheFirstRowAndClickingUsesTheItem()
        {
            using var s = Hosted.Start(Ironbound);
            // "give SwordBronze 1 3" gives one sword at quality 3, as the later inv output "x1 q3"
            // shows.
            foreach (string line in new[] { "give SwordBronze 1 3", "give MeadTasty 2", "wait 0.2" }) s.Run(line);
            // The game's own hot key bar is hidden while the Ironbound bar is shown.
            Assert.Equal("no visible UI object HotKeyBar", s.Run("ui HotKeyBar"));
            string bar = Ui(s, "Ironbound Action Bar");
            Assert.StartsWith("Ironbound Action Bar [700x108] at 960,78", bar);
            // The sword slot shows its durability bar, key "1", stack field, and a level star with
            // quality "3".
            Assert.Matches("sprite=SwordBronze[^§]*Durability \\[38x2\\]\\s+Key \\[16x0\\] \"1\"\\s+Stack \\[50x19\\]\\s+Level star \\[7x7\\]\\s+Quality \\[18x0\\] \"3\"", bar);
            // The mead slot has a cooldown overlay and key "2", and its stack shows "2".
            Assert.Matches("Action 2 \\[58x58\\]\\s+Slot edge[^§]*sprite=MeadTasty\\s+Cooldown remaining \\[58x58\\]\\s+Key \\[16x0\\] \"2\"\\s+Stack \\[50x19\\] \"2\"", bar);
            // Only lines that match exactly, with two-space indent and alpha 0.65, are counted.
            Assert.Equal(6, bar.Split('\n').Count(l => l == "  Slot edge [58x58] a=0.65"));
            Assert.EndsWith("at 743,64", s.Run("ui Action 1/Item").Split('\n')[0]);

            // The open inventory gives the pointer; without it a click swings the sword.
            foreach (string line in new[] { "key Tab", "click Action 1", "click Action 2", "key Tab", "wait 0.5" }) s.Run(line);
            // Mead goes from 2 to 1, and the sword is marked equipped.
            Assert.Equal("SwordBronze (0, 0) x1 q3 equipped\nMeadTasty (1, 0) x1 q1", s.Run("inv"));
            // The equipped item sits 6 px higher than before, at y 70 instead of 64.
            Assert.EndsWith("at 743,70", s.Run("ui Action 1/Item").Split('\n')[0]);
            bar = Ui(s, "Ironbound Action Bar");
            Assert.Contains("Active Border [58x58]", bar);
            // The mead just drunk starts a cooldown, drawn as a 0.35 sweep with "10:00" left.
            Assert.Contains("Cooldown sweep [58x58] a=0.35\n    Cooldown remaining [58x58] \"10:00\"", bar);

            // Scale, SlotSpacing and BottomMargin under HUD.Hotbar change the layout: the bar
            // widens to 812 and its center moves from y 78 to 127.
            Reload(s, "[HUD.Hotbar]\nScale = 0.5\nSlotSpacing = 20\nBottomMargin = 100\n");
            Assert.StartsWith("Ironbound Action Bar [812x108] at 960,127", Ui(s, "Ironbound Action Bar"));
            Assert.EndsWith("at 862.5,120", s.Run("ui Action 2/Item").Split('\n')[0]);
        }

        [Fact]
        public void BuildTaskPanelMirrorsTheBuildHudAndMakesRoomForTheMenu()
        {
            using var s = Hosted.Start(Ironbound);
            // Equipping the hammer opens the build HUD; 5 wood is held.
            foreach (string line in new[] { "give Hammer", "give Wood 5", "equip Hammer", "wait 0.2" }) s.Run(line);
            string task = Ui(s, "Ironbound Building Task");
            Assert.StartsWith("Ironbound Building Task [200x121] at 960,257.4", task);
            // With no piece chosen, the panel shows the workbench as the first task.
            Assert.Contains("Task icon [42x42] sprite=piece_workbench\n  Tool [98x13] \"Hammer\" a=0.60\n  Task [98x25] \"Workbench\"\n  Description [124x14] \"Workbench.\"", task);
            Assert.Contains("Icon [24x24] sprite=Wood\n    Name [42x15] \"Wood\"\n    Amount [42x16] \"10\"", task);
            Color amount = UiTree.Find("Ironbound Building Task/Requirement/Amount").GetComponent<TMP_Text>().color;
            // The workbench needs 10 wood and only 5 are held, so the amount is tinted red (r over
            // 1.5 × g).
            Assert.True(amount.r > 1.5f * amount.g);
            // The game's selected piece display is hidden.
            Assert.Equal("no visible UI object SelectedPiece", s.Run("ui SelectedPiece"));

            // Mouse1 opens the build menu; the panel keeps its size and place.
            s.Run("key Mouse1");
            s.Run("wait 0.2");
            Assert.Equal("Layout [1120x580] at 960,678", s.Run("ui Layout").Split('\n')[0]);
            Assert.StartsWith("Ironbound Building Task [200x121] at 960,257.4", Ui(s, "Ironbound Building Task"));
            // Five long-named offerings take three rows of chips: under the open menu the panel shrinks to the 200-high slot, and grows back when it closes.
            foreach (string line in new[] { "key Slash", "type altar", "wait 0.3", "click Piece", "wait 0.2" }) s.Run(line);
            // The altar's requirements make the panel 356x222.
            Assert.StartsWith("Ironbound Building Task [356x222]", Ui(s, "Ironbound Building Task"));
            // Under the open menu the scale shrinks to fit the 200-high slot: 0.85 × 200 / 222 ≈
            // 0.766, checked to three decimals.
            Assert.Equal(0.85f * 200f / 222f, UiTree.Find("Ironbound Building Task").transform.localScale.x, 3);
            s.Run("key Mouse1");
            s.Run("wait 0.2");
            // Closing the menu puts the scale back to 0.85.
            Assert.Equal(0.85f, UiTree.Find("Ironbound Building Task").transform.localScale.x, 3);
            // Using the hammer again unequips it, and the task panel hides.
            s.Run("use Hammer");
            s.Run("wait 0.2");
            Assert.Equal("no visible UI object Ironbound Building Task", s.Run("ui Ironbound Building Task"));
        }

        [Fact]
        public void CompassShowsHeadingFooterAndMarkersForHomePortalsShipsAndPlayers()
        {
            // A second game acts as the server; its player, Host, becomes the remote marker.
            using var server = new NetworkTests.Remote("", options: "");
            using var s = Hosted.Start(Ironbound, o => { o.Connect = server.Port; o.Character = "Bjorn"; });
            server.Run("move 34 31 94");
            foreach (string line in new[] { "spawn bed bed -52 31 30", "move -52 31 28", "look bed", "key E", "move 0 31 0",
                "spawn portal_wood portal -35 31 97", "spawn portal_wood near 0 31 2", "spawn Karve ship 52 31 30" }) s.Run(line);
            // Waits until the remote player's marker arrives over the network before reading the
            // compass.
            NetworkTests.Until(s, () => Ui(s, "Ironbound Compass").Contains("Host 100m"));
            string compass = Ui(s, "Ironbound Compass");
            Assert.Contains("\"<color=#C5A65C><size=138%><b>0° N</b></size></color>  ·  MEADOWS  ·  DAY 1\"", compass);
            // Distances from the origin round to the labels: bed (-52,30) is √3604 ≈ 60 m, portal
            // (-35,97) is √10634 ≈ 103 m, Host (34,94) is √9992 ≈ 100 m, and ship (52,30) is 60 m.
            // Sorting by screen x puts them west to east: Home, Portal, Host, Ship.
            Assert.Equal(new[] { "Home 60m", "Portal 103m", "Host 100m", "Ship 60m" },
                compass.Split('\n').Where(l => l.StartsWith("    Label [110x19]")).Select(l => l.Split('"')[1]).OrderBy(l => UiTree.Find(l).transform.position.x));

            // PortalRange 100 drops the 103 m portal, and the two Show flags remove the ship and
            // home markers. The player marker stays.
            Reload(s, "[HUD.Compass]\nPortalRange = 100\nShowShips = false\nShowHome = false\n");
            // Gives the markers time to refresh after the reload.
            s.Run("wait 0.6");
            compass = Ui(s, "Ironbound Compass");
            Assert.Contains("\"Host 100m\"", compass);
            Assert.DoesNotContain("Portal", compass);
            Assert.DoesNotContain("Ship", compass);
            Assert.DoesNotContain("Home", compass);
        }

        [Fact]
        public void MinimapInfoShowsDayClockWeatherAndForecast()
        {
            using var s = Hosted.Start(Ironbound);
            s.Run("wait 0.2");
            // A new world starts on day 1 at 16:48 on the 24-hour clock.
            Assert.Contains("Day [140x24] \"Day 1\"\n  Clock [134x24] \"16:48\"", Ui(s, "Ironbound Day Clock"));
            Assert.EndsWith("at 1760,1058", Ui(s, "Ironbound Day Clock").Split('\n')[0]);
            // The forecast line names the next weather and the minutes until it arrives.
            Assert.Contains("Now [160x24] \"Clear\"\n  Next [134x24] \"Next: Clear · 11m\" a=0.85", Ui(s, "Ironbound Weather"));
            // Tab opens the inventory, which hides the weather box; the second Tab closes it.
            s.Run("key Tab");
            Assert.Equal("no visible UI object Ironbound Weather", s.Run("ui Ironbound Weather"));
            s.Run("key Tab");

            // Forcing the environment to Rain removes the forecast, shown as "Next —".
            s.Run("console env Rain");
            s.Run("key F5");
            Reload(s, "[HUD.Minimap]\nTwentyFourHourClock = false\n");
            Assert.Contains("Now [160x24] \"Rain\"\n  Next [134x24] \"Next —\" a=0.85", Ui(s, "Ironbound Weather"));
            // With TwentyFourHourClock off, the same 16:48 reads 4:48 PM.
            Assert.Contains("\"4:48 PM\"", Ui(s, "Ironbound Day Clock"));

            // Without the override each forecast names the weather the next period brings (period 8 brings Mist).
            s.Run("console env");
            s.Run("key F5");
            // Each pass reads the forecast, jumps the net time to period × 666 seconds (period 4
            // gives 2664), and checks the current weather matches the forecast just read.
            for (int period = 4; period <= 8; period++)
            {
                string next = Regex.Match(Ui(s, "Ironbound Weather"), "Next: (\\w+)").Groups[1].Value;
                ZNet.instance.SetNetTime(period * 666);
                s.Run("wait 0.1");
                Assert.Contains("Now [160x24] \"" + next + "\"", Ui(s, "Ironbound Weather"));
            }
        }

        [Fact]
        public void MinimapSkinMasksTheMapAddsRingMedallionsAndKeyAndIsUndone()
        {
            using var s = Hosted.Start(Ironbound);
            s.Run("wait 0.2");
            string map = Ui(s, "small");
            // The game's minimap background sprite is removed from the small map.
            Assert.DoesNotContain("bkg", map);
            // The map texture sits inside a 240x240 clip at alpha 0.58.
            Assert.Contains("Ironbound Map Clip [240x240]\n    map [240x240] texture=map a=0.58", map);
            // A ring with a north marker and N, E, S, W letters surrounds the map.
            Assert.Matches("Ring \\[264.8x264.8\\]\\s+North \\[11x11\\]\\s+N \\[18x18\\] \"N\"\\s+E \\[18x18\\] \"E\"\\s+S \\[18x18\\] \"S\"\\s+W \\[18x18\\] \"W\"", map);
            // The map has wind and compass medallions with a needle and hub, a biome label, and an
            // "M" map key.
            Assert.Matches("Wind \\[34x34\\]\\s+Compass \\[34x34\\]\\s+Needle \\[7x24\\]\\s+Hub \\[5x5\\]\\s+Biome \\[240x22\\] \"Meadows\"\\s+Map Key \\[24x21\\] a=0.58\\s+Label \\[22x21\\] \"M\"", map);
            // The game's wind indicator stays inside the skin.
            Assert.Contains("WindIndicator [24x24] sprite=wind", map);

            Reload(s, "[HUD.Minimap]\nStyle = Vanilla\n");
            map = Ui(s, "small");
            // Vanilla minimap style brings back the background and the unmasked map at 1760,920.
            Assert.StartsWith("small [240x240] at 1760,920\n  bkg [250x250] sprite=minimap_bkg\n  map [240x240] texture=map\n", map);
            Assert.Contains("biome [240x24] \"Meadows\"", map);
            Assert.DoesNotContain("Ironbound Minimap Rim", map);
        }

        [Fact]
        public void OpenLargeMapSortsAboveEverythingAndIsHandedBack()
        {
            using var s = Hosted.Start(Ironbound);
            // The large map's root is held before opening, so the same object can be checked after
            // quit.
            GameObject large = Minimap.instance.m_largeRoot;
            // No Canvas is attached until the map opens.
            Assert.Null(large.GetComponent<Canvas>());
            s.Run("key M");
            s.Run("wait 0.1");
            Canvas canvas = large.GetComponent<Canvas>();
            Assert.True(canvas.overrideSorting);
            // Override sorting at order 32760 draws the open map above the other canvases.
            Assert.Equal(32760, canvas.sortingOrder);
            // A GraphicRaycaster is added along with the Canvas so the map takes pointer input.
            Assert.NotNull(large.GetComponent<GraphicRaycaster>());
            s.Run("key M");
            s.Run("quit");
            // One frame after quit, the added Canvas and raycaster are both removed, handing the
            // root back in its original state.
            s.Frames(1);
            Assert.Null(large.GetComponent<Canvas>());
            Assert.Null(large.GetComponent<GraphicRaycaster>());
        }

        [Fact]
        public void MountPanelShowsTheRiddenAnimalAboveTheVitals()
        {
            using var s = Hosted.Start(Ironbound);
            // After taming and saddling, E mounts the Lox.
            foreach (string line in new[] { "spawn Lox Lox 3 31 0", "console tame", "key F5", "give SaddleLox", "look Lox", "use SaddleLox", "look Lox", "key E", "wait 0.2" }) s.Run(line);
            // While riding, the player's doodad controller is the saddle (Sadle).
            Assert.IsType<Sadle>(s.Player.GetDoodadController());
            string mount = Ui(s, "Ironbound Mount");
            Assert.StartsWith("Ironbound Mount [280x52] at 960,264\n  Mount name [280x22] \"Lox\"", mount);
            Assert.Contains("Mount health [91x16] \"1000 / 1000\"\n  Mount stamina [89x16] \"100 / 100\"", mount);
            // The game's own mount panel stays hidden while the Ironbound one shows.
            Assert.Equal("no visible UI object MountPanel", s.Run("ui MountPanel"));
            // E again dismounts; the controller clears, and the panel hides.
            s.Run("key E");
            s.Run("wait 0.1");
            Assert.Null(s.Player.GetDoodadController());
            Assert.Equal("no visible UI object Ironbound Mount", s.Run("ui Ironbound Mount"));
        }

        [Fact]
        public void TamedAnimalsGetMinimapDotsThatGoWithThemOrTheSetting()
        {
            using var s = Hosted.Start(Ironbound);
            // Two Lox are spawned near the origin and one, named wild, 80 m away.
            foreach (string line in new[] { "spawn Lox Lox 3 31 0", "spawn Lox wild 0 31 80", "spawn Lox other -3 31 0" }) s.Run(line);
            s.Run("wait 0.6");
            // Before taming, the dot layer prints only its own line, with no dots.
            Assert.Equal("Ironbound Tamed Animals [240x240] at 1760,907.6", Ui(s, "Ironbound Tamed Animals"));
            s.Run("console tame");
            s.Run("key F5");
            s.Run("wait 0.6");
            // Taming marks the two nearby Lox, giving two dots; the far one stays wild.
            Assert.Equal(2, Ui(s, "Ironbound Tamed Animals").Split('\n').Count(l => l == "  Tamed animal [7x7]"));
            // 5000 slash damage kills the first Lox found.
            s.Find("Lox").GetComponent<Character>().Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 5000f } });
            s.Run("wait 0.1");
            // The dead animal's dot is removed, leaving one.
            Assert.Single(Ui(s, "Ironbound Tamed Animals").Split('\n'), l => l == "  Tamed animal [7x7]");
            // TamedAnimalDots = false hides the whole layer.
            Reload(s, "[HUD.Minimap]\nTamedAnimalDots = false\n");
            Assert.Equal("no visible UI object Ironbound Tamed Animals", s.Run("ui Ironbound Tamed Animals"));
        }
    }
}
