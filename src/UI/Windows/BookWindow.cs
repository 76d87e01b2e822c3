/*
 * Lays a custom full-screen window over a native inventory dialog and keeps it in step with that
 * dialog. The owner calls Tick repeatedly. Tick closes the overlay when the inventory GUI, the
 * dialog, the local player or Wanted is missing. When the dialog component changes it closes and
 * reopens. Otherwise it refreshes opacity and scale. Open hides the native dialog through a
 * CanvasGroup, then builds the chrome and calls the derived Build last. Close undoes both halves
 * and calls Closed only when a canvas actually existed.
 */
namespace Ironbound.UI.Windows;

internal abstract class BookWindow : System.IDisposable
{
    /// <summary>
    /// The order of these values does not set the button order; Tabs lists Skills, Trophies,
    /// Compendium, Achievements.
    /// </summary>
    protected enum Tab : int { Skills, Compendium, Trophies, Achievements, }

    /// <summary>
    /// Window size in canvas reference units; Tick scales the window down from these when the
    /// canvas is smaller.
    /// </summary>
    protected const float Width = 1560f;
    protected const float Height = 880f;
    protected const float Left = 64f;
    protected const float Top = 140f;
    protected readonly Ironbound.Configuration.InterfaceSettings settings;
    protected readonly Theme theme;
    /// <summary>
    /// Open captures the hidden group's original alpha and raycast blocking, and Close restores
    /// them. ownsHidden marks a group that Open added itself, so Close destroys only that one.
    /// </summary>
    private UnityEngine.GameObject canvas;
    private UnityEngine.CanvasGroup hidden;
    private bool ownsHidden, hiddenBlocks;
    private float hiddenAlpha;
    private UnityEngine.UI.Image background;
    /// <summary>
    /// The native dialog currently covered; Tick compares it each call to detect a switch to
    /// another dialog.
    /// </summary>
    private UnityEngine.Component dialog;
    protected UnityEngine.RectTransform window;
    protected UnityEngine.UI.Image glyph;

    protected abstract string Name { get; }
    protected abstract Tab Selected { get; }
    protected abstract bool Wanted { get; }
    protected abstract UnityEngine.Component Dialog(InventoryGui gui);
    protected abstract void CloseDialog();
    protected abstract void Build(InventoryGui gui);
    protected BookWindow(Ironbound.Configuration.InterfaceSettings settings, Theme theme) { this.settings = settings; this.theme = theme; }
    protected virtual void Refresh() {}
    protected virtual void Closed() {}

    internal void Tick()
    {
        InventoryGui gui = InventoryGui.instance;
        // Dialog is asked only when the inventory GUI exists; an empty result becomes null so the
        // checks below treat it as absent.
        UnityEngine.Component next = gui && Dialog(gui) is { } component ? component : null;
        // Any failing condition closes the overlay; Close is harmless when nothing is open.
        if (!Wanted || !next || !next.gameObject.activeInHierarchy || !Player.m_localPlayer)
        { Close(); return; }
        // A canvas destroyed from elsewhere reads as null under Unity's comparison, which also
        // triggers a rebuild.
        if (dialog != next || !canvas) { Close(); dialog = next; Open(gui, next); }
        // Reapplied every tick so a change to the opacity setting shows without reopening.
        background!.color = Palette.Hex(0x0C0F11, settings.InventoryOpacity.Value);
        UnityEngine.Rect bounds = ((UnityEngine.RectTransform)canvas!.transform).rect;
        // With height matched, the canvas is 1080 units high and its width follows the aspect
        // ratio. At 16:9 the width is 1920: (1920-48)/1560 = 1.2 and (1080-48)/880 ≈ 1.17, so the
        // scale stays 1. At 4:3 the width is 1440, (1440-48)/1560 ≈ 0.89, and the window shrinks
        // to fit with a 24-unit margin. The guard keeps the scale positive.
        if (bounds.width > 48f && bounds.height > 48f)
            window!.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Min(1f, UnityEngine.Mathf.Min((bounds.width - 48f) / Width, (bounds.height - 48f) / Height));
        Refresh();
    }

