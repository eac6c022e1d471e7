// Stand-in for the Unity player, Time, Application, Debug and the yield types: written from this
// project's callers, not Unity's code. UnityPlayer is the entry the host example calls to register
// the build scenes, start and run frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>What the Unity player does for a built game, driven by the host.</summary>
    public static class UnityPlayer
    {
        private static string s_dataPath;

        /// <summary>Folder behind Application.persistentDataPath (PlayerPrefs live there).</summary>
        public static string DataPath
        {
            get => s_dataPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "game-player");
            set
            {
                s_dataPath = value;
                PlayerPrefs.Reload();
            }
        }

        public static bool QuitRequested { get; internal set; }

        /// <summary>Adds a scene to the build list; its build index is the order of registration.</summary>
        public static void RegisterScene(string name, Action build) => SceneManager.BuildList.Add((name, build));

        /// <summary>
        /// Runs the [RuntimeInitializeOnLoadMethod] methods of the given assemblies around the load
        /// of build scene 0, as the player does at start.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            // From here on this thread is the game's main thread.
            System.Threading.SynchronizationContext.SetSynchronizationContext(Engine.Context);
            var early = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            var late = new List<MethodInfo>();
            foreach (Assembly a in assemblies)
            {
                foreach (Type t in a.GetTypes())
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr == null) continue;
                        if (attr.loadType == RuntimeInitializeLoadType.AfterSceneLoad) late.Add(m);
                        else early.Add((attr.loadType, m));
                    }
                }
            }
            RuntimeInitializeLoadType[] order = { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad };
            early.Sort((x, y) => Array.IndexOf(order, x.Item1).CompareTo(Array.IndexOf(order, y.Item1)));
            foreach (var e in early) e.Item2.Invoke(null, null);
            if (SceneManager.BuildList.Count > 0) SceneManager.LoadNow(0, LoadSceneMode.Single);
            foreach (MethodInfo m in late) m.Invoke(null, null);
        }

        /// <summary>Runs one frame of the given length in seconds.</summary>
        public static void Frame(float deltaTime = 1f / 60f) => Engine.Frame(deltaTime);

        /// <summary>Ends the game: every object is destroyed and the build list cleared, so a new Start begins afresh.</summary>
        public static void Shutdown()
        {
            Engine.Reset();
            SceneManager.Reset();
            SceneManager.BuildList.Clear();
            Physics.Reset();
            Time.Reset();
            QuitRequested = false;
        }

        /// <summary>Builds prefab assets: objects made inside are outside every scene and get no messages.</summary>
        public static T BuildAsset<T>(Func<T> build)
        {
            Engine.BuildingAssets++;
            try
            {
                return build();
            }
            finally
            {
                Engine.BuildingAssets--;
            }
        }
    }

    public static class Time
    {
        private static bool s_inFixed;
        private static float s_fixedAccumulator;

        public static float deltaTime => s_inFixed ? fixedDeltaTime : unscaledDeltaTime * timeScale;
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            time += dt * timeScale;
            s_fixedAccumulator += dt * timeScale;
        }

        internal static void BeginFixed() => s_inFixed = true;

        internal static bool StepFixed()
        {
            if (s_fixedAccumulator < fixedDeltaTime) return false;
            s_fixedAccumulator -= fixedDeltaTime;
            return true;
        }

        internal static void EndFixed() => s_inFixed = false;

        internal static void Reset()
        {
            unscaledDeltaTime = 0f;
            unscaledTime = 0f;
            time = 0f;
            s_fixedAccumulator = 0f;
            timeScale = 1f;
        }
    }

    public enum UserAuthorization { WebCam = 1, Microphone = 2 }

    public static class Application
    {
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;

        /// <summary>The entry assembly's version, as major.minor.build.</summary>
        public static string version
        {
            get
            {
                Version v = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);
                return v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
            }
        }

        public static string persistentDataPath => UnityPlayer.DataPath;

        public static void Quit()
        {
            if (UnityPlayer.QuitRequested) return;
            UnityPlayer.QuitRequested = true;
            foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                Engine.Send(b, "OnApplicationQuit");
            PlayerPrefs.Save();
        }

        /// <summary>The stand-in grants every permission.</summary>
        public static bool HasUserAuthorization(UserAuthorization mode) => true;

        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);

        private static void Write(string level, object message)
        {
            if (Environment.GetEnvironmentVariable("UNITY_LOG_QUIET") == "1") return;
            Console.Error.WriteLine(level + message);
        }
    }

    public class YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        private volatile bool _isDone;
        private float _progress;

        public bool isDone => _isDone;
        public float progress => _isDone ? 1f : _progress;
        public event Action<AsyncOperation> completed;

        internal void SetProgress(float p) => _progress = p;

        internal void Complete()
        {
            _isDone = true;
            completed?.Invoke(this);
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
}
