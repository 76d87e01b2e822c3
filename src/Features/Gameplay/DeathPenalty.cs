/*
 * Adjusts gameplay numbers through Harmony patches: skill loss on death, power cooldown, duration
 * and tooltip, plant and honey yields, player stamina and eitr costs, boat handling, ballista
 * turrets and skill experience. The transpilers splice a static call in right after a field load
 * or method call. The loaded value is passed through a scaler, and the scaler's result takes its
 * place on the evaluation stack. Each transpiler counts its rewrites and throws when the count
 * differs from what it expects, so a changed target fails instead of being patched only in part.
 * The scalers shown treat a null GameplaySettings.Current or SailingAndTurrets.Current as a zero
 * percent modifier or a factor of 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Ironbound.Configuration;

namespace Ironbound.Features.Gameplay;

internal static class DeathPenalty {
 /// <summary>
 /// Scales the loss fraction by a percentage and clamps it into 0–1. A loss of 0.05 with +50
 /// becomes 0.05 × 1.5 = 0.075, with −100 it becomes 0, and any result above 1 is capped at 1.
 /// </summary>
 internal static float Scale(float normalLoss, int modifierPercent) =>
  Math.Max(0f, Math.Min(1f, normalLoss * (1f + modifierPercent / 100f)));
}

[HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
internal static class DeathPenaltyPatch {
 /// <summary>
 /// Turns the call to Skills.LowerAllSkills into a static call to Apply. The stack already holds
 /// the Skills instance and the loss argument, which match Apply's two parameters, so only the
 /// opcode and operand change. The opcode becomes Call because Apply is static.
 /// </summary>
 private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
  var matches = 0;
  foreach (var instruction in instructions) {
   if (instruction.Calls(AccessTools.Method(typeof(Skills), nameof(Skills.LowerAllSkills)))) {
    matches++;
    instruction.opcode = OpCodes.Call;
    instruction.operand = AccessTools.Method(typeof(DeathPenaltyPatch), nameof(Apply));
   }
   yield return instruction;
  }
  // This check runs only after the whole sequence has been enumerated, so a target with zero or
  // two such calls makes the patch fail.
  if (matches != 1)
   throw new InvalidOperationException("Skill death-penalty patch no longer matches this Valheim version.");
 }

 private static void Apply(Skills skills, float normalLoss) {
  // A missing settings object counts as a 0 percent modifier, which leaves the loss unchanged
  // apart from clamping.
  var modifier = GameplaySettings.Current?.SkillLossModifier.Value ?? 0;
  // At −100 LowerAllSkills is never called, so no skill is lowered at all.
  if (modifier == -100) return;
  skills.LowerAllSkills(DeathPenalty.Scale(normalLoss, modifier));
 }
}

[HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
internal static class PowerCooldownPatch {
 private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
  var matches = 0;
  foreach (var instruction in instructions) {
   // The field load is emitted first so the cooldown value is on the stack.
   // GameplaySettings.Cooldown is then called on it, and its return value stands in for the field
   // in the rest of the method.
   yield return instruction;
   if (instruction.LoadsField(AccessTools.Field(typeof(StatusEffect), nameof(StatusEffect.m_cooldown)))) {
    matches++;
    yield return new CodeInstruction(OpCodes.Call,
     AccessTools.Method(typeof(GameplaySettings), nameof(GameplaySettings.Cooldown)));
   }
  }
  if (matches != 1)
   throw new InvalidOperationException("Forsaken power cooldown patch no longer matches this Valheim version.");
 }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.Internal_AddStatusEffect))]
internal static class PowerDurationPatch {
 private static void Postfix(SEMan __instance, int nameHash) {
  // Runs after a status effect is added and touches only hashes listed in GameplaySettings.Powers.
  // The configured duration is multiplied by 60 before it is written as m_ttl, so a setting of 10
  // gives 600.
  if (GameplaySettings.Current == null || !GameplaySettings.Powers.Contains(nameHash)) return;
  var status = __instance.GetStatusEffect(nameHash);
  // The Unity object test skips the write when GetStatusEffect finds nothing.
  if (status) status.m_ttl = GameplaySettings.Current.PowerDuration.Value * 60f;
 }
}

[HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.GetTooltipString))]
internal static class PowerTooltipPatch {
 private static void Postfix(SE_Stats __instance, ref string __result) {
  // Effects attached to a character are skipped, so only unattached effects have their tooltip
  // rewritten.
  if (GameplaySettings.Current == null || !GameplaySettings.Powers.Contains(__instance.NameHash()) ||
   __instance.m_character) return;
  // Rebuilds the duration fragment from the stored m_ttl. If __result does not contain that exact
  // text, Replace leaves it unchanged.
  var original = "$se_ttl: <color=orange>" + __instance.m_ttl + "</color>";
  // Uses the same ×60 conversion as PowerDurationPatch, formatted by StatusEffect.GetTimeString.
  var duration = StatusEffect.GetTimeString(GameplaySettings.Current.PowerDuration.Value * 60f);
  __result = __result.Replace(original, "$se_ttl: <color=orange>" + duration + "</color>");
 }
}

[HarmonyPatch(typeof(Pickable), nameof(Pickable.Drop))]
internal static class PlantYieldPatch {
 private static void Prefix(Pickable __instance, UnityEngine.GameObject prefab, ref int stack) {
  // Only the pickable's own item prefab is rescaled, and only when GameplaySettings.IsPlant
  // accepts the pickable. Because the prefix changes the ref stack before Drop runs, Drop uses the
  // new amount. Other drops keep their stack.
  if (prefab == __instance.m_itemPrefab && GameplaySettings.IsPlant(__instance))
   stack = GameplaySettings.Harvest(stack);
 }
}

[HarmonyPatch(typeof(Beehive), "RPC_Extract")]
internal static class HoneyYieldPatch {
 private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
  // Selects the ScaleDrops overload that takes an item and a count. Its int result is then fed to
  // GameplaySettings.Harvest, so the honey count is adjusted after the drop scaling.
  var scale = AccessTools.Method(typeof(Game), nameof(Game.ScaleDrops), new Type[] {
   typeof(ItemDrop.ItemData), typeof(int)
  });
  var matches = 0;
  foreach (var instruction in instructions) {
   yield return instruction;
   if (instruction.Calls(scale)) {
    matches++;
    yield return new CodeInstruction(OpCodes.Call,
     AccessTools.Method(typeof(GameplaySettings), nameof(GameplaySettings.Harvest)));
   }
  }
  if (matches != 1)
   throw new InvalidOperationException("Honey yield patch no longer matches this Valheim version.");
 }
}

internal static class ResourceCosts {
 /// <summary>
 /// Each helper multiplies a cost by 1 plus its configured percentage over 100. A run drain of 10
 /// with RunCost 25 becomes 12.5, and with −50 it becomes 5. A missing settings object leaves the
 /// cost unchanged.
 /// </summary>
 internal static float Run(float cost) => cost * (1 + (GameplaySettings.Current?.RunCost.Value ?? 0) / 100f);
 internal static float Jump(float cost) => cost * (1 + (GameplaySettings.Current?.JumpCost.Value ?? 0) / 100f);
 internal static float Attack(float cost) => cost * (1 + (GameplaySettings.Current?.AttackCost.Value ?? 0) / 100f);
 internal static float Eitr(float cost) => cost * (1 + (GameplaySettings.Current?.EitrCost.Value ?? 0) / 100f);
}

[HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
internal static class AttackStaminaCostPatch {
 /// <summary>
 /// Only players are affected, so other characters keep the unmodified stamina cost. ___m_character
 /// is the Attack instance's private m_character field, injected by Harmony.
 /// </summary>
 private static void Postfix(Character ___m_character, ref float __result) {
  if (___m_character is Player) __result = ResourceCosts.Attack(__result);
 }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), new Type[] { typeof(Character), typeof(ItemDrop.ItemData) })]
internal static class AttackEitrCostPatch {
 // Patches the overload that takes a Character and an item. The character argument, not a field,
 // decides whether the player modifier applies.
 private static void Postfix(Character character, ref float __result) {
  if (character is Player) __result = ResourceCosts.Eitr(__result);
 }
}

[HarmonyPatch]
internal static class PlayerResourceCostPatch {
 private static readonly string[] Methods = {
  nameof(Player.CheckRun), nameof(Player.OnJump), nameof(Player.UpdateAttackBowDraw),
  nameof(Player.UpdateWeaponLoading), nameof(Player.QueueReloadAction)
 };

 /// <summary>
 /// Resolves each listed name on Player, so one transpiler serves all five methods.
 /// </summary>
 private static IEnumerable<System.Reflection.MethodBase> TargetMethods() => Methods.Select(name =>
  AccessTools.Method(typeof(Player), name));

 private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
  System.Reflection.MethodBase __originalMethod) {
  // Expected rewrite counts: three in OnJump, two in UpdateAttackBowDraw and QueueReloadAction,
  // and one in CheckRun and UpdateWeaponLoading. Any other count aborts the patch for that method.
  var expected = __originalMethod.Name == nameof(Player.OnJump) ? 3 :
   __originalMethod.Name == nameof(Player.UpdateAttackBowDraw) ||
    __originalMethod.Name == nameof(Player.QueueReloadAction) ? 2 : 1;
  var matches = 0;
  foreach (var instruction in instructions) {
   yield return instruction;
   string replacement = null;
   // Run and jump fields are rewritten only inside their own method. The Attack reload stamina and
   // eitr fields are rewritten in whichever listed method loads them. Only Ldfld loads are
   // considered.
   if (instruction.opcode == OpCodes.Ldfld) {
    var field = instruction.operand as System.Reflection.FieldInfo;
    if (field != null) {
     if (__originalMethod.Name == nameof(Player.CheckRun) &&
      field.Name == nameof(Player.m_runStaminaDrain)) replacement = nameof(ResourceCosts.Run);
     if (__originalMethod.Name == nameof(Player.OnJump) &&
      field.Name == nameof(Player.m_jumpStaminaUsage)) replacement = nameof(ResourceCosts.Jump);
     if (field.DeclaringType == typeof(Attack) &&
      field.Name == nameof(Attack.m_reloadStaminaDrain)) replacement = nameof(ResourceCosts.Attack);
     if (field.DeclaringType == typeof(Attack) &&
      field.Name == nameof(Attack.m_reloadEitrDrain)) replacement = nameof(ResourceCosts.Eitr);
    }
   }
   // In UpdateAttackBowDraw the draw drains come from method calls rather than fields, so the call
   // results are rescaled, matched by method name: stamina through Attack and eitr through Eitr.
   if (__originalMethod.Name == nameof(Player.UpdateAttackBowDraw) &&
    instruction.operand is System.Reflection.MethodInfo method &&
    (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)) {
    if (method.Name == nameof(Attack.GetDrawStaminaDrain)) replacement = nameof(ResourceCosts.Attack);
    if (method.Name == nameof(Attack.GetDrawEitrDrain)) replacement = nameof(ResourceCosts.Eitr);
   }
   // The original instruction has already been emitted, so the added static call consumes the
   // loaded cost and leaves the scaled cost in its place.
   if (replacement != null) {
    matches++;
    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ResourceCosts), replacement));
   }
  }
  if (matches != expected)
   throw new InvalidOperationException("Resource cost patch no longer matches " + __originalMethod.Name);
 }
}

/// <summary>
/// Holds the sailing and ballista multipliers and two ballista toggles. A static Current instance
/// is read by the static helpers, and while Current is null each helper returns its input
/// unchanged.
/// </summary>
internal sealed class SailingAndTurrets {
 internal static SailingAndTurrets Current;

 /// <summary>
 /// Collects every entry bound here: the ten multipliers, then the two toggles.
 /// </summary>
 internal readonly System.Collections.Generic.List<ConfigEntryBase> Synced = new();
 /// <summary>
 /// Multipliers in binding order. The index constants below address this list, so the Multiplier
 /// calls must stay in the same order as the constants 0–9.
 /// </summary>
 private readonly System.Collections.Generic.List<ConfigEntry<float>> factors = new();
 internal readonly ConfigEntry<bool> IgnorePlayers, InfiniteAmmo;
 internal const int Forward = 0, Reverse = 1, Rudder = 2, Steering = 3, Impact = 4;
 internal const int FireRate = 5, TurnRate = 6, Range = 7, Velocity = 8, Spread = 9;

 internal SailingAndTurrets(ConfigFile config) {
  // Binds one float entry with a default of 1 and the given range, and adds it to both lists.
  void Multiplier(string section, string name, string description, float min, float max) {
   var value = config.Bind(section, name, 1f, new ConfigDescription(
    description + " 1 = original value.", new AcceptableValueRange<float>(min, max)));
   factors.Add(value);
   Synced.Add(value);
  }

  Multiplier("Gameplay.Sailing", "ForwardPropulsionMultiplier", "Forward sailing and rowing propulsion. 2 doubles force, not guaranteed boat speed; wind and water drag still apply.", .1f, 5f);
  Multiplier("Gameplay.Sailing", "ReversePropulsionMultiplier", "Reverse rowing propulsion.", .1f, 5f);
  Multiplier("Gameplay.Sailing", "RudderSpeedMultiplier", "How quickly steering input moves the rudder.", .1f, 5f);
  Multiplier("Gameplay.Sailing", "SteeringStrengthMultiplier", "How strongly the hull responds to the rudder, including steering while moving.", .1f, 5f);
  // Impact and spread accept 0, while the other multipliers have a floor of 0.1. The FireRate
  // floor of 0.1 means Scale never divides by zero.
  Multiplier("Gameplay.Sailing", "WaterImpactDamageMultiplier", "Damage from wave/water impacts. 0 disables this damage; 0.5 halves it. Does not change collisions, attacks, capsizing or biome hazards.", 0f, 10f);
  Multiplier("Gameplay.Ballista", "FireRateMultiplier", "Firing rate: 2 halves the shot cooldown. The turret must still acquire and aim at a target.", .1f, 10f);
  Multiplier("Gameplay.Ballista", "TurnSpeedMultiplier", "Turret rotation speed.", .1f, 10f);
  Multiplier("Gameplay.Ballista", "TargetRangeMultiplier", "Target detection distance. Visibility and aiming-angle restrictions still apply.", .1f, 5f);
  Multiplier("Gameplay.Ballista", "ProjectileSpeedMultiplier", "Bolt velocity, also used in target lead prediction. Projectile lifetime is unchanged.", .1f, 5f);
  Multiplier("Gameplay.Ballista", "ProjectileSpreadMultiplier", "Random aim spread: 0.5 halves spread, 0 removes random spread. Lower is more accurate; moving targets can still evade shots.", 0f, 5f);

  IgnorePlayers = config.Bind("Gameplay.Ballista", "IgnorePlayers", false,
   "Do not select or fire at players. Already-fired bolts and players standing in the path of other targets can still be hit.");
  InfiniteAmmo = config.Bind("Gameplay.Ballista", "InfiniteAmmo", false,
   "Do not consume ammunition when firing. Load at least one bolt to select the ammo type. Stored ammo is preserved when toggling this setting.");
  Synced.Add(IgnorePlayers);
  Synced.Add(InfiniteAmmo);
 }

 internal static float Scale(float value, int index) {
  var multiplier = Current?.factors[index].Value ?? 1f;
  // FireRate is the only index that divides. With a factor of 2, a cooldown of 4 becomes 2. Every
  // other index multiplies, so a turn rate of 30 with factor 2 becomes 60.
  return index == FireRate ? value / multiplier : value * multiplier;
 }

 internal static float Rowing(float value, Ship ship) =>
  Scale(value, ship.GetSpeedSetting() == Ship.Speed.Back ? Reverse : Forward);

 /// <summary>
 /// Can only turn player targeting off: a false original stays false.
 /// </summary>
 internal static bool TargetPlayers(bool original) => original && Current?.IgnorePlayers.Value != true;
 /// <summary>
 /// While InfiniteAmmo is on, 0 replaces the m_maxAmmo value that ShootProjectile loads. Otherwise
 /// the original is passed through.
 /// </summary>
 internal static int ShotAmmoLimit(int original) => Current?.InfiniteAmmo.Value == true ? 0 : original;
}

[HarmonyPatch]
internal static class SailingValuesPatch {
 private static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
  foreach (var method in new[] {
   nameof(Ship.ApplyControlls), nameof(Ship.CustomFixedUpdate),
   nameof(Ship.GetSailForce), nameof(Ship.UpdateWaterForce)
  })
   yield return AccessTools.Method(typeof(Ship), method);
 }

 private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
  System.Reflection.MethodBase __originalMethod) {
  // CustomFixedUpdate must produce four rewrites, and each of the other three methods one.
  var expected = __originalMethod.Name == nameof(Ship.CustomFixedUpdate) ? 4 : 1;
  var matches = 0;
  foreach (var instruction in instructions) {
   yield return instruction;
   if (instruction.opcode == OpCodes.Ldfld &&
    instruction.operand is System.Reflection.FieldInfo field && field.DeclaringType == typeof(Ship)) {
    if (field.Name == nameof(Ship.m_backwardForce)) {
     matches++;
     // Rowing needs the ship to read its speed setting, so the instance is pushed with Ldarg_0
     // after the loaded value.
     yield return new CodeInstruction(OpCodes.Ldarg_0);
     yield return new CodeInstruction(OpCodes.Call,
      AccessTools.Method(typeof(SailingAndTurrets), nameof(SailingAndTurrets.Rowing)));
    } else {
     // Both steering fields share the Steering factor. Unlisted fields map to −1 and are neither
     // rewritten nor counted.
     var index = field.Name switch {
      nameof(Ship.m_sailForceFactor) => SailingAndTurrets.Forward,
      nameof(Ship.m_rudderSpeed) => SailingAndTurrets.Rudder,
      nameof(Ship.m_stearForce) => SailingAndTurrets.Steering,
      nameof(Ship.m_stearVelForceFactor) => SailingAndTurrets.Steering,
      nameof(Ship.m_waterImpactDamage) => SailingAndTurrets.Impact,
      _ => -1
     };
     if (index >= 0) {
      matches++;
      // The index is pushed after the loaded value, so Scale receives the value and then the
      // index, in its parameter order.
      yield return new CodeInstruction(OpCodes.Ldc_I4, index);
      yield return new CodeInstruction(OpCodes.Call,
       AccessTools.Method(typeof(SailingAndTurrets), nameof(SailingAndTurrets.Scale)));
     }
    }
   }
  }
  if (matches != expected)
   throw new InvalidOperationException("Sailing patch no longer matches " + __originalMethod.Name);
 }
}

[HarmonyPatch]
internal static class BallistaValuesPatch {
 private static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
  foreach (var method in new[] {
   nameof(Turret.UpdateTurretRotation), nameof(Turret.UpdateTarget),
   nameof(Turret.ShootProjectile), nameof(Turret.IsCoolingDown)
  })
   yield return AccessTools.Method(typeof(Turret), method);
 }

 private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
  System.Reflection.MethodBase __originalMethod) {
  // Expected counts: five rewrites in ShootProjectile, one in IsCoolingDown, and two each in
  // UpdateTurretRotation and UpdateTarget.
  var expected = __originalMethod.Name == nameof(Turret.ShootProjectile) ? 5 :
   __originalMethod.Name == nameof(Turret.IsCoolingDown) ? 1 : 2;
  var matches = 0;
  foreach (var instruction in instructions) {
   yield return instruction;
   if (instruction.opcode == OpCodes.Ldfld &&
    instruction.operand is System.Reflection.FieldInfo field) {
    string replacement = null;
    var replacementIndex = -1;
    // Turret fields map either to a factor index or to a dedicated helper. m_maxAmmo is rewritten
    // only inside ShootProjectile.
    if (field.DeclaringType == typeof(Turret)) {
     replacementIndex = field.Name switch {
      nameof(Turret.m_attackCooldown) => SailingAndTurrets.FireRate,
      nameof(Turret.m_turnRate) => SailingAndTurrets.TurnRate,
      nameof(Turret.m_viewDistance) => SailingAndTurrets.Range,
      _ => -1
     };
     if (field.Name == nameof(Turret.m_targetPlayers)) replacement = nameof(SailingAndTurrets.TargetPlayers);
     if (field.Name == nameof(Turret.m_maxAmmo) &&
      __originalMethod.Name == nameof(Turret.ShootProjectile))
      replacement = nameof(SailingAndTurrets.ShotAmmoLimit);
    } else if (field.DeclaringType == typeof(Attack)) {
     // Projectile velocity and accuracy are read from Attack fields and scaled by the Velocity and
     // Spread factors.
     if (field.Name == nameof(Attack.m_projectileVel)) replacementIndex = SailingAndTurrets.Velocity;
     if (field.Name == nameof(Attack.m_projectileAccuracy)) replacementIndex = SailingAndTurrets.Spread;
    }
    // When an index is found it is pushed and Scale is chosen. The rewrite counts once even though
    // two instructions are added.
    if (replacementIndex >= 0) {
     yield return new CodeInstruction(OpCodes.Ldc_I4, replacementIndex);
     replacement = nameof(SailingAndTurrets.Scale);
    }
    if (replacement != null) {
     matches++;
     yield return new CodeInstruction(OpCodes.Call,
      AccessTools.Method(typeof(SailingAndTurrets), replacement));
    }
   }
  }
  // The message includes the count actually found.
  if (matches != expected)
   throw new InvalidOperationException("Ballista patch no longer matches " + __originalMethod.Name +
    ": " + matches);
 }
}

[HarmonyPatch(typeof(Turret), nameof(Turret.ShootProjectile))]
internal static class BallistaPlayerSafetyPatch {
 /// <summary>
 /// Returning false skips ShootProjectile when IgnorePlayers is on and the current target is a
 /// Player. This adds a second check alongside the TargetPlayers rewrite.
 /// </summary>
 private static bool Prefix(Character ___m_target) =>
  !(SailingAndTurrets.Current?.IgnorePlayers.Value ?? false) || ___m_target is not Player;
}

[HarmonyPatch(typeof(Turret), nameof(Turret.UpdateMarker))]
internal static class BallistaRangeMarkerPatch {
 private static void Prefix(Turret __instance) {
  // Sets the marker radius to the view distance scaled by the Range factor before UpdateMarker
  // runs, so the shown range follows TargetRangeMultiplier.
  if (__instance.m_marker)
   __instance.m_marker.m_radius = SailingAndTurrets.Scale(__instance.m_viewDistance,
    SailingAndTurrets.Range);
 }
}

[HarmonyPatch(typeof(Skills.Skill), nameof(Skills.Skill.Raise))]
internal static class SkillExperiencePatch {
 private static void Prefix(ref float factor) {
  // Multiplies the experience factor by 1 plus SkillXpModifier over 100. +50 turns a factor of 1
  // into 1.5, and −100 turns it into 0.
  factor *= 1 + (GameplaySettings.Current?.SkillXpModifier.Value ?? 0) / 100f;
 }
}
