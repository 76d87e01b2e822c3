/*
 * Draws three centre-screen HUD elements: a queued major banner for deaths, biome discoveries, new
 * days and gained powers, a short system line, and a skill milestone card. Tick must run every
 * frame. It scales the panels to fit the screen and places the skill card. It then polls the
 * native biome message and the player's day and power to enqueue banners, shows one banner at a
 * time, and derives each panel's alpha from its start time. While a native biome message is seen,
 * its CanvasGroup is kept at zero alpha, and that alpha is restored when the message changes or on
 * Dispose.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Ironbound.UI;
using Ironbound.UI.Windows;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Ironbound.HUD {
internal sealed class CentreMessages : IDisposable {
    /// <summary>
    /// PollDiscovery compares this private MessageHud field each tick, so a new instance signals a
    /// new discovery.
    /// </summary>
    private static readonly AccessTools.FieldRef<MessageHud, GameObject> NativeBiome =
        AccessTools.FieldRefAccess<MessageHud, GameObject>("m_biomeMsgInstance");
    /// <summary>
    /// Last hit on the local player, used only to name the killer in the death banner.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
        AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
    /// <summary>
    /// Matches opening and closing color tags, for example "&lt;color=yellow&gt;" and
    /// "&lt;/color&gt;", so the system line shows only the colour chosen in System.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Colors =
        new System.Text.RegularExpressions.Regex("</?color(?:=[^>]*)?>",
            global::System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Death switches the caption font and the caption, title, diamond and rule colours when the
    /// banner is shown.
    /// </summary>
    private sealed class Banner { internal string Caption = "", Title = "", Detail = ""; internal bool Death; }
    private readonly Theme theme;
    private readonly RectTransform root, major, minor, skill;
    private readonly CanvasGroup majorFade, minorFade, skillFade;
    private readonly TextMeshProUGUI caption, title, detail, shortText, skillName, skillDetail, skillLevel;
    private readonly Image diamond, leftRule, rightRule;
    private readonly List<TextOutline> outlines = new List<TextOutline>();
    /// <summary>
    /// Queue caps this at eight waiting banners by dropping the oldest.
    /// </summary>
    private readonly Queue<Banner> pending = new Queue<Banner>();
    /// <summary>
    /// Scratch corner buffer shared by the minimap placement and the recipe-corner lookup on every
    /// tick.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];
    private Banner current;
    /// <summary>
    /// Starting at -10 puts both timers past their fade windows, so the system line and skill card
    /// begin invisible.
    /// </summary>
    private float born, shortBorn = -10f, skillBorn = -10f;
    /// <summary>
    /// Last native biome instance seen, the group hiding it, that group's original alpha, and
    /// whether the group was added here and must be destroyed.
    /// </summary>
    private GameObject nativeBiome;
    private CanvasGroup biomeMask;
    private float biomeAlpha;
    private bool ownedMask;
    /// <summary>
    /// Player, power name and day from the previous poll; a banner fires only when these differ for
    /// the same player.
    /// </summary>
    private Player observed;
    private string power = "";
    private int day;

    internal CentreMessages(Theme theme, Transform parent) {
        this.theme = theme;
        root = Ugui.Stretch<RectTransform>(Ugui.Node(parent, "Ironbound Centre Messages"), 0, 0, 0, 0);
        root.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;

        major = Ugui.Node(root, "Major message");
        major.anchorMin = major.anchorMax = new Vector2(0.5f, 0.62f);
        major.pivot = new Vector2(0.5f, 0.5f);
        major.sizeDelta = new Vector2(760f, 180f);
        majorFade = major.gameObject.AddComponent<CanvasGroup>();
        majorFade.alpha = 0;
        // The rules and diamond are symmetric about the panel centre x=380: the diamond spans
        // 374–386, and each rule ends or starts 50 units from it (324 and 436).
        leftRule = Ugui.At<Image>(Ugui.Image(major, "Left rule", theme.White, Palette.Gold, false), 252f, 12f, 72f, 1f);
        rightRule = Ugui.At<Image>(Ugui.Image(major, "Right rule", theme.White, Palette.Gold, false), 436f, 12f, 72f, 1f);
        diamond = Ugui.At<Image>(Ugui.Image(major, "Diamond", theme.Diamond, Palette.Gold, false), 374f, 6f, 12f, 12f);
        caption = Ugui.At<TextMeshProUGUI>(Ugui.Text(major, "Caption", "", theme.Strong, 12f, Palette.Bone,
            TextAlignmentOptions.Center, 3f, false), 80f, 28f, 600f, 28f);
        title = Ugui.At<TextMeshProUGUI>(Ugui.Text(major, "Title", "", theme.Heading, 48f, Palette.Bone,
            TextAlignmentOptions.Center, 0f, false), 16f, 57f, 728f, 68f);
        title.enableAutoSizing = true;
        title.fontSizeMin = 25f;
        title.fontSizeMax = 48f;
        detail = Ugui.At<TextMeshProUGUI>(Ugui.Text(major, "Detail", "", theme.Strong, 14f, Palette.Bone,
            TextAlignmentOptions.Top, 0f, true), 70f, 137f, 620f, 42f);
        detail.enableAutoSizing = true;
        detail.fontSizeMin = 11f;
        detail.fontSizeMax = 14f;

        minor = Ugui.Node(root, "System line");
        minor.anchorMin = minor.anchorMax = new Vector2(0.5f, 0.32f);
        minor.pivot = new Vector2(0.5f, 0.5f);
        minor.sizeDelta = new Vector2(780f, 64f);
        minorFade = minor.gameObject.AddComponent<CanvasGroup>();
        minorFade.alpha = 0;
        shortText = Ugui.Stretch<TextMeshProUGUI>(Ugui.Text(minor, "Message", "", theme.Strong, 21f,
            Palette.Bone, TextAlignmentOptions.Center, 0, true), 0, 0, 0, 0);
        shortText.enableAutoSizing = true;
        shortText.fontSizeMin = 14f;
        shortText.fontSizeMax = 21f;
        // Only the banner and system-line texts get outlines, and Tick re-syncs them every frame.
        foreach (TextMeshProUGUI text in new[] { caption, title, detail, shortText })
            outlines.Add(new TextOutline(text, true, 1f, 1f));

        skill = Ugui.Node(root, "Skill milestone");
        // This is only an initial anchor; Tick repositions the card beside the minimap or under
        // the recipe panel.
        skill.anchorMin = skill.anchorMax = new Vector2(1f, 1f);
        skill.pivot = new Vector2(1f, 1f);
        skill.sizeDelta = new Vector2(400f, 78f);
        skillFade = skill.gameObject.AddComponent<CanvasGroup>();
        skillFade.alpha = 0;
        Ugui.Stretch<Image>(Ugui.Image(skill, "Surface", theme.PackSurface, Palette.Hex(0x0C0F11, 0.96f), false), 0, 0, 0, 0);
        Ugui.Stretch<Image>(Ugui.Image(skill, "Outline", theme.PackEdge, InventoryCategories.Gold, false), 0, 0, 0, 0);
        Ugui.At<Image>(Ugui.Image(skill, "Level ring", theme.HudRing, InventoryCategories.Gold, false), 14f, 13f, 52f, 52f);
        skillLevel = Ugui.At<TextMeshProUGUI>(Ugui.Text(skill, "Level", "", theme.Numbers,
            23f, Palette.Bone, TextAlignmentOptions.Center, 0, false), 14f, 13f, 52f, 52f);
        Ugui.At<TextMeshProUGUI>(Ugui.Text(skill, "Caption", "MILESTONE", theme.Strong,
            10f, InventoryCategories.Gold, TextAlignmentOptions.MidlineLeft, 2f, false),
            80f, 8f, 300f, 16f);
        skillName = Ugui.At<TextMeshProUGUI>(Ugui.Text(skill, "Skill", "", theme.Heading, 19f,
            Palette.Bone, TextAlignmentOptions.MidlineLeft, 0, false), 80f, 26f, 300f, 25f);
        skillName.enableAutoSizing = true;
        skillName.fontSizeMin = 12f;
        skillName.fontSizeMax = 19f;
        skillDetail = Ugui.At<TextMeshProUGUI>(Ugui.Text(skill, "Effect", "", theme.Body, 11.5f,
            Palette.Muted, TextAlignmentOptions.MidlineLeft, 0, true), 80f, 52f, 300f, 22f);
        skillDetail.enableAutoSizing = true;
        skillDetail.fontSizeMin = 9f;
        skillDetail.fontSizeMax = 11.5f;
    }

    /// <summary>
    /// Message kinds are found by substring tests on the raw, unlocalized key. A death message
    /// empties the queue and drops the current banner, so the death banner appears on the next
    /// Tick. Any other message replaces the system line and restarts its 2.5 s timer.
    /// </summary>
    internal void System(string raw, bool failure = false) {
        if (raw.Contains("$msg_youdied")) {
            Character killer = Player.m_localPlayer ? LastHit(Player.m_localPlayer)?.GetAttacker() : null;
            string slayer = killer ? "Slain by " + Localization.instance.Localize(killer.GetHoverName()) : "";
            pending.Clear();
            current = null;
            Queue("", Localization.instance.Localize(raw), slayer, true);
        } else {
            shortText.text = Colors.Replace(Localization.instance.Localize(raw), "");
            // For example, a raw "$msg_noroom" gets the red tone, "$msg_nobuildzone" gets amber,
            // and anything unmatched gets the neutral bone colour; failure forces red.
            shortText.color = failure || raw.Contains("nostamina") || raw.Contains("noeitr") ||
                              raw.Contains("noroom") || raw.Contains("inventoryfull")
                ? Palette.Hex(0xF7A99F)
                : raw.Contains("blocked") || raw.Contains("cant") || raw.Contains("cannot") ||
                  raw.Contains("missing") || raw.Contains("nobuildzone") || raw.Contains("privatezone") ||
                  raw.Contains("needspace") || raw.Contains("invalidplacement") || raw.Contains("wrongbiome") ||
                  raw.Contains("enemiesnearby") || raw.Contains("needcultivated") || raw.Contains("needdirt") ||
                  raw.Contains("powernotready")
                    ? Palette.Hex(0xF6C77A) : Palette.Hex(0xECE5D6);
            shortBorn = Time.unscaledTime;
        }
    }

    /// <summary>
    /// When eight banners are already waiting, the oldest is removed before the new one is added.
    /// </summary>
    private void Queue(string label, string name, string description, bool death = false) {
        if (pending.Count >= 8) pending.Dequeue();
        pending.Enqueue(new Banner { Caption = label, Title = name, Detail = description, Death = death });
    }

    /// <summary>
    /// Enqueues fixed sample banners; any kind other than the four listed adds nothing.
    /// </summary>
    internal void Preview(string kind) {
        if (kind == "death") Queue("", "You died", "Slain by The Elder", true);
        else if (kind == "discovery") Queue("DISCOVERED", "Black Forest", "DAY 47");
        else if (kind == "power") Queue("FORSAKEN POWER GAINED", "Eikthyr", "Press " +
            Localization.instance.Localize(ZInput.instance != null ? ZInput.instance.GetBoundKeyString("GP", true) : "F") + " to use this power");
        else if (kind == "day") Queue("NEW DAY", "Day 47", "");
    }

    /// <summary>
    /// Hides everything at once but leaves any hidden native biome message masked.
    /// </summary>
    internal void Clear() {
        pending.Clear();
        current = null;
        shortBorn = skillBorn = -10f;
        majorFade.alpha = minorFade.alpha = skillFade.alpha = 0;
    }

    /// <summary>
    /// Restarts the skill card's timer, so it fades in again over 0.4 s even if already showing.
    /// </summary>
    internal void Skill(string name, int level, string description) {
        skillName.text = name + " · LEVEL " + level;
        skillLevel.text = level.ToString();
        skillDetail.text = description;
        skillBorn = Time.unscaledTime;
    }

    /// <summary>
    /// Each panel's scale is limited so it fits the root width minus a 32-unit margin. For example,
    /// with a root 600 wide, cap is 568 and the major banner scale becomes min(scale, 0.747).
    /// Max(1, …) keeps the cap positive when the root has no width.
    /// </summary>
    internal void Tick(float scale, RectTransform recipe) {
        float now = Time.unscaledTime;
        root.gameObject.SetActive(!Hud.IsUserHidden());
        float cap = Mathf.Max(1f, root.rect.width - 32f);
        major.localScale = Vector3.one * Mathf.Min(scale, cap / 760f);
        minor.localScale = Vector3.one * Mathf.Min(scale, cap / 780f);
        skill.localScale = Vector3.one * Mathf.Min(scale, cap / 400f);
        NotificationPlacement.BesideMinimap(skill, root, corners);
        // GetWorldCorners puts the bottom-right corner at index 3. Because the card's pivot is
        // top-right, the card sits 8 units below the recipe panel's bottom-right corner,
        // overriding the minimap placement.
        if (recipe && recipe.gameObject.activeInHierarchy) {
            recipe.GetWorldCorners(corners);
            skill.position = corners[3] - root.TransformVector(new Vector3(0f, 8f, 0f));
            Utils.ClampUIToScreen(skill);
        }

        // Polling before the dequeue lets a banner queued this tick show in the same tick.
        PollDiscovery();
        PollProgression();
        // Only one banner is shown at a time; the next waits until current is cleared.
        if (current == null && pending.Count > 0) {
            current = pending.Dequeue();
            born = now;
            caption.text = current.Caption;
            caption.font = current.Death ? theme.Runic : theme.Strong;
            caption.color = current.Death ? Palette.Hex(0xF09A5A) : Palette.Bone;
            title.text = current.Title;
            // Death, discovery and new-day titles use the neutral tone; the remaining banners,
            // such as gained powers, use the gold tone.
            title.color = current.Death || current.Caption == "DISCOVERED" || current.Caption == "NEW DAY"
                ? Palette.Hex(0xECE5D6) : Palette.Hex(0xF2D597);
            detail.text = current.Detail;
            diamond.color = current.Death ? Palette.Hex(0xD64A3E) : InventoryCategories.Gold;
            leftRule.color = rightRule.color = current.Death ? Palette.Hex(0xB65D4F) : InventoryCategories.Gold;
        }
        majorFade.alpha = current == null ? 0 : Fade(now - born);
        // At 4.2 s, Fade has already returned zero, so clearing here lets the next queued banner
        // start on the following tick.
        if (current != null && now - born >= 4.2f) current = null;
        // Fully visible until 2.2 s, then fades out linearly to zero at 2.5 s with no fade-in; at
        // age 2.35 the alpha is 0.5.
        minorFade.alpha = Mathf.Clamp01((2.5f - (now - shortBorn)) / 0.3f);
        skillFade.alpha = Fade(now - skillBorn);
        foreach (TextOutline outline in outlines) outline.Sync();
    }

    /// <summary>
    /// Fades in over 0.4 s, holds, then fades out over the last 0.8 s before 4.2 s. Age 0.2 gives
    /// 0.5, age 2 gives 1, and age 3.8 gives 0.5.
    /// </summary>
    private static float Fade(float age) {
        return Mathf.Clamp01(age / 0.4f) * Mathf.Clamp01((4.2f - age) / 0.8f);
    }

    /// <summary>
    /// The first poll for a new player only records state, so spawning or switching players raises
    /// no banners. Polls are skipped while teleporting or dead, so a change made then is reported
    /// on the next normal poll.
    /// </summary>
    private void PollProgression() {
        Player player = Player.m_localPlayer;
        if (!player || !EnvMan.instance || player.IsTeleporting() || player.IsDead()) return;
        string currentPower = player.GetGuardianPowerName() ?? "";
        int currentDay = EnvMan.instance.GetDay();
        if (observed == player) {
            // Only forward day changes are announced; the day going back just updates the stored
            // value.
            if (day != currentDay && currentDay > day)
                Queue("NEW DAY", "Day " + currentDay, "");
            if (power != currentPower && currentPower.Length > 0 && !player.IsTeleporting() && !player.IsDead()) {
                player.GetGuardianPowerHUD(out StatusEffect effect, out _);
                if (effect) {
                    string key = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("GP", true) : "F";
                    // An empty key string yields a prompt to bind the power instead of a key hint.
                    string hint = string.IsNullOrEmpty(key) ? "Bind Forsaken power in controls"
                        : "Press " + Localization.instance.Localize(key) + " to use this power";
                    Queue("FORSAKEN POWER GAINED", Localization.instance.Localize(effect.m_name), hint);
                }
            }
        }
        observed = player;
        power = currentPower;
        day = currentDay;
    }

    /// <summary>
    /// While the same native instance persists, the mask's alpha is set to zero again every tick. A
    /// changed instance first restores the previous mask, then hides the new one and queues a
    /// discovery banner built from its Title text.
    /// </summary>
    private void PollDiscovery() {
        GameObject native = MessageHud.instance ? NativeBiome(MessageHud.instance) : null;
        if (native == nativeBiome) {
            if (biomeMask) biomeMask.alpha = 0;
            return;
        }
        RestoreDiscovery();
        nativeBiome = native;
        if (!native) return;
        Transform text = Utils.FindChild(native.transform, "Title", Utils.IterativeSearchType.DepthFirst);
        if (!text || !text.TryGetComponent(out TMP_Text source)) return;
        // A CanvasGroup is added only when the native message has none; ownedMask records that it
        // must be destroyed later.
        ownedMask = !native.TryGetComponent<CanvasGroup>(out var group);
        if (ownedMask) group = native.AddComponent<CanvasGroup>();
        biomeMask = group;
        biomeAlpha = group.alpha;
        group.alpha = 0;
        Queue("DISCOVERED", source.text, EnvMan.instance ? "DAY " + EnvMan.instance.GetDay() : "");
    }

    /// <summary>
    /// Puts back the recorded alpha, and removes the group immediately only if it was added here.
    /// </summary>
    private void RestoreDiscovery() {
        if (biomeMask) {
            biomeMask.alpha = biomeAlpha;
            if (ownedMask) UnityEngine.Object.DestroyImmediate(biomeMask);
        }
        biomeMask = null;
        nativeBiome = null;
    }

    /// <summary>
    /// The native biome message is restored before teardown. Destroy is deferred, so
    /// SetActive(false) hides the HUD right away.
    /// </summary>
    public void Dispose() {
        RestoreDiscovery();
        if (root) { root.gameObject.SetActive(false); UnityEngine.Object.Destroy(root.gameObject); }
        pending.Clear();
    }
}
}
