using System.Linq;
using UnityEngine.Events;

// Stand-in for the Unity engine's scene manager: the active scene, loading one (which clears the
// objects of the last one but those kept across loads) and its events.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
        public bool IsValid() => handle != 0;
        public bool isLoaded => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object obj) => obj is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static int nextHandle = 1;
        private static Scene active = new Scene { name = "Startup", handle = nextHandle++ };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => active;

        /// <summary>Loads a scene in place of the active one: every object not kept across loads is destroyed.</summary>
        public static void LoadScene(string sceneName)
        {
            Scene old = active;
            foreach (GameObject go in GameObject.All.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad) go.DestroyNow();
            sceneUnloaded?.Invoke(old);
            active = new Scene { name = sceneName, handle = nextHandle++ };
            foreach (GameObject go in GameObject.All) if (!go.dontDestroyOnLoad) go.scene = active;
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (!go.destroyed && go.transform.parent == null && go.scene == scene && !go.dontDestroyOnLoad) go.DestroyNow();
            sceneUnloaded?.Invoke(scene);
            return new AsyncOperation();
        }
    }
}

namespace UnityEngine
{
    /// <summary>An engine operation; the stand-in's finish at once.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
        public float progress => 1f;
    }
}
