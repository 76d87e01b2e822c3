/*
 * Each tick, shows the local player's occupied provision slots as a row of cloned stock hotbar
 * cells, placed either after the vanilla hotbar or beside the stock power icon. Tick decides
 * whether the row should exist, calls Build when there is no root, fills cells left to right,
 * hides the unused ones and then positions the root. Build clones one cell per provision slot and
 * wires each click to use whatever item the cell holds at that moment, so Tick must keep each
 * Cell.Item current. Dispose destroys the root and drops every cell reference, and Tick calls it
 * whenever a showing condition fails.
 */
using System;
using System.Collections.Generic;
using Ironbound.Configuration;
using Ironbound.Features.Equipment;
using Ironbound.UI;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.Features.QualityOfLife
{
    internal sealed class VanillaProvisionBar : IDisposable
    {
        /// <summary>
        /// One cloned hotbar element with its child references cached at build time; Item is null
        /// while the cell is hidden, which makes its click handler do nothing.
        /// </summary>
        private sealed class Cell
        {
            internal GameObject Go;
            internal Image Icon;
            internal TMP_Text Amount, Binding;
            internal ItemDrop.ItemData Item;
        }

        private readonly InterfaceSettings settings;
        private readonly Func<bool> ironboundHud;
        private readonly List<Cell> cells = new List<Cell>();
        /// <summary>
        /// Shared scratch buffer for GetWorldCorners, reused for both the power icon and the first
        /// cell; Unity fills it as bottom-left, top-left, top-right, bottom-right.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private HotkeyBar hotbar;
        private RectTransform root;
        /// <summary>
        /// The placement the current root was built for; Tick compares it with the effective
        /// placement and rebuilds on any difference.
        /// </summary>
        private ProvisionPlacement builtPlacement;
        /// <summary>
        /// Used both to shrink the key label font and as the lower bound factor of the beside-power
        /// scale clamp.
        /// </summary>
        private const float BindingScale = 0.6f;
        private const float PowerGap = 8f;

        internal VanillaProvisionBar(InterfaceSettings settings, Func<bool> ironboundHud)
        {
            this.settings = settings;
            this.ironboundHud = ironboundHud;
        }

        internal void Tick()
        {
            // When the HUD hands out a different hotbar, the old root belonged to the previous
            // hierarchy, so references are dropped without destroying anything.
            HotkeyBar nextHotbar = Hud.instance ? Hud.instance.GetComponentInChildren<HotkeyBar>(true) : null;
            if (nextHotbar != hotbar)
            {
                root = null;
                cells.Clear();
                hotbar = nextHotbar;
            }
            Player player = Player.m_localPlayer;
            if (!hotbar || ironboundHud() || !settings.ProvisionBar.Value || !CharacterSlots.Enabled() || !player
                || player.IsDead())
                Dispose();
            else
            {
                ProvisionPlacement placement = settings.VanillaProvisionPlacement.Value;
                Hud hud = Hud.instance;
                // Keep the setting saved, but fall back when the stock HUD components are absent.
                if (placement == ProvisionPlacement.BesidePower && (!hud.m_gpRoot || !hud.m_gpIcon))
                    placement = ProvisionPlacement.AfterHotbar;
                // A stale root from an earlier placement must not linger under a different anchor.
                if (root && builtPlacement != placement) Dispose();
                if (!root) Build(hotbar, placement, hud);
                // Follows the stock hotbar's visibility, so the row hides whenever the hotbar
                // does.
                root.gameObject.SetActive(hotbar.gameObject.activeInHierarchy);
                Inventory inventory = player.GetInventory();
                int visible = 0;
                // Occupied slots are packed into consecutive cells, so empty slots leave no gaps;
                // with slots 0 and 2 filled, cells 0 and 1 sit at x = 0 and x = m_elementSpace,
                // and cell 1 shows slot 2's key.
                for (int i = 0; i < CharacterSlots.Provisions; i++)
                {
                    Vector2i slot = CharacterSlots.ProvisionSlot(i);
                    ItemDrop.ItemData item = inventory.GetItemAt(slot.x, slot.y);
                    if (item == null) continue;
                    Cell cell = cells[visible++];
                    cell.Item = item;
                    if (!cell.Go.activeSelf) cell.Go.SetActive(true);
                    cell.Go.transform.localPosition = new Vector3((visible - 1) * hotbar.m_elementSpace, 0, 0);
                    cell.Icon.sprite = item.GetIcon();
                    cell.Icon.gameObject.SetActive(true);
                    // Only stackable items show an amount, such as "3/10"; single items hide the
                    // label.
                    bool bulk = item.m_shared.m_maxStackSize > 1;
                    cell.Amount.gameObject.SetActive(bulk);
                    if (bulk) cell.Amount.text = $"{item.m_stack}/{item.m_shared.m_maxStackSize}";
                    // The label follows the slot index i, not the cell position, and slots without
                    // a configured key get an empty label.
                    cell.Binding.text = i < ProvisionKeys.Keys.Length
                        ? ProvisionKeys.Label(ProvisionKeys.Keys[i].Value)
                        : "";
                }
                // Hide stale cells without destroying their references or click bindings.
                for (int hidden = visible; hidden < cells.Count; hidden++)
                {
                    cells[hidden].Item = null;
                    if (cells[hidden].Go.activeSelf) cells[hidden].Go.SetActive(false);
                }

                RectTransform hotbarRect = hotbar.transform as RectTransform;
                if (placement == ProvisionPlacement.AfterHotbar)
                {
                    // Created as a hotbar sibling, then moved to continue the familiar row.
                    root.localPosition = hotbarRect.localPosition + new Vector3(8.5f * hotbar.m_elementSpace, 0, 0);
                    root.localScale = hotbarRect.localScale;
                }
                else
                    PlaceBesidePower(hud, hotbarRect);
            }
        }

        // Match the stock power icon's vertical extent, then move the first provision cell's left edge to the
        // icon's right edge. The scale is clamped between a reduced cell size and the hotbar's own scale.
        private void PlaceBesidePower(Hud hud, Transform bar)
        {
            RectTransform power = hud.m_gpIcon.rectTransform;
            RectTransform first = (RectTransform)cells[0].Go.transform;
            Transform parent = root.parent;
            // World sizes are divided by the parent's vertical scale to get the root's local
            // units; the 0.0001 floor avoids dividing by zero.
            float parentScale = Mathf.Max(0.0001f, parent.lossyScale.y);
            power.GetWorldCorners(Corners);
            float powerHeight = (Corners[1].y - Corners[0].y) / parentScale;
            Vector3 powerRight = (Corners[2] + Corners[3]) * 0.5f;
            float maxScale = bar.lossyScale.y / parentScale;
            // Example: a power icon 60 units tall and a 70-unit cell with hotbar scale 1 gives
            // 60/70 ≈ 0.857, inside the [0.6, 1] clamp, so it is used as is.
            float scale = Mathf.Clamp(powerHeight / Mathf.Max(1f, first.rect.height), maxScale * BindingScale,
                maxScale);
            root.localScale = new Vector3(scale, scale, 1);
            // Corners are read again after rescaling so the first cell's edge reflects the new
            // scale.
            first.GetWorldCorners(Corners);
            Vector3 firstLeftEdge = (Corners[0] + Corners[1]) * 0.5f;
            Vector3 wanted = powerRight + new Vector3(PowerGap * parent.lossyScale.x, 0, 0);
            // Shifts the whole root by the offset between the first cell's left-edge midpoint and
            // a point PowerGap right of the icon's right-edge midpoint, so cells line up
            // vertically with the icon; z is left alone.
            root.position += new Vector3(wanted.x - firstLeftEdge.x, wanted.y - firstLeftEdge.y, 0);
        }

        public void Dispose()
        {
            // Destroy is deferred to the end of the frame, so root is nulled at once to make the
            // next Tick rebuild.
            if (root) UnityEngine.Object.Destroy(root.gameObject);
            root = null;
            cells.Clear();
        }

        private void Build(HotkeyBar bar, ProvisionPlacement placement, Hud hud)
        {
            builtPlacement = placement;
            // Host the provisions beside the stock power plate, or beside the hotbar.
            Transform stage = placement == ProvisionPlacement.BesidePower ? hud.m_gpRoot.parent : bar.transform.parent;
            root = Ugui.Node(stage, "Ironbound Provisions");
            // Use the same anchor/pivot as the reference that owns the placement coordinate space: the
            // stock power plate for BesidePower, and the hotbar for AfterHotbar.
            RectTransform reference = placement == ProvisionPlacement.BesidePower ? hud.m_gpRoot : bar.transform as RectTransform;
            root.anchorMin = reference.anchorMin;
            root.anchorMax = reference.anchorMax;
            root.pivot = reference.pivot;
            // The size is copied too, so cell positions start from the same rect as the reference.
            root.sizeDelta = reference.sizeDelta;
            cells.Clear();
            for (int i = 0; i < CharacterSlots.Provisions; i++)
            {
                // Cloning the hotbar's element prefab keeps stock visuals; the Find calls below
                // require children named icon, amount, binding, durability, equiped, queued and
                // selected.
                GameObject cell = UnityEngine.Object.Instantiate(bar.m_elementPrefab, root);
                cell.name = "Provision";
                Cell view = new Cell
                {
                    Go = cell,
                    Icon = cell.transform.Find("icon").GetComponent<Image>(),
                    Amount = cell.transform.Find("amount").GetComponent<TMP_Text>(),
                    Binding = cell.transform.Find("binding").GetComponent<TMP_Text>()
                };
                cell.transform.Find("durability").gameObject.SetActive(false);
                cell.transform.Find("equiped").gameObject.SetActive(false);
                cell.transform.Find("queued").gameObject.SetActive(false);
                cell.transform.Find("selected").gameObject.SetActive(false);
                // Keep the key label on one line at a reduced, stable size.
                view.Binding.enableAutoSizing = false;
                view.Binding.fontSize *= BindingScale;
                view.Binding.textWrappingMode = TextWrappingModes.NoWrap;
                view.Binding.overflowMode = TextOverflowModes.Overflow;
                // The listener captures view and reads Item at click time, so it follows whatever
                // Tick last assigned.
                cell.GetComponent<Button>().onClick.AddListener(() =>
                {
                    if (view.Item != null && Player.m_localPlayer)
                        Player.m_localPlayer.UseItem(null, view.Item, false);
                });
                // Cells start hidden; Tick activates only those with an item.
                cell.SetActive(false);
                cells.Add(view);
            }
        }
    }
}
