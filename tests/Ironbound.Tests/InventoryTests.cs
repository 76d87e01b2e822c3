// Tests of the inventory windows: the plug-in's inventory pane, item card, footer, character column, chest panel, info bar and scale, and its add-ons to the game's own inventory, chest and HUD.
using System.IO;
using System.Linq;
using Host;
using Xunit;

namespace Ironbound.Tests
{
    /// <summary>
    /// Each test drives a hosted session. Slots are named "Slot x,y" by grid column and row, and
    /// inventory lines read "Item (x, y) xCount qQuality".
    /// </summary>
    public class InventoryTests
    {
        private const string Own = "[HUD.Inventory]\nStyle = Ironbound\n";

        /// <summary>
        /// Runs the lines in order and joins only the outputs that are not empty, so silent
        /// commands add nothing.
        /// </summary>
        private static string Run(Session s, params string[] lines) => string.Join("\n", lines.Select(s.Run).Where(l => l.Length > 0));

        /// <summary>Edits a setting in the file and reloads it with F7.</summary>
        private static void Set(Session s, string from, string to)
        {
            // Replace changes every occurrence of the text in the file. If the text is absent, the
            // file is written back unchanged and no error is raised.
            File.WriteAllText(s.ConfigPath(), File.ReadAllText(s.ConfigPath()).Replace(from, to));
            // "wait" is given without a time, so the game's default wait applies before the next
            // check.
            Run(s, "key F7", "wait");
        }

        [Fact]
        public void PaneShowsTheGridWithItsMarksAndActsAsTheGame()
        {
            using var s = Hosted.Start(Own);
            Run(s, "give SwordBronze", "give Raspberry 5", "give Wood 10", "give CopperOre 2", "key Tab", "wait");
            string pane = s.Run("ui Ironbound Inventory");
            // Weight 27 / 300 is the total of the four given stacks against the carry limit.
            foreach (string part in new[] { "Name [44x32] \"Host\"", "Context [80x30] \"INVENTORY\"", "Armor [7x28] \"0\"", "Weight [56x28] \"27 / 300\"", "Close Hint [65x18] \"<color=#FFFFFF><b>Tab</b></color> close\"" })
                Assert.Contains(part, pane);
            Assert.Matches("sprite=SwordBronze\n[^§]*Key \\[16x14\\] \"1\"[^§]*Level \\[16x14\\] \"1\"[^§]*Durability Track", s.Run("ui Ironbound Inventory/Slot 0,0"));
            // Raspberry in slot 1,0 shows hot key 2, its amount, and a Food mark.
            Assert.Matches("sprite=Raspberry\n[^§]*Key \\[16x14\\] \"2\"[^§]*Amount \\[46x17\\] \"5\"\n *Food \\[", s.Run("ui Ironbound Inventory/Slot 1,0"));
            // Copper ore carries a No Teleport mark.
            Assert.Matches("sprite=CopperOre\n[^§]*No Teleport [^§]*Amount \\[46x17\\] \"2\"", s.Run("ui Ironbound Inventory/Slot 1,3"));
            // A tab dims the other categories' items.
            Run(s, "click Food Tab/Label", "wait");
            // With the Food tab chosen, wood dims to alpha 0.18.
            Assert.Contains("sprite=Wood a=0.18", s.Run("ui Ironbound Inventory/Slot 0,3"));
            // The raspberry's icon line prints no alpha, so food is not dimmed.
            Assert.DoesNotContain(" a=", s.Run("ui Ironbound Inventory/Slot 1,0").Split('\n')[1]);
            // Shift splits, a click drops, a right click equips.
            Run(s, "hold LeftShift", "click Ironbound Inventory/Slot 0,3", "release LeftShift", "click Ironbound Inventory/Slot 4,2", "rclick Ironbound Inventory/Slot 0,0", "wait");
            Assert.Equal("SwordBronze (0, 0) x1 q1 equipped\nRaspberry (1, 0) x5 q1\nWood (4, 2) x5 q1\nWood (0, 3) x5 q1\nCopperOre (1, 3) x2 q1", s.Run("inv"));
        }

