// Stand-in for the Unity engine (UnityEngine), not the engine: only what the game calls.
// UnityHost is the host-facing side: the console player and the tests run frames and feed input through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { LoadType = loadType; }
        internal RuntimeInitializeLoadType LoadType { get; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSecondsRealtime { internal readonly float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }
    public class AsyncOperation : YieldInstruction { internal bool done; public bool isDone => IsDoneCore(); internal virtual bool IsDoneCore() => done; }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner; internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait; internal double resumeAt; internal bool finished; internal int steppedFrame = -1;
    }

    public static class UnityHost
    {
        public const float FrameStep = 1f / 60f;
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static AsyncOperation pendingLoad;
        internal static int frameCount;
        /// <summary>The exit code given to Application.Quit, or null while the game runs.</summary>
        public static int? ExitCode { get; internal set; }
        /// <summary>Builds the scene; SceneManager.LoadScene calls it again after clearing the old one.</summary>
        public static Action SceneBuilder { get; set; }
        public static int FrameCount => frameCount;

        internal sealed class Messages
        {
            internal Action Start, Update, LateUpdate, OnGUI, OnEnable, OnDisable, OnDestroy; internal Func<IEnumerator> StartRoutine;
            internal Messages(MonoBehaviour target)
            {
                Start = Bind<Action>(target, "Start"); if (Start == null) StartRoutine = Bind<Func<IEnumerator>>(target, "Start");
                Update = Bind<Action>(target, "Update"); LateUpdate = Bind<Action>(target, "LateUpdate"); OnGUI = Bind<Action>(target, "OnGUI");
                OnEnable = Bind<Action>(target, "OnEnable"); OnDisable = Bind<Action>(target, "OnDisable"); OnDestroy = Bind<Action>(target, "OnDestroy");
            }
            static T Bind<T>(object target, string name) where T : Delegate
            {
                var returns = typeof(T).GetMethod("Invoke").ReturnType;
                for (var type = target.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (method != null) return method.ReturnType == returns ? (T)Delegate.CreateDelegate(typeof(T), target, method) : null;
                }
                return null;
            }
        }

        /// <summary>Destroys every object and clears time, input and the quit request, as a fresh start of the player.</summary>
        public static void Reset()
        {
            foreach (var go in gameObjects.Where(g => !g.destroyed && g.transform.parent == null).ToList()) DestroyNow(go);
            gameObjects.Clear(); components.Clear(); behaviours.Clear(); coroutines.Clear(); destroyQueue.Clear();
            pendingLoad = null; ExitCode = null; frameCount = 0;
            Time.Reset(); Input.Reset(); GuiRecorder.Clear(); Physics.Invalidate();
        }

        /// <summary>Calls every [RuntimeInitializeOnLoadMethod] static method of the given load type in the assemblies.</summary>
        public static void RunInitializers(RuntimeInitializeLoadType loadType, params Assembly[] assemblies)
        {
            foreach (var assembly in assemblies)
                foreach (var type in assembly.GetTypes())
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.LoadType == loadType) Guard(() => method.Invoke(null, null));
        }

        /// <summary>Runs one frame of FrameStep unscaled seconds.</summary>
        public static void Frame()
        {
            if (Networking.UnityWebRequest.AnyPending) System.Threading.Thread.Sleep((int)(FrameStep * 1000));
            Time.Advance(FrameStep);
            Input.BeginFrame();
            Physics.Invalidate();
            // Behaviours of the loaded scene start before those that scripts created, as at a scene load.
            foreach (var b in Snapshot().OrderBy(b => b.fromScene ? 0 : 1))
                if (b is MonoBehaviour m && !b.started && b.ActiveAndEnabled)
                {
                    b.started = true;
                    if (m.messages.Start != null) Guard(m.messages.Start);
                    else if (m.messages.StartRoutine != null) { IEnumerator routine = null; Guard(() => routine = m.messages.StartRoutine()); if (routine != null) StartCoroutine(m, routine); }
                }
            foreach (var b in Snapshot()) if (b is MonoBehaviour m && m.started && m.messages.Update != null && b.ActiveAndEnabled) Guard(m.messages.Update);
            ResumeCoroutines(false);
            foreach (var b in Snapshot()) if (!(b is MonoBehaviour) && b.ActiveAndEnabled) Guard(b.EngineUpdate);
            foreach (var b in Snapshot()) if (b is MonoBehaviour m && m.started && m.messages.LateUpdate != null && b.ActiveAndEnabled) Guard(m.messages.LateUpdate);
            GuiPass();
            // As in Unity, the event pass that handled a click is followed by a repaint pass, so the frame shows its result.
            if (GuiRecorder.Clicked) GuiPass();
            GUI.EndFrame();
            ResumeCoroutines(true);
            FlushDestroyQueue();
            if (pendingLoad != null) { var load = pendingLoad; pendingLoad = null; ReloadScene(); load.done = true; }
            Input.EndFrame();
            behaviours.RemoveAll(b => b.destroyed); components.RemoveAll(c => c.destroyed); gameObjects.RemoveAll(g => g.destroyed);
            coroutines.RemoveAll(c => c.finished);
            frameCount++;
        }

        static void GuiPass()
        {
            GUI.BeginFrame();
            foreach (var b in Snapshot()) if (b is MonoBehaviour m && m.messages.OnGUI != null && b.ActiveAndEnabled) { GUI.BeginBehaviour(); Guard(m.messages.OnGUI); }
        }

        /// <summary>Runs frames for the given seconds of game time, or until the game quits.</summary>
        public static void Run(float seconds)
        {
            for (int frames = (int)Math.Round(seconds / FrameStep); frames > 0 && ExitCode == null; frames--) Frame();
        }

        // Input from the host.
        public static void KeyDown(KeyCode key) => Input.Queue(key, true, false);
        public static void KeyUp(KeyCode key) => Input.Queue(key, false, false);
        public static void Press(KeyCode key) => Input.Queue(key, true, true);
        /// <summary>A click at the screen point (x, y), origin bottom left: mouse button 0 for one frame and any IMGUI button drawn there.</summary>
        public static bool Tap(float x, float y) { Input.QueueClick(x, y); return GuiRecorder.ClickPoint(x, Screen.height - y); }

        static List<Behaviour> Snapshot() => behaviours.ToList();
        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException; Debug.Report(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception); }
        }

        internal static void Register(GameObject go) => gameObjects.Add(go);
        /// <summary>Loads the scene: runs SceneBuilder, marking what it makes as the scene's objects.</summary>
        public static void LoadSceneNow()
        {
            loadingScene = true;
            try { SceneBuilder?.Invoke(); } finally { loadingScene = false; }
        }
        static bool loadingScene;
        internal static void Register(Component component)
        {
            components.Add(component);
            if (component is Behaviour scene) scene.fromScene = loadingScene;
            if (component is Collider) Physics.Invalidate();
            if (component is Behaviour b)
            {
                if (b is MonoBehaviour m) m.messages = new Messages(m);
                behaviours.Add(b);
                RefreshBehaviour(b);
            }
            if (component is BoxCollider box) box.FitToMesh();
        }

        internal static void RefreshActivation(GameObject root)
        {
            Physics.Invalidate();
            foreach (var go in root.Subtree().ToList()) foreach (var c in go.components.ToList()) if (c is Behaviour b) RefreshBehaviour(b);
        }
        internal static void RefreshBehaviour(Behaviour b)
        {
            bool now = b.ActiveAndEnabled;
            if (now == b.liveState) return;
            b.liveState = now;
            if (!(b is MonoBehaviour m)) return;
            if (now) { if (m.messages.OnEnable != null) Guard(m.messages.OnEnable); }
            else
            {
                if (m.messages.OnDisable != null) Guard(m.messages.OnDisable);
                if (m.destroyed || !m.gameObject.activeInHierarchy) foreach (var c in coroutines) if (c.owner == m) c.finished = true;
            }
        }

        internal static void QueueDestroy(Object obj) { if (obj.destroyQueued) return; obj.destroyQueued = true; destroyQueue.Add(obj); }
        static void FlushDestroyQueue()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToList(); destroyQueue.Clear();
                foreach (var obj in batch) if (!obj.destroyed) DestroyNow(obj);
            }
        }
        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList().AsEnumerable().Reverse()) if (!(c is Transform)) DestroyComponent(c);
                go.transform.Detach();
                go.destroyed = true; go.transform.destroyed = true;
                Physics.Invalidate();
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c) DestroyComponent(c);
            else obj.destroyed = true;
        }
        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b)
            {
                bool wasLive = b.liveState;
                c.destroyed = true;
                if (wasLive) RefreshBehaviour(b); else b.liveState = false;
                foreach (var routine in coroutines) if (routine.owner == c) routine.finished = true;
                if (b is MonoBehaviour m && m.messages.OnDestroy != null && (wasLive || m.started)) Guard(m.messages.OnDestroy);
            }
            c.destroyed = true;
            c.gameObject.components.Remove(c);
            if (c is Collider) Physics.Invalidate();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            if (routine == null) { co.finished = true; return co; }
            if (!owner.gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!"); co.finished = true; return co; }
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }
        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToList())
            {
                if (co.finished || co.steppedFrame == frameCount && !endOfFrame) continue;
                if (co.owner.destroyed) { co.finished = true; continue; }
                bool ready = co.wait switch
                {
                    WaitForEndOfFrame _ => endOfFrame,
                    _ when endOfFrame => false,
                    null => true,
                    WaitForSeconds _ => Time.timeExact >= co.resumeAt,
                    WaitForSecondsRealtime _ => Time.unscaledExact >= co.resumeAt,
                    AsyncOperation op => op.isDone,
                    _ => true
                };
                if (ready) Step(co);
            }
        }
        static void Step(Coroutine co)
        {
            co.steppedFrame = frameCount;
            while (!co.finished)
            {
                var top = co.stack.Peek();
                bool moved = false;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.Report(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception); co.finished = true; return; }
                if (co.owner.destroyed) { co.finished = true; return; }
                if (!moved) { co.stack.Pop(); if (co.stack.Count == 0) co.finished = true; continue; }
                var yielded = top.Current;
                if (yielded is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = yielded;
                if (yielded is WaitForSeconds w) co.resumeAt = Time.timeExact + w.seconds;
                else if (yielded is WaitForSecondsRealtime r) co.resumeAt = Time.unscaledExact + r.seconds;
                return;
            }
        }

        internal static AsyncOperation LoadScene() { pendingLoad = pendingLoad ?? new AsyncOperation(); return pendingLoad; }
        static void ReloadScene()
        {
            foreach (var go in gameObjects.Where(g => !g.destroyed && g.transform.parent == null && !g.persistent).ToList()) DestroyNow(go);
            LoadSceneNow();
        }
    }

    public static class Time
    {
        internal static double timeExact, unscaledExact; static float delta, unscaledDelta;
        static float scale = 1f;
        public static float time => (float)timeExact;
        public static float deltaTime => delta;
        public static float unscaledTime => (float)unscaledExact;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float realtimeSinceStartup => (float)unscaledExact;
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }
        internal static void Advance(float step) { unscaledDelta = step; delta = step * scale; unscaledExact += step; timeExact += delta; }
        internal static void Reset() { timeExact = unscaledExact = 0; delta = unscaledDelta = 0; scale = 1f; }
    }

    public enum KeyCode { None, Backspace, Tab, Return, Escape, Space, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, UpArrow, DownArrow, RightArrow, LeftArrow, LeftShift, RightShift }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), releaseAfterFrame = new HashSet<KeyCode>();
        static readonly List<(KeyCode key, bool press, bool once)> queued = new List<(KeyCode, bool, bool)>();
        static bool mouseDown, mouseQueued; static Vector3 mouse;
        public static Vector3 mousePosition => mouse;
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => button == 0 && mouseDown;
        public static float GetAxisRaw(string axisName)
        {
            if (axisName == "Horizontal") return Axis(KeyCode.D, KeyCode.RightArrow) - Axis(KeyCode.A, KeyCode.LeftArrow);
            if (axisName == "Vertical") return Axis(KeyCode.W, KeyCode.UpArrow) - Axis(KeyCode.S, KeyCode.DownArrow);
            throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }
        static float Axis(KeyCode a, KeyCode b) => held.Contains(a) || held.Contains(b) ? 1f : 0f;
        internal static void Queue(KeyCode key, bool press, bool once) => queued.Add((key, press, once));
        internal static void QueueClick(float x, float y) { mouse = new Vector3(x, y, 0); mouseQueued = true; }
        internal static void BeginFrame()
        {
            down.Clear(); mouseDown = mouseQueued; mouseQueued = false;
            foreach (var (key, press, once) in queued)
            {
                if (press) { if (held.Add(key)) down.Add(key); if (once) releaseAfterFrame.Add(key); }
                else held.Remove(key);
            }
            queued.Clear();
        }
        internal static void EndFrame() { foreach (var key in releaseAfterFrame) held.Remove(key); releaseAfterFrame.Clear(); }
        internal static void Reset() { held.Clear(); down.Clear(); releaseAfterFrame.Clear(); queued.Clear(); mouseDown = mouseQueued = false; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer, LinuxEditor, WebGLPlayer }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string condition, string trace, LogType type) => logMessageReceived?.Invoke(condition, trace, type);
        /// <summary>The environment variable that chooses the folder of saves (Application.persistentDataPath).</summary>
        public const string DataFolderSetting = "RAID_DATA_DIR";
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        internal static string ResourcesPath => Path.Combine(dataPath, "Resources");
        public static string persistentDataPath => Folder(Environment.GetEnvironmentVariable(DataFolderSetting) is string s && s.Length > 0 ? s
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "GluttonyRaid"));
        public static string temporaryCachePath => Folder(Path.Combine(Path.GetTempPath(), "GluttonyRaid"));
        static string Folder(string path) { Directory.CreateDirectory(path); return path; }
        public static bool isBatchMode => false;
        public static bool isEditor => false;
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static string version => "1.0";
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { if (UnityHost.ExitCode == null) UnityHost.ExitCode = exitCode; }
    }

    public static class Debug
    {
#if DEBUG
        public static bool isDebugBuild => true;
#else
        public static bool isDebugBuild => false;
#endif
        public static void Log(object message) => Report(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Report(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Report(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Error);
        internal static void Report(string message, string trace, LogType type)
        {
            Console.Out.WriteLine(type == LogType.Exception ? message + "\n" + trace : message);
            Application.RaiseLog(message, trace, type);
        }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1440;
        public static int height { get; internal set; } = 810;
        public static int sleepTimeout { get; set; }
    }
    public static class SleepTimeout { public const int NeverSleep = -1; }
    public static class SystemInfo { public static string deviceModel => "Console stand-in (" + Environment.OSVersion.Platform + ")"; }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public int buildIndex => 0; }
    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
        public static void LoadScene(int sceneBuildIndex) => UnityHost.LoadScene();
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => UnityHost.LoadScene();
    }
}
