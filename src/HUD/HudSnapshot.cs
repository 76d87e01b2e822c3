/*
 * Builds a per-frame snapshot of the local player's vitals, food and visible status effects for
 * the HUD, filling lists the caller supplies. FromLocalPlayer returns null when there is no living
 * local player. Otherwise it clears and refills both caller lists and the static scratch sets. The
 * returned snapshot holds those same lists, so the next call overwrites its contents. Demo fills
 * the same lists with fixed sample data animated by a time value.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Ironbound.Configuration;
namespace Ironbound.HUD;

// Per-frame copy of the local player's vitals, foods and statuses for HUD drawing.
internal struct HudSnapshot
{
	internal float Health, MaxHealth, Stamina, MaxStamina, Eitr, MaxEitr, Adrenaline, MaxAdrenaline;
	internal List<HudFood> Foods;
	internal List<HudStatus> Statuses;
	internal int Comfort;
	internal HudPower Power;

	/// <summary>
	/// Scratch collections shared by every call, cleared at the start of FromLocalPlayer before
	/// being refilled.
	/// </summary>
	private static readonly List<StatusEffect> effects = new List<StatusEffect>();
	private static readonly HashSet<int> equipmentEffects = new HashSet<int>();
	/// <summary>
	/// Harmony field accessor that reads Humanoid's private m_equipmentStatusEffects set.
	/// </summary>
	private static readonly AccessTools.FieldRef<Humanoid, HashSet<StatusEffect>> EquippedEffects = AccessTools.FieldRefAccess<Humanoid, HashSet<StatusEffect>>("m_equipmentStatusEffects");

	internal static HudSnapshot? FromLocalPlayer(List<HudFood> buffer, List<HudStatus> statuses)
	{
		Player player = Player.m_localPlayer;
		// Unity's overloaded bool check also treats a destroyed player object as absent.
		if (!player || player.IsDead()) return null;
		statuses.Clear();
		effects.Clear(); equipmentEffects.Clear();
		HashSet<StatusEffect> equipped = EquippedEffects(player);
		// Collects name hashes of effects granted by worn gear, so Classify can tell equipment
		// effects apart. Null or destroyed entries are skipped.
		if (equipped != null) foreach (StatusEffect effect in equipped) if (effect) equipmentEffects.Add(effect.NameHash());
		player.GetSEMan().GetHUDStatusEffects(effects);
		foreach (StatusEffect effect in effects)
		{
			if (effect.m_hidden) continue;
			int key = effect.NameHash();
			// Statuses whose hash appears in ComfortSources are flagged as comfort and show an
			// empty Value instead of icon text.
			bool comfort = System.Array.IndexOf(HudStatus.ComfortSources, key) >= 0;
			statuses.Add(new HudStatus
			{
				Key = key, Name = effect.m_name, Value = comfort ? "" : (effect.GetIconText() ?? ""),
				Icon = effect.m_icon, Flash = effect.m_flashIcon, Comfort = comfort,
				Category = StatusCategories.Classify(effect.name, equipmentEffects.Contains(key), effect is SE_Poison || effect is SE_Burning || effect is SE_Smoke)
			});
		}
		// The combat indicator contributes its own status when it has one.
		if (CombatIndicator.Status is HudStatus combat) statuses.Add(combat);
		buffer.Clear();
		foreach (Player.Food food in player.GetFoods())
		{
			// Burn time is floored at 1 so the division cannot hit zero. For example, m_time 900
			// with a burn time of 1800 gives Remaining 0.5.
			float duration = Mathf.Max(1f, food.m_item.m_shared.m_foodBurnTime);
			ItemDrop.ItemData.SharedData shared = food.m_item.m_shared;
			buffer.Add(new HudFood { Icon = food.m_item.GetIcon(), Remaining = Mathf.Clamp01(food.m_time / duration),
				CanEat = food.CanEatAgain(), Seconds = food.m_time / Game.m_foodRate,
				Health = shared.m_food, Stamina = shared.m_foodStamina, Eitr = shared.m_foodEitr });
		}
		// Foods and Statuses are the caller's list instances, not copies.
		return new HudSnapshot
		{
			Health = player.GetHealth(), MaxHealth = player.GetMaxHealth(), Stamina = player.GetStamina(), MaxStamina = player.GetMaxStamina(),
			Eitr = player.GetEitr(), MaxEitr = player.GetMaxEitr(), Adrenaline = player.GetAdrenaline(), MaxAdrenaline = player.GetMaxAdrenaline(),
			Foods = buffer, Statuses = statuses, Comfort = player.GetComfortLevel(), Power = HudPower.FromPlayer(player)
		};
	}

	// Sample values for previewing the HUD without a player. Status icons are left null.
	internal static HudSnapshot Demo(float time, List<HudFood> buffer, List<HudStatus> statuses)
	{
		statuses.Clear();
		// The rested timer counts down from 743 seconds as time grows.
		statuses.Add(new HudStatus { Key = SEMan.s_statusEffectRested, Name = "$se_rested", Value = StatusEffect.GetTimeString(743f - time) });
		statuses.Add(new HudStatus { Key = SEMan.s_statusEffectResting, Name = "", Value = "", Comfort = true });
		statuses.Add(new HudStatus { Key = SEMan.s_statusEffectCampFire, Name = "Warm", Value = "", Comfort = true });
		statuses.Add(new HudStatus { Key = SEMan.s_statusEffectShelter, Name = "Sheltered", Value = "", Comfort = true });
		buffer.Clear();
		buffer.Add(new HudFood { Remaining = 0.82f, Seconds = 1460f, Health = 35f, Stamina = 12f });
		buffer.Add(new HudFood { Remaining = 0.55f, Seconds = 980f, Health = 13f, Stamina = 40f });
		buffer.Add(new HudFood { Remaining = 0.28f, Seconds = 42f, CanEat = true, Health = 15f, Stamina = 15f, Eitr = 60f });
		// Show every sample status as ongoing.
		for (int i = 0; i < statuses.Count; i++) { HudStatus s = statuses[i]; s.Category = StatusCategory.Ongoing; statuses[i] = s; }
		// Health swings between 66 and 126 of 160, and stamina between 58 and 118 at a faster
		// rate. Adrenaline stays at zero.
		return new HudSnapshot
		{
			Health = 96f + Mathf.Sin(time * 0.7f) * 30f, MaxHealth = 160f,
			Stamina = 88f + Mathf.Sin(time * 1.3f) * 30f, MaxStamina = 130f,
			Eitr = 42f, MaxEitr = 80f,
			Foods = buffer, Statuses = statuses, Comfort = 7, Power = HudPower.Demo()
		};
	}
}
