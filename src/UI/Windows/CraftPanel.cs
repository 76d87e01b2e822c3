/*
 * Replaces the contents of the game's crafting window with a custom layout built inside the same
 * panel. Each frame it reads the game's InventoryGui state, partly through reflection, and
 * forwards clicks back to the game's own buttons and its SetRecipe method. Tick is the per-frame
 * entry point: it restores the game's objects when the InventoryGui instance changes or the style
 * is switched off, builds the widget tree (again if the panel is resized), keeps the search box in
 * step with CraftFilter and then calls Refresh. Refresh copies station, tab, filter and recipe
 * state into the widgets. Within it, ReadRecipes snapshots the available recipe list into rows,
 * RebuildRows sizes the scroll content, and UpdateRowWindow binds a small pool of RowView widgets
 * to the rows scrolled into view. Every change made to the game's own objects is recorded in an
 * undo list, which Restore replays in reverse before destroying the custom tree.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Ironbound.Configuration;
using Ironbound.Features.NearbyStorage;
using Ironbound.Features.QualityOfLife;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ironbound.UI.Windows;

/// <summary>The vanilla crafting window, rebuilt as a professional operational workspace that uses the entire opaque rectangle: top command toolbar, search/filter row, full-height recipe directory, wide item inspector and an aligned command footer. The original panel's children are hidden; the recipe rows are pooled views of this panel.</summary>
internal sealed class CraftPanel : IDisposable
{
    /// <summary>
    /// Layout constants in panel pixels. SearchY, ChipsY and ListTop are vertical offsets from the
    /// panel top. RowHeight is the pitch of the recipe list, so 48 per row against a 43-tall row
    /// widget leaves a 5-pixel gap. Bottom is the height shared by the footer controls and the
    /// repair extension, and Stepper is the full width of the minus/box/plus amount control.
    /// </summary>
    private const float Pad = 18f, SearchY = 72f, ChipsY = 114f, ListTop = 202f, RowHeight = 48f, Gap = 18f, TabWidth = 78f, Bottom = 40f, Stepper = 100f;
    private const float RepairWidth = 104f;
    /// <summary>
    /// Set in Build to 31% of the panel width, clamped to 170..236; for example a 600-wide panel
    /// gives 186, and a 900-wide panel is capped at 236.
    /// </summary>
    private float ListWidth;
    /// <summary>
    /// Reflection handles into InventoryGui: the private available-recipe list, the selected entry
    /// and the SetRecipe method that row clicks invoke with the entry's list index.
    /// </summary>
    static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    static readonly FieldInfo SelectedField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    static readonly MethodInfo SetRecipe = AccessTools.Method(typeof(InventoryGui), "SetRecipe");
    /// <summary>
    /// Each list entry is an instance of the nested RecipeDataPair type; its Recipe, ItemData (the
    /// item being upgraded, or null when crafting) and CanCraft properties are read per row.
    /// </summary>
    static readonly Type Pair = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
    static readonly PropertyInfo PairRecipe = AccessTools.Property(Pair, "Recipe");
    static readonly PropertyInfo PairItem = AccessTools.Property(Pair, "ItemData");
    static readonly PropertyInfo PairCan = AccessTools.Property(Pair, "CanCraft");
    /// <summary>
    /// Field-ref delegates that read the craft progress bar's current and maximum value for the
    /// progress fill.
    /// </summary>
    static readonly AccessTools.FieldRef<GuiBar, float> BarValue = AccessTools.FieldRefAccess<GuiBar, float>("m_value");
    static readonly AccessTools.FieldRef<GuiBar, float> BarMax = AccessTools.FieldRefAccess<GuiBar, float>("m_maxValue");

    /// <summary>Repair owns the smooth right-side command extension.</summary>
    internal static RectTransform RepairExtension { get; private set; }

    readonly InterfaceSettings settings;
    readonly Theme theme;
    /// <summary>
    /// Every change to a game object is stored with its target; Restore runs the actions newest
    /// first and skips any whose target has already been destroyed.
    /// </summary>
    readonly List<(UnityEngine.Object Target, Action Restore)> undo = new();
    /// <summary>
    /// Snapshot of the game's available list, rewritten in place by ReadRecipes; each Row's Index
    /// is its position in that list, which is what SetRecipe expects.
    /// </summary>
    readonly List<Row> rows = new();
    /// <summary>
    /// Pooled row widgets; UpdateRowWindow grows the pool to the number of visible slots plus two,
    /// and it is only cleared by Restore.
    /// </summary>
    readonly List<RowView> rowViews = new();
    /// <summary>
    /// First row index bound by the pool at the last update; -1 means nothing bound yet. A change
    /// clears the hover tint because pooled widgets then show different rows.
    /// </summary>
    int windowStart = -1;
    /// <summary>
    /// Category chips in display order; a null value is the "All" chip, which is active when no
    /// category is selected.
    /// </summary>
    readonly List<(Ironbound.Features.QualityOfLife.CraftCategory? Value, Image Backing, TextMeshProUGUI Label)> chips = new();
    readonly List<(Ironbound.Features.QualityOfLife.CraftArmorSlot Value, Image Backing, TextMeshProUGUI Label)> slotChips = new();
    /// <summary>
    /// Four fixed requirement slots created in Detail; ShowRequirements re-lays them and pages
    /// through longer requirement lists.
    /// </summary>
    readonly List<(Image Row, Image BorderEdge, Image Icon, TextMeshProUGUI Name, TextMeshProUGUI Amount, TextMeshProUGUI Sources, GuideTooltip Help)> requirements = new();
    readonly List<TextOutline> outlines = new();
    readonly List<Image> levels = new();
    /// <summary>
    /// Background image of the row currently under the pointer, compared by reference in Highlight
    /// to pick the hover tint.
    /// </summary>
    Image hoveredRow;
    /// <summary>
    /// dirty asks Refresh to call RebuildRows; resetRowScroll makes that rebuild scroll to the top
    /// and is set when the list's recipes or items change, not when only availability changes.
    /// </summary>
    bool dirty = true, resetRowScroll = true;
    /// <summary>
    /// Fingerprint of the last list read by ReadRecipes; a different fingerprint marks the rows
    /// dirty.
    /// </summary>
    int signature;
    /// <summary>
    /// Cache keys for ShowRecipe's description and ShowRequirements' slots; the nextDetails and
    /// nextRequirements times force a refresh after 0.2 seconds even when the keys match.
    /// </summary>
    Recipe detailRecipe, requirementsRecipe;
    ItemDrop.ItemData detailUpgrade;
    int detailQuality, detailAmount, detailWorld, requirementsQuality, requirementsAmount;
    float nextDetails, nextRequirements;
    /// <summary>
    /// Last description text applied, so the text is re-laid out and scrolled to the top only when
    /// it actually changes.
    /// </summary>
    string shownDescription = "";
    /// <summary>
    /// CraftFilter.ListVersion last read; -1 guarantees that the first ReadRecipes call reads the
    /// list.
    /// </summary>
    int readListVersion = -1;
    string detailLanguage = "";
    bool requirementsNearby;
    /// <summary>
    /// Last tooltip and craft-type texts seen on the game's widgets; the recipe tooltip is rebuilt
    /// only when either one differs.
    /// </summary>
    string nativeTooltip = "", nativeCraftType = "";
    InventoryGui gui;
    RectTransform root, listContent, descriptionContent, recipeView, descriptionView;
    Image sortButton, listDivider;
    /// <summary>
    /// Panel size at the last Build; Tick rebuilds whenever the panel's rect size differs from it.
    /// </summary>
    Vector2 builtSize;
    Image stationIcon, recipeIcon, recipeRim, craftButton, progressTrack, progressFill, repairButton, repairIcon, variantButton;
    CraftFrameGraphic background, frameEdge;
    TextMeshProUGUI stationName, stationLevel, recipeName, recipeType, stationNeed, description, craftLabel, emptyNote, repairLabel;
    RectTransform stepper;
    TMP_InputField amountField;
    /// <summary>
    /// contentTop starts as NaN, which compares unequal to every value, so the first
    /// ArrangeFilterSpace call always performs the layout.
    /// </summary>
    float detailX, detailWidth, requirementY, contentTop = float.NaN;
    TMP_InputField search;
    (Image Root, TextMeshProUGUI Label) craftTab, upgradeTab;
    Image craftableChip, craftableCheck;
    TextMeshProUGUI countLabel, sortLabel, resourcesLabel, readyLabel, materialsLabel, shortcutHint;
    /// <summary>
    /// filterContext -1 forces the search box to sync on the first tick. padSelection holds the row
    /// index last scrolled into view for gamepad focus; -1 lets Highlight scroll again.
    /// </summary>
    int filterContext = -1, padSelection = -1;
    GuideTooltip recipeTooltip, repairTooltip;
    bool repairHovered;
    /// <summary>
    /// Unscaled time at which a pending search edit is committed to CraftFilter; 0 commits on the
    /// next tick.
    /// </summary>
    float nextSearch;
    bool searchPending;
    Image clearEmpty;
    /// <summary>
    /// Written by ShowRequirements across all needed materials, not just the visible page, and read
    /// afterwards by ShowRecipe to choose the readiness text.
    /// </summary>
    bool missingMaterials;
    /// <summary>
    /// Reused buffer of the requirements that will be displayed for the current recipe.
    /// </summary>
    readonly List<Piece.Requirement> needed = new();

    internal CraftPanel(InterfaceSettings settings, Theme theme)
    {
        this.settings = settings;
        this.theme = theme;
    }

    /// <summary>
    /// Vanilla style turns the panel off and Ironbound turns it on; any other style follows whether
    /// the HUD style is Ironbound.
    /// </summary>
    internal bool Wanted => settings.CraftingStyle.Value switch
    {
        PanelStyle.Vanilla => false,
        PanelStyle.Ironbound => true,
        _ => settings.Hud.Value == HudStyle.Ironbound,
    };

    /// <summary>
    /// Non-null only while the tree is built, the game GUI exists, the inventory is open and the
    /// root is active in the hierarchy.
    /// </summary>
    internal RectTransform Shown => root && gui && InventoryGui.IsVisible() && root.gameObject.activeInHierarchy ? root : null;

    internal void Tick()
    {
        var current = InventoryGui.instance;
        // When a different InventoryGui instance appears, the undo actions recorded against the
        // old instance run before the new one is adopted.
        if (current != gui)
        {
            Restore();
            gui = current;
        }
        if (!gui)
            return;
        // The style has been switched off. root is captured before Restore nulls it, so
        // CraftFilter is told to recompute only if a panel had actually been built.
        if (!Wanted)
        {
            var had = root;
            Restore();
            if (had)
                CraftFilter.Changed();
            return;
        }
        // The tree stays built but receives no updates while the inventory or the crafting section
        // is hidden, or when there is no local player.
        if (!InventoryGui.IsVisible() || !Player.m_localPlayer || !gui.m_crafting.gameObject.activeInHierarchy)
            return;

        var panel = gui.m_crafting;
        // Builds on first display and rebuilds when the panel is resized; Build calls Restore
        // itself, so repeated builds do not stack.
        if (!root || panel.rect.size != builtSize)
        {
            Build(panel);
            // Asks the filter to recompute when its last list belonged to another GUI instance or
            // was left unsorted.
            if (CraftFilter.LastListOwner != gui || !CraftFilter.LastListSorted)
                CraftFilter.Changed();
        }
        // A new ContextVersion means the filter state was reset elsewhere, so any half-typed query
        // is dropped and the box shows the filter's query.
        if (filterContext != CraftFilter.ContextVersion)
        {
            filterContext = CraftFilter.ContextVersion;
            searchPending = false;
            search.SetTextWithoutNotify(CraftFilter.Query);
            dirty = true;
        }
        // Debounce: every keystroke pushes nextSearch 0.15 s ahead. Keys typed at 10.00, 10.05 and
        // 10.12 s therefore commit once, at 10.27 s.
        if (searchPending && Time.unscaledTime >= nextSearch)
        {
            searchPending = false;
            CraftFilter.SetQuery(search.text);
            dirty = true;
        }
        // While the box is neither focused nor waiting to commit, it mirrors query changes made
        // elsewhere.
        if (search && !searchPending && !search.isFocused && search.text != CraftFilter.Query)
            search.SetTextWithoutNotify(CraftFilter.Query);

        // The slash key focuses the search box unless another text field is being typed in, a
        // modal is open, or the console, menu or chat has focus.
        if ((Input.inputString.IndexOf('/') >= 0 || Input.GetKeyDown(KeyCode.Slash)) && !UiState.Typing && !UiState.ModalOpen && !Console.IsVisible() && !Menu.IsVisible() && !(Chat.instance && Chat.instance.HasFocus()))
        {
            EventSystem.current?.SetSelectedGameObject(search.gameObject);
            search.ActivateInputField();
        }

        // The close hint names the key bound to "Inventory", falling back to TAB when there is no
        // ZInput instance or the binding is empty; it is rebuilt every tick so rebinding shows at
        // once.
        var key = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("Inventory", true) : "TAB";
        if (string.IsNullOrEmpty(key))
            key = "TAB";
        shortcutHint.text = $"<color=#FFFFFF><b>/</b></color> search   <color=#FFFFFF><b>{Localization.instance.Localize(key)}</b></color> close";

        Refresh(Player.m_localPlayer);
    }

    public void Dispose() => Restore();

    /// <summary>
    /// Runs on GUI change, style switch-off, rebuild and Dispose, and resets every cached key so
    /// the next Build starts from scratch.
    /// </summary>
    void Restore()
    {
        // Captured before root is cleared, so the craft amount is reset only when a panel had been
        // built.
        bool built = root != null;
        RepairExtension = null;
        // Reverse order undoes later changes first, mirroring the order in which HideVanilla
        // recorded them.
        for (int i = undo.Count - 1; i >= 0; i--)
            if (undo[i].Target) undo[i].Restore();
        undo.Clear();
        if (root)
        {
            // Destroy takes effect at the end of the frame, so the tree is deactivated first to
            // hide it immediately.
            root.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(root.gameObject);
        }
        root = null;
        recipeView = descriptionView = null;
        sortButton = listDivider = null;
        contentTop = float.NaN;
        rowViews.Clear();
        windowStart = -1;
        resetRowScroll = true;
        chips.Clear();
        requirements.Clear();
        slotChips.Clear();
        outlines.Clear();
        levels.Clear();
        repairHovered = false;
        shownDescription = "";
        readListVersion = -1;
        detailRecipe = requirementsRecipe = null;
        detailUpgrade = null;
        nextDetails = nextRequirements = 0f;
        nativeTooltip = nativeCraftType = "";
        // Removes both input fields from the shared typing registry so it keeps no fields from the
        // destroyed tree.
        if (search)
            UiState.TypingFields.Remove(search);
        search = null;
        searchPending = false;
        if (amountField)
            UiState.TypingFields.Remove(amountField);
        amountField = null;
        if (built)
            CraftAmount.Reset();
    }

    void Build(RectTransform panel)
    {
        // Clears any previous tree and undo list before the game's children are hidden again.
        Restore();
        HideVanilla(panel);
        builtSize = panel.rect.size;
        float width = builtSize.x, height = builtSize.y;
        // Example: width 600 gives 186; width 500 gives 155, which the clamp raises to 170.
        ListWidth = Mathf.Clamp(width * 0.31f, 170f, 236f);
        dirty = true;

        root = Ugui.Stretch(Ugui.Node(panel, "Ironbound Crafting"));
        // The frame and its edge receive the same geometry as the repair extension placed below (x
        // = -RepairWidth, y = 138, height Bottom), so the wing toggled by ShowWing in ShowRecipe
        // lines up with it.
        background = CraftFrameGraphic.Create(root, "Frame", RepairWidth, 138f, Bottom, false, Palette.Hex(0x0C0F11, settings.InventoryOpacity.Value));
        frameEdge = CraftFrameGraphic.Create(root, "Frame edge", RepairWidth, 138f, Bottom, true, Palette.Hex(0x626B64, 0.65f));

        var stationRim = Well(root, "Station", 18f, 12f, 44f, 44f);
        // GetComponentsInChildren includes the well's own image first, so index 1 is the "Edge"
        // child that Well adds; here it is tinted gold.
        stationRim.transform.GetComponentsInChildren<Image>()[1].color = InventoryCategories.Gold;
        stationIcon = Ugui.At(Ugui.Image(stationRim.transform, "Icon", theme.IconHammer), 9f, 9f, 26f, 26f);
        Ugui.ItemIcon(stationIcon);
        // Horizontal space left of the two tabs. For a 600-wide panel that is 600 - 18 - 156 - 4 =
        // 422, and the tab strip starts 4 pixels before it.
        float titleWidth = width - Pad - TabWidth * 2f - 4f;
        stationName = Ugui.At(Ugui.Text(root, "Station", "", theme.Heading, 23f), 74f, 7f, Mathf.Max(80f, titleWidth - Pad - 66f), 32f);
        stationName.enableAutoSizing = true;
        stationName.fontSizeMin = 14f;
        stationName.fontSizeMax = 23f;
        // Five station-level pips spaced 16 apart; Refresh lights the first N of them from the
        // parsed station level.
        for (int i = 0; i < 5; i++)
            levels.Add(Ugui.At(Ugui.Image(root, "Station level", theme.White, InventoryCategories.Gold), 74f + i * 16f, 45f, 13f, 4f));
        stationLevel = Ugui.At(Ugui.Text(root, "Level", "", theme.Strong, 9f, Palette.Muted), 74f + 5f * 16f + 4f, 37f, 95f, 17f);

        var tabs = Ugui.At(Ugui.Image(root, "Craft / Upgrade", theme.PackPillEdge, Palette.Hex(0x626B64, 0.55f)), titleWidth - 4f, 12f, TabWidth * 2f + 8f, 36f);
        craftTab = Tab("Craft", titleWidth, () => gui.OnTabCraftPressed());
        upgradeTab = Tab("Upgrade", titleWidth + TabWidth, () => gui.OnTabUpgradePressed());

        // The repair extension sits to the left of the panel at negative x, and stays hidden until
        // ShowRecipe finds repair available.
        repairButton = Ugui.At(Ugui.Image(root, "Repair extension", null, Color.clear), -RepairWidth, 138f, RepairWidth, Bottom);
        RepairExtension = repairButton.rectTransform;
        repairIcon = Ugui.At(Ugui.Image(repairButton.transform, "Icon", theme.IconRepair, InventoryCategories.Gold), 10f, 11f, 18f, 18f);
        repairLabel = Ugui.Stretch(Ugui.Text(repairButton.transform, "Label", "Repair", theme.Strong, 14f, Palette.Bone), 36f, 0f, 8f, 0f);
        // Conditions are checked again at click time, so a click is forwarded to the game's repair
        // button only while the station can repair and that button is active and interactable.
        Ugui.OnHover(Ugui.Stretch(Ugui.HitArea(repairButton.transform, "Hit", () =>
        {
            if (SupportsRepair(Player.m_localPlayer) && gui.m_repairButton.gameObject.activeInHierarchy && gui.m_repairButton.interactable)
                gui.m_repairButton.onClick.Invoke();
        })), on => repairHovered = on);
        repairTooltip = GuideTooltip.Attach(theme, repairButton.rectTransform);
        repairButton.gameObject.SetActive(false);

        SearchField(width);
        FilterChips(width);

        // The result count and the sort toggle split the list width in half; ArrangeFilterSpace
        // moves both when the armor slot row appears or disappears.
        countLabel = Ugui.At(Ugui.Text(root, "Result count", "", theme.Body, 11f, Palette.Muted), 18f, 178f, ListWidth / 2f, 18f);
        var sort = Ugui.At(Ugui.Image(root, "Sort", theme.PackPill, Color.clear), 18f + ListWidth / 2f, 178f, ListWidth / 2f, 18f);
        sortButton = sort;
        sortLabel = Ugui.Stretch(Ugui.Text(sort.transform, "Label", "", theme.Body, 10f, Palette.Muted, TextAlignmentOptions.MidlineRight), 0f, 0f, 0f, 0f);
        // Flips between the craftable-first order and name order, then asks the filter to
        // recompute the list.
        Ugui.Stretch(Ugui.HitArea(sort.transform, "Hit", () =>
        {
            CraftFilter.CraftableFirst = !CraftFilter.CraftableFirst;
            CraftFilter.Changed();
        }));

        // List height is the panel height less the top offset, bottom padding and a 26-pixel
        // footer; ArrangeFilterSpace recomputes it for the other top position.
        var listFrame = Ugui.At(Ugui.Node(root, "Recipes"), 18f, ListTop, ListWidth, height - ListTop - 18f - 26f);
        recipeView = listFrame;
        listContent = Scroll(listFrame);
        emptyNote = Ugui.At(Ugui.Text(listFrame, "Empty", "No matching recipes", theme.Body, 13f, Palette.Muted, TextAlignmentOptions.Center), 0f, 16f, ListWidth, 32f);
        var clear = Ugui.At(Ugui.Image(listFrame, "Clear filters", theme.PackPill, Color.clear), 0f, 56f, ListWidth, 26f);
        Ugui.Stretch(Ugui.Text(clear.transform, "Label", "Clear search & filters", theme.Strong, 11f, InventoryCategories.Gold, TextAlignmentOptions.Center));
        // Resets query, craftable-only and category. SetTextWithoutNotify keeps onValueChanged
        // from scheduling another debounced commit of the same empty text.
        Ugui.Stretch(Ugui.HitArea(clear.transform, "Hit", () =>
        {
            searchPending = false;
            search.SetTextWithoutNotify("");
            CraftFilter.SetQuery("");
            CraftFilter.CraftableOnly = false;
            CraftFilter.Select(null);
            dirty = true;
        }));
        // The clear button and the empty note are shown by RebuildRows only when no rows match.
        clear.gameObject.SetActive(false);
        clearEmpty = clear;

        listDivider = Ugui.At(Ugui.Image(root, "List divider", theme.White, Palette.Hex(0x626B64, 0.4f)), 18f + ListWidth + 9f, 178f, 1f, height - ListTop - 18f - 2f);

        Ugui.At(Ugui.Image(root, "Footer rule", theme.White, Palette.Hex(0x626B64, 0.4f)), 18f, height - 18f - 21f, width - 36f, 1f);
        resourcesLabel = Ugui.At(Ugui.Text(root, "Material sources", "", theme.Body, 10f, Palette.Muted), 18f, height - 18f - 14f, ListWidth, 16f);
        shortcutHint = Ugui.At(Ugui.Text(root, "Search shortcut", "", theme.Body, 10.5f, InventoryCategories.Material, TextAlignmentOptions.MidlineRight), width - 18f - 210f, height - 18f - 14f, 210f, 16f);

        Detail(width, height);
        // These outlines are synced at the end of every Refresh, after the labels' text has been
        // set.
        foreach (var label in new[] { stationName, recipeName, recipeType, stationNeed, readyLabel })
            outlines.Add(new TextOutline(label, false, 1f, 1f));
    }

    Image Well(Transform parent, string name, float x, float y, float width, float height)
    {
        // Returns the surface image; its first child is the edge image, which callers recolour
        // through GetComponentsInChildren index 1.
        var well = Ugui.At(Ugui.Image(parent, name, theme.PackSurface, Palette.Hex(0x0C0F11, 0.18f)), x, y, width, height);
        Ugui.Stretch(Ugui.Image(well.transform, "Edge", theme.PackEdge, Palette.Hex(0x626B64, 0.45f)));
        return well;
    }

    (Image Root, TextMeshProUGUI Label) Tab(string label, float x, Action press)
    {
        // Tab geometry only; SetTab decides visibility and the selected colouring each Refresh.
        var tab = Ugui.At(Ugui.Image(root, label, theme.PackPill, Color.clear), x, 16f, TabWidth, 28f);
        var text = Ugui.Stretch(Ugui.Text(tab.transform, "Label", label, theme.Heading, 14f, Palette.Muted, TextAlignmentOptions.Center), 4f, 0f, 4f, 0f);
        Ugui.Stretch(Ugui.HitArea(tab.transform, "Hit", press));
        return (tab, text);
    }

    void SearchField(float width)
    {
        // Width leaves room for the 118-wide craftable-only chip plus a 10-pixel gap on the right.
        var field = Well(root, "Search", Pad, SearchY, width - Pad * 2f - 118f - 10f, 32f);
        field.raycastTarget = true;
        // The object stays inactive while the input component is added and wired, and is activated
        // further down, so the component is enabled only once its viewport, text, placeholder and
        // colours are set.
        field.gameObject.SetActive(false);
        Ugui.At(Ugui.Image(field.transform, "Glyph", theme.IconSearch, Palette.Muted), 8f, 8f, 16f, 16f);
        var textRoot = Ugui.Stretch(Ugui.Node(field.transform, "Text Area"), 30f, 5f, 24f, 5f);
        textRoot.gameObject.AddComponent<RectMask2D>();
        var placeholder = Ugui.Stretch(Ugui.Text(textRoot, "Placeholder", "Search recipes or ingredients…", theme.Body, 13f, Palette.Muted), 0f, 0f, 0f, 0f);
        var searchText = Ugui.Stretch(Ugui.Text(textRoot, "Text", "", theme.Body, 13f, Palette.Bone), 0f, 0f, 0f, 0f);
        search = field.gameObject.AddComponent<TMP_InputField>();
        search.textViewport = textRoot;
        search.textComponent = searchText;
        search.placeholder = placeholder;
        search.targetGraphic = field;
        search.characterLimit = 80;
        search.customCaretColor = true;
        search.caretColor = InventoryCategories.Gold;
        search.selectionColor = Palette.WithAlpha(InventoryCategories.Gold, 0.3f);
        // Starts from the filter's current query, so a rebuild keeps what was searched.
        search.text = CraftFilter.Query;
        search.transition = Selectable.Transition.None;
        field.gameObject.SetActive(true);
        UiState.TypingFields.Add(search);
        // Edits are not applied here; Tick commits them once typing pauses.
        search.onValueChanged.AddListener(_ =>
        {
            searchPending = true;
            nextSearch = Time.unscaledTime + 0.15f;
        });
        // Leaving the field makes a pending edit commit on the next tick instead of waiting out
        // the delay.
        search.onDeselect.AddListener(_ =>
        {
            if (searchPending) nextSearch = 0f;
        });
        var clearRoot = Ugui.Stretch(Ugui.Node(field.transform, "Clear search"));
        clearRoot.anchorMin = new Vector2(1f, 0f);
        clearRoot.offsetMin = new Vector2(-24f, 0f);
        Ugui.Stretch(Ugui.Text(clearRoot, "Label", "×", theme.Strong, 16f, Palette.Muted, TextAlignmentOptions.Center));
        // Assigning text raises onValueChanged, which marks the search pending; zeroing nextSearch
        // then commits the empty query on the next tick.
        Ugui.Stretch(Ugui.HitArea(clearRoot, "Hit", () =>
        {
            search.text = "";
            nextSearch = 0f;
        }));

        // The craftable-only chip, its check icon and label; Refresh colours both according to
        // CraftFilter.CraftableOnly.
        craftableChip = Ugui.At(Ugui.Image(root, "Craftable only", theme.PackPill, Color.clear), width - Pad - 118f, SearchY, 118f, 32f);
        craftableCheck = Ugui.At(Ugui.Image(craftableChip.transform, "Check", theme.IconCheck, Palette.Muted), 7f, 9f, 14f, 14f);
        Ugui.Stretch(Ugui.Text(craftableChip.transform, "Label", "Craftable only", theme.Strong, 12f, Palette.Bone, TextAlignmentOptions.MidlineLeft), 28f, 0f, 4f, 0f);
        Ugui.Stretch(Ugui.HitArea(craftableChip.transform, "Hit", () =>
        {
            CraftFilter.ToggleCraftable();
            dirty = true;
        }));
    }

    void FilterChips(float width)
    {
        // "All" is added first with a null category, followed by the fixed category order;
        // positions and visibility are set in Refresh.
        AddChip(null, "All");
        foreach (var category in new[] { CraftCategory.Weapons, CraftCategory.Shields, CraftCategory.Armor, CraftCategory.Tools,
            CraftCategory.Ammo, CraftCategory.Health, CraftCategory.Stamina, CraftCategory.Eitr, CraftCategory.Meads, CraftCategory.Materials, CraftCategory.Other })
            AddChip(category, category.ToString());
        // One chip per armor slot value, all placed in a second row 36 pixels below the category
        // chips; Refresh shows them only while Armor is selected.
        foreach (CraftArmorSlot slot in Enum.GetValues(typeof(CraftArmorSlot)))
        {
            CraftArmorSlot selected = slot;
            string name = slot == CraftArmorSlot.All ? "All armor" : slot.ToString();
            var backing = Ugui.At(Ugui.Image(root, name + " filter", theme.PackPill, Color.clear), Pad, ChipsY + 36f, 56f, 22f);
            var text = Ugui.Stretch(Ugui.Text(backing.transform, "Label", name, theme.Body, 11f, Palette.Muted, TextAlignmentOptions.Center), 6f, 0f, 6f, 0f);
            Ugui.Stretch(Ugui.HitArea(backing.transform, "Hit", () =>
            {
                CraftFilter.SelectSlot(selected);
                dirty = true;
            }));
            slotChips.Add((slot, backing, text));
        }
    }

    void AddChip(Ironbound.Features.QualityOfLife.CraftCategory? category, string name)
    {
        var backing = Ugui.At(Ugui.Image(root, name + " filter", theme.PackPill, Color.clear), Pad, ChipsY, 60f, 26f);
        Ugui.Stretch(Ugui.Image(backing.transform, "Edge", theme.PackPillEdge, Palette.Hex(0x626B64, 0.55f)));
        var label = Ugui.Stretch(Ugui.Text(backing.transform, "Label", name, theme.Strong, 11.5f, Palette.Muted, TextAlignmentOptions.Center), 10f, 0f, 10f, 0f);
        // Width comes from the label plus 10 pixels of inset on each side; a label measuring 34.2
        // gives ceil 35 + 20 = 55.
        float chipWidth = Mathf.Ceil(label.preferredWidth) + 20f;
        backing.rectTransform.sizeDelta = new Vector2(chipWidth, 26f);
        Ugui.Stretch(Ugui.HitArea(backing.transform, "Hit", () =>
        {
            CraftFilter.Select(category);
            dirty = true;
        }));
        chips.Add((category, backing, label));
    }

    /// <summary>Returns the scrolled content. The viewport carries the mask, its content remains part of the same crafting UI.</summary>
    RectTransform Scroll(RectTransform view)
    {
        // The viewport is transparent but raycast-enabled, so wheel and drag input over empty list
        // space still reaches the ScrollRect.
        var viewport = Ugui.Stretch(Ugui.Image(view, "Viewport", null, Color.clear, raycast: true)).rectTransform;
        viewport.gameObject.AddComponent<RectMask2D>();
        var content = Ugui.Node(viewport, "Content");
        // Content is anchored to the top, spans the full width and pivots at its top-left. Callers
        // set its height through sizeDelta, and a positive anchoredPosition.y scrolls down.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0f, 1f);
        content.sizeDelta = Vector2.zero;
        var scroll = view.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        // Clamped movement without inertia stops scrolling exactly at the ends; RebuildRows and
        // ArrangeFilterSpace clamp the position to the same range.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        Ugui.WheelSpeed(scroll);
        scroll.inertia = false;
        return content;
    }

    void Detail(float width, float height)
    {
        // The detail column starts right of the list plus Gap and runs to the right padding; with
        // ListWidth 186 and width 600, x = 222 and detail = 360.
        float x = Pad + ListWidth + Gap;
        float detail = width - Pad - x;
        recipeRim = Well(root, "Recipe", x, ListTop, 54f, 54f);
        recipeRim.raycastTarget = true;
        recipeTooltip = GuideTooltip.Attach(theme, recipeRim.rectTransform);
        recipeIcon = Ugui.At(Ugui.Image(recipeRim.transform, "Icon", null), 8f, 8f, 38f, 38f);
        Ugui.ItemIcon(recipeIcon);
        recipeName = Ugui.At(Ugui.Text(root, "Name", "", theme.Heading, 22f, Palette.Hex(0xF2D597, 1f)), x + 66f, ListTop - 2f, detail - 66f, 32f);
        recipeName.enableAutoSizing = true;
        recipeName.fontSizeMin = 13f;
        recipeName.fontSizeMax = 22f;
        recipeType = Ugui.At(Ugui.Text(root, "Type", "", theme.Strong, 10f, Palette.Muted, TextAlignmentOptions.MidlineLeft, 1f), x + 66f, ListTop + 28f, detail - 66f, 18f);
        stationNeed = Ugui.At(Ugui.Text(root, "Station Need", "", theme.Body, 10f, Palette.Muted), x + 66f, ListTop + 43f, detail - 66f, 16f);

        // Requirement slots sit above the readiness line and the button row; for height 500 this
        // gives 500 - 18 - 40 - 32 - 74 - 20 = 316.
        requirementY = height - Pad - Bottom - 32f - 74f - 20f;
        float descriptionY = ListTop + 65f;
        // The description fills the space between the recipe header and the requirements, never
        // less than 24 pixels tall.
        var descView = Ugui.At(Ugui.Node(root, "Description"), x, descriptionY, detail, Mathf.Max(24f, requirementY - descriptionY - 24f));
        descriptionView = descView;
        descriptionContent = Scroll(descView);
        description = Ugui.Text(descriptionContent, "Text", "", theme.Body, 13f, Palette.WithAlpha(Palette.Bone, 0.95f), TextAlignmentOptions.TopLeft, wrap: true);
        var descriptionRect = description.rectTransform;
        descriptionRect.anchorMin = new Vector2(0f, 1f);
        descriptionRect.anchorMax = new Vector2(1f, 1f);
        descriptionRect.pivot = new Vector2(0f, 1f);
        descriptionRect.offsetMin = Vector2.zero;
        descriptionRect.offsetMax = new Vector2(-4f, 0f);
        description.overflowMode = TextOverflowModes.Overflow;

        materialsLabel = Ugui.At(Ugui.Text(root, "Materials label", "REQUIRED MATERIALS", theme.Strong, 9f, Palette.Muted, TextAlignmentOptions.MidlineLeft, 1f), x, requirementY - 15f, detail / 2f, 13f);
        Ugui.At(Ugui.Text(root, "Have / need", "Have / need", theme.Body, 10f, Palette.Muted, TextAlignmentOptions.MidlineRight), x + detail / 2f, requirementY - 15f, detail / 2f, 13f);
        // Four requirement slots are created at a quarter width; ShowRequirements resizes them to
        // share the width among the ones that are visible.
        for (int i = 0; i < 4; i++)
        {
            var row = Well(root, "Requirement", x, requirementY, detail / 4f, 74f);
            row.raycastTarget = true;
            var help = GuideTooltip.Attach(theme, row.rectTransform);
            var border = row.transform.GetComponentsInChildren<Image>()[1];
            var icon = Ugui.At(Ugui.Image(row.transform, "Icon", null), 12f, 4f, 24f, 24f);
            Ugui.ItemIcon(icon);
            var name = Ugui.At(Ugui.Text(row.transform, "Name", "", theme.Body, 11f, Palette.Bone, TextAlignmentOptions.Center), 4f, 29f, 60f, 13f);
            name.enableAutoSizing = true;
            name.fontSizeMin = 8f;
            name.fontSizeMax = 11f;
            var amount = Ugui.At(Ugui.Text(row.transform, "Amount", "", theme.Numbers, 14f, Palette.Bone, TextAlignmentOptions.Center), 2f, 42f, 64f, 17f);
            amount.overflowMode = TextOverflowModes.Overflow;
            var sources = Ugui.At(Ugui.Text(row.transform, "Sources", "", theme.Body, 9f, Palette.Muted, TextAlignmentOptions.Center), 2f, 59f, 64f, 13f);
            sources.enableAutoSizing = true;
            sources.fontSizeMin = 7f;
            sources.fontSizeMax = 9f;
            requirements.Add((row, border, icon, name, amount, sources, help));
        }

        // The button row sits Bottom pixels high above the footer, with the readiness text 23
        // pixels above it.
        float buttonY = height - Pad - Bottom - 26f;
        detailX = x;
        detailWidth = detail;
        readyLabel = Ugui.At(Ugui.Text(root, "Craft readiness", "", theme.Strong, 11f, Palette.Muted), x, buttonY - 23f, detail, 20f);
        // Style, amount stepper, craft button and progress track share one row; Arrange positions
        // them from left to right every ShowRecipe.
        variantButton = Well(root, "Style", x, buttonY, 56f, Bottom);
        Ugui.Stretch(Ugui.Text(variantButton.transform, "Label", "Style", theme.Strong, 12f, Palette.Bone, TextAlignmentOptions.Center));
        // Forwards straight to the game's variant button; ShowRecipe shows this button only when
        // the game's own variant button is active.
        Ugui.Stretch(Ugui.HitArea(variantButton.transform, "Hit", () => gui.m_variantButton.onClick.Invoke()));

        AmountStepper(x, buttonY);
        craftButton = Ugui.At(Ugui.Image(root, "Craft", theme.PackSurface, InventoryCategories.Gold), x, buttonY, detail, Bottom);
        Ugui.Stretch(Ugui.Image(craftButton.transform, "Edge", theme.PackEdge, Palette.WithAlpha(InventoryCategories.Gold, 0.55f)));
        craftLabel = Ugui.Stretch(Ugui.Text(craftButton.transform, "Label", "", theme.Heading, 16f, Palette.Ink, TextAlignmentOptions.Center), 6f, 0f, 6f, 0f);
        Ugui.Stretch(Ugui.HitArea(craftButton.transform, "Hit", () =>
        {
            // Forwarded only while the game's craft button is interactable, so a disabled state
            // cannot be bypassed from here.
            if (gui.m_craftButton.interactable)
                gui.m_craftButton.onClick.Invoke();
        }));

        // The progress track overlays the craft button's position; ShowRecipe shows exactly one of
        // them depending on whether crafting is in progress.
        progressTrack = Well(root, "Progress", x, buttonY + 10f, detail, 20f);
        progressFill = Ugui.Stretch(Ugui.Image(progressTrack.transform, "Fill", theme.White, InventoryCategories.Gold), 3f, 3f, 3f, 3f);
        progressFill.type = Image.Type.Filled;
        progressFill.fillMethod = Image.FillMethod.Horizontal;
    }

    void AmountStepper(float x, float y)
    {
        // Minus at 0 (28 wide), box at 30 (40 wide) and plus at 72 (28 wide) fill the 100-pixel
        // Stepper width.
        stepper = Ugui.At(Ugui.Node(root, "Amount"), x, y, Stepper, Bottom);
        var less = Well(stepper, "Less", 0f, 0f, 28f, Bottom);
        Ugui.Stretch(Ugui.Text(less.transform, "Label", "–", theme.Strong, 18f, Palette.Bone, TextAlignmentOptions.Center));
        // Both buttons go through SetAmount, which clamps the result to what the player can
        // afford.
        Ugui.Stretch(Ugui.HitArea(less.transform, "Hit", () => SetAmount(CraftAmount.Amount - 1)));
        var more = Well(stepper, "More", Stepper - 28f, 0f, 28f, Bottom);
        Ugui.Stretch(Ugui.Text(more.transform, "Label", "+", theme.Strong, 18f, Palette.Bone, TextAlignmentOptions.Center));
        Ugui.Stretch(Ugui.HitArea(more.transform, "Hit", () => SetAmount(CraftAmount.Amount + 1)));
        var box = Well(stepper, "Box", 28f + 2f, 0f, Bottom, Bottom);
        box.raycastTarget = true;
        amountField = box.gameObject.AddComponent<TMP_InputField>();
        var textRoot = Ugui.Stretch(Ugui.Node(box.transform, "Text Area"), 4f, 0f, 4f, 0f);
        textRoot.gameObject.AddComponent<RectMask2D>();
        var amountText = Ugui.Stretch(Ugui.Text(textRoot, "Text", "1", theme.Strong, 16f, Palette.Bone, TextAlignmentOptions.Center), 0f, 0f, 0f, 0f);
        amountField.textViewport = textRoot;
        amountField.textComponent = amountText;
        amountField.contentType = TMP_InputField.ContentType.IntegerNumber;
        // Two digits cap typed values at 99, the same cap that Affordable uses.
        amountField.characterLimit = 2;
        amountField.text = CraftAmount.Amount.ToString();
        // Empty or unparsable input becomes 1 before clamping.
        amountField.onEndEdit.AddListener(value => SetAmount(int.TryParse(value, out int entered) ? entered : 1));
        UiState.TypingFields.Add(amountField);
    }

    void SetAmount(int amount)
    {
        // Clamped to 1..Affordable, and never below 1; asking for 10 when materials cover 3 stores
        // 3.
        CraftAmount.Amount = Mathf.Clamp(amount, 1, Mathf.Max(1, Affordable()));
        // Applies the amount to the game's GUI and updates the box without raising its events.
        if (gui)
            CraftAmount.Apply(gui);
        if (amountField)
            amountField.SetTextWithoutNotify(CraftAmount.Amount.ToString());
    }

    /// <summary>Whole-batch availability for the selected recipe.</summary>
    bool CanAfford(int amount)
    {
        var player = Player.m_localPlayer;
        // With no player, GUI or selected recipe this answers true, so callers never shrink the
        // amount on missing state.
        if (!player || !gui || SelectedField.GetValue(gui) is not { } pair || PairRecipe.GetValue(pair) is not Recipe recipe)
            return true;
        return player.NoCostCheat() || player.HaveRequirements(recipe, false, 1, amount);
    }

    /// <summary>Largest batch of the selected recipe the player can afford, capped at 99.</summary>
    int Affordable()
    {
        // Returns 1 without a selection and 99 with the no-cost cheat.
        var player = Player.m_localPlayer;
        if (!player || !gui || SelectedField.GetValue(gui) is not { } pair || PairRecipe.GetValue(pair) is not Recipe recipe)
            return 1;
        if (player.NoCostCheat())
            return 99;
        // Linear probe: with materials for four crafts the checks for 2, 3 and 4 pass and the
        // check for 5 fails, giving 4. It makes at most 98 HaveRequirements calls.
        int count = 1;
        while (count < 99 && player.HaveRequirements(recipe, false, 1, count + 1))
            count++;
        return count;
    }

    /// <summary>Re-lays the craft row. Width budgets keep the increment control in its own lane, away from every craft action.</summary>
    void Arrange(bool style, bool amount)
    {
        // The cursor advances past the style button (56 + 6) and the stepper (100 + 6); craft
        // button and progress track take the rest. With detailX 222, width 360 and both shown,
        // they start at 390 with 192 pixels remaining.
        float cursor = detailX;
        if (style)
            cursor += 56f + 6f;
        if (stepper.gameObject.activeSelf != amount)
            stepper.gameObject.SetActive(amount);
        if (amount)
        {
            stepper.anchoredPosition = new Vector2(cursor, stepper.anchoredPosition.y);
            cursor += Stepper + 6f;
        }
        float remaining = detailX + detailWidth - cursor;
        foreach (var element in new[] { craftButton, progressTrack })
        {
            var rect = element.rectTransform;
            // The half-pixel tolerance avoids rewriting the rects on every tick when nothing
            // moved.
            if (Mathf.Abs(rect.anchoredPosition.x - cursor) > 0.5f || Mathf.Abs(rect.sizeDelta.x - remaining) > 0.5f)
            {
                rect.anchoredPosition = new Vector2(cursor, rect.anchoredPosition.y);
                rect.sizeDelta = new Vector2(remaining, rect.sizeDelta.y);
            }
        }
    }

    void HideVanilla(RectTransform panel)
    {
        // Hides the panel's own background image and records re-enabling it.
        if (panel.TryGetComponent<Image>(out var backing) && backing.enabled)
        {
            backing.enabled = false;
            undo.Add((backing, () => backing.enabled = true));
        }
        // Game children are made invisible and non-interactive through a CanvasGroup instead of
        // being deactivated, so they stay active and Refresh can keep reading their state and
        // invoking their buttons.
        foreach (Transform child in panel)
        {
            // Skips this panel's own root by name.
            if (child.name == "Ironbound Crafting")
                continue;
            // A CanvasGroup added here is destroyed on restore; an existing one gets back the
            // alpha and flags captured at this point.
            bool added = !child.TryGetComponent<CanvasGroup>(out var group);
            if (added)
                group = child.gameObject.AddComponent<CanvasGroup>();
            float alpha = group.alpha;
            bool blocks = group.blocksRaycasts, interactable = group.interactable;
            group.alpha = 0f;
            group.blocksRaycasts = group.interactable = false;
            undo.Add((group, () =>
            {
                if (added)
                    UnityEngine.Object.DestroyImmediate(group);
                else
                {
                    group.alpha = alpha;
                    group.blocksRaycasts = blocks;
                    group.interactable = interactable;
                }
            }));
        }
    }

    void Refresh(Player player)
    {
        // Order matters below: ReadRecipes may set dirty for RebuildRows, Highlight binds the row
        // window, and ShowRecipe runs ShowRequirements before choosing the readiness text.
        var vanilla = gui;
        background.color = Palette.Hex(0x0C0F11, settings.InventoryOpacity.Value);
        stationName.text = vanilla.m_craftingStationName.text;
        // Without a station icon on the game's panel the hammer icon is shown and the level reads
        // "By hand".
        bool hasStation = vanilla.m_craftingStationIcon.gameObject.activeSelf;
        stationIcon.enabled = true;
        stationIcon.sprite = hasStation ? vanilla.m_craftingStationIcon.sprite : theme.IconHammer;
        stationLevel.text = vanilla.m_craftingStationLevelRoot.gameObject.activeSelf ? "Level " + vanilla.m_craftingStationLevel.text : "By hand";

        // The game keeps the active tab non-interactable, so a non-interactable tab is drawn as
        // selected.
        SetTab(craftTab, vanilla.m_tabCraft.gameObject.activeSelf, !vanilla.m_tabCraft.interactable);
        SetTab(upgradeTab, vanilla.m_tabUpgrade.gameObject.activeSelf, !vanilla.m_tabUpgrade.interactable);

        // Chip widths scale together when all filters are shown, so every category remains visible.
        float chipWidth = 0f;
        // Chips are hidden when their category is absent from the current list; "All" is always
        // kept.
        int visibleChips = 0;
        foreach (var (value, backing, _) in chips)
        {
            bool visible = !value.HasValue || CraftFilter.Present.Contains(value.Value);
            backing.gameObject.SetActive(visible);
            if (visible) { chipWidth += backing.rectTransform.sizeDelta.x; visibleChips++; }
        }
        // Scale is the available width over the summed chip widths, never above 1. For width 600,
        // eleven gaps leave 564 - 55 = 509, and chips totalling 700 give a scale of about 0.727.
        float chipScale = Mathf.Min(1f, (builtSize.x - Pad * 2f - Mathf.Max(0, visibleChips - 1) * 5f) / Mathf.Max(1f, chipWidth));
        float pillX = Pad;
        foreach (var (value, backing, label) in chips)
        {
            if (!backing.gameObject.activeSelf)
                continue;
            backing.rectTransform.anchoredPosition = new Vector2(pillX, -ChipsY);
            backing.rectTransform.localScale = Vector3.one * chipScale;
            pillX += backing.rectTransform.sizeDelta.x * chipScale + 5f;
            // The "All" chip is active when no category is selected; every other chip is active
            // when its category is in the selection.
            bool active = value.HasValue ? CraftFilter.Categories.Contains(value.Value) : CraftFilter.Categories.Count == 0;
            var tone = value switch
            {
                CraftCategory.Health => Palette.Health,
                CraftCategory.Stamina => Palette.Stamina,
                CraftCategory.Eitr => Palette.Hex(0x9A7BEA, 1f),
                _ => InventoryCategories.Gold,
            };
            backing.color = active ? Palette.WithAlpha(tone, 0.18f) : Color.clear;
            label.color = active ? tone : Palette.Muted;
            // Child 0 is the "Edge" image that AddChip creates before the label.
            backing.transform.GetChild(0).GetComponent<Image>().color = active ? Palette.WithAlpha(tone, 0.65f) : Palette.Hex(0x626B64, 0.45f);
        }
        float subX = Pad;
        bool armorSelected = CraftFilter.Categories.Contains(CraftCategory.Armor);
        foreach (var (value, backing, label) in slotChips)
        {
            // Armor slot chips show only while Armor is a selected category. The All chip always
            // shows among them; the other slots show only if present.
            bool visible = armorSelected && (value == CraftArmorSlot.All || CraftFilter.PresentSlots.Contains(value));
            backing.gameObject.SetActive(visible);
            if (!visible)
                continue;
            // Slot chips are re-measured and laid left to right with 4-pixel gaps every Refresh,
            // since their visible set changes.
            float subWidth = Mathf.Ceil(label.preferredWidth) + 14f;
            Ugui.At(backing, subX, ChipsY + 36f, subWidth, 22f);
            subX += subWidth + 4f;
            bool active = CraftFilter.ArmorSlot == value;
            backing.color = active ? Palette.WithAlpha(InventoryCategories.Gold, 0.14f) : Color.clear;
            label.color = active ? Palette.Bone : Palette.Muted;
        }
        // Without the slot row the directory and the detail header move up 32 pixels to reclaim
        // the space.
        ArrangeFilterSpace(armorSelected);

        craftableChip.color = CraftFilter.CraftableOnly ? Palette.WithAlpha(InventoryCategories.Gold, 0.16f) : Color.clear;
        craftableCheck.color = CraftFilter.CraftableOnly ? InventoryCategories.Gold : Palette.WithAlpha(Palette.Muted, 0.4f);
        sortLabel.text = CraftFilter.CraftableFirst ? "Craftable first" : "Name A–Z";
        var nearby = StorageRuntime.Settings;
        // The footer names nearby chests only while nearby storage settings exist and are enabled.
        bool nearbyCrafting = nearby is { Enabled.Value: true };
        resourcesLabel.text = nearbyCrafting
            ? "Pack + nearby chests"
            : "Pack materials";

        // Lights the first N pips for a numeric level; if the game's level text is not a number,
        // all pips are dimmed.
        if (int.TryParse(vanilla.m_craftingStationLevel.text, out int level))
            for (int i = 0; i < levels.Count; i++)
                levels[i].color = i < level ? InventoryCategories.Gold : Palette.Hex(0x626B64, 0.4f);
        else
            foreach (var pip in levels)
                pip.color = Palette.Hex(0x626B64, 0.4f);

        ReadRecipes(vanilla);
        if (dirty)
            RebuildRows();
        Highlight(vanilla);
        ShowRecipe(vanilla, player);
        countLabel.text = rows.Count + " recipes";
        foreach (var label in outlines)
            label.Sync();
    }

    /// <summary>Keeps the recipe directory full-height and aligned when the filter strip appears/disappears.</summary>
    void ArrangeFilterSpace(bool hasSubfilters)
    {
        // Two possible tops, ListTop with the slot row and 32 less without it; repeated calls with
        // the same top return immediately.
        float top = hasSubfilters ? ListTop : ListTop - 32f;
        if (contentTop == top)
            return;
        contentTop = top;
        // The count and sort row always sits 24 pixels above the list, matching Build's 178 for
        // the default top.
        Ugui.At(countLabel, 18f, top - 24f, ListWidth / 2f, 18f);
        Ugui.At(sortButton, 18f + ListWidth / 2f, top - 24f, ListWidth / 2f, 18f);
        Ugui.At(recipeView, 18f, top, ListWidth, builtSize.y - top - Pad - 26f);
        Ugui.At(listDivider, 18f + ListWidth + 9f, top - 24f, 1f, builtSize.y - top - Pad - 2f);
        Ugui.At(recipeRim, detailX, top, 54f, 54f);
        Ugui.At(recipeName, detailX + 66f, top - 2f, detailWidth - 66f, 32f);
        Ugui.At(recipeType, detailX + 66f, top + 28f, detailWidth - 66f, 18f);
        Ugui.At(stationNeed, detailX + 66f, top + 43f, detailWidth - 66f, 16f);
        float descriptionY = top + 65f;
        Ugui.At(descriptionView, detailX, descriptionY, detailWidth, Mathf.Max(24f, requirementY - descriptionY - 24f));
        // After the list viewport is resized, the scroll offset is clamped into the new valid
        // range.
        listContent.anchoredPosition = new Vector2(0f, Mathf.Clamp(listContent.anchoredPosition.y, 0f, Mathf.Max(0f, listContent.rect.height - recipeView.rect.height)));
        // Forces Highlight to scroll the gamepad selection into view again within the moved list.
        padSelection = -1;
    }

    void SetTab((Image Root, TextMeshProUGUI Label) tab, bool visible, bool selected)
    {
        // Active state is written only when it differs, avoiding layout rebuilds on every tick.
        if (tab.Root.gameObject.activeSelf != visible)
            tab.Root.gameObject.SetActive(visible);
        tab.Root.color = selected ? InventoryCategories.Gold : Color.clear;
        tab.Label.color = selected ? Palette.Ink : Palette.Muted;
    }

    /// <summary>Captures availability in place. Copying/sorting the complete list every status tick caused avoidable UI garbage.</summary>
    void ReadRecipes(InventoryGui gui)
    {
        // Skipped while the filter's list version is unchanged and the list belongs to this GUI
        // instance.
        if (readListVersion == CraftFilter.ListVersion && CraftFilter.LastListOwner == gui)
            return;
        readListVersion = CraftFilter.ListVersion;
        var list = (System.Collections.IList)Available.GetValue(gui);
        // The fingerprint folds in the count and each entry's recipe, upgrade item and craftable
        // flag; any difference marks the rows dirty.
        int fingerprint = list.Count;
        bool listChanged = rows.Count != list.Count;
        for (int i = 0; i < list.Count; i++)
        {
            var item = list[i];
            var recipe = (Recipe)PairRecipe.GetValue(item);
            var upgrade = PairItem.GetValue(item) as ItemDrop.ItemData;
            bool can = (bool)PairCan.GetValue(item);
            if (i < rows.Count)
            {
                // Only a change in recipe or item counts as a changed list. A row whose craftable
                // flag flips alters the fingerprint and rebuilds without resetting the scroll.
                listChanged |= rows[i].Recipe != recipe || rows[i].Item != upgrade;
                rows[i] = new Row(recipe, upgrade, can, i);
            }
            else
                rows.Add(new Row(recipe, upgrade, can, i));
            fingerprint = fingerprint * 31 + (recipe ? recipe.GetInstanceID() * 7 : 0) + (upgrade?.GetHashCode() ?? 0) + (can ? 1 : 0);
        }
        // Trim only when the game reports fewer recipes than before.
        if (rows.Count > list.Count)
            rows.RemoveRange(list.Count, rows.Count - list.Count);
        // The scroll reset is accumulated, so it survives until the next RebuildRows consumes it.
        resetRowScroll |= listChanged;
        if (fingerprint != signature)
        {
            signature = fingerprint;
            dirty = true;
        }
    }

    void RebuildRows()
    {
        // Unbinding every view makes UpdateRowWindow rebind all visible slots on this same
        // Refresh.
        dirty = false;
        hoveredRow = null;
        padSelection = -1;
        windowStart = -1;
        foreach (var view in rowViews)
            view.BoundIndex = -1;
        // Content height is one pitch per row; 30 rows give 1440 pixels.
        listContent.sizeDelta = new Vector2(0f, rows.Count * RowHeight);
        if (resetRowScroll)
        {
            listContent.anchoredPosition = Vector2.zero;
            resetRowScroll = false;
        }
        // With the reset applied or not, the offset is clamped to 0..(content height - viewport
        // height), so a shorter list cannot leave the view scrolled past its end.
        float visibleHeight = ((RectTransform)listContent.parent).rect.height;
        listContent.anchoredPosition = new Vector2(0f, Mathf.Clamp(listContent.anchoredPosition.y, 0f, Mathf.Max(0f, rows.Count * RowHeight - visibleHeight)));
        emptyNote.enabled = rows.Count == 0;
        clearEmpty.gameObject.SetActive(rows.Count == 0);
    }

    /// <summary>Keeps one Ironbound view per visible slot.</summary>
    void UpdateRowWindow()
    {
        // The window covers the rows from floor(scroll / 48) onward. A scroll of 130 starts at row
        // 2, and a 300-pixel viewport binds ceil(300 / 48) + 2 = 9 slots, capped at the row count.
        float visibleHeight = ((RectTransform)listContent.parent).rect.height;
        // Top to bottom order, clamped at both ends of the owner order.
        int start = Mathf.Clamp(Mathf.FloorToInt(listContent.anchoredPosition.y / RowHeight), 0, Mathf.Max(0, rows.Count - 1));
        int count = Mathf.Min(rows.Count, Mathf.CeilToInt(visibleHeight / RowHeight) + 2);
        if (windowStart != start)
        {
            windowStart = start;
            hoveredRow = null;
        }
        // The pool only grows; surplus views beyond count are hidden in the loop below.
        while (rowViews.Count < count)
        {
            var view = new RowView();
            var row = Ugui.At(Ugui.Image(listContent, "Recipe", theme.PackSurface, Palette.Hex(0x111716, 0.18f), raycast: true), 0f, 0f, ListWidth - 6f, 43f);
            view.Background = row;
            view.Bar = Ugui.Stretch(Ugui.Image(row.transform, "Selection edge", theme.PackEdge, InventoryCategories.Gold), 0f, 0f, 0f, 0f);
            view.Bar.enabled = false;
            view.Icon = Ugui.ItemIcon(Ugui.At(Ugui.Image(row.transform, "Icon", null), 7f, 6f, 30f, 30f));
            view.Title = Ugui.At(Ugui.Text(row.transform, "Name", "", theme.Strong, 13f, Palette.Bone), 44f, 4f, ListWidth - 64f, 19f);
            view.Title.enableAutoSizing = true;
            view.Title.fontSizeMin = 10f;
            view.Title.fontSizeMax = 13f;
            view.Kind = Ugui.At(Ugui.Text(row.transform, "Kind", "", theme.Body, 10f, Palette.Muted), 44f, 23f, ListWidth - 64f, 14f);
            view.Availability = Ugui.At(Ugui.Image(row.transform, "Availability", theme.Disc, Color.white), ListWidth - 16f, 18f, 5f, 5f);
            Ugui.OnHover(Ugui.Stretch(Ugui.HitArea(row.transform, "Hit", () =>
            {
                // Guards against a click on a view that has just been unbound.
                if (view.BoundIndex < 0 || view.BoundIndex >= rows.Count)
                    return;
                // Choosing a recipe resets the batch to 1 before the game's selection changes.
                CraftAmount.Amount = 1;
                // Passes the game's own list index stored in the row, plus false as SetRecipe's
                // second argument.
                SetRecipe.Invoke(gui, new object[] { view.Row.Index, false });
            })), on => hoveredRow = on ? row : (ReferenceEquals(hoveredRow, row) ? null : hoveredRow));
            rowViews.Add(view);
        }

        for (int slot = 0; slot < rowViews.Count; slot++)
        {
            var view = rowViews[slot];
            // Each slot maps to one consecutive row index and is positioned at index × RowHeight
            // inside the content.
            int index = start + slot;
            bool visible = slot < count && index < rows.Count;
            if (view.Background.gameObject.activeSelf != visible)
                view.Background.gameObject.SetActive(visible);
            if (!visible)
            {
                view.BoundIndex = -1;
                view.Row = default;
                continue;
            }

            var row = rows[index];
            // Rebinding is skipped when the index, recipe, item, craftable flag and upgrade
            // quality all match, which keeps localisation and text layout off the per-frame path.
            bool changed = view.BoundIndex != index || view.Row.Recipe != row.Recipe || view.Row.Item != row.Item || view.Row.Can != row.Can || view.Quality != (row.Item?.m_quality ?? 0);
            view.Row = row;
            if (!changed)
                continue;

            view.BoundIndex = index;
            view.Quality = row.Item?.m_quality ?? 0;
            Ugui.At(view.Background, 0f, index * RowHeight, ListWidth - 6f, 43f);
            view.Icon.sprite = row.Recipe.m_item.m_itemData.GetIcon();
            var shared = row.Recipe.m_item.m_itemData.m_shared;
            string recipeName = Localization.instance.Localize(shared.m_name);
            // Recipes yielding several items show the yield, such as "×20".
            if (row.Recipe.m_amount > 1)
                recipeName += " ×" + row.Recipe.m_amount;
            view.Title.text = recipeName;
            string detail = CraftFilter.Of(shared).ToString();
            if (CraftFilter.Of(shared) == CraftCategory.Armor)
                detail += " · " + CraftFilter.Slot(shared.m_itemType);
            // Upgrade rows replace the category with the quality step, for example "Quality 2 to
            // 3".
            if (row.Item != null)
                detail = "Quality " + row.Item.m_quality + " to " + (row.Item.m_quality + 1);
            view.Kind.text = detail;
            view.Availability.color = row.Can ? Palette.Hex(0x9BC48A, 1f) : Palette.Hex(0xF08B80, 1f);
        }
    }

    void Highlight(InventoryGui gui)
    {
        var selected = SelectedField.GetValue(gui);
        var recipe = PairRecipe.GetValue(selected) as Recipe;
        var upgrade = PairItem.GetValue(selected) as ItemDrop.ItemData;
        // Controller focus may have been set by vanilla before Ironbound created this row model.
        // Reposition once for that external selection so it never disappears below the focused range.
        if (recipe && ZInput.IsGamepadActive() && !ZInput.IsMouseActive())
            foreach (var row in rows)
                if (row.Recipe == recipe && row.Item == upgrade && padSelection != row.Index)
                {
                    padSelection = row.Index;
                    float visibleHeight = ((RectTransform)listContent.parent).rect.height;
                    float top = listContent.anchoredPosition.y;
                    float rowTop = row.Index * RowHeight;
                    // Scrolls just enough to show the row. With row 10 (top 480), scroll 100 and a
                    // 300-pixel view, 528 > 400, so the top becomes 528 - 300 = 228.
                    if (rowTop < top)
                        top = rowTop;
                    else if (rowTop + RowHeight > top + visibleHeight)
                        top = rowTop + RowHeight - visibleHeight;
                    top = Mathf.Clamp(top, 0f, Mathf.Max(0f, listContent.rect.height - visibleHeight));
                    listContent.anchoredPosition = new Vector2(0f, top);
                    break;
                }
        // The window is bound after any scroll change so the views reflect the final position.
        UpdateRowWindow();
        foreach (var view in rowViews)
        {
            if (view.BoundIndex < 0)
                continue;
            // Selection matches both the recipe and the upgrade item, since one recipe can appear
            // once per upgradable item.
            bool selectedRow = recipe && view.Row.Recipe == recipe && view.Row.Item == upgrade;
            if (view.Bar.enabled != selectedRow)
                view.Bar.enabled = selectedRow;
            // Priority is selected, then hovered, then the default tint.
            view.Background.color = selectedRow ? Palette.WithAlpha(InventoryCategories.Gold, 0.18f) : ReferenceEquals(view.Background, hoveredRow) ? Palette.WithAlpha(Palette.Bone, 0.08f) : Palette.Hex(0x111716, 0.18f);
        }
    }

    void ShowRecipe(InventoryGui g, Player player)
    {
        // A recipe is shown only while the game's own name and icon are enabled; otherwise recipe
        // stays null and the header clears.
        bool visible = g.m_recipeName.enabled && g.m_recipeIcon.enabled;
        recipeRim.gameObject.SetActive(visible);
        recipeName.text = visible ? g.m_recipeName.text : "";
        if (visible)
            recipeIcon.sprite = g.m_recipeIcon.sprite;

        var selected = SelectedField.GetValue(g);
        var recipe = visible ? PairRecipe.GetValue(selected) as Recipe : null;
        var upgrade = PairItem.GetValue(selected) as ItemDrop.ItemData;
        // Crafting produces quality 1, while upgrading produces the item's quality plus one.
        int outputLevel = upgrade == null ? 1 : upgrade.m_quality + 1;
        recipeType.text = recipe ? CraftFilter.Of(recipe.m_item.m_itemData.m_shared) + " · " + (upgrade == null ? "Quality " + outputLevel : "Quality " + upgrade.m_quality + " to " + outputLevel) : "";
        bool stationNeedVisible = visible && g.m_minStationLevelIcon.gameObject.activeSelf;
        stationNeed.text = stationNeedVisible ? "Needs station level " + g.m_minStationLevelText.text : "";
        var stationNeedColor = g.m_minStationLevelText.color;
        // The hint is drawn in alert colour when the game's text colour has red above 0.9 and
        // green below 0.3; ready text below uses the same test.
        stationNeed.color = stationNeedVisible && stationNeedColor.r > 0.9f && stationNeedColor.g < 0.3f ? Palette.Alert : Palette.Muted;

        // Output count for the tooltip is the recipe yield times the batch when crafting, for
        // example 20 × 3 = 60, and the yield alone when upgrading.
        int selectedAmount = recipe ? recipe.m_amount * (upgrade == null ? CraftAmount.Amount : 1) : 0;
        string selectedLanguage = Localization.instance.GetSelectedLanguage();
        // Vanilla derives condition/weight/crafter text in complex ways, so the details are also refreshed on a short timer.
        if (recipe != detailRecipe || upgrade != detailUpgrade || outputLevel != detailQuality || selectedAmount != detailAmount ||
            Game.m_worldLevel != detailWorld || selectedLanguage != detailLanguage || Time.unscaledTime >= nextDetails)
        {
            detailRecipe = recipe;
            detailUpgrade = upgrade;
            detailQuality = outputLevel;
            detailAmount = selectedAmount;
            detailWorld = Game.m_worldLevel;
            detailLanguage = selectedLanguage;
            nextDetails = Time.unscaledTime + 0.2f;
            string details = "";
            if (recipe)
            {
                // Rebuild our readable Description and Crafted-at lines from one source; vanilla CraftType repeats both.
                var item = recipe.m_item.m_itemData;
                var output = ItemDrop.ItemData.GetTooltip(item, outputLevel, true, Game.m_worldLevel, selectedAmount, false);
                details = Restyle(Localization.instance.Localize(RecipeDetails.Format(output, item.m_shared.m_description)));
            }
            // Only a changed description is re-measured; the content height becomes the preferred
            // height plus 10, and the view scrolls back to the top.
            if (details != shownDescription)
            {
                shownDescription = details;
                description.text = details;
                description.ForceMeshUpdate();
                descriptionContent.sizeDelta = new Vector2(0f, description.preferredHeight + 10f);
                descriptionContent.anchoredPosition = Vector2.zero;
            }
        }

        string vanillaTooltip = visible ? g.m_recipeDecription.text : "";
        // CraftType is stable until recipe/language changes. Restyle only on cache change, never per tick.
        string vanillaType = visible && g.m_itemCraftType.gameObject.activeSelf ? g.m_itemCraftType.text : "";
        // Restyle runs only when either game text changes, not every tick.
        if (vanillaTooltip != nativeTooltip || vanillaType != nativeCraftType)
        {
            nativeTooltip = vanillaTooltip;
            nativeCraftType = vanillaType;
            string tip = Restyle(vanillaTooltip);
            if (vanillaType.Length > 0)
                tip += "\n\n" + Restyle(vanillaType);
            recipeTooltip.Set(visible ? g.m_recipeName.text : "", "RECIPE · ITEM DETAILS", tip);
        }

        ShowRequirements(g, player, visible);
        bool crafting = g.m_craftProgressPanel.gameObject.activeSelf;
        craftButton.gameObject.SetActive(visible && !crafting);
        progressTrack.gameObject.SetActive(crafting);
        if (crafting)
        {
            // The maximum is floored at 0.01 so a zero maximum cannot divide by zero, and the fill
            // is clamped to 0..1.
            float max = Mathf.Max(0.01f, BarMax(g.m_craftProgressBar));
            progressFill.fillAmount = Mathf.Clamp01(BarValue(g.m_craftProgressBar) / max);
        }

        bool canCraft = g.m_craftButton.interactable;
        // Use Ironbound's command palette instead of leaving the native offscreen button's dark theme visible.
        craftButton.color = canCraft ? InventoryCategories.Gold : Palette.Hex(0x343B37, 0.45f);
        // The craft label copies the game button's current text, so craft and upgrade wording
        // follows the game.
        craftLabel.text = g.m_craftButton.GetComponentInChildren<TMP_Text>().text;
        craftLabel.color = canCraft ? Palette.Ink : Palette.Muted;
        // The first matching case wins: crafting, no recipe, ready, station level too low, missing
        // materials, then a generic message.
        if (crafting)
            readyLabel.text = "Crafting…";
        else if (!visible)
            readyLabel.text = "Choose a recipe";
        else if (canCraft)
            readyLabel.text = upgrade == null ? "Ready to craft" : "Ready to upgrade";
        else if (stationNeedVisible && stationNeedColor.r > 0.9f && stationNeedColor.g < 0.3f)
            readyLabel.text = "Higher station level required";
        else if (missingMaterials)
            readyLabel.text = "Missing materials";
        else
            readyLabel.text = "Requirements not met";
        readyLabel.color = crafting ? InventoryCategories.Gold : canCraft ? Palette.Hex(0x9BC48A, 1f) : visible ? Palette.Hex(0xF08B80, 1f) : Palette.Muted;

        // The repair extension and the frame wing are shown together, only while the station can
        // repair and the game's repair button is active and interactable.
        bool repairAvailable = SupportsRepair(player) && gui.m_repairButton.gameObject.activeInHierarchy && gui.m_repairButton.interactable;
        if (!repairAvailable)
            repairHovered = false;
        repairButton.gameObject.SetActive(repairAvailable);
        background.ShowWing(repairAvailable);
        frameEdge.ShowWing(repairAvailable);
        repairIcon.color = repairHovered ? Palette.GoldBright : InventoryCategories.Gold;
        repairLabel.color = repairHovered ? Palette.GoldBright : Palette.Bone;
        repairTooltip.Set("Repair", "EQUIPMENT", "Repair a damaged item using this station.");
        bool styleAvailable = visible && g.m_variantButton.gameObject.activeSelf;
        variantButton.gameObject.SetActive(styleAvailable);
        // The stepper appears only for crafting; an upgrade selection has an item and never uses a
        // batch.
        bool amountAvailable = visible && !(PairItem.GetValue(SelectedField.GetValue(g)) is ItemDrop.ItemData);
        // Leaving craft mode always resets to one. Typing is never overwritten.
        if (!amountAvailable && !crafting && CraftAmount.Amount != 1)
            SetAmount(1);
        else if (amountAvailable && !crafting && CraftAmount.Amount > 1 && !amountField.isFocused && !CanAfford(CraftAmount.Amount))
            SetAmount(CraftAmount.Amount);
        // The box mirrors the stored amount except while focused, so typing is not overwritten.
        if (amountField && !amountField.isFocused && amountField.text != CraftAmount.Amount.ToString())
            amountField.SetTextWithoutNotify(CraftAmount.Amount.ToString());
        // Runs last, after the visibility of style, stepper and craft button is known for this
        // tick.
        Arrange(styleAvailable, amountAvailable);
    }

    void ShowRequirements(InventoryGui g, Player player, bool has)
    {
        var selected = SelectedField.GetValue(g);
        var recipe = has ? PairRecipe.GetValue(selected) as Recipe : null;
        var upgrade = PairItem.GetValue(selected) as ItemDrop.ItemData;
        int outputLevel = upgrade == null ? 1 : upgrade.m_quality + 1;
        // The game's multi-craft amount applies only to crafting, and only when the batch exceeds
        // 1 or AltPlace is held; otherwise requirements are shown for a single craft.
        int amount = upgrade == null && (CraftAmount.Amount > 1 || ZInput.GetButton("AltPlace")) ? g.m_multiCraftAmount : 1;
        var nearby = StorageRuntime.Settings;
        // Nearby sources require enabled settings and an existing storage registry.
        bool nearbySources = nearby != null && nearby.Enabled.Value && StorageRuntime.Registry != null;
        // The cached slots are reused while recipe, quality, amount and source mode match and
        // fewer than 0.2 s have passed.
        if (recipe == requirementsRecipe && outputLevel == requirementsQuality && amount == requirementsAmount && nearbySources == requirementsNearby && Time.unscaledTime < nextRequirements)
            return;
        requirementsRecipe = recipe;
        requirementsQuality = outputLevel;
        requirementsAmount = amount;
        requirementsNearby = nearbySources;
        nextRequirements = Time.unscaledTime + 0.2f;
        needed.Clear();
        missingMaterials = false;
        materialsLabel.text = recipe && recipe.m_requireOnlyOneIngredient ? "ANY ONE INGREDIENT" : "REQUIRED MATERIALS";
        var station = player.GetCurrentCraftingStation();
        if (recipe)
            foreach (var requirement in recipe.m_resources)
            {
                int required = requirement.GetAmount(outputLevel);
                // Skips entries without an item or with zero amount. At a station, an entry counts
                // only when its upgrader flag equals the station's; without a station, upgrader
                // entries are skipped.
                if (!requirement.m_resItem || required <= 0 || station && station.m_upgrader != requirement.m_upgraderResource || !station && requirement.m_upgraderResource)
                    continue;
                // For any-one-ingredient recipes, only materials the player already knows are
                // listed.
                if (recipe.m_requireOnlyOneIngredient && !player.IsKnownMaterial(requirement.m_resItem.m_itemData.m_shared.m_name))
                    continue;
                needed.Add(requirement);
            }

        // More requirements than slots cycle through pages every two seconds.
        int pageCount = Mathf.Max(1, Mathf.CeilToInt((float)needed.Count / requirements.Count));
        int pageStart = ((int)(Time.unscaledTime / 2f) % pageCount) * requirements.Count;
        // The scope is opened only for nearby sources and is disposed in the finally block even if
        // a slot update throws.
        ResourceScope scope = null;
        try
        {
            // Availability is complete; the text window merely cycles through it.
            if (nearbySources)
                scope = new ResourceScope(player, StorageRuntime.Registry, false, false);
            // Missing materials are checked across every requirement, not just the visible page.
            foreach (var requirement in needed)
            {
                int required = requirement.GetAmount(outputLevel) * amount;
                if (player.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < required)
                    missingMaterials = true;
            }
            int visibleCount = Mathf.Min(requirements.Count, needed.Count - pageStart);
            // Visible slots share the detail width with 6-pixel gaps; 360 wide with 4 slots gives
            // (360 - 18) / 4 = 85.5 each, and 2 slots give 177.
            float slotWidth = (detailWidth - Mathf.Max(0, visibleCount - 1) * 6f) / Mathf.Max(1, visibleCount);
            for (int i = 0; i < requirements.Count; i++)
            {
                var (row, border, icon, name, amountLabel, sources, help) = requirements[i];
                int index = pageStart + i;
                bool visible = index < needed.Count;
                if (row.gameObject.activeSelf != visible)
                    row.gameObject.SetActive(visible);
                if (!visible)
                    continue;
                var requirement = needed[index];
                var shared = requirement.m_resItem.m_itemData.m_shared;
                int required = requirement.GetAmount(outputLevel) * amount;
                int available = player.GetInventory().CountItems(shared.m_name);
                int nearbyAvailable = scope?.Count(shared.m_name, -1, true) ?? 0;
                // The bag figure is the inventory count minus the scope's count; without a scope
                // the nearby count is 0.
                int inBag = available - nearbyAvailable;
                icon.sprite = requirement.m_resItem.m_itemData.GetIcon();
                name.text = Localization.instance.Localize(shared.m_name);
                Ugui.At(row, detailX + i * (slotWidth + 6f), requirementY, slotWidth, 74f);
                Ugui.At(icon, slotWidth / 2f - 12f, 4f, 24f, 24f);
                Ugui.At(name, 4f, 28f, slotWidth - 8f, 14f);
                Ugui.At(amountLabel, 2f, 41f, slotWidth - 4f, 18f);
                amountLabel.text = available + " / " + required;
                Ugui.At(sources, 2f, 59f, slotWidth - 4f, 13f);
                sources.text = scope != null
                    ? "Bag " + inBag + " · Chests " + nearbyAvailable
                    : "Bag " + inBag;
                help.Set(name.text, "Crafting materials", "In your bag: " + inBag + "\nNearby chests: " + nearbyAvailable + (scope == null ? " (nearby crafting disabled)" : "") + "\nTotal available: " + available + "\nRequired: " + required);
                bool enough = available >= required;
                amountLabel.color = enough ? Palette.Hex(0x9BC48A, 1f) : Palette.Hex(0xF08B80, 1f);
                // The border turns to the alert colour when a material is short, and returns to
                // the normal edge colour once enough is available.
                border.color = enough ? Palette.Hex(0x626B64, 0.45f) : Palette.Hex(0xD64A3E, 0.65f);
            }
        }
        finally
        {
            scope?.Dispose();
        }
    }

    static bool SupportsRepair(Player player)
    {
        // A null player yields no station and therefore false.
        var station = player ? player.GetCurrentCraftingStation() : null;
        return station && station.m_canRepair;
    }

    /// <summary>Vanilla descriptions use accessible gold/red markup; translate them to this palette at a safe boundary.</summary>
    static string Restyle(string text)
    {
        // Only these three colour names are replaced, in both quoted and unquoted forms; all other
        // markup passes through unchanged.
        return text.Replace("<color=orange>", "<color=#CDAE7C>").Replace("<color=\"orange\">", "<color=#CDAE7C>")
                   .Replace("<color=yellow>", "<color=#EADFC0>").Replace("<color=\"yellow\">", "<color=#EADFC0>")
                   .Replace("<color=red>", "<color=#B3202B>").Replace("<color=\"red\">", "<color=#B3202B>");
    }

    /// <summary>
    /// Immutable snapshot of one entry in the game's available list, replaced as a whole on each
    /// read.
    /// </summary>
    readonly struct Row
    {
        internal readonly Recipe Recipe;
        internal readonly ItemDrop.ItemData Item;
        internal readonly bool Can;
        /// <summary>
        /// Position in the game's list; SetRecipe is invoked with this value.
        /// </summary>
        internal readonly int Index;

        internal Row(Recipe recipe, ItemDrop.ItemData item, bool can, int index)
        {
            Recipe = recipe;
            Item = item;
            Can = can;
            Index = index;
        }
    }

    /// <summary>Ironbound-owned row widget.</summary>
    sealed class RowView
    {
        /// <summary>
        /// Last row shown, compared field by field in UpdateRowWindow to decide whether to rebind.
        /// </summary>
        internal Row Row;
        internal Image Background, Bar, Icon, Availability;
        internal TextMeshProUGUI Title, Kind;
        /// <summary>
        /// BoundIndex -1 marks an unbound or hidden view that ignores clicks; Quality caches the
        /// upgrade item's quality so a quality change forces a rebind.
        /// </summary>
        internal int BoundIndex = -1, Quality = -1;
    }
}
