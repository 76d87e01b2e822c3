/*
 * Builds the interactive controls that show and edit configuration entries in a settings panel,
 * and keeps them in step with the stored values. Add chooses a control from the runtime type of
 * the entry's boxed value. Each builder lays out UGUI objects under the parent inside the given
 * rect, sends user input through Set, and registers a repaint closure in Refreshers. No builder
 * paints its values when it is created, so Refresh has to run after building before the controls
 * show anything. Clear must run before the controls are rebuilt, or the old closures and input
 * listeners stay registered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Ironbound.UI;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Ironbound.Configuration
{
    internal sealed class ConfigControls
    {
        /// <summary>
        /// The theme supplies sprites and fonts. The window decides whether an entry may be edited
        /// and records which key binding is waiting for input.
        /// </summary>
        private readonly Theme theme; private readonly ConfigWindow window;
        /// <summary>
        /// Every input field created here goes into this list so that Clear can detach its
        /// listeners and unregister it from UiState.TypingFields.
        /// </summary>
        private readonly List<TMP_InputField> fields = new List<TMP_InputField>();
        /// <summary>
        /// Each field is removed from the shared typing set even when it has been destroyed.
        /// Unity's bool conversion on f skips listener removal only for destroyed objects, whose
        /// listeners are gone anyway.
        /// </summary>
        internal void Clear() { Refreshers.Clear(); foreach (TMP_InputField f in fields) { UiState.TypingFields.Remove(f); if (f) { f.onEndEdit.RemoveAllListeners(); f.onValueChanged.RemoveAllListeners(); } } fields.Clear(); }
        /// <summary>
        /// Each control adds one closure here, and Refresh calls them in the order they were
        /// registered.
        /// </summary>
        internal readonly List<Action> Refreshers = new List<Action>();
        internal ConfigControls(Theme theme, ConfigWindow window) { this.theme = theme; this.window = window; }
        internal void Refresh() { foreach (Action a in Refreshers) { a(); } }

        /// <summary>
        /// Order matters: ScreenAnchor is itself an enum, so it has to be tested before the general
        /// Enum case or it would get segments instead of the grid.
        /// </summary>
        internal void Add(ConfigEntryBase entry, Transform parent, Rect r)
        {
            object value = entry.BoxedValue;
            if (value is bool) { Switch(entry, parent, r); return; }
            if (value is ScreenAnchor) { AnchorGrid(entry, parent, r); return; }
            if (value is Enum) { Segments(entry, parent, r); return; }
            // An int or float with no acceptable range is not matched by any later test, so it
            // ends up as the read-only label.
            if (value is float || value is int)
            {
                AcceptableValueBase range = (entry.Description?.AcceptableValues);
                if (range != null) { Slider(entry, range, parent, r); return; }
            }
            if (value is KeyboardShortcut) { KeyBinding(entry, parent, r); return; }
            if (value is string) { TextField(entry, parent, r); return; }
            // Fallback for any other type: a right-aligned label that displays ToString of the
            // value and cannot edit it.
            TextMeshProUGUI current = Ugui.At(Ugui.Text(parent, "Value", "", theme.Strong, 13f, Palette.GoldBright, TextAlignmentOptions.MidlineRight), r);
            Refreshers.Add(() => { current.text = entry.BoxedValue?.ToString() ?? ""; });
        }

        /// <summary>
        /// Every write from these controls goes through here. When the window refuses the edit, the
        /// value is dropped without any notice.
        /// </summary>
        private void Set(ConfigEntryBase entry, object value) { if (window.CanEdit(entry)) { entry.BoxedValue = value; } }

        // PascalCase config names become readable Title Case for the panel.
        internal static string Pretty(string key) =>
            Regex.Replace(key, "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");

        // Units for config entries, so the player sees what a number means.
        private static readonly Dictionary<string, string> Units = new Dictionary<string, string>
        {
            ["NearbyChests.Range"] = " m", ["HUD.Vitals.MarginX"] = " px", ["HUD.Vitals.MarginY"] = " px",
            ["HUD.Status.MarginX"] = " px", ["HUD.Status.MarginY"] = " px", ["HUD.Keys.MarginX"] = " px",
            ["HUD.Keys.MarginY"] = " px"
        };

        // Display names for enum values that Pretty would split wrongly.
        private static readonly Dictionary<string, string> EnumNames = new Dictionary<string, string>
        {
            ["Ironbound"] = "Ironbound"
        };

        // Toggle: a switch with a sliding knob, lit gold when on, dim when off.
        private void Switch(ConfigEntryBase entry, Transform parent, Rect r)
        {
            // The label stops 68 px short of the right edge, which leaves room for the 56 px track
            // plus a 12 px gap.
            TextMeshProUGUI state = Ugui.At(Ugui.Text(parent, "State", "", theme.Strong, 13f, Palette.GoldBright, TextAlignmentOptions.MidlineRight), r.x, r.y, r.width - 68f, r.height);
            // The 24 px track is centred vertically. For example, a row 32 px tall puts it 4 px
            // below r.y.
            Rect track = new Rect(r.xMax - 56f, r.y + (r.height - 24f) / 2f, 56f, 24f);
            Image body = Ugui.At(Ugui.Image(parent, "Switch", theme.HudKeySurface, Color.white, true), track);
            Button button = body.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            Image outline = Ugui.Stretch(Ugui.Image(body.transform, "Iron edge", theme.HudKeyEdge, Palette.Iron, false), 0f, 0f, 0f, 0f);
            Image line = Ugui.At(Ugui.Image(body.transform, "Line", theme.White, Palette.GoldBright, false), 4f, 11f, 30f, 2f);
            Image knob = Ugui.At(Ugui.Image(body.transform, "Knob", theme.HudKeySurface, Color.white, false), 4f, 3f, 18f, 18f);
            // Shared between the hover callback and Paint so that hovering can brighten the
            // outline without changing the value.
            bool hover = false;
            void Paint()
            {
                bool on = (bool)entry.BoxedValue;
                state.text = on ? UiLocalization.Text("config.on_caps", "ON") : UiLocalization.Text("config.off_caps", "OFF");
                state.color = on ? Palette.GoldBright : Palette.Faint;
                body.color = on ? Palette.SwitchOn : Palette.Ink;
                outline.color = on ? (hover ? Palette.GoldBright : Palette.Gold) : (hover ? Palette.Muted : Palette.Faint);
                line.enabled = on;
                // The knob's x of 34 is 56 − 18 − 4, so the knob keeps the same 4 px margin from
                // the track edge whether it is on or off.
                Ugui.At(knob, on ? 34f : 4f, 3f, 18f, 18f);
                knob.color = on ? Palette.GoldBright : Palette.Faint;
            }
            // The click inverts the stored value rather than the painted state, so a click still
            // toggles correctly if the paint is stale.
            button.onClick.AddListener(() => Set(entry, !(bool)entry.BoxedValue));
            Ugui.OnHover(body, h => { hover = h; Paint(); });
            Refreshers.Add(Paint);
        }

        // Anchor: a 3x3 map of the screen; the lit cell is where the panel sits.
        private void AnchorGrid(ConfigEntryBase entry, Transform parent, Rect r)
        {
            const float gridWidth = 96f, gridHeight = 60f;
            // The grid is right-aligned in the row and centred vertically, and the 4 px frame
            // drawn next sits just outside it.
            Rect grid = new Rect(r.xMax - gridWidth, r.center.y - gridHeight / 2f, gridWidth, gridHeight);
            TextMeshProUGUI name = Ugui.At(Ugui.Text(parent, "Position", "", theme.Strong, 12f, Palette.GoldBright, TextAlignmentOptions.MidlineRight), r.x, r.y, r.width - gridWidth - 16f, r.height);
            foreach (Image f in Ugui.Outline(parent, new Rect(grid.x - 4, grid.y - 4, grid.width + 8, grid.height + 8))) { f.color = Palette.Rule; }
            List<(Button, Image)> cells = new List<(Button, Image)>();
            // Cell i selects the anchor value i and is laid out in row-major order, with column i
            // % 3 and row i / 3. The 33×21 pitch for 30×18 cells leaves 3 px gaps, so i = 5 lands
            // at x + 66, y + 21.
            for (int i = 0; i < 9; i++)
            {
                // The anchor is declared inside the loop, so each button's lambda captures its own
                // value.
                ScreenAnchor anchor = (ScreenAnchor)i;
                Button b = Ugui.At(Ugui.Button(parent, "Cell " + anchor, theme.ConfigButton, theme.ConfigButtonHover, () => Set(entry, anchor)), grid.x + (i % 3) * 33f, grid.y + (i / 3) * 21f, 30f, 18f);
                Image marker = Ugui.At(Ugui.Image(b.transform, "Marker", theme.Diamond, Palette.GoldBright, false), 11f, 5f, 8f, 8f);
                cells.Add((b, marker));
            }
            Refreshers.Add(() =>
            {
                // Cells are matched by integer value, so a stored anchor outside 0–8 lights none
                // of them.
                int current = (int)(ScreenAnchor)entry.BoxedValue;
                // The localization key is built from the enum name. When no translation exists,
                // the Pretty form of that name is shown.
                name.text = UiLocalization.Text("enum." + (ScreenAnchor)current, Pretty(((ScreenAnchor)current).ToString()));
                for (int i = 0; i < cells.Count; i++)
                {
                    bool selected = i == current;
                    Ugui.SpriteSwap(cells[i].Item1, selected ? theme.ConfigSelected : theme.ConfigButton, selected ? theme.ConfigSelectedHover : theme.ConfigButtonHover);
                    cells[i].Item2.enabled = selected;
                }
            });
        }

        // Enum: a row of segmented cells, the chosen one lifted. Short lists only - the rest use Cycle.
        private void Segments(ConfigEntryBase entry, Transform parent, Rect r)
        {
            Type type = entry.SettingType;
            string[] names = Enum.GetNames(type);
            // With more than six names the row would be too cramped, so the arrow cycler is used
            // instead.
            if (names.Length > 6) { Cycle(entry, parent, r, names); return; }
            // The row is split evenly, and every segment after the first is shifted 3 px right and
            // narrowed by 3 px to leave a gap.
            float width = r.width / names.Length;
            List<(string, Button, TextMeshProUGUI)> segments = new List<(string, Button, TextMeshProUGUI)>();
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                float inset = i > 0 ? 3f : 0f;
                // The value is rebuilt from its name with Enum.Parse, which the captured name
                // makes possible.
                Button b = Ugui.At(Ugui.Button(parent, "Segment " + name, theme.ConfigButton, theme.ConfigButtonHover, () => Set(entry, Enum.Parse(type, name))), r.x + i * width + inset, r.y, width - inset, r.height);
                // The EnumNames override is checked first; anything not listed there falls back to
                // Pretty.
                string itemName = EnumNames.TryGetValue(name, out string mapped) ? mapped : Pretty(name);
                string label = UiLocalization.Text("enum." + name, itemName);
                TextMeshProUGUI text = Ugui.Stretch(Ugui.Text(b.transform, "Label", label, theme.Strong, 11f, Palette.Muted, TextAlignmentOptions.Center), 0f, 0f, 0f, 0f);
                segments.Add((name, b, text));
            }
            Refreshers.Add(() =>
            {
                // Segments are matched by name, using ToString of the stored value against the
                // names from Enum.GetNames.
                string current = entry.BoxedValue.ToString();
                foreach ((string name, Button b, TextMeshProUGUI text) in segments)
                {
                    bool on = name == current;
                    Ugui.SpriteSwap(b, on ? theme.ConfigSelected : theme.ConfigButton, on ? theme.ConfigSelectedHover : theme.ConfigButtonHover);
                    text.color = on ? Palette.GoldBright : Palette.Muted;
                }
            });
        }

        // Long enum lists: < value > steps through the names instead of a wall of buttons.
        private void Cycle(ConfigEntryBase entry, Transform parent, Rect r, string[] names)
        {
            void Step(int direction)
            {
                // The step wraps in both directions. With 8 names, index 7 + 1 gives (7 + 1 + 8) %
                // 8 = 0, and index 0 − 1 gives 7.
                int index = Array.IndexOf(names, entry.BoxedValue.ToString());
                Set(entry, Enum.Parse(entry.SettingType, names[(index + direction + names.Length) % names.Length]));
            }
            Button previous = Ugui.At(Ugui.Button(parent, "Previous", theme.ConfigButton, theme.ConfigButtonHover, () => Step(-1)), r.x, r.y, 32f, r.height);
            Ugui.Stretch(Ugui.Text(previous.transform, "Label", "‹", theme.Strong, 18f, Palette.Bone, TextAlignmentOptions.Center), 0f, 0f, 0f, 0f);
            TextMeshProUGUI label = Ugui.At(Ugui.Text(parent, "Selection", "", theme.Strong, 12f, Palette.Bone, TextAlignmentOptions.Center), r.x + 36f, r.y, r.width - 72f, r.height);
            Button next = Ugui.At(Ugui.Button(parent, "Next", theme.ConfigButton, theme.ConfigButtonHover, () => Step(1)), r.xMax - 32f, r.y, 32f, r.height);
            Ugui.Stretch(Ugui.Text(next.transform, "Label", "›", theme.Strong, 18f, Palette.Bone, TextAlignmentOptions.Center), 0f, 0f, 0f, 0f);
            Refreshers.Add(() => { label.text = UiLocalization.Text("enum." + entry.BoxedValue?.ToString(), Pretty(entry.BoxedValue.ToString())); });
        }

        // Number: a slider with a small value box on the right; the box shows the number, drag updates it, typing follows it.
        private void Slider(ConfigEntryBase entry, AcceptableValueBase range, Transform parent, Rect r)
        {
            // The acceptable range is generic, so its bounds are read by reflection.
            float min = Convert.ToSingle(range.GetType().GetProperty("MinValue").GetValue(range, null));
            // Both bounds are converted to float, so int ranges share the same code path.
            float max = Convert.ToSingle(range.GetType().GetProperty("MaxValue").GetValue(range, null));
            bool isInt = entry.SettingType == typeof(int);
            bool percent = entry.Definition.Key.EndsWith("Opacity", StringComparison.Ordinal); // stored 0..1, shown 0..100%
            string key = entry.Definition.Key;
            // An explicit "Section.Key" entry in Units wins, then the suffix and prefix rules
            // apply in order. For example, "IconScale" gets "×" and "MarginX" gets " px".
            string unit = Units.TryGetValue(entry.Definition.Section + "." + key, out string mapped) ? mapped
                : key.EndsWith("Percent", StringComparison.Ordinal) ? "%"
                : key.EndsWith("Minutes", StringComparison.Ordinal) ? " min"
                : key.EndsWith("Range", StringComparison.Ordinal) ? " m"
                : key.StartsWith("Margin", StringComparison.Ordinal) ? " px"
                : key.EndsWith("Multiplier", StringComparison.Ordinal) || key.EndsWith("Scale", StringComparison.Ordinal) ? "×" : "";
            // This is re-evaluated on every call, so a change in the entry's RangeLimit narrows
            // the slider, typed input and snapping without rebuilding the control.
            float Max() => Math.Min(max, RangeLimit.For(entry)?.Maximum ?? max); // never above the current limit

            // 84 px are reserved on the right: 72 for the value box and a 12 px gap.
            float sliderWidth = r.width - 84f;
            RectTransform slider = Ugui.At(Ugui.Node(parent, "Slider"), r.x, r.y + (r.height - 18f) / 2f, sliderWidth, 18f);
            // The track is a thin gold rule centred in the widget.
            Ugui.At(Ugui.Image(slider, "Track", theme.White, Palette.WithAlpha(Palette.Gold, 0.45f), false), 0f, 8f, sliderWidth, 2f);
            Ugui.At(Ugui.Image(slider, "Min Tick", theme.White, Palette.Faint, false), 0f, 4f, 1f, 10f);
            Ugui.At(Ugui.Image(slider, "Max Tick", theme.White, Palette.Faint, false), sliderWidth - 1f, 4f, 1f, 10f);
            Image fill = Ugui.Stretch(Ugui.Image(Ugui.At(Ugui.Node(slider, "Fill Area"), 0f, 8f, sliderWidth, 2f), "Fill", theme.White, Palette.Gold, false), 0f, 0f, 0f, 0f);
            // The handle area is inset 9 px on each side, so the centre of the 18 px handle stays
            // on the track at both ends.
            Image handle = Ugui.Image(Ugui.Stretch(Ugui.Node(slider, "Handle Area"), 9f, 0f, 9f, 0f), "Handle", theme.Diamond, Palette.Gold, true);
            RectTransform handleRect = handle.rectTransform;
            // The handle is anchored to the left edge at full height. The Slider component moves
            // its anchors along the handle area.
            handleRect.anchorMin = new Vector2(0f, 0f); handleRect.anchorMax = new Vector2(0f, 1f); handleRect.sizeDelta = new Vector2(18f, 0f);
            Ugui.Stretch(Ugui.Image(slider, "Hit", null, Color.clear, true), 0f, -8f, 0f, -8f).transform.SetAsFirstSibling(); // taller hit zone for dragging

            // The Slider is added after the fill and handle exist so that their rects can be
            // assigned to it immediately.
            Slider bar = slider.gameObject.AddComponent<Slider>();
            bar.fillRect = fill.rectTransform; bar.handleRect = handleRect;
            bar.targetGraphic = handle;
            // The handle brightens on hover and while pressed.
            bar.transition = Selectable.Transition.ColorTint;
            // Tint channels above 1 multiply the handle colour brighter on hover and while
            // pressed.
            bar.colors = new ColorBlock { normalColor = Color.white, highlightedColor = new Color(1.25f, 1.2f, 1.1f), pressedColor = new Color(1.3f, 1.25f, 1.1f), selectedColor = Color.white, disabledColor = Color.gray, colorMultiplier = 1f, fadeDuration = 0.08f };
            bar.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            bar.minValue = min; bar.maxValue = Max(); bar.wholeNumbers = isInt;

            Image box = Ugui.At(Ugui.Image(parent, "Value Box", theme.PackSurface, Palette.Hex(0x080B0C), true), r.xMax - 72f, r.y, 72f, r.height);
            Ugui.Stretch(Ugui.Image(box.transform, "Edge", theme.PackEdge, Palette.Iron, false), 0f, 0f, 0f, 0f);
            box.gameObject.SetActive(false); // the input field is set up while inactive

            // The 11 px bottom inset keeps the typed number clear of the small unit caption drawn
            // along the bottom of the box.
            RectTransform clip = Ugui.Stretch(Ugui.Node(box.transform, "Text Area"), 5f, 1f, 5f, 11f);
            clip.gameObject.AddComponent<RectMask2D>();
            TMP_Text text = Ugui.Stretch(Ugui.Text(clip, "Value", "", theme.Strong, 13f, Palette.GoldBright, TextAlignmentOptions.Midline), 0f, 0f, 0f, 0f);
            TMP_InputField field = box.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = clip;
            field.textComponent = text;
            field.targetGraphic = box;
            field.characterLimit = 24;
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.customCaretColor = true; field.caretColor = Palette.GoldBright; field.selectionColor = Palette.WithAlpha(Palette.Gold, 0.35f);
            // Opacity keys always show "%" because their 0–1 value is displayed scaled to 0–100.
            Ugui.At(Ugui.Text(box.transform, "Unit", percent ? "%" : unit.Trim(), theme.Body, 9f, Palette.Muted, TextAlignmentOptions.Midline), 2f, r.height - 12f, 68f, 10f);
            box.gameObject.SetActive(true);
            fields.Add(field);
            UiState.TypingFields.Add(field);

            // Input is written only when it was not cancelled, the entry is editable, and it
            // parses within min and the current Max. The text is always reset to Shown afterwards,
            // so rejected or cancelled input reverts to the stored value.
            field.onEndEdit.AddListener(typed =>
            {
                if (!field.wasCanceled && window.CanEdit(entry) && ConfigSliderValue.TryRead(typed, isInt, percent, min, Max(), out object parsed))
                {
                    Set(entry, parsed);
                }
                field.SetTextWithoutNotify(Shown());
            });

            string Shown()
            {
                // For example, an opacity of 0.35 is shown as "35", and a float of 1.5 is shown as
                // "1.5". The invariant culture keeps a dot as the decimal separator.
                float value = RangeLimit.Display(entry);
                float shown = percent ? value * 100f : value;
                return shown.ToString(isInt ? "0" : "0.##", CultureInfo.InvariantCulture);
            }

            float step = ConfigSliderValue.Step(key, isInt);
            // Assigning maxValue can re-clamp the slider and raise onValueChanged. This flag stops
            // that from writing back into the entry during Refresh.
            bool updating = false;
            bar.onValueChanged.AddListener(v =>
            {
                if (updating || !window.CanEdit(entry)) { return; }
                // A dragged value is snapped to the key's step and clamped to the current limits
                // before it is stored.
                Set(entry, ConfigSliderValue.Snap(v, isInt, min, Max(), step));
                bar.SetValueWithoutNotify(RangeLimit.Display(entry)); // the shown value is the authority (0..1 converts)
            });
            Refreshers.Add(() =>
            {
                float value = RangeLimit.Display(entry);
                updating = true;
                bar.maxValue = Max(); // the limit may have changed since last open
                bar.SetValueWithoutNotify(value);
                updating = false;
                // Text is not replaced while the player is typing, so a Refresh in the middle of
                // editing does not discard their input.
                if (!field.isFocused) { field.SetTextWithoutNotify(Shown()); }
            });
        }

        // Key binding: clicking toggles waiting for the next key press.
        private void KeyBinding(ConfigEntryBase entry, Transform parent, Rect r)
        {
            // A click toggles capture for this entry. Clicking a different binding's button moves
            // capture to that entry, since the window holds only one entry at a time.
            Button button = Ugui.At(Ugui.Button(parent, "Key", theme.ConfigButton, theme.ConfigButtonHover, () => window.Capturing = window.Capturing == entry ? null : entry), r);
            TextMeshProUGUI label = Ugui.Stretch(Ugui.Text(button.transform, "Label", "", theme.Strong, 12f, Palette.Bone, TextAlignmentOptions.Center), 0f, 0f, 0f, 0f);
            Refreshers.Add(() =>
            {
                bool waiting = window.Capturing == entry;
                Ugui.SpriteSwap(button, waiting ? theme.ConfigSelected : theme.ConfigButton, waiting ? theme.ConfigSelectedHover : theme.ConfigButtonHover);
                // While capture is waiting, the label shows the localized prompt; otherwise it
                // shows the shortcut's ToString.
                label.text = waiting ? UiLocalization.Text("control.key_wait", "PRESS A KEY…") : entry.BoxedValue.ToString();
                label.color = waiting ? Color.white : Palette.Bone;
            });
        }

        // A free-text value: a themed input field.
        private void TextField(ConfigEntryBase entry, Transform parent, Rect r)
        {
            Image field = Ugui.At(Ugui.Image(parent, "Field", theme.ConfigField, Color.white, true), r);
            // Kept inactive during setup like the slider's value box, and activated once the input
            // field is fully configured.
            field.gameObject.SetActive(false);
            RectTransform clip = Ugui.Stretch(Ugui.Node(field.transform, "Text Area"), 10f, 6f, 10f, 6f);
            clip.gameObject.AddComponent<RectMask2D>();
            TextMeshProUGUI text = Ugui.Stretch(Ugui.Text(clip, "Text", "", theme.Body, 13f, Palette.Bone, TextAlignmentOptions.MidlineLeft), 0f, 0f, 0f, 0f);
            TMP_InputField input = field.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = clip;
            input.textComponent = text;
            input.targetGraphic = field;
            input.characterLimit = 120;
            input.customCaretColor = true; input.caretColor = Palette.GoldBright; input.selectionColor = Palette.WithAlpha(Palette.Gold, 0.35f);
            // The initial text is set before the change listener is attached, so loading it does
            // not call Set.
            input.text = (string)entry.BoxedValue;
            Ugui.SpriteSwap(input, theme.ConfigField, theme.ConfigFieldFocus);
            input.spriteState = new SpriteState { highlightedSprite = theme.ConfigFieldFocus, pressedSprite = theme.ConfigFieldFocus, selectedSprite = theme.ConfigFieldFocus };
            field.gameObject.SetActive(true);
            fields.Add(input);
            UiState.TypingFields.Add(input);

            // Every keystroke is written to the entry immediately, with no separate commit step.
            input.onValueChanged.AddListener(v => Set(entry, v));
            // The field resyncs from the stored value only when it is not focused, so typing is
            // never overwritten.
            Refreshers.Add(() => { if (!input.isFocused) { input.SetTextWithoutNotify((string)entry.BoxedValue); } });
        }
    }
}
