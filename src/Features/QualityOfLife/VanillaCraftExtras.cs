/*
 * Adds a craft-amount stepper (minus button, two-digit number field, plus button) beside the
 * inventory craft button. It also rewrites each recipe requirement row to show how much the player
 * has in their bag and in nearby containers. The constructor builds the hidden widget, snapshots
 * each requirement row's label and tooltip settings, and turns on label auto-sizing. Each Tick
 * resets the amount on a recipe change, narrows the craft button while the widget shows, lowers
 * the amount to what is affordable and refreshes counts at most every 0.2 seconds. Every amount
 * change goes through SetAmount into CraftAmount, and Dispose undoes all layout and row changes
 * from the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Ironbound.Features.NearbyStorage;
using Ironbound.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.Features.QualityOfLife;

internal sealed class VanillaCraftExtras : IDisposable {
    private readonly InventoryGui gui;
    private readonly RectTransform craft, root;
    private readonly Vector2 position, size;
    private readonly TMP_InputField amount;
    private readonly List<Button> buttons = [];
    private readonly List<RequirementView> requirements = [];
    /// <summary>
    /// Keyed by the item's shared name. Inventory holds the player inventory count minus the
    /// scope's count, and Containers holds the scope's count; Tick adds them back together for
    /// display.
    /// </summary>
    private readonly Dictionary<string, (int Inventory, int Containers)> counts = [];
    /// <summary>
    /// Private members reached by reflection. The selected entry is a nested RecipeDataPair whose
    /// Recipe and ItemData are read each time. A non-null ItemData forces the amount to 1 and makes
    /// the requirement level that item's quality plus one.
    /// </summary>
    private static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    private static readonly Type Pair = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
    private static readonly PropertyInfo RecipeProperty = AccessTools.Property(Pair, "Recipe");
    private static readonly PropertyInfo ItemProperty = AccessTools.Property(Pair, "ItemData");
    private Recipe previousRecipe;
    private bool shifted, nearbyCounts;
    /// <summary>
    /// Unscaled time after which Tick recomputes counts; setting it to 0 forces a refresh on the
    /// next Tick.
    /// </summary>
    private float nextCounts;

    /// <summary>
    /// Returns the tooltip prefab used by the player inventory grid elements, or null when the
    /// grid, its element prefab or its tooltip is missing.
    /// </summary>
    internal static GameObject BackedTooltip(InventoryGui gui) {
        return gui.m_playerGrid == null || gui.m_playerGrid.m_elementPrefab == null ? null : gui.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true)?.m_tooltipPrefab;
    }

    internal VanillaCraftExtras(InventoryGui gui) {
        this.gui = gui;
        craft = (RectTransform)gui.m_craftButton.transform;
        position = craft.anchoredPosition;
        size = craft.sizeDelta;
        // The root is anchored at the craft button's anchorMin with a left pivot and is 100 wide.
        // The layout is minus at 0–26, the field at 27–73 and plus at 74–100.
        root = craft.parent.Node("Ironbound Vanilla Craft Amount");
        root.anchorMin = craft.anchorMin;
        root.anchorMax = craft.anchorMin;
        root.pivot = new Vector2(0, .5f);
        root.sizeDelta = new(100, craft.rect.height);
        MakeButton("−", 0, -1);
        MakeButton("+", 74, 1);
        var original = (Image)gui.m_craftButton.targetGraphic;
        var field = root.Image("Amount", original.sprite, Color.white, true).At(27, 0, 46, craft.rect.height);
        // The field stays inactive while the input component is added and wired, so it is enabled
        // only once its viewport and text are set.
        field.gameObject.SetActive(false);
        var clip = field.transform.Node("Text area").Stretch(2, 0, 2, 0);
        clip.gameObject.AddComponent<RectMask2D>();
        var text = clip.Text("Value", "1", gui.m_recipeDecription.font, 15, gui.m_recipeDecription.color, TextAlignmentOptions.Midline).Stretch();
        amount = field.gameObject.AddComponent<TMP_InputField>();
        amount.textViewport = clip; amount.textComponent = text; amount.targetGraphic = field;
        amount.contentType = TMP_InputField.ContentType.IntegerNumber; amount.characterLimit = 2;
        amount.SetTextWithoutNotify("1");
        // Empty or unparsable text falls back to 1; SetAmount clamps any other value.
        amount.onEndEdit.AddListener(value => SetAmount(int.TryParse(value, out var parsed) ? parsed : 1));
        UiState.TypingFields.Add(amount);
        field.gameObject.SetActive(true);
        root.gameObject.SetActive(false);
        var backed = BackedTooltip(gui);
        foreach (var row in gui.m_recipeRequirementList) {
            if (!row) continue;
            var amountLabel = row.transform.Find("res_amount").GetComponent<TMP_Text>();
            var icon = row.transform.Find("res_icon").GetComponent<Image>();
            var name = row.transform.Find("res_name").GetComponent<TMP_Text>();
            var tooltip = row.GetComponent<UITooltip>();
            requirements.Add(new() {
                Icon = icon, Amount = amountLabel, Tooltip = tooltip, Name = name,
                TooltipText = tooltip ? tooltip.m_text : "", TooltipTopic = tooltip ? tooltip.m_topic : "",
                TooltipAnchor = tooltip ? AccessTools.Field(typeof(UITooltip), "m_anchor").GetValue(tooltip) as RectTransform : null,
                TooltipPosition = tooltip ? (Vector2)AccessTools.Field(typeof(UITooltip), "m_fixedPosition").GetValue(tooltip) : default,
                TooltipPrefab = tooltip ? tooltip.m_tooltipPrefab : null, AmountText = amountLabel.text,
                Auto = amountLabel.enableAutoSizing, Min = amountLabel.fontSizeMin, Max = amountLabel.fontSizeMax, Size = amountLabel.fontSize
            });
            // Row tooltips switch to the inventory grid's prefab; the original prefab is kept in
            // the snapshot for Dispose.
            if (tooltip && backed) tooltip.m_tooltipPrefab = backed;
            // Auto-sizing lets the longer "have / need" text shrink down to size 9 without growing
            // past the original size.
            amountLabel.enableAutoSizing = true; amountLabel.fontSizeMin = 9; amountLabel.fontSizeMax = amountLabel.fontSize;
        }
    }

    /// <summary>
    /// Each press adds direction to the current CraftAmount.Amount, and SetAmount clamps the
    /// result.
    /// </summary>
    private void MakeButton(string text, float x, int direction) {
        var graphic = (Image)gui.m_craftButton.targetGraphic;
        var button = root.Button(text, graphic.sprite, graphic.sprite,
            () => SetAmount(CraftAmount.Amount + direction)).At(x, 0, 26, craft.rect.height);
        button.transition = Selectable.Transition.ColorTint;
        button.colors = gui.m_craftButton.colors;
        button.transform.Text("Label", text, gui.m_recipeDecription.font, 17, gui.m_recipeDecription.color, TextAlignmentOptions.Midline)
            .Stretch();
        buttons.Add(button);
    }

    /// <summary>
    /// Clamps the request to 1..CraftAmount.Max, then binary-searches the largest affordable
    /// amount. For example, with a request of 10 and 6 affordable, the search tries mid 6 (ok), 8
    /// (fails, upper becomes 7), then 7 (fails, upper becomes 6), and stops at 6. The result is
    /// never below 1, even when one craft is unaffordable.
    /// </summary>
    private void SetAmount(int requested) {
        var player = Player.m_localPlayer;
        var pair = Selected.GetValue(gui);
        var recipe = RecipeProperty.GetValue(pair) as Recipe;
        // Does nothing without a player or recipe, or while a craft is in progress.
        if (!player || !recipe || gui.m_craftProgressPanel.gameObject.activeSelf) return;
        if (ItemProperty.GetValue(pair) != null) requested = 1;
        var result = 1; requested = Mathf.Clamp(requested, 1, CraftAmount.Max);
        // With the no-cost cheat, the clamped request is taken as is.
        if (player.NoCostCheat()) result = requested; else while (result < requested) {
            var mid = (result + requested + 1) / 2;
            if (player.HaveRequirements(recipe, false, 1, mid)) result = mid; else requested = mid-1;
        }
        CraftAmount.Amount = result; CraftAmount.Apply(gui);
        amount.SetTextWithoutNotify(result.ToString());
    }

    internal void Tick() {
        var player = Player.m_localPlayer; if (!player || !gui) return;
        var pair = Selected.GetValue(gui);
        var recipe = RecipeProperty.GetValue(pair) as Recipe;
        var item = ItemProperty.GetValue(pair) as ItemDrop.ItemData;
        var progress = gui.m_craftProgressPanel.gameObject.activeSelf;
        // Outside a running craft, the amount goes back to 1 whenever the recipe changes, and it
        // is held at 1 while an item is selected.
        if (!progress && (recipe != previousRecipe || item != null)) { CraftAmount.Amount = 1; CraftAmount.Apply(gui); }
        if (recipe != previousRecipe) nextCounts = 0;
        previousRecipe = recipe;
        var show = recipe && item == null && !progress && gui.m_craftButton.gameObject.activeInHierarchy;
        // The button is shifted only once per showing. The root is placed at the button's old left
        // edge, vertically centred. The button then loses 106 of width (at least 60 remains) and
        // moves by 106*(1-pivot.x). With pivot.x 0.5 the centre moves 53 right, so the right edge
        // stays put.
        if (show && !shifted) {
            var w = craft.rect.width; var h = craft.rect.height;
            root.anchoredPosition = position + new Vector2(-w * craft.pivot.x, h * (.5f - craft.pivot.y));
            root.position = craft.TransformPoint(new(craft.rect.xMin, craft.rect.center.y, 0));
            craft.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(60, w - 106));
            craft.anchoredPosition = position + new Vector2(106 * (1 - craft.pivot.x), 0);
            shifted = true;
        } else if (!show && shifted) RestoreButton();
        root.gameObject.SetActive(show);
        // Skipped while the field has focus so typing is not overwritten.
        if (show && !amount.isFocused) {
            // If the stored amount is no longer affordable, SetAmount lowers it to the largest
            // affordable value.
            if (CraftAmount.Amount > 1 && !player.HaveRequirements(recipe, false, 1, CraftAmount.Amount) && !player.NoCostCheat()) SetAmount(CraftAmount.Amount);
            amount.SetTextWithoutNotify(CraftAmount.Amount.ToString());
        }
        var level = item == null ? 1 : item.m_quality + 1;
        // The multi-craft amount is applied only to new crafts when the amount is above 1 or
        // AltPlace is held.
        var multiplier = item == null && (CraftAmount.Amount > 1 || ZInput.GetButton("AltPlace")) ? gui.m_multiCraftAmount : 1;
        var settings = StorageRuntime.Settings;
        var includeNearby = settings != null && settings.Enabled.Value && StorageRuntime.Registry != null;
        // Counts are also rebuilt as soon as the nearby-storage setting flips, without waiting for
        // the timer.
        if (Time.unscaledTime >= nextCounts || includeNearby != nearbyCounts) {
            nextCounts = Time.unscaledTime + .2f; nearbyCounts = includeNearby; counts.Clear();
            // The scope exists only when nearby storage is enabled and is disposed at the end of
            // this block.
            using var scope = includeNearby ? new ResourceScope(player, StorageRuntime.Registry!, false, false) : null;
            if (recipe) foreach (var resource in recipe.m_resources) if (resource.m_resItem) {
                var name = resource.m_resItem.m_itemData.m_shared.m_name;
                // A resource listed twice is counted once.
                if (!counts.ContainsKey(name)) {
                    var bag = player.GetInventory().CountItems(name);
                var extra = scope?.Count(name, -1, true) ?? 0;
                    counts.Add(name, (bag - extra, extra));
                }
            }
        }
        var station = player.GetCurrentCraftingStation();
        // A row is matched to a resource by icon sprite and localized name, a non-zero amount at
        // this level, and an upgrader flag that agrees with the current station.
        foreach (var view in requirements) if (recipe && view.Icon.gameObject.activeInHierarchy && view.Amount.enabled)
            foreach (var resource in recipe.m_resources)
                if (resource.m_resItem && resource.m_resItem.m_itemData.GetIcon() == view.Icon.sprite && resource.GetAmount(level) > 0 &&
                    (station ? station.m_upgrader == resource.m_upgraderResource : !resource.m_upgraderResource) &&
                    Localization.instance.Localize(resource.m_resItem.m_itemData.m_shared.m_name) == view.Name.text &&
                    counts.TryGetValue(resource.m_resItem.m_itemData.m_shared.m_name, out var value)) {
                    var bag = value.Inventory;
                    var nearby = value.Containers;
                    var total = bag + nearby;
                    var need = resource.GetAmount(level) * multiplier;
                    view.Amount.text = total + " / " + need;
                    if (view.Tooltip)
                        view.Tooltip.Set(Localization.instance.Localize(resource.m_resItem.m_itemData.m_shared.m_name),
                            $"In your bag: {bag}\nNearby chests: {nearby}\nTotal available: {total}\nRequired: {need}",
                            view.TooltipAnchor, view.TooltipPosition);
                    // Only the first matching resource updates a row.
                    break;
                }
    }

    /// <summary>
    /// Restores the size and position captured in the constructor. Shifted is cleared even if the
    /// button is gone, so the next showing shifts it again.
    /// </summary>
    private void RestoreButton() {
        if (craft) { craft.anchoredPosition = position; craft.sizeDelta = size; }
        shifted = false;
    }

    /// <summary>
    /// Listeners are removed before the root is destroyed. A row tooltip that is currently shown,
    /// read through the static private m_current, is hidden before its text and prefab are reset.
    /// </summary>
    public void Dispose() {
        RestoreButton();
        if (amount) { amount.onEndEdit.RemoveAllListeners(); UiState.TypingFields.Remove(amount); }
        foreach (var button in buttons) if (button) button.onClick.RemoveAllListeners();
        if (root) { root.gameObject.SetActive(false); UnityEngine.Object.Destroy(root.gameObject); }
        foreach (var view in requirements) {
            if (view.Amount) { view.Amount.enableAutoSizing = view.Auto; view.Amount.fontSizeMin = view.Min;
                view.Amount.fontSizeMax = view.Max; view.Amount.fontSize = view.Size; view.Amount.text = view.AmountText; }
            if (view.Tooltip) {
                if (AccessTools.Field(typeof(UITooltip), "m_current").GetValue(null) is UITooltip current &&
                    current == view.Tooltip)
                    UITooltip.HideTooltip();
                view.Tooltip.m_text = view.TooltipText; view.Tooltip.m_topic = view.TooltipTopic;
                view.Tooltip.m_tooltipPrefab = view.TooltipPrefab;
            }
        }
        requirements.Clear();
        // Clears the shared amount state so no multi-craft value outlives the widget.
        CraftAmount.Reset();
    }

    /// <summary>
    /// Holds references to one requirement row and the original label and tooltip values that
    /// Dispose writes back.
    /// </summary>
    private sealed class RequirementView {
        internal Image Icon;
        internal TMP_Text Amount, Name;
        internal UITooltip Tooltip;
        internal GameObject TooltipPrefab;
        internal RectTransform TooltipAnchor;
        internal Vector2 TooltipPosition;
        internal string TooltipText = "", TooltipTopic = "", AmountText = "";
        internal bool Auto; internal float Min, Max, Size;
    }
}
