/*
 * Draws a frame shape by cutting the rect into thin horizontal rows and asking
 * CraftFrameShape.Bounds for each row's left and right edge, so rounded corners and the optional
 * left wing become a stack of bands. Each band is three quads whose outer ones fade to
 * transparent, giving soft edges without a texture. In border mode a second Bounds call with the
 * Stroke inset finds the inner edge, and only the strips between the two contours are drawn. The
 * raycast filter uses the same Bounds call, so only points inside the outline count as hits.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ironbound.UI;

/// <summary>
/// Draws the frame in one mesh, optionally with the wing extension on its left, either filled
/// or as a hairline border.
/// </summary>
internal sealed class CraftFrameGraphic : MaskableGraphic, ICanvasRaycastFilter
{
    private float wingWidth;
    private float wingTop;
    private float wingHeight;
    private bool wing;
    private bool border;
    /// <summary>
    /// Border thickness, passed to Bounds as the inset of the inner contour.
    /// </summary>
    private const float Stroke = .8f;
    /// <summary>
    /// Largest width of the transparent-to-solid fade at each end of a band.
    /// </summary>
    private const float Fringe = .6f;
    /// <summary>
    /// Smallest row height; taller graphics use height / 1600 instead, so a 600-high frame gets 800
    /// rows of .75.
    /// </summary>
    private const float Row = .75f;

    internal static CraftFrameGraphic Create(Transform parent, string name, float wingWidth, float wingTop,
        float wingHeight, bool border, Color color)
    {
        var graphic = Ugui.Node(parent, name).gameObject.AddComponent<CraftFrameGraphic>();
        graphic.wingWidth = wingWidth; graphic.wingTop = wingTop; graphic.wingHeight = wingHeight;
        // Border frames take no raycasts; filled frames do, and use the shaped hit test below.
        graphic.border = border; graphic.color = color; graphic.raycastTarget = !border;
        Ugui.Stretch(graphic, -wingWidth, 0, 0, 0);
        return graphic;
    }

    internal void ShowWing(bool visible)
    {
        // Skips the mesh rebuild when the wing state is unchanged.
        if (wing == visible) return;
        wing = visible;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var rect = rectTransform.rect;
        // The first wingWidth units of the rect's width are wing space, so the frame's coordinate
        // 0 sits at xMin + wingWidth and wing edges come back negative.
        var width = rect.width - wingWidth; var height = rect.height;
        // An empty frame area leaves the mesh cleared.
        if (width <= 0 || height <= 0) return;
        var left = rect.xMin + wingWidth; var step = Mathf.Max(Row, height / 1600f);
        // from and to run down from the top; rect.yMax minus them gives the local y-up positions.
        for (var from = 0f; from < height; from += step)
        {
            // The last row is clipped to the height, and each row is shaped at its midpoint.
            var to = Mathf.Min(from + step, height); var y = (from + to) / 2f;
            if (!CraftFrameShape.Bounds(width, height, wingWidth, wingTop, wingHeight, wing, y, 0, out var outerLeft, out var outerRight))
                continue;
            // When the inner bounds fail, as in rows within the stroke of the top or bottom edge,
            // the whole row is filled, which forms the horizontal parts of the border.
            if (!border || !CraftFrameShape.Bounds(width, height, wingWidth, wingTop, wingHeight, wing, y, Stroke, out var innerLeft, out var innerRight))
                Band(mesh, left + outerLeft, left + outerRight, rect.yMax - from, rect.yMax - to);
            else
            {
                // Left strip runs from the outer edge to the inner edge, and the right strip
                // mirrors it.
                Band(mesh, left + outerLeft, left + innerLeft, rect.yMax - from, rect.yMax - to);
                Band(mesh, left + innerRight, left + outerRight, rect.yMax - from, rect.yMax - to);
            }
        }
    }

    private void Band(VertexHelper mesh, float left, float right, float top, float bottom)
    {
        // Rows with no width add no vertices.
        if (right <= left) return;
        // The fade is capped at a third of the band so the three quads never overlap, e.g. a band
        // 1.2 wide gets fades of .4.
        var fringe = Mathf.Min(Fringe, (right - left) / 3f);
        var clear = Palette.WithAlpha(color, 0);
        Quad(mesh, left, left + fringe, top, bottom, clear, color);
        Quad(mesh, left + fringe, right - fringe, top, bottom, color, color);
        Quad(mesh, right - fringe, right, top, bottom, color, clear);
    }

    private static void Quad(VertexHelper mesh, float left, float right, float top, float bottom, Color a, Color b)
    {
        // Taking the count before adding makes the indices point at this quad's four vertices.
        var index = mesh.currentVertCount;
        mesh.AddVert(new Vector3(left, top), a, Vector2.zero); mesh.AddVert(new Vector3(right, top), b, Vector2.zero);
        mesh.AddVert(new Vector3(right, bottom), b, Vector2.zero); mesh.AddVert(new Vector3(left, bottom), a, Vector2.zero);
        // Two triangles cover the quad; colour a on the left and b on the right give a horizontal
        // gradient.
        mesh.AddTriangle(index, index + 1, index + 2); mesh.AddTriangle(index, index + 2, index + 3);
    }

    public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        // Points that cannot be mapped into the rect are not hits.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPoint, eventCamera, out var point)) return false;
        // Converts to shape coordinates: x from the frame's left edge, negative inside the wing,
        // and y measured down from the top.
        var rect = rectTransform.rect; var x = point.x - rect.xMin - wingWidth; var y = rect.yMax - point.y;
        return CraftFrameShape.Bounds(rect.width - wingWidth, rect.height, wingWidth, wingTop, wingHeight, wing, y, 0,
                out var left, out var right) && x >= left && x <= right;
    }
}

/// <summary>The frame outline: rounded corners, with an optional rounded wing extending the left edge.</summary>
internal static class CraftFrameShape
{
    /// <summary>
    /// <paramref name="y"/> is down from the top. Where the wing is shown, the left edge is the
    /// smaller of the frame's own edge and the wing's.
    /// </summary>
    internal static bool Bounds(float width, float height, float wingWidth, float wingTop, float wingHeight,
        bool wing, float y, float inset, out float left, out float right)
    {
        // The outputs are zero whenever the row is rejected.
        left = right = 0;
        // Rows within the inset of the top or bottom, or a shape too small for the inset, have no
        // span.
        if (width <= inset * 2 || height <= inset * 2 || y < inset || y > height - inset) return false;
        // Radius is 12, or half the smaller side if that is less, reduced by the inset so the
        // inner contour stays concentric; 200 by 20 with inset .8 gives 9.2.
        var outerRadius = Math.Max(0f, Math.Min(12f, Math.Min(width, height) / 2f) - inset);
        // Corner works in the inset rectangle, so y and height are shifted by the inset.
        var outer = Corner(y - inset, height - inset * 2, outerRadius);
        left = inset + outer; right = width - inset - outer;
        // The wing only widens rows inside its vertical range shrunk by the inset, and only if it
        // is larger than the inset.
        if (wing && wingWidth > inset && wingHeight > inset * 2 && y >= wingTop + inset && y <= wingTop + wingHeight - inset)
        {
            // Wing corners use radius 8, capped at half the wing height.
            var wingRadius = Math.Max(0f, Math.Min(8f, wingHeight / 2f) - inset);
            var wingLeft = -wingWidth + inset + Corner(y - wingTop - inset, wingHeight - inset * 2, wingRadius);
            // The wing edge is negative, so the smaller value is the one further left.
            left = Math.Min(left, wingLeft);
        }
        return right > left;
    }

    private static float Corner(float y, float height, float radius)
    {
        // Distance to the nearer of the top and bottom edges.
        var from = Math.Min(y, height - y);
        // Rows beyond the corner zone, or a zero radius, take no horizontal inset.
        if (from >= radius || radius <= 0) return 0;
        var depth = radius - Math.Max(0f, from);
        // Circle offset: with radius 12 and the row 2 from the edge, depth is 10 and the inset is 12
        // minus the square root of 44, about 5.37.
        return radius - (float)Math.Sqrt(Math.Max(0f, radius * radius - depth * depth));
    }
}
