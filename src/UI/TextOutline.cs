/*
 * Draws a ring of tinted TextMeshPro copies of a source text, each shifted by a fixed offset and
 * placed behind the source under the same parent, to form an outline or glow. The constructor
 * fixes each copy's count, colour and offset once. Sync then copies the source's text, visibility,
 * font and layout settings onto every copy and re-applies the stored offsets, so it must be called
 * after the source changes. Colour tags are stripped from rich text so that inline colours cannot
 * override the copies' own tint.
 */
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace Ironbound.UI;

/// <summary>Tinted, offset copies of a text drawn behind it as an outline or glow.</summary>
internal sealed class TextOutline
{
    private readonly TMP_Text source;
    private readonly TextMeshProUGUI[] edges;
    private readonly Vector2[] offsets;
    private string sourceText;
    private string outlineText;

    internal TextOutline(TMP_Text source, bool world = false, float opacity = 1f, float radiusScale = 1f)
    {
        this.source = source;
        // World mode makes 17 copies, where indices 0 to 8 form a soft halo and 9 to 16 form a
        // crisp ring; otherwise there are 8 ring copies.
        edges = new TextMeshProUGUI[world ? 17 : 8];
        offsets = new Vector2[edges.Length];
        sourceText = source.text;
        outlineText = ColorTags.Replace(sourceText, "");
        var sourceRect = source.rectTransform;
        for (int i = 0; i < edges.Length; i++)
        {
            bool halo = world && i < 9;
            // In world mode, i = 9 gives index 0 (angle 0) and i = 16 gives index 7 (315°), while
            // halo copies get indices -9 to -1, which still step 45° around the circle.
            int index = world ? i - 9 : i;
            float angle = index * Mathf.PI / 4f;
            var colour = world ? Palette.Hex(0x0A0D0E, halo ? 0.097f : 1f) : Palette.Hex(0x29302F, 0.32f);
            // Opacity is clamped to 0 to 1 and scales the alpha, e.g. a halo alpha of 0.097 at
            // opacity 0.5 becomes 0.0485.
            colour.a *= Mathf.Clamp01(opacity);
            var edge = Ugui.Text(source.transform.parent, source.name + " outline " + i, source.richText ? outlineText : sourceText, source.font, source.fontSize, colour, source.alignment);
            var rect = edge.rectTransform;
            rect.anchorMin = sourceRect.anchorMin;
            rect.anchorMax = sourceRect.anchorMax;
            rect.pivot = sourceRect.pivot;
            rect.sizeDelta = sourceRect.sizeDelta;
            // Halo copies circle a point 2 units below the source at radius 3, and i = 8 sits
            // exactly on that point as a shadow core. Example: i = 0 has angle -9π/4, giving
            // (2.12, -2.12) + (0, -2) = (2.12, -4.12). Ring copies use radius 1 in world mode and
            // 0.65 otherwise.
            offsets[i] = halo
                ? new Vector2(0f, -2f) + (i == 8 ? Vector2.zero : new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 3f)
                : new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (world ? 1f : 0.65f);
            offsets[i] *= radiusScale;
            rect.anchoredPosition = sourceRect.anchoredPosition + offsets[i];
            edge.overflowMode = source.overflowMode;
            edge.textWrappingMode = source.textWrappingMode;
            edge.maxVisibleLines = source.maxVisibleLines;
            edge.enableAutoSizing = source.enableAutoSizing;
            edge.fontSizeMin = source.fontSizeMin;
            edge.fontSizeMax = source.fontSizeMax;
            edge.richText = source.richText;
            edge.fontWeight = source.fontWeight;
            edge.characterSpacing = source.characterSpacing;
            edge.lineSpacing = source.lineSpacing;
            // Inserting at the source's sibling index pushes the source one place later, so every
            // copy is drawn before it and sits behind it.
            edge.transform.SetSiblingIndex(source.transform.GetSiblingIndex());
            edges[i] = edge;
        }
    }

    internal void Sync()
    {
        // The regex runs again only when the source text has changed since the last call.
        if (sourceText != source.text)
        {
            sourceText = source.text;
            outlineText = ColorTags.Replace(sourceText, "");
        }
        for (int i = 0; i < edges.Length; i++)
        {
            var edge = edges[i];
            // SetActive is called only on a mismatch.
            if (edge.gameObject.activeSelf != source.gameObject.activeSelf)
                edge.gameObject.SetActive(source.gameObject.activeSelf);
            edge.enabled = source.enabled;
            edge.text = source.richText ? outlineText : sourceText;
            if (edge.font != source.font) edge.font = source.font;
            if (edge.fontSize != source.fontSize) edge.fontSize = source.fontSize;
            if (edge.overflowMode != source.overflowMode) edge.overflowMode = source.overflowMode;
            if (edge.textWrappingMode != source.textWrappingMode) edge.textWrappingMode = source.textWrappingMode;
            if (edge.maxVisibleLines != source.maxVisibleLines) edge.maxVisibleLines = source.maxVisibleLines;
            if (edge.enableAutoSizing != source.enableAutoSizing) edge.enableAutoSizing = source.enableAutoSizing;
            if (edge.fontSizeMin != source.fontSizeMin) edge.fontSizeMin = source.fontSizeMin;
            if (edge.fontSizeMax != source.fontSizeMax) edge.fontSizeMax = source.fontSizeMax;
            if (edge.characterSpacing != source.characterSpacing) edge.characterSpacing = source.characterSpacing;
            if (edge.lineSpacing != source.lineSpacing) edge.lineSpacing = source.lineSpacing;
            if (edge.spriteAsset != source.spriteAsset) edge.spriteAsset = source.spriteAsset;
            var rect = edge.rectTransform;
            rect.anchorMin = source.rectTransform.anchorMin;
            rect.anchorMax = source.rectTransform.anchorMax;
            rect.pivot = source.rectTransform.pivot;
            edge.alignment = source.alignment;
            edge.richText = source.richText;
            edge.fontWeight = source.fontWeight;
            // Offsets are re-added to the source's current position, so moving the source moves
            // the whole ring with it.
            var position = source.rectTransform.anchoredPosition + offsets[i];
            if (rect.anchoredPosition != position) rect.anchoredPosition = position;
            if (rect.sizeDelta != source.rectTransform.sizeDelta) rect.sizeDelta = source.rectTransform.sizeDelta;
        }
    }

    /// <summary>
    /// Matches &lt;color&gt;, &lt;color=…&gt; and &lt;/color&gt; in any letter case, and leaves all
    /// other rich-text tags in place.
    /// </summary>
    private static readonly Regex ColorTags = new Regex("</?color(?:=[^>]*)?>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
