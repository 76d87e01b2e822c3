/*
 * Builds and fills the Trophies tab of a book window. Build stores the game's trophies panel, then
 * Collect gathers every trophy item from the object database into a list sorted in wall order.
 * Build then lays out a tile grid with a detail panel and calls Refresh. Refresh hashes the chosen
 * prefab with the count of the player's trophies and redraws only when that changes, rebuilding
 * the taken set before the grid and detail panel read it. Clicking a tile sets the choice and
 * zeroes the hash so the next Refresh redraws.
 */
using System.Collections.Generic;
using System.Linq;
using Ironbound.Configuration;
using Ironbound.HUD;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.UI.Windows;

/// <summary>The Trophies tab: the wall of trophies the world offers, as a grid of
/// tiles beside a panel for the chosen one, which carries the text off the item
/// (the name stripped of its " trophy", the _lore, then the description) and the
/// collection count.</summary>
internal sealed class TrophiesBook : BookWindow
{
    private const float ListWidth = 330, TextX = 470, TextWidth = 470;
    private const float Tile = 58f, Gap = 8f;
    /// <summary>
    /// Five 58-unit tiles with 8-unit gaps make one grid row.
    /// </summary>
    private const int Columns = 5;

    /// <summary>
    /// Snapshot of one trophy prefab, with its text already localized when it is collected.
    /// </summary>
    private sealed class Trophy
    {
        internal string Prefab = "";
        internal string Name = "";
        internal Sprite Icon;
        internal string Lore = "";
        internal string Use = "";
    }

    private GameObject panel;
    private RectTransform listContent;
    private TextMeshProUGUI total, title, kind, countValue, body;
    private RectTransform countFill;
    private int signature;
    private string chosen = "";

    private readonly MonochromeIcons icons = new();
    private readonly List<Trophy> all = new();
    /// <summary>
    /// Replaced on every redraw; ShowWall and ShowChosen read it, so Refresh must set it before
    /// calling them.
    /// </summary>
    private HashSet<string> taken = new();

    internal TrophiesBook(InterfaceSettings settings, Theme theme) : base(settings, theme) { }

    protected override string Name => "Trophies";
    protected override Tab Selected => Tab.Trophies;

    protected override bool Wanted =>
        settings.TrophiesStyle.Value switch
        {
            PanelStyle.Vanilla => false,
            PanelStyle.Ironbound => true,
            _ => settings.Hud.Value == HudStyle.Ironbound,
        };

    /// <summary>
    /// Returns null when the game has no trophies panel.
    /// </summary>
    protected override Component Dialog(InventoryGui gui) =>
        gui.m_trophiesPanel ? gui.m_trophiesPanel.transform : null;

    protected override void CloseDialog()
    {
        // The game's close handler runs only once Build has stored a panel.
        if (panel) InventoryGui.instance?.OnCloseTrophies();
    }

    public override void Dispose()
    {
        base.Dispose();
        icons.Dispose();
    }

    protected override void Build(InventoryGui gui)
    {
        panel = gui.m_trophiesPanel;
        // The trophy list is gathered once per Build and stays fixed until the next Build.
        Collect();

        total = Ugui.At(Ugui.Text(window, "Total", "", theme.Strong, 14f,
            Palette.Bone), 64f, 100f, ListWidth, 26f);

        Scroller(new Rect(44f, 140f, ListWidth + 20f, Height - 180f), out listContent);

        title = Ugui.At(Ugui.Text(window, "Title", "", theme.Heading, 28f,
            Palette.Bone), TextX, 134f, TextWidth, 44f);
        kind = Ugui.At(Ugui.Text(window, "Kind", "", theme.Subtle, 14f,
            Palette.Muted), TextX, 178f, TextWidth, 20f);

        // The collection bar sits at y 248 and the body text starts at 288.
        float y = 224f;
        Ugui.At(Ugui.Text(window, "Count Label", "collection", theme.Strong, 13f,
            Palette.Muted), TextX, y - 4f, 200f, 24f);
        countValue = Ugui.At(Ugui.Text(window, "Count Value", "", theme.Strong, 14f,
            Palette.Bone, TextAlignmentOptions.BaselineRight), TextX + 310f, y, 160f, 18f);
        Ugui.At(Ugui.Image(window, "Groove", theme.HudBar, Palette.Hex(0x303631)), TextX, y + 24f, TextWidth, 6f);
        countFill = Ugui.At(Ugui.Image(window, "Fill", theme.HudBar, Palette.Gold), TextX, y + 24f, 0f, 6f).rectTransform;

        body = Ugui.At(Ugui.Text(window, "Body", "", theme.Body, 15f,
            Palette.Bone, TextAlignmentOptions.TopLeft, 0f, true),
            TextX, y + 64f, TextWidth, Height - (y + 64f) - 90f);
        body.lineSpacing = 6f;
        body.paragraphSpacing = 14f;
        body.overflowMode = TextOverflowModes.Overflow;

        signature = 0;
        Refresh();
    }

