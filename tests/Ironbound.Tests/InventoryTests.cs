// Tests of the inventory windows: the plug-in's inventory pane, item card, footer, character column, chest panel, info bar and scale, and its add-ons to the game's own inventory, chest and HUD.
using System.IO;
using System.Linq;
using Host;
using UnityEngine.UI;
using Xunit;

namespace Ironbound.Tests
{
    public class InventoryTests
    {
        private const string Own = "[HUD.Inventory]\nStyle = Ironbound\n";

        private static string Run(Session s, params string[] lines) => string.Join("\n", lines.Select(s.Run).Where(l => l.Length > 0));

        /// <summary>Edits a setting in the file and reloads it with F7.</summary>
        private static void Set(Session s, string from, string to)
        {
            File.WriteAllText(s.ConfigPath(), File.ReadAllText(s.ConfigPath()).Replace(from, to));
            Run(s, "key F7", "wait");
        }

        [Fact]
        public void PaneShowsTheGridWithItsMarksAndActsAsTheGame()
        {
            using var s = Hosted.Start(Own);
            Run(s, "give SwordBronze", "give Raspberry 5", "give Wood 10", "give CopperOre 2", "key Tab", "wait");
            string pane = s.Run("ui Ironbound Inventory");
            foreach (string part in new[] { "Name [44x32] \"Host\"", "Context [80x30] \"INVENTORY\"", "Armor [7x28] \"0\"", "Weight [56x28] \"27 / 300\"", "Close Hint [65x18] \"<color=#FFFFFF><b>Tab</b></color> close\"" })
                Assert.Contains(part, pane);
            Assert.Matches("sprite=SwordBronze\n[^§]*Key \\[16x14\\] \"1\"[^§]*Level \\[16x14\\] \"1\"[^§]*Durability Track", s.Run("ui Ironbound Inventory/Slot 0,0"));
            Assert.Matches("sprite=Raspberry\n[^§]*Key \\[16x14\\] \"2\"[^§]*Amount \\[46x17\\] \"5\"\n *Food \\[", s.Run("ui Ironbound Inventory/Slot 1,0"));
            Assert.Matches("sprite=CopperOre\n[^§]*No Teleport [^§]*Amount \\[46x17\\] \"2\"", s.Run("ui Ironbound Inventory/Slot 1,3"));
            // A tab dims the other categories' items.
            Run(s, "click Food Tab/Label", "wait");
            Assert.Contains("sprite=Wood a=0.18", s.Run("ui Ironbound Inventory/Slot 0,3"));
            Assert.DoesNotContain(" a=", s.Run("ui Ironbound Inventory/Slot 1,0").Split('\n')[1]);
            // Shift splits, a click drops, a right click equips.
            Run(s, "hold LeftShift", "click Ironbound Inventory/Slot 0,3", "release LeftShift", "click Ironbound Inventory/Slot 4,2", "rclick Ironbound Inventory/Slot 0,0", "wait");
            Assert.Equal("SwordBronze (0, 0) x1 q1 equipped\nRaspberry (1, 0) x5 q1\nWood (4, 2) x5 q1\nWood (0, 3) x5 q1\nCopperOre (1, 3) x2 q1", s.Run("inv"));
        }

        [Fact]
        public void CardShowsTheItemAfterAQuarterSecondAndComparesWithShift()
        {
            using var s = Hosted.Start(Own);
            Run(s, "give SwordBronze", "give SwordIron", "equip SwordBronze", "key Tab", "wait", "hover Ironbound Inventory/Slot 1,0", "wait 0.1");
            Assert.StartsWith("no visible UI object", s.Run("ui Ironbound Item Tooltip"));
            s.Run("wait 0.2");
            string card = s.Run("ui Ironbound Item Tooltip");
            Assert.Matches("Name \\[240x31\\] \"Iron sword\"\n *Kind \\[288x19\\] \"ONE-HANDED SWORD\"\n *Quality star 0[^§]*Quality star 3 [^§]*\"Iron sword.\"\n *Label [^\n]*\"Slash\"\n *Value [^\n]*\"55\"\n *Label [^\n]*\"Durability\"[^§]*\"Weight 2.0 · Quality 1\"", card);
            Run(s, "hold LeftShift", "wait");
            card = s.Run("ui Ironbound Item Tooltip");
            Assert.Contains("\"55 <size=80%><color=#9BC48A>+20</color></size>\"", card);
            Assert.Contains("\"vs Bronze sword\"", card);
            Run(s, "release LeftShift", "hover Ironbound Inventory/Slot 0,0", "wait 0.3");
            Assert.Contains("\"ONE-HANDED SWORD · EQUIPPED\"", s.Run("ui Ironbound Item Tooltip"));
        }

        [Fact]
        public void FooterStacksSortsAndDeletes()
        {
            using var s = Hosted.Start(Own);
            Run(s, "give Wood 20", "build piece_chest_wood", "put piece_chest_wood Raspberry 1", "put piece_chest_wood Wood 1",
                "give Raspberry 4", "give SwordBronze", "key Tab", "wait");
            Assert.Contains("\"1 chest in range\"", s.Run("ui Ironbound Inventory/Chests"));
            Run(s, "click Food Tab/Label", "click Quick Stack: Food", "wait");
            Assert.Equal("Raspberry (0, 0) x5 q1\nWood (0, 1) x1 q1", s.Run("inv piece_chest_wood"));
            Assert.Contains("\"4 items → 1 chest\"", s.Run("ui Ironbound Inventory/Result"));
            Run(s, "wait 4.5");
            Assert.StartsWith("no visible UI object", s.Run("ui Ironbound Inventory/Result"));
            Assert.Contains("\"1 chest in range\"", s.Run("ui Ironbound Inventory/Chests"));
            Run(s, "click Ironbound Inventory/Name", "wait");
            Assert.Equal("SwordBronze (1, 0) x1 q1\nWood (0, 1) x10 q1", s.Run("inv"));
            Assert.Contains("\"Sorted by name\"", s.Run("ui Ironbound Inventory/Result"));
            Run(s, "click Ironbound Inventory/Slot 0,1", "click Ironbound Inventory/Delete", "wait");
            Assert.Contains("Question [194x27] \"Destroy 10 Wood?\"", s.Run("ui Ironbound Delete Confirm"));
            Run(s, "click Ironbound Delete Confirm/Delete", "wait");
            Assert.Equal("SwordBronze (1, 0) x1 q1", s.Run("inv"));
            Assert.Contains("\"Deleted 10 Wood\"", s.Run("ui Ironbound Inventory/Result"));
        }
    }
}
