// Stand-in for TextMesh Pro's text: TMP_Text, TextMeshProUGUI, the text enums, and preferred sizes estimated from the characters and the font size.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        TopJustified = 264,
        Left = 513,
        Center = 514,
        Right = 516,
        Justified = 520,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        BaselineLeft = 2049,
        Baseline = 2050,
        BaselineRight = 2052,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100,
        CaplineLeft = 8193,
        Capline = 8194,
        CaplineRight = 8196,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate,
        ScrollRect,
        Page,
        Linked,
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
        PreserveWhitespace,
        PreserveWhitespaceNoWrap,
    }

    public enum FontWeight
    {
        Thin = 100,
        ExtraLight = 200,
        Light = 300,
        Regular = 400,
        Medium = 500,
        SemiBold = 600,
        Bold = 700,
        Heavy = 800,
        Black = 900,
    }

    /// <summary>
    /// A text label. Nothing is rendered; the preferred sizes are a plain estimate: half an em per
    /// character, 1.2 em per line, words wrapped at the width when wrapping is on, plus margins.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic, ILayoutSource
    {
        private static readonly Regex tags = new Regex("<[^>]*>");
        private string textValue = "";
        private float size = 36f;
        private TMP_FontAsset fontValue;

        public string text
        {
            get => textValue;
            set
            {
                value ??= "";
                if (textValue == value) return;
                textValue = value;
                SetVerticesDirty();
            }
        }

        public TMP_FontAsset font { get => fontValue; set { fontValue = value; SetAllDirty(); } }
        public float fontSize { get => size; set { size = value; SetVerticesDirty(); } }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        /// <summary>
        /// Only stored here: sizing always uses fontSize, while TextMesh Pro with auto sizing on
        /// picks a size between fontSizeMin and fontSizeMax that fits the rectangle.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public int maxVisibleLines { get; set; } = 99999;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        /// <summary>Left, top, right, bottom insets.</summary>
        public Vector4 margin { get; set; }

        public float alpha
        {
            get => color.a;
            set
            {
                var c = color;
                c.a = value;
                color = c;
            }
        }

        /// <summary>
        /// Only marks the vertices dirty; TextMesh Pro's ForceMeshUpdate rebuilds the mesh and text
        /// info at once.
        /// </summary>
        public void ForceMeshUpdate() => SetVerticesDirty();

        public float preferredWidth => GetPreferredValues(textValue, float.PositiveInfinity, 0f).x;

        /// <summary>The height of the text wrapped at the current width.</summary>
        public float preferredHeight => GetPreferredValues(textValue, rectTransform.rect.width, 0f).y;

        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);

        public Vector2 GetPreferredValues(string text) =>
            new Vector2(GetPreferredValues(text, float.PositiveInfinity, 0f).x, GetPreferredValues(text, rectTransform.rect.width, 0f).y);

        /// <summary>The width and height of text laid out in a box of this width.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            // Strips every <...> span when rich text is on, and ignores the font asset, weight and
            // alignment; TextMesh Pro measures glyphs from the font and keeps tags it does not
            // recognize as visible text.
            var shown = richText ? tags.Replace(text ?? "", "") : text ?? "";
            float em = size;
            float advance = em * 0.5f + characterSpacing * em / 100f;
            float lineHeight = em * 1.2f + lineSpacing * em / 100f;
            float room = width - margin.x - margin.z;
            bool wrap = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            var widths = new List<float>();
            foreach (var paragraph in shown.Split('\n'))
            {
                if (!wrap || float.IsInfinity(room) || room <= 0f)
                {
                    widths.Add(paragraph.Length * advance);
                    continue;
                }
                float line = 0f;
                foreach (var word in paragraph.Split(' '))
                {
                    float w = word.Length * advance;
                    if (line > 0f && line + advance + w > room)
                    {
                        widths.Add(line);
                        line = w;
                    }
                    else line += (line > 0f ? advance : 0f) + w;
                }
                widths.Add(line);
            }
            int lines = Math.Min(widths.Count, maxVisibleLines);
            float widest = 0f;
            foreach (var w in widths) widest = Math.Max(widest, w);
            return new Vector2(shown.Length == 0 ? 0f : widest + margin.x + margin.z, shown.Length == 0 ? 0f : lines * lineHeight + margin.y + margin.w);
        }

        int ILayoutSource.Priority => 0;

        float ILayoutSource.Min(int axis) => 0f;

        float ILayoutSource.Preferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;

        float ILayoutSource.Flexible(int axis) => -1f;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SMOOTH_HINTED = 4121,
        SMOOTH = 4117,
        RASTER_HINTED = 4105,
        RASTER = 4101,
        SDF = 4134,
        SDF8 = 8230,
        SDF16 = 16422,
        SDF32 = 32806,
        SDFAA_HINTED = 4169,
        SDFAA = 4165,
    }
}
