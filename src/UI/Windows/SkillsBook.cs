/*
 * Builds and fills the Skills tab of a book window. Build lays out a total line, a scrolling list
 * on the left and a detail panel on the right, then calls Refresh. Refresh reads the local
 * player's skills, keeps a chosen skill valid, and hashes the choice together with every skill's
 * level and progress. It redraws the total, the list rows and the detail panel only when that hash
 * changes. Clicking a row sets the chosen skill and zeroes the stored hash, so the next Refresh
 * redraws.
 */
using System.Collections.Generic;
using System.Linq;
using Ironbound.Configuration;
using Ironbound.HUD;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.UI.Windows;

/// <summary>The Skills tab. Each row reads as a title line with a bone level and
/// a thin progress line beneath it. The chosen skill's level stands large on the
/// right with a gold or alert change figure. Two bars show progress to the next
/// level and mastery, with the effective value drawn under the mastery bar.</summary>
internal sealed class SkillsBook : BookWindow
{
    /// <summary>
    /// Row is the height of one list entry; each entry's highlight is drawn Row - 4 tall, which
    /// leaves a 4-unit gap between rows.
    /// </summary>
    private const float ListWidth = 330, TextX = 470, TextWidth = 470, Row = 48;

    private SkillsDialog dialog;
    private RectTransform listContent;
    private TextMeshProUGUI total, title, level, bonus, nextValue, description;
    private RectTransform nextFill, masteryFill, bonusFill;
    private Skills.SkillType chosen;
    /// <summary>
    /// Hash of the state last drawn; Build and the row click handlers reset it to 0 so the next
    /// Refresh compares against a fresh value.
    /// </summary>
    private int signature;

    private readonly MonochromeIcons icons = new();

    internal SkillsBook(InterfaceSettings settings, Theme theme) : base(settings, theme) { }

    protected override string Name => "Skills";
    protected override Tab Selected => Tab.Skills;

    /// <summary>
    /// Vanilla never takes over the tab, Ironbound always does, and any other style follows the HUD
    /// setting.
    /// </summary>
    protected override bool Wanted =>
        settings.SkillsStyle.Value switch
        {
            PanelStyle.Vanilla => false,
            PanelStyle.Ironbound => true,
            _ => settings.Hud.Value == HudStyle.Ironbound,
        };

    protected override Component Dialog(InventoryGui gui) => gui.m_skillsDialog;

    /// <summary>
    /// The game's dialog is closed only once Build has stored it.
    /// </summary>
    protected override void CloseDialog() { if (dialog) dialog.OnClose(); }

    public override void Dispose()
    {
        base.Dispose();
        icons.Dispose();
    }

    protected override void Build(InventoryGui gui)
    {
        dialog = gui.m_skillsDialog;

        total = Ugui.At(Ugui.Text(window, "Total", "", theme.Strong, 14f,
            Palette.Bone), 64f, 100f, ListWidth, 26f);

        Scroller(new Rect(44f, 140f, ListWidth + 20f, Height - 180f), out listContent);

        title = Ugui.At(Ugui.Text(window, "Title", "", theme.Heading, 28f,
            Palette.Bone), TextX, 134f, TextWidth, 44f);
        level = Ugui.At(Ugui.Text(window, "Level", "", theme.Display, 76f,
            Palette.Bone), TextX, 178f, 160f, 112f);
        level.overflowMode = TextOverflowModes.Overflow;
        bonus = Ugui.At(Ugui.Text(window, "Bonus", "", theme.Display, 28f,
            Palette.Gold), TextX + 130f, 203f, 200f, 42f);
        // The figures hang on the text's own baseline, so the two are set apart
        // by size and colour rather than by space: "level" reads about the 76
        // figure, "next level" about the bar above it.
        Ugui.At(Ugui.Text(window, "Level Label", "level", theme.Strong, 13f,
            Palette.Muted), TextX + 4f, 272f, 160f, 24f);

        // The panel is laid out from y: the next-level bar sits at 342, the mastery label 52
        // lower, its bar at 394 and the description at 434.
        float y = 318f;
        Ugui.At(Ugui.Text(window, "Next Label", "next level", theme.Strong, 13f,
            Palette.Muted), TextX, y - 4f, 200f, 24f);
        nextValue = Ugui.At(Ugui.Text(window, "Next Value", "", theme.Strong, 14f,
            Palette.Bone, TextAlignmentOptions.BaselineRight), TextX + 350f, y, 120f, 18f);
        // Only the mastery bar uses the extra layer beneath its fill, so the one made here is
        // discarded.
        nextFill = Bar(y + 24f, out _);

        y += 52f;
        Ugui.At(Ugui.Text(window, "Mastery Label", "mastery", theme.Strong, 13f,
            Palette.Muted), TextX, y - 4f, 200f, 24f);
        masteryFill = Bar(y + 24f, out bonusFill);

        description = Ugui.At(Ugui.Text(window, "Description", "", theme.Body, 15f,
            Palette.Bone, TextAlignmentOptions.TopLeft, 0f, true),
            TextX, y + 64f, TextWidth, Height - (y + 64f) - 90f);
        description.lineSpacing = 6f;
        description.overflowMode = TextOverflowModes.Overflow;

        signature = 0;
        Refresh();
    }

