// Stand-in for the Unity engine's player loop (Engine, stand-in only), clock, screen, keyboard and
// application facts. A host calls Engine.Frame(dt) once a frame; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>Stand-in only: runs frames of the scene as the engine's player loop would.</summary>
    public static class Engine
    {
        static readonly List<(MonoBehaviour behaviour, string method, float due)> invokes = new List<(MonoBehaviour, string, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>One frame: FixedUpdate, physics, Update, due Invokes, LateUpdate, OnAnimatorIK(0)
        /// beside an Animator, then OnGUI.</summary>
        public static void Frame(float dt)
        {
            Time.time += dt;
            Time.deltaTime = Time.fixedDeltaTime = dt;
            Each("FixedUpdate");
            Physics.Step(dt);
            Each("Update");
            foreach (var due in invokes.Where(i => i.due <= Time.time).ToArray())
            {
                invokes.Remove(due);
                if (due.behaviour) Send(due.behaviour, due.method);
            }
            Each("LateUpdate");
            foreach (var b in Live()) if (b.GetComponent<Animator>() != null) Send(b, "OnAnimatorIK", 0);
            GUI.Drawn.Clear();
            Each("OnGUI");
        }

        /// <summary>Destroys every object and sets the clock back to 0.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.all.ToArray().Reverse()) if (go.transform.parent == null) Object.Destroy(go);
            GameObject.all.Clear();
            invokes.Clear();
            Time.time = 0f;
            Time.deltaTime = Time.fixedDeltaTime = .02f;
            Input.Held.Clear();
            GUI.Drawn.Clear();
        }

        internal static void Later(MonoBehaviour behaviour, string method, float seconds) => invokes.Add((behaviour, method, Time.time + seconds));

        static IEnumerable<MonoBehaviour> Live() => GameObject.all.Where(g => g.InScene && g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<MonoBehaviour>())
            .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToArray();

        static void Each(string method)
        {
            foreach (var b in Live()) if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, method);
        }

        /// <summary>Calls the named message on the behaviour, if its class has one.</summary>
        internal static void Send(MonoBehaviour behaviour, string method, params object[] args)
        {
            var type = behaviour.GetType();
            if (!methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
                methods[(type, method)] = info;
            }
            try { info?.Invoke(behaviour, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = .02f;
        public static float fixedDeltaTime { get; internal set; } = .02f;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 here, whereas Unity reports the actual window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        public static string unityVersion => "6000.0 (stand-in)";
    }

    public static class Input
    {
        /// <summary>Stand-in only: the keys held now.</summary>
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
    }

    public enum KeyCode
    {
        None, Space, Return, Escape, Tab, Backspace,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