    public virtual void Dispose() => Close();
    private void Close()
    {
        if (hidden) { hidden!.alpha = hiddenAlpha; hidden.blocksRaycasts = hiddenBlocks; if (ownsHidden) UnityEngine.Object.Destroy(hidden); }
        hidden = null; ownsHidden = false;
        // Captured before the fields are cleared, so Closed fires once per real close and not on
        // each Tick that finds nothing open.
        bool was = canvas;
        if (canvas)
        {
            // Destroy takes effect at the end of the frame, so the canvas is deactivated at once
            // and its click handlers are dropped first.
            foreach (UnityEngine.UI.Button button in canvas.GetComponentsInChildren<UnityEngine.UI.Button>(true)) button.onClick.RemoveAllListeners();
            canvas.SetActive(false); UnityEngine.Object.Destroy(canvas);
        }
        canvas = null; window = null; background = null; glyph = null; dialog = null;
        if (was) Closed();
    }

    private void Open(InventoryGui gui, UnityEngine.Component vanilla)
    {
        // An existing CanvasGroup is reused and later restored; a missing one is added and later
        // removed.
        ownsHidden = !vanilla.TryGetComponent(out UnityEngine.CanvasGroup group);
        if (ownsHidden) group = vanilla.gameObject.AddComponent<UnityEngine.CanvasGroup>();
        hidden = group; hiddenAlpha = group.alpha; hiddenBlocks = group.blocksRaycasts;
        // The native window stays alive underneath, but its invisible buttons must not be clickable.
        group.alpha = 0; group.blocksRaycasts = false;
        // Layer 5 is Unity's built-in UI layer.
        canvas = new UnityEngine.GameObject("Ironbound " + Name, typeof(UnityEngine.RectTransform)) { layer = 5 };
        UnityEngine.Canvas c = canvas.AddComponent<UnityEngine.Canvas>();
        // An overlay canvas with a high sorting order draws above overlay canvases with lower
        // order.
        c.renderMode = UnityEngine.RenderMode.ScreenSpaceOverlay; c.sortingOrder = 29000;
        UnityEngine.UI.CanvasScaler scaler = canvas.AddComponent<UnityEngine.UI.CanvasScaler>();
        // Matching height fully keeps vertical sizes fixed at any aspect ratio; only the usable
        // width changes.
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new(1920, 1080); scaler.matchWidthOrHeight = 1;
        canvas.AddComponent<UnityEngine.UI.GraphicRaycaster>();
        Ugui.Stretch(Ugui.Image(canvas.transform, "Backdrop", theme.White, Palette.Backdrop, true));
        background = Ugui.Image(canvas.transform, "Window", theme.PackSurface, Palette.Hex(0x0C0F11, settings.InventoryOpacity.Value), true);
        window = background.rectTransform;
        Ugui.Stretch(Ugui.Image(window, "Frame", theme.PackEdge, Palette.Hex(0x3D4541)));
        // A centred pivot makes the scale set in Tick shrink the window about the screen centre.
        window.anchorMin = window.anchorMax = window.pivot = new(0.5f, 0.5f);
        window.sizeDelta = new(Width, Height);
        Surface(window, "Library", new(32, 128, 382, 670));
        Surface(window, "Details", new(454, 124, 510, 674));
        Art();
        Tabs(gui);
        CloseBar();
        // Build runs after all the chrome, so derived content is created on top and can use window
        // and glyph.
        Build(gui);
    }

