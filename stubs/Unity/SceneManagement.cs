// Stand-in for the game engine's scenes: the host lists the scenes and builds each one in
// sceneLoaded; a load takes effect at the end of the frame.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>Scene names in build order, set by the host.</summary>
        public static readonly List<string> scenesInBuild = new List<string>();
        /// <summary>Raised after a load, when the old scene is gone: the host builds the new one here.</summary>
        public static event System.Action<Scene> sceneLoaded;
        static Scene active = new Scene { name = "", buildIndex = -1 };
        static string pending;

        public static Scene GetActiveScene() => active;
        public static void LoadScene(string sceneName) => pending = sceneName;
        public static void LoadScene(int sceneBuildIndex) => pending = scenesInBuild[sceneBuildIndex];

        internal static void LoadPending()
        {
            if (pending == null) return;
            string sceneName = pending;
            pending = null;
            foreach (GameObject go in Engine.objects.ToArray())
                if (go.transform.parent == null && !go.persistent) Engine.DestroyNow(go);
            active = new Scene { name = sceneName, buildIndex = scenesInBuild.IndexOf(sceneName) };
            sceneLoaded?.Invoke(active);
        }

        internal static void Clear()
        {
            scenesInBuild.Clear();
            sceneLoaded = null;
            active = new Scene { name = "", buildIndex = -1 };
            pending = null;
        }
    }
}
