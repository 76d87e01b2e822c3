/*
 * Mirrors the game's on-screen key prompts as a restyled panel of rows, each row holding key parts
 * and an action label. Tick rescans the active prompt group, or fills fixed demo rows in preview,
 * and turns the result into a signature string. It rebuilds the UI only when that string changes.
 * Place and Dock change alignment, scale and dock width, and clear the stored signature so the
 * next Tick rebuilds. Once Dock has set a width, Rebuild packs the rows side by side with Flow
 * instead of stacking them.
 */
using System.Collections.Generic;
using System.Text;
using Ironbound.Configuration;
using Ironbound.UI;
using Ironbound.UI.Windows;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD;

internal sealed class KeyHintsPanel : System.IDisposable
{
    readonly Theme theme;
    readonly MonochromeIcons icons;
    readonly RectTransform root;
    readonly VerticalLayoutGroup layout;
    /// <summary>
    /// Rows from the latest Scan or Demo, consumed by the signature and by Rebuild.
    /// </summary>
    readonly List<Row> rows = new();
    readonly List<Element> elements = new();
    /// <summary>
    /// Reused buffer for the per-tick signature, so unchanged prompts cost no rebuild.
    /// </summary>
    readonly StringBuilder signature = new();
    /// <summary>
    /// Signature of the rows currently built; setting it to empty forces the next Tick to scan and
    /// rebuild, because the throttle then lets the call through and no signature is empty.
    /// </summary>
    string shown = "";
    float nextScan;
    /// <summary>
    /// Available width in unscaled units while docked; zero means undocked.
    /// </summary>
    float dockWidth;
    TextAnchor rowAlignment = TextAnchor.MiddleRight;
    TextAnchor placedAlignment = TextAnchor.MiddleRight;
    bool compact;
    /// <summary>
    /// Scratch buffer for GetWorldCorners, shared by both corner reads in Dock.
    /// </summary>
    readonly Vector3[] corners = new Vector3[4];

    // Gap between the dock target and this panel.
    const float DockGap = 10f;
    const float LineGap = 26f;

    /// <summary>
    /// The content size fitter makes the root take the preferred size of its stacked lines, so its
    /// rect height reflects the current rows.
    /// </summary>
    internal KeyHintsPanel(Theme theme, MonochromeIcons icons, Transform parent)
    {
        this.theme = theme;
        this.icons = icons;
        root = Ugui.Node(parent, "Ironbound Key Hints");
        layout = root.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 3;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = layout.childForceExpandHeight = false;
        var fitter = root.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    }

    internal void SetVisible(bool visible)
    {
        // Checking activeSelf first avoids a SetActive call when the state already matches.
        if (root.gameObject.activeSelf != visible) root.gameObject.SetActive(visible);
    }

    internal void SetScale(float scale) => root.localScale = Vector3.one * scale;

    /// <summary>
    /// Combat counts only when the combat group is visible and the build group is not.
    /// </summary>
    internal static bool CombatActive => KeyHints.instance && KeyHints.instance.m_combatHints &&
        KeyHints.instance.m_combatHints.activeInHierarchy &&
        (!KeyHints.instance.m_buildHints || !KeyHints.instance.m_buildHints.activeInHierarchy);

    // True while the build or fishing prompts are showing.
    internal static bool ToolActive => KeyHints.instance && (
        (KeyHints.instance.m_buildHints && KeyHints.instance.m_buildHints.activeInHierarchy) ||
        (KeyHints.instance.m_fishingHints && KeyHints.instance.m_fishingHints.activeInHierarchy));

    internal static bool HeldWeapon
    {
        get
        {
            var player = Player.m_localPlayer;
            var weapon = player ? player.GetCurrentWeapon() : null;
            // A weapon counts as held only when it is equipped and still present in the player's
            // inventory.
            return weapon != null && weapon.m_equipped && player.GetInventory().ContainsItem(weapon);
        }
    }

    // Vertical space the panel needs above a dock anchor.
    internal float DockSpace => root.rect.height * root.localScale.y + DockGap * root.localScale.y + 6f;

    // Lines align to the anchor's corner side. One container, no jitter when lines change width.
    internal void Place(HudPlacement placement)
    {
        placement.Apply(root);

        // The placement position is read as a Unity TextAnchor, whose nine values run row by row
        // from upper left to lower right.
        var corner = (TextAnchor)placement.Position.Value;
        if (placedAlignment == corner) return;

        placedAlignment = corner;
        // The value modulo 3 gives the column: 0 is left, 1 centre, 2 right, so LowerRight (8)
        // gives 8 % 3 = 2 and rows align MiddleRight.
        rowAlignment = (int)corner % 3 == 0 ? TextAnchor.MiddleLeft
            : (int)corner % 3 == 1 ? TextAnchor.MiddleCenter : TextAnchor.MiddleRight;
        // The signature starts with rowAlignment, but clearing it still rebuilds at once with the
        // new corner.
        shown = "";
    }

