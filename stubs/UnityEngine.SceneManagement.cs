// Stand-in for the engine's scene loading (UnityEngine.SceneManagement): scenes are built in code by
// StandInLevel; loading is immediate.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Single destroys every root object not kept by DontDestroyOnLoad and builds the scene;
        /// Additive builds nothing. Both then report the load.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in Object.Live.OfType<GameObject>())
                {
                    if (go.transform.parent == null && !go.dontDestroyOnLoad) go.DestroyHierarchy();
                }
                StandInLevel.Build(sceneName);
            }
            sceneLoaded?.Invoke(new Scene { name = sceneName }, mode);
        }

        internal static void ClearCallbacks()
        {
            sceneLoaded = null;
        }
    }
}
