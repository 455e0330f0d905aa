/*
 * Loaded scenes are kept in a list with rising handles; a single load destroys the root objects of
 * every loaded scene that are not kept across loads, and moves the other objects into the new
 * active scene.
 */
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
        public int buildIndex { get; internal set; }
        public bool IsValid() => handle != 0;
        public bool isLoaded => handle != 0 && SceneManager.Loaded.Contains(this);
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object obj) => obj is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static int nextHandle = 1;
        internal static readonly System.Collections.Generic.List<Scene> Loaded = new System.Collections.Generic.List<Scene>();
        private static Scene active = Add("Startup", 0);

        /// <summary>The game's scenes, by build index.</summary>
        public static readonly string[] BuildScenes = { "Startup", "Hub", "LoadingScreen", "GameSession", "Results" };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        private static Scene Add(string name, int index)
        {
            var scene = new Scene { name = name, handle = nextHandle++, buildIndex = index };
            Loaded.Add(scene);
            return scene;
        }

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName) => LoadScene(System.Array.IndexOf(BuildScenes, sceneName), LoadSceneMode.Single);

        /// <summary>Loads a scene. A single load replaces the loaded scenes: every object not kept across loads is destroyed.</summary>
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            string name = sceneBuildIndex >= 0 && sceneBuildIndex < BuildScenes.Length ? BuildScenes[sceneBuildIndex] : "Scene" + sceneBuildIndex;
            // The load finishes within this call, sceneLoaded included, whereas Unity's LoadScene
            // completes on the next frame.
            if (mode == LoadSceneMode.Single)
            {
                foreach (Scene old in Loaded.ToArray()) Unload(old);
                Scene scene = Add(name, sceneBuildIndex);
                active = scene;
                foreach (GameObject go in GameObject.All) if (!go.dontDestroyOnLoad) go.scene = active;
                sceneLoaded?.Invoke(scene, mode);
            }
            else sceneLoaded?.Invoke(Add(name, sceneBuildIndex), mode);
        }

        private static void Unload(Scene scene)
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (!go.destroyed && go.transform.parent == null && go.scene == scene && !go.dontDestroyOnLoad) go.DestroyNow();
            Loaded.Remove(scene);
            sceneUnloaded?.Invoke(scene);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (Loaded.Contains(scene)) Unload(scene);
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex)
        {
            foreach (Scene scene in Loaded.Where(s => s.buildIndex == sceneBuildIndex).ToArray()) Unload(scene);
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
