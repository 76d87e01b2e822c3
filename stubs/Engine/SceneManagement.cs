// Stand-in for UnityEngine.SceneManagement: one active scene at a time, loaded by name; each load gets a new handle.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name, int handle)
        {
            this.name = name;
            this.handle = handle;
        }

        public string name { get; }
        public int handle { get; }
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public static class SceneManager
    {
        private static int lastHandle = 1;
        private static Scene active = new Scene("start", 1);

        /// <summary>Raised after a scene has loaded and become active.</summary>
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// Replaces the active scene: every root object not kept by DontDestroyOnLoad is destroyed,
        /// then the new scene, with a new handle, becomes active and sceneLoaded is raised.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            var roots = Registry.live.Values.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && !g.dontDestroy).ToList();
            foreach (var root in roots) Object.DestroyImmediate(root);
            active = new Scene(sceneName, ++lastHandle);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            lastHandle = 1;
            active = new Scene("start", 1);
            sceneLoaded = null;
        }
    }
}
