// Stand-in for uGUI's graphics: Graphic, MaskableGraphic, Image, RawImage, Mask, RectMask2D, VertexHelper and ICanvasRaycastFilter. Meshes are built, never drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    /// <summary>Lets a component refuse pointer events at some points of its rectangle.</summary>
    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    /// <summary>The vertices and triangles a graphic builds in OnPopulateMesh.</summary>
    public class VertexHelper
    {
        internal readonly List<Vector3> positions = new List<Vector3>();
        internal readonly List<Color32> colors = new List<Color32>();
        internal readonly List<int> indices = new List<int>();

        public int currentVertCount => positions.Count;

        public void Clear()
        {
            positions.Clear();
            colors.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            positions.Add(position);
            colors.Add(color);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }
    }

    /// <summary>Something drawn on a canvas. Changes mark its mesh dirty; the next canvas update rebuilds it through OnPopulateMesh.</summary>
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        private static readonly List<Graphic> enabledGraphics = new List<Graphic>();
        private Color colorValue = Color.white;
        private Material materialValue;
        private bool dirty = true;
        private Vector2 builtSize;

        private static Material defaultMaterial;

        private static Material DefaultMaterial => defaultMaterial ? defaultMaterial : defaultMaterial = new Material(Shader.Find("UI/Default"));

        public Color color
        {
            get => colorValue;
            set
            {
                // Components are compared exactly, so a fade's last small step to zero is kept.
                if (colorValue.Equals(value)) return;
                colorValue = value;
                SetVerticesDirty();
            }
        }

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => go != null ? go.EnsureRectTransform() : null;

        public Canvas canvas => transform.GetComponentInParentAny<Canvas>();

        public virtual Material material
        {
            get => materialValue != null ? materialValue : DefaultMaterial;
            set => materialValue = value;
        }

        public virtual Material materialForRendering => material;

        public virtual void SetVerticesDirty() => dirty = true;

        public virtual void SetAllDirty() => SetVerticesDirty();

        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { }

        /// <summary>The default mesh: one quad over the rectangle in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector4.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector4.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector4.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, Vector4.zero);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>Whether a point hits this graphic: inside its rectangle and accepted by every raycast filter on it and its parents.</summary>
        internal static bool Accepts(GameObject target, Vector2 screenPoint)
        {
            for (var t = target.transform; t != null; t = t.parent)
            {
                foreach (var filter in t.gameObject.GetComponents<ICanvasRaycastFilter>())
                {
                    if (filter is Behaviour b && !b.isActiveAndEnabled) continue;
                    if (!filter.IsRaycastLocationValid(screenPoint, null)) return false;
                }
            }
            return true;
        }

        internal override void OnEngineEnable()
        {
            enabledGraphics.Add(this);
            dirty = true;
        }

        internal override void OnEngineDisable() => enabledGraphics.Remove(this);

        internal override void OnEngineDestroy() => enabledGraphics.Remove(this);

        /// <summary>Rebuilds the mesh of each live graphic that is dirty or whose size changed.</summary>
        internal static void RebuildDirty()
        {
            foreach (var graphic in enabledGraphics.ToArray())
            {
                if (!graphic || !graphic.isActiveAndEnabled) continue;
                var size = graphic.rectTransform.rect.size;
                if (!graphic.dirty && size == graphic.builtSize) continue;
                graphic.dirty = false;
                graphic.builtSize = size;
                var vh = new VertexHelper();
                try
                {
                    graphic.OnPopulateMesh(vh);
                }
                catch (Exception error)
                {
                    Debug.LogException(error);
                }
            }
        }

        internal static void Reset() => enabledGraphics.Clear();
    }

    /// <summary>A graphic that masks can clip.</summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>Shows a sprite: simple, nine-sliced, tiled, or filled up to fillAmount.</summary>
    public class Image : MaskableGraphic, ILayoutSource
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled,
        }

        public enum FillMethod
        {
            Horizontal,
            Vertical,
            Radial90,
            Radial180,
            Radial360,
        }

        public enum Origin360
        {
            Bottom,
            Right,
            Top,
            Left,
        }

        private Sprite spriteValue, overrideValue;
        private Type typeValue;
        private float fill = 1f;

        public Sprite sprite
        {
            get => spriteValue;
            set
            {
                if (ReferenceEquals(spriteValue, value)) return;
                spriteValue = value;
                SetAllDirty();
            }
        }

        /// <summary>Shown instead of sprite while set, as transitions do.</summary>
        public Sprite overrideSprite
        {
            get => overrideValue != null ? overrideValue : spriteValue;
            set
            {
                overrideValue = value;
                SetAllDirty();
            }
        }

        public Type type { get => typeValue; set { typeValue = value; SetVerticesDirty(); } }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => fill; set { fill = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        /// <summary>Screen units per sprite pixel: the sprite's pixels per unit over the canvas's reference.</summary>
        private float PixelsPerUnit
        {
            get
            {
                var s = overrideSprite;
                float reference = canvas != null ? canvas.referencePixelsPerUnit : 100f;
                return (s != null ? s.pixelsPerUnit : 100f) / reference * pixelsPerUnitMultiplier;
            }
        }

        int ILayoutSource.Priority => 0;

        float ILayoutSource.Min(int axis) => 0f;

        /// <summary>The sprite's size for simple and filled images, its border for sliced and tiled ones.</summary>
        float ILayoutSource.Preferred(int axis)
        {
            var s = overrideSprite;
            if (s == null) return 0f;
            if (typeValue == Type.Sliced || typeValue == Type.Tiled) return (axis == 0 ? s.border.x + s.border.z : s.border.y + s.border.w) / PixelsPerUnit;
            return (axis == 0 ? s.rect.width : s.rect.height) / PixelsPerUnit;
        }

        float ILayoutSource.Flexible(int axis) => -1f;
    }

    /// <summary>Shows a texture.</summary>
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    /// <summary>Clips its children to its graphic; points outside its rectangle take no pointer events.</summary>
    public class Mask : EventSystems.UIBehaviour, ICanvasRaycastFilter
    {
        public bool showMaskGraphic { get; set; } = true;

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) =>
            !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, sp, eventCamera);
    }

    /// <summary>Clips its children to its rectangle; points outside it take no pointer events.</summary>
    public class RectMask2D : EventSystems.UIBehaviour, ICanvasRaycastFilter
    {
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) =>
            !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, sp, eventCamera);
    }
}
