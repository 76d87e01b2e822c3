using UnityEngine;

namespace Ironbound.UI
{
    /// <summary>Dark void, iron, gold, and bone.</summary>
    internal static class Palette
    {
        internal const float HudGlassOpacity = 0.58f;

        /// <summary>
        /// Reads a packed 0xRRGGBB value into 0..1 channels. For example, 0xC5A65C gives r =
        /// 197/255 ≈ 0.773, g = 166/255 ≈ 0.651 and b = 92/255 ≈ 0.361. Bits above the low 24 are
        /// ignored.
        /// </summary>
        internal static Color Hex(int rgb, float alpha = 1f)
        {
            return new Color(
                ((rgb >> 16) & 0xff) / 255f,
                ((rgb >> 8) & 0xff) / 255f,
                (rgb & 0xff) / 255f,
                alpha);
        }

        /// <summary>The same packed value written as an unsigned literal.</summary>
        internal static Color Hex(uint rgb, float alpha = 1f) => Hex((int)rgb, alpha);

        /// <summary>
        /// Returns a copy of the colour with only alpha replaced; the colour passed in is a struct
        /// and is left unchanged.
        /// </summary>
        internal static Color WithAlpha(this Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, alpha);
        }

        /// <summary>
        /// Both HUD glass tones share HudGlassOpacity, so changing that one constant moves them
        /// together.
        /// </summary>
        internal static readonly Color HudGlass = Hex(0x0C0F11, HudGlassOpacity);     // translucent dark slate
        internal static readonly Color HudWetGlass = Hex(0x17252D, HudGlassOpacity);
        internal static readonly Color Backdrop = Hex(0x050505, 0.62f);               // light world remains visible without losing contrast
        internal static readonly Color Obsidian = Hex(0x101719, 1f);                  // menu background
        /// <summary>
        /// Same hue as Obsidian, but translucent, so content behind the panel shows through.
        /// </summary>
        internal static readonly Color Panel = Hex(0x101719, 0.78f);                  // frosted menu panel
        internal static readonly Color Card = Hex(0x1F201C, 1f);                      // menu cards / tile resting
        internal static readonly Color CardHover = Hex(0x2B2D27, 1f);                 // tile hover
        internal static readonly Color Moss = Hex(0x363A31, 1f);
        internal static readonly Color Rule = Hex(0x625334, 1f);                      // hairline rules
        /// <summary>The packed grey-green hairline that panel edges and dividers are drawn with.</summary>
        internal const int Line = 0x303631;

        internal static readonly Color Gold = Hex(0xC5A65C, 1f);                      // a muted burnished gold
        internal static readonly Color GoldBright = Hex(0xE3CB85, 1f);
        /// <summary>
        /// Shares its value with Rule, so hairlines and resting gold read as one tone.
        /// </summary>
        internal static readonly Color GoldDim = Hex(0x625334, 1f);                   // gold at rest
        internal static readonly Color Tan = Hex(0xBE9A6E, 1f);                       // a worn warm metal for secondary chrome

        internal static readonly Color Bone = Hex(0xE4DCCB, 1f);                      // primary text
        /// <summary>
        /// Muted, Faint and Dim are Bone at falling alpha, which keeps secondary text the same hue
        /// as primary text.
        /// </summary>
        internal static readonly Color Muted = Hex(0xE4DCCB, 0.60f);
        internal static readonly Color Faint = Hex(0xE4DCCB, 0.40f);
        internal static readonly Color Dim = Hex(0xE4DCCB, 0.30f);

        internal static readonly Color Key = Hex(0xEADFC0, 1f);
        internal static readonly Color Alert = Hex(0xD6241C, 1f);
        internal static readonly Color Crimson = Hex(0xA8261E, 1f);
        internal static readonly Color Ember = Hex(0xE0612E, 1f);

        internal static readonly Color Health = Hex(0xD64A3E, 1f);                    // health chip — red
        internal static readonly Color Stamina = Hex(0xE8C04A, 1f);                   // stamina chip — amber
        internal static readonly Color Eitr = Hex(0x79AFC6, 1f);                      // eiðr chip — blue
        internal static readonly Color Success = Hex(0x91AD78, 1f);                   // green level fill
        /// <summary>
        /// Same value as Eitr; change them together to keep that pairing.
        /// </summary>
        internal static readonly Color Frost = Hex(0x79AFC6, 1f);                     // small-object cool-frost counterweight
        internal static readonly Color Ink = Hex(0x0F0F0F, 1f);
        internal static readonly Color SwitchOn = Hex(0x2E2A22, 1f);                  // switch tick fill in the on position
        internal static readonly Color Iron = Hex(0x525C59, 1f);

        // Configuration manager rows.
        internal static readonly Color ConfigRow = Hex(0x171D1D, 0.96f);
        internal static readonly Color ConfigHover = Hex(0x242C2A, 0.98f);
    }
}
