/*
 * Reworks the vanilla container panel while a chest is open and ironbound() is false. It enlarges
 * the panel and shrinks the grid to make room for a header with category tabs and a footer with
 * take, place and sort buttons, and it hides the vanilla name, weight and buttons. Tick builds
 * this once and then refreshes the summary, tab highlight, spotlight and button state on each
 * call. Every change to vanilla objects is recorded so Dispose can undo it. Dispose runs when the
 * InventoryGui instance changes, when ironbound() is true, or when Build throws.
 */
using System;
using System.Collections.Generic;
using Ironbound.Features.Equipment;
using Ironbound.UI;
using Ironbound.UI.Windows;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.Features.QualityOfLife;

/// <summary>
/// Rebuilds the taller vanilla inventory surface and adds storage-sorting controls.
/// </summary>
internal sealed class VanillaChestSort : IDisposable
{
    /// <summary>
    /// Grid inset taken from the top for the title and tab row; Footer is the inset at the bottom
    /// for the action shelf.
    /// </summary>
    private const float Header = 44f;
    private const float Footer = 36f;

    private readonly Theme theme;
    /// <summary>
    /// While this returns true, the vanilla panel is left untouched and any earlier changes are
    /// reverted.
    /// </summary>
    private readonly Func<bool> ironbound;
    private InventoryGui gui;
    private RectTransform root;
    private RectTransform gridRect;
    private InventoryGuide.Summary summary;
    /// <summary>
    /// Original grid offsets, restored by Dispose.
    /// </summary>
    private Vector2 gridMin, gridMax;
    /// <summary>
    /// layoutChanged gates the size and offset restore; failed stops Build from being retried every
    /// tick after it throws.
    /// </summary>
    private bool layoutChanged, failed;
    /// <summary>
    /// Set by tab clicks and passed to the spotlight on each Tick.
    /// </summary>
    private PackCategory category;
    private Button take, place;
    private readonly VanillaCategoryGrid spotlight = new();
    private readonly List<(PackCategory, Button)> tabs = new();
    private readonly List<(GameObject Object, bool Active)> hidden = new();
    private readonly List<(RectTransform Rect, Vector2 Position)> shifted = new();

    internal VanillaChestSort(Theme theme, Func<bool> ironbound)
    {
        this.theme = theme;
        this.ironbound = ironbound;
    }

    internal void Tick()
    {
        // Dispose runs before gui is replaced, so the restore targets the old panel; failed is
        // cleared to allow a fresh build.
        if (InventoryGui.instance != gui)
        {
            Dispose();
            gui = InventoryGui.instance;
            failed = false;
        }
        if (!gui)
            return;
        if (ironbound())
        {
            Dispose();
            return;
        }
        if (!gui.m_container || !gui.m_container.gameObject.activeInHierarchy ||
            !gui.ContainerGrid || failed)
        {
            return;
        }
        var storage = gui.ContainerGrid.GetInventory();
        if (storage is null)
            return;
        if (!root)
        {
            // A throwing build is rolled back, marked failed and rethrown, so later ticks skip it
            // until the GUI instance changes.
            try { Build(gui); }
            catch { Dispose(); failed = true; throw; }
        }

        summary.Set(Localization.instance.Localize(gui.m_containerName.text), null,
            storage.GetTotalWeight(), 0f);
        foreach (var (tab, button) in tabs)
        {
            // The selected tab is tinted gold and the others white.
            button.targetGraphic.color = tab == category
                ? Palette.Hex(0xFFD27F, 1f) : Color.white;
        }
        spotlight.Refresh(
            gui.ContainerGrid, storage, category, QuickStackCommand.DragItem(gui) is not null);
        // The replacement buttons copy the interactable state of the hidden vanilla buttons.
        take.interactable = gui.m_takeAllButton.interactable;
        place.interactable = gui.m_stackAllButton.interactable;
    }

    public void Dispose()
    {
        spotlight.Dispose();
        if (root)
        {
            // Deactivating first hides the panel at once, because Unity defers Destroy until the
            // end of the frame.
            root.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(root.gameObject);
        }
        root = null;
        summary = null;
        tabs.Clear();
        foreach (var (object_, active) in hidden)
        {
            if (object_)
                object_.SetActive(active);
        }
        hidden.Clear();
        foreach (var (rect, position) in shifted)
        {
            if (rect)
                rect.anchoredPosition = position;
        }
        shifted.Clear();
        if (layoutChanged)
        {
            if (gui && gui.m_container)
                gui.m_container.sizeDelta -= new Vector2(0f, 80f);
            if (gridRect)
            {
                gridRect.offsetMin = gridMin;
                gridRect.offsetMax = gridMax;
            }
        }
        layoutChanged = false;
    }

