// Stand-in for the Unity engine: objects that compare equal to null once destroyed, behaviours,
// the frame loop (about 60 frames a second of real time), Time, Input, Application's stack trace
// settings with Debug's log lines, and the small value types the game uses.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private string nameText;
        private bool destroyed;

        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        private Object Own => (Object)Primary;
        public string name { get => Own.nameText; set => Own.nameText = value; }

        public static void Destroy(Object o)
        {
            if (o is not null) o.Own.destroyed = true;
        }

        private static bool Alive(Object o) => o is not null && !o.Own.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && a.Pointer == b.Pointer : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public class Behaviour : Object
    {
        private bool on = true;
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get => ((Behaviour)Primary).on; set => ((Behaviour)Primary).on = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>A behaviour the scene makes joins the frame loop at once.</summary>
        public MonoBehaviour() => PlayerLoop.Add(this);
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>
    /// The frame loop: keeps every live MonoBehaviour and, each frame, sets Time and Input, then runs
    /// Update on each, then LateUpdate, found by name as Unity does.
    /// </summary>
    public static class PlayerLoop
    {
        private const double FrameSeconds = 1 / 60.0;
        private static readonly List<MonoBehaviour> live = new();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        public static void Add(MonoBehaviour behaviour)
        {
            lock (live) live.Add(behaviour);
        }

        public static void Frame()
        {
            float now = (float)clock.Elapsed.TotalSeconds;
            Time.unscaledDeltaTime = now - Time.unscaledTime;
            Time.unscaledTime = now;
            Time.frameCount++;
            Input.NextFrame();
            var list = Live();
            Send(list, "Update");
            Send(list, "LateUpdate");
        }

        /// <summary>Runs frames for that many seconds of real time.</summary>
        public static void Run(double seconds) => RunUntil(() => false, seconds);

        /// <summary>Runs frames until done() or the time is up; false when the time ran out.</summary>
        public static bool RunUntil(Func<bool> done, double seconds)
        {
            double end = clock.Elapsed.TotalSeconds + seconds;
            while (!done())
            {
                double start = clock.Elapsed.TotalSeconds;
                if (start >= end) return false;
                Frame();
                int wait = (int)((start + FrameSeconds - clock.Elapsed.TotalSeconds) * 1000);
                if (wait > 0) Thread.Sleep(wait);
            }
            return true;
        }

        /// <summary>Closing: OnApplicationQuit, then OnDestroy, on each behaviour.</summary>
        public static void Quit()
        {
            var list = Live();
            Send(list, "OnApplicationQuit");
            Send(list, "OnDestroy");
        }

        private static List<MonoBehaviour> Live()
        {
            lock (live)
            {
                live.RemoveAll(b => b == null);
                return new List<MonoBehaviour>(live);
            }
        }

        private static void Send(List<MonoBehaviour> list, string message)
        {
            foreach (var b in list)
            {
                if (b == null || !b.enabled && message.EndsWith("Update")) continue;
                var m = Message(b.GetType(), message);
                try { m?.Invoke(b, null); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
            }
        }

        private static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308
    }

    /// <summary>Answers from the keys the host holds for one frame.</summary>
    public static class Input
    {
        private static HashSet<KeyCode> next = new(), now = new();

        public static void Hold(params KeyCode[] keys)
        {
            lock (next) next.UnionWith(keys);
        }

        internal static void NextFrame()
        {
            lock (next) { now = next; next = new HashSet<KeyCode>(); }
        }

        public static bool GetKeyDown(KeyCode key) => now.Contains(key);
        public static bool GetKey(KeyCode key) => now.Contains(key);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }

    public static class Application
    {
        private static readonly StackTraceLogType[] traces = { StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly,
            StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly };

        /// <summary>The game's folder, set by the host.</summary>
        public static string dataPath { get; set; } = ".";
        /// <summary>The file the game's own log lines go to.</summary>
        public static string consoleLogPath => Path.Combine(dataPath, "Player.log");

        public static StackTraceLogType GetStackTraceLogType(LogType type) => traces[(int)type];
        public static void SetStackTraceLogType(LogType type, StackTraceLogType trace) => traces[(int)type] = trace;
    }

    /// <summary>The game's own log lines, each with a stack trace unless its type's setting is None.</summary>
    public static class Debug
    {
        private static readonly object gate = new();
        private static StreamWriter file;
        private static string filePath;

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message)
        {
            Console.WriteLine("[Unity] error: " + message);
            Write(LogType.Error, message);
        }

        private static void Write(LogType type, object message)
        {
            string trace = Application.GetStackTraceLogType(type) == StackTraceLogType.None ? null : new StackTrace(2, false).ToString();
            lock (gate)
            {
                if (filePath != Application.consoleLogPath)
                {
                    file?.Dispose();
                    filePath = Application.consoleLogPath;
                    file = new StreamWriter(filePath, false) { AutoFlush = true };
                }
                file.WriteLine(message);
                if (trace != null) file.Write(trace);
            }
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Vector3Int
    {
        public int x, y, z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    /// <summary>A light's HDRP settings; the game's lamps fade their shadows out at this distance.</summary>
    public class HDAdditionalLightData
    {
        public float shadowFadeDistance { get; set; }
    }
}
