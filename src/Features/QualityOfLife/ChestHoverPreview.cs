using System;
using System.Collections.Generic;
using HarmonyLib;
using Ironbound.Configuration;
using Ironbound.Features.NearbyStorage;
using Ironbound.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.Features.QualityOfLife
{
    /// <summary>
    /// A read-only grid of the items in the chest under the crosshair, so a chest can be checked
    /// without opening it. It shows only for a chest the player may open, and the game reports a
    /// hover object only within its interaction range; empty slots are left out.
    /// </summary>
    internal sealed class ChestHoverPreview : IDisposable
    {
        private static readonly Func<Container, long, bool> CheckAccess = AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));
        /// <summary>Row-major grid order, so the preview lists items as the chest holds them.</summary>
        private static readonly Comparison<ItemDrop.ItemData> GridOrder = (a, b) =>
            a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x);
        private const float CellSize = 40f, Gap = 3f, EdgeMargin = 8f;

        private readonly InterfaceSettings settings;
        private readonly Theme theme;
        private readonly List<ItemDrop.ItemData> items = new();
        private readonly List<Cell> cells = new();
        private RectTransform root;
        private Container shown;
        private int signature, columns;

        internal ChestHoverPreview(InterfaceSettings settings, Theme theme)
        {
            this.settings = settings;
            this.theme = theme;
        }

        internal void Tick()
        {
            Hud hud = Hud.instance;
            Player player = Player.m_localPlayer;
            if (!settings.ChestPreview.Value || !hud || !hud.m_rootObject || !player)
            {
                Dispose();
                return;
            }
            Container chest = Aimed(player);
            // Any open window, the map or a hidden HUD takes precedence over the preview.
            bool show = chest && !player.IsDead() && hud.m_rootObject.activeInHierarchy && !Hud.IsUserHidden()
                && !InventoryGui.IsVisible() && !UiState.ModalOpen && !Menu.IsVisible() && !Minimap.IsOpen()
                && !WeaponDial.Open;
            if (!show)
            {
                if (root) root.gameObject.SetActive(false);
                shown = null;
                return;
            }
            // A replaced HUD root takes the grid with it, so it is built again under the new one.
            if (!root || root.parent != hud.m_rootObject.transform) Build(hud.m_rootObject.transform);
            int next = Collect(chest.GetInventory());
            int wanted = Mathf.Clamp(settings.ChestPreviewColumns.Value, 1, 12);
            // The cells are redrawn only when the chest, its contents or the column count change.
            if (chest != shown || next != signature || wanted != columns)
            {
                shown = chest;
                signature = next;
                columns = wanted;
                Render();
            }
            // An empty chest has nothing to preview.
            if (root.gameObject.activeSelf != items.Count > 0) root.gameObject.SetActive(items.Count > 0);
            Place();
        }

        public void Dispose()
        {
            if (root) UnityEngine.Object.Destroy(root.gameObject);
            root = null;
            cells.Clear();
            items.Clear();
            shown = null;
            signature = columns = 0;
        }

        /// <summary>
        /// The chest under the crosshair when the same private-chest and ward rules the game
        /// applies on opening let this player in; otherwise null.
        /// </summary>
        private static Container Aimed(Player player)
        {
            GameObject hovered = player.GetHoverObject();
            Container chest = hovered ? hovered.GetComponentInParent<Container>() : null;
            if (!chest || chest.GetInventory() == null) return null;
            long id = player.GetPlayerID();
            return CheckAccess(chest, id) && ContainerRegistry.HasWardAccess(chest.transform.position, id) ? chest : null;
        }

        /// <summary>Fills the item list in grid order and returns a hash of what the cells show.</summary>
        private int Collect(Inventory inventory)
        {
            items.Clear();
            items.AddRange(inventory.GetAllItems());
            items.Sort(GridOrder);
            unchecked
            {
                int hash = 17;
                foreach (ItemDrop.ItemData item in items)
                {
                    Sprite icon = item.GetIcon();
                    hash = hash * 31 + (icon ? icon.GetInstanceID() : 0);
                    hash = hash * 31 + item.m_stack;
                }
                return hash * 31 + items.Count;
            }
        }

        private void Build(Transform parent)
        {
            Dispose();
            root = Ugui.Node(parent, "Ironbound Chest Preview");
            CanvasGroup group = root.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = group.interactable = false;
        }

        private void Render()
        {
            while (cells.Count < items.Count) cells.Add(new Cell(theme, root));
            for (int i = 0; i < cells.Count; i++)
            {
                bool used = i < items.Count;
                if (cells[i].Root.gameObject.activeSelf != used) cells[i].Root.gameObject.SetActive(used);
                if (!used) continue;
                Ugui.At(cells[i].Root, (i % columns) * (CellSize + Gap), (i / columns) * (CellSize + Gap), CellSize, CellSize);
                cells[i].Set(items[i]);
            }
            // Rows round up, so 7 items in 6 columns take two rows.
            int rows = (items.Count + columns - 1) / columns;
            int across = Mathf.Min(items.Count, columns);
            root.sizeDelta = new Vector2(Mathf.Max(0f, across * (CellSize + Gap) - Gap),
                Mathf.Max(0f, rows * (CellSize + Gap) - Gap));
        }

        /// <summary>
        /// The top-left corner sits OffsetX right of and OffsetY below the screen centre; the left
        /// edge is clamped inside the HUD the same way as the hover prompt that shares it.
        /// </summary>
        private void Place()
        {
            var parent = (RectTransform)root.parent;
            float scale = settings.ChestPreviewScale.Value;
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0f, 1f);
            root.localScale = Vector3.one * scale;
            float x = Mathf.Clamp(settings.ChestPreviewX.Value, -parent.rect.width / 2 + EdgeMargin,
                parent.rect.width / 2 - root.sizeDelta.x * scale - EdgeMargin);
            root.anchoredPosition = new Vector2(x, -settings.ChestPreviewY.Value);
        }

        private sealed class Cell
        {
            internal readonly RectTransform Root;
            private readonly Image icon;
            private readonly TextMeshProUGUI amount;
            private readonly TextOutline outline;
            private string shownAmount = "";

            internal Cell(Theme theme, Transform parent)
            {
                Root = Ugui.Node(parent, "Item");
                Ugui.Stretch(Ugui.Image(Root, "Tile", theme.HudActionSlot, Palette.HudGlass));
                Ugui.Stretch(Ugui.Image(Root, "Edge", theme.HudActionEdge, Palette.Hex(0x3D4541)));
                icon = Ugui.At(Ugui.ItemIcon(Ugui.Image(Root, "Icon", null, Color.white)), 6f, 6f, CellSize - 12f, CellSize - 12f);
                amount = Ugui.At(Ugui.Text(Root, "Amount", "", theme.Numbers, 12f, Palette.Hex(0xECE5D6),
                    TextAlignmentOptions.BottomRight), 2f, CellSize - 18f, CellSize - 6f, 16f);
                amount.overflowMode = TextOverflowModes.Overflow;
                outline = new TextOutline(amount);
            }

            internal void Set(ItemDrop.ItemData item)
            {
                Sprite sprite = item.GetIcon();
                if (icon.sprite != sprite) icon.sprite = sprite;
                icon.enabled = sprite;
                // As in the inventory, only items that can stack show a count, so a single tool
                // shows no "1".
                string text = item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
                if (text != shownAmount)
                {
                    shownAmount = text;
                    amount.text = text;
                }
                outline.Sync();
            }
        }
    }
}
