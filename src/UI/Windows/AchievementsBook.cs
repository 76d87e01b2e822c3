/*
 * Shows the game's achievement list as a book page: a scrollable grid of badge tiles on the left
 * and the selected achievement's details and per-stat conditions on the right. Build runs first.
 * It reads the game's achievement lists into a sorted list, creates every text and bar once, and
 * then calls Refresh. Refresh works out a small stamp from the selected index and the unlocked
 * count. It rebuilds the grid and the detail pane only when that stamp changes. A tile click
 * changes the selection and resets the stamp, so the next Refresh redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ironbound.Configuration;
using Ironbound.HUD;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.UI.Windows
{
    /// <summary>
    /// Vanilla's achievement list, on the book's page.
    /// </summary>
    internal sealed class AchievementsBook : BookWindow
    {
        private const float ListWidth = 330f;
        private const float TextX = 470f;
        private const float TextWidth = 470f;

        /// <summary>
        /// The grid is laid out in 58-unit tiles with an 8-unit gap in five columns. Each tile
        /// therefore advances by 66 units across and down.
        /// </summary>
        private const float Tile = 58f;
        private const float Gap = 8f;
        /// <summary>
        /// Vertical step between condition rows in the right-hand list.
        /// </summary>
        private const float Line = 30f;
        private const int Columns = 5;

        private GameObject panel;
        private readonly MonochromeIcons icons = new MonochromeIcons();
        private RectTransform listContent;
        private RectTransform conditions;
        private TextMeshProUGUI total;
        private TextMeshProUGUI cheated;
        private TextMeshProUGUI title;
        private TextMeshProUGUI kind;
        private TextMeshProUGUI countValue;
        private RectTransform countFill;
        private TextMeshProUGUI body;
        private TextMeshProUGUI conditionsLabel;

        /// <summary>
        /// Achievements in display order, filled by Collect and read by every draw step.
        /// </summary>
        private readonly List<Achievement> all = new List<Achievement>();
        private Achievement chosen;
        /// <summary>
        /// Last drawn stamp from Refresh. Setting it to -1 forces a full redraw on the next
        /// Refresh.
        /// </summary>
        private int signature;

        internal AchievementsBook(InterfaceSettings settings, Theme theme) : base(settings, theme)
        {
        }

        protected override string Name => "Achievements";
        protected override Tab Selected => Tab.Achievements;

        /// <summary>
        /// The page is shown for any style other than Vanilla only when that style is Ironbound or
        /// the HUD is Ironbound. Vanilla always keeps the game's own panel.
        /// </summary>
        protected override bool Wanted =>
            settings.AchievementsStyle.Value != PanelStyle.Vanilla
            && (settings.AchievementsStyle.Value == PanelStyle.Ironbound ||
            settings.Hud.Value == HudStyle.Ironbound);

        protected override Component Dialog(InventoryGui gui) => gui.m_achievementsPanel;

        protected override void CloseDialog()
        {
            // The panel is assigned only in Build, so nothing is forwarded to the game before the
            // page has been built.
            if (panel)
            {
                InventoryGui.instance?.OnCloseAchievements();
            }
        }

        public override void Dispose()
        {
            // The base window is torn down before the icon cache is released.
            base.Dispose();
            icons.Dispose();
        }

        protected override void Build(InventoryGui gui)
        {
            panel = gui.m_achievementsPanel.gameObject;
            // Collect must run before Refresh, which returns early while the list is empty.
            Collect();

            total = Ugui.Text(window, "Total", "", theme.Strong, 14f, Palette.Bone, TextAlignmentOptions.MidlineLeft, 0f, false);
            Ugui.At(total, 64f, 100f, ListWidth, 26f);
            cheated = Ugui.Text(window, "Cheated", "", theme.Subtle, 13f, Palette.Alert,
                TextAlignmentOptions.TopLeft, 0f, true);
            Ugui.At(cheated, 64f, 776f, 350f, 34f);
            // The scroller's content rect becomes listContent, the parent of every tile that
            // ShowWall creates.
            Scroller(new Rect(44f, 140f, 350f, 620f), out listContent);

            title = Ugui.Text(window, "Title", "", theme.Heading, 28f, Palette.Bone, TextAlignmentOptions.MidlineLeft, 0f, false);
            Ugui.At(title, TextX, 134f, TextWidth, 44f);

            kind = Ugui.Text(window, "Kind", "", theme.Subtle, 14f, Palette.Muted, TextAlignmentOptions.MidlineLeft, 0f, false);
            Ugui.At(kind, TextX, 178f, TextWidth, 20f);

            float countRow = 224f;
            Ugui.At(Ugui.Text(window, "Count Label", "completion", theme.Strong, 13f, Palette.Muted,
                TextAlignmentOptions.MidlineLeft, 0f, false), TextX, countRow - 4f, 200f, 24f);
            countValue = Ugui.Text(window, "Count Value", "", theme.Strong, 14f, Palette.Bone,
                TextAlignmentOptions.MidlineRight, 0f, false);
            Ugui.At(countValue, 780f, countRow, 160f, 18f);
            Ugui.At(Ugui.Image(window, "Groove", theme.HudBar, Palette.Hex(0x303631)), TextX, countRow + 24f, TextWidth, 6f);
            // The fill starts at zero width. Refresh later widens it to match the unlocked share.
            countFill = Ugui.At(Ugui.Image(window, "Fill", theme.HudBar, Palette.Gold), TextX, countRow + 24f, 0f, 6f).rectTransform;

            body = Ugui.Text(window, "Body", "", theme.Body, 15f, Palette.Bone, TextAlignmentOptions.TopLeft, 0f, true);
            Ugui.At(body, TextX, countRow + 60f, TextWidth, 70f);
            body.lineSpacing = 6f;

            conditionsLabel = Ugui.Text(window, "Conditions Label", "", theme.Strong, 13f, Palette.Muted,
                TextAlignmentOptions.MidlineLeft, 0f, false);
            Ugui.At(conditionsLabel, TextX, countRow + 140f, TextWidth, 24f);

            // The conditions list fills the page height below the condition label, leaving an
            // 80-unit bottom margin.
            Scroller(new Rect(TextX, countRow + 170f, 490f,
                Height - (countRow + 170f) - 80f), out conditions);

            // A stamp of -1 never equals a real one, so this first Refresh always draws.
            signature = -1;
            Refresh();
        }

        private void Collect()
        {
            all.Clear();
            if (Achievements.m_instance == null)
            {
                return;
            }

            // Each entry keeps its insertion index so that the sort below stays in the game's
            // original order within a group.
            var found = new List<(int group, int order, Achievement achievement)>();
            foreach (var list in Achievements.m_instance.m_achievementLists)
            {
                foreach (var candidate in list.m_achievements)
                {
                    string name = candidate.m_iconLocked ? candidate.m_iconLocked.name : "";
                    // The group comes from the first two characters of the locked icon's name. For
                    // example, "03..." gives 3, "12..." gives 9 because values above 9 are capped,
                    // and a short or non-numeric name also gives 9.
                    int group = name.Length >= 2 && int.TryParse(name.Substring(0, 2), out int parsed) && parsed <= 9 ? parsed : 9;
                    // Groups below 1, such as a "00" prefix, are left out of the page entirely.
                    if (group >= 1)
                    {
                        found.Add((group, found.Count, candidate));
                    }
                }
            }

            all.AddRange(found.OrderBy(f => f.group).ThenBy(f => f.order).Select(f => f.achievement));
        }

        /// <summary>
        /// Secret achievements keep their text hidden until they are unlocked.
        /// </summary>
        private static bool Hidden(Achievement achievement) => achievement.m_isSecret && !achievement.m_unlocked;

        protected override void Refresh()
        {
            if (!listContent || !Player.m_localPlayer || all.Count == 0)
            {
                return;
            }

            // The first achievement is selected when nothing is selected or the previous choice is
            // no longer in the list.
            if (chosen == null || !all.Contains(chosen))
            {
                chosen = all[0];
            }

            int done = all.Count(a => a.m_unlocked);
            // The stamp packs the selected index and the unlocked count. For example, index 4 with
            // 17 unlocked gives 4017. Selecting another tile or unlocking one changes the stamp
            // and triggers a redraw.
            int stamp = all.IndexOf(chosen) * 1000 + done;
            if (stamp == signature)
            {
                return;
            }
            signature = stamp;

            total.text = $"<color=#9A9184>UNLOCKED</color>   {done} / {all.Count}";
            countValue.text = $"{done} / {all.Count}";
            // The width is proportional to progress. For example, 10 of 40 unlocked gives 470 × 10
            // / 40 = 117.5. Max(1, …) guards against division by zero, although an empty list
            // already returned above.
            countFill.sizeDelta = new Vector2(TextWidth * done / Mathf.Max(1, all.Count), 6f);

            var gui = InventoryGui.instance;
            // The cheated notice is copied from the game's own text and left empty when the game
            // has none.
            cheated.text = gui && gui.m_achievementsCheatedText ? gui.m_achievementsCheatedText.text : "";

            ShowWall();
            ShowChosen(chosen);
        }

        private void ShowWall()
        {
            // The whole grid is cleared and rebuilt on each redraw rather than updated in place.
            Ugui.Clear(listContent);

            for (int i = 0; i < all.Count; i++)
            {
                var achievement = all[i];
                bool earned = achievement.m_unlocked;
                bool open = achievement == chosen;
                // Tiles fill row by row with a 20-unit left inset. For example, i = 7 lands in
                // column 2, row 1, at x = 20 + 2 × 66 = 152 and y = 66.
                var cell = new Rect(20f + i % Columns * (Tile + Gap), i / Columns * (Tile + Gap), Tile, Tile);

                var edge = Choice(listContent, cell, open);
                Color rest = open ? Palette.Gold : Palette.Hex(0x303631);

                // Earned badges use the unlocked icon at full colour. Others use the locked icon
                // at 35% opacity.
                var badge = Ugui.At(Ugui.Image(listContent, "Icon",
                    earned ? achievement.m_icon : achievement.m_iconLocked,
                    earned ? Color.white : new Color(1f, 1f, 1f, 0.35f)), cell.x + 6f, cell.y + 6f, 46f, 46f);
                badge.preserveAspect = true;

                // Only tiles that are not selected get a click area and a hover highlight. The
                // selected tile keeps its gold edge.
                if (!open)
                {
                    var pick = Ugui.At(Ugui.HitArea(listContent, "Pick", () =>
                    {
                        chosen = achievement;
                        // The selection changes inside the callback, and the reset stamp makes the
                        // next Refresh draw the new state.
                        signature = -1;
                    }), cell);
                    Ugui.OnHover(pick, on => edge.color = on ? Palette.Gold : rest);
                }
            }

            // The row count is rounded up. For example, 11 achievements give 3 rows and a content
            // height of 3 × 66 + 8 = 206.
            int rows = (all.Count + Columns - 1) / Columns;
            listContent.sizeDelta = new Vector2(0f, rows * (Tile + Gap) + Gap);
        }

        private void ShowChosen(Achievement achievement)
        {
            bool hidden = Hidden(achievement);

            title.text = Localization.instance.Localize(
                hidden ? "$inventory_achievement_secret" : achievement.m_name);
            kind.text = (achievement.m_isSecret ? "Secret · " : "")
                + (achievement.m_unlocked ? "Unlocked" : "Locked");
            kind.color = achievement.m_unlocked ? Palette.Gold : Palette.Muted;
            body.text = Localization.instance.Localize(
                hidden ? "$inventory_achievement_secret_description" : achievement.m_description);

            // Hidden or non-clickable achievements list no conditions, and their condition label
            // is then left blank.
            var requirements = hidden || !achievement.m_clickable ? new List<(string label, float value, float goal)>()
                : Conditions(achievement);
            int met = requirements.Count(r => r.value >= r.goal);

            conditionsLabel.text = requirements.Count == 0 ? "" :
                $"CONDITIONS   <color=#EDE6D6>{met} / {requirements.Count}</color>";
            ShowConditions(requirements);

            var art = icons.Get(achievement.m_unlocked ? achievement.m_icon : achievement.m_iconLocked);
            // The glyph falls back to the theme's diamond when the icon cache returns no sprite.
            glyph.sprite = art ? art : theme.Diamond;
        }

        /// <summary>
        /// The requirements a hero must meet, with their progress, as the game counts them.
        /// </summary>
        private static List<(string label, float value, float goal)> Conditions(Achievement achievement)
        {
            var rows = new List<(string, float, float)>();

            // Progress is read from the player profile's statistics for the achievement's
            // difficulty. An out-of-range difficulty or a missing profile yields no rows.
            var profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
            int difficulty = (int)achievement.m_difficultyRequirement;
            if (profile?.m_playerStats == null || difficulty < 0 || difficulty >= profile.m_playerStats.Length)
            {
                return rows;
            }

            var stats = profile.m_playerStats[difficulty];

            foreach (var requirement in achievement.m_statTrigger)
            {
                // A stat that is not yet recorded leaves its value at zero, so it shows as unmet.
                stats.m_stats.TryGetValue(requirement.m_stat, out float value);
                // Only general stats get the "$stat_" prefix, making the label a localization key.
                rows.Add(($"$stat_{requirement.m_stat}", value, requirement.m_amountAboveEquals));
            }

            foreach (var requirement in achievement.m_enemyStatsTriggers)
            {
                float value = 0f;
                // The enemy modifier selects a per-modifier table, and only an index below the
                // table count is read.
                if ((int)requirement.m_modifier < stats.m_enemyStats.Length)
                {
                    stats.m_enemyStats[(int)requirement.m_modifier].TryGetValue(requirement.m_stat, out value);
                }
                rows.Add((requirement.m_stat, value, requirement.m_amount));
            }

            // Each trigger list is paired with the profile table that holds its counts, and every
            // pair is read the same way below.
            foreach (var pair in new[]
            {
                (achievement.m_foodEatenTriggers, stats.m_foodEatenStats),
                (achievement.m_itemCraftTriggers, stats.m_itemCraftStats),
                (achievement.m_itemPickupTriggers, stats.m_itemPickupStats),
                (achievement.m_knownCommandsTriggers, stats.m_knownCommands),
                (achievement.m_knownWorldKeysTriggers, stats.m_knownWorldKeys),
                (achievement.m_knownWorldTriggers, stats.m_knownWorlds),
                (achievement.m_pickableTriggers, stats.m_pickableStats),
                (achievement.m_piecePlacedTriggers, stats.m_piecesPlacedStats),
            })
            {
                var (triggers, source) = pair;
                // A missing trigger list or missing table contributes no rows.
                if (triggers == null || source == null)
                {
                    continue;
                }

                foreach (var requirement in triggers)
                {
                    source.TryGetValue(requirement.m_stat, out float value);
                    rows.Add((requirement.m_stat, value, requirement.m_amount));
                }
            }
            return rows;
        }

        private void ShowConditions(List<(string label, float value, float goal)> rows)
        {
            Ugui.Clear(conditions);

            float y = 0f;
            const float RowWidth = 460f;
            foreach (var (label, value, goal) in rows)
            {
                bool met = value >= goal;
                // A label that localizes to empty is shown raw instead.
                string name = Localization.instance.Localize(label);
                if (string.IsNullOrEmpty(name))
                {
                    name = label;
                }

                Ugui.At(Ugui.Image(conditions, "Gem", theme.Diamond, met ? Palette.Gold : Palette.Faint), 0f, y + 9f, 8f, 8f);

                // Unmet conditions hide both the name and the numbers behind question marks.
                var requirement = Ugui.Text(conditions, "Name", met ? name : "???", theme.Body, 14f,
                    met ? Palette.Bone : Palette.Faint, TextAlignmentOptions.MidlineLeft, 0f, false);
                Ugui.At(requirement, 18f, y, RowWidth - 130f, 24f);

                var count = Ugui.Text(conditions, "Count", met ? $"{value:0} / {goal:0}" : "??? / ???", theme.Body,
                    13f, met ? Palette.Gold : Palette.Faint, TextAlignmentOptions.MidlineRight, 0f, false);
                Ugui.At(count, RowWidth - 120f, y, 120f, 24f);

                var groove = Ugui.Image(conditions, "Groove", theme.HudBar, Palette.Hex(0x303631));
                Ugui.At(groove, 18f, y + 24f, RowWidth - 18f, 2f);
                // Met rows draw a full-width fill over the groove. Unmet rows show only the
                // groove.
                if (met) Ugui.At(Ugui.Image(conditions, "Fill", theme.White, Palette.GoldDim), 18f, y + 24f, RowWidth - 18f, 2f);

                y += Line;
            }

            // The content height is the number of rows times 30. The scroll position is reset to
            // the top each time the list is rebuilt.
            conditions.sizeDelta = new Vector2(0f, y);
            conditions.anchoredPosition = Vector2.zero;
        }
    }
}
