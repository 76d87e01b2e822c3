// Stand-in for uGUI's auto layout: horizontal and vertical layout groups, ContentSizeFitter, LayoutElement, LayoutRebuilder and LayoutUtility.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }
}

namespace UnityEngine.UI
{
    /// <summary>Something that reports layout sizes per axis (0 horizontal, 1 vertical); a negative value means none.</summary>
    internal interface ILayoutSource
    {
        int Priority { get; }
        float Min(int axis);
        float Preferred(int axis);
        float Flexible(int axis);
    }

    /// <summary>Overrides the layout sizes of its object; -1 leaves a size to the other components.</summary>
    public class LayoutElement : EventSystems.UIBehaviour, ILayoutSource
    {
        /// <summary>
        /// In this stub ignoreLayout, flexibleWidth, flexibleHeight and layoutPriority have no
        /// setter, so they always stay false, -1, -1 and 1. In uGUI all four can be set. So here a
        /// LayoutElement can never take its object out of layout, never give a flexible size, and
        /// never change its priority.
        /// </summary>
        public bool ignoreLayout { get; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; } = -1f;
        public float flexibleHeight { get; } = -1f;
        public int layoutPriority { get; } = 1;

        int ILayoutSource.Priority => layoutPriority;
        float ILayoutSource.Min(int axis) => axis == 0 ? minWidth : minHeight;
        float ILayoutSource.Preferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;
        float ILayoutSource.Flexible(int axis) => axis == 0 ? flexibleWidth : flexibleHeight;
    }

    /// <summary>Sizes and places its active children; its own sizes are worked out from theirs.</summary>
    public abstract class LayoutGroup : EventSystems.UIBehaviour, ILayoutSource
    {
        internal readonly float[] totalMin = new float[2], totalPreferred = new float[2], totalFlexible = new float[2];

        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }

        internal RectTransform Rect => (RectTransform)transform;

        /// <summary>The active children that take part in layout.</summary>
        internal List<RectTransform> LayoutChildren()
        {
            var list = new List<RectTransform>();
            foreach (var child in Rect.children)
            {
                if (!(child is RectTransform rect) || !child.gameObject.activeInHierarchy) continue;
                var element = child.gameObject.GetComponent<LayoutElement>();
                if (element != null && element.isActiveAndEnabled && element.ignoreLayout) continue;
                list.Add(rect);
            }
            return list;
        }

        internal abstract void CalculateAxis(int axis);

        internal abstract void SetChildren(int axis);

        int ILayoutSource.Priority => 0;
        float ILayoutSource.Min(int axis) => totalMin[axis];
        float ILayoutSource.Preferred(int axis) => totalPreferred[axis];
        float ILayoutSource.Flexible(int axis) => totalFlexible[axis];

        internal float Alignment(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        internal float PaddingTotal(int axis) => axis == 0 ? padding.horizontal : padding.vertical;

        internal float PaddingStart(int axis) => axis == 0 ? padding.left : padding.top;

        /// <summary>Where children start on an axis when they need requiredSpace and alignment spends the rest.</summary>
        internal float StartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float available = axis == 0 ? Rect.rect.width : Rect.rect.height;
            float surplus = available - (requiredSpaceWithoutPadding + PaddingTotal(axis));
            return PaddingStart(axis) + surplus * Alignment(axis);
        }

        /// <summary>Places a child from the left or top edge; a negative size keeps its own.</summary>
        internal static void Place(RectTransform child, int axis, float position, float size)
        {
            if (size < 0f) size = axis == 0 ? child.sizeDelta.x : child.sizeDelta.y;
            child.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, position, size);
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        internal abstract bool IsVertical { get; }

        private bool Control(int axis) => axis == 0 ? childControlWidth : childControlHeight;

        private bool Expand(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;

        private void ChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            if (!Control(axis))
            {
                min = preferred = axis == 0 ? child.sizeDelta.x : child.sizeDelta.y;
                flexible = 0f;
            }
            else
            {
                min = child.layoutMin[axis];
                preferred = child.layoutPreferred[axis];
                flexible = child.layoutFlexible[axis];
            }
            if (Expand(axis)) flexible = Math.Max(flexible, 1f);
        }

        internal override void CalculateAxis(int axis)
        {
            float combinedPadding = PaddingTotal(axis);
            float min = combinedPadding, preferred = combinedPadding, flexible = 0f;
            bool across = IsVertical ^ (axis == 1);
            var children = LayoutChildren();
            foreach (var child in children)
            {
                ChildSizes(child, axis, out var cMin, out var cPreferred, out var cFlexible);
                if (across)
                {
                    min = Math.Max(cMin + combinedPadding, min);
                    preferred = Math.Max(cPreferred + combinedPadding, preferred);
                    flexible = Math.Max(cFlexible, flexible);
                }
                else
                {
                    min += cMin + spacing;
                    preferred += cPreferred + spacing;
                    flexible += cFlexible;
                }
            }
            if (!across && children.Count > 0)
            {
                min -= spacing;
                preferred -= spacing;
            }
            totalMin[axis] = min;
            totalPreferred[axis] = Math.Max(min, preferred);
            totalFlexible[axis] = flexible;
        }

