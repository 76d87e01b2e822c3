using System;
using System.Collections.Generic;

namespace Ironbound.HUD;

/// <summary>Separates equipment perks from generated debuffs without inspecting localized status text.</summary>
internal static class StatusCategories
{
    private static readonly HashSet<string> Harmful = new(StringComparer.OrdinalIgnoreCase)
    {
        "Poison", "Burning", "Smoked", "Smoke", "Wet", "Cold", "Freezing", "Frost", "Lightning",
        "Spirit", "Tared", "Encumbered", "Puke",
    };

    internal static StatusCategory Classify(string name, bool equipment, bool damaging)
    {
        // Instantiated effects carry a "(Clone)" suffix; it is stripped so names match the set,
        // and the set ignores case.
        if (name.EndsWith("(Clone)", StringComparison.Ordinal))
            name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        // A damaging effect counts as a debuff even when it comes from equipment.
        if (damaging || Harmful.Contains(name)) return StatusCategory.Debuff;
        return equipment ? StatusCategory.Passive : StatusCategory.Ongoing;
    }
}

/// <summary>Immutable row handed from HUD presenters to StatusList.</summary>
internal struct HudStatus
{
    /// <summary>SEMan's identifiers for the base resting/campfire/shelter row.</summary>
    internal static readonly int[] ComfortSources = {
        SEMan.s_statusEffectResting, SEMan.s_statusEffectCampFire, SEMan.s_statusEffectShelter
    };
    internal int Key;
    internal string Name, Value, Description;
    internal UnityEngine.Sprite Icon;
    internal bool Flash;
    internal StatusCategory Category;
    internal bool Comfort;
}
