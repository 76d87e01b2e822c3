/*
 * Adds two thin strips to the small minimap: the top one shows the day number, a clock and a sun
 * marker tinted for day or night, and the bottom one shows the current weather and a forecast of
 * the next. Tick drives everything. It tears the strips down when the minimap instance changes or
 * the feature can't run, and builds them lazily. It then shifts the map down if there is no room
 * above it, lines the strips up with the map image's corners, and rewrites only the text that
 * changed. Dispose destroys the strips and puts the map back where it started. The forecast is
 * cached per weather period and biome.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Ironbound.Configuration;
using Ironbound.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD;

/// <summary>The day, the time, and what the sky is about to do, in two strips riding the map's own frame.</summary>
internal sealed class MinimapInfo : IDisposable
{
    private readonly InterfaceSettings settings;
    private readonly Theme theme;

    private Minimap minimap;
    /// <summary>
    /// The map root that MakeRoom moved, with its position before any shift, so Dispose can restore
    /// it.
    /// </summary>
    private RectTransform shifted;
    private Vector2 shiftedFrom;
    private RectTransform top;
    private RectTransform bottom;
    private TextMeshProUGUI day;
    private TextMeshProUGUI clock;
    private TextMeshProUGUI now;
    private TextMeshProUGUI next;
    private Image sun;
    /// <summary>
    /// One outline per label; each is synced after the text is refreshed in Tick.
    /// </summary>
    private readonly List<TextOutline> outlines = new List<TextOutline>();

    /// <summary>
    /// Last text written to each label. Set compares against these, and Dispose clears them so
    /// rebuilt labels get written again.
    /// </summary>
    private string shownDay = "";
    private string shownClock = "";
    private string shownNow = "";
    private string shownNext = "";
    private Heightmap.Biome predictedBiome;
    /// <summary>
    /// Starts at -1, which never matches, because Predict is always asked for index + 1, and that
    /// is at least 1.
    /// </summary>
    private long predictedPeriod = -1;
    private string predicted = "";
    /// <summary>
    /// Screen size and skin margin that MakeRoom last measured against.
    /// </summary>
    private Vector2Int screen;
    private float measuredAbove;

    private const float StripHeight = 24f;
    private const float Margin = 6f;

    internal MinimapInfo(InterfaceSettings settings, Theme theme)
    {
        this.settings = settings;
        this.theme = theme;
    }

    /// <summary>
    /// Non-public EnvMan methods looked up by name. Any of them may come back null, and Predict
    /// checks for that before invoking.
    /// </summary>
    private static readonly MethodInfo Override = AccessTools.Method(typeof(EnvMan), "GetEnvironmentOverride");
    private static readonly MethodInfo Biome = AccessTools.Method(typeof(EnvMan), "GetBiome");
    private static readonly MethodInfo Weighted = AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment");

    internal void Tick()
    {
        Minimap current = Minimap.instance;
        // A new minimap instance means the old strips and any shift belong to a dead map, so they
        // are dropped first.
        if (current != minimap)
        {
            Dispose();
            minimap = current;
        }

        // Dispose checks each part for null, so calling it on every tick while disabled does
        // nothing after the first time.
        if (minimap == null || !settings.MinimapInfo.Value || EnvMan.instance == null || ZNet.instance == null)
        {
            Dispose();
            return;
        }

        if (top == null)
        {
            Build(minimap);
        }

        bool open = minimap.m_smallRoot.activeInHierarchy;
        top.gameObject.SetActive(open);
        // The weather strip also hides while the inventory is open; the day strip stays.
        bottom.gameObject.SetActive(open && !InventoryGui.IsVisible());
        if (!open)
        {
            return;
        }

        // MakeRoom runs before Place because Place reads the map's corners after any shift.
        MakeRoom(minimap);
        Place(minimap);
        Refresh();

        foreach (TextOutline outline in outlines)
        {
            outline.Sync();
        }
    }

    public void Dispose()
    {
        if (top != null)
        {
            UnityEngine.Object.Destroy(top.gameObject);
        }

        if (bottom != null)
        {
            UnityEngine.Object.Destroy(bottom.gameObject);
        }

        // Nulling top makes the next Tick call Build again.
        top = bottom = null;
        outlines.Clear();
        shownDay = shownClock = shownNow = shownNext = "";

        if (shifted != null)
        {
            shifted.anchoredPosition = shiftedFrom;
        }

        shifted = null;
    }

    private void Build(Minimap map)
    {
        // The strips are parented to the small map root, so they show, hide and move with it.
        Transform root = map.m_smallRoot.transform;

        top = Strip(root, "Ironbound Day Clock");
        sun = Ugui.At(Ugui.Image(top, "Sun", theme.Diamond, Palette.Gold), 10f, 8f, 8f, 8f);
        day = Ugui.At(Ugui.Text(top, "Day", "", theme.Strong, 15f, Palette.Gold, TextAlignmentOptions.MidlineLeft), StripHeight, 0f, 140f, StripHeight);
        clock = Ugui.Text(top, "Clock", "", theme.Numbers, 14f, Palette.Bone, TextAlignmentOptions.MidlineRight);
        Right(clock, 10f);

        bottom = Strip(root, "Ironbound Weather");
        now = Ugui.At(Ugui.Text(bottom, "Now", "", theme.Strong, 13f, Palette.Bone, TextAlignmentOptions.MidlineLeft), 10f, 0f, 160f, StripHeight);
        next = Ugui.Text(bottom, "Next", "", theme.Subtle, 12f, Palette.Muted, TextAlignmentOptions.MidlineRight);
        Right(next, 10f);
        next.color = Palette.WithAlpha(Palette.Bone, 0.85f);

        // Only the four text labels get outlines; the sun image does not.
        foreach (TMP_Text label in new TMP_Text[] { day, clock, now, next })
        {
            outlines.Add(new TextOutline(label, true));
        }
    }

    private RectTransform Strip(Transform parent, string name)
    {
        var node = Ugui.Node(parent, name);
        node.pivot = node.anchorMin = node.anchorMax = new Vector2(0.5f, 0.5f);
        // The 200 width is a starting value; Place resizes the strip to the map's width.
        node.sizeDelta = new Vector2(200f, StripHeight);

        var rule = Ugui.Image(node, "Rule", theme.White, Palette.WithAlpha(Palette.Gold, 0.45f));
        Ugui.Stretch(rule, 12f, 23f, 12f, 0f);
        return node;
    }

    /// <summary>
    /// Anchors the label from 40% of the strip's width to its right edge, less the inset. On a
    /// 200-wide strip with inset 10, it spans x 80 to 190 and is right-aligned.
    /// </summary>
    private static void Right(TextMeshProUGUI text, float inset)
    {
        var rect = text.rectTransform;
        rect.anchorMin = new Vector2(0.4f, 0f);
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(1f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = new Vector2(-inset, 0f);
    }

    private void MakeRoom(Minimap map)
    {
        Vector2Int screen = new Vector2Int(Screen.width, Screen.height);
        // The map is only measured again after the screen size or the skin's margin changes, so a
        // shift applied once is not stacked on every frame.
        if (shifted != null && screen == this.screen && MinimapSkin.AboveMap == measuredAbove)
        {
            return;
        }

        this.screen = screen;
        measuredAbove = MinimapSkin.AboveMap;
        // On the first measurement the root and its untouched position are remembered.
        RectTransform root = (RectTransform)map.m_smallRoot.transform;
        if (shifted == null)
        {
            shifted = root;
            shiftedFrom = root.anchoredPosition;
        }

        // The root is reset to its unshifted position before measuring, so a new shift replaces
        // the old one instead of adding to it.
        root.anchoredPosition = shiftedFrom;

        Vector3[] corners = new Vector3[4];
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[1].y is
        // the map image's top edge.
        map.m_mapImageSmall.rectTransform.GetWorldCorners(corners);
        // The gap in world units is divided by the root's scale to get the root's own units. The
        // 0.01 floor avoids dividing by zero.
        float scale = Mathf.Max(0.01f, root.lossyScale.y);
        float free = (Screen.height - corners[1].y) / scale;
        float needed = 40f + MinimapSkin.AboveMap;
        // Worked numbers: height 1080, top edge 1060, scale 1 and AboveMap 0 give free = 20 and
        // needed = 40, so the map moves down by 20.
        if (free < needed)
        {
            root.anchoredPosition = shiftedFrom - new Vector2(0f, needed - free);
        }
    }

    private void Place(Minimap map)
    {
        Vector3[] corners = new Vector3[4];
        map.m_mapImageSmall.rectTransform.GetWorldCorners(corners);

        Transform parent = top.parent;
        // Top-left, top-right and bottom-left corners, taken into the strips' parent space.
        Vector3 left = parent.InverseTransformPoint(corners[1]);
        Vector3 right = parent.InverseTransformPoint(corners[2]);
        Vector3 low = parent.InverseTransformPoint(corners[0]);

        // Match the map's own width; that is the whole point of riding it.
        float width = Mathf.Max(160f, right.x - left.x);
        float x = (left.x + right.x) / 2f;
        // Top strip centre is the map's top edge plus Margin, the skin's margin and half a strip.
        // With the top at y 100 and AboveMap 0, that is 100 + 6 + 0 + 12 = 118.
        SetStrip(top, new Vector2(x, left.y + Margin + MinimapSkin.AboveMap + StripHeight / 2f), width);
        SetStrip(bottom, new Vector2(x, low.y - Margin - MinimapSkin.BelowMap - StripHeight / 2f), width);
    }

    private static void SetStrip(RectTransform strip, Vector2 centre, float width)
    {
        var parent = (RectTransform)strip.parent;
        // Strips anchor at the parent's centre, so the local point is turned into an offset from
        // the parent rect's centre.
        Vector2 position = centre - parent.rect.center;
        // Tiny differences are ignored so the RectTransform isn't rewritten every tick.
        if ((strip.anchoredPosition - position).sqrMagnitude > 0.01f)
        {
            strip.anchoredPosition = position;
        }

        if (!Mathf.Approximately(strip.sizeDelta.x, width))
        {
            strip.sizeDelta = new Vector2(width, StripHeight);
        }
    }

    private void Refresh()
    {
        EnvMan env = EnvMan.instance;
        double seconds = ZNet.instance.GetTimeSeconds();

        Set(day, ref shownDay, "Day " + env.GetDay());

        float fraction = env.GetDayFraction();
        // Fraction 0.99 gives 1425 minutes, which is 23:45 or 11:45 PM. The modulo wraps a
        // fraction of 1.0 to 00:00.
        int minutes = Mathf.FloorToInt(fraction * 24f * 60f) % (24 * 60);
        int h = minutes / 60;
        int m = minutes % 60;
        string time = settings.Clock24h.Value
            ? $"{h:00}:{m:00}"
            : $"{(h % 12 == 0 ? 12 : h % 12)}:{m:00} {(h < 12 ? "AM" : "PM")}";
        Set(clock, ref shownClock, time);

        // Daylight is strictly between a quarter and three quarters of the day, that is 6:00 to
        // 18:00.
        bool daylight = fraction > 0.25f && fraction < 0.75f;
        sun.color = daylight ? Palette.GoldBright : Palette.Eitr;

        EnvSetup current = env.GetCurrentEnvironment();
        Set(now, ref shownNow, current != null ? Friendly(current.m_name) : "—");

        // The duration is floored at 1 so the division and modulo can't hit zero.
        long period = Math.Max(1L, env.m_environmentDuration);
        long index = (long)seconds / period;
        // With period 666 and 1000 seconds: index 1, 334 seconds into it, 332 remaining, shown as
        // 6m.
        int remaining = Mathf.CeilToInt((float)(period - (seconds % period)));
        string ahead = Predict(env, index + 1);
        Set(next, ref shownNext, ahead.Length == 0 ? "Next —" : "Next: " + ahead + " · " + Span(remaining));
    }

    /// <summary>The weather the game would pick for the given period in the current biome, or an empty string when
    /// an override is active or no prediction can be made. The random state is restored afterwards.</summary>
    private string Predict(EnvMan env, long period)
    {
        try
        {
            // While an override name is set, no forecast is shown and the label reads "Next —".
            if (Override != null && Override.Invoke(env, null) is string overrideName && overrideName.Length > 0)
            {
                return "";
            }

            if (!(Biome?.Invoke(env, null) is BiomeSector sector) || Weighted == null)
            {
                return "";
            }

            // The early returns above leave the cache untouched; it is only reused when both
            // period and biome match.
            if (period == predictedPeriod && sector.Biome == predictedBiome)
            {
                return predicted;
            }

            // The cache keys are stored before the roll, so a failure below isn't retried until
            // the period or biome changes.
            predictedPeriod = period;
            predictedBiome = sector.Biome;
            predicted = "";

            List<EnvEntry> candidates = env.GetAvailableEnvironments(sector);
            if (candidates == null || candidates.Count == 0)
            {
                return predicted;
            }

            Camera camera = Utils.GetMainCamera();
            Vector3 position = camera != null ? camera.transform.position : Vector3.zero;
            bool ashlands = WorldGenerator.IsAshlands(position.x, position.z);
            bool deepNorth = WorldGenerator.IsDeepnorth(position.x, position.z);

            // Unity's shared random state is saved and restored around a pick seeded with the
            // period number. That keeps the pick repeatable per period and leaves other random
            // users undisturbed.
            UnityEngine.Random.State state = UnityEngine.Random.state;
            UnityEngine.Random.InitState((int)period);
            EnvSetup roll = Weighted.Invoke(env, new object[] { candidates }) as EnvSetup;
            UnityEngine.Random.state = state;

            // Region override entries replace the roll when the camera stands in the Ashlands or
            // Deep North; the last matching entry wins.
            foreach (EnvEntry entry in candidates)
            {
                if ((entry.m_ashlandsOverride && ashlands) || (entry.m_deepnorthOverride && deepNorth))
                {
                    roll = entry.m_env;
                }
            }

            predicted = roll != null ? Friendly(roll.m_name) : "";
        }
        catch (Exception)
        {
            predicted = "";
        }

        return predicted;
    }

    private static string Span(int seconds)
    {
        // Under a minute shows seconds. Otherwise minutes round up, so 61 seconds shows as 2m.
        return seconds < 60 ? seconds + "s" : Mathf.CeilToInt(seconds / 60f) + "m";
    }

    /// <summary>
    /// Writes to the label only on a change, which avoids a text rebuild every tick.
    /// </summary>
    private static void Set(TMP_Text text, ref string shown, string value)
    {
        if (shown == value)
        {
            return;
        }

        shown = value;
        text.text = value;
    }

    /// <summary>
    /// Turns an environment name into a plain word for the player.
    /// </summary>
    internal static string Friendly(string name)
    {
        // The first match wins, so order matters: "snowstorm" is checked before "snow",
        // "lightrain" before "rain", and "thunder" before "storm".
        string key = name.ToLowerInvariant();
        if (key.Contains("meteor"))
        {
            return "Meteor shower";
        }

        if (key.Contains("cinder"))
        {
            return "Cinder rain";
        }

        if (key.Contains("ashrain") || key.Contains("ash_rain"))
        {
            return "Ash rain";
        }

        if (key.Contains("thunder"))
        {
            return "Thunderstorm";
        }

        if (key.Contains("snowstorm"))
        {
            return "Blizzard";
        }

        if (key.Contains("snow"))
        {
            return "Snow";
        }

        if (key.Contains("lightrain"))
        {
            return "Light rain";
        }

        if (key.Contains("rain"))
        {
            return "Rain";
        }

        if (key.Contains("storm"))
        {
            return "Storm";
        }

        if (key.Contains("mist") || key.Contains("fog"))
        {
            return "Mist";
        }

        if (key.Contains("dark"))
        {
            return "Dark";
        }

        if (key.Contains("clear"))
        {
            return "Clear";
        }

        // Boss names come after the weather words, so a boss sky whose name also holds one of
        // those words gets that word instead.
        foreach (string boss in new[] { "eikthyr", "gdking", "bonemass", "moder", "goblinking", "queen", "fader" })
        {
            if (key.Contains(boss))
            {
                return "Boss storm";
            }
        }

        // A modded sky with no word of its own keeps its own name, tidied.
        string tidied = name.Replace('_', ' ').Trim();
        // For example, "my_sky" becomes "My sky", and a name that is blank after tidying becomes
        // "—".
        return tidied.Length == 0 ? "—" : char.ToUpperInvariant(tidied[0]) + tidied.Substring(1);
    }
}