        [Fact]
        public void CardShowsTheItemAfterAQuarterSecondAndComparesWithShift()
        {
            using var s = Hosted.Start(Own);
            // The second sword sits at 1,0; hovering it for only 0.1 s shows no card yet.
            Run(s, "give SwordBronze", "give SwordIron", "equip SwordBronze", "key Tab", "wait", "hover Ironbound Inventory/Slot 1,0", "wait 0.1");
            Assert.StartsWith("no visible UI object", s.Run("ui Ironbound Item Tooltip"));
            // 0.2 s more, 0.3 s in total, passes the quarter-second delay.
            s.Run("wait 0.2");
            string card = s.Run("ui Ironbound Item Tooltip");
            Assert.Matches("Name \\[240x31\\] \"Iron sword\"\n *Kind \\[288x19\\] \"ONE-HANDED SWORD\"\n *Quality star 0[^§]*Quality star 3 [^§]*\"Iron sword.\"\n *Label [^\n]*\"Slash\"\n *Value [^\n]*\"55\"\n *Label [^\n]*\"Durability\"[^§]*\"Weight 2.0 · Quality 1\"", card);
            Run(s, "hold LeftShift", "wait");
            card = s.Run("ui Ironbound Item Tooltip");
            // Holding Shift compares with the equipped bronze sword: the iron sword's 55 slash is
            // shown as +20 over it.
            Assert.Contains("\"55 <size=80%><color=#9BC48A>+20</color></size>\"", card);
            Assert.Contains("\"vs Bronze sword\"", card);
            Run(s, "release LeftShift", "hover Ironbound Inventory/Slot 0,0", "wait 0.3");
            // Hovering the equipped sword adds EQUIPPED to its kind line.
            Assert.Contains("\"ONE-HANDED SWORD · EQUIPPED\"", s.Run("ui Ironbound Item Tooltip"));
        }

        [Fact]
        public void FooterStacksSortsAndDeletes()
        {
            using var s = Hosted.Start(Own);
            // The chest costs 10 of the 20 wood and starts with one raspberry and one wood.
            Run(s, "give Wood 20", "build piece_chest_wood", "put piece_chest_wood Raspberry 1", "put piece_chest_wood Wood 1",
                "give Raspberry 4", "give SwordBronze", "key Tab", "wait");
            Assert.Contains("\"1 chest in range\"", s.Run("ui Ironbound Inventory/Chests"));
            // Quick stack under the Food tab moves only food: the 4 raspberries join the chest's 1
            // for 5, and the wood stays at 1.
            Run(s, "click Food Tab/Label", "click Quick Stack: Food", "wait");
            Assert.Equal("Raspberry (0, 0) x5 q1\nWood (0, 1) x1 q1", s.Run("inv piece_chest_wood"));
            Assert.Contains("\"4 items → 1 chest\"", s.Run("ui Ironbound Inventory/Result"));
            // After 4.5 s the result text is gone and the chests-in-range line is shown again.
            Run(s, "wait 4.5");
            Assert.StartsWith("no visible UI object", s.Run("ui Ironbound Inventory/Result"));
            Assert.Contains("\"1 chest in range\"", s.Run("ui Ironbound Inventory/Chests"));
            // Clicking the Name header sorts the inventory by name.
            Run(s, "click Ironbound Inventory/Name", "wait");
            Assert.Equal("SwordBronze (1, 0) x1 q1\nWood (0, 1) x10 q1", s.Run("inv"));
            Assert.Contains("\"Sorted by name\"", s.Run("ui Ironbound Inventory/Result"));
            Run(s, "click Ironbound Inventory/Slot 0,1", "click Ironbound Inventory/Delete", "wait");
            // With confirmation on, Delete asks first, naming the full stack of 10 wood.
            Assert.Contains("Question [194x27] \"Destroy 10 Wood?\"", s.Run("ui Ironbound Delete Confirm"));
            Run(s, "click Ironbound Delete Confirm/Delete", "wait");
            Assert.Equal("SwordBronze (1, 0) x1 q1", s.Run("inv"));
            Assert.Contains("\"Deleted 10 Wood\"", s.Run("ui Ironbound Inventory/Result"));
        }

