/*
 * Replaces the HUD's hover-name text with a custom prompt. Each tick it hides the original text by
 * zeroing a CanvasGroup alpha, swaps the crosshair sprite, and lays out rows of keycaps and labels
 * parsed from that text. HoverPromptLines.Parse splits the text into lines, turns a leading
 * bracketed key group into a modifier-first key list, and flags headings, hold prompts and
 * parenthesised quiet lines. Render reuses row views whose signature still matches and sizes the
 * root; Place then positions it. Dispose restores the alpha and crosshair and destroys the UI;
 * Tick calls it whenever the style is off, the HUD is missing or the hover text object changes.
 */
using System.Collections.Generic;
using Ironbound.Configuration;
using Ironbound.Features;
using Ironbound.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD {
  internal sealed class HoverPrompt : System.IDisposable {
    /// <summary>
    /// Static and set each tick to the root while visible, null otherwise, so it reflects whichever
    /// instance ticked last.
    /// </summary>
    internal static RectTransform Shown;
    private readonly InterfaceSettings settings;
    private readonly Theme theme;
    private RectTransform root;
    private TextMeshProUGUI source;
    private CanvasGroup fade;
    /// <summary>
    /// True when HideVanilla had to add the CanvasGroup itself, so Dispose removes it rather than
    /// leaving it on the source.
    /// </summary>
    private bool addedFade;
    /// <summary>
    /// Alpha captured before the first zeroing; Dispose puts it back.
    /// </summary>
    private float vanillaAlpha;
    private Image crosshair;
    private Sprite vanillaCrosshair;
    /// <summary>
    /// Together with last, this caches what was last rendered; Build resets both so a fresh root
    /// always repaints.
    /// </summary>
    private TMP_SpriteAsset lastSprites;
    private readonly List<LineView> rows = new List<LineView>();
    private string last = "";
    /// <summary>
    /// Open tags substituted for yellow colour tags and wrapped around quiet lines.
    /// </summary>
    private readonly string key = "<color=#" + ColorUtility.ToHtmlStringRGB(Palette.Key) + ">";
    private readonly string muted = "<color=#" + ColorUtility.ToHtmlStringRGBA(Palette.Muted) + ">";
    internal HoverPrompt(InterfaceSettings settings, Theme theme) {
      this.settings = settings;
      this.theme = theme;
    }
    internal void Tick() {
      var hud = Hud.instance;
      if (settings.Hud.Value != HudStyle.Ironbound || !hud || !hud.m_hoverName) {
        Dispose();
        return;
      }
      // Disposing before switching restores the old object's alpha and drops its fade, so
      // HideVanilla captures state from the new source.
      if (source != hud.m_hoverName) {
        Dispose();
        source = hud.m_hoverName;
      }
      HideVanilla();
      Reticle(hud);
      // The root is rebuilt when destroyed or when the HUD root it hangs under changes.
      if (!root || root.parent != hud.m_rootObject.transform) Build(hud.m_rootObject.transform);
      var value = source.text ?? "";
      var show = value.Length > 0 && source.gameObject.activeInHierarchy && !InventoryGui.IsVisible() && !Features.QualityOfLife.WeaponDial.Open;
      if (root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
      Shown = show ? root : null;
      if (!show) return;
      if (value != last || lastSprites != source.spriteAsset) {
        last = value;
        lastSprites = source.spriteAsset;
        Render(value);
      }
      Place();
    }
    private void Render(string value) {
      // Both the quoted and unquoted yellow tag forms are mapped to the key colour before parsing.
      var parsed = HoverPromptLines.Parse(value.Replace("<color=yellow>", key).Replace("<color=\"yellow\">", key));
      // Parent width minus 24, clamped to 80..420: a 300-wide parent gives 276, a 1920-wide one
      // gives 420, a 50-wide one gives 80.
      float y = 0, widest = 0, contentWidth = Mathf.Min(420, Mathf.Max(80, ((RectTransform) root.parent).rect.width - 24));
      for (var i = 0; i < parsed.Count; i++) {
        var data = parsed[i];
        if (rows.Count == i) rows.Add(BuildLine(data));
        else if (rows[i].Signature != data.Signature) {
          // Destroy is deferred to the end of the frame, so the row is deactivated first to vanish
          // immediately.
          rows[i].Root.gameObject.SetActive(false);
          Object.Destroy(rows[i].Root.gameObject);
          rows[i] = BuildLine(data);
        }
        var row = rows[i];
        row.Label.text = data.Quiet ? muted + data.Text + "</color>" : data.Text;
        row.Label.spriteAsset = source.spriteAsset;
        foreach (var item in row.Glyphs) item.spriteAsset = source.spriteAsset;
        var labelWidth = Mathf.Max(1, contentWidth - row.LabelX);
        row.Label.textWrappingMode = TextWrappingModes.NoWrap;
        // Width is measured unwrapped plus 4 padding and capped at the room left after the keys.
        var width = Mathf.Min(labelWidth, Mathf.Ceil(row.Label.GetPreferredValues().x) + 4);
        var rowHeight = row.Height;
        // Only plain body lines wrap; a wrapped label taller than the default row height grows the
        // row.
        if (data.Keys.Length == 0 && !data.Heading) {
          row.Label.textWrappingMode = TextWrappingModes.Normal;
          rowHeight = Mathf.Max(rowHeight, Mathf.Ceil(row.Label.GetPreferredValues(row.Label.text, labelWidth, float.PositiveInfinity).y) + 2);
        }
        row.Label.rectTransform.sizeDelta = new Vector2(Mathf.Max(1, width), rowHeight);
        Ugui.At(row.Root, 0, y, row.LabelX + width, rowHeight);
        foreach (var outline in row.Outlines) outline.Sync();
        widest = Mathf.Max(widest, row.LabelX + width);
        // Rows stack with a 2-unit gap.
        y += rowHeight + 2;
      }
      // Rows beyond the parsed count are leftovers from a longer previous text.
      while (rows.Count > parsed.Count) {
        var row = rows[rows.Count - 1];
        row.Root.gameObject.SetActive(false);
        Object.Destroy(row.Root.gameObject);
        rows.RemoveAt(rows.Count - 1);
      }
      // The root gets 4 extra units of width and 2 of height around the content.
      root.sizeDelta = new Vector2(widest + 4, y + 2);
    }
    private LineView BuildLine(HoverPromptLines.Line data) {
      // Key and heading rows are 22 tall, plain rows 18.
      var row = new LineView { Root = Ugui.Node(root, "Hover line"), Signature = data.Signature, Height = data.Keys.Length != 0 ? 22 : data.Heading ? 22 : 18 };
      float x = 0;
      if (data.Hold) {
        var hold = Ugui.Text(row.Root, "Hold", "Hold", theme.Body, 11, Palette.Muted, TextAlignmentOptions.MidlineLeft);
        var holdWidth = Mathf.Ceil(hold.GetPreferredValues().x) + 2;
        Ugui.At(hold, x, 0, holdWidth, row.Height);
        row.Outlines.Add(new TextOutline(hold, false, 1f, 1f));
        x += holdWidth + 4;
      }
      foreach (var keyName in data.Keys) {
        // The "+" and "/" separators are drawn as muted 8-wide text straight on the row, with no
        // keycap face.
        var plain = keyName == "+" || keyName == "/";
        var node = plain ? row.Root : Ugui.Node(row.Root, "Keycap");
        if (!plain) {
          Ugui.Stretch(Ugui.Image(node, "Face", theme.HudKeySurface, Palette.HudGlass), 0, 0, 0, 0);
          Ugui.Stretch(Ugui.Image(node, "Edge", theme.HudKeyEdge, Palette.WithAlpha(Palette.Bone, 0.45f)), 0, 0, 0, 0);
        }
        var label = Ugui.Text(node, "Key", keyName, theme.Strong, 11, plain ? Palette.Muted : Palette.WithAlpha(Palette.Bone, 0.9f), TextAlignmentOptions.Center);
        label.spriteAsset = source.spriteAsset;
        row.Glyphs.Add(label);
        // Keycap width is text width plus 12, clamped to 22..160; a glyph measuring 7 gives 19,
        // raised to 22.
        var width = plain ? 8f : Mathf.Clamp(Mathf.Ceil(label.GetPreferredValues().x) + 12, 22, 160);
        if (plain) Ugui.At(label, x, 0, width, row.Height);
        else {
          Ugui.At(node, x, 1, width, 20);
          Ugui.Stretch(label, 5, 0, 5, 0);
        }
        row.Outlines.Add(new TextOutline(label, false, 0.65f, 1f));
        x += width + 4;
      }
      // The label starts after the last key with 3 more units of gap, or at 0 when there are no
      // keys.
      row.LabelX = x + (data.Keys.Length != 0 ? 3 : 0);
      row.Label = Ugui.At(Ugui.Text(row.Root, "Label", "", data.Heading ? theme.Strong : theme.Body, data.Heading ? 15 : 12, Palette.Bone, TextAlignmentOptions.MidlineLeft), row.LabelX, 0, 500, row.Height);
      row.Outlines.Add(new TextOutline(row.Label, false, 0.9f, 1f));
      return row;
    }
    private void Build(Transform parent) {
      if (root) Object.Destroy(root.gameObject);
      rows.Clear();
      root = Ugui.Node(parent, "Ironbound Hover Prompt");
      var group = root.gameObject.AddComponent<CanvasGroup>();
      group.blocksRaycasts = group.interactable = false;
      last = "";
      lastSprites = null;
    }
    private void Place() {
      var parent = (RectTransform) root.parent;
      root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
      root.pivot = new Vector2(0, 1);
      root.localScale = Vector3.one;
      // With the pivot at the left edge, the X from settings is kept 8 units inside both parent
      // edges: parent 1000 and root 200 allow -492..292.
      var x = Mathf.Clamp(settings.ChestPreviewX.Value, -parent.rect.width / 2 + 8, parent.rect.width / 2 - root.sizeDelta.x - 8);
      root.anchoredPosition = new Vector2(x, 12);
    }
    private void Reticle(Hud hud) {
      // Only acts when the crosshair object changes, restoring the previous one first.
      if (crosshair == hud.m_crosshair) return;
      RestoreReticle();
      crosshair = hud.m_crosshair;
      if (!crosshair) return;
      vanillaCrosshair = crosshair.sprite;
      crosshair.sprite = theme.Reticle;
    }
    private void RestoreReticle() {
      // Restores only if the sprite is still the theme reticle, leaving any other sprite in place.
      if (crosshair && crosshair.sprite == theme.Reticle) crosshair.sprite = vanillaCrosshair;
      crosshair = null;
      vanillaCrosshair = null;
    }
    private void HideVanilla() {
      // Once the group is held, each tick only re-zeros alpha, without recapturing vanillaAlpha.
      if (fade) {
        fade.alpha = 0;
        return;
      }
      // An existing CanvasGroup on the source is reused; one is added only when absent.
      addedFade = !source.TryGetComponent(out fade);
      fade = addedFade ? source.gameObject.AddComponent<CanvasGroup>() : fade;
      vanillaAlpha = fade.alpha;
      fade.alpha = 0;
    }
    public void Dispose() {
      if (fade) {
        fade.alpha = vanillaAlpha;
        if (addedFade) Object.Destroy(fade);
      }
      fade = null;
      source = null;
      RestoreReticle();
      if (root) Object.Destroy(root.gameObject);
      root = null;
      rows.Clear();
      lastSprites = null;
      Shown = null;
    }
    /// <summary>
    /// Per-line UI: Glyphs hold the key labels that must follow the source sprite asset, and
    /// Outlines are resynced after each layout.
    /// </summary>
    private sealed class LineView {
      internal RectTransform Root;
      internal TextMeshProUGUI Label;
      internal float LabelX, Height;
      internal string Signature = "";
      internal readonly List<TextOutline> Outlines = new List<TextOutline>();
      internal readonly List<TextMeshProUGUI> Glyphs = new List<TextMeshProUGUI>();
    }
  }
  internal static class HoverPromptLines {
    /// <summary>
    /// Matches a line opening with a bracketed key group followed by a label, such as "[E] Open".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Action = new System.Text.RegularExpressions.Regex(@"^\s*\[(?<keys>[^\]\r\n]+)\]\s*(?<label>.+)$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Removes bold, size, font and font-weight tags so labels use the prompt's own styling.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Weight = new System.Text.RegularExpressions.Regex(@"</?(?:b|size|font|font-weight)(?:=[^>]*)?>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Removes every tag except sprite tags, which carry key glyphs.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Tags = new System.Text.RegularExpressions.Regex(@"<(?!sprite\b)[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Splits a key group into sprite tags, text runs without separators, and single "+" or "/"
    /// separators.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Parts = new System.Text.RegularExpressions.Regex(@"<sprite\b[^>]*>|[^+/<]+|[+/]", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    internal sealed class Line {
      /// <summary>
      /// Captures everything BuildLine lays out besides the label text, so equal signatures can
      /// share a row view.
      /// </summary>
      internal string Signature => Heading + "|" + Hold + "|" + string.Join("|", Keys);
      internal bool Hold, Heading, Quiet;
      internal string Text = "";
      internal string[] Keys = System.Array.Empty<string>();
    }
    internal static List<Line> Parse(string source) {
      var result = new List<Line>();
      foreach (var raw in source.Replace("\r", "").Split('\n')) {
        var text = raw.Trim();
        if (text.Length == 0) continue;
        var match = Action.Match(text);
        // Only the first non-empty line can be a heading, and only if it has no key group.
        var line = new Line { Heading = result.Count == 0 && !match.Success };
        if (match.Success) {
          var keys = Tags.Replace(match.Groups["keys"].Value, "").Trim();
          // A "Hold " prefix becomes the hold flag, and the remaining text is parsed as keys.
          if (keys.StartsWith("Hold ", System.StringComparison.OrdinalIgnoreCase)) {
            line.Hold = true;
            keys = keys.Substring(5).Trim();
          }
          // "[LeftShift + E]" gives the parts "LeftShift", "+" and "E", normalised to "Shift",
          // "+", "E"; empty parts are dropped.
          line.Keys = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<System.Text.RegularExpressions.Match>(Parts.Matches(keys)), m => Normalize(m.Value.Trim())), k => k.Length > 0));
          // Alternatives joined by "/" keep their order; otherwise the "+" separators are dropped,
          // modifiers are moved first by a stable sort and "+" is reinserted, so "E + Ctrl"
          // becomes "Ctrl", "+", "E".
          if (!System.Linq.Enumerable.Contains(line.Keys, "/")) {
            var arranged = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(line.Keys, k => k != "+"), k => Modifier(k) ? 0 : 1));
            line.Keys = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(arranged, (key, index) => index == 0 ? new[] { key } : new[] { "+", key }));
          }
          line.Text = Weight.Replace(match.Groups["label"].Value, "").Trim();
        } else line.Text = line.Heading ? text : Weight.Replace(text, "");
        var visible = Tags.Replace(line.Text, "").Trim();
        // A plain body line whose visible text is wrapped in parentheses, such as "(Empty)", is
        // shown muted.
        line.Quiet = !line.Heading && line.Keys.Length == 0 && visible.StartsWith("(", System.StringComparison.Ordinal) && visible.EndsWith(")", System.StringComparison.Ordinal);
        result.Add(line);
      }
      return result;
    }
    /// <summary>
    /// Modifier names are checked after normalisation, so left and right variants already share one
    /// name.
    /// </summary>
    private static bool Modifier(string key) => key == "Shift" || key == "Ctrl" || key == "Alt" || key == "Cmd";
    private static string Normalize(string key) {
      switch (key) {
        case "LeftShift":
        case "RightShift": return "Shift";
        case "LeftControl":
        case "RightControl":
        case "Control": return "Ctrl";
        case "LeftAlt":
        case "RightAlt": return "Alt";
        case "LeftCommand":
        case "RightCommand": return "Cmd";
        default: return key;
      }
    }
  }
}
