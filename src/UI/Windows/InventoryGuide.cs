/*
 * Sorts pack items into five tab categories with a colour for each, and builds the inventory's
 * shared widgets: capsule category tabs, outlined action buttons and a header summary. Tabs adds
 * one Tab per category to a caller-owned list; the caller then calls Tab.Refresh with the selected
 * category to highlight it. Summary lays out its fixed parts once; Set then places the weight,
 * caption and armor right to left from the capacity meter, using the measured width of each text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ironbound.Features.QualityOfLife;
using Ironbound.HUD;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.UI.Windows
{
    // Pack taxonomy for the inventory category tabs.
    internal enum PackCategory { All, Gear, Materials, Food, Trophies }

    internal static class InventoryCategories
    {
        internal static readonly Color Gold = Palette.Hex(0xd4a955u);
        internal static readonly Color Armor = Palette.Hex(0x8fc1e8u);
        internal static readonly Color Material = Palette.Hex(0xa99f8du);
        internal static readonly Color Food = Palette.Hex(0xedb183u);
        internal static readonly Color Trophy = Palette.Hex(0x9bc48au);

        /// <summary>
        /// Order decides the result. Trophies are checked first. Then consumables or items whose
        /// craft category is health, stamina, eitr or mead count as Food. After that, the type's
        /// craft category splits Gear from Materials, and anything unmatched counts as Materials.
        /// </summary>
        internal static PackCategory Of(ItemDrop.ItemData.SharedData item)
        {
            if (item.m_itemType == ItemDrop.ItemData.ItemType.Trophy) return PackCategory.Trophies;
            if (item.m_itemType == ItemDrop.ItemData.ItemType.Consumable ||
                CraftFilter.Of(item) is CraftCategory.Health or CraftCategory.Stamina or CraftCategory.Eitr or CraftCategory.Meads)
                return PackCategory.Food;
            var category = CraftFilter.Of(item.m_itemType);
            return category is CraftCategory.Armor or CraftCategory.Weapons or CraftCategory.Tools or CraftCategory.Shields
                ? PackCategory.Gear : PackCategory.Materials;
        }

        internal static Color ColorOf(ItemDrop.ItemData.SharedData item)
        {
            switch (Of(item))
            {
                case PackCategory.Food: return Food;
                case PackCategory.Trophies: return Trophy;
                // Within Gear, armor is blue and weapons, tools and shields are gold.
                case PackCategory.Gear: return CraftFilter.Of(item.m_itemType) == CraftCategory.Armor ? Armor : Gold;
                default: return Material;
            }
        }
    }

    // Shared chrome: capsule category tabs and a small action button.
    internal static class InventoryGuide
    {
        internal static void Tabs(Theme theme, Transform parent, float x, float y,
                                  List<Tab> tabs, Action<PackCategory> select)
        {
            // The names and widths follow PackCategory's declared order, so the cast
            // (PackCategory)i stays correct only while the enum and both arrays keep the same
            // order and length.
            var names = new[] { "All", "Gear", "Materials", "Food", "Trophies" };
            var widths = new[] { 34f, 44f, 68f, 44f, 62f };
            for (var i = 0; i < names.Length; i++)
            {
                // A fresh local for each pass, so each hit area's callback selects its own
                // category.
                var category = (PackCategory)i;
                var chip = Ugui.At(Ugui.Image(parent, names[i] + " Tab", theme.PackPill, Color.clear), x, y, widths[i], 28f);
                Ugui.Stretch(Ugui.Image(chip.transform, "Outline", theme.PackPillEdge, Palette.Hex(0xece5d6u)));
                var label = Ugui.Stretch(Ugui.Text(chip.transform, "Label", names[i], theme.Strong, 12f, Palette.Bone,
                    TextAlignmentOptions.Center), 4f, 0f, 4f, 0f);
                Ugui.Stretch(Ugui.HitArea(chip.transform, "Select category", () => select(category)));
                tabs.Add(new Tab(category, chip, label));
                // Each chip moves x by its width plus 4. From x, the tabs start at x, x+38, x+86,
                // x+158 and x+206, and the row ends at x+268.
                x += widths[i] + 4f;
            }
        }

        internal static Button ActionButton(Theme theme, Transform parent, string label,
                                            float x, float y, float width, float height,
                                            Action click, float fontSize = 12f)
        {
            var button = Ugui.At(Ugui.Button(parent, label, theme.PackPill, theme.PackPill, click), x, y, width, height);
            ((Image)button.targetGraphic).color = Palette.Hex(0x111716u, 0.22f);
            var edge = Ugui.Stretch(Ugui.Image(button.transform, "Outline", theme.PackPillEdge, Palette.Hex(0x626b64u)));
            Ugui.Stretch(Ugui.Text(button.transform, "Label", label, theme.Strong, fontSize, Palette.Bone, TextAlignmentOptions.Center), 4f, 0f, 4f, 0f);
            // On hover the outline turns gold; when the pointer leaves it goes back to grey.
            Ugui.OnHover(button, on => edge.color = on ? InventoryCategories.Gold : Palette.Hex(0x626b64u));
            return button;
        }

        internal sealed class Tab
        {
            readonly PackCategory category;
            readonly Image fill;
            readonly TextMeshProUGUI label;

            internal Tab(PackCategory category, Image fill, TextMeshProUGUI label)
            {
                this.category = category;
                this.fill = fill;
                this.label = label;
            }

            /// <summary>
            /// The selected tab is filled in cream with dark text; the others are clear with cream
            /// text.
            /// </summary>
            internal void Refresh(PackCategory selected)
            {
                var on = selected == category;
                fill.color = on ? Palette.Hex(0xece5d6u) : Color.clear;
                label.color = on ? Palette.Hex(0x0c0f11u) : Palette.Hex(0xece5d6u);
            }
        }

        // Header plate: name, caption, optional armor value, and carried weight
        // with a capacity meter.
        internal sealed class Summary
        {
            readonly TextMeshProUGUI name, context, weight, weightCaption, armor;
            readonly CapsuleGraphic track, fill;
            readonly Image armorIcon;
            /// <summary>
            /// Left edge of the capacity meter, which anchors the right-to-left layout in Set.
            /// </summary>
            readonly float meterX;
            const float MeterWidth = 54f, MeterHeight = 6f, CenterY = 24f, ShieldSize = 13f;
            readonly float nameWidth;
            /// <summary>
            /// Vertical nudge for the weight caption: 0 with the vanilla font, 1.5 with the theme
            /// font.
            /// </summary>
            readonly float captionOffset;

            internal Summary(Theme theme, Transform parent, float width, string caption, bool withArmor, bool vanilla = false)
            {
                captionOffset = vanilla ? 0f : 1.5f;
                // In vanilla mode, the font is borrowed from the game's stack-all button, if an
                // inventory exists. Otherwise face is null and theme fonts are used.
                var face = vanilla && InventoryGui.instance
                    ? InventoryGui.instance.m_stackAllButton.GetComponentInChildren<TMP_Text>(true).font
                    : null;
                // Reserves room on the right for armor, weight and meter. Example: width 500 with
                // armor gives available 245, so nameWidth = max(64, 143) = 143, and the caption
                // starts at 163.
                var tail = withArmor ? 243f : 196f;
                var available = width - tail - 12f;
                nameWidth = Mathf.Max(64f, available - 102f);
                name = Ugui.At(Ugui.Text(parent, "Name", "", face ?? theme.Heading, 22f, Palette.Hex(0xece5d6u),
                    TextAlignmentOptions.MidlineLeft), 12f, 8f, nameWidth, 32f);
                name.richText = false;
                name.enableAutoSizing = true;
                name.fontSizeMin = 13f;
                name.fontSizeMax = 22f;
                context = Ugui.At(Ugui.Text(parent, "Context", caption, face ?? theme.Strong, 10f, InventoryCategories.Material,
                    TextAlignmentOptions.MidlineLeft, 1.6f), 12f + nameWidth + 8f, 10f, 80f, 30f);

                if (withArmor)
                {
                    // The armor and weight parts start at x 0; Set moves them into place once
                    // their text width is known.
                    armorIcon = Ugui.At(Ugui.Image(parent, "Armor Icon", theme.InventoryShield,
                        InventoryCategories.Armor), 0f, CenterY - ShieldSize / 2f, ShieldSize, ShieldSize);
                    armor = Ugui.At(Ugui.Text(parent, "Armor", "", face ?? theme.Numbers, 14f, Palette.Bone, TextAlignmentOptions.MidlineLeft),
                        0f, 10f, CenterY, 28f);
                }

                weightCaption = Ugui.At(Ugui.Text(parent, "Weight Caption", "Weight", face ?? theme.Strong, 14f,
                    InventoryCategories.Material, TextAlignmentOptions.MidlineLeft), 0f, 10f, 47f, 28f);
                weight = Ugui.At(Ugui.Text(parent, "Weight", "", face ?? theme.Numbers, 14f, Palette.Bone, TextAlignmentOptions.MidlineLeft),
                    0f, 10f, 85f, 28f);

                meterX = width - 12f - MeterWidth;
                track = Ugui.At(CapsuleGraphic.Create(parent, "Carry Track", Palette.Hex(0x303331u)),
                    meterX, CenterY - MeterHeight / 2f, MeterWidth, MeterHeight);
                fill = CapsuleGraphic.Create(track.transform, "Carry Fill", Palette.Hex(0xece5d6u));
            }

            internal void Set(string title, int? protection, float total, float capacity)
            {
                if (name.text != title)
                {
                    // The font size is reset to the maximum before the name is measured. The name
                    // box then shrinks to the text, capped at nameWidth, and the caption moves to
                    // follow it.
                    name.fontSize = 22f; name.text = title;
                    var nameSpan = Mathf.Min(nameWidth, name.GetPreferredValues(title).x);
                    name.rectTransform.sizeDelta = new Vector2(nameSpan, 32f);
                    context.rectTransform.anchoredPosition = new Vector2(12f + nameSpan + 8f, -10f);
                }

                if (armor != null) armor.text = protection?.ToString() ?? "";
                // Example: total 123.4 and capacity 300 show "124 / 300". A capacity of 0 or less
                // shows only "124" and hides the meter.
                weight.text = Mathf.CeilToInt(total) + (capacity > 0f ? " / " + Mathf.CeilToInt(capacity) : "");
                // Going over capacity turns both the number and the meter fill to the health
                // colour.
                var over = capacity > 0f && total > capacity;
                weight.color = fill.color = over ? Palette.Health : Palette.Hex(0xece5d6u);
                track.gameObject.SetActive(capacity > 0f);
                // Example: 150 of 300 fills 27 of the meter's 54 units. Overweight loads are
                // clamped to the full 54.
                var progress = capacity > 0f ? MeterWidth * Mathf.Clamp01(total / capacity) : 0f;
                fill.enabled = progress > 0f;
                if (progress > 0f)
                {
                    // If progress is less than 6, the fill's height shrinks to match and stays
                    // vertically centered, so a nearly empty capsule is never taller than it is
                    // wide.
                    var fillHeight = Mathf.Min(MeterHeight, progress);
                    Ugui.At(fill, 0f, (MeterHeight - fillHeight) / 2f, progress, fillHeight);
                }

                // Right to left: meter, then 8 units, value, 6, caption, 16, armor, 6, shield
                // icon. Example: width 500 gives meterX 434; a 60-wide value sits at 366, a
                // 45-wide caption at 315, an 18-wide armor value at 281, and the icon at 262.
                var valueWidth = Mathf.Ceil(weight.GetPreferredValues(weight.text).x);
                var valueX = meterX - 8f - valueWidth;
                Ugui.At(weight, valueX, 10f, valueWidth, 28f);
                var captionWidth = Mathf.Ceil(weightCaption.GetPreferredValues(weightCaption.text).x);
                var captionX = valueX - 6f - captionWidth;
                Ugui.At(weightCaption, captionX, 10f + captionOffset, captionWidth, 28f);
                if (armor != null && armorIcon != null)
                {
                    var armorWidth = Mathf.Ceil(armor.GetPreferredValues(armor.text).x);
                    var armorX = captionX - 16f - armorWidth;
                    Ugui.At(armor, armorX, 10f, armorWidth, 28f);
                    Ugui.At(armorIcon, armorX - 6f - ShieldSize, CenterY - ShieldSize / 2f, ShieldSize, ShieldSize);
                }
            }
        }
    }
}
