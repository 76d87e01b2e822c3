/*
 * Grows the player inventory panel about its top-left corner by a configured factor, capped by the
 * room measured around it, and keeps the container panel beneath it. Tick runs once per update. It
 * re-reads the two panels and their home anchored positions whenever the InventoryGui instance
 * changes, and asks the ironbound delegate which layout applies. While the GUI is visible, it
 * scales the player panel through Place and shifts the container down by the height that scaling
 * adds. Room measures its limits from home positions, so the result does not depend on a scale
 * already applied. Dispose puts both panels back at unit scale at home, and Tick calls it when the
 * layout mode flips after a placement.
 */
using System;
using Ironbound.Configuration;
using UnityEngine;

namespace Ironbound.UI.Windows
{
    /// <summary>
    /// Scales the player inventory panel by the configured factor, as far as
    /// the screen and the neighbouring panels allow, and moves the container
    /// panel down so it stays below the grown inventory.
    /// </summary>
    internal sealed class InventoryScale : IDisposable
    {
        /// <summary>
        /// Gap in canvas units kept between the grown content and the right and bottom screen
        /// edges.
        /// </summary>
        private const float Margin = 8f;

        /// <summary>
        /// Unit scale: the scale requested in the non-custom layout, and the factor the custom
        /// setting is multiplied by.
        /// </summary>
        private const float Base = 1f;

        private readonly InterfaceSettings settings;
        /// <summary>
        /// Queried on every Tick to choose the custom layout; if its answer changes after a
        /// placement, both panels are reset through Dispose.
        /// </summary>
        private readonly Func<bool> ironbound;

        private InventoryGui gui;
        private RectTransform player, container;
        /// <summary>
        /// Anchored positions read when the GUI instance was last seen. Every placement is computed
        /// from these rather than from the current positions, so repeated ticks do not drift.
        /// </summary>
        private Vector2 playerHome, containerHome;

        /// <summary>
        /// placed is set once a visible tick has positioned the panels and is cleared by Dispose;
        /// custom holds the layout mode seen on the previous tick.
        /// </summary>
        private bool placed, custom;

        /// <summary>
        /// Scratch buffer for GetWorldCorners, shared by Room and Bounds; each use fills and reads
        /// it before the next call overwrites it.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];

        internal InventoryScale(InterfaceSettings settings, Func<bool> ironbound)
        {
            this.settings = settings;
            this.ironbound = ironbound;
        }

        internal void Tick()
        {
            // The panels are rebuilt with the GUI, so their home positions are
            // re-read whenever the instance changes.
            var current = InventoryGui.instance;
            if (current != gui)
            {
                gui = current;
                player = gui ? gui.m_player : null;
                container = gui ? gui.m_container : null;
                if (player) playerHome = player.anchoredPosition;
                if (container) containerHome = container.anchoredPosition;
            }
            // Both panels are required; with either one missing, nothing is moved or restored.
            if (!player || !container) return;

            bool custom = ironbound();
            // Switching layout while placed first resets both panels, so the old mode's offsets do
            // not carry over.
            if (placed && this.custom != custom) Dispose();
            this.custom = custom;

            // A hidden GUI keeps its last placement; placed is marked only once a visible tick
            // lays it out.
            if (!InventoryGui.IsVisible()) return;
            placed = true;

            float scale = custom ? settings.InventoryScale.Value * Base : Base;
            // The room caps the request, and the result is held at 0.5 or more. With a setting of
            // 1.4 and Room() returning 1.2, fit is 1.2; if Room() returns 0.3, fit is 0.5. In the
            // non-custom layout fit lies between 0.5 and 1.
            float fit = Mathf.Clamp(Mathf.Min(scale, Room()), 0.5f, scale);
            Place(player, playerHome, fit, Vector2.zero);

            if (!custom)
            {
                container.localScale = Vector3.one;
                container.anchoredPosition = containerHome;
                return;
            }

            // The container moves down by the height the scale adds to the
            // player panel.
            var delta = player.parent.TransformVector(new Vector3(0f, -(fit - 1f) * player.rect.height, 0f));
            // The offset goes through world space because the two panels may have different
            // parents. For fit 1.25 and a rect height of 400, the player grows by 100 units, and
            // the container moves down that far in its own parent's units.
            var shift = (Vector2)container.parent.InverseTransformVector(delta);
            // Writes happen only on change, so steady ticks leave the transforms untouched.
            if (container.localScale != Vector3.one) container.localScale = Vector3.one;
            if (container.anchoredPosition != containerHome + shift)
                container.anchoredPosition = containerHome + shift;

            // With both custom panels shown, the chest sits a fixed gap below
            // the inventory.
            var pack = player.Find("Ironbound Inventory") as RectTransform;
            if (pack != null && pack.gameObject.activeInHierarchy)
            {
                var chest = container.Find("Ironbound Chest") as RectTransform;
                if (chest != null && chest.gameObject.activeInHierarchy)
                {
                    var packBounds = Bounds(pack, container.parent);
                    var chestBounds = Bounds(chest, container.parent);
                    // The base position containerHome + shift is re-applied above on every tick,
                    // so this gap correction does not pile up. It lifts or lowers the container
                    // until the chest's top is 28 units below the pack's bottom, both measured in
                    // the container's parent space.
                    container.anchoredPosition += new Vector2(0f, packBounds.yMin - 28f - chestBounds.yMax);
                }
            }
        }

