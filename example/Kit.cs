// The example's scene-building helpers: what a Unity scene file would hold (objects, components,
// Inspector values and blank placeholder art), made in code.
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Example
{
    public static class Kit
    {
        public static GameObject Obj(string name, Transform parent = null, bool active = true)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            if (!active) go.SetActive(false);
            return go;
        }

        public static T Add<T>(string name, Transform parent = null) where T : Component
            => Obj(name, parent).AddComponent<T>();

        /// <summary>A script on its own object, its Inspector fields set by the action.</summary>
        public static T Add<T>(string name, Transform parent, System.Action<T> inspector) where T : Component
        {
            var c = Add<T>(name, parent);
            inspector(c);
            return c;
        }

        public static TextMeshProUGUI Text(string name, Transform parent, string text = "")
        {
            var t = Add<TextMeshProUGUI>(name, parent);
            t.text = text;
            return t;
        }

        public static Image Image(string name, Transform parent, string spriteName = null)
        {
            var i = Add<Image>(name, parent);
            if (spriteName != null) i.sprite = Sprite(spriteName);
            return i;
        }

        public static RawImage Raw(string name, Transform parent)
            => Add<RawImage>(name, parent);

        /// <summary>A button with its image, a label child, the click sound, and the scene's onClick.</summary>
        public static Button Button(string name, Transform parent, string label, UnityAction onClick)
        {
            var go = Obj(name, parent);
            var img = go.AddComponent<Image>();
            img.sprite = Sprite(name + "_button");
            var b = go.AddComponent<Button>();
            b.targetGraphic = img;
            var se = go.AddComponent<UIButtonSE>();
            b.onClick.AddPersistentListener(se.PlayClick);
            if (onClick != null) b.onClick.AddPersistentListener(onClick);
            if (label != null) Text(name + "Label", go.transform, label);
            return b;
        }

        /// <summary>A VideoPlayer drawing into a RenderTexture, and the RawImage that shows it.</summary>
        public static (RawImage, VideoPlayer) VideoLayer(string name, Transform parent)
        {
            var player = Add<VideoPlayer>(name + "Player", parent);
            player.playOnAwake = false;
            player.targetTexture = new RenderTexture(640, 360, 0) { name = name + "Texture" };
            var raw = Raw(name, parent);
            raw.texture = player.targetTexture;
            return (raw, player);
        }

        public static AudioSource Source(string name, Transform parent, string clipName = null, bool loop = false)
        {
            var a = Add<AudioSource>(name, parent);
            a.playOnAwake = false;
            a.loop = loop;
            if (clipName != null) a.clip = Clip(clipName);
            return a;
        }

        public static Sprite Sprite(string name)
        {
            var s = UnityEngine.Sprite.Create(new Texture2D(1, 1) { name = name }, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            s.name = name;
            return s;
        }

        public static Sprite[] Sprites(string name, int count)
        {
            var all = new Sprite[count];
            for (int i = 0; i < count; i++) all[i] = Sprite($"{name}_{i:00}");
            return all;
        }

        /// <summary>A silent placeholder clip of that many seconds.</summary>
        public static AudioClip Clip(string name, float seconds = 1f)
            => AudioClip.Create(name, Mathf.RoundToInt(seconds * 44100), 1, 44100, false);

        public static VideoClip Video(string name, double seconds = 3) => VideoClip.Placeholder(name, seconds);

        /// <summary>Sets a field as the Inspector would, [SerializeField] private ones included.</summary>
        public static void Set(object target, string field, object value)
        {
            var f = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            f.SetValue(target, value);
        }
    }
}
