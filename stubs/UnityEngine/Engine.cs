// Stand-in for the Unity engine's player loop and basic types (UnityEngine.CoreModule). Engine.Frame
// is the stand-in's own: it runs one frame. There is no renderer: the screen is one backdrop colour.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly List<Coroutine> Waiting = new List<Coroutine>();
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        internal static double Now { get { return Clock.Elapsed.TotalSeconds; } }

        // Calls a parameterless message method (Awake, Start, Update) if the type has one.
        internal static void Call(Component c, string message)
        {
            MethodInfo m = null;
            for (Type t = c.GetType(); t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity Log] " + c.GetType().Name + "." + message + ": " + e.InnerException); }
        }

        // One frame: Start on new behaviours, Update on active ones, coroutines, onBeforeRender,
        // then the coroutines waiting for the end of the frame.
        public static void Frame()
        {
            Time.frameCount++;
            List<MonoBehaviour> live = new List<MonoBehaviour>();
            foreach (Object o in Object.FindObjectsOfType(typeof(MonoBehaviour)))
                if (((MonoBehaviour)o).enabled) live.Add((MonoBehaviour)o);
            foreach (MonoBehaviour b in live)
                if (!b.Started && b.isActiveAndEnabled) { b.Started = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in live)
                if (b.isActiveAndEnabled) Call(b, "Update");
            Step(false);
            Application.BeforeRender();
            Step(true);
        }

        private static void Step(bool endOfFrame)
        {
            foreach (Coroutine c in Waiting.ToArray())
            {
                if (c.AtEndOfFrame != endOfFrame || Now < c.ResumeAt) continue;
                Waiting.Remove(c);
                if (c.Owner.isActiveAndEnabled) Resume(c);
            }
        }

        internal static void Resume(Coroutine c)
        {
            try { if (!c.Routine.MoveNext()) return; }
            catch (Exception e) { Console.WriteLine("[Error  : Unity Log] coroutine: " + e); return; }
            WaitForSeconds w = c.Routine.Current as WaitForSeconds;
            // Waits run on the real-time stopwatch here, while Unity's WaitForSeconds follows
            // scaled game time; any other yielded value, a nested Coroutine included, is treated
            // like yield null, whereas Unity waits for a yielded Coroutine to finish.
            c.ResumeAt = w == null ? 0 : Now + w.Seconds;
            c.AtEndOfFrame = c.Routine.Current is WaitForEndOfFrame;
            Waiting.Add(c);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, where Unity reports the current window size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
        // Stand-in only: what every pixel of the screen shows.
        public static Color Backdrop = new Color(0f, 0f, 0f, 1f);
    }

    public static class Application
    {
        public static event Events.UnityAction onBeforeRender;
        internal static void BeforeRender() { Events.UnityAction a = onBeforeRender; if (a != null) a(); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;
        public int width { get; private set; }
        public int height { get; private set; }

        /// <summary>
        /// The format and mip-chain arguments are ignored in this stub; every pixel is kept as a
        /// four-channel Color whatever format is asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        // Copies the part of the screen inside source to (destX, destY); the screen is the backdrop.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                {
                    float sx = source.x + x, sy = source.y + y;
                    bool on = sx >= 0 && sy >= 0 && sx < Screen.width && sy < Screen.height;
                    _pixels[(destY + y) * width + destX + x] = on ? Screen.Backdrop : new Color(0f, 0f, 0f, 1f);
                }
        }
        public Color[] GetPixels() { return (Color[])_pixels.Clone(); }
    }
}
