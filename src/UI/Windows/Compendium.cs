using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ironbound.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.UI.Windows;

/// <summary>
/// The Hugin's Texts in Ironbound's frame: the Journal, Hugin's Lessons, Runestones and Notes behind a
/// chapter list, and the guardian's glyph by the page.
/// </summary>
internal sealed class Compendium : BookWindow
{
  private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> Texts = AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");

  private const float ListWidth = 330f;
  private const float TextX = 470f;
  private const float TextWidth = 470f;

  internal Compendium(InterfaceSettings settings, Theme theme) : base(settings, theme) { }

  protected override string Name => "Compendium";
  protected override Tab Selected => Tab.Compendium;
  /// <summary>
  /// Auto (any other value) follows the HUD style setting.
  /// </summary>
  protected override bool Wanted => settings.CompendiumStyle.Value switch
  {
    PanelStyle.Vanilla => false,
    PanelStyle.Ironbound => true,
    _ => settings.Hud.Value == HudStyle.Ironbound,
  };
  protected override Component Dialog(InventoryGui gui) => gui.m_textsDialog;
  protected override void CloseDialog()
  {
    // texts is set only in Build, so closing before any build skips OnClose.
    if (texts) texts.OnClose();
  }

  // ---- Collecting -------------------------------------------------------------------

  private sealed class Entry
  {
    internal string Topic = "";
    internal string Body = "";   // vanilla's rich text, restyled for this page
  }

  private sealed class Chapter
  {
    internal string Name = "";
    internal readonly List<Entry> Entries = new();
  }

  // vanilla's orange and yellow highlights recoloured for the parchment page
  private static string Restyle(string text) => text
    .Replace("<color=orange>", "<color=#CDAE7C>").Replace("<color=\"orange\">", "<color=#CDAE7C>")
    .Replace("<color=yellow>", "<color=#EADFC0>").Replace("<color=\"yellow\">", "<color=#EADFC0>");

  // a word naming a boss in a page, and the guardian power whose glyph it shows
  private static readonly (string Word, string Power)[] Bosses =
  {
    ("eikthyr", "GP_Eikthyr"), ("elder", "GP_TheElder"), ("bonemass", "GP_Bonemass"),
    ("moder", "GP_Moder"), ("yagluth", "GP_Yagluth"),
  };

  private readonly List<Chapter> chapters = new();

  private TextsDialog texts;
  private RectTransform listContent, bodyContent;
  private TextMeshProUGUI title, body;
  private int openChapter, openEntry;

  private void Collect(TextsDialog dialog)
  {
    // The chapters are rebuilt from the current known texts on every Build.
    chapters.Clear();
    List<TextsDialog.TextInfo> own = Texts(dialog);
    // each known text's key, lowercased, under the topic it localises to; the key decides the chapter
    Dictionary<string, string> keys = new();
    // The map runs from localised topic to key, because a TextInfo carries only its topic. Two
    // keys that localise alike keep the last key seen, and a topic that matches no key falls to
    // the Journal.
    foreach (KeyValuePair<string, string> known in Player.m_localPlayer.GetKnownTexts())
      keys[Localization.instance.Localize(known.Key.Replace("\u0016", ""))] = known.Key.ToLowerInvariant();
    Chapter journal = new() { Name = "Journal" }, lessons = new() { Name = "Hugin's Lessons" },
      runes = new() { Name = "Runestones" }, notes = new() { Name = "Notes" };
    foreach (TextsDialog.TextInfo info in own)
    {
      Entry entry = new() { Topic = info.m_topic, Body = Restyle(info.m_text) };
      // The order of tests matters: a key holding both "tutorial" and "rune" lands in Hugin's
      // Lessons.
      if (!keys.TryGetValue(info.m_topic, out string key)) journal.Entries.Add(entry);
      else if (key.Contains("tutorial")) lessons.Entries.Add(entry);
      else if (key.Contains("lore") || key.Contains("rune")) runes.Entries.Add(entry);
      else notes.Entries.Add(entry);
    }
    // Empty chapters are dropped, so openChapter indexes only chapters that hold at least one
    // entry.
    foreach (Chapter chapter in new[] { journal, lessons, runes, notes })
      if (chapter.Entries.Count > 0) chapters.Add(chapter);
  }

  // ---- Layout -----------------------------------------------------------------------