        [Fact]
        public void CharacterColumnTakesGearAndFoodAndShowsTheSet()
        {
            using var s = Hosted.Start(Own);
            // The helmet is picked from 0,0 and placed in worn slot 0,64, and the meat from 3,0
            // goes to provision slot 2,65.
            Run(s, "give HelmetLeather", "give ArmorLeatherChest", "give ArmorLeatherLegs", "give CookedMeat 5", "equip ArmorLeatherLegs", "equip ArmorLeatherChest", "key Tab", "wait",
                "click Ironbound Inventory/Slot 0,0", "click Ironbound Inventory/Slot 0,64", "click Ironbound Inventory/Slot 3,0", "click Ironbound Inventory/Slot 2,65", "wait 0.3");
            // Placing gear in a worn slot equips it; the chest piece and legs, already equipped,
            // move to 1,64 and 2,64.
            Assert.Equal("HelmetLeather (0, 64) x1 q1 equipped\nArmorLeatherChest (1, 64) x1 q1 equipped\nArmorLeatherLegs (2, 64) x1 q1 equipped\nCookedMeat (2, 65) x5 q1", s.Run("inv"));
            string column = s.Run("ui Ironbound Inventory");
            Assert.Matches("WORN Heading [^§]*Slot 0,64 [^\n]*\n *Icon [^\n]*sprite=HelmetLeather[^§]*PROVISIONS Heading[^§]*Slot 2,65 [^\n]*\n *Icon [^\n]*sprite=CookedMeat", column);
            // Three leather pieces give an armor of 6.
            Assert.Matches("ARMOR Card[^§]*Current [^\n]*\"6\"\n *Maximum [^\n]*\"PROTECTION\"[^§]*HEALTH Card[^§]*STAMINA Card[^§]*EITR Card", column);
            // All three pieces complete the set, so its bonus shows in the active color.
            Assert.Contains("\"Leather Set · <b>3/3</b> · <color=#8FC1E8>Stamina regen: +10%</color>\"", column);
            Run(s, "hover Equipped sets", "wait 0.3");
            Assert.Contains("\"Leather Set · 3/3 · Active\\nStamina regen: +10%\"", s.Run("ui Ironbound Item Tooltip"));
            // The first session is disposed before the archery one starts.
            s.Dispose();
            using var archery = EquipmentTests.StartArchery(cfg: Own);
            Run(archery, "key Tab", "wait");
            // Empty quiver and arrow slots show placeholder words instead of icons.
            Assert.Matches("Slot 0,66 [^\n]*\n *Placeholder [^\n]*\"quiver\"[^§]*ARROWS Heading[^§]*Slot 2,4 [^\n]*\n *Placeholder [^\n]*\"arrow\"", archery.Run("ui Ironbound Inventory"));
        }

        [Fact]
        public void ChestPanelShowsTheChestAndDoesTheGamesWork()
        {
            using var s = Hosted.Start(Own);
            Run(s, "give Wood 20", "build piece_chest_wood", "put piece_chest_wood SwordBronze", "put piece_chest_wood Stone 5", "put piece_chest_wood Wood 1", "look piece_chest_wood", "key E", "wait");
            string chest = s.Run("ui Ironbound Chest");
            // The chest's weight is 14 with a sword, 5 stone and 1 wood.
            Assert.Matches("Name [^\n]*\"Chest\"\n *Context [^\n]*\"STORAGE\"\n *Weight Caption [^\n]*\n *Weight [^\n]*\"14\"", chest);
            Assert.Contains("sprite=SwordBronze", s.Run("ui Ironbound Chest/Slot 0,0"));
            // The Gear tab dims stone, which is not gear.
            Run(s, "click Ironbound Chest/Gear Tab/Label", "wait");
            Assert.Contains("sprite=Stone a=0.18", s.Run("ui Ironbound Chest/Slot 0,1"));
            // Place stacks moves the 10 held wood onto the chest's 1, making 11, before the name
            // sort.
            Run(s, "click Ironbound Chest/Place stacks", "click Ironbound Chest/Name", "wait");
            Assert.Equal("SwordBronze (0, 0) x1 q1\nStone (1, 0) x5 q1\nWood (2, 0) x11 q1", s.Run("inv piece_chest_wood"));
            Assert.Contains("\"Chest sorted by name\"", s.Run("ui TopLeftMessage"));
            // Take all empties the chest into the inventory, keeping the same layout.
            Run(s, "click Ironbound Chest/Take all", "wait");
            Assert.Equal("empty", s.Run("inv piece_chest_wood"));
            Assert.Equal("SwordBronze (0, 0) x1 q1\nStone (1, 0) x5 q1\nWood (2, 0) x11 q1", s.Run("inv"));
            // Control moves a slot's item across, as the game's grid does.
            Run(s, "hold LeftControl", "click Ironbound Inventory/Slot 1,0", "release LeftControl", "wait");
            Assert.Equal("Stone (0, 1) x5 q1", s.Run("inv piece_chest_wood"));
        }

