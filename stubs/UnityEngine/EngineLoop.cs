// Stand-in for the Unity engine's player loop. The example host and the tests drive it: each
// Frame advances time by 1/60 s, runs Update on every live behaviour in creation order, steps
// coroutines, then runs the OnGUI passes (for each queued event a Layout pass and the event pass,
// then a Layout pass and a Repaint pass).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 60f;

        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Event> QueuedEvents = new List<Event>();
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Where uncaught exceptions of game code are reported, as the engine's console would.</summary>
        public static Action<string> ExceptionLog = message => Console.WriteLine("[Exception] " + message);

        /// <summary>Queues an input event for the OnGUI passes of the next frame.</summary>
        public static void QueueEvent(Event e)
        {
            QueuedEvents.Add(e);
        }

        public static void Frame()
        {
            Time.Advance(FrameSeconds);
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (!behaviour.Destroyed && behaviour.enabled)
                {
                    Invoke(behaviour, "Update");
                }
            }
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (Time.realtimeSinceStartup >= coroutine.WakeAt && !Step(coroutine))
                {
                    Coroutines.Remove(coroutine);
                }
            }
            foreach (Event e in QueuedEvents.ToArray())
            {
                RunGuiPass(new Event { type = EventType.Layout, mousePosition = e.mousePosition });
                RunGuiPass(e);
            }
            QueuedEvents.Clear();
            RunGuiPass(new Event { type = EventType.Layout, mousePosition = Event.LastMousePosition });
            RunGuiPass(new Event { type = EventType.Repaint, mousePosition = Event.LastMousePosition });
            Input.EndFrame();
        }

        /// <summary>The game quits: OnApplicationQuit on every behaviour, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                Invoke(behaviour, "OnApplicationQuit");
            }
            foreach (GameObject go in GameObjects.ToArray())
            {
                Object.Destroy(go);
            }
            Coroutines.Clear();
        }

        private static void RunGuiPass(Event e)
        {
            Event.current = e;
            GUIState.BeginPass(e);
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour.Destroyed || !behaviour.enabled || Find(behaviour.GetType(), "OnGUI") == null)
                {
                    continue;
                }
                GUIState.BeginCall(behaviour.GetInstanceID());
                Invoke(behaviour, "OnGUI");
                GUIState.EndCall();
            }
            GUIState.EndPass(e);
            Event.current = null;
        }

        /// <summary>Steps a coroutine once; false when it has finished or its owner is gone.</summary>
        internal static bool Step(Coroutine coroutine)
        {
            if (coroutine.Owner == null)
            {
                return false;
            }
            bool more;
            try
            {
                more = coroutine.Routine.MoveNext();
            }
            catch (Exception ex)
            {
                ExceptionLog(ex.ToString());
                return false;
            }
            if (!more)
            {
                return false;
            }
            // Only WaitForSecondsRealtime delays a coroutine here. Any other yielded value, such
            // as WaitForSeconds or a nested IEnumerator, resumes on the next frame, unlike Unity,
            // which waits on scaled time or runs the nested routine to its end.
            var wait = coroutine.Routine.Current as WaitForSecondsRealtime;
            coroutine.WakeAt = wait != null ? Time.realtimeSinceStartup + wait.waitTime : 0f;
            return true;
        }

        internal static void Invoke(MonoBehaviour behaviour, string method)
        {
            MethodInfo info = Find(behaviour.GetType(), method);
            if (info == null)
            {
                return;
            }
            try
            {
                info.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionLog((ex.InnerException ?? ex).ToString());
            }
        }

        private static MethodInfo Find(Type type, string method)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo info = t.GetMethod(method, Flags | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null)
                {
                    return info;
                }
            }
            return null;
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        /// <summary>
        /// Every frame adds exactly 1/60 s to the frame clock and both time readings, unlike Unity,
        /// which measures real elapsed time.
        /// </summary>
        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is always 1920 by 1080 here, unlike Unity, which reports the current window
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        /// <summary>
        /// Focus is always true here, unlike Unity, where it follows the window.
        /// </summary>
        public static bool isFocused => true;
        public static string version => "1.0";
        public static string unityVersion => "stand-in";
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture : Object
    {
    }

    /// <summary>Plain state: a texture is never drawn here.</summary>
    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private readonly int _width;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            _pixels[y * _width + x] = color;
        }

        /// <summary>
        /// Apply does nothing here, whereas in Unity it uploads the set pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    /// <summary>Plain state: a font is a name list and a size.</summary>
    public sealed class Font : Object
    {
        public string[] fontNames { get; private set; }
        public int fontSize { get; private set; }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font { fontNames = fontnames, fontSize = size };
        }
    }
}

namespace UnityEngine
{
    /// <summary>The engine's console: game code logs here; lines go to standard output as `[Unity] message`.</summary>
    public static class Debug
    {
        public static Action<string> Sink = Console.WriteLine;

        public static void Log(object message)
        {
            Sink("[Unity] " + message);
        }
    }
}
