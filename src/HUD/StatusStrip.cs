using System;
using System.Collections.Generic;
using Ironbound.Configuration;
using Ironbound.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD;

/// <summary>
/// Status chips (icon, name, timer) in rows that wrap. The buff strip is placed by its settings;
/// compact strips (debuffs, combat) sit centred under the compass. Set runs every frame, so chips
/// are kept and retouched only when their status changes.
/// </summary>
internal sealed class StatusStrip : IDisposable
{
    private const float Gap = 4f, Pad = 6f, CompassGap = 8f, TopMargin = 24f;
    /// <summary>Comfort sources share one chip, keyed apart from every status effect.</summary>
    private const int ComfortKey = int.MinValue;

    private readonly Theme theme;
    private readonly RectTransform root;
    private readonly bool harmful;
    private readonly float height, iconSize, fontSize, rowLimit;
    private readonly List<Chip> chips = new();
    private readonly List<Sprite> comfortIcons = new();
    private readonly List<float> rowWidths = new();
    private readonly Vector3[] corners = new Vector3[4];
    private float laidOutPivot = -1f;

    /// <summary>
    /// The compact form is for the strips centred under the compass; harmful gives the chips the
    /// red glass of debuffs.
    /// </summary>
    internal StatusStrip(Theme theme, Transform parent, bool compact = false, bool harmful = false)
    {
        this.theme = theme;
        this.harmful = harmful;
        height = compact ? 24f : 28f;
        iconSize = compact ? 16f : 20f;
        fontSize = compact ? 11f : 12f;
        // The placed strip wraps within the width beside the character panel; the centred ones may
        // run wider under the compass.
        rowLimit = compact ? 600f : 320f;
        root = Ugui.Node(parent, harmful ? "Ironbound Debuffs" : compact ? "Ironbound Status Notice" : "Ironbound Status");
        root.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
        root.sizeDelta = Vector2.zero;
    }

    /// <summary>The live root; it reads as null once the HUD it hangs from is destroyed.</summary>
    internal RectTransform Rect => root;

    internal void SetVisible(bool visible)
    {
        if (root && root.gameObject.activeSelf != visible) root.gameObject.SetActive(visible);
    }

    internal void SetScale(float scale)
    {
        if (root && root.localScale.x != scale) root.localScale = Vector3.one * scale;
    }

    internal void Place(HudPlacement placement)
    {
        if (!root) return;
        placement.Apply(root);
        // Rows lean to the side the strip is anchored to, so a move to another column lays them
        // out again.
        if (root.pivot.x != laidOutPivot) Layout();
    }

    /// <summary>
    /// Centred just below the compass while it is shown, otherwise at the top centre of the
    /// screen.
    /// </summary>
    internal void BelowCompass(RectTransform compass)
    {
        if (!root) return;
        var top = new Vector2(0.5f, 1f);
        if (root.pivot != top) root.anchorMin = root.anchorMax = root.pivot = top;
        var position = new Vector2(0f, -TopMargin);
        if (compass && compass.gameObject.activeInHierarchy && root.parent is RectTransform area)
        {
            compass.GetWorldCorners(corners);
            Vector3 left = area.InverseTransformPoint(corners[0]);
            Vector3 right = area.InverseTransformPoint(corners[3]);
            // The anchor is the parent's top centre, so both coordinates are taken relative to it.
            position = new Vector2((left.x + right.x) / 2f - area.rect.center.x,
                left.y - area.rect.yMax - CompassGap);
        }
        if (root.anchoredPosition != position) root.anchoredPosition = position;
        if (root.pivot.x != laidOutPivot) Layout();
    }

    internal void Set(List<HudStatus> statuses, int comfort)
    {
        if (!root) return;
        bool changed = false;
        int count = 0;
        Chip comfortChip = null;
        StatusCategory comfortCategory = StatusCategory.Ongoing;
        comfortIcons.Clear();
        foreach (HudStatus status in statuses)
        {
            if (status.Comfort)
            {
                // The group takes the place of its first source; the rest only add their icons.
                if (comfortChip == null)
                {
                    comfortChip = Slot(count++, ComfortKey, ref changed);
                    comfortCategory = status.Category;
                }
                if (status.Icon) comfortIcons.Add(status.Icon);
                continue;
            }
            Chip chip = Slot(count++, status.Key, ref changed);
            changed |= chip.Show(status.Name, status.Value, status.Icon, status.Category, status.Flash);
        }
        if (comfortChip != null)
            changed |= comfortChip.ShowComfort(comfortIcons, comfort, comfortCategory);
        // Chips past the count belong to statuses that have ended.
        for (int i = chips.Count - 1; i >= count; i--)
        {
            chips[i].Destroy();
            chips.RemoveAt(i);
            changed = true;
        }
        float now = Time.unscaledTime;
        foreach (Chip chip in chips) chip.Pulse(now);
        if (changed || root.pivot.x != laidOutPivot) Layout();
    }

