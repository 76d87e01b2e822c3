/*
 * HudPower takes a snapshot of the player's guardian power state, or a fixed demo, and PowerEmblem
 * builds a UGUI widget that redraws from each snapshot. The widget is a round case holding a
 * radial ring, a glyph or a diamond placeholder, plus a key chip, caption, title and state line.
 * Set derives active and cooling state from the snapshot. It fills the ring with remaining active
 * time or cooldown progress, switches between claimed and unclaimed layouts, refreshes the key
 * label at most once per second, and plays a short bloom when a cooldown ends. Text outlines are
 * synced after each update.
 */
using System.Collections.Generic;
using System.Globalization;
using Ironbound.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD;

/// <summary>Snapshot of the player's current Forsaken power for the HUD.</summary>
internal struct HudPower
{
    /// <summary>
    /// False in the default snapshot; every other field is then zero or null, and Set shows the
    /// unclaimed layout.
    /// </summary>
    internal bool Has;
    internal Sprite Icon;
    internal string Name;
    internal string Title;
    internal float Cooldown;
    internal float MaxCooldown;
    internal float ActiveRemaining;
    internal float ActiveDuration;

    internal static HudPower FromPlayer(Player player)
    {
        player.GetGuardianPowerHUD(out var effect, out var cooldown);
        // With no guardian power, the default snapshot is returned (Has false).
        if (!effect) return default;
        // MaxCooldown is the largest of 1, the configured cooldown and the current remaining time,
        // so Cooldown/MaxCooldown never exceeds 1. Example: 252 remaining of 600 gives 0.42.
        var result = new HudPower
        {
            Has = true, Icon = effect.m_icon, Name = effect.name,
            Title = Localization.instance.Localize(effect.m_name),
            Cooldown = Mathf.Max(0f, cooldown),
            MaxCooldown = Mathf.Max(1f, Configuration.GameplaySettings.Cooldown(effect.m_cooldown), cooldown),
        };
        // Looks for a running status effect with the power's hash; an m_ttl of zero or less leaves
        // the active fields at zero.
        var active = player.GetSEMan().GetStatusEffect(effect.NameHash());
        if (active && active.m_ttl > 0f)
        {
            result.ActiveRemaining = Mathf.Max(0f, active.GetRemaningTime());
            result.ActiveDuration = active.m_ttl;
        }
        return result;
    }

    /// <summary>
    /// Fixed values: 252 of 600 seconds cooling, with the Eikthyr name so Set picks the stag glyph.
    /// </summary>
    internal static HudPower Demo() => new()
    { Has = true, Name = "GP_Eikthyr", Title = "Eikthyr", Cooldown = 252f, MaxCooldown = 600f };
}

/// <summary>Gold reliquary for the primary Forsaken power, above the vitals rather than in the old corner text.</summary>
internal sealed class PowerEmblem
{
    internal const float Size = 96f;
    /// <summary>
    /// Matches the text column: it starts at x 112 and is 198 wide, ending at 310.
    /// </summary>
    internal const float Width = 310f;
    private readonly RectTransform root, keyChip;
    private readonly Image glow, icon, placeholder, progress, track;
    private readonly TextMeshProUGUI caption, title, state, key;
    private readonly MonochromeIcons icons;
    private readonly Theme theme;
    private readonly List<TextOutline> outlines = new();
    /// <summary>
    /// Starting at -10 makes (now + 10) / 0.8 clamp to 1, so no bloom shows before a real ready
    /// transition.
    /// </summary>
    private float readyAt = -10f;
    private float keyWidth = 26f;
    private float nextKeyRefresh;
    private bool wasCooling;
    /// <summary>
    /// Stays false until the first Set, which only records the cooling state.
    /// </summary>
    private bool initialized;