        internal override void SetChildren(int axis)
        {
            float size = axis == 0 ? Rect.rect.width : Rect.rect.height;
            bool control = Control(axis);
            float alignment = Alignment(axis);
            bool across = IsVertical ^ (axis == 1);
            var children = LayoutChildren();
            if (across)
            {
                float inner = size - PaddingTotal(axis);
                foreach (var child in children)
                {
                    ChildSizes(child, axis, out var min, out var preferred, out var flexible);
                    float required = Mathf.Clamp(inner, min, flexible > 0f ? size : preferred);
                    float start = StartOffset(axis, required);
                    if (control) Place(child, axis, start, required);
                    else Place(child, axis, start + (required - (axis == 0 ? child.sizeDelta.x : child.sizeDelta.y)) * alignment, -1f);
                }
                return;
            }
            float position = PaddingStart(axis);
            float multiplier = 0f;
            float surplus = size - totalPreferred[axis];
            if (surplus > 0f)
            {
                if (totalFlexible[axis] == 0f) position = StartOffset(axis, totalPreferred[axis] - PaddingTotal(axis));
                else multiplier = surplus / totalFlexible[axis];
            }
            float lerp = 0f;
            if (totalMin[axis] != totalPreferred[axis]) lerp = Mathf.Clamp01((size - totalMin[axis]) / (totalPreferred[axis] - totalMin[axis]));
            foreach (var child in children)
            {
                ChildSizes(child, axis, out var min, out var preferred, out var flexible);
                float childSize = min + (preferred - min) * lerp + flexible * multiplier;
                if (control) Place(child, axis, position, childSize);
                else Place(child, axis, position + (childSize - (axis == 0 ? child.sizeDelta.x : child.sizeDelta.y)) * alignment, -1f);
                position += childSize + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => false;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => true;
    }

    /// <summary>Sizes its own rectangle to its layout sizes.</summary>
    public class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize,
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        internal void Fit(int axis)
        {
            var rect = (RectTransform)transform;
            var fit = axis == 0 ? horizontalFit : verticalFit;
            if (fit == FitMode.Unconstrained) return;
            LayoutEngine.Calculate(rect, axis);
            float size = fit == FitMode.MinSize ? rect.layoutMin[axis] : rect.layoutPreferred[axis];
            rect.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Lays out the rectangle and everything under it now.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot != null) LayoutEngine.Apply(layoutRoot);
        }
    }

    public static class LayoutUtility
    {
        /// <summary>The width layout would give the rectangle, from its layout components (and its group's children).</summary>
        public static float GetPreferredWidth(RectTransform rect)
        {
            LayoutEngine.Calculate(rect, 0);
            return rect.layoutPreferred[0];
        }
    }

    /// <summary>
    /// The layout pass: per axis, horizontal first, sizes are worked out from the children up, then
    /// fitters and groups set sizes and places from the root down.
    /// </summary>
    internal static class LayoutEngine
    {
        /// <summary>Works out the rectangle's min, preferred and flexible sizes on the axis (its group's children first).</summary>
        internal static void Calculate(RectTransform rect, int axis)
        {
            var go = rect.gameObject;
            var group = go.GetComponent<LayoutGroup>();
            if (group != null && group.isActiveAndEnabled)
            {
                foreach (var child in group.LayoutChildren()) Calculate(child, axis);
                group.CalculateAxis(axis);
            }
            float min = 0f, preferred = 0f, flexible = 0f;
            int minPriority = int.MinValue, preferredPriority = int.MinValue, flexiblePriority = int.MinValue;
            foreach (var source in go.GetComponents<ILayoutSource>())
            {
                if (source is Behaviour b && !b.isActiveAndEnabled) continue;
                Pick(source.Min(axis), source.Priority, ref min, ref minPriority);
                Pick(source.Preferred(axis), source.Priority, ref preferred, ref preferredPriority);
                Pick(source.Flexible(axis), source.Priority, ref flexible, ref flexiblePriority);
            }
            rect.layoutMin[axis] = min;
            rect.layoutPreferred[axis] = Math.Max(min, preferred);
            rect.layoutFlexible[axis] = flexible;
        }

        /// <summary>The highest priority that gives a value wins; among equals, the largest value.</summary>
        private static void Pick(float value, int priority, ref float best, ref int bestPriority)
        {
            if (value < 0f) return;
            if (priority > bestPriority)
            {
                best = value;
                bestPriority = priority;
            }
            else if (priority == bestPriority && value > best)
            {
                best = value;
            }
        }

        /// <summary>Lays out the tree under root on both axes.</summary>
        internal static void Apply(Transform root)
        {
            // Canvas.Update calls this for every active root object on each canvas update, so any
            // tree with a group or fitter is laid out again whether or not anything in it changed.
            // uGUI instead only rebuilds layout for rectangles that have been marked for rebuild.
            if (!Has(root)) return;
            Set(root, 0);
            Set(root, 1);
        }

        private static void Set(Transform t, int axis)
        {
            if (!t.gameObject.activeInHierarchy) return;
            if (t is RectTransform rect)
            {
                foreach (var fitter in t.gameObject.GetComponents<ContentSizeFitter>())
                {
                    if (fitter.isActiveAndEnabled) fitter.Fit(axis);
                }
                var group = t.gameObject.GetComponent<LayoutGroup>();
                if (group != null && group.isActiveAndEnabled)
                {
                    Calculate(rect, axis);
                    group.SetChildren(axis);
                }
            }
            foreach (var child in t.children.ToArray()) Set(child, axis);
        }

        /// <summary>Whether the tree holds any layout group or fitter, so trees without layout are skipped.</summary>
        private static bool Has(Transform t)
        {
            if (t.go == null) return false;
            foreach (var c in t.go.components)
            {
                if (c is LayoutGroup || c is ContentSizeFitter) return true;
            }
            foreach (var child in t.children)
            {
                if (Has(child)) return true;
            }
            return false;
        }
    }
}
