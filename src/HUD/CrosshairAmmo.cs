/*
 * Each frame, Tick decides whether the ammo readout should show. If so, it creates the widget
 * under the hud root when needed and pins it just below and right of the crosshair. The count and
 * icon are rebuilt at most every 0.1 seconds, or at once when the wielded weapon changes. The
 * widget is destroyed when the hud goes away or the hud root changes, and the next visible Tick
 * rebuilds it.
 */
using System;
using Ironbound.Configuration;
using Ironbound.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Ironbound.HUD;

/// <summary>
/// Equipped projectile count beside the vanilla crosshair while a bow or crossbow is wielded.
/// </summary>
internal sealed class CrosshairAmmo : IDisposable
{
    /// <summary>
    /// Binds Attack's non-public FindAmmo once as a delegate taking the player and weapon. It
    /// returns the matching ammo item, or null when none is found.
    /// </summary>
    static readonly Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData> FindAmmo = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData>>(
        AccessTools.Method(typeof(Attack), "FindAmmo"));

    readonly InterfaceSettings settings;
    readonly Theme theme;

    RectTransform root;
    Image icon;
    TextMeshProUGUI label;
    TextOutline outline;
    ItemDrop.ItemData lastWeapon;
    float nextRefresh;
    readonly Vector3[] corners = new Vector3[4];

    internal CrosshairAmmo(InterfaceSettings settings, Theme theme)
    {
        this.settings = settings;
        this.theme = theme;
    }

    internal void Tick()
    {
        Hud hud = Hud.instance;
        Player player = Player.m_localPlayer;
        // A missing hud, or a hud whose root object changed, leaves the widget under a stale
        // parent, so it is torn down here and rebuilt further on.
        if (root && (!hud || root.parent != hud.m_rootObject.transform))
            Dispose();

        ItemDrop.ItemData weapon = player ? player.GetCurrentWeapon() : null;
        bool show = settings.CrosshairAmmo.Value && hud && player && !player.IsDead() &&
            RangedAmmo.UsesArrowsOrBolts(weapon) && hud.m_crosshair && hud.m_crosshair.enabled &&
            hud.m_crosshair.gameObject.activeInHierarchy && !Hud.IsUserHidden() &&
            !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() &&
            !Minimap.IsOpen() && !UiState.ModalOpen && !Features.QualityOfLife.WeaponDial.Open &&
            (!Chat.instance || !Chat.instance.HasFocus());

        if (!show)
        {
            if (root) root.gameObject.SetActive(false);
            // Forgetting the weapon forces an immediate refresh the next time the readout
            // reappears, even inside the 0.1 second window.
            lastWeapon = null;
            return;
        }

        if (!root) Build(hud.m_rootObject.transform);
        root.gameObject.SetActive(true);

        float scale = settings.HudScale.Value;
        root.localScale = Vector3.one * scale;
        hud.m_crosshair.rectTransform.GetWorldCorners(corners);
        // GetWorldCorners returns corners clockwise from bottom-left, so corners 0 and 3 give the
        // midpoint of the crosshair's bottom edge. At hud scale 1.5 the widget sits 48 units right
        // and 15 down from it, in parent space.
        Vector3 center = (corners[0] + corners[3]) * 0.5f;
        root.position = center + root.parent.TransformVector(new Vector3(32f * scale, -10f * scale, 0f));

        if (Time.unscaledTime >= nextRefresh || !ReferenceEquals(lastWeapon, weapon))
        {
            nextRefresh = Time.unscaledTime + 0.1f;
            lastWeapon = weapon;
            ItemDrop.ItemData ammo = FindAmmo(player, weapon);
            // With no ammo found the count is 0 and stock is false, which turns the label red and
            // clears the icon.
            int count = ammo == null ? 0 : RangedAmmo.Count(player.GetInventory().GetAllItems(), ammo);
            bool stock = ammo != null && count > 0;
            label.text = $"×{count}";
            label.color = stock
                ? Palette.WithAlpha(Palette.Muted, 0.6f)
                : Palette.WithAlpha(Palette.Health, 0.65f);
            icon.sprite = stock ? ammo.GetIcon() : null;
            icon.color = Palette.WithAlpha(Color.white, 0.9f);
            // Unity's object-to-bool conversion enables the icon only when a sprite was assigned.
            icon.enabled = icon.sprite;
            // Text width is capped at 320, plus 28 for the icon. A preferred width of 30 gives 34
            // of text and a 62 wide root.
            float textWidth = Mathf.Min(320f, label.GetPreferredValues().x + 4f);
            float iconWidth = icon.enabled ? 28f : 0f;
            root.sizeDelta = new Vector2(textWidth + iconWidth, 24f);
            icon.rectTransform.anchoredPosition = new Vector2(0f, -3f);
            label.rectTransform.anchoredPosition = new Vector2(iconWidth, 0f);
            label.rectTransform.sizeDelta = new Vector2(textWidth, 24f);
        }

        outline.Sync();
        Utils.ClampUIToScreen(root);
    }

    void Build(Transform parent)
    {
        root = Ugui.Node(parent, "Ironbound Crosshair Ammo");
        root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
        root.pivot = new Vector2(0.5f, 1f);
        var group = root.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = group.interactable = false;

        icon = Ugui.At(Ugui.ItemIcon(Ugui.Image(root, "Ammo icon", null, Color.white)), 0f, 3f, 20f, 20f);
        label = Ugui.At(Ugui.Text(root, "Ammo count", "", theme.Strong, 12f, Palette.Muted, TextAlignmentOptions.MidlineLeft),
            28f, 0f, 40f, 24f);
        outline = new TextOutline(label, false, 0.35f, 0.75f);
        nextRefresh = 0f;
    }

    public void Dispose()
    {
        if (root)
        {
            // Destroy only takes effect at the end of the frame, so the widget is hidden first.
            root.gameObject.SetActive(false);
            Object.Destroy(root.gameObject);
        }

        root = null;
        icon = null;
        label = null;
        outline = null;
        lastWeapon = null;
        nextRefresh = 0f;
    }
}
