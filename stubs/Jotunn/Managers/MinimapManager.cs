// Working replacement of Jotunn's MinimapManager: named overlay textures laid over the game's large map, each with a toggle.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class MinimapManager
    {
        /// <summary>Width and height of an overlay texture, in pixels.</summary>
        private const int OverlaySize = 1024;

        private static MinimapManager instance;
        private readonly Dictionary<string, MapOverlay> overlays = new Dictionary<string, MapOverlay>();
        private GameObject OverlayPanel;
        private Minimap map;

        public static MinimapManager Instance => instance ??= new MinimapManager();

        public List<string> GetOverlayNames() => overlays.Keys.ToList();

        /// <summary>
        /// The named overlay; when there is none, a new one is created, or with
        /// removeIfNotFound nothing is created and null is returned.
        /// </summary>
        public MapOverlay GetMapOverlay(string name, bool removeIfNotFound = false)
        {
            if (overlays.TryGetValue(name, out var overlay))
            {
                return overlay;
            }
            if (removeIfNotFound)
            {
                return null;
            }
            if (OverlayPanel is null || !ReferenceEquals(map, Minimap.instance))
            {
                Minimap_Start();
            }
            overlay = new MapOverlay(name, OverlayPanel.transform);
            overlays[name] = overlay;
            return overlay;
        }

        /// <summary>The overlay pixel under a world position; the world's centre is the texture's centre.</summary>
        public Vector2 WorldToOverlayCoords(Vector3 input, int textureSize)
        {
            var span = Minimap.instance.m_textureSize * Minimap.instance.m_pixelSize;
            return new Vector2((input.x / span + 0.5f) * textureSize, (input.z / span + 0.5f) * textureSize);
        }

        public bool RemoveMapOverlay(string name)
        {
            if (!overlays.Remove(name, out var overlay))
            {
                return false;
            }
            overlay.Destroy();
            return true;
        }

        /// <summary>Follows the game's map: a new or vanished map drops the overlays of the old one.</summary>
        internal void Update()
        {
            if (map is not null && !ReferenceEquals(map, Minimap.instance))
            {
                Reset();
            }
        }

        internal void Reset()
        {
            foreach (var overlay in overlays.Values)
            {
                overlay.Destroy();
            }
            overlays.Clear();
            if (OverlayPanel != null)
            {
                Object.Destroy(OverlayPanel);
            }
            OverlayPanel = null;
            map = null;
        }

        /// <summary>Builds the overlay panel on the current map's large view.</summary>
        private void Minimap_Start()
        {
            Reset();
            map = Minimap.instance;
            OverlayPanel = new GameObject("JotunnMapOverlays", typeof(RectTransform));
            OverlayPanel.transform.SetParent(map.m_largeRoot ? map.m_largeRoot.transform : map.transform, false);
        }

        /// <summary>Shows each overlay's texture as its Enabled state asks.</summary>
        private IEnumerator DrawOverlay()
        {
            foreach (var overlay in overlays.Values)
            {
                overlay.Draw();
            }
            yield break;
        }

        public abstract class MapOverlayBase
        {
            private readonly Toggle Toggle;
            private bool enabled = true;

            protected MapOverlayBase(string name, Transform panel)
            {
                Toggle = new GameObject(name + " Toggle", typeof(Toggle)).GetComponent<Toggle>();
                Toggle.transform.SetParent(panel, false);
                Toggle.isOn = true;
                Toggle.onValueChanged.AddListener(value => Enabled = value);
            }

            /// <summary>Whether the overlay shows on the map; its toggle follows.</summary>
            public bool Enabled
            {
                get => enabled;
                set
                {
                    enabled = value;
                    if (Toggle != null)
                    {
                        Toggle.SetIsOnWithoutNotify(value);
                    }
                    Draw();
                }
            }

            internal abstract void Draw();

            internal virtual void Destroy()
            {
                if (Toggle != null)
                {
                    Object.Destroy(Toggle.gameObject);
                }
            }
        }

        /// <summary>A texture of OverlaySize pixels square, drawn over the map.</summary>
        public class MapOverlay : MapOverlayBase
        {
            private readonly RawImage image;

            internal MapOverlay(string name, Transform panel) : base(name, panel)
            {
                OverlayTex = new Texture2D(OverlaySize, OverlaySize) { name = name };
                image = new GameObject(name, typeof(RawImage)).GetComponent<RawImage>();
                image.transform.SetParent(panel, false);
                image.texture = OverlayTex;
                Draw();
            }

            public Texture2D OverlayTex { get; }

            internal override void Draw()
            {
                if (image != null)
                {
                    image.gameObject.SetActive(Enabled);
                }
            }

            internal override void Destroy()
            {
                base.Destroy();
                if (image != null)
                {
                    Object.Destroy(image.gameObject);
                }
            }
        }
    }
}
