/*
 * Replaces the game's native build menu with a custom panel whenever the HUD style setting is
 * Ironbound, reaching the native BuildUi through Hud's private m_buildUi field. Tick drives
 * everything: it follows which BuildUi exists, builds the panel's UI once under the HUD root, and
 * hides the native menu with a transparent CanvasGroup while leaving it active. It lays out a
 * fixed 1120×580 design scaled to the screen, then refreshes BuildMenuData when flagged or every
 * 0.2 s and repaints a pooled, windowed grid of piece cards. The static active field tells a
 * Harmony prefix to skip the native menu's navigation while this panel owns it, and Dispose undoes
 * every change made to the native menu.
 */
using System.Collections.Generic;
using HarmonyLib;
using Ironbound.Configuration;
using Ironbound.HUD;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Reflection;

namespace Ironbound.UI.Windows
{
    /// <summary>
    /// Owns every object it creates under the HUD and tears them down in Dispose, which Tick also
    /// calls whenever the native menu changes or the HUD style is switched away.
    /// </summary>
    internal sealed class BuildMenuPanel : IDisposable
    {
        /// <summary>
        /// The panel currently on screen, or null; Tick sets it, hiding, Close and Dispose clear
        /// it, and NativeNavigation reads it to decide whether the native NavigationUpdate runs.
        /// </summary>
        static BuildMenuPanel active;
        /// <summary>
        /// Reflection handle to Hud's private m_buildUi, read on each Tick to find the native build
        /// menu this panel replaces.
        /// </summary>
        static readonly FieldInfo Native = AccessTools.Field(typeof(Hud), "m_buildUi");
        /// <summary>
        /// Compiled delegate for Humanoid's non-public GetRightItem, used only to label the held
        /// building tool and its durability.
        /// </summary>
        static readonly Func<Humanoid, ItemDrop.ItemData> RightItem = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), "GetRightItem"));
        readonly InterfaceSettings settings;
        readonly Theme theme;
        /// <summary>
        /// The native BuildUi this panel was built against; when Hud reports a different one, Tick
        /// disposes everything and rebuilds the data against the new one.
        /// </summary>
        BuildUi owner;
        BuildMenuData data;
        /// <summary>
        /// CanvasGroup added to the native BuildUi so it can stay active, since its activity marks
        /// the menu as open, while drawing nothing and taking no clicks; Dispose restores and
        /// destroys it.
        /// </summary>
        CanvasGroup nativeGroup;
        /// <summary>
        /// Native tab handler disabled during Build; tabEnabled keeps its earlier state so Dispose
        /// can put it back.
        /// </summary>
        Behaviour tabHandler;
        bool tabEnabled;
        RectTransform root, body, side, gridView, gridContent, categoryContent;
        TMP_InputField search;
        TMP_Text toolLabel, heading, count, onlyLabel, nearbyLabel, emptyLabel, columnValue, rowValue, guide, searchKeyLabel;
        Image onlyEdge, nearbyEdge, backdrop;
        Button repair, densityFirst;
        ScrollRect gridScroll, categoryScroll;
        Image onlyCheck, nearbyCheck;
        /// <summary>
        /// Every button made through the Button helper, kept so Dispose can strip their listeners.
        /// </summary>
        readonly List<Button> buttons = new List<Button>();
        /// <summary>
        /// Pool of card widgets; it only grows, and cards beyond the visible window are deactivated
        /// rather than destroyed.
        /// </summary>
        readonly List<Card> cards = new List<Card>();
        readonly List<SideRow> categories = new List<SideRow>();
        /// <summary>
        /// One tuple per sidebar tab: button, label, underline edge, and tab number (0 Categories,
        /// 1 Materials, 2 Recent, 3 Favourites).
        /// </summary>
        readonly List<(Button, TMP_Text, Image, int)> tabs = new List<(Button, TMP_Text, Image, int)>();
        /// <summary>
        /// Maps an index in data.Visible to the card showing it in the current paint; rebuilt every
        /// paint and used to wire gamepad navigation between neighbours.
        /// </summary>
        readonly Dictionary<int, Card> cardIndices = new Dictionary<int, Card>();
        /// <summary>
        /// The entry drawn with a gold edge and used by the favourite key; cleared on every grid
        /// reset so the next refresh picks a new one.
        /// </summary>
        BuildMenuData.Entry chosen;
        /// <summary>
        /// query is the live text of the search box, appliedQuery the text last handed to
        /// data.Refresh once the typing delay has passed.
        /// </summary>
        string query = "", appliedQuery = "";
        /// <summary>
        /// refresh forces a data refresh on the next Tick; otherwise nextRefresh schedules the
        /// periodic one.
        /// </summary>
        bool refresh = true;
        float nextRefresh;
        /// <summary>
        /// Design size last laid out; set back to zero after Build and in Dispose so the next
        /// Layout places every element.
        /// </summary>
        Vector2 layoutSize;
        /// <summary>
        /// openedFrame is the frame the menu appeared on; input is only read on later frames, so a
        /// button press on the opening frame, such as the one that opened the menu, is not also
        /// read as close.
        /// </summary>
        int openedFrame, columns, rows;
        float cardWidth, cardHeight, centerWidth, panelHeight;
        /// <summary>
        /// Debounce state for the search box: each keystroke sets pendingQuery and pushes
        /// queryReady 0.15 s ahead.
        /// </summary>
        bool pendingQuery;
        float queryReady;
        /// <summary>
        /// Build tool seen on the last Tick; a different tool clears the search and resets the
        /// grid.
        /// </summary>
        PieceTable lastTool;
        /// <summary>
        /// True while the panel is showing, so the open and close transitions run once.
        /// </summary>
        bool wasOpen;
        internal BuildMenuPanel(InterfaceSettings settings, Theme theme) { this.settings = settings; this.theme = theme; }

        /// <summary>
        /// Called repeatedly from outside; each call checks the native menu, shows or hides the
        /// panel, lays it out, applies a due search, reads input, refreshes data when due, and
        /// repaints the cards, in that order.
        /// </summary>
        internal void Tick()
        {
            Hud hud = Hud.instance;
            // The pattern match yields null when there is no HUD or the field holds no BuildUi.
            BuildUi native = hud && Native.GetValue(hud) is BuildUi value ? value : null;
            // Without a native menu or with another HUD style, Dispose hands the screen back to
            // the native menu.
            if (!native || settings.Hud.Value != HudStyle.Ironbound) { Dispose(); return; }
            // A new BuildUi means the old panel, CanvasGroup and data point at a stale object, so
            // everything is torn down before the data is rebuilt.
            if (owner != native)
            {
                Dispose();
                owner = native;
                data = new BuildMenuData(native, settings);
            }
            // The native menu is closed or there is no local player: hide the panel but keep it
            // built for next time.
            if (!native.gameObject.activeInHierarchy || !Player.m_localPlayer)
            {
                if (root) root.gameObject.SetActive(false);
                // Clearing the hover only on the open-to-closed transition avoids calling
                // Hover(null) on every closed Tick.
                if (wasOpen) data?.Hover(null);
                if (active == this) active = null;
                wasOpen = false;
                return;
            }
            // The UI is built lazily on the first open; the check after it returns if root is
            // still missing.
            if (!root) Build(hud);
            if (!root) return;
            root.gameObject.SetActive(true);
            active = this;
            // Reapplied each Tick so a change to the opacity setting shows at once.
            backdrop.color = Palette.Hex(0x0C0F11, settings.InventoryOpacity.Value);
            // Keeps the native menu active but invisible and non-interactive, so its open state
            // still drives this panel.
            nativeGroup.alpha = 0f;
            nativeGroup.blocksRaycasts = nativeGroup.interactable = false;
            // First Tick after opening: force a refresh, drop the old selection and scroll the
            // grid back to the top.
            if (!wasOpen)
            {
                wasOpen = true;
                openedFrame = Time.frameCount;
                refresh = true;
                chosen = null;
                gridContent.anchoredPosition = Vector2.zero;
            }
            // A different build tool offers a different piece set, so the old search and scroll
            // position no longer apply.
            if (lastTool != Player.m_localPlayer.GetBuildTool())
            {
                lastTool = Player.m_localPlayer.GetBuildTool();
                query = appliedQuery = "";
                pendingQuery = false;
                search.SetTextWithoutNotify("");
                ResetGrid();
            }
            // Layout runs before the size check because it also positions the body; a zero grid
            // setting or a root smaller than 32 units stops the Tick before cards are sized from
            // it.
            Layout();
            if (columns < 1 || rows < 1 || root.rect.width < 32f || root.rect.height < 32f) return;
            // Applies the search only once 0.15 s pass with no further keystroke, then resets the
            // grid to the new result.
            if (pendingQuery && Time.unscaledTime >= queryReady)
            {
                pendingQuery = false;
                appliedQuery = query;
                ResetGrid();
            }
            // Input is skipped while a modal, popup, console or game menu is up, and on the
            // opening frame.
            if (Time.frameCount > openedFrame && !UiState.ModalOpen && !UnifiedPopup.IsVisible() && !Console.IsVisible() && !Menu.IsVisible()) HandleInput();
            // If the native menu is no longer active, for example after Close in HandleInput, hide
            // the panel now rather than paint another frame.
            if (!owner.gameObject.activeInHierarchy) { root.gameObject.SetActive(false); active = null; return; }
            // At most one data refresh per 0.2 s unless something set refresh.
            if (refresh || Time.unscaledTime >= nextRefresh)
            {
                refresh = false;
                nextRefresh = Time.unscaledTime + .2f;
                data.Refresh(appliedQuery);
                // Keeps chosen while its piece still exists; otherwise picks the visible entry for
                // the player's selected piece, else the first visible entry, else null when the
                // list is empty.
                if (chosen is null || !chosen.Piece) chosen = data.Visible.Find(entry => entry.Piece == Player.m_localPlayer.GetSelectedPiece()) ?? (data.Visible.Count > 0 ? data.Visible[0] : null);
                RefreshSidebar();
                heading.text = data.Heading;
                // For example, 1 gives "1 piece" and 0 gives "0 pieces".
                count.text = data.Visible.Count + (data.Visible.Count == 1 ? " piece" : " pieces");
                onlyLabel.text = "Only what I can build";
                // The nearby box shows checked only when the setting is on and the data says
                // nearby storage is allowed.
                bool showNearby = settings.BuildCountNearby.Value && data.NearbyAllowed;
                nearbyLabel.text = data.NearbyAllowed ? "Count nearby chests" : "Nearby storage disabled";
                onlyCheck.enabled = settings.BuildOnlyAvailable.Value;
                nearbyCheck.enabled = showNearby;
                onlyEdge.color = settings.BuildOnlyAvailable.Value ? Palette.Gold : Palette.Hex(0x303631, 1f);
                nearbyEdge.color = showNearby ? Palette.Gold : Palette.Hex(0x303631, 1f);
                ItemDrop.ItemData tool = RightItem(Player.m_localPlayer);
                // Appends durability when the tool uses it; a durability fraction of 0.734 gives
                // "73%".
                toolLabel.text = tool is null ? "Building tool" : BuildMenuData.Local(tool.m_shared.m_name) + (tool.m_shared.m_useDurability ? " · durability " + Mathf.RoundToInt(tool.GetDurabilityPercentage() * 100f) + "%" : "");
                UpdateGuide();
            }
            // Cards repaint every Tick, not just on refresh, so scrolling, hover and gamepad focus
            // follow at once.
            PaintCards();
            // If focus sits on something inside the hidden native menu, or on the opening frame
            // with a gamepad active, focus moves to the first card when one holds an entry.
            GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (selected && selected.transform.IsChildOf(owner.transform) && cards.Count > 0 && cards[0].Entry != null) EventSystem.current?.SetSelectedGameObject(cards[0].Button.gameObject);
            else if (Time.frameCount == openedFrame && ZInput.IsGamepadActive() && cards.Count > 0 && cards[0].Entry != null) EventSystem.current?.SetSelectedGameObject(cards[0].Button.gameObject);
        }

        /// <summary>
        /// Runs once per owner: hides the native menu, resets its search, disables its tab handler,
        /// then creates every widget of the panel; positions given here are mostly replaced by
        /// Layout.
        /// </summary>
        void Build(Hud hud)
        {
            nativeGroup = owner.gameObject.AddComponent<CanvasGroup>();
            // Clears the native search box and reruns its UpdateSearch with empty text, going
            // through reflection because both are private.
            if (AccessTools.Field(typeof(BuildUi), "m_searchField").GetValue(owner) is TMP_InputField nativeSearch)
            {
                nativeSearch.SetTextWithoutNotify("");
                AccessTools.Method(typeof(BuildUi), "UpdateSearch").Invoke(owner, new object[] { "" });
            }
            // Disabled while the panel exists; the earlier enabled state is restored in Dispose.
            tabHandler = AccessTools.Field(typeof(BuildUi), "m_tabHandler").GetValue(owner) as Behaviour;
            if (tabHandler) { tabEnabled = tabHandler.enabled; tabHandler.enabled = false; }
            // Full-screen root under the HUD, moved last so it draws above its siblings.
            root = Ugui.Stretch<RectTransform>(Ugui.Node(hud.m_rootObject.transform, "Ironbound Build Menu"));
            root.SetAsLastSibling();
            body = Ugui.Node(root, "Layout");
            // The body is centred and has a fixed design size, so the whole panel scales uniformly
            // in Layout.
            body.pivot = body.anchorMax = body.anchorMin = new Vector2(.5f, .5f);
            body.anchoredPosition = Vector2.zero;
            backdrop = Ugui.Stretch<Image>(Ugui.Image(body, "Background", theme.PackSurface, Palette.Hex(0x0C0F11, settings.InventoryOpacity.Value), true));
            Ugui.Stretch<Image>(Ugui.Image(body, "Frame", theme.PackEdge, Palette.Hex(0x3D4541, 1f)));
            // Acts only when the data offers a repair entry; RefreshSidebar also disables the
            // button otherwise.
            repair = Button(body, "Repair mode", () => { if (data.Repair) data.Choose(data.Repair); });
            Ugui.At(repair, 20, 22, 40, 36);
            Ugui.Stretch<Image>(Ugui.Image(repair.transform, "Hammer", theme.IconHammer, Palette.Gold), 8, 6, 8, 6);
            Edge(repair.transform).color = Palette.WithAlpha(Palette.Gold, .5f);
            GuideTooltip.Attach(theme, repair.GetComponent<RectTransform>()).Set("Repair mode", "HAMMER", "Select the hammer to repair building pieces.");
            Ugui.At(Text(body, "Title", "Build", theme.Heading, 27, Palette.Bone, TextAlignmentOptions.MidlineLeft), 72, 16, 176, 28);
            toolLabel = Ugui.At(Text(body, "Tool", "", theme.Body, 13, Palette.Muted, TextAlignmentOptions.MidlineLeft), 72, 44, 176, 18);
            toolLabel.enableAutoSizing = true; toolLabel.fontSizeMin = 10; toolLabel.fontSizeMax = 13; toolLabel.overflowMode = TextOverflowModes.Ellipsis;
            MakeSearch();
            // Changing the filter changes which pieces are visible, so the grid is reset; the
            // nearby toggle below only changes counts, so it just refreshes and keeps the scroll.
            Button only = Button(body, "Only buildable", () => { settings.BuildOnlyAvailable.Value = !settings.BuildOnlyAvailable.Value; ResetGrid(); });
            Ugui.At(only, 0, 22, 166, 36);
            onlyLabel = Label(only, "", 12);
            onlyEdge = Edge(only.transform);
            onlyLabel.rectTransform.offsetMin = new Vector2(29, 0);
            Ugui.At(Ugui.Image(only.transform, "Check box", theme.PackPillEdge, Palette.Muted), 10, 10, 16, 16);
            onlyCheck = Ugui.At(Ugui.Image(only.transform, "Check", theme.IconCheck, Palette.Gold), 11, 11, 14, 14);
            GuideTooltip.Attach(theme, only.GetComponent<RectTransform>()).Set("Only what I can build", "FILTER", "Uses the native game's current material, station and building requirements.");
            // The label and check for this toggle are set in Tick's refresh block from the setting
            // and data.NearbyAllowed.
            Button nearby = Button(body, "Nearby counts", () => { settings.BuildCountNearby.Value = !settings.BuildCountNearby.Value; refresh = true; });
            Ugui.At(nearby, 0, 22, 176, 36);
            nearbyLabel = Label(nearby, "", 12);
            nearbyEdge = Edge(nearby.transform);
            nearbyLabel.rectTransform.offsetMin = new Vector2(29, 0);
            Ugui.At(Ugui.Image(nearby.transform, "Check box", theme.PackPillEdge, Palette.Muted), 10, 10, 16, 16);
            nearbyCheck = Ugui.At(Ugui.Image(nearby.transform, "Check", theme.IconCheck, Palette.Gold), 11, 11, 14, 14);
            GuideTooltip.Attach(theme, nearby.GetComponent<RectTransform>()).Set("Count nearby chests", "PREVIEW COUNTS", "Includes permitted nearby stock in the displayed counts. Actual resource use follows the server's building-storage settings.");
            // Layout finds these buttons by name through body.Find, so the names must stay as
            // written.
            only.name = "Only buildable"; nearby.name = "Nearby counts";
            Button close = Button(body, "Close", Close);
            Label(close, "Close", 13);
            side = Surface(body, "Sidebar", Palette.Hex(0x070A0B, 1f)).rectTransform;
            // Tabs are created in the order Favourites, Recent, Categories, Materials, so tabs[0]
            // is the Favourites button that PaintCards uses as the left neighbour of the grid's
            // first column.
            string[] names = { "Categories", "Materials", "Recent", "Favourites" };
            foreach (int index in new[] { 3, 2, 0, 1 })
            {
                int tab = index;
                Button tabButton = Button(side, names[index], () => { data.SwitchTab(tab); ResetGrid(); categoryContent.anchoredPosition = Vector2.zero; });
                // Categories and Materials are small side-by-side tabs; Recent and Favourites are
                // full-width rows with a glyph and left-aligned text.
                TMP_Text text = Label(tabButton, names[index], index < 2 ? 12 : 15);
                text.font = index < 2 ? theme.Strong : theme.Heading;
                if (index >= 2)
                {
                    Ugui.At(Ugui.Image(tabButton.transform, "Glyph", index == 3 ? theme.HudStar : theme.IconSort, Palette.Muted), 12, 8, 14, 14);
                    text.rectTransform.offsetMin = new Vector2(34, 0); text.alignment = TextAlignmentOptions.MidlineLeft;
                }
                tabs.Add((tabButton, text, Edge(tabButton.transform), index));
            }
            Rule(side, 16, 112, 198);
            categoryContent = Scroll(side, "Categories", out categoryScroll);
            heading = Text(body, "Category heading", "Building", theme.Heading, 22, Palette.Bone);
            count = Text(body, "Piece count", "", theme.Body, 13, Palette.Muted, TextAlignmentOptions.MidlineRight);
            Image list = Surface(body, "Piece list", Palette.Hex(0x070A0B, 1f));
            list.name = "Piece list";
            // gridView is the scroll viewport; its parent, the "Piece list" surface, is what
            // Layout sizes.
            gridContent = Scroll(list.transform, "Pieces", out gridScroll);
            gridView = (RectTransform)gridScroll.transform;
            emptyLabel = Ugui.At(Text(list.transform, "Empty", "No matching pieces", theme.Body, 16, Palette.Muted, TextAlignmentOptions.Midline), 12, 30, 300, 40);
            BuildDensity();
            guide = Text(body, "Guide", "", theme.Body, 12, Palette.Muted, TextAlignmentOptions.Midline, true);
            // The search box is added to UiState.TypingFields while the panel exists; Dispose
            // removes it.
            UiState.TypingFields.Add(search);
            // Zero forces Layout to place every element on the next Tick.
            layoutSize = Vector2.zero;
        }

        /// <summary>
        /// Builds the search box: a framed field with a glyph, a clipped text area, a placeholder
        /// and a key hint.
        /// </summary>
        void MakeSearch()
        {
            Image field = Surface(body, "Search", Palette.Hex(0x080B0C, 1f));
            Ugui.At(field, 266, 22, 260, 36);
            field.raycastTarget = true;
            // The field stays inactive while the TMP_InputField is added and wired to its
            // viewport, text and placeholder, then is activated at the end.
            field.gameObject.SetActive(false);
            Ugui.At(Ugui.Image(field.transform, "Glyph", theme.IconSearch, Palette.Muted), 12, 10, 16, 16);
            // The text area is inset past the glyph and key hint, and RectMask2D clips long text
            // to it.
            RectTransform area = Ugui.Stretch<RectTransform>(Ugui.Node(field.transform, "Text area"), 36, 5, 28, 5);
            area.gameObject.AddComponent<RectMask2D>();
            TMP_Text typed = Ugui.Stretch<TMP_Text>(Text(area, "Text", "", theme.Body, 13, Palette.Bone, TextAlignmentOptions.MidlineLeft));
            TMP_Text placeholder = Ugui.Stretch<TMP_Text>(Text(area, "Placeholder", "Search pieces or materials", theme.Body, 13, Palette.Muted, TextAlignmentOptions.MidlineLeft));
            search = field.gameObject.AddComponent<TMP_InputField>();
            search.textViewport = area; search.textComponent = typed; search.placeholder = placeholder; search.targetGraphic = field;
            search.characterLimit = 80;
            search.SetTextWithoutNotify(query);
            // Each edit only records the text and resets the 0.15 s delay; Tick applies it.
            search.onValueChanged.AddListener(value => { query = value; pendingQuery = true; queryReady = Time.unscaledTime + .15f; });
            // Shows the bound search key; UpdateGuide keeps it in step with the setting.
            searchKeyLabel = Ugui.Stretch<TMP_Text>(Text(field.transform, "Search key", "/", theme.Strong, 14, Color.white, TextAlignmentOptions.MidlineRight), 4, 0, 12);
            field.gameObject.SetActive(true);
        }
        /// <summary>
        /// A panel background with a separate edge image drawn over it.
        /// </summary>
        Image Surface(Transform parent, string name, Color color)
        {
            Image surface = Ugui.Image(parent, name, theme.PackSurface, color);
            Edge(surface.transform);
            return surface;
        }
        /// <summary>
        /// Edge overlay stretched over its parent; callers recolour it to mark selection.
        /// </summary>
        Image Edge(Transform parent) => Ugui.Stretch<Image>(Ugui.Image(parent, "Edge", theme.PackEdge, Palette.Hex(0x303631, 1f)));
        TMP_Text Text(Transform parent, string name, string text, TMP_FontAsset font, float size, Color color, TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft, bool wrap = false, float spacing = 0) => Ugui.Text(parent, name, text, font, size, color, alignment, spacing, wrap);
        /// <summary>
        /// Shared button style with colour tint states; each button is recorded in buttons for
        /// cleanup.
        /// </summary>
        Button Button(Transform parent, string name, Action action)
        {
            Button button = Ugui.Button(parent, name, theme.PackPill, theme.PackPill, action);
            button.transition = Selectable.Transition.ColorTint;
            ColorBlock colors = button.colors;
            colors.normalColor = Palette.Hex(0x101516, 1f);
            colors.highlightedColor = Palette.Hex(0x29291F, 1f);
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = Palette.Hex(0x493D25, 1f);
            colors.disabledColor = Palette.Hex(0x101314, 1f);
            colors.colorMultiplier = 1f; colors.fadeDuration = .06f;
            button.colors = colors;
            buttons.Add(button);
            return button;
        }
        TMP_Text Label(Button button, string text, float size) => Ugui.Stretch<TMP_Text>(Text(button.transform, "Label", text, theme.Strong, size, Palette.Bone, TextAlignmentOptions.Midline), 6, 0, 6);
        void Rule(Transform parent, float x, float y, float width) => Ugui.At(Ugui.Image(parent, "Rule", theme.White, Palette.Hex(0x303631, 1f)), x, y, width, 1f);
        /// <summary>
        /// Builds a vertical-only clamped ScrollRect whose content is anchored at the top with a
        /// top-left pivot, so anchoredPosition.y is how far it has scrolled down from the top.
        /// </summary>
        RectTransform Scroll(Transform parent, string name, out ScrollRect scroll)
        {
            RectTransform viewport = Ugui.Image(parent, name, null, Color.clear, true).rectTransform;
            viewport.gameObject.AddComponent<RectMask2D>();
            RectTransform content = Ugui.Node(viewport, "Content");
            // Zero size delta makes the content match the viewport width; PaintCards and
            // RefreshSidebar set its height.
            content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one; content.pivot = new Vector2(0, 1); content.sizeDelta = Vector2.zero;
            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 32;
            Ugui.WheelSpeed(scroll);
            RectTransform rail = Ugui.Stretch<RectTransform>(Ugui.Node(viewport, "Scrollbar"), 0, 3, 0, 3);
            // A 10-unit rail on the right edge, inset 3 units top and bottom, with an auto-hiding
            // scrollbar.
            rail.anchorMin = new Vector2(1, 0); rail.anchorMax = Vector2.one; rail.offsetMin = new Vector2(-10, 3); rail.offsetMax = new Vector2(0, -3);
            Ugui.Stretch<Image>(Ugui.Image(rail, "Track", theme.HudBar, Palette.WithAlpha(Palette.Bone, .08f)), 4, 0, 3).pixelsPerUnitMultiplier = 6f;
            RectTransform handle = Ugui.Stretch<RectTransform>(Ugui.Node(rail, "Handle"));
            Image thumb = Ugui.Stretch<Image>(Ugui.Image(handle, "Thumb", theme.HudBar, Palette.WithAlpha(Palette.Gold, .65f), true), 3, 0, 2);
            thumb.pixelsPerUnitMultiplier = 4f;
            Scrollbar scrollbar = rail.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle; scrollbar.targetGraphic = thumb; scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = scrollbar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return content;
        }

        /// <summary>
        /// Scales the 1120×580 design to fit the root, moves it clear of the task panel, and only
        /// repositions children when the grid density settings change.
        /// </summary>
        void Layout()
        {
            Rect screen = root.rect;
            Vector2 size = screen.size;
            if (size.x < 32f || size.y < 32f) return;
            // These run from 24 units above the rect's lower edge to 24 units below its upper
            // edge, so their difference is the height minus 48.
            float top = screen.yMin + 24f;
            float bottom = screen.yMax - 24f;
            // When BuildTaskPanel supplies a clearance point, the lowest allowed edge rises to 12
            // units past it in root space.
            if (BuildTaskPanel.MenuClearanceTop is Vector3 clearance) top = Mathf.Max(top, root.InverseTransformPoint(clearance).y + 12f);
            // For a 1024×600 root, (1024 − 48) / 1120 = 0.871 and 552 / 580 = 0.952, so the scale
            // is 0.871; larger screens clamp to 1, so the design is never enlarged.
            float ratio = Mathf.Clamp(Mathf.Min((size.x - 48f) / 1120f, (bottom - top) / 580f), .01f, 1f);
            // Centred vertically unless that would push the scaled body's lower edge below the
            // allowed edge, in which case it moves up.
            body.anchoredPosition = new Vector2(0, Mathf.Max(screen.center.y, top + 580f * ratio / 2f));
            Vector2 design = new Vector2(1120, 580);
            int columnCount = settings.BuildColumns.Value;
            int rowCount = settings.BuildRows.Value;
            // layoutSize always equals the design size after the first pass, so child layout only
            // reruns after Build, Dispose or a change in columns or rows.
            if (layoutSize == design && columns == columnCount && rows == rowCount) { body.localScale = Vector3.one * ratio; return; }
            layoutSize = design; columns = columnCount; rows = rowCount;
            body.sizeDelta = design;
            body.localScale = Vector3.one * ratio;
            panelHeight = 472;
            // The sidebar takes 266 units, leaving a 834-unit centre for the grid, header and
            // toolbar.
            const float sidebarWidth = 266, gap = 8;
            float x = sidebarWidth;
            centerWidth = 1100 - sidebarWidth;
            Ugui.At(side, 20, 78, 230, panelHeight);
            // Favourites and Recent sit in two full-width rows; Categories and Materials share a
            // third row at x 12 and 116.
            foreach ((Button button, TMP_Text _, Image __, int index) in tabs)
                if (index == 3) Ugui.At(button, 12, 10, 206, 30);
                else if (index == 2) Ugui.At(button, 12, 44, 206, 30);
                else Ugui.At(button, 12 + index * 104, 80, 100, 24);
            // The category list fills the sidebar under the tabs: 472 − 132 = 340 units high.
            Ugui.At(categoryScroll, 10, 120, 210, panelHeight - 132);
            Ugui.At(heading, x, 78, centerWidth - 385, 30);
            heading.enableAutoSizing = true; heading.fontSizeMin = 14; heading.fontSizeMax = 22; heading.overflowMode = TextOverflowModes.Ellipsis;
            Ugui.At(count, x + centerWidth - 85, 78, 85, 30);
            // The piece list is 834×438 under the heading; the scroll viewport is inset inside it.
            Ugui.At(gridView.parent.GetComponent<RectTransform>(), x, 112, centerWidth, 438);
            Ugui.Stretch<RectTransform>(gridView, 10, 10, 4, 10);
            Ugui.At(emptyLabel, 10, 32, centerWidth - 20, 40);
            Ugui.At(search.GetComponent<RectTransform>(), x, 22, 260, 36);
            Ugui.At(body.Find("Only buildable").GetComponent<RectTransform>(), x + 260 + gap, 22, 166, 36);
            Ugui.At(body.Find("Nearby counts").GetComponent<RectTransform>(), x + 260 + gap + 166 + gap, 22, 176, 36);
            Ugui.At(body.Find("Close").GetComponent<RectTransform>(), design.x - 92, 22, 72, 36);
            // The density stepper sits just left of the piece count, at the right of the heading
            // row.
            Ugui.At(body.Find("Density").GetComponent<RectTransform>(), x + centerWidth - 369, 80, 272, 26);
            Ugui.At(guide, 20, 556, 1080, 18);
            UpdateGuide();
            // The density values shown come from the just-applied grid settings.
            columnValue.text = columns.ToString();
            rowValue.text = rows.ToString();
        }

        /// <summary>
        /// Builds the columns and rows steppers, which only change settings; Tick's next Layout
        /// notices the new values.
        /// </summary>
        void BuildDensity()
        {
            Transform density = Ugui.Node(body, "Density");
            Ugui.At(Text(density, "Columns", "Columns", theme.Body, 11, Palette.Muted, TextAlignmentOptions.MidlineLeft), 0, 0, 48, 26);
            Ugui.At(Text(density, "Rows", "Rows", theme.Body, 11, Palette.Muted, TextAlignmentOptions.MidlineLeft), 146, 0, 34, 26);
            columnValue = Ugui.At(Text(density, "Column value", "", theme.Strong, 12, Palette.Bone, TextAlignmentOptions.Midline), 74, 0, 24, 26);
            rowValue = Ugui.At(Text(density, "Row value", "", theme.Strong, 12, Palette.Bone, TextAlignmentOptions.Midline), 206, 0, 24, 26);
            string[] names = { "Fewer columns", "More columns", "Fewer rows", "More rows" };
            float[] xs = { 50, 100, 182, 232 };
            for (int index = 0; index < 4; index++)
            {
                int capture = index;
                Button button = Button(density, names[index], () =>
                {
                    // Columns stay within 4 to 16 and rows within 3 to 10, so pressing + at 16
                    // columns leaves 16.
                    if (capture == 0) settings.BuildColumns.Value = Mathf.Max(4, settings.BuildColumns.Value - 1);
                    if (capture == 1) settings.BuildColumns.Value = Mathf.Min(16, settings.BuildColumns.Value + 1);
                    if (capture == 2) settings.BuildRows.Value = Mathf.Max(3, settings.BuildRows.Value - 1);
                    if (capture == 3) settings.BuildRows.Value = Mathf.Min(10, settings.BuildRows.Value + 1);
                });
                Ugui.At(button, xs[index], 1, 22, 24);
                Label(button, index % 2 == 0 ? "-" : "+", 14);
                GuideTooltip.Attach(theme, button.GetComponent<RectTransform>()).Set(names[index], "GRID DENSITY", index < 2 ? "More columns fit more pieces across the window." : "More rows fit more pieces down the window.");
                // The first stepper button is where Up navigation goes from the top row of cards.
                if (index == 0) densityFirst = button;
            }
        }

        /// <summary>
        /// Colours the active tab and syncs the pooled category rows with data.Categories, growing
        /// the pool as needed.
        /// </summary>
        void RefreshSidebar()
        {
            foreach ((Button _, TMP_Text text, Image line, int index) in tabs)
            {
                bool on = index == data.Tab;
                line.color = on ? Palette.Gold : Color.clear;
                text.color = on ? Palette.Gold : Palette.Bone;
            }
            // Rows are created only when there are more categories than rows; extra rows are
            // hidden below.
            while (categories.Count < data.Categories.Count)
            {
                SideRow row = new SideRow();
                // Clicking a row invokes the native category button's onClick and resets the grid;
                // the closure reads the row's current Category, so a hidden row with a cleared
                // Category does nothing.
                row.Button = Button(categoryContent, "Category", () => { if (row.Category?.Source) { row.Category.Source.GetComponent<Button>().onClick.Invoke(); ResetGrid(); } });
                row.Edge = Edge(row.Button.transform);
                row.Label = Label(row.Button, "", 13); row.Label.enableAutoSizing = true; row.Label.fontSizeMin = 10; row.Label.fontSizeMax = 13; row.Label.alignment = TextAlignmentOptions.MidlineLeft; row.Label.rectTransform.offsetMin = new Vector2(12, 0);
                categories.Add(row);
            }
            for (int index = 0; index < categories.Count; index++)
            {
                SideRow row = categories[index];
                // Rows past the category count are hidden and unlinked.
                bool on = index < data.Categories.Count;
                row.Button.gameObject.SetActive(on);
                if (!on) { row.Category = null; continue; }
                row.Category = data.Categories[index];
                // Rows sit 30 units apart, 27 high with a 3-unit gap.
                Ugui.At(row.Button, 0, index * 30, 200, 27);
                row.Label.text = row.Category.Name;
                row.Label.color = row.Category.Selected ? Palette.Gold : Palette.Bone;
                row.Edge.color = row.Category.Selected ? Palette.Gold : Color.clear;
            }
            // Content height matches the rows, e.g. 5 categories give 150 units to scroll.
            categoryContent.sizeDelta = new Vector2(0, data.Categories.Count * 30);
            // Disabled when the data has no repair entry, using the implicit object-to-bool check.
            repair.interactable = data.Repair;
        }

        /// <summary>
        /// Forces a refresh, clears the selection and hover, and scrolls the grid to the top; the
        /// null checks let it run before Build or after Dispose.
        /// </summary>
        void ResetGrid() { refresh = true; chosen = null; data?.Hover(null); if (gridContent) gridContent.anchoredPosition = Vector2.zero; }
        void Inspect(BuildMenuData.Entry entry) { chosen = entry; data?.Hover(entry); }
        /// <summary>
        /// Draws only the cards in view: sizes cards from the viewport and density, keeps the
        /// gamepad-focused card in view, reuses pooled cards for the window BuildMenuRules picks,
        /// and rewires gamepad navigation.
        /// </summary>
        void PaintCards()
        {
            if (data == null) return;
            if (gridView.rect.height <= 0f) return;
            // 14 units of width are kept back for the scrollbar.
            float width = gridView.rect.width - 14f, height = gridView.rect.height;
            // With 800 usable width and 8 columns, each card is (800 − 7 × 8) / 8 = 93 wide; rows
            // split the height the same way.
            cardWidth = (width - (columns - 1) * 8) / columns; cardHeight = (height - (rows - 1) * 8) / rows;
            BuildMenuData.Entry selected = null;
            // With a gamepad and no mouse, the focused card's entry is found and the grid scrolled
            // just enough to keep its row fully visible.
            if (ZInput.IsGamepadActive() && !ZInput.IsMouseActive() && EventSystem.current)
            {
                GameObject current = EventSystem.current.currentSelectedGameObject;
                foreach (Card card in cards) if (card.Button.gameObject == current) { selected = card.Entry; break; }
                int selectedIndex = selected == null ? -1 : data.Visible.IndexOf(selected);
                if (selectedIndex >= 0)
                {
                    // Row top in content space: index 17 with 8 columns is row 2, at 2 ×
                    // (cardHeight + 8).
                    float position = selectedIndex / columns * (cardHeight + 8);
                    float scrollY = gridContent.anchoredPosition.y;
                    if (position < scrollY) scrollY = position;
                    else if (position + cardHeight > scrollY + height) scrollY = position + cardHeight - height;
                    gridContent.anchoredPosition = new Vector2(0, Mathf.Max(0, scrollY));
                }
            }
            // BuildMenuRules.Window returns the first visible index and how many cards to show for
            // the scroll offset and row pitch.
            var (first, shown) = BuildMenuRules.Window(data.Visible.Count, columns, rows, gridContent.anchoredPosition.y, cardHeight + 8);
            // Content height is rows times the pitch less the trailing gap; 20 entries in 8
            // columns make 3 rows and 3 × (cardHeight + 8) − 8.
            int rowCount = Mathf.CeilToInt(data.Visible.Count / (float)columns);
            float bodyHeight = rowCount * (cardHeight + 8) - (data.Visible.Count > 0 ? 8 : 0);
            gridContent.sizeDelta = new Vector2(0, bodyHeight);
            // Keeps the scroll between the top and the last full page, and at 0 when everything
            // fits.
            gridContent.anchoredPosition = new Vector2(0, Mathf.Clamp(gridContent.anchoredPosition.y, 0, Mathf.Max(0, bodyHeight - height)));
            emptyLabel.enabled = data.Visible.Count == 0;
            while (cards.Count < shown) AddCard();
            // Rebuilt every paint so navigation only links cards that are currently shown.
            cardIndices.Clear();
            for (int visibleIndex = 0; visibleIndex < cards.Count; visibleIndex++)
            {
                Card card = cards[visibleIndex];
                int index = first + visibleIndex;
                // A pooled card is used only when it falls inside the window and the list; the
                // rest are hidden and unlinked.
                bool on = visibleIndex < shown && index < data.Visible.Count;
                card.Button.gameObject.SetActive(on);
                if (!on) { card.Entry = null; card.Index = -1; continue; }
                BuildMenuData.Entry entry = data.Visible[index];
                card.Entry = entry; card.Index = index;
                cardIndices[index] = card;
                // Cards are placed by their absolute index in the content, so scrolling the
                // content moves them and only the window needs cards.
                Ugui.At(card.Button, index % columns * (cardWidth + 8), index / columns * (cardHeight + 8), cardWidth, cardHeight);
                card.Icon.sprite = entry.Piece.m_icon;
                card.Icon.color = entry.Buildable ? Color.white : Palette.WithAlpha(Palette.Bone, .35f);
                // The icon is 12 units smaller than the card's shorter side, kept between 12 and
                // 68.
                float icon = Mathf.Max(12, Mathf.Min(68, Mathf.Min(cardWidth - 12, cardHeight - 12)));
                Ugui.At(card.Icon, (cardWidth - icon) / 2, (cardHeight - icon) / 2, icon, icon);
                card.Upgrade.sprite = entry.UpgradeIcon;
                card.Upgrade.enabled = entry.Piece.m_isUpgrade && entry.UpgradeIcon;
                // The upgrade badge is 30% of the shorter side, capped at 18.
                float upgrade = Mathf.Min(18, Mathf.Min(cardWidth, cardHeight) * .3f);
                Ugui.At(card.Upgrade, 4, 4, upgrade, upgrade);
                Ugui.At(card.Amount, 4, cardHeight - 19, cardWidth - 10, 16);
                // Free entries show no amount; others show "×" and their capacity.
                card.Amount.text = entry.Free ? "" : "×" + entry.Capacity;
                card.Amount.color = entry.Buildable ? Palette.Success : Palette.Muted;
                card.Edge.color = chosen == entry ? Palette.Gold : Palette.Hex(0x303631, 1f);
                card.Star.color = entry.Favorite ? Palette.Gold : Palette.Faint;
                Ugui.At(card.Star.transform.parent.GetComponent<RectTransform>(), cardWidth - 27, 4, 23, 23);
            }
            // The first hovered card becomes the inspected entry on each paint, so hover survives
            // cards being reassigned while scrolling.
            foreach (Card card in cards) if (card.Entry != null && card.Pointer.Hovering) { Inspect(card.Entry); break; }
            // Explicit navigation: left from the first column goes to the Favourites tab, up from
            // the top row to the first density button, and right or down at an edge stays on the
            // same card.
            foreach (Card card in cards)
            {
                if (card.Entry == null) continue;
                Navigation navigation = new Navigation { mode = Navigation.Mode.Explicit };
                // The column test stops left and right from wrapping to the neighbouring row.
                navigation.selectOnLeft = card.Index % columns > 0 && cardIndices.TryGetValue(card.Index - 1, out Card left) ? left.Button : tabs[0].Item1;
                navigation.selectOnRight = card.Index % columns < columns - 1 && cardIndices.TryGetValue(card.Index + 1, out Card right) ? right.Button : card.Button;
                navigation.selectOnUp = cardIndices.TryGetValue(card.Index - columns, out Card above) ? above.Button : densityFirst;
                navigation.selectOnDown = cardIndices.TryGetValue(card.Index + columns, out Card below) ? below.Button : card.Button;
                card.Button.navigation = navigation;
                // Because the window reassigns entries, the focused entry may now be on a
                // different card; focus follows the entry to that card.
                if (selected != null && card.Entry == selected && EventSystem.current?.currentSelectedGameObject != card.Button.gameObject) EventSystem.current?.SetSelectedGameObject(card.Button.gameObject);
            }
        }

        /// <summary>
        /// Creates one pooled card; every callback captures the card and reads its current Entry,
        /// so they stay correct after reuse and do nothing while it is unassigned.
        /// </summary>
        void AddCard()
        {
            Card card = new Card();
            // Clicking hands the entry to data.Click.
            card.Button = Button(gridContent, "Piece", () => { if (card.Entry != null) data.Click(card.Entry); });
            card.Face = (Image)card.Button.targetGraphic;
            card.Edge = Edge(card.Button.transform);
            card.Icon = Ugui.ItemIcon(Ugui.Image(card.Button.transform, "Icon", null, Color.white));
            card.Upgrade = Ugui.ItemIcon(Ugui.Image(card.Button.transform, "Station upgrade", null, Palette.Gold));
            card.Amount = Text(card.Button.transform, "Capacity", "", theme.Strong, 10, Palette.Success, TextAlignmentOptions.MidlineRight);
            card.Amount.enableAutoSizing = true; card.Amount.fontSizeMin = 7; card.Amount.fontSizeMax = 11;
            // The star toggles the favourite and forces a refresh; it is left out of navigation so
            // the gamepad only lands on cards.
            Button star = Button(card.Button.transform, "Favorite", () => { if (card.Entry != null) { data.Favorite(card.Entry.Piece); refresh = true; } });
            star.targetGraphic.color = Color.clear; card.Star = Ugui.Stretch<Image>(Ugui.Image(star.transform, "Star", theme.HudStar, Palette.Faint), 4, 4, 4, 4);
            star.navigation = new Navigation { mode = Navigation.Mode.None };
            // Gamepad focus inspects the entry and losing focus clears the hover.
            BuildMenuFocus focus = card.Button.gameObject.AddComponent<BuildMenuFocus>();
            focus.Selected = () => { if (card.Entry != null) Inspect(card.Entry); };
            focus.Deselected = () => data?.Hover(null);
            card.Pointer = card.Button.gameObject.AddComponent<BuildMenuPointer>();
            card.Pointer.Entered = () => { if (card.Entry != null) Inspect(card.Entry); };
            // Leaving with the pointer clears the hover unless touch input is active, so a touched
            // piece stays inspected.
            card.Pointer.Exited = () => { if (!ZInput.IsTouchActive()) data?.Hover(null); };
            card.Pointer.MiddleClick = () => { if (card.Entry != null) { data.Favorite(card.Entry.Piece); refresh = true; } };
            cards.Add(card);
        }

        /// <summary>
        /// Reads keyboard and gamepad shortcuts once per Tick; closing and opening search return
        /// early, the rest can act in the same call.
        /// </summary>
        void HandleInput()
        {
            // Escape or gamepad B always closes; the build-menu key closes only when not typing in
            // the search box.
            if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") || (!search.isFocused && ZInput.GetButtonDown("BuildMenu"))) { Close(); return; }
            // While any text field is focused, no other shortcut applies.
            if (search.isFocused || UiState.Typing) return;
            // A typed '/' counts when the search key is bound to Slash and all its modifiers are
            // held, alongside the binding's own IsDown and the left-stick click.
            bool slash = Input.inputString.IndexOf('/') >= 0 && settings.BuildSearchKey.Value.MainKey == KeyCode.Slash;
            foreach (KeyCode modifier in settings.BuildSearchKey.Value.Modifiers) slash &= Input.GetKey(modifier);
            if (slash || settings.BuildSearchKey.Value.IsDown() || ZInput.GetButtonDown("JoyLStick"))
            {
                EventSystem.current?.SetSelectedGameObject(search.gameObject);
                search.ActivateInputField();
                return;
            }
            // Favourites whichever entry is chosen, by key or gamepad X.
            if (settings.BuildFavoriteKey.Value.IsDown() || ZInput.GetButtonDown("JoyButtonX"))
                if (chosen != null) { data.Favorite(chosen.Piece); refresh = true; }
            if (ZInput.GetButtonDown("JoyButtonY") && data.Repair) { data.Choose(data.Repair); return; }
            // Previous wins when both directions are pressed; no press gives 0.
            int direction = settings.BuildPreviousCategory.Value.IsDown() || ZInput.GetButtonDown("JoyLTrigger") ? -1 : settings.BuildNextCategory.Value.IsDown() || ZInput.GetButtonDown("JoyRTrigger") ? 1 : 0;
            if (direction != 0 && data.Categories.Count > 0)
            {
                int selected = data.Categories.FindIndex(category => category.Selected);
                // With no selected category, forward lands on the first and back on the last: with
                // 5 categories, back gives (0 − 1 + 5) % 5 = 4.
                if (selected < 0) selected = direction > 0 ? -1 : 0;
                int next = (selected + direction + data.Categories.Count) % data.Categories.Count;
                // Switching goes through the native category button so the native menu's state
                // stays the source of truth.
                data.Categories[next].Source.GetComponent<Button>().onClick.Invoke();
                ResetGrid();
            }
        }
        /// <summary>
        /// Rebuilds the bottom hint line and search key label from the current bindings; skipped
        /// before Build has made the guide text.
        /// </summary>
        void UpdateGuide()
        {
            if (!guide) return;
            string previous = settings.BuildPreviousCategory.Value.ToString(), next = settings.BuildNextCategory.Value.ToString();
            // The Slash key name is shown as "/".
            string favorite = settings.BuildFavoriteKey.Value.ToString(), searchKey = settings.BuildSearchKey.Value.ToString().Replace("Slash", "/");
            searchKeyLabel.text = searchKey;
            guide.text = $"<color=#FFFFFF><b>{previous} / {next}</b></color> categories    <color=#FFFFFF><b>{searchKey}</b></color> search    <color=#FFFFFF><b>{favorite}</b></color> favourite    Click a piece to select    <color=#FFFFFF><b>{CloseKey()}</b></color> close";
        }
        /// <summary>
        /// Falls back to "RMB" when there is no ZInput instance.
        /// </summary>
        static string CloseKey() => ZInput.instance == null ? "RMB" : BuildMenuData.Local(ZInput.instance.GetBoundKeyString("BuildMenu", true));
        void Close() { data?.Hover(null); Hud.CloseBuildUi(); if (root) root.gameObject.SetActive(false); if (active == this) active = null; }
        /// <summary>
        /// Restores the native menu's visibility, input and tab handler, drops hover and typing
        /// registration, destroys the panel and resets all state so the next Tick starts fresh;
        /// every step is guarded, so repeated calls only reset fields.
        /// </summary>
        public void Dispose()
        {
            // Hover is cleared only while an owner is set, so data is known to belong to a live
            // menu.
            if (owner) data?.Hover(null);
            if (active == this) active = null;
            if (search) { UiState.TypingFields.Remove(search); search.onValueChanged.RemoveAllListeners(); }
            foreach (Button button in buttons) if (button) button.onClick.RemoveAllListeners();
            buttons.Clear(); cards.Clear(); categories.Clear(); tabs.Clear(); cardIndices.Clear();
            if (root) { root.gameObject.SetActive(false); UnityEngine.Object.Destroy(root.gameObject); }
            // The native menu is made visible and interactive again before its CanvasGroup is
            // destroyed.
            if (nativeGroup) { nativeGroup.alpha = 1f; nativeGroup.blocksRaycasts = nativeGroup.interactable = true; UnityEngine.Object.Destroy(nativeGroup); }
            if (tabHandler) tabHandler.enabled = tabEnabled;
            root = body = side = gridView = gridContent = null; categoryContent = null;
            nativeGroup = null; tabHandler = null;
            owner = null; data = null; search = null; chosen = null; lastTool = null; wasOpen = false;
            refresh = true; layoutSize = Vector2.zero;
        }
        /// <summary>
        /// A pooled grid card; Entry and Index are cleared to null and -1 whenever the card is
        /// outside the visible window.
        /// </summary>
        sealed class Card
        {
            internal Button Button;
            internal Image Face, Edge, Icon, Upgrade, Star;
            internal TMP_Text Amount;
            internal BuildMenuPointer Pointer;
            internal BuildMenuData.Entry Entry;
            /// <summary>
            /// -1 means the card currently shows no entry.
            /// </summary>
            internal int Index = -1;
        }
        sealed class SideRow { internal Button Button; internal Image Edge; internal TMP_Text Label; internal BuildMenuData.Category Category; }
        /// <summary>
        /// Harmony prefix on the native menu's NavigationUpdate; returning false skips the native
        /// method.
        /// </summary>
        [HarmonyPatch(typeof(BuildUi), "NavigationUpdate")]
        static class NativeNavigation
        {
            /// <summary>
            /// The native navigation runs unless the active panel owns this BuildUi, that BuildUi
            /// is active, and the HUD style is Ironbound.
            /// </summary>
            static bool Prefix(BuildUi __instance) { return active == null || active.owner != __instance || !__instance.gameObject.activeInHierarchy || active.settings.Hud.Value != HudStyle.Ironbound; }
        }
    }
}