    private void Tabs(InventoryGui gui)
    {
        (string label, Tab tab, System.Action open)[] list = new (string, Tab, System.Action)[]
        {
            (Language.Skills, Tab.Skills, gui.OnOpenSkills), (Language.Trophies, Tab.Trophies, gui.OnOpenTrophies),
            (Language.Compendium, Tab.Compendium, gui.OnOpenTexts), (Language.Achievements, Tab.Achievements, gui.OnOpenAchievements),
        };
        // Tabs are 176 wide with an 8-unit gap, giving x positions 64, 248, 432 and 616.
        const float width = 176;
        float x = Left;
        foreach ((string label, Tab tab, System.Action open) in list)
        {
            bool selected = tab == Selected;
            // Clicking the selected tab does nothing. Another tab closes the current dialog and
            // calls the native opener, and the next Tick sees the new dialog.
            UnityEngine.UI.Button button = ActionButton(window, label, () => { if (!selected) { CloseDialog(); open(); } });
            Ugui.At(button, x, 30, width, 38);
            Ugui.Stretch(Ugui.Image(button.transform, "Edge", theme.PackPillEdge, selected ? Palette.Gold : Palette.Hex(Palette.Line)));
            Ugui.Stretch(Ugui.Text(button.transform, "Label", label, theme.Strong, 15, selected ? Palette.Gold : Palette.Bone, TMPro.TextAlignmentOptions.Center), 8, 0, 8, 0);
            x += width + 8;
        }
        // Starting at 64 and 1432 wide, the rule ends at 1496, the right edge of the Close button
        // (1378 + 118).
        Ugui.At(Ugui.Image(window, "Header Rule", theme.White, Palette.Hex(Palette.Line)), Left, 86, 1432, 1);
    }

    /// <summary>
    /// Uses colour-tint transitions so hover, select and press states show on the pill image
    /// without extra graphics.
    /// </summary>
    protected UnityEngine.UI.Button ActionButton(UnityEngine.Transform parent, string name, System.Action click)
    {
        UnityEngine.UI.Button button = Ugui.Button(parent, name, theme.PackPill, theme.PackPill, click);
        button.transition = UnityEngine.UI.Selectable.Transition.ColorTint;
        UnityEngine.UI.ColorBlock colors = button.colors;
        colors.normalColor = Palette.Hex(0x141A1B); colors.highlightedColor = colors.selectedColor = Palette.Hex(0x29291F);
        colors.pressedColor = Palette.Hex(0x493D25); colors.colorMultiplier = 1; colors.fadeDuration = 0.08f; button.colors = colors;
        return button;
    }

    protected UnityEngine.UI.Image Surface(UnityEngine.Transform parent, string name, UnityEngine.Rect area)
    {
        UnityEngine.UI.Image panel = Ugui.At(Ugui.Image(parent, name, theme.PackSurface, Palette.Hex(0x101516)), area);
        Ugui.Stretch(Ugui.Image(panel.transform, "Edge", theme.PackEdge, Palette.Hex(0x303631)));
        return panel;
    }

    /// <summary>
    /// Returns the edge image drawn over the choice, not the choice background itself.
    /// </summary>
    protected UnityEngine.UI.Image Choice(UnityEngine.Transform parent, UnityEngine.Rect area, bool selected)
    {
        UnityEngine.UI.Image choice = Ugui.At(Ugui.Image(parent, "Choice", theme.PackPill, selected ? Palette.Hex(0x302B1E) : Palette.Hex(0x141A1B)), area);
        return Ugui.Stretch(Ugui.Image(choice.transform, "Edge", theme.PackPillEdge, selected ? Palette.Gold : Palette.Hex(0x303631)));
    }

    private void CloseBar()
    {
        // The Esc badge is drawn only; this method binds no key.
        UnityEngine.UI.Button close = ActionButton(window, "Close", CloseDialog);
        Ugui.At(close, 1378, 30, 118, 38);
        Ugui.Stretch(Ugui.Image(close.transform, "Edge", theme.PackPillEdge, Palette.Hex(0x303631)));
        UnityEngine.UI.Image key = Ugui.At(Ugui.Image(close.transform, "Esc", theme.HudKeySurface, Palette.Hex(0x080B0C)), 10, 9, 34, 20);
        Ugui.Stretch(Ugui.Image(key.transform, "Edge", theme.HudKeyEdge, Palette.Faint));
        Ugui.Stretch(Ugui.Text(key.transform, "Key", "Esc", theme.Strong, 11, UnityEngine.Color.white, TMPro.TextAlignmentOptions.Center));
        Ugui.At(Ugui.Text(close.transform, "Label", "Close", theme.Strong, 13, Palette.Bone, TMPro.TextAlignmentOptions.Left), 54, 0, 56, 38);
    }