        public void Dispose()
        {
            // Undoes every change Tick makes, restoring unit scale and the home position for
            // whichever panels still exist; it can run before any placement, because the homes are
            // read together with the panels.
            placed = false;
            if (player)
            {
                player.localScale = Vector3.one;
                player.anchoredPosition = playerHome;
            }
            if (container)
            {
                container.localScale = Vector3.one;
                container.anchoredPosition = containerHome;
            }
        }

        private static void Place(RectTransform panel, Vector2 home, float scale, Vector2 shift)
        {
            var r = panel.rect;
            var anchor = new Vector2(r.xMin, r.yMax);
            // Keeps the top-left corner fixed. A local point p lands at position + scale·p, so
            // requiring home + p for p = anchor gives home + (1 − scale)·anchor. With anchor
            // (−200, 150) and scale 1.2, the position becomes home + (40, −30).
            var position = home + (1f - scale) * anchor + shift;
            if (panel.localScale != Vector3.one * scale) panel.localScale = Vector3.one * scale;
            if (panel.anchoredPosition != position) panel.anchoredPosition = position;
        }

        /// <summary>
        /// How far the player panel can grow about its top-left corner before
        /// its content, or the container below it, reaches the screen edges or
        /// the panels to its right.
        /// </summary>
        private float Room()
        {
            var panel = player;
            var space = panel.parent;
            var pr = panel.rect;
            // Measures from the home positions rather than the current ones, so an applied scale
            // or shift does not feed back into the limit.
            var playerAt = Home(panel, playerHome);
            var containerAt = Home(container, containerHome);

            // Top-left corner of the player rect in parent space, the fixed point Place scales
            // about; right and bottom start at the rect's other edges.
            var anchor = (Vector2)playerAt + new Vector2(pr.xMin, pr.yMax);
            float right = playerAt.x + pr.xMax;
            float bottom = playerAt.y + pr.yMin;
            foreach (var name in new[]
                     {
                         "Ironbound Inventory", "Ironbound Inventory/Character Frame",
                         "Ironbound Character Vanilla", "Ironbound Stack Bar",
                     })
            {
                var rect = panel.Find(name) as RectTransform;
                if (rect == null || !rect.gameObject.activeInHierarchy) continue;
                rect.GetWorldCorners(corners);
                foreach (var corner in corners)
                {
                    // Named children may stick out of the panel rect. Their corners are taken in
                    // the panel's own local space, which undoes its current scale, so the extents
                    // are those at scale 1.
                    var local = panel.InverseTransformPoint(corner);
                    right = Mathf.Max(right, playerAt.x + local.x);
                    bottom = Mathf.Min(bottom, playerAt.y + local.y);
                }
            }

            // The lowest point of everything that moves with the player panel,
            // the container included.
            float lowest = bottom;
            if (container.gameObject.activeInHierarchy)
            {
                if (!custom)
                {
                    // Non-custom layout: the container's corners are placed at its home position
                    // and converted into the player's parent space.
                    container.GetWorldCorners(corners);
                    foreach (var corner in corners)
                    {
                        var home = containerAt + new Vector3(0f, container.InverseTransformPoint(corner).y, 0f);
                        lowest = Mathf.Min(lowest, space.InverseTransformPoint(container.parent.TransformPoint(home)).y);
                    }
                }
                else
                {
                    // Custom layout: the chest's lowest corner decides the container's lowest
                    // point, or the container rect's bottom when no chest is shown.
                    float chestBottom = container.rect.yMin;
                    var chest = container.Find("Ironbound Chest") as RectTransform;
                    if (chest != null && chest.gameObject.activeInHierarchy)
                    {
                        chest.GetWorldCorners(corners);
                        chestBottom = float.MaxValue;
                        foreach (var corner in corners)
                            chestBottom = Mathf.Min(chestBottom, container.InverseTransformPoint(corner).y);
                    }
                    var at = space.InverseTransformPoint(container.parent.TransformPoint(containerAt + new Vector3(0f, chestBottom, 0f)));
                    lowest = Mathf.Min(lowest, at.y);
                }
            }

            var canvas = panel.GetComponentInParent<Canvas>();
            // Without a canvas, Bounds returns a zero-size rect, and its width below 1 makes Room
            // return 1.
            var screen = Bounds(canvas ? canvas.rootCanvas.transform as RectTransform : null, space);
            float limit = screen.xMax - Margin;
            float floor = screen.yMin + Margin;

            foreach (var other in new Transform[] { gui.m_infoPanel, gui.m_crafting })
            {
                if (other is RectTransform crect && crect.gameObject.activeInHierarchy)
                {
                    var bounds = Bounds(crect, space);
                    // Only panels starting more than 10 units right of the anchor limit the width,
                    // and a 16-unit gap is kept before them.
                    if (bounds.xMin > anchor.x + 10f) limit = Mathf.Min(limit, bounds.xMin - 16f);
                }
            }

            // A shown repair panel beside the crafting column limits the width too.
            var repair = CraftPanel.RepairExtension;
            if (repair && repair.gameObject.activeInHierarchy)
            {
                var shown = repair.GetComponentInParent<CanvasGroup>();
                // The repair panel counts unless a canvas group on it or its parents has faded it
                // to 0.05 alpha or below.
                if (!shown || shown.alpha > 0.05f)
                {
                    var bounds = Bounds(repair, space);
                    if (bounds.xMin > anchor.x + 10f) limit = Mathf.Min(limit, bounds.xMin - 16f);
                }
            }

            float wide = right - anchor.x, high = anchor.y - bottom;
            // Degenerate sizes fall back to 1. The non-custom layout divides the free width and
            // height by the content size plus 10. The custom layout uses the plain width ratio
            // and, vertically, 1 plus the gap between the lowest point and the floor divided by
            // the content height, since the container moves down as the panel grows. Example: 900
            // free width over 600 wide gives 1.5, and 120 free below over 400 high gives 1.3, so
            // Room returns 1.3.
            return wide < 1f || high < 1f || screen.width < 1f ? 1f
                : !custom
                    ? Mathf.Min((limit - anchor.x) / (wide + 10f), (anchor.y - floor) / (anchor.y - lowest + 10f))
                    : Mathf.Min((limit - anchor.x) / wide, 1f + (lowest - floor) / high);
        }

        /// <summary>
        /// The panel's local position as it would be at its home anchored position.
        /// </summary>
        private static Vector3 Home(RectTransform panel, Vector2 home) =>
            panel.localPosition + (Vector3)(home - panel.anchoredPosition);

        /// <summary>Bounds of a rect in another transform's local space.</summary>
        private Rect Bounds(RectTransform rect, Transform space)
        {
            // A missing or destroyed rect yields default, a zero-size rect at the origin.
            if (!rect) return default;
            rect.GetWorldCorners(corners);
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            foreach (var corner in corners)
            {
                // Taking the min and max over the four corners gives an axis-aligned box even when
                // the rect is rotated or scaled relative to space.
                var local = (Vector2)space.InverseTransformPoint(corner);
                min = Vector2.Min(min, local);
                max = Vector2.Max(max, local);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }
}