    private void Collect()
    {
        all.Clear();
        if (!ObjectDB.instance) return;
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            // Null prefabs, prefabs without an ItemDrop and non-trophy items are skipped.
            if (!prefab || !prefab.TryGetComponent(out ItemDrop drop)) continue;
            ItemDrop.ItemData.SharedData item = drop.m_itemData.m_shared;
            if (item.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;

            string name = Localization.instance.Localize(item.m_name);
            // The match is case-sensitive: a name ending in " trophy" loses those seven
            // characters, other names stay whole.
            if (name.EndsWith(" trophy")) name = name.Remove(name.Length - " trophy".Length);

            // A localized lore string that begins with "[" is stored as empty, and ShowChosen then
            // leaves the lore paragraph out.
            string lore = Localization.instance.Localize(item.m_name + "_lore");
            all.Add(new Trophy
            {
                Prefab = prefab.name,
                Name = name,
                Icon = drop.m_itemData.GetIcon(),
                Lore = lore.StartsWith("[") ? "" : lore,
                Use = Localization.instance.Localize(item.m_description),
            });
        }

        // Wall order: by the trophy's row, then its column, then its name.
        Dictionary<string, Vector2Int> place = ObjectDB.instance.m_items
            .Where(p => p && p.GetComponent<ItemDrop>())
            .GroupBy(p => p.name)
            .ToDictionary(g => g.Key, g => g.First().GetComponent<ItemDrop>().m_itemData.m_shared.m_trophyPos);
        // The lookup maps each prefab name to the wall position of the first prefab with that
        // name, so duplicate names cannot break ToDictionary; the sort then orders by row, column
        // and ordinal name.
        all.Sort((a, b) =>
        {
            Vector2Int pa = place[a.Prefab], pb = place[b.Prefab];
            return pa.y != pb.y ? pa.y.CompareTo(pb.y) :
                   pa.x != pb.x ? pa.x.CompareTo(pb.x) :
                   string.CompareOrdinal(a.Name, b.Name);
        });
    }

    protected override void Refresh()
    {
        // Nothing is drawn before Build, without a local player, or when no trophies were
        // collected.
        if (!listContent || !Player.m_localPlayer || all.Count == 0) return;
        List<string> mine = Player.m_localPlayer.GetTrophies();
        // An invalid choice falls back to the first trophy the player owns in wall order, or the
        // first trophy overall.
        if (all.All(t => t.Prefab != chosen))
            chosen = (all.FirstOrDefault(t => mine.Contains(t.Prefab)) ?? all[0]).Prefab;

        // The hash combines the chosen prefab with how many trophies the player holds.
        int h = chosen.GetHashCode() * 31 + mine.Count;
        if (h == signature) return;
        signature = h;

        taken = new HashSet<string>(mine);
        // Only owned prefabs that appear on the wall are counted.
        int count = all.Count(t => taken.Contains(t.Prefab));
        total.text = $"<color=#9A9184>TAKEN</color>   {count} / {all.Count}";
        countValue.text = $"{count} / {all.Count}";
        // Twelve of 48 trophies give a fill 470 × 12 / 48 = 117.5 wide.
        countFill.sizeDelta = new Vector2(TextWidth * count / Mathf.Max(1, all.Count), 6f);
        ShowWall();
        ShowChosen(all.First(t => t.Prefab == chosen));
    }

    private void ShowWall()
    {
        Ugui.Clear(listContent);
        const float margin = 20f;
        int columns = Columns;
        for (int i = 0; i < all.Count; i++)
        {
            Trophy trophy = all[i];
            bool has = taken.Contains(trophy.Prefab);
            bool on = trophy.Prefab == chosen;
            // Tiles fill rows left to right: index 7 lands in column 2, row 1, at x 20 + 2 × 66 =
            // 152 and y 66.
            Rect rect = new(margin + (i % columns) * (Tile + Gap), (i / columns) * (Tile + Gap), Tile, Tile);
            // edge is the tile's highlight image; rest is its colour whenever the tile is not
            // hovered.
            Image edge = Choice(listContent, rect, on);
            Color rest = on ? Palette.Gold : Palette.Hex(0x303631);
            // Taken trophies show their own picture; the rest a faded monochrome icon.
            Ugui.At(Ugui.Image(listContent, "Icon", has ? trophy.Icon : (icons.Get(trophy.Icon) ?? theme.Diamond),
                has ? Color.white : Palette.WithAlpha(Palette.Faint, 0.45f)),
                rect.x + 7f, rect.y + 7f, Tile - 14f, Tile - 14f).preserveAspect = true;

            if (!on)
                Ugui.OnHover(Ugui.At(Ugui.HitArea(listContent, "Pick", () =>
                { chosen = trophy.Prefab; signature = 0; }), rect),
                    over => edge.color = over ? Palette.Gold : rest);
        }
        // Rows are rounded up, so 23 trophies need 5 rows and a content height of 5 × 66 + 8 =
        // 338.
        int rows = (all.Count + columns - 1) / columns;
        listContent.sizeDelta = new Vector2(0f, rows * (Tile + Gap) + Gap);
    }

    private void ShowChosen(Trophy trophy)
    {
        bool has = taken.Contains(trophy.Prefab);
        // An untaken trophy shows neither its name nor its lore and description.
        title.text = has ? trophy.Name : "Unknown trophy";
        kind.text = has ? "Trophy · taken" : "Trophy · not yet taken";
        kind.color = has ? Palette.Gold : Palette.Muted;
        body.text = has
            ? (trophy.Lore.Length > 0 ? trophy.Lore + "\n\n" : "") + "<color=#AAA79C>" + trophy.Use + "</color>"
            : "Its shape hangs on the wall, waiting. Take it from the creature it belongs to and its tale is yours.";
        // The window glyph shows the trophy's monochrome icon, or the theme's diamond when there
        // is none.
        Sprite monochrome = icons.Get(trophy.Icon);
        glyph.sprite = monochrome ? monochrome : theme.Diamond;
    }
}
