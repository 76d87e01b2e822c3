/*
 * Adds a filter bar above the game's native crafting recipe list: a search field, category chips,
 * clear and sort buttons, armour-slot chips and a shortcut hint. The native list is pushed down to
 * make room for the bar. Tick is called repeatedly and drives everything. It rebuilds the bar when
 * the InventoryGui instance changes and removes it when the Ironbound panel is in use or the
 * feature is switched off. Otherwise it mirrors CraftFilter's static state into the widgets and
 * lays them out. Build records an undo action for each native object it alters, and Dispose
 * replays those actions in reverse so the native layout is restored.
 */
using System;
using System.Collections.Generic;
using Ironbound.Configuration;
using Ironbound.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Ironbound.Features.QualityOfLife
{
    /// <summary>Filtered browsing in the native panel, even when the Ironbound inventory palette is disabled.</summary>
    internal sealed class VanillaCraftFilter : IDisposable
    {
        /// <summary>
        /// Chips are square, and one row or column step is ChipSize + Spacing = 32 units.
        /// </summary>
        private const float FieldHeight = 28f;
        private const float ChipSize = 28f;
        private const float Spacing = 4f;
        private readonly InterfaceSettings settings;
        private readonly Theme theme;
        private readonly Func<bool> ironboundPanel;
        /// <summary>
        /// Restore actions recorded by Build, each paired with the native object it touches, so
        /// Dispose can skip objects Unity has already destroyed.
        /// </summary>
        private readonly List<(UnityEngine.Object Target, Action Undo)> undo = new();
        /// <summary>
        /// A null Value marks the craftable-only toggle rather than a category.
        /// </summary>
        private readonly List<(CraftCategory? Value, Image Background, Image Icon)> chips = new();
        private readonly List<(CraftArmorSlot Value, Button Background, TMP_Text Label)> armorChips = new();
        /// <summary>
        /// Every button created here, so Dispose can strip their click listeners.
        /// </summary>
        private readonly List<Button> ownedButtons = new();
        private Button clearButton;
        private Button sortButton;
        private InventoryGui gui;
        private RectTransform root;
        private TMP_InputField search;
        private RectTransform nativeList;
        /// <summary>
        /// Native list geometry from before any shift; each new layout is subtracted from these
        /// values, so the offsets never accumulate.
        /// </summary>
        private Vector2 listPosition, listSize;
        private TMP_Text sortLabel, shortcut;
        private VanillaCraftExtras extras;
        /// <summary>
        /// Last seen CraftFilter.ContextVersion; -1 forces a resync of the search text after Build.
        /// </summary>
        private int context = -1;
        /// <summary>
        /// nextSearch is the unscaled time at which a debounced edit is applied; reserved at -1
        /// makes the first Tick always apply the layout.
        /// </summary>
        private float nextSearch, reserved = -1f;
        private bool pendingSearch;

        internal VanillaCraftFilter(InterfaceSettings settings, Theme theme, Func<bool> ironboundPanel)
        {
            this.settings = settings; this.theme = theme; this.ironboundPanel = ironboundPanel;
        }

        internal void Tick()
        {
            var current = InventoryGui.instance;
            // A new or vanished InventoryGui leaves every stored reference pointing at old
            // objects, so everything is torn down before the new one is adopted.
            if (current != gui) { Dispose(); gui = current; }
            if (!gui) return;
            if (ironboundPanel() || !settings.Features.CraftFilters.Value)
            {
                var removing = root;
                Dispose();
                // Changed is raised only when a bar actually existed and the Ironbound panel is
                // not the reason for removing it.
                if (removing && !ironboundPanel()) CraftFilter.Changed();
                return;
            }
            // While the inventory or crafting panel is hidden, the bar is kept but not updated.
            if (!InventoryGui.IsVisible() || !gui.m_crafting.gameObject.activeInHierarchy) return;
            if (!root) Build(gui);
            // Build leaves root unset when RecipeList is missing, so it is retried on a later
            // tick.
            if (!root) return;
            // A new context discards any pending debounced edit and loads CraftFilter's query into
            // the field.
            if (context != CraftFilter.ContextVersion)
            {
                context = CraftFilter.ContextVersion;
                pendingSearch = false;
                search.SetTextWithoutNotify(CraftFilter.Query);
            }
            if (pendingSearch && Time.unscaledTime >= nextSearch) { pendingSearch = false; CraftFilter.SetQuery(search.text); }
            // Keeps the field in step with query changes made elsewhere, unless the user is
            // editing it or has an edit pending.
            if (search && !pendingSearch && !search.isFocused && search.text != CraftFilter.Query) search.SetTextWithoutNotify(CraftFilter.Query);
            // '/' focuses the search only when no other text input, modal, console, menu or chat
            // has focus.
            if ((Input.inputString.IndexOf('/') >= 0 || Input.GetKeyDown(KeyCode.Slash)) && !UiState.Typing && !UiState.ModalOpen && !Console.IsVisible() && !Menu.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus()))
            {
                EventSystem.current?.SetSelectedGameObject(search.gameObject); search.ActivateInputField();
            }
            // Example: a width of 200 gives (200 + 4) / 32 = 6.375, so 6 columns.
            int columns = Mathf.Max(1, Mathf.FloorToInt((root.rect.width + Spacing) / (ChipSize + Spacing)));
            int visible = 0;
            foreach (var chip in chips)
            {
                bool active = !chip.Value.HasValue || CraftFilter.Present.Contains(chip.Value.Value);
                if (chip.Background.gameObject.activeSelf != active) chip.Background.gameObject.SetActive(active);
                // Visible chips fill rows left to right, starting one row down because the search
                // field takes the top row. With 6 columns, the 8th visible chip (index 7) goes to
                // x = 32, y = 32 + 32 = 64.
                if (active) { chip.Background.At(visible % columns * (ChipSize + Spacing), ChipSize + Spacing + visible / columns * (ChipSize + Spacing), ChipSize, ChipSize); visible++; }
            }
            foreach (var chip in chips)
            {
                // A chip is tinted bright when its category is selected; the null chip follows the
                // craftable-only flag.
                bool enabled = chip.Value.HasValue ? CraftFilter.Categories.Contains(chip.Value.Value) : CraftFilter.CraftableOnly;
                chip.Background.color = enabled ? Color.white : new Color(0.5f, 0.5f, 0.5f);
                chip.Icon.color = enabled ? Color.white : new Color(1f, 1f, 1f, 0.35f);
            }
            bool armorMode = CraftFilter.Categories.Contains(CraftCategory.Armor);
            // Example: 12 visible chips in 6 columns give bottom = 32 + 2 × 32 = 96.
            float bottom = ChipSize + Spacing + Mathf.CeilToInt((float)visible / columns) * (ChipSize + Spacing);
            // Leaves 60 units on the right for the 58-wide shortcut label.
            float width = root.rect.width - 60f;
            clearButton.At(0f, bottom, 44f, 22f);
            sortButton.At(48f, bottom, Mathf.Max(40f, width - 48f), 22f);
            float x = 0f;
            int visibleSlots = 0;
            // Slots are counted first so the chips that are shown can share the row width.
            foreach (var chip in armorChips)
                if (chip.Value == CraftArmorSlot.All || CraftFilter.PresentSlots.Contains(chip.Value)) visibleSlots++;
            foreach (var chip in armorChips)
            {
                bool active = armorMode && (chip.Value == CraftArmorSlot.All || CraftFilter.PresentSlots.Contains(chip.Value));
                chip.Background.gameObject.SetActive(active);
                if (!active) continue;
                const float preferred = 44f;
                // Example: a width of 200 with 5 slots gives (200 − 12) / 5 = 37.6, which is below
                // the preferred 44, so each chip is 37.6 wide.
                float chipWidth = Mathf.Min(preferred, (root.rect.width - Mathf.Max(0, visibleSlots - 1) * 3) / Mathf.Max(1, visibleSlots));
                chip.Background.At(x, bottom + 26f, chipWidth, 22f);
                x += chipWidth + 3f;
                chip.Label.color = CraftFilter.ArmorSlot == chip.Value ? Color.white : new Color(1f, 0.85f, 0.6f, 0.65f);
            }
            // The bar's height is the chip rows plus the 26-unit button row, plus another 26-unit
            // row when armour is selected.
            float reservedHeight = bottom + 26f + (armorMode ? 26 : 0);
            // The native list and root are resized only when the height changes, and always from
            // the stored original geometry.
            if (reserved != reservedHeight)
            {
                reserved = reservedHeight;
                nativeList.anchoredPosition = listPosition - new Vector2(0, reservedHeight);
                nativeList.sizeDelta = listSize - new Vector2(0, reservedHeight);
                root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, reservedHeight);
            }
            sortLabel.text = CraftFilter.CraftableFirst ? "Craftable first" : "Name A–Z";
            // Shows "TAB" when ZInput is absent or the binding string is empty.
            string key = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("Inventory", true) : "TAB";
            shortcut.text = $"/ · {Localization.instance.Localize(string.IsNullOrEmpty(key) ? "TAB" : key)}";
            shortcut.At(root.rect.width - 58f, bottom, 58f, 22f);
            extras?.Tick();
        }

        /// <summary>
        /// Each step checks or resets its own state, so Tick can call this whether or not a bar
        /// exists.
        /// </summary>
        public void Dispose()
        {
            extras?.Dispose();
            extras = null;
            foreach (var button in ownedButtons) if (button) button.onClick.RemoveAllListeners();
            ownedButtons.Clear();
            armorChips.Clear();
            // Restores run newest-first, so later changes are undone before the earlier ones they
            // were layered on.
            for (int i = undo.Count - 1; i >= 0; i--) if (undo[i].Target) undo[i].Undo();
            undo.Clear();
            if (root) { root.gameObject.SetActive(false); Object.Destroy(root.gameObject); }
            root = null;
            chips.Clear();
            // Unregisters the field from UiState.TypingFields, where Build added it.
            if (search) { search.onValueChanged.RemoveAllListeners(); UiState.TypingFields.Remove(search); }
            search = null;
            nativeList = null;
            // Resetting these makes the first Tick after a rebuild reapply the layout and the
            // query.
            reserved = -1f;
            pendingSearch = false;
            context = -1;
        }

        private void Build(InventoryGui g)
        {
            // Without a RecipeList transform, nothing is changed and root stays null.
            if (!(g.m_crafting.Find("RecipeList") is RectTransform list)) return;
            // Initial reserved height; Tick recomputes it from the visible chips.
            const float barHeight = 68f;
            var position = list.anchoredPosition; var size = list.sizeDelta;
            // The list's top-left corner in world space, captured before the list moves, so the
            // bar can sit where the list used to start.
            var screenTopLeft = list.TransformPoint(new Vector3(list.rect.xMin, list.rect.yMax, 0f));
            nativeList = list; listPosition = position; listSize = size;
            list.anchoredPosition = position - new Vector2(0f, barHeight);
            list.sizeDelta = size - new Vector2(0f, barHeight);
            var moved = list;
            var valheimScroll = list.GetComponentInChildren<ScrollRect>(true);
            // A WheelStep is added only if absent; the undo action removes only one added here and
            // restores the original scroll sensitivity.
            if (valheimScroll)
            {
                var sensitivity = valheimScroll.scrollSensitivity;
                var added = !valheimScroll.GetComponent<WheelStep>();
                var step = valheimScroll.GetComponent<WheelStep>() ?? valheimScroll.gameObject.AddComponent<WheelStep>();
                undo.Add((valheimScroll, () => { if (added) Object.Destroy(step); valheimScroll.scrollSensitivity = sensitivity; }));
            }
            undo.Add((moved, () => { moved.anchoredPosition = position; moved.sizeDelta = size; }));
            root = g.m_crafting.Node("Ironbound Craft Filter");
            root.anchorMin = list.anchorMin; root.anchorMax = list.anchorMax; root.pivot = list.pivot;
            root.anchoredPosition = position; root.sizeDelta = new Vector2(list.rect.width, barHeight);
            // Collapsing the anchors and moving the pivot to the top-left gives the bar a fixed
            // size that grows downward from the point assigned next.
            root.anchorMax = root.anchorMin; root.pivot = new Vector2(0f, 1f);
            root.position = screenTopLeft;
            float width = list.rect.width;
            var background = g.m_crafting.Find("Decription");
            // Reuses the description panel's sprite when one exists, and falls back to a plain,
            // slightly darker fill.
            Sprite field = background && background.TryGetComponent(out Image backgroundImage) ? backgroundImage.sprite : null;
            var searchImage = root.Image("Search", field, field ? new Color(0, 0, 0, 0.55f) : new Color(0, 0, 0, 0.6f), true).At(0, 0, width, FieldHeight);
            // The field stays inactive until the input field's viewport, text and placeholder are
            // wired, and is enabled with them in place.
            searchImage.gameObject.SetActive(false);
            searchImage.transform.Image("Glyph", theme.IconSearch, new Color(1, 1, 1, 0.55f), false).At(6, 5, 18, 18);
            var viewport = searchImage.transform.Node("Text Area").Stretch(30, 4, 8, 4);
            viewport.gameObject.AddComponent<RectMask2D>();
            var style = g.m_recipeDecription;
            var placeholder = viewport.Text("Placeholder", "Recipes / ingredients", style.font, 15f, new Color(1, 1, 1, 0.35f), TextAlignmentOptions.MidlineLeft).Stretch(0f, 0f, 0f, 0f);
            var text = viewport.Text("Text", "", style.font, 15f, new Color(1f, 0.85f, 0.6f), TextAlignmentOptions.MidlineLeft).Stretch(0f, 0f, 0f, 0f);
            var input = searchImage.gameObject.AddComponent<TMP_InputField>();
            search = input; input.textViewport = viewport; input.textComponent = text; input.placeholder = placeholder; input.targetGraphic = searchImage; input.characterLimit = 80;
            input.text = CraftFilter.Query;
            searchImage.gameObject.SetActive(true);
            // Each keystroke restarts a 0.18 s wait, and Tick applies the query once it expires.
            input.onValueChanged.AddListener(_ => { pendingSearch = true; nextSearch = Time.unscaledTime + 0.18f; });
            UiState.TypingFields.Add(input);
            var nativeImage = (Image)g.m_craftButton.targetGraphic;
            // Without either tooltip prefab, the chips and the shortcut label get no tooltips.
            GameObject nativeTooltip = VanillaCraftExtras.BackedTooltip(g) ?? g.m_craftButton.GetComponent<UITooltip>()?.m_tooltipPrefab;
            // Array order sets the chip order; the final null entry is the craftable-only toggle.
            var chipSpecifications = new (CraftCategory? Category, Sprite Icon, string Label)[]
            {
                (CraftCategory.Weapons, theme.IconSword, "Weapons"), (CraftCategory.Shields, theme.InventoryShield, "Shields"),
                (CraftCategory.Armor, theme.IconHelm, "Armour"), (CraftCategory.Ammo, theme.IconArrow, "Ammo"),
                (CraftCategory.Tools, theme.IconHammer, "Tools"), (CraftCategory.Health, theme.IconHeart, "Health"),
                (CraftCategory.Stamina, theme.IconBolt, "Stamina"), (CraftCategory.Eitr, theme.IconDrop, "Eitr"),
                (CraftCategory.Materials, theme.IconIngot, "Materials"), (CraftCategory.Meads, theme.HudBottle, "Meads"),
                (CraftCategory.Other, theme.IconOther, "Other"), (null, theme.IconCheck, "Craftable only")
            };
            foreach (var specification in chipSpecifications)
            {
                // A local copy per iteration, so each click handler captures its own category.
                var category = specification.Category;
                // The starting position is a placeholder; Tick repositions every chip.
                var bg = root.Image(specification.Label, nativeImage.sprite, Color.white, true).At(0, ChipSize + Spacing, ChipSize, ChipSize);
                bg.type = Image.Type.Sliced;
                var icon = bg.transform.Image("Icon", specification.Icon, Color.white, false).At(4, 4, 20, 20);
                var button = bg.gameObject.AddComponent<Button>();
                button.targetGraphic = bg; ownedButtons.Add(button);
                button.onClick.AddListener(() => { if (category.HasValue) CraftFilter.Toggle(category.Value); else CraftFilter.ToggleCraftable(); });
                if (nativeTooltip) { var tip = bg.gameObject.AddComponent<UITooltip>(); tip.m_tooltipPrefab = nativeTooltip; tip.m_text = specification.Label; }
                chips.Add((category, bg, icon));
            }
            // Clear resets the search, categories, armour slot and craftable-only flag. It then
            // calls SetQuery when a query was set, and Changed otherwise.
            clearButton = NativeButton(root, g, "Clear", 0f, 54f, 46f, () =>
            {
                pendingSearch = false;
                search.SetTextWithoutNotify("");
                CraftFilter.Categories.Clear(); CraftFilter.ArmorSlot = CraftArmorSlot.All; CraftFilter.CraftableOnly = false;
                if (CraftFilter.Query.Length > 0) CraftFilter.SetQuery("");
                else CraftFilter.Changed();
            });
            sortButton = NativeButton(root, g, "", 50f, 54f, width - 50f, () => { CraftFilter.CraftableFirst = !CraftFilter.CraftableFirst; CraftFilter.Changed(); });
            sortLabel = sortButton.GetComponentInChildren<TMP_Text>();
            sortLabel.enableAutoSizing = true; sortLabel.fontSizeMin = 8f; sortLabel.fontSizeMax = 11f;
            // One button per armour slot, created hidden; Tick shows them only while armour is
            // selected and the slot is present.
            foreach (CraftArmorSlot slot in Enum.GetValues(typeof(CraftArmorSlot)))
            {
                var value = slot;
                var button = NativeButton(root, g, slot.ToString(), 0f, 80f, 30f, () => CraftFilter.SelectSlot(value));
                armorChips.Add((slot, button, button.GetComponentInChildren<TMP_Text>()));
                button.gameObject.SetActive(false);
            }
            // Tick replaces both the text and the position on every update.
            shortcut = root.Text("Shortcuts", "", style.font, 11f, style.color, TextAlignmentOptions.MidlineRight).At(0, 84f, width, 16f);
            shortcut.enableAutoSizing = true; shortcut.fontSizeMin = 8f; shortcut.fontSizeMax = 11f; shortcut.overflowMode = TextOverflowModes.Ellipsis;
            if (nativeTooltip) { shortcut.raycastTarget = true; var tip = shortcut.gameObject.AddComponent<UITooltip>(); tip.m_tooltipPrefab = nativeTooltip; tip.m_text = "/ focuses recipe search. Your inventory key closes the panel."; }
            extras = new VanillaCraftExtras(g);
            CraftFilter.Changed();
        }

        /// <summary>
        /// Builds a 22-unit-high button with the native craft button's sprite, colour tint and
        /// recipe font, and registers it in ownedButtons for Dispose.
        /// </summary>
        private Button NativeButton(Transform parent, InventoryGui g, string text, float x, float y, float width, Action action)
        {
            var image = (Image)g.m_craftButton.targetGraphic;
            var button = parent.Button(text, image.sprite, image.sprite, action).At(x, y, width, 22f);
            button.transition = Selectable.Transition.ColorTint;
            button.colors = g.m_craftButton.colors;
            button.transform.Text("Label", text, g.m_recipeDecription.font, 11f, g.m_recipeDecription.color, TextAlignmentOptions.Midline).Stretch(2f, 0f, 2f, 0f);
            ownedButtons.Add(button);
            return button;
        }
    }
}
