// Stand-in for the Unity engine (UnityEngine): time, input, logging, the application and the
// Inspector attributes. Time runs in fixed frames of 1/60 s of game time, not the wall clock.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        internal static double timeExact, unscaledTimeExact;
        public static float timeScale { get; set; } = 1f;
        public static float time => (float)timeExact;
        public static float unscaledTime => (float)unscaledTimeExact;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            deltaTime = step * timeScale;
            unscaledTimeExact += step;
            timeExact += (double)step * timeScale;
        }

        internal static void ResetClock()
        {
            timeExact = unscaledTimeExact = 0;
            deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public enum KeyCode
    {
        None = 0, Return = 13, Space = 32, A = 97,
        DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Mouse0 = 323,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> queued = new HashSet<KeyCode>();
        static HashSet<KeyCode> held = new HashSet<KeyCode>();
        static HashSet<KeyCode> released = new HashSet<KeyCode>();

        /// <summary>Host side: the key goes down in the next frame and up in the one after.</summary>
        public static void Press(KeyCode key) => queued.Add(key);

        internal static void BeginFrame()
        {
            released = held;
            held = new HashSet<KeyCode>(queued);
            queued.Clear();
        }

        internal static void ResetKeys()
        {
            queued.Clear(); held.Clear(); released.Clear();
        }

        public static bool GetKeyDown(KeyCode key) => held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => released.Contains(key);
        /// <summary>
        /// Unlike Unity, where GetMouseButton stays true while the button is held, here it is true
        /// only in the one frame after Press, like GetKeyDown.
        /// </summary>
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool anyKey => held.Count > 0;
        /// <summary>
        /// Always 0 in this stub; Unity counts the touches on the screen.
        /// </summary>
        public static int touchCount => 0;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[error] " + message);
    }

    public static class Application
    {
        /// <summary>
        /// A level counts as loadable when the host registered a builder for it, not by Unity's
        /// build settings.
        /// </summary>
        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.HasScene(levelName);
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public class TextAreaAttribute : Attribute
    {
        public TextAreaAttribute() { }
        public TextAreaAttribute(int minLines, int maxLines) { }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }
    [AttributeUsage(AttributeTargets.Method)]
    public class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
}