    public void Dispose()
    {
        if (root) UnityEngine.Object.Destroy(root.gameObject);
        chips.Clear();
    }

    /// <summary>
    /// The chip at this position when it already shows the same status; otherwise a new chip
    /// replaces it.
    /// </summary>
    private Chip Slot(int index, int key, ref bool changed)
    {
        if (index < chips.Count && chips[index].Key == key) return chips[index];
        var chip = new Chip(this, key);
        if (index < chips.Count)
        {
            chips[index].Destroy();
            chips[index] = chip;
        }
        else chips.Add(chip);
        changed = true;
        return chip;
    }

    /// <summary>
    /// Chips run left to right and wrap past the row limit; each row is shifted towards the side
    /// the strip is pivoted on, so a strip on the right edge grows leftward.
    /// </summary>
    private void Layout()
    {
        laidOutPivot = root.pivot.x;
        rowWidths.Clear();
        float x = 0f;
        int row = 0;
        foreach (Chip chip in chips)
        {
            if (x > 0f && x + chip.Width > rowLimit)
            {
                rowWidths.Add(x - Gap);
                x = 0f;
                row++;
            }
            chip.Row = row;
            chip.X = x;
            x += chip.Width + Gap;
        }
        if (chips.Count > 0) rowWidths.Add(x - Gap);
        float widest = 0f;
        foreach (float width in rowWidths) widest = Mathf.Max(widest, width);
        foreach (Chip chip in chips)
            Ugui.At(chip.Root, chip.X + (widest - rowWidths[chip.Row]) * laidOutPivot,
                chip.Row * (height + Gap), chip.Width, height);
        // An empty strip takes no room, so the roster below it moves back up.
        root.sizeDelta = rowWidths.Count == 0 ? Vector2.zero
            : new Vector2(widest, rowWidths.Count * (height + Gap) - Gap);
    }

    private static Color Tint(StatusCategory category) => category switch
    {
        StatusCategory.Passive => Palette.Gold,
        StatusCategory.Debuff => Palette.Health,
        _ => Palette.Success
    };

    private sealed class Chip
    {
        internal readonly RectTransform Root;
        internal readonly int Key;
        internal float Width, X;
        internal int Row;

        private readonly StatusStrip strip;
        private readonly Image edge;
        private readonly List<Image> icons = new();
        private readonly TextMeshProUGUI label, timer;
        private string rawName, shownValue;
        private float nameWidth, valueWidth;
        private int iconCount = -1;
        private bool flash, flashing;
        private StatusCategory? category;
        private bool plain;

        internal Chip(StatusStrip strip, int key)
        {
            this.strip = strip;
            Key = key;
            Theme theme = strip.theme;
            Root = Ugui.Node(strip.root, "Status");
            Ugui.Stretch(Ugui.Image(Root, "Face", theme.HudKeySurface,
                strip.harmful ? Palette.Hex(0x2A1412, Palette.HudGlassOpacity) : Palette.HudGlass));
            edge = Ugui.Stretch(Ugui.Image(Root, "Edge", theme.HudKeyEdge, Color.clear));
            label = Ugui.Text(Root, "Name", "", theme.Strong, strip.fontSize, Palette.Bone,
                TextAlignmentOptions.MidlineLeft);
            timer = Ugui.Text(Root, "Value", "", theme.Numbers, strip.fontSize,
                strip.harmful ? Palette.Health : Palette.WithAlpha(Palette.Bone, 0.75f),
                TextAlignmentOptions.MidlineLeft);
            label.overflowMode = timer.overflowMode = TextOverflowModes.Overflow;
        }

