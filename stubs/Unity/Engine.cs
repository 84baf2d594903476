// Stand-in for the Unity engine's player loop, messages, Time, Input and Debug (UnityEngine). Not
// Unity: the host (example/ and tests/) drives it one frame at a time through Engine; game time is
// simulated and nothing sleeps.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;

namespace UnityEngine
{
    /// <summary>The host's handle on the stand-in engine: builds prefabs, runs frames, clears the scene.</summary>
    public static class Engine
    {
        public const float DeltaTime = 0.02f;

        internal static long FrameCount, Milliseconds;
        static readonly List<GameObject> s_objects = new();
        static readonly List<(Object target, long due)> s_destroys = new();
        static List<Func<bool>> s_waiting = new();
        static readonly LoopContext s_context = new();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();

        /// <summary>A GameObject that is not in the scene, to build a prefab on (children are parented to it).</summary>
        public static GameObject Prefab(string name) => new GameObject(name) { _prefab = true };

        /// <summary>Empties the scene, the clock, the input and every pending continuation.</summary>
        public static void Reset()
        {
            s_objects.Clear();
            s_destroys.Clear();
            s_waiting.Clear();
            s_context.Posted.Clear();
            Physics.Clear();
            Input.Clear();
            FrameCount = Milliseconds = 0;
            SynchronizationContext.SetSynchronizationContext(s_context);
        }

        public static void Run(float seconds)
        {
            for (int i = 0; i < Math.Round(seconds / DeltaTime); i++) Step();
        }

        /// <summary>One frame: physics step, Start/Update, continuations, LateUpdate, destroys due.</summary>
        public static void Step()
        {
            SynchronizationContext.SetSynchronizationContext(s_context);
            FrameCount++;
            Milliseconds += (long)(DeltaTime * 1000);
            Input.BeginFrame();

            ForEachBehaviour(b => Send(b, "FixedUpdate"));
            // FixedUpdate and the physics step run exactly once per frame here. Unity may run them
            // zero or several times in a frame.
            Physics.Step();
            ForEachBehaviour(b =>
            {
                StartAndUpdate(b, ref b._started);
                if (b is NetworkBehaviour nb && nb.HasLocalClientCopy)
                {
                    NetworkBehaviour.s_clientCopy = true;
                    try { StartAndUpdate(b, ref nb._clientStarted); }
                    finally { NetworkBehaviour.s_clientCopy = false; }
                }
            });
            RunContinuations();
            ForEachBehaviour(b => Send(b, "LateUpdate"));

            foreach (var item in s_destroys.Where(d => d.due <= Milliseconds).ToList())
            {
                s_destroys.Remove(item);
                DestroyNow(item.target);
            }
            UniTaskPromise.ReportUnobserved();
        }

        static void StartAndUpdate(MonoBehaviour b, ref bool started)
        {
            if (!started)
            {
                started = true;
                Send(b, "Start");
            }
            if (Alive(b)) Send(b, "Update");
        }

