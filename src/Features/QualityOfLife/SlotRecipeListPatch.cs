/*
 * Runs after InventoryGui.UpdateRecipeList and reshapes the recipe list using CraftFilter. It
 * reaches the private list of recipe pairs and their properties by reflection. Each rebuild first
 * records which categories and armor slots are present and drops selections that are no longer
 * listed. When the feature is enabled, it removes rows that fail the filter and destroys their UI
 * elements, optionally sorts the rest, lays the rows out again and resizes the list root.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ironbound.Features.QualityOfLife;

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
internal static class SlotRecipeListPatch
{
    private static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    private static readonly FieldInfo BaseSize = AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");
    private static readonly System.Type Pair = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
    private static readonly PropertyInfo PairRecipe = AccessTools.Property(Pair, "Recipe");
    private static readonly PropertyInfo PairCan = AccessTools.Property(Pair, "CanCraft");
    private static readonly PropertyInfo PairItem = AccessTools.Property(Pair, "ItemData");
    private static readonly PropertyInfo PairElement = AccessTools.Property(Pair, "InterfaceElement");

    private static void Postfix(InventoryGui __instance)
    {
        CraftFilter.ListVersion++;
        CraftFilter.LastListOwner = __instance;
        CraftFilter.LastListSorted = CraftFilter.Enabled() && CraftFilter.SortEnabled();

        IList list = (IList)Available.GetValue(__instance);
        if (Player.m_localPlayer)
        {
            // PrepareStation runs before the presence sets are rebuilt, so moving to a new station
            // clears the old selection first.
            CraftFilter.PrepareStation(Player.m_localPlayer);
        }

        CraftFilter.Present.Clear();
        CraftFilter.PresentSlots.Clear();
        foreach (object entry in list)
        {
            ItemDrop.ItemData.SharedData shared = ((Recipe)PairRecipe.GetValue(entry)).m_item.m_itemData.m_shared;
            CraftCategory category = CraftFilter.Of(shared);
            CraftFilter.Present.Add(category);
            if (category == CraftCategory.Armor)
            {
                CraftFilter.PresentSlots.Add(CraftFilter.Slot(shared.m_itemType));
            }
        }

        // Selections for categories that are no longer listed are dropped.
        CraftFilter.Categories.RemoveWhere(c => !CraftFilter.Present.Contains(c));
        // The slot goes back to All when Armor is not selected, or when the chosen slot has no
        // recipe in this list.
        if (!CraftFilter.Categories.Contains(CraftCategory.Armor) ||
            (CraftFilter.ArmorSlot != CraftArmorSlot.All && !CraftFilter.PresentSlots.Contains(CraftFilter.ArmorSlot)))
        {
            CraftFilter.ArmorSlot = CraftArmorSlot.All;
        }

        // With the feature off, presence is still recorded but the list is left untouched.
        if (!CraftFilter.Enabled())
        {
            return;
        }

        // The loop walks backward so RemoveAt does not shift rows that are still to be checked.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            object entry = list[i];
            ItemDrop.ItemData item = PairItem.GetValue(entry) as ItemDrop.ItemData;
            // The quality checked is one above the existing item's level, for upgrades; a new item
            // with no ItemData is checked at quality 1.
            if (CraftFilter.Active &&
                !CraftFilter.Matches((Recipe)PairRecipe.GetValue(entry), (bool)PairCan.GetValue(entry), item == null ? 1 : item.m_quality + 1))
            {
                if (PairElement.GetValue(entry) is GameObject element)
                {
                    UnityEngine.Object.Destroy(element);
                }
                list.RemoveAt(i);
            }
        }

        if (CraftFilter.SortEnabled())
        {
            // The original index is a final tiebreak, because List.Sort is not stable; rows with
            // equal names keep their order.
            List<(object Entry, int Index, string Name, bool CanCraft)> rows = new List<(object, int, string, bool)>();
            for (int i = 0; i < list.Count; i++)
            {
                object entry = list[i];
                string name = Localization.instance.Localize(((Recipe)PairRecipe.GetValue(entry)).m_item.m_itemData.m_shared.m_name);
                rows.Add((entry, i, name, (bool)PairCan.GetValue(entry)));
            }

            rows.Sort((a, b) =>
            {
                // Comparing b against a puts craftable rows first.
                int craftableOrder = CraftFilter.CraftableFirst ? b.CanCraft.CompareTo(a.CanCraft) : 0;
                if (craftableOrder != 0)
                {
                    return craftableOrder;
                }

                int result = System.StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
                return result == 0 ? a.Index.CompareTo(b.Index) : result;
            });
            list.Clear();
            foreach ((object entry, int _, string _, bool _) in rows)
            {
                list.Add(entry);
            }
        }

        // Rows are stacked downward by the row spacing. With a spacing of 32, the third row sits
        // at y = -64.
        for (int i = 0; i < list.Count; i++)
        {
            if (PairElement.GetValue(list[i]) is GameObject element)
            {
                ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, i * -__instance.m_recipeListSpace);
            }
        }

        // The list root never shrinks below its base size, even when the filter leaves few rows.
        float height = Mathf.Max((float)BaseSize.GetValue(__instance), list.Count * __instance.m_recipeListSpace);
        __instance.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }
}
