using System.Collections.Generic;
using Ironbound.Configuration;
using Ironbound.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD;

/// <summary>
/// Survival compass: a horizontal heading strip across the top of the screen.
///
/// The band works the way every modern game's compass works. Degrees slide past a fixed index as
/// you turn. Its markings are real UI elements on a track that is clipped to its own rectangle, and
/// they fade toward the band's ends. Waypoints are icons on the same strip, dropped at the heading
/// they sit on, and are hidden once they fall off it. The bearing in degrees is the footer's job,
/// the cardinal names live in the band.
/// </summary>
internal sealed class CompassStrip : System.IDisposable
{
    /// <summary>Band width in world pixels at scale 1.</summary>
    const float Width = 720f;
    const float Height = 94f;
    const float RailY = 30f;
    const float Field = 180f;
    /// <summary>The compass reads slightly smaller than the rest of the hud.</summary>
    const float CompassScale = 0.85f;
    static readonly string[] Points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
    const float EdgeFadeFraction = 0.4f;

    readonly InterfaceSettings settings;
    readonly Theme theme;

    GameObject hudRoot;
    RectTransform root;
    TextMeshProUGUI footer;
    TextOutline footerOutline;
    Texture2D railTexture;
    Sprite railSprite;
    readonly List<(float bearing, RectTransform rect, CanvasGroup fade)> marks = new();
    readonly List<Marker> markers = new();
    readonly List<(Vector3 world, Color color, string label, Transform tracked)> targets = new();
    readonly List<(float left, float right)> labelBounds = new();
    int shownBearing = -1;
    string shownContext = "";
    string shownDirection = "";
    float nextScan;
    float nextContext;

    /// <summary>The live strip rect, null once the compass is torn down.</summary>
    internal static RectTransform Shown { get; private set; }

    internal CompassStrip(InterfaceSettings settings, Theme theme)
    {
        this.settings = settings;
        this.theme = theme;
    }

    internal void Tick()
    {
        GameObject hud = Hud.instance ? Hud.instance.m_rootObject : null;
        // A new or vanished hud root means the old strip hangs off a dead parent, so everything is
        // rebuilt under the new one.
        if (hud != hudRoot)
        {
            Dispose();
            hudRoot = hud;
        }

        if (!hudRoot || !settings.Compass.Value)
        {
            Dispose();
            return;
        }

        // Without a game camera or a local player there is nothing to read, so the strip waits hidden.
        if (!GameCamera.instance || !Player.m_localPlayer)
        {
            if (root) root.gameObject.SetActive(false);
            return;
        }

        if (!root) Build(hud.transform);
        root.gameObject.SetActive(true);
        Shown = root;

        // Held a little under the hud scale, and fitted inside the hud's width with a margin.
        float availableWidth = ((RectTransform)hudRoot.transform).rect.width - 32f;
        float scale = settings.HudScale.Value * CompassScale;
        if (availableWidth > 0f)
            scale = Mathf.Min(scale, availableWidth / Width);
        root.localScale = Vector3.one * scale;

        Vector3 forward = GameCamera.instance.transform.forward;
        float heading = Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360f);

        // Four units of strip per degree of turn.
        float perDegree = 4f;

        foreach (var (bearing, rect, fade) in marks)
        {
            // Mathf.DeltaAngle gives the signed turn in -180..180, so a mark at 350° seen from a
            // heading of 10° sits at -20 and not at 340; only marks under 90° either way are
            // placed.
            float delta = Mathf.DeltaAngle(heading, bearing);
            bool visible = Mathf.Abs(delta) < 90f;
            if (rect.gameObject.activeSelf != visible) rect.gameObject.SetActive(visible);
            if (!visible) continue;

            // At four units per degree the ±90° visible field spans ±360, exactly half of the
            // 720-wide band, so the field reaches the band's ends.
            rect.anchoredPosition = new Vector2(delta * perDegree, rect.anchoredPosition.y);
            fade.alpha = SideOpacity(delta / 90f);
        }

