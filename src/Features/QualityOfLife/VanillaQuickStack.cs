/*
 * Extends the stock inventory panel with a header of category tabs and a delete button, plus a
 * footer with quick stack, sort buttons, a status line and input hints. Build enlarges the player
 * panel by Header + Footer, shrinks the grid, moves the sunken frame down and hides stock labels,
 * saving each original value; Dispose puts them back and restores hidden objects to their earlier
 * active state. Tick rebuilds when the InventoryGui instance or the panel width changes, tears
 * everything down while panel.Wanted is set, and refreshes every frame while the inventory is
 * visible. The selected category field is shared by the tabs, the quick-stack filter, the
 * spotlight grid and the stack button label.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Ironbound.Configuration;
using Ironbound.Features.Equipment;
using Ironbound.Features.NearbyStorage;
using Ironbound.UI;
using Ironbound.UI.Windows;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Ironbound.UI.Windows.VanillaInventoryStyle;

namespace Ironbound.Features.QualityOfLife
{
    internal sealed class VanillaQuickStack : IDisposable
    {
        internal const string BarName = "Ironbound Stack Bar";
        /// <summary>
        /// Accessor for the private m_playerHeight field, so Build can enlarge it and Dispose can
        /// restore it.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, float> PlayerHeight =
            AccessTools.FieldRefAccess<InventoryGui, float>("m_playerHeight");
        private readonly InterfaceSettings settings;
        private readonly Theme theme;
        private readonly InventoryPanel panel;
        private readonly VanillaCategoryGrid spotlight = new VanillaCategoryGrid();
        private readonly List<(PackCategory Category, Button Button)> tabs = new List<(PackCategory, Button)>();
        /// <summary>
        /// Stock objects hidden by Build, each with its activeSelf from before hiding.
        /// </summary>
        private readonly List<(GameObject Go, bool Active)> hidden = new List<(GameObject, bool)>();
        private InventoryGui gui;
        private RectTransform root, footer, gridRect, sunken;
        private InventoryGuide.Summary summary;
        private TMP_Text stackLabel, status, close;
        private Button deleteButton;
        private Vector2 gridMin, gridMax, sunkenHome;
        private float originalHeight, builtWidth;
        /// <summary>
        /// layoutChanged marks a panel resize that Dispose must undo; failed stops rebuild attempts
        /// after Build throws until a new InventoryGui appears.
        /// </summary>
        private bool layoutChanged, failed;
        private PackCategory category = PackCategory.All;
        private string message = "";
        /// <summary>
        /// Starting more than 3 seconds in the past makes the status show the chest count at first.
        /// </summary>
        private float messageTime = -10;
        private const float Header = 90, Footer = 66;

        internal VanillaQuickStack(InterfaceSettings settings, Theme theme, InventoryPanel panel)
        {
            this.settings = settings;
            this.theme = theme;
            this.panel = panel;
        }

        internal void Tick()
        {
            InventoryGui latest = InventoryGui.instance;
            // A new InventoryGui instance disposes first, restoring the old panel if it still
            // exists, and clears the failure flag.
            if (latest != gui) { Dispose(); gui = latest; failed = false; }
            if (!gui) return;
            // While the other panel is wanted, this bar is removed and the stock layout restored.
            if (panel.Wanted) { Dispose(); return; }
            if (!InventoryGui.IsVisible() || !Player.m_localPlayer || failed) return;
            // Rebuilds on any width change because every position below is computed from
            // builtWidth.
            if (!root || !Mathf.Approximately(builtWidth, gui.m_player.rect.width))
            {
                Dispose();
                try { Build(gui); }
                catch { Dispose(); failed = true; throw; }
            }
            Refresh(Player.m_localPlayer);
        }

        public void Dispose()
        {
            spotlight.Dispose();
            // Deactivating first hides the bar this frame, since Destroy only takes effect at the
            // end of the frame.
            if (root) { root.gameObject.SetActive(false); UnityEngine.Object.Destroy(root.gameObject); }
            root = footer = null;
            deleteButton = null;
            summary = null;
            tabs.Clear();
            foreach ((GameObject Go, bool Active) item in hidden) if (item.Go) item.Go.SetActive(item.Active);
            hidden.Clear();
            // The undo runs once per build, subtracting exactly what Build added, and the flag is
            // cleared afterwards.
            if (layoutChanged)
            {
                if (gui)
                {
                    PlayerHeight(gui) = originalHeight;
                    gui.m_player.sizeDelta -= new Vector2(0, Header + Footer);
                }
                if (gridRect) { gridRect.offsetMin = gridMin; gridRect.offsetMax = gridMax; }
                if (sunken) sunken.anchoredPosition = sunkenHome;
            }
            layoutChanged = false;
        }

        private void Hide(Transform target)
        {
            hidden.Add((target.gameObject, target.gameObject.activeSelf));
            target.gameObject.SetActive(false);
        }

        private void Build(InventoryGui inventoryGui)
        {
            RectTransform player = inventoryGui.m_player;
            originalHeight = PlayerHeight(inventoryGui);
            gridRect = (RectTransform)inventoryGui.m_playerGrid.transform;
            gridMin = gridRect.offsetMin;
            gridMax = gridRect.offsetMax;
            // Set before any change is made, so Dispose still restores the layout if a later step
            // throws.
            layoutChanged = true;
            PlayerHeight(inventoryGui) = originalHeight + Header + Footer;
            player.sizeDelta += new Vector2(0, Header + Footer);
            // Raises the grid's bottom edge by Footer and lowers its top edge by Header, freeing
            // room for the footer and header.
            gridRect.offsetMin += new Vector2(0, Footer);
            gridRect.offsetMax -= new Vector2(0, Header);
            sunken = player.Find("sunken") as RectTransform;
            if (sunken) { sunkenHome = sunken.anchoredPosition; sunken.anchoredPosition -= new Vector2(0, Header); }
            foreach (string name in new[] { "Armor", "Weight", "help_Text" })
            {
                Transform stock = player.Find(name);
                if (stock != null) Hide(stock);
            }
            builtWidth = player.rect.width;
            root = Ugui.Stretch(Ugui.Node(player, BarName));
            summary = new InventoryGuide.Summary(theme, root, builtWidth, "INVENTORY", true, true);

            string[] names = { "All", "Gear", "Materials", "Food", "Trophies" };
            float x = 12f;
            for (int i = 0; i < names.Length; i++)
            {
                // The tab index is cast to PackCategory, so the names order must match the enum
                // values, with All at 0.
                PackCategory value = (PackCategory)i;
                // Tabs are laid out left to right with 4-unit gaps: All at 12, Gear at 86,
                // Materials at 160, Food at 264, Trophies at 338, leaving x at 430.
                float w = value == PackCategory.Trophies ? 88f : value == PackCategory.Materials ? 100f : 70f;
                Button button = VanillaInventoryStyle.Button(inventoryGui, root, names[i], new Rect(x, 50f, w, 30f),
                    () => category = value);
                tabs.Add((value, button));
                x += w + 4f;
            }
            // Right-aligned at builtWidth - 92 but never left of x + 8, which is 438 with the tab
            // widths above.
            deleteButton = VanillaInventoryStyle.Button(inventoryGui, root, "Delete", new Rect(Mathf.Max(x + 8f, builtWidth - 92f), 50f, 80f, 30f),
                PressDelete);
            ItemTrash.Attach(deleteButton, PressDelete);

            footer = Ugui.Node(root, "Actions and keys");
            footer.anchorMin = footer.anchorMax = new Vector2(0, 0);
            footer.pivot = new Vector2(0, 1);
            // Anchored at the panel's bottom-left with a top pivot, so the footer's top edge sits
            // Footer - 5 units above the panel's bottom.
            footer.anchoredPosition = new Vector2(0, Footer - 5f);
            footer.sizeDelta = new Vector2(builtWidth, Footer - 5f);
            Button stackAll = VanillaInventoryStyle.Button(inventoryGui, footer, "Quick Stack: All", new Rect(12f, 0f, 170f, 30f),
                Press);
            stackLabel = stackAll.GetComponentInChildren<TMP_Text>();
            status = Ugui.At(VanillaInventoryStyle.Text(inventoryGui, footer, "Status", "", 12f, TextAlignmentOptions.Left), 190f, 0f,
                Mathf.Max(25f, builtWidth - 420f), 30f);
            // Three sort buttons 70 units apart, each Footer (66) wide, so the last one ends 16
            // units before the panel's right edge.
            float sortX = builtWidth - 222f;
            AddSort(SortMode.Name, "Name", sortX);
            AddSort(SortMode.Category, "Kind", sortX + 70f);
            AddSort(SortMode.Weight, "Weight", sortX + 140f);
            TMP_Text guide = VanillaInventoryStyle.Text(inventoryGui, footer, "Input guide",
                "<color=#FFFFFF><b>LMB</b></color> move   <color=#FFFFFF><b>RMB</b></color> use / equip   " +
                "<color=#FFFFFF><b>SHIFT + LMB</b></color> split   <color=#FFFFFF><b>1–8</b></color> hotbar",
                11f, TextAlignmentOptions.Left);
            guide.color = Palette.Muted;
            Ugui.At(guide, 12f, 34f, builtWidth - 100f, 22f);
            close = Ugui.At(VanillaInventoryStyle.Text(inventoryGui, footer, "Close guide", "", 11f,
                TextAlignmentOptions.Right), builtWidth - 82f, 34f, 70f, 22f);
            close.color = Palette.Muted;
        }

        private void AddSort(SortMode mode, string name, float x)
        {
            VanillaInventoryStyle.Button(gui, footer, name, new Rect(x, 0f, Footer, 30f), () =>
            {
                string result = QuickStackCommand.Sort(settings, gui, mode);
                if (result != null) Show(result);
            });
        }

        /// <summary>
        /// Refresh shows the stored message in place of the chest count for 3 seconds of unscaled
        /// time.
        /// </summary>
        private void Show(string text) { message = text; messageTime = Time.unscaledTime; }

        private void Press()
        {
            // With All selected, every item qualifies; otherwise only items whose category equals
            // the selected tab.
            string error = QuickStackCommand.Run(gui, item => category == PackCategory.All ||
                InventoryCategories.Of(item.m_shared) == category);
            if (error != null) Show(error);
        }

        private void PressDelete() => ItemTrash.Press(gui, deleteButton, settings.Features.ItemDeleteConfirm.Value, Show);

        private void Refresh(Player player)
        {
            Inventory inventory = player.GetInventory();
            summary.Set(player.GetPlayerName(), Mathf.RoundToInt(player.GetBodyArmor()),
                inventory.GetTotalWeight(), player.GetMaxCarryWeight());
            foreach ((PackCategory tab, Button button) in tabs)
                ((Image)button.targetGraphic).color = tab == category
                    ? Palette.Hex(0xFFD27F, 1f) : Color.white;
            spotlight.Refresh(gui.m_playerGrid, inventory, category, QuickStackCommand.DragItem(gui) != null);
            stackLabel.text = "Quick Stack: " + category;
            bool deletes = settings.Features.ItemDelete.Value;
            // Visibility is only changed when it differs from the setting.
            if (deleteButton.gameObject.activeSelf != deletes) deleteButton.gameObject.SetActive(deletes);
            // A missing storage registry counts as zero chests.
            int nearby = StorageRuntime.Registry?.Nearby(player, false).Count ?? 0;
            status.text = Time.unscaledTime - messageTime < 3f
                ? message
                : nearby + (nearby == 1 ? " chest in range" : " chests in range");
            // Falls back to "TAB" when there is no input instance or the binding string is empty.
            string key = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("Inventory", true) : "TAB";
            if (string.IsNullOrEmpty(key)) key = "TAB";
            close.text = "<color=#FFFFFF><b>" + Localization.instance.Localize(key) + "</b></color> close";
        }
    }
}
