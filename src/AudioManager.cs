using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Volume buses for the slot's sounds. SlotAudioBinder registers each AudioSource under a key and a
/// bus; ApplyAllVolumes sets every source to its own volume times its bus's volume.
/// </summary>
public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance { get; private set; }

    public enum AudioBus { BGM, SE }

    [Header("Bus Volume")]
    [Range(0f, 1f)] public float bgmVolume = 1f;
    [Range(0f, 1f)] public float seVolume = 1f;

    class Entry
    {
        public AudioSource source;
        public AudioBus bus;
        public float volume;
    }

    readonly Dictionary<string, Entry> sources = new Dictionary<string, Entry>();

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Registers a source under key. A key already registered keeps its first source unless
    /// replaceExisting is set.
    /// </summary>
    public void RegisterSource(string key, AudioSource src, AudioBus bus, float volume, bool replaceExisting)
    {
        if (string.IsNullOrEmpty(key) || src == null) return;
        if (sources.ContainsKey(key) && !replaceExisting) return;
        sources[key] = new Entry { source = src, bus = bus, volume = Mathf.Clamp01(volume) };
    }

    public void ApplyAllVolumes()
    {
        foreach (var e in sources.Values)
        {
            if (e.source == null) continue;
            float busVolume = e.bus == AudioBus.BGM ? bgmVolume : seVolume;
            e.source.volume = e.volume * busVolume;
        }
    }
}