        static void RunContinuations()
        {
            var batch = s_waiting;
            s_waiting = new List<Func<bool>>();
            foreach (var poll in batch)
            {
                bool done;
                try { done = poll(); }
                catch (Exception e) { Debug.LogException(e); done = true; }
                if (!done) s_waiting.Add(poll);
            }
            while (s_context.Posted.TryDequeue(out var posted))
            {
                try { posted(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Polls a continuation on each following frame until it says it is done.</summary>
        internal static void Wait(Func<bool> poll)
        {
            long frame = FrameCount;
            s_waiting.Add(() => FrameCount != frame && poll());
        }

        internal static void Register(GameObject go) => s_objects.Add(go);

        internal static IEnumerable<GameObject> SceneObjects() =>
            s_objects.Where(go => go.InScene && go.activeInHierarchy).ToList();

        /// <summary>The components of type T on active objects in the scene, as they stand now.</summary>
        internal static List<T> SceneComponents<T>() => SceneObjects().SelectMany(go => go._components).OfType<T>().ToList();

        static bool Alive(MonoBehaviour b) => !b._destroyed && b.enabled && b.gameObject.InScene && b.gameObject.activeInHierarchy;

        static void ForEachBehaviour(Action<MonoBehaviour> action)
        {
            foreach (var b in SceneComponents<MonoBehaviour>())
                if (Alive(b)) action(b);
        }

        /// <summary>Awake (once) and OnEnable for a component, or for every component of an active hierarchy.</summary>
        internal static void Awaken(Object target)
        {
            if (target is GameObject go)
            {
                if (!go.InScene || !go.activeInHierarchy) return;
                foreach (var component in go._components.ToList()) Awaken(component);
                foreach (var child in go.transform._children.ToList()) Awaken(child.gameObject);
            }
            else if (target is MonoBehaviour b && b.enabled)
            {
                if (!b._awake)
                {
                    b._awake = true;
                    Send(b, "Awake");
                }
                Send(b, "OnEnable");
            }
        }

        internal static void ScheduleDestroy(Object target, float seconds) =>
            s_destroys.Add((target, Milliseconds + (long)Math.Round(seconds * 1000)));

        static void DestroyNow(Object target)
        {
            if (target._destroyed) return;
            if (target is GameObject go)
            {
                foreach (var b in go._components.OfType<MonoBehaviour>().Where(b => b._awake).ToList()) Send(b, "OnDestroy");
                foreach (var child in go.transform._children.ToList()) DestroyNow(child.gameObject);
                go.transform.parent?._children.Remove(go.transform);
                go._components.ForEach(c => c._destroyed = true);
                s_objects.Remove(go);
            }
            else if (target is Component component and not Transform)
            {
                if (component is MonoBehaviour b && b._awake) Send(b, "OnDestroy");
                component.gameObject._components.Remove(component);
            }
            target._destroyed = true;
        }

        /// <summary>Calls a message the way Unity does: the method of that name on the most derived class that declares it.</summary>
        internal static void Send(MonoBehaviour b, string message, params object[] args)
        {
            var key = (b.GetType(), message);
            if (!s_messages.TryGetValue(key, out var method))
            {
                for (var type = b.GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && !m.IsAbstract);
                s_messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, method.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>Runs what async void methods post (their exceptions) on the frame loop.</summary>
        sealed class LoopContext : SynchronizationContext
        {
            public readonly ConcurrentQueue<Action> Posted = new();
            public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public static class Time
    {
        /// <summary>
        /// deltaTime is a fixed 0.02 here. In Unity it is the measured frame time, and only
        /// fixedDeltaTime defaults to 0.02.
        /// </summary>
        public static float deltaTime => Engine.DeltaTime;
        public static float fixedDeltaTime => Engine.DeltaTime;
    }

    public enum KeyCode
    {
        Tab = 9,
        Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7,
    }

    /// <summary>What the host sets (Press, Click, SetAxis, PressButton) the next frame sees; a press lasts one frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> s_nextKeys = new(), s_keys = new();
        static readonly HashSet<string> s_nextButtons = new(), s_buttons = new();
        static readonly Dictionary<string, float> s_axes = new();
        static bool s_nextClick, s_click;

        public static Vector3 mousePosition { get; private set; }
        public static bool anyKeyDown => s_keys.Count > 0 || s_click;
        public static bool GetKeyDown(KeyCode key) => s_keys.Contains(key);
        /// <summary>
        /// Only button 0 can ever be down in this stub.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => button == 0 && s_click;
        /// <summary>
        /// An axis never set gives 0 here, unsmoothed. Unity throws for an axis that is not set up
        /// and smooths keyboard axes.
        /// </summary>
        public static float GetAxis(string axisName) => s_axes.GetValueOrDefault(axisName);
        public static bool GetButtonDown(string buttonName) => s_buttons.Contains(buttonName);

        public static void Press(KeyCode key) => s_nextKeys.Add(key);
        public static void PressButton(string buttonName) => s_nextButtons.Add(buttonName);
        public static void SetAxis(string axisName, float value) => s_axes[axisName] = value;

        public static void Click(float x, float y)
        {
            mousePosition = new Vector3(x, y, 0);
            s_nextClick = true;
        }

        internal static void BeginFrame()
        {
            s_keys.Clear();
            s_keys.UnionWith(s_nextKeys);
            s_nextKeys.Clear();
            s_buttons.Clear();
            s_buttons.UnionWith(s_nextButtons);
            s_nextButtons.Clear();
            s_click = s_nextClick;
            s_nextClick = false;
        }

        internal static void Clear()
        {
            s_nextKeys.Clear();
            s_nextButtons.Clear();
            s_axes.Clear();
            s_nextClick = false;
            BeginFrame();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogWarning(object message) => Console.Out.WriteLine($"Warning: {message}");
        public static void LogError(object message) => Console.Out.WriteLine($"Error: {message}");
        public static void LogException(Exception exception) => LogError($"{exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}");
    }
}
