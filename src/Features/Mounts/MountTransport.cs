/*
 * Moves a bound mount's networked object to a destination. MoveUnloadedOnServer needs the server
 * and no live instance; it claims ownership unless another connected peer holds it, then calls
 * MoveOwned. MoveOwned needs ownership. For a live instance it checks that the animal is alive,
 * tamed, saddled and unridden, then moves the transform and rigidbody and syncs. Otherwise it
 * defers to MountSafety.MountValid. Both paths then write the destination into the ZDO and force
 * it to be sent.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Ironbound.Features.Mounts;

/// <summary>Authority for a registered bound mount only: active or unloaded ZDO state transfer.</summary>
internal static class MountTransport {
 /// <summary>
 /// Binds the private HaveSaddle method once as a delegate.
 /// </summary>
 internal static readonly Func<Tameable, bool> HasSaddle = AccessTools.MethodDelegate<Func<Tameable, bool>>(
  AccessTools.Method(typeof(Tameable), "HaveSaddle"));

 internal static bool MoveUnloadedOnServer(ZDO animal, Vector3 destination, Quaternion rotation,
  out string reason) {
  reason = "";
  if (!ZNet.instance || !ZNet.instance.IsServer() ||
   ZNetScene.instance.FindInstance(animal.m_uid)) {
   reason = "Unloaded transport requires the server and no live instance.";
   return false;
  }
  var owner = animal.GetOwner();
  // An owner of zero, this peer, or a peer that is no longer connected lets the server take over.
  if (owner != 0 && owner != ZNet.GetUID() && ZNet.instance.GetPeer(owner) != null) {
   reason = "The connected mount owner must approve movement.";
   return false;
  }
  animal.SetOwner(ZNet.GetUID());
  return MoveOwned(animal, destination, rotation, out reason);
 }

 internal static bool MoveOwned(ZDO animal, Vector3 destination, Quaternion rotation,
  out string reason) {
  reason = "";
  if (!animal.IsOwner()) {
   reason = "Mount authority changed; try again.";
   return false;
  }
  var instance = ZNetScene.instance.FindInstance(animal.m_uid);
  if (instance) {
   var character = instance.GetComponent<Character>();
   var tameable = instance.GetComponent<Tameable>();
   if (!character || character.IsDead() || !tameable || !tameable.IsTamed() ||
    !HasSaddle(tameable) || tameable.HaveRider()) {
    reason = "The mount is dead, unsaddled or being ridden.";
    return false;
   }
   var ai = instance.GetComponent<BaseAI>();
   if (ai) ai.StopMoving();
   var body = instance.GetComponent<Rigidbody>();
   instance.transform.SetPositionAndRotation(destination, rotation);
   if (ai) {
    ai.SetPatrolPoint();
    if (ai is MonsterAI monster) monster.SetFollowTarget(null);
   }
   if (body) {
    body.position = destination;
    body.rotation = rotation;
    // Velocities are reset only on non-kinematic bodies.
    if (!body.isKinematic) {
     body.linearVelocity = Vector3.zero;
     body.angularVelocity = Vector3.zero;
    }
   }
   var sync = instance.GetComponent<ZSyncTransform>();
   if (sync) sync.SyncNow();
  } else if (!MountSafety.MountValid(animal, out reason)) {
   return false;
  }
  // Persist the complete transform before the native tameable adopts it on load.
  animal.SetPosition(destination);
  animal.SetRotation(rotation);
  animal.Set(ZDOVars.s_bodyVelocity, Vector3.zero);
  animal.Set(ZDOVars.s_patrol, true);
  animal.Set(ZDOVars.s_patrolPoint, destination);
  ZDOMan.instance.ForceSendZDO(animal.m_uid);
  return true;
 }
}
