/*
 * Replaces the player half of the inventory window with a custom-drawn panel, while the game's own
 * grid object and drag handling still act on the items. Tick is the per-frame entry point. It
 * tears everything down when the window instance changes or the style setting turns the panel off.
 * It rebuilds the layout when the panel size, grid dimensions or character-column layout change,
 * and otherwise only refreshes. Build hides the native visuals through HideVanilla, recording each
 * change in the undo list, then lays out grid slots, the footer row and an optional character
 * column. Refresh copies inventory state into those views every frame, and Restore replays the
 * undo list so the native images and canvas groups get their earlier values back.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Ironbound.Configuration;
using Ironbound.Features.Equipment;
using Ironbound.Features.NearbyStorage;
using Ironbound.Features.QualityOfLife;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ironbound.UI.Windows
{
    /// <summary>Ironbound's replica of the player inventory pane; the native grid and drag model stay vanilla.</summary>
    internal sealed class InventoryPanel : IDisposable
    {
        /// <summary>
        /// Side length of one grid cell in pixels, recomputed by every Build; it holds 60 only
        /// until the first build.
        /// </summary>
        internal float SlotSize { get; private set; } = 60f;

        private const float Pad = 12f;
        private const float Gap = 6f;
        private const float SideGap = 16f;
        private const float FooterHeight = 26f;
        private const float HeaderHeight = 50f;

        private readonly InterfaceSettings settings;
        private readonly Theme theme;
        /// <summary>
        /// Each entry pairs the object a change was made to with the action that reverts it;
        /// Restore skips entries whose owner Unity has already destroyed.
        /// </summary>
        private readonly List<(UnityEngine.Object Owner, Action Restore)> undo = new List<(UnityEngine.Object, Action)>();
        /// <summary>
        /// Native children already hidden; without this set a rebuild would hide them again and
        /// record their hidden alpha of 0 as the value to restore.
        /// </summary>
        private readonly HashSet<Transform> maskedChildren = new HashSet<Transform>();

        private InventoryGui gui;
        private RectTransform root;
        private readonly List<SlotView> slots = new List<SlotView>();
        /// <summary>
        /// Character-column views keyed by Key(grid position), so Refresh can match an item's grid
        /// position to its view directly.
        /// </summary>
        private readonly Dictionary<int, SlotView> extras = new Dictionary<int, SlotView>();
        private readonly List<Image> backgrounds = new List<Image>();
        private ItemCard card;
        private readonly List<InventoryGuide.Tab> categoryChips = new List<InventoryGuide.Tab>();
        private PackCategory category;
        private InventoryGuide.Summary summary;
        private CharacterDashboard dashboard;
        private TextMeshProUGUI closeHint;
        private TextMeshProUGUI quickStackLabel;
        private Button deleteButton;
        private TextMeshProUGUI chests;
        private TextMeshProUGUI result;
        /// <summary>
        /// Starts far in the past so that the result line is fully faded and the chest count shows
        /// until the first action writes a result.
        /// </summary>
        private float resultTime = -10f;
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = QuickStackCommand.DragItem;
        /// <summary>
        /// Reads the native grid's private gamepad cursor through a Harmony field accessor, so
        /// Refresh can mirror the selection.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, Vector2i> GamepadSelection =
            AccessTools.FieldRefAccess<InventoryGrid, Vector2i>("m_selected");
        /// <summary>
        /// Captions for the worn slots, indexed by the same i that CharacterColumn passes to
        /// CharacterSlots.GearSlot.
        /// </summary>
        internal static readonly string[] GearNames = { "HEAD", "CHEST", "LEGS", "CAPE", "UTILITY", "TRINKET", "UTILITY", "UTILITY" };
        /// <summary>
        /// builtSize, builtWidth, builtHeight and builtCharacter record what the current layout was
        /// built for; Tick compares them with live values to decide on a rebuild.
        /// </summary>
        private Vector2 builtSize;
        private float panelHeight;
        private int builtWidth;
        private int builtHeight;
        private int builtCharacter;
        /// <summary>
        /// View under the pointer, or null; written only by the hover callbacks set in Build and
        /// AddExtra.
        /// </summary>
        private SlotView hovered;

        internal InventoryPanel(InterfaceSettings settings, Theme theme)
        {
            this.settings = settings;
            this.theme = theme;
        }

        /// <summary>
        /// An explicit Vanilla or Ironbound choice wins; any other inventory style follows the HUD
        /// style setting.
        /// </summary>
        internal bool Wanted => settings.Inventory.Value switch
        {
            InventoryStyle.Vanilla => false,
            InventoryStyle.Ironbound => true,
            _ => settings.Hud.Value == HudStyle.Ironbound
        };

        internal void Tick()
        {
            var instance = InventoryGui.instance;
            // The undo entries belong to the previous window instance, so they are replayed and
            // the panel discarded before the new instance is tracked.
            if (instance != gui)
            {
                Restore();
                gui = instance;
            }

            if (!gui) return;
            if (!Wanted)
            {
                Restore();
                return;
            }

            // When the window is hidden or there is no local player, the built panel is kept but
            // not refreshed.
            if (!InventoryGui.IsVisible() || !Player.m_localPlayer) return;
            var inventory = Player.m_localPlayer.GetInventory();
            var panel = gui.m_player;
            // Any change in panel size, grid width, grid rows or character layout invalidates
            // every computed rectangle, so the whole panel is rebuilt instead of patched.
            if (!root || panel.rect.size != builtSize || inventory.GetWidth() != builtWidth ||
                CharacterSlots.GridRows(inventory) != builtHeight || builtCharacter != CharacterLayout)
                Build(panel, inventory);
            Refresh(Player.m_localPlayer, inventory);
        }

        public void Dispose() => Restore();

        private void Restore()
        {
            // Entries are undone newest first, so later changes to the same object are reverted
            // before earlier ones.
            for (var i = undo.Count - 1; i >= 0; i--)
                if (undo[i].Owner) undo[i].Restore();
            undo.Clear();
            // Clearing this set lets the next HideVanilla mask the children again after they have
            // been restored.
            maskedChildren.Clear();
            ClearPanel();
        }

        private void ClearPanel()
        {
            if (root)
            {
                // Destroy only takes effect at the end of the frame; deactivating first hides the
                // old root for the rest of this frame.
                root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(root.gameObject);
            }

            // The card is parented to the native panel rather than to root, so destroying root
            // does not remove it.
            card?.Destroy();
            root = null;
            card = null;
            dashboard = null;
            deleteButton = null;
            slots.Clear();
            backgrounds.Clear();
            categoryChips.Clear();
            extras.Clear();
            hovered = null;
        }

        private void Build(RectTransform panel, Inventory inventory)
        {
            ClearPanel();
            HideVanilla(panel);
            builtSize = panel.rect.size;
            builtWidth = inventory.GetWidth();
            builtHeight = CharacterSlots.GridRows(inventory);

            var width = builtSize.x;
            var mainHeight = builtSize.y;
            var columns = builtWidth;
            var rows = builtHeight;
            var inventoryArea = mainHeight - HeaderHeight - Gap - Pad;
            // Cells are capped at 64 and floored to whole pixels. Example: width 570 and 8 columns
            // give (570-24-42)/8 = 63; height 400 and 4 rows give an area of 332 and (332-18)/4 =
            // 78.5; the result is min(63, 78.5, 64) = 63.
            var slot = Mathf.Floor(Mathf.Min((width - Pad * 2 - Gap * (columns - 1)) / columns,
                (inventoryArea - Gap * (rows - 1)) / rows, 64f));
            SlotSize = slot;
            var gridWidth = Pad + columns * slot + (columns - 1) * Gap;
            // The grid starts HeaderHeight + 12 down to leave room for the summary header; with 4
            // rows of 63 this is 62 + 252 + 18 = 332.
            var gridHeight = (HeaderHeight + 12f) + rows * slot + (rows - 1) * Gap;
            width = gridWidth + Pad;
            var contentBottom = gridHeight + Pad;
            // Continuing the example: contentBottom 344, footerY 384, actionY 420 and panelHeight
            // 448; the tab row sits at contentBottom between the grid and the footer.
            var footerY = contentBottom + 28f + Pad;
            var actionY = footerY + FooterHeight + 10f;
            panelHeight = actionY + 28f;
            // root's width is the grid's own width plus padding (570 in the example), not the
            // native panel's width, so the character column can sit to its right.
            root = Ugui.At<RectTransform>(Ugui.Node(panel, "Ironbound Inventory"), 0, 0, width, panelHeight);

            backgrounds.Clear();
            backgrounds.Add(Ugui.Stretch(Ugui.Image(root, "Frame", theme.PackSurface, Palette.HudGlass)));
            Ugui.Stretch(Ugui.Image(root, "Frame Edge", theme.PackEdge, Palette.Hex(0x3D4541)));

            summary = new InventoryGuide.Summary(theme, root, width, "INVENTORY", true);
            // The chips only store the chosen category; Refresh reads it every frame for emphasis,
            // chip state and the quick-stack label.
            InventoryGuide.Tabs(theme, root, Pad, contentBottom, categoryChips, value => { category = value; });

            Ugui.At<TextMeshProUGUI>(Ugui.Text(root, "Input Hints",
                "<color=#FFFFFF><b>LMB</b></color> move    <color=#FFFFFF><b>RMB</b></color> use / equip    " +
                "<color=#FFFFFF><b>SHIFT + LMB</b></color> split    <color=#FFFFFF><b>1–8</b></color> hotbar",
                theme.Body, 10.5f, InventoryCategories.Material, TextAlignmentOptions.MidlineLeft),
                Pad, actionY, width - Pad * 2 - 65f, 18f);
            closeHint = Ugui.At<TextMeshProUGUI>(Ugui.Text(root, "Close Hint", "", theme.Body, 10.5f,
                InventoryCategories.Material, TextAlignmentOptions.MidlineRight), width - Pad - 65f, actionY, 65f, 18f);

            var grid = gui.m_playerGrid;
            for (var y = 0; y < rows; y++)
                for (var x = 0; x < columns; x++)
                {
                    // Cell (x, y) sits at Pad + x·(slot+Gap) across and 62 + y·(slot+Gap) down,
                    // e.g. (2, 1) with slot 63 lands at (150, 131).
                    var area = new Rect(Pad + x * (slot + Gap), (HeaderHeight + 12f) + y * (slot + Gap), slot, slot);
                    // Only the top row gets number captions, 1 to the column count, matching the
                    // hotbar hint.
                    var view = new SlotView(theme, root, area, new Vector2i(x, y),
                        y == 0 ? (x + 1).ToString() : null, null, null, true, guide: true);
                    view.Input.Down = button => Click(grid, view, button);
                    // Leaving a view clears hovered only if that view is still the hovered one, so
                    // entering a neighbour before the exit event arrives keeps the newer hover.
                    view.Input.Hover = on => hovered = on ? view : ReferenceEquals(hovered, view) ? null : hovered;
                    slots.Add(view);
                }

            FooterRow(Pad, footerY, gridWidth - Pad);
            builtCharacter = CharacterLayout;
            // A layout key of 0 means no character column; otherwise it starts 10 px right of the
            // main frame.
            if (builtCharacter > 0)
                CharacterColumn(grid, inventory, width + 10f, slot);
            card = new ItemCard(theme, panel);
        }

        /// <summary>Quick Stack, Delete and the sort buttons, with the chest count / result line between them.</summary>
        private void FooterRow(float x, float y, float w)
        {
            var quickStack = PackButton("Quick Stack: All", x, y, 150f, FooterHeight, QuickStackNow);
            quickStackLabel = quickStack.GetComponentInChildren<TextMeshProUGUI>(true);
            var sortX = x + 162f;

            const float buttonGap = 3f;
            const float buttonWidth = 44f;
            // With x 12 and w 546 the three sort buttons start at 420, Delete sits at 358, and the
            // stats text spans 174 to 350.
            var sortRight = x + w - buttonWidth * 3 - buttonGap * 2;
            const float deleteWidth = 52f;
            var deleteX = sortRight - deleteWidth - 10f;
            deleteButton = PackButton("Delete", deleteX, y, deleteWidth, FooterHeight, DeleteHeld);
            ItemTrash.Attach(deleteButton, DeleteHeld);
            Ugui.OnHover(deleteButton, on =>
            {
                // The hint only appears while nothing is being dragged.
                if (on && DragItem.Invoke(gui) == null) ShowHint("Pick up an item, then press or drop it on Delete");
            });

            var stats = sortX;
            var statsWidth = deleteX - stats - 8f;
            // The chest count and the result line share one rectangle; Refresh cross-fades their
            // alphas so only one is readable at a time.
            chests = Ugui.At<TextMeshProUGUI>(Ugui.Text(root, "Chests", "", theme.Body, Pad, Palette.Muted,
                TextAlignmentOptions.MidlineLeft), stats, y, statsWidth, FooterHeight);
            result = Ugui.At<TextMeshProUGUI>(Ugui.Text(root, "Result", "", theme.Subtle, Pad,
                Palette.Bone, TextAlignmentOptions.MidlineLeft), stats, y, statsWidth, FooterHeight);
            AddSort(SortMode.Name, "Name", "Sort by name", sortRight, y, buttonWidth);
            AddSort(SortMode.Category, "Kind", "Sort by kind", sortRight + buttonWidth + buttonGap, y, buttonWidth);
            AddSort(SortMode.Weight, "Weight", "Sort by weight", sortRight + (buttonWidth + buttonGap) * 2, y, buttonWidth);
        }

        private void AddSort(SortMode mode, string label, string hint, float x, float y, float w)
        {
            Ugui.OnHover(PackButton(label, x, y, w, FooterHeight, () =>
            {
                // A null text means there is nothing to report, and the result line keeps its
                // current text and timer.
                var text = QuickStackCommand.Sort(settings, gui, mode);
                if (text == null) return;
                result.text = text;
                resultTime = Time.unscaledTime;
            }), on => { if (on) ShowHint(hint); });
        }

        private Button PackButton(string label, float x, float y, float width, float height, Action click,
            float fontSize = 12f) =>
            InventoryGuide.ActionButton(theme, root, label, x, y, width, height, click, fontSize);

        /// <summary>Layout key of the character column. <c>0</c> hides it entirely.</summary>
        internal static int LayoutOf(InterfaceSettings settings) =>
            settings.Features.CharacterSlots.Value
                ? 1 + (settings.Features.ExtraUtilitySlots.Value ? 1 : 0) + (BetterArcheryCompat.Active ? 2 : 0)
                : 0;

        /// <summary>
        /// Possible keys are 0 (off), 1, 2 (extra utility), 3 (archery) and 4 (both); each
        /// combination differs, so toggling any of these settings makes Tick rebuild.
        /// </summary>
        private int CharacterLayout => LayoutOf(settings);

        private void CharacterColumn(InventoryGrid grid, Inventory inventory, float x, float size)
        {
            var archery = BetterArcheryCompat.Active;
            var columnWidth = size * 3 + Pad;
            var columnHeight = size * 2 + Gap;
            // With size 63 and no archery: columnWidth 201, columnHeight 132, so frameWidth = 24 +
            // 201 + 16 + 132 = 373.
            var frameWidth = Pad * 2 + columnWidth + SideGap + columnHeight + (archery ? SideGap + size : 0f);
            backgrounds.Add(Ugui.At<Image>(Ugui.Image(root, "Character Frame", theme.PackSurface, Palette.HudGlass),
                x, 0f, frameWidth, panelHeight));
            Ugui.At<Image>(Ugui.Image(root, "Character Frame Edge", theme.PackEdge, Palette.Hex(0x3D4541)),
                x, 0f, frameWidth, panelHeight);

            var left = x + Pad;
            // Despite its name this is the usable width inside the frame, frameWidth minus both
            // pads (349 in the example), and it is passed as a width below.
            var right = frameWidth - 24f;

            Caption("WORN", left, Pad, right);
            var gearTop = 34f;
            var perRow = 5;
            // Gear cells are the smallest of the grid cell size, five per row within the usable
            // width, and a height share of the panel; in the example min(63, 65, 81.3) floors to
            // 63, and never below 1.
            var slot = Mathf.Max(1f, Mathf.Floor(Mathf.Min(size, (right - Gap * (perRow - 1)) / perRow,
                (panelHeight - (archery ? 236 : 204)) / (archery ? 4 : 3))));

            // Head, chest, legs, cape and trinket fill the first row; the utility slots go in the row below.
            int[] position = { 0, 1, 2, 3, 5, 4, 6, 7 };
            // position maps a gear index to a cell, where cell % 5 is the column and cell / 5 the
            // row; index 4 goes to cell 5 (row 1, column 0) and index 5 to cell 4 (row 0, column
            // 4).
            for (var i = 0; i < CharacterSlots.Gear.Length; i++)
            {
                // Indexes listed in CharacterSlots.ExtraUtility get no view when the extra utility
                // option is off; their positions in the layout stay empty.
                if (!settings.Features.ExtraUtilitySlots.Value &&
                    Array.IndexOf(CharacterSlots.ExtraUtility, i) >= 0) continue;
                var cell = position[i];
                AddExtra(grid, CharacterSlots.GearSlot(i),
                    new Rect(left + (cell % perRow) * (slot + Gap), gearTop + (cell / perRow) * (slot + Gap),
                        slot, slot), GearNames[i]);
            }

            // The quiver takes column 3 of the second gear row, just right of the utility cells at
            // columns 0 to 2.
            if (archery)
                AddExtra(grid, CharacterSlots.GearSlot(8),
                    new Rect(left + 3 * (slot + Gap), gearTop + slot + Gap, slot, slot), "QUIVER");

            var providersTop = gearTop + slot * 2 + Gap + 10f;
            Ugui.At<Image>(Ugui.Image(root, "Provision Divider", theme.White,
                Palette.Hex(0x3D4541)), left, providersTop - 5f, right, 1f);
            Caption("PROVISIONS", left, providersTop, right);
            const int providerSlots = 6;

            const float Spacing = Gap;

            // Six provision cells must fit the usable width: in the example min(63, (349-30)/6) ≈
            // 53.2 px each.
            var providerSize = Mathf.Min(slot, (right - Spacing * (providerSlots - 1)) / providerSlots);
            var providerY = providersTop + 22f;

            for (var i = 0; i < providerSlots; i++)
                AddExtra(grid, CharacterSlots.ProvisionSlot(i),
                    new Rect(left + i * (providerSize + Spacing), providerY, providerSize, providerSize), null,
                    theme.IconFood, worn: true);

            if (archery)
            {
                // Arrow slots are laid out below the provisions, three across, sized the same way
                // as the provision cells.
                var arrowsTop = providerY + providerSize + 10f;
                Caption("ARROWS", left, arrowsTop, right);
                const int arrowSlots = 3;
                var arrowSize = Mathf.Min(slot, (right - Gap * (arrowSlots - 1)) / arrowSlots);
                for (var i = 0; i < arrowSlots; i++)
                    AddExtra(grid, BetterArcheryCompat.ArrowSlot(i),
                        new Rect(left + i * (arrowSize + Gap), arrowsTop + 22f, arrowSize, arrowSize), "ARROW",
                        worn: true);
            }

            // The dashboard is anchored to the bottom of the frame and takes 108 px above the
            // bottom padding, whatever the slot sizes above it.
            var dashboardTop = panelHeight - Pad - 108f;
            Ugui.At<Image>(Ugui.Image(root, "Dashboard Divider", theme.White, Palette.Hex(0x3D4541)),
                left, dashboardTop - 8f, right, 1f);
            dashboard = new CharacterDashboard(theme, root, left, dashboardTop, right);
        }

        private void AddExtra(InventoryGrid grid, Vector2i position, Rect area, string label, Sprite glyph = null,
            bool worn = false)
        {
            var view = new SlotView(theme, root, area, position, null,
                label, glyph, worn, guide: true);
            view.Input.Down = button => Click(grid, view, button);
            view.Input.Hover = on => hovered = on ? view : ReferenceEquals(hovered, view) ? null : hovered;
            // A second view at the same grid position replaces the first in the dictionary, so
            // only the later view receives items.
            extras[Key(position)] = view;
        }

        /// <summary>
        /// Packs a grid position into one int, e.g. (3, 1) gives 67; keys are distinct while x
        /// stays below 64.
        /// </summary>
        private static int Key(Vector2i pos) => pos.y * 64 + pos.x;

        private void Caption(string text, float x, float y, float w)
        {
            Ugui.At<TextMeshProUGUI>(Ugui.Text(root, text + " Heading", text, theme.Strong, 11f,
                InventoryCategories.Material, TextAlignmentOptions.MidlineLeft, 2f), x, y, w, 18f);
        }

        /// <summary>Briefly show a hint in the result line.</summary>
        private void ShowHint(string text)
        {
            // The result line exists only after a Build, so hints before then are dropped.
            if (!result) return;
            result.text = text;
            // With Refresh's timing the hint stays fully opaque for 1.5 s and is gone by 2.5 s,
            // against 3 s and 4 s for a result.
            resultTime = Time.unscaledTime - 1.5f;   // fades out sooner than a real result
        }

        /// <summary>
        /// The callback writes Delete's feedback into the result line with a fresh timestamp, the
        /// same way sort and quick stack do.
        /// </summary>
        private void DeleteHeld() => ItemTrash.Press(gui, deleteButton, settings.Features.ItemDeleteConfirm.Value,
            text =>
            {
                if (!result) return;
                result.text = text;
                resultTime = Time.unscaledTime;
            });

        /// <summary>Sweep the active category into nearby storage, feeding back what it did.</summary>
        private void QuickStackNow()
        {
            // All sweeps everything.
            var selected = category;
            // The category is copied when the button is pressed, so the filter uses that choice
            // even if the chips change later.
            var text = QuickStackCommand.Run(gui, item => selected == PackCategory.All ||
                InventoryCategories.Of(item.m_shared) == selected);
            if (text == null) return;
            result.text = text;
            resultTime = Time.unscaledTime;
        }

        private void HideVanilla(RectTransform panel)
        {
            // The native background is disabled only if it was enabled, so the undo entry never
            // turns on an image that started off.
            if (panel.TryGetComponent(out Image background) && background.enabled)
            {
                background.enabled = false;
                undo.Add((background, () => background.enabled = true));
            }

            foreach (Transform child in panel)
            {
                // The panel's own nodes and the native container are left visible; the container
                // stays live.
                if (child.name == "Ironbound Inventory" || child.name == "Ironbound Item Tooltip") continue;
                // HashSet.Add returns false for a child already masked, which skips it.
                if (child == gui.m_container || !maskedChildren.Add(child)) continue;
                // An existing CanvasGroup is reused; one created here is marked so undo removes it
                // instead of resetting it.
                var added = !child.TryGetComponent(out CanvasGroup group);
                if (added) group = child.gameObject.AddComponent<CanvasGroup>();
                // The group's previous settings are captured so undo puts them back.
                var alpha = group.alpha;
                var blocks = group.blocksRaycasts;
                var interactable = group.interactable;
                group.alpha = 0f;
                group.blocksRaycasts = false;
                group.interactable = false;
                var restored = group;
                undo.Add((group, () =>
                {
                    if (added) { UnityEngine.Object.Destroy(restored); return; }
                    restored.alpha = alpha;
                    restored.blocksRaycasts = blocks;
                    restored.interactable = interactable;
                }));
            }
        }

        // Only left and right clicks act on the slot.
        private void Click(InventoryGrid grid, SlotView slot, PointerEventData.InputButton button)
        {
            if (button == PointerEventData.InputButton.Left || button == PointerEventData.InputButton.Right)
                SlotActions.Click(gui, grid, slot.Position, slot.Item, button == PointerEventData.InputButton.Right);
        }

        private void Refresh(Player player, Inventory inventory)
        {
            // Views are cleared first so that a slot whose item moved or was used shows empty this
            // frame.
            foreach (var slot in slots) slot.Item = null;
            foreach (var item in inventory.GetAllItems())
            {
                // Grid position maps row-major onto the slot list, e.g. (3, 1) in an 8-wide grid
                // is index 11; positions outside the built grid are skipped here.
                var index = item.m_gridPos.y * builtWidth + item.m_gridPos.x;
                if (index >= 0 && index < slots.Count) slots[index].Item = item;
            }

            var backgroundColor = Palette.WithAlpha(Color.white, settings.InventoryOpacity.Value);
            // Only the alpha is replaced, keeping each frame's colour; the comparison avoids
            // writing the same colour every frame.
            foreach (var background in backgrounds)
                if (background && !Mathf.Approximately(background.color.a, backgroundColor.a))
                    background.color = Palette.WithAlpha(background.color, backgroundColor.a);

            // Items outside the grid are shown in the character slots.
            foreach (var extra in extras.Values) extra.Item = null;
            // An extra view takes an item only when its position lies outside the normal grid, so
            // grid items never appear twice.
            foreach (var item in inventory.GetAllItems())
                if (extras.TryGetValue(Key(item.m_gridPos), out var extra) &&
                    !CharacterSlots.InGrid(inventory, item.m_gridPos))
                    extra.Item = item;

            var grid = gui.m_playerGrid;
            // Gamepad mode needs an active gamepad, no mouse activity and an active UI group on
            // the native grid.
            var gamepad = ZInput.IsGamepadActive() && !ZInput.IsMouseActive() &&
                          grid.m_uiGroup && grid.m_uiGroup.IsActive;
            var gamepadSelected = GamepadSelection.Invoke(grid);
            var held = DragItem.Invoke(gui);
            // The card follows the gamepad selection, otherwise the hovered slot.
            var inspected = hovered;
            foreach (var view in slots)
            {
                var selected = gamepad && view.Position == gamepadSelected;
                // The gamepad-selected view overrides the hovered one for the item card.
                if (selected) inspected = view;
                view.Refresh(player, held, selected, ReferenceEquals(view, hovered));
                // While filtering by category, only items of another category are de-emphasized;
                // empty slots, held items, selection and hover always keep full emphasis.
                view.SetEmphasis(held != null || selected || ReferenceEquals(view, hovered) ||
                                 view.Item == null || category == PackCategory.All ||
                                 InventoryCategories.Of(view.Item.m_shared) == category);
            }

            // Character slots never take part in gamepad selection, so they always pass false.
            foreach (var view in extras.Values) view.Refresh(player, held, false, ReferenceEquals(view, hovered));

            var title = player.GetPlayerName();
            // A blank name or the placeholder "..." falls back to the profile name when a game
            // instance exists.
            if (string.IsNullOrWhiteSpace(title) || title == "...")
                if (Game.instance) title = Game.instance.GetPlayerProfile().GetName();
            dashboard?.Refresh(player, inventory);
            summary.Set(title, Mathf.RoundToInt(((Character)player).GetBodyArmor()),
                inventory.GetTotalWeight(), player.GetMaxCarryWeight());
            // The close key falls back to TAB when there is no input instance or no bound key
            // text.
            var close = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("Inventory", true) : "TAB";
            if (string.IsNullOrEmpty(close)) close = "TAB";
            closeHint.text = "<color=#FFFFFF><b>" + Localization.instance.Localize(close) + "</b></color> close";
            // A missing storage registry counts as zero chests.
            var storage = StorageRuntime.Registry?.Nearby(player, false).Count ?? 0;
            chests.text = storage switch { 0 => "None in range", 1 => "1 chest in range", _ => $"{storage} chests in range" };
            var age = Time.unscaledTime - resultTime;
            // A result stays fully opaque for 3 s, then fades linearly to 0 over the next second;
            // at age 3.5 s its alpha is 0.5.
            result.alpha = age < 3f ? 1f : Mathf.Clamp01(1f - (age - 3f));
            // The chest count fades in as the result fades out, so exactly one of them is fully
            // opaque outside the fade.
            chests.alpha = 1f - result.alpha;
            foreach (var chip in categoryChips) chip.Refresh(category);
            // The label shows the enum name of the current category, e.g. "Quick Stack: All".
            quickStackLabel.text = "Quick Stack: " + category;

            var deleteEnabled = settings.Features.ItemDelete.Value;
            // The button's active state is written only when the setting differs from it.
            if (deleteButton.gameObject.activeSelf != deleteEnabled)
                deleteButton.gameObject.SetActive(deleteEnabled);

            // When nothing is hovered or selected, the card receives a null item and a default
            // rectangle.
            card.Show(inspected?.Item, player, inspected?.Area ?? default);
        }
    }
}
