/*
 * Replaces the game's container window with a themed storage panel while the game's container
 * objects stay alive underneath. Tick is called repeatedly. It rebuilds the panel when the
 * container's size or the slot size changes, hides the original contents, then refreshes slots,
 * filter tabs, the weight summary and the item card. Each change to the game's objects is recorded
 * as an undo action. Restore replays these in reverse when the panel is no longer wanted, when the
 * InventoryGui instance changes, or on Dispose.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Ironbound.Configuration;
using Ironbound.Features.Equipment;
using Ironbound.Features.QualityOfLife;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ironbound.UI.Windows
{
    internal sealed class ChestPanel : IDisposable
    {
        /// <summary>
        /// Layout constants in pixels. The grid starts at HeaderHeight plus Pad, which gives the y
        /// of 102 used for slots.
        /// </summary>
        private const float Pad = 12, Gap = 6, Footer = 28, MinWidth = 470, HeaderHeight = 90;
        private readonly InterfaceSettings settings;
        private readonly Theme theme;
        private readonly Func<bool> wanted;
        private readonly Func<float> slotSize;
        private Image vanillaBackground;
        /// <summary>
        /// Undo actions paired with the object each one touches. An action runs only if its object
        /// still exists.
        /// </summary>
        private readonly List<(UnityEngine.Object Target, Action Finish)> undo = new List<(UnityEngine.Object, Action)>();
        /// <summary>
        /// These remember what HideVanilla has already recorded, so each object's original state is
        /// saved only once even though hiding repeats on every Tick.
        /// </summary>
        private readonly HashSet<Transform> maskedChildren = new HashSet<Transform>();
        private readonly HashSet<CanvasGroup> maskedGroups = new HashSet<CanvasGroup>();
        private InventoryGui gui;
        private RectTransform root;
        private Image frame;
        private readonly List<SlotView> slots = new List<SlotView>();
        private readonly List<InventoryGuide.Tab> categoryChips = new List<InventoryGuide.Tab>();
        private ItemCard card;
        private InventoryGuide.Summary summary;
        private PackCategory category;
        /// <summary>
        /// The dimensions and slot size the current panel was built for. Any mismatch triggers a
        /// rebuild.
        /// </summary>
        private int builtWidth, builtHeight;
        private float builtSize;
        private SlotView hovered;
        private static readonly AccessTools.FieldRef<InventoryGrid, Vector2i> GamepadSelection = AccessTools.FieldRefAccess<InventoryGrid, Vector2i>("m_selected");

        internal ChestPanel(InterfaceSettings settings, Theme theme, Func<bool> wanted, Func<float> slotSize)
        {
            this.settings = settings;
            this.theme = theme;
            this.wanted = wanted;
            this.slotSize = slotSize;
        }

        internal void Tick()
        {
            var current = InventoryGui.instance;
            // A new InventoryGui instance means the recorded changes belong to another window, so
            // they are undone before switching.
            if (current != gui) { Restore(); gui = current; }
            if (!gui) return;
            if (!wanted())
            {
                Restore();
                return;
            }
            var container = gui.m_container;
            // Nothing is drawn unless a container window is open for the local player. State that
            // is already hidden stays hidden until Restore.
            if (!container || !container.gameObject.activeInHierarchy || !Player.m_localPlayer || !gui.ContainerGrid) return;
            var inventory = gui.ContainerGrid.GetInventory();
            if (inventory == null) return;
            float size = slotSize();
            if (!root || inventory.GetWidth() != builtWidth || inventory.GetHeight() != builtHeight || !Mathf.Approximately(size, builtSize))
                Build(container, inventory, size);
            // Runs on every Tick so that children the game adds later are hidden too.
            HideVanilla(container);
            Refresh(Player.m_localPlayer, inventory);
        }

        public void Dispose() { Restore(); }

        private void Restore()
        {
            // Reverse order undoes later changes first. For a CanvasGroup added here, its saved
            // values are restored before the group itself is destroyed.
            for (int i = undo.Count - 1; i >= 0; i--) if (undo[i].Target) undo[i].Finish();
            undo.Clear();
            maskedChildren.Clear();
            maskedGroups.Clear();
            vanillaBackground = null;
            ClearPanel();
        }

        private void ClearPanel()
        {
            if (root) { root.gameObject.SetActive(false); UnityEngine.Object.Destroy(root.gameObject); }
            card?.Destroy();
            root = null; card = null; slots.Clear(); categoryChips.Clear(); hovered = null;
        }

        private void Build(RectTransform panel, Inventory inventory, float size)
        {
            ClearPanel();
            builtWidth = inventory.GetWidth(); builtHeight = inventory.GetHeight(); builtSize = size;
            int width = builtWidth, height = builtHeight;
            // Example: an 8 by 4 chest with 64-pixel slots gives a 554 by 274 grid. The panel is
            // 578 wide (the grid plus 12 on each side, and at least 470). The footer row starts at
            // a panelHeight of 388, and the total height is 428. Left is 12, which centres the
            // grid.
            float gridWidth = width * size + (width - 1) * Gap;
            float gridHeight = height * size + (height - 1) * Gap;
            float panelWidth = Mathf.Max(Pad * 2 + gridWidth, MinWidth);
            float contentHeight = Pad * 2 + gridHeight;
            float panelHeight = HeaderHeight + contentHeight;
            float panelHeightWithFooter = panelHeight + Footer + Pad;
            float left = (panelWidth - gridWidth) / 2;
            root = Ugui.At<RectTransform>(Ugui.Node(panel, "Ironbound Chest"), 0, 0, panelWidth, panelHeightWithFooter);
            frame = Ugui.Stretch(Ugui.Image(root, "Frame", theme.PackSurface, Palette.HudGlass, true), 0, 0, 0, 0);
            Ugui.Stretch(Ugui.Image(root, "Frame Edge", theme.PackEdge, Palette.Hex(0x3D4541), false), 0, 0, 0, 0);
            summary = new InventoryGuide.Summary(theme, root, panelWidth, "STORAGE", false, false);
            InventoryGuide.Tabs(theme, root, Pad, 50, categoryChips, value => category = value);
            var grid = gui.ContainerGrid;
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            {
                // Slots are added row by row, so the slot for cell (x, y) sits at index y * width
                // + x, which Refresh relies on.
                var slot = new SlotView(theme, root, new Rect(left + x * (size + Gap), 102 + y * (size + Gap), size, size), new Vector2i(x, y), null, null, null, true, true);
                slot.Input.Down = button => Click(grid, slot, button);
                // Leaving a slot clears hovered only if that slot is still the hovered one, so a
                // late exit cannot erase a newer hover.
                slot.Input.Hover = on => hovered = on ? slot : hovered == slot ? null : hovered;
                slots.Add(slot);
            }
            float farRight = panelWidth - Pad;
            FooterButton("Place stacks", farRight - 108, panelHeight, 108, gui.m_stackAllButton);
            FooterButton("Take all", farRight - 108 - 4 - 78, panelHeight, 78, gui.m_takeAllButton);
            // Three 44-pixel sort chips with 3-pixel gaps end one Pad left of Take all. With a
            // 578-wide panel they start at 226.
            float chipLeft = farRight - 108 - 4 - 78 - Pad - (44f * 3 + 3f * 2f);
            SortChip(SortMode.Name, "Name", chipLeft, panelHeight, 44);
            SortChip(SortMode.Category, "Kind", chipLeft + 47, panelHeight, 44);
            SortChip(SortMode.Weight, "Weight", chipLeft + 94, panelHeight, 44);
            card = new ItemCard(theme, panel);
        }

        private void SortChip(SortMode mode, string label, float x, float y, float w)
        {
            InventoryGuide.ActionButton(theme, root, label, x, y, w, Footer, () =>
            {
                var message = QuickStackCommand.SortChest(gui, mode);
                if (message != null) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, message);
            }, Pad);
        }

        private void FooterButton(string label, float x, float y, float w, Button vanilla) =>
            InventoryGuide.ActionButton(theme, root, label, x, y, w, Footer, () => { if (vanilla) vanilla.onClick.Invoke(); }, Pad);

        /// <summary>
        /// Hides every child of the container window except the two named ones by making their
        /// CanvasGroups transparent and non-interactive. Each group's alpha, enabled, raycast and
        /// interactable values are recorded once for Restore. Children without a group get one,
        /// which Restore destroys.
        /// </summary>
        private void HideVanilla(RectTransform panel)
        {
            // The window's own background image is also disabled, and whether it was enabled is
            // remembered.
            if (!vanillaBackground && panel.TryGetComponent(out Image vanillaFrame))
            {
                vanillaBackground = vanillaFrame;
                bool wasEnabled = vanillaFrame.enabled;
                undo.Add((vanillaFrame, () => vanillaFrame.enabled = wasEnabled));
            }
            if (vanillaBackground) vanillaBackground.enabled = false;
            foreach (Transform child in panel)
            {
                if (child.name == "Ironbound Chest" || child.name == "Ironbound Item Tooltip") continue;
                if (maskedChildren.Add(child) && !child.TryGetComponent<CanvasGroup>(out _))
                { var added = child.gameObject.AddComponent<CanvasGroup>(); undo.Add((added, () => UnityEngine.Object.Destroy(added))); }
                // The search includes inactive objects and the child itself, so a group just added
                // above is recorded as well.
                foreach (var group in child.GetComponentsInChildren<CanvasGroup>(true))
                {
                    if (!maskedGroups.Add(group)) continue;
                    float alpha = group.alpha;
                    bool wasEnabled = group.enabled;
                    bool blocks = group.blocksRaycasts;
                    bool interactable = group.interactable;
                    var saved = group;
                    undo.Add((saved, () =>
                    {
                        saved.alpha = alpha;
                        saved.enabled = wasEnabled;
                        saved.blocksRaycasts = blocks;
                        saved.interactable = interactable;
                    }));
                }
            }
            // Reapplied on each call so the game cannot make these groups visible again while the
            // panel is shown.
            foreach (var group in maskedGroups)
                if (group) { group.enabled = true; group.alpha = 0; group.interactable = false; group.blocksRaycasts = false; }
        }

        private void Click(InventoryGrid grid, SlotView slot, PointerEventData.InputButton button)
        {
            if (button == PointerEventData.InputButton.Left || button == PointerEventData.InputButton.Right)
                SlotActions.Click(gui, grid, slot.Position, slot.Item, button == PointerEventData.InputButton.Right);
        }

        private void Refresh(Player player, Inventory inventory)
        {
            foreach (var slot in slots) slot.Item = null;
            foreach (var item in inventory.GetAllItems())
            {
                int index = item.m_gridPos.y * builtWidth + item.m_gridPos.x;
                if (index >= 0 && index < slots.Count) slots[index].Item = item;
            }
            var desired = Palette.Hex(0x0C0F11, settings.InventoryOpacity.Value);
            if (frame.color != desired) frame.color = desired;
            summary.Set(Localization.instance.Localize(inventory.GetName()), null, inventory.GetTotalWeight(), 0);
            foreach (var tab in categoryChips) tab.Refresh(category);
            var grid = gui.ContainerGrid;
            // Gamepad focus counts only when a gamepad is in use, the mouse is not, and the
            // container grid's UI group is active.
            bool gamepad = ZInput.IsGamepadActive() && !ZInput.IsMouseActive() && grid.m_uiGroup && grid.m_uiGroup.IsActive;
            var selected = GamepadSelection(grid);
            var held = QuickStackCommand.DragItem(gui);
            // The gamepad-selected slot, if any, replaces the mouse-hovered slot as the one whose
            // item the card shows.
            var focusedSlot = hovered;
            foreach (var slot in slots)
            {
                bool isSelected = gamepad && slot.Position == selected;
                if (isSelected) focusedSlot = slot;
                slot.Refresh(player, held, isSelected, slot == hovered);
                // A slot is dimmed only when a category filter is set, nothing is held, the slot
                // is neither selected nor hovered, and its item belongs to another category.
                slot.SetEmphasis(held != null || isSelected || slot == hovered || slot.Item == null ||
                    category == PackCategory.All || InventoryCategories.Of(slot.Item.m_shared) == category);
            }
            card.Show(focusedSlot?.Item, player, focusedSlot == null ? default : focusedSlot.Area);
        }
    }
}
