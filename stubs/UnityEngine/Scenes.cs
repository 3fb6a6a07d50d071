// Stand-in for the Unity engine's scene management: loaded scenes and the active one. Objects
// made before any scene is loaded lie in none, as prefabs do. Written from the callers' use.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public bool isLoaded { get { return SceneManager.loaded.ContainsKey(handle); } }
        public bool IsValid() { return isLoaded; }
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<int, string> loaded = new Dictionary<int, string>();
        static int lastHandle, activeHandle;

        public static Scene GetActiveScene() { return new Scene { handle = activeHandle }; }

        /// <summary>Unloads every loaded scene, destroying its objects, and makes the new one active.</summary>
        public static void LoadScene(string sceneName)
        {
            var roots = Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && g.scene.IsValid()).ToArray();
            foreach (GameObject root in roots) root.DestroyNow();
            loaded.Clear();
            activeHandle = ++lastHandle;
            loaded.Add(activeHandle, sceneName);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            go.rootScene = scene;
            PlayerLoop.Refresh(go);
        }
    }
}
