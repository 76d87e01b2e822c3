/*
 * Builds and drives an in-game settings window over a BepInEx config file. The window is a
 * screen-space uGUI canvas with a header, a collapsible sidebar of section pages, one scrolling
 * content area and a footer. Update is meant to run every frame. It toggles the window, plays the
 * fade-in, rescales to the screen, refreshes live values twice a second and records new key
 * bindings. Pages come from the config's visible sections: BuildPages orders them and ShowPage
 * rebuilds the navigation and the content for one page. Config events, plus the refreshers that
 * the page builders register with ConfigControls, keep the shown values current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Ironbound.Networking;
using Ironbound.UI;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ironbound.Configuration {
  /// <summary>
  /// Owns one canvas, which is built on first open and torn down on Dispose or a language change.
  /// Open state lives in the shared UiState.WindowOpen flag rather than in this object, so Update,
  /// SetOpen and Dispose all read and write that flag.
  /// </summary>
  internal sealed class ConfigWindow : IDisposable {
    private const float Width = 1040f;
    private const float Height = 680f;
    private const float HeaderHeight = 96f;
    private const float SidebarWidth = 248f;
    private const float FooterHeight = 56f;
    /// <summary>
    /// Every settings and action row advances the layout by RowHeight + RowGap, which is 78 units.
    /// </summary>
    private const float RowHeight = 70f;
    private const float RowGap = 8f;
    private const float ControlWidth = 300f;
    /// <summary>
    /// The content scroller's top edge and height inside the window; ScrollArea and LayoutPage both
    /// place the scroller with them.
    /// </summary>
    private const float ScrollY = 194f;
    private const float ScrollHeight = 418f;

    private readonly ConfigFile config;
    private readonly InterfaceSettings settings;
    private readonly Theme theme;
    private readonly string version;
    private readonly Func<string> chestsInRange;
    /// <summary>
    /// Extra command rows per section name, kept in the order AddAction received them and drawn
    /// beneath that section's settings.
    /// </summary>
    private readonly Dictionary<string, List<(string Label, string Description, Action Run)>> actions = new();
    /// <summary>
    /// At most one live status reader per section name; AddStatus replaces any earlier one.
    /// </summary>
    private readonly Dictionary<string, Func<string>> status = new();
    private GameObject canvas;
    private CanvasScaler scaler;
    private CanvasGroup group;
    private RectTransform window, nav, content;
    private ScrollRect scroll;
    private TextMeshProUGUI pageTitle, pageBlurb, help, closeLabel;
    private Image helpMarker;
    private GameObject resetButton;
    private ConfigControls controls;
    /// <summary>
    /// Rebuilt by BuildPages each time the window opens; index 0 is always "Overview".
    /// </summary>
    private List<string> pages = new();
    /// <summary>
    /// Sections whose sub-pages are folded in the sidebar; the three top-level groups start folded.
    /// </summary>
    private readonly HashSet<string> collapsedSections = new() { "Gameplay", "QualityOfLife", "HUD" };
    /// <summary>
    /// Current page index, kept across close and reopen and clamped to the rebuilt list on open.
    /// </summary>
    private int page;
    private bool sidebarCollapsed;
    private TMP_Text sidebarToggleLabel;
    /// <summary>
    /// openedAt anchors the fade-in; nextRefresh throttles the periodic controls.Refresh in Update.
    /// </summary>
    private float openedAt, nextRefresh;
    private string hoverHelp = "";
    /// <summary>
    /// Language the canvas was built in; Update rebuilds the canvas when UiLocalization.Language no
    /// longer matches.
    /// </summary>
    private string shownLanguage = "";
    /// <summary>
    /// Entry currently waiting for a new key combination, or null when no capture is running.
    /// </summary>
    private ConfigEntryBase capturing;
    /// <summary>
    /// Content starts 36 units right of the sidebar: 284 when the sidebar is shown, 56 when it is
    /// collapsed. ContentWidth then comes to 720 or 948.
    /// </summary>
    private float ContentX => (sidebarCollapsed ? 20 : SidebarWidth) + 36;
    private float ContentWidth => Width - ContentX - 36;
    private float RowWidth => ContentWidth;
    private readonly JotunnIntegration.Binding toggleInput, toggleGamepad;

    internal ConfigWindow(ConfigFile config, InterfaceSettings settings, Theme theme, string version,
        Func<string> chestsInRange, JotunnIntegration jotunn = null) {
      this.config = config;
      this.settings = settings;
      this.theme = theme;
      this.version = version;
      this.chestsInRange = chestsInRange;
      // Without a Jotunn integration both bindings stay null, and Update then falls back to the
      // config shortcut alone.
      toggleInput = jotunn?.AddButton("IronboundSettings", settings.WindowKey, true);
      toggleGamepad = jotunn?.AddGamepadButton("IronboundSettingsController", settings.WindowGamepad, true);
      // Both subscriptions are removed in Dispose, so a disposed window no longer refreshes on
      // config changes.
      config.SettingChanged += OnSettingChanged;
      config.ConfigReloaded += OnConfigReloaded;
    }

    /// <summary>
    /// Setting this through the property also refreshes the controls, so the row being captured can
    /// redraw its state. Internal paths that assign the field directly skip that refresh.
    /// </summary>
    internal ConfigEntryBase Capturing {
      get => capturing;
      set {
        capturing = value;
        controls?.Refresh();
      }
    }

    internal void Update() {
      // A language change destroys the canvas and reopens it if it was open. WindowOpen is cleared
      // first because SetOpen returns early when asked for the state it already has.
      if (canvas && shownLanguage != UiLocalization.Language) {
        bool open = UiState.WindowOpen;
        UiState.WindowOpen = false;
        DestroyCanvas();
        if (open) SetOpen(true);
      }
      // While a key is being captured, every key goes to CaptureKey. Escape or the toggle key
      // therefore cancel or bind instead of closing the window.
      if (capturing != null) {
        CaptureKey();
        UpdateFooter();
        return;
      }
      // The gamepad binding alone toggles the window. For the keyboard, the config shortcut must
      // be down, and also the Jotunn button when one was registered.
      if ((toggleGamepad?.Down ?? false) ||
          ((toggleInput?.Down ?? true) && settings.WindowKey.Value.IsDown())) {
        SetOpen(!UiState.WindowOpen);
      } else if (UiState.WindowOpen && Input.GetKeyDown(KeyCode.Escape)) {
        SetOpen(false);
        // Swallow the key for the next frame so it cannot also pause the game
        // behind the window.
        UiState.SuppressMenuUntilFrame = Time.frameCount + 1;
      }
      // Nothing below runs while the window is closed or before the canvas exists.
      if (!UiState.WindowOpen || !canvas) return;

      // Fade and slide over 0.16 s of unscaled time with an ease-out curve. At t = 0.5, eased is 1
      // - 0.25 = 0.75, so alpha is 0.75 and the window sits 3 units below its final position.
      float t = Mathf.Clamp01((Time.unscaledTime - openedAt) / 0.16f);
      float eased = 1 - (1 - t) * (1 - t);
      group.alpha = eased;
      window.anchoredPosition = new Vector2(0, -(1 - eased) * 12);
      // Resolution can change (including focus loss) while the window is open.
      // Never rescale between a press on a slider and its release.
      if (!Input.GetMouseButton(0)) ApplyScale();
      // Live values such as status lines, stat cards and lock state are re-read at most every half
      // second rather than every frame.
      if (Time.unscaledTime >= nextRefresh) {
        nextRefresh = Time.unscaledTime + 0.5f;
        controls.Refresh();
      }
      UpdateFooter();
    }

    internal void SetOpen(bool open) {
      // Repeated calls with the current state do nothing, so neither a second build nor a restart
      // of the fade can happen.
      if (open == UiState.WindowOpen) return;
      UiState.WindowOpen = open;
      // Opening or closing always ends a pending key capture and clears any hover help.
      capturing = null;
      hoverHelp = "";
      if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
      // Closing only deactivates the canvas, so the next open reuses the built hierarchy.
      if (!open) {
        if (canvas) canvas.SetActive(false);
        return;
      }
      if (!canvas) Build();
      canvas.SetActive(true);
      openedAt = Time.unscaledTime;
      group.alpha = 0;
      ApplyScale();
      // Pages are recomputed on every open because visible sections can change while the window is
      // closed. The clamp is safe because the list always holds at least "Overview".
      pages = BuildPages();
      page = Mathf.Clamp(page, 0, pages.Count - 1);
      ShowPage(page);
    }

    internal void SelectPage(int index) {
      // Out-of-range indexes and calls made while the window is closed are ignored.
      if (UiState.WindowOpen && index >= 0 && index < pages.Count) ShowPage(index);
    }

    /// <summary>
    /// Tears down the input bindings, the config subscriptions and the canvas, and marks the window
    /// closed in the shared state.
    /// </summary>
    public void Dispose() {
      toggleInput?.Dispose();
      toggleGamepad?.Dispose();
      config.SettingChanged -= OnSettingChanged;
      config.ConfigReloaded -= OnConfigReloaded;
      capturing = null;
      UiState.WindowOpen = false;
      DestroyCanvas();
    }

    private void DestroyCanvas() {
      // Button and slider listeners are removed before Destroy because the destroy takes effect
      // later in the frame, and callbacks still attached to those objects could otherwise fire.
      controls?.Clear();
      if (canvas) {
        canvas.SetActive(false);
        foreach (var button in canvas.GetComponentsInChildren<Button>(true))
          button.onClick.RemoveAllListeners();
        foreach (var slider in canvas.GetComponentsInChildren<Slider>(true))
          slider.onValueChanged.RemoveAllListeners();
        UnityEngine.Object.Destroy(canvas);
      }
      canvas = null;
    }

    /// <summary>
    /// The event arguments are unused, which lets OnConfigReloaded forward a null argument.
    /// </summary>
    private void OnSettingChanged(object sender, SettingChangedEventArgs e) {
      if (UiState.WindowOpen && canvas) controls.Refresh();
    }

    /// <summary>
    /// A setting is editable unless a ServerConfig instance reports that it controls it. When there
    /// is no instance, the comparison with true makes the entry editable.
    /// </summary>
    internal bool CanEdit(ConfigEntryBase entry) =>
      ServerConfig.Instance?.Controlled(entry) != true;

    private void OnConfigReloaded(object sender, EventArgs e) => OnSettingChanged(sender, null);

    /// <summary>
    /// With the scaler matching screen height, the window's scale factor comes to maximum times
    /// screen height over 1080. For example, at 1920x1080 virtualWidth is 1920 and the width cap is
    /// (1920 - 32) / 1040 ≈ 1.82, so a Scale setting of 1 wins and the reference stays 1920x1080.
    /// The width cap keeps the window narrower than the screen at any aspect ratio, and the 0.10
    /// floor stops the division from blowing up.
    /// </summary>
    private void ApplyScale() {
      float virtualWidth = 1080f * Screen.width / Mathf.Max(1, Screen.height);
      float maximum = Mathf.Min(settings.Scale.Value, 1.5411764f,
        (virtualWidth - 32) / Width);
      maximum = Mathf.Max(0.10f, maximum);
      var reference = new Vector2(1920 / maximum, 1080 / maximum);
      // The reference is only written when it differs, because Update calls this every frame while
      // the mouse button is up.
      if (scaler.referenceResolution != reference) scaler.referenceResolution = reference;
    }

    /// <summary>Overview first, then every top-level section in stable order
    /// with its dotted children right beneath it; everything else follows.</summary>
    private static bool IsChild(string section) => section.IndexOf('.') > 0;
    /// <summary>
    /// Only valid for names where IsChild is true; a name without a dot would make Substring throw.
    /// </summary>
    private static string ParentOf(string section) => section.Substring(0, section.IndexOf('.'));

    /// <summary>
    /// Orders the visible sections into pages. Example: visible sections {"Zeta", "HUD.Compass",
    /// "Gameplay.Server"} give Overview, Gameplay, Gameplay.Server, HUD, HUD.Compass, Zeta.
    /// </summary>
    private List<string> BuildPages() {
      var known = Sections.Keys.ToList();
      // Only sections with at least one entry that ConfigSchema marks visible become pages.
      var sections = config.Keys.Where(k => ConfigSchema.Visible(k.Section, k.Key))
        .Select(k => k.Section).Distinct().ToList();
      // A parent with no visible settings of its own is still added, so that each child page has a
      // top-level page to sit under.
      foreach (string parent in sections.Where(IsChild).Select(ParentOf).Distinct().ToList())
        if (!sections.Contains(parent)) sections.Add(parent);
      // Gameplay, QualityOfLife and HUD come first in that fixed order, followed by the other
      // top-level sections alphabetically.
      var tops = new[] { "Gameplay", "QualityOfLife", "HUD" }.Where(sections.Contains)
        .Concat(sections.Where(s => !IsChild(s) && s != "Gameplay" && s != "QualityOfLife" && s != "HUD").OrderBy(s => s)).ToList();
      var result = new List<string> { "Overview" };
      foreach (string root in tops) {
        result.Add(root);
        // Children named in the Sections table follow the table's enumeration order, and children
        // missing from the table follow them alphabetically.
        result.AddRange(known.Where(s => IsChild(s) && ParentOf(s) == root && sections.Contains(s)));
        result.AddRange(sections.Where(s => IsChild(s) && ParentOf(s) == root && !known.Contains(s)).OrderBy(s => s));
      }
      return result;
    }

    // ---------------------------------------------------------------- build
    private void Build() {
      // Records the language being built so that Update can tell when a rebuild is needed.
      shownLanguage = UiLocalization.Language;
      // Layer 5 is Unity's built-in UI layer. DontDestroyOnLoad keeps the window alive across
      // scene loads until DestroyCanvas runs.
      canvas = new GameObject("Ironbound Config Window", typeof(RectTransform)) { layer = 5 };
      UnityEngine.Object.DontDestroyOnLoad(canvas);
      var realCanvas = canvas.AddComponent<Canvas>();
      realCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
      // A high sorting order draws this overlay above overlay canvases with lower orders.
      realCanvas.sortingOrder = 32000;
      scaler = canvas.AddComponent<CanvasScaler>();
      scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
      scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
      // Matching height fully makes ApplyScale's reference height the only thing that sets the
      // scale factor.
      scaler.matchWidthOrHeight = 1;
      canvas.AddComponent<GraphicRaycaster>();
      // This CanvasGroup is the one Update fades through alpha.
      group = canvas.AddComponent<CanvasGroup>();

      // Created before any page content, because Section, Overview and Control all register rows
      // and refreshers with it.
      controls = new ConfigControls(theme, this);

      Ugui.Stretch(Ugui.Image(canvas.transform, "Backdrop", theme.White, Palette.Backdrop, true));

      window = Ugui.Image(canvas.transform, "Window", theme.ConfigWindow, Color.white, true).rectTransform;
      window.anchorMin = window.anchorMax = window.pivot = new Vector2(0.5f, 0.5f);
      window.sizeDelta = new Vector2(Width, Height);
      Ugui.At(Ugui.Image(window.transform, "Sidebar", theme.White, Palette.Hex(790802, 0.70f)), 1, HeaderHeight, SidebarWidth, Height - HeaderHeight - FooterHeight);
      Ugui.At(Ugui.Image(window.transform, "Sidebar Rule", theme.White, Palette.WithAlpha(Palette.Iron, 0.65f)), SidebarWidth, HeaderHeight, 1, Height - HeaderHeight - FooterHeight);
      Ugui.At(Ugui.Image(window.transform, "Footer Rule", theme.White, Palette.WithAlpha(Palette.Iron, 0.65f)), 1, Height - FooterHeight, Width - 2, 1);

      Header();

      // The sidebar scroller uses no gutter, so its thin scrollbar overlaps the right edge of the
      // nav items.
      var navScroll = Scroller("Navigation", new Rect(1, HeaderHeight, SidebarWidth - 4, 444), 0);
      nav = navScroll.content;
      Ugui.At(Ugui.Image(window.transform, "Note Rule", theme.White, Palette.GoldDim), 28, 550, 24, 1);
      Ugui.At(Ugui.Text(window.transform, "Note", UiLocalization.Text("config.note", "Changes apply instantly and are saved to the config file."), theme.Subtle, 11, Palette.Muted, TextAlignmentOptions.MidlineLeft, 0, true), 28, 560, 200, 48);

      pageTitle = Ugui.At(Ugui.Text(window.transform, "Page Title", "", theme.Heading, 24, Palette.Gold, TextAlignmentOptions.MidlineLeft), ContentX, 110, ContentWidth, 50);
      pageBlurb = Ugui.At(Ugui.Text(window.transform, "Page Blurb", "", theme.Body, 12, Palette.Muted, TextAlignmentOptions.MidlineLeft), ContentX, 158, ContentWidth, 22);
      Ugui.At(Ugui.Image(window.transform, "Page Rule", theme.White, Palette.WithAlpha(Palette.Gold, 0.45f)), ContentX, 193, ContentWidth, 1);

      ScrollArea();
      Footer();

      // LayoutPage runs last because it needs sidebarToggleLabel from Header, the "Navigation"
      // node and the content scroller.
      LayoutPage();
    }

    private void LayoutPage() {
      // These children are found by the names given in Build and Header, so renaming one there
      // breaks this lookup.
      foreach (string child in new[] { "Sidebar", "Sidebar Rule", "Navigation", "Note", "Note Rule" })
        window.transform.Find(child).gameObject.SetActive(!sidebarCollapsed);
      sidebarToggleLabel.text = sidebarCollapsed ? UiLocalization.Text("config.show_sidebar", "Show sidebar") : UiLocalization.Text("config.hide_sidebar", "Hide sidebar");
      Ugui.At(pageTitle, ContentX, 106, ContentWidth, 38);
      Ugui.At(pageBlurb, ContentX, 144, ContentWidth, 30);
      Ugui.At(window.transform.Find("Page Rule").GetComponent<RectTransform>(), ContentX, 183, ContentWidth, 1);
      // The scroller is 16 units wider than ContentWidth to leave room for the scrollbar gutter
      // set in ScrollArea.
      Ugui.At(scroll, ContentX, ScrollY, ContentWidth + 16, ScrollHeight);
    }


    private void Header() {
      Ugui.At(Ugui.Image(window.transform, "Iron seal", theme.HudRune, Palette.WithAlpha(Palette.Gold, 0.85f)), 36, 27, 44, 44);
      Ugui.At(Ugui.Text(window.transform, "Eyebrow", UiLocalization.Text("config.eyebrow", "valheim · mod configuration"), theme.Strong, 10, Palette.Muted, TextAlignmentOptions.MidlineLeft, 1.6f), 102, 12, 460, 20);
      Ugui.At(Ugui.Text(window.transform, "Title", "IRONBOUND", theme.Heading, 30, Palette.Bone, TextAlignmentOptions.MidlineLeft), 100, 27, 450, 38);
      Ugui.At(Ugui.Text(window.transform, "Byline", "by ZentaFen · charcoal, rune & iron", theme.Body, 10, Palette.Muted, TextAlignmentOptions.MidlineLeft), 102, 65, 450, 18);
      var close = Ugui.At(Ugui.Button(window.transform, "Close", theme.ConfigButton, theme.ConfigButtonHover, () => SetOpen(false)),
        874, 34, 130, 36);
      closeLabel = Ugui.Stretch(Ugui.Text(close.transform, "Label", UiLocalization.Text("config.close", "Close  ·  Esc"), theme.Strong, 12, Palette.Bone, TextAlignmentOptions.Center));
      Ugui.OnHover(close, hovered => closeLabel.color = hovered ? Palette.GoldBright : Palette.Bone);
      var versionBadge = Ugui.At(Ugui.Image(window.transform, "Version", theme.ConfigCard, Color.white), 778, 34, 84, 36);
      Ugui.Stretch(Ugui.Text(versionBadge.transform, "Label", "v" + version + "\nALPHA", theme.Strong, 10, Palette.Gold, TextAlignmentOptions.Center));
      // Collapsing or expanding the sidebar changes ContentX and RowWidth. Rows keep the widths
      // they were built with, so the current page is rebuilt after the relayout.
      var toggle = Ugui.At(Ugui.Button(window.transform, "Toggle sidebar", theme.ConfigButton, theme.ConfigButtonHover, () => {
        sidebarCollapsed = !sidebarCollapsed;
        LayoutPage();
        ShowPage(page);
      }), 662, 34, 104, 36);
      sidebarToggleLabel = Ugui.Stretch(Ugui.Text(toggle.transform, "Label", "Hide sidebar", theme.Strong, 12, Palette.Bone, TextAlignmentOptions.Midline));
      Ornament(window.transform, new Rect(24, 88, Width - 48, 2), Palette.WithAlpha(Palette.Gold, 0.85f));
    }

    /// <summary>
    /// Places a rule through Ornaments at the line's left edge and vertical centre, rounded to a
    /// whole unit, across its width.
    /// </summary>
    private void Ornament(Transform parent, Rect line, Color color) =>
      Ornaments.Rule(parent, theme, line.x, Mathf.Round(line.center.y), line.width);

    /// <summary>One vertical scrolling area with a 3px gold scrollbar on the
    /// right edge.</summary>
    private void ScrollArea() {
      scroll = Scroller("Scroll", new Rect(ContentX, ScrollY, ContentWidth + 16, ScrollHeight), 16);
      content = scroll.content;
    }

    /// <summary>
    /// Builds a vertical ScrollRect whose viewport is inset on the right by the gutter. The content
    /// is anchored to the top edge with a top pivot, so callers only set its height and it grows
    /// downward.
    /// </summary>
    private ScrollRect Scroller(string name, Rect area, float gutter) {
      var scrolling = Ugui.At(Ugui.Node(window.transform, name), area);
      var viewport = Ugui.Stretch(Ugui.Image(scrolling, "Viewport", null, Color.clear, true), 0, 0, gutter, 0).rectTransform;
      viewport.gameObject.AddComponent<RectMask2D>();
      var inner = Ugui.Node(viewport, "Content");
      inner.anchorMin = new Vector2(0, 1);
      inner.anchorMax = new Vector2(1, 1);
      inner.pivot = new Vector2(0, 1);
      inner.sizeDelta = Vector2.zero;

      // The scrollbar track is 3 units wide and pinned to the right edge for the full height.
      var track = Ugui.Image(scrolling, "Scrollbar", theme.White, Palette.Rule, true).rectTransform;
      track.anchorMin = new Vector2(1, 0);
      track.anchorMax = Vector2.one;
      track.pivot = new Vector2(1, 0.5f);
      track.sizeDelta = new Vector2(3, 0);
      var handle = Ugui.Stretch(Ugui.Image(Ugui.Stretch(Ugui.Node(track, "Sliding Area")), "Handle", theme.White, Palette.Gold, true), -1, 0, -1, 0);
      var bar = track.gameObject.AddComponent<Scrollbar>();
      bar.handleRect = handle.rectTransform;
      bar.targetGraphic = handle;
      bar.direction = Scrollbar.Direction.BottomToTop;
      bar.transition = Selectable.Transition.None;

      var scrollComponent = scrolling.gameObject.AddComponent<ScrollRect>();
      scrollComponent.viewport = viewport;
      scrollComponent.content = inner;
      scrollComponent.horizontal = false;
      // Clamped movement with no inertia stops the content at its ends and halts it when the wheel
      // stops.
      scrollComponent.movementType = ScrollRect.MovementType.Clamped;
      Ugui.WheelSpeed(scrollComponent);
      scrollComponent.inertia = false;
      scrollComponent.verticalScrollbar = bar;
        // AutoHide hides the scrollbar when the content fits in the viewport.
        scrollComponent.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
      return scrollComponent;
    }

    private void Footer() {
      helpMarker = Ugui.At(Ugui.Image(window.transform, "Help Marker", theme.Diamond, Palette.Faint), 36, Height - FooterHeight + 23, 10, 10);
      help = Ugui.At(Ugui.Text(window.transform, "Help", "", theme.Body, 11, Palette.Muted, TextAlignmentOptions.MidlineLeft), 58, Height - FooterHeight, 560, FooterHeight);
      // The page is read when the button is clicked, so the reset always targets the page shown at
      // that moment.
      var reset = Ugui.At(Ugui.Button(window.transform, "Restore Defaults", theme.ConfigButton, theme.ConfigButtonHover, () => RestoreDefaults(pages[page])),
        814, 634, 190, 36);
      var label = Ugui.Stretch(Ugui.Text(reset.transform, "Label", UiLocalization.Text("config.reset", "Restore defaults"), theme.Strong, 12, Palette.Bone, TextAlignmentOptions.Center));
      Ugui.OnHover(reset, hovered => label.color = hovered ? Palette.GoldBright : Palette.Bone);
      resetButton = reset.gameObject;
    }

    /// <summary>
    /// Footer text priority: capture prompt first, then the hovered row's description, then the
    /// default hint that names the current window key.
    /// </summary>
    private void UpdateFooter() {
      string shown = capturing != null ? UiLocalization.Text("config.capture", "Press the new key combination. Escape cancels.")
        : hoverHelp.Length > 0 ? hoverHelp
        : UiLocalization.Format("config.help", "{0} or Escape closes this window.  Hover a setting for details.", settings.WindowKey.Value);
      // Only assigns when the text changed, since this runs every frame while the window is open.
      if (help.text != shown) help.text = shown;
      helpMarker.color = capturing != null || hoverHelp.Length > 0 ? Palette.GoldBright : Palette.Faint;
    }

    /// <summary>
    /// Rebuilds the whole page. It clears capture, hover text, registered controls and old content,
    /// then redraws the nav and the page's rows, sizes the content and scrolls back to the top.
    /// </summary>
    private void ShowPage(int index) {
      page = index;
      // Opening a child page unfolds its parent in the sidebar so the active entry is visible.
      if (IsChild(pages[page])) collapsedSections.Remove(ParentOf(pages[page]));
      capturing = null;
      hoverHelp = "";
      controls.Clear();
      Ugui.Clear(content, null);
      Navigation();

      string name = pages[page];
      pageTitle.text = IsChild(name) ? Title(ParentOf(name)) + "  ·  " + Title(name) : Title(name);
      pageBlurb.text = Blurb(name);
      // The Overview mixes entries from several sections, so it offers no restore-defaults button.
      resetButton.SetActive(name != "Overview");

      // Both builders return the total height they laid out, and that height becomes the scroll
      // content height.
      float height = name == "Overview" ? Overview() : Section(name);
      content.sizeDelta = new Vector2(0, height);
      content.anchoredPosition = Vector2.zero;
      // Refreshing here fills stat cards, key pills and status text, which start empty, on the
      // first frame.
      controls.Refresh();
    }

    /// <summary>The sidebar nav, rebuilt on every page change so the active
    /// marker follows.</summary>
    private void Navigation() {
      Ugui.Clear(nav, null);
      Ugui.At(Ugui.Text(nav, "Label", UiLocalization.Text("config.sections", "sections"), theme.Section, 13, Palette.Muted, TextAlignmentOptions.MidlineLeft), 28, 16, 200, 24);
      float y = 48;
      int index = 0;
      string current = pages[page];
      // Top-level items are numbered 01, 02 and so on, with Overview as 01. Child items are
      // skipped while their parent is folded and get no number.
      for (int i = 0; i < pages.Count; i++) {
        if (IsChild(pages[i])) {
          // The last child of a group, either at the end of the list or followed by a top-level
          // page, gets a shorter branch stem.
          if (!collapsedSections.Contains(ParentOf(pages[i]))) y = SubItem(i, y, i == page, i + 1 >= pages.Count || !IsChild(pages[i + 1]));
          continue;
        }
        index++;
        bool active = i == page;
        // A top-level item whose child page is open shows a gold index and brighter idle text.
        bool ancestor = IsChild(current) && ParentOf(current) == pages[i];
        var row = new Rect(12, y, SidebarWidth - 24, 38);
        var background = Ugui.At(Ugui.Image(nav, "Item Background", theme.White, active ? Palette.ConfigHover : Color.clear), row);
        if (active) {
          Ugui.At(Ugui.Image(nav, "Active Bar", theme.White, Palette.GoldBright), row.x, row.y, 3, row.height);
          Ugui.At(Ugui.Image(nav, "Active Rule", theme.White, Palette.GoldDim), row.x + 3, row.yMax - 1, row.width - 3, 1);
          Ugui.At(Ugui.Image(nav, "Active Marker", theme.Diamond, Palette.Gold), row.x + 6, row.center.y - 4, 8, 8);
        }
        Ugui.At(Ugui.Text(nav, "Index", index.ToString("00"), theme.Strong, 10, active || ancestor ? Palette.Gold : Palette.Faint, TextAlignmentOptions.MidlineLeft), row.x + 18, row.y, 30, row.height);
        var idle = ancestor ? Palette.Bone : Palette.Muted;
        var label = Ugui.At(Ugui.Text(nav, "Title", Title(pages[i]), theme.Strong, 13, active ? Palette.Bone : idle, TextAlignmentOptions.MidlineLeft), row.x + 52, row.y, row.width - 94, row.height);
        int target = i;
        // The click area stops 34 units short of the right edge, leaving that strip to the fold
        // toggle. Clicking the active item only unfolds it and redraws the nav.
        var item = Ugui.At(Ugui.HitArea(nav, "Item", () => {
          collapsedSections.Remove(pages[target]);
          if (target != page) ShowPage(target); else Navigation();
        }), row.x, row.y, row.width - 34, row.height);
        string section = pages[i];
        if (pages.Any(candidate => IsChild(candidate) && ParentOf(candidate) == section)) {
          Ugui.Stretch(Ugui.Text(Ugui.At(Ugui.HitArea(nav, "Toggle " + section, () => {
            // HashSet.Add returns false when the section is already folded, so one click toggles
            // the state either way.
            if (!collapsedSections.Add(section)) collapsedSections.Remove(section);
            Navigation();
          }), row.xMax - 32, row.y + 4, 28, 30).transform, "State", collapsedSections.Contains(section) ? "+" : "-", theme.Strong, 14, Palette.Bone, TextAlignmentOptions.Midline));
        }
        // The active item keeps its highlight, so only inactive items react to hover.
        if (!active) {
          Ugui.OnHover(item, hovered => {
            background.color = hovered ? Palette.ConfigRow : Color.clear;
            label.color = hovered ? Palette.Bone : idle;
          });
        }
        y += 42;
      }
      // Height is the last row's bottom plus 8 units of padding, so the nav scroller knows how far
      // it can scroll.
      nav.sizeDelta = new Vector2(0, y + 8);
    }

    /// <summary>
    /// Draws one indented child entry with a tree branch and returns the y for the next row, 34
    /// units lower.
    /// </summary>
    private float SubItem(int index, float y, bool active, bool last) {
      var row = new Rect(52, y - 4, 184, 30);
      var background = Ugui.At(Ugui.Image(nav, "Sub Background", theme.White, active ? Palette.ConfigHover : Color.clear), row);
      // A full stem of 34 units reaches the next child. The last child's stem is 16 units long and
      // stops near its own tick.
      Ugui.At(Ugui.Image(nav, "Branch Stem", theme.White, Palette.Rule), 39, y - 4, 1, last ? 16 : 34);
      var branch = Ugui.At(Ugui.Image(nav, "Branch Tick", theme.White, active ? Palette.Gold : Palette.Rule), 40, y + 14, 12, 1);
      if (active) {
        Ugui.At(Ugui.Image(nav, "Active Bar", theme.White, Palette.GoldBright), row.x, row.y, 2, row.height);
        Ugui.At(Ugui.Image(nav, "Active Marker", theme.Diamond, Palette.Gold), row.xMax - 20, row.center.y - 3, 6, 6);
      }
      var marker = Ugui.At(Ugui.Image(nav, "Sub Marker", theme.Diamond, active ? Palette.Gold : Palette.Faint), row.x + 12, row.center.y - 3, 6, 6);
      var label = Ugui.At(Ugui.Text(nav, "Sub Title", Title(pages[index]), theme.Strong, 11, active ? Palette.Bone : Palette.Muted, TextAlignmentOptions.MidlineLeft), row.x + 28, row.y, row.width - 52, row.height);
      int target = index;
      var item = Ugui.At(Ugui.HitArea(nav, "Sub Item", () => {
        if (target != page) ShowPage(target);
      }), row);
      if (!active) Ugui.OnHover(item, hovered => {
        background.color = hovered ? Palette.ConfigRow : Color.clear;
        label.color = hovered ? Palette.Bone : Palette.Muted;
        marker.color = hovered ? Palette.GoldDim : Palette.Faint;
        branch.color = hovered ? Palette.GoldDim : Palette.Rule;
      });
      return y + 34;
    }

    /// <summary>A command row under the section's settings.</summary>
    internal void AddAction(string section, string label, string description, Action run) {
      // Creates the section's list on first use. Actions are read when a page is built, so actions
      // added later appear the next time that page is shown.
      if (!actions.TryGetValue(section, out var list)) actions[section] = list = new List<(string, string, Action)>();
      list.Add((label, description, run));
    }

    /// <summary>Live state at the top of a section.</summary>
    internal void AddStatus(string section, Func<string> text) => status[section] = text;

    /// <summary>
    /// Appends one card per registered action starting at y and returns the y below the last card.
    /// It returns y unchanged when the section has none.
    /// </summary>
    private float ActionRows(string section, float y) {
      if (!actions.TryGetValue(section, out var rows)) return y;
      foreach (var (label, description, run) in rows) {
        var row = Ugui.At(Ugui.Image(content, "Action " + label, theme.ConfigCard, Color.white, true), 0, y, RowWidth, RowHeight);
        Ugui.OnHover(row, hovered => {
          row.sprite = hovered ? theme.ConfigCardHover : theme.ConfigCard;
          // On exit the help is cleared only if it still shows this row's text, so a neighbour's
          // hover that arrived first is not wiped.
          hoverHelp = hovered ? description : hoverHelp == description ? "" : hoverHelp;
        });
        // Leaves room for the 300-unit control and margins. At a RowWidth of 720 the label column
        // is 356 units wide.
        float label_width = RowWidth - ControlWidth - 64;
        Ugui.At(Ugui.Text(row.transform, "Label", label, theme.Strong, 13, Palette.Bone, TextAlignmentOptions.MidlineLeft), 18, 7, label_width, 22);
        Ugui.At(Ugui.Text(row.transform, "Description", description, theme.Body, 11, Palette.Muted, TextAlignmentOptions.TopLeft, 0, true), 18, 31, label_width, 32);
        var button = Ugui.At(Ugui.Button(row.transform, "Run", theme.ConfigButton, theme.ConfigButtonHover, run),
          RowWidth - ControlWidth - 22, 18, ControlWidth, 34);
        Ugui.Stretch(Ugui.Text(button.transform, "Label", label, theme.Strong, 12, Palette.Bone, TextAlignmentOptions.Center));
        y += RowHeight + RowGap;
      }
      return y;
    }

    // ------------------------------------------------------------ sections
    private float Section(string section) {
      // A child page with no settings falls through and shows only its status and action rows.
      if (!IsChild(section) && Entries(section).Count == 0) {
        // A parent page with no settings of its own is its children's folder.
        float y = 0;
        for (int i = 0; i < pages.Count; i++) {
          if (!IsChild(pages[i]) || ParentOf(pages[i]) != section) continue;
          int target = i;
          string child = pages[i];
          // Folder cards are 68 units tall but advance by the usual 78, matching the spacing of
          // settings rows.
          var row = Ugui.At(Ugui.Button(content, child, theme.ConfigCard, theme.ConfigCardHover, () => ShowPage(target)), 0, y, RowWidth, 68);
          Ugui.At(Ugui.Text(row.transform, "Title", Title(child), theme.Strong, 13, Palette.Bone, TextAlignmentOptions.MidlineLeft), 18, 8, RowWidth - 36, 24);
          Ugui.At(Ugui.Text(row.transform, "Description", Blurb(child), theme.Body, 10, Palette.Muted, TextAlignmentOptions.MidlineLeft), 18, 34, RowWidth - 36, 24);
          y += RowHeight + RowGap;
        }
        return y;
      }
      float offset = 0;
      // A registered status reader adds a 48-unit line at the top, pushes rows down by 56 and is
      // re-read on each refresh.
      if (status.TryGetValue(section, out var readStatus)) {
        var label = Ugui.At(Ugui.Text(content, "Current status", readStatus(), theme.Body, 13, Palette.Bone, TextAlignmentOptions.MidlineLeft), 18, 0, RowWidth - 36, 48);
        // The label is checked first because the refresher can outlive the destroyed text object
        // until the controls are cleared.
        controls.Refreshers.Add(() => { if (label) label.text = readStatus(); });
        offset = 56;
      }
      foreach (var entry in Entries(section)) {
        var row = Ugui.At(Ugui.Image(content, "Row " + entry.Definition.Key, theme.ConfigCard, Color.white, true), 0, offset, RowWidth, RowHeight);
        var accent = Ugui.At(Ugui.Image(row.transform, "Hover Accent", theme.White, Palette.GoldBright), 0, 14, 2, 42);
        accent.enabled = false;
        string description = SettingDescription(entry);
        Ugui.OnHover(row, hovered => {
          row.sprite = hovered ? theme.ConfigCardHover : theme.ConfigCard;
          accent.enabled = hovered;
          hoverHelp = hovered ? description : hoverHelp == description ? "" : hoverHelp;
        });
        float label_width = RowWidth - ControlWidth - 64;
        // The Range entry of the nearby-chests section gets its own localized title in place of
        // the generic one.
        string display = entry.Definition.Key == "Range" && section == "QualityOfLife.NearbyChests"
          ? UiLocalization.Text("config.server_range", "Server Maximum Range") : SettingTitle(entry);
        Ugui.At(Ugui.Text(row.transform, "Label", display, theme.Strong, 13, Palette.Bone, TextAlignmentOptions.MidlineLeft), 18, 7, label_width, 22);
        Ugui.At(Ugui.Text(row.transform, "Description", description, theme.Body, 11, Palette.Muted, TextAlignmentOptions.TopLeft, 0, true), 18, 31, label_width, 32);
        // The control sits 22 units from the row's right edge and 18 units down, sized 300 by 34.
        Control(entry, row.transform, new Rect(RowWidth - ControlWidth - 22, 18, ControlWidth, 34));
        offset += RowHeight + RowGap;
      }
      return ActionRows(section, offset);
    }

    /// <summary>Greys out settings the server controls, with a note saying
    /// so.</summary>
    private void Control(ConfigEntryBase entry, Transform parent, Rect r) {
      // Controls live under their own node so that one CanvasGroup can dim and block the whole
      // control without touching the row's labels.
      var holder = Ugui.Stretch(Ugui.Node(parent, "Control"));
      controls.Add(entry, holder, r);
      var group = holder.gameObject.AddComponent<CanvasGroup>();
      var note = Ugui.At(Ugui.Text(parent, "Server Note", UiLocalization.Text("config.server_note", "set by server"), theme.Subtle, 10, Palette.Gold, TextAlignmentOptions.MidlineRight), r.x, r.y - 18, r.width, 16);
      // Re-evaluated on every refresh, so a setting locks or unlocks as server control changes
      // while the page is open. Locked controls show at 40% opacity and ignore input.
      void Apply() {
        bool locked = ServerConfig.Instance?.Controlled(entry) == true;
        group.alpha = locked ? 0.4f : 1;
        group.interactable = group.blocksRaycasts = !locked;
        note.enabled = locked;
      }
      Apply();
      controls.Refreshers.Add(Apply);
    }

    // ------------------------------------------------------------ overview
    private float Overview() {
      // Four stat cards share the row with three 14-unit gaps. At a RowWidth of 720 each card is
      // 169.5 units wide.
      float card = (RowWidth - 42f) / 4;
      // Either lookup may return null when the entry is missing, and the cards and quick settings
      // below allow for that.
      var chests = Find<bool>("QualityOfLife.NearbyChests", "Enabled");
      var range = Find<float>("QualityOfLife.NearbyChests", "PersonalRange");

      Stat(0, card, "HUD", Palette.Alert, () => {
        bool ours = settings.Hud.Value == HudStyle.Ironbound;
        return (ours ? "Ironbound" : UiLocalization.Text("enum.Vanilla", "Vanilla"), ours ? UiLocalization.Text("config.hud_active", "Custom HUD active") : UiLocalization.Text("config.hud_optin", "Opt in below or on the HUD page"));
      });
      Stat(card + 14, card, Title("QualityOfLife.NearbyChests"), Palette.Gold,
        () => (chests?.Value == true ? UiLocalization.Text("config.on", "On") : UiLocalization.Text("config.off", "Off"),
               range != null ? UiLocalization.Format("config.range", "Range {0:0} m", RangeLimit.Display(range)) : ""));
      Stat((card + 14) * 2, card, UiLocalization.Text("config.in_range", "In Range"), Palette.Eitr,
        () => (chestsInRange(), UiLocalization.Text("config.available_chests", "Chests you can use now")));
      Stat((card + 14) * 3, card, UiLocalization.Text("config.build", "Build"), Palette.Ember,
        () => {
          string mine = "v" + version;
          string theirs = ServerConfig.Instance?.RemoteVersion;
          // Shows the server's version only when it is known and differs from the local one.
          return (mine, theirs != null && theirs != version ? UiLocalization.Format("config.server_version", "Server v{0}", theirs) : UiLocalization.Text("config.reload_help", "F6 reloads code in development"));
        });

      float tableTop = 138;
      var quickSettings = new List<ConfigEntryBase>
        { settings.Hud, chests, range }.Where(e => e != null).ToList();
      // Every keyboard shortcut entry in the config is listed on the controls card, whatever its
      // section.
      var shortcuts = config.Select(kv => kv.Value).OfType<ConfigEntry<KeyboardShortcut>>().ToList();
      // The left card takes 60% of the space after the 14-unit gap. At 720 that gives 424 and 282
      // units.
      float left = Mathf.Round((RowWidth - 14) * 0.60f);
      float right = RowWidth - 14 - left;
      float leftHeight = 54 + quickSettings.Count * 56;
      // The extra row is the fixed reload line placed before the shortcuts.
      float rightHeight = 54 + (shortcuts.Count + 1) * 40;

      var settingsCard = Ugui.At(Ugui.Image(content, "Quick Settings", theme.ConfigCard, Color.white), 0, tableTop, left, leftHeight);
      CardTitle(settingsCard.transform, UiLocalization.Text("config.quick", "quick settings"));
      float rowY = 52;
      foreach (var entry in quickSettings) {
        // A divider is drawn above every row except the first.
        if (rowY > 52) Ugui.At(Ugui.Image(settingsCard.transform, "Rule", theme.White, Palette.WithAlpha(Palette.Rule, 0.6f)), 20, rowY - 4, left - 40, 1);
        var row = Ugui.At(Ugui.Image(settingsCard.transform, "Row", null, Color.clear, true), 20, rowY, left - 40, 48).rectTransform;
        string description = SettingDescription(entry);
        Ugui.OnHover(row, hovered => hoverHelp = hovered ? description : hoverHelp == description ? "" : hoverHelp);
        Ugui.At(Ugui.Text(row, "Label", Title(entry.Definition.Section) + "  ·  " + SettingTitle(entry), theme.Strong, 13, Palette.Bone, TextAlignmentOptions.MidlineLeft), 0, 0, left - ControlWidth, 48);
        // Quick setting controls are 250 units wide, narrower than on section pages, to fit the
        // smaller card.
        Control(entry, row, new Rect(left - 40 - 250, 7, 250, 34));
        rowY += 56;
      }
      var controlsCard = Ugui.At(Ugui.Image(content, "Controls", theme.ConfigCard, Color.white), left + 14, tableTop, right, rightHeight);
      CardTitle(controlsCard.transform, UiLocalization.Text("config.controls", "controls"));
      KeyLine(controlsCard.transform, 52, right, UiLocalization.Text("config.reload", "Reload code"), () => "F6");
      float keyY = 52;
      foreach (var key in shortcuts) {
        keyY += 40;
        // A shortcut named just "Key" strips to nothing, so its row takes its section's title.
        string label = ConfigControls.Pretty(key.Definition.Key.Replace("Key", ""));
        KeyLine(controlsCard.transform, keyY, right, label.Length > 0 ? label : Title(key.Definition.Section), () => key.Value.ToString());
      }
      // The content height is the taller of the two cards below the stat row, plus 8 units.
      return tableTop + Mathf.Max(leftHeight, rightHeight) + 8;
    }

    /// <summary>
    /// Value and caption start empty and are filled only by the refresher registered here, which
    /// runs on every controls refresh.
    /// </summary>
    private void Stat(float x, float width, string label, Color accent, Func<(string Value, string Caption)> read) {
      var card = Ugui.At(Ugui.Image(content, "Stat " + label, theme.ConfigCard, Color.white), x, 0, width, 118);
      Ugui.At(Ugui.Image(card.transform, "Accent", theme.White, accent), 18, 18, 24, 2);
      Ugui.At(Ugui.Text(card.transform, "Label", label.ToLowerInvariant(), theme.Section, 13, Palette.Muted, TextAlignmentOptions.MidlineLeft), 18, 22, width - 36, 24);
      var value = Ugui.At(Ugui.Text(card.transform, "Value", "", theme.Display, 24, Palette.Bone, TextAlignmentOptions.MidlineLeft), 18, 42, width - 36, 48);
      var caption = Ugui.At(Ugui.Text(card.transform, "Caption", "", theme.Body, 11, Palette.Muted, TextAlignmentOptions.MidlineLeft), 18, 86, width - 36, 20);
      controls.Refreshers.Add(() => {
        var (v, c) = read();
        if (value.text != v) value.text = v;
        if (caption.text != c) caption.text = c;
      });
    }


    private void CardTitle(Transform card, string title) {
      Ugui.At(Ugui.Image(card, "Marker", theme.Diamond, Palette.Gold), 20, 22, 8, 8);
      Ugui.At(Ugui.Text(card, "Title", title, theme.Section, 14, Palette.Muted, TextAlignmentOptions.MidlineLeft), 36, 12, 400, 26);
    }

    private void KeyLine(Transform card, float y, float width, string action, Func<string> key) {
      Ugui.At(Ugui.Text(card, "Action", action, theme.Strong, 13, Palette.Bone, TextAlignmentOptions.MidlineLeft), 20, y, width - 150, 34);
      var pill = Ugui.At(Ugui.Image(card, "Key", theme.ConfigCardHover, Color.white), width - 20 - 100, y + 3, 100, 28);
      var label = Ugui.Stretch(Ugui.Text(pill.transform, "Label", "", theme.Strong, 11, Palette.Bone, TextAlignmentOptions.Center));
      // The key text is re-read on each refresh, so a rebound shortcut shows up without rebuilding
      // the page.
      controls.Refreshers.Add(() => label.text = key());
    }
    // ------------------------------------------------------ key capture
    private void CaptureKey() {
      // Does nothing until some key goes down, so a capture waits across frames.
      if (!Input.anyKeyDown) return;
      if (Input.GetKeyDown(KeyCode.Escape)) {
        Capturing = null;
        return;
      }
      // Scans every KeyCode for the one pressed this frame. Clicks with the three main mouse
      // buttons are ignored so they never become a binding.
      foreach (KeyCode key in Enum.GetValues(typeof(KeyCode))) {
        if (key is KeyCode.None or KeyCode.Mouse0 or KeyCode.Mouse1 or KeyCode.Mouse2)
          continue;
        // Modifiers alone never end a capture. They are only collected as held keys when a
        // non-modifier goes down.
        if (!IsModifier(key) && Input.GetKeyDown(key)) {
          var modifiers = new List<KeyCode>();
          // Right-hand Control, Shift and Alt are stored as their left-hand codes, so either side
          // triggers the saved shortcut.
          if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) modifiers.Add(KeyCode.LeftControl);
          if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) modifiers.Add(KeyCode.LeftShift);
          if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) modifiers.Add(KeyCode.LeftAlt);
          // Read the entry before the capture ends, and skip the write when
          // the server owns the setting.
          var entry = capturing;
          Capturing = null;
          if (CanEdit(entry))
            entry.BoxedValue = new KeyboardShortcut(key, modifiers.ToArray());
          return;
        }
      }
    }

    /// <summary>
    /// Covers the contiguous KeyCode range from RightShift through LeftCommand, which includes
    /// Shift, Control, Alt and Command on both sides.
    /// </summary>
    private static bool IsModifier(KeyCode key) => key is >= KeyCode.RightShift and <= KeyCode.LeftCommand;

    /// <summary>
    /// Resets every visible entry of the section to its default, skipping entries the server
    /// controls. The selection is cleared so a focused control shows the new value after the
    /// refresh.
    /// </summary>
    private void RestoreDefaults(string section) {
      foreach (var entry in Entries(section)) {
        if (CanEdit(entry)) entry.BoxedValue = entry.DefaultValue;
      }
      if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
      controls.Refresh();
    }

    // ------------------------------------------------------------ lookups
    private List<ConfigEntryBase> Entries(string section) => config
      .Where(kv => kv.Key.Section == section && ConfigSchema.Visible(kv.Key.Section, kv.Key.Key))
      .Select(kv => kv.Value).ToList();

    /// <summary>
    /// Returns null when the typed lookup fails, and callers treat null as "no such setting".
    /// </summary>
    private ConfigEntry<T> Find<T>(string section, string key) =>
      config.TryGetEntry<T>(section, key, out var entry) ? entry : null;

    // ------------------------------------------------------------ tables
    private static readonly Dictionary<string, (string, string)> Sections = new() {
      ["Overview"] = ("Overview", "Status of Ironbound in this session, with the settings you will change most."),
      ["HUD.Window"] = ("Window", "The key that opens this window, and the size of Ironbound panels."),
      ["HUD"] = ("HUD", "Keep Valheim's HUD or switch to the Ironbound HUD. Each part has its own page below."),
      ["HUD.ChestPreview"] = ("Chest Preview", "A compact view of accessible chest contents under your crosshair. Position and size are personal settings."),
      ["HUD.Hotbar"] = ("Hotbar", "An eight-slot Ironbound action bar. Adjust its scale, position, slot spacing and panel padding; vanilla HUD keeps Valheim's original hotbar."),
      ["QualityOfLife.Plants"] = ("Plants", "Plant health, harvest readiness and estimated growth time in the hover text, with either HUD style."),
      ["HUD.WeaponDial"] = ("Weapon Dial", "Hold a key, aim at a weapon or tool with the mouse, let go to take it in hand."),
      ["HUD.Vitals"] = ("Vitals", "Health, stamina, eitr and food: what the cluster shows and where it sits."),
      ["HUD.Keys"] = ("Key Hints", "The context key guide for building, combat, inventory and fishing: whether it is shown and where it sits."),
      ["HUD.Notifications"] = ("Notifications", "Separate pickup text above vitals, recipe milestones beside the minimap, and general messages."),
      ["HUD.Compass"] = ("Compass", "The heading strip at the top centre of the screen."),
      ["HUD.Minimap"] = ("Minimap", "Day and clock above the minimap; current weather and the next one below it."),
      ["HUD.Status"] = ("Status Effects", "Original status icons: passive equipment and ongoing buffs near your name, harmful effects below the compass."),
      ["HUD.Inventory"] = ("Inventory", "The Ironbound inventory grid and item card, or Valheim's own."),
      ["QualityOfLife.Provisions"] = ("Provisions", "The provision slots in the HUD, and the keys that eat or drink from them."),
      ["HUD.Crafting"] = ("Crafting", "The crafting panel: Ironbound style with search and category filters, or Valheim's."),
      ["HUD.Compendium"] = ("Compendium", "Valheim's texts dialog as a Ironbound screen: chapters, entries and an art panel."),
      ["HUD.Skills"] = ("Skills", "Valheim's skills dialog as a Ironbound screen: every skill, its level, progress and bonus."),
      ["HUD.Trophies"] = ("Trophies", "Valheim's trophy wall as a Ironbound screen: every trophy, the ones you have taken lit."),
      ["HUD.Achievements"] = ("Achievements", "Valheim's achievements as a Ironbound screen: every badge, the chosen one's conditions."),
      ["QualityOfLife.InventorySort"] = ("Sort", "How the Sort buttons lay out your inventory: by name, by type or by weight."),
      ["QualityOfLife.Delete"] = ("Delete", "Destroy the item held on the cursor with the inventory's Delete button."),
      ["QualityOfLife.Mounts"] = ("Mount companion", "Bind one saddled, tamed mount. Whistle outdoors to summon it when both of you are out of combat. Requires Ironbound on the server."),
      ["QualityOfLife.NearbyChests"] = ("Nearby Chests", "Craft, build, supply stations, stack items and search nearby chests with one shared range."),
      ["Gameplay"] = ("Gameplay", "Equipment rules, balance modifiers and server authority."),
      ["QualityOfLife"] = ("Quality Of Life", "Convenience features for storage, inventory, crafting and interaction."),
      ["Gameplay.Equipment"] = ("Equipment", "Character slots and additional utility equipment."),
      ["QualityOfLife.DeathRecovery"] = ("Death Recovery", "Restore worn equipment when reclaiming your tombstone."),
      ["QualityOfLife.Crafting"] = ("Crafting Filters", "Search and filter the vanilla crafting list."),
      ["QualityOfLife.WeaponDial"] = ("Weapon Dial", "Enable the radial selector and choose its activation key."),
      ["HUD.Provisions"] = ("Provision Bar", "Show provision slots on the HUD."),
      ["HUD.Character"] = ("Character", "Character identity, food and visible companions."),
      ["HUD.Power"] = ("Forsaken Power", "Placement and appearance of the power seal."),
      ["HUD.SkillToast"] = ("Skill Notifications", "Placement of skill improvement notifications."),
      ["Gameplay.ForsakenPowers"] = ("Forsaken Powers", "How long powers last and how soon you can activate them again. Changes apply on the next activation."),
      ["Gameplay.Harvesting"] = ("Harvesting", "Multiply plant and honey harvests. Normal pickup and inventory limits still apply."),
      ["Gameplay.Death"] = ("Death Penalty", "Adjust normal skill loss on death: negative values reduce it; -100 removes it."),
      ["Gameplay.Skills"] = ("Skill Experience", "Adjust XP earned by all skills. Positive percentages increase gain; negative percentages reduce it."),
      ["Gameplay.ResourceCosts"] = ("Stamina & Eitr", "Separate percentage modifiers for running, attacks, jumps and weapon eitr costs."),
      ["Gameplay.Sailing"] = ("Sailing", "Forward and reverse propulsion, rudder response, steering strength and water-impact damage."),
      ["Gameplay.Ballista"] = ("Ballista", "Player targeting, ammunition, firing rate, rotation, detection range and bolt behavior."),
      ["Gameplay.Smelter"] = ("Smelter", "Coal capacity, ore queue and production speed."),
      ["Gameplay.BlastFurnace"] = ("Blast Furnace", "Coal capacity, ore queue and production speed."),
      ["Gameplay.CharcoalKiln"] = ("Charcoal Kiln", "Wood queue and charcoal production speed."),
      ["Gameplay.Windmill"] = ("Windmill", "Barley queue and milling speed. Wind still affects output."),
      ["Gameplay.SpinningWheel"] = ("Spinning Wheel", "Flax queue and spinning speed."),
      ["Gameplay.EitrRefinery"] = ("Eitr Refinery", "Fuel capacity, input queue and refining speed."),
      ["Gameplay.SapExtractor"] = ("Sap Extractor", "Sap storage and extraction speed. The root must still have sap."),
      ["Gameplay.Beehive"] = ("Beehive", "Honey storage and production speed. Harvest yield is controlled separately."),
      ["Gameplay.Fermenter"] = ("Fermenter", "Fermentation speed. One batch at a time, with the normal yield."),
      ["Gameplay.Oven"] = ("Oven", "Fuel capacity and cooking speed for fueled cooking stations."),
      ["Gameplay.CookingStations"] = ("Cooking Stations", "Cooking speed for fire-heated cooking stations. Faster cooking also means faster burning."),
      ["Gameplay.Server"] = ("Server", "When you host or run a server: whether players who join play with your gameplay settings."),
      ["HUD.Development"] = ("Development", "Tools for testing live changes while the game runs."),
    };

    /// <summary>
    /// Falls back to a prettified last segment for sections missing from the table. For example,
    /// "HUD.FooBar" uses Pretty("FooBar").
    /// </summary>
    private static string Title(string section) =>
      UiLocalization.Text("section." + section + ".title",
        Sections.TryGetValue(section, out var p) ? p.Item1
        : ConfigControls.Pretty(section.Substring(section.LastIndexOf('.') + 1)));

    /// <summary>
    /// Sections missing from the table get an empty blurb unless a localized one exists.
    /// </summary>
    private static string Blurb(string section) =>
      UiLocalization.Text("section." + section + ".blurb", Sections.TryGetValue(section, out var p) ? p.Item2 : "");

    /// <summary>
    /// Per-setting texts are looked up as "setting.&lt;section&gt;.&lt;key&gt;.title" or
    /// ".description". They fall back to the prettified key and to the entry's own description,
    /// which is empty when there is none.
    /// </summary>
    private static string SettingTitle(ConfigEntryBase entry) =>
      UiLocalization.Text("setting." + entry.Definition.Section + "." + entry.Definition.Key + ".title", ConfigControls.Pretty(entry.Definition.Key));

    private static string SettingDescription(ConfigEntryBase entry) =>
      UiLocalization.Text("setting." + entry.Definition.Section + "." + entry.Definition.Key + ".description", entry.Description?.Description ?? "");
  }
}
