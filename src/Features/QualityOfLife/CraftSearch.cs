using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ironbound.Features.QualityOfLife;

/// <summary>Consumable category and recipe search.</summary>
internal static class CraftSearch
{
    /// <summary>
    /// A null separator splits on any whitespace, and empty entries are dropped, so "  iron  bar "
    /// gives two terms.
    /// </summary>
    internal static string[] Terms(string query) => query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Each term must match the result or a visible ingredient.</summary>
    internal static bool Matches(IReadOnlyList<string> terms, string name, IReadOnlyList<string> ingredients)
    {
        foreach (string term in terms)
        {
            // A term matched in the result's name does not need to appear in any ingredient.
            if (name.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
            {
                bool inIngredient = false;
                foreach (string visible in ingredients)
                {
                    if (visible.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        inIngredient = true;
                        break;
                    }
                }

                if (!inIngredient)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>Food is sorted by its largest restored resource. Eitr wins ties, then health over stamina.</summary>
    internal static CraftCategory Food(float health, float stamina, float eitr)
    {
        // With health 20, stamina 20 and eitr 20 the result is Eitr; with 20, 20 and 0 it is
        // Health.
        if (eitr >= health && eitr >= stamina)
        {
            return CraftCategory.Eitr;
        }

        return stamina > health ? CraftCategory.Stamina : CraftCategory.Health;
    }

    /// <summary>A consume effect but no food restore.</summary>
    internal static bool Mead(float health, float stamina, float eitr, bool consumeEffect) =>
        consumeEffect && health <= 0f && stamina <= 0f && eitr <= 0f;
}
