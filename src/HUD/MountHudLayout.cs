/*
 * Replaces the game's mount panel with a compact name, health and stamina readout while the local
 * player rides a Sadle. The native panel is hidden through a CanvasGroup alpha rather than
 * disabled. Place runs before every canvas render and also through Tick. It builds the panel on
 * demand, refreshes its values, then scales and positions it. Restore puts back the native panel's
 * alpha and destroys what Build made. Dispose unhooks Place before restoring.
 */
using Ironbound.Configuration;
using Ironbound.UI;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD
{
    internal sealed class MountHudLayout : System.IDisposable
    {
        private const float Width = 280f;
        private const float Height = 52f;
        private const float BarWidth = 134f;
        private readonly InterfaceSettings settings;
        private readonly Theme theme;
        private RectTransform root;
        private GameObject native;
        /// <summary>
        /// CanvasGroup on the native panel. ownedMask records whether Build added it, so Restore
        /// destroys only a group added here; originalAlpha is the value Restore puts back.
        /// </summary>
        private CanvasGroup mask;
        private bool ownedMask;
        private float originalAlpha;
        private TextMeshProUGUI name, healthValue, staminaValue;
        private Image health, stamina;
        /// <summary>
        /// Reused buffer that Bounds fills on each call.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private readonly List<TextOutline> outlines = new List<TextOutline>();

        internal MountHudLayout(InterfaceSettings settings, Theme theme)
        {
            this.settings = settings;
            this.theme = theme;
            // Place now runs before each canvas render until Dispose removes it.
            Canvas.willRenderCanvases += Place;
        }

        internal void Tick() { Place(); }

        private void Place()
        {
            var hud = Hud.instance;
            var player = Player.m_localPlayer;
            var sadle = player ? player.GetDoodadController() as Sadle : null;
            var mount = sadle ? sadle.GetCharacter() : null;
            // Any missing piece, a dead player or a different HUD style tears the panel down and
            // shows the native one again.
            if (settings.Hud.Value != HudStyle.Ironbound || !hud || !hud.m_mountPanel || !player || player.IsDead() || !sadle || !mount)
            {
                Restore(); return;
            }

            // Rebuilds when the panel is gone, the game's mount panel is a different object, or
            // the panel's parent is no longer the HUD root.
            if (!root || native != hud.m_mountPanel || root.parent != hud.m_rootObject.transform)
            {
                Restore();
                Build(hud);
            }

            // Re-zeroed on every pass, so any change to the native alpha lasts at most one frame.
            if (mask) mask.alpha = 0f;
            bool shown = hud.m_mountPanel.activeInHierarchy && !Hud.IsUserHidden() && !InventoryGui.IsVisible() && !UiState.ModalOpen;
            root.gameObject.SetActive(shown);
            if (!shown) return;

            name.text = hud.m_mountNameText.text;
            // Clamping keeps negative values at 0 and the maxima at least 1, so the division
            // cannot be by zero. For example, 37.2 of 100 shows "38 / 100" and a bar about 49.8
            // wide.
            float health = Mathf.Max(0f, mount.GetHealth()), maxHealth = Mathf.Max(1f, mount.GetMaxHealth());
            float stamina = Mathf.Max(0f, sadle.GetStamina()), maxStamina = Mathf.Max(1f, sadle.GetMaxStamina());
            healthValue.text = Mathf.CeilToInt(health) + " / " + Mathf.CeilToInt(maxHealth);
            staminaValue.text = Mathf.CeilToInt(stamina) + " / " + Mathf.CeilToInt(maxStamina);
            this.health.rectTransform.sizeDelta = new Vector2(BarWidth * Mathf.Clamp01(health / maxHealth), 4f);
            this.stamina.rectTransform.sizeDelta = new Vector2(BarWidth * Mathf.Clamp01(stamina / maxStamina), 4f);
            foreach (var outline in outlines) outline.Sync();

            var parent = root.parent as RectTransform;
            if (!parent) return;

            float scale = Mathf.Max(.1f, settings.HudScale.Value);
            // Shrinks the panel to fit the parent minus 48 units. At scale 1 with a parent 248
            // wide, the result is Max(1, 200) / 280 ≈ 0.714. Wide parents give a factor of 1, so
            // the scale stays the same.
            scale *= Mathf.Min(1f, Mathf.Max(1f, parent.rect.width - 48f) / (Width * scale));
            root.localScale = Vector3.one * scale;
            float width = Width * scale, height = Height * scale;

            var vitals = IronboundHud.ShownVitals;
            bool below = vitals && vitals.gameObject.activeInHierarchy;
            var position = Vector2.zero;
            if (below)
            {
                var bounds = Bounds(vitals, parent);
                // Centres the panel on the vitals, with its bottom edge 44 * scale past their
                // yMax.
                position = new Vector2(bounds.center.x - width / 2f, bounds.yMax + 44f * scale);
            }
            if (!below)
            {
                // Without vitals, the right edge sits 24 units in from the parent's right and the
                // panel is centred vertically.
                position = new Vector2(parent.rect.xMax - width - 24f, parent.rect.center.y - height / 2f);
            }

            // Keeps a 12-unit margin. Max stops the bounds from inverting when the panel is wider
            // than the parent, which pins the panel to the left margin.
            position.x = Mathf.Clamp(position.x, parent.rect.xMin + 12f, Mathf.Max(parent.rect.xMin + 12f, parent.rect.xMax - width - 12f));
            position.y = Mathf.Clamp(position.y, parent.rect.yMin + 12f, Mathf.Max(parent.rect.yMin + 12f, parent.rect.yMax - height - 12f));
            // position is the bottom-left corner. The pivot is top-left, so height is added before
            // converting to world space.
            root.position = parent.TransformPoint(new Vector3(position.x, position.y + height, 0f));
        }

        private void Build(Hud hud)
        {
            root = Ugui.Node(hud.m_rootObject.transform, "Ironbound Mount");
            root.anchorMin = root.anchorMax = new Vector2(.5f, .5f);
            root.pivot = new Vector2(0f, 1f);
            root.sizeDelta = new Vector2(Width, Height);
            var group = root.gameObject.AddComponent<CanvasGroup>();
            // The panel never catches clicks or takes focus.
            group.blocksRaycasts = group.interactable = false;

            name = Label("Mount name", "", theme.Strong, 15f, Palette.Bone, TextAlignmentOptions.Center, 0f, 0f, Width, 22f);
            Label("Health label", "HEALTH", theme.Strong, 9f, Palette.Muted, TextAlignmentOptions.Left, 0f, 25f, 42f, 16f);
            Label("Stamina label", "STAMINA", theme.Strong, 9f, Palette.Muted, TextAlignmentOptions.Left, 146f, 25f, 44f, 16f);
            healthValue = Label("Mount health", "", theme.Numbers, 13f, Palette.Bone, TextAlignmentOptions.Right, 43f, 25f, 91f, 16f);
            staminaValue = Label("Mount stamina", "", theme.Numbers, 13f, Palette.Bone, TextAlignmentOptions.Right, 191f, 25f, 89f, 16f);
            Ugui.At(Ugui.Image(root, "Health track", null, Palette.WithAlpha(Palette.Health, .2f)), 0f, 44f, BarWidth, 4f);
            Ugui.At(Ugui.Image(root, "Stamina track", null, Palette.WithAlpha(Palette.Stamina, .2f)), 146f, 44f, BarWidth, 4f);
            health = Ugui.At(Ugui.Image(root, "Health", null, Palette.Health), 0f, 44f, BarWidth, 4f);
            stamina = Ugui.At(Ugui.Image(root, "Stamina", null, Palette.Stamina), 146f, 44f, BarWidth, 4f);

            native = hud.m_mountPanel;
            // Reuses the native panel's own CanvasGroup if it has one; otherwise it adds one.
            ownedMask = !native.TryGetComponent(out CanvasGroup existing);
            mask = ownedMask ? native.AddComponent<CanvasGroup>() : existing;
            // Saved before zeroing so Restore can return it.
            originalAlpha = mask.alpha;
            mask.alpha = 0f;
        }

        private TextMeshProUGUI Label(string id, string text, TMP_FontAsset font, float size, Color color, TextAlignmentOptions alignment, float x, float y, float width, float height)
        {
            var value = Ugui.At(Ugui.Text(root, id, text, font, size, color, alignment), x, y, width, height);
            // Place calls Sync on every outline each visible pass.
            outlines.Add(new TextOutline(value, false, .8f, 1f));
            return value;
        }

        /// <summary>
        /// Maps the four world corners into parent space and takes their min and max. This gives an
        /// axis-aligned rect even for a rotated or scaled target.
        /// </summary>
        private Rect Bounds(RectTransform target, RectTransform parent)
        {
            target.GetWorldCorners(corners);
            var min = parent.InverseTransformPoint(corners[0]); var max = min;
            for (int i = 1; i < 4; i++)
            {
                var point = parent.InverseTransformPoint(corners[i]);
                min = Vector3.Min(min, point); max = Vector3.Max(max, point);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private void Restore()
        {
            // The alpha is restored before an added group is destroyed, because a kept group stays
            // on the native panel.
            if (mask)
            {
                mask.alpha = originalAlpha;
                if (ownedMask) Object.Destroy(mask);
            }
            // Deactivating first hides the panel at once, since Object.Destroy takes effect only
            // at the end of the frame.
            if (root) { root.gameObject.SetActive(false); Object.Destroy(root.gameObject); }
            // Nulling root makes the next Place call Build again.
            root = null; native = null; mask = null; name = healthValue = staminaValue = null; health = stamina = null; outlines.Clear();
        }

        public void Dispose()
        {
            // Unhooked first so no later render rebuilds the panel after Restore.
            Canvas.willRenderCanvases -= Place;
            Restore();
        }
    }
}
