/*
 * Builds and drives a uGUI character panel: a portrait, the player's name, armor and carry-weight
 * figures, and a roster of up to three other players with distance and health. The constructor
 * creates every element once under the given parent and registers a text outline for each label.
 * Tick is meant to run every frame: it applies layout, scale, portrait and roster position each
 * call, but rewrites the text at most every half second of unscaled time. In preview mode fixed
 * sample figures are shown and the roster stays hidden. Dispose releases the portrait and destroys
 * the root object.
 */
using System;
using System.Collections.Generic;
using Ironbound.Configuration;
using Ironbound.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD;

internal sealed class CharacterHud : IDisposable
{
    internal const float PortraitSize = 92f, FoodSize = 46f;
    const float StatsLeft = 12f;
    readonly InterfaceSettings settings;
    readonly RectTransform root;
    readonly RectTransform roster;
    readonly TextMeshProUGUI name;
    readonly TextMeshProUGUI partyTitle;
    readonly TextMeshProUGUI armor;
    readonly TextMeshProUGUI weight;
    readonly Image weightIcon;
    /// <summary>
    /// Unscaled time at which Refresh next runs; its starting value of zero makes the first Tick
    /// refresh at once.
    /// </summary>
    float refresh;
    readonly CharacterPortrait portrait;
    readonly List<TextOutline> outlines = new();
    /// <summary>
    /// These three arrays run parallel to rows, so index i of names, distances and health belongs
    /// to rows[i].
    /// </summary>
    readonly TextMeshProUGUI[] names = new TextMeshProUGUI[3];
    readonly TextMeshProUGUI[] distances = new TextMeshProUGUI[3];
    readonly Image[] health = new Image[3];
    readonly GameObject[] rows = new GameObject[3];

    internal CharacterHud(InterfaceSettings settings, Theme theme, Transform parent)
    {
        this.settings = settings;
        root = Ugui.Node(parent, "Ironbound Character");
        root.sizeDelta = new(310f, 436f);
        // The silhouette is two units larger and offset by -1, so it shows as a one-unit border
        // behind the portrait disc.
        Ugui.At(Ugui.Image(root, "Portrait silhouette", theme.Disc, Palette.Hex(0x080C0D)), -1f, -1f, PortraitSize + 2f, PortraitSize + 2f);
        Ugui.At(Ugui.Image(root, "Portrait", theme.Disc, Palette.Hex(0x182321)), 0f, 0f, PortraitSize, PortraitSize);
        Ugui.At(Ugui.Image(root, "Portrait Rim", theme.HudPortraitRing, Color.white), 0f, 0f, PortraitSize, PortraitSize);
        var rune = Ugui.At(Ugui.Text(root, "Rune", "ᚱ", theme.Runic, 38f, Palette.Gold, TextAlignmentOptions.Center), 27f, 24f, 38f, FoodSize);
        portrait = new(theme, root, rune);
        outlines.Add(new(rune));
        name = Ugui.At(Ugui.Text(root, "Name", "", theme.Heading, 26f, Palette.Bone, TextAlignmentOptions.MidlineLeft), 110f, -5f, 205f, 43f);
        // With rich text off, a name containing tags is shown literally.
        name.richText = false;
        name.overflowMode = TextOverflowModes.Overflow;
        name.enableAutoSizing = true;
        name.fontSizeMin = 16f;
        name.fontSizeMax = 26f;
        Ugui.At(Ugui.Image(root, "Armor icon", theme.InventoryShield, Palette.Gold), StatsLeft, 99f, 14f, 14f);
        armor = Ugui.At(Ugui.Text(root, "Armor", "", theme.Numbers, 14f, Palette.Bone, TextAlignmentOptions.MidlineLeft), 34f, 95f, 64f, 22f);
        weightIcon = Ugui.At(Ugui.Image(root, "Carry weight icon", theme.GlyphWeight, Palette.Gold), StatsLeft, 121f, 14f, 14f);
        weight = Ugui.At(Ugui.Text(root, "Carry weight", "", theme.Numbers, 13f, Palette.Bone, TextAlignmentOptions.MidlineLeft), 34f, 117f, 112f, 22f);
        weight.overflowMode = TextOverflowModes.Overflow;
        roster = Ugui.At(Ugui.Node(root, "Visible players"), 0f, 240f, 270f, 145f);
        partyTitle = Ugui.At(Ugui.Text(roster, "Heading", "PARTY", theme.Strong, 11f, Palette.Bone, TextAlignmentOptions.MidlineLeft, 3f), 0f, 0f, 270f, 18f);
        for (var i = 0; i < rows.Length; i++)
        {
            // Rows step by 52: they start at 26, 78 and 130, each 44 tall, so the gap between rows
            // is 8.
            var row = Ugui.At(Ugui.Node(roster, "Player"), 0f, 26 + i * 52f, 270f, 44f);
            rows[i] = row.gameObject;
            Ugui.At(Ugui.Image(row, "Badge", theme.HudTile, Palette.Hex(0x182321)), 0f, 0f, 42f, 42f);
            Ugui.At(Ugui.Image(row, "Badge Rim", theme.HudTileEdge, Palette.Moss), 0f, 0f, 42f, 42f);
            Ugui.At(Ugui.Text(row, "Rune", "ᚱ", theme.Runic, 22f, Palette.Bone, TextAlignmentOptions.Center), 9f, 6f, 24f, 30f);
            names[i] = Ugui.At(Ugui.Text(row, "Name", "", theme.Heading, 14f, Palette.Bone, TextAlignmentOptions.MidlineLeft), 54f, 4f, 130f, 24f);
            names[i].richText = false;
            names[i].overflowMode = TextOverflowModes.Truncate;
            distances[i] = Ugui.At(Ugui.Text(row, "Distance", "", theme.Numbers, StatsLeft, Palette.Muted, TextAlignmentOptions.MidlineRight), 185f, 4f, 55f, 24f);
            outlines.Add(new(names[i])); outlines.Add(new(distances[i]));
            health[i] = Ugui.At(Ugui.Image(row, "Health", theme.White, Palette.Health), 54f, 30f, 186f, 4f);
            // A horizontal fill lets fillAmount, from 0 to 1, set how much of the bar's width is
            // drawn.
            health[i].type = Image.Type.Filled;
            health[i].fillMethod = Image.FillMethod.Horizontal;
        }
        outlines.Add(new(name)); outlines.Add(new(armor)); outlines.Add(new(weight)); outlines.Add(new(partyTitle));
    }