    internal PowerEmblem(Theme theme, MonochromeIcons icons, Transform parent, Rect r)
    {
        this.icons = icons;
        this.theme = theme;
        root = Ugui.At<RectTransform>(Ugui.Node(parent, "Forsaken Power"), r);
        // Leave a transparent ring between the case and power.
        Ugui.At<Image>(Ugui.Image(root, "Disc", theme.Disc, Palette.HudGlass), 2, 2, Size - 4, Size - 4);
        // Created before the progress and glow images, so as earlier siblings those draw over this
        // track.
        track = Ugui.At<Image>(Ugui.Image(root, "Ring Track", theme.HudRing, Palette.Hex(0x514C3D, 1f)),
            0, 0, Size, Size);
        progress = Ugui.At<Image>(Ugui.Image(root, "Remaining Ring", theme.HudRing, Palette.Gold),
            0, 0, Size, Size);
        // A radial fill starting at the top and running clockwise, driven by fillAmount in Set.
        progress.type = Image.Type.Filled;
        progress.fillMethod = Image.FillMethod.Radial360;
        progress.fillOrigin = (int)Image.Origin360.Top;
        progress.fillClockwise = true;
        // Hidden until Set sees a cooldown end.
        glow = Ugui.At<Image>(Ugui.Image(root, "Ready Pulse", theme.HudRing, Palette.GoldBright), 0, 0, Size, Size);
        glow.enabled = false;
        // Simple diamond prevents an unclaimed power from reserving arbitrary square artwork.
        placeholder = Ugui.At<Image>(Ugui.Image(root, "Empty", theme.Diamond, Palette.Faint), 42, 42, 12, 12);
        icon = Ugui.At<Image>(Ugui.Image(root, "Glyph", null, Palette.Gold), 24, 24, 48, 48);
        icon.preserveAspect = true;
        // Wide-glyph fallback: the label auto-fits inside one stroked chip.
        var chip = Ugui.At<RectTransform>(Ugui.Node(root, "Key"), 112, 9, 26, 26);
        keyChip = chip;
        Ugui.Stretch(Ugui.Image(chip, "Face", theme.HudKeySurface, Palette.HudGlass));
        Ugui.Stretch(Ugui.Image(chip, "Edge", theme.HudKeyEdge, Palette.WithAlpha(Palette.Bone, 0.45f)));
        key = Ugui.Stretch(Ugui.Text(chip, "Label", "", theme.Strong, 13f, Palette.WithAlpha(Palette.Bone, 0.9f),
            TextAlignmentOptions.Center), 3, 0, 3, 0);
        // Auto-sizing shrinks the key label from 13 down to 7 before the ellipsis cuts it.
        key.enableAutoSizing = true; key.fontSizeMin = 7f; key.fontSizeMax = 13f;
        key.overflowMode = TextOverflowModes.Ellipsis;
        caption = Ugui.At<TextMeshProUGUI>(Ugui.Text(root, "Caption", "FORSAKEN POWER", theme.Strong, 11f,
            Palette.Bone, TextAlignmentOptions.Left, 2f), 146, 9, 164, 26);
        caption.enableAutoSizing = true; caption.fontSizeMin = 8f; caption.fontSizeMax = 11f;
        title = Ugui.At<TextMeshProUGUI>(Ugui.Text(root, "Name", "", theme.Heading, 24f,
            Palette.Bone, TextAlignmentOptions.Left), 112, 38, 198, 33);
        // Rich text is off so a localized power name is not parsed as tags.
        title.richText = false;
        title.enableAutoSizing = true; title.fontSizeMin = 14f; title.fontSizeMax = 24f;
        title.overflowMode = TextOverflowModes.Overflow;
        state = Ugui.At<TextMeshProUGUI>(Ugui.Text(root, "State", "", theme.Strong, 13f,
            Palette.Bone, TextAlignmentOptions.Left), 112, 72, 198, 24);
        state.overflowMode = TextOverflowModes.Overflow;
        // One outline per label; each is synced at the end of Set.
        foreach (var text in new[] { key, caption, title, state })
            outlines.Add(new TextOutline(text));
    }

    internal void SetVisible(bool visible) => root.gameObject.SetActive(visible);

