/*
 * Opens a radial picker while a configured key or gamepad button is held, lists up to twelve
 * weapons, shields, tools and torches from the local player's inventory, and equips the one aimed
 * at when the button is released. Update drives everything. While closed it waits for Pressed and
 * calls Show. While open it checks Held each frame and calls Aim, or on release calls Hide and
 * then Player.UseItem. Show reuses the canvas made by Build when the item count and Look still
 * match, and otherwise tears it down with ClearCanvas first. Aim turns mouse or stick input into a
 * sector index, repaints labels through Paint, and then runs Animate every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ironbound.Configuration;
using Ironbound.Features.Equipment;
using Ironbound.UI;
using Ironbound.UI.Windows;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.Features.QualityOfLife;

/// <summary>
/// A radial weapon picker: hold the key, aim with the mouse or right stick, release to equip.
/// Each sector is a curved wedge with the item's icon, hotbar key, stack and durability; the
/// ornate style adds gold marks, a halo and outlined text.
/// </summary>
internal sealed class WeaponDial : IDisposable
{
    /// <summary>
    /// Sizes are in reference pixels at 1920x1080. Wedges run from radius 118 to 262, icons sit on
    /// radius 190, and the hub disc has radius 100.
    /// </summary>
    const float Inner = 118f, Outer = 262f, Hub = 100f, IconRadius = 190f, Icon = 66f;
    const float Gap = 4f;
    /// <summary>
    /// Dead is the aim length under which no sector is chosen. Reach caps the accumulated aim
    /// vector, so moving the mouse 200 units right leaves aim at (60, 0).
    /// </summary>
    const float Dead = 5f, Reach = 60f;
    const int MaxItems = 12;
    const float BackgroundOpacity = 0.9f;

    /// <summary>
    /// One style's colours and fonts. Choose creates it, Build stores it in look, and Show compares
    /// a fresh one against it to decide whether to rebuild.
    /// </summary>
    sealed class Look
    {
        public Color Fill, FillOn, FillHand, Edge, EdgeOn, EdgeHand, Hub, Accent, AccentDim,
            Title, Muted, Aura;
        public TMPro.TMP_FontAsset Heading, Body;
        public bool Ornate;
    }

    Look look;
    readonly InterfaceSettings settings;
    readonly Theme theme;

    /// <summary>
    /// Vanilla gives the plain style and Ironbound gives the ornate one. Any other setting follows
    /// whether the HUD style is Ironbound.
    /// </summary>
    Look Choose()
    {
        var style = settings.WeaponDialStyle.Value;
        var ornate = style switch
        {
            PanelStyle.Vanilla => false,
            PanelStyle.Ironbound => true,
            _ => settings.Hud.Value == HudStyle.Ironbound
        };
        if (ornate)
            return new Look
            {
                Fill = Palette.WithAlpha(Palette.HudGlass, BackgroundOpacity),
                FillOn = Palette.Hex(0x3A3123, BackgroundOpacity),
                FillHand = Palette.Hex(0x222925, BackgroundOpacity),
                Edge = Palette.Hex(0x626B64, .45f),
                EdgeOn = InventoryCategories.Gold,
                EdgeHand = Palette.WithAlpha(Palette.Bone, .65f),
                Hub = Palette.WithAlpha(Palette.HudGlass, BackgroundOpacity),
                Accent = InventoryCategories.Gold,
                AccentDim = Palette.GoldDim,
                Title = Palette.Hex(0xF2D597, 1),
                Muted = Palette.WithAlpha(Palette.Bone, .85f),
                Heading = theme.Heading,
                Body = theme.Strong,
                Ornate = true,
                Aura = new Color(.8f, .68f, .48f)
            };
        // The plain style borrows the font of the game's container-name label when InventoryGui
        // exists, and falls back to the theme's body font otherwise; if that font changes, Show
        // rebuilds.
        var font = InventoryGui.instance && InventoryGui.instance.m_containerName
            ? InventoryGui.instance.m_containerName.font : theme.Body;
        var accent = new Color(1f, .62f, .16f);
        return new Look
        {
            Fill = new Color(0, 0, 0, BackgroundOpacity),
            FillOn = Palette.WithAlpha(accent, BackgroundOpacity),
            FillHand = new Color(.3f, .3f, .3f, BackgroundOpacity),
            Edge = new Color(1, 1, 1, .22f),
            EdgeOn = new Color(1, .85f, .5f),
            EdgeHand = new Color(1, 1, 1, .6f),
            Hub = new Color(0, 0, 0, BackgroundOpacity),
            Accent = accent,
            AccentDim = new Color(1, 1, 1, .4f),
            Title = new Color(1, .82f, .45f),
            Muted = new Color(.85f, .85f, .85f),
            Heading = font,
            Body = font,
            Ornate = false,
            Aura = accent
        };
    }

    /// <summary>
    /// Only items whose type is in this list reach the dial, through Items.
    /// </summary>
    static readonly ItemDrop.ItemData.ItemType[] Kinds =
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon,
        ItemDrop.ItemData.ItemType.TwoHandedWeapon,
        ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
        ItemDrop.ItemData.ItemType.Bow,
        ItemDrop.ItemData.ItemType.Shield,
        ItemDrop.ItemData.ItemType.Tool,
        ItemDrop.ItemData.ItemType.Torch
    };

    /// <summary>
    /// Per-sector widgets plus animation state. Direction is the unit vector to the sector's
    /// middle. Push and Glow are eased by Animate toward 18 and 1 for the chosen sector and toward
    /// 0 for the rest.
    /// </summary>
    sealed class Slot
    {
        public ItemDrop.ItemData Item;
        public Image Fill, Edge, Icon, Aura, Durability, DurabilityTrack;
        public TMPro.TextMeshProUGUI Metadata;
        public RectTransform IconRect;
        public RectTransform Group;
        public CanvasGroup Fade;
        public Vector2 Direction;
        public float Push, Glow;
        public readonly List<RectTransform> Marks = new List<RectTransform>();
    }

    /// <summary>
    /// These are static, so they are readable without the instance. Equipping and EquippingUntil
    /// are written only on release in Update and cleared in Dispose.
    /// </summary>
    internal static bool Open;
    internal static ItemDrop.ItemData Equipping;
    internal static float EquippingUntil;

    readonly List<Slot> slots = new List<Slot>();
    readonly List<TextOutline> outlines = new List<TextOutline>();
    /// <summary>
    /// -1 means no sector is chosen; releasing in that state equips nothing.
    /// </summary>
    int chosen = -1;
    GameObject canvas;
    RectTransform needle, knob;
    Image hubRing;
    RectTransform dial;
    CanvasGroup dialFade;
    float openedAt;
    TMPro.TextMeshProUGUI title, detail, category, durability;
    /// <summary>
    /// Unscaled time after which Aim repaints even though the selection is unchanged.
    /// </summary>
    float nextDetails;
    /// <summary>
    /// Accumulated mouse delta since Show, or the last stick direction scaled to Reach.
    /// </summary>
    Vector2 aim;
    readonly JotunnIntegration.Binding dialInput, dialGamepad;
    /// <summary>
    /// Held checks only the input that opened the dial, so releasing that same input is what closes
    /// it.
    /// </summary>
    bool openedWithGamepad;

    /// <summary>Register the wheel's own Jotunn buttons when Jotunn is present.</summary>
    internal WeaponDial(InterfaceSettings settings, Theme theme, JotunnIntegration jotunn = null)
    {
        this.settings = settings;
        this.theme = theme;
        // Without Jotunn both bindings stay null, and Pressed and Held read Unity's Input on the
        // configured main key instead.
        dialInput = jotunn?.AddButton("IronboundWeaponDial", settings.Features.WeaponDialKey, false);
        dialGamepad = jotunn?.AddGamepadButton("IronboundWeaponDialController", settings.Features.WeaponDialGamepad, false);
    }

    internal void Update()
    {
        var player = Player.m_localPlayer;
        if (!Open)
        {
            if (settings.Features.WeaponDial.Value && player && !player.IsDead() && Pressed() && Free()) Show(player);
            return;
        }
        // Closes without equipping if the player is gone or dead, the feature is switched off, or
        // another UI has taken focus.
        if (!player || player.IsDead() || !settings.Features.WeaponDial.Value || !Free()) { Hide(); return; }
        if (!Held())
        {
            // The item is read before Hide, because Hide clears every slot's Item.
            var item = chosen >= 0 ? slots[chosen].Item : null;
            Hide();
            // Nothing is equipped if no sector was chosen, the item is already equipped, or it
            // left the inventory while the dial was open.
            if (item == null || item.m_equipped || !player.GetInventory().ContainsItem(item)) return;
            player.UseItem(null, item, true);
            // Equipping is kept only when the game queued the equip action instead of doing it at
            // once. The four-second window uses scaled Time.time, unlike the dial's animation,
            // which uses unscaled time.
            Equipping = player.IsEquipActionQueued(item) ? item : null;
            EquippingUntil = Time.time + 4f;
            return;
        }
        Aim();
    }

    public void Dispose()
    {
        dialInput?.Dispose();
        dialGamepad?.Dispose();
        Equipping = null;
        Hide();
        ClearCanvas();
    }

    /// <summary>
    /// The gamepad button is checked first, so it wins if both inputs go down in the same frame.
    /// The keyboard path alone also requires the modifiers.
    /// </summary>
    bool Pressed()
    {
        if (dialGamepad?.Down ?? false)
        {
            openedWithGamepad = true;
            return true;
        }
        var down = dialInput?.Down ?? Input.GetKeyDown(settings.Features.WeaponDialKey.Value.MainKey);
        if (!down || !Modifiers()) return false;
        openedWithGamepad = false;
        return true;
    }

    bool Held()
    {
        // Without Jotunn, a main key of None counts as released, so the dial closes on the next
        // Update.
        if (!openedWithGamepad)
            return dialInput != null
                ? dialInput.Held
                : settings.Features.WeaponDialKey.Value.MainKey != KeyCode.None
                  && Input.GetKey(settings.Features.WeaponDialKey.Value.MainKey);
        return dialGamepad?.Held ?? false;
    }

    /// <summary>
    /// Every configured modifier must be down on either side of the keyboard. An empty modifier
    /// list passes, because All over an empty sequence is true.
    /// </summary>
    bool Modifiers() => settings.Features.WeaponDialKey.Value.Modifiers.All(m => Input.GetKey(m) || Input.GetKey(Twin(m)));

    /// <summary>The opposite-side modifier for common shortcut configurations.</summary>
    static KeyCode Twin(KeyCode key) => key switch
    {
        KeyCode.LeftControl => KeyCode.RightControl,
        KeyCode.LeftShift => KeyCode.RightShift,
        KeyCode.LeftAlt => KeyCode.RightAlt,
        _ => key
    };

    /// <summary>
    /// True only when no modal, text entry, inventory, menu, console, map, store, pause, focused
    /// chat or the game's own radial menu is active.
    /// </summary>
    static bool Free() =>
        !UiState.ModalOpen && !UiState.Typing
        && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible()
        && !Minimap.IsOpen() && !StoreGui.IsVisible() && !TextInput.IsVisible() && !Game.IsPaused()
        && !(Chat.instance && Chat.instance.HasFocus())
        && !(Hud.instance && Hud.instance.m_radialMenu && Hud.instance.m_radialMenu.gameObject.activeSelf);

    /// <summary>
    /// Sorting by row and then column puts the top row first, left to right. The first item lands
    /// in the top sector and the rest follow clockwise. Items that CharacterSlots reports as in a
    /// slot are left out.
    /// </summary>
    static List<ItemDrop.ItemData> Items(Player player) => player.GetInventory().GetAllItems()
        .Where(i => Array.IndexOf(Kinds, i.m_shared.m_itemType) >= 0 && !CharacterSlots.InSlot(i))
        .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Take(MaxItems).ToList();

    void Show(Player player)
    {
        var items = Items(player);
        // With no matching items the dial does not open, and the next press tries again.
        if (items.Count == 0) return;
        var preferred = Choose();
        // The wedge angle depends on the item count, and the look depends on style and fonts, so a
        // change in any of these rebuilds the canvas. Otherwise only items and icons are rebound,
        // and Push and Glow are reset so that no sector starts highlighted.
        if (!canvas || slots.Count != items.Count || look.Ornate != preferred.Ornate
            || look.Heading != preferred.Heading || look.Body != preferred.Body)
        {
            ClearCanvas();
            Build(items);
        }
        else
        {
            for (var i = 0; i < items.Count; i++)
            {
                var s = slots[i];
                s.Item = items[i];
                s.Icon.sprite = items[i].GetIcon();
                s.Push = s.Glow = 0;
            }
        }
        canvas.SetActive(true);
        // Resetting openedAt restarts the entry animation in Animate.
        openedAt = Time.unscaledTime;
        Open = true;
        aim = Vector2.zero;
        chosen = -1;
        // Paint fills the labels before the first Aim. That Aim then paints again only if the
        // selection differs, since Paint pushed nextDetails 0.2 s ahead.
        Paint();
        Aim();
    }

    void Hide()
    {
        Open = false;
        if (canvas) canvas.SetActive(false);
        // The canvas is kept for reuse; only the item references are dropped.
        foreach (var slot in slots) slot.Item = null;
    }

    /// <summary>Rebuild cleanly when options change or the UI controller resets.</summary>
    void ClearCanvas()
    {
        slots.Clear();
        outlines.Clear();
        // Deactivating first hides the canvas right away, because Destroy only takes effect at the
        // end of the frame.
        if (canvas) { canvas.SetActive(false); UnityEngine.Object.Destroy(canvas); }
        canvas = null;
    }

    void Build(List<ItemDrop.ItemData> items)
    {
        // Layer 5 is Unity's built-in UI layer. The overlay canvas with sorting order 26000 draws
        // above overlay canvases that have lower orders.
        canvas = new GameObject("Ironbound Weapon Dial", typeof(RectTransform)) { layer = 5 };
        var can = canvas.AddComponent<Canvas>();
        can.renderMode = RenderMode.ScreenSpaceOverlay;
        can.sortingOrder = 26000;
        var scaler = canvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // A match value of 1 scales by screen height alone, so the dial keeps the same proportion
        // of the screen height on wide screens.
        scaler.matchWidthOrHeight = 1;

        var root = Ugui.Node(canvas.transform, "Dial"); Centre(root, Vector2.zero, Vector2.zero);
        dial = root;
        dialFade = root.gameObject.AddComponent<CanvasGroup>();
        openedAt = Time.unscaledTime;
        look = Choose();
        if (!look.Ornate)
        {
            var shadow = 744f;
            Centre(WeaponDialGraphic.Create(root, "Shadow", new Color(0, 0, 0, .7f), 0, shadow / 2f, 1, 0, false, true).rectTransform,
                Vector2.zero, new Vector2(shadow, shadow));
        }

        // Each wedge graphic is drawn in a square of side (262 + 2) * 2 = 528, which fits the
        // outer radius plus half the gap.
        var side = (Outer + Gap / 2f) * 2f;
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Sector i is centred at i * 360 / n degrees clockwise from the top. Using (sin, cos)
            // makes 0° point up; for n = 4, i = 1 gives 90° and direction (1, 0). The rotation is
            // negated because positive z rotation turns the UI counter-clockwise.
            var centre = i * 360f / items.Count;
            var radians = centre * Mathf.Deg2Rad;
            var direction = new Vector2(Mathf.Sin(radians), Mathf.Cos(radians));
            var wedgeRotation = Quaternion.Euler(0, 0, -centre);

            var group = Ugui.Node(root, "Piece"); Centre(group, Vector2.zero, Vector2.zero);
            // Each sector starts invisible and fully transparent; Animate fades it in after the
            // opening delay.
            var fade = group.gameObject.AddComponent<CanvasGroup>(); fade.alpha = 0;
            var aura = WeaponDialGraphic.Create(group, "Aura", Palette.WithAlpha(look.Aura, 0), Inner, Outer, items.Count, Gap);
            Centre(aura.rectTransform, Vector2.zero, new Vector2(side, side));
            aura.rectTransform.localRotation = wedgeRotation;
            var fill = WeaponDialGraphic.Create(group, "Segment", look.Fill, Inner, Outer, items.Count, Gap);
            Centre(fill.rectTransform, Vector2.zero, new Vector2(side, side));
            fill.rectTransform.localRotation = wedgeRotation;
            var edge = WeaponDialGraphic.Create(group, "Edge", look.Edge, Inner, Outer, items.Count, Gap, true);
            Centre(edge.rectTransform, Vector2.zero, new Vector2(side, side));
            edge.rectTransform.localRotation = wedgeRotation;

            var icon = Ugui.Image(group, item.m_shared.m_name, item.GetIcon(), Color.white);
            Centre(icon.rectTransform, direction * IconRadius, new Vector2(Icon, Icon));
            icon.preserveAspect = true;
            var meta = Ugui.Text(group, "Key and stack", "", look.Body, 12, look.Muted,
                TMPro.TextAlignmentOptions.Center);
            // The key-and-stack text sits 51 units below the icon, and the durability bar sits 64
            // units below it.
            Centre(meta.rectTransform, direction * IconRadius + new Vector2(0, -51), new Vector2(72, 18));
            Outline(meta);

            var slot = new Slot
            {
                Item = item, Fill = fill, Edge = edge, Icon = icon,
                IconRect = icon.rectTransform, Aura = aura, Group = group, Fade = fade, Direction = direction,
                Metadata = meta
            };
            var durabilityCentre = direction * IconRadius + new Vector2(0, -64);
            slot.DurabilityTrack = Ugui.Image(group, "Durability track", theme.White,
                Palette.Hex(0x626B64, .45f));
            Centre(slot.DurabilityTrack.rectTransform, durabilityCentre, new Vector2(34, 2));
            slot.Durability = Ugui.Image(group, "Durability", theme.White, Palette.Success);
            Centre(slot.Durability.rectTransform, durabilityCentre, new Vector2(34, 2));
            // A left pivot moved left by half the bar's width (17) keeps the bar's left end fixed
            // while Paint shrinks its width.
            slot.Durability.rectTransform.pivot = new Vector2(0, .5f);
            slot.Durability.rectTransform.anchoredPosition -= new Vector2(17f, 0);
            if (look.Ornate)
            {
                // Each ornate sector gets a 14-unit diamond at its centre on radius 282 and two
                // 8-unit diamonds at ±spread degrees on radius 274. For n = 6, spread = 30 - 5 =
                // 25°. They start at scale zero and grow with Glow.
                var spread = 180f / items.Count - 5f;
                foreach (var point in new[]{ (0f, 282f, 14f), (-spread, 274f, 8f), (spread, 274f, 8f) })
                {
                    var angle = (centre + point.Item1) * Mathf.Deg2Rad;
                    var mark = Ugui.Image(group, "Mark", theme.Diamond, Palette.GoldBright);
                    Centre(mark.rectTransform,
                        new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * point.Item2, new Vector2(point.Item3, point.Item3));
                    mark.rectTransform.localScale = Vector3.zero;
                    slot.Marks.Add(mark.rectTransform);
                }
            }
            slots.Add(slot);
        }

        if (look.Ornate)
            Ornaments(root, items.Count);

        // The hub is created after the sectors, so it draws on top of them.
        Centre(WeaponDialGraphic.Create(root, "Hub", look.Hub, 0, Hub).rectTransform, Vector2.zero, new Vector2(Hub * 2, Hub * 2));
        hubRing = WeaponDialGraphic.Create(root, "Hub Ring", look.Edge, 0, Hub, 1, 0, true);
        Centre(hubRing.rectTransform, Vector2.zero, new Vector2(Hub * 2, Hub * 2));
        needle = Ugui.Image(root, "Needle", theme.White, look.Accent).rectTransform;
        needle.anchorMin = needle.anchorMax = new Vector2(.5f, .5f);
        needle.pivot = new Vector2(.5f, 0);
        needle.anchoredPosition = Vector2.zero;
        // The knob is a diamond that Aim moves to the hub's edge along the aim direction.
        knob = Ugui.Image(root, "Knob", theme.Diamond, look.EdgeOn).rectTransform;
        Centre(knob, Vector2.zero, new Vector2(16, 16));
        if (!look.Ornate)
            Centre(Ugui.Image(root, "Origin", theme.Diamond, look.AccentDim).rectTransform, Vector2.zero, new Vector2(8, 8));

        // The text block sits inside the hub, stacked from top to bottom: category at y 55, title
        // at 23, detail at -16 and durability at -50.
        category = Ugui.Text(root, "Type and quality", "", look.Body, 10, look.Muted,
            TMPro.TextAlignmentOptions.Center, 1f);
        Centre(category.rectTransform, new Vector2(0, 55), new Vector2(160, 18));
        category.enableAutoSizing = true;
        category.fontSizeMin = 8f;
        category.fontSizeMax = 10f;
        title = Ugui.Text(root, "Title", "", look.Heading, 21, look.Title,
            TMPro.TextAlignmentOptions.Center);
        title.textWrappingMode = TMPro.TextWrappingModes.Normal;
        title.enableAutoSizing = true;
        title.fontSizeMin = 13f;
        title.fontSizeMax = 21f;
        Centre(title.rectTransform, new Vector2(0, 23), new Vector2(165, 42));
        detail = Ugui.Text(root, "Detail", "", look.Body, 12, look.Muted,
            TMPro.TextAlignmentOptions.Center);
        detail.textWrappingMode = TMPro.TextWrappingModes.Normal;
        detail.enableAutoSizing = true;
        detail.fontSizeMin = 9f;
        detail.fontSizeMax = 12f;
        Centre(detail.rectTransform, new Vector2(0, -16), new Vector2(165, 32));
        durability = Ugui.Text(root, "Durability", "", look.Body, 12,
            Palette.Success, TMPro.TextAlignmentOptions.Center);
        Centre(durability.rectTransform, new Vector2(0, -50), new Vector2(160, 20));
        foreach (var label in new[] { category, title, detail, durability }) Outline(label);
    }

    /// <summary>
    /// Outlines exist only in the ornate style, and Animate syncs them every frame.
    /// </summary>
    void Outline(TMPro.TMP_Text label)
    {
        if (look.Ornate) outlines.Add(new TextOutline(label, true, 1f, 1f));
    }

    void Ornaments(RectTransform root, int count)
    {
        var side = 552f;
        Centre(WeaponDialGraphic.Create(root, "Halo", Palette.WithAlpha(Palette.Gold, .7f), 0, 274f, 1, 0, true).rectTransform,
            Vector2.zero, new Vector2(side, side));
        // Gems sit at (i + 0.5) * 360 / n, halfway between sector centres, on radius 274. A single
        // item gets the halo but no gems.
        for (var i = 0; i < count && count > 1; i++)
        {
            var radians = (i + .5f) * Mathf.PI * 2f / count;
            Centre(Ugui.Image(root, "Gem", theme.Diamond, Palette.Gold).rectTransform,
                new Vector2(Mathf.Sin(radians), Mathf.Cos(radians)) * 274f, new Vector2(10, 10));
        }
    }

    /// <summary>
    /// Anchors and pivot are set to the parent's centre, so at is an offset from that centre and
    /// size becomes the exact width and height.
    /// </summary>
    static void Centre(RectTransform rect, Vector2 at, Vector2 size)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
        rect.anchoredPosition = at;
        rect.sizeDelta = size;
    }

    void Aim()
    {
        // Clamping to Reach means a reversal of direction never needs more than about 120 units of
        // mouse travel.
        aim += ZInput.GetMouseDelta();
        if (aim.magnitude > Reach) aim = aim.normalized * Reach;
        // Accept gamepad aim, and never make the controller's idle stick drift choose a weapon.
        var joy = new Vector2(ZInput.GetJoyRightStickX(), -ZInput.GetJoyRightStickY());
        // A stick tilted past 0.4 replaces the aim at full reach. Below that the old aim is kept,
        // so letting go of the stick leaves the last selection standing.
        if (joy.magnitude > .4f) aim = joy.normalized * Reach;

        var selected = -1;
        if (aim.magnitude > Dead)
        {
            // Atan2(x, y) measures clockwise from up, matching Build's layout. Rounding picks the
            // nearest sector centre, and the modulo folds the wrap-around. With 8 sectors of 45°,
            // 350° gives 7.78, which rounds to 8 and folds to 0; 100° gives 2.22, which becomes 2.
            var angle = Mathf.Atan2(aim.x, aim.y) * Mathf.Rad2Deg;
            if (angle < 0) angle += 360;
            selected = Mathf.RoundToInt(angle / (360f / slots.Count)) % slots.Count;
        }
        // Paint runs when the selection changes, and otherwise every 0.2 s, so equipped state,
        // stack and durability stay current.
        if (selected != chosen) { chosen = selected; Paint(); }
        else if (Time.unscaledTime >= nextDetails) Paint();
        // The knob shows once aim exceeds 12% of Reach (7.2 units), a little beyond the dead zone
        // of 5. It is tinted when a sector is chosen.
        var engaged = Mathf.Clamp01(aim.magnitude / Reach) > .12f;
        var stand = engaged ? aim.normalized * Hub : Vector2.zero;
        needle.gameObject.SetActive(false);
        knob.anchoredPosition = stand;
        knob.localRotation = Quaternion.Euler(0, 0, -Mathf.Atan2(aim.x, aim.y) * Mathf.Rad2Deg);
        knob.gameObject.SetActive(engaged);
        knob.GetComponent<Image>().color = chosen >= 0 ? look.EdgeOn : look.Muted;
        Animate();
    }

    /// <summary>
    /// Cubic ease-out: t = 0.5 gives 1 - 0.125 = 0.875. Input is clamped, so negative elapsed times
    /// hold at 0.
    /// </summary>
    static float EaseOut(float t)
    {
        t = Mathf.Clamp01(t);
        return 1f - (1f - t) * (1f - t) * (1f - t);
    }

    /// <summary>The open and sector retarget animation, frame-rate independent.</summary>
    void Animate()
    {
        // blend = 1 - exp(-16 dt) gives the same decay per second at any frame rate: about 0.23
        // per frame at 60 fps and 0.41 at 30 fps. Unscaled time keeps the animation running when
        // the time scale changes.
        var elapsed = Time.unscaledTime - openedAt;
        var blend = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 16f);
        // The dial fades in over 0.1 s and grows from 0.9 to full scale over 0.14 s.
        dialFade.alpha = EaseOut(elapsed / .1f);
        dial.localScale = Vector3.one * Mathf.Lerp(BackgroundOpacity, 1f, EaseOut(elapsed / .14f));
        for (var i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            // Sectors wait 0.03 s, then over 0.18 s fade in, slide in from 80 units out and shrink
            // from 1.12 to 1.
            var head = EaseOut((elapsed - .03f) / .18f);
            var focus = i == chosen;
            slot.Push = Mathf.Lerp(slot.Push, focus ? 18 : 0, blend);
            slot.Glow = Mathf.Lerp(slot.Glow, focus ? 1 : 0, blend);
            slot.Fade.alpha = head;
            slot.Group.anchoredPosition = slot.Direction * ((1f - head) * 80f + slot.Push);
            slot.Group.localScale = Vector3.one * Mathf.Lerp(1.12f, 1, head);
            slot.IconRect.localScale = Vector3.one * (1f + .22f * slot.Glow);
            slot.Aura.color = Palette.WithAlpha(look.Aura, (look.Ornate ? .08f : .5f) * slot.Glow);
            slot.Aura.rectTransform.localScale = Vector3.one * (1f + .07f * slot.Glow);
            var t = slot.Glow - 1f;
            // This is the common ease-out-back curve applied to Glow, which overshoots before
            // settling at 1; Glow 0.7 gives about 1.08. Below 0.01 the marks snap to scale 0 so
            // they hide fully.
            var flip = slot.Glow < .01f ? 0f : 1f + 2.70158f * t * t * t + 1.70158f * t * t;
            foreach (var mark in slot.Marks) mark.localScale = Vector3.one * flip;
        }
        foreach (var outline in outlines) outline.Sync();
    }

    void Paint()
    {
        // Each Paint schedules the next periodic repaint 0.2 s ahead.
        nextDetails = Time.unscaledTime + .2f;
        for (var i = 0; i < slots.Count; i++)
        {
            var s = slots[i];
            var focus = i == chosen;
            var held = s.Item.m_equipped;
            // Focus takes precedence over the equipped colours.
            s.Fill.color = focus ? look.FillOn : held ? look.FillHand : look.Fill;
            s.Edge.color = focus ? look.EdgeOn : held ? look.EdgeHand : look.Edge;
            s.Icon.color = focus || held ? Color.white : new Color(1, 1, 1, .8f);
            // A hotbar number appears only for the top row, as x + 1, so grid position (2, 0)
            // shows "3". Stackable items show a count such as "×5". Trim drops the spacing when
            // either part is empty.
            var key = s.Item.m_gridPos.y == 0 ? (s.Item.m_gridPos.x + 1).ToString() : "";
            var stack = s.Item.m_shared.m_maxStackSize > 1 ? "×" + s.Item.m_stack : "";
            s.Metadata.text = (key + "  " + stack).Trim();
            if (s.Durability)
            {
                var visible = s.Item.m_shared.m_useDurability;
                s.Durability.gameObject.SetActive(visible);
                s.DurabilityTrack.gameObject.SetActive(visible);
                if (visible)
                {
                    var slotRemaining = s.Item.GetDurabilityPercentage();
                    // The bar width is 34 times the remaining fraction, so 0.5 remaining gives 17.
                    s.Durability.rectTransform.sizeDelta = new Vector2(34f * slotRemaining, 2);
                    s.Durability.color = DurabilityColor(slotRemaining);
                }
            }
        }
        hubRing.color = chosen >= 0 ? look.Accent : look.Edge;
        if (chosen < 0)
        {
            title.text = ""; category.text = durability.text = "";
            detail.text = "Aim to choose";
            return;
        }

        var item = slots[chosen].Item;
        title.text = Localization.instance.Localize(item.m_shared.m_name);
        // Shields, torches and tools get fixed labels. Other items use their localized skill name,
        // with "Weapon" when no translation exists.
        var type = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? "Shield"
            : item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ? "Torch"
            : item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool ? "Tool"
            : Label("$skill_" + item.m_shared.m_skillType.ToString().ToLowerInvariant(), "Weapon");
        // The line is uppercased, for example "SWORDS · QUALITY 3 · IN HAND".
        category.text = $"{type} · {Label("$item_quality", "Quality")} {item.m_quality}{(item.m_equipped ? " · In hand" : "")}".ToUpperInvariant();
        detail.text = DamageSummary(item);
        var remaining = item.GetDurabilityPercentage();
        durability.text = item.m_shared.m_useDurability
            ? $"{Label("$item_durability", "Durability")} {Mathf.RoundToInt(remaining * 100)}%" : "";
        durability.color = DurabilityColor(remaining);
    }

    /// <summary>
    /// Below 10% remaining this returns the health colour, below 25% the stamina colour, and
    /// otherwise a fixed hex colour.
    /// </summary>
    static Color DurabilityColor(float remaining) => remaining < .1f ? Palette.Health
        : remaining < .25f ? Palette.Stamina : Palette.Hex(0x9BC48A, 1);

    /// <summary>
    /// A result starting with "[" or "$" is taken as an untranslated token and replaced by the
    /// English fallback.
    /// </summary>
    static string Label(string token, string fallback)
    {
        var value = Localization.instance.Localize(token);
        return value.StartsWith("[", StringComparison.Ordinal) || value.StartsWith("$", StringComparison.Ordinal)
            ? fallback
            : value;
    }

    /// <summary>
    /// Shield block power comes first, then each damage type above zero in a fixed order, formatted
    /// with at most one decimal (30 gives "30"). Types at zero are left out, and an item with none
    /// yields an empty string.
    /// </summary>
    static string DamageSummary(ItemDrop.ItemData item)
    {
        var damage = item.GetDamage();
        var parts = new List<string>();
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && item.GetBaseBlockPower() > 0)
            parts.Add(Label("$item_blockarmor", "Block") + " " + item.GetBaseBlockPower().ToString("0.#"));
        void add(string key, string label, float amount)
        {
            if (amount > 0) parts.Add(Label("$inventory_" + key, label) + " " + amount.ToString("0.#"));
        }
        add("damage", "Damage", damage.m_damage); add("blunt", "Blunt", damage.m_blunt);
        add("slash", "Slash", damage.m_slash); add("pierce", "Pierce", damage.m_pierce);
        add("chop", "Chop", damage.m_chop); add("pickaxe", "Pickaxe", damage.m_pickaxe);
        add("fire", "Fire", damage.m_fire); add("frost", "Frost", damage.m_frost);
        add("lightning", "Lightning", damage.m_lightning); add("poison", "Poison", damage.m_poison);
        add("spirit", "Spirit", damage.m_spirit);
        return string.Join(" · ", parts);
    }
}
