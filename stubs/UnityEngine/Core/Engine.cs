// Stand-in for Unity's Time, Application, Screen, Debug, LayerMask, AnimationCurve and the player loop
// (EngineLoop: one call runs one frame in Unity's order).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = Math.Min(dt, maximumDeltaTime) * timeScale;
            unscaledTime += dt;
            time += deltaTime;
            frameCount++;
        }
    }

    public enum LogType { Error, Warning, Log, Exception }

    public static class Application
    {
        public static event UnityAction onBeforeRender;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        public static string productName { get; internal set; } = "Game";
        public static string version { get; internal set; } = "1.0.0";
        /// <summary>
        /// This is a fixed string in this stub; in Unity it names the engine build that is running.
        /// </summary>
        public static string unityVersion => "6000.0.0f1";

        // Each handler on its own: one that throws is logged, as Unity does, and the others still run.
        internal static void SendBeforeRender()
        {
            if (onBeforeRender == null) return;
            foreach (UnityAction handler in onBeforeRender.GetInvocationList())
                EngineLoop.Guard(() => handler());
        }

        internal static void Log(string message, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            // Once any handler is attached, nothing reaches the console here; Unity writes every
            // message to its own log and also calls the handlers.
            if (handler != null) handler(message, stackTrace, type);
            else if (type == LogType.Exception) Console.Error.WriteLine(message + "\n" + stackTrace);
            else (type == LogType.Log ? Console.Out : Console.Error).WriteLine(message);
        }
    }

    public enum FullScreenMode { FullScreenWindow }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public RefreshRate refreshRateRatio;
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    // A fixed 1920 x 1080 window at 60 Hz; nothing here resizes it.
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static FullScreenMode fullScreenMode => FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution =>
            new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) =>
            Application.Log($"{exception.GetType().FullName}: {exception.Message}", exception.StackTrace ?? "", LogType.Exception);

        private static void Write(object message, LogType type) => Application.Log(message?.ToString() ?? "Null", Environment.StackTrace, type);
    }

    public struct LayerMask
    {
        private int m_Mask;
        internal static readonly string[] Names = new string[32];
        static LayerMask()
        {
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
        }

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        private List<Keyframe> m_Keys;

        public AnimationCurve(params Keyframe[] keys) => m_Keys = (keys ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToList();
        public int length => m_Keys.Count;
        public Keyframe this[int index] => m_Keys[index];

        // Cubic Hermite between the keys around t; clamped outside the first and last key.
        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            Keyframe last = m_Keys[m_Keys.Count - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (m_Keys[i].time < time) i++;
            Keyframe a = m_Keys[i - 1], b = m_Keys[i];
            float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent
                 + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart, 0, 0), new Keyframe(timeEnd, valueEnd, 0, 0));
    }

    // The player loop. The host (example/ and the tests) calls RunFrame once per frame.
    public static class EngineLoop
    {
        public static void RunFrames(int count, float deltaTime = 1f / 90f)
        {
            for (int i = 0; i < count; i++) RunFrame(deltaTime);
        }

        public static void RunFrame(float deltaTime = 1f / 90f)
        {
            Time.Advance(deltaTime);
            Guard(InputSystem.InputSystem.RunUpdate);
            foreach (Behaviour b in Ordered("Start"))
            {
                if (!b.m_Running || b.m_Started) continue;
                b.m_Started = true;
                Messages.Send(b, "Start");
            }
            // This loop never sends FixedUpdate, though Unity's player loop calls it on fixed time
            // steps before Update.
            Run("Update");
            Run("LateUpdate");
            Guard(Canvas.SendWillRenderCanvases);
            Application.SendBeforeRender();
            Object.ProcessPendingDestroys();
        }

        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static void Run(string message)
        {
            foreach (Behaviour b in Ordered(message))
                if (b.m_Running && b.m_Started && !b.m_Destroyed) Messages.Send(b, message);
        }

        // Behaviours that define the message, by [DefaultExecutionOrder] and then creation order.
        private static List<Behaviour> Ordered(string message)
        {
            List<Behaviour> all = Object.Live<Behaviour>();
            if (message != "Start") all.RemoveAll(b => !Messages.Has(b, message));
            return all.OrderBy(b => Messages.ExecutionOrder(b.GetType())).ThenBy(b => b.GetInstanceID()).ToList();
        }
    }
}