    // Centred above the target box; without a target the panel is undocked.
    internal bool Dock(RectTransform target, RectTransform avoid = null, bool compact = false, float bottomInset = 0f)
    {
        // Compact mode exists only while docked to a target; a change in either direction forces a
        // rebuild.
        var docked = target && compact;
        if (this.compact != docked)
        {
            this.compact = docked;
            shown = "";
        }
        if (!target)
        {
            // Only the first undocked call resets the anchors and the width, so repeated calls
            // without a target cost nothing.
            if (dockWidth > 0)
            {
                dockWidth = 0;
                root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
                shown = "";
            }
            return false;
        }

        var area = (RectTransform)root.parent;
        target.GetWorldCorners(corners);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so min and max are
        // the target's bottom corners in the parent's local space.
        var min = (Vector2)area.InverseTransformPoint(corners[0]);
        var max = (Vector2)area.InverseTransformPoint(corners[3]);
        // Matches the target's world scale so the panel scales with it; a zero parent scale falls
        // back to 1.
        var scale = area.lossyScale.x > 0 ? target.lossyScale.x / area.lossyScale.x : 1f;

        min.y += bottomInset * scale;
        root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
        root.pivot = new Vector2(0.5f, 1f);
        // This overrides any value from SetScale while docked.
        root.localScale = Vector3.one * scale;

        // With the pivot at the top centre, the panel's top edge sits DockGap below the target's
        // bottom, raised by bottomInset.
        var hintsTop = min.y - DockGap * scale;
        var floor = area.rect.yMin + 6f + root.rect.height * scale;
        // Without an inset, the panel is pushed up so its bottom stays at least 6 units above the
        // parent's bottom edge.
        if (bottomInset <= 0f) hintsTop = Mathf.Max(hintsTop, floor);

        // Whatever sits beside the target trims the panel's right end when the panel would overlap it.
        if (avoid && avoid.gameObject.activeInHierarchy)
        {
            avoid.GetWorldCorners(corners);
            var left  = (Vector2)area.InverseTransformPoint(corners[0]);
            var right = (Vector2)area.InverseTransformPoint(corners[2]);
            var clear = hintsTop - root.rect.height * scale;
            // Trims only when the other box overlaps the target horizontally and its top rises
            // above the panel's bottom. With min.x 0, max.x 400, left.x 300 and scale 1, max.x
            // becomes max(120, 280) = 280.
            if (left.x < max.x && right.x > min.x && right.y > clear)
                max.x = Mathf.Max(min.x + 120f * scale, left.x - 20f * scale);
        }

        // The anchors are centred, so the position is measured from the parent's rect centre.
        root.anchoredPosition = new Vector2((min.x + max.x) / 2 - area.rect.center.x,
            hintsTop - area.rect.center.y);

        var width = (max.x - min.x) / scale;
        // The width is kept in unscaled units; changes of 1 or less are ignored so small layout
        // drift does not rebuild every frame.
        if (Mathf.Abs(width - dockWidth) > 1f) { dockWidth = width; shown = ""; }
        return true;
    }

    internal void Tick(bool preview)
    {
        var now = Time.unscaledTime;
        // Skipped at most every 0.15 s, but the throttle is bypassed while nothing is built or
        // while combat prompts show with no weapon in hand, so drawing a weapon shows up on the
        // next frame.
        if (now < nextScan && shown.Length > 0 && (preview || !CombatActive || HeldWeapon)) return;
        nextScan = now + 0.15f;

        if (preview) Demo();
        else Scan();

        // Holds alignment, labels, key texts and icon sprite names; compact and dock width are
        // left out because their changes already clear the stored signature.
        signature.Clear().Append(rowAlignment).Append('|');
        foreach (var row in rows)
        {
            signature.Append(row.Label).Append(':');
            foreach (var part in row.Keys) signature.Append(part.Text).Append(part.Icon ? part.Icon.name : "").Append(',');
            signature.Append(';');
        }
        var next = signature.ToString();
        if (next == shown) return;
        shown = next;
        Rebuild();
    }

    public void Dispose()
    {
        if (root) Object.Destroy(root.gameObject);
    }

