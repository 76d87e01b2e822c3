/*
 * Builds small repeated interface pieces from Ugui helpers, with colours from Palette and fonts
 * and sprites from the Theme.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.UI;

/// <summary>Small repeated UI pieces: section labels, rules, titles and keycaps.</summary>
internal static class Ornaments
{
    /// <summary>
    /// The object is named by the original text while the label shows it in lower case, placed 4
    /// units off y with height 24.
    /// </summary>
    internal static TextMeshProUGUI Section(Transform parent, Theme theme, string text, float x, float y, float w)
        => Ugui.At(Ugui.Text(parent, text, text.ToLowerInvariant(), theme.Section, 16, Palette.Muted), x, y - 4, w, 24);

    internal static void Rule(Transform parent, Theme theme, float x, float y, float w)
    {
        // The line is one unit high in gold at .45 alpha.
        var line = Ugui.Image(parent, "Rule", theme.White, Palette.WithAlpha(Palette.Gold, .45f));
        Ugui.At(line, x, y, w, 1);
        // A diamond sits centred on the line.
        Ugui.At(Ugui.Image(parent, "Rule Gem", theme.Diamond, Palette.Gold), x + w / 2 - 4,
            y - 3.5f, 8, 8);
    }

    internal static TextMeshProUGUI Title(Transform parent, Theme theme, string text, float size)
        => Ugui.Text(parent, "Title", text, theme.Heading, size, Palette.Gold);

    /// <summary>A keycap button whose centred label brightens on hover. The caller owns keyboard/controller selection.</summary>
    internal static Button Keycap(Transform parent, Theme theme, string label, float x, float y, float w,
        float h, System.Action onClick, float size = 13)
    {
        var button = Ugui.Button(parent, label, theme.Button, theme.ButtonHover, onClick);
        Ugui.At(button, x, y, w, h);
        // The label fills the button except 4 units at the left and right edges.
        var text = Ugui.Stretch(Ugui.Text(button.transform, "Label", label, theme.Strong, size, Palette.Bone,
            TextAlignmentOptions.Center), 4, 0, 4, 0);
        // Hover switches the label between bright gold and bone.
        Ugui.OnHover(button, on => text.color = on ? Palette.GoldBright : Palette.Bone);
        return button;
    }
}
