// Stand-in for Unity (UnityEngine.SceneManagement): written from this project's callers, not
// Unity's code. Scenes are built by code that the host registers per build index; a load takes
// effect at the start of the next frame, replaces the old scene (DontDestroyOnLoad roots stay)
// and fires sceneLoaded.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    internal sealed class SceneData
    {
        private static int s_nextHandle;
        internal readonly string name;
        internal readonly int buildIndex;
        internal readonly int handle = ++s_nextHandle;
        internal readonly List<GameObject> roots = new List<GameObject>();
        internal bool isLoaded;

        internal SceneData(string name, int buildIndex)
        {
            this.name = name;
            this.buildIndex = buildIndex;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly SceneData _data;

        internal Scene(SceneData data) { _data = data; }

        public string name => _data != null ? _data.name : "";
        public int buildIndex => _data != null ? _data.buildIndex : -1;
        public bool isLoaded => _data != null && _data.isLoaded;
        public int handle => _data != null ? _data.handle : 0;
        public bool IsValid() => _data != null;

        public GameObject[] GetRootGameObjects() => _data != null ? _data.roots.ToArray() : new GameObject[0];

        public static bool operator ==(Scene a, Scene b) => a._data == b._data;
        public static bool operator !=(Scene a, Scene b) => a._data != b._data;
        public override bool Equals(object obj) => obj is Scene s && s._data == _data;
        public override int GetHashCode() => _data != null ? _data.handle : 0;
    }

    public static class SceneManager
    {
        internal static readonly List<(string name, Action build)> BuildList = new List<(string, Action)>();
        private static readonly List<(int index, LoadSceneMode mode, AsyncOperation op)> s_pending = new List<(int, LoadSceneMode, AsyncOperation)>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount => Engine.LoadedScenes.Count;
        public static int sceneCountInBuildSettings => BuildList.Count;

        public static Scene GetActiveScene() => new Scene(Engine.ActiveScene);
        public static Scene GetSceneAt(int index) => new Scene(Engine.LoadedScenes[index]);

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(IndexOf(sceneName), mode);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Queue(sceneBuildIndex, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(IndexOf(sceneName), mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Queue(sceneBuildIndex, mode);

        private static int IndexOf(string sceneName)
        {
            for (int i = 0; i < BuildList.Count; i++)
            {
                // Only an exact match on the registered name is found, whereas Unity's scene
                // loading also accepts a scene's path.
                if (BuildList[i].name == sceneName) return i;
            }
            return -1;
        }

        private static AsyncOperation Queue(int index, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            if (index < 0 || index >= BuildList.Count)
            {
                Debug.LogError("Scene with build index " + index + " couldn't be loaded: not in the build list.");
                op.Complete();
                return op;
            }
            s_pending.Add((index, mode, op));
            return op;
        }

        internal static void ProcessPendingLoads()
        {
            while (s_pending.Count > 0)
            {
                var (index, mode, op) = s_pending[0];
                s_pending.RemoveAt(0);
                LoadNow(index, mode);
                op.Complete();
            }
        }

        internal static void LoadNow(int index, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData old in Engine.LoadedScenes.ToArray())
                {
                    foreach (GameObject root in old.roots.ToArray()) Engine.DestroyNow(root);
                    old.isLoaded = false;
                }
                Engine.LoadedScenes.Clear();
                Engine.Objects.RemoveAll(g => g._destroyed);
            }
            var scene = new SceneData(BuildList[index].name, index) { isLoaded = true };
            Engine.LoadedScenes.Add(scene);
            SceneData previous = Engine.ActiveScene;
            Engine.ActiveScene = scene;
            Engine.Suspend();
            try
            {
                BuildList[index].build?.Invoke();
            }
            finally
            {
                Engine.Resume();
            }
            if (mode == LoadSceneMode.Additive && previous != null && previous.isLoaded) Engine.ActiveScene = previous;
            sceneLoaded?.Invoke(new Scene(scene), mode);
        }

        internal static void Reset()
        {
            s_pending.Clear();
            sceneLoaded = null;
        }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex)
        {
            if (buildIndex < 0 || buildIndex >= SceneManager.BuildList.Count) return "";
            // The path is built from a fixed folder and the registered name, whereas Unity returns
            // the path stored in the build settings.
            return "Assets/Scenes/" + SceneManager.BuildList[buildIndex].name + ".unity";
        }
    }
}