    // Reads the active prompt group, skipping disabled and faded elements.
    void Scan()
    {
        rows.Clear();
        var source = KeyHints.instance;
        if (!source) return;

        // The argument order sets priority when several groups are visible at once; the build
        // group wins over all the others.
        var active = FirstActive(source.m_buildHints, source.m_combatHints, source.m_inventoryHints,
            source.m_inventoryWithContainerHints, source.m_fishingHints, source.m_barberHints, source.m_radialHints);

        // The combat prompts hang around the fight; only show them while a weapon is in hand.
        if (!active || active == source.m_combatHints && !HeldWeapon) return;

        elements.Clear();

        // Texts and keycap images, plus their positions, because the group holds two kinds of prompt:
        // a keycap above its action, or an action with its key beside it on the same line.
        foreach (var tmp in active.GetComponentsInChildren<TMP_Text>(false))
        {
            // Texts that are nearly transparent are treated as faded out.
            if (!tmp.enabled || tmp.color.a < 0.05f) continue;
            var text = Clean(tmp.text);
            if (text.Length == 0) continue;

            // A lone "+" or "/" joins keys, so it is grouped with the keys and drawn smaller.
            var joiner = text == "+" || text == "/";
            var pos = tmp.rectTransform.position;
            elements.Add(new Element { X = pos.x, Y = pos.y, IsKey = joiner || IsKeycap(tmp),
                Part = new Part { Text = text, Joiner = joiner } });
        }

        foreach (var image in active.GetComponentsInChildren<Image>(false))
        {
            if (!image.enabled || !image.sprite || image.color.a < 0.1f) continue;
            var size = image.rectTransform.rect;
            // Size limits keep only key-sized glyphs and drop backgrounds and tiny decorations.
            if (size.width < 8f || size.width > 80f || size.height > 80f) continue;
            // Only unlabelled images count as icon keys; labelled frames are read through their text.
            if (!image.GetComponentInChildren<TMP_Text>(false))
            {
                var pos = image.rectTransform.position;
                elements.Add(new Element { X = pos.x, Y = pos.y, IsKey = true,
                    Part = new Part { Icon = image.sprite } });
            }
        }

        // Same line = same 24-pixel band. Top down, then left to right.
        elements.Sort((a, b) =>
        {
            // World Y is rounded to 24-unit bands, so Y 100 and 95 both give band 4 and count as
            // one line; higher bands sort first.
            var line = Mathf.RoundToInt(b.Y / 24f).CompareTo(Mathf.RoundToInt(a.Y / 24f));
            return line != 0 ? line : a.X.CompareTo(b.X);
        });

        // Each label starts a new row, and the keys that follow it in reading order join that row;
        // keys met before any label get an unlabelled row.
        Row current = null;
        foreach (var element in elements)
        {
            if (!element.IsKey || current == null)
            {
                current = new Row();
                rows.Add(current);
                if (!element.IsKey)
                {
                    current.Label = element.Part.Text;
                    continue;
                }
            }
            current.Keys.Add(element.Part);
        }
        rows.RemoveAll(row => row.Label.Length == 0 && row.Keys.Count == 0);
    }

    struct Element { internal float X, Y; internal bool IsKey; internal Part Part; }

    static GameObject FirstActive(params GameObject[] groups)
    {
        // Returns the first group alive and visible in the hierarchy, or null if there is none.
        foreach (var group in groups) if (group && group.activeInHierarchy) return group;
        return null;
    }

    // A keycap is the only text inside an enabled image frame no wider than 220px.
    static bool IsKeycap(TMP_Text text)
    {
        var cell = text.transform.parent;
        // The parent must carry an enabled Image with a sprite to count as a key frame.
        if (!cell || !cell.TryGetComponent<Image>(out var frame) || !frame.enabled || !frame.sprite) return false;
        if (((RectTransform)cell).rect.width > 220f) return false;
        // The search includes the text itself, so 1 means no other visible text shares the frame.
        return cell.GetComponentsInChildren<TMP_Text>(false).Length == 1;
    }

