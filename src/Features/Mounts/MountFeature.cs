/*
 * Turns local key input into mount commands and plays their feedback. Each Tick, while the player
 * is alive, the feature is enabled and no menu or text field has focus, holding the bind key for
 * one second over a tamed, saddled creature sends one Bind command. A whistle press sends Whistle
 * once the safety check passes. Whistled and ArrivalConfirmed events from the service drive a
 * synthesized whistle sound and the arrival effects. Harmony postfixes add the bind prompt to
 * creature hover text and report combat to the shared service instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Ironbound.UI;
using static Ironbound.UI.JotunnIntegration;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Networking;
using UnityEngine;

namespace Ironbound.Features.Mounts
{
    internal sealed class MountClient : IDisposable
    {
        private readonly MountService service;
        private readonly Binding bind;
        private readonly Binding whistle;
        private readonly List<GameObject> sounds = new List<GameObject>();
        private readonly MountArrivalEffects arrival = new MountArrivalEffects();
        private AudioClip clip;
        /// <summary>
        /// Creature the bind key is held over, or ZDOID.None when no hold is active; heldSince is
        /// when that hold began and consumed marks that its Bind was already sent.
        /// </summary>
        private ZDOID holding;
        private float heldSince;
        private bool consumed;

        internal MountClient(MountService service, Ironbound.UI.JotunnIntegration jotunn)
        {
            this.service = service;
            bind = jotunn.AddButton("MountBind", service.Settings.BindKey, false);
            whistle = jotunn.AddButton("MountWhistle", service.Settings.WhistleKey, false);
            service.Whistled += PlayWhistle;
            service.ArrivalConfirmed += arrival.Arrived;
        }

        internal void Tick()
        {
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || !service.Settings.Enabled.Value || !Free())
                {
                // A blocked frame clears the hold, so the one-second timer starts over afterwards.
                ResetHold();
                return;
            }
            KeyboardShortcut bindKey = service.Settings.BindKey.Value;
            if (bind.Held && Modifiers(bindKey))
            {
                GameObject hovered = player.GetHoverObject();
                var tame = hovered ? hovered.GetComponentInParent<Tameable>() : null;
                var view = tame ? tame.GetComponent<ZNetView>() : null;
                if (!tame || !view || !view.IsValid() || !tame.IsTamed() ||
                    !MountTransport.HasSaddle(tame) || Vector3.Distance(player.transform.position, tame.transform.position) > 6f)
                { ResetHold(); return; }
                ZDOID uid = view.GetZDO().m_uid;
                // The timer restarts whenever the held-over creature changes. Example: a hold
                // begins at unscaled time 10.0; from 11.0 the Bind is sent once and consumed stays
                // true, so keeping the key down sends nothing more until release or a new target.
                if (holding != uid) { holding = uid; heldSince = Time.unscaledTime; consumed = false; }
                if (!consumed && Time.unscaledTime - heldSince >= 1f)
                {
                    consumed = true;
                    service.Send(MountCommand.Bind, uid);
                }
                return;
            }
            // The whistle is skipped on the frame a bind hold ends and while any modifier of the
            // bind shortcut is down.
            bool wasHolding = holding != ZDOID.None;
            ResetHold();
            bool bindModifiers = bindKey.Modifiers.Any(Held);
            if (!wasHolding && !bindModifiers && whistle.Down &&
                Modifiers(service.Settings.WhistleKey.Value))
            {
                string reason;
                if (!MountSafety.PlayerReady(player, service.Settings.CombatQuiet.Value, out reason))
                { service.Message(reason); return; }
                service.Send(MountCommand.Whistle, ZDOID.None);
            }
        }

        private void ResetHold() { holding = ZDOID.None; consumed = false; heldSince = 0; }

        internal void LateUpdate() => arrival.Tick();

        private static bool Modifiers(KeyboardShortcut key) => key.Modifiers.All(Held);
        /// <summary>
        /// Left and right Control, Alt and Shift count as the same key, so a shortcut saved with
        /// LeftControl is met by RightControl; other keys are checked as given.
        /// </summary>
        private static bool Held(KeyCode key)
        {
            bool down = Input.GetKey(key);
            if (!down)
            {
                KeyCode other = key == KeyCode.LeftControl ? KeyCode.RightControl :
                    key == KeyCode.RightControl ? KeyCode.LeftControl :
                    key == KeyCode.LeftAlt ? KeyCode.RightAlt :
                    key == KeyCode.RightAlt ? KeyCode.LeftAlt :
                    key == KeyCode.LeftShift ? KeyCode.RightShift :
                    key == KeyCode.RightShift ? KeyCode.LeftShift : key;
                down = Input.GetKey(other);
            }
            return down;
        }

        private static bool Free()
        {
            return !UiState.ModalOpen && !UiState.Typing &&
                !Features.QualityOfLife.WeaponDial.Open &&
                !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() &&
                !Minimap.IsOpen() && !StoreGui.IsVisible() && !TextInput.IsVisible() &&
                !Game.IsPaused() && (!Chat.instance || !Chat.instance.HasFocus()) &&
                (!Hud.instance || !Hud.instance.m_radialMenu ||
                    !Hud.instance.m_radialMenu.gameObject.activeSelf);
        }

        /// <summary>
        /// Unknown player ids are ignored; only the local player's own whistle starts the wave
        /// emote, while every player found in the scene gets a positional sound.
        /// </summary>
        private void PlayWhistle(ZDOID playerId)
        {
            GameObject player = ZNetScene.instance.FindInstance(playerId);
            if (!player) return;
            if (Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == playerId)
                Player.m_localPlayer.StartEmote("wave", true);
            sounds.RemoveAll(go => !go);
            if (!clip) clip = CreateWhistle();
            var source = new GameObject("Ironbound mount whistle");
            source.transform.position = player.transform.position + Vector3.up * 1.5f;
            var audio = source.AddComponent<AudioSource>();
            // Fully 3D sound at volume 0.45 fading linearly from 3 to 40 units; the object is
            // destroyed after 2 seconds, longer than the 0.85 second clip.
            audio.clip = clip; audio.volume = 0.45f; audio.spatialBlend = 1; audio.minDistance = 3; audio.maxDistance = 40; audio.rolloffMode = AudioRolloffMode.Linear;
            audio.Play(); sounds.Add(source); UnityEngine.Object.Destroy(source, 2);
        }

        /// <summary>
        /// Synthesizes 0.85 s of mono audio at 22050 Hz, 18742 samples, as two tones: the first
        /// from 0 to 0.36 s, silence until 0.43 s, then a second tone whose local time restarts at
        /// zero.
        /// </summary>
        private static AudioClip CreateWhistle()
        {
            const int rate = 22050;
            var data = new float[(int)(rate * 0.85)];
            double phase = 0;
            for (int i = 0; i < data.Length; i++)
            {
                float time = i / (float)rate;
                float local = time < 0.36f ? time : time - 0.43f;
                // Each tone fades in over 0.035 s and out over the 0.08 s before local time 0.35,
                // so the second tone ends near 0.78 s.
                float gate = Mathf.Clamp01(local / 0.035f) * Mathf.Clamp01((0.35f - local) / 0.08f);
                if (time >= 0.36f && time < 0.43f) gate = 0;
                // Pitch is accumulated into phase rather than used in sin(2πft) directly, so
                // frequency changes keep the waveform continuous. Before 0.4 s it wobbles 250 Hz
                // around 1750 Hz; after that it falls from about 2059 Hz by 300 Hz per second of
                // local time.
                phase += 2 * Math.PI * (time < 0.4f ? 1750 + 250 * Mathf.Sin(local * 5) : 2050 - 300 * local) / rate;
                data[i] = (float)Math.Sin(phase) * gate * 0.32f;
            }
            var result = AudioClip.Create("Ironbound original mount whistle", data.Length, 1, rate, false);
            // SetData(float[], int) is called through reflection, writing the samples from offset
            // 0.
            AccessTools.Method(typeof(AudioClip), "SetData", new[] { typeof(float[]), typeof(int) }).Invoke(result, new object[] { data, 0 });
            return result;
        }

        public void Dispose()
        {
            // Events are detached first so no whistle or arrival callback runs during teardown.
            service.Whistled -= PlayWhistle; service.ArrivalConfirmed -= arrival.Arrived;
            arrival.Dispose();
            bind.Dispose(); whistle.Dispose(); ResetHold();
            foreach (var sound in sounds) if (sound) UnityEngine.Object.Destroy(sound);
            sounds.Clear();
            if (clip) UnityEngine.Object.Destroy(clip);
            clip = null;
        }
    }
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    internal static class MountHoverPatch
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            MountService s = MountService.Instance;
            if (s == null || !s.Available || !s.Settings.Enabled.Value || !Player.m_localPlayer ||
                !__instance.IsTamed() || !MountTransport.HasSaddle(__instance)) return;
            var view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            // The prompt offers release only when this creature's ZDO id equals the service's
            // Bound id, and only that creature also shows the summon estimate.
            string action = view.GetZDO().m_uid == s.Bound ? "Release mount bond" : "Bind mount";
            __result += "\n[<color=yellow>Hold " + s.Settings.BindKey.Value + "</color>] " + action;
            if (view.GetZDO().m_uid == s.Bound) __result += "\n" + s.SummonEstimate;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class MountDamagePatch
    {
        private static void Postfix(Character __instance) { MountService.Instance?.MarkCombat(__instance); }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class MountAttackPatch
    {
        /// <summary>
        /// Only attacks that actually started count as combat.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool __result)
        { if (__result) MountService.Instance?.MarkCombat(__instance); }
    }

    [HarmonyPatch(typeof(Player), "OnTargeted")]
    internal static class MountTargetedPatch
    {
        /// <summary>
        /// Marks combat only when the patched method's second argument, bound by position as __1,
        /// is true; the remote patch below reads the third argument as __2.
        /// </summary>
        private static void Postfix(Player __instance, bool __1)
        { if (__1) MountService.Instance?.MarkCombat(__instance); }
    }

    [HarmonyPatch(typeof(Player), "RPC_OnTargeted")]
    internal static class MountRemoteTargetedPatch
    {
        private static void Postfix(Player __instance, bool __2)
        { if (__2) MountService.Instance?.MarkCombat(__instance); }
    }
}