        [Fact]
        public void InfoBarOpensTheBooksAndFlipsPvp()
        {
            // HUD.Skills also uses the Ironbound style, so the Skills button opens the Ironbound
            // skills window.
            using var s = Hosted.Start(Own + "[HUD.Skills]\nStyle = Ironbound\n");
            Run(s, "key Tab", "wait");
            Assert.Matches("Name [^\n]*\"Host\"[^§]*\"Compendium\"\n *Icon [^\n]*sprite=texts \\(monochrome\\)[^§]*\"Skills\"[^§]*\"Trophies\"[^§]*\"Achievements\"[^§]*\"PvP\"\n *Icon [^\n]*sprite=pvp", s.Run("ui Ironbound Info"));
            // The PvP button turns PvP on, as the player report shows.
            Run(s, "click Ironbound Info/PVP/Label", "wait");
            Assert.Contains("\npvp on\n", s.Run("player"));
            Run(s, "click Ironbound Info/Skills/Label", "wait");
            Assert.StartsWith("Ironbound Skills [", s.Run("ui Ironbound Skills"));
        }

        [Fact]
        public void ScaleGrowsThePaneFromItsCornerAndTheChestFollows()
        {
            using var s = Hosted.Start(Own + "Scale = 1.3\n");
            Run(s, "give Wood 10", "build piece_chest_wood", "look piece_chest_wood", "key E", "wait");
            // The panel's top-left corner stays at 105,840 on the screen; the chest hangs 28 px under the pane.
            Assert.EndsWith(" at 423.5,574.8", s.Run("ui Ironbound Inventory").Split('\n')[0]);
            // The chest is placed below the scaled pane, so only its y position is checked.
            Assert.Matches(" at [\\d.]+,148.6$", s.Run("ui Ironbound Chest").Split('\n')[0]);
            // The style switches to Vanilla by rewriting the style line in the file.
            Set(s, "Style = Ironbound", "Style = Vanilla");
            Run(s, "key Tab", "look piece_chest_wood", "key E", "wait");
            // In Vanilla the game's player panel gets back its unit scale.
            Assert.Equal(UnityEngine.Vector3.one, InventoryGui.instance.m_player.localScale);
            string player = s.Run("ui Player");
            // The game panel returns to its own position, 400,690, without the Ironbound pane.
            Assert.EndsWith(" at 400,690", player.Split('\n')[0]);
            Assert.DoesNotContain("Ironbound Inventory", player);
            Set(s, "Style = Vanilla", "Style = Ironbound");
            // Switching back to Ironbound sets the scale to 1.3 again.
            Assert.Equal(1.3f, InventoryGui.instance.m_player.localScale.x, 3);
            Run(s, "quit", "wait");
            // Quitting restores the unit scale.
            Assert.Equal(UnityEngine.Vector3.one, InventoryGui.instance.m_player.localScale);
        }

        [Fact]
        public void GameStyleBoardTakesGearAndShowsTheDashboard()
        {
            // No config is passed, so the game-style board is drawn on the default inventory.
            using var s = Hosted.Start();
            // The helmet is picked from Element 0,0 and placed in worn slot 0,64.
            Run(s, "give HelmetLeather", "give ArmorLeatherChest", "give CookedMeat 5", "equip ArmorLeatherChest", "key Tab", "wait", "click Element 0,0", "click Slot 0,64", "wait 0.3");
            string board = s.Run("ui Ironbound Character Vanilla");
            Assert.Matches("Bkg [^\n]*sprite=panel_bkg\n *Worn [^\n]*\"Worn\"\n *Slot 0,64 [^\n]*sprite=slot_bkg\n *icon [^\n]*sprite=HelmetLeather\n *quality [^\n]*\n *equiped ", board);
            // Empty slots show the name of what they take, such as Legs and Food.
            Assert.Matches("Slot 2,64 [^\n]*\n *binding [^\n]*\"Legs\"[^§]*Provisions [^\n]*\"Provisions\"[^§]*Slot 5,65 [^\n]*\n *binding [^\n]*\"Food\"", board);
            // Two of three pieces worn leave the set bonus locked, in the muted color.
            Assert.Matches("ARMOR Card[^§]*Current [^\n]*\"4\"[^§]*\"Leather Set · <b>2/3</b> · <color=#A99F8D>Stamina regen: \\+10% · Locked</color>\"", board);
            Run(s, "hover Slot 0,64", "wait");
            // Board slots use the game's tooltip rather than the Ironbound card.
            Assert.Contains("Topic [280x30] \"Leather helmet\"", s.Run("ui InventoryTooltip(Clone)"));
            Run(s, "hover Equipped sets", "wait");
            Assert.Contains("Text [280x160] \"Leather Set · 2/3 · Locked\\nStamina regen: +10%\"", s.Run("ui InventoryTooltip(Clone)"));
            // A right click on the worn helmet unequips it into the grid at 0,3.
            Run(s, "rclick Slot 0,64", "wait");
            Assert.Contains("HelmetLeather (0, 3) x1 q1\n", s.Run("inv"));
        }

