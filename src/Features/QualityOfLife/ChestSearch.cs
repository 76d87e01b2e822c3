/*
 * Provides a hotkey-toggled search window that lists matching items in nearby accessible chests,
 * then guides the player to the chosen chest with a timed animated trail and an optional minimap
 * marker. Update handles input: it opens or closes the window, rescans through Search every half
 * second, moves the selection, and on Enter calls Choose, which sets the target and expiry and
 * closes the window. LateUpdate then draws the trail each frame until it expires, the chest
 * becomes inaccessible, or that chest is the container open in the inventory. Open rebuilds the UI
 * through Build each time, and DestroyUi tears it down. A Harmony prefix blocks the guardian power
 * while the window is open or its shortcut is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Ironbound.Configuration;
using Ironbound.Features.NearbyStorage;
using Ironbound.UI;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.Features.QualityOfLife
{
    internal sealed class ChestSearch : IDisposable
    {
        /// <summary>
        /// Reflected crouch setter. It is called with false on Open and in every LateUpdate while
        /// the window is open, so the player stays standing during the search.
        /// </summary>
        private static readonly MethodInfo SetCrouch = AccessTools.Method(typeof(Player), "SetCrouch");
        /// <summary>
        /// Reads the container that the inventory screen currently shows. LateUpdate uses it to end
        /// the guide once the target chest itself has been opened.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        /// <summary>
        /// One row per distinct item name per chest. Count sums every stack of that name in the
        /// chest, and Distance is measured from the player to the chest at scan time.
        /// </summary>
        private sealed class Result
        {
            internal Container Chest;
            internal Sprite Icon;
            internal string Name = "";
            internal int Count;
            internal float Distance;
        }

        /// <summary>
        /// Sets both how many row buttons Build creates and how many results are kept after
        /// sorting. The footer reports any matches beyond this.
        /// </summary>
        private const int MaxRows = 8;
        /// <summary>
        /// Guide lifetime in unscaled seconds. LateUpdate also subtracts the remaining time from it
        /// to recover the time elapsed since Choose.
        /// </summary>
        private const float GuideDuration = 20f;

        private readonly InterfaceSettings settings;
        private readonly Theme theme;
        /// <summary>
        /// Built once per Build; row i always displays results[i], and rows past the result count
        /// are hidden.
        /// </summary>
        private readonly List<(Button Button, Image Icon, TMP_Text Text)> rows = new();
        private readonly List<Result> results = new();
        /// <summary>
        /// Pool of trail segments that grows to the largest count needed so far and is only emptied
        /// by DestroyUi.
        /// </summary>
        private readonly List<Image> dashes = new();
        private readonly ChestSearchMapOverlay mapOverlay = new();
        private GameObject canvas;
        private RectTransform panel;
        private RectTransform guide;
        private TMP_InputField input;
        private TMP_Text footer;
        /// <summary>
        /// The chosen chest and the unscaled time at which its guide ends; a null target means no
        /// guide.
        /// </summary>
        private Container target;
        private float expires;
        /// <summary>
        /// Unscaled time of the next rescan; setting it to 0 forces a scan on the next Update.
        /// </summary>
        private float nextScan;
        private int selected;
        /// <summary>
        /// Match count before truncation to MaxRows, used by the footer.
        /// </summary>
        private int totalResults;
        /// <summary>
        /// HUD style the UI was built with; if the setting no longer matches, Update closes the
        /// window so the next Open rebuilds it.
        /// </summary>
        private bool vanilla;
        /// <summary>
        /// Language the UI text was built in, compared against the current language on each Update.
        /// </summary>
        private string shownLanguage = "";

        internal ChestSearch(InterfaceSettings settings, Theme theme)
        {
            this.settings = settings;
            this.theme = theme;
            // Wires the guardian-power patch to this instance's state; Dispose restores a
            // predicate that never blocks.
            ForsakenPowerPatch.Blocked = () => UiState.SearchOpen || ShortcutHeld();
        }

        /// <summary>
        /// True when the main key and every modifier are held, with RightControl accepted wherever
        /// LeftControl is required. With no modifiers, All is vacuously true and only the main key
        /// matters.
        /// </summary>
        private bool ShortcutHeld()
        {
            if (!StorageRuntime.Settings.Enabled.Value)
            {
                return false;
            }
            var shortcut = StorageRuntime.Settings.ChestSearchKey.Value;
            return shortcut.MainKey != KeyCode.None && Input.GetKey(shortcut.MainKey) && shortcut.Modifiers.All(m => Input.GetKey(m) || m == KeyCode.LeftControl && Input.GetKey(KeyCode.RightControl));
        }

        internal void Update()
        {
            // A language change closes the window, drops the guide and destroys the UI, so the
            // next Open builds it again with freshly localized strings.
            if (canvas && shownLanguage != UiLocalization.Language)
            {
                Close();
                ClearGuide();
                DestroyUi();
            }
            var player = Player.m_localPlayer;
            if (!StorageRuntime.Settings.Enabled.Value || !player || player.IsDead())
            {
                Close();
                ClearGuide();
                return;
            }
            // Other windows close only the search window; a running guide keeps going.
            if (UiState.WindowOpen || InventoryGui.IsVisible() || Menu.IsVisible())
            {
                Close();
            }
            var shortcutPressed = StorageRuntime.Settings.ChestSearchKey.Value.IsDown();
            // For a Ctrl+F binding, pressing F while holding RightControl also counts as the
            // shortcut, because IsDown checks only the configured LeftControl.
            if (StorageRuntime.Settings.ChestSearchKey.Value.MainKey == KeyCode.F && StorageRuntime.Settings.ChestSearchKey.Value.Modifiers.SequenceEqual(new[] { KeyCode.LeftControl }))
            {
                shortcutPressed |= Input.GetKeyDown(KeyCode.F) && Input.GetKey(KeyCode.RightControl);
            }
            // The shortcut toggles the window only when no console, map, store, chat or other
            // window is taking input.
            if (shortcutPressed && !UiState.WindowOpen && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() && !(Chat.instance && Chat.instance.HasFocus()))
            {
                if (UiState.SearchOpen)
                {
                    Close();
                }
                else
                {
                    Open();
                }
            }
            if (!UiState.SearchOpen)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            // Closing is enough here, because the next Open always destroys and rebuilds the UI in
            // the current style.
            if (vanilla != (settings.Hud.Value == HudStyle.Vanilla))
            {
                Close();
                return;
            }
            // Rescans at most every 0.5 s of unscaled time, so chest contents that change while
            // the window is open show up without any typing.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.5f;
                Search();
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                // With no results this gives -1. No row is then highlighted, and Choose's bounds
                // check ignores Enter.
                selected = Math.Min(selected + 1, results.Count - 1);
            }
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                selected = Math.Max(0, selected - 1);
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                Choose(selected);
                return;
            }
            for (var i = 0; i < rows.Count; i++)
            {
                ((Image)rows[i].Button.targetGraphic).color = i == selected ? new Color(1f, 0.85f, 0.45f) : Color.white;
            }
        }

        /// <summary>
        /// Returns false when no registry exists; the final argument passed is false.
        /// </summary>
        private bool Accessible(Container chest, Player player)
        {
            return StorageRuntime.Registry?.CanAccess(chest, player, false) ?? false;
        }

        /// <summary>
        /// Returns early without an inventory screen, because Build takes fonts and sprites from
        /// it. Every Open discards any guide and rebuilds the UI from scratch.
        /// </summary>
        private void Open()
        {
            if (!InventoryGui.instance)
            {
                return;
            }
            ClearGuide();
            DestroyUi();
            Build();
            UiState.SearchOpen = true;
            SetCrouch.Invoke(Player.m_localPlayer, new object[] { false });
            input.ActivateInputField();
            // The immediate Search runs with an empty query, so it only hides all rows and shows
            // the start hint in the footer.
            nextScan = 0f;
            selected = 0;
            Search();
        }

        /// <summary>
        /// Hides the panel but keeps the UI objects and any active guide alive. It also records the
        /// next frame number in UiState.SuppressMenuUntilFrame.
        /// </summary>
        private void Close()
        {
            if (!UiState.SearchOpen)
            {
                return;
            }
            UiState.SearchOpen = false;
            UiState.SuppressMenuUntilFrame = Time.frameCount + 1;
            input?.DeactivateInputField(false);
            if (panel)
            {
                panel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Rebuilds the result list from scratch. An empty or whitespace query yields no results
        /// but still updates the rows and footer.
        /// </summary>
        private void Search()
        {
            results.Clear();
            var query = input.text.Trim();
            if (query.Length > 0)
            {
                // Each accessible chest is refreshed in the registry before its inventory is read.
                foreach (var chest in StorageRuntime.Registry.Nearby(Player.m_localPlayer, fresh: true))
                {
                    if (!Accessible(chest, Player.m_localPlayer))
                    {
                        continue;
                    }
                    StorageRuntime.Registry.Refresh(chest);
                    // Groups by the unlocalized item name, so several stacks of one item in a
                    // chest form a single result. The localized name is then matched as a
                    // case-insensitive substring; for example, "wood" matches "Fine wood".
                    foreach (var found in chest.GetInventory().GetAllItems().GroupBy(item => item.m_shared.m_name))
                    {
                        var name = Localization.instance.Localize(found.Key);
                        if (name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        results.Add(new Result
                        {
                            Chest = chest,
                            Name = name,
                            Icon = found.First().GetIcon(),
                            Count = found.Sum(item => item.m_stack),
                            Distance = Vector3.Distance(Player.m_localPlayer.transform.position, chest.transform.position)
                        });
                    }
                }
            }
            // Nearest chest first, and within one chest, items sort by name in the current
            // culture.
            results.Sort((a, b) =>
            {
                var distance = a.Distance.CompareTo(b.Distance);
                return distance != 0 ? distance : string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
            });
            totalResults = results.Count;
            // Counting happens before truncation. With 13 matches, totalResults is 13, eight rows
            // remain, and the footer reads "Nearest 8 of 13 matches".
            if (results.Count > MaxRows)
            {
                results.RemoveRange(MaxRows, results.Count - MaxRows);
            }
            // Keeps the selection on a visible row after the list shrinks, falling back to 0 when
            // it is empty.
            selected = Mathf.Clamp(selected, 0, Math.Max(0, results.Count - 1));
            for (var i = 0; i < rows.Count; i++)
            {
                rows[i].Button.gameObject.SetActive(i < results.Count);
                if (i >= results.Count)
                {
                    continue;
                }
                var found = results[i];
                rows[i].Icon.sprite = found.Icon;
                // Two lines per row: name and total count, then the chest's hover name and the
                // rounded distance in metres. Rich text is disabled on these labels in Build.
                rows[i].Text.text = string.Format("{0} ×{1}\n{2} · {3:0} m", found.Name, found.Count, Localization.instance.Localize(found.Chest.GetHoverName()), found.Distance);
            }
            // Footer precedence: start hint for an empty query, then no-match message, then the
            // truncation notice, then key help.
            footer.text = query.Length == 0
                ? UiLocalization.Text("search.start", "Type an item name to search nearby chests")
                : totalResults == 0
                    ? UiLocalization.Text("search.empty", "No matching items in accessible chests")
                    : totalResults > MaxRows
                        ? UiLocalization.Format("search.many", "Nearest {0} of {1} matches · refine your search", MaxRows, totalResults)
                        : UiLocalization.Text("search.help", "↑ ↓ Select   Enter Locate   Esc Close · guide lasts 20 seconds");
        }

        /// <summary>
        /// Out-of-range indices, including -1, are ignored. If access to the chest was lost since
        /// the scan, it rescans instead of starting a guide.
        /// </summary>
        private void Choose(int index)
        {
            if (index < 0 || index >= results.Count)
            {
                return;
            }
            var chosen = results[index];
            if (!Accessible(chosen.Chest, Player.m_localPlayer))
            {
                Search();
                return;
            }
            target = chosen.Chest;
            expires = Time.unscaledTime + GuideDuration;
            Close();
        }

        /// <summary>
        /// Runs after Update, so a guide chosen this frame starts drawing on the same frame.
        /// </summary>
        internal void LateUpdate()
        {
            if (UiState.SearchOpen && Player.m_localPlayer)
            {
                SetCrouch.Invoke(Player.m_localPlayer, new object[] { false });
            }
            if (!target)
            {
                ClearGuide();
                return;
            }
            var player = Player.m_localPlayer;
            // Ends the guide when the feature is off, the player is missing or dead, time is up,
            // access is lost, or the target chest is the container open in the inventory.
            if (!StorageRuntime.Settings.Enabled.Value || !player || player.IsDead() || Time.unscaledTime >= expires || !Accessible(target, player) || InventoryGui.instance && InventoryGui.IsVisible() && OpenContainer(InventoryGui.instance) == target)
            {
                ClearGuide();
                return;
            }
            if (settings.ChestSearchMapMarker.Value && StorageRuntime.Settings.Enabled.Value)
            {
                mapOverlay.Show(target.transform.position);
            }
            else
            {
                mapOverlay.Hide();
            }

            // After DestroyUi the guide rect is null; the map marker set above still updates.
            var camera = Utils.GetMainCamera();
            if (!camera || !guide)
            {
                return;
            }
            // The trail hides while the HUD is hidden or a modal is open, but its timer keeps
            // running.
            var showGuide = Hud.instance && Hud.instance.m_rootObject.activeInHierarchy && !UiState.ModalOpen;
            guide.gameObject.SetActive(showGuide);
            if (!showGuide)
            {
                return;
            }
            var start = player.transform.position + Vector3.up * 0.8f;
            var end = target.transform.position + Vector3.up * 0.6f;
            var distance = Vector3.Distance(start, end);
            // A flat line is easy to mistake for a level-set world object.
            // The rise scales with range and is anchored at both screen ends.
            var control = (start + end) * 0.5f + Vector3.up * Mathf.Clamp(distance * 0.16f, 0.4f, 3.5f);
            // Quadratic Bezier from start to end. At ratio 0.5 it is a quarter of each endpoint
            // plus half the control point, so the midpoint rises by half the control lift. For a
            // 10 m distance the lift is 1.6 m, and the midpoint sits 0.8 m above the straight
            // line.
            Vector3 Curve(float ratio)
            {
                var a = 1f - ratio;
                return a * a * start + 2f * a * ratio * control + ratio * ratio * end;
            }

            // About one segment per 0.45 m, clamped to 6–100. At 10 m that gives ceil(22.2) = 23.
            var count = Mathf.Clamp(Mathf.CeilToInt(distance / 0.45f), 6, 100);
            var elapsed = GuideDuration - (expires - Time.unscaledTime);
            // A phase from 0 to 1 that wraps 2.5 times per second; adding it to each segment's
            // offset makes the dashes travel from player to chest.
            var cycle = Mathf.Repeat(elapsed * 2.5f, 1f);
            // Reveals the trail from the player outward over the first 0.7 s by capping every
            // segment's end ratio.
            var growth = Mathf.Clamp01(elapsed / 0.7f);
            // count+1 segments are needed because offsets start at i-1: segment 0 covers the piece
            // entering at the start while the phase cycles.
            while (dashes.Count < count + 1)
            {
                var dash = Ugui.Image(guide, "Magic Trail", theme.White, new Color(1f, 0.94f, 0.58f), false);
                var outer = Ugui.Image(dash.transform, "Outer Glow", theme.White, new Color(1f, 0.65f, 0.05f, 0.09f), false);
                Ugui.Stretch(outer, 0f, -5f, 0f, -5f);
                var inner = Ugui.Image(dash.transform, "Inner Glow", theme.White, new Color(1f, 0.8f, 0.18f, 0.22f), false);
                Ugui.Stretch(inner, 0f, -2f, 0f, -2f);
                dashes.Add(dash);
            }
            for (var i = 0; i < dashes.Count; i++)
            {
                var dash = dashes[i];
                if (i > count)
                {
                    dash.gameObject.SetActive(false);
                    continue;
                }
                const float length = 0.62f;
                // Segment i spans ratios (i-1+cycle)/count to (i-1+cycle+0.62)/count, clipped to
                // [0, growth]. With count 10 and cycle 0.5, segment 0 spans 0 to 0.012 and segment
                // 1 spans 0.05 to 0.112.
                var offset = i - 1 + cycle;
                var from = Mathf.Max(0f, offset / count);
                var to = Mathf.Min(growth, (offset + length) / count);
                if (to <= from)
                {
                    dash.gameObject.SetActive(false);
                    continue;
                }
                var a = camera.WorldToScreenPoint(Curve(from));
                var b = camera.WorldToScreenPoint(Curve(to));
                // Positive screen z means the point lies in front of the camera. A segment with
                // either end closer than 0.1 is hidden rather than projected backwards.
                var visible = a.z > 0.1f && b.z > 0.1f;
                dash.gameObject.SetActive(visible);
                if (!visible)
                {
                    continue;
                }
                // Brightness ranges from 0.65 to 1, following a sine wave that runs along the
                // curve over time.
                var pulse = 0.65f + 0.35f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(from * 16f - Time.unscaledTime * 5f), 3f);
                // Fades every segment out over the final 0.8 s of the guide.
                var remaining = Mathf.Clamp01((expires - Time.unscaledTime) / 0.8f);
                dash.color = new Color(1f, 0.91f, 0.4f, pulse * remaining);
                foreach (var glow in dash.GetComponentsInChildren<Image>())
                {
                    if (glow == dash)
                    {
                        continue;
                    }
                    var color = glow.color;
                    // Glow alphas are recomputed from the base values set when the segment was
                    // created (0.09 outer, 0.22 inner), so the pulse never compounds across
                    // frames.
                    color.a = (glow.name == "Outer Glow" ? 0.09f : 0.22f) * pulse * remaining;
                    glow.color = color;
                }
                // A null camera suits the screen-space overlay canvas.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(guide, a, null, out var first);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(guide, b, null, out var second);
                var transform = dash.rectTransform;
                transform.anchorMax = transform.anchorMin = new Vector2(0.5f, 0.5f);
                // With the pivot on the left edge, the segment starts at the first point and
                // stretches toward the second, rotated by the angle between them.
                transform.pivot = new Vector2(0f, 0.5f);
                transform.anchoredPosition = first;
                transform.sizeDelta = new Vector2(Vector2.Distance(first, second), 2.5f);
                transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(second.y - first.y, second.x - first.x) * Mathf.Rad2Deg);
            }
        }

        /// <summary>
        /// Records the language and HUD style used, then builds a dedicated overlay canvas holding
        /// the trail layer and the search window.
        /// </summary>
        private void Build()
        {
            shownLanguage = UiLocalization.Language;
            vanilla = settings.Hud.Value == HudStyle.Vanilla;
            var inventory = InventoryGui.instance;
            // The vanilla style borrows fonts and sprites from the inventory screen; otherwise the
            // theme supplies them.
            var font = vanilla ? inventory.m_recipeDecription.font : theme.Body;
            var window = vanilla ? inventory.m_player.Find("Bkg").GetComponent<Image>().sprite : theme.Window;
            var field = vanilla ? ((Image)inventory.m_stackAllButton.targetGraphic).sprite : theme.Button;
            canvas = new GameObject("Ironbound Chest Search", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var overlay = canvas.GetComponent<Canvas>();
            overlay.renderMode = RenderMode.ScreenSpaceOverlay;
            overlay.sortingOrder = 31000;
            var scaler = canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Match 1 scales the UI by screen height against the 1080-pixel reference.
            scaler.matchWidthOrHeight = 1f;
            // The guide is created before the panel, so the window draws above the trail.
            guide = Ugui.Stretch(Ugui.Node(canvas.transform, "Chest Guide"), 0f, 0f, 0f, 0f);
            panel = Ugui.Stretch(Ugui.Node(canvas.transform, "Search Modal"), 0f, 0f, 0f, 0f);
            // The shade is a raycast target, so clicks outside the window hit it instead of
            // anything underneath.
            var shade = Ugui.Stretch(Ugui.Image(panel, "Shade", theme.White, new Color(0f, 0f, 0f, 0.40f), true), 0f, 0f, 0f, 0f);
            var windowRect = Ugui.Image(panel, "Window", window, Color.white, true).rectTransform;
            windowRect.anchorMin = windowRect.anchorMax = windowRect.pivot = new Vector2(0.5f, 0.5f);
            windowRect.sizeDelta = new Vector2(600f, 610f);
            Ugui.At((RectTransform)Ugui.Text(windowRect, "Title", UiLocalization.Text("search.title", "FIND IN NEARBY CHESTS"), vanilla ? inventory.m_containerName.font : theme.Heading, 22f, vanilla ? inventory.m_containerName.color : Palette.Gold, TextAlignmentOptions.MidlineLeft, 0f, false).transform, 28f, 22f, 540f, 30f);

            var searchField = Ugui.At(Ugui.Image(windowRect, "Search", vanilla ? field : theme.Field, Color.white, true), 28f, 64f, 544f, 42f);
            // The field stays inactive while its TMP_InputField is added and wired to viewport,
            // text and placeholder, and is only activated afterwards.
            searchField.gameObject.SetActive(false);
            var textArea = Ugui.Stretch(Ugui.Node(searchField.transform, "Text Area"), 12f, 4f, 12f, 4f);
            textArea.gameObject.AddComponent<RectMask2D>();
            var query = Ugui.Stretch(Ugui.Text(textArea, "Query", "", font, 19f, Color.white, TextAlignmentOptions.MidlineLeft, 0f, false), 0f, 0f, 0f, 0f);
            var placeholder = Ugui.Stretch(Ugui.Text(textArea, "Placeholder", UiLocalization.Text("search.placeholder", "Search items…"), font, 19f, new Color(1f, 1f, 1f, 0.5f), TextAlignmentOptions.MidlineLeft, 0f, false), 0f, 0f, 0f, 0f);
            input = searchField.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = textArea;
            input.textComponent = query;
            input.placeholder = placeholder;
            input.targetGraphic = searchField;
            input.characterLimit = 64;
            // Each edit resets the selection to the first row and forces a rescan on the next
            // Update.
            input.onValueChanged.AddListener(_ =>
            {
                selected = 0;
                nextScan = 0f;
            });
            searchField.gameObject.SetActive(true);
            // Registered while the UI exists; DestroyUi removes it again.
            UiState.TypingFields.Add(input);

            for (var i = 0; i < MaxRows; i++)
            {
                // A per-iteration copy, so each button's closure chooses its own row.
                var index = i;
                // Rows sit 53 px apart from y 118. The last one, at index 7, spans 489–537, just
                // above the footer at 554.
                var button = Ugui.At(Ugui.Button(windowRect, "Result " + i, field, vanilla ? field : theme.ButtonHover, () => Choose(index)), 28f, 118f + i * 53f, 544f, 48f);
                var icon = Ugui.At(Ugui.ItemIcon(Ugui.Image(button.transform, "Item", null, Color.white, false)), 6f, 4f, 40f, 40f);
                var text = Ugui.At(Ugui.Text(button.transform, "Description", "", font, 16f, Color.white, TextAlignmentOptions.MidlineLeft, 0f, false), 56f, 2f, 478f, 44f);
                text.richText = false;
                rows.Add((button, icon, text));
            }
            footer = Ugui.At(Ugui.Text(windowRect, "Help", "", font, 14f, vanilla ? Color.white : Palette.Muted, TextAlignmentOptions.MidlineLeft, 0f, false), 28f, 554f, 544f, 30f);
        }

        /// <summary>
        /// Drops the target and hides both the map marker and the trail layer, leaving the segment
        /// objects pooled.
        /// </summary>
        private void ClearGuide()
        {
            target = null;
            mapOverlay.Hide();
            if (guide)
            {
                guide.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Unregisters the typing field before destroying the canvas, then clears every reference
        /// and list that pointed into it, so the next Open starts empty.
        /// </summary>
        private void DestroyUi()
        {
            if (input)
            {
                UiState.TypingFields.Remove(input);
            }
            if (canvas)
            {
                UnityEngine.Object.Destroy(canvas);
            }
            canvas = null;
            panel = guide = null;
            input = null;
            rows.Clear();
            dashes.Clear();
            results.Clear();
        }

        /// <summary>
        /// Restores a predicate that never blocks before closing and tearing down the UI and the
        /// marker.
        /// </summary>
        public void Dispose()
        {
            mapOverlay.Dispose();
            ForsakenPowerPatch.Blocked = () => false;
            Close();
            ClearGuide();
            DestroyUi();
        }
    }

    /// <summary>
    /// Returning false from the prefix skips StartGuardianPower whenever the current predicate
    /// reports true.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
    internal static class ForsakenPowerPatch
    {
        internal static Func<bool> Blocked = () => false;

        private static bool Prefix() => !Blocked();
    }
}
