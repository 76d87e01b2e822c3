// Stand-in for UnityEngine's graphics objects: textures (pixels kept), sprites, materials, shaders, meshes, renderers, cameras, lights and GUI.Box. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        Default = 7,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce,
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight,
    }

    public class Texture : Object
    {
        internal int w, h;

        public virtual int width => w;
        public virtual int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>Whether the pixels can be read back; textures made from code are readable until made unreadable by Apply.</summary>
        public virtual bool isReadable => false;
    }

    /// <summary>A texture whose pixels are kept in memory, so what is written reads back.</summary>
    public class Texture2D : Texture
    {
        private Color[] pixelData;
        private bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// textureFormat and mipChain are ignored, and sizes below one become one, while Unity
        /// keeps the format and builds mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = Math.Max(1, width);
            h = Math.Max(1, height);
        }

        /// <summary>Allocated on first use, so large atlases nobody touches cost nothing.</summary>
        private Color[] pixels => pixelData ??= new Color[w * h];

        public override bool isReadable => readable;

        private Color[] Readable()
        {
            if (!readable) throw new UnityException($"Texture '{name}' is not readable.");
            return pixels;
        }

        private int Index(int x, int y)
        {
            x = wrapMode == TextureWrapMode.Repeat ? (x % w + w) % w : Math.Max(0, Math.Min(w - 1, x));
            y = wrapMode == TextureWrapMode.Repeat ? (y % h + h) % h : Math.Max(0, Math.Min(h - 1, y));
            return y * w + x;
        }

        public Color GetPixel(int x, int y) => Readable()[Index(x, y)];

        public void SetPixel(int x, int y, Color color) => Readable()[Index(x, y)] = color;

        /// <summary>The block of pixels, row by row from the bottom.</summary>
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var source = Readable();
            var block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                // Coordinates past the edge wrap or clamp through Index instead of failing,
                // whereas Unity rejects a block that reaches outside the texture.
                for (int col = 0; col < blockWidth; col++) block[row * blockWidth + col] = source[Index(x + col, y + row)];
            }
            return block;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels needs width * height colours.");
            Array.Copy(colors, Readable(), pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 needs width * height colours.");
            var target = Readable();
            for (int i = 0; i < target.Length; i++) target[i] = colors[i];
        }

        public void Apply() => Apply(true, false);

        /// <summary>Uploads the pixels; makeNoLongerReadable drops read access, as the engine does.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // updateMipmaps is ignored and nothing is uploaded; only the readable flag changes,
            // while Unity sends the pixels to the GPU.
            if (makeNoLongerReadable) readable = false;
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// depth and format are dropped, while Unity keeps both on the texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = width;
            h = height;
        }

        public int antiAliasing { get; set; } = 1;

        public static RenderTexture active { get; set; }

        /// <summary>Nothing is allocated; there is no GPU.</summary>
        public bool Create() => true;

        public void Release() { }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    /// <summary>A rectangle of a texture with a nine-slice border, kept as given.</summary>
    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }
        /// <summary>Left, bottom, right, top in pixels.</summary>
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        /// <summary>
        /// pivot, extrude and meshType are dropped, so this sprite has no pivot, while Unity keeps
        /// the pivot and builds the sprite's mesh from meshType and extrude.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pixelsPerUnit = pixelsPerUnit,
                border = border,
            };
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        private Shader() { }

        /// <summary>Every shader name is known; the same name gives the same shader.</summary>
        public static Shader Find(string name)
        {
            // Unity gives null for a name it has no shader for; here any name makes a shader, and
            // a destroyed one is made anew.
            if (!shaders.TryGetValue(name, out var shader) || !shader) shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    /// <summary>A shader with named colour, float and texture properties that read back what was set.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader ? shader.name : "";
        }

        public Material(Material source) : this(source.shader)
        {
            CopyPropertiesFromMaterial(source);
            name = source.name;
        }

        public Shader shader { get; set; }

        /// <summary>
        /// True only for properties set on this material or copied into it, while Unity's
        /// HasProperty asks the shader, so it is true even for properties never set.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);

        public Color GetColor(string name) => properties.TryGetValue(name, out var v) && v is Color c ? c : Color.white;

        public float GetFloat(string name) => properties.TryGetValue(name, out var v) && v is float f ? f : 0f;

        public void SetFloat(string name, float value) => properties[name] = value;

        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (var pair in source.properties) properties[pair.Key] = pair.Value;
        }
    }

    /// <summary>Per-renderer overrides of material properties.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) => values[nameID] = value;
    }

    public struct Matrix4x4
    {
    }

    public struct Bounds
    {
    }

    public sealed class Mesh : Object
    {
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        /// <summary>
        /// Always 0, as this stub has no way to add blend shapes, while Unity counts the mesh's
        /// shapes.
        /// </summary>
        public int blendShapeCount { get; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value != null ? (Material[])value.Clone() : new Material[0]; }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            if (block != null) foreach (var pair in block.values) properties.values[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            if (properties != null) foreach (var pair in properties.values) block.values[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out var w) ? w : 0f;

        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    /// <summary>A camera that projects world points to the screen; Render draws nothing.</summary>
    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var camera in Object.FindObjectsOfType<Camera>()) if (camera.isActiveAndEnabled && camera.tag == "MainCamera") return camera;
                return null;
            }
        }

        /// <summary>
        /// Fixed at 60 with no setter, while Unity's fieldOfView can be set.
        /// </summary>
        public float fieldOfView { get; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;

        /// <summary>Screen pixels from the lower-left corner; z is the distance in front of the camera (negative behind it).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = pixelHeight / 2f, halfWidth = pixelWidth / 2f;
            float scale = orthographic
                ? halfHeight / orthographicSize
                : halfHeight / ((float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f) * (Math.Abs(local.z) > 1e-6f ? local.z : 1e-6f));
            return new Vector3(halfWidth + local.x * scale, halfHeight + local.y * scale, local.z);
        }

        /// <summary>Draws nothing; kept out of line so a hook on it sees every call.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Render() { }
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point,
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft,
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public int cullingMask { get; set; } = -1;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
    }

    /// <summary>Immediate-mode GUI: what GUI.Box draws is recorded for the frame (see EngineHost.GuiBoxes).</summary>
    public static class GUI
    {
        internal static readonly List<(Rect rect, string text)> drawing = new List<(Rect, string)>();

        public static void Box(Rect position, string text) => drawing.Add((position, text));
    }
}