        [Fact]
        public void GameInventoryGetsTabsHeaderStatusAndButtonsUntilQuit()
        {
            using var s = Hosted.Start();
            Run(s, "give Wood 10", "give SwordBronze", "key Tab", "wait");
            string panel = s.Run("ui Player");
            // The added header and status make the game's panel 456 high; after quit it is back to
            // 300.
            Assert.StartsWith("Player [590x456]", panel);
            Assert.Matches("Ironbound Stack Bar [^\n]*\n *Name [^\n]*\"Host\"\n *Context [^\n]*\"INVENTORY\"[^§]*Armor [^\n]*\"0\"[^§]*Weight [^\n]*\"22 / 300\"", panel);
            // The game's own 80x24 armor label is not shown while the added header is.
            Assert.DoesNotContain("Armor [80x24]", panel);
            Assert.Contains("Status [170x30] \"0 chests in range\"", panel);
            Run(s, "click Gear", "wait");
            // The Gear tab dims the wood cell to alpha 0.28.
            Assert.StartsWith("Element 0,3 [64x64] sprite=slot_bkg a=0.28", s.Run("ui Element 0,3"));
            // The delete confirmation comes from the same Ironbound dialog.
            Run(s, "click Element 0,3", "click Delete", "click Ironbound Delete Confirm/Delete", "wait");
            Assert.Equal("SwordBronze (0, 0) x1 q1", s.Run("inv"));
            Assert.Contains("\"Deleted 10 Wood\"", s.Run("ui Status"));
            // The status line reverts to the chest count 3.5 s after the message.
            Run(s, "wait 3.5");
            Assert.Contains("\"0 chests in range\"", s.Run("ui Status"));
            Run(s, "quit", "wait");
            panel = s.Run("ui Player");
            Assert.StartsWith("Player [590x300]", panel);
            // Quit removes every Ironbound addition and brings back the game's armor label.
            Assert.DoesNotContain("Ironbound", panel);
            Assert.Contains("Armor [80x24] \"0\"", panel);
        }

        [Fact]
        public void GameChestViewGetsSummaryTabsAndItsButtons()
        {
            using var s = Hosted.Start();
            // An Escape that closes the inventory leaves E free to open the chest.
            Run(s, "give Wood 30", "give Raspberry 4", "build piece_chest_wood", "put piece_chest_wood Wood 5", "put piece_chest_wood Raspberry 2", "key Tab", "key Escape", "look piece_chest_wood", "key E", "wait");
            string view = s.Run("ui Container");
            // The added summary replaces the game's Take All button; the weight shown is 11.
            Assert.Matches("Ironbound Chest Sort [^\n]*\n *Name [^\n]*\"Chest\"\n *Context [^\n]*\"STORAGE\"[^§]*Weight [^\n]*\"11\"", view);
            Assert.DoesNotContain("TakeAll", view);
            Run(s, "click Ironbound Chest Sort/Food", "wait");
            Assert.StartsWith("Element 0,1 [64x64] sprite=slot_bkg a=0.28", s.Run("ui ContainerGrid/Root/Element 0,1"));
            // Place stacks adds the 20 held wood to the chest's 5, making 25.
            Run(s, "click Place Stacks", "wait");
            Assert.Equal("Raspberry (0, 0) x2 q1\nWood (0, 1) x25 q1", s.Run("inv piece_chest_wood"));
            // The tabs sit above the top row, so its cells take the clicks.
            Run(s, "click ContainerGrid/Root/Element 0,0", "click ContainerGrid/Root/Element 4,0", "wait");
            Assert.Equal("Raspberry (4, 0) x2 q1\nWood (0, 1) x25 q1", s.Run("inv piece_chest_wood"));
            // The added Take all button empties the chest.
            Run(s, "click Ironbound Chest Sort/Actions/Take all", "wait");
            Assert.Equal("empty", s.Run("inv piece_chest_wood"));
        }

