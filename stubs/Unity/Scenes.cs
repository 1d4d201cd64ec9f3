// Stand-in for the Unity engine's scene management: the active scene and its change event.
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene()
        {
            return _active;
        }

        // Unloads every root object not kept with DontDestroyOnLoad, then makes the named scene active.
        public static void LoadScene(string sceneName)
        {
            foreach (Object obj in Object.Live.ToArray())
            {
                if (obj is GameObject gameObject && gameObject.transform.parent == null && !gameObject.KeepOnSceneLoad)
                {
                    Object.Destroy(gameObject);
                }
            }
            Scene previous = _active;
            _active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(previous, _active);
        }
    }
}
