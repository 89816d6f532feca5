// Stand-in for the Unity engine (UnityEngine): textures, sprites, materials, clips, sound sources
// and canvas groups. Nothing is drawn or heard: a source keeps its state and prints a line for
// every sound it starts.
using System;

namespace UnityEngine
{
    public class Texture : Object { }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The size is dropped here, while Unity creates a texture of that width and height.
        /// </summary>
        public Texture2D(int width, int height) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { }
    }

    public static class GL
    {
        /// <summary>
        /// An empty body: Unity clears the active render target, but here nothing is cleared.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Rect and pivot are ignored here, unlike Unity, where they set the sprite's area and
        /// pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { name = texture != null ? texture.name : "" };
    }

    public class Shader : Object { }

    public class Material : Object
    {
        public Material(Shader shader) { }
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, length = (float)lengthSamples / Math.Max(1, frequency) };
    }

    public class AudioSource : Behaviour, IEngineTick
    {
        AudioClip playing;
        double playedUntil;
        bool paused;
        double pausedLeft;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => playing != null && !paused && (loop || Time.unscaledTimeExact < playedUntil);
        public float time { get; set; }

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            paused = false;
            playing = clip;
            time = 0f;
            playedUntil = Time.unscaledTimeExact + clip.length / Math.Max(0.01f, Math.Abs(pitch));
            Announce(clip);
        }

        public void PlayOneShot(AudioClip shot) => PlayOneShot(shot, 1f);
        /// <summary>
        /// volumeScale is ignored; Unity scales the shot's loudness by it.
        /// </summary>
        public void PlayOneShot(AudioClip shot, float volumeScale)
        {
            if (shot == null || !isActiveAndEnabled) return;
            Announce(shot);
        }

        public void Stop() { playing = null; paused = false; time = 0f; }
        public void Pause()
        {
            if (!isPlaying) return;
            paused = true;
            pausedLeft = playedUntil - Time.unscaledTimeExact;
        }
        public void UnPause()
        {
            if (!paused) return;
            paused = false;
            playedUntil = Time.unscaledTimeExact + pausedLeft;
        }

        void Announce(AudioClip c) => Console.WriteLine($"[sound] {c.name} on {name}");

        void IEngineTick.EngineTick()
        {
            if (playing == null || paused) return;
            time += Time.unscaledDeltaTime * pitch;
            if (!loop && Time.unscaledTimeExact >= playedUntil) { playing = null; time = 0f; }
            else if (loop && playing.length > 0f && time >= playing.length) time -= playing.length;
        }

        internal string PlayingClipName => isPlaying ? playing.name : null;
    }

    public sealed class CanvasRenderer : Component { }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
