/*
 * Hides the game's own HUD panels by zeroing their scale and fades its key hints through a
 * CanvasGroup alpha, recording the prior values so they can be put back. Harmony postfixes on
 * Hud.LateUpdate and on KeyHints Awake and UpdateHints apply or undo this, and the static
 * predicates decide which parts are hidden. A postfix on the stamina empty flash forwards to an
 * Exhausted callback. ItemNotifications builds two roots under the HUD, a bottom-centred pickup
 * banner fed by a PickupQueue and a top-right recipe card fed by a FIFO queue. Its Tick must run
 * every frame to scale, place and animate both roots, and Dispose destroys them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using Ironbound.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD
{
    [HarmonyPatch(typeof(Hud), "LateUpdate")]
    static class VanillaHudPatch
    {
        /// <summary>
        /// These predicates can be reassigned; while they keep their defaults and return false,
        /// nothing is hidden.
        /// </summary>
        internal static Func<bool> HideVanilla = () => false;
        internal static Func<bool> HideKeys = () => false;
        internal static Func<bool> HideStatus = () => false;
        internal static Func<bool> HidePower = () => false;
        /// <summary>
        /// Only the first Hide of a root records its scale, so hiding it again every frame never
        /// overwrites the saved scale with zero.
        /// </summary>
        static readonly Dictionary<RectTransform, Vector3> hidden = new Dictionary<RectTransform, Vector3>();
        /// <summary>
        /// Fade state covers a single KeyHints instance at a time; addedFade records whether the
        /// CanvasGroup was created here or already existed.
        /// </summary>
        static CanvasGroup keyHintsFade;
        static KeyHints keyHintsOwner;
        static bool addedFade;
        static float keyHintsAlpha;

        /// <summary>
        /// Health, stamina, eitr and adrenaline roots are hidden on every frame that HideVanilla
        /// holds. Status and power are checked on their own each frame, so switching off one option
        /// restores only that root. When HideVanilla is false, every hidden root and the key hints
        /// are restored together.
        /// </summary>
        static void Postfix(Hud __instance)
        {
            if (HideVanilla())
            {
                Hide(__instance.m_healthPanel);
                Hide(__instance.m_staminaBar2Root);
                Hide(__instance.m_eitrBarRoot);
                Hide(__instance.m_adrenalineBarRoot);
                if (HideStatus()) Hide(__instance.m_statusEffectListRoot);
                else Restore(__instance.m_statusEffectListRoot);
                if (HidePower()) Hide(__instance.m_gpRoot);
                else Restore(__instance.m_gpRoot);
                SyncKeyHints(KeyHints.instance);
            }
            else Restore();
        }

        /// <summary>
        /// Key hints are faded only when both HideVanilla and HideKeys hold; otherwise any fade
        /// applied earlier is undone.
        /// </summary>
        internal static void SyncKeyHints(KeyHints hints)
        {
            if (!HideVanilla() || !HideKeys())
            {
                RestoreKeyHints();
                return;
            }
            if (!hints) return;
            // When a different KeyHints instance arrives, the old one is restored and released
            // before the new one is adopted.
            if (keyHintsOwner != hints) RestoreKeyHints();
            if (!keyHintsFade)
            {
                keyHintsOwner = hints;
                // An existing CanvasGroup is reused, and one is added only when none exists.
                addedFade = !hints.TryGetComponent(out keyHintsFade);
                if (addedFade) keyHintsFade = hints.gameObject.AddComponent<CanvasGroup>();
                // The alpha is saved once per adoption, before it is forced to zero, so restoring
                // brings back the earlier value instead of 0.
                keyHintsAlpha = keyHintsFade.alpha;
            }
            // This is set on every call, not only when the instance is adopted.
            keyHintsFade.alpha = 0f;
        }

        /// <summary>
        /// Sets the saved alpha back and destroys the group only if it was added here. Clearing
        /// both references makes the next SyncKeyHints adopt again from scratch.
        /// </summary>
        static void RestoreKeyHints()
        {
            if (keyHintsFade)
            {
                keyHintsFade.alpha = keyHintsAlpha;
                if (addedFade) UnityEngine.Object.Destroy(keyHintsFade);
            }
            keyHintsFade = null;
            keyHintsOwner = null;
        }

        static void Hide(RectTransform root)
        {
            if (!root) return;
            if (!hidden.ContainsKey(root)) hidden[root] = root.localScale;
            root.localScale = Vector3.zero;
        }

        static void Restore(RectTransform root)
        {
            // Roots that were never hidden here keep whatever scale they have.
            if (!root || !hidden.TryGetValue(root, out Vector3 scale)) return;
            root.localScale = scale;
            hidden.Remove(root);
        }

        internal static void Restore()
        {
            // Keys destroyed in the meantime fail the Unity null check and are skipped, and the
            // map is then emptied regardless.
            foreach (var pair in hidden)
                if (pair.Key) pair.Key.localScale = pair.Value;
            hidden.Clear();
            RestoreKeyHints();
        }
    }

    // Runtime key changes may announce before the next HUD frame or while the
    // vanilla panel is hidden, so configuration alone is not a sufficient witness.
    [HarmonyPatch(typeof(KeyHints), "Awake")]
    static class VanillaKeyHintsAwakePatch
    {
        static void Postfix(KeyHints __instance) => VanillaHudPatch.SyncKeyHints(__instance);
    }

    [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
    static class VanillaKeyHintsUpdatePatch
    {
        static void Postfix(KeyHints __instance) => VanillaHudPatch.SyncKeyHints(__instance);
    }

    [HarmonyPatch(typeof(Hud), "StaminaBarEmptyFlash")]
    static class StaminaFeedbackPatch
    {
        /// <summary>
        /// Invoked after every StaminaBarEmptyFlash; the null-conditional call makes it a no-op
        /// when nothing is subscribed.
        /// </summary>
        internal static Action Exhausted;
        static void Postfix() => Exhausted?.Invoke();
    }

    sealed class ItemNotifications : IDisposable
    {
        /// <summary>
        /// Lifetimes are in seconds of Time.unscaledTime.
        /// </summary>
        const float PickupLife = 2.2f;
        const float UnlockLife = 4.5f;

        readonly RectTransform parent, pickupRoot, pickupMotion, unlockRoot, unlockMotion;
        readonly CanvasGroup pickupFade, unlockFade;
        readonly TextMeshProUGUI pickupText, unlockTopic, unlockName;
        readonly Image unlockIcon;
        readonly PickupQueue pickups = new PickupQueue();
        readonly Queue<(Sprite Icon, string Topic, string Name)> unlocks =
            new Queue<(Sprite, string, string)>();
        readonly List<TextOutline> outlines = new List<TextOutline>();
        readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// The value -1 never equals a Revision being compared, so it forces the pickup text to be
        /// rebuilt.
        /// </summary>
        int pickupRevision = -1;
        float pickupBorn, pickupPulse, unlockBorn;
        bool unlocking, disposed;

        /// <summary>
        /// Becomes false after Dispose, or once either root has been destroyed, by the Unity null
        /// check.
        /// </summary>
        internal bool Alive => !disposed && pickupRoot && unlockRoot;
        internal bool HasPickup => pickups.HasItems;
        internal RectTransform ActiveUnlock => unlocking ? unlockRoot : null;

        internal ItemNotifications(Theme theme, Transform hud)
        {
            parent = (RectTransform)hud;

            pickupRoot = Ugui.Node(hud, "Ironbound Item Pickups");
            pickupRoot.anchorMin = pickupRoot.anchorMax = pickupRoot.pivot = new Vector2(.5f, 0f);
            pickupRoot.sizeDelta = new Vector2(580f, 44f);
            pickupMotion = Ugui.Stretch(Ugui.Node(pickupRoot, "Pickup motion"), 0f);
            pickupFade = Fade(pickupRoot);
            pickupText = Ugui.Stretch(Ugui.Text(pickupMotion, "Picked item and quantity", "", theme.Heading, 25f,
                Palette.Bone, TextAlignmentOptions.Center), 0f);
            pickupText.enableAutoSizing = true;
            pickupText.fontSizeMin = 15f;
            pickupText.fontSizeMax = 25f;
            outlines.Add(new TextOutline(pickupText, true));

            unlockRoot = Ugui.Node(hud, "Ironbound Recipe Milestones");
            unlockRoot.anchorMin = unlockRoot.anchorMax = unlockRoot.pivot = new Vector2(1f, 1f);
            unlockRoot.sizeDelta = new Vector2(300f, 90f);
            unlockMotion = Ugui.Stretch(Ugui.Node(unlockRoot, "Unlock motion"), 0f);
            unlockFade = Fade(unlockRoot);
            Ugui.Stretch(Ugui.Image(unlockMotion, "Surface", theme.PackSurface, Palette.Hex(0x0C0F11, .8f)), 0f);
            Ugui.At(Ugui.Image(unlockMotion, "Milestone accent", theme.White, Palette.Gold), 0f, 10f, 2f, 70f);
            unlockIcon = Ugui.At(Ugui.ItemIcon(Ugui.Image(unlockMotion, "Recipe icon", null, Color.white)), 16f, 30f, 38f, 38f);
            unlockTopic = Ugui.At(Ugui.Text(unlockMotion, "Unlock topic", "", theme.Strong, 11f,
                Palette.Gold, TextAlignmentOptions.Left, 1.4f), 66f, 13f, 218f, 19f);
            unlockName = Ugui.At(Ugui.Text(unlockMotion, "Unlocked recipe", "", theme.Heading, 20f,
                Palette.Bone, TextAlignmentOptions.Left, wrap: true), 66f, 34f, 218f, 46f);
            unlockName.enableAutoSizing = true;
            unlockName.fontSizeMin = 13f;
            unlockName.fontSizeMax = 20f;
            outlines.Add(new TextOutline(unlockTopic, true));
            outlines.Add(new TextOutline(unlockName, true));
        }

        /// <summary>
        /// The group starts invisible and neither blocks raycasts nor is interactable, so the
        /// notifications never take clicks.
        /// </summary>
        static CanvasGroup Fade(RectTransform rect)
        {
            var fade = rect.gameObject.AddComponent<CanvasGroup>();
            fade.blocksRaycasts = fade.interactable = false;
            fade.alpha = 0f;
            return fade;
        }

        internal void Pickup(string name, int amount) => pickups.Add(name, amount);

        internal void Unlock(Sprite icon, string topic, string name) =>
            unlocks.Enqueue((icon, topic, name));

        internal void Tick(float hudScale)
        {
            if (!Alive) return;
            bool visible = !Hud.IsUserHidden();
            pickupRoot.gameObject.SetActive(visible);
            unlockRoot.gameObject.SetActive(visible);
            // The scale is capped so each root fits the parent width minus a 24 unit margin; for
            // example, with a width of 484 the cap is (484-24)/580 ≈ 0.79 for pickups. Max(1, …)
            // keeps the cap positive when the width is 24 or less.
            pickupRoot.localScale = Vector3.one * Mathf.Min(hudScale, Mathf.Max(1f, parent.rect.width - 24f) / 580f);
            unlockRoot.localScale = Vector3.one * Mathf.Min(hudScale, Mathf.Max(1f, parent.rect.width - 24f) / 300f);
            Place();
            float now = Time.unscaledTime;
            // Advances when there is no current entry or the current one has lived PickupLife,
            // then restarts the clock and forces a text rebuild.
            if (pickups.Current == null || now - pickupBorn >= PickupLife) {
                pickups.Next();
                pickupBorn = now;
                pickupRevision = -1;
            }
            var pickup = pickups.Current;
            if (pickup != null)
            {
                // Text is rebuilt only when the entry's Revision differs from the one last shown,
                // and each rebuild restarts the bounce pulse.
                if (pickupRevision != pickup.Revision) {
                    pickupText.text = "<color=#E6C779><b>" + pickup.Name + "</b></color>  <b>+" + pickup.Amount + "</b>";
                    pickupRevision = pickup.Revision;
                    pickupPulse = now;
                }
                float age = now - pickupBorn;
                float pulse = now - pickupPulse;
                // This is a damped sine around a scale of 1 with amplitude .22; after 0.3 s the
                // envelope is e^-3.3 ≈ 0.037, so the wobble has all but stopped.
                float bounce = 1f + .22f * Mathf.Exp(-11f * pulse) * Mathf.Sin(pulse * 23f);
                pickupMotion.localScale = Vector3.one * bounce;
                // Rises quickly from 16 units below its rest position, then drifts up by 5 units
                // over the full lifetime.
                pickupMotion.anchoredPosition = new Vector2(0f, -16f * Mathf.Exp(-14f * age) + 5f * Mathf.Clamp01(age / PickupLife));
                // Fades in over 0.09 s and out over the last 0.35 s; at an age of 2.0 s the alpha
                // is (2.2-2.0)/.35 ≈ 0.57.
                pickupFade.alpha = Mathf.Clamp01(age / .09f) * Mathf.Clamp01((PickupLife - age) / .35f);
            }
            else pickupFade.alpha = 0f;

            // Only one card shows at a time, and the next is dequeued only after the current one
            // expires.
            if (unlocking && now - unlockBorn >= UnlockLife) unlocking = false;
            if (!unlocking && unlocks.Count > 0) {
                var unlock = unlocks.Dequeue();
                unlockIcon.sprite = unlock.Icon;
                // The Sprite converts to bool, so the icon is disabled when there is none.
                unlockIcon.enabled = unlock.Icon;
                unlockTopic.text = unlock.Topic.ToUpperInvariant();
                unlockName.text = unlock.Name;
                unlocking = true;
                unlockBorn = now;
            }
            float unlockAge = now - unlockBorn;
            // Fades in over 0.25 s and out over the last 0.5 s, and stays at 0 while no card is
            // active.
            unlockFade.alpha = unlocking
                ? Mathf.Clamp01(unlockAge / .25f) * Mathf.Clamp01((UnlockLife - unlockAge) / .5f) : 0f;
            // Slides in from 24 units to the right, easing toward 0.
            unlockMotion.anchoredPosition = new Vector2(24f * Mathf.Exp(-10f * unlockAge), 0f);
            // Outlines are synced after the text changes made above in this frame.
            foreach (var outline in outlines) outline.Sync();
        }

        void Place()
        {
            // By default the banner sits 240 units above the bottom centre. While the vitals panel
            // is shown it is moved 18 units above that panel's top edge, centred on it, and then
            // clamped to the screen.
            var vitals = IronboundHud.ShownVitals;
            pickupRoot.anchoredPosition = new Vector2(0f, 240f);
            if (vitals && vitals.gameObject.activeInHierarchy)
                pickupRoot.position = vitals.TransformPoint(new Vector3(vitals.rect.center.x, vitals.rect.yMax + 18f, 0f));
            Utils.ClampUIToScreen(pickupRoot);
            // The corners array is reused across calls instead of being allocated each frame.
            NotificationPlacement.BesideMinimap(unlockRoot, parent, corners);
        }

        /// <summary>
        /// Drops every queued entry, ends the current card and resets both fades.
        /// </summary>
        internal void Clear()
        {
            pickups.Clear();
            unlocks.Clear();
            unlocking = false;
            UiLifetime.ResetAlpha(pickupFade);
            UiLifetime.ResetAlpha(unlockFade);
        }

        public void Dispose()
        {
            // Repeated calls return here, so the roots are destroyed at most once.
            if (disposed) return;
            disposed = true;
            Clear();
            UiLifetime.DestroyRoot(pickupRoot);
            UiLifetime.DestroyRoot(unlockRoot);
        }
    }
}