        [Fact]
        public void ProvisionBarShowsFilledSlotsAndEatsOnClick()
        {
            using var s = Hosted.Start();
            // Meat goes to provision slot 0,65 and raspberries to 2,65, then the inventory closes.
            Run(s, "give CookedMeat 5", "give Raspberry 3", "key Tab", "wait", "click Element 0,0", "click Slot 0,65", "click Element 1,0", "click Slot 2,65", "key Tab", "wait");
            string bar = s.Run("ui Ironbound Provisions");
            // Only filled provision slots appear: current/maximum stack with ALT+4 and ALT+6
            // bindings, anchored at 136,350.
            Assert.Matches("^Ironbound Provisions [^\n]* at 136,350\n *Provision [^\n]*\n *icon [^\n]*sprite=CookedMeat\n *amount [^\n]*\"5/20\"\n *binding [^\n]*\"ALT\\+4\"\n *Provision [^\n]*\n *icon [^\n]*sprite=Raspberry\n *amount [^\n]*\"3/50\"\n *binding [^\n]*\"ALT\\+6\"$", bar);
            Run(s, "click Ironbound Provisions/Provision", "wait");
            // The click eats one raspberry, which takes its stack from 3 to 2 and raises health to
            // 25/32.
            Assert.Contains("Raspberry (2, 65) x2 q1", s.Run("inv"));
            Assert.StartsWith("health 25/32", s.Run("player"));
            // Setting VanillaPlacement to AfterHotbar moves the bar to x 1555.
            Set(s, "VanillaPlacement = BesidePower", "VanillaPlacement = AfterHotbar");
            Assert.Matches("^Ironbound Provisions [^\n]* at 1555,", s.Run("ui Ironbound Provisions"));
        }

        /// <summary>With confirmation off, Delete asks for a held item, then takes a drop at once, refuses quest items, unequips what it destroys, and hides when off.</summary>
        [Fact]
        public void DeleteKeepsItsRules()
        {
            // Turning confirmation off makes Delete act at once, without the dialog.
            using var s = Hosted.Start(Own + "[QualityOfLife.Delete]\nConfirm = false\n");
            Run(s, "give SwordBronze", "give Wood 10", "give CryptKey", "equip SwordBronze", "key Tab", "wait");
            // Pressing Delete with nothing picked up only shows a hint.
            Run(s, "click Ironbound Inventory/Delete", "wait");
            Assert.Contains("\"Pick up an item, then press Delete\"", s.Run("ui Ironbound Inventory/Result"));
            // A drag let go over the button: the press began elsewhere.
            Run(s, "hold LeftShift", "click Ironbound Inventory/Slot 0,3", "release LeftShift", "hover Ironbound Inventory/Delete", "key Mouse0", "wait");
            Assert.Contains("Wood (0, 3) x5 q1", s.Run("inv"));
            Assert.Contains("\"Deleted 5 Wood\"", s.Run("ui Ironbound Inventory/Result"));
            // The sword's item reference is captured before it is deleted, so its equip state can
            // still be checked.
            ItemDrop.ItemData sword = s.Player.GetInventory().GetAllItems()[0];
            // The crypt key is picked up from 1,3; deleting it is refused.
            Run(s, "click Ironbound Inventory/Slot 1,3", "click Ironbound Inventory/Delete", "wait");
            Assert.Contains("\"Quest items cannot be deleted\"", s.Run("ui Ironbound Inventory/Result"));
            // The refused key goes back to 1,3, then the equipped sword is picked and deleted.
            Run(s, "click Ironbound Inventory/Slot 1,3", "click Ironbound Inventory/Slot 0,0", "click Ironbound Inventory/Delete", "wait");
            Assert.False(s.Player.IsItemEquiped(sword));
            Assert.Equal("Wood (0, 3) x5 q1\nCryptKey (1, 3) x1 q1", s.Run("inv"));
            // The match includes the blank line and the following "## Ask" text, so only that
            // Enabled key is switched off.
            Set(s, "Enabled = true\n\n## Ask", "Enabled = false\n\n## Ask");
            Assert.StartsWith("no visible UI object", s.Run("ui Ironbound Inventory/Delete"));
        }
    }
}
