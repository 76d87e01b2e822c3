/*
 * Binds the nearby-chest settings in the QualityOfLife.NearbyChests section: an on/off switch, a
 * server range, a personal range and the search shortcut. EffectiveRange combines the two ranges
 * through RangeLimit.
 */
using BepInEx.Configuration;
using Ironbound.Configuration;
using UnityEngine;
using static Ironbound.Plugin;

namespace Ironbound.Features.NearbyStorage;
sealed class StorageSettings
{
  internal readonly ConfigEntry<bool> Enabled;
  internal readonly ConfigEntry<float> Range, PersonalRange;
  internal readonly ConfigEntry<KeyboardShortcut> ChestSearchKey;

  // One routing policy: the player's personal range, never wider than the server's.
  internal float EffectiveRange => RangeLimit.Effective(PersonalRange, Range);

  internal StorageSettings(ConfigFile config)
  {
    ChestSearchKey = config.Bind("QualityOfLife.NearbyChests", "Shortcut",
      new KeyboardShortcut(KeyCode.F, KeyCode.LeftControl), "Open item search. Ctrl+F by default.");
    Enabled = config.Bind("QualityOfLife.NearbyChests", "Enabled", true,
      "Use nearby player-built chests for crafting, building, station supplies, Quick Stack and item search. " +
      "One switch controls all chest actions. Defined and locked by the server.");
    // Range is limited to 1–500 m and defaults to 100.
    Range = config.Bind("QualityOfLife.NearbyChests", "Range", 100f,
      new ConfigDescription("Shared maximum radius in metres for crafting, building, station supplies, Quick Stack and search. " +
      "Only loaded, accessible player-built chests are available. Defined and locked by the server; " +
      "chest owners enforce this maximum for network requests.",
      new AcceptableValueRange<float>(1f, 500f)));
    // Must be bound after Range, because its RangeLimit takes that entry. With the default of 500,
    // the effective radius comes from the server's range.
    PersonalRange = config.Bind("QualityOfLife.NearbyChests", "PersonalRange", 500f,
      new ConfigDescription("Your shared radius in metres for all nearby chest actions, limited to the server maximum. " +
      "Your preference is retained when changing servers.",
      new AcceptableValueRange<float>(1f, 500f), new RangeLimit(Range)));
  }
}
