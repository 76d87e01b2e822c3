/*
 * Reorders a game tooltip into titled sections. Format removes the flavor prefix, splits the body
 * into lines, and sorts each line into one of seven groups by the $ key it starts with once markup
 * is removed. It then writes the italic flavor, each non-empty group under a styled heading, and
 * swaps the game's colour tags for palette colours.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Ironbound.UI;

/// <summary>
/// Sorts tooltip lines under section headings, keeps the flavor line in italics on top and maps the
/// game's tooltip colours to the mod's palette.
/// </summary>
internal static class RecipeDetails
{
    /// <summary>
    /// Matches any markup tag so a key is found even behind formatting.
    /// </summary>
    private static readonly Regex Tags = new("<[^>]*>");
    /// <summary>
    /// Matches a leading $ followed by letters, digits or underscores.
    /// </summary>
    private static readonly Regex Key = new(@"^\$[a-zA-Z0-9_]+");
    private static readonly string[] Titles =
    {
        "PHYSICAL DAMAGE", "ELEMENTAL DAMAGE", "BLOCKING & PROTECTION",
        "ATTACK & RESOURCE USE", "NOURISHMENT", "EQUIPMENT", "EFFECTS & SPECIAL PROPERTIES",
    };

    /// <summary>
    /// Keys map to indices into Titles, and any key not listed falls in the last group.
    /// </summary>
    private static int Group(string key) => key switch
    {
        "$inventory_damage" or "$inventory_pierce" or "$inventory_blunt" or "$inventory_slash"
        or "$inventory_chop" or "$inventory_pickaxe" => 0,
        "$inventory_poison" or "$inventory_spirit" or "$inventory_frost" or "$inventory_fire"
        or "$inventory_lightning" => 1,
        "$item_blockarmor" or "$item_blockforce" or "$item_parrybonus" or "$item_armor"
        or "$item_parryadrenaline" => 2,
        "$item_staminahold" or "$item_staminause" or "$item_knockback" or "$item_healthuse"
        or "$item_healthhitreturn" or "$item_backstab" or "$item_eitruse" or "$item_eitrhitreturn"
        or "$item_damagemultipliertotal" or "$item_damagemultiplierhp" => 3,
        "$item_food_health" or "$item_food_regen" or "$item_food_eitr" or "$item_food_stamina"
        or "$item_food_duration" => 4,
        "$item_repairlevel" or "$item_durability" or "$item_noteleport" or "$item_onehanded"
        or "$item_twohanded" or "$item_value" or "$item_quality" or "$item_crafter" or "$item_weight" => 5,
        _ => 6 // everything else
    };

    internal static string Format(string tooltip, string flavor)
    {
        // The flavor is only removed when the tooltip begins with exactly that text.
        var body = tooltip.StartsWith(flavor, StringComparison.Ordinal) ? tooltip.Substring(flavor.Length) : tooltip;
        var groups = new List<string>[Titles.Length];
        for (var i = 0; i < groups.Length; i++) groups[i] = new List<string>();
        // Keyless lines before any keyed line go to the equipment group.
        var group = 5;
        var blankLine = false;
        var customTail = false; // after a blank line following content, every line goes to the last group
        var seenLine = false;
        foreach (var next in body.Replace("\r", "").Split('\n'))
        {
            var line = next.Trim();
            // Blank lines before any content are ignored.
            if (line.Length == 0) { blankLine = seenLine; continue; }
            var key = Key.Match(Tags.Replace(line, "")).Value;
            // The first blank line after content sends every later line to the last group.
            if (blankLine && seenLine) customTail = true;
            var lineGroup = customTail ? 6 : Group(key);
            // A keyless line with no blank line before it stays in the previous line's group, so
            // "$item_armor 10" followed by plain text keeps both under protection.
            if (key.Length == 0 && !blankLine) lineGroup = group;
            // A blank line is kept inside a group but never added as the group's first line.
            if (blankLine && groups[lineGroup].Count > 0) groups[lineGroup].Add("");
            groups[lineGroup].Add(line); group = lineGroup;
            seenLine = true; blankLine = false;
        }
        var output = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(flavor)) output.Append("<i>").Append(flavor.Trim()).Append("</i>");
        for (var currentGroup = 0; currentGroup < groups.Length; currentGroup++)
        {
            if (groups[currentGroup].Count == 0) continue;
            if (output.Length > 0) output.Append("\n\n");
            // Elemental damage gets its own heading colour; every other heading shares one.
            output.Append("<size=10><b><cspace=0.8><color=").Append(currentGroup == 1 ? "#8FC1E8" : "#A99F8D")
                .Append('>').Append(Titles[currentGroup]).Append("</color></cspace></b></size>\n");
            output.Append(string.Join("\n", groups[currentGroup]));
        }
        // Only these exact colour tags are remapped; other colours pass through unchanged.
        return output.ToString()
            .Replace("<color=orange>", "<color=#ECE5D6>")
            .Replace("<color=yellow>", "<color=#A99F8D>")
            .Replace("<color=#ff8080ff>", "<color=#F07B70>")
            .Replace("<color=#ffff80ff>", "<color=#E8C04A>")
            .Replace("<color=#9090ffff>", "<color=#9A7BEA>");
    }
}
