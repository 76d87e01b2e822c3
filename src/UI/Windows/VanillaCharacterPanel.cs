/*
 * Puts a character panel of gear, provision and optional arrow slots beside the game's inventory
 * window. It also dims grid cells that don't match a chosen category. Each tick,
 * VanillaCharacterPanel checks the InventoryGui instance, the layout setting, the inventory width
 * and the player panel's size, and rebuilds its objects when any of them changes. Each slot is a
 * clone of the game's inventory element prefab and is tied to one fixed grid position; every cell
 * is redrawn from the local player's inventory on each tick. VanillaInventoryStyle copies sprites,
 * fonts and colours from the game's own widgets. VanillaCategoryGrid keeps each cell's original
 * alpha so Dispose can put it back.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Ironbound.Configuration;
using Ironbound.Features.Equipment;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Ironbound.UI.Windows;

internal sealed class VanillaCharacterPanel: IDisposable {
    /// <summary>
    /// Caption is the height reserved for a caption above a row, Gap is the spacing between cells,
    /// and Overhang is the extra space left before a new caption.
    /// </summary>
    private const float Caption = 22f, Gap = 6f, Overhang = 10f;
    private readonly InterfaceSettings settings;
    private readonly Theme theme;
    private readonly InventoryPanel ironbound;
    private InventoryGui? gui;
    private RectTransform? root;
    /// <summary>
    /// The layout, inventory width and panel size recorded by the last Build; Tick compares against
    /// them to decide when to rebuild.
    /// </summary>
    private int built, builtWidth;
    private Vector2 builtSize;
    private readonly List<Cell> cells = new();
    private CharacterDashboard? dashboard;

    internal VanillaCharacterPanel(InterfaceSettings settings, Theme theme, InventoryPanel ironbound) {
        this.settings = settings; this.theme = theme; this.ironbound = ironbound;
    }
    internal void Tick() {
        InventoryGui? current = InventoryGui.instance;
        // A new InventoryGui instance makes the old references meaningless, so they are dropped
        // rather than destroyed.
        if (current != gui) { root = null; dashboard = null; cells.Clear(); gui = current; }
        if (!gui) return;
        int layout = InventoryPanel.LayoutOf(settings);
        // A layout of zero, or the Ironbound panel being wanted, means this panel must not exist;
        // Dispose does nothing when root is already null.
        if (ironbound.Wanted || layout == 0) { Dispose(); return; }
        if (!InventoryGui.IsVisible() || !Player.m_localPlayer) return;
        int width = Player.m_localPlayer.GetInventory().GetWidth();
        // Any change in layout, column count or the game panel's size rebuilds the panel from
        // scratch.
        if (!root || built != layout || builtWidth != width || builtSize != gui.m_player.rect.size) { Dispose(); Build(gui, layout, width); }
        Refresh(Player.m_localPlayer);
    }
    public void Dispose() {
        // Destroy only takes effect at the end of the frame, so the object is deactivated first to
        // hide it at once.
        if (root) { root.gameObject.SetActive(false); UnityEngine.Object.Destroy(root.gameObject); }
        root = null; dashboard = null; cells.Clear();
    }
    private void Build(InventoryGui inventoryGui, int layout, int columns) {
        built = layout; builtWidth = columns;
        RectTransform source = inventoryGui.m_player;
        InventoryGrid vanilla = inventoryGui.m_playerGrid;
        builtSize = source.rect.size;
        bool archery = BetterArcheryCompat.Active;
        // Four of the game's cell spacings, plus 12 px of margin on each side; grid is the inner
        // width.
        float width = vanilla.m_elementSpace * 4 + 24f;
        float height = builtSize.y;
        float grid = width - 24f;
        // Cell size is the smallest of three limits: the game's spacing, a fifth of the grid after
        // four 6 px gaps, and the height left after fixed rows split over three rows (four with
        // archery). It is floored and kept at 1 or more. Example: with spacing 70, grid is 280 and
        // (280-24)/5 = 51.2; with height 600, (600-204)/3 = 132; so cell is 51.
        float cell = Mathf.Max(1f, Mathf.Floor(Mathf.Min(vanilla.m_elementSpace, (grid - 24f) / 5f, (height - (archery ? 236f : 204f)) / (archery ? 4f : 3f))));
        // Placed to the right of the game's player panel, 20 px plus Gap past its width.
        root = Ugui.At(Ugui.Node(source, "Ironbound Character Vanilla"), builtSize.x + 20f + Gap, 0f, width, height);
        VanillaInventoryStyle.Board(source, root);
        TMP_Text template = inventoryGui.m_stackAllButton.GetComponentInChildren<TMP_Text>(true);
        AddCaption(template, "Worn", 12f, 6f, grid);
        // Maps a gear slot index to a place in a five-column layout, with slots 4 and 5 swapped.
        // Place % 5 gives the column and place / 5 the row, so slot 4 goes to place 5, which is
        // column 0 of row 1.
        int[] order = { 0, 1, 2, 3, 5, 4, 6, 7 };
        for (int slot = 0; slot < CharacterSlots.Gear.Length; slot++) {
            // Disabled extra utility slots are skipped, and their places stay empty so the other
            // slots keep their positions.
            if (!settings.Features.ExtraUtilitySlots.Value && Array.IndexOf(CharacterSlots.ExtraUtility, slot) >= 0) continue;
            int place = order[slot];
            AddCell(vanilla, CharacterSlots.GearSlot(slot), 12f + place % 5 * (cell + Gap), 30f + place / 5 * (cell + Gap), cell, Capital(InventoryPanel.GearNames[slot]), false);
        }
        if (archery) {
            // The quiver takes column 3 of the second gear row.
            AddCell(vanilla, CharacterSlots.GearSlot(8), 12f + 3f * (cell + Gap), 30f + cell + Gap, cell, "Quiver", false);
        }
        float provisionY = 30f + cell * 2f + Gap + Overhang;
        AddCaption(template, "Provisions", 12f, provisionY, grid);
        // Six provision cells with five 6 px gaps must fit the grid width: with grid 280,
        // (280-30)/6 is about 41.7, which is smaller than a cell of 51.
        float smaller = Mathf.Min(cell, (grid - 30f) / 6f), row = provisionY + Caption;
        for (int slot = 0; slot < 6; slot++) AddCell(vanilla, CharacterSlots.ProvisionSlot(slot), 12f + slot * (smaller + Gap), row, smaller, "Food", true);
        if (archery) {
            float arrowY = row + smaller + Overhang;
            AddCaption(template, "Arrows", 12f, arrowY, grid);
            for (int slot = 0; slot < 3; slot++) AddCell(vanilla, BetterArcheryCompat.ArrowSlot(slot), 12f + slot * (cell + Gap), arrowY + Caption, cell, "Arrow", true);
        }
        // The dashboard fills a 108 px band just above the 12 px bottom margin.
        dashboard = new CharacterDashboard(theme, root, 12f, height - 12f - 108f, grid, true);
    }
    /// <summary>
    /// Requires a non-empty name, because the first character is sliced out directly.
    /// </summary>
    private static string Capital(string name) => name[..1] + name[1..].ToLowerInvariant();
    private void AddCaption(TMP_Text template, string text, float x, float y, float w) {
        TMP_Text label = UnityEngine.Object.Instantiate(template, root);
        label.name = text; label.text = text; label.fontSize = 14f;
        label.alignment = TextAlignmentOptions.BottomLeft; label.raycastTarget = false;
        Ugui.At(label, x + 6f, y, w - 12f, 19f);
    }
    private void AddCell(InventoryGrid grid, Vector2i position, float x, float y, float size, string label, bool worn) {
        GameObject shell = UnityEngine.Object.Instantiate(grid.m_elementPrefab, root);
        shell.name = $"Slot {position.x},{position.y}";
        RectTransform rect = (RectTransform)shell.transform;
        // Anchored to the top-left with a centred pivot, so the anchored position is the cell's
        // centre, measured downward.
        rect.anchorMax = rect.anchorMin = new Vector2(0, 1);
        rect.pivot = new Vector2(.5f, .5f);
        rect.anchoredPosition = new Vector2(x + size / 2f, -(y + size / 2f));
        // Scales the game-sized element to the requested size; for example, 51 / 70 gives about
        // 0.73.
        rect.localScale = Vector3.one * (size / grid.m_elementSpace);
        InventoryElement element = shell.GetComponent<InventoryElement>();
        element.Initialize(position.x, position.y);
        element.m_selected.SetActive(false);
        // The element's key-binding text is reused as the placeholder label, stretched over the
        // whole cell.
        TMP_Text binding = shell.transform.Find("binding").GetComponent<TMP_Text>();
        binding.enabled = true; binding.text = label; binding.fontSize = 13f;
        binding.alignment = TextAlignmentOptions.Center; binding.color = new Color(1f, 1f, 1f, .7f);
        binding.textWrappingMode = TextWrappingModes.NoWrap; binding.overflowMode = TextOverflowModes.Overflow;
        binding.rectTransform.anchorMin = Vector2.zero; binding.rectTransform.anchorMax = Vector2.one;
        binding.rectTransform.offsetMin = binding.rectTransform.offsetMax = Vector2.zero;
        Cell cell = new Cell(element, binding, position, worn);
        UIInputHandler input = shell.GetComponentInChildren<UIInputHandler>();
        // The lambdas read cell.Item at click time, so they act on whatever item the latest Show
        // stored.
        input.m_onLeftClick += _ => SlotActions.Click(gui!, grid, position, cell.Item, false);
        input.m_onRightDown += _ => SlotActions.Click(gui!, grid, position, cell.Item, true);
        cells.Add(cell);
    }
    private void Refresh(Player player) {
        Inventory inventory = player.GetInventory();
        dashboard?.Refresh(player, inventory);
        // The item being dragged, so its source cell can show a greyed icon.
        ItemDrop.ItemData? drag = SlotActions.DragItem(gui!);
        RectTransform anchor = gui!.m_playerGrid.m_tooltipAnchor;
        foreach (Cell cell in cells) cell.Show(inventory.GetItemAt(cell.Position.x, cell.Position.y), player, drag, anchor);
    }

    private sealed class Cell {
        internal readonly Vector2i Position;
        private readonly InventoryElement element;
        private readonly TMP_Text placeholder;
        private readonly bool markWorn;
        /// <summary>
        /// Caches the item and stack count whose tooltip is set; the stack starts at -1 so the
        /// first item always builds its tooltip.
        /// </summary>
        private ItemDrop.ItemData? tooltipFor;
        private int tooltipStack = -1;
        internal ItemDrop.ItemData? Item;
        internal Cell(InventoryElement element, TMP_Text placeholder, Vector2i position, bool markWorn) {
            this.element = element; this.placeholder = placeholder; Position = position; this.markWorn = markWorn;
        }
        internal void Show(ItemDrop.ItemData? item, Player player, ItemDrop.ItemData? drag, RectTransform anchor) {
            // The placeholder text shows only while the cell is empty.
            Item = item; placeholder.enabled = item == null; element.m_icon.enabled = item != null;
            if (item == null) {
                element.m_durability.gameObject.SetActive(false);
                element.m_amount.enabled = element.m_quality.enabled = element.m_equiped.enabled = element.m_queued.enabled = element.m_noteleport.enabled = element.m_food.enabled = false;
                element.m_tooltip.m_text = element.m_tooltip.m_topic = "";
                // Forgets the cached tooltip so the next item to arrive rebuilds it.
                tooltipFor = null; return;
            }
            element.m_icon.sprite = item.GetIcon();
            element.m_icon.color = item == drag ? Color.grey : Color.white;
            bool damaged = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            element.m_durability.gameObject.SetActive(damaged);
            if (damaged) {
                // A broken item shows a full bar that flips between red and clear as sin(time·10)
                // changes sign, about every 0.31 s.
                if (item.m_durability <= 0f) { element.m_durability.SetValue(1f); element.m_durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.clear); }
                else { element.m_durability.SetValue(item.GetDurabilityPercentage()); element.m_durability.ResetColor(); }
            }
            // Gear cells (markWorn false) always show the equipped marker; provision and arrow
            // cells show it only for an equipped item.
            element.m_equiped.enabled = !markWorn || item.m_equipped;
            element.m_queued.enabled = player.IsEquipActionQueued(item);
            // The no-teleport marker is hidden once the TeleportAll global key is set.
            element.m_noteleport.enabled = !item.m_shared.m_teleportable && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
            ItemDrop.ItemData.SharedData data = item.m_shared;
            bool provisions = data.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                (data.m_food > 0f || data.m_foodStamina > 0f || data.m_foodEitr > 0f);
            element.m_food.enabled = provisions;
            // Blue when eitr is more than twice both health and stamina, red when health is more
            // than twice stamina, and yellow when stamina is more than twice health; otherwise
            // white. Example: food 10, stamina 30, eitr 0 fails the first two tests, and 10 < 15
            // makes it yellow.
            if (provisions) element.m_food.color = data.m_food < data.m_foodEitr / 2f && data.m_foodStamina < data.m_foodEitr / 2f ? new Color(.6f, .6f, 1f) :
                data.m_foodStamina < data.m_food / 2f ? new Color(1f, .5f, .5f) : data.m_food < data.m_foodStamina / 2f ? new Color(1f, 1f, .5f) : Color.white;
            element.m_quality.enabled = data.m_maxQuality > 1;
            if (data.m_maxQuality > 1) element.m_quality.text = item.m_quality.ToString();
            element.m_amount.enabled = data.m_maxStackSize > 1;
            if (data.m_maxStackSize > 1) element.m_amount.text = $"{item.m_stack}/{data.m_maxStackSize}";
            // The tooltip is rebuilt only when the item or its stack count changes, not on every
            // tick.
            if (tooltipFor == item && tooltipStack == item.m_stack) return;
            tooltipFor = item; tooltipStack = item.m_stack;
            element.m_tooltip.Set(data.m_name, item.GetTooltip(-1), anchor);
        }
    }
}

internal static class VanillaInventoryStyle {
    /// <summary>
    /// Clones the stack-all button's label so the text uses the game's font; long text is cut with
    /// an ellipsis.
    /// </summary>
    internal static TMP_Text Text(InventoryGui gui, Transform parent, string name, string text, float size,
                                  TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft) {
        TMP_Text label = UnityEngine.Object.Instantiate(gui.m_stackAllButton.GetComponentInChildren<TMP_Text>(true), parent);
        label.name = name; label.text = text; label.fontSize = size; label.alignment = alignment;
        label.raycastTarget = false; label.richText = true;
        label.textWrappingMode = TextWrappingModes.NoWrap; label.overflowMode = TextOverflowModes.Ellipsis;
        return label;
    }
    /// <summary>
    /// Copies the stack-all button's sprite, image settings and colour block, and labels the button
    /// with its own name.
    /// </summary>
    internal static Button Button(InventoryGui gui, Transform parent, string name, Rect rect, Action click) {
        Image source = (Image)gui.m_stackAllButton.targetGraphic;
        Image image = Ugui.At(Ugui.Image(parent, name, source.sprite, Color.white, raycast: true), rect);
        image.type = source.type; image.material = source.material; image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        Button button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image; button.colors = gui.m_stackAllButton.colors;
        button.onClick.AddListener(() => click());
        Ugui.Stretch(Text(gui, image.transform, "Label", name, 14f, TextAlignmentOptions.Center), 4f, 0f, 4f, 0f);
        return button;
    }
    internal static void Board(Transform sourcePanel, Transform parent) {
        Transform backdrop = sourcePanel.Find("Bkg");
        Image source = backdrop ? backdrop.GetComponent<Image>() : null;
        // Copies the game panel's Bkg backdrop, extended 10 px past each edge. If there is no Bkg,
        // it falls back to a plain brown fill and returns before copying image settings.
        Image panel = Ugui.Stretch(Ugui.Image(parent, "Bkg", source ? source.sprite : null, source ? source.color : Palette.Hex(0x30251b), raycast: true), -10f, -10f, -10f, -10f);
        if (!source) return;
        panel.type = source.type; panel.material = source.material; panel.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
    }
}

internal sealed class VanillaCategoryGrid: IDisposable {
    internal void Refresh(InventoryGrid grid, Inventory inventory, PackCategory category, bool dragging) {
        // Drops entries whose CanvasGroup has been destroyed, which Unity's null check reports as
        // false.
        expired.Clear();
        foreach (KeyValuePair<CanvasGroup, (float Alpha, bool Added)> pair in groups)
            if (!pair.Key) expired.Add(pair.Key);
        foreach (CanvasGroup group in expired) groups.Remove(group);
        int index = 0;
        foreach (Transform child in grid.m_gridRoot) {
            InventoryElement? element = child.GetComponent<InventoryElement>();
            if (!element) continue;
            // Counts only InventoryElement children and maps them in row-major order: with width
            // 8, index 10 reads cell (2,1).
            ItemDrop.ItemData item = inventory.GetItemAt(index % inventory.GetWidth(), index / inventory.GetWidth());
            index++;
            bool added = !child.TryGetComponent(out CanvasGroup group);
            if (added) group = child.gameObject.AddComponent<CanvasGroup>();
            // The original alpha is recorded only once, so repeated calls scale from the original
            // value and never compound the dimming.
            if (!groups.ContainsKey(group)) groups.Add(group, (group.alpha, added));
            // Dragging, the All category, an empty cell, a matching category or a selected element
            // keeps the cell at full strength.
            bool relevant = dragging || category == PackCategory.All || item == null || InventoryCategories.Of(item.m_shared) == category || element.m_selected.activeSelf;
            group.alpha = groups[group].Alpha * (relevant ? 1f : .28f);
        }
    }
    public void Dispose() {
        foreach (KeyValuePair<CanvasGroup, (float Alpha, bool Added)> pair in groups)
            if (pair.Key) { pair.Key.alpha = pair.Value.Alpha; if (pair.Value.Added) UnityEngine.Object.Destroy(pair.Key); }
        groups.Clear(); expired.Clear();
    }
    private readonly Dictionary<CanvasGroup, (float Alpha, bool Added)> groups = new();
    private readonly List<CanvasGroup> expired = new();
}