    private void Art()
    {
        UnityEngine.UI.Image frame = Surface(window, "Preview", new(1000, 124, 496, 674));
        // Created without a sprite; derived classes can fill it through the protected glyph field.
        glyph = Ugui.Image(frame.transform, "Glyph", null, Palette.WithAlpha(Palette.Gold, 0.5f));
        glyph.rectTransform.anchorMin = glyph.rectTransform.anchorMax = glyph.rectTransform.pivot = new(0.5f, 0.5f);
        glyph.rectTransform.sizeDelta = new(240, 240); glyph.preserveAspect = true;
    }

    /// <summary>
    /// Builds a vertical-only, clamped scroll area clipped by RectMask2D. Content is anchored to
    /// the top, spans the full width and starts at zero height, so the caller must size it. The
    /// return value is the scroll root.
    /// </summary>
    protected UnityEngine.RectTransform Scroller(UnityEngine.Rect area, out UnityEngine.RectTransform content)
    {
        UnityEngine.RectTransform scroll = Ugui.At(Ugui.Node(window, "Scroll"), area);
        UnityEngine.RectTransform viewport = Ugui.Stretch(Ugui.Image(scroll, "Viewport", null, UnityEngine.Color.clear, true)).rectTransform;
        viewport.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();
        content = Ugui.Node(viewport, "Content");
        content.anchorMin = new(0, 1); content.anchorMax = new(1, 1); content.pivot = new(0, 1); content.sizeDelta = UnityEngine.Vector2.zero;
        UnityEngine.UI.ScrollRect scrollRect = scroll!.gameObject.AddComponent<UnityEngine.UI.ScrollRect>();
        scrollRect.viewport = viewport; scrollRect.content = content; scrollRect.horizontal = false; scrollRect.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;
        Ugui.WheelSpeed(scrollRect); scrollRect.inertia = false;

        UnityEngine.RectTransform barRoot = Ugui.Stretch(Ugui.Node(scroll, "Scrollbar"));
        barRoot.anchorMin = new(1, 0); barRoot.anchorMax = UnityEngine.Vector2.one;
        // Anchored to the right edge, these offsets give a 10-unit strip just outside the area,
        // inset 4 units top and bottom.
        barRoot.offsetMin = new(2, 4); barRoot.offsetMax = new(12, -4);
        Ugui.Stretch(CapsuleGraphic.Create(barRoot, "Track", Palette.WithAlpha(Palette.Bone, 0.08f)), 4, 0, 3, 0);
        UnityEngine.RectTransform handleArea = Ugui.Stretch(Ugui.Node(barRoot, "Handle"));
        CapsuleGraphic thumb = Ugui.Stretch(CapsuleGraphic.Create(handleArea, "Thumb", Palette.WithAlpha(Palette.Gold, 0.65f)), 3, 0, 2, 0);
        // The thumb must take raycasts so it can be dragged.
        thumb.raycastTarget = true;
        UnityEngine.UI.Scrollbar scrollbar = barRoot.gameObject.AddComponent<UnityEngine.UI.Scrollbar>();
        scrollbar.handleRect = handleArea; scrollbar.targetGraphic = thumb; scrollbar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
        // AutoHide hides the bar whenever the content fits in the viewport.
        scrollRect.verticalScrollbar = scrollbar; scrollRect.verticalScrollbarVisibility = UnityEngine.UI.ScrollRect.ScrollbarVisibility.AutoHide;
        return scroll;
    }
}