  protected override void Build(InventoryGui gui)
  {
    texts = gui.m_textsDialog;
    Collect(texts);

    Scroller(new Rect(44f, 140f, 350f, 630f), out listContent);
    title = Ugui.Text(window, "Title", "", theme.Heading, 28f, Palette.Bone);
    Ugui.At(title, TextX, 134f, TextWidth, 44f);
    Scroller(new Rect(TextX, 200f, 490f, 610f), out bodyContent);
    body = Ugui.Text(bodyContent, "Body", "", theme.Body, 15f, Palette.Bone, alignment: TextAlignmentOptions.TopLeft, wrap: true);
    body.rectTransform.anchorMin = new Vector2(0f, 1f);   // a full-width row at the content's top, height set to fit
    body.rectTransform.anchorMax = new Vector2(1f, 1f);
    body.rectTransform.pivot = new Vector2(0f, 1f);
    body.rectTransform.offsetMin = new Vector2(0f, 0f);
    body.rectTransform.offsetMax = new Vector2(-20f, 0f); // clear of the scrollbar
    body.lineSpacing = 6f;
    body.paragraphSpacing = 14f;
    body.overflowMode = TextOverflowModes.Overflow;       // never '...' on a long entry

    // Each rebuild reopens the first chapter at its first page.
    openChapter = 0;
    openEntry = 0;
    ShowChapters();
    ShowEntry();
  }

  // the chapter headings, the open one followed by its entries; choosing a chapter opens it at its first page
  private void ShowChapters()
  {
    Ugui.Clear(listContent);
    const float Step = 44f, Lead = 20f, Width = ListWidth, Gutter = 14f;
    float y = 0f;
    for (int c = 0; c < chapters.Count; c++)
    {
      // Copies taken for the click closures, since lambdas capturing the loop variable would all
      // see its final value.
      int chapter = c;
      bool open = c == openChapter;
      Color colour = open ? Palette.Gold : Palette.Bone;
      Choice(listContent, new Rect(8f, y, Width - 8f, Step - 6f), open);
      TextMeshProUGUI heading = Ugui.Text(listContent, chapters[c].Name, chapters[c].Name, theme.Strong, 15f, colour);
      Ugui.At(heading, Lead, y, Width - 24f, Step - 6f);
      // Only closed chapters and unchosen entries get a hit area, so clicking what is already open
      // does nothing.
      if (!open)
        Ugui.OnHover(Ugui.HitArea(listContent, "Open " + chapters[c].Name, () => { openChapter = chapter; openEntry = 0; ShowChapters(); ShowEntry(); })
            .At(8f, y, Width - 8f, Step - 6f),
          on => heading.color = on ? Palette.GoldBright : colour);
      y += Step;
      if (!open) continue;
      for (int e = 0; e < chapters[c].Entries.Count; e++)
      {
        int entry = e;
        bool chosen = e == openEntry;
        Color entryColour = chosen ? Palette.Gold : Palette.Bone;
        Choice(listContent, new Rect(Lead, y, Width - Lead, Step - 16f), chosen);
        TextMeshProUGUI topic = Ugui.Text(listContent, "Entry", chapters[c].Entries[e].Topic, theme.Strong, 14f, entryColour);
        Ugui.At(topic, Lead + 10f, y, Width - Lead - 16f, Step - 16f);
        if (!chosen)
          Ugui.OnHover(Ugui.HitArea(listContent, "Pick", () => { openEntry = entry; ShowChapters(); ShowEntry(); })
              .At(Lead, y, Width - Lead, Step - 16f),
            on => topic.color = on ? Palette.Gold : Palette.Bone);
        // Entry rows advance 32 (44 less 12), tighter than the 44 chapter rows. After the open
        // chapter's entries a 14 gutter follows.
        y += Step - 12f;
      }
      y += Gutter;
    }
    // The content height is the summed y, so the list scrolls exactly over the rows laid out.
    listContent.sizeDelta = new Vector2(0f, y);
  }

  // the open page: topic and body, the content scroll rewound, the guardian's glyph by the guardian named in it
  private void ShowEntry()
  {
    // With no chapters the page is blanked rather than indexed. ElementAtOrDefault gives null when
    // openEntry runs past the chapter's entries.
    Entry entry = chapters.Count == 0 ? null : chapters[openChapter].Entries.ElementAtOrDefault(openEntry);
    title.text = entry?.Topic ?? "";
    body.text = entry?.Body ?? "";
    // The mesh is rebuilt first so that preferredHeight measures the new text and not the previous
    // one. The 20 adds room below the last line.
    body.ForceMeshUpdate();
    bodyContent.sizeDelta = new Vector2(0f, body.preferredHeight + 20f);
    // Each new page starts scrolled back to its top.
    bodyContent.anchoredPosition = Vector2.zero;

    // the boss the page names, else the player's own guardian power
    string text = ((entry?.Topic ?? "") + " " + (entry?.Body ?? "")).ToLowerInvariant();
    // A no-match FirstOrDefault yields a default tuple whose Power is null, which is what sends
    // the search on to the player's own power. The first match in the table's order wins, so a
    // page naming two bosses shows the earlier one.
    string power = Bosses.FirstOrDefault(pair => text.Contains(pair.Word)).Power;
    if (power == null && Player.m_localPlayer)
    {
      Player.m_localPlayer.GetGuardianPowerHUD(out StatusEffect effect, out _);
      if (effect) power = effect.name;
    }
    Sprite sprite = theme.PowerGlyph(power);
    // The diamond stands in when there is no power or the theme has no glyph for it.
    glyph.sprite = sprite ? sprite : theme.Diamond;
  }
}
