// Stand-in for Unity's scripts and player loop: messages by name, frames, Invoke, coroutines, time and input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        bool enabled_ = true;
        public bool enabled
        {
            get { return enabled_; }
            set
            {
                if (value == enabled_) return;
                enabled_ = value;
                var b = this as MonoBehaviour;
                if (b != null && b.awake && gameObject.activeInHierarchy) b.Send(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        internal bool awake, started;
        List<Invocation> invokes = new List<Invocation>();
        List<Coroutine> coroutines = new List<Coroutine>();

        sealed class Invocation { public string Method; public float At, Repeat; }

        internal bool Running { get { return awake && !destroyed && gameObject.activeInHierarchy; } }

        /// <summary>Runs Awake once, then OnEnable, as Unity does when the object becomes active.</summary>
        internal void Wake()
        {
            if (!awake) { awake = true; Send("Awake"); }
            if (enabled && !destroyed) Send("OnEnable");
        }

        /// <summary>Calls a message method of this script by name, public or private; Unity logs what it throws.</summary>
        internal void Send(string message)
        {
            MethodInfo method;
            var key = new KeyValuePair<Type, string>(GetType(), message);
            if (!messages.TryGetValue(key, out method))
            {
                for (Type t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return;
            // The return value is dropped, so an IEnumerator Start or other message only builds
            // its enumerator and never runs; Unity runs such a Start as a coroutine.
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal override void Release()
        {
            if (awake && enabled && gameObject.activeInHierarchy) Send("OnDisable");
            if (awake) Send("OnDestroy");
            invokes.Clear(); coroutines.Clear();
            base.Release();
        }

        internal override void CopiedFrom(Component original)
        {
            awake = started = false;
            invokes = new List<Invocation>();
            coroutines = new List<Coroutine>();
        }

        public void Invoke(string methodName, float time) { invokes.Add(new Invocation { Method = methodName, At = Time.time + time, Repeat = -1f }); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { invokes.Add(new Invocation { Method = methodName, At = Time.time + time, Repeat = repeatRate }); }
        public bool IsInvoking(string methodName) { return invokes.Any(i => i.Method == methodName); }

        /// <summary>
        /// Starts even on an inactive object; Unity refuses there, logs an error and returns null.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) { coroutines.Remove(routine); }

        /// <summary>Runs the invocations that are due and steps the coroutines once.</summary>
        internal void Tick()
        {
            foreach (Invocation i in invokes.ToArray())
            {
                if (i.At > Time.time || !invokes.Contains(i)) continue;
                if (i.Repeat > 0f) i.At += i.Repeat; else invokes.Remove(i);
                Send(i.Method);
            }
            foreach (Coroutine c in coroutines.ToArray()) c.Step();
            coroutines.RemoveAll(c => c.Done);
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }
    public class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        float untilTime = float.MinValue, untilRealtime = float.MinValue;
        Coroutine waitingFor;
        int steppedFrame = -1;
        internal bool Done { get { return stack.Count == 0; } }
        internal Coroutine(IEnumerator routine) { stack.Push(routine); }

        /// <summary>Runs the routine up to its next yield, at most once a frame.</summary>
        internal void Step()
        {
            if (steppedFrame == Time.frameCount || Time.time < untilTime || Time.realtimeSinceStartup < untilRealtime || waitingFor != null && !waitingFor.Done) return;
            steppedFrame = Time.frameCount;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); stack.Clear(); return; }
                if (!moved) { stack.Pop(); continue; }
                object yielded = top.Current;
                if (yielded is IEnumerator nested) { stack.Push(nested); continue; }
                if (yielded is WaitForSeconds seconds) untilTime = Time.time + seconds.Seconds;
                else if (yielded is WaitForSecondsRealtime real) untilRealtime = Time.realtimeSinceStartup + real.waitTime;
                waitingFor = yielded as Coroutine;
                return;
            }
        }
    }

    /// <summary>Not a Unity type: the host's handle on the player loop, one call a frame.</summary>
    public static class EngineLoop
    {
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            MonoBehaviour[] live = Object.Live.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in live) if (b.Running && b.enabled && !b.started) { b.started = true; b.Send("Start"); }
            // FixedUpdate runs exactly once a frame, whatever deltaTime and Time.fixedDeltaTime
            // are; Unity runs it zero or more times to keep pace with fixedDeltaTime, and
            // deltaTime inside it is the fixed step.
            foreach (MonoBehaviour b in live) if (b.Running && b.enabled) b.Send("FixedUpdate");
            foreach (MonoBehaviour b in live) if (b.Running && b.enabled) b.Send("Update");
            // Coroutines of a deactivated object only pause here, since Running skips them, and go
            // on once it is active again; Unity stops them when the GameObject is deactivated.
            foreach (MonoBehaviour b in live) if (b.Running) b.Tick();
            foreach (MonoBehaviour b in live) if (b.Running && b.enabled) b.Send("LateUpdate");
            Input.EndFrame();
        }

        public static void Frames(int count, float deltaTime = 0.02f) { for (int i = 0; i < count; i++) Frame(deltaTime); }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        internal static void Advance(float seconds)
        {
            frameCount++;
            deltaTime = seconds;
            // realtimeSinceStartup advances by the simulated step rather than by wall-clock time
            // as in Unity; with no time scale, all three clocks stay equal.
            time += seconds; unscaledTime += seconds; realtimeSinceStartup += seconds;
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }
        /// <summary>Settable here: the host moves the mouse.</summary>
        public static Vector3 mousePosition { get; set; }
        /// <summary>Not a Unity member: the host holds a key down from this frame on.</summary>
        public static void Press(KeyCode key) { if (held.Add(key)) pressed.Add(key); }
        /// <summary>Not a Unity member: the host lets a key go.</summary>
        public static void Release(KeyCode key) { held.Remove(key); pressed.Remove(key); }
        internal static void EndFrame() { pressed.Clear(); }
    }

    public static class Debug
    {
        public static void Log(object message) { System.Console.WriteLine("[Info: Unity Log] " + message); }
        public static void LogWarning(object message) { System.Console.WriteLine("[Warning: Unity Log] " + message); }
        public static void LogError(object message) { System.Console.WriteLine("[Error: Unity Log] " + message); }
        public static void LogException(Exception exception) { LogError(exception); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
