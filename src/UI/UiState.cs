/*
 * Tracks whether a modal window, search or text field is active, and Harmony patches use that to
 * stop Valheim reading movement, player actions, named buttons, the scroll wheel and the pause
 * menu while it is. SuppressMenuUntilFrame keeps BlocksGame true through a given frame number even
 * after every modal closes. The camera patch frees and shows the cursor whenever a modal is open.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ironbound.UI
{
    internal static class UiState
    {
        /// <summary>
        /// Fields registered by panels; destroyed or inactive ones are skipped, not removed, until
        /// Reset.
        /// </summary>
        internal static readonly List<TMP_InputField> TypingFields = new();
        internal static bool WindowOpen, SearchOpen;
        /// <summary>
        /// Inclusive: setting it to Time.frameCount + 1 blocks the current frame and the next.
        /// </summary>
        internal static int SuppressMenuUntilFrame;

        internal static bool ModalOpen => WindowOpen || SearchOpen;

        internal static bool Typing
        {
            get
            {
                foreach (var field in TypingFields)
                    if (field && field.isFocused && field.gameObject.activeInHierarchy) return true;
                return false;
            }
        }

        /// <summary>
        /// Broader than Typing: also checks the EventSystem's current selection for a focused
        /// TextMeshPro or legacy input field, so unregistered fields still block input.
        /// </summary>
        internal static bool TextFocused
        {
            get
            {
                if (Typing) return true;
                var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
                if (!selected || !selected.activeInHierarchy) return false;
                if (selected.TryGetComponent(out TMP_InputField tmp)) return tmp.isFocused;
                return selected.TryGetComponent(out InputField legacy) && legacy.isFocused;
            }
        }

        internal static bool BlocksGame => ModalOpen || Time.frameCount <= SuppressMenuUntilFrame;

        internal static void Reset()
        {
            WindowOpen = SearchOpen = false;
            TypingFields.Clear();
            SuppressMenuUntilFrame = 0;
        }
    }

    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
    internal static class BlockPlayerInputPatch
    {
        /// <summary>
        /// Only turns true into false, so input the game already refused stays refused.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (__result && (UiState.BlocksGame || UiState.TextFocused)) __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    internal static class BlockPlayerActionsPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            // Limited to the local player so other Player instances are unaffected.
            if (__result && __instance == Player.m_localPlayer && (UiState.BlocksGame || UiState.TextFocused))
                __result = false;
        }
    }

    [HarmonyPatch]
    internal static class BlockGameButtonsPatch
    {
        /// <summary>
        /// Patches the string overloads of all three ZInput button queries.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string method in new[] { "GetButtonDown", "GetButtonUp", "GetButton" })
                yield return AccessTools.Method(typeof(ZInput), method, new System.Type[] { typeof(string) });
        }

        private static bool Prefix(string name, ref bool __result)
        {
            if (!UiState.BlocksGame && !UiState.Typing) return true;
            // Menu blocks the other gameplay buttons; an extension may opt into this exact one.
            if (JotunnIntegration.AllowsButton(name)) return true;
            // Skipping the original reports the button as not pressed.
            __result = false;
            return false;
        }

        // Extensions may observe after we block; they must not submit while our modal is open.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(string name, ref bool __result)
        {
            // Repeats the prefix's test, so a true result set by another postfix reverts to false
            // while blocking applies.
            if ((UiState.BlocksGame || UiState.Typing) && !JotunnIntegration.AllowsButton(name)) __result = false;
        }
    }

    /// <summary>Our panels scroll independently of the camera.</summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class BlockScrollZoomPatch
    {
        private static void Postfix(ref float __result)
        {
            // Zeroed only for modals, not while typing or during frame suppression.
            if (UiState.ModalOpen) __result = 0f;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class FreeCursorPatch
    {
        /// <summary>
        /// Runs after the camera's own capture logic each frame, so an open modal keeps the cursor
        /// unlocked and visible.
        /// </summary>
        private static void Postfix()
        {
            if (!UiState.ModalOpen) return;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }

    [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
    internal static class SuppressPauseMenuPatch
    {
        /// <summary>
        /// Skips the menu's update while blocked unless its root is already active, so an open menu
        /// keeps updating.
        /// </summary>
        private static bool Prefix(Menu __instance) =>
            !UiState.BlocksGame || __instance.m_root.gameObject.activeSelf;
    }
}
