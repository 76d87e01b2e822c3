// Stand-in for UnityEngine's Canvas and CanvasGroup and uGUI's CanvasScaler and GraphicRaycaster, with the canvas update the frame loop runs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    /// <summary>A UI root. A screen-space root canvas covers the screen, divided by scaleFactor.</summary>
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        /// <summary>Raised in every canvas update, after layout and before the graphics are rebuilt.</summary>
        public static event WillRenderCanvases willRenderCanvases;

        private float scale = 1f;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public Camera worldCamera { get; }
        public float referencePixelsPerUnit { get; } = 100f;

        /// <summary>Set by a CanvasScaler on the root canvas; nested canvases use their root's.</summary>
        public float scaleFactor
        {
            get => isRootCanvas ? scale : rootCanvas.scaleFactor;
            set => scale = Math.Max(value, 0.0001f);
        }

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParentAny<Canvas>() == null;

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var canvas = t.gameObject.GetComponent<Canvas>();
                    if (canvas != null) root = canvas;
                }
                return root;
            }
        }

        /// <summary>Layout, then willRenderCanvases, then the dirty graphics' meshes, as the engine does before drawing.</summary>
        internal static void Update()
        {
            foreach (var scaler in CanvasScaler.all.ToArray()) scaler.Apply();
            foreach (var root in Registry.live.Values.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && g.activeSelfFlag).ToList())
            {
                LayoutEngine.Apply(root.transform);
            }
            foreach (var scroll in ScrollRect.all.ToArray()) scroll.Refresh();
            willRenderCanvases?.Invoke();
            Graphic.RebuildDirty();
        }

        internal static void Reset() => willRenderCanvases = null;
    }

    /// <summary>Fades and blocks a UI subtree; the groups above an object all apply.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;

        /// <summary>Whether the groups at and above the object let it take pointer events (or, with interaction, be used).</summary>
        internal static bool Allows(GameObject go, bool interaction)
        {
            for (var t = go.transform; t != null; t = t.parent)
            {
                foreach (var group in t.gameObject.GetComponents<CanvasGroup>())
                {
                    if (!group.isActiveAndEnabled) continue;
                    if (!group.blocksRaycasts && !interaction || interaction && !group.interactable) return false;
                }
            }
            return true;
        }
    }

    internal static class ParentSearch
    {
        /// <summary>The first component of T at or above the transform, active or not.</summary>
        internal static T GetComponentInParentAny<T>(this Transform start) where T : Component
        {
            for (var t = start; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Sets its canvas's scaleFactor from the screen size.</summary>
    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize,
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight,
            Expand,
            Shrink,
        }

        internal static readonly List<CanvasScaler> all = new List<CanvasScaler>();
        private ScaleMode mode;
        private Vector2 reference = new Vector2(800f, 600f);
        private ScreenMatchMode match;
        private float matchValue;
        private float constantScale = 1f;

        public ScaleMode uiScaleMode { get => mode; set { mode = value; Apply(); } }
        public Vector2 referenceResolution { get => reference; set { reference = value; Apply(); } }
        public ScreenMatchMode screenMatchMode { get => match; set { match = value; Apply(); } }
        public float matchWidthOrHeight { get => matchValue; set { matchValue = value; Apply(); } }

        internal void Apply()
        {
            var canvas = go != null ? go.GetComponent<Canvas>() : null;
            if (canvas == null || !isActiveAndEnabled) return;
            if (mode != ScaleMode.ScaleWithScreenSize)
            {
                canvas.scaleFactor = constantScale;
                return;
            }
            float w = Screen.width / reference.x, h = Screen.height / reference.y;
            canvas.scaleFactor = match switch
            {
                ScreenMatchMode.Expand => Math.Min(w, h),
                ScreenMatchMode.Shrink => Math.Max(w, h),
                _ => (float)Math.Pow(2, Mathf.Lerp((float)Math.Log(w, 2), (float)Math.Log(h, 2), matchValue)),
            };
        }

        internal override void OnEngineEnable()
        {
            all.Add(this);
            Apply();
        }

        internal override void OnEngineDisable()
        {
            all.Remove(this);
            var canvas = go.GetComponent<Canvas>();
            if (canvas != null) canvas.scaleFactor = 1f;
        }
    }

    /// <summary>Marks a canvas as one whose graphics take pointer events (see EngineHost.Pointer).</summary>
    public class GraphicRaycaster : EventSystems.UIBehaviour
    {
    }
}