    internal void Set(HudPower power)
    {
        float now = Time.unscaledTime;
        bool active = power.Has && power.ActiveRemaining > 0f;
        bool cooling = power.Has && power.Cooldown > 0f;
        // readyAt moves only on a change from cooling to not cooling while a power is still held.
        if (initialized && wasCooling && !cooling && power.Has) readyAt = now;
        wasCooling = cooling; initialized = true;
        // A specific view outranks the generic Forsaken lockup. Eikthyr may use the original stag silhouette.
        var sprite = power.Has
            ? (power.Name == "GP_Eikthyr" ? theme.HudStag : theme.PowerGlyph(power.Name) ?? icons.Get(power.Icon))
            : null;
        // Order of choice: the stag for Eikthyr, then the theme glyph, then a monochrome copy of
        // the game icon; a null sprite shows the placeholder diamond.
        icon.sprite = sprite;
        icon.enabled = sprite != null;
        placeholder.enabled = sprite == null;
        // The glyph fades to half alpha while cooling, unless the power is also active.
        icon.color = Palette.WithAlpha(Palette.Gold, cooling && !active ? 0.5f : 1f);
        track.sprite = power.Has ? theme.HudRing : theme.HudDashedRing;
        track.color = power.Has ? Palette.Hex(0x514C3D, 1f) : Palette.WithAlpha(Palette.Muted, 0.55f);
        progress.enabled = power.Has;
        // Example: active with 30 of 60 s left gives 0.5; cooling at 252 of 600 gives 0.58,
        // filling up as the cooldown drains; ready shows a full ring.
        progress.fillAmount = active ? Mathf.Clamp01(power.ActiveRemaining / Mathf.Max(1f, power.ActiveDuration))
            : cooling ? 1f - Mathf.Clamp01(power.Cooldown / Mathf.Max(1f, power.MaxCooldown)) : 1f;

        caption.text = power.Has ? "FORSAKEN POWER" : "UNCLAIMED";
        title.text = (power.Has ? power.Title ?? "" : "A power awaits").ToUpperInvariant();
        title.color = power.Has ? Palette.Bone : Palette.Muted;
        // The unclaimed layout moves the title up and shortens it, leaving room for the two-line
        // hint below.
        Ugui.At<TextMeshProUGUI>(title, 112, power.Has ? 38 : 34, 198, power.Has ? 33 : 30);
        string detail = power.Name == "GP_Eikthyr" ? "Run & jump" : "Active";
        // Active is checked before cooling, so a running power shows its remaining time even
        // though its cooldown has started.
        state.text = !power.Has ? "Defeat a Forsaken. Offer its trophy\nat the Sacrificial Stones."
            : active ? detail + " - " + Clock(power.ActiveRemaining) : cooling ? "Cooldown - " + Clock(power.Cooldown) : "<color=#C5A65C>Ready</color>";
        state.fontSize = power.Has ? 13f : 11f;
        state.alignment = power.Has ? TextAlignmentOptions.Left : TextAlignmentOptions.TopLeft;
        Ugui.At<TextMeshProUGUI>(state, 112, power.Has ? 72 : 68, 198, power.Has ? 24 : 28);
        keyChip.gameObject.SetActive(power.Has);
        // Refresh the key at most once per second and fit the chip to its text,
        // rather than rebuilding/measuring the TMP label every frame or clipping a long key.
        if (power.Has && now >= nextKeyRefresh)
        {
            nextKeyRefresh = now + 1f;
            key.text = KeyName();
            // Measures the key text with no width limit at the chip's 26-pixel height; adding 10
            // and clamping keeps widths in 26..70, e.g. 30 becomes 40.
            Vector2 size = key.GetPreferredValues(key.text, float.PositiveInfinity, 26);
            keyWidth = Mathf.Clamp(size.x + 10f, 26f, 70f);
        }
        Ugui.At<RectTransform>(keyChip, 112, 9, keyWidth, 26);
        // The caption starts 8 pixels after the chip and shrinks by the same amount, so its right
        // edge stays at 310.
        Ugui.At<TextMeshProUGUI>(caption, power.Has ? 112 + keyWidth + 8f : 112, 9, power.Has ? 198 - keyWidth - 8f : 198, 26);
        key.color = Palette.WithAlpha(Palette.Bone, 0.9f);

        // Ready transition: a 0.8s gold bloom fades behind the newly ready icon.
        // An active power deliberately replaces the steady gold ring with
        // time-remaining; Ready remains brass and the sequence completes with the bloom.
        float pulse = 1f - Mathf.Clamp01((now - readyAt) / 0.8f);
        glow.enabled = power.Has && pulse > 0f;
        glow.color = Palette.WithAlpha(Palette.GoldBright, pulse * 0.8f);
        foreach (var outline in outlines) outline.Sync();
    }

    private static string Clock(float seconds) =>
        // Monospaced digits keep the countdown width stable.
        "<color=#C5A65C><mspace=0.6em>" + StatusEffect.GetTimeString(seconds, false, false) + "</mspace></color>";

    private static string KeyName()
    {
        // With no input manager yet, the label falls back to "F".
        if (ZInput.instance is null) return "F";
        string bound = ZInput.instance.GetBoundKeyString("GP", true);
        if (string.IsNullOrEmpty(bound)) return "UNBOUND";
        string text = Localization.instance != null ? Localization.instance.Localize(bound) : bound;
        // Labels of up to four characters are upper-cased in invariant culture; longer ones stay
        // as they are and rely on the chip's auto-size and ellipsis.
        return text.Length <= 4 ? text.ToUpper(CultureInfo.InvariantCulture) : text;
    }
}
