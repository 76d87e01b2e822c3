/*
 * Builds and updates a character panel with four stat cards for armor, health, stamina and eitr,
 * above a band showing equipped armor-set progress. The constructor draws it either in the mod's
 * theme or, in vanilla mode, with the game's font, sprite and tooltip. Refresh is then called
 * repeatedly. Stats update on every call, while the set text is rebuilt at most every quarter
 * second and stored in fullDetails, which feeds the tooltip or a hover card.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Ironbound.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.UI.Windows
{
    internal sealed class CharacterDashboard
    {
        /// <summary>
        /// Total height: 48-pixel cards, an 8-pixel gap, then the 52-pixel set band at y 56.
        /// </summary>
        internal const float Height = 108;
        private static readonly Color SetSurface = Palette.Hex(0x24323B);
        private static readonly Color SetBorder = Palette.Hex(0x678495);

        /// <summary>
        /// Index 0 is armor, 1 health, 2 stamina and 3 eitr, matching the order used in the
        /// constructor and Refresh.
        /// </summary>
        private readonly TextMeshProUGUI[] values = new TextMeshProUGUI[4];
        private readonly TextMeshProUGUI[] limits = new TextMeshProUGUI[4];
        private readonly TextMeshProUGUI bonuses;
        private readonly UITooltip tooltip;
        private readonly ItemCard detailsCard;
        private readonly Rect hoverArea;
        private string fullDetails = "";
        /// <summary>
        /// Set by the band's hover callback. While it is true, Refresh keeps re-showing the card so
        /// its text follows new set data.
        /// </summary>
        private bool detailsHovered;
        private readonly Image band, bandEdge;
        private readonly bool vanilla;
        /// <summary>
        /// Unscaled time at which the next set rebuild is allowed. Starting at 0 makes the first
        /// Refresh rebuild at once.
        /// </summary>
        private float refresh;
        private readonly HashSet<string> seen = new HashSet<string>();
        private readonly StringBuilder text = new StringBuilder();
        private readonly StringBuilder details = new StringBuilder();
        /// <summary>
        /// Bound once through Harmony's AccessTools to Humanoid's GetSetCount method, so calls skip
        /// per-call reflection.
        /// </summary>
        private static readonly Func<Humanoid, string, int> SetCount = AccessTools.MethodDelegate<Func<Humanoid, string, int>>(AccessTools.Method(typeof(Humanoid), "GetSetCount"));
        private static readonly Regex Tags = new Regex("<[^>]*>");
        /// <summary>
        /// Display names for known set ids, looked up case-insensitively. Any other id is formatted
        /// by SetDisplayName.
        /// </summary>
        private static readonly Dictionary<string, string> SetNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["troll"] = "Troll Leather Set",
            ["root_armor"] = "Root Set",
            ["fenring_armor"] = "Fenris Set",
            ["AshlandsMediumArmor"] = "Ask Set",
            ["berserker_armor"] = "Bear Set",
            ["berserker_armor_undead"] = "Vilebone Set",
            ["DeepNorthMediumArmor"] = "Vanguard Set",
            ["lox"] = "Lox Fur Set",
            ["harvester"] = "Harvest Set"
        };

        internal CharacterDashboard(Theme theme, Transform parent, float x, float y, float width, bool vanilla = false)
        {
            this.vanilla = vanilla;
            var gui = InventoryGui.instance;
            // In vanilla mode the font and background sprite come from the inventory's stack-all
            // button. Without an InventoryGui, both fall back to the theme.
            var font = vanilla && gui ? gui.m_stackAllButton.GetComponentInChildren<TMP_Text>(true).font : null;
            var surface = vanilla && gui ? ((Image)gui.m_stackAllButton.targetGraphic).sprite : theme.PackSurface;
            var panel = Ugui.At<RectTransform>(Ugui.Node(parent, "Character dashboard"), x, y, width, Height);
            string[] labels = { "ARMOR", "HEALTH", "STAMINA", "EITR" };
            Color[] tints = { Palette.Bone, Palette.Health, Palette.Stamina, Palette.Hex(0x9A7BEA) };
            // The four cards share the width minus three 6-pixel gaps. For a width of 418, each
            // card is 100 wide and sits at x 0, 106, 212 and 318.
            float cardWidth = (width - 18) / 4;
            for (int i = 0; i < 4; i++)
            {
                var card = Ugui.At<RectTransform>(Ugui.Node(panel, labels[i] + " Card"), i * (cardWidth + 6), 0, cardWidth, 48);
                Ugui.Stretch(Ugui.Image(card, "Surface", surface, vanilla ? Color.white : Palette.Hex(0x0C0F11, .18f)), 0,0,0,0);
                if (!vanilla) Ugui.Stretch(Ugui.Image(card, "Outline", theme.PackEdge, Palette.WithAlpha(Palette.Bone, .55f)), 0,0,0,0);
                var label = Ugui.At<TextMeshProUGUI>(Ugui.Text(card, "Label", labels[i], font ?? theme.Strong, 8.5f, Palette.Bone, TextAlignmentOptions.MidlineLeft, 1.2f), 7, 4, cardWidth - 14, 12);
                label.enableAutoSizing = true; label.fontSizeMin = 6; label.fontSizeMax = 8.5f;
                this.values[i] = Ugui.At<TextMeshProUGUI>(Ugui.Text(card, "Current", "", font ?? theme.Numbers, 21, tints[i]), 7, 15, cardWidth - 14, 23);
                this.values[i].enableAutoSizing = true; this.values[i].fontSizeMin = 12; this.values[i].fontSizeMax = 21;
                limits[i] = Ugui.At<TextMeshProUGUI>(Ugui.Text(card, "Maximum", "", font ?? theme.Strong, 8, InventoryCategories.Material), 7, 35, cardWidth - 14, 10);
            }
            var bandRect = Ugui.At<RectTransform>(Ugui.Node(panel, "Equipped sets"), 0, 56, width, 52);
            band = Ugui.Stretch(Ugui.Image(bandRect, "Surface", surface, vanilla ? Color.white : Palette.WithAlpha(SetSurface, .25f)), 0,0,0,0);
            bandEdge = Ugui.Stretch(Ugui.Image(bandRect, "Outline", theme.PackEdge, Palette.WithAlpha(SetBorder, .45f)), 0,0,0,0);
            bandEdge.enabled = !vanilla;
            bonuses = Ugui.Stretch(Ugui.Text(bandRect, "Set progress and effects", "", font ?? theme.Strong, 11, Palette.Bone), 8,5,8,5);
            bonuses.enableAutoSizing = true; bonuses.fontSizeMin = 9; bonuses.fontSizeMax = 11; bonuses.overflowMode = TextOverflowModes.Ellipsis;
            // The band image must receive raycasts for the hover callback below to fire.
            band.raycastTarget = true;
            hoverArea = new Rect(0,0,width,52);
            if (vanilla)
            {
                // Vanilla mode uses the game's tooltip component. It copies the tooltip prefab
                // from a player-grid slot when one is found.
                tooltip = bandRect.gameObject.AddComponent<UITooltip>();
                if (gui && gui.m_playerGrid && gui.m_playerGrid.m_elementPrefab)
                {
                    var source = gui.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true);
                    if (source) tooltip.m_tooltipPrefab = source.m_tooltipPrefab;
                }
                tooltip.m_topic = "SET BONUS";
            }
            else
            {
                detailsCard = new ItemCard(theme, bandRect);
                // Leaving the band passes null text to the card. Entering only sets the flag, and
                // Refresh then supplies the text.
                Ugui.OnHover(band, hovered => { detailsHovered = hovered; if (!hovered) detailsCard.ShowDetails(null, hoverArea, "Set Bonus", "EQUIPMENT · SET EFFECTS"); });
            }
        }

        /// <summary>
        /// Stat cards are written on every call. The set band is rebuilt at most once per 0.25
        /// seconds of unscaled time, so it still updates when the time scale is zero.
        /// </summary>
        internal void Refresh(Player player, Inventory inventory)
        {
            Value(0, Mathf.RoundToInt(player.GetBodyArmor()), null);
            Value(1, player.GetHealth(), player.GetMaxHealth());
            Value(2, player.GetStamina(), player.GetMaxStamina());
            Value(3, player.GetEitr(), player.GetMaxEitr());
            if (Time.unscaledTime >= refresh)
            {
                refresh = Time.unscaledTime + .25f;
                RefreshSets(player, inventory);
            }
            if (detailsHovered) detailsCard?.ShowDetails(fullDetails, hoverArea, "Set Bonus", "EQUIPMENT · SET EFFECTS");
        }

        private void Value(int index, float current, float? maximum)
        {
            // Values round up: 37.2 health shows 38, and a maximum of 100.4 becomes "/ 101 MAX".
            // Text is assigned only when it changes, which avoids redundant TextMeshPro updates.
            string currentText = Mathf.CeilToInt(current).ToString();
            if (values[index].text != currentText) values[index].text = currentText;
            string limitText = maximum.HasValue ? "/ " + Mathf.CeilToInt(maximum.Value) + " MAX" : "PROTECTION";
            if (limits[index].text != limitText) limits[index].text = limitText;
        }

        /// <summary>
        /// Walks the inventory once and produces one entry per distinct equipped set: a short
        /// rich-text line for the band and a longer plain entry for the details. It then tints the
        /// band brighter if any set is fully active.
        /// </summary>
        private void RefreshSets(Player player, Inventory inventory)
        {
            seen.Clear(); text.Clear(); details.Clear();
            bool active = false;
            foreach (var item in inventory.GetAllItems())
            {
                var shared = item.m_shared;
                var effect = shared.m_setStatusEffect;
                // Only equipped items count, and only if their set has a status effect, a name and
                // more than one piece.
                if (!item.m_equipped || !effect || string.IsNullOrEmpty(shared.m_setName) || shared.m_setSize <= 1)
                    continue;
                // Every piece of one set yields the same key, joined by a control-character
                // separator. The set is therefore listed once, however many pieces are worn.
                string key = shared.m_setName + "\u001F" + shared.m_setSize + "\u001F" + effect.name;
                if (!seen.Add(key)) continue;
                int worn = SetCount(player, shared.m_setName);
                if (worn == 0) continue;
                var instance = player.GetSEMan().GetStatusEffect(effect.NameHash());
                // A set is active only when enough pieces are worn and the player actually has the
                // effect. Wearing 3 of 4 pieces gives "3/4" and the Locked suffix.
                bool full = worn >= shared.m_setSize && instance;
                active |= full;
                // The live effect instance is preferred for its tooltip, with the item's effect
                // definition as the fallback.
                var source = instance ? instance : effect;
                string name = SetDisplayName(shared.m_setName);
                string definition = Plain(source.GetTooltipString()).Trim();
                string effectText = CompactEffect(source, definition);
                if (text.Length > 0) text.Append('\n');
                text.Append(name).Append(" · <b>").Append(worn).Append('/').Append(shared.m_setSize).Append("</b> · <color=").Append(full ? "#8FC1E8" : "#A99F8D").Append('>').Append(effectText).Append(full ? "" : " · Locked").Append("</color>");
                if (details.Length > 0) details.Append("\n\n");
                details.Append(name).Append(" · ").Append(worn).Append('/').Append(shared.m_setSize).Append(full ? " · Active\n" : " · Locked\n").Append(definition);
            }
            if (text.Length == 0)
            {
                text.Append("NO SET BONUS · <color=#A99F8D>Equip matching pieces</color>");
                details.Append("Equip matching pieces to unlock a set effect.");
            }
            var next = text.ToString();
            if (bonuses.text != next) bonuses.text = next;
            fullDetails = details.ToString();
            if (tooltip != null && tooltip.m_text != fullDetails) tooltip.m_text = fullDetails;
            // When a set is active, band opacity rises from .25 to .35 and edge opacity from .45
            // to .65 in the themed look.
            band.color = vanilla ? Color.white : Palette.WithAlpha(SetSurface, active ? .35f : .25f);
            bandEdge.color = Palette.WithAlpha(SetBorder, active ? .65f : .45f);
        }

        /// <summary>
        /// Unknown ids are localized, stripped of tags, capitalized and given a suffix. An id
        /// "wolf" that localizes to itself becomes "Wolf Set", and one already ending in " set"
        /// keeps its name. An empty result becomes "Unknown Set".
        /// </summary>
        private static string SetDisplayName(string id)
        {
            if (SetNames.TryGetValue(id, out string known)) return known;
            string name = Plain(id).Trim();
            if (name.Length == 0) return "Unknown Set";
            name = char.ToUpper(name[0]) + name.Substring(1);
            return name.EndsWith(" set", StringComparison.OrdinalIgnoreCase) ? name : name + " Set";
        }

        /// <summary>
        /// Reduces a tooltip to one line. It drops the effect's heading when the text starts with
        /// it, trims each remaining line and joins them with " · ", so "Heading\n+15% speed\nRun
        /// faster" becomes "+15% speed · Run faster". If no lines remain, the effect's localized
        /// name is used.
        /// </summary>
        private static string CompactEffect(StatusEffect effect, string full)
        {
            string heading = Plain(effect.m_tooltip).Trim();
            string body = full;
            if (heading.Length > 0 && body.StartsWith(heading, StringComparison.Ordinal))
            {
                string rest = body.Substring(heading.Length).Trim();
                // If the heading is the whole text, the text is kept rather than left empty.
                if (rest.Length > 0) body = rest;
            }
            var parts = body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
            return parts.Length == 0 ? Plain(effect.m_name) : string.Join(" · ", parts);
        }
        /// <summary>
        /// Localizes first and then removes tags, so tags added by localization are also stripped.
        /// Null becomes an empty string.
        /// </summary>
        private static string Plain(string value) => Tags.Replace(Localization.instance.Localize(value ?? ""), "");
    }
}
