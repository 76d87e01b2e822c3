// Host content for the crafting and building jobs: the hammer's pieces by build-menu category, with walls, a floor, its repair piece and the workbench's chopping block, and a bow that needs the workbench at level 2.
using UnityEngine;

namespace Host
{
    public static partial class Content
    {
        private static void Crafting()
        {
            GameObject wall = Prefab("wood_wall", typeof(ZNetView), typeof(Piece));
            Piece(wall, "$piece_woodwall", "Wood wall", ("Wood", 2));
            Word("piece_woodwall_description", "A wall of planks.");
            GameObject floor = Prefab("wood_floor", typeof(ZNetView), typeof(Piece));
            Piece(floor, "$piece_woodfloor", "Wood floor", ("Wood", 2));
            Word("piece_woodfloor_description", "A floor of planks.");
            GameObject stair = Prefab("stone_stair", typeof(ZNetView), typeof(Piece));
            Piece(stair, "$piece_stonestair", "Stone stair", ("Stone", 6));
            Word("piece_stonestair_description", "Steps of cut stone.");
            GameObject repair = Prefab("piece_repair", typeof(Piece));
            Piece(repair, "$piece_repair", "Repair");
            Word("piece_repair_description", "Mends damaged building pieces.");
            repair.GetComponent<Piece>().m_repairPiece = true;
            CraftingStation bench = Prefabs["piece_workbench"].GetComponent<CraftingStation>();
            GameObject block = Prefab("piece_workbench_ext1", typeof(ZNetView), typeof(Piece), typeof(StationExtension));
            Piece(block, "$piece_workbench_ext1", "Chopping block", ("Wood", 5));
            block.GetComponent<Piece>().m_craftingStation = block.GetComponent<StationExtension>().m_craftingStation = bench;
            block.GetComponent<Piece>().m_category = global::Piece.PieceCategory.Crafting;
            Recipe("Recipe_Bow", "Bow", 1, bench, ("Wood", 6)).m_minStationLevel = 2;
            wall.GetComponent<Piece>().m_category = floor.GetComponent<Piece>().m_category = stair.GetComponent<Piece>().m_category = global::Piece.PieceCategory.Building;
            Prefabs["piece_workbench"].GetComponent<Piece>().m_category = global::Piece.PieceCategory.Crafting;
            Prefabs["piece_chest_wood"].GetComponent<Piece>().m_category = global::Piece.PieceCategory.Furniture;
            Prefabs["_HammerPieceTable"].GetComponent<PieceTable>().m_pieces.AddRange(new[] { repair, wall, floor, stair, Prefabs["fire_pit"], block });
        }
    }
}
