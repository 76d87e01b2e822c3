/*
 * Replaces the game's build HUD with a restyled panel built under the Hud root. Native elements
 * are hidden by zeroing CanvasGroup alpha and disabling backdrop images, and their text, sprites
 * and requirement slots are copied onto the panel. Tick must run every frame. It rebuilds the
 * panel when the Hud instance or parent changes, recomputes layout only when mirrored content
 * changes, and repositions every time. Dispose restores every native value it changed. The static
 * Shown and MenuClearanceTop expose the panel to other HUD code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Ironbound.Configuration;
using Ironbound.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD
{
    internal sealed class BuildTaskPanel : IDisposable
    {
        /// <summary>
        /// Holds the panel root while it is visible and null otherwise. Dispose clears it only if
        /// it still points at this instance's root.
        /// </summary>
        internal static RectTransform Shown { get; private set; }
        /// <summary>
        /// World-space top of the height reserved for the panel while the build menu is open; null
        /// when the menu is closed or the panel is hidden.
        /// </summary>
        internal static Vector3? MenuClearanceTop { get; private set; }
        /// <summary>
        /// Height budget used while the build menu is open. The panel is shrunk to fit it, and it
        /// sets the clearance that is published.
        /// </summary>
        private const float MenuTaskHeight = 200f;
        private const float MinWidth = 200f;
        private const float MaxWidth = 448f;
        private const float Pad = 12f;
        private const float RequirementHeight = 38f;
        private const float Gap = 6f;
        /// <summary>
        /// These accessors read Hud fields by name, so the names must match fields on the Hud type.
        /// </summary>
        private static readonly AccessTools.FieldRef<Hud, Image> SnappingIcon =
            AccessTools.FieldRefAccess<Hud, Image>("m_snappingIcon");
        private static readonly FieldInfo BuildMenu = AccessTools.Field(typeof(Hud), "m_buildUi");
        private static readonly FieldInfo PiecePicker = AccessTools.Field(typeof(Hud), "m_pieceSelectionWindow");
        private readonly InterfaceSettings settings;
        private readonly Theme theme;
        private Hud hud;
        private RectTransform root;
        private Image background, icon, snapping;
        private TextMeshProUGUI context, title, description;
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Records each native element hidden by a CanvasGroup: whether this panel added the group,
        /// and its original alpha, raycast and interactable values, so Dispose can put them back.
        /// </summary>
        private readonly List<(CanvasGroup Group, bool Added, float Alpha, bool Raycasts, bool Interactable)> masks = new List<(CanvasGroup, bool, float, bool, bool)>();
        private readonly List<Requirement> requirements = new List<Requirement>();
        /// <summary>
        /// Native images disabled by HideNativeBackdrops, with their enabled state before hiding.
        /// </summary>
        private readonly List<(Image Image, bool Enabled)> backdrops = new List<(Image, bool)>();
        /// <summary>
        /// Starts true so the first Tick after Build runs FitContent.
        /// </summary>
        private bool layoutDirty = true;

        /// <summary>
        /// Pairs one native requirement slot with its mirrored row. Any Source child can be null if
        /// its named child was not found. Width is set by FitContent's first pass and reused in its
        /// second.
        /// </summary>
        private sealed class Requirement
        {
            internal GameObject Source; internal Image SourceIcon;
            internal TMP_Text SourceName, SourceAmount;
            internal RectTransform Root; internal Image Icon;
            internal TextMeshProUGUI Name, Amount; internal float Width;
        }

        internal BuildTaskPanel(InterfaceSettings settings, Theme theme)
        { this.settings = settings; this.theme = theme; }

        internal void Tick()
        {
            var target = Hud.instance;
            // When the style setting is not Ironbound or no build HUD exists, the native HUD is
            // restored and nothing is drawn.
            if (settings.Hud.Value != HudStyle.Ironbound || !target || !target.m_buildHud)
            { Dispose(); return; }
            // Rebuilds when the Hud instance changed, the root was destroyed, or the root was
            // moved off the Hud's root object.
            if (target != hud || !root || root.parent != target.m_rootObject.transform)
            {
                Dispose(); hud = target; Build(target);
            }
            // The hidden state is reapplied every frame, so any change made elsewhere to these
            // alphas or images is undone.
            foreach (var mask in masks) if (mask.Group) mask.Group.alpha = 0f;
            foreach (var backdrop in backdrops) if (backdrop.Image) backdrop.Image.enabled = false;
            var player = Player.m_localPlayer;
            bool show = player && !player.IsDead() && target.m_buildHud.activeInHierarchy
                && !InventoryGui.IsVisible() && !UiState.ModalOpen
                && !Ironbound.Features.QualityOfLife.WeaponDial.Open;
            root.gameObject.SetActive(show);
            Shown = show ? root : null;
            if (!show) MenuClearanceTop = null;
            if (!show) return;
            // Each value is compared before it is copied so only real changes set layoutDirty.
            // Text, visibility and tool name affect layout; sprite assets and colours do not.
            layoutDirty |= title.text != target.m_buildSelection.text;
            title.text = target.m_buildSelection.text;
            title.spriteAsset = target.m_buildSelection.spriteAsset;
            layoutDirty |= description.text != target.m_pieceDescription.text;
            description.text = target.m_pieceDescription.text;
            description.spriteAsset = target.m_pieceDescription.spriteAsset;

            icon.sprite = target.m_buildIcon.sprite;
            bool showIcon = target.m_buildIcon.enabled && icon.sprite;
            layoutDirty |= icon.enabled != showIcon;
            icon.enabled = showIcon;
            var snap = SnappingIcon(target);
            snapping.sprite = snap.sprite;
            bool showSnap = snap.enabled && snapping.sprite;
            layoutDirty |= snapping.enabled != showSnap;
            snapping.enabled = showSnap;
            var tool = ToolName(player);
            layoutDirty |= context.text != tool;
            context.text = tool;
            // Refreshed every frame so a change to the opacity setting shows at once.
            background.color = Palette.Hex(0x0c0f11, settings.InventoryOpacity.Value);

            foreach (var requirement in requirements)
            {
                // A row is shown only while its native slot is active in the hierarchy, and a
                // change in that state forces relayout.
                bool active = requirement.Source && requirement.Source.activeInHierarchy;
                layoutDirty |= requirement.Root.gameObject.activeSelf != active;
                requirement.Root.gameObject.SetActive(active);
                if (!active) continue;
                requirement.Icon.sprite = requirement.SourceIcon ? requirement.SourceIcon.sprite : null;
                requirement.Icon.enabled = requirement.SourceIcon && requirement.SourceIcon.enabled && requirement.Icon.sprite;
                requirement.Icon.color = requirement.SourceIcon ? requirement.SourceIcon.color : Color.white;
                string name = requirement.SourceName ? requirement.SourceName.text : "";
                string amount = requirement.SourceAmount ? requirement.SourceAmount.text : "";
                layoutDirty |= requirement.Name.text != name || requirement.Amount.text != amount;
                requirement.Name.text = name;
                requirement.Amount.text = amount;
                requirement.Amount.color = requirement.SourceAmount ? RequirementColor(requirement.SourceAmount.color) : Palette.Bone;
                if (requirement.SourceName) requirement.Name.spriteAsset = requirement.SourceName.spriteAsset;
                if (requirement.SourceAmount) requirement.Amount.spriteAsset = requirement.SourceAmount.spriteAsset;
            }
            if (layoutDirty) FitContent();
            // Runs even when layout is unchanged, because the canvas size, the scale setting, the
            // build menu and neighbouring panels can change between frames.
            Place(root.sizeDelta.x, root.sizeDelta.y);
        }

        /// <summary>
        /// Returns the single-line preferred width with no wrapping limit.
        /// </summary>
        private static float Measure(TMP_Text text)
        {
            return text.GetPreferredValues(text.text, float.PositiveInfinity, float.PositiveInfinity).x;
        }
        /// <summary>
        /// Works in two passes. The first picks a width from the header, the description and the
        /// requirement rows wrapped at MaxWidth minus padding. The second places everything at that
        /// width and sizes the root to fit. Example: three rows each 102 wide give 102, 210, 318. A
        /// fourth would reach 426, which exceeds 424, so it wraps. The widest row is 318, so the
        /// width is at least 342.
        /// </summary>
        private void FitContent()
        {
            layoutDirty = false;
            // A left edge of 64 clears the 42-px icon placed at x 12 (12 + 42 = 54) with a margin.
            // Without the icon, text starts at Pad.
            float left = icon.enabled ? 64f : Pad;
            float rightIcon = snapping.enabled ? 26f : 0f;
            float preferredWidth = left + Mathf.Max(Measure(title), Measure(context)) + Pad + rightIcon;
            bool hasDescription = !string.IsNullOrWhiteSpace(description.text);
            description.gameObject.SetActive(hasDescription);
            // The description adds at most 280 px of text width; longer text wraps instead of
            // widening the panel.
            if (hasDescription) preferredWidth = Mathf.Max(preferredWidth, left + Mathf.Min(280f, Measure(description)) + Pad);
            float rowWidth = 0f, widestRow = 0f;
            foreach (var requirement in requirements)
            {
                if (!requirement.Root.gameObject.activeSelf) continue;
                // Row width is the longer text plus 42 for icon and margins, clamped to 84..160.
                // For example, 60 px of text gives 102.
                requirement.Width = Mathf.Clamp(Mathf.Max(Measure(requirement.Name), Measure(requirement.Amount)) + 42f, 84f, 160f);
                // The first item of a row is never wrapped, even when it alone exceeds the limit.
                if (rowWidth > 0f && rowWidth + Gap + requirement.Width > MaxWidth - Pad * 2f) rowWidth = 0f;
                rowWidth += (rowWidth > 0f ? Gap : 0f) + requirement.Width;
                widestRow = Mathf.Max(widestRow, rowWidth);
            }
            float width = Mathf.Clamp(Mathf.Max(preferredWidth, widestRow + Pad * 2f), MinWidth, MaxWidth);
            Ugui.At(context, left, 8f, width - left - Pad - rightIcon, 13f);
            Ugui.At(title, left, 21f, width - left - Pad - rightIcon, 25f);
            Ugui.At(snapping, width - Pad - 18f, Pad * 2f, 18f, 18f);
            // Height is measured at the real wrap width and clamped to 14..42. Text that is still
            // taller relies on the auto-sizing set in Build, which can shrink the font to 10.
            float textHeight = hasDescription
                ? Mathf.Clamp(description.GetPreferredValues(description.text, width - left - Pad, float.PositiveInfinity).y, 14f, 42f)
                : 0f;
            Ugui.At(description, left, 48f, width - left - Pad, textHeight);
            // Content ends at the icon bottom (21 + 42 = 63), at the header bottom (46), or below
            // the description, whichever is lowest.
            float contentBottom = Mathf.Max(icon.enabled ? 63f : 46f, hasDescription ? 48f + textHeight : 46f);
            float x = Pad, y = contentBottom + 8f, bottom = contentBottom;
            foreach (var requirement in requirements)
            {
                if (!requirement.Root.gameObject.activeSelf) continue;
                // This pass wraps against the chosen width, which is at least the widest row plus
                // both pads. The 0.1 tolerance absorbs float rounding, and x > Pad keeps an
                // oversized first item on its row.
                if (x > Pad && x + requirement.Width > width - Pad + .1f)
                {
                    x = Pad; y += 44f;
                }
                Ugui.At(requirement.Root, x, y, requirement.Width, RequirementHeight);
                Ugui.At(requirement.Name, 36f, 3f, requirement.Width - 42f, 15f);
                Ugui.At(requirement.Amount, 36f, 18f, requirement.Width - 42f, 16f);
                x += requirement.Width + Gap;
                bottom = y + RequirementHeight;
            }
            // Size is rounded up to whole units. Height is the bottom of the last row, or of the
            // content when no row is active, plus Pad.
            root.sizeDelta = new Vector2(Mathf.Ceil(width), Mathf.Ceil(bottom + Pad));
        }

        /// <summary>Maps Valheim's native resource-denial red to the panel's own
        /// red and any other colour to Bone, keeping the native alpha.</summary>
        private static Color RequirementColor(Color native)
        {
            // A colour counts as denied when red exceeds both green and blue by 1.5 times. For
            // example, (1, .3, .3) is denied, while white (1, 1, 1) is not.
            bool denied = native.r > native.g * 1.5f && native.r > native.b * 1.5f;
            return denied ? Palette.Hex(0xf08b80, native.a) : Palette.WithAlpha(Palette.Bone, native.a);
        }

        /// <summary>
        /// Uses the first equipped Tool-type item in the inventory. Otherwise it uses the current
        /// weapon if that is equipped, and otherwise returns an empty string.
        /// </summary>
        private static string ToolName(Player player)
        {
            foreach (var item in player.GetInventory().GetAllItems())
                if (item.m_equipped && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
                    return Localization.instance.Localize(item.m_shared.m_name);
            var weapon = player.GetCurrentWeapon();
            return weapon != null && weapon.m_equipped
                ? Localization.instance.Localize(weapon.m_shared.m_name) : "";
        }

        private void Build(Hud owner)
        {
            root = Ugui.Node(owner.m_rootObject.transform, "Ironbound Building Task");
            // Anchor and pivot sit at bottom-centre, so anchoredPosition.y is the height above the
            // canvas bottom and x is the offset from centre.
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(.5f, 0f);
            var group = root.gameObject.AddComponent<CanvasGroup>();
            // The panel never blocks raycasts or takes input.
            group.blocksRaycasts = group.interactable = false;
            background = Ugui.Stretch(Ugui.Image(root, "Frame", theme.PackSurface, Palette.Hex(0x0c0f11, settings.InventoryOpacity.Value)));
            Ugui.Stretch(Ugui.Image(root, "Frame edge", theme.PackEdge, Palette.Hex(0x626b64, 0.65f)));
            icon = Ugui.At(Ugui.Image(root, "Task icon", null, Color.white), Pad, 21f, 42f, 42f);
            Ugui.ItemIcon(icon);
            context = Ugui.At(Ugui.Text(root, "Tool", "", theme.Body, 10, Palette.Muted,
                TextAlignmentOptions.Left), 64f, 8f, 340f, 13f);
            title = Ugui.At(Ugui.Text(root, "Task", "", theme.Heading, 20, Palette.Hex(0xf2d597, 1f),
                TextAlignmentOptions.Left), 64f, 21f, 340f, 25f);
            title.enableAutoSizing = true; title.fontSizeMin = 13f; title.fontSizeMax = 20f;
            description = Ugui.At(Ugui.Text(root, "Description", "", theme.Body, 11.5f, Palette.Bone,
                TextAlignmentOptions.TopLeft, 0, true), 64f, 48f, 372f, 29f);
            description.enableAutoSizing = true; description.fontSizeMin = 10f; description.fontSizeMax = 11.5f;
            snapping = Ugui.At(Ugui.Image(root, "Snapping", null, Color.white), 418f, 24f, 18f, 18f);
            snapping.preserveAspect = true;

            Mask(owner.m_buildSelection.gameObject);
            Mask(owner.m_pieceDescription.gameObject);
            Mask(owner.m_buildIcon.gameObject);
            Mask(SnappingIcon(owner).gameObject);
            // One row is built per non-null native slot. The set of rows stays fixed until the
            // next rebuild.
            foreach (var source in owner.m_requirementItems)
            {
                if (!source) continue;
                Mask(source);
                var row = Ugui.Node(root, "Requirement");
                Ugui.Stretch(Ugui.Image(row, "Fill", theme.PackPill, Palette.Hex(0x111716, 0.30f)));
                Ugui.Stretch(Ugui.Image(row, "Edge", theme.PackPillEdge, Palette.Hex(0x626b64, 0.35f)));
                var requirementIcon = Ugui.At(Ugui.Image(row, "Icon", null, Color.white), 6f, 7f, 24f, 24f);
                Ugui.ItemIcon(requirementIcon);
                var name = Ugui.At(Ugui.Text(row, "Name", "", theme.Body, 10.5f, Palette.Bone,
                    TextAlignmentOptions.Left), 36f, 3f, 92f, 15f);
                name.enableAutoSizing = true; name.fontSizeMin = 8f; name.fontSizeMax = 10.5f;
                var amount = Ugui.At(Ugui.Text(row, "Amount", "", theme.Strong, Pad, Palette.Bone,
                    TextAlignmentOptions.Left), 36f, 18f, 92f, 16f);

                // Children are looked up by name. A missing child leaves a null, which Tick
                // replaces with an empty string, no icon or the Bone colour.
                requirements.Add(new Requirement {
                    Source = source,
                    SourceIcon = source.transform.Find("res_icon")?.GetComponent<Image>(),
                    SourceName = source.transform.Find("res_name")?.GetComponent<TMP_Text>(),
                    SourceAmount = source.transform.Find("res_amount")?.GetComponent<TMP_Text>(),
                    Root = row, Icon = requirementIcon, Name = name, Amount = amount
                });
            }
            HideNativeBackdrops(owner);
        }

        /// <summary>
        /// Disables every Image under the build HUD, inactive ones included, except those in the
        /// build menu, the piece picker and the requirement slots, and the build and snapping
        /// icons. Those stay enabled and are hidden through their CanvasGroups instead.
        /// </summary>
        private void HideNativeBackdrops(Hud owner)
        {
            // If a field value is not of the cast type, the result is null and that subtree is not
            // excluded.
            var menu = (BuildMenu.GetValue(owner) as Component)?.transform;
            var picker = (PiecePicker.GetValue(owner) as GameObject)?.transform;
            var snap = SnappingIcon(owner);
            foreach (var image in owner.m_buildHud.GetComponentsInChildren<Image>(true))
            {
                if (menu && image.transform.IsChildOf(menu)) continue;
                if (picker && image.transform.IsChildOf(picker)) continue;
                if (image == owner.m_buildIcon || image == snap) continue;

                bool ownedByRequirement = false;
                foreach (var requirement in owner.m_requirementItems)
                    if (requirement && image.transform.IsChildOf(requirement.transform))
                    { ownedByRequirement = true; break; }
                if (ownedByRequirement) continue;

                backdrops.Add((image, image.enabled));
                image.enabled = false;
            }
        }

        /// <summary>
        /// Hides a native element by reusing its CanvasGroup, or by adding one that Dispose will
        /// later remove. The prior values are saved before being overwritten.
        /// </summary>
        private void Mask(GameObject source)
        {
            var group = source.GetComponent<CanvasGroup>();
            // Duplicates are only checked for an existing group, so the same element is never
            // recorded twice.
            foreach (var existing in masks)
                if (existing.Group == group && group) return;
            bool added = !group;
            if (added) group = source.AddComponent<CanvasGroup>();
            masks.Add((group, added, group.alpha, group.blocksRaycasts, group.interactable));
            group.alpha = 0f;
            group.blocksRaycasts = group.interactable = false;
        }

        private void Place(float width, float height)
        {
            var canvas = (RectTransform)root.parent;
            var menu = BuildMenu.GetValue(hud) as Component;
            bool buildMenuOpen = menu && menu.gameObject.activeInHierarchy;
            // Scale is HudScale times .85, capped so the panel fits the canvas width minus
            // padding. For example, HudScale 1, a 1920-wide canvas and a width of 300 give
            // min(.85, 6.32) = .85.
            float baseScale = Mathf.Min(settings.HudScale.Value * .85f, (canvas.rect.width - Pad * 2f) / width);
            float menuBaseScale = Mathf.Min(settings.HudScale.Value * .85f, (canvas.rect.width - Pad * 2f) / MaxWidth);
            // With the menu open, scale is taken against MaxWidth so it does not change with
            // content, then shrunk to fit MenuTaskHeight. A height of 250 scales by .8.
            if (buildMenuOpen) baseScale = menuBaseScale * Mathf.Min(1f, MenuTaskHeight / height);
            root.localScale = Vector3.one * baseScale;
            // The panel sits 150 above the canvas bottom, or Pad above the vitals or action bar if
            // either reaches higher.
            float y = canvas.rect.yMin + 150f;
            y = Mathf.Max(y, TopOf(IronboundHud.ShownVitals, canvas), TopOf(IronboundActionBar.Shown, canvas)) + Pad;
            float centerX = 0f;
            // With the menu closed, a panel whose top would come within 80 of the vertical centre
            // shifts left by half its width plus 96.
            if (!buildMenuOpen && y + height * baseScale > canvas.rect.center.y - 80f)
                centerX = -width * baseScale / 2f - 96f;
            // Keeps the scaled panel inside the canvas with Pad margins. The bounds are offsets
            // from the centre because the anchor is at centre-x.
            centerX = Mathf.Clamp(centerX,
                canvas.rect.xMin + width * baseScale / 2f + Pad - canvas.rect.center.x,
                canvas.rect.xMax - width * baseScale / 2f - Pad - canvas.rect.center.x);
            // Keeps the top below the canvas top. With the menu open, the reserved MenuTaskHeight
            // is used instead of the actual height.
            y = Mathf.Min(y, canvas.rect.yMax - (buildMenuOpen ? MenuTaskHeight * menuBaseScale : height * baseScale) - Pad);
            // The offset from the bottom anchor is y minus the canvas bottom.
            root.anchoredPosition = new Vector2(centerX, y - canvas.rect.yMin);
            // Converts the canvas-local top of the reserved area to world space for other panels
            // to use.
            MenuClearanceTop = buildMenuOpen
                ? (Vector3?)canvas.TransformPoint(new Vector3(0f, y + MenuTaskHeight * menuBaseScale, 0f))
                : null;
        }

        private float TopOf(RectTransform target, RectTransform parent)
        {
            // A missing or inactive target returns the parent's bottom, so it never raises the
            // panel.
            if (!target || !target.gameObject.activeInHierarchy) return parent.rect.yMin;
            // GetWorldCorners fills the corners bottom-left first, clockwise, so index 1 is the
            // top-left corner.
            target.GetWorldCorners(corners);
            return parent.InverseTransformPoint(corners[1]).y;
        }

        /// <summary>
        /// Tick calls this every frame while the style is off. With empty lists and a null root, it
        /// only resets state.
        /// </summary>
        public void Dispose()
        {
            if (Shown == root) { Shown = null; MenuClearanceTop = null; }
            foreach (var backdrop in backdrops) if (backdrop.Image) backdrop.Image.enabled = backdrop.Enabled;
            backdrops.Clear();
            foreach (var mask in masks)
                if (mask.Group) {
                    mask.Group.alpha = mask.Alpha;
                    mask.Group.blocksRaycasts = mask.Raycasts;
                    mask.Group.interactable = mask.Interactable;
                    // Only groups added by Mask are destroyed; groups that already existed keep
                    // their restored values.
                    if (mask.Added) UnityEngine.Object.Destroy(mask.Group);
                }
            masks.Clear(); requirements.Clear();
            if (root) { root.gameObject.SetActive(false); UnityEngine.Object.Destroy(root.gameObject); }
            // Setting layoutDirty again makes the next Build run a full layout.
            root = null; hud = null; layoutDirty = true;
        }
    }
}
