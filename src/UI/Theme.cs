/*
 * Builds every sprite, texture and font the interface draws, all at run time. Most textures come
 * from per-pixel functions, usually signed distance fields, which Make evaluates into RGBA32
 * textures. Plain, Track and Owned record each texture and sprite so that Dispose can destroy
 * them. Each Chamfer panel stores a ChamferStyle. Chipped later uses that style to redraw the
 * panel at an exact size, with chipped edges and a surface finish, and caches the result per size.
 * Fonts resolve lazily on first access and fall back down a chain. The constructor publishes the
 * instance in Current, and Dispose clears it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ironbound.HUD;
using UnityEngine;

namespace Ironbound.UI
{
internal sealed class Theme : IDisposable
{
    /// <summary>
    /// Holds every texture and sprite made through Track or Owned. Make flags textures
    /// HideAndDontSave, so nothing unloads them with a scene; Dispose is what destroys them.
    /// </summary>
    private readonly List<UnityEngine.Object> owned = new();

    internal readonly Sprite InventoryShield;
    internal readonly Sprite HudRune, HudRing, HudDashedRing, HudPortraitRing, HudTile, HudTileEdge, HudMoon, HudFlame, HudBowl, HudBottle, HudBar, HudStag;
    internal readonly Sprite HudGlow, HudHatch, HudVignette, HudEmptyEdge, HudStar, HudBackpack, HudActionSlot, HudActionEdge, HudActionEmptyEdge;

    internal readonly Sprite PackEmptyEdge;

    internal readonly Sprite PackSurface, PackEdge, PackPill, PackPillEdge;
    internal readonly Sprite HudKeySurface, HudKeyEdge;
    internal readonly Sprite SkillPill, SkillPillEdge, SkillUp;
    internal readonly Sprite White, Diamond, Knot;    // white stock; tint per use

    internal readonly Sprite Window, Board;
    internal readonly Sprite Card, CardHover;
    internal readonly Sprite Button, ButtonHover;
    internal readonly Sprite Primary, PrimaryHover;
    internal readonly Sprite SegmentOn, SegmentOnHover;
    internal readonly Sprite Field, FieldFocus;

    internal readonly Sprite ConfigWindow, ConfigCard, ConfigCardHover, ConfigButton;
    internal readonly Sprite ConfigButtonHover, ConfigSelected, ConfigSelectedHover;
    internal readonly Sprite ConfigField, ConfigFieldFocus;

    internal readonly Sprite HudFrame;

    internal readonly Sprite Minimal;

    internal readonly Sprite Tooltip;
    internal readonly Sprite StatusPlate, HudWell;

    internal readonly Sprite ArtCut, ArtScene, Shade, Plate;

    internal readonly Sprite Slot, SlotHover, SlotRing, ButtonOff;

    internal readonly Sprite NoTeleport;

    internal readonly MonochromeIcons Mono = new();

    internal readonly Sprite IconSword, IconFood, IconHammer, IconHome, IconPortal, IconShip;
    internal readonly Sprite IconPlayer, IconHelm, IconArrow, IconIngot, IconSearch, IconCheck;
    internal readonly Sprite IconOther, IconStack, IconSort, IconUpgrade, IconRepair, IconHeart, IconBolt, IconDrop;

    internal readonly Sprite GlyphSlash, GlyphPierce, GlyphBlunt, GlyphChop, GlyphPickaxe;
    internal readonly Sprite GlyphFire, GlyphFrost, GlyphLightning, GlyphPoison, GlyphSpirit, GlyphShield;
    internal readonly Sprite GlyphHealth, GlyphStamina, GlyphEitr, GlyphWeight, GlyphCoin, GlyphAlert, GlyphEffect, GlyphMeal;

    /// <summary>
    /// Inner radius, in texels, of the 256-pixel Ring texture. Ring draws its bright inner line at
    /// 116 and starts its tick marks 5 texels beyond this value.
    /// </summary>
    internal const float RingInner = 116f;

    /// <summary>
    /// In SurfaceColor, a carved panel skips its border blend inside a 31 by 31 corner square.
    /// CornerKnot ends its two short feet at this same distance along each edge.
    /// </summary>
    private const float KnotReach = 31f;

    internal readonly Sprite Cap;
    internal readonly Sprite Emblem, Reticle;
    internal readonly Sprite Braid;

    internal readonly Sprite Disc, Ring, Medallion, BarFill, Tick, HatchCap, PowerKey, Arc;
    internal readonly LiquidSkin Blood, Mead, Arcane;

    /// <summary>
    /// Set by the constructor. Dispose clears it only while it still points at the disposing
    /// instance.
    /// </summary>
    internal static Theme Current;

    /// <summary>
    /// Maps each base Chamfer sprite to its style; entries are added only by Chamfer.
    /// </summary>
    private readonly Dictionary<Sprite, ChamferStyle> styles = new();
    /// <summary>
    /// Maps each sprite that Chipped generated back to the style it came from. Passing an already
    /// sized sprite to Chipped therefore resolves to the same style.
    /// </summary>
    private readonly Dictionary<Sprite, ChamferStyle> sizedStyles = new();

    /// <summary>
    /// Chipped reads this on every call. The result is part of the cache key, so chipped and smooth
    /// variants of one size can both be cached.
    /// </summary>
    internal static Func<bool> ChipEdges = () => false;

    internal Theme()
    {
        // Any earlier instance is replaced here but not disposed. Its later Dispose leaves this
        // one in place because of the Current == this check.
        Current = this;
        White = Plain(Make(4, 4, (_, _) => Color.white));

        // RoundedPanel pairs: a filled surface and its matching outline, with the same corner
        // radius.
        PackSurface = RoundedPanel(12);
        PackEdge = RoundedPanel(12, true);
        PackPill = RoundedPanel(14);
        PackPillEdge = RoundedPanel(14, true);
        SkillPill = RoundedPanel(25);
        SkillPillEdge = RoundedPanel(25, true);
        // An upward arrow drawn on the 64-unit canvas: a vertical shaft to y 50 plus two strokes
        // meeting at its top. Texture y grows upward.
        SkillUp = Plain(LineIcon(44, 0, p => Lines(Segment(p, new(32, 14), new(32, 50)), Segment(p, new(16, 34), new(32, 50)), Segment(p, new(32, 50), new(48, 34)))));
        HudKeySurface = RoundedPanel(5);
        HudKeyEdge = RoundedPanel(5, true);
        HudRune = Plain(LineIcon(96, 0, p => Lines(Segment(p, new(32, 7), new(32, 57)), Segment(p, new(19, 7), new(45, 7)), Segment(p, new(19, 57), new(45, 57)))));
        HudStag = Plain(LineIcon(96, 0, p => Lines(Segment(p, new(32, 7), new(32, 33)), Segment(p, new(32, 33), new(20, 44)), Segment(p, new(20, 44), new(16, 58)), Segment(p, new(32, 33), new(44, 44)), Segment(p, new(44, 44), new(48, 58)), Segment(p, new(20, 44), new(10, 48)), Segment(p, new(44, 44), new(54, 48)), Segment(p, new(27, 37), new(20, 33)), Segment(p, new(37, 37), new(44, 33)))));

        // The alpha works out to clamp01(3 - |r - 61|): solid within 2 texels of radius 61 and
        // gone at 3. For example, r = 63.5 gives 0.5. The outer fade ends at r = 64, exactly the
        // half width of the texture.
        HudRing = Plain(Make(128, 128, (x, y) =>
        {
            float r = new Vector2(x + 0.5f - 64, y + 0.5f - 64).magnitude;
            return Palette.WithAlpha(Color.white, Mathf.Clamp01(1f - Mathf.Abs(r - 61f) + 2f));
        }));

        HudDashedRing = Plain(Make(128, 128, (x, y) =>
        {
            Vector2 d = new Vector2(x + 0.5f - 64, y + 0.5f - 64);
            // The band is solid within 2 texels of radius 61.
            float band = Mathf.Clamp01(3f - Mathf.Abs(d.magnitude - 61f));
            float a = Mathf.Atan2(d.y, d.x);
            const float dashes = 16f;
            // Splits the full turn into 16 equal arcs; local is the position inside the current
            // arc, from 0 to 1.
            float local = Mathf.Repeat(a / (Mathf.PI * 2f) * dashes, 1f);
            // Each dash covers 65 percent of its arc, with a ramp of 1/24 of an arc at each end.
            // For example, local 0.3 gives min(0.3, 0.35) × 24, clamped to 1. Local 0.02 gives
            // 0.48. Local 0.8 gives a negative value, which clamps to 0.
            float dash = Mathf.Clamp01(Mathf.Min(local, 0.65f - local) * 24f);
            return Palette.WithAlpha(Color.white, band * dash);
        }));

        HudPortraitRing = Plain(Make(256, 256, (x, y) =>
        {
            const int S = 256;
            Vector2 d = new Vector2(x + 0.5f - S / 2, y + 0.5f - S / 2);
            float band = Mathf.Clamp01(2.3f - Mathf.Abs(d.magnitude - 125f));
            // Divides the ring into 24 arcs. The first 12 percent of each arc takes the Bone
            // colour and the rest takes Gold.
            float t = Mathf.Repeat(Mathf.Atan2(d.y, d.x) / (Mathf.PI * 2f) * 24f, 1f);
            return Palette.WithAlpha(t < 0.12f ? Palette.Bone : Palette.Gold, band);
        }));
        HudTile = Plain(Make(96, 96, (x, y) =>
        {
            // Subtracting 27 (that is, 48 - 21) from each absolute offset makes d a rounded box:
            // half extent 46 and corner radius 19, which leaves a 2-texel margin in the 96
            // texture.
            Vector2 fromCenter = new Vector2(Mathf.Abs(x + 0.5f - 48) - 48 + 21, Mathf.Abs(y + 0.5f - 48) - 48 + 21);
            float d = new Vector2(Mathf.Max(fromCenter.x, 0), Mathf.Max(fromCenter.y, 0)).magnitude + Mathf.Min(Mathf.Max(fromCenter.x, fromCenter.y), 0) - 19;
            return Palette.WithAlpha(Color.white, Mathf.Clamp01(0.5f - d));
        }));

        HudTileEdge = Plain(Make(96, 96, (x, y) =>
        {
            Vector2 fromCenter = new Vector2(Mathf.Abs(x + 0.5f - 48) - 48 + 21, Mathf.Abs(y + 0.5f - 48) - 48 + 21);
            float d = new Vector2(Mathf.Max(fromCenter.x, 0), Mathf.Max(fromCenter.y, 0)).magnitude + Mathf.Min(Mathf.Max(fromCenter.x, fromCenter.y), 0) - 19;
            // The product is non-zero only where d lies between -3 and 0.5, which gives an outline
            // about 3 texels wide just inside the tile edge.
            float band = Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + 3f);
            return Palette.WithAlpha(Color.white, band);
        }));

        HudEmptyEdge = Plain(Make(96, 96, (x, y) =>
        {
            Vector2 fromCenter = new Vector2(Mathf.Abs(x + 0.5f - 48) - 48 + 21, Mathf.Abs(y + 0.5f - 48) - 48 + 21);
            float d = new Vector2(Mathf.Max(fromCenter.x, 0), Mathf.Max(fromCenter.y, 0)).magnitude + Mathf.Min(Mathf.Max(fromCenter.x, fromCenter.y), 0) - 19;
            float band = Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + 3f);
            // (x + y) % 13 < 8 keeps 8 of every 13 diagonals, so the outline breaks into
            // hard-edged diagonal dashes.
            return Palette.WithAlpha(Color.white, band * ((x + y) % 13 < 8 ? 1f : 0f));
        }));
        // ActionDistance is a rounded square with half extent 57 and radius 16, one texel inside
        // the 116 texture. The edge variants below keep a 2-texel band (3.5 for PackEmptyEdge) and
        // use their own dash periods.
        HudActionSlot = Plain(Make(116, 116, (x, y) => Palette.WithAlpha(Color.white, Mathf.Clamp01(0.5f - ActionDistance(x, y)))));
        HudActionEdge = Plain(Make(116, 116, (x, y) =>
        {
            float d = ActionDistance(x, y);
            return Palette.WithAlpha(Color.white, Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + 2f));
        }));
        HudActionEmptyEdge = Plain(Make(116, 116, (x, y) =>
        {
            float d = ActionDistance(x, y);
            return Palette.WithAlpha(Color.white, Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + 2f) * ((x + y) % 16 < 10 ? 1f : 0f));
        }));

        PackEmptyEdge = Plain(Make(116, 116, (x, y) =>
        {
            float d = ActionDistance(x, y);
            return Palette.WithAlpha(Color.white, Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + 3.5f) * ((x + y) % 20 < 13 ? 1f : 0f));
        }));
        // The ten vertices alternate between radius 15 and radius 6.5 around (16, 16). They start
        // straight up and step 36 degrees each time, giving a five-pointed star.
        Vector2[] star = new Vector2[10];
        for (int i = 0; i < 10; i++)
        {
            float a = Mathf.PI * 0.5f + i * Mathf.PI / 5f, r = i % 2 == 0 ? 15f : 6.5f;
            star[i] = new Vector2(16 + Mathf.Cos(a) * r, 16 + Mathf.Sin(a) * r);
        }
        HudStar = Plain(Make(32, 32, (x, y) =>
        {
            Vector2 pixel = new Vector2(x + 0.5f, y + 0.5f);
            // Even-odd crossing rule.
            bool inside = false;
            float distance = float.MaxValue;
            // j trails i by one vertex and starts at 9, so the last edge closes the polygon back
            // to vertex 0.
            for (int i = 0, j = 9; i < 10; j = i++)
            {
                Vector2 a = star[i], b = star[j];
                distance = Mathf.Min(distance, Segment(pixel, a, b));
                // The division runs only when the xor holds, which means a.y differs from b.y, so
                // it never divides by zero.
                if (a.y > pixel.y ^ b.y > pixel.y && pixel.x < (b.x - a.x) * (pixel.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            // Distance is unsigned, so the crossing result supplies the sign. Alpha is 0.5 on the
            // outline, rising inside and falling outside.
            return Palette.WithAlpha(Color.white, Mathf.Clamp01(0.5f + (inside ? distance : -distance)));
        }));
        HudBackpack = Plain(Make(64, 64, (x, y) =>
        {
            Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
            // Each part is an absolute distance, so every part is drawn as an outline. This one is
            // a rounded box with half size 19 by 24 and radius 7.
            float flapCurve = Mathf.Abs(RoundBox(new Vector2(32, 29), new Vector2(19, 24), 7));
            float pocket = Mathf.Abs(RoundBox(new Vector2(32, 19), new Vector2(12, 8), 3));
            // Taking the max with 52 - p.y keeps only the part of the radius-7 ring above y 52.
            float flapEdge = Mathf.Max(Mathf.Abs((p - new Vector2(32, 52)).magnitude - 7), 52 - p.y);
            float zip = Segment(p, new Vector2(20, 38), new Vector2(44, 38));
            float teeth = Mathf.Min(Segment(p, new Vector2(27, 38), new Vector2(27, 33)), Segment(p, new Vector2(37, 38), new Vector2(37, 33)));
            float D = Mathf.Min(Mathf.Min(flapCurve, pocket), Mathf.Min(flapEdge, Mathf.Min(zip, teeth)));
            // Strokes are solid within 1 texel of a contour and fade out by 2. RoundBox is a local
            // function that reads the captured p, so it can be declared after the return.
            return Palette.WithAlpha(Color.white, Mathf.Clamp01(2f - D));

            float RoundBox(Vector2 centre, Vector2 half, float radius)
            {
                Vector2 q = new Vector2(Mathf.Abs(p.x - centre.x) - half.x + radius, Mathf.Abs(p.y - centre.y) - half.y + radius);
                return new Vector2(Mathf.Max(q.x, 0), Mathf.Max(q.y, 0)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0) - radius;
            }
        }));

        // Max of one circle with the negation of another subtracts the second disc, leaving a
        // crescent whose outline LineIcon strokes.
        HudMoon = Plain(LineIcon(64, 0, p => Mathf.Max(Circle(p, new Vector2(32, 32), 21), -Circle(p, new Vector2(42, 40), 22f))));
        HudFlame = Plain(LineIcon(64, 0, p => Mathf.Min(Circle(p, new Vector2(32, 25), 15), Poly(p, new Vector2(18, 30), new Vector2(34, 58), new Vector2(46, 30)))));
        // The max with p.y - 32 keeps only the lower half of the circle. The two segments are
        // short diagonal strokes above it.
        HudBowl = Plain(LineIcon(64, 0, p => Mathf.Min(Mathf.Max(Circle(p, new Vector2(32, 32), 23), p.y - 32), Mathf.Min(Segment(p, new Vector2(22, 43), new Vector2(26, 51)), Segment(p, new Vector2(36, 47), new Vector2(40, 55))))));

        HudBottle = Plain(LineIcon(64, 0, p => Mathf.Min(Box(p, new Vector2(32, 28), new Vector2(13, 22)), Box(p, new Vector2(32, 53), new Vector2(9, 3)))));

        // A 32 by 16 stadium: d is the horizontal distance beyond the straight middle (±8). Alpha
        // is solid up to 7 texels from that middle and clear at 8. The 8-texel border on each side
        // marks the rounded ends for nine-slice drawing.
        HudBar = Track(Sprite.Create(Make(32, 16, (x, y) =>
        {
            float d = Mathf.Max(Mathf.Abs(x + 0.5f - 16) - 8, 0);
            float dy = y + 0.5f - 8;
            return Palette.WithAlpha(Color.white, Mathf.Clamp01(8 - Mathf.Sqrt(d * d + dy * dy)));
        }), new Rect(0, 0, 32, 16), new Vector2(0.5f, 0.5f), 100,
            0, SpriteMeshType.FullRect, new Vector4(8, 8, 8, 8)));

        HudGlow = Plain(Make(256, 48, (x, y) =>
        {
            // A horizontal band with a straight middle of ±108. Falloff is quadratic and reaches
            // zero 24 texels out. On the centre row d is 0.5, giving about 0.96; at 12 texels off
            // the middle it gives 0.25.
            float dx = Mathf.Max(Mathf.Abs(x + 0.5f - 128) - 108, 0), dy = Mathf.Abs(y + 0.5f - 24);
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            return Palette.WithAlpha(Color.white, Mathf.Pow(Mathf.Clamp01(1f - d / 24f), 2f));
        }));

        HudHatch = Plain(Make(464, 18, (x, y) =>
        {
            // A stadium of radius 9 whose straight part spans ±223, so it exactly fills the 464 by
            // 18 texture.
            float dx = Mathf.Max(Mathf.Abs(x + 0.5f - 232) - 223, 0), dy = y + 0.5f - 9;
            float inside = Mathf.Clamp01(9 - Mathf.Sqrt(dx * dx + dy * dy));
            // Diagonal hatching: 6 of every 20 diagonals are strong at 0.85, the rest faint at
            // 0.12.
            return Palette.WithAlpha(Color.white, inside * (((x + y) % 20 < 6) ? 0.85f : 0.12f));
        }));

        HudVignette = Plain(Make(256, 144, (x, y) =>
        {
            // u and v run from -1 to 1 across the texture. r is their Chebyshev norm, so the
            // contours are rectangles.
            float u = (x + 0.5f) / 128f - 1, v = (y + 0.5f) / 72f - 1;
            float r = Mathf.Max(Mathf.Abs(u), Mathf.Abs(v));
            // Clear inside 70 percent of the half size, rising quadratically to opaque at the
            // border. For example, r = 0.85 gives 0.25.
            return Palette.WithAlpha(Color.white, Mathf.Pow(Mathf.Clamp01((r - 0.7f) / 0.3f), 2f));
        }));

        Diamond = Plain(MakeDiamond(64));
        Knot = Plain(Make(96, 32, (x, y) =>
        {
            float nearest = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                // Each of the three loops is a rhombus with half width 22 and half height 11. The
                // centres sit 24 apart, so neighbouring edges cross at u = 12.
                float u = Mathf.Abs(x + 0.5f - (24 + i * 24)), v = Mathf.Abs(y + 0.5f - 16);
                // 9.84 is the reciprocal of the gradient length sqrt(1/22² + 1/11²). Multiplying
                // by it turns the rhombus function into a distance in texels.
                float r = Mathf.Abs(u / 22 + v / 11f - 1) * 9.84f;
                // The middle loop is always drawn. An outer loop is dropped in the band where u is
                // between 10 and 16, which brackets the crossing, unless it is loop 0 below the
                // centre row or loop 2 above it. This lets one strand pass over the other.
                bool overXCrossing = i == 1 || u <= 10 || u >= 16 || (i == 0 && y <= 16) || (i == 2 && y >= 16);
                if (overXCrossing) nearest = Mathf.Min(nearest, r);
            }
            return new Color(1, 1, 1, Mathf.Clamp01(1.7f - nearest));
        }));
        // Each Chamfer call also records a ChamferStyle. The material only matters later, when
        // Chipped redraws the panel at a given size; the base texture ignores it.
        Window = Chamfer(Palette.WithAlpha(Palette.Obsidian, 0.96f), Palette.WithAlpha(Palette.Gold, 0.75f), 12, Surface.Carved);
        Board = Chamfer(Palette.WithAlpha(Palette.Obsidian, 0.94f), Palette.WithAlpha(Palette.Gold, 0.6f), 8, Surface.Iron);
        Card = Chamfer(Palette.Card, Palette.WithAlpha(Palette.Gold, 0.22f), 8);
        CardHover = Chamfer(Palette.CardHover, Palette.WithAlpha(Palette.Gold, 0.75f), 8);
        Button = Chamfer(Palette.Card, Palette.WithAlpha(Palette.Bone, 0.4f), 6, Surface.Leather);
        ButtonHover = Chamfer(Palette.CardHover, Palette.GoldBright, 6, Surface.Leather);
        Primary = Chamfer(Palette.Hex(0x3A3123, 1f), Palette.Gold, 6, Surface.Leather);
        PrimaryHover = Chamfer(Palette.Hex(0x4A3F2C, 1f), Palette.GoldBright, 6, Surface.Leather);
        SegmentOn = Chamfer(Palette.Moss, Palette.Gold, 6);
        SegmentOnHover = Chamfer(Palette.Moss, Palette.GoldBright, 6);
        Field = Chamfer(Palette.WithAlpha(Palette.Ink, 0.9f), Palette.Moss, 4, Surface.Recess);
        FieldFocus = Chamfer(Palette.WithAlpha(Palette.Ink, 0.9f), Palette.Gold, 4, Surface.Recess);
        // ConfigPanel sprites are not added to styles. IsChamfer is false for them and Chipped
        // returns null.
        ConfigWindow = ConfigPanel(Palette.Hex(0x101515, 0.98f), Palette.WithAlpha(Palette.Iron, 0.9f), 12);
        ConfigCard = ConfigPanel(Palette.ConfigRow, Palette.WithAlpha(Palette.Iron, 0.45f), 7);
        ConfigCardHover = ConfigPanel(Palette.ConfigHover, Palette.WithAlpha(Palette.Gold, 0.55f), 7);
        ConfigButton = ConfigPanel(Palette.Hex(0x1B2221, 1f), Palette.WithAlpha(Palette.Bone, 0.35f), 5);
        ConfigButtonHover = ConfigPanel(Palette.ConfigHover, Palette.WithAlpha(Palette.Gold, 0.8f), 5);
        ConfigSelected = ConfigPanel(Palette.Hex(0x302C20, 1f), Palette.WithAlpha(Palette.Gold, 0.7f), 5);
        ConfigSelectedHover = ConfigPanel(Palette.Hex(0x3A3425, 1f), Palette.GoldBright, 5);
        ConfigField = ConfigPanel(Palette.Hex(0x0C1112, 1f), Palette.WithAlpha(Palette.Iron, 0.6f), 5);
        ConfigFieldFocus = ConfigPanel(Palette.Hex(0x101717, 1f), Palette.WithAlpha(Palette.Gold, 0.8f), 5);
        HudFrame = Chamfer(Palette.WithAlpha(Palette.Obsidian, 0.8f), Palette.WithAlpha(Palette.Gold, 0.7f), 6, Surface.Iron);
        Minimal = Chamfer(Palette.WithAlpha(Palette.Obsidian, 0.82f), Palette.WithAlpha(Palette.Gold, 0.55f), 5);
        Tooltip = Chamfer(Palette.WithAlpha(Palette.Obsidian, 0.97f), Palette.WithAlpha(Palette.Gold, 0.7f), 8);

        // With the Mask material, Chipped hands back this same base sprite whenever chipping is
        // off.
        HudWell = Chamfer(Color.white, Color.white, 4, Surface.Mask);

        StatusPlate = Chamfer(new Color(0, 0, 0, 0.5f), new Color(0, 0, 0, 0.6f), 6, Surface.Leather);
        ArtCut = Plain(MakeArtCut(256, 384));
        ArtScene = Plain(MakeArtScene(128, 192));
        // Feathered(28) gives a 64-texel texture with an 8-texel solid core.
        Shade = Feathered(28);
        Plate = Chamfer(Palette.Obsidian, Palette.WithAlpha(Palette.Gold, 0.75f), 10);
        Slot = Chamfer(Palette.Hex(0x1C1D1A, 0.92f), Palette.Moss, 5, Surface.Recess);
        SlotHover = Chamfer(Palette.Hex(0x2B2D27, 0.96f), Palette.Gold, 5, Surface.Recess);
        SlotRing = Chamfer(Palette.WithAlpha(Palette.Gold, 0.06f), Palette.GoldBright, 5, Surface.Mask);
        ButtonOff = Chamfer(Palette.Ink, Palette.Hex(0x2A2A28, 1f), 6, Surface.Leather);
        NoTeleport = Plain(MakeNoTeleport(32));

        // The blade box is cut by a plane at 45 degrees, which makes a point at y 62 (18 + 30 +
        // 14). The crossguard, grip and round pommel are added with min, and the whole icon is
        // rotated 45 degrees.
        IconSword = Plain(LineIcon(44, 45, p => Mathf.Min(Mathf.Min(Mathf.Max(Box(p, new Vector2(32, 40), new Vector2(5, 22)), (Mathf.Abs(p.x - 32) + p.y - (18 + 30 + 14)) / 1.4142f), Box(p, new Vector2(32, 18), new Vector2(14, 2.5f))), Mathf.Min(Box(p, new Vector2(32, 10), new Vector2(2.5f, 6)), Circle(p, new Vector2(32, 3.5f), 3.5f)))));
        IconFood = Plain(LineIcon(44, 0, p => SmoothMin(SmoothMin(Circle(p, new Vector2(40, 40), 15), Circle(p, new Vector2(27, 27), 7), 10),
            Mathf.Min(Segment(p, new Vector2(26, 26), new Vector2(14, 14), 3), Mathf.Min(Circle(p, new Vector2(10, 16), 4.5f), Circle(p, new Vector2(16, 10), 4.5f))), 3)));
        IconHammer = Plain(LineIcon(44, -45, p => Mathf.Min(Box(p, new Vector2(32, 26), new Vector2(3, 24)), Box(p, new Vector2(32, 50), new Vector2(17, 8)))));

        // The fill is wrapped in a sprite. The flow texture is only tracked through Owned and is
        // handed to LiquidSkin as a raw texture.
        Blood = new LiquidSkin(
            Plain(MakeBloodFill(256, 32)),
            Owned(MakeBloodFlow(128, 64))) { FlowAlpha = 0.7f, Drift = 0.045f, Heave = 0.06f, HeaveSpeed = 0.7f, Shine = 0.06f,
            Lag = new Color(0.32f, 0.02f, 0.03f, 0.9f),
            Mood = (pct, time) =>
            {
                // sin⁶ turns a 6.5 rad/s sine into short pulses, only while pct is above 0 and
                // below 0.25. At a peak the lambda returns (0.6, 0.25); at pct 0 or at 0.25 and
                // above it returns (0, 0).
                float beat = pct < 0.25f && pct > 0 ? Mathf.Pow(Mathf.Max(0, Mathf.Sin(time * 6.5f)), 6) : 0;
                return (beat * 0.6f, beat * 0.25f);
            } };
        Mead = new LiquidSkin(
            Plain(MakeMeadFill(256, 32)),
            Owned(MakeMeadFlow(128, 32))) { FlowAlpha = 0.8f, Drift = 0.16f, Heave = 0.04f, HeaveSpeed = 1.6f, Shine = 0.1f, Scale = 120,
            Lag = new Color(0.45f, 0.28f, 0.05f, 0.8f),
            Mood = (pct, time) =>
            {
                // Perlin noise sampled quickly along time flickers while pct is below 0.2,
                // including zero. The second component moves opposite to the first.
                float beat = pct < 0.2f ? Mathf.PerlinNoise(time * 14, 0.37f) : 0;
                return (beat * 0.55f, -beat * 0.3f);
            } };
        Arcane = new LiquidSkin(
            Plain(MakeArcaneFill(256, 32)),
            Owned(MakeArcaneFlow(128, 64))) { FlowAlpha = 0.75f, Drift = 0.018f, Heave = 0.12f, HeaveSpeed = 0.35f, Shine = 0.05f, Scale = 180,
            Lag = new Color(0.2f, 0.15f, 0.45f, 0.85f),
            Mood = (_, time) => (0, Mathf.Sin(time * 1.3f) * 0.15f) };
        // Lines strokes the zero contour of each argument. Because the box and the triangle are
        // merged with min first, their union is outlined as one shape, while the small door box
        // keeps an outline of its own.
        IconHome = Plain(LineIcon(44, 0, p => Lines(Mathf.Min(Box(p, new Vector2(32, 21), new Vector2(15, 12)), Poly(p, new Vector2(9, 33), new Vector2(55, 33), new Vector2(32, 55))), Box(p, new Vector2(32, 15), new Vector2(4, 6)))));
        IconPortal = Plain(LineIcon(44, 0, p => Lines(Circle(p, new Vector2(32, 32), 23), Segment(p, new Vector2(32, 16), new Vector2(32, 46)), Segment(p, new Vector2(32, 32), new Vector2(22, 44)), Segment(p, new Vector2(32, 32), new Vector2(42, 44)))));
        IconShip = Plain(LineIcon(44, 0, p => Lines(Poly(p, new Vector2(6, 26), new Vector2(58, 26), new Vector2(48, 13), new Vector2(16, 13)), Segment(p, new Vector2(30, 26), new Vector2(30, 58)), Poly(p, new Vector2(33, 55), new(33, 31), new(54, 33)))));
        IconHelm = Plain(LineIcon(44, 0, p => Lines(Mathf.Min(Mathf.Max(Circle(p, new Vector2(32, 34), 21), 34 - p.y), Box(p, new Vector2(32, 21), new Vector2(21, 13))), Mathf.Min(Box(p, new Vector2(32, 28), new Vector2(14, 3)), Box(p, new Vector2(32, 17), new Vector2(3.5f, 9))))));
        IconArrow = Plain(LineIcon(44, 45, p => Lines(Segment(p, new Vector2(32, 6), new Vector2(32, 46)), Poly(p, new Vector2(32, 60), new Vector2(23, 45), new Vector2(41, 45)), Segment(p, new Vector2(32, 16), new Vector2(23, 6)), Segment(p, new Vector2(32, 16), new Vector2(41, 6)))));
        IconIngot = Plain(LineIcon(44, 0, p => Lines(Poly(p, new Vector2(6, 10), new Vector2(58, 10), new Vector2(50, 26), new Vector2(14, 26)), Poly(p, new Vector2(16, 31), new Vector2(48, 31), new Vector2(42, 46), new Vector2(22, 46)))));
        IconSearch = Plain(LineIcon(44, 0, p => Lines(Circle(p, new Vector2(27, 37), 15), Segment(p, new Vector2(36 + 2, 26), new Vector2(50 + 4, 10)))));
        IconCheck = Plain(LineIcon(44, 0, p => Lines(Segment(p, new Vector2(12, 32), new Vector2(20 + 6, 18)), Segment(p, new Vector2(20 + 6, 18), new Vector2(44 + 8, 32 + 14)))));
        IconOther = Plain(LineIcon(44, 0, p => Lines(Circle(p, new Vector2(14, 32), 5), Circle(p, new Vector2(32, 32), 5), Circle(p, new Vector2(50, 32), 5))));
        IconStack = Plain(LineIcon(44, 0, p => Lines(Segment(p, new Vector2(11, 30), new Vector2(11, 7)), Segment(p, new Vector2(11, 7), new Vector2(53, 7)), Segment(p, new Vector2(53, 7), new Vector2(53, 30)), Segment(p, new Vector2(32, 60), new Vector2(32, 30)), Segment(p, new Vector2(32, 26), new Vector2(23, 37)), Segment(p, new Vector2(32, 26), new Vector2(41, 37)))));
        IconSort = Plain(LineIcon(44, 0, p => Lines(Segment(p, new Vector2(22, 56), new Vector2(22, 10)), Segment(p, new Vector2(22, 8), new Vector2(12, 20)), Segment(p, new Vector2(22, 8), new Vector2(32, 20)), Segment(p, new Vector2(42, 8), new Vector2(42, 54)), Segment(p, new Vector2(42, 56), new Vector2(32, 44)), Segment(p, new Vector2(42, 56), new Vector2(52, 44)))));
        IconUpgrade = Plain(LineIcon(44, 0, p => Lines(Segment(p, new Vector2(14, 30), new Vector2(32, 48)), Segment(p, new Vector2(32, 48), new Vector2(50, 30)), Segment(p, new Vector2(14, 14), new Vector2(32, 32)), Segment(p, new Vector2(32, 32), new Vector2(50, 14)))));
        // A circle with a box subtracted from it, at the upper right, and a diagonal segment
        // running to the lower left.
        IconRepair = Plain(LineIcon(44, 0, p => Lines(
            Mathf.Max(Circle(p, new Vector2(32 + 10, 32 + 10), 10 + 2), -Box(p, new Vector2(32 + 18, 32 + 18), new Vector2(6, 6))),
            Segment(p, new Vector2(32 + 2, 32 + 2), new Vector2(32 - 20, 32 - 20)))));
        IconHeart=Plain(LineIcon(44,0,p=>Lines(Mathf.Min(Mathf.Min(Circle(p,new Vector2(22,41),11),Circle(p,new Vector2(42,41),11)),Poly(p,new Vector2(12.5f,36),new Vector2(51.5f,36),new Vector2(32,9))))));
        IconBolt=Plain(LineIcon(44,0,p=>Lines(Segment(p,new Vector2(40,58),new Vector2(22,31)),Segment(p,new Vector2(22,31),new Vector2(42,33)),Segment(p,new Vector2(42,33),new Vector2(24,6)))));
        IconDrop=Plain(LineIcon(44,0,p=>Lines(Mathf.Min(Circle(p,new Vector2(32,23),15),Poly(p,new Vector2(18.5f,28),new Vector2(45.5f,28),new Vector2(32,58))))));

        // FillIcon fills wherever the distance is negative. One disc minus an offset disc leaves a
        // solid crescent.
        GlyphSlash = Plain(FillIcon(48, p => Mathf.Max(Circle(p, new Vector2(28, 30), 26), -Circle(p, new Vector2(40, 21), 25))));
        GlyphPierce = Plain(FillIcon(48, p => Mathf.Min(Mathf.Min(Segment(p, new Vector2(9, 9), new Vector2(42, 42), 3.2f), Poly(p, new Vector2(58, 58), new Vector2(34, 52), new Vector2(52, 34))),
            Mathf.Min(Segment(p, new Vector2(9, 9), new Vector2(5, 21), 2.4f), Segment(p, new Vector2(9, 9), new Vector2(21, 5), 2.4f)))));
        GlyphBlunt = Plain(FillIcon(48, p =>
        {
            float d = Mathf.Min(Circle(p, new Vector2(40, 40), 12), Segment(p, new Vector2(8, 8), new Vector2(34, 34), 3.6f));
            for (int i = 0; i < 4; i++)
            {
                // The loop adds four triangular spikes, 90 degrees apart, around the head centred
                // at (40, 40). Each spike's tip is 20 from the centre and its base is 9 out, 10
                // wide.
                float a = i * 90 * Mathf.Deg2Rad;
                Vector2 o = new Vector2(Mathf.Cos(a), Mathf.Sin(a)), side = new Vector2(-o.y, o.x), c = new Vector2(40, 40);
                d = Mathf.Min(d, Poly(p, c + o * 20, c + o * 9 + side * 5, c + o * 9 - side * 5));
            }
            return d;
        }));
        GlyphChop = Plain(FillIcon(48, p => Mathf.Min(Segment(p, new Vector2(16, 5), new Vector2(38, 59), 3.2f), Mathf.Max(Circle(p, new Vector2(36, 43), 19), 33 - p.x))));
        GlyphPickaxe = Plain(FillIcon(48, p => Mathf.Min(Mathf.Max(Mathf.Abs(Circle(p, new Vector2(32, 6), 50f)) - 4.5f, Box(p, new Vector2(32, 52), new Vector2(29, 12))), Segment(p, new Vector2(32, 54), new Vector2(32, 5), 3.4f))));
        GlyphFire = Plain(FillIcon(48, p => Mathf.Max(SmoothMin(Circle(p, new Vector2(32, 22), 17), Poly(p, new Vector2(17, 27), new Vector2(47, 27), new Vector2(37, 59 + 3)), 6),
            -SmoothMin(Circle(p, new Vector2(32, 17), 7.5f), Poly(p, new Vector2(25.5f, 19), new Vector2(38.5f, 19), new Vector2(34, 38)), 3))));
        GlyphFrost = Plain(FillIcon(48, p =>
        {
            Vector2 c = new(32, 32);
            float d = float.MaxValue;
            for (int i = 0; i < 6; i++)
            {
                // Six arms at 60-degree steps, starting straight up. Each arm has two side
                // branches that leave it at 15 units out and end 22 out, 7 to either side.
                float a = (90 + i * 60) * Mathf.Deg2Rad;
                Vector2 o = new(Mathf.Cos(a), Mathf.Sin(a)), side = new(-o.y, o.x);
                d = Mathf.Min(d, Segment(p, c, c + o * 27, 2.6f));
                d = Mathf.Min(d, Segment(p, c + o * 15, c + o * 22 + side * 7, 2));
                d = Mathf.Min(d, Segment(p, c + o * 15, c + o * 22 - side * 7, 2));
            }
            return d;
        }));
        GlyphLightning = Plain(FillIcon(48, p => Mathf.Min(Poly(p, new Vector2(42, 62), new Vector2(16, 28), new Vector2(37, 30)), Poly(p, new Vector2(27, 35), new Vector2(48, 37), new Vector2(21, 2)))));
        GlyphPoison = Plain(FillIcon(48, p => Mathf.Max(Mathf.Min(Circle(p, new Vector2(32, 22), 16), Poly(p, new Vector2(17.4f, 28), new Vector2(46.6f, 28), new Vector2(32, 61))), -Circle(p, new Vector2(26, 21), 4.5f))));
        GlyphSpirit = Plain(FillIcon(48, p => Mathf.Max(Mathf.Max(Mathf.Min(Circle(p, new Vector2(32, 38), 16), Box(p, new Vector2(32, 24), new Vector2(16, 14))), -Mathf.Min(Circle(p, new Vector2(24, 9), 4.6f), Circle(p, new Vector2(40, 9), 4.6f))), -Mathf.Min(Circle(p, new Vector2(26, 39), 3.4f), Circle(p, new Vector2(38, 39), 3.4f)))));
        InventoryShield = Plain(MakeInventoryShield());
        GlyphShield = Plain(FillIcon(48, p => Mathf.Max(Poly(p, new Vector2(10, 56), new Vector2(54, 56), new Vector2(54, 36), new Vector2(32, 4), new Vector2(10, 36)), -Mathf.Min(Segment(p, new Vector2(32, 52), new Vector2(32, 14), 1.6f), Segment(p, new Vector2(18, 44), new Vector2(46, 44), 1.6f)))));
        GlyphHealth = Plain(FillIcon(48, p => SmoothMin(Mathf.Min(Circle(p, new Vector2(21, 41), 13), Circle(p, new Vector2(43, 41), 13)), Poly(p, new Vector2(9.5f, 35), new Vector2(54.5f, 35), new Vector2(32, 5)), 3)));
        GlyphStamina = Plain(FillIcon(48, p => Mathf.Max(Circle(p, new Vector2(30, 32), 25), -Circle(p, new Vector2(43, 39), 21))));
        GlyphEitr = Plain(FillIcon(48, p => Mathf.Min(Circle(p, new Vector2(32, 22), 16), Poly(p, new Vector2(17.4f, 28), new Vector2(46.6f, 28), new Vector2(32, 61)))));
        GlyphWeight = Plain(FillIcon(48, p => Mathf.Min(SmoothMin(Box(p, new Vector2(32, 20), new Vector2(18, 14)), Circle(p, new Vector2(32, 26), 15), 4), Mathf.Max(Mathf.Abs(Circle(p, new Vector2(32, 42), 11)) - 3.6f, 40 - p.y))));
        // The disc has a thin ring cut out of it, radius 17 and half width 2, leaving an engraved
        // circle.
        GlyphCoin = Plain(FillIcon(48, p => Mathf.Max(Circle(p, new Vector2(32, 32), 25), -(Mathf.Abs(Circle(p, new Vector2(32, 32), 17)) - 2))));
        GlyphAlert = Plain(FillIcon(48, p => Mathf.Max(Circle(p, new Vector2(32, 32), 28), -Mathf.Min(Box(p, new Vector2(32, 39), new Vector2(3.8f, 12)), Circle(p, new Vector2(32, 17), 4.4f)))));
        GlyphEffect = Plain(FillIcon(48, p => Mathf.Min(Poly(p, new Vector2(32, 61), new Vector2(38, 32), new Vector2(32, 3), new Vector2(26, 32)), Poly(p, new Vector2(3, 32), new Vector2(32, 38), new Vector2(61, 32), new Vector2(32, 26)))));
        GlyphMeal = Plain(FillIcon(48, p =>
        {
            Vector2 h = new Vector2(13, 8), neck = new Vector2(36, 38);
            Vector2 u = (neck - h).normalized, n = new Vector2(-u.y, u.x), q = p - (neck + u * 9);
            // Distance to the spoon bowl is approximated by an elliptical radius (11 along the
            // handle, 7.5 across) scaled back by the minor radius.
            float spoon = Mathf.Min(Segment(p, h, neck, 2.6f), (Mathf.Sqrt(Mathf.Pow(Vector2.Dot(q, u) / 11, 2) + Mathf.Pow(Vector2.Dot(q, n) / 7.5f, 2)) - 1) * 7.5f);
            Vector2 a = new Vector2(51, 8), b = new Vector2(26, 42), d = (b - a).normalized, D = new Vector2(-d.y, d.x);
            // The fork is a handle ending at b, a crossbar 13 wide at b, and three tines running
            // 14 units along the handle direction.
            float f = Mathf.Min(Segment(p, a, b, 2.6f), Mathf.Min(Segment(p, b - D * 6.5f, b + D * 6.5f, 2.4f), Mathf.Min(Segment(p, b + D * -6.5f, b + D * -6.5f + d * 14, 1.9f), Mathf.Min(Segment(p, b, b + d * 14, 1.9f), Segment(p, b + D * 6.5f, b + D * 6.5f + d * 14, 1.9f)))));
            return Mathf.Min(spoon, f);
        }));
        Cap = Plain(Make(20, 20, (x, y) =>
        {
            Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
            float d = Segment(p, new(1.5f, 1), new(1.5f, 18)),
                ward = Mathf.Abs(Circle(p, new Vector2(6, 5.5f), 2.2f));
            d = Mathf.Min(d, Segment(p, new(1.5f, 18), new(19, 1)));
            d = Mathf.Min(d, Segment(p, new(5, 10), new Vector2(11, 4)));
            d = Mathf.Min(d, ward);
            d = Mathf.Min(d, Segment(p, new Vector2(1.5f, 1), new(19, 1)));
            return new Color(1, 1, 1, Mathf.Clamp01(1.1f - d));
        }));
        Emblem = Plain(Make(80, 80, (x, y) =>
        {
            Vector2 p = new Vector2(x + 0.5f, y + 0.5f), c = new Vector2(40, 40);
            float dist = (p - c).magnitude;
            // Pixels beyond radius 39.5 return early. The layers below are blended in order, so
            // each one is painted over the ones before it.
            if (dist > 39.5f) return Color.clear;
            Color col = Palette.Hex(0x222120, 0.97f);
            col = Color.Lerp(col, Palette.Gold, Mathf.Clamp01(2.3f - Mathf.Abs(dist - 37.2f)));
            col = Color.Lerp(col, Palette.Hex(0x0E0D0C, 1f), Mathf.Clamp01(1.2f - Mathf.Abs(dist - 34.4f)) * 0.8f);
            // A triquetra of radius 19.5 at the centre, blended in with a third colour, solid
            // within 2.2 texels of its arcs.
            col = Color.Lerp(col, Palette.Hex(0xE11D2E, 1f), Mathf.Clamp01(3.2f - Triquetra(p, c, 19.5f, 0)));
            col.a *= Mathf.Clamp01(39.5f - dist);
            return col;
        }));

        Braid = Plain(Make(14, 16, (x, y) =>
        {
            Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
            Color c = Color.clear;
            // Inside the middle band dir is 1, so cord +1 is painted last and lies on top. Outside
            // the band cord -1 ends on top, which swaps the over-under every half period.
            int dir = Mathf.Abs(p.y - 8) < 4 ? 1 : -1;

            // Both cords at every height, the nearer on top.
            foreach (int side in new[] { -dir, dir })
            {
                // Each cord follows x = 7 ± 3.6 sin(2πy/16), so one full wave fits the 16-texel
                // height.
                float t = p.y / 16f * Mathf.PI * 2f;
                float cx = 7 + side * 3.6f * Mathf.Sin(t);
                // dcx is the derivative of cx with respect to y.
                float dcx = side * 3.6f * Mathf.PI * 2f / 16f * Mathf.Cos(t);
                // Dividing the horizontal offset by sqrt(1 + slope²) approximates the
                // perpendicular distance, which keeps the cord width even on its steep parts.
                float d = Mathf.Abs(p.x - cx) / Mathf.Sqrt(1 + dcx * dcx);
                float cov = Mathf.Clamp01(2.9f - d);
                if (cov <= 0) continue;
                Color pick = Color.Lerp(Palette.Ink, Color.Lerp(Palette.Gold, Palette.GoldBright, Mathf.Clamp01(0.8f - d)), Mathf.Clamp01(2.3f - d));
                c = Color.Lerp(c, pick, cov);
                c.a = Mathf.Max(c.a, cov);
            }
            return c;
        }));
        // Repeat wrapping lets the 16-texel period tile vertically without a seam.
        Braid.texture.wrapMode = TextureWrapMode.Repeat;

        Disc = Plain(Make(256, 256, (x, y) => new Color(1, 1, 1, Mathf.Clamp01(127.5f - new Vector2(x + 0.5f - 256 / 2f, y + 0.5f - 256 / 2f).magnitude))));
        Ring = Plain(Make(256, 256, (x, y) =>
        {
            Vector2 c = new Vector2(x + 0.5f - 256 / 2f, y + 0.5f - 256 / 2f);
            float dist = c.magnitude;
            // Only the annulus from 115 to 128 is drawn.
            if (dist < 115 || dist > 128) return Color.clear;
            Color col = Palette.HudGlass;
            // Repeat(angle × 60 + 0.5, 1) - 0.5 is the signed offset from the nearest of 60 tick
            // centres. Ticks are under 0.045 of the 6-degree spacing wide and appear only beyond
            // RingInner + 5, which is 121.
            if (Mathf.Abs(Mathf.Repeat(Mathf.Atan2(c.y, c.x) / (Mathf.PI * 2) * 60f + .5f, 1) - .5f) < 0.045f && dist > RingInner + 5) col = Palette.WithAlpha(Palette.Gold, .65f);
            col = Color.Lerp(col, Palette.Gold, Mathf.Clamp01(1.4f - Mathf.Abs(dist - 126.6f)));
            col = Color.Lerp(col, Palette.GoldBright, Mathf.Clamp01(1.3f - Mathf.Abs(dist - 116)));
            // Alpha is cut outside radius 128 and fades out just below 116, at 114.5.
            col.a *= Mathf.Clamp01(128 - dist) * Mathf.Clamp01(dist - 116 + 1.5f);
            return col;
        }));

        Medallion = Plain(Make(64, 64, (x, y) =>
        {
            float dist = new Vector2(x + 0.5f - 64 / 2f, y + 0.5f - 64 / 2f).magnitude;
            if (dist > 64 / 2f) return Color.clear;
            Color col = Palette.HudGlass;
            // A Gold rim line at radius 30.2 (32 - 1.8) and a GoldDim line at radius 26.5, over
            // the HudGlass base.
            col = Color.Lerp(col, Palette.Gold, Mathf.Clamp01(1.4f - Mathf.Abs(dist - (64 / 2f - 1.8f))));
            col = Color.Lerp(col, Palette.GoldDim, Mathf.Clamp01(1f - Mathf.Abs(dist - 26.5f)));
            col.a *= Mathf.Clamp01(31.8f - dist);
            return col;
        }));
        BarFill = Plain(Make(64, 32, (x, y) =>
        {
            // Brightness rises from 0.8 on the bottom row to 1 on the top row (y = 31) on a 1.3
            // power curve. Noise then adds up to ±0.04.
            float brightness = Mathf.Lerp(0.8f, 1, Mathf.Pow(y / (32 - 1f), 1.3f));
            brightness += (Mathf.PerlinNoise(x * 0.35f, y * 0.35f) - 0.5f) * 0.08f;
            // The top two rows get a 0.06 boost, capped at 1. Alpha is always 1.
            if (y >= 32 - 2) brightness = Mathf.Min(1, brightness + 0.06f);
            return new Color(brightness, brightness, brightness, 1);
        }));
        Tick = Plain(Make(12, 8, (x, y) =>
        {
            Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
            // A triangle with its base on the bottom row and its apex at (6, 7.5), so it points
            // upward.
            float v = Poly(p, new Vector2(0.5f, 0), new Vector2(12 - 0.5f, 0), new Vector2(6, 8 - 0.5f));
            return new Color(1, 1, 1, Mathf.Clamp01(0.8f - v));
        }));

        HatchCap = Plain(Make(36, 46, (x, y) =>
        {
            const float L = 36, CH = 46;
            Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
            // along is 0 at the lower-left corner and reaches 1 on the diagonal between the two
            // far corners. Texels with along up to 1.02 form the triangle below that diagonal.
            float along = (p.x - 1.5f) / (L - 3) + (p.y - 1) / (CH - 2.5f);
            float oval = Mathf.Abs(along - 1) * 26;
            bool outer = along <= 1.02f && p.x >= .5f;
            float dist = Mathf.Min(Mathf.Abs(p.x - 1.8f), oval);
            // Inside the triangle, vertical and horizontal lines are added at one third and two
            // thirds of the way along each side. Outside it, only texels within 2 of the diagonal
            // stay visible.
            if (outer) foreach (float k in new float[] { 1 / 3f, 2 / 3f }) dist = Mathf.Min(dist, Mathf.Abs(p.x - (1.5f + (L - 3) * k)), Mathf.Abs(p.y - (1 + (CH - 2.5f) * k)));
            return new Color(1, 1, 1, outer || oval < 2 ? Mathf.Clamp01(1.9f - dist) : 0);
        }));

        PowerKey = Plain(Make(52, 52, (x, y) =>
        {
            const float R = 52 / 2f;
            // d is the distance to the nearest side, which picks four nested square bands: gold,
            // dark, grey, then a vertical gradient in the middle.
            float d = Mathf.Min(Mathf.Min(x + 0.5f, 2 * R - x - 0.5f), Mathf.Min(y + 0.5f, 2 * R - y - 0.5f));
            if (d < 2.5f) return Palette.Gold;
            if (d < 5) return Palette.Hex(0x111111, 0.96f);
            if (d < 7.5f) return Palette.Hex(0x5E5C58, 1f);
            float shade = y / (R * 2 - 1f);
            return Color.Lerp(Palette.Hex(0x2E2D2B, 1f), Palette.Hex(0x3E3D3A, 1f), shade);
        }));

        Arc = Plain(Make(64, 64, (x, y) =>
        {
            float r = new Vector2(x + 0.5f - 64 / 2f, y + 0.5f - 64 / 2f).magnitude;
            // A ring of radius 28.5, solid within 1 texel and clear at 2.
            return new Color(1, 1, 1, Mathf.Clamp01(2 - Mathf.Abs(r - 28.5f)));
        }));
        Reticle = Plain(Make(32, 32, (x, y) =>
        {
            Vector2 p = new Vector2(x + 0.5f, y + 0.5f), c = new(16, 16);
            float d = Circle(p, c, 1.3f);
            // A dot of radius 1.3 and four arms, each 8 texels long and 1 thick, starting 5 texels
            // from the centre.
            d = Mathf.Min(d, Segment(p, c + new Vector2(0, 5), c + new Vector2(0, 5 + 8), 1));
            d = Mathf.Min(d, Segment(p, c - new Vector2(0, 5), c - new Vector2(0, 5 + 8), 1));
            d = Mathf.Min(d, Segment(p, c + new Vector2(5, 0), c + new Vector2(5 + 8, 0), 1));
            d = Mathf.Min(d, Segment(p, c - new Vector2(5, 0), c - new Vector2(5 + 8, 0), 1));
            return new Color(1, 1, 1, Mathf.Clamp01(0.6f - d));
        }));

        // The head is a circle at y 45. The body is the part of a radius-21 circle above y 8,
        // where the expression reduces to 8 - p.y.
        IconPlayer = Plain(LineIcon(44, 0, p => Lines(Circle(p, new Vector2(32, 32 + 13), 12 - 2.5f), Mathf.Max(Circle(p, new Vector2(32, 10), 21), 8 - p.y + 2 - 2))));
    }

    // Vignette fade: solid core, full transparency one `feather` in from every edge.
    private Sprite Feathered(int feather) {
        // The texture is two feathers plus an 8-texel core. With feather 28 it is 64 texels, and
        // only texels 28 to 36 on each axis are fully opaque.
        int size = feather * 2 + 8;
        Texture2D t = Make(size, size, (x, y) =>
        {
            // The distance to the nearest edge is divided by feather and smoothstepped, so alpha
            // eases from 0 at the edge to 1 one feather in.
            var smooth = Mathf.Clamp01(Mathf.Min(Mathf.Min(x + .5f, size - x - .5f), Mathf.Min(y + .5f, size - y - .5f)) / feather);
            return new Color(0.02f, 0.018f, 0.015f, smooth * smooth * (3 - 2 * smooth));
        });
        // A border equal to feather keeps the whole fade intact under nine-slice stretching, so
        // only the core grows.
        return Track(Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100,
            0, SpriteMeshType.FullRect, new Vector4(feather, feather, feather, feather)));
    }

    private Sprite Chamfer(Color fill, Color border, int cut, Surface material = Surface.Iron) {
        // The texture is always 12 texels wider than twice the cut. For cut 12 that is 36.
        int size = cut * 2 + 12;
        var tex = Make(size, size, (x, y) =>
        {
            float cx = x + .5f, cy = y + .5f, cy2 = size - cy;
            // edge is the distance to the nearest side. Where edge is at most 1 the pixel is the
            // border colour, by 2 it is the fill, and the outermost texel is half transparent.
            float edge = Mathf.Min(Mathf.Min(cx, size - cx), Mathf.Min(cy, cy2));
            if (edge <= -.5f) return Color.clear;
            var c = Color.Lerp(border, fill, Mathf.Clamp01(edge - 1));
            c.a *= Mathf.Clamp01(edge + .5f);
            return c;
        });
        // The slice border is cut + 2, which covers the border band on every side.
        var slice = cut + 2;
        var sprite = Track(Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100,
            0, SpriteMeshType.FullRect, new Vector4(slice, slice, slice, slice)));
        // The seed depends only on cut: cut 12 gives 95 and cut 6 gives 53. Panels with the same
        // cut therefore chip in the same pattern.
        styles[sprite] = new ChamferStyle { Base = sprite, Fill = fill, Border = border, Cut = cut, Seed = 11 + cut * 7, Material = material };
        return sprite;
    }

    /// <summary>
    /// True for base Chamfer sprites and for sprites that Chipped generated. False for every other
    /// sprite, including ConfigPanel and RoundedPanel sprites.
    /// </summary>
    internal bool IsChamfer(Sprite sprite) =>
        sprite != null && (styles.ContainsKey(sprite) || sizedStyles.ContainsKey(sprite));

    internal Sprite Chipped(Sprite source, int width, int height)
    {
        ChamferStyle style;
        // Returns null for any sprite that Chamfer did not create. source must not be null,
        // because a null Dictionary key throws.
        if (!styles.TryGetValue(source, out style) && !sizedStyles.TryGetValue(source, out style)) return null;
        bool chipped = ChipEdges();
        if (!chipped && style.Material == Surface.Mask) return style.Base;
        // Requested sizes are clamped to between 4 and 2048 on each axis, so Chipped(Window, 1,
        // 5000) builds a 4 by 2048 texture.
        width = Mathf.Clamp(width, 4, 2048); height = Mathf.Clamp(height, 4, 2048);
        Sprite cached;
        // One cache entry exists per width, height and chip flag. Cached sprites are never
        // evicted; they live until Dispose destroys them through owned.
        if (style.Sized.TryGetValue((width, height, chipped), out cached)) return cached;
        Sprite generated = Plain(MakeChipped(style, width, height, chipped));
        // The new sprite is registered in sizedStyles so it can be passed back to Chipped or
        // IsChamfer.
        style.Sized[(width, height, chipped)] = generated; sizedStyles[generated] = style;
        return generated;
    }

    private static Texture2D MakeChipped(ChamferStyle style, int width, int height, bool chipped)
    {
        int seed = style.Seed;
        // The largest bite is 12 percent of the shorter side, capped at 3. A 20 by 10 panel gets
        // 1.2; a 100 by 80 panel gets 3.
        float maxBite = Mathf.Min(3, Mathf.Min(width, height) * .12f);
        return Make(width, height, (x, y) =>
        {
            float px = x + .5f, py = y + .5f;
            float top = height - py, right = width - px;
            float edge = Mathf.Min(Mathf.Min(px, right), Mathf.Min(py, top));
            float dist = edge;
            // Chip offsets are computed only within maxBite + 3 of an edge. Deeper texels keep
            // their plain edge distance, which is always larger there.
            if (chipped && edge <= maxBite + 3)
                dist = Mathf.Min(Mathf.Min(px - Chip(py, seed, maxBite), right - Chip(py, seed + 1, maxBite)),
                    Mathf.Min(py - Chip(px, seed + 2, maxBite), top - Chip(px, seed + 3, maxBite)));
            if (dist <= -.5f) return Color.clear;
            var c = SurfaceColor(style, px, py, width, height, dist);
            c.a *= Mathf.Clamp01(dist + .5f);
            return c;
        });
    }

    private static Color SurfaceColor(ChamferStyle style, float x, float y, int width, int height, float edge)
    {
        // Mask surfaces get only a border-to-fill blend, with no grain or ornament.
        if (style.Material == Surface.Mask) return Color.Lerp(style.Border, style.Fill, Mathf.Clamp01(edge - 1));
        float grain = Hash((int)x, (int)y);
        float dust = TileNoise(x / 23f, y / 19f, 4096, 4096);
        // grain is per texel and dust is smooth noise over 23 by 19 texel cells. shade stays
        // between 0.95 and 1.05.
        float shade = .95f + dust * .07f + grain * .03f;
        Color body = style.Fill;
        Color tone = new Color(body.r * shade, body.g * shade, body.b * shade, body.a);
        // Recess darkens toward Ink within 5 texels of the edge, by 35 percent at edge 1 and 17.5
        // percent at edge 3.
        if (style.Material == Surface.Recess && edge < 5) tone = Color.Lerp(tone, Palette.WithAlpha(Palette.Ink, body.a), (5 - edge) / 4f * .35f);
        // v measures from the top, so Flourish sits in the top-left corner. left and top are
        // distances to the nearer vertical and horizontal edge, so CornerKnot repeats in all four
        // corners.
        float u = x, v = height - y, left = Mathf.Min(x, width - x), top = Mathf.Min(y, height - y);
        bool carved = style.Material == Surface.Carved && width >= 120 && height >= 90;
        // On large carved panels the corner squares skip the border blend, so the knot is drawn
        // over plain fill.
        Color fillColor = carved && left < KnotReach && top < KnotReach ? tone : Color.Lerp(style.Border, tone, Mathf.Clamp01(edge - 1));
        // The knot colour is the border colour with at least 0.85 alpha, scaled by the fill alpha.
        Color knot = Palette.WithAlpha(style.Border, Mathf.Max(style.Border.a, .85f) * body.a);
        float coverage = 0;
        // Carved panels need at least 120 by 90 texels and Iron panels at least 56 by 44. Leather
        // panels get neither ornament.
        if (carved) coverage = CornerKnot(left, top);
        else if (style.Material == Surface.Iron && width >= 56 && height >= 44) coverage = Flourish(u, v);
        if (coverage > 0) fillColor = Color.Lerp(fillColor, knot, coverage);
        return fillColor;
    }

    private static float Flourish(float u, float v) {
        // Only an 18 by 18 square at the corner is affected.
        if (u > 18 || v > 18) return 0;
        Vector2 p = new(u, v);
        // A diagonal stroke across the corner plus a small triquetra turned -45 degrees. Coverage
        // is solid within 0.05 texel and fades by 1.05.
        float d = Segment(p, new(.5f, 16), new(16, .5f));
        d = Mathf.Min(d, Triquetra(p, new(5.4f, 5.4f), 3.6f, -45));
        return Mathf.Clamp01(1.05f - d);
    }

    private static float CornerKnot(float a, float b) {
        // Anything 33 or more from the corner is skipped, which is just beyond KnotReach.
        if (a >= 33 || b >= 33) return 0;
        Vector2 p = new(a, b), c = new(14, 14);
        // A triquetra of radius 10 and a ring of radius 7.6, both centred 14 texels in from each
        // side.
        float d = Mathf.Min(Triquetra(p, c, 10, -45), Mathf.Abs(Circle(p, c, 7.5f + .1f)));
        // An L1 distance to the points (31, 0.5) and (0.5, 31), minus 1.6, draws a small diamond
        // foot at the end of each edge's reach.
        float foot = Mathf.Min(Mathf.Abs(p.x - KnotReach) + Mathf.Abs(p.y - .5f), Mathf.Abs(p.x - .5f) + Mathf.Abs(p.y - KnotReach)) - 1.6f;
        return Mathf.Max(Mathf.Clamp01(1.2f - d), Mathf.Clamp01(.5f - foot));
    }

    private static float Triquetra(Vector2 p, Vector2 centre, float r, float degrees) {
        // The sites lie r/√3 from the centre, so adjacent sites are exactly r apart and each
        // circle of radius r passes through the other two sites.
        float siteR = r / 1.732f;
        float best = float.MaxValue;
        Vector2[] sites = { Site(0), Site(1), Site(2) };

        for (int i = 0; i < 3; i++)
            best = Mathf.Min(best, RimDistance(sites[i], Site((i + 1) % 3), Site((i + 2) % 3)));
        return best;

        Vector2 Site(int i) { float a = (degrees + 90 + 120 * i) * Mathf.Deg2Rad; return centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * siteR; }
        float RimDistance(Vector2 c, Vector2 other1, Vector2 other2) {
            Vector2 radius = p - c; float along = radius.magnitude;
            // A point at a site centre has no direction to the rim, so it returns MaxValue instead
            // of dividing by zero.
            if (along < .001f) return float.MaxValue;
            Vector2 rim = c + radius / along * r;
            return ((rim - other1).magnitude <= r + .01f || (rim - other2).magnitude <= r + .01f) ? Mathf.Abs(along - r) : float.MaxValue;
        }
    }

    private static float Chip(float s, int seed, float maxBite) {
        // rough jitters the edge by up to 0.5 texel over 6-texel cells.
        float rough = Noise1(s / 6f, seed, false) * .5f;
        // bite is smooth noise over 24-texel cells raised to the sixth power, so deep bites are
        // rare. Noise 0.9 gives 0.53 × maxBite, while noise 0.5 gives only 0.016 × maxBite.
        float bite = Mathf.Pow(Noise1(s / 24f, seed + 97, true), 6f) * maxBite;
        return rough + bite;
    }

    private static float Noise1(float t, int seed, bool smooth) {
        // Value noise on a 1-D lattice. The seed selects the row of Hash, and smooth picks
        // smoothstep blending over linear.
        int i = Mathf.FloorToInt(t); float f = t - i;
        if (smooth) f = f * f * (3 - 2 * f);
        return Mathf.Lerp(Hash(i, seed), Hash(i + 1, seed), f);
    }

    private static Texture2D MakeDiamond(int size)
    {
        float c = size / 2f;
        return Make(size, size, (x, y) =>
        {
            // Dividing c - |dx| - |dy| by √2 turns it into the Euclidean distance to the diamond's
            // edges. The diamond's corners touch the middles of the texture's sides.
            float d = (c - Mathf.Abs(x + .5f - c) - Mathf.Abs(y + .5f - c)) / 1.4142f;
            if (d <= -.5f) return Color.clear;
            return new Color(1, 1, 1, Mathf.Clamp01(d + .5f));
        });
    }

    private static Texture2D MakeNoTeleport(int size)
    {
        float c = size / 2f;
        return Make(size, size, (x, y) =>
        {
            float dx = x + .5f - c, dy = y + .5f - c;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            // For size 32 the ring has radius 11.52 and half width 1.92, and the diamond's offset
            // is 2.88.
            float ring = Mathf.Abs(r - size * .36f) - size * .06f;
            float diamond = (Mathf.Abs(dx) + Mathf.Abs(dy)) / 1.4142f - size * .09f;
            float slash = Mathf.Abs(dx + dy) / 1.4142f - size * .055f;
            if (r > size * .47f) slash = 99;
            float gap = Mathf.Abs(dx + dy) / 1.4142f - size * .13f;
            // The union of ring and diamond has a band of half width 0.13 × size cut out around
            // the slash line, and the slash is then added inside that gap.
            float d = Mathf.Min(Mathf.Max(Mathf.Min(ring, diamond), -gap), slash);
            return new Color(1, 1, 1, Mathf.Clamp01(.5f - d));
        });
    }

    // Stroked outline of a signed distance field drawn on a 64-unit canvas, rotated by `degrees`.
    private static Texture2D LineIcon(int size, float degrees, Func<Vector2, float> shape)
    {
        // The canvas is 64 units wide. At size 44 one pixel is about 1.45 units.
        float scale = 64f / size;
        float stroke = 2.4f;
        float radians = degrees * Mathf.Deg2Rad;
        float cos = Mathf.Cos(radians), sin = Mathf.Sin(radians);
        return Make(size, size, (x, y) =>
        {
            Vector2 p = new Vector2(x + .5f, y + .5f) * scale - new Vector2(32, 32);
            // Turns the sample point by degrees about the canvas centre, which turns the drawn
            // shape the opposite way. Scaling by 1.12 shrinks the drawn shape to about 89 percent.
            p = new Vector2(p.x * cos - p.y * sin, p.x * sin + p.y * cos) * 1.12f + new Vector2(32, 32);
            // At size 44 the half stroke of 2.4 units comes to about 1.5 pixels (2.4 / 1.12 /
            // 1.45).
            float d = (Mathf.Abs(shape(p)) - stroke) / scale;
            return new Color(1, 1, 1, Mathf.Clamp01(.5f - d));
        });
    }

    private static Texture2D MakeInventoryShield()
    {
        var path = new List<Vector2> { new(12, 3), new(19, 6), new(19, 12) };
        Curve(new Vector2(19, 12), new Vector2(19, 16.5f), new Vector2(16, 19.5f), new Vector2(12, 21));
        Curve(new Vector2(12, 21), new Vector2(8, 19.5f), new Vector2(5, 16.5f), new Vector2(5, 12));
        path.Add(new Vector2(5, 6));
        // Repeating the first point closes the outline.
        path.Add(path[0]);
        return Make(96, 96, (x, y) =>
        {
            Vector2 p = new Vector2((x + .5f) / 4f, 24 - (y + .5f) / 4f);
            float d = float.MaxValue;
            for (int i = 1; i < path.Count; i++)
                d = Mathf.Min(d, Segment(p, path[i - 1], path[i], 1));
            // The segment radius of 1 unit becomes 4 pixels after the × 4, so the stroke is about
            // 8 pixels wide in the 96-pixel texture.
            return Palette.WithAlpha(Color.white, Mathf.Clamp01(.5f - d * 4));
        });

        void Curve(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            // Sampling starts at i = 1 because the start point is already the last point in path.
            // Each curve adds 24 points of a cubic Bézier.
            for (int i = 1; i <= 24; i++)
            {
                float t = i / 24f, s = 1 - t;
                path.Add(s * s * s * a + 3 * s * s * t * b + 3 * s * t * t * c + t * t * t * d);
            }
        }
    }

    private static Texture2D FillIcon(int size, Func<Vector2, float> shape)
    {
        float scale = 64f / size;
        return Make(size, size, (x, y) =>
        {
            // Uses the same 64-unit canvas as LineIcon, with no rotation or zoom. Negative
            // distances are filled.
            Vector2 p = new Vector2(x + .5f, y + .5f) * scale;
            float d = shape(p) / scale;
            return new Color(1, 1, 1, Mathf.Clamp01(.5f - d));
        });
    }

    private static float Box(Vector2 p, Vector2 centre, Vector2 half)
    {
        Vector2 d = new Vector2(Mathf.Abs(p.x - centre.x) - half.x, Mathf.Abs(p.y - centre.y) - half.y);
        // An exact signed distance to an axis-aligned box: positive outside, negative inside.
        return new Vector2(Mathf.Max(d.x, 0), Mathf.Max(d.y, 0)).magnitude + Mathf.Min(Mathf.Max(d.x, d.y), 0);
    }

    private static float SmoothMin(float a, float b, float k)
    {
        // A polynomial smooth minimum with blend width k. When a equals b, h is 0.5 and the result
        // is a - k/4, so for a = b = 0 and k = 4 it is -1.
        float h = Mathf.Clamp01(.5f + .5f * (b - a) / k);
        return Mathf.Lerp(b, a, h) - k * h * (1 - h);
    }

    private static float Circle(Vector2 p, Vector2 centre, float radius) => (p - centre).magnitude - radius;

    internal Sprite PowerGlyph(string name)
    {
        // Returns null when the name is null or empty, or when the game's ObjectDB instance is
        // absent.
        if (string.IsNullOrEmpty(name) || !ObjectDB.instance) return null;
        // Status effects are looked up by the stable hash of their name, so the name must match
        // the effect's registered name exactly.
        StatusEffect effect = ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());
        if (!effect) return null;
        return effect.m_icon;
    }

    private static float Lines(params float[] shapes)
    {
        float d = float.MaxValue;
        // Taking the absolute value first turns each shape's zero contour into a line, and the min
        // merges the lines. With no arguments the result is MaxValue, which leaves the icon empty.
        foreach (float shape in shapes) d = Mathf.Min(d, Mathf.Abs(shape));
        return d;
    }

    // Convex polygon distance: the largest signed distance to any edge's outward line.
    private static float Poly(Vector2 p, params Vector2[] corners)
    {
        // The centroid only decides which way each edge normal faces. Normals are flipped to point
        // away from it, so either winding order works.
        Vector2 centre = Vector2.zero;
        foreach (Vector2 corner in corners) centre += corner;
        centre /= corners.Length;
        float d = float.MinValue;
        for (int i = 0; i < corners.Length; i++)
        {
            Vector2 a = corners[i], b = corners[(i + 1) % corners.Length];
            Vector2 n = new Vector2(b.y - a.y, a.x - b.x).normalized;
            if (Vector2.Dot(n, centre - a) > 0) n = -n;
            // Outside a corner this is the larger edge-line distance, not the distance to the
            // corner, so offsets and strokes keep sharp corners.
            d = Mathf.Max(d, Vector2.Dot(p - a, n));
        }
        return d;
    }

    private static float Segment(Vector2 p, Vector2 a, Vector2 b, float radius = 0)
    {
        Vector2 pa = p - a, ba = b - a;
        // t is clamped to the segment, so p is measured to the nearest point on it. radius turns
        // the segment into a capsule.
        float t = Mathf.Clamp01(Vector2.Dot(pa, ba) / Vector2.Dot(ba, ba));
        return (pa - ba * t).magnitude - radius;
    }

    private static float ActionDistance(int x, int y) {
        // A rounded square centred in the 116 texture, with half extent 57 (41 + 16) and corner
        // radius 16.
        Vector2 f = new Vector2(Mathf.Abs(x + .5f - 58) - 41, Mathf.Abs(y + .5f - 58) - 41);
        return new Vector2(Mathf.Max(f.x, 0), Mathf.Max(f.y, 0)).magnitude + Mathf.Min(Mathf.Max(f.x, f.y), 0) - 16;
    }

    /// <summary>
    /// The pivot is centred, at 100 pixels per unit, with no slice border. The texture and sprite
    /// are both tracked for Dispose.
    /// </summary>
    private Sprite Plain(Texture2D texture) => Track(Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100));

    private Sprite ConfigPanel(Color fill, Color edge, float radius)
    {
        const int size = 64;
        Texture2D texture = Make(size, size, (x, y) =>
        {
            const float half = size / 2f;
            // The same rounded-box distance as RoundedPanel, on a 64-texel texture.
            Vector2 d = new(Mathf.Abs(x + .5f - half) - (half - radius - 1), Mathf.Abs(y + .5f - half) - (half - radius - 1));
            float distance = new Vector2(Mathf.Max(d.x, 0), Mathf.Max(d.y, 0)).magnitude + Mathf.Min(Mathf.Max(d.x, d.y), 0) - radius;
            // Fill at 1.5 texels inside the edge, changing to the edge colour by 0.5 texel inside
            // it.
            Color c = Color.Lerp(fill, edge, Mathf.Clamp01(distance + 1.5f));
            c.a *= Mathf.Clamp01(.5f - distance);
            return c;
        });
        // A slice border of radius + 2 keeps the rounded corners intact when the panel is
        // stretched.
        return Track(Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100,
            0, SpriteMeshType.FullRect, new Vector4(radius + 2, radius + 2, radius + 2, radius + 2)));
    }

    // Plain rounded rectangle: a flat fill when `outline` is false and a 1.5px rim when true.
    private Sprite RoundedPanel(float radius, bool outline = false)
    {
        Texture2D texture = Make(64, 64, (x, y) =>
        {
            const float half = 32;
            Vector2 d = new Vector2(Mathf.Abs(x + .5f - half) - (half - radius - 1), Mathf.Abs(y + .5f - half) - (half - radius - 1));
            float distance = new Vector2(Mathf.Max(d.x, 0), Mathf.Max(d.y, 0)).magnitude + Mathf.Min(Mathf.Max(d.x, d.y), 0) - radius;
            float alpha = Mathf.Clamp01(.5f - distance);
            if (outline) alpha *= Mathf.Clamp01(distance + 1.5f);
            return Palette.WithAlpha(Color.white, alpha);
        });
        return Track(Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100,
            0, SpriteMeshType.FullRect, new Vector4(radius + 2, radius + 2, radius + 2, radius + 2)));
    }

    private Sprite Track(Sprite sprite)
    {
        // The texture is added before its sprite. Dispose destroys both.
        owned.Add(sprite.texture);
        owned.Add(sprite);
        return sprite;
    }

    private static Texture2D MakeBloodFill(int width, int height)
    {
        Color dark = new Color(0.16f, 0.0f, 0.015f), mid = new Color(0.52f, 0.02f, 0.04f);
        return Make(width, height, (x, y) =>
        {
            // along goes from 0 on the bottom row to 1 on the top row.
            float along = (y + .5f) / height;
            Color c = Color.Lerp(dark, mid, Mathf.SmoothStep(0, .85f, along));
            // x spans exactly one horizontal period (× 10 against period 10), so the fill tiles
            // sideways without a seam.
            float noise = Fbm(x / (float)width * 10, along * 2.5f, 10, 4, 64);
            c *= .72f + .45f * noise;
            c *= .65f + .35f * Mathf.SmoothStep(0, .3f, along);
            // A narrow Gaussian highlight peaking at 0.26 where along is 0.8.
            float highlight = Mathf.Exp(-Mathf.Pow((along - .8f) / .06f, 2)) * 0.26f;
            c += new Color(highlight, highlight * 0.45f, highlight * .4f);
            c.a = 1;
            return c;
        });
    }

    private Texture2D Owned(Texture2D texture)
    {
        owned.Add(texture);
        return texture;
    }

    private static Texture2D MakeMeadFill(int width, int height)
    {
        Color dark = new Color(0.42f, 0.20f, 0.02f), light = new Color(0.98f, 0.74f, 0.20f);
        return Make(width, height, (x, y) =>
        {
            float along = (y + .5f) / height;
            Color c = Color.Lerp(dark, light, Mathf.SmoothStep(0, .9f, along));
            // × 14 against period 14 makes the fill tile horizontally.
            c *= .8f + .3f * Fbm(x / (float)width * 14, along * 1.5f, 14, 4, 64);
            float glare = Mathf.Exp(-Mathf.Pow((along - .78f) / .08f, 2)) * 0.3f;
            c += new Color(glare, glare * 0.9f, glare * 0.55f);
            c.a = 1;
            return c;
        });
    }

    private static Texture2D MakeMeadFlow(int width, int height)
    {
        Color streak = new Color(1.0f, 0.95f, 0.7f);
        var t = Make(width, height, (x, y) =>
        {
            // The noise coordinates span exactly one period on each axis (3 across, 6 down), so
            // the Repeat wrap set below tiles without seams.
            float field = Fbm(x / (float)width * 3f, y / (float)height * 6f, 3, 4, 6);
            // The ridge peaks where the field crosses 0.5. The fifth power narrows it into thin
            // streaks.
            float ridge = Mathf.Pow(1 - Mathf.Abs(2 * field - 1), 5f);
            return new Color(streak.r, streak.g, streak.b, Mathf.Clamp01(ridge * 0.85f));
        });
        t.wrapMode = TextureWrapMode.Repeat;
        return t;
    }

    private static Texture2D MakeArcaneFill(int width, int height)
    {
        Color dark = new Color(0.04f, 0.03f, 0.14f), light = new Color(0.24f, 0.26f, 0.7f);
        return Make(width, height, (x, y) =>
        {
            float along = (y + .5f) / height;
            Color c = Color.Lerp(dark, light, Mathf.SmoothStep(0, .95f, along));
            c *= .7f + .5f * Fbm(x / (float)width * 8, along * 2, 8, 4, 64);
            float bloom = Mathf.Exp(-Mathf.Pow((along - .8f) / .07f, 2)) * .2f;
            c += new Color(bloom * .7f, bloom * .8f, bloom);
            c.a = 1;
            return c;
        });
    }

    private static Texture2D MakeArcaneFlow(int width, int height)
    {
        Color low = new Color(0.45f, 0.55f, 1f), high = new Color(0.9f, 0.97f, 1f);
        var t = Make(width, height, (x, y) =>
        {
            // About 1 percent of texels have a hash above 0.99 and become solid white points.
            if (Hash(x * 7 + 3, y * 13 + 1) > .99f) return Color.white;
            float value = Fbm(x / (float)width * 3, y / (float)height * 3, 3, 5, 3);
            float wisp = Mathf.SmoothStep(.44f, .72f, value);
            Color c = Color.Lerp(low, high, wisp);
            c.a = wisp * .9f;
            return c;
        });
        t.wrapMode = TextureWrapMode.Repeat;
        return t;
    }

    private static Texture2D MakeArtCut(int width, int height)
    {
        return Make(width, height, (x, y) =>
        {
            float u = (x + .5f) / width, v = (y + .5f) / height;
            // The cut line runs from u = 0 at the bottom to about 0.5 at the top. It is jittered
            // by ±0.01 and has rare bites of up to 0.03, so at v = 0.5 pixels with u past about
            // 0.25 are opaque.
            float cut = .5f * v + (Noise1(v * 40, 501, false) - .5f) * .02f + Mathf.Pow(Noise1(v * 9, 777, true), 6f) * .03f;
            // Multiplying by width turns the horizontal offset into texels, which gives a
            // one-texel antialiased edge.
            return new Color(1, 1, 1, Mathf.Clamp01((u - cut) * width + 0.5f));
        });
    }

    private static Texture2D MakeArtScene(int width, int height)
    {
        Color low = new Color(0.32f, 0.07f, 0.04f), high = new Color(0.03f, 0.03f, 0.05f), cold = new Color(0.05f, 0.09f, 0.16f);
        return Make(width, height, (x, y) =>
        {
            float u = (x + .5f) / width, v = (y + .5f) / height;
            Color c = Color.Lerp(low, high, Mathf.SmoothStep(0, .65f, v));
            // Blends toward the cold colour in the upper rows, more strongly toward the right
            // side.
            c = Color.Lerp(c, cold, Mathf.SmoothStep(.5f, 1, v) * u * .8f);
            float clouds = Fbm(u * 4, v * 6, 64, 5);
            c *= .65f + .7f * clouds;
            c.a = 1;
            return c;
        });
    }

    private static Texture2D MakeBloodFlow(int width, int height)
    {
        Color clot = new Color(0.12f, 0.0f, 0.01f), vein = new Color(1f, 0.28f, 0.22f);
        var t = Make(width, height, (x, y) =>
        {
            float field = Fbm(x / (float)width * 4, y / (float)height * 4, 4);
            float ridge = Mathf.Pow(1 - Mathf.Abs(2 * field - 1), 3f);
            Color c = Color.Lerp(clot, vein, Mathf.SmoothStep(0.15f, 0.85f, ridge));
            // Alpha comes from the ridge lines plus areas where the field is low.
            c.a = Mathf.Clamp01(ridge * 0.75f + Mathf.SmoothStep(0.55f, 0.2f, field) * 0.45f);
            return c;
        });
        t.wrapMode = TextureWrapMode.Repeat;
        return t;
    }

    private static float Hash(int x, int y)
    {
        unchecked
        {
            // unchecked lets the multiplications wrap instead of throwing on overflow.
            int n = x * 374761393 + y * 668265263;
            n = (n ^ (int)((uint)n >> 13)) * 1274126177;
            // Dividing the unsigned result by 2³² - 1 maps it into the range 0 to 1, inclusive.
            return ((uint)(n ^ (int)((uint)n >> 16))) / 4294967295f;
        }
    }

    private static float TileNoise(float x, float y, int periodX, int periodY)
    {
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
        float fx = x - x0, fy = y - y0;
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        // Lattice indices are wrapped by the period, so the noise repeats every periodX by periodY
        // cells. Mod keeps negative cells in range: Mod(-1, 4) is 3.
        int x1 = Mod(x0, periodX), x2 = Mod(x0 + 1, periodX), y1 = Mod(y0, periodY), y2 = Mod(y0 + 1, periodY);
        return Mathf.Lerp(Mathf.Lerp(Hash(x1, y1), Hash(x2, y1), fx), Mathf.Lerp(Hash(x1, y2), Hash(x2, y2), fx), fy);
    }

    /// <summary>
    /// Unlike %, the result is never negative for a positive m.
    /// </summary>
    private static int Mod(int a, int m) => ((a % m) + m) % m;

    private static float Fbm(float x, float y, int periodX, int octaves = 4, int periodY = 0)
    {
        // A period of zero or less means the same period as x.
        if (periodY <= 0) periodY = periodX;
        float value = 0, amp = .5f, total = 0;
        for (int o = 0; o < octaves; o++)
        {
            int f = 1 << o;
            // Each octave doubles both the frequency and the period, so every octave repeats at
            // the same base tile size.
            value += amp * TileNoise(x * f, y * f, periodX * f, periodY * f);
            total += amp;
            amp *= .5f;
        }
        // Dividing by the summed amplitudes keeps the result between 0 and 1. Four octaves sum to
        // 0.9375.
        return value / total;
    }

    private static Texture2D Make(int width, int height, Func<int, int, Color> pixel)
    {
        // No mipmaps, bilinear filtering and clamped edges. Callers that tile set wrapMode
        // themselves afterwards.
        var t = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        var pixels = new Color[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = pixel(x, y);
        t.SetPixels(pixels);
        // Apply uploads the pixel data. Without it the texture would not show the new pixels.
        t.Apply();
        return t;
    }

    /// <summary>
    /// Each font property caches only a non-null result, so a property whose lookups all fail tries
    /// again on its next access.
    /// </summary>
    internal TMPro.TMP_FontAsset Heading => heading ??= FontLibrary.Get("Cinzel-SemiBold.ttf") ?? FindFont("Norsebold", "Norse") ?? Body;
    private TMPro.TMP_FontAsset heading;
    internal TMPro.TMP_FontAsset Display => Heading;
    internal TMPro.TMP_FontAsset Section => Heading;
    /// <summary>
    /// Body can stay null while Fallback is between scans. Every font that falls back to Body
    /// inherits that null.
    /// </summary>
    internal TMPro.TMP_FontAsset Body => body ??= FontLibrary.Get("BarlowSemiCondensed-Regular.ttf") ?? Fallback();
    private TMPro.TMP_FontAsset body;
    internal TMPro.TMP_FontAsset Numbers => numbers ??= FontLibrary.Get("BarlowSemiCondensed-Bold.ttf") ?? Body;
    private TMPro.TMP_FontAsset numbers;
    internal TMPro.TMP_FontAsset Runic => runic ??= FontLibrary.Get("NotoSansRunic-Regular.ttf") ?? Body;
    private TMPro.TMP_FontAsset runic;

    internal TMPro.TMP_FontAsset Strong
    {
        get
        {
            // Uses the Unity object truth test, so a destroyed asset counts as missing.
            if (strong) return strong;
            strong = FontLibrary.Get("BarlowSemiCondensed-SemiBold.ttf") ?? Body;
            // Entry 7 of the weight table is weight 700, so bold text set in Strong is drawn with
            // the Numbers font. When the semibold file is missing, strong is Body itself and
            // Body's table is the one changed.
            if (strong && Numbers) strong.fontWeightTable[7].regularTypeface = Numbers;
            return strong;
        }
    }
    private TMPro.TMP_FontAsset strong;
    internal TMPro.TMP_FontAsset Subtle => subtle ??= FontLibrary.Get("BarlowSemiCondensed-Italic.ttf") ?? Body;
    private TMPro.TMP_FontAsset subtle;

    // Game serif fallback, looked up again at most every two seconds until found.
    private TMPro.TMP_FontAsset serif;
    private float nextFontScan;
    private TMPro.TMP_FontAsset Fallback()
    {
        if (serif) return serif;
        // Between scans this returns null. The next scan is allowed two seconds of unscaled time
        // later, which is unaffected by time scale.
        if (Time.unscaledTime < nextFontScan) return null;
        nextFontScan = Time.unscaledTime + 2;
        return serif = FindFont("AveriaSerifLibre-Bold", "AveriaSerifLibre-Regular", "AveriaSerif");
    }

    public void Dispose()
    {
        foreach (var o in owned)
            if (o) UnityEngine.Object.Destroy(o);
        owned.Clear();
        styles.Clear();
        sizedStyles.Clear();
        Mono.Dispose();
        // FontLibrary is disposed through a static call rather than through this instance.
        FontLibrary.Dispose();
        if (Current == this) Current = null;
    }

    private static TMPro.TMP_FontAsset FindFont(params string[] names)
    {
        // FindObjectsOfTypeAll also returns loaded font assets that are not referenced by any
        // scene.
        var fonts = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>();
        foreach (var name in names)
        {
            // Names are matched in the order given, as case-insensitive substrings. An earlier
            // name wins even if a font matching a later name comes first in the array.
            var found = fonts.FirstOrDefault(f => f && f.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            if (found) return found;
        }
        return null;
    }

    /// <summary>
    /// Mask draws flat, Recess darkens near the edge, Carved adds corner knots on large panels,
    /// Iron adds a top-left flourish, and Leather adds only the shading.
    /// </summary>
    private enum Surface { Iron, Carved, Leather, Recess, Mask }

    private sealed class ChamferStyle
    {
        internal Color Fill, Border;
        internal Sprite Base;
        internal int Cut, Seed;
        internal Surface Material;
        /// <summary>
        /// Sized caches one sprite per width, height and chip flag for this style.
        /// </summary>
        internal readonly Dictionary<(int width, int height, bool chipped), Sprite> Sized = new();
    }
}
}