        /// <summary>Returns true when the chip's width changed and the strip must lay out again.</summary>
        internal bool Show(string rawName, string value, Sprite icon, StatusCategory category, bool flash)
        {
            this.flash = flash;
            bool resized = false;
            if (rawName != this.rawName)
            {
                this.rawName = rawName;
                // Game statuses carry "$" tokens; text already in words passes through unchanged.
                string text = string.IsNullOrEmpty(rawName) ? ""
                    : Localization.instance != null ? Localization.instance.Localize(rawName) : rawName;
                resized |= SetText(label, text, ref nameWidth);
            }
            resized |= SetValue(value);
            Sprite sprite = icon ? icon : strip.theme.GlyphEffect;
            resized |= SetIcons(1);
            if (icons[0].sprite != sprite) icons[0].sprite = sprite;
            Tint(category, icon);
            if (resized) Arrange();
            return resized;
        }

        /// <summary>
        /// One icon per comfort source present, then the comfort level; a group without icons
        /// shows the campfire flame.
        /// </summary>
        internal bool ShowComfort(List<Sprite> sources, int level, StatusCategory category)
        {
            flash = false;
            bool resized = false;
            if (rawName == null)
            {
                rawName = "";
                resized |= SetText(label, UiLocalization.Text("status.comfort", "Comfort"), ref nameWidth);
            }
            resized |= SetValue(level.ToString());
            resized |= SetIcons(Mathf.Max(1, sources.Count));
            for (int i = 0; i < icons.Count; i++)
            {
                Sprite sprite = i < sources.Count ? sources[i] : strip.theme.HudFlame;
                if (icons[i].sprite != sprite) icons[i].sprite = sprite;
            }
            Tint(category, sources.Count > 0 ? sources[0] : null);
            if (resized) Arrange();
            return resized;
        }

        /// <summary>A flashing status blinks its icon; a steady one is put back to full alpha once.</summary>
        internal void Pulse(float now)
        {
            if (!flash && !flashing) return;
            flashing = flash;
            float alpha = flash ? 0.35f + 0.65f * (0.5f + 0.5f * Mathf.Sin(now * 6f)) : 1f;
            foreach (Image icon in icons) icon.color = Palette.WithAlpha(icon.color, alpha);
        }

        internal void Destroy()
        {
            if (Root) UnityEngine.Object.Destroy(Root.gameObject);
        }

        private bool SetValue(string text)
        {
            text ??= "";
            if (text == shownValue) return false;
            shownValue = text;
            return SetText(timer, text, ref valueWidth);
        }

        /// <summary>Text is measured only when it changes, since measuring is a layout pass.</summary>
        private static bool SetText(TextMeshProUGUI label, string text, ref float width)
        {
            label.text = text;
            float measured = text.Length == 0 ? 0f : Mathf.Ceil(label.GetPreferredValues(text).x);
            if (measured == width) return false;
            width = measured;
            return true;
        }

        private bool SetIcons(int count)
        {
            if (count == iconCount) return false;
            iconCount = count;
            while (icons.Count < count)
            {
                Image icon = Ugui.Image(Root, "Icon", null, Color.white);
                icon.preserveAspect = true;
                icons.Add(icon);
            }
            while (icons.Count > count)
            {
                UnityEngine.Object.Destroy(icons[icons.Count - 1].gameObject);
                icons.RemoveAt(icons.Count - 1);
            }
            // New icons take the tint on the next call.
            category = null;
            return true;
        }

        /// <summary>
        /// The edge carries the category colour; game icons keep their own colours, while the
        /// stand-in glyph of an iconless status takes the category colour too.
        /// </summary>
        private void Tint(StatusCategory category, Sprite own)
        {
            if (this.category == category && plain == !own) return;
            this.category = category;
            plain = !own;
            Color tint = StatusStrip.Tint(category);
            edge.color = Palette.WithAlpha(tint, 0.6f);
            foreach (Image icon in icons)
                icon.color = plain ? tint : Color.white;
        }

        private void Arrange()
        {
            float x = Pad, size = strip.iconSize, height = strip.height;
            foreach (Image icon in icons)
            {
                Ugui.At(icon, x, (height - size) / 2f, size, size);
                x += size + 2f;
            }
            x += 2f;
            Ugui.At(label, x, 0f, nameWidth, height);
            if (nameWidth > 0f) x += nameWidth + 4f;
            Ugui.At(timer, x, 0f, valueWidth, height);
            if (valueWidth > 0f) x += valueWidth;
            Width = Mathf.Ceil(x + Pad + 1f);
        }
    }
}