        PlaceMarkers(heading, perDegree);
        UpdateFooter(heading);
    }

    void UpdateFooter(float heading)
    {
        // Rounding 359.6 gives 360, and the modulo folds it back to 0 so the footer never reads
        // 360°.
        int degrees = Mathf.RoundToInt(heading) % 360;
        // Each point covers 45°, centred on its bearing; 337.5° and up rounds to 8 and wraps to N.
        string direction = Points[Mathf.RoundToInt(heading / 45f) % 8];
        // The footer is rebuilt only when the bearing, point or context text changes, because
        // setting TextMeshPro text forces a relayout.
        bool changed = degrees != shownBearing || direction != shownDirection;
        shownBearing = degrees;
        shownDirection = direction;

        // Biome and day ride the same footer line after the bearing. They are re-read on their
        // own pacing, a biome lookup every frame is wasted work.
        if (Time.unscaledTime >= nextContext)
        {
            nextContext = Time.unscaledTime + 0.5f;
            // The biome and day are re-read at most twice a second; a change in either forces a
            // footer rebuild even when the bearing is steady.
            string biome = Player.m_localPlayer.GetCurrentBiomeData().GetName(false).ToUpperInvariant();
            string context = "  ·  " + biome;
            if (EnvMan.instance) context += "  ·  DAY " + EnvMan.instance.GetDay();
            if (context != shownContext)
            {
                shownContext = context;
                changed = true;
            }
        }

        if (!changed) return;
        footer.text = $"<color=#{ColorUtility.ToHtmlStringRGB(Palette.Gold)}><size=138%><b>{degrees}° {direction}</b></size></color>{shownContext}";
        footerOutline.Sync();
    }

    /// <summary>
    /// Waypoints ride the same scroll as the degrees: a marker's x is the signed angle to it,
    /// multiplied by the per degree pitch, and it is hidden once it falls ninety degrees or more
    /// off the heading. A tracked transform is read every frame, the rest are placed where the
    /// scan found them, and the candidates are gathered on their own pacing.
    /// </summary>
    void PlaceMarkers(float heading, float perDegree)
    {
        Vector3 me = Player.m_localPlayer.transform.position;
        if (Time.unscaledTime >= nextScan)
        {
            nextScan = Time.unscaledTime + 0.5f;
            Scan(me);
        }

        // Markers are only ever added, never removed; spare ones past the current target count are
        // hidden and reused on the next scan.
        while (markers.Count < targets.Count)
            markers.Add(new Marker(theme, root));

        labelBounds.Clear();
        for (int i = 0; i < markers.Count; i++)
        {
            Marker marker = markers[i];
            if (i >= targets.Count)
            {
                marker.Hide();
                continue;
            }

            var (world, color, label, tracked) = targets[i];
            // Ships and visible players follow their transform every frame; home, portals and
            // players out of sight stay where the last scan put them.
            if (tracked) world = tracked.position;

            Vector3 offset = world - me;
            float delta = Mathf.DeltaAngle(heading, Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg);
            if (Mathf.Abs(delta) >= 90f) { marker.Hide(); continue; }

            // Faded toward the band's ends the same way as the degrees.
            float x = delta * perDegree;
            float dimmed = SideOpacity(delta / 90f);
            marker.Show(color, x, $"{label} {Distance(new Vector2(offset.x, offset.z).magnitude)}", dimmed);

            // Its name shows unless it would run past the band or onto a name already showing.
            float left = x - marker.LabelWidth / 2f;
            float right = x + marker.LabelWidth / 2f;
            // ±360 is the band's half width; a name that would cross either end is suppressed,
            // while its diamond still shows.
            bool shows = left >= -360f && right <= 360f;
            foreach (var (otherLeft, otherRight) in labelBounds)
                if (left < otherRight + 6f && right > otherLeft - 6f) shows = false;
            marker.ShowLabel(shows);
            if (shows) labelBounds.Add((left, right));
        }
    }

    void Scan(Vector3 me)
    {
        targets.Clear();

        var profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
        if (settings.CompassHome.Value && profile != null && profile.HaveCustomSpawnPoint())
            targets.Add((profile.GetCustomSpawnPoint(), Palette.Bone, "Home", null));

        if (settings.CompassPortals.Value && ZDOMan.instance != null)
        {
            float range = settings.CompassPortalRange.Value;
            var nearby = new List<(float distance, Vector3 world)>();
            foreach (ZDO portal in ZDOMan.instance.GetPortalList())
            {
                Vector3 world = portal.GetPosition();
                float distance = Vector3.Distance(me, world);
                // Portals within 3 m are skipped so the one being stood on doesn't sit on the
                // strip; only the six nearest within range are kept.
                if (distance <= range && distance > 3f)
                    nearby.Add((distance, world));
            }
            nearby.Sort((a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < nearby.Count && i < 6; i++)
                targets.Add((nearby[i].world, Palette.Eitr, "Portal", null));
        }

        if (settings.CompassShips.Value)
        {
            Ship here = Ship.GetLocalShip();
            foreach (IMonoUpdater instance in Ship.Instances)
            {
                // The ship the player is on is left out, and the scan only reaches ships within
                // 400 m.
                if (instance is not Ship ship || !ship || ship == here) continue;
                if (Vector3.Distance(me, ship.transform.position) > 400f) continue;
                targets.Add((ship.transform.position, Palette.Bone, "Ship", ship.transform));
            }
        }

        if (settings.CompassPlayers.Value && ZNet.instance != null)
        {
            ZDOID mine = Player.m_localPlayer.GetZDOID();
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                // Only players who share their position are listed, and the local player and
                // entries without a character are skipped.
                if (!info.m_publicPosition || info.m_characterID == mine) continue;
                if (info.m_characterID.IsNone()) continue;
                UnityEngine.Transform tracked = null;
                // If the player is loaded nearby, their transform replaces the network position,
                // which only refreshes as often as the player list does.
                foreach (Player other in Player.GetAllPlayers())
                    if (other && other.GetZDOID() == info.m_characterID) tracked = other.transform;
                targets.Add((info.m_position, Palette.Gold, info.m_name, tracked));
            }
        }
    }

    static string Distance(float metres)
    {
        // Below a kilometre the distance is whole metres; from there it shows one decimal, so 1549
        // m reads 1.5km.
        return metres < 1000f ? Mathf.RoundToInt(metres) + "m" : (metres / 1000f).ToString("0.0") + "km";
    }

    static float SideOpacity(float normalizedX)
    {
        // Opacity is 1 across the middle and eases to 0 over the outer 40% of each half: |x| = 0.6
        // gives 1, |x| = 0.8 gives 0.5, |x| = 1 gives 0.
        return Mathf.SmoothStep(0f, 1f, (1f - Mathf.Abs(normalizedX)) / EdgeFadeFraction);
    }

    void BuildRail()
    {
        railTexture = new Texture2D(256, 1, TextureFormat.RGBA32, false)
        {
            name = "Ironbound compass side fade", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
        };
        var colors = new Color[256];
        for (int i = 0; i < 256; i++)
            colors[i] = Palette.WithAlpha(Color.white, SideOpacity(i * 2f / 255f - 1f));
        railTexture.SetPixels(colors);
        railTexture.Apply(false, true);
        railSprite = Sprite.Create(railTexture, new Rect(0f, 0f, 256f, 1f), new Vector2(0.5f, 0.5f), 100f);
    }

    public void Dispose()
    {
        if (root)
            UnityEngine.Object.Destroy(root.gameObject);
        root = null;
        Shown = null;
        footer = null;
        footerOutline = null;
        if (railSprite) UnityEngine.Object.Destroy(railSprite);
        if (railTexture) UnityEngine.Object.Destroy(railTexture);
        railSprite = null;
        railTexture = null;
        marks.Clear();
        markers.Clear();
        targets.Clear();
        labelBounds.Clear();
        shownBearing = -1;
        shownContext = shownDirection = "";
        nextScan = nextContext = 0f;
    }

    void Build(Transform parent)
    {
        root = Ugui.Node(parent, "Ironbound Compass");
        Top(root, 0f, 14f, Width, Height);

        Ugui.At(Ugui.Node(root, "Band"), 0f, 0f, Width, Height);

        // The rail fades toward both ends of the strip.
        BuildRail();
        Ugui.At(Ugui.Image(root, "Rule Shadow", railSprite, Palette.WithAlpha(Palette.Ink, 0.5f), false), 0f, 29.5f, Width, 2f);
        Ugui.At(Ugui.Image(root, "Rule", railSprite, Palette.WithAlpha(Palette.Bone, 0.7f), false), 0f, RailY, Width, 0.75f);

        // The track is clipped to its own rect so the degrees glide off its ends.
        var track = Ugui.At(Ugui.Node(root, "Track"), 0f, 0f, Width, 38f);
        track.gameObject.AddComponent<RectMask2D>();

        // A tick every five degrees straddles the rail, taller at every fifteenth and forty fifth.
        for (int deg = 0; deg < 360; deg += 5)
        {
            RectTransform tick = Mark(track, deg, "Tick " + deg, 1f, 16f);
            // Every 45° tick is 12 tall, every 15° one is 8 and the rest are 4, all centred on the
            // rail at y 30.
            float height = deg % 45 == 0 ? 12f : deg % 15 == 0 ? 8f : 4f;
            Ugui.At(Ugui.Image(tick, "Tick", theme.White, Palette.WithAlpha(Palette.Bone, 0.8f), false), 0f, RailY - height / 2f, 0.75f, height);

            // Cardinals and ordinals get their letters; north is gold, the rest bone.
            if (deg % 45 == 0)
            {
                RectTransform mark = Mark(track, deg, Points[deg / 45], 60f, 26f);
                bool cardinal = deg % 90 == 0;
                var letter = Ugui.Text(
                    mark,
                    "Letter",
                    Points[deg / 45],
                    theme.Heading,
                    cardinal ? 22f : 16f,
                    deg == 0 ? Palette.Gold : Palette.Bone,
                    TextAlignmentOptions.Center);
                Ugui.Stretch(letter, 0f, 0f, 0f, 0f);
                letter.overflowMode = TextOverflowModes.Overflow;
                new TextOutline(letter, false, 1f, 1f);
            }
        }

        // Bearing, biome and day under the rail.
        footer = Ugui.Text(root, "Bearing Biome Day", "", theme.Strong, 13f, Palette.Bone, TextAlignmentOptions.Bottom, 1.5f);
        Top(footer.rectTransform, 0f, 70f, Width, 24f);
        footer.enableAutoSizing = true;
        footer.fontSizeMin = 10f;
        footer.fontSizeMax = 13f;
        footer.maxVisibleLines = 1;
        footerOutline = new TextOutline(footer, false, 1f, 1f);
    }

    RectTransform Mark(Transform parent, float degrees, string name, float width, float height)
    {
        var rect = Ugui.Node(parent, name);
        Top(rect, 0f, 0f, width, height);
        var fade = rect.gameObject.AddComponent<CanvasGroup>();
        fade.blocksRaycasts = fade.interactable = false;
        marks.Add((degrees, rect, fade));
        return rect;
    }

    static void Top(RectTransform rect, float x, float y, float width, float height, float pivot = 0.5f)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(pivot, 1f);
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(x, -y);
    }

    /// <summary>
    /// One waypoint: a bone diamond on the strip at the heading its bearing sits on, with its name
    /// and distance printed beneath it. Color, position and fade are refreshed by the caller every
    /// frame, the text is only rewritten when it changes.
    /// </summary>
    sealed class Marker
    {
        readonly RectTransform rect;
        readonly CanvasGroup fade;
        readonly Image icon;
        readonly TextMeshProUGUI label;
        readonly TextOutline outline;
        string shown = "";

        /// <summary>Width of the drawn name so the caller can keep the names apart.</summary>
        internal float LabelWidth { get; private set; } = 40f;

        internal Marker(Theme theme, Transform parent)
        {
            rect = Ugui.Node(parent, "Marker");
            Top(rect, 0f, 36f, 110f, 34f);
            fade = rect.gameObject.AddComponent<CanvasGroup>();
            fade.blocksRaycasts = fade.interactable = false;

            icon = Ugui.Image(rect, "Diamond", theme.Diamond, Palette.Bone, false);
            Top(icon.rectTransform, 0f, 0f, 12f, 12f);

            label = Ugui.Text(rect, "Label", "", theme.Strong, 11.5f, Palette.Bone, TextAlignmentOptions.Center);
            Top(label.rectTransform, 0f, 13f, 110f, 19f);
            // Rich text is off so that player names are shown just as they are typed.
            label.richText = false;
            outline = new TextOutline(label, false, 1f, 1f);
        }

        internal void Show(Color color, float x, string text, float alpha)
        {
            if (!rect.gameObject.activeSelf) rect.gameObject.SetActive(true);
            rect.anchoredPosition = new Vector2(x, -36f);
            icon.color = color;
            fade.alpha = alpha;
            if (text != shown)
            {
                label.text = shown = text;
                // The width is clamped to 40..110, the marker's own width, so overlap checks never
                // see a name wider than it can draw.
                LabelWidth = Mathf.Clamp(label.GetPreferredValues(text).x + 4f, 40f, 110f);
            }
        }

        internal void ShowLabel(bool show)
        {
            label.enabled = show;
            outline.Sync();
        }

        internal void Hide()
        {
            if (rect.gameObject.activeSelf) rect.gameObject.SetActive(false);
        }
    }
}
