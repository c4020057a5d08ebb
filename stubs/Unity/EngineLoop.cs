// Stand-in for the engine's player loop, Time, scenes (SceneManager, Scene, AsyncOperation), Application,
// Screen, Cursor and Debug. EngineLoop is the stand-in's own driver: the start and the tests advance frames
// and load scenes by name through it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Stand-in only: drives the loop as the engine's player loop would. Each frame runs the fixed steps that
    /// fall into it (FixedUpdate, then WaitForFixedUpdate coroutines), Start, Update, the coroutines, scene
    /// loads, tweens, LateUpdate, WaitForEndOfFrame coroutines and the destroys that are due.
    /// </summary>
    public static class EngineLoop
    {
        public enum Phase { None, Fixed, AfterFixed, Update, EndOfFrame }

        /// <summary>Seconds of game time per frame.</summary>
        public static float FrameTime = 1f / 60f;

        /// <summary>What a scene holds when it is loaded by name: run after the old scene is gone, before sceneLoaded.</summary>
        public static readonly Dictionary<string, Action> SceneContents = new Dictionary<string, Action>();

        /// <summary>Per-frame work of other stand-in libraries (tweens), run after the coroutines and before LateUpdate.</summary>
        public static event Action Tick;

        internal static Phase CurrentPhase { get; private set; }
        internal static int FixedStepCount { get; private set; }

        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float due)> s_destroys = new List<(Object, float)>();
        internal static readonly List<AsyncOperation> s_operations = new List<AsyncOperation>();

        internal static void Register(MonoBehaviour b) => s_behaviours.Add(b);
        internal static void AddCoroutine(Coroutine c) => s_coroutines.Add(c);
        internal static void ScheduleDestroy(Object obj, float due) => s_destroys.Add((obj, due));

        /// <summary>Runs the given number of frames.</summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>Runs frames until the given seconds of game time have passed.</summary>
        public static void RunFor(float seconds)
        {
            float end = Time.time + seconds - 1e-5f;
            while (Time.time < end) Frame();
        }

        /// <summary>Loads a scene by name at once, as SceneManager.LoadScene does; build (else SceneContents) fills it before sceneLoaded fires.</summary>
        public static void LoadScene(string name, Action build = null) => SceneManager.Load(name, build);

        /// <summary>The application gains or loses focus: Application.isFocused and OnApplicationFocus.</summary>
        public static void SetFocus(bool focus)
        {
            Application.isFocused = focus;
            foreach (var b in Live()) b.Call("OnApplicationFocus", focus);
        }

        private static List<MonoBehaviour> Live()
        {
            s_behaviours.RemoveAll(b => b.m_destroyed);
            return s_behaviours.Where(b => b.isActiveAndEnabled).ToList();
        }

        private static void Send(string message)
        {
            foreach (var b in s_behaviours.ToList())
                if (b.isActiveAndEnabled) b.Call(message);
        }

        private static void ResumeCoroutines(Phase phase)
        {
            CurrentPhase = phase;
            s_coroutines.RemoveAll(c => c.Done);
            foreach (var c in s_coroutines.ToList())
                if (c.Ready(phase)) c.Step();
        }

        private static void Frame()
        {
            Time.BeginFrame(FrameTime);

            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                Time.BeginFixedStep();
                FixedStepCount++;
                CurrentPhase = Phase.Fixed;
                Send("FixedUpdate");
                ResumeCoroutines(Phase.AfterFixed);
                Time.EndFixedStep();
            }

            CurrentPhase = Phase.Update;
            foreach (var b in s_behaviours.ToList())
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; b.Call("Start"); }
            Send("Update");
            ResumeCoroutines(Phase.Update);

            foreach (var op in s_operations.ToList()) op.Advance();
            s_operations.RemoveAll(o => o.isDone);

            Tick?.Invoke();
            Send("LateUpdate");

            ResumeCoroutines(Phase.EndOfFrame);
            foreach (var d in s_destroys.ToList())
            {
                if (d.due > Time.time + 1e-5f) continue;
                s_destroys.Remove(d);
                if (d.obj != null) d.obj.DestroyNow();
            }
            CurrentPhase = Phase.None;
        }
    }

    public static class Time
    {
        private static float s_time, s_deltaTime, s_unscaledTime, s_unscaledDeltaTime, s_fixedTime, s_realtime;
        private static bool s_inFixed;

        public static float time => s_inFixed ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float fixedTime => s_fixedTime;
        /// <summary>
        /// Returns the fixed time, which here advances with timeScale, so it differs from Unity's
        /// unscaled fixed clock whenever timeScale is not 1.
        /// </summary>
        public static float fixedUnscaledTime => s_fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Advances by FrameTime each frame rather than by wall-clock time as in Unity. The double
        /// form reads the same float.
        /// </summary>
        public static float realtimeSinceStartup => s_realtime;
        public static double realtimeSinceStartupAsDouble => s_realtime;
        /// <summary>
        /// Not reset when a scene loads, unlike in Unity. It equals the frame's Time.time even
        /// during fixed steps.
        /// </summary>
        public static float timeSinceLevelLoad => s_time;
        /// <summary>
        /// Not smoothed: this is the current frame's scaled delta.
        /// </summary>
        public static float smoothDeltaTime => s_deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep => s_inFixed;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            s_unscaledDeltaTime = dt;
            s_unscaledTime += dt;
            s_realtime += dt;
            s_deltaTime = dt * timeScale;
            s_time += s_deltaTime;
        }
        internal static void BeginFixedStep() { s_fixedTime += fixedDeltaTime; s_inFixed = true; }
        internal static void EndFixedStep() => s_inFixed = false;
    }

    public class AsyncOperation : YieldInstruction
    {
        internal Action m_complete;
        private bool m_started;
        public bool isDone { get; private set; }
        public float progress { get; private set; }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;

        internal AsyncOperation(Action complete)
        {
            m_complete = complete;
            EngineLoop.s_operations.Add(this);
        }

        /// <summary>One frame of loading: the first frame gets to 0.9, activation finishes it.</summary>
        internal void Advance()
        {
            if (isDone) return;
            if (!m_started) { m_started = true; progress = 0.9f; return; }
            if (!allowSceneActivation) return;
            m_complete?.Invoke();
            progress = 1f;
            isDone = true;
            completed?.Invoke(this);
        }
    }

    public static class Application
    {
        public static bool isFocused { get; internal set; } = true;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Fixed values here, whereas Unity reads them from the project's player settings.
        /// </summary>
        public static string version => "1.0";
        public static string productName => "Game";
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to standard error with a prefix, rather than to Unity's log.
        /// </summary>
        public static void Log(object message) => Console.Error.WriteLine($"[Unity] {message}");
        public static void LogWarning(object message) => Console.Error.WriteLine($"[Unity warning] {message}");
        public static void LogError(object message) => Console.Error.WriteLine($"[Unity error] {message}");
        public static void LogException(Exception exception) => Console.Error.WriteLine($"[Unity exception] {exception}");
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public string name => SceneManager.NameOf(m_Handle);
        public string path => "Assets/Scenes/" + name + ".unity";
        /// <summary>
        /// Returns the scene handle, so loaded scenes get 3, 4, 5 and so on, not their index in the
        /// build settings.
        /// </summary>
        public int buildIndex => m_Handle;
        public bool isLoaded => SceneManager.IsLoaded(m_Handle);
        public bool IsValid() => m_Handle != 0;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return Object.s_live.OfType<GameObject>().Where(g => !g.m_destroyed && g.transform.parent == null && g.m_scene == h).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = 1;
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string> { [DontDestroyOnLoadHandle] = "DontDestroyOnLoad", [2] = "Start" };
        private static int s_nextHandle = 3;
        internal static int ActiveHandle { get; private set; } = 2;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static string NameOf(int handle) => s_names.TryGetValue(handle, out var n) ? n : "";
        internal static bool IsLoaded(int handle) => handle == ActiveHandle || handle == DontDestroyOnLoadHandle;

        public static int sceneCount => 1;
        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Loads at once through Load and ignores the mode, so Additive also replaces the active
        /// scene. Unity finishes a LoadScene on the next frame and keeps the old scene under
        /// Additive.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Load(sceneName, null);
        public static AsyncOperation LoadSceneAsync(string sceneName) => new AsyncOperation(() => Load(sceneName, null));
        /// <summary>
        /// The mode is dropped here as well.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName);

        /// <summary>Replaces the active scene: its objects go (DontDestroyOnLoad ones stay), the new one is filled and announced.</summary>
        internal static void Load(string sceneName, Action build)
        {
            var old = GetActiveScene();
            foreach (var root in old.GetRootGameObjects()) root.DestroyNow();
            s_names.Remove(old.handle);
            int handle = s_nextHandle++;
            s_names[handle] = sceneName;
            ActiveHandle = handle;
            sceneUnloaded?.Invoke(old);
            var scene = new Scene(handle);
            activeSceneChanged?.Invoke(old, scene);
            if (build != null || EngineLoop.SceneContents.TryGetValue(sceneName, out build)) build();
            // Always reports Single, whatever mode was asked for.
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }
    }
}
