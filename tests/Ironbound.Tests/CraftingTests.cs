// Tests of the crafting and building jobs: the Ironbound crafting panel, batches and have/need counts on the game's own panel, its search, filters and sort, guide tooltips and the Ironbound build menu.
using System.Globalization;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace Ironbound.Tests
{
    /// <summary>
    /// Each test starts its own hosted session and disposes it through using, so no game state
    /// carries from one test to the next; only the constant config text is shared.
    /// </summary>
    public class CraftingTests
    {
        /// <summary>
        /// Switches only the crafting HUD to the Ironbound style; the tests of the game's panel
        /// pass null instead, and the guide test turns on the whole HUD section.
        /// </summary>
        private const string IronboundCrafting = "[HUD.Crafting]\nStyle = Ironbound\n";

        /// <summary>A session at a workbench with its crafting window open, after the given lines.</summary>
        private static Session AtWorkbench(string cfg, params string[] lines)
        {
            // The config goes in at start, so every line that follows, setup included, runs under
            // it.
            Session s = Hosted.Start(cfg);
            // The caller's lines run before the workbench is built, so items given here are
            // already in the bag; with "give Wood 30" the build leaves 20 wood, as the later
            // shield and torch counts show.
            foreach (string line in lines) s.Run(line);
            // Order matters: E acts on what is looked at, and the 0.3 s wait lets the crafting
            // window open before the caller reads it.
            foreach (string line in new[] { "build piece_workbench", "look piece_workbench", "key E", "wait 0.3" }) s.Run(line);
            // The session is returned open; the caller owns it and disposes it.
            return s;
        }

        /// <summary>How high on the screen a UI object shows.</summary>
        private static float Height(Session s, string name) =>
            float.Parse(Regex.Match(s.Run("ui " + name), @" at [\d.]+,([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// The Ironbound panel: counting and searching recipes, a station-level block, a capped
        /// batch of two shields, repair, and the unlock that a workbench extension brings.
        /// </summary>
        [Fact]
        public void IronboundPanelSearchesCraftsABatchAndRepairs()
        {
            using Session s = AtWorkbench(IronboundCrafting, "give Wood 30", "give Stone 10", "give SwordBronze", "equip SwordBronze", "attack");
            // The setup's "attack" wears the sword to 199/200, which gives Repair something to do
            // further down.
            string panel = s.Run("ui Ironbound Crafting");
            Assert.Contains("Station [358x32] \"Workbench\"", panel);
            Assert.Contains("\"Level 1\"", panel);
            Assert.Contains("\"7 recipes\"", panel);
            // Slash focuses the search box so the typed word goes into it; clicking × clears it
            // and the count returns from 1 to 7.
            s.Run("key Slash");
            s.Run("type sword");
            s.Run("wait 0.2");
            Assert.Contains("\"1 recipes\"", s.Run("ui Result count"));
            s.Run("click ×");
            s.Run("wait 0.2");
            Assert.Contains("\"7 recipes\"", s.Run("ui Result count"));
            // Crude bow needs a level 2 station, so both the need line and the readiness line
            // report it.
            s.Run("click Crude bow");
            Assert.Contains("\"Needs station level 2\"", s.Run("ui Station Need"));
            Assert.Contains("\"Higher station level required\"", s.Run("ui Craft readiness"));

            // Wood shield takes 10 of the 20 wood left: the stepper stops at 2.
            s.Run("click Wood shield");
            // Three presses of More would ask for four shields, but 20 wood at 10 per shield caps
            // the stepper at 2.
            foreach (string line in new[] { "click More", "click More", "click More", "wait 0.3" }) s.Run(line);
            Assert.Contains("Text [32x40] \"2\"", s.Run("ui Box"));
            // Amount is have / need for the whole batch, 2 × 10 = 20, and Sources splits the 20
            // between bag and chests.
            Assert.Matches("Amount \\[[\\d.x]+\\] \"20 / 20\"\\n *Sources \\[[\\d.x]+\\] \"Bag 20 · Chests 0\"", s.Run("ui Requirement"));
            s.Run("click Craft");
            s.Run("wait 0.5");
            // Half a second in, the batch is still running; after 2.6 s more both shields sit in
            // cells of their own and no wood is left.
            Assert.Contains("\"Crafting…\"", s.Run("ui Craft readiness"));
            Assert.Contains("Fill", s.Run("ui Progress"));
            s.Run("wait 2.6");
            Assert.Equal("SwordBronze (0, 0) x1 q1 equipped worn 199/200\nShieldWood (1, 0) x1 q1\nShieldWood (2, 0) x1 q1\nStone (1, 3) x10 q1", s.Run("inv"));

            // Once repaired, the sword shows no "worn" mark and the Repair button is no longer
            // shown.
            s.Run("click Repair");
            Assert.StartsWith("SwordBronze (0, 0) x1 q1 equipped\n", s.Run("inv"));
            Assert.Equal("no visible UI object Repair", s.Run("ui Repair"));

            // A chopping block by the workbench raises it to level 2: two pips lit, and the bow can be made.
            foreach (string line in new[] { "key Tab", "give Wood 11", "move 2 31 0", "build piece_workbench_ext1", "look piece_workbench", "key E", "wait 0.3", "click Crude bow" }) s.Run(line);
            // The pattern asks for three pips with only the third at alpha 0.40, followed by the
            // "Level 2" label.
            Assert.Matches("Station level \\[13x4\\]\n *Station level \\[13x4\\]\n *Station level \\[13x4\\] a=0.40\n(.|\n)*\"Level 2\"", s.Run("ui Ironbound Crafting"));
            Assert.Contains("\"Ready to craft\"", s.Run("ui Craft readiness"));
            s.Run("click Upgrade");
            Assert.Contains("\"Quality 1 to 2\"", s.Run("ui Recipes"));
        }

        /// <summary>
        /// The game's own panel with the added amount control: a timed batch of torches, the reset
        /// to 1 on another recipe, and an upgrade that makes one item only.
        /// </summary>
        [Fact]
        public void GamePanelCraftsABatchInItsTimeAndUpgradesOne()
        {
            using Session s = AtWorkbench(null, "give Wood 30", "give Stone 10", "give SwordBronze");
            // Two presses of + raise the amount from 1 to 3.
            foreach (string line in new[] { "click Recipe Recipe_Torch", "click +", "click +" }) s.Run(line);
            Assert.Contains("Value [42x40] \"3\"", s.Run("ui Ironbound Vanilla Craft Amount"));
            s.Run("click CraftButton");
            // Three torches take 2 s × (1 + 0.5 × 2) = 4 s.
            s.Run("wait 3.5");
            // At 3.5 s of the 4 s no torch exists yet; 0.6 s more passes the 4 s mark.
            Assert.DoesNotContain("Torch", s.Run("inv"));
            s.Run("wait 0.6");
            // Each torch lands in its own cell, and wood falls 20 − 3 = 17.
            Assert.Equal("SwordBronze (0, 0) x1 q1\nTorch (1, 0) x1 q1\nTorch (2, 0) x1 q1\nTorch (3, 0) x1 q1\nWood (0, 3) x17 q1\nStone (1, 3) x10 q1", s.Run("inv"));
            s.Run("click Recipe Recipe_Hammer");
            // Picking another recipe puts the amount back to 1.
            Assert.Contains("\"1\"", s.Run("ui Value"));

            s.Run("click +");
            // The + press just before stays behind: the upgrade tab hides the amount control, so
            // only one sword is upgraded.
            s.Run("click TabUpgrade");
            s.Run("click Recipe Recipe_SwordBronze");
            Assert.Equal("no visible UI object Ironbound Vanilla Craft Amount", s.Run("ui Ironbound Vanilla Craft Amount"));
            s.Run("click CraftButton");
            s.Run("wait 2.1");
            Assert.StartsWith("SwordBronze (0, 0) x1 q2\n", s.Run("inv"));
            // One upgrade moved wood from 17 to 16.
            Assert.Contains("Wood (0, 3) x16 q1", s.Run("inv"));
        }

        /// <summary>
        /// Have counts on the game's panel add the bag and a chest 10 units away, set against the
        /// whole batch.
        /// </summary>
        [Fact]
        public void GamePanelCountsBagAndNearbyChestsAgainstTheBatch()
        {
            using Session s = AtWorkbench(null, "give Wood 30", "give Stone 10", "move 0 31 -10", "build piece_chest_wood", "put piece_chest_wood Wood 7", "move 0 31 0");
            foreach (string line in new[] { "click Recipe Recipe_Torch", "click +", "click +", "wait 0.3" }) s.Run(line);
            // 10 in the bag and 7 in the chest make 17 available against 3 for three torches.
            Assert.Contains("res_amount [64x20] \"17 / 3\"", s.Run("ui res_0"));
            s.Run("hover res_0");
            // The hover tooltip breaks the 17 into bag and chest and repeats the batch need.
            Assert.Contains("Text [280x160] \"In your bag: 10\\nNearby chests: 7\\nTotal available: 17\\nRequired: 3\"", s.Run("ui InventoryTooltip(Clone)"));
        }

        /// <summary>
        /// Search, filters and sort on the game's recipe list.
        /// </summary>
        [Fact]
        public void GamePanelSearchFiltersAndSortsItsList()
        {
            using Session s = AtWorkbench(null, "give Wood 30", "give Stone 1");
            // Every word must match the result or an ingredient.
            s.Run("key Slash");
            // Both words must match, so only the three recipes whose name or ingredients hit
            // "stone" and "wood" stay.
            s.Run("type stone wood");
            s.Run("wait 0.3");
            string list = s.Run("ui RecipeList");
            Assert.Equal(3, Regex.Matches(list, "Recipe Recipe_").Count);
            Assert.Contains("\"Leather helmet\"", list);
            Assert.Contains("\"Bronze sword\"", list);
            Assert.Contains("\"Hammer\"", list);
            // Larger height means higher: bronze sword above hammer, hammer above leather helmet.
            Assert.True(Height(s, "Recipe Recipe_SwordBronze") > Height(s, "Recipe Recipe_Hammer"));
            Assert.True(Height(s, "Recipe Recipe_Hammer") > Height(s, "Recipe Recipe_HelmetLeather"));

            s.Run("click Clear");
            // The Armour filter adds a Head sub-filter, narrows the list to one recipe and offers
            // no Health filter.
            s.Run("click Armour");
            Assert.Contains("Head [44x22]", s.Run("ui Ironbound Craft Filter"));
            Assert.Single(Regex.Matches(s.Run("ui RecipeList"), "Recipe Recipe_"));
            Assert.DoesNotContain("Health", s.Run("ui Ironbound Craft Filter"));

            s.Run("click Clear");
            // Back on the default sort, the bronze sword sits above the wood shield.
            Assert.True(Height(s, "Recipe Recipe_SwordBronze") > Height(s, "Recipe Recipe_ShieldWood"));
            // After Name A–Z the button offers "Craftable first", and the shield moves above the
            // sword by name.
            s.Run("click Name A–Z");
            Assert.Contains("\"Craftable first\"", s.Run("ui Ironbound Craft Filter"));
            Assert.True(Height(s, "Recipe Recipe_ShieldWood") > Height(s, "Recipe Recipe_SwordBronze"));
            // A row picks its own recipe wherever the sort has put it.
            s.Run("click Recipe Recipe_ShieldWood");
            Assert.Contains("\"Wood shield\"", s.Run("ui RecipeName"));
        }

        /// <summary>
        /// Ironbound guide cards over the crafting window and the build menu, and their hiding over
        /// parts that have no guide.
        /// </summary>
        [Fact]
        public void GuidesShowTheItemCardWhileHovered()
        {
            using Session s = AtWorkbench("[HUD]\nStyle = Ironbound\n", "give Wood 30", "give Stone 10", "give SwordBronze", "give Hammer", "equip SwordBronze", "attack");
            s.Run("hover Recipe/Icon");
            s.Run("wait 0.3");
            // Over a recipe icon the card names the item and tags it as a recipe.
            Assert.Matches("Name \\[288x31\\] \"Hammer\"\\n *Kind \\[288x19\\] \"RECIPE · ITEM DETAILS\"", s.Run("ui Ironbound Item Tooltip"));
            s.Run("hover Requirement");
            s.Run("wait 0.3");
            // Over a requirement row the card gives the same bag, chest, total and required
            // breakdown as the game's tooltip.
            Assert.Contains("\"In your bag: 10\\nNearby chests: 0\\nTotal available: 10\\nRequired: 2\"", s.Run("ui Ironbound Item Tooltip"));
            s.Run("hover Repair");
            s.Run("wait 0.3");
            Assert.Contains("\"Repair a damaged item using this station.\"", s.Run("ui Ironbound Item Tooltip"));
            s.Run("hover Recipes");
            s.Run("wait 0.3");
            // "Recipes" has no guide, so the card goes away instead of staying on the last one.
            Assert.Equal("no visible UI object Ironbound Item Tooltip", s.Run("ui Ironbound Item Tooltip"));

            // Tab closes crafting; with the hammer equipped, Mouse1 opens the build menu, whose
            // filter buttons carry a FILTER card.
            foreach (string line in new[] { "key Tab", "equip Hammer", "key Mouse1", "hover Only buildable", "wait 0.3" }) s.Run(line);
            Assert.Contains("Kind [288x19] \"FILTER\"", s.Run("ui Ironbound Item Tooltip"));
            s.Run("hover Close");
            s.Run("wait 0.3");
            Assert.Equal("no visible UI object Ironbound Item Tooltip", s.Run("ui Ironbound Item Tooltip"));
        }

        /// <summary>
        /// The Ironbound build menu over the game's hidden one: piece affordability, search,
        /// favourites, category keys, the saved row count and closing both menus.
        /// </summary>
        [Fact]
        public void BuildMenuSelectsFavouritesAndChangesCategoryOverTheHiddenGameMenu()
        {
            using Session s = Hosted.Start("[HUD]\nStyle = Ironbound\n");
            // With the hammer equipped, Mouse1 opens the menu, as in the guide test.
            foreach (string line in new[] { "give Hammer", "give Wood 20", "equip Hammer", "key Mouse1", "wait 0.3" }) s.Run(line);
            string menu = s.Run("ui Ironbound Build Menu");
            Assert.Contains("Layout [1120x580]", menu);
            Assert.Contains("\"Hammer · durability 100%\"", menu);
            Assert.Contains("\"8 pieces\"", menu);
            // Capacity is how many the bag can pay for; a piece at ×0 is drawn at alpha 0.35,
            // while 20 wood gives the wood wall ×10.
            Assert.Matches("sprite=stone_stair a=0.35\\n *Capacity \\[[\\d.x]+\\] \"×0\"", menu);
            Assert.Matches("sprite=wood_wall\\n *Capacity \\[[\\d.x]+\\] \"×10\"", menu);
            // The game's piece selection stays hidden under the Ironbound menu.
            Assert.Equal("no visible UI object PieceSelection", s.Run("ui PieceSelection"));

            // With the search focused, the game's own gamepad navigation stays held back.
            foreach (string line in new[] { "key Slash", "key JoystickButton11", "type wall", "wait 0.3" }) s.Run(line);
            // A search runs over all categories, so the heading reads "All".
            Assert.Contains("\"All\"", s.Run("ui Category heading"));
            s.Run("click Piece");
            // Clicking a piece selects it for the player, not only in the menu.
            Assert.Equal("wood_wall", Player.m_localPlayer.GetSelectedPiece().name);
            // F marks the selected piece as a favourite, which the Favourites list then shows.
            s.Run("key F");
            s.Run("click Favourites");
            s.Run("wait 0.3");
            Assert.Contains("\"Favourites\"", s.Run("ui Category heading"));
            Assert.Contains("sprite=wood_wall", s.Run("ui Piece list"));

            s.Run("click Categories");
            // Q steps to another category, here Furniture.
            s.Run("key Q");
            s.Run("wait 0.3");
            Assert.Contains("\"Furniture\"", s.Run("ui Category heading"));
            s.Run("click More rows");
            // More rows writes 5 to the config file, so the choice outlasts the menu.
            Assert.Equal("5", Hosted.Settings(s.ConfigPath())["HUD.BuildMenu/Rows"]);
            s.Run("key Escape");
            Assert.Equal("no visible UI object Ironbound Build Menu", s.Run("ui Ironbound Build Menu"));
            Assert.Equal("no visible UI object MenuRoot", s.Run("ui MenuRoot"));
            // Escape closes the Ironbound menu and the game's menu root, and the game's Hud
            // reports no piece selection either.
            Assert.False(Hud.IsPieceSelectionVisible());
        }
    }
}
