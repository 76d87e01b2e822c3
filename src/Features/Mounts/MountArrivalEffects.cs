/*
 * Delays the on-screen arrival of a restored mount until the local player can see it. Arrived
 * queues up to four animals, each with a skill tier and an 8 s deadline. Each Tick waits until the
 * animal is loaded within 18 m, then hides its visual's renderers, spawns a particle burst, and
 * over 0.7 s shows the visual again while scaling it up. pending, effects and scene are shared by
 * both calls. A scene change, or a missing scene or player, runs Dispose, which puts back every
 * renderer flag and scale it touched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ironbound.Features.Mounts;

/// <summary>Delayed owner-side restoration arrival presentation. It consumes ZDO state only.</summary>
sealed class MountArrivalEffects : IDisposable
{
  /// <summary>
  /// Each entry is a different animal, and there are at most four (see Arrived).
  /// </summary>
  readonly List<Reveal> pending = new();
  /// <summary>
  /// Kept so Dispose can destroy bursts before their own 5 s timers run out.
  /// </summary>
  readonly List<GameObject> effects = new();
  /// <summary>
  /// The ZNetScene that the pending state belongs to. Null after Dispose, so the next call takes on
  /// the current scene.
  /// </summary>
  ZNetScene scene;
  sealed class Reveal
  {
    internal ZDOID Animal;
    internal int Tier;
    internal float Deadline, Born;
    internal Transform Visual;
    internal Tameable Tame;
    internal Vector3 Scale;
    internal bool Started, Visible;
    /// <summary>
    /// Each renderer is stored with its original forceRenderingOff value, so revealing restores the
    /// prior state instead of turning every renderer on.
    /// </summary>
    internal readonly List<(Renderer renderer, bool wasOff)> Renderers = new();
  }

  internal void Arrived(ZDOID animal)
  {
    // State built in an older scene points at objects that are gone, so it is cleared before the
    // new scene is adopted.
    if (scene != ZNetScene.instance) { Dispose(); scene = ZNetScene.instance; }
    if (!scene || !Player.m_localPlayer) return;
    // Ignores the empty ID, an animal that is already queued, and any arrival beyond four.
    if (animal == ZDOID.None || pending.Exists(p => p.Animal == animal) || pending.Count >= 4) return;
    // The tier is fixed from the skill level now and later sets how many wisps Burst adds.
    var skill = Player.m_localPlayer.GetSkills().GetSkillLevel(Ironbound.Plugin.MountSkill);
    pending.Add(new()
    {
      Animal = animal,
      Tier = MountProgression.Tier(skill),
      Deadline = Time.unscaledTime + 8f
    });
  }

  internal void Tick()
  {
    var current = ZNetScene.instance;
    // After a scene switch this tick only resets; animals are looked for from the next tick on.
    if (scene != current) { Dispose(); scene = current; return; }
    if (!current || !Player.m_localPlayer) { Dispose(); return; }

    // Drop effects Unity has already destroyed.
    effects.RemoveAll(go => !go);

    // Iterate backwards so arrivals can be removed in place.
    for (var i = pending.Count - 1; i >= 0; --i)
    {
      var reveal = pending[i];

      if (!reveal.Started)
      {
        var go = current.FindInstance(reveal.Animal);
        // An animal that is not loaded or is too far away keeps waiting. Once the deadline passes
        // it is dropped, having never been changed.
        if (!go || Vector3.Distance(go.transform.position,
          Player.m_localPlayer.transform.position) > 18f)
        {
          if (Time.unscaledTime >= reveal.Deadline) pending.RemoveAt(i);
          continue;
        }

        var character = go.GetComponent<Character>();
        var tame = go.GetComponent<Tameable>();
        var visual = character ? character.GetVisual() : null;
        // Dead, unowned or ridden animals are dropped. So is one whose visual is the root object,
        // because scaling that would resize the whole character.
        if (!character || character.IsDead() || !tame || tame.HaveRider() || !visual
          || visual.transform == go.transform)
        { pending.RemoveAt(i); continue; }

        reveal.Visual = visual.transform;
        // The untouched scale is captured so Restore can return to it exactly.
        reveal.Scale = visual.transform.localScale;
        reveal.Tame = tame;
        reveal.Born = Time.unscaledTime;
        reveal.Started = true;
        // Passing true includes renderers on inactive children, so they stay hidden too if they
        // become active during the reveal.
        foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
          reveal.Renderers.Add((renderer, renderer.forceRenderingOff));
          renderer.forceRenderingOff = true;
        }

        // The renderers are already hidden at this point, so a failing burst must restore them, or
        // the animal would stay invisible.
        try
        {
          Burst(character.transform.position,
            Mathf.Clamp(character.GetRadius(), 0.8f, 2.5f), reveal.Tier);
        }
        catch (Exception ex)
        {
          Restore(reveal);
          pending.RemoveAt(i);
          Debug.LogWarning("Ironbound mount arrival effect skipped: " + ex.Message);
          continue;
        }
      }

      // Timeline: hidden until 0.12 s, then shown and eased from 65% to full size by 0.67 s, then
      // restored at 0.7 s. At 0.395 s, linear = 0.5, eased = 0.875, and the scale factor is 0.65 +
      // 0.35 × 0.875 ≈ 0.956.
      var elapsed = Time.unscaledTime - reveal.Born;
      // A lost visual, a destroyed Tameable or a new rider ends the effect early with a full
      // restore.
      if (!reveal.Visual || !reveal.Tame || reveal.Tame.HaveRider() || elapsed >= 0.7f)
      {
        Restore(reveal); pending.RemoveAt(i); continue;
      }

      if (elapsed >= 0.12f && !reveal.Visible) RevealRenderers(reveal);
      var linear = Mathf.Clamp01((elapsed - 0.12f) / 0.55f);
      var eased = 1f - Mathf.Pow(1f - linear, 3f);
      reveal.Visual.localScale = reveal.Scale * Mathf.Lerp(0.65f, 1f, eased);
    }
  }

  /// <summary>
  /// Tries the player's spawn effects first and falls back to the level-up effects. It then places
  /// `tier` silent wisps evenly on a circle of radius 0.55 × scale. For tier 2 the angles are 0.25π
  /// and 1.25π. Tier 0 skips the loop, so there is no division by zero.
  /// </summary>
  void Burst(Vector3 point, float scale, int tier)
  {
    var player = Player.m_localPlayer;
    if (!Spawn(player.m_spawnEffects, point, scale))
      Spawn(player.m_skillLevelupEffects, point, scale);

    // Higher Equestrianism tiers add a bounded number of vanilla skill-up wisps. No new asset.
    for (var i = 0; i < tier; ++i)
    {
      var angle = (i + 0.25f) * Mathf.PI * 2f / tier;
      var offset = new Vector3(Mathf.Cos(angle), .15f, Mathf.Sin(angle)) * scale * .55f;
      Spawn(player.m_skillLevelupEffects, point + offset, scale * .4f, true, 1);
    }
  }

  // Spawn only particle-bearing short-lived visual prefabs; never instantiate networked or gameplay prefabs.
  bool Spawn(EffectList list, Vector3 point, float scale, bool silent = false, int limit = 6)
  {
    var spawned = false;
    if (list?.m_effectPrefabs == null) return false;
    var count = 0;
    foreach (var entry in list.m_effectPrefabs)
    {
      var prefab = entry.m_prefab;
      // limit counts only instances actually spawned, not skipped entries.
      if (!entry.m_enabled || !prefab || count >= limit) continue;
      if (silent && prefab.GetComponentsInChildren<ParticleSystem>(true).Length == 0) continue;
      // Prefabs with network views, colliders or characters are skipped, so only local visuals are
      // created.
      if (prefab.GetComponentsInChildren<ZNetView>(true).Length > 0
          || prefab.GetComponentsInChildren<Collider>(true).Length > 0
          || prefab.GetComponentsInChildren<Character>(true).Length > 0) continue;
      var instance = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
      instance.name = "Ironbound mount arrival effect";
      instance.transform.localScale *= scale;
      if (silent)
      {
        foreach (var source in instance.GetComponentsInChildren<AudioSource>(true))
        { source.Stop(); source.enabled = false; }
      }
      effects.Add(instance);
      // Destroyed instances drop out of effects at the start of the next Tick.
      UnityEngine.Object.Destroy(instance, 5f);
      count++;
      spawned = true;
    }
    return spawned;
  }

  static void RevealRenderers(Reveal reveal)
  {
    foreach (var item in reveal.Renderers)
      if (item.renderer) item.renderer.forceRenderingOff = item.wasOff;
    reveal.Visible = true;
  }

  static void Restore(Reveal reveal)
  {
    // Restoring twice is harmless. Renderers are put back only once, and scale is reset from the
    // stored original.
    if (!reveal.Visible) RevealRenderers(reveal);
    if (reveal.Visual) reveal.Visual.localScale = reveal.Scale;
  }

  /// <summary>
  /// Safe to call repeatedly. Clearing scene makes the next Arrived or Tick adopt whatever scene is
  /// current.
  /// </summary>
  public void Dispose()
  {
    foreach (var reveal in pending)
      Restore(reveal);
    pending.Clear();
    foreach (var effect in effects)
      if (effect) UnityEngine.Object.Destroy(effect);
    effects.Clear();
    scene = null;
  }
}
