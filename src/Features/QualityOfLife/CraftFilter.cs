/*
 * Holds the crafting-list filter state (search terms, selected categories, armor slot and the
 * craftable-only flag) and decides whether one recipe passes it. Matches runs the cheap checks
 * first and builds the localized ingredient list only when there are search terms. A recipe's
 * category comes from Of, which checks meads and restore effects first, then what a material
 * becomes at a fermenter or cooking station, and only then the item type. PrepareStation clears
 * the selection when the station or scene changes. Every setter ends in Changed, which asks the
 * InventoryGui to rebuild its crafting panel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ironbound.Features.QualityOfLife;

/// <summary>Crafting list state, queries, status checks and interface helpers.</summary>
internal static class CraftFilter
{
    /// <summary>
    /// Scratch list reused by Matches; its contents are only meaningful during one Matches call.
    /// </summary>
    private static readonly List<string> ingredients = new List<string>();
    private static readonly MethodInfo UpdateCraftingPanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");

    internal static bool CraftableOnly;
    internal static bool CraftableFirst;
    internal static CraftArmorSlot ArmorSlot;
    /// <summary>
    /// PrepareStation increments this on each station or scene change, and Reset increments it too.
    /// </summary>
    internal static int ContextVersion;
    internal static InventoryGui LastListOwner;
    internal static bool LastListSorted;
    /// <summary>
    /// Incremented by the UpdateRecipeList postfix each time the recipe list is rebuilt.
    /// </summary>
    internal static int ListVersion;
    /// <summary>
    /// Both switches are supplied from outside and default to false, so Active stays false until
    /// Enabled is replaced.
    /// </summary>
    internal static Func<bool> Enabled = () => false;
    internal static Func<bool> SortEnabled = () => false;

    /// <summary>Trimmed search text.</summary>
    internal static string Query = "";

    /// <summary>Empty means no category filter.</summary>
    internal static readonly HashSet<CraftCategory> Categories = new HashSet<CraftCategory>();
    /// <summary>
    /// Categories and armor slots found in the last rebuilt recipe list; the UpdateRecipeList
    /// postfix refills them.
    /// </summary>
    internal static readonly HashSet<CraftCategory> Present = new HashSet<CraftCategory>();
    internal static readonly HashSet<CraftArmorSlot> PresentSlots = new HashSet<CraftArmorSlot>();
    private static string[] terms = Array.Empty<string>();
    /// <summary>
    /// The station name and scene that PrepareStation last saw; a change in either clears the
    /// filters.
    /// </summary>
    private static string station;
    private static ZNetScene scene;
    /// <summary>
    /// Cache mapping a material's name to the shared data of what it is converted into. It is
    /// rebuilt whenever productScene differs from the current ZNetScene.
    /// </summary>
    private static Dictionary<string, ItemDrop.ItemData.SharedData> products;
    private static ZNetScene productScene;

    /// <summary>
    /// True when any filter is set. An empty query, no categories, craftable-only off and slot All
    /// together leave the list unfiltered.
    /// </summary>
    internal static bool Active => Enabled() && (Query.Length > 0 || Categories.Count > 0 || CraftableOnly || ArmorSlot != CraftArmorSlot.All);

    /// <summary>Applies search, category and status from one visible recipe row.</summary>
    internal static bool Matches(Recipe recipe, bool canCraft, int quality)
    {
        ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
        if (CraftableOnly && !canCraft)
        {
            return false;
        }

        // Selected categories are combined with OR: a recipe passes if its category is any one of
        // them.
        if (Categories.Count > 0 && !Categories.Contains(Of(shared)))
        {
            return false;
        }

        if (ArmorSlot != CraftArmorSlot.All && Slot(shared.m_itemType) != ArmorSlot)
        {
            return false;
        }

        if (terms.Length == 0)
        {
            return true;
        }

        // Only ingredients needed at this quality and matching the station's upgrader role are
        // searchable. For recipes that need only one ingredient, materials the player has not
        // discovered are left out as well.
        ingredients.Clear();
        Player player = Player.m_localPlayer;
        // Crafting by hand has no station, and counts as a non-upgrader context.
        CraftingStation crafting = player ? player.GetCurrentCraftingStation() : null;
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem && requirement.GetAmount(quality) > 0 &&
                requirement.m_upgraderResource == ((bool)crafting && crafting.m_upgrader) &&
                (!recipe.m_requireOnlyOneIngredient || !player || player.IsKnownMaterial(requirement.m_resItem.m_itemData.m_shared.m_name)))
            {
                ingredients.Add(Localization.instance.Localize(requirement.m_resItem.m_itemData.m_shared.m_name));
            }
        }

        string name = Localization.instance.Localize(shared.m_name);
        return CraftSearch.Matches(terms, name, ingredients);
    }

    internal static CraftCategory Of(ItemDrop.ItemData.SharedData shared)
    {
        // Meads are checked first, so a consumable with a status effect and no food values never
        // reaches Restores.
        if (CraftSearch.Mead(shared.m_food, shared.m_foodStamina, shared.m_foodEitr, (bool)shared.m_consumeStatusEffect))
        {
            return CraftCategory.Meads;
        }
        CraftCategory? category = Restores(shared);
        if (category.HasValue)
        {
            return category.Value;
        }

        // A material is classed by what a fermenter or cooking station turns it into. If that
        // product is neither a mead nor restoring, the material becomes Other, not Materials.
        ItemDrop.ItemData.SharedData produced = Becomes(shared);
        if (produced != null)
        {
            if (CraftSearch.Mead(produced.m_food, produced.m_foodStamina, produced.m_foodEitr, (bool)produced.m_consumeStatusEffect))
            {
                return CraftCategory.Meads;
            }

            return Restores(produced) ?? CraftCategory.Other;
        }

        return Of(shared.m_itemType);
    }

    private static CraftCategory? Restores(ItemDrop.ItemData.SharedData shared)
    {
        if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
        {
            return CraftSearch.Food(shared.m_food, shared.m_foodStamina, shared.m_foodEitr);
        }

        // Health is checked before stamina and eitr, so an effect that boosts several of them
        // counts as Health.
        if (shared.m_consumeStatusEffect is SE_Stats stats)
        {
            if (stats.m_healthOverTime > 0f || stats.m_healthUpFront > 0f || stats.m_healthRegenMultiplier > 1f)
            {
                return CraftCategory.Health;
            }

            if (stats.m_staminaOverTime > 0f || stats.m_staminaUpFront > 0f || stats.m_staminaRegenMultiplier > 1f)
            {
                return CraftCategory.Stamina;
            }

            if (stats.m_eitrOverTime > 0f || stats.m_eitrUpFront > 0f || stats.m_eitrRegenMultiplier > 1f)
            {
                return CraftCategory.Eitr;
            }
        }

        return null;
    }

    private static ItemDrop.ItemData.SharedData Becomes(ItemDrop.ItemData.SharedData shared)
    {
        if (shared.m_itemType != ItemDrop.ItemData.ItemType.Material || !ZNetScene.instance)
        {
            return null;
        }

        // The scan over every scene prefab runs once per scene. If two conversions share an input
        // name, the one scanned later overwrites the earlier one.
        if (products == null || productScene != ZNetScene.instance)
        {
            productScene = ZNetScene.instance;
            products = new Dictionary<string, ItemDrop.ItemData.SharedData>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab)
                {
                    continue;
                }

                if (prefab.GetComponent<Fermenter>() is Fermenter fermenter)
                {
                    foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
                    {
                        if (conversion.m_from && conversion.m_to)
                        {
                            products[conversion.m_from.m_itemData.m_shared.m_name] = conversion.m_to.m_itemData.m_shared;
                        }
                    }
                }

                if (prefab.GetComponent<CookingStation>() is CookingStation cooker)
                {
                    foreach (CookingStation.ItemConversion conversion in cooker.m_conversion)
                    {
                        if (conversion.m_from && conversion.m_to)
                        {
                            products[conversion.m_from.m_itemData.m_shared.m_name] = conversion.m_to.m_itemData.m_shared;
                        }
                    }
                }
            }
        }

        // Items that are not converted anywhere return null, and Of falls back to the item type.
        return products.TryGetValue(shared.m_name, out ItemDrop.ItemData.SharedData product) ? product : null;
    }

    internal static CraftCategory Of(ItemDrop.ItemData.ItemType type)
    {
        CraftCategory category;
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                category = CraftCategory.Weapons;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                category = CraftCategory.Shields;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
            // Utility and Trinket both count as Armor here, and Slot puts both in the Utility
            // slot.
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                category = CraftCategory.Armor;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                category = CraftCategory.Ammo;
                break;
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                category = CraftCategory.Tools;
                break;
            case ItemDrop.ItemData.ItemType.Material:
                category = CraftCategory.Materials;
                break;
            default:
                category = CraftCategory.Other;
                break;
        }

        return category;
    }

    internal static CraftArmorSlot Slot(ItemDrop.ItemData.ItemType type)
    {
        CraftArmorSlot slot;
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Helmet: slot = CraftArmorSlot.Head; break;
            case ItemDrop.ItemData.ItemType.Chest: slot = CraftArmorSlot.Chest; break;
            case ItemDrop.ItemData.ItemType.Legs: slot = CraftArmorSlot.Legs; break;
            // Shoulder items are shown under the Cape slot.
            case ItemDrop.ItemData.ItemType.Shoulder: slot = CraftArmorSlot.Cape; break;
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket: slot = CraftArmorSlot.Utility; break;
            default: slot = CraftArmorSlot.Other; break;
        }
        return slot;
    }

    /// <summary>Replaces the selection.</summary>
    internal static void Select(CraftCategory? category)
    {
        // Selecting clears any earlier multi-selection and resets the slot. A null category means
        // no category filter.
        Categories.Clear();
        if (category.HasValue)
        {
            Categories.Add(category.Value);
        }

        ArmorSlot = CraftArmorSlot.All;
        Changed();
    }

    internal static void SelectSlot(CraftArmorSlot slot)
    {
        ArmorSlot = slot;
        Changed();
    }

    internal static void PrepareStation(Player player)
    {
        // "__hand__" is the key used when the player is not at any station.
        string id = player.GetCurrentCraftingStation() ? player.GetCurrentCraftingStation().m_name : "__hand__";
        // If the station and scene are unchanged, the current filters are kept. Otherwise the
        // query, categories, slot and craftable-only flag are all cleared, but CraftableFirst is
        // kept.
        if (station == id && scene == ZNetScene.instance)
        {
            return;
        }

        station = id;
        scene = ZNetScene.instance;
        ContextVersion++;
        Query = "";
        terms = Array.Empty<string>();
        Categories.Clear();
        ArmorSlot = CraftArmorSlot.All;
        CraftableOnly = false;
    }

    internal static void Reset()
    {
        LastListOwner = null;
        LastListSorted = false;
        ContextVersion++;
        station = null;
        productScene = null;
        scene = null;
        products = null;
        Query = "";
        terms = Array.Empty<string>();
        ingredients.Clear();
        Categories.Clear();
        Present.Clear();
        PresentSlots.Clear();
        ArmorSlot = CraftArmorSlot.All;
        // Unlike PrepareStation, a full reset also clears the caches, the presence sets and
        // CraftableFirst.
        CraftableOnly = CraftableFirst = false;
    }

    internal static void Toggle(CraftCategory category)
    {
        // Remove returns false when the category was not selected, so the category is added
        // instead; this makes Toggle flip membership.
        if (!Categories.Remove(category))
        {
            Categories.Add(category);
        }

        // A slot filter only means something while Armor is selected, so it falls back to All when
        // Armor is deselected.
        if (!Categories.Contains(CraftCategory.Armor))
        {
            ArmorSlot = CraftArmorSlot.All;
        }
        Changed();
    }

    internal static void SetQuery(string query)
    {
        // Trimming first means that adding only outer whitespace matches the stored Query and
        // triggers no rebuild.
        query = query.Trim();
        if (query == Query)
        {
            return;
        }

        Query = query;
        terms = CraftSearch.Terms(query);
        Changed();
    }

    internal static void ToggleCraftable()
    {
        CraftableOnly = !CraftableOnly;
        Changed();
    }

    /// <summary>Rebuilds the crafting panel.</summary>
    internal static void Changed()
    {
        if (InventoryGui.instance && Player.m_localPlayer)
        {
            // The panel update method is private, so it is invoked by reflection. Nothing happens
            // while the GUI or the local player is missing.
            UpdateCraftingPanel.Invoke(InventoryGui.instance, new object[] { false });
        }
    }
}
