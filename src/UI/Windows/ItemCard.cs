/*
 * Turns the game's multi-line item tooltip text into a laid-out hover card, and also shows plain
 * text bodies such as set-bonus previews in the same frame. Show and ShowDetails must be called
 * again and again while a hover lasts, because the delay only runs out across repeated calls; each
 * call toggles visibility, rebuilds the card only when the snapshot fields say something changed,
 * and places it again. A rebuild runs Fill, which parses the tooltip through Parse, Split and Stat
 * into grouped rows and effects, then stacks Paragraph and Row children down the content node and
 * sizes the root to fit. Position then follows the pointer or the anchor, and FitOnScreen scales,
 * flips and clamps the card inside the root canvas. Fill stores the parsed equipped counterpart in
 * comparisonStats before any Row runs, because Delta reads it to annotate each value.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Ironbound.Features.QualityOfLife;
using TMPro;

namespace Ironbound.UI.Windows;

/// <summary>
/// Ironbound's item tooltip. The game's tooltip text is split back into its
/// description, stats and effects and laid out as a card, with weight, quality
/// and value gathered at the foot.
/// </summary>
internal sealed class ItemCard
{
    internal const string Name = "Ironbound Item Tooltip";
    /// <summary>
    /// Unscaled card width; FitOnScreen scales the whole root instead of changing it. With Pad
    /// taken off both sides, 288 units (320 - 2 × 16) are left for text, the figure written
    /// directly into the title and kind sizes.
    /// </summary>
    private const float Width = 320f;
    private const float Pad = 16f;
    /// <summary>
    /// Horizontal gap between the anchor and the card, used both when the card sits to the right
    /// and when FitOnScreen flips it to the left.
    /// </summary>
    private const float Offset = 16f;

    /// <summary>
    /// How long a hover has to run before the card appears.
    /// </summary>
    private const float HoverDelay = 0.25f;

    private readonly Theme theme;
    private readonly RectTransform root;
    private readonly RectTransform content;
    private readonly TextMeshProUGUI title;
    private readonly TextMeshProUGUI kind;
    /// <summary>
    /// Together with the shown* fields below, a snapshot of the item state the current children
    /// were built from; Show rebuilds only when one differs. Show clears it when the card hides, so
    /// the next appearance always rebuilds.
    /// </summary>
    private ItemDrop.ItemData? shown;
    private int shownStack;
    private int shownQuality;
    private float shownDurability;
    private bool shownEquipped;
    /// <summary>
    /// Cache for ShowDetails, which rebuilds only when the body, heading or caption differs from
    /// these.
    /// </summary>
    private string? shownDetails;
    private string shownDetailsHeading = "";
    private string shownDetailsCaption = "";
    /// <summary>
    /// The item last passed to Show and the unscaled time it became hovered, so the delay still
    /// runs when the game's time scale is zero.
    /// </summary>
    private ItemDrop.ItemData? hovered;
    private float hoveredSince;
    /// <summary>
    /// The same timer for ShowDetails. It is keyed only on whether there is a body at all, so
    /// moving from one non-empty body to another does not restart the delay.
    /// </summary>
    private float detailsSince;
    private bool detailsPending;
    /// <summary>
    /// Reusable four-slot buffer for GetWorldCorners, so that measuring does not allocate.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];
    /// <summary>
    /// At most eight quality pips; an item with a higher maximum quality shows only eight.
    /// </summary>
    private readonly Image[] stars = new Image[8];

    /// <summary>
    /// The equipped item the hovered one is weighed against. Its stats are parsed
    /// alongside, so each row can be matched by token and label.
    /// </summary>
    private ItemDrop.ItemData? shownComparison;
    /// <summary>
    /// Parsed tooltip of shownComparison, set by Fill only while comparing is on; while it is null,
    /// Delta adds nothing.
    /// </summary>
    private Parsed? comparisonStats;
    private bool comparing;
    /// <summary>
    /// The counterpart's quality at the last fill, so upgrading the equipped item also triggers a
    /// rebuild.
    /// </summary>
    private int comparisonQuality;

    internal ItemCard(Theme theme, RectTransform parent)
    {
        this.theme = theme;
        root = Ugui.Node(parent, Name);
        // Top-left pivot and anchors make anchoredPosition an offset from the parent's top-left
        // corner, which is why Position negates the y of its downward-measured anchor.
        root.pivot = root.anchorMin = root.anchorMax = new Vector2(0f, 1f);

        // Frame and outline stretch over the whole root, so they follow the root.sizeDelta set at
        // the end of each build.
        Ugui.Stretch(Ugui.Image(root, "Frame", theme.PackSurface, Palette.Hex(0x0C0F11, 0.98f)), 0f, 0f, 0f, 0f);
        Ugui.Stretch(Ugui.Image(root, "Outline", theme.PackEdge, InventoryCategories.Gold), 0f, 0f, 0f, 0f);

        // Long names shrink from 21 down to 15 points to fit the 288-unit title box.
        title = Ugui.At(Ugui.Text(root, "Name", "", theme.Heading, 21f, InventoryCategories.Gold), Pad, 12f, 288f, 31f);
        title.enableAutoSizing = true;
        title.fontSizeMin = 15f;
        title.fontSizeMax = 21f;

        kind = Ugui.At(
            Ugui.Text(root, "Kind", "", theme.Strong, 10.5f, InventoryCategories.Material, TextAlignmentOptions.MidlineLeft, 1.8f),
            Pad, 44f, 288f, 19f
        );

        // Pips are created once and hidden; Fill places and shows as many as the item needs.
        for (var i = 0; i < stars.Length; i++)
        {
            stars[i] = Ugui.At(Ugui.Image(root, $"Quality star {i}", theme.HudStar, InventoryCategories.Gold), 0f, 22f, 8f, 8f);
            stars[i].enabled = false;
        }

        // Content starts 72 units below the top, under the title and kind lines; children are
        // placed by y offsets inside it, so each height calculation adds that 72 back.
        content = Ugui.At(Ugui.Node(root, "Content"), 0f, 72f, Width, 0f);
        root.gameObject.SetActive(false);
    }

    /// <summary>
    /// Siblings draw in hierarchy order, so the card gets a canvas of its own
    /// sorted above the one it sits in.
    /// </summary>
    private void Raise()
    {
        // Reuses a canvas added on an earlier show instead of adding a second one.
        Canvas own = root.TryGetComponent(out Canvas c) ? c : root.gameObject.AddComponent<Canvas>();
        Canvas? parent = root.parent ? root.parent.GetComponentInParent<Canvas>() : null;
        own.overrideSorting = true;
        own.sortingLayerID = parent ? parent.rootCanvas.sortingLayerID : 0;
        // Sorts 100 above the enclosing root canvas on the same layer; with no parent canvas it
        // falls back to layer 0, order 100.
        own.sortingOrder = (parent ? parent.rootCanvas.sortingOrder : 0) + 100;
    }

    internal void Destroy()
    {
        // Unity's object check, so the card may already have been destroyed along with its parent.
        if (root)
        {
            // Deactivated first so the card disappears right away, because Object.Destroy only
            // takes effect at the end of the frame.
            root.gameObject.SetActive(false);
            Object.Destroy(root.gameObject);
        }
    }

    /// <summary>
    /// Shows a bare body of text in the tooltip's header styling - the set-bonus
    /// preview, which has no item and no stats to build a card from. The placement
    /// is the card's own, so the preview and the item read as the same object.
    /// </summary>
    internal void ShowDetails(string body, Rect area, string heading = "Set Bonus", string caption = "EQUIPMENT · SET EFFECTS")
    {
        // Does nothing once the root has been destroyed.
        if (!root)
        {
            return;
        }

        // Delay example: a body first arrives at t = 10.0, so detailsSince is 10.0; calls before
        // 10.25 keep the card hidden, and later ones show it. An empty body clears the pending
        // flag, so the next body waits the full delay again.
        var has = !string.IsNullOrEmpty(body);
        if (!has)
        {
            detailsPending = false;
        }
        else if (!detailsPending)
        {
            detailsPending = true;
            detailsSince = Time.unscaledTime;
        }
        has &= Time.unscaledTime - detailsSince >= HoverDelay;

        // Visibility is toggled only on a change, and Raise runs only as the card appears.
        if (root.gameObject.activeSelf != has)
        {
            root.gameObject.SetActive(has);
            if (has)
            {
                Raise();
            }
        }

        if (!has)
        {
            return;
        }

        // The layout is rebuilt only when the text changes; the card is still positioned again on
        // every call.
        if (shownDetails != body || shownDetailsHeading != heading || shownDetailsCaption != caption)
        {
            shownDetails = body;
            shownDetailsHeading = heading;
            shownDetailsCaption = caption;
            title.text = heading;
            // Restores the full title width, because Fill narrows it to make room for quality
            // pips.
            title.rectTransform.sizeDelta = new Vector2(288f, 31f);
            foreach (var star in stars)
            {
                star.enabled = false;
            }

            kind.text = caption;

            Ugui.Clear(content, null);
            var height = Paragraph(Restyle(body), theme.Body, 13f, Palette.Bone, Pad, 288f, 0f);
            // Root height is the 72-unit header, plus the paragraph, plus bottom padding.
            root.sizeDelta = new Vector2(Width, 72f + height + Pad);
        }

        Position(area);
    }

    internal void Show(ItemDrop.ItemData? item, Player player, Rect slot)
    {
        // Any change of hovered item, including to null, restarts the hover timer.
        if (hovered != item)
        {
            hovered = item;
            hoveredSince = Time.unscaledTime;
        }
        // A null item hides the card at once; a non-null one shows only after HoverDelay of
        // unbroken hovering.
        var has = item != null && Time.unscaledTime - hoveredSince >= HoverDelay;

        if (root.gameObject.activeSelf != has)
        {
            root.gameObject.SetActive(has);
            if (has)
            {
                Raise();
            }
        }

        if (item == null || !has)
        {
            // Forgetting the snapshot forces a full rebuild when the card next appears.
            shown = null;
            return;
        }

        var counterpart = Comparison(player, item);
        // Comparison mode needs both an equipped counterpart and a held Shift key, checked on
        // every call so pressing or releasing Shift rebuilds the card.
        var comparing = counterpart != null && (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true));

        // Any change in identity, stack, quality, equip state, durability, counterpart, its
        // quality or compare mode rebuilds. Durability is a float, so it is checked with
        // Mathf.Approximately.
        if (item != shown || item.m_stack != shownStack || item.m_quality != shownQuality
            || counterpart != shownComparison || comparing != this.comparing || (counterpart?.m_quality ?? 0) != comparisonQuality
            || item.m_equipped != shownEquipped || !Mathf.Approximately(item.m_durability, shownDurability))
        {
            shown = item;
            shownStack = item.m_stack;
            shownQuality = item.m_quality;
            shownEquipped = item.m_equipped;
            shownDurability = item.m_durability;
            shownComparison = counterpart;
            comparisonQuality = counterpart?.m_quality ?? 0;
            // Written through this. because the local of the same name shadows the field.
            this.comparing = comparing;
            Fill(item, player);
        }
        // Runs every call so the card keeps following the pointer.
        Position(slot);
    }

    /// <summary>
    /// With the mouse in use the card follows the pointer; otherwise it sits beside
    /// the anchor it was handed.
    /// </summary>
    private void Position(Rect anchor)
    {
        // The pointer path is taken unless a gamepad is active and the mouse is not.
        if (!ZInput.IsGamepadActive() || ZInput.IsMouseActive())
        {
            RectTransform? frame = root.parent as RectTransform;
            if (frame != null)
            {
                Canvas canvas = frame.GetComponentInParent<Canvas>();
                // Screen-space overlay canvases need a null camera for the conversion; other
                // render modes use the canvas's world camera.
                Camera? eye = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(frame, ZInput.pointerPosition, eye, out Vector2 pointer))
                {
                    // Turns the pivot-relative, y-up local point into a zero-size rect measured
                    // from the frame's top-left with y down. Example: a frame from (-960, -540) to
                    // (960, 540) with the pointer at local (0, 0) gives (960, 540), so the card
                    // lands at x 976 and 540 down.
                    anchor = new Rect(pointer.x - frame.rect.xMin, frame.rect.yMax - pointer.y, 0f, 0f);
                }
            }
        }

        // The card's top-left sits Offset to the right of the anchor's right edge, level with its
        // top.
        root.anchoredPosition = new Vector2(anchor.xMax + Offset, -anchor.y);
        FitOnScreen(anchor);
    }

    /// <summary>
    /// World-space corners in the space the card is parented into, so the screen edge can be
    /// judged in the card's own units. The card is scaled to fit, and a scaled object's
    /// <c>rect</c> still reports the size it would be at scale 1.
    /// </summary>
    private Rect Bounds(RectTransform rect, Transform space)
    {
        rect.GetWorldCorners(corners);
        var low = new Vector2(float.MaxValue, float.MaxValue);
        var high = new Vector2(float.MinValue, float.MinValue);
        foreach (Vector3 c in corners)
        {
            // Taking the min and max over all four transformed corners gives a tight box even if
            // the space is flipped or rotated.
            Vector2 p = space.InverseTransformPoint(c);
            low = Vector2.Min(low, p);
            high = Vector2.Max(high, p);
        }
        return Rect.MinMaxRect(low.x, low.y, high.x, high.y);
    }

    /// <summary>
    /// Measures the card against the root canvas, scales it down until it fits, moves it to
    /// the left of the slot when it would run off the right edge, and clamps it inside the canvas.
    /// </summary>
    private void FitOnScreen(Rect slot)
    {
        Canvas? owner = root.parent.GetComponentInParent<Canvas>();
        // Without a canvas, or a root canvas with a RectTransform, the card keeps its position
        // unscaled and unclamped.
        if (!owner || owner.rootCanvas.transform is not RectTransform frame)
        {
            return;
        }

        Rect area = Bounds(frame, root.parent);
        const float Margin = 8f;
        // Scale is reset and then set again from the unscaled rect, so the result depends only on
        // the current size and never on the previous scale.
        root.localScale = Vector3.one;
        // Never scales up. Example: an area 600 tall and a card 800 tall give (600 - 16) / 800 =
        // 0.73; if the width allows more, 0.73 wins.
        var fit = Mathf.Min(1f, (area.height - Pad) / root.rect.height, (area.width - Pad) / Width);
        // The 0.1 floor keeps the scale positive even when the canvas is smaller than the padding.
        root.localScale = Vector3.one * Mathf.Max(0.1f, fit);

        Rect card = Bounds(root, root.parent);
        if (card.xMax > area.xMax - Margin)
        {
            // Flips the card so its right edge, at its current scale, sits Offset to the left of
            // the anchor's left edge.
            root.anchoredPosition = new Vector2(slot.xMin - Width * root.localScale.x - Offset, -slot.y);
            card = Bounds(root, root.parent);
        }

        // A positive shift pushes the card in from the left margin and a negative one pulls it in
        // from the right; drop does the same vertically. Both are in the parent's local units, so
        // they add straight onto anchoredPosition.
        var shift = Mathf.Max(0f, area.xMin + Margin - card.xMin) - Mathf.Max(0f, card.xMax - area.xMax + Margin);
        var drop = Mathf.Max(0f, area.yMin + Margin - card.yMin) - Mathf.Max(0f, card.yMax - area.yMax + Margin);
        root.anchoredPosition += new Vector2(shift, drop);
    }

    private static Parsed Parse(string raw)
    {
        var result = new Parsed();
        // Paragraphs: the first is the description, the second the stats, and
        // each one after that an effect.
        var blocks = new List<List<string>> { new List<string>() };
        // A blank line starts a new block only if the current one has lines, so runs of blank
        // lines never make empty blocks in the middle; only a trailing one can stay empty, and it
        // is skipped below.
        foreach (var line in raw.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                if (blocks[blocks.Count - 1].Count > 0)
                {
                    blocks.Add(new List<string>());
                }
                continue;
            }
            blocks[blocks.Count - 1].Add(trimmed);
        }

        for (var index = 0; index < blocks.Count; index++)
        {
            var block = blocks[index];
            if (block.Count == 0)
            {
                continue;
            }

            if (index == 0)
            {
                foreach (var line in block)
                {
                    // Description lines are localized here; stats and effect lines are localized
                    // inside Split.
                    result.About.Add(Localization.instance.Localize(line));
                }
            }
            else if (index == 1)
            {
                foreach (var line in block)
                {
                    Stat(result, Split(line));
                }
            }
            else
            {
                var last = result.Effects.Count > 0 ? result.Effects[result.Effects.Count - 1] : null;
                var head = Split(block[0]);
                // A set header is either an orange-coloured first line with no label or a line
                // written from the item_seteffect token.
                var sets = (block[0].StartsWith("<color=orange>") && head.Label.Length == 0) || head.Token == "item_seteffect";

                // A block of labelled rows after an effect with none of its own
                // carries that effect's rows.
                if (!sets && last != null && last.Rows.Count == 0 && AllFigures(block))
                {
                    foreach (var line in block)
                    {
                        last.Rows.Add(Split(line));
                    }
                }
                else
                {
                    var effect = new Effect();
                    var first = 0;
                    if (sets)
                    {
                        // For an item_seteffect header the label and value are joined again around
                        // a colon. Starting the rows at the second line keeps the header from also
                        // appearing as text.
                        effect.Name = Tags.Replace(head.Token == "item_seteffect" ? $"{head.Label}: {head.Value}" : head.Value, "").Trim();
                        first = 1;
                    }

                    // Lines with a label are rows, the rest are words.
                    for (var line = first; line < block.Count; line++)
                    {
                        var parts = Split(block[line]);
                        if (parts.Label.Length > 0)
                        {
                            effect.Rows.Add(parts);
                        }
                        else
                        {
                            // Unlabelled lines keep their words but lose their markup.
                            effect.About.Add(Tags.Replace(parts.Value, ""));
                        }
                    }
                    result.Effects.Add(effect);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Whether every line of the block is a labelled row.
    /// </summary>
    private static bool AllFigures(List<string> block)
    {
        foreach (var line in block)
        {
            if (Split(line).Label.Length == 0)
            {
                return false;
            }
        }
        return true;
    }

    private static Line Split(string raw)
    {
        // A token is captured only when the raw line starts with $ and lowercase letters or
        // underscores, e.g. "$item_weight…" gives "item_weight"; otherwise it is empty.
        var match = Token.Match(raw);
        var token = match != null && match.Success ? match.Groups[1].Value : "";
        // The localized line is split at its first colon. With no colon, or one at the very start,
        // the whole text is the value. The label loses its tags, but the value keeps them so
        // Restyle can recolour it later.
        var text = Localization.instance.Localize(raw);
        var colon = text.IndexOf(':');
        if (colon <= 0)
        {
            return new Line { Token = token, Value = text };
        }
        return new Line { Token = token, Label = Tags.Replace(text.Substring(0, colon), "").Trim(), Value = text.Substring(colon + 1).Trim() };
    }

    private static void Stat(Parsed p, Line line)
    {
        var token = line.Token;
        // Dropped lines; quality is shown in the footer from the item's own quality instead.
        if (Skipped.Contains(token))
        {
            return;
        }

        // Weight, value and durability are held apart for the end of the card and the footer;
        // no-teleport becomes a flag shown as a warning line.
        switch (token)
        {
            case "item_weight": p.Weight = line; return;
            case "item_value": p.Value = line; return;
            case "item_durability": p.Durability = line; return;
            case "item_noteleport": p.NoTeleport = true; return;
            case "item_repairlevel":
            case "item_crafter":
                p.Notes.Add($"{line.Label}: {Tags.Replace(line.Value, "")}");
                return;
        }
        // Any other unlabelled line becomes a note instead of a row.
        if (line.Label.Length == 0)
        {
            p.Notes.Add(Tags.Replace(line.Value, ""));
            return;
        }
        if (token.StartsWith("inventory_dmgmod", System.StringComparison.Ordinal))
        {
            // "x VS y" becomes the row "Vs. y" with the value x.
            var verse = Tags.Replace(line.Value, "");
            var split = verse.IndexOf(" VS ", System.StringComparison.OrdinalIgnoreCase);
            if (split > 0)
            {
                // Example: the value "Resistant VS Fire" becomes the label "Vs. Fire" and the
                // value "Resistant"; the + 4 skips the " VS " separator. Without a separator the
                // row is kept as it was.
                line = new Line { Token = token, Label = "Vs. " + verse.Substring(split + 4).Trim(), Value = verse.Substring(0, split).Trim() };
            }
            Add(p, Group.Defence, line);
        }
        else if (DefenceTokens.Contains(token))
        {
            Add(p, Group.Defence, line);
        }
        else if (token.StartsWith("inventory_", System.StringComparison.Ordinal) || DamageTokens.Contains(token))
        {
            Add(p, Group.Damage, line);
        }
        else if (token.StartsWith("item_food", System.StringComparison.Ordinal))
        {
            Add(p, Group.Food, line);
        }
        else
        {
            Add(p, Group.Other, line);
        }
    }

    private static void Add(Parsed p, Group group, Line line)
    {
        // Buckets are created on first use and keep lines in parse order.
        if (!p.Rows.TryGetValue(group, out var bucket))
        {
            p.Rows[group] = bucket = new List<Line>();
        }
        bucket.Add(line);
    }

    private void Fill(ItemDrop.ItemData item, Player player)
    {
        // Parsed before any Row is built, because Delta reads it for every row.
        comparisonStats = comparing && shownComparison != null ? Parse(shownComparison.GetTooltip(-1)) : null;

        title.text = Localization.instance.Localize(item.m_shared.m_name);

        // Pips show only for items with a maximum quality above 1, capped at the eight created.
        var starCount = item.m_shared.m_maxQuality > 1 ? Mathf.Min(this.stars.Length, item.m_shared.m_maxQuality) : 0;
        for (var i = 0; i < this.stars.Length; i++)
        {
            this.stars[i].enabled = i < starCount;
            if (i < starCount)
            {
                // Pips end at the right of the header; with three, they sit at x 274, 284 and 294,
                // each 8 wide.
                Ugui.At(this.stars[i], 304f - (starCount - i) * 10, 22f, 8f, 8f);
                // Pips up to the current quality are filled; the rest are dimmed.
                this.stars[i].color = i < item.m_quality ? InventoryCategories.Gold : Palette.Hex(0x4D5551);
            }
        }
        // The title gives up 10 units per pip plus 8 of spacing, so three pips leave it 250 wide.
        title.rectTransform.sizeDelta = new Vector2(288f - (starCount > 0 ? starCount * 10 + 8 : 0), 31f);

        var kind = Kind(item);
        if (item.m_shared.m_skillType is Skills.SkillType.Axes or Skills.SkillType.Pickaxes)
        {
            // Axes and pickaxes are tools as much as weapons.
            kind = "WEAPON · TOOL";
        }
        // An equip that is queued but not yet done shows as EQUIPPING.
        var state = item.m_equipped ? " · EQUIPPED" : player.IsEquipActionQueued(item) ? " · EQUIPPING" : "";
        this.kind.text = kind.ToUpperInvariant() + state;

        var stats = Parse(item.GetTooltip(-1));
        Ugui.Clear(content, null);

        const float width = Width - Pad * 2;
        var y = 0f;

        if (stats.About.Count > 0)
        {
            // Description lines are joined into one paragraph, followed by 12 units of space.
            y += Paragraph(Restyle(string.Join(" ", stats.About.ToArray())), theme.Subtle, 13f, Palette.Bone, Pad, width, y) + 12f;
        }

        // Groups are laid out in this fixed order, whatever order the tooltip listed them in.
        foreach (var group in new[] { Group.Damage, Group.Defence, Group.Food, Group.Other })
        {
            if (!stats.Rows.TryGetValue(group, out var rows))
            {
                continue;
            }
            foreach (var row in rows)
            {
                y = Row(row, width, y);
            }
        }

        // Each effect gets 6 units of space, then its name, its text lines and its rows.
        foreach (var effect in stats.Effects)
        {
            y += 6f;
            if (effect.Name.Length > 0)
            {
                y = Paragraph(effect.Name, theme.Strong, 12f, InventoryCategories.Gold, Pad, width, y) + 3f;
            }
            foreach (var line in effect.About)
            {
                y = Paragraph(Restyle(line), theme.Subtle, 12f, Palette.Muted, Pad, width, y) + 3f;
            }
            foreach (var row in effect.Rows)
            {
                y = Row(row, width, y);
            }
        }

        if (stats.Durability != null)
        {
            y = Row(stats.Durability, width, y);
        }

        foreach (var note in stats.Notes)
        {
            y = Paragraph(note, theme.Subtle, 11.5f, InventoryCategories.Material, Pad, width, y + 3f);
        }

        if (stats.NoTeleport)
        {
            y = Paragraph(Localization.instance.Localize("$item_noteleport"), theme.Subtle, 12f, Palette.Health, Pad, width, y + 4f);
        }

        y += 10f;
        // A 0.75-unit divider with 10 units of space above and below separates the body from the
        // footer.
        Ugui.At(Ugui.Image(content, "Rule", theme.White, Palette.Hex(0x303531)), Pad, y, width, 0.75f);
        y += 10f;

        var footer = new List<string>();
        if (stats.Weight != null)
        {
            // Weight and value use the game's localized label, with tags stripped from the figure.
            footer.Add($"{stats.Weight.Label} {Tags.Replace(stats.Weight.Value, "")}");
        }
        if (item.m_shared.m_maxQuality > 1)
        {
            footer.Add($"{Localization.instance.Localize("$item_quality")} {item.m_quality}");
        }
        if (stats.Value != null)
        {
            footer.Add($"{stats.Value.Label} {Tags.Replace(stats.Value.Value, "")}");
        }
        y = Paragraph(string.Join(" · ", footer.ToArray()), theme.Body, 11.5f, InventoryCategories.Material, Pad, width, y);

        // Names the counterpart whenever there is one, not only while Shift is held.
        if (shownComparison != null)
        {
            y = Paragraph($"vs {Localization.instance.Localize(shownComparison.m_shared.m_name)}", theme.Body, 10.5f, InventoryCategories.Material, Pad, width, y + 4f);
        }

        // What a right click does with the item, and the compare key when there is something to compare.
        if (item.IsEquipable() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            var verb = item.m_equipped ? "Unequip" : item.IsEquipable() ? "Equip" : "Use";
            var hint = $"<color=#FFFFFF><b>RMB</b></color> {verb}";
            if (shownComparison != null)
            {
                hint += "    <color=#FFFFFF><b>SHIFT</b></color> Compare";
            }
            y = Paragraph(hint, theme.Body, 10.5f, InventoryCategories.Material, Pad, width, y + 6f);
        }

        // Final height: the 72-unit header, the stacked content and bottom padding.
        root.sizeDelta = new Vector2(Width, 72f + y + Pad);
    }

    private float Row(Line line, float width, float y)
    {
        const float gap = 16f;
        // Label and value take 46% and 51% of the width. The label starts at 16, and the value's
        // right edge lands at 16 + 288 = 304, matching the padding.
        var labelWidth = width * 0.46f;
        var valueWidth = width * 0.51f;
        var labelText = Ugui.Text(content, "Label", line.Label, theme.Body, 13f, Palette.Bone, TextAlignmentOptions.TopLeft, 0f, true);
        var valueText = Ugui.Text(content, "Value", Restyle(line.Value) + Delta(line), theme.Numbers, 14f, Palette.Bone, TextAlignmentOptions.TopRight, 0f, true);
        // Rows are at least 24 tall; otherwise they take the taller of the wrapped label and the
        // value plus 4.
        var height = Mathf.Max(24f, Mathf.Max(labelText.GetPreferredValues(labelText.text, labelWidth, 0f).y, valueText.GetPreferredValues(valueText.text, valueWidth, 0f).y + 4f));
        Ugui.At(labelText, gap, y, labelWidth, height);
        Ugui.At(valueText, gap + width - valueWidth, y, valueWidth, height);
        // Overflow is set after measuring, so text that outgrows its box still draws in full.
        labelText.overflowMode = valueText.overflowMode = TextOverflowModes.Overflow;
        return y + height;
    }

    private static ItemDrop.ItemData? Comparison(Player player, ItemDrop.ItemData item)
    {
        // Items that cannot be equipped have no counterpart.
        if (!item.IsEquipable())
        {
            return null;
        }

        // Weapons must also share a skill, so a sword is weighed only against an equipped sword;
        // other types match on item type alone.
        var weapon = CraftFilter.Of(item.m_shared.m_itemType) == CraftCategory.Weapons;
        foreach (var other in player.GetInventory().GetAllItems())
        {
            // Returns the first equipped match in inventory order, never the item itself.
            if (other != item && other.m_equipped && other.m_shared.m_itemType == item.m_shared.m_itemType && (!weapon || other.m_shared.m_skillType == item.m_shared.m_skillType))
            {
                return other;
            }
        }
        return null;
    }

    private string Delta(Line line)
    {
        // No delta without a parsed counterpart or a token to match rows by.
        if (comparisonStats == null || line.Token.Length == 0)
        {
            return "";
        }

        var damage = DamageFigures.Contains(line.Token);
        // Deltas cover only damage figures, stamina and eitr costs, and defence rows.
        var stamina = line.Token == "item_staminause" || line.Token == "item_eitruse" || line.Token == "item_staminahold";
        if (!stamina && !damage && !DefenceTokens.Contains(line.Token))
        {
            return "";
        }

        Line? other = null;
        foreach (var group in comparisonStats.Rows.Values)
        {
            // A row matches only if both token and label are equal.
            other = group.Find(row => row.Token == line.Token && row.Label == line.Label);
            if (other != null)
            {
                break;
            }
        }
        if (other == null)
        {
            return "";
        }

        // Both values must be plain figures with the same unit. Example: "12.5%" against "10%"
        // gives "+2.5%", while "12%" against "10/s" gives nothing. Commas become dots so both
        // parse with the invariant culture.
        var mine = Figure.Match(Tags.Replace(line.Value, "").Trim());
        var theirs = Figure.Match(Tags.Replace(other.Value, "").Trim());
        if (!mine.Success || !theirs.Success || mine.Groups[2].Value != theirs.Groups[2].Value ||
            !float.TryParse(mine.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var delta) ||
            !float.TryParse(theirs.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var theirValue))
        {
            return "";
        }

        delta -= theirValue;
        // Differences under 0.005 count as equal, since the format keeps at most two decimals and
        // would print them as zero.
        if (Mathf.Abs(delta) < 0.005f)
        {
            return "";
        }

        // Stamina and eitr use are costs: a drop there is the improvement.
        var good = stamina ? delta < 0f : delta > 0f;
        // The coloured delta is appended to the value at 80% size, followed by the shared unit.
        return $" <size=80%><color={(good ? "#9BC48A" : "#F7A99F")}>{delta.ToString("+0.##;-0.##", CultureInfo.InvariantCulture)}{mine.Groups[2].Value}</color></size>";
    }

    private float Paragraph(string text, TMP_FontAsset font, float size, Color color, float x, float w, float y)
    {
        // Measures the preferred height at width w and places the block there; returning its
        // bottom edge lets calls chain down the card.
        var block = Ugui.Text(content, "Text", text, font, size, color, TextAlignmentOptions.TopLeft, 0f, true);
        block.overflowMode = TextOverflowModes.Overflow;
        var height = block.GetPreferredValues(block.text, w, 0f).y;
        Ugui.At(block, x, y, w, height);
        return y + height;
    }

    /// <summary>
    /// Swaps the colours of the game's tooltip text for the card's palette.
    /// </summary>
    private static string Restyle(string text)
    {
        // Plain string replacements, so only these exact, case-sensitive tag spellings are
        // changed.
        return text
            .Replace("<color=orange>", "<color=#D7CBB9>")
            .Replace("<color=yellow>", "<color=#D7CBB999>")
            .Replace("<color=red>", "<color=#D6241C>")
            .Replace("<color=#00FFFF>", "<color=#5DA9D6>")
            .Replace("<color=#ff8080ff>", "<color=#D6241C>")
            .Replace("<color=#ffff80ff>", "<color=#CDAE7C>")
            .Replace("<color=#9090ffff>", "<color=#5DA9D6>");
    }

    private static string Kind(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        // The noun comes from the weapon's skill; "weapon" is the fallback.
        var weapon = shared.m_skillType switch
        {
            Skills.SkillType.Swords => "sword",
            Skills.SkillType.Axes => "axe",
            Skills.SkillType.Clubs => "club",
            Skills.SkillType.Knives => "knife",
            Skills.SkillType.Spears => "spear",
            Skills.SkillType.Polearms => "atgeir",
            Skills.SkillType.Bows => "bow",
            Skills.SkillType.Crossbows => "crossbow",
            Skills.SkillType.Pickaxes => "pickaxe",
            Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic => "staff",
            Skills.SkillType.Unarmed => "fist weapon",
            _ => "weapon"
        };

        // Item type decides the wording; a bow-type item with the crossbow skill reads "Crossbow",
        // and any other type gives an empty kind, leaving only the equip state.
        return shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon => $"One-handed {weapon}",
            ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => $"Two-handed {weapon}",
            ItemDrop.ItemData.ItemType.Bow => weapon == "crossbow" ? "Crossbow" : "Bow",
            ItemDrop.ItemData.ItemType.Shield => "Shield",
            ItemDrop.ItemData.ItemType.Helmet => "Helmet",
            ItemDrop.ItemData.ItemType.Chest => "Chest armour",
            ItemDrop.ItemData.ItemType.Legs => "Leg armour",
            ItemDrop.ItemData.ItemType.Shoulder => "Cape",
            ItemDrop.ItemData.ItemType.Utility => "Utility",
            ItemDrop.ItemData.ItemType.Trinket => "Trinket",
            ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable => "Ammunition",
            ItemDrop.ItemData.ItemType.Consumable => shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f ? "Food" : "Consumable",
            ItemDrop.ItemData.ItemType.Tool => "Two-handed tool",
            ItemDrop.ItemData.ItemType.Torch => "One-handed torch",
            ItemDrop.ItemData.ItemType.Trophy => "Trophy",
            ItemDrop.ItemData.ItemType.Fish => "Fish",
            _ => ""
        };
    }

    private enum Group { Damage, Defence, Food, Other }

    /// <summary>
    /// One tooltip line: the token it was written from, its label and its value.
    /// </summary>
    private sealed class Line
    {
        internal string Token = "";
        internal string Label = "";
        internal string Value = "";
    }

    private sealed class Effect
    {
        /// <summary>
        /// Empty unless the effect began with a set header.
        /// </summary>
        internal string Name = "";
        internal readonly List<string> About = new List<string>();
        internal readonly List<Line> Rows = new List<Line>();
    }

    private sealed class Parsed
    {
        internal bool NoTeleport;
        internal Line? Weight;
        internal Line? Value;
        internal Line? Durability;
        internal readonly List<string> About = new List<string>();
        // Lines printed as words rather than rows: the crafter, the repair level and unlabelled lines.
        internal readonly List<string> Notes = new List<string>();
        /// <summary>
        /// Rows by group; Fill reads them in its own fixed group order.
        /// </summary>
        internal readonly Dictionary<Group, List<Line>> Rows = new Dictionary<Group, List<Line>>();
        internal readonly List<Effect> Effects = new List<Effect>();
    }

    /// <summary>
    /// Lazy match, so each tag is removed on its own and the text between tags is kept.
    /// </summary>
    private static readonly Regex Tags = new Regex("<.*?>", RegexOptions.Compiled);
    private static readonly Regex Token = new Regex(@"^\$([a-z_]+)", RegexOptions.Compiled);
    private static readonly HashSet<string> DamageTokens = new HashSet<string>
    {
        "item_knockback", "item_backstab", "item_staminause", "item_eitruse",
        "item_healthuse", "item_staminahold", "item_healthhitreturn",
        "item_eitrhitreturn", "item_damagemultipliertotal", "item_damagemultiplierhp"
    };
    private static readonly HashSet<string> DefenceTokens = new HashSet<string>
    {
        "item_armor", "item_blockarmor", "item_blockforce", "item_parrybonus",
        "item_parryadrenaline"
    };
    /// <summary>
    /// Tokens whose lines are dropped entirely.
    /// </summary>
    private static readonly HashSet<string> Skipped = new HashSet<string>
    {
        "item_onehanded", "item_twohanded", "item_quality"
    };
    /// <summary>
    /// Group 1 is the number, with an optional sign and dot or comma decimal; group 2 is an
    /// optional % or /s unit; a trailing parenthesis is allowed and ignored.
    /// </summary>
    private static readonly Regex Figure = new Regex(@"^([+-]?\d+(?:[.,]\d+)?)\s*(%|/s)?(?:\s*\([^)]*\))?$", RegexOptions.Compiled);
    /// <summary>
    /// The inventory_ tokens that get comparison deltas; damage modifiers are not among them.
    /// </summary>
    private static readonly HashSet<string> DamageFigures = new HashSet<string>
    {
        "inventory_damage", "inventory_blunt", "inventory_slash", "inventory_pierce",
        "inventory_chop", "inventory_pickaxe", "inventory_fire", "inventory_frost",
        "inventory_lightning", "inventory_poison", "inventory_spirit"
    };
}
