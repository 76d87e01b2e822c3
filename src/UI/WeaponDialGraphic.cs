/*
 * Builds the mesh for one sector centred on the upward axis, spanning 2π/count less the gap; count
 * 1 gives a full ring, or a disc when inner is 0. OnPopulateMesh lays concentric rows from Radius
 * against angular columns, fades each vertex by its distance to the nearest outline, and scales so
 * outer plus 2 units reaches half the rect width. Border mode keeps only a thin band along the
 * outlines, and shadow mode swaps the edge fades for a smooth radial gradient over 25 evenly
 * spaced rows.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.UI
{
    /// <summary>Anti-aliased annular sectors, evenly spaced around a ring and separated by gaps.</summary>
    internal sealed class WeaponDialGraphic : Image
    {
        /// <summary>
        /// In the dial's own units; halfSpan is half a sector's angle in radians.
        /// </summary>
        private float inner, outer, halfSpan, gap;
        private bool border, shadow;

        internal static WeaponDialGraphic Create(
            Transform parent, string name, Color color, float inner, float outer,
            int count = 1, float gap = 0f, bool border = false, bool shadow = false)
        {
            var graphic = Ugui.Node(parent, name).gameObject.AddComponent<WeaponDialGraphic>();
            graphic.inner = inner; graphic.outer = outer;
            // Example: count 4 gives halfSpan π/4, a 90° sector before the gap is cut.
            graphic.halfSpan = Mathf.PI / count; graphic.gap = gap;
            graphic.border = border; graphic.shadow = shadow;
            graphic.color = color; graphic.raycastTarget = false;
            return graphic;
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            // A zero or inverted ring yields no geometry.
            if (outer <= inner) return;
            bool partial = halfSpan < Mathf.PI;
            // About one column per 8 units of outer arc, at least 8; a full ring with outer 64 has
            // arc 2π·64 ≈ 402, giving 51 columns.
            int cells = Mathf.Max(8, Mathf.CeilToInt(halfSpan * 2f * outer / 8f));
            // A full ring needs one extra column to close at +π; a sector adds three edge columns
            // on each side, so cells + 1 interior columns plus 6.
            int arc = partial ? cells + 7 : cells + 1;
            // 25 rows for shadow, 8 for a ring (four per outline), 5 for a disc (centre plus four
            // at the rim).
            int rows = shadow ? 25 : inner > 0f ? 8 : 5;
            float radiusScale = rectTransform.rect.width / (2f * (outer + 2f));
            var center = rectTransform.rect.center;
            for (int row = 0; row < rows; row++)
            {
                float radius = Radius(row);
                // The gap is an arc length, converted to an angle at this radius with half taken
                // from each side; the radius is floored at 1 so the angle stays bounded near the
                // centre.
                float limit = halfSpan - gap / (2f * Mathf.Max(1f, radius));
                for (int cell = 0; cell < arc; cell++)
                {
                    float angle;
                    if (!partial) angle = Mathf.Lerp(-Mathf.PI, Mathf.PI, (float)cell / cells);
                    else
                    {
                        // Three samples on each side track the straight cuts.
                        float edgeAngle = 0.5f / Mathf.Max(1f, radius), insetAngle = 3f / Mathf.Max(1f, radius);
                        // Columns 0 and 1 straddle the cut by 0.5 units, column 2 sits 2 units
                        // inside, and interior columns spread between 3 units inside each cut.
                        if (cell == 0) angle = -limit - edgeAngle;
                        else if (cell == 1) angle = -limit + edgeAngle;
                        else if (cell == 2) angle = -limit + 2f / Mathf.Max(1f, radius);
                        else if (cell == arc - 3) angle = limit - 2f / Mathf.Max(1f, radius);
                        else if (cell == arc - 2) angle = limit - edgeAngle;
                        else if (cell == arc - 1) angle = limit + edgeAngle;
                        else angle = Mathf.Lerp(-limit + insetAngle, limit - insetAngle, (cell - 3f) / cells);
                    }
                    // Row distance measures exactly from the declared outer/inner outlines.
                    float distance = outer - radius;
                    // Distance in units to the nearest outline: outer edge, inner edge for rings,
                    // and for sectors the straight cut measured as arc length minus half the gap.
                    if (inner > 0f) distance = Mathf.Min(distance, radius - inner);
                    if (partial) distance = Mathf.Min(distance, (halfSpan - Mathf.Abs(angle)) * radius - gap / 2f);
                    // Alpha ramps from 0 at half a unit outside an outline to 1 at half a unit
                    // inside: the outer + 0.5 row is transparent, the outer − 0.5 row opaque.
                    float opacity = Mathf.Clamp01(distance + 0.5f);
                    // Fades back out from 1.5 units inward, reaching zero at 2.5.
                    if (border) opacity *= Mathf.Clamp01(2.5f - distance);
                    // Ignores edge fades: alpha rises smoothly from the rim inward, full at 150
                    // units inside.
                    if (shadow) opacity = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((outer - radius) / 150f));
                    // Sin gives x and cos gives y, so angle 0 points up and angles grow clockwise.
                    mesh.AddVert(center + new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * (radius * radiusScale),
                        Palette.WithAlpha(color, color.a * opacity), Vector2.zero);
                    // Each vertex past the first row and column closes a quad with its left and
                    // previous-row neighbours; vertex index is row·arc + cell.
                    if (row > 0 && cell > 0)
                    {
                        int index = row * arc + cell;
                        mesh.AddTriangle(index - arc - 1, index - arc, index);
                        mesh.AddTriangle(index - arc - 1, index, index - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Ring rows sit half a unit either side of each outline plus samples 2 and 3 units inside,
        /// matching the one-unit fade; shadow rows are 24 equal steps from centre to outer.
        /// </summary>
        private float Radius(int row)
        {
            if (shadow) return outer * row / 24f;
            return inner <= 0f ? row switch { 0 => 0f, 1 => outer - 3f, 2 => outer - 2f,
                3 => outer - 0.5f, _ => outer + 0.5f } :
                row switch { 0 => inner - 0.5f, 1 => inner + 0.5f, 2 => inner + 2f, 3 => inner + 3f,
                    4 => outer - 3f, 5 => outer - 2f, 6 => outer - 0.5f, _ => outer + 0.5f };
        }
    }
}