    /// <summary>
    /// Draws a full-width groove, then two zero-width 6-high images at the same spot; the fill is
    /// created last so it draws over the under layer, and ShowChosen sets both widths.
    /// </summary>
    private RectTransform Bar(float y, out RectTransform under)
    {
        Ugui.At(Ugui.Image(window, "Groove", theme.HudBar, Palette.Hex(0x303631)), TextX, y, TextWidth, 6f);
        under = Ugui.At(Ugui.Image(window, "Under", theme.HudBar, Palette.WithAlpha(Palette.GoldDim, 0.6f)),
            TextX, y, 0f, 6f).rectTransform;
        return Ugui.At(Ugui.Image(window, "Fill", theme.HudBar, Palette.Gold),
            TextX, y, 0f, 6f).rectTransform;
    }

    protected override void Refresh()
    {
        // Nothing is drawn before Build has made the list or while there is no local player.
        if (!listContent || !Player.m_localPlayer) return;
        Skills skills = Player.m_localPlayer.GetSkills();
        List<Skills.Skill> list = skills.GetSkillList();
        if (list.Count == 0) return;
        // Keeps the choice pointing at a skill the player has, falling back to the first listed
        // one.
        if (list.All(s => s.m_info.m_skill != chosen)) chosen = list[0].m_info.m_skill;

        // Each skill adds its rounded effective level times 10, scaled by 1000, plus its progress
        // percent; a level of 12.34 with 0.456 progress contributes 123000 + 46 = 123046.
        int h = (int)chosen;
        foreach (Skills.Skill s in list)
            h = h * 31 + Mathf.RoundToInt(skills.GetSkillLevel(s.m_info.m_skill) * 10f)
                * 1000 + Mathf.RoundToInt(s.GetLevelPercentage() * 100f);
        // An unchanged hash means no level, progress figure or choice has moved, so the rebuild is
        // skipped.
        if (h == signature) return;
        signature = h;

        total.text = string.Format("<color=#9A9184>TOTAL</color>   {0:0} / {1:0}",
            skills.GetTotalSkill(), skills.GetTotalSkillCap());
        ShowList(skills, list);
        ShowChosen(skills, list.First(s => s.m_info.m_skill == chosen));
    }

