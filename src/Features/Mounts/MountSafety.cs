/*
 * Decides whether a player may whistle a tamed mount to them and where it can appear. Player,
 * record and spot checks are separate predicates, each giving a player-facing reason when it
 * fails. Combat time is a millisecond timestamp stored under CombatKey on the player's or mount's
 * ZDO. WardAccess tests ward coverage from loaded ward objects and, when asked on the server, from
 * stored ward records. Arrival uses WardAccess to reject spots the player may not use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace Ironbound.Features.Mounts
{
    internal static class MountSafety
    {
        /// <summary>
        /// Holds the last combat time in milliseconds; readers divide by 1000, and the default of
        /// -1000000000 ms makes a missing key read as quiet for about a million seconds.
        /// </summary>
        internal const string CombatKey = "ragnarok.mount.combat";
        /// <summary>
        /// Bound once when the type loads, so calls skip per-call reflection lookup.
        /// </summary>
        private static readonly Func<PrivateArea, bool> WardEnabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"), null, true)!;
        private static readonly Func<PrivateArea, Vector3, float, bool> WardInside = AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"), null, true)!;
        private static readonly Func<PrivateArea, long, bool> WardPermitted = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"), null, true)!;

        /// <summary>
        /// Access is granted when no enabled ward covers the position, or the player created or is
        /// permitted on any covering ward; one granting ward is enough even where others deny.
        /// </summary>
        internal static bool WardAccess(Vector3 position, long player, bool includeUnloaded = false)
        {
            bool restricted = false;
            List<PrivateArea> areas = (List<PrivateArea>)AccessTools.Field(typeof(PrivateArea), "m_allAreas").GetValue(null);
            foreach (PrivateArea area in areas)
            {
                if (!area || !WardEnabled(area) || !WardInside(area, position, 0f)) continue;
                restricted = true;
                Piece piece = area.GetComponent<Piece>();
                if ((piece && piece.GetCreator() == player) || WardPermitted(area, player)) return true;
            }
            // Without the unloaded pass, or off the server, the answer rests on loaded wards only.
            if (!includeUnloaded || !ZNet.instance.IsServer()) return !restricted;
            // Maps each ward prefab's name hash to its radius, so stored records can be matched
            // without loading them; covering is the largest radius.
            Dictionary<int, float> wards = new Dictionary<int, float>();
            float covering = 0f;
            foreach (GameObject prefab in ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance)).Values)
            {
                PrivateArea area = prefab ? prefab.GetComponent<PrivateArea>() : null;
                if (area)
                {
                    wards[prefab.name.GetStableHashCode()] = area.m_radius;
                    covering = Mathf.Max(covering, area.m_radius);
                }
            }
            // A huge or NaN radius denies outright instead of searching an unbounded number of
            // sectors.
            if (covering > 4096f || float.IsNaN(covering)) return false;
            List<ZDO> near = new List<ZDO>(), far = new List<ZDO>();
            // The zone span must reach the largest ward; a radius of half a zone gives ceil(0.5)+1
            // = 2 zones around the position.
            int span = Mathf.CeilToInt(covering / ZoneSystem.c_ZoneSize) + 1;
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new SimulationDistance(span, span, true), near, far);
            foreach (ZDO zdo in near)
            {
                // Uses the prefab radius with flat XZ distance; a point exactly on the radius
                // counts as outside.
                if (!wards.TryGetValue(zdo.GetPrefab(), out float radius) || !zdo.GetBool(ZDOVars.s_enabled) || Utils.DistanceXZ(position, zdo.GetPosition()) >= radius) continue;
                restricted = true;
                if (zdo.GetLong(ZDOVars.s_creator) == player) return true;
                // The permitted list lives in keys pu_id0, pu_id1 and so on; the count is capped
                // at 4096 to bound the loop.
                int count = Math.Min(4096, zdo.GetInt(ZDOVars.s_permitted));
                for (int i = 0; i < count; ++i) if (zdo.GetLong("pu_id" + i.ToString(CultureInfo.InvariantCulture)) == player) return true;
            }
            return !restricted;
        }

        /// <summary>
        /// Record-level check: the prefab must have Character and Tameable plus a saddle, either
        /// m_saddle or a Sadle child, inactive ones included. Max health falls back to prefab
        /// health and current to max, so a record without health keys counts as full.
        /// MountRecordPolicy.Validate decides, and rejections are logged when a MountService
        /// exists.
        /// </summary>
        internal static bool MountValid(ZDO animal, out string reason)
        {
            reason = "";
            GameObject prefabObject = ZNetScene.instance.GetPrefab(animal.GetPrefab());
            Character ch = prefabObject ? prefabObject.GetComponent<Character>() : null;
            Tameable t = prefabObject ? prefabObject.GetComponent<Tameable>() : null;
            float max = animal.GetFloat(ZDOVars.s_maxHealth, ch ? ch.m_health : 0f), current = animal.GetFloat(ZDOVars.s_health, max);
            bool ok = MountRecordPolicy.Validate(ch && t && (t.m_saddle || prefabObject.GetComponentInChildren<Sadle>(true)), animal.GetBool(ZDOVars.s_tamed), animal.GetBool(ZDOVars.s_haveSaddleHash), current, out reason);
            if (!ok && MountService.Instance is MountService service) service.LogMountState(animal, "validation rejected: " + reason);
            return ok;
        }

        /// <summary>
        /// Example: a timestamp of 100000 ms, a network time of 130 s and seconds 20 give 130 - 100
        /// = 30 &gt;= 20, so quiet.
        /// </summary>
        internal static bool Quiet(ZDO subject, float seconds)
        {
            return ZNet.instance.GetTimeSeconds() - subject.GetLong(CombatKey, -1000000000L) / 1000.0 >= seconds;
        }

        /// <summary>
        /// Hunger converts the tick gap (100 ns units) to seconds and compares it with
        /// m_fedDuration; without Tameable it is false. Fright needs a loaded instance, so unloaded
        /// mounts are never frightened.
        /// </summary>
        internal static void Temperament(ZDO animal, out bool hungry, out bool frightened)
        {
            GameObject prefabObject = ZNetScene.instance.GetPrefab(animal.GetPrefab());
            Tameable tame = prefabObject ? prefabObject.GetComponent<Tameable>() : null; long last = animal.GetLong(ZDOVars.s_tameLastFeeding);
            hungry = tame && ((double)ZNet.instance.GetTime().Ticks - (double)last) / 10000000.0 > tame.m_fedDuration;
            GameObject instance = ZNetScene.instance.FindInstance(animal.m_uid);
            BaseAI ai = instance ? instance.GetComponent<BaseAI>() : null;
            frightened = ai && ai.IsAlerted();
        }

        /// <summary>
        /// Action state is checked before combat, so the action message wins when both apply.
        /// </summary>
        internal static bool PlayerReady(Player player, float quiet, out string reason)
        {
            reason = "";
            if (!player || player.IsDead() || player.IsTeleporting() || player.InIntro() || player.IsAttached() || player.IsRiding() || player.InAttack() || player.InDodge()) { reason = "Dismount and finish your current action before whistling."; return false; }
            ZNetView view = player.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || InCombat(player, quiet, out _, out _)) { reason = "You cannot summon a mount during combat."; return false; }
            return true;
        }

        /// <summary>
        /// remaining is the rest of the quiet window, floored at 0; quiet 10 with the last combat 4
        /// s ago gives 6. Engaged means attacking, or a living hostile AI within 35 m, alerted and
        /// targeting this player. Without ZNet or a valid view, all outputs stay zero or false.
        /// </summary>
        internal static bool InCombat(Player player, float quiet, out float remaining, out bool engaged)
        {
            remaining = 0f; engaged = false;
            if (!player || !ZNet.instance) return false; ZNetView view = player.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return false;
            remaining = Mathf.Max(0f, quiet - (float)(ZNet.instance.GetTimeSeconds() - view.GetZDO().GetLong(CombatKey, -1000000000L) / 1000.0));
            engaged = player.InAttack();
            foreach (BaseAI ai in BaseAI.GetAllInstances()) if (ai && Vector3.Distance(ai.transform.position, player.transform.position) <= 35f) {
                Character enemy = ai.GetComponent<Character>();
                if (enemy && !enemy.IsDead() && BaseAI.IsEnemy(enemy, player) && ai.GetTargetCreature() == player && ai.IsAlerted()) { engaged = true; break; }
            }
            return engaged || remaining > 0f;
        }

        /// <summary>
        /// Record checks come first; live checks on rider and hostile target run only when the
        /// mount is loaded here.
        /// </summary>
        internal static bool MountReady(ZDO animal, float quiet, out string reason)
        {
            if (!MountValid(animal, out reason)) return false;
            if (animal.GetLong(ZDOVars.s_user) != 0) { reason = "Your mount is being ridden."; return false; }
            if (!Quiet(animal, quiet)) { reason = "Your mount is still in combat."; return false; }
            GameObject beast = ZNetScene.instance.FindInstance(animal.m_uid);
            if (beast)
            {
                Tameable tame = beast.GetComponent<Tameable>(); BaseAI ai = beast.GetComponent<BaseAI>(); Character target = ai ? ai.GetTargetCreature() : null;
                if (tame.HaveRider() || (ai && ai.IsAlerted() && target && !target.IsDead() && BaseAI.IsEnemy(beast.GetComponent<Character>(), target))) { reason = "Your mount is fighting or being ridden."; return false; }
            }
            return true;
        }

        /// <summary>
        /// Uses only the record's prefab, so the spot is sized from prefab data.
        /// </summary>
        internal static bool Arrival(Player player, ZDO animal, out Vector3 destination, out string reason)
        {
            return Arrival(player, animal.GetPrefab(), out destination, out reason);
        }

        /// <summary>
        /// Sizes a capsule from the prefab collider scaled by its largest axis, with radius at
        /// least 0.5 and height at least the diameter, or 1.5 by 3 without a collider. Any
        /// roof-like hit within 64 m above the player fails at once.
        /// </summary>
        internal static bool Arrival(Player player, int prefabHash, out Vector3 destination, out string reason)
        {
            destination = Vector3.zero; reason = "No safe outdoor arrival spot nearby.";
            if (player.InInterior() || player.InShelter()) { reason = "Whistle outdoors, away from roofs and dungeons."; return false; }
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            if (!prefab) { reason = "Mount prefab is unavailable on this client."; return false; }
            CapsuleCollider capsule = prefab.GetComponent<CapsuleCollider>(); float scale = Mathf.Max(prefab.transform.localScale.x, prefab.transform.localScale.y, prefab.transform.localScale.z);
            float radius = capsule ? Mathf.Max(.5f, capsule.radius * scale) : 1.5f, height = capsule ? Mathf.Max(radius * 2f, capsule.height * scale) : 3f;
            int solidMask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "terrain", "vehicle", "character", "character_net"), enclosedMask = LayerMask.GetMask("piece", "piece_nonsolid", "terrain", "static_solid");
            if (Physics.Raycast(player.transform.position + Vector3.up, Vector3.up, 64f, enclosedMask, QueryTriggerInteraction.Ignore)) { reason = "Whistle outdoors, away from roofs and dungeons."; return false; }
            // Twelve directions 30 degrees apart on two rings at 3+radius and 5+radius metres;
            // radius 1 gives rings at 4 and 6 m.
            for (int ring = 0; ring < 2; ++ring) for (int step = 0; step < 12; ++step)
            {
                float angle = step * Mathf.PI / 6f; Vector3 candidate = player.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (3f + radius + ring * 2);
                if (!ZoneSystem.instance.GetGroundHeight(candidate, out float ground)) continue; candidate.y = ground + .2f;
                // Skips points without a terrain hit, slopes with normal y below 0.8 (steeper than
                // about 37 degrees), ground within 0.2 m of water level, interiors, points the
                // player's wards deny, or points with cover overhead.
                if (!Physics.Raycast(candidate + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 4f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore) || hit.normal.y < .8f || ground < ZoneSystem.instance.m_waterLevel + .2f || Character.InInterior(candidate) || !WardAccess(candidate, player.GetPlayerID()) || Physics.Raycast(candidate + Vector3.up * .2f, Vector3.up, 64f, enclosedMask, QueryTriggerInteraction.Ignore)) continue;
                // The capsule starts just above the ground; the first clear point in ring and step
                // order wins, and if none is clear the default reason stays.
                Vector3 start = candidate + Vector3.up * (radius + .1f), end = candidate + Vector3.up * Mathf.Max(radius + .1f, height - radius);
                if (!Physics.CheckCapsule(start, end, radius, solidMask, QueryTriggerInteraction.Ignore)) { destination = candidate; reason = ""; return true; }
            }
            return false;
        }
    }
}
