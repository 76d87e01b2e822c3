using System;
using System.Collections.Generic;
using Ironbound.Configuration;
using Ironbound.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD
{
    // Dresses Valheim's own minimap and omits nothing. The widget, its
    // markers, the wind compass, the biome legend, and the close-map
    // prompt all stay; what changes is that every pixel is drawn in the
    // game's language — a cartographer's square inked with the same rings
    // as the window frame, an N in gold at the top, a hub-candle needle
    // where Valheim's red chevron was, the Cinzel biome under it, and a
    // Keyboard Glass key-cap for M. Vanilla art underneath is switched
    // off: as slots go unused or untested they show as nothing, never as
    // vanilla wearing a costume.
    internal sealed class MinimapSkin : IDisposable
    {
        internal MinimapSkin(InterfaceSettings settings, Theme theme)
        {
            this.settings = settings;
            this.theme = theme;
        }

        // How far the widget's rim floats from the map — and the margins the
        // HUD measures against when it docks around the widget.
        internal static float AboveMap;
        internal static float BelowMap;

        private const float MedallionSize = 34f;
        private const float KeyWidth = 24f;
        private const float KeyHeight = 21f;

        private static readonly string[] StencilProperties =
        {
            "_Stencil", "_StencilComp", "_StencilOp",
            "_StencilReadMask", "_StencilWriteMask", "_ColorMask",
        };

        private readonly InterfaceSettings settings;
        private readonly Theme theme;

        private Minimap minimap;
        private RectTransform front;
        private RectTransform ring;
        private RectTransform wind;
        private RectTransform compass;
        private RectTransform needle;
        private RectTransform keyCap;
        private RectTransform clip;
        private TextMeshProUGUI key;
        private TextMeshProUGUI biome;
        private TMP_Text vanillaBiome;
        private float nextKeyRefresh;

        private readonly List<KeyValuePair<UnityEngine.Object, Action>> undo =
            new List<KeyValuePair<UnityEngine.Object, Action>>();

        private readonly Vector3[] corners = new Vector3[4];
        private readonly List<TextOutline> outlines = new List<TextOutline>();
        private readonly float[] stencil = new float[6];

        /// <summary>
        /// An explicit Ironbound minimap style always applies. Vanilla always disables it, and any
        /// other value follows the HUD style.
        /// </summary>
        private bool Wanted =>
            settings.MinimapStyle.Value is PanelStyle.Ironbound ||
            (settings.MinimapStyle.Value != PanelStyle.Vanilla &&
             settings.Hud.Value is HudStyle.Ironbound);

        // Every frame: follow the widget. A rebuilt widget is a new component, so
        // the dress leaves before it arrives.
        internal void Tick()
        {
            Minimap current = Minimap.instance;
            if (current != minimap)
            {
                // A new Minimap instance means the old one's objects are gone or stale. Undo
                // entries tied to destroyed objects are skipped, and the rim is torn down before
                // the new widget is dressed.
                Dispose();
                minimap = current;
            }
            if (minimap == null || !Wanted) { Dispose(); return; }
            // A null front is the only sign of "not built". Dispose always clears it, so turning
            // the style back on, or a new widget, gets a fresh build.
            if (front == null) Build(minimap);
            // While the small map is hidden, its rects may not be laid out, so measuring would
            // place the rim from stale or zero corners.
            if (!minimap.m_smallRoot.activeInHierarchy) return;
            Place(minimap);
        }

        public void Dispose()
        {
            // Undo actions run newest first, so a step that depends on an earlier one is reversed
            // before that earlier one. An entry whose object has already been destroyed is skipped
            // rather than invoked.
            for (int i = undo.Count - 1; i >= 0; i--)
            {
                if (undo[i].Key) undo[i].Value();
            }
            undo.Clear();
            // The rim is destroyed only after the undo list has run, because the wind marker was
            // moved under it and has to be put back first or it would be destroyed with it.
            if (front) UnityEngine.Object.Destroy(front.gameObject);
            front = null;
            outlines.Clear();
            nextKeyRefresh = 0f;
            // With no rim on screen, the HUD gets zero margins and docks as if the widget were
            // undressed.
            AboveMap = BelowMap = 0f;
        }

        private void Build(Minimap map)
        {
            Transform host = map.m_smallRoot.transform;
            // Frame art is hidden before the mask and rim exist. The mask node and the rim are
            // created afterwards, so this pass can never catch them.
            HideFrameArt(map);
            clip = RoundMask(map);
            HideVanillaBiome(map.m_biomeNameSmall);
            Color mapColor = map.m_mapImageSmall.color;
            // The chart is still the chart; it just reads through the parchment.
            map.m_mapImageSmall.color = Palette.WithAlpha(mapColor, 0.58f);
            RawImage picture = map.m_mapImageSmall;
            // The original colour is captured before it is overwritten, so undoing restores the
            // vanilla tint rather than the faded one.
            undo.Add(new KeyValuePair<UnityEngine.Object, Action>(picture, () => picture.color = mapColor));

            front = Ugui.Node(host, "Ironbound Minimap Rim");
            front.SetAsLastSibling();
            ring = Ugui.Image(front, "Ring", theme.Ring, Color.white).rectTransform;
            ring.anchorMin = ring.anchorMax = ring.pivot = new Vector2(0.5f, 0.5f);

            Image north = Ugui.Image(ring, "North", theme.Diamond, Palette.GoldBright);
            north.rectTransform.anchorMin = north.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            north.rectTransform.sizeDelta = new Vector2(11f, 11f);
            north.rectTransform.anchoredPosition = new Vector2(0f, -6f);
            foreach (var point in new[]
            {
                ("N", 0f, 1f), ("E", 1f, 0f), ("S", 0f, -1f), ("W", -1f, 0f)
            })
            {
                var label = Ugui.Text(ring, point.Item1, point.Item1, theme.Strong, 11f,
                    Palette.GoldBright, TextAlignmentOptions.Center);
                label.rectTransform.anchorMin = label.rectTransform.anchorMax =
                    new Vector2(0.5f + point.Item2 * 0.43f, 0.5f + point.Item3 * 0.43f);
                label.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                label.rectTransform.sizeDelta = new Vector2(18f, 18f);
                outlines.Add(new TextOutline(label));
            }

            wind = Medallion("Wind");
            compass = Medallion("Compass");
            needle = Ugui.Image(compass, "Needle", theme.Diamond, Palette.GoldBright).rectTransform;
            needle.anchorMin = needle.anchorMax = needle.pivot = new Vector2(0.5f, 0.5f);
            needle.sizeDelta = new Vector2(7f, 24f);
            Image hub = Ugui.Image(compass, "Hub", theme.Diamond, Palette.Bone);
            hub.rectTransform.anchorMin = hub.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            hub.rectTransform.sizeDelta = new Vector2(5f, 5f);

            biome = Ugui.Text(front, "Biome", "", theme.Heading, 14f, Palette.Bone,
                TextAlignmentOptions.Center);
            outlines.Add(new TextOutline(biome));

            keyCap = Ugui.Image(front, "Map Key", theme.HudKeySurface, Palette.HudGlass).rectTransform;
            keyCap.anchorMin = keyCap.anchorMax = keyCap.pivot = new Vector2(0.5f, 0.5f);
            keyCap.sizeDelta = new Vector2(KeyWidth, KeyHeight);
            key = Ugui.Stretch(Ugui.Text(keyCap, "Label", "M", theme.Strong, 12f, Palette.Bone,
                TextAlignmentOptions.Center), 1f, 0f, 1f, 0f);
            key.overflowMode = TextOverflowModes.Overflow;
            Ugui.Stretch(Ugui.Image(keyCap, "Edge", theme.HudKeyEdge,
                Palette.WithAlpha(Palette.Bone, 0.45f)), 0f, 0f, 0f, 0f);
            outlines.Add(new TextOutline(key));

            // None of the decoration may block clicks on the map or its pins underneath.
            foreach (Graphic graphic in front.GetComponentsInChildren<Graphic>())
                graphic.raycastTarget = false;

            if (map.m_windMarker)
            {
                RectTransform marker = map.m_windMarker;
                Transform parent = marker.parent;
                int index = marker.GetSiblingIndex();
                Vector3 position = marker.localPosition;
                Vector3 scale = marker.localScale;
                // World position is kept through the reparent, and the marker is snapped to the
                // wind medallion every frame in Place. The parent, sibling index, local position
                // and scale are recorded first so the undo can put it back exactly.
                marker.SetParent(front, true);
                undo.Add(new KeyValuePair<UnityEngine.Object, Action>(marker, () =>
                {
                    // If the original parent was destroyed, the marker stays where it is, and only
                    // its index, position and scale are restored.
                    if (parent) marker.SetParent(parent, true);
                    marker.SetSiblingIndex(index);
                    marker.localPosition = position;
                    marker.localScale = scale;
                }));
            }
        }

        private RectTransform Medallion(string name)
        {
            RectTransform rect = Ugui.Image(front, name, theme.Medallion, Color.white).rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(MedallionSize, MedallionSize);
            return rect;
        }

        // The widget's picture is square and would show its corners past the
        // ring, so it slips inside a circular mask that takes over its place
        // in the layout.
        private RectTransform RoundMask(Minimap map)
        {
            RectTransform picture = map.m_mapImageSmall.rectTransform;
            Transform parent = picture.parent;
            int index = picture.GetSiblingIndex();
            Vector2 anchorMin = picture.anchorMin, anchorMax = picture.anchorMax;
            Vector2 pivot = picture.pivot, position = picture.anchoredPosition, size = picture.sizeDelta;
            Quaternion rotation = picture.localRotation;
            Vector3 scale = picture.localScale;

            RectTransform clip = Ugui.Node(parent, "Ironbound Map Clip");
            // Taking the picture's sibling index keeps the clip at the same draw depth the picture
            // had among its siblings.
            clip.SetSiblingIndex(index);
            clip.anchorMin = anchorMin;
            clip.anchorMax = anchorMax;
            clip.pivot = pivot;
            clip.anchoredPosition = position;
            clip.sizeDelta = size;
            clip.localRotation = rotation;
            clip.localScale = scale;
            Image disc = clip.gameObject.AddComponent<Image>();
            disc.sprite = theme.Disc;
            disc.preserveAspect = true;
            disc.raycastTarget = false;
            clip.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            // The clip copies every layout value the picture had. The picture is then stretched to
            // fill the clip, so it lands in the same place but is cut to a disc.
            picture.SetParent(clip, false);
            picture.anchorMin = Vector2.zero;
            picture.anchorMax = Vector2.one;
            picture.pivot = new Vector2(0.5f, 0.5f);
            picture.anchoredPosition = Vector2.zero;
            picture.sizeDelta = Vector2.zero;
            picture.localRotation = Quaternion.identity;
            picture.localScale = Vector3.one;

            undo.Add(new KeyValuePair<UnityEngine.Object, Action>(picture, () =>
            {
                picture.SetParent(parent, false);
                picture.SetSiblingIndex(index);
                picture.anchorMin = anchorMin;
                picture.anchorMax = anchorMax;
                picture.pivot = pivot;
                picture.anchoredPosition = position;
                picture.sizeDelta = size;
                picture.localRotation = rotation;
                picture.localScale = scale;
                // The clip is destroyed only after the picture has been moved back out. Otherwise
                // the picture would be destroyed along with it.
                if (clip) UnityEngine.Object.Destroy(clip.gameObject);
            }));
            return clip;
        }

        // The masked rendering material is a copy of the picture's material.
        // Keep it in sync with the picture's, while keeping the stencil state
        // the mask supplied.
        private void SyncMapMaterial(Graphic picture)
        {
            Material source = picture.material;
            Material rendered = picture.materialForRendering;
            // Without a mask, materialForRendering is the source material itself, and there is
            // nothing to sync.
            if (!source || !rendered || rendered == source) return;

            for (int i = 0; i < StencilProperties.Length; i++)
            {
                // The stencil values are read before the copy, because CopyPropertiesFromMaterial
                // would overwrite the mask's stencil setup and the map would stop being clipped.
                stencil[i] = rendered.HasProperty(StencilProperties[i])
                    ? rendered.GetFloat(StencilProperties[i])
                    : 0f;
            }

            rendered.CopyPropertiesFromMaterial(source);
            for (int i = 0; i < StencilProperties.Length; i++)
            {
                if (rendered.HasProperty(StencilProperties[i]))
                    rendered.SetFloat(StencilProperties[i], stencil[i]);
            }
        }

        // Everything drawn under the picture and the markers is frame art: the
        // parchment square, its ring, the filigree corners, the biome legend's
        // scroll band. The picture, the markers, masks and our own graphics
        // are kept; every other enabled image under the small root is hidden.
        private void HideFrameArt(Minimap map)
        {
            HashSet<Transform> keep = new HashSet<Transform>();
            foreach (Component c in new Component[]
                { map.m_mapImageSmall, map.m_pinRootSmall, map.m_pinNameRootSmall,
                  map.m_smallMarker, map.m_smallShipMarker, map.m_windMarker,
                  map.m_biomeNameSmall })
            {
                if (c) keep.Add(c.transform);
            }
            foreach (Image image in map.m_smallRoot.GetComponentsInChildren<Image>(true))
            {
                // Masks are left enabled because disabling one would unclip its children. Images
                // that are already disabled are skipped, so undo never switches on something
                // vanilla had off.
                if (!image.enabled || image.GetComponent<Mask>() || Kept(image.transform, keep)) continue;
                Image target = image;
                target.enabled = false;
                undo.Add(new KeyValuePair<UnityEngine.Object, Action>(target, () => target.enabled = true));
            }
        }

        private static bool Kept(Transform t, HashSet<Transform> keep)
        {
            for (Transform c = t; c != null; c = c.parent)
            {
                // A whole subtree is kept if any ancestor is in the keep set or carries the
                // "Ironbound" name prefix. Renaming our nodes would expose them to hiding.
                if (keep.Contains(c) || c.name.StartsWith("Ironbound", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private void HideVanillaBiome(TMP_Text text)
        {
            vanillaBiome = text;
            if (!text) return;
            // A CanvasGroup added here is removed on undo, while one vanilla already owned only
            // gets its alpha back. The vanilla text keeps updating invisibly and is mirrored into
            // the styled label.
            bool added = !text.TryGetComponent(out CanvasGroup group);
            if (added) group = text.gameObject.AddComponent<CanvasGroup>();
            float alpha = group.alpha;
            group.alpha = 0f;
            undo.Add(new KeyValuePair<UnityEngine.Object, Action>(text, () =>
            {
                // DestroyImmediate removes the group at once, so a rebuild in the same frame can
                // add a fresh one without hitting this one while it is pending destruction.
                if (added) UnityEngine.Object.DestroyImmediate(group);
                else group.alpha = alpha;
            }));
        }

        // Measured, not assumed: the panel is a different size in every
        // resolution, and the medallions belong out past the same ring
        // the vanilla chevron sat outside.
        private void Place(Minimap map)
        {
            (clip ? clip : map.m_mapImageSmall.rectTransform).GetWorldCorners(corners);
            var parent = (RectTransform)front.parent;
            // The mask's own bounds are the widget's centre; the smaller of
            // its sides is the circle's diameter.
            Vector2 low = parent.InverseTransformPoint(corners[0]);
            Vector2 high = parent.InverseTransformPoint(corners[2]);
            Vector2 centre = (low + high) / 2f;
            // For example, a 200 × 180 mask gives a radius of 90, because the disc sprite keeps
            // its aspect and fits the shorter side.
            float radius = Mathf.Min(high.x - low.x, high.y - low.y) / 2f;

            front.anchorMin = front.anchorMax = front.pivot = new Vector2(0.5f, 0.5f);
            front.sizeDelta = Vector2.zero;
            // front is anchored at the parent's centre, so its offset is the measured centre
            // relative to the parent rect's centre.
            Vector2 local = centre - parent.rect.center;
            // The anchored position is written only when it has moved more than 0.1 units, which
            // avoids dirtying the layout every frame.
            if ((front.anchoredPosition - local).sqrMagnitude > 0.01f)
                front.anchoredPosition = local;

            // The ring is scaled so the map disc fills 116 of its 128 units. For a radius of 90,
            // band ≈ 99.3, the ring is about 198.6 across and sits about 9.3 out from the map.
            float band = radius * 128f / 116f;
            ring.sizeDelta = new Vector2(band * 2f, band * 2f);
            float reach = band * 0.65f;
            // Both medallions sit 18 below the ring's bottom edge and 65% of the ring's radius to
            // either side, with the key-cap centred between them.
            wind.anchoredPosition = new Vector2(-reach, -band - 18f);
            compass.anchoredPosition = new Vector2(reach, -band - 18f);
            keyCap.anchoredPosition = new Vector2(0f, -band - 4f - KeyHeight / 2f);
            // Where the rim floats, measured up and down from the map: the
            // ring's margin above, and below it the ring's margin plus a
            // medallion and a small gap.
            AboveMap = band - radius;
            BelowMap = band - radius + MedallionSize + 4f;

            SyncMapMaterial(map.m_mapImageSmall);

            Camera camera = Utils.GetMainCamera();
            if (camera)
            {
                // The needle turns with the camera's heading, about the z axis of the UI plane.
                needle.localEulerAngles =
                    new Vector3(0f, 0f, camera.transform.eulerAngles.y);
            }

            // Valheim turns the wind marker; it sits in our medallion.
            if (map.m_windMarker)
                map.m_windMarker.position = wind.position;

            string name = vanillaBiome ? vanillaBiome.text : "";
            if (biome.text != name) biome.text = name;
            Ugui.At(biome, -radius, radius - 30, radius * 2, 22);

            // Rebinding is rare, so the key label is looked up once per unscaled second, and it
            // keeps updating while the game is paused.
            if (Time.unscaledTime >= nextKeyRefresh)
            {
                nextKeyRefresh = Time.unscaledTime + 1f;
                string bound = ZInput.instance != null
                    ? ZInput.instance.GetBoundKeyString("Map", true) : "";
                if (!string.IsNullOrEmpty(bound) && Localization.instance != null)
                    bound = Localization.instance.Localize(bound);
                // With no binding found, or no input system, the cap falls back to showing "M".
                key.text = string.IsNullOrEmpty(bound) ? "M" : bound.ToUpperInvariant();
            }
            foreach (TextOutline outline in outlines) outline.Sync();
        }
    }
}
