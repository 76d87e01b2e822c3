// Tests of the equipment jobs: character slots, placing by hand, extra utility, grid room, saving and death, provision keys, sorting, grave recovery and the archery plug-in's quiver.
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using Xunit;

namespace Ironbound.Tests
{
    /// <summary>
    /// Slot rows sit at y 64 and up (worn gear at 64, provisions at 65, the quiver at 66), below
    /// grid rows 0 to 3; each test reads them back through "inv".
    /// </summary>
    public class EquipmentTests
    {
        /// <summary>
        /// Joins the output of every line and skips empty ones, so "" means no line printed
        /// anything, which is how the stone fill is checked.
        /// </summary>
        private static string Run(Session session, params string[] lines) => string.Join("\n", lines.Select(session.Run).Where(l => l.Length > 0));

        /// <summary>Edits a setting in the file and reloads it with F7, as the badge's help says.</summary>
        private static void Set(Session session, string key, bool value)
        {
            string path = session.ConfigPath();
            // Swaps "key = false" for "key = true" or the reverse by plain text; if the file lacks
            // that exact text nothing changes and no error is raised.
            File.WriteAllText(path, File.ReadAllText(path).Replace(key + " = " + (value ? "false" : "true"), key + " = " + (value ? "true" : "false")));
            // F7 reloads the settings, and the wait gives the change a frame to take effect.
            Run(session, "key F7", "wait");
        }