    internal void SetVisible(bool visible) => root.gameObject.SetActive(visible);

    internal void Tick(bool preview, float statusHeight)
    {
        settings.Character.Apply(root);
        root.localScale = Vector3.one * settings.HudScale.Value;
        portrait.Tick(preview ? null : Player.m_localPlayer, settings.CharacterPortrait.Value, settings.PortraitHelmet.Value);
        // The roster sits below the status area but never above 156. A statusHeight of 80 gives
        // max(156, 136) = 156, while 150 gives 206.
        var top = Mathf.Max(156f, 56f + statusHeight);
        roster.anchoredPosition = new(0f, -top);
        if (Time.unscaledTime >= refresh)
        {
            refresh = Time.unscaledTime + 0.5f;
            Refresh(preview);
        }
        foreach (var outline in outlines) outline.Sync();
    }

    void Refresh(bool preview)
    {
        var player = Player.m_localPlayer;
        // Shows 93 in preview, otherwise the rounded body armor, or 0 when there is no local
        // player.
        armor.text = (preview ? 93 : player ? Mathf.RoundToInt(player.GetBodyArmor()) : 0).ToString();
        var carried = preview ? 67f : player ? player.GetInventory().GetTotalWeight() : 0f;
        var max = preview ? 450f : player ? player.GetMaxCarryWeight() : 0f;
        // Requiring a positive max means the 0 / 0 shown without a player is never flagged as
        // overloaded.
        var overloaded = max > 0f && carried > max;
        // Rich text stays on for this label, so the max is drawn smaller. For example, 67.2
        // carried of 450 reads "68 / 450".
        weight.text = Mathf.CeilToInt(carried) + " <size=85%>/ " + Mathf.CeilToInt(max) + "</size>";
        weight.color = overloaded ? Palette.Alert : Palette.Bone;
        weightIcon.color = overloaded ? Palette.Alert : Palette.Gold;
        var playerName = preview ? "Ragnhild" : player ? player.GetPlayerName() : "";
        // Falls back to the profile name when the player name is blank or "...".
        if (!preview && (string.IsNullOrWhiteSpace(playerName) || playerName == "..."))
            if (Game.instance) playerName = Game.instance.GetPlayerProfile().GetName();
        name.text = playerName.ToUpperInvariant();
        var players = 0;
        if (!preview && settings.Party.Value && player && ZNet.instance)
            foreach (var info in ZNet.instance.GetPlayerList())
            {
                // Skips entries with no public position, no character, or the local player's own
                // character.
                if (!info.m_publicPosition || info.m_characterID.IsNone() || info.m_characterID == player.GetZDOID()) continue;
                // This check fills at most three slots, then stops.
                if (players == rows.Length) break;
                names[players].text = info.m_name;
                var distance = Vector3.Distance(player.transform.position, info.m_position);
                // For example, 1234 becomes "1.2km" and 456.6 becomes "457m".
                distances[players].text = distance >= 1000 ? (distance / 1000).ToString("0.0") + "km" : Mathf.RoundToInt(distance) + "m";
                health[players].enabled = false;
                // The health bar appears only when a loaded player matches this character. Its max
                // health is floored at 1 so the division cannot be by zero.
                foreach (var other in Player.GetAllPlayers())
                    if (other && other.GetZDOID() == info.m_characterID) { health[players].enabled = true;
                        health[players].fillAmount = Mathf.Clamp01(other.GetHealth() / Mathf.Max(1f, other.GetMaxHealth())); break; }
                players++;
            }
        partyTitle.text = "PARTY  ·  " + players;
        // Hides the whole roster when nobody is listed, then hides any row past the count.
        roster.gameObject.SetActive(players > 0);
        for (var i = 0; i < rows.Length; i++) rows[i].SetActive(i < players);
    }

    public void Dispose()
    {
        portrait.Dispose();
        // The check covers a root that Unity has already destroyed, for example along with its
        // parent.
        if (root) UnityEngine.Object.Destroy(root.gameObject);
    }
}
