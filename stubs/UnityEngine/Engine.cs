// Stand-in for the Unity engine: the host side that Unity's player would be. It keeps every
// object, runs the frames (Start, Update, coroutines, LateUpdate, end of frame), destroys what
// was destroyed and loads scenes with the builders that the host registers. Not a Unity API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal interface IEngineTick { void EngineTick(); }

    public static class Engine
    {
        public const float FrameStep = 1f / 60f;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Component> pendingWake = new List<Component>();
        static readonly HashSet<Component> awoken = new HashSet<Component>();
        static readonly HashSet<Component> live = new HashSet<Component>();
        static readonly HashSet<Component> started = new HashSet<Component>();
        static readonly List<(Object obj, double time)> destroyQueue = new List<(Object, double)>();
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        static int deferDepth;
        static string pendingScene, asyncScene;
        static AsyncOperation pendingOperation;
        static string activeScene = "";

        /// <summary>Uncaught exceptions that the engine caught and printed, as Unity would.</summary>
        public static int ExceptionCount { get; private set; }

        public static void RegisterScene(string sceneName, Action build) => builders[sceneName] = build;
        public static bool HasScene(string sceneName) => sceneName != null && builders.ContainsKey(sceneName);
        public static string ActiveSceneName => activeScene;
        /// <summary>Whether a scene load waits for the end of a frame.</summary>
        public static bool SceneLoadPending => pendingScene != null || pendingOperation != null;
        /// <summary>Whether a scene loads in the background (LoadSceneAsync), which takes its own time.</summary>
        public static bool AsyncLoadPending => pendingOperation != null;
        /// <summary>How many scenes have been loaded since the start.</summary>
        public static int ScenesLoaded { get; private set; }

        /// <summary>Destroys every object and clears the clock and input, for a fresh start.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            objects.Clear(); pendingWake.Clear(); awoken.Clear(); live.Clear(); started.Clear();
            destroyQueue.Clear();
            pendingScene = null; pendingOperation = null; activeScene = ""; ExceptionCount = 0;
            Time.ResetClock();
            Input.ResetKeys();
        }

        /// <summary>Loads a scene at once (the first scene of a run).</summary>
        public static void LoadSceneNow(string sceneName)
        {
            if (!HasScene(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has no builder.");
                return;
            }
            foreach (var go in objects.ToArray())
                if (go.transform.parent == null && !go.keptOnLoad && !go.destroyed) DestroyNow(go);
            activeScene = sceneName;
            ScenesLoaded++;
            deferDepth++;
            try { builders[sceneName](); }
            finally { deferDepth--; }
            FlushWake();
        }

        internal static void RequestScene(string sceneName) => pendingScene = sceneName;
        internal static void RequestSceneAsync(string sceneName, AsyncOperation op)
        {
            asyncScene = sceneName;
            pendingOperation = op;
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) Step();
        }

        public static void RunSeconds(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.CeilToInt(seconds / FrameStep - 0.001f));
            RunFrames(frames);
        }

        public static void Step()
        {
            // Each frame moves the clock by exactly FrameStep, so sixty steps make one second,
            // whereas Unity's player takes deltaTime from real time and it varies from frame to
            // frame.
            Time.Advance(FrameStep);
            Input.BeginFrame();
            var frame = Behaviours();
            foreach (var c in frame) if (c is IEngineTick t && live.Contains(c)) t.EngineTick();
            RunStarts(frame);
            foreach (var b in frame) if (IsRunning(b)) Call(b, "Update");
            RunCoroutines(frame);
            foreach (var b in frame) if (IsRunning(b)) Call(b, "LateUpdate");
            ProcessDestroyQueue();
            if (pendingOperation != null)
            {
                // Background progress here rises by a fixed 0.3 a frame and stops at 0.9: from 0
                // it reads 0.3, 0.6, then 0.9 on the third step, and if activation is allowed and
                // no plain request waits, the scene loads at the end of that step; in Unity the
                // progress follows the real loading work.
                pendingOperation.progress = Mathf.Min(0.9f, pendingOperation.progress + 0.3f);
                if (pendingScene == null && pendingOperation.progress >= 0.9f && pendingOperation.allowSceneActivation)
                {
                    var op = pendingOperation;
                    pendingOperation = null;
                    LoadSceneNow(asyncScene);
                    op.progress = 1f;
                    op.isDone = true;
                }
            }
            if (pendingScene != null)
            {
                string name = pendingScene;
                pendingScene = null;
                pendingOperation = null;
                LoadSceneNow(name);
            }
        }

        static List<Component> Behaviours()
        {
            var list = new List<Component>();
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (var c in go.components) if (c is Behaviour) list.Add(c);
            return list;
        }

        static bool IsRunning(Component b) => !b.destroyed && live.Contains(b) && started.Contains(b);

        static void RunStarts(List<Component> frame)
        {
            foreach (var b in frame)
            {
                if (b.destroyed || !live.Contains(b) || started.Contains(b)) continue;
                started.Add(b);
                var result = Call(b, "Start");
                if (result is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
        }

        static void RunCoroutines(List<Component> frame)
        {
            foreach (var b in frame)
            {
                if (!(b is MonoBehaviour mb) || mb.destroyed) continue;
                foreach (var co in mb.coroutines.ToArray())
                    if (co.Ready() && mb.gameObject.activeInHierarchy) co.Step();
            }
        }

        // ---- objects and lifecycle ----

        internal static void Register(GameObject go) => objects.Add(go);
        /// <summary>The live objects in tree order: each root, then its children.</summary>
        public static IEnumerable<GameObject> Hierarchy()
        {
            var result = new List<GameObject>();
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null) AddTree(go, result);
            return result;
        }
        static void AddTree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var c in go.transform.children) AddTree(c.gameObject, into);
        }

        internal static void OnComponentAdded(Component c)
        {
            if (deferDepth > 0) { pendingWake.Add(c); return; }
            if (c.gameObject.activeInHierarchy) Wake(c);
        }

        static void FlushWake()
        {
            if (deferDepth > 0) return;
            var list = pendingWake.ToArray();
            pendingWake.Clear();
            foreach (var c in list)
                if (!c.destroyed && c.gameObject.activeInHierarchy) Wake(c);
        }

        static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!awoken.Contains(c))
            {
                awoken.Add(c);
                if (c is MonoBehaviour) Call(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !live.Contains(c) && !c.destroyed && c.gameObject.activeInHierarchy)
            {
                live.Add(c);
                if (c is MonoBehaviour) Call(c, "OnEnable");
                else if (c is AudioSource a && a.playOnAwake) a.Play();
                else if (c is Video.VideoPlayer v && v.playOnAwake) v.Play();
            }
        }

        static void Sleep(Component c, bool stopCoroutines)
        {
            if (live.Remove(c) && c is MonoBehaviour) Call(c, "OnDisable");
            if (stopCoroutines && c is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal static List<(GameObject go, bool was)> Snapshot(GameObject go)
        {
            var list = new List<(GameObject, bool)>();
            var tree = new List<GameObject>();
            AddTree(go, tree);
            foreach (var g in tree) list.Add((g, g.activeInHierarchy));
            return list;
        }

        internal static void ApplyActivation(List<(GameObject go, bool was)> before)
        {
            foreach (var (go, was) in before)
            {
                bool now = go.activeInHierarchy;
                if (was == now) continue;
                foreach (var c in go.components.ToArray())
                {
                    if (pendingWake.Contains(c)) continue;
                    if (now) Wake(c); else Sleep(c, true);
                }
            }
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (!awoken.Contains(b) || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Wake(b); else Sleep(b, false);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (!obj) return;
            destroyQueue.Add((obj, Time.timeExact + Mathf.Max(0f, delay)));
        }

        static void ProcessDestroyQueue()
        {
            foreach (var item in destroyQueue.ToArray())
            {
                if (item.time > Time.timeExact + 1e-9) continue;
                destroyQueue.Remove(item);
                DestroyNow(item.obj);
            }
        }

        /// <summary>
        /// A Transform passed here is ignored without any message, whereas Unity refuses to destroy
        /// a Transform and logs an error.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                var tree = new List<GameObject>();
                AddTree(go, tree);
                foreach (var g in tree) foreach (var c in g.components.ToArray()) if (live.Contains(c)) Sleep(c, true);
                foreach (var g in tree)
                {
                    foreach (var c in g.components.ToArray())
                    {
                        if (awoken.Contains(c) && c is MonoBehaviour) Call(c, "OnDestroy");
                        Forget(c);
                    }
                    g.destroyed = true;
                    objects.Remove(g);
                }
                go.transform.parent?.children.Remove(go.transform);
            }
            else if (obj is Component c && !(c is Transform))
            {
                Sleep(c, true);
                if (awoken.Contains(c) && c is MonoBehaviour) Call(c, "OnDestroy");
                Forget(c);
                c.gameObject.components.Remove(c);
            }
            else if (!(obj is Component)) obj.destroyed = true;
        }

        static void Forget(Component c)
        {
            c.destroyed = true;
            awoken.Remove(c); live.Remove(c); started.Remove(c); pendingWake.Remove(c);
            if (c is MonoBehaviour mb) mb.coroutines.Clear();
        }

        internal static GameObject CloneObject(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>();
            deferDepth++;
            GameObject copy;
            try
            {
                copy = CloneTree(original, map);
                copy.name = original.name + "(Clone)";
                if (parent != null) copy.transform.SetParent(parent, false);
                foreach (var pair in map)
                    if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            }
            finally { deferDepth--; }
            FlushWake();
            return copy;
        }

        static GameObject CloneTree(GameObject original, Dictionary<object, object> map)
        {
            var copy = new GameObject(original.name);
            map[original] = copy;
            map[original.transform] = copy.transform;
            var from = (RectTransform)original.transform;
            var to = (RectTransform)copy.transform;
            to.localPosition = from.localPosition; to.localScale = from.localScale; to.localRotation = from.localRotation;
            to.sizeDelta = from.sizeDelta; to.pivot = from.pivot; to.anchorMin = from.anchorMin; to.anchorMax = from.anchorMax;
            if (!original.activeSelf) copy.SetActive(false);
            foreach (var c in original.components)
            {
                if (c is Transform) continue;
                var added = copy.GetComponent(c.GetType()) ?? copy.AddComponent(c.GetType());
                map[c] = added;
            }
            foreach (var child in original.transform.children)
            {
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !f.Name.Contains("k__BackingField")) continue;
                    // Every instance field is copied here, private and non-serialized ones
                    // included, and a reference that is not in the map, such as a list or an
                    // instance of a [Serializable] class, ends up shared by the original and the
                    // clone; Unity's Instantiate copies only serialized fields and gives the clone
                    // its own copies of serialized lists and classes.
                    var value = f.GetValue(from);
                    if (value != null && map.TryGetValue(value, out var mapped)) value = mapped;
                    f.SetValue(to, value);
                }
            }
        }

        // ---- calling the scripts ----

        internal static object Call(Component target, string method)
        {
            var m = FindMethod(target.GetType(), method);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e)
            {
                ReportException(e.InnerException ?? e);
                return null;
            }
        }

        static MethodInfo FindMethod(Type type, string method)
        {
            var key = (type, method);
            if (methodCache.TryGetValue(key, out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            methodCache[key] = found;
            return found;
        }

        internal static void ReportException(Exception e)
        {
            ExceptionCount++;
            Console.WriteLine($"[exception] {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
        }
    }
}
