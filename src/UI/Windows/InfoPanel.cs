/*
 * Hides the inventory's info panel and draws its own header and button bar over it. Tick runs each
 * frame: it rebuilds only when the panel's size or its count of vanilla selectables changes, then
 * Refresh copies each vanilla control's state onto its twin. Every vanilla change is logged as an
 * undo action. Restore replays these actions when the gui instance changes, when the feature is
 * switched off, and on Dispose. Pressing a twin toggles or clicks the vanilla control, so the
 * game's own handlers still do the work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ironbound.HUD;
using Ironbound.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Ironbound.UI.Windows
{
    // Replaces vanilla's info panel with a player-name header and a horizontal
    // menu of buttons, each with an icon and a label.
    internal sealed class InfoPanel : IDisposable
    {
        /// <summary>
        /// Layout metrics: outer padding, height of the name header, and the gap between buttons.
        /// Pad also serves as the label's maximum font size.
        /// </summary>
        const float Pad = 12f;
        const float Header = 46f;
        const float Gap = 8f;

        /// <summary>
        /// Fixed labels keyed by vanilla object name; any other control takes its label from its
        /// tooltip or from its prettified name.
        /// </summary>
        static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            ["Texts"] = "Compendium", ["Skills"] = "Skills", ["Trophies"] = "Trophies",
            ["Achievements"] = "Achievements", ["PVP"] = "PvP"
        };
        /// <summary>
        /// Substrings of object or sprite names that mark an image as a background or effect rather
        /// than a control's icon.
        /// </summary>
        static readonly string[] Decoration = { "glow", "shadow", "highlight", "selected", "bkg", "background", "frame", "circle", "border" };

        readonly InterfaceSettings settings;
        readonly Theme theme;
        /// <summary>
        /// Checked every tick; when false, the panel goes back to vanilla.
        /// </summary>
        readonly Func<bool> wanted;

        InventoryGui gui;
        RectTransform root;
        Image background;
        TextMeshProUGUI title;
        /// <summary>
        /// The size and source count used at the last Build. A mismatch with either triggers a
        /// rebuild.
        /// </summary>
        Vector2 builtSize;
        int builtCount;

        readonly MonochromeIcons icons = new MonochromeIcons();
        /// <summary>
        /// Undo actions are replayed newest first, so a value changed twice returns to the first
        /// value it held.
        /// </summary>
        readonly List<(UnityEngine.Object target, Action restore)> undo = new List<(UnityEngine.Object, Action)>();
        readonly List<(Selectable source, Image fill, Image icon, TMP_Text label, Button button)> buttons =
            new List<(Selectable, Image, Image, TMP_Text, Button)>();

        internal InfoPanel(InterfaceSettings settings, Theme theme, Func<bool> wanted)
        {
            this.settings = settings;
            this.theme = theme;
            this.wanted = wanted;
        }

        internal void Tick()
        {
            var current = InventoryGui.instance;
            // A new InventoryGui instance means the undo log points at the old objects, so it is
            // replayed and cleared before switching.
            if (current != gui)
            {
                Restore();
                gui = current;
            }

            if (!gui) return;
            if (!wanted()) { Restore(); return; }
            if (!(InventoryGui.IsVisible() && Player.m_localPlayer && gui.m_infoPanel)) return;

            var panel = (RectTransform)gui.m_infoPanel;
            if (!panel.gameObject.activeInHierarchy) return;
            var sources = Sources(panel);
            // Rebuilds if our root is gone, or if the panel's size or number of vanilla controls
            // changed.
            if (!root || panel.rect.size != builtSize || sources.Count != builtCount) Build(panel, sources);
            Refresh();
        }

        public void Dispose()
        {
            Restore();
            icons.Dispose();
        }

        void Restore()
        {
            for (var i = undo.Count - 1; i >= 0; i--)
                if (undo[i].target) undo[i].restore();
            undo.Clear();
            foreach (var b in buttons)
                if (b.button) b.button.onClick.RemoveAllListeners();
            // Destroy only takes effect later in the frame. Deactivating first hides the old bar
            // at once and removes its buttons from Sources, which skips inactive objects.
            if (root) { root.gameObject.SetActive(false); Object.Destroy(root.gameObject); }
            root = null;
            buttons.Clear();
        }

        /// <summary>
        /// Skips our own buttons and sorts the vanilla controls left to right, so the twins keep
        /// the vanilla order.
        /// </summary>
        static List<Selectable> Sources(RectTransform panel)
        {
            var ours = panel.Find("Ironbound Info");
            return panel.GetComponentsInChildren<Selectable>(false)
                .Where(s => !ours || !s.transform.IsChildOf(ours))
                .OrderBy(s => s.transform.position.x)
                .ToList();
        }

        void Build(RectTransform panel, List<Selectable> sources)
        {
            // Undoes any earlier hiding first. Otherwise HideVanilla would record alpha 0 from the
            // last build as the original value.
            Restore();
            HideVanilla(panel);
            builtSize = panel.rect.size;
            builtCount = sources.Count;
            var w = builtSize.x;
            var h = builtSize.y;

            root = Ugui.Node(panel, "Ironbound Info");
            Ugui.Stretch(root);
            background = Ugui.Stretch(Ugui.Image(root, "Background", theme.PackSurface, Palette.Hex(0x0c0f11u, settings.InventoryOpacity.Value), true));
            Ugui.Stretch(Ugui.Image(root, "Frame", theme.PackEdge, Palette.Hex(0x3d4541u), false));
            title = Ugui.At(Ugui.Text(root, "Name", "", theme.Heading, 22f, Palette.Bone, TextAlignmentOptions.MidlineLeft), Pad, 8f, w - Pad * 2f, 30f);
            title.richText = false;
            title.enableAutoSizing = true; title.fontSizeMin = 13f; title.fontSizeMax = 22f;
            Ugui.At(Ugui.Image(root, "Divider", theme.White, Palette.Hex(0x303631u), false), Pad, Header, w - Pad * 2f, 1f);

            var count = sources.Count;
            // With no vanilla controls, only the header is drawn.
            if (count == 0) return;
            var barTop = Header + Gap;
            var barHeight = Mathf.Max(1f, h - barTop - Pad);
            // Example: panel 400×120 with 4 controls gives barTop 54 and barHeight 54; slot is
            // (400-24-24)/4 = 88, and icon is min(28, 72, 21.6) = 21.6.
            var slot = Mathf.Max(1f, (w - Pad * 2f - Gap * (count - 1)) / count);
            var icon = Mathf.Max(1f, Mathf.Min(28f, slot - Gap * 2f, barHeight * 0.4f));

            for (var i = 0; i < count; i++)
            {
                var source = sources[i];
                var button = Ugui.Button(root, source.name, theme.PackPill, theme.PackPill, () => Press(source));
                Ugui.At(button, Pad + (slot + Gap) * i, barTop, slot, barHeight);
                button.transition = Selectable.Transition.ColorTint;
                var colors = button.colors;
                colors.normalColor = Palette.Hex(0x141a1bu); colors.highlightedColor = colors.selectedColor = Palette.Hex(0x29291fu);
                colors.pressedColor = Palette.Hex(0x493d25u); colors.disabledColor = Palette.Hex(0x101314u);
                colors.colorMultiplier = 1f; colors.fadeDuration = 0.08f;
                button.colors = colors;

                var fill = Ugui.Stretch(Ugui.Image(button.transform, "Edge", theme.PackPillEdge, Palette.Hex(0x303631u), false));
                // Centers the icon plus a 24-unit label block. In the example, (54-21.6-24)/2 =
                // 4.2, so the label starts at 4.2+21.6+6 = 31.8.
                var topGap = Mathf.Max(4f, (barHeight - icon - 24f) / 2f);
                var label = Ugui.At(Ugui.Text(button.transform, "Label", Label(source), theme.Strong, Pad, Palette.Bone, TextAlignmentOptions.Midline), 4f, topGap + icon + 6f, slot - 8f, 18f);
                label.enableAutoSizing = true; label.fontSizeMin = 9f; label.fontSizeMax = Pad;
                var square = icons.Get(Glyph(source)) ?? theme.Diamond;
                var image = Ugui.At(Ugui.Image(button.transform, "Icon", square, Palette.Bone, false), (slot - icon) / 2f, topGap, icon, icon);
                image.preserveAspect = true;
                // Copies the vanilla tooltip's prefab, text and topic, so hovering the twin shows
                // the same tip.
                var tip = source.GetComponent<UITooltip>();
                if (tip is object)
                {
                    var copy = button.gameObject.AddComponent<UITooltip>();
                    copy.m_tooltipPrefab = tip.m_tooltipPrefab; copy.m_text = tip.m_text; copy.m_topic = tip.m_topic;
                }
                buttons.Add((source, fill, image, label, button));
            }
        }

        /// <summary>
        /// Icon search order: first an image named like an icon, then the last non-decorative image
        /// that is not the target graphic, then any non-decorative image. Images without a sprite
        /// are filtered out first, because Decorative reads the sprite's name.
        /// </summary>
        static Sprite Glyph(Selectable source)
        {
            var images = source.GetComponentsInChildren<Image>(false).Where(i => i.sprite).ToList();
            var graphic = images.FirstOrDefault(i => i.name.ToLowerInvariant().Contains("icon") && !Decorative(i))
                ?? images.LastOrDefault(i => i != source.targetGraphic && !Decorative(i))
                ?? images.LastOrDefault(i => !Decorative(i));
            return graphic ? graphic.sprite : null;
        }

        static string Label(Selectable source)
        {
            // A fixed name wins; otherwise the tooltip text is localized when a localizer exists;
            // otherwise the object name is prettified.
            if (Names.TryGetValue(source.name, out var n)) return n;
            var tip = source.GetComponent<UITooltip>();
            var text = tip?.m_text ?? "";
            return text.Length > 0 && Localization.instance != null ? Localization.instance.Localize(text) : ConfigControls.Pretty(source.name);
        }

        static void Press(Selectable source)
        {
            if (!source || !source.IsInteractable()) return;
            // Toggles are flipped rather than clicked, so their own value-changed handling runs.
            if (source is Toggle toggle) { toggle.isOn = !toggle.isOn; return; }
            if (source is Button button) button.onClick.Invoke();
        }

        void Refresh()
        {
            // Reapplied every tick, so changes to the opacity setting show without a rebuild.
            background.color = Palette.Hex(0x0c0f11u, settings.InventoryOpacity.Value);
            var player = Game.instance ? Game.instance.GetPlayerProfile().GetName() : "";
            // Assigned only when the player name differs, so the text is not reset every frame.
            if (title.text != player) title.text = player;
            foreach (var b in buttons)
            {
                if (!b.source) continue;
                var enabled = b.source.IsInteractable();
                // An on toggle is drawn gold; otherwise the colour follows interactability, bone
                // when enabled and dim when not.
                var active = b.source is Toggle toggle && toggle.isOn;
                b.button.interactable = enabled;
                b.fill.color = active ? Palette.Gold : Palette.Hex(0x303631u);
                b.label.color = active ? Palette.Gold : enabled ? Palette.Bone : Palette.Dim;
                b.icon.color = active ? Palette.Gold : enabled ? Palette.Bone : Palette.Dim;
            }
        }

        void HideVanilla(RectTransform panel)
        {
            // The panel's own backdrop is disabled. Its children are faded with a CanvasGroup
            // instead, which keeps them alive for Press and Refresh.
            if (panel.TryGetComponent(out Image image) && image.enabled)
            {
                image.enabled = false;
                undo.Add((image, () => image.enabled = true));
            }

            foreach (Transform child in panel)
            {
                // Skips our root, which can still be a child during the frame its destruction is
                // pending.
                if (child.name == "Ironbound Info") continue;
                // A CanvasGroup that we add is destroyed on undo; one that already existed only
                // gets its alpha and raycast blocking back.
                var added = !child.TryGetComponent(out CanvasGroup group);
                if (added) group = child.gameObject.AddComponent<CanvasGroup>();
                var alpha = group.alpha;
                var blocks = group.blocksRaycasts;
                group.alpha = 0f;
                group.blocksRaycasts = false;
                undo.Add((group, () =>
                {
                    group.alpha = alpha;
                    group.blocksRaycasts = blocks;
                    if (added) Object.DestroyImmediate(group);
                }));
            }
        }

        /// <summary>
        /// Requires i.sprite to be set. The match ignores case and checks both the image's object
        /// name and its sprite's name.
        /// </summary>
        internal static bool Decorative(Image i) => Decoration.Any(d => i.name.ToLowerInvariant().Contains(d) || i.sprite.name.ToLowerInvariant().Contains(d));
    }
}
