// Working replacement of Jotunn's GUIManager: announces the custom GUI of each loaded scene and blocks the game's player input on request.
using System;
using UnityEngine.SceneManagement;

namespace Jotunn.Managers
{
    public static class GUIManager
    {
        private static int blocks;

        /// <summary>Raised once the custom GUI has been built for a newly loaded scene.</summary>
        public static event Action OnCustomGUIAvailable;

        /// <summary>Each true holds the game's player input and cursor back until a matching false.</summary>
        public static void BlockInput(bool state)
        {
            blocks = Math.Max(0, blocks + (state ? 1 : -1));
            PlayerController.InputBlocked = blocks > 0;
        }

        /// <summary>
        /// Builds the GUI of a loaded scene: blocks taken in the old scene end and the event is
        /// raised. Jotunn's plug-in calls it on every SceneManager.sceneLoaded.
        /// </summary>
        internal static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Reset();
            OnCustomGUIAvailable?.Invoke();
        }

        internal static void Reset()
        {
            blocks = 0;
            PlayerController.InputBlocked = false;
        }
    }
}
