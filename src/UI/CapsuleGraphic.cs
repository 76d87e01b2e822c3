/*
 * Draws a horizontal capsule as a UI mesh. A center vertex fans out to an inner ring at full
 * color, and a thin outer ring fades to alpha zero to soften the edge. The right end is a
 * semicircle from -90 to 90 degrees and the left from 90 to 270, so the straight top and bottom
 * edges are the spans between the two halves.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.UI
{
    /// A graphic that draws a capsule with a thin soft edge.
    internal sealed class CapsuleGraphic : MaskableGraphic
    {
        internal static CapsuleGraphic Create(Transform parent, string name, Color color)
        {
            var graphic = Ugui.Node(parent, name).gameObject.AddComponent<CapsuleGraphic>();
            graphic.color = color;
            graphic.raycastTarget = false;
            return graphic;
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = GetPixelAdjustedRect();
            if (rect.width <= 0f || rect.height <= 0f) return;

            // The radius is half the shorter side: for a 100 by 20 rect it is 10, the core ring is
            // at 9.4, and the end centers sit 10 units in from each side.
            var radius = Mathf.Min(rect.width, rect.height) * .5f;
            const float softness = .6f;
            const int segments = 12;
            const int points = (segments + 1) * 2;
            // Clamped at zero, so a capsule thinner than the soft edge collapses its inner ring
            // onto the end centers.
            var core = Mathf.Max(0f, radius - softness);
            var center = rect.center;
            mesh.AddVert(center, color, Vector2.zero);
            var outside = color;
            outside.a = 0f;
            // Thirteen points per end, 15 degrees apart, with each point giving an inner vertex at
            // odd index 1+2i and its outer partner right after.
            for (var i = 0; i < points; i++)
            {
                var rightEnd = i <= segments;
                var degrees = rightEnd ? -90f + i * 180f / segments : 90f + (i - segments - 1) * 180f / segments;
                var radians = degrees * Mathf.Deg2Rad;
                var edge = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
                var middle = new Vector2(rightEnd ? rect.xMax - radius : rect.xMin + radius, center.y);
                mesh.AddVert(middle + edge * core, color, Vector2.zero);
                mesh.AddVert(middle + edge * radius, outside, Vector2.zero);
            }
            for (var i = 0; i < points; i++)
            {
                // The modulo wraps the last point back to the first, which closes the bottom edge;
                // each step adds one fan triangle and two triangles for the faded edge strip.
                var current = 1 + i * 2; var next = 1 + (i + 1) % points * 2;
                mesh.AddTriangle(0, current, next);
                mesh.AddTriangle(current, current + 1, next + 1);
                mesh.AddTriangle(current, next + 1, next);
            }
        }
    }

}
