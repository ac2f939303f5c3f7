// Stand-in for the Unity engine: the frame loop driven by the host's part, with Time, Application and Debug.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(Object Target, float Time)> s_pendingDestroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> s_messages = new Dictionary<(Type, string, int), MethodInfo>();
        private static float s_fixedAccumulator;

        public static event Action FrameStarted;
        public static event Action FrameEnded;

        public static void Step(float deltaTime)
        {
            Raise(FrameStarted);
            Time.Advance(deltaTime);

            RunPendingStarts();
            s_fixedAccumulator += Time.deltaTime;
            while (s_fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                s_fixedAccumulator -= Time.fixedDeltaTime;
                // Inside FixedUpdate, Unity makes Time.deltaTime read as fixedDeltaTime and
                // Time.time as fixedTime. This stub leaves both at their whole-frame values during
                // these fixed steps.
                Broadcast("FixedUpdate");
                ResumeCoroutines(CoroutinePhase.FixedUpdate);
            }
            Broadcast("Update");
            ResumeCoroutines(CoroutinePhase.Update);
            AI.NavMeshAgent.StepAgents(Time.deltaTime);
            Broadcast("LateUpdate");
            Application.RaiseBeforeRender();
            ResumeCoroutines(CoroutinePhase.EndOfFrame);
            ProcessDestroys(false);
            Raise(FrameEnded);
        }

        // Each handler runs on its own, so one that throws is logged and the frame goes on.
        internal static void Raise(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / deltaTime - 1e-4));
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        public static void Reset()
        {
            DestroyEverything();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_pendingDestroys.Clear();
            s_fixedAccumulator = 0f;
            Time.ResetClock();
            Random.InitState(12345);
            Application.isQuitting = false;
        }

        public static void Quit()
        {
            if (Application.isQuitting) return;
            Application.isQuitting = true;
            Application.RaiseQuitting();
            DestroyEverything();
        }

        private static void DestroyEverything()
        {
            for (int pass = 0; pass < 4; pass++)
            {
                Object[] live = Object.LiveObjects().ToArray();
                if (live.Length == 0) break;
                foreach (GameObject go in live.OfType<GameObject>().Where(g => (object)g.transform._parent == null))
                {
                    go.DestroyNow();
                }
                foreach (Object o in live) o.DestroyNow();
            }
            Object.s_objects.Clear();
        }

        internal static void RegisterBehaviour(MonoBehaviour behaviour)
        {
            s_behaviours.Add(behaviour);
        }

        internal static void AddCoroutine(Coroutine coroutine)
        {
            s_coroutines.Add(coroutine);
        }

        internal static void ScheduleDestroy(Object target, float delay)
        {
            s_pendingDestroys.Add((target, Time.time + Math.Max(0f, delay)));
        }

        internal static MethodInfo FindMessage(Type type, string name, int argCount)
        {
            if (s_messages.TryGetValue((type, name, argCount), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    int count = m.GetParameters().Length;
                    if (count == argCount || count == 0)
                    {
                        found = m;
                        break;
                    }
                }
                if (found != null) break;
            }
            s_messages[(type, name, argCount)] = found;
            return found;
        }

        private static readonly Dictionary<Type, int> s_executionOrder = new Dictionary<Type, int>();

        private static int ExecutionOrder(MonoBehaviour behaviour)
        {
            Type type = behaviour.GetType();
            if (!s_executionOrder.TryGetValue(type, out int order))
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                s_executionOrder[type] = order;
            }
            return order;
        }

        private static MonoBehaviour[] Ordered()
        {
            s_behaviours.RemoveAll(b => b._destroyed);
            return s_behaviours.OrderBy(ExecutionOrder).ToArray();
        }

        private static void RunPendingStarts()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                MonoBehaviour[] pending = Ordered().Where(b => !b._started && b._enableCalled && b.isActiveAndEnabled).ToArray();
                if (pending.Length == 0) return;
                foreach (MonoBehaviour b in pending)
                {
                    if (b._started || !b.isActiveAndEnabled) continue;
                    b._started = true;
                    object result = b.SendMessageNow("Start");
                    if (result is System.Collections.IEnumerator routine) b.StartCoroutine(routine);
                }
            }
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in Ordered())
            {
                if (b._started && b.isActiveAndEnabled) b.SendMessageNow(message);
            }
        }

        private static void ResumeCoroutines(CoroutinePhase phase)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (!c.Done && c.IsReady(phase)) c.Advance();
            }
            s_coroutines.RemoveAll(c => c.Done);
        }

        private static void ProcessDestroys(bool all)
        {
            while (true)
            {
                var due = s_pendingDestroys.Where(p => all || p.Time <= Time.time).ToArray();
                if (due.Length == 0) return;
                s_pendingDestroys.RemoveAll(p => all || p.Time <= Time.time);
                foreach ((Object target, float _) in due)
                {
                    if (target) target.DestroyNow();
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            // Unity's realtimeSinceStartup follows the wall clock. This stub only adds each step's
            // unscaled dt, so it ignores timeScale but advances exactly as fast as Step is called.
            realtimeSinceStartup += dt;
            frameCount++;
        }

        internal static void ResetClock()
        {
            time = 0f;
            deltaTime = 0f;
            unscaledTime = 0f;
            unscaledDeltaTime = 0f;
            realtimeSinceStartup = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }

    public static class Application
    {
        public static event Action quitting;
        public static event Action onBeforeRender;

        internal static bool isQuitting;

        internal static void RaiseQuitting() => EngineHost.Raise(quitting);

        internal static void RaiseBeforeRender() => EngineHost.Raise(onBeforeRender);
    }

    public static class Debug
    {
        /// <summary>
        /// These write to standard output with a prefix, unlike Unity, which sends them to its
        /// Console and log file with a stack trace.
        /// </summary>
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);

        public static void LogWarning(object message) => Console.WriteLine("[Unity Warning] " + message);

        public static void LogError(object message) => Console.WriteLine("[Unity Error] " + message);

        public static void LogException(Exception exception) => Console.WriteLine("[Unity Exception] " + exception);

        public static void LogException(Exception exception, Object context) =>
            Console.WriteLine("[Unity Exception] (" + (context ? context.name : "null") + ") " + exception);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // Unity's CreateInstance also runs the new object's Awake and OnEnable. This stub only
            // constructs it, allowing non-public constructors, and calls neither.
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }
}
