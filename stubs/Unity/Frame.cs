// Stand-in for Unity's player loop, Time, Random and Debug: the frame driver that a host calls to
// run frames (FixedUpdate, Update, due Invoke calls, coroutines, LateUpdate), the clocks it
// advances, a seeded random source and console logging.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; } = Frame.Step;
        public static float fixedDeltaTime { get; set; } = Frame.Step;
    }

    /// <summary>The host's frame driver: each frame advances the clocks by one physics step and runs
    /// one FixedUpdate, Update, the due invokes and coroutines, then LateUpdate.</summary>
    public static partial class Frame
    {
        public const float Step = 0.02f;

        public static void Run(int count = 1)
        {
            for (int i = 0; i < count; i++) RunOne();
        }

        /// <summary>Runs frames until at least the given number of seconds has passed.</summary>
        public static void RunFor(float seconds)
        {
            var end = Time.time + seconds - Step / 2;
            while (Time.time < end) RunOne();
        }

        static void RunOne()
        {
            Time.frameCount++;
            Time.deltaTime = Step;
            Time.time += Step;
            Time.unscaledTime += Step;
            // Unity may run FixedUpdate zero or several times in one frame; this stub runs it
            // exactly once per frame.
            Behaviours.Call("FixedUpdate");
            Behaviours.Call("Update");
            Behaviours.RunInvokes();
            Behaviours.RunCoroutines();
            Behaviours.Call("LateUpdate");
        }
    }

    static class Behaviours
    {
        internal sealed class Scheduled
        {
            internal readonly string Method;
            internal float Due;
            internal readonly float Repeat;
            internal Scheduled(string method, float due, float repeat) { Method = method; Due = due; Repeat = repeat; }
        }

        internal static readonly List<MonoBehaviour> Live = new();
        internal static readonly List<Coroutine> Coroutines = new();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(type, name)] = found;
        }

        internal static void Send(Component component, string name)
        {
            var method = Find(component.GetType(), name);
            if (method == null) return;
            // Here an exception from a message leaves Frame.Run and skips the remaining
            // behaviours. Unity logs it and goes on.
            try { method.Invoke(component, null); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        internal static void Wake(Component component)
        {
            if (component is not MonoBehaviour behaviour || Live.Contains(behaviour)) return;
            Live.Add(behaviour);
            // Only Awake is sent when a behaviour wakes. Unity also sends OnEnable, and Start
            // before the first Update.
            Send(behaviour, "Awake");
        }

        internal static void Retire(Component component)
        {
            if (component.destroyed) return;
            component.destroyed = true;
            if (component is MonoBehaviour behaviour && Live.Remove(behaviour))
            {
                behaviour.invokes.Clear();
                Coroutines.RemoveAll(c => c.Owner == behaviour);
                Send(behaviour, "OnDestroy");
            }
        }

        static bool Running(MonoBehaviour behaviour) => !behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        internal static void Call(string name)
        {
            foreach (var behaviour in Live.ToArray())
                if (Running(behaviour)) Send(behaviour, name);
        }

        internal static void RunInvokes()
        {
            foreach (var behaviour in Live.ToArray())
            {
                foreach (var invoke in behaviour.invokes.ToArray())
                {
                    if (!Running(behaviour) || invoke.Due > Time.time || !behaviour.invokes.Contains(invoke)) continue;
                    if (invoke.Repeat > 0f) invoke.Due += invoke.Repeat; else behaviour.invokes.Remove(invoke);
                    Send(behaviour, invoke.Method);
                }
            }
        }

        internal static void RunCoroutines()
        {
            foreach (var coroutine in Coroutines.ToArray())
            {
                // Only destruction ends a coroutine here. Unity also stops a behaviour's
                // coroutines when its GameObject is deactivated.
                if (coroutine.Owner.destroyed) { Coroutines.Remove(coroutine); continue; }
                coroutine.Step();
                if (coroutine.Done) Coroutines.Remove(coroutine);
            }
        }
    }

    public static partial class Random
    {
        /// <summary>
        /// Unity seeds its generator differently on each run; this stub starts from a fixed seed.
        /// </summary>
        static System.Random source = new System.Random(1);
        public static void InitState(int seed) => source = new System.Random(seed);
        /// <summary>
        /// NextDouble never returns 1, so value and the float Range never reach their upper bound.
        /// Unity includes it.
        /// </summary>
        public static float value => (float)source.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : source.Next(min, max);
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }
}
