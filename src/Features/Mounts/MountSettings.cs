/*
 * Binds the mount rules and key bindings in the QualityOfLife.Mounts section, and gives each
 * numeric entry a range. Synced lists every entry except the two keyboard shortcuts.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Ironbound.Features.Mounts;

internal sealed class MountSettings {
 private const string Section = "QualityOfLife.Mounts";

 internal readonly ConfigEntry<bool> Enabled;
 internal readonly ConfigEntry<float> CombatQuiet, Cooldown, StaminaPercent, SummonXp, BindXp,
  XpCooldown, ExpertWindup;
 internal readonly ConfigEntry<KeyboardShortcut> BindKey, WhistleKey;

 /// <summary>
 /// Builds a new array on every read, in field declaration order, without BindKey and WhistleKey.
 /// </summary>
 internal ConfigEntryBase[] Synced => new ConfigEntryBase[] {
  Enabled, CombatQuiet, Cooldown, StaminaPercent, SummonXp, BindXp, XpCooldown,
  ExpertWindup
 };

 internal MountSettings(ConfigFile config) {
  Enabled = config.Bind(Section, "Enabled", true,
   "Allow one bound saddle mount per player and outdoor whistle summons. Defined and locked by the server. Requires Ironbound on the server.");
  CombatQuiet = config.Bind(Section, "CombatQuietSeconds", 15f, new ConfigDescription(
   "Required time without attacks, damage or enemy targeting before summoning. " +
   "Applies to the player and mount. Server-controlled.", new AcceptableValueRange<float>(5f, 120f)));
  Cooldown = config.Bind(Section, "SummonCooldownSeconds", 10f, new ConfigDescription(
   "Minimum interval between successful summons. Server-controlled.",
   new AcceptableValueRange<float>(5f, 120f)));
  StaminaPercent = config.Bind(Section, "SummonStaminaPercent", 10f, new ConfigDescription(
   "Percentage of maximum stamina charged on confirmed arrival at Riding 0, falling " +
   "linearly to zero at Riding 100. Server-controlled.", new AcceptableValueRange<float>(0f, 100f)));
  SummonXp = config.Bind(Section, "SummonRidingExperience", .25f, new ConfigDescription(
   "Native Riding XP factor for a successful summon, limited by the reward cooldown. Not whole skill " +
   "levels. Server-controlled.", new AcceptableValueRange<float>(0f, 5f)));
  BindXp = config.Bind(Section, "BindingRidingExperience", .5f, new ConfigDescription(
   "Native Riding XP factor for the first bond with each animal per player in this world. " +
   "Rebinding gives no further reward. Server-controlled.", new AcceptableValueRange<float>(0f, 5f)));
  // Accepts 60 to 3600 seconds with a default of 300, well above the 5–120 range of the summon
  // cooldown.
  XpCooldown = config.Bind(Section, "SummonExperienceCooldownSeconds", 300f,
   new ConfigDescription(
    "Minimum real seconds between summon XP rewards, persisted across server restarts. Server-controlled.",
    new AcceptableValueRange<float>(60f, 3600f)));
  // The 1.2 upper bound equals the Riding 0 windup stated in the description, so the expert windup
  // can match that value but never exceed it.
  ExpertWindup = config.Bind(Section, "ExpertWhistleSeconds", .6f, new ConfigDescription(
   "Whistle windup at Riding 100; at Riding 0 it is 1.2 seconds. Server-controlled.",
   new AcceptableValueRange<float>(.2f, 1.2f)));
  // The defaults are Shift+H to bind and plain H to whistle, so the two shortcuts differ only by
  // LeftShift.
  BindKey = config.Bind(Section, "BindKey",
   new KeyboardShortcut(KeyCode.H, KeyCode.LeftShift),
   "Hold while looking at a nearby tamed saddled mount to bind it, or release your " +
   "existing bond. Shift+H by default.");
  WhistleKey = config.Bind(Section, "WhistleKey",
   new KeyboardShortcut(KeyCode.H),
   "Whistle to summon your bound mount to safe outdoor ground. H by default. No automatic mounting.");
 }
}
