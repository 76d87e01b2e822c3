// Stand-in for UnityEngine's Transform, RectTransform and RectTransformUtility: the hierarchy, local/world placement and the UI rectangle math.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        internal Transform() { }

        /// <summary>
        /// Read-only here: Unity's parent also has a setter, which reparents and keeps the world
        /// placement, and Unity also has a one-argument SetParent; here reparenting goes only
        /// through SetParent(parent, worldPositionStays).
        /// </summary>
        public Transform parent => parentTransform;

        public Transform root
        {
            get
            {
                var t = this;
                while (t.parentTransform != null) t = t.parentTransform;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// Enumerates a copy of the children taken at the start, so children added, removed or
        /// reordered during the loop do not change it; Unity's enumerator reads the live child list
        /// by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        /// <summary>
        /// Moves this object under parent. With worldPositionStays the world position, rotation and
        /// scale are kept; otherwise the local values are. Activation messages follow the change.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform) return;
            for (var p = parent; p != null; p = p.parentTransform)
            {
                if (p == this) return;
            }
            bool wasActive = go != null && go.activeInHierarchy;
            Vector3 worldPosition = default, worldScale = default;
            Quaternion worldRotation = default;
            if (worldPositionStays)
            {
                worldPosition = position;
                worldRotation = rotation;
                worldScale = lossyScale;
            }
            DetachFromParent();
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                var parentScale = parent != null ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(Ratio(worldScale.x, parentScale.x), Ratio(worldScale.y, parentScale.y), Ratio(worldScale.z, parentScale.z));
                rotation = worldRotation;
                position = worldPosition;
            }
            bool nowActive = go != null && go.activeInHierarchy;
            if (wasActive != nowActive) Lifecycle.ActivationChanged(go, nowActive);
        }

        private static float Ratio(float a, float b) => Math.Abs(b) > 1e-9f ? a / b : a;

        internal void DetachFromParent()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        /// <summary>Used when a plain Transform turns into a RectTransform: the new one takes its place.</summary>
        internal void TakePlaceOf(Transform old)
        {
            parentTransform = old.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var child in children) child.parentTransform = this;
            old.children.Clear();
            old.parentTransform = null;
            localPositionValue = old.localPositionValue;
            localRotationValue = old.localRotationValue;
            localScaleValue = old.localScaleValue;
        }

        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Finds a child by name, or a descendant by a path such as "a/b"; inactive children count.</summary>
        public Transform Find(string n)
        {
            var current = this;
            foreach (var part in n.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentTransform)
            {
                if (t == parent) return true;
            }
            return false;
        }

        internal virtual Vector3 GetLocalPosition() => localPositionValue;

        internal virtual void SetLocalPosition(Vector3 value) => localPositionValue = value;

        /// <summary>True for a screen-space root canvas, which the engine keeps over the whole screen.</summary>
        internal virtual bool ScreenRoot(out float scale)
        {
            scale = 1f;
            return false;
        }

        private static Vector3 ScreenCentre => new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);

        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }

        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value; }

        public Vector3 localScale
        {
            get => ScreenRoot(out float s) ? new Vector3(s, s, s) : localScaleValue;
            set => localScaleValue = value;
        }

        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => TransformPoint(Vector3.zero);
            set
            {
                if (ScreenRoot(out _)) return;
                localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value;
            }
        }

        public Quaternion rotation
        {
            get
            {
                if (ScreenRoot(out _)) return Quaternion.identity;
                return parentTransform != null ? parentTransform.rotation * localRotation : localRotation;
            }
            set => localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        /// <summary>
        /// Read-only here; Unity's eulerAngles can also be set.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;

        /// <summary>
        /// Multiplies the scales axis by axis and ignores rotation; Unity derives lossyScale from
        /// the world matrix, so the two differ under a rotated parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => parentTransform != null && !ScreenRoot(out _) ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;

        /// <summary>
        /// Only forward is given; Unity's Transform also has right and up.
        /// </summary>
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp) => rotation = Quaternion.LookRotation(worldPosition - position, worldUp);

        public Vector3 TransformPoint(Vector3 point)
        {
            if (ScreenRoot(out float s)) return ScreenCentre + point * s;
            var local = localPosition + localRotation * Vector3.Scale(localScaleValue, point);
            return parentTransform != null ? parentTransform.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (ScreenRoot(out float s)) return (point - ScreenCentre) / s;
            var local = parentTransform != null ? parentTransform.InverseTransformPoint(point) : point;
            local = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(Ratio(local.x, localScaleValue.x), Ratio(local.y, localScaleValue.y), Ratio(local.z, localScaleValue.z));
        }

        public Vector3 TransformVector(Vector3 vector) => TransformPoint(vector) - TransformPoint(Vector3.zero);

        public Vector3 InverseTransformVector(Vector3 vector) => InverseTransformPoint(vector + position) - InverseTransformPoint(position);

        internal T FindInChildren<T>(bool includeInactive)
        {
            if (go == null || !includeInactive && !go.activeInHierarchy) return default;
            var own = go.GetComponent<T>();
            if (own != null) return own;
            foreach (var child in children)
            {
                var found = child.FindInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        internal T[] FindAllInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (go == null || !includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (var child in children) child.Collect(found, includeInactive);
        }

        internal T FindInParent<T>()
        {
            for (var t = this; t != null; t = t.parentTransform)
            {
                if (!t.go.activeInHierarchy) continue;
                var found = t.go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical,
        }

        public enum Edge
        {
            Left,
            Right,
            Top,
            Bottom,
        }

        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f), anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchoredPositionValue, sizeDeltaValue = new Vector2(100f, 100f);
        private float z;

        /// <summary>Layout sizes worked out by the last layout pass: min, preferred, flexible per axis.</summary>
        internal readonly float[] layoutMin = new float[2], layoutPreferred = new float[2], layoutFlexible = new float[2];

        internal RectTransform() { }

        public Vector2 anchorMin { get => anchorMinValue; set => anchorMinValue = value; }
        public Vector2 anchorMax { get => anchorMaxValue; set => anchorMaxValue = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }
        public Vector2 anchoredPosition { get => anchoredPositionValue; set => anchoredPositionValue = value; }
        public Vector2 sizeDelta { get => sizeDeltaValue; set => sizeDeltaValue = value; }

        /// <summary>The lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPositionValue - Vector2.Scale(sizeDeltaValue, pivotValue);
            set
            {
                var offset = value - offsetMin;
                sizeDeltaValue -= offset;
                anchoredPositionValue += Vector2.Scale(offset, Vector2.one - pivotValue);
            }
        }

        /// <summary>The upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => anchoredPositionValue + Vector2.Scale(sizeDeltaValue, Vector2.one - pivotValue);
            set
            {
                var offset = value - offsetMax;
                sizeDeltaValue += offset;
                anchoredPositionValue += Vector2.Scale(offset, pivotValue);
            }
        }

        private Rect ParentRect() => parentTransform is RectTransform p ? p.rect : default;

        /// <summary>The rectangle in local space around the pivot, worked out from the parent's rectangle, the anchors and sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (ScreenRoot(out float s)) size = new Vector2(Screen.width / s, Screen.height / s);
                else size = Vector2.Scale(ParentRect().size, anchorMaxValue - anchorMinValue) + sizeDeltaValue;
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        internal override bool ScreenRoot(out float scale)
        {
            scale = 1f;
            var canvas = go?.GetComponent<Canvas>();
            if (canvas == null || canvas.renderMode == RenderMode.WorldSpace || !canvas.isRootCanvas) return false;
            scale = canvas.scaleFactor;
            return true;
        }

        internal override Vector3 GetLocalPosition()
        {
            var parentRect = ParentRect();
            var reference = new Vector2(
                parentRect.x + parentRect.width * (anchorMinValue.x + (anchorMaxValue.x - anchorMinValue.x) * pivotValue.x),
                parentRect.y + parentRect.height * (anchorMinValue.y + (anchorMaxValue.y - anchorMinValue.y) * pivotValue.y));
            var p = reference + anchoredPositionValue;
            return new Vector3(p.x, p.y, z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            var current = GetLocalPosition();
            anchoredPositionValue += new Vector2(value.x - current.x, value.y - current.y);
            z = value.z;
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world (screen) space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            float parentSize = i == 0 ? ParentRect().width : ParentRect().height;
            float span = i == 0 ? anchorMaxValue.x - anchorMinValue.x : anchorMaxValue.y - anchorMinValue.y;
            if (i == 0) sizeDeltaValue.x = size - parentSize * span;
            else sizeDeltaValue.y = size - parentSize * span;
        }

        /// <summary>Anchors this side to one parent edge, inset from it, with the given size.</summary>
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            bool vertical = edge == Edge.Top || edge == Edge.Bottom;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            if (!vertical)
            {
                anchorMinValue.x = anchorMaxValue.x = anchor;
                sizeDeltaValue.x = size;
                anchoredPositionValue.x = end ? -inset - size * (1f - pivotValue.x) : inset + size * pivotValue.x;
            }
            else
            {
                anchorMinValue.y = anchorMaxValue.y = anchor;
                sizeDeltaValue.y = size;
                anchoredPositionValue.y = end ? -inset - size * (1f - pivotValue.y) : inset + size * pivotValue.y;
            }
        }
    }

    /// <summary>Screen-space helpers for UI rectangles. Screen points are the overlay canvas's world space.</summary>
    public static class RectTransformUtility
    {
        /// <summary>The screen point in the rectangle's local space; cam is ignored, as for an overlay canvas.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Returns true for every point, and the point is not projected onto the rectangle's
            // plane; Unity returns false when a camera's ray misses that plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            // cam is ignored here too; Unity uses it to cast the screen point for camera and
            // world-space canvases.
            Vector2 local = rect.InverseTransformPoint(screenPoint);
            return rect.rect.Contains(local);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
    }
}