    /// <summary>
    /// The localization key comes from the lowercased enum name, so a type named Swords looks up
    /// "$skill_swords".
    /// </summary>
    private static string SkillName(Skills.Skill skill) =>
        Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLower());

    private void ShowList(Skills skills, List<Skills.Skill> list)
    {
        // Every row, with its click and hover handlers, is destroyed and recreated on each redraw.
        Ugui.Clear(listContent);
        float y = 0f;
        // Leaves 268 units for the name, level and progress line.
        const float width = ListWidth - 62f;
        foreach (Skills.Skill skill in list)
        {
            Skills.SkillType type = skill.m_info.m_skill;
            bool on = type == chosen;
            Choice(listContent, new Rect(8f, y, ListWidth - 8f, Row - 4f), on);

            Image icon = Ugui.At(Ugui.Image(listContent, "Icon",
                icons.Get(skill.m_info.m_icon) ?? theme.Diamond,
                on ? Palette.Bone : Palette.Muted), 20f, y + 10f, 28f, 28f);
            icon.preserveAspect = true;

            TextMeshProUGUI name = Ugui.At(Ugui.Text(listContent, "Name", SkillName(skill),
                theme.Strong, 14f, on ? Palette.Gold : Palette.Bone), 58f, y + 6f, width - 40f, 24f);
            // The row's figure is the floored effective level, while its progress line below
            // follows the raw skill level.
            Ugui.At(Ugui.Text(listContent, "Level", Mathf.FloorToInt(skills.GetSkillLevel(type)).ToString(),
                theme.Body, 22f, on ? Palette.Gold : Palette.Muted,
                TextAlignmentOptions.BaselineRight), 58f + width - 66f, y + 4f, 66f, 28f);

            Ugui.At(Ugui.Image(listContent, "Line", theme.HudBar, Palette.Hex(0x303631)),
                58f, y + 34f, width, 2f);
            // With a raw level of 45 the line is 268 × 0.45 = 120.6 wide; levels above 100 are
            // clamped to a full line.
            Ugui.At(Ugui.Image(listContent, "Line Fill", theme.HudBar, on ? Palette.Gold : Palette.Muted),
                58f, y + 34f, width * Mathf.Clamp01(skill.m_level / 100f), 2f);

            // The chosen row gets no hit area; any other row selects itself, forces a redraw and
            // tints its name gold while hovered.
            if (!on)
                Ugui.OnHover(Ugui.At(Ugui.HitArea(listContent, "Pick", () =>
                { chosen = type; signature = 0; }), 0f, y, ListWidth, Row),
                    over => name.color = over ? Palette.Gold : Palette.Bone);

            y += Row;
        }
        // Content height is one Row per skill, so ten skills give 480.
        listContent.sizeDelta = new Vector2(0f, y);
    }

    private void ShowChosen(Skills skills, Skills.Skill skill)
    {
        // effective comes from GetSkillLevel, while skilled is the floored raw level shown in the
        // large figure.
        float effective = skills.GetSkillLevel(skill.m_info.m_skill);
        float skilled = Mathf.Floor(skill.m_level);
        title.text = SkillName(skill);
        level.text = Mathf.FloorToInt(skilled).ToString();

        // The effective figure may differ from the skill itself; both the number
        // and its colour say which way it went.
        float diff = Mathf.Floor(effective) - skilled;
        // With a raw level of 20.7 and an effective level of 23.2 the figure is +3 in gold; at
        // 18.9 it is -2 in the alert colour; a gap under 1 shows nothing.
        bonus.text = Mathf.Abs(diff) >= 1f ? diff.ToString("+0;-0") : "";
        bonus.color = diff < 0f ? Palette.Alert : Palette.Gold;

        // The bonus sits where the level figure ends.
        level.ForceMeshUpdate();
        // ForceMeshUpdate makes preferredWidth measure the digits just set, so the bonus lands 12
        // units past them.
        bonus.rectTransform.anchoredPosition = new Vector2(
            TextX + level.preferredWidth + 12f, -206f);

        // At level 100 or above the next bar is drawn full and labelled Mastered instead of a
        // percentage.
        bool mastered = skill.m_level >= 100f;
        float next = mastered ? 1f : skill.GetLevelPercentage();
        nextValue.text = mastered ? "Mastered" : $"{next * 100f:0}%";
        nextFill.sizeDelta = new Vector2(TextWidth * next, 6f);
        masteryFill.sizeDelta = new Vector2(TextWidth * Mathf.Clamp01(skill.m_level / 100f), 6f);
        // The dim layer spans the larger of the effective and raw levels: with raw 40 and
        // effective 50 the gold fill is 188 wide and the layer 235, while a lowered effective
        // level leaves the layer hidden under the fill.
        bonusFill.sizeDelta = new Vector2(
            TextWidth * Mathf.Clamp01(Mathf.Max(effective, skill.m_level) / 100f), 6f);

        description.text = Localization.instance.Localize(skill.m_info.m_description);
        Sprite monochrome = icons.Get(skill.m_info.m_icon);
        // The window glyph shows the chosen skill's monochrome icon, or the theme's diamond when
        // there is none.
        glyph.sprite = monochrome ? monochrome : theme.Diamond;
    }
}
