// Stand-in for Unity's engine (UnityEngine.dll), which can't be had here: only the members that Bootstrap.cs,
// the example and the GameHot stand-in call. The console is the screen: labels and buttons print,
// and each line typed on standard input presses the button on screen.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public GameObject gameObject { get; internal set; }
        public bool enabled { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine();
            c.stack.Push(routine);
            if (c.Step()) Application.coroutines.Add(c);
            return c;
        }

        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class GameObject
    {
        public MonoBehaviour AddComponent(Type componentType)
        {
            MonoBehaviour b = (MonoBehaviour)Activator.CreateInstance(componentType);
            b.gameObject = this;
            Application.behaviours.Add(b);
            // Only Awake is called here, and only OnGUI in Run; unlike Unity, this stub never
            // calls OnEnable, Start or Update.
            b.Call("Awake");
            return b;
        }
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private AsyncOperation wait;

        // Runs the routine up to its next wait for a frame or an operation; false once it has ended.
        internal bool Step()
        {
            if (wait != null && !wait.isDone) return true;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                // A yielded value that is neither an IEnumerator nor an unfinished AsyncOperation,
                // such as a yielded Coroutine, resumes on the next frame here, unlike Unity, which
                // waits for that coroutine to end.
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator nested) stack.Push(nested);
                else { wait = top.Current as AsyncOperation; return true; }
            }
            return false;
        }
    }

    public class AsyncOperation
    {
        private volatile bool done;
        public bool isDone { get { return done; } internal set { done = value; } }
    }

    public static class Application
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        public static int targetFrameRate { get; set; } = -1;
        private static string Name { get { return Assembly.GetEntryAssembly().GetName().Name; } }
        /// <summary>
        /// Built from the entry assembly's name, unlike Unity, which uses the company and product
        /// names.
        /// </summary>
        public static string persistentDataPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Name); } }
        public static string temporaryCachePath { get { return Path.Combine(Path.GetTempPath(), Name); } }
        public static string streamingAssetsPath { get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); } }

        public static void OpenURL(string url) { Console.WriteLine("OpenURL " + url); }

        // The player's frame loop. The frame that created the behaviours ends with their OnGUI; each next frame
        // steps the coroutines, then calls OnGUI of each enabled behaviour.
        // Ends when nothing is left to run and no button is shown, or a button waits and standard input has ended.
        public static void Run()
        {
            while (true)
            {
                GUI.shown = GUI.button;
                GUI.button = null;
                GUI.pressed = false;
                foreach (MonoBehaviour b in behaviours.ToArray()) if (b.enabled) b.Call("OnGUI");
                if (GUI.button == null ? coroutines.Count == 0 : !GUI.pressed && GUI.inputEnded && GUI.lines.IsEmpty) return;
                Thread.Sleep(targetFrameRate > 0 ? 1000 / targetFrameRate : 0);
                foreach (Coroutine c in coroutines.ToArray())
                {
                    bool running;
                    try { running = c.Step(); }
                    catch (Exception e) { Debug.LogError(e); running = false; }
                    if (!running) coroutines.Remove(c);
                }
            }
        }
    }

    public static class GUI
    {
        internal static string label, button, shown;
        internal static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        internal static volatile bool inputEnded;
        internal static bool pressed;
        private static Thread reader;
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; }

        /// <summary>
        /// Draws nothing, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image) { }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (text != label) Console.WriteLine(label = text);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            if (text != shown) Console.WriteLine("[" + text + "]");
            button = text;
            if (reader == null)
            {
                reader = new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
                    inputEnded = true;
                }) { IsBackground = true };
                reader.Start();
            }
            return pressed = lines.TryDequeue(out _);
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public int fontSize { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public enum TextAnchor { MiddleCenter }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    // A console has no pixels: the screen keeps one fixed size.
    public static class Screen
    {
        public static int width { get { return 1280; } }
        public static int height { get { return 720; } }
    }

    public class Texture2D
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public static class Mathf
    {
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Clamp01(float value) { return Math.Clamp(value, 0f, 1f); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    // Unity's JsonUtility reads and writes public fields; fields missing from the text keep their initial values.
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, options); }
        /// <summary>
        /// System.Text.Json also writes public properties, unlike Unity's JsonUtility, which writes
        /// only serializable fields.
        /// </summary>
        public static string ToJson(object obj) { return JsonSerializer.Serialize(obj, obj.GetType(), options); }
    }
}
