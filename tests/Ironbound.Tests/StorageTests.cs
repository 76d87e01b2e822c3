// Tests of the nearby-chest jobs: the chests in range, crafting and building from chests, quick stack, the chest search with its guide and map marker, the held-back power and the chest preview.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Host;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Ironbound.Tests
{
    public class StorageTests
    {
        [Fact]
        public void OnlyUsableChestsInRangeCount()
        {
            // With a 20 m range, the chest built at 0 31 48 lies 48 m from the player's end point
            // and is out of range. The chest at 15 31 -12 is about 19.2 m away (the root of 15² +
            // 12²), which is in range, so only ownership, the ward or use can exclude it.
            using var s = Hosted.Start("[QualityOfLife.NearbyChests]\nRange = 20\n");
            s.Run("give Wood 60");
            foreach (string line in new[] { "move 0 31 3", "build piece_chest_wood", "move 0 31 48", "build piece_chest_wood",
                "move 15 31 -12", "build piece_chest_wood", "move -5 31 0", "build Cart", "move 15 31 -42", "build guard_stone", "look guard_stone", "key E", "move 0 31 0" }) s.Run(line);
            // Another's private chest, a chest inside another's ward (switched on, then passed on), and a grave.
            s.Run("spawn piece_chest_private private 5 31 0");
            // SetCreator(7L) gives the private chest and the ward a creator other than the player,
            // so neither counts as the player's own.
            s.Find("private").GetComponent<Piece>().SetCreator(7L);
            s.Find("guard_stone").GetComponent<Piece>().SetCreator(7L);
            s.Run("die");
            // F10 opens the settings panel, where the value shown under "in range" must read 1.
            // The next F10 closes the panel again.
            s.Run("key F10");
            s.Run("wait 0.3");
            Assert.Matches("\"in range\" a=0.60\\n *Value \\[133.5x48\\] \"1\"", s.Run("ui Scroll"));
            s.Run("key F10");
            // Tab opens the inventory, whose Status text repeats the count. The second Tab closes
            // it before the chest is opened.
            s.Run("key Tab");
            Assert.Contains("\"1 chest in range\"", s.Run("ui Status"));
            s.Run("key Tab");
            // The chest the player has open is in use.
            s.Run("look piece_chest_wood");
            s.Run("key E");
            s.Run("wait 0.3");
            Assert.Contains("\"0 chests in range\"", s.Run("ui Status"));
        }

        /// <summary>
        /// Another host's chest is asked for: quick stack waits for it, its owner hands it over,
        /// and what moves into it shows on the owner's host. A stack the owner drops shows and is
        /// picked up whole on the guest's host.
        /// </summary>
        [Fact]
        public void AnotherHostsChestIsHandedOverWhenAskedFor()
        {
            // The Remote host runs the plug-in as the player Owner, so the chest and its 10 wood
            // belong to that host when the guest joins.
            using var owner = new NetworkTests.Remote("", options: "--character Owner");
            foreach (string line in new[] { "give Wood 10", "build piece_chest_wood", "put piece_chest_wood Wood 10" }) owner.Run(line);
            using var s = Hosted.Start(setup: o => { o.Connect = owner.Port; o.Character = "Guest"; });
            // Until polls the guest's session until the chest's contents have synced across.
            NetworkTests.Until(s, () => s.Run("inv piece_chest_wood") == "Wood (0, 1) x10 q1");
            s.Run("give Wood 5");
            s.Run("key Tab");
            s.Run("click Quick Stack: All");
            // The first click does not stack, because the guest's host does not own the chest yet.
            // It only asks for the chest and reports that it is waiting.
            Assert.Contains("\"Waiting for a chest\"", s.Run("ui Status"));
            // Once ownership has reached the guest's host, a second click moves the 5 wood. The
            // owner then reads 15, the original 10 plus 5.
            NetworkTests.Until(s, () => s.Find("piece_chest_wood").GetComponent<ZNetView>().IsOwner());
            s.Run("click Quick Stack: All");
            Assert.Contains("\"5 items → 1 chest\"", s.Run("ui Status"));
            s.Run("wait 0.2");
            Assert.Equal("Wood (0, 1) x15 q1", owner.Run("inv piece_chest_wood"));

            // The berries the owner picks drop as one stack of 2, and the guest sees and takes 2; they are gone on the owner's side.
            foreach (string line in new[] { "spawn RaspberryBush bush 0 31 3", "look bush", "key E" }) owner.Run(line);
            s.Run("key Tab");
            // Find returns a Unity object, and its bool conversion becomes true once the dropped
            // stack exists on the guest's host.
            NetworkTests.Until(s, () => s.Find("Raspberry"));
            Assert.StartsWith("Raspberries x2\n", s.Run("look Raspberry"));
            s.Run("key E");
            Assert.Equal("Raspberry (0, 0) x2 q1", s.Run("inv"));
            s.Run("wait 0.2");
            // After the guest takes the stack, the owner's host has no Raspberry object left
            // either.
            Assert.Equal("nothing named Raspberry", owner.Run("look Raspberry"));
        }

        /// <summary>A chest whose owner never answers (its host runs without the plug-in) holds the craft, which gives up after 8 s.</summary>
        [Fact]
        public void CraftWaitsForAnUnansweredChestThenGivesUp()
        {
            // The --no-jotunn flag starts the owner's host without the plug-in, so nothing there
            // answers the guest's request for the chest.
            using var owner = new NetworkTests.Remote("", options: "--character Owner --no-jotunn");
            foreach (string line in new[] { "give Wood 10", "build piece_chest_wood", "put piece_chest_wood Wood 10" }) owner.Run(line);
            using var s = Hosted.Start(setup: o => { o.Connect = owner.Port; o.Character = "Guest"; });
            NetworkTests.Until(s, () => s.Run("inv piece_chest_wood") == "Wood (0, 1) x10 q1");
            // The workbench uses all 10 carried wood (it costs 10, as the test with two chests
            // shows), so the shield's wood can only come from the owner's chest.
            foreach (string line in new[] { "give Wood 10", "move 3 31 0", "build piece_workbench", "look piece_workbench", "key E", "click Recipe Recipe_ShieldWood", "click CraftButton", "wait 1" }) s.Run(line);
            Assert.Contains("\"Ironbound: waiting for access to a shared chest.\"", s.Run("ui CenterMessage"));
            // The craft bar is at zero width, so crafting is held while the guest waits for the
            // chest.
            Assert.Contains("bar [0x16] sprite=bar", s.Run("ui CraftProgress"));
            // One second plus 7.5 seconds is 8.5 seconds in total, past the 8 second limit.
            s.Run("wait 7.5");
            Assert.Contains("\"Ironbound: chest access timed out. Check that every player and the server use the same mod build, then retry.\"", s.Run("ui CenterMessage"));
            Assert.Equal("no visible UI object CraftProgress", s.Run("ui CraftProgress"));
            // Giving up crafts nothing and takes nothing: the guest carries nothing and the chest
            // still holds 10.
            Assert.Equal("empty", s.Run("inv"));
            Assert.Equal("Wood (0, 1) x10 q1", s.Run("inv piece_chest_wood"));
        }

        [Fact]
        public void CraftingAndBuildingTakeCarriedItemsFirstThenTheNearestChests()
        {
            using var s = Hosted.Start();
            s.Run("give Wood 30");
            foreach (string line in new[] { "build piece_workbench", "move 0 31 -10", "build piece_chest_wood", "move 0 31 -20", "build piece_chest_wood" }) s.Run(line);
            s.Run("put piece_chest_wood Wood 3");
            s.Run("put piece_chest_wood2 Wood 10");
            s.Run("give Wood 4");
            s.Run("move 0 31 -1");
            s.Run("look piece_workbench");
            s.Run("key E");
            s.Run("click Recipe Recipe_ShieldWood");
            // The 17 counts 4 carried, 3 in the near chest and 10 in the far one, against the 10
            // wood the shield needs.
            Assert.Contains("res_amount [64x20] \"17 / 10\"", s.Run("ui Decription"));
            s.Run("click CraftButton");
            s.Run("wait 2.1");
            // The 10 wood are taken as 4 carried, then all 3 from the nearer chest, then 3 of the
            // far chest's 10, which leaves 7 there.
            Assert.Equal("ShieldWood (0, 0) x1 q1", s.Run("inv"));
            Assert.Equal("empty", s.Run("inv piece_chest_wood"));
            Assert.Equal("Wood (0, 1) x7 q1", s.Run("inv piece_chest_wood2"));
            s.Run("key Tab");

            // A workbench costs 10 wood. It takes the refilled 3 from the near chest and the 7
            // left in the far one, which empties the far chest.
            s.Run("put piece_chest_wood Wood 3");
            Assert.StartsWith("built piece_workbench", s.Run("build piece_workbench"));
            Assert.Equal("empty", s.Run("inv piece_chest_wood2"));
            s.Run("put piece_chest_wood Wood 10");
            // The entry belongs to the running plug-in, so switching it off takes effect at once.
            // The build now fails, even with 10 wood in a chest, because nothing is carried.
            Setting<bool>("QualityOfLife.NearbyChests", "Enabled").Value = false;
            Assert.Equal("cannot build piece_workbench", s.Run("build piece_workbench"));
        }

        [Fact]
        public void SmelterTakesOreAndFuelFromChests()
        {
            using var s = Hosted.Start();
            // One E on the ore slot adds one copper ore from the chest (3 goes to 2). Two E on the
            // fuel slot add the single carried coal first and then one coal from the chest (4 goes
            // to 3).
            foreach (string line in new[] { "give Wood 10", "build piece_chest_wood", "put piece_chest_wood CopperOre 3", "put piece_chest_wood Coal 4", "give Coal 1", "spawn smelter 3 31 0",
                "look smelter/ore", "key E", "look smelter/fuel", "key E", "key E" }) s.Run(line);
            Assert.StartsWith("Smelter ( 1/10 )", s.Run("look smelter/ore"));
            Assert.StartsWith("Smelter ( Coal 2/20 )", s.Run("look smelter/fuel"));
            Assert.Equal("empty", s.Run("inv"));
            Assert.Equal("CopperOre (0, 1) x2 q1\nCoal (1, 1) x3 q1", s.Run("inv piece_chest_wood"));
            // With chests switched off, a further E on the fuel slot adds nothing, because no coal
            // is carried.
            Setting<bool>("QualityOfLife.NearbyChests", "Enabled").Value = false;
            s.Run("key E");
            Assert.StartsWith("Smelter ( Coal 2/20 )", s.Run("look smelter/fuel"));
        }

        /// <summary>A taking that the chests cannot cover in full takes nothing at all.</summary>
        [Fact]
        public void ShortTakingTakesNothing()
        {
            using var s = Hosted.Start();
            // The chest costs 10 of the 14 wood, which leaves 4 carried. The put then places 3
            // wood into the chest.
            s.Run("give Wood 14");
            s.Run("build piece_chest_wood");
            s.Run("put piece_chest_wood Wood 3");
            Piece.Requirement[] shield = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_ShieldWood").m_resources;
            // ConsumeResources is called directly. 4 carried plus 3 in the chest make 7, short of
            // the shield's 10, so it throws and both amounts stay unchanged.
            var error = Assert.Throws<InvalidOperationException>(() => s.Player.ConsumeResources(shield, 1));
            Assert.Contains("refusing a partial withdrawal", error.Message);
            Assert.Equal("Wood (0, 3) x4 q1", s.Run("inv"));
            Assert.Equal("Wood (0, 1) x3 q1", s.Run("inv piece_chest_wood"));
        }

        [Fact]
        public void QuickStackMovesWhatChestsHoldAndKeepsEquippedAndHeldItems()
        {
            using var s = Hosted.Start();
            s.Run("give Wood 10");
            s.Run("build piece_chest_wood");
            foreach (string item in new[] { "Wood", "Bow", "Raspberry" }) s.Run("put piece_chest_wood " + item);
            // The chest already holds one Wood, Bow and Raspberry, so those are the kinds quick
            // stack may move. Stone is not one of them and stays with the player.
            foreach (string item in new[] { "Wood 25", "Bow", "Raspberry 5", "Stone 3" }) s.Run("give " + item);
            s.Run("equip Bow");
            s.Run("key Tab");
            // This click holds the raspberry stack in slot 1,0, so the first quick stack keeps it
            // along with the equipped bow. Only the 25 wood move, and the chest's wood goes from 1
            // to 26.
            s.Run("click Element 1,0");
            s.Run("click Quick Stack: All");
            Assert.Contains("\"25 items → 1 chest\"", s.Run("ui Status"));
            Assert.Equal("Bow (0, 0) x1 q1 equipped\nRaspberry (1, 0) x5 q1\nStone (1, 3) x3 q1", s.Run("inv"));
            Assert.Equal("Bow (0, 0) x1 q1\nRaspberry (1, 0) x1 q1\nWood (0, 1) x26 q1", s.Run("inv piece_chest_wood"));
            // Clicking slot 1,0 again releases the held raspberries, so the next quick stack moves
            // all 5 of them. A third quick stack then finds nothing to move.
            s.Run("click Element 1,0");
            s.Run("click Quick Stack: All");
            Assert.Contains("\"5 items → 1 chest\"", s.Run("ui Status"));
            s.Run("click Quick Stack: All");
            Assert.Contains("\"Nothing to stack\"", s.Run("ui Status"));
        }

        [Fact]
        public void SearchListsNearestFirstAndClosesWithoutThePauseMenu()
        {
            using var s = Chests();
            s.Run("key LeftControl+F");
            Assert.Contains("\"Type an item name to search nearby chests\"", s.Run("ui Ironbound Chest Search"));
            // The player still stands at 0 31 -4 after holding W, which shows that the open search
            // keeps movement keys from the game.
            s.Run("hold W");
            s.Run("wait 0.3");
            s.Run("release W");
            Assert.Contains("position 0 31 -4\n", s.Run("player"));
            s.Run("type wo");
            s.Run("wait 0.1");
            // Results are ordered by distance: the chest with 7 wood at 4 m comes before the chest
            // with 25 wood at 6 m.
            Assert.Matches("Result 0 [^§]*\"Wood ×7\\\\nChest · 4 m\"[^§]*Result 1 [^§]*\"Wood ×25\\\\nChest · 6 m\"", s.Run("ui Search Modal"));
            s.Run("key Escape");
            Assert.Equal("no visible UI object Search Modal", s.Run("ui Search Modal"));
            // Escape closes only the search. The pause menu, recognised by its Continue button,
            // must stay closed.
            Assert.DoesNotContain("Continue", s.Run("ui Menu"));
            // Ctrl+F toggles the search, so pressing it twice leaves it closed.
            s.Run("key LeftControl+F");
            s.Run("key LeftControl+F");
            Assert.Equal("no visible UI object Search Modal", s.Run("ui Search Modal"));
            // Ten matches: the nearest eight are listed.
            foreach (string item in new[] { "ArrowWood", "ShieldWood", "SwordBronze", "SwordIron" })
            {
                // Each of the four names contains "wo" (Wood and Sword), and every item goes into
                // both chests. That makes 8 matches, plus the 2 wood stacks, for 10 in total.
                s.Run("put piece_chest_wood " + item);
                s.Run("put piece_chest_wood2 " + item);
            }
            s.Run("key LeftControl+F");
            s.Run("type wo");
            s.Run("wait 0.1");
            string modal = s.Run("ui Search Modal");
            Assert.Contains("\"Nearest 8 of 10 matches · refine your search\"", modal);
            Assert.Equal(8, Regex.Matches(modal, "Result ").Count);
        }

        /// <summary>The trail leads to the chosen chest and ends when that chest is opened, the player dies, its time is up or access is lost.</summary>
        [Fact]
        public void GuideTrailEndsWhenTheChestOpensThePlayerDiesTimeIsUpOrAccessIsLost()
        {
            using var s = Chests();
            // The trail ends at the chosen chest: the near one's end and the far one's lie apart.
            Choose(s, "Return");
            string near = End(s);
            Choose(s, "DownArrow");
            Assert.NotEqual(near, End(s));
            // The guided chest is piece_chest_wood, so opening the other chest leaves the trail in
            // place. Opening piece_chest_wood afterwards ends it.
            s.Run("look piece_chest_wood2");
            s.Run("key E");
            Assert.Contains("Magic Trail [", s.Run("ui Chest Guide"));
            s.Run("key Tab");
            s.Run("move 0 31 -1");
            s.Run("look piece_chest_wood");
            s.Run("key E");
            Assert.Equal("no visible UI object Chest Guide", s.Run("ui Chest Guide"));
            s.Run("key Tab");
            Choose(s, "Return");
            s.Run("die");
            Assert.Equal("no visible UI object Chest Guide", s.Run("ui Chest Guide"));
            Choose(s, "Return");
            // Twenty seconds is past the trail's time limit.
            s.Run("wait 20");
            Assert.Equal("no visible UI object Chest Guide", s.Run("ui Chest Guide"));
            // Access lost: the player's own switched-on ward over the chests passes to another.
            Choose(s, "Return");
            foreach (string line in new[] { "give Wood 5", "move 0 31 -12", "build guard_stone", "look guard_stone", "key E" }) s.Run(line);
            Assert.Contains("Magic Trail [", s.Run("ui Chest Guide"));
            // Handing the switched-on ward to creator 7 takes away the player's access to the
            // chests under it. The trail ends after one more step.
            s.Find("guard_stone").GetComponent<Piece>().SetCreator(7L);
            s.Run("wait");
            Assert.Equal("no visible UI object Chest Guide", s.Run("ui Chest Guide"));
        }

        [Fact]
        public void MapMarkerShowsAtTheGuidedChestWhileTheTrailRuns()
        {
            using var s = Chests("[QualityOfLife.NearbyChests]\nChestSearchMarker = true\n");
            // Result 1 is the second row, the 6 m chest piece_chest_wood. That is why the pixel
            // check below reads at that chest's overlay position.
            Choose(s, "Result 1");
            s.Run("key M");
            Assert.Contains("Ironbound Chest Search [100x100] texture=Ironbound Chest Search", s.Run("ui JotunnMapOverlays"));
            var overlay = MinimapManager.Instance.GetMapOverlay("Ironbound Chest Search");
            Vector2 at = MinimapManager.Instance.WorldToOverlayCoords(s.Find("piece_chest_wood").transform.position, overlay.OverlayTex.width);
            // The overlay coordinates are rounded, and the pixel 3 to the right must carry the
            // marker colour.
            Assert.Equal(new Color(1f, 0.8f, 0.18f), overlay.OverlayTex.GetPixel(Mathf.RoundToInt(at.x) + 3, Mathf.RoundToInt(at.y)));
            s.Run("wait 20");
            // The marker leaves the overlay when the trail's time runs out.
            Assert.DoesNotContain("texture=", s.Run("ui JotunnMapOverlays"));
        }

        [Fact]
        public void PowerKeyIsHeldBackWithTheSearch()
        {
            using var s = Hosted.Start();
            s.Run("spawn BossStone_Eikthyr stone 0 31 2");
            s.Run("look stone");
            // E at the Eikthyr stone selects its power, which the later F activates as GP_Eikthyr.
            s.Run("key E");
            s.Run("key LeftControl+F");
            // With the search open, F goes to the search, and the player's effects stay empty
            // until the search is closed.
            s.Run("key F");
            // The game's power call itself is refused while the search is open.
            Assert.False(s.Player.StartGuardianPower());
            s.Run("key LeftControl+F");
            Assert.Contains("effects none", s.Run("player"));
            s.Run("key F");
            Assert.Contains("effects GP_Eikthyr 10:00", s.Run("player"));
        }

        [Fact]
        public void PreviewShowsAnAccessibleChestWithinReach()
        {
            using var s = Hosted.Start("[HUD.ChestPreview]\nOffsetX = 100\nOffsetY = 50\nScale = 1.5\nColumns = 2\n");
            s.Run("give Wood 10");
            s.Run("build piece_chest_wood");
            foreach (string item in new[] { "Wood 25", "Raspberry 3", "Bow" }) s.Run("put piece_chest_wood " + item);
            s.Run("look piece_chest_wood");
            string grid = s.Run("ui Ironbound Chest Preview");
            // Offset, scale and columns all come from the config text above. The start of the dump
            // pins the preview's size and screen position.
            Assert.StartsWith("Ironbound Chest Preview [83x83] at 1122.3,427.8", grid);
            Assert.Matches("sprite=Raspberry[^§]*Amount \\[34x16\\] \"3\"[^§]*sprite=Bow[^§]*sprite=Wood[^§]*Amount \\[34x16\\] \"25\"", grid);
            s.Run("spawn piece_chest_private private 0 31 -2");
            s.Find("private").GetComponent<Piece>().SetCreator(7L);
            s.Run("put private Wood 5");
            s.Run("look private");
            // The private chest of creator 7 is not accessible to the player, so it shows no
            // preview even though it holds wood.
            Assert.Equal("no visible UI object Ironbound Chest Preview", s.Run("ui Ironbound Chest Preview"));
            s.Run("move 0 31 -10");
            s.Run("look piece_chest_wood");
            // From 0 31 -10 the player's own chest is out of reach, so no preview shows.
            Assert.Equal("no visible UI object Ironbound Chest Preview", s.Run("ui Ironbound Chest Preview"));
            s.Run("move 0 31 0");
            Setting<bool>("HUD.ChestPreview", "Enabled").Value = false;
            s.Run("look piece_chest_wood");
            Assert.Equal("no visible UI object Ironbound Chest Preview", s.Run("ui Ironbound Chest Preview"));
        }

        /// <summary>A chest 6 m ahead with 25 wood and one 4 m behind with 7; the player stands between them.</summary>
        private static Session Chests(string cfg = null)
        {
            // The caller disposes the returned session, as every caller here does with using.
            Session s = Hosted.Start(cfg);
            foreach (string line in new[] { "give Wood 20", "build piece_chest_wood", "put piece_chest_wood Wood 25", "move 0 31 -10",
                "build piece_chest_wood", "put piece_chest_wood2 Wood 7", "move 0 31 -4" }) s.Run(line);
            return s;
        }

        /// <summary>Searches for wood and chooses a row: with a key (Return: the nearest, DownArrow: the next) or a click on the row named.</summary>
        private static void Choose(Session s, string how)
        {
            s.Run("key LeftControl+F");
            // Choose types the full word "wood", while the search test types "wo".
            s.Run("type wood");
            s.Run("wait 0.1");
            if (how.StartsWith("Result"))
            {
                s.Run("click " + how);
                return;
            }
            // Any key other than Return moves the selection first, and Return then confirms the
            // chosen row. A click on a Result row chooses it and returns at once.
            if (how != "Return") s.Run("key " + how);
            s.Run("key Return");
        }

        /// <summary>Where the grown trail's last dash, the one at the chest, lies on screen.</summary>
        private static string End(Session s)
        {
            // The one second wait lets the trail grow to full length, so the position read is that
            // of the dash at the chest. Regex.Match gives an empty Value when the dump has no " at
            // ".
            s.Run("wait 1");
            return Regex.Match(s.Run("ui Magic Trail"), " at .*").Value;
        }

        private static ConfigEntry<T> Setting<T>(string section, string key)
        {
            // The entry is looked up on the running plug-in through the chainloader's GUID table,
            // so setting its Value changes what the live plug-in does in the middle of a test.
            Chainloader.PluginInfos["com.zentafen.ironbound"].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry);
            return entry;
        }
    }
}