        /// <summary>
        /// Worn gear goes into its own slot, a new helmet swaps places with the worn one, and
        /// turning slots off loses nothing.
        /// </summary>
        [Fact]
        public void WornGearGoesToItsSlotAndBack()
        {
            using var session = Hosted.Start();
            string[] gear = { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide", "BeltStrength", "TrinketBronze" };
            // Six pieces equipped in turn fill slots x = 0 to 5 on row 64.
            foreach (string item in gear) Run(session, "give " + item, "equip " + item);
            Run(session, "give HelmetBronze", "wait");
            string inv = session.Run("inv");
            for (int x = 0; x < gear.Length; x++) Assert.Contains(gear[x] + " (" + x + ", 64) x1 q1 equipped", inv);
            Assert.Contains("HelmetBronze (0, 0)", inv);
            // Equipping the bronze helmet swaps it into 0,64 and sends the leather helmet to 0,0.
            Run(session, "equip HelmetBronze", "wait");
            inv = session.Run("inv");
            Assert.Contains("HelmetBronze (0, 64) x1 q1 equipped", inv);
            Assert.Contains("HelmetLeather (0, 0) x1 q1", inv);
            // Using a worn item takes it off into a free grid cell, here 0,3.
            Run(session, "use HelmetBronze", "wait");
            Assert.Contains("HelmetBronze (0, 3) x1 q1\n", session.Run("inv"));
            // With slots off, nothing stays on row 64 and all 7 items are still in the inventory.
            Set(session, "CharacterSlots", false);
            Assert.DoesNotContain(", 64)", session.Run("inv"));
            Assert.Equal(7, session.Player.GetInventory().GetAllItems().Count);
        }

        /// <summary>
        /// Hand placement: a slot refuses an item of another kind, and a swap is refused when the
        /// item coming back cannot go where the held one was.
        /// </summary>
        [Fact]
        public void ItemsArePlacedByHandOnlyWhereTheSlotTakesThem()
        {
            using var session = Hosted.Start();
            Run(session, "give HelmetLeather", "give Wood 5", "key Tab", "wait");
            // The helmet is refused by slot 1,64 and stays at 0,0; slot 0,64 takes and equips it.
            Run(session, "click Element 0,0", "click Slot 1,64", "wait");
            Assert.Contains("HelmetLeather (0, 0) x1 q1\n", session.Run("inv"));
            Run(session, "click Slot 0,64", "wait");
            Assert.Contains("HelmetLeather (0, 64) x1 q1 equipped", session.Run("inv"));
            // The wood could not go back into the helmet's slot, so the swap is refused.
            Run(session, "click Slot 0,64", "click Element 0,3", "wait");
            Assert.Contains("HelmetLeather (0, 64) x1 q1 equipped", session.Run("inv"));
            // After the refused swap the helmet is still held, so this click drops it, unequipped,
            // into the free cell 5,2.
            Run(session, "click Element 5,2", "wait");
            Assert.Equal("HelmetLeather (5, 2) x1 q1\nWood (0, 3) x5 q1", session.Run("inv"));
        }

        /// <summary>
        /// A second utility item goes to the extra slot at 6,64 and both effects apply; turning the
        /// extra slots off keeps the item but drops its effect.
        /// </summary>
        [Fact]
        public void ExtraUtilitySlotsStackTheirEffects()
        {
            using var session = Hosted.Start();
            Run(session, "give BeltStrength", "give Wishbone", "equip BeltStrength", "key Tab", "wait", "rclick Element 1,0", "wait");
            // The trailing newline lets the check match the last line of "inv" too.
            Assert.Contains("Wishbone (6, 64) x1 q1\n", session.Run("inv") + "\n");
            Assert.EndsWith("effects BeltStrength, Wishbone", session.Run("player"));
            Run(session, "rclick Slot 6,64", "wait");
            Assert.Contains("Wishbone (0, 3) x1 q1", session.Run("inv"));
            Assert.EndsWith("effects BeltStrength", session.Run("player"));
            // Right-clicking the wishbone in the grid again before the switch-off shows that the
            // item still ends up in the grid.
            Run(session, "rclick Element 0,3", "key Tab", "wait");
            Set(session, "ExtraUtilitySlots", false);
            Assert.Contains("Wishbone (0, 3) x1 q1", session.Run("inv"));
            Assert.EndsWith("effects BeltStrength", session.Run("player"));
        }

        /// <summary>
        /// Slot items leave all 32 cells of rows 0 to 3 to the grid.
        /// </summary>
        [Fact]
        public void SlotItemsTakeNoGridRoom()
        {
            using var session = Hosted.Start();
            foreach (string item in new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide", "BeltStrength", "TrinketBronze" })
                Run(session, "give " + item, "equip " + item);
            // The 1600 stones fit with no message, and the next single wood finds no room.
            Assert.Equal("", Run(session, "wait", "give Stone 1600"));
            Assert.Equal("added 0 of 1 Wood: no room", session.Run("give Wood"));
            // Exactly 32 stacks in rows 0 to 3 mean the full grid holds only stone, with the six
            // worn items outside it.
            Assert.Equal(32, session.Player.GetInventory().GetAllItems().Count(i => i.m_gridPos.y < 4));
        }

        /// <summary>
        /// Slot items survive quitting and reloading, and on death they all go into the grave.
        /// </summary>
        [Fact]
        public void SlotItemsSurviveQuitAndDeath()
        {
            // Declared outside the first session, so the second can start in the same folder and
            // compare the inventory with the saved one.
            string dir, kept;
            using (var session = Hosted.Start())
            {
                dir = session.Options.Dir;
                // The raspberries end up in provision slot 2,65, on the slot row that a load
                // outside the grid would drop.
                Run(session, "give HelmetLeather", "give Wishbone", "give BeltStrength", "give Raspberry 5", "equip HelmetLeather", "equip BeltStrength",
                    "key Tab", "wait", "rclick Element 1,0", "click Element 3,0", "click Slot 2,65", "key Tab", "wait");
                kept = session.Run("inv");
                Assert.Contains("Raspberry (2, 65) x5 q1", kept);
            }
            // A new session in the same folder loads the saved character.
            using var again = Hosted.Start(setup: o => o.Dir = dir);
            // The load drops what lies outside the grid, but not what sits in a slot.
            Assert.Equal(kept, again.Run("inv"));
            Assert.EndsWith("effects BeltStrength, Wishbone", again.Run("player"));
            Run(again, "die");
            // On death all four items, slot ones included, land in the grave in row 3, in this
            // order.
            Assert.Equal("HelmetLeather (0, 3) x1 q1\nWishbone (1, 3) x1 q1\nBeltStrength (2, 3) x1 q1\nRaspberry (3, 3) x5 q1", again.Run("inv Player_tombstone"));
        }

        /// <summary>Slots turned off before the load: the slot items come back into the grid, not lost.</summary>
        [Fact]
        public void SlotItemsLoadIntoTheGridWhileSlotsAreOff()
        {
            // Slots switched off before a load send the saved slot items back into the grid
            // instead of losing them.
            string dir;
            using (var session = Hosted.Start())
            {
                dir = session.Options.Dir;
                Run(session, "give Raspberry 5", "give HelmetLeather", "equip HelmetLeather", "key Tab", "wait", "click Element 0,0", "click Slot 0,65", "wait");
                Assert.Equal("HelmetLeather (0, 64) x1 q1 equipped\nRaspberry (0, 65) x5 q1", session.Run("inv"));
            }
            // The config is written before the second start, so the load itself runs with slots
            // off.
            Hosted.Write(dir, "com.zentafen.ironbound.cfg", "[Gameplay.Equipment]\nCharacterSlots = false\n");
            using var again = Hosted.Start(setup: o => o.Dir = dir);
            // The helmet moves to 0,0 and stays equipped, and the raspberries follow at 1,0.
            Assert.Equal("HelmetLeather (0, 0) x1 q1 equipped\nRaspberry (1, 0) x5 q1", again.Run("inv"));
        }

        /// <summary>
        /// The provision key eats from its own slot, while the plain number key keeps using the
        /// hotbar.
        /// </summary>
        [Fact]
        public void ProvisionKeyEatsFromItsSlotAndNotTheHotbar()
        {
            using var session = Hosted.Start();
            // The cooked meat is given first, lands at 0,0 and is moved into provision slot 0,65;
            // LeftAlt+Alpha4 then eats one from there.
            Run(session, "give CookedMeat 5", "give HelmetLeather", "give HelmetBronze", "give Raspberry 5", "key Tab", "wait",
                "click Element 0,0", "click Slot 0,65", "key Tab", "wait", "key LeftAlt+Alpha4", "wait");
            string inv = session.Run("inv");
            // Raspberries at 3,0 are untouched by the provision key (5 left) and the meat falls 5
            // → 4.
            Assert.Contains("Raspberry (3, 0) x5 q1", inv);
            Assert.Contains("CookedMeat (0, 65) x4 q1", inv);
            Run(session, "key Alpha4", "wait");
            // Alpha4 alone uses hotbar cell 3,0 and eats a raspberry, 5 → 4.
            Assert.Contains("Raspberry (3, 0) x4 q1", session.Run("inv"));
        }

        /// <summary>
        /// Name and kind sorts of the grid with and without a kept hotbar, the refusal while an
        /// item is held, and chest sorting only while the chest's owner has not changed.
        /// </summary>
        [Fact]
        public void SortButtonsOrderTheGridAndTheOwnedChest()
        {
            using var session = Hosted.Start();
            Run(session, "give Raspberry 3", "give ArrowWood 40", "give Wood 30", "give SwordBronze", "give Stone 20", "equip ArrowWood", "key Tab", "wait",
                // Split the arrows and the wood, so the sort has stacks to merge.
                "hold LeftShift", "click Element 1,0", "release LeftShift", "click Element 4,2", "hold LeftShift", "click Element 0,3", "release LeftShift", "click Element 5,2",
                "click Name", "wait");
            // With KeepHotbar on, row 0 keeps its items; the split wood merges back to 30, while
            // the second arrow stack stays apart from the equipped one in row 0.
            Assert.Equal("Raspberry (0, 0) x3 q1\nArrowWood (1, 0) x20 q1 equipped\nSwordBronze (2, 0) x1 q1\n" +
                         "Stone (0, 1) x20 q1\nWood (1, 1) x30 q1\nArrowWood (2, 1) x20 q1", session.Run("inv"));
            Assert.Contains("\"Sorted by name\"", session.Run("ui Status"));
            Run(session, "key Tab", "wait");
            Set(session, "KeepHotbar", false);
            Run(session, "key Tab", "wait", "click Kind", "wait");
            // With KeepHotbar off, the Kind sort rearranges row 0 too, merges both arrow stacks
            // into 40 and keeps them equipped.
            Assert.Equal("SwordBronze (0, 0) x1 q1\nArrowWood (1, 0) x40 q1 equipped\nRaspberry (2, 0) x3 q1\nStone (3, 0) x20 q1\nWood (4, 0) x30 q1", session.Run("inv"));
            Run(session, "click Element 0,0", "click Weight", "wait");
            // Picking up an item first makes the Weight sort refuse and say so in the status line.
            Assert.Contains("\"Put the held item down first\"", session.Run("ui Status"));

            Run(session, "key Tab", "wait", "spawn piece_chest_wood chest", "put chest Wood 30", "put chest SwordBronze", "look chest", "key E", "wait", "click Ironbound Chest Sort/Actions/Kind", "wait");
            Assert.Equal("SwordBronze (0, 0) x1 q1\nWood (1, 0) x30 q1", session.Run("inv chest"));
            // Setting the chest's ZDO owner to another id leaves the Weight sort's result
            // identical to the Kind order above.
            session.Find("chest").GetComponent<ZNetView>().GetZDO().SetOwner(99L);
            Run(session, "click Ironbound Chest Sort/Actions/Weight", "wait");
            Assert.Equal("SwordBronze (0, 0) x1 q1\nWood (1, 0) x30 q1", session.Run("inv chest"));
        }

        /// <summary>
        /// A grave is taken back with the slots giving room the full grid lacks, and the gear is
        /// worn again with its effects.
        /// </summary>
        [Fact]
        public void ReclaimedGearGoesBackToItsSlotsAndIsWornAgain()
        {
            using var session = Hosted.Start();
            Run(session, "give HelmetLeather", "give BeltStrength", "give Wishbone", "give CookedMeat 5", "give SwordBronze", "equip HelmetLeather", "equip BeltStrength", "equip SwordBronze",
                "key Tab", "wait", "rclick Element 2,0", "click Element 3,0", "click Slot 1,65", "key Tab", "wait", "die",
                // 28 full stacks leave 4 free cells for a grave of 5 items: only the slots make it fit.
                "give ArrowWood 2800", "look Player_tombstone", "key E", "wait 2");
            // Once emptied, the grave no longer exists as a container.
            Assert.Equal("no container Player_tombstone", session.Run("inv Player_tombstone"));
            string inv = session.Run("inv");
            Assert.Contains("SwordBronze (4, 3) x1 q1 equipped", inv);
            // Helmet and belt come back worn, the wishbone goes back to extra slot 6,64 and the
            // meat to its provision slot.
            Assert.EndsWith("HelmetLeather (0, 64) x1 q1 equipped\nBeltStrength (4, 64) x1 q1 equipped\nWishbone (6, 64) x1 q1\nCookedMeat (1, 65) x5 q1", inv);
            Assert.EndsWith("effects Wishbone, BeltStrength", session.Run("player"));
        }

        /// <summary>
        /// With the archery plug-in, the quiver slot and the plug-in's arrow cells take only their
        /// own items, through placement, reload, death and the switch-off of slots.
        /// </summary>
        [Fact]
        public void ArcheryQuiverAndArrowCellsTakeOnlyTheirItems()
        {
            string dir;
            using (var session = StartArchery())
            {
                dir = session.Options.Dir;
                // Each pair of clicks tries the wrong item in a cell first and then the right one:
                // the helmet and the wood are refused, the quiver and the arrows are taken.
                Run(session, "give BowQuiver", "give HelmetLeather", "give ArrowWood 20", "give Wood 5", "key Tab", "wait",
                    "click Element 0,0", "click Slot 0,66", "click Element 0,0", "click Element 0,3", "click Slot 0,66",
                    "click Element 1,3", "click Slot 0,4", "click Element 1,3", "click Element 1,0", "click Slot 0,4", "wait");
                // Only the quiver reached 0,66 and only the arrows 0,4; the refused items stayed
                // in the grid.
                Assert.Equal("HelmetLeather (0, 0) x1 q1\nWood (1, 3) x5 q1\nArrowWood (0, 4) x20 q1\nBowQuiver (0, 66) x1 q1 equipped", session.Run("inv"));
                // Its own arrow cells give way to the plug-in's; its hidden row is no grid room.
                Assert.StartsWith("no visible UI object", session.Run("ui PlayerGrid/Root/Element 0,4"));
                // The helmet goes back to the grid at 0,3 when taken off and is equipped again
                // before the session ends, so the reload has a worn helmet to keep.
                Run(session, "equip HelmetLeather", "wait", "use HelmetLeather", "wait");
                Assert.Contains("HelmetLeather (0, 3) x1 q1", session.Run("inv"));
                Run(session, "equip HelmetLeather", "wait");
            }
            using (var again = StartArchery(dir))
            {
                // The archery plug-in's repairs after the load and the grave leave the slots alone.
                Assert.EndsWith("HelmetLeather (0, 64) x1 q1 equipped\nBowQuiver (0, 66) x1 q1 equipped", again.Run("inv"));
                Run(again, "die", "look Player_tombstone", "key E", "wait 1");
                // After death and taking back the grave, the helmet and quiver are in their slots
                // and worn again.
                Assert.EndsWith("HelmetLeather (0, 64) x1 q1 equipped\nBowQuiver (0, 66) x1 q1 equipped", again.Run("inv"));
                Set(again, "CharacterSlots", false);
                Run(again, "key Tab", "wait");
                // With slots off, the Ironbound arrow cell 0,4 shows in the grid again.
                Assert.StartsWith("Element 0,4", again.Run("ui PlayerGrid/Root/Element 0,4"));
            }
        }

        /// <summary>
        /// The plug-in looks the archery plug-in's types up once per process, as the game runs one
        /// load: its assembly is there from the first session on, and only sessions that start with
        /// Archery load it as a plug-in.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void LoadArchery() => Assembly.LoadFrom(Path.Combine(System.AppContext.BaseDirectory, "BetterArchery.dll"));

        /// <summary>A session with the archery plug-in's stand-in; the plug-in's cached look-up is forgotten so it makes its own.</summary>
        internal static Session StartArchery(string dir = null, string cfg = null)
        {
            // Clears the static "resolved" flag on every loaded Ironbound assembly through
            // reflection, so the next start looks the archery types up afresh; if the type or the
            // field cannot be found, the call chain throws.
            foreach (Assembly loaded in System.AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "Ironbound"))
                loaded.GetType("Ironbound.Features.Equipment.BetterArcheryCompat").GetField("resolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // Archery is switched on for this session only; with a folder given, the session
            // reloads the saved character from it.
            return Hosted.Start(cfg, o =>
            {
                o.Archery = true;
                if (dir != null) o.Dir = dir;
            });
        }
    }
}
