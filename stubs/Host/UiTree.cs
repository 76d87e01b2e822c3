// Host view of the screen: lists the visible UI objects under the canvases and finds the topmost one by name, path end or label text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// What the player could see: an object counts while it is active, not scaled to nothing and
    /// not under a fully transparent CanvasGroup; a graphic that is off or fully transparent, or
    /// an object that a RectMask2D above clips wholly out of view, is not listed itself, though
    /// its children may be.
    /// </summary>
    public static class UiTree
    {
        /// <summary>
        /// One line per visible object, indented by depth: name, [w x h], "text", sprite=name,
        /// a=alpha (when below 1). Under NAME's topmost match (its first line ends with "at X,Y",
        /// its centre on the screen), or every root canvas and the GUI boxes.
        /// </summary>
        public static string Print(string name)
        {
            var text = new StringBuilder();
            if (name.Length > 0)
            {
                GameObject start = Find(name);
                if (!start) return "no visible UI object " + name;
                Print(start.transform, 0, Alpha(start.transform.parent), Clip(start.transform.parent), text);
                // The named object's place: its centre in screen pixels from the lower-left corner.
                Vector2 centre = Centre(start);
                int end = text.ToString().IndexOf('\n');
                text.Insert(end < 0 ? text.Length : end, string.Format(CultureInfo.InvariantCulture, " at {0:0.#},{1:0.#}", centre.x, centre.y));
            }
            else
            {
                foreach (Canvas canvas in Canvases()) Print(canvas.transform, 0, 1f, null, text);
                // Immediate-mode boxes are drawn over every canvas.
                foreach ((Rect rect, string box) in EngineHost.GuiBoxes)
                {
                    text.Append(string.Format(CultureInfo.InvariantCulture, "GUI.Box [{0:0.#}x{1:0.#}] at {2:0.#},{3:0.#} \"", rect.width, rect.height, rect.x, rect.y))
                        .Append(box.Replace("\n", "\\n")).Append("\"\n");
                }
                if (text.Length == 0) return "no interface";
            }
            return text.ToString().TrimEnd('\n');
        }

        /// <summary>The visible object drawn last (topmost) whose name, path end or label text is the given one.</summary>
        public static GameObject Find(string name)
        {
            GameObject best = null;
            int bestOrder = int.MinValue;
            foreach ((Transform t, int order) in Drawing(false))
            {
                if (order < bestOrder || !Matches(t, name)) continue;
                best = t.gameObject;
                bestOrder = order;
            }
            return best;
        }

        /// <summary>
        /// What a pointer at a screen point reaches, as the event system's raycast finds it: the
        /// topmost graphic there that takes raycasts, whatever its alpha (hit areas are clear).
        /// </summary>
        public static GameObject At(Vector2 point)
        {
            GameObject hit = null;
            int hitOrder = int.MinValue;
            foreach ((Transform t, int order) in Drawing(true))
            {
                Graphic graphic = t.GetComponent<Graphic>();
                if (order < hitOrder || !graphic || !graphic.enabled || !graphic.raycastTarget
                    || !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, point) || !Accepts(t, point)) continue;
                hit = t.gameObject;
                hitOrder = order;
            }
            return hit;
        }

        /// <summary>The screen point at the centre of a UI object.</summary>
        public static Vector2 Centre(GameObject go)
        {
            var rect = (RectTransform)go.transform;
            return rect.TransformPoint(rect.rect.center);
        }

        public static string Path(Transform t) => t.parent ? Path(t.parent) + "/" + t.name : t.name;

        private static bool Matches(Transform t, string name)
        {
            // A path may start anywhere above the object, its root canvas included.
            if (t.name == name || name.Contains('/') && ("/" + Path(t)).EndsWith("/" + name, StringComparison.Ordinal)) return true;
            TMP_Text label = t.GetComponent<TMP_Text>();
            return label && label.enabled && Plain(label.text) == name;
        }

        /// <summary>Active root canvases, lowest sorting order first.</summary>
        private static IEnumerable<Canvas> Canvases()
        {
            return UnityEngine.Object.FindObjectsOfType<Canvas>()
                .Where(c => c.isRootCanvas && c.isActiveAndEnabled)
                .OrderBy(c => c.sortingOrder);
        }

        /// <summary>
        /// Objects in drawing order, each with the sorting order of the canvas it is drawn in:
        /// the visible ones, or for raycasts every shown one under a raycast-blocking group.
        /// </summary>
        private static IEnumerable<(Transform, int)> Drawing(bool raycast)
        {
            foreach (Canvas canvas in Canvases())
            {
                if (raycast && !canvas.GetComponent<GraphicRaycaster>()) continue;
                foreach (var item in Visible(canvas.transform, canvas.sortingOrder, 1f, null, raycast)) yield return item;
            }
        }

        private static IEnumerable<(Transform, int)> Visible(Transform t, int order, float alpha, Rect? clip, bool raycast)
        {
            if (Hidden(t, ref alpha) || raycast && t.GetComponents<CanvasGroup>().Any(g => g.enabled && !g.blocksRaycasts)) yield break;
            Canvas nested = t.GetComponent<Canvas>();
            if (nested && nested.overrideSorting) order = nested.sortingOrder;
            if ((raycast || Drawn(t, alpha)) && !Clipped(t, clip)) yield return (t, order);
            clip = Clip(t, clip);
            for (int i = 0; i < t.childCount; i++)
            {
                foreach (var child in Visible(t.GetChild(i), order, alpha, clip, raycast)) yield return child;
            }
        }

        /// <summary>Whether the raycast filters (masks) on the object and above it let the point through.</summary>
        private static bool Accepts(Transform t, Vector2 point)
        {
            for (; t; t = t.parent)
            {
                foreach (ICanvasRaycastFilter filter in t.GetComponents<ICanvasRaycastFilter>())
                {
                    if ((!(filter is Behaviour b) || b.enabled) && !filter.IsRaycastLocationValid(point, null)) return false;
                }
            }
            return true;
        }

        private static void Print(Transform t, int depth, float alpha, Rect? clip, StringBuilder text)
        {
            if (Hidden(t, ref alpha)) return;
            int next = depth;
            if (Drawn(t, alpha) && !Clipped(t, clip))
            {
                text.Append(' ', depth * 2).Append(t.name);
                if (t is RectTransform rect) text.Append(string.Format(CultureInfo.InvariantCulture, " [{0:0.#}x{1:0.#}]", rect.rect.width, rect.rect.height));
                TMP_Text label = t.GetComponent<TMP_Text>();
                if (label && label.text.Length > 0) text.Append(" \"").Append(label.text.Replace("\n", "\\n")).Append('"');
                Image image = t.GetComponent<Image>();
                if (image && image.sprite && image.sprite.name.Length > 0) text.Append(" sprite=").Append(image.sprite.name);
                RawImage raw = t.GetComponent<RawImage>();
                if (raw && raw.texture && raw.texture.name.Length > 0) text.Append(" texture=").Append(raw.texture.name);
                float shown = alpha * (t.GetComponent<Graphic>() is Graphic g ? g.color.a : 1f);
                if (shown < 0.995f) text.Append(" a=").Append(shown.ToString("0.00", CultureInfo.InvariantCulture));
                text.Append('\n');
                next = depth + 1;
            }
            clip = Clip(t, clip);
            for (int i = 0; i < t.childCount; i++) Print(t.GetChild(i), next, alpha, clip, text);
        }

        /// <summary>The screen area the RectMask2Ds at and above the object leave in view, or null for none.</summary>
        private static Rect? Clip(Transform t)
        {
            Rect? clip = null;
            for (; t; t = t.parent) clip = Clip(t, clip);
            return clip;
        }

        private static Rect? Clip(Transform t, Rect? clip)
        {
            RectMask2D mask = t.GetComponent<RectMask2D>();
            if (!mask || !mask.enabled) return clip;
            Rect area = Area((RectTransform)t);
            return clip is Rect c ? Rect.MinMaxRect(Math.Max(c.xMin, area.xMin), Math.Max(c.yMin, area.yMin), Math.Min(c.xMax, area.xMax), Math.Min(c.yMax, area.yMax)) : area;
        }

        /// <summary>Whether the object's rectangle lies wholly outside the area left in view, as uGUI culls a graphic.</summary>
        private static bool Clipped(Transform t, Rect? clip)
        {
            if (!(clip is Rect c) || !(t is RectTransform rect)) return false;
            Rect area = Area(rect);
            return area.xMax <= c.xMin || area.xMin >= c.xMax || area.yMax <= c.yMin || area.yMin >= c.yMax;
        }

        /// <summary>The object's rectangle on the screen; a text that overflows it shows its whole height, from the edge it is aligned to.</summary>
        private static Rect Area(RectTransform rect)
        {
            Rect area = rect.rect;
            TMP_Text label = rect.GetComponent<TMP_Text>();
            if (label && label.overflowMode == TextOverflowModes.Overflow && label.preferredHeight > area.height)
            {
                float grow = label.preferredHeight - area.height;
                int align = (int)label.alignment;
                area = new Rect(area.x, area.y - ((align & 0x100) != 0 ? grow : (align & 0x400) != 0 ? 0f : grow / 2f), area.width, label.preferredHeight);
            }
            Vector2 a = rect.TransformPoint(area.min), b = rect.TransformPoint(area.max);
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        /// <summary>Inactive, scaled to nothing, or faded out by a CanvasGroup: nothing below shows.</summary>
        private static bool Hidden(Transform t, ref float alpha)
        {
            if (!t.gameObject.activeSelf || t.localScale.x == 0f || t.localScale.y == 0f) return true;
            foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
            {
                if (group.enabled) alpha *= group.alpha;
            }
            return alpha <= 0f;
        }

        /// <summary>Whether the object itself shows: no graphic, or a graphic that is on and not fully transparent.</summary>
        private static bool Drawn(Transform t, float alpha)
        {
            Graphic graphic = t.GetComponent<Graphic>();
            return !graphic || graphic.enabled && graphic.color.a * alpha > 0f;
        }

        private static float Alpha(Transform t)
        {
            float alpha = 1f;
            for (; t; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled) alpha *= group.alpha;
                }
            }
            return alpha;
        }

        private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "").Trim();
    }
}
