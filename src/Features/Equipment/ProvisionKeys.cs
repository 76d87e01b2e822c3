/*
 * Lets configured shortcuts use the item sitting in each provision slot, and blocks hotbar use
 * while any bound shortcut is held. Update polls the shortcuts, and Label turns a shortcut into
 * display text.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace Ironbound.Features.Equipment;

internal static class ProvisionKeys
{
    /// <summary>
    /// Bound once to Player's non-public TakeInput method; Update acts only when it returns true.
    /// </summary>
    private static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    internal static ConfigEntry<KeyboardShortcut>[] Keys = Array.Empty<ConfigEntry<KeyboardShortcut>>();

    internal static void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player || !CharacterSlots.Enabled() || !TakeInput(player)) return;
        Inventory inventory = player.GetInventory();
        // Shortcut i maps to provision slot i, and shortcuts beyond CharacterSlots.Provisions are
        // ignored.
        for (int ordinal = 0; ordinal < Keys.Length && ordinal < CharacterSlots.Provisions; ordinal++)
        {
            if (!Keys[ordinal].Value.IsDown()) continue;
            var pos = CharacterSlots.ProvisionSlot(ordinal);
            var item = inventory.GetItemAt(pos.x, pos.y);
            if (item != null) player.UseItem(null, item, false);
        }
    }

    /// <summary>
    /// Unbound shortcuts, whose MainKey is None, never count as held.
    /// </summary>
    internal static bool AnyDown() => CharacterSlots.Enabled() && Keys.Any(k => k.Value.MainKey != KeyCode.None && k.Value.IsDown());

    internal static string Label(KeyboardShortcut shortcut)
    {
        if (shortcut.MainKey == KeyCode.None) return "";
        // Distinct collapses left and right modifiers that map to one name, e.g.
        // LeftShift+RightShift+A becomes SHIFT+A.
        var parts = shortcut.Modifiers.Select(Name).Distinct().ToList();
        parts.Add(Name(shortcut.MainKey));
        return string.Join("+", parts);
    }

    private static string Name(KeyCode key)
    {
        string name = key.ToString();
        if (name.StartsWith("Alpha")) return name.Substring(5);
        // e.g. Alpha5 becomes 5 and Keypad7 becomes NUM 7.
        if (name.StartsWith("Keypad")) return "NUM " + name.Substring(6).ToUpperInvariant();
        if (name.EndsWith("Alt")) return "ALT";
        if (name.EndsWith("Control")) return "CTRL";
        if (name.EndsWith("Shift")) return "SHIFT";
        return name.ToUpperInvariant();
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
internal static class ProvisionHotbarPatch
{
    /// <summary>
    /// Returning false makes Harmony skip the original, so a held provision key does not also use a
    /// hotbar item.
    /// </summary>
    private static bool Prefix() => !ProvisionKeys.AnyDown();
}