    private void Hide(Transform target)
    {
        // Duplicates are skipped so the first recorded active state, the true original, is the one
        // restored.
        if (hidden.Exists(entry => entry.Object == target.gameObject))
            return;
        hidden.Add((target.gameObject, target.gameObject.activeSelf));
        target.gameObject.SetActive(false);
    }

    private void Build(InventoryGui inventoryGui)
    {
        var surface = inventoryGui.m_container;
        gridRect = (RectTransform)inventoryGui.ContainerGrid.transform;
        gridMin = gridRect.offsetMin;
        gridMax = gridRect.offsetMax;
        // Set before the size change so Dispose reverts it even if a later step throws.
        layoutChanged = true;
        surface.sizeDelta += new Vector2(0f, 80f);

        // Reserve real surface for a second title row and a bottom action shelf so
        // the vanilla grid and explicit controls cannot overlap.
        gridRect.offsetMin += new Vector2(0f, Footer);
        gridRect.offsetMax -= new Vector2(0f, Header);
        // These children move down 4 units, and their old positions are recorded for restore.
        foreach (var name in new[] { "sunken", "ContainerScroll" })
        {
            if (surface.Find(name) is RectTransform child)
            {
                shifted.Add((child, child.anchoredPosition));
                child.anchoredPosition -= new Vector2(0f, 4f);
            }
        }
        Hide(inventoryGui.m_containerName.transform);
        Hide(inventoryGui.m_containerWeight.transform.parent);
        Hide(inventoryGui.m_takeAllButton.transform);
        Hide(inventoryGui.m_stackAllButton.transform);

        root = Ugui.Stretch<RectTransform>(
            Ugui.Node(surface, "Ironbound Chest Sort"), 0f, 0f, 0f, 0f);
        var width = surface.rect.width;
        summary = new InventoryGuide.Summary(
            theme, root, width, "STORAGE", false, true);
        var names = new[] { "All", "Gear", "Materials", "Food", "Trophies" };
        var x = 12f;
        for (var i = 0; i < names.Length; i++)
        {
            // Index i is cast to PackCategory, so the order of names decides which category each
            // label selects.
            var tab = (PackCategory)i;
            // Trophies is 88 wide, Materials 100 and the rest 70; with a 4 gap, the tabs start at
            // x 12, 86, 160, 264 and 338.
            var widthForText = i == 4 ? 88f : i == 2 ? 100f : 70f;
            var button = VanillaInventoryStyle.Button(inventoryGui, root, names[i],
                new Rect(x, 50f, widthForText, 30f), () => category = tab);
            tabs.Add((tab, button));
            x += widthForText + 4f;
        }

        var actions = Ugui.Node(root, "Actions");
        actions.anchorMin = actions.anchorMax = new Vector2(0f, 0f);
        actions.pivot = new Vector2(0f, 1f);
        // Anchored bottom-left with a top pivot at y 33, the 30-high shelf spans y 3 to 33 inside
        // the 36-unit footer.
        actions.anchoredPosition = new Vector2(12f, 33f);
        actions.sizeDelta = new Vector2(width - 24f, 30f);
        take = VanillaInventoryStyle.Button(inventoryGui, actions,
            Localization.instance.Localize("$inventory_takeall"),
            new Rect(0f, 0f, 120f, 30f), () =>
            {
                // The vanilla handler runs only when vanilla would allow the click.
                if (inventoryGui.m_takeAllButton.interactable)
                    inventoryGui.m_takeAllButton.onClick.Invoke();
            });
        place = VanillaInventoryStyle.Button(inventoryGui, actions, "Place Stacks",
            new Rect(126f, 0f, 120f, 30f), () =>
            {
                if (inventoryGui.m_stackAllButton.interactable)
                    inventoryGui.m_stackAllButton.onClick.Invoke();
            });
        // The 66-wide sort buttons sit 4 apart, and the last ends 4 short of the shelf's right
        // edge.
        AddSort(actions, SortMode.Name, "Name", width - 234f);
        AddSort(actions, SortMode.Category, "Kind", width - 164f);
        AddSort(actions, SortMode.Weight, "Weight", width - 94f);
    }

    private void AddSort(Transform parent, SortMode mode, string text, float x)
    {
        // A sort message appears only when SortChest returns text, so a missing or unowned
        // container stays silent.
        VanillaInventoryStyle.Button(gui, parent, text, new Rect(x, 0f, 66f, 30f), () =>
        {
            var message = QuickStackCommand.SortChest(gui, mode);
            if (message is not null)
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, message);
        });
    }
}