    static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var trimmed = text.Trim();
        // Text containing '$' is passed through the game's localization, and the result is trimmed
        // again.
        if (trimmed.IndexOf('$') >= 0 && Localization.instance != null)
            trimmed = Localization.instance.Localize(trimmed).Trim();
        return trimmed;
    }

    sealed class Row
    {
        internal string Label = "";
        internal readonly List<Part> Keys = new();
    }

    struct Part
    {
        internal string Text;
        internal Sprite Icon;
        internal bool Joiner;
    }

    /// <summary>
    /// Fixed sample rows for preview mode, covering single keys, key pairs and a "+"-joined
    /// combination.
    /// </summary>
    void Demo()
    {
        rows.Clear();
        AddRow("Place", "Mouse-1");
        AddRow("Remove", "Mouse-3");
        AddRow("Build menu", "Mouse-2");
        AddRow("Toggle snapping", "Shift");
        AddRow("Cycle snapping", "Q", "E");
        AddRow("Copy", "Shift", "+", "Mouse-3");
        AddRow("Rotate", "Wheel");
    }

    void AddRow(string label, params string[] keys)
    {
        var row = new Row { Label = label };
        // Only "+" is marked as a joiner here; no demo row uses "/".
        foreach (var key in keys) row.Keys.Add(new Part { Text = key, Joiner = key == "+" });
        rows.Add(row);
    }

    void Rebuild()
    {
        // Everything is built from scratch on each rebuild; nothing is reused between signatures.
        Ugui.Clear(root);
        var docked = dockWidth > 0;
        // Docked rows stay left-aligned inside centred lines; undocked rows follow the placement
        // corner.
        layout.childAlignment = docked ? TextAnchor.UpperCenter : placedAlignment;
        var lines = new List<RectTransform>();

        foreach (var row in rows)
        {
            var line = Ugui.Node(root, "Hint");
            lines.Add(line);

            var layout = line.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 6;
            layout.childAlignment = docked ? TextAnchor.MiddleLeft : rowAlignment;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = compact;
            // The minimum height keeps lines with only small icons level with keycap lines.
            line.gameObject.AddComponent<LayoutElement>().minHeight = compact ? 18 : 24;

            foreach (var part in row.Keys)
            {
                if (part.Joiner) Ugui.Text(line, "Joiner", part.Text, theme.Strong, compact ? 10.5f : 12, Palette.Muted, compact ? TextAlignmentOptions.Midline : TextAlignmentOptions.MidlineLeft);
                else if (part.Icon) Icon(line, part.Icon);
                else Keycap(line, part.Text);
            }
            // The label comes after the keys, so each line reads key first, then action.
            if (row.Label.Length > 0)
                Ugui.Text(line, "Label", row.Label, compact ? theme.Body : theme.Strong, compact ? 10.5f : 13, compact ? InventoryCategories.Material : Palette.Bone, TextAlignmentOptions.MidlineLeft).margin = new Vector4(3, 0, 0, 0);
        }

        // Once docked, pack the lines into the measured width instead of stacking them.
        if (docked) Flow(lines);
        LayoutRebuilder.ForceRebuildLayoutImmediate(root);
    }

    // Greedy fill: a line stops accepting prompts when the next one would cross the dock's right edge.
    void Flow(List<RectTransform> hints)
    {
        RectTransform line = null;
        float used = 0;
        var gap = compact ? 18f : LineGap;
        foreach (var hint in hints)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(hint);
            var width = LayoutUtility.GetPreferredWidth(hint);
            // A new line starts when the next hint would push past dockWidth. With width 300, gap
            // 26 and hints of 120, 140 and 50: 120, then 120+26+140 = 286 fits, then 286+26+50 =
            // 362 wraps. A hint wider than the dock still gets a line of its own.
            if (!line || used + gap + width > dockWidth)
            {
                line = Ugui.Node(root, "Line");
                var layout = line.gameObject.AddComponent<HorizontalLayoutGroup>();
                layout.spacing = gap;
                layout.childAlignment = TextAnchor.MiddleCenter;
                layout.childControlWidth = layout.childControlHeight = true;
                layout.childForceExpandWidth = layout.childForceExpandHeight = false;
                // Starting at minus the gap makes the first hint add only its width.
                used = -gap;
            }
            hint.SetParent(line, false);
            used += gap + width;
        }
    }

    void Keycap(Transform row, string text)
    {
        // Compact keys are bare white text with no frame.
        if (compact)
        {
            Ugui.Text(row, "Key", text, theme.Strong, 10.5f, Color.white, TextAlignmentOptions.Midline);
            return;
        }

        var frame = Ugui.Image(row, "Key", theme.Button, Color.white);
        var layout = frame.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(8, 8, 3, 3);
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = layout.childForceExpandHeight = false;
        var size = frame.gameObject.AddComponent<LayoutElement>();
        size.minWidth = 24;
        size.minHeight = 22;

        Ugui.Text(frame.transform, "Label", text, theme.Strong, 12, Palette.Bone, TextAlignmentOptions.Center);
    }

    void Icon(Transform row, Sprite sprite)
    {
        // The monochrome replacement is used when one exists, otherwise the original sprite.
        var icon = Ugui.Image(row, "Icon", icons.Get(sprite) ?? sprite, compact ? Color.white : Palette.Bone);
        icon.preserveAspect = true;
        var size = icon.gameObject.AddComponent<LayoutElement>();
        size.preferredWidth = size.preferredHeight = compact ? 14 : 18;
    }
}
