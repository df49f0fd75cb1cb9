/*
 * Stand-in of the Unity engine's player loop and its small services: one call to Engine.RunFrame
 * runs a frame (Start, the fixed steps with physics and triggers, Update, LateUpdate,
 * Canvas.willRenderCanvases, then the destroys of the frame). Time advances by a fixed 1/60 s a
 * frame, scaled by timeScale; realtime is the process clock. Input keys are set by the host.
 * Application.CaptureScreenshot is the renderer's stand-in: it writes the text of each visible UI
 * Text to the file (the rich-text tags b, i, size and color taken out), so that a screen can be read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>The host's part: the frame loop.</summary>
    public static class Engine
    {
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        static float fixedAccumulator;

        internal static MethodInfo Find(Type t, string name, int argc)
        {
            lock (methods)
            {
                if (methods.TryGetValue((t, name, argc), out var m)) return m;
                for (var c = t; c != null && m == null && c != typeof(Behaviour); c = c.BaseType)
                    m = c.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                         .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argc);
                return methods[(t, name, argc)] = m;
            }
        }

        static Behaviour[] Running()
        {
            lock (behaviours) return behaviours.Where(b => b.isActiveAndEnabled).ToArray();
        }

        static void Send(string message)
        {
            foreach (var b in Running())
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.started) { b.started = true; b.Message("Start"); }
                b.Message(message);
            }
        }

        public static void RunFrame()
        {
            Time.deltaTime = Time.fixedDeltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            fixedAccumulator += Time.deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Send("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }
            Send("Update");
            Send("LateUpdate");
            Canvas.RaiseWillRender();
            Object.EndOfFrame();
            Input.EndFrame();
        }

        /// <summary>Tells every running behaviour that the application quits.</summary>
        public static void Quit()
        {
            foreach (var b in Running()) b.Message("OnApplicationQuit");
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool anyKeyDown { [MethodImpl(MethodImplOptions.NoInlining)] get => down.Count > 0; }
        /// <summary>The host types no characters.</summary>
        public static string inputString => "";

        /// <summary>The host's part: a key goes down (and stays held until Release).</summary>
        public static void Press(KeyCode k) { if (held.Add(k)) down.Add(k); }
        public static void Release(KeyCode k) => held.Remove(k);
        internal static void EndFrame() => down.Clear();
    }

    public static class Application
    {
        public static string unityVersion => "stand-in";
        public static bool runInBackground { get; set; }
        /// <summary>Set by the game's stand-in when it builds a level.</summary>
        public static string loadedLevelName { get; set; } = "";

        /// <summary>The renderer's stand-in: one line per visible UI Text, in hierarchy order.</summary>
        public static void CaptureScreenshot(string path)
        {
            var sb = new StringBuilder();
            foreach (var t in UI.Text.Visible())
            {
                string s = t.supportRichText ? Regex.Replace(t.text ?? "", "</?(b|i|size|color)(=[^>]*)?>", "") : t.text;
                if (!string.IsNullOrEmpty(s)) sb.AppendLine(s);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; }
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
    }

    public class Camera : Behaviour
    {
        /// <summary>Pixels per world unit of the plain orthographic view.</summary>
        const float PixelsPerUnit = 100f;
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            return new Vector3((p.x - c.x) * PixelsPerUnit + Screen.width / 2f, (p.y - c.y) * PixelsPerUnit + Screen.height / 2f, p.z - c.z);
        }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }
}
