// Working replacement of Jotunn's plug-in: loaded as com.jotunn.jotunn 2.30.2, it keeps its managers in step with the game each frame.
using BepInEx;
using Jotunn.Managers;
using UnityEngine.SceneManagement;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.30.2";

        private void Awake()
        {
            _ = InputManager.Instance;
            _ = LocalizationManager.Instance;
            _ = MinimapManager.Instance;
            SceneManager.sceneLoaded += GUIManager.OnSceneLoaded;
            Logger.LogInfo($"Jotunn {Version} ready");
        }

        /// <summary>
        /// Registers buttons with a new input system, re-applies translations after a language
        /// change and follows the map.
        /// </summary>
        private void Update()
        {
            InputManager.Instance.Update();
            LocalizationManager.Instance.Update();
            MinimapManager.Instance.Update();
        }

        /// <summary>Forgets every registration, so a new session starts clean.</summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= GUIManager.OnSceneLoaded;
            InputManager.Instance.Reset();
            LocalizationManager.Instance.Reset();
            MinimapManager.Instance.Reset();
            GUIManager.Reset();
        }
    }
}
