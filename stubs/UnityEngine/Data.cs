// Stand-in for the Unity engine (UnityEngine): PlayerPrefs kept in a JSON file, JsonUtility over
// public and [SerializeField] fields, and Resources loaded from the Resources/ folder beside the
// program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        /// <summary>The file that holds the prefs: $PLAYERPREFS_PATH, or playerprefs.json here.</summary>
        public static string FilePath => Environment.GetEnvironmentVariable("PLAYERPREFS_PATH") is string p && p != "" ? p : "playerprefs.json";

        static Dictionary<string, string> Read()
        {
            if (!File.Exists(FilePath)) return new Dictionary<string, string>();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>();
        }

        static Dictionary<string, string> values;
        static string loadedFrom;
        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null || loadedFrom != FilePath) { values = Read(); loadedFrom = FilePath; }
                return values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static void DeleteKey(string key) => Values.Remove(key);
        /// <summary>
        /// Only this call writes the file; Unity also saves the prefs when the application quits.
        /// </summary>
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        /// <summary>Host side: forgets what was read, so the file is read again.</summary>
        public static void Reload() => values = null;
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => obj == null ? "" : Write(obj).ToJsonString();
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Unity's FromJson refuses ScriptableObject types and wants FromJsonOverwrite; this
            // stub makes a new instance of them.
            var target = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type) : Activator.CreateInstance(type, true);
            using var doc = JsonDocument.Parse(json);
            Fill(target, doc.RootElement);
            return target;
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                list.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly));
            return list;
        }

        static JsonObject Write(object obj)
        {
            var o = new JsonObject();
            foreach (var f in Fields(obj.GetType()))
            {
                // Fields holding a UnityEngine.Object are left out here, while Unity writes them
                // as an instance ID.
                if (typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                o[f.Name] = WriteValue(f.GetValue(obj), f.FieldType);
            }
            return o;
        }

        static JsonNode WriteValue(object value, Type type)
        {
            // A null list, array or nested object becomes JSON null here, where Unity writes an
            // empty array or an object of default fields.
            if (value == null) return type == typeof(string) ? JsonValue.Create("") : null;
            if (type.IsEnum) return JsonValue.Create(Convert.ToInt32(value));
            if (type.IsPrimitive || type == typeof(string)) return JsonSerializer.SerializeToNode(value, type);
            if (value is IList list)
            {
                var arr = new JsonArray();
                var itemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                foreach (var item in list) arr.Add(WriteValue(item, itemType));
                return arr;
            }
            return Write(value);
        }

        static void Fill(object target, JsonElement json)
        {
            if (json.ValueKind != JsonValueKind.Object) return;
            foreach (var f in Fields(target.GetType()))
            {
                if (!json.TryGetProperty(f.Name, out var el) || typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                f.SetValue(target, ReadValue(el, f.FieldType, f.GetValue(target)));
            }
        }

        static object ReadValue(JsonElement el, Type type, object existing)
        {
            if (el.ValueKind == JsonValueKind.Null) return null;
            if (type.IsEnum) return Enum.ToObject(type, el.GetInt32());
            if (type == typeof(string)) return el.GetString();
            if (type == typeof(bool)) return el.GetBoolean();
            if (type.IsPrimitive) return Convert.ChangeType(el.GetDouble(), type, CultureInfo.InvariantCulture);
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var itemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = el.EnumerateArray().Select(e => ReadValue(e, itemType, null)).ToList();
                if (type.IsArray)
                {
                    var arr = Array.CreateInstance(itemType, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    return arr;
                }
                var result = (IList)Activator.CreateInstance(type);
                foreach (var item in items) result.Add(item);
                return result;
            }
            var obj = existing ?? Activator.CreateInstance(type, true);
            Fill(obj, el);
            return obj;
        }
    }

    /// <summary>Resources.LoadAll takes the files of the folder and of its subfolders.</summary>
    public static class Resources
    {
        static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg" };

        /// <summary>The Resources/ folder beside the program.</summary>
        public static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path ?? "");
            if (!Directory.Exists(dir)) return new T[0];
            var found = new List<T>();
            foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var obj = LoadFile(file, typeof(T));
                if (obj is T t) found.Add(t);
            }
            return found.ToArray();
        }

        static Object LoadFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string assetName = Path.GetFileNameWithoutExtension(file);
            if (imageExtensions.Contains(ext))
            {
                // The image file is never read: each becomes a 1×1 texture named after the file,
                // where Unity loads the picture itself.
                var tex = new Texture2D(1, 1) { name = assetName };
                if (type == typeof(Sprite)) return Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
                return tex;
            }
            if (ext == ".json" && typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var so = (ScriptableObject)JsonUtility.FromJson(File.ReadAllText(file), type);
                so.name = assetName;
                return so;
            }
            // Any other file or type gives null and is left out of LoadAll, so audio clips and
            // text assets never load here, unlike Unity.
            return null;
        }

        /// <summary>
        /// Frees nothing and returns an operation that is already done, where Unity unloads
        /// unreferenced assets and finishes later.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true, progress = 1f };
    }
}
