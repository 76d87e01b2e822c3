/*
 * Builds and redraws one inventory grid cell out of uGUI images and TextMeshPro labels. The
 * constructor lays out a tile carrying a SlotInput and a CanvasGroup, plus child images and labels
 * for the placeholder, icon, ring, key, no-teleport mark, amount, quality gem, food marker and
 * durability bar. The guide flag switches sprites, sizes and colours to a HUD look. The owner
 * assigns Item and calls Refresh, which works out the worn, queued-equip and low-durability states
 * and shows or hides each overlay to match, while SetEmphasis fades the whole tile. SlotInput
 * forwards pointer presses and hover changes to delegates the owner sets.
 */
using System;
using Ironbound.UI.Windows;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ironbound.UI.Windows
{
    /// <summary>
    /// One cell of the grid. It owns a few images and redraws them when
    /// the thing inside the cell changes or when hover changes.
    /// </summary>
    internal sealed class SlotView
    {
        /// <summary>
        /// Grid coordinate of the cell, also used in the tile's object name.
        /// </summary>
        internal readonly Vector2i Position;
        /// <summary>
        /// The layout rect the tile was placed at.
        /// </summary>
        internal readonly Rect Area;
        internal readonly SlotInput Input;
        /// <summary>
        /// The item shown; the owner assigns it and Refresh reads it, so a change appears only on
        /// the next Refresh.
        /// </summary>
        internal ItemDrop.ItemData Item;

        private readonly Theme theme;
        private readonly Image tile;
        private readonly Image ring;
        private readonly Image icon;
        private readonly Image durabilityTrack;
        private readonly Image durability;
        private readonly Image qualityGem;
        private readonly Image food;
        private readonly Image noTeleport;
        private readonly TextMeshProUGUI amount;
        private readonly TextMeshProUGUI quality;
        private readonly Component placeholder;
        /// <summary>
        /// When false, an equipped item gets no worn highlight.
        /// </summary>
        private readonly bool markWorn;
        /// <summary>
        /// Selects the HUD styling in both the constructor and Refresh.
        /// </summary>
        private readonly bool guide;
        private readonly CanvasGroup emphasis;
        private readonly Image categoryDot;
        private readonly TextOutline amountOutline, qualityOutline;

        /// <summary>
        /// Last strings pushed to the two labels; SetText compares against these to skip redundant
        /// TextMeshPro updates.
        /// </summary>
        private string shownAmount = "", shownQuality = "";

        internal SlotView(Theme theme, Transform parent, Rect r, Vector2i position, string key,
            string label = null, Sprite glyph = null, bool markWorn = true, bool guide = false)
        {
            this.theme = theme;
            this.markWorn = markWorn;
            this.guide = guide;
            Position = position;
            Area = r;

            float w = r.width, h = r.height;
            tile = Ugui.At(Ugui.Image(parent, "Slot " + position.x + "," + position.y,
                guide ? theme.HudActionSlot : theme.Slot, Color.white, true), r);
            // The input component and canvas group sit on the tile itself, so pointer events and
            // emphasis fading cover every child built below.
            Input = tile.gameObject.AddComponent<SlotInput>();
            emphasis = tile.gameObject.AddComponent<CanvasGroup>();

            var area = tile.transform;
            if (label != null)
            {
                // A text label takes precedence over a glyph; the glyph is centred and 40% of the
                // width in size.
                placeholder = Ugui.Stretch(Ugui.Text(area, "Placeholder", label.ToLowerInvariant(),
                    theme.Subtle, 11f, guide ? Palette.WithAlpha(Palette.Bone, 0.38f) : Palette.Dim,
                    TextAlignmentOptions.Center), 2f, 0f, 2f, 0f);
            }
            else if (glyph != null)
            {
                placeholder = Ugui.At(Ugui.Image(area, "Placeholder", glyph,
                    Palette.WithAlpha(Palette.Faint, guide ? 0.41f : 0.5f), false),
                    w * 0.3f, w * 0.3f, w * 0.4f, w * 0.4f);
            }
            // Guide cells fit the icon to 64% of the smaller side, others to 72% of the width. For
            // w = 64 that is 46.08 units, inset 8.96 on each side.
            float iconSize = guide ? Mathf.Min(w, h) * 0.64f : w * 0.72f;
            icon = Ugui.At(Ugui.Image(area, "Icon", null, Color.white, false),
                (w - iconSize) / 2, (h - iconSize) / 2, iconSize, iconSize);
            Ugui.ItemIcon(icon);

            // Built after the icon, so as a later sibling it draws over it.
            ring = Ugui.Stretch(Ugui.Image(area, "Ring",
                guide ? theme.HudActionEdge : theme.SlotRing, Color.white, false));
            // The corner dot shows the category of the item in the cell;
            // Refresh hides it while the cell is empty.
            if (guide && key == null)
                categoryDot = Ugui.At(Ugui.Image(area, "Category Dot", theme.Disc, InventoryCategories.Material, false), 5, 5, 4, 4);

            if (key != null)
            {
                var k = Ugui.At(Ugui.Text(area, "Key", key, theme.Strong, 11f, Palette.Muted,
                    TextAlignmentOptions.TopLeft), 5, 3, 16, 14);
                k.overflowMode = TextOverflowModes.Overflow;
            }

            // The x offset centres the 10-unit mark in guide cells, sets it to 15 beside a key
            // label, and otherwise to 4.
            noTeleport = Ugui.At(Ugui.Image(area, "No Teleport", theme.NoTeleport, Palette.Crimson, false),
                guide ? w / 2f - 5f : key != null ? 15 : 4, 3, 10, 10);

            amount = Ugui.At(Ugui.Text(area, "Amount", "", theme.Numbers, 13f,
                guide ? Palette.Hex(0xECE5D6) : Palette.Tan, TextAlignmentOptions.BottomRight),
                2, h - 21, w - 7, 17);
            amount.overflowMode = TextOverflowModes.Overflow;

            // Quality shows as a number inside a 16x14 gem in the slot's corner.
            qualityGem = Ugui.At(Ugui.Image(area, "Quality", null, Color.clear, false), w - 19, 3, 16, 14);
            quality = Ugui.Stretch(Ugui.Text(qualityGem.transform, "Level", "",
                theme.Numbers, 10f, Palette.Faint, TextAlignmentOptions.TopRight));
            quality.overflowMode = TextOverflowModes.Overflow;

            food = Ugui.At(Ugui.Image(area, "Food", theme.Diamond, Color.white, false), 6, h - 13, 6, 6);
            durabilityTrack = Ugui.At(Ugui.Image(area, "Durability Track", theme.White, Palette.WithAlpha(Palette.Ink, 0.9f), false),
                6f, h - 5f, w - 12f, 2f);
            // The fill inside the track; Refresh sizes it by the item's durability.
            durability = Ugui.At(Ugui.Image(durabilityTrack.transform, "Durability", theme.White, Palette.Gold, false),
                0f, 0f, w - 12f, 2f);

            // Only guide cells get outlines; Refresh syncs them after changing their text.
            if (guide)
            {
                amountOutline = new TextOutline(amount);
                qualityOutline = new TextOutline(quality);
            }
        }

        internal void Refresh(Player player, ItemDrop.ItemData drag, bool cursor, bool hover)
        {
            // Three states drive the ring and tile: worn needs markWorn and an equipped item,
            // equipping asks the player whether an equip action is queued for the item, and
            // failing means durability under 10%.
            var item = Item;
            bool worn = markWorn && item != null && item.m_equipped;
            bool equipping = item != null && player.IsEquipActionQueued(item);
            bool failing = item != null && item.m_shared.m_useDurability && item.GetDurabilityPercentage() < 0.1f;

            if (guide)
            {
                tile.sprite = theme.HudActionSlot;
                // Tile tint: empty cells brighten on hover or cursor, a failing item takes a dark
                // red tint ahead of any highlight, and hover, cursor or worn items take a warm
                // tint.
                tile.color = item == null
                    ? Palette.Hex(0x0C1110, (hover || cursor) ? 0.3f : 0.12f)
                    : failing ? Palette.Hex(0x291C1A, 0.3f)
                              : ((hover || cursor || worn) ? Palette.Hex(0x453C26, 0.3f) : Palette.Hex(0x111716, 0.18f));

                {
                    ring.sprite = item == null ? theme.PackEmptyEdge : theme.HudActionEdge;
                    // Ring colour priority is failing, then any highlight including a queued
                    // equip, then empty, then the plain edge; the ring stays shown in guide cells.
                    ring.color = failing ? Palette.Hex(0x9F4238) : (hover || cursor || worn || equipping) ? InventoryCategories.Gold
                        : item == null ? Palette.Hex(0x737B72, 0.45f) : Palette.Hex(0x3D4541);
                }
                ring.gameObject.SetActive(true);
                if (categoryDot)
                {
                    categoryDot.gameObject.SetActive(item != null);
                    if (item != null)
                        categoryDot.color = InventoryCategories.ColorOf(item.m_shared);
                }
            }
            else
            {
                tile.sprite = (hover || cursor) ? theme.SlotHover : theme.Slot;
                // In plain cells the ring appears only for cursor, worn or equipping, coloured in
                // that order of priority.
                ring.gameObject.SetActive(cursor || worn || equipping);
                if (cursor) ring.color = Palette.Crimson;
                else if (worn) ring.color = Color.white;
                else if (equipping) ring.color = Palette.Muted;
            }

            if (placeholder) placeholder.gameObject.SetActive(item == null);
            icon.gameObject.SetActive(item != null);

            // Empty cell: every item overlay is hidden and the outlines are synced before
            // returning; the label caches keep their last strings.
            if (item == null)
            {
                amount.gameObject.SetActive(false);
                qualityGem.gameObject.SetActive(false);
                food.gameObject.SetActive(false);
                noTeleport.gameObject.SetActive(false);
                durabilityTrack.gameObject.SetActive(false);
                if (amountOutline != null) amountOutline.Sync();
                if (qualityOutline != null) qualityOutline.Sync();
                return;
            }

            var sprite = item.GetIcon();
            // Assigning only on change avoids redundant graphic updates.
            if (icon.sprite != sprite) icon.sprite = sprite;
            // A dragged item shows faded in its source cell.
            icon.color = item == drag ? new Color(1, 1, 1, 0.3f) : Color.white;

            var shared = item.m_shared;
            bool stacks = shared.m_maxStackSize > 1;
            amount.gameObject.SetActive(stacks);
            // Counts show only for stackable items.
            if (stacks) SetText(amount, ref shownAmount, item.m_stack.ToString());

            bool levels = shared.m_maxQuality > 1;
            qualityGem.gameObject.SetActive(levels);
            if (levels) SetText(quality, ref shownQuality, item.m_quality.ToString());

            // Guide cells show the bar for any item that uses durability; plain cells show it only
            // once durability is below maximum.
            bool wear = shared.m_useDurability && (guide || item.m_durability < item.GetMaxDurability());
            durabilityTrack.gameObject.SetActive(wear);
            if (wear)
            {
                float pct = item.GetDurabilityPercentage();
                durability.rectTransform.sizeDelta = new Vector2(
                    durabilityTrack.rectTransform.rect.width * Mathf.Clamp01(pct), 2f);
                durabilityTrack.color = guide ? Palette.Hex(0x3C423C)
                    : Palette.WithAlpha(Palette.Ink, 0.9f);
                // Guide colours step at 10% and 30%. In plain cells a broken item blinks, since
                // the sine of time × 10 switches sign about every 0.31 s; otherwise the bar turns
                // ember below 25%.
                durability.color = guide ? (pct < 0.1f ? Palette.Health : pct < 0.3f ? Palette.Stamina : InventoryCategories.Trophy)
                    : item.m_durability <= 0f
                    ? (Mathf.Sin(Time.time * 10f) > 0f ? Palette.Crimson : Color.clear)
                    : pct < 0.25f ? Palette.Ember : Palette.Gold;
            }

            // A food marker needs a consumable with a positive health, stamina or eitr value.
            bool cooking = shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
            food.gameObject.SetActive(cooking);
            if (cooking) food.color = FoodColor(shared);

            // The mark is hidden whenever the world's TeleportAll global key is set.
            noTeleport.gameObject.SetActive(!shared.m_teleportable
                && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll));

            // Outlines follow the label text, so they are synced after it changes.
            if (amountOutline != null) amountOutline.Sync();
            if (qualityOutline != null) qualityOutline.Sync();
        }

        /// <summary>
        /// Dims this slot down to 0.18 when it does not match, leaving it
        /// fully legible otherwise.
        /// </summary>
        internal void SetEmphasis(bool matches)
        {
            emphasis.alpha = matches ? 1f : 0.18f;
        }

        private static Color FoodColor(ItemDrop.ItemData.SharedData s)
        {
            // Picks the largest of the three food values, with ties going to eitr first and then
            // health: food 30, stamina 30, eitr 10 gives health.
            if (s.m_foodEitr >= s.m_food && s.m_foodEitr >= s.m_foodStamina) return Palette.Eitr;
            if (s.m_food >= s.m_foodStamina) return Palette.Health;
            return Palette.Stamina;
        }

        private static void SetActive(Component c, bool on)
        {
            if (c.gameObject.activeSelf != on) c.gameObject.SetActive(on);
        }

        private static void SetText(TMP_Text text, ref string shown, string value)
        {
            // Compares with the cached string rather than reading text.text back.
            if (shown == value) return;
            shown = value;
            text.text = value;
        }
    }

    /// <summary>
    /// The per-slot input hookup: one component per cell, reporting presses
    /// and hover changes.
    /// </summary>
    internal sealed class SlotInput : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Set by the owner; the null-conditional calls ignore events while no listener is
        /// attached.
        /// </summary>
        internal Action<PointerEventData.InputButton> Down;
        internal Action<bool> Hover;

        public void OnPointerDown(PointerEventData eventData) => Down?.Invoke(eventData.button);
        public void OnPointerEnter(PointerEventData eventData) => Hover?.Invoke(true);
        public void OnPointerExit(PointerEventData eventData) => Hover?.Invoke(false);
        private void OnDisable() => Hover?.Invoke(false); // a hidden panel owns no hover

    }
}
