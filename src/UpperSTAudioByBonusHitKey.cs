/*
 * While the game is in UpperST state, plays looping sounds chosen by the game manager's non-public
 * bonusHitKey, read by reflection and limited to A, B or C. Each event becomes a new AudioSource
 * on this object after its delay, copying mixer group and spatial blend from the base source.
 * Starting a key stops and destroys the earlier loops and bumps audioToken so pending delayed
 * events from an earlier start are dropped. Leaving the state or disabling the component stops
 * everything.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class UpperSTAudioByBonusHitKey : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private GameManager gm;

    [Header("Audio Base Source")]
    [SerializeField] private AudioSource baseAudioSource;

    [System.Serializable]
    public class AudioEvent
    {
        public AudioClip clip;
        [Min(0f)] public float delay = 0f;
        [Range(0f, 1f)] public float volume = 1f;
        [Range(-3f, 3f)] public float pitch = 1f;
    }

    [Header("Common Audio")]
    [SerializeField] private AudioEvent[] commonSE;
    [SerializeField] private AudioEvent[] commonVoice;

    [System.Serializable]
    public class KeyedUpperSTAudioSet
    {
        [Tooltip("A/B/C")]
        public string key = "A";

        [Header("SE Loop")]
        public AudioEvent[] seList;

        [Header("Voice Loop")]
        public AudioEvent[] voiceList;
    }

    [Header("Keyed Audio")]
    [SerializeField] private KeyedUpperSTAudioSet[] keyedAudioSets;

    [Header("Audio Option")]
    [SerializeField] private bool playAudioWhenKeyChanges = true;

    [Header("Fallback")]
    [SerializeField] private string fallbackKey = "A";

    /// <summary>
    /// Loop sources created by PlayAudioDelayed; StopAllLoopSources stops and destroys them.
    /// </summary>
    private readonly List<AudioSource> activeLoopSources = new List<AudioSource>();
    private string currentPlayingKey = "";

    /// <summary>
    /// Generation counter: each delayed event captures it and plays only if no Stop or replay has
    /// happened since.
    /// </summary>
    private int audioToken = 0;
    private bool isPlaying = false;

    /// <summary>
    /// Looked up once in Awake, and only when gm is set; while null, the fallback key is used.
    /// </summary>
    private FieldInfo bonusHitKeyField;

    private void Awake()
    {
        if (baseAudioSource == null)
            baseAudioSource = GetComponent<AudioSource>();

        if (gm != null)
        {
            bonusHitKeyField = typeof(GameManager).GetField(
                "bonusHitKey",
                BindingFlags.NonPublic | BindingFlags.Instance
            );
        }
    }

    private void OnDisable()
    {
        Stop();
    }

    /// <summary>
    /// The first UpperST frame starts playback; after that, a different key restarts the audio only
    /// when playAudioWhenKeyChanges is on, otherwise the old loops keep playing.
    /// </summary>
    private void Update()
    {
        if (gm == null)
            return;

        if (gm.currentState != GameManager.GameState.UpperST)
        {
            if (isPlaying)
                Stop();

            return;
        }

        string key = GetUpperKey();

        if (!isPlaying)
        {
            PlayByKey(key);
            return;
        }

        bool keyChanged = key != currentPlayingKey;

        if (keyChanged && playAudioWhenKeyChanges)
        {
            PlayByKey(key);
        }
    }

    /// <summary>
    /// Missing, empty or non-string values and anything outside A, B, C fall back; for example "D"
    /// gives fallbackKey, which itself is not checked.
    /// </summary>
    private string GetUpperKey()
    {
        string key = fallbackKey;

        if (bonusHitKeyField != null)
        {
            string v = bonusHitKeyField.GetValue(gm) as string;

            if (v != null && !string.IsNullOrEmpty(v))
                key = v;
        }

        if (key != "A" && key != "B" && key != "C")
            key = fallbackKey;

        return key;
    }

    /// <summary>
    /// Plays when idle, when the key differs, or when playAudioWhenKeyChanges is on, so with the
    /// option on a call with the same key restarts the loops.
    /// </summary>
    public void PlayByKey(string key)
    {
        bool keyChanged = key != currentPlayingKey;

        if (!isPlaying || keyChanged || playAudioWhenKeyChanges)
        {
            PlayAudioByKey(key);
        }

        isPlaying = true;
        currentPlayingKey = key;
    }

    public void Stop()
    {
        audioToken++;

        StopAllLoopSources();

        isPlaying = false;
        currentPlayingKey = "";
    }

    /// <summary>
    /// Token is bumped before stopping so delayed events from the previous set are dropped; common
    /// lists play for every key, then every set whose key matches.
    /// </summary>
    private void PlayAudioByKey(string key)
    {
        audioToken++;
        int token = audioToken;

        StopAllLoopSources();

        PlayAudioList(commonSE, token);
        PlayAudioList(commonVoice, token);

        if (keyedAudioSets == null)
            return;

        for (int i = 0; i < keyedAudioSets.Length; i++)
        {
            KeyedUpperSTAudioSet set = keyedAudioSets[i];

            if (set == null)
                continue;

            if (set.key != key)
                continue;

            PlayAudioList(set.seList, token);
            PlayAudioList(set.voiceList, token);
        }
    }

    private void PlayAudioList(AudioEvent[] list, int token)
    {
        if (list == null)
            return;

        for (int i = 0; i < list.Length; i++)
        {
            AudioEvent ev = list[i];

            if (ev == null)
                continue;

            if (ev.clip == null)
                continue;

            StartCoroutine(PlayAudioDelayed(ev, token));
        }
    }

    private IEnumerator PlayAudioDelayed(AudioEvent ev, int token)
    {
        if (ev.delay > 0f)
            yield return new WaitForSeconds(ev.delay);

        // A later Stop or replay changed the token, so this event is dropped.
        if (token != audioToken)
            yield break;

        if (ev == null || ev.clip == null)
            yield break;

        if (baseAudioSource == null)
            yield break;

        float finalPitch = Mathf.Abs(ev.pitch) < 0.01f ? 1f : ev.pitch;

        // A fresh source per event lets several loops play at once, each with its own volume and
        // pitch.
        AudioSource src = gameObject.AddComponent<AudioSource>();

        src.outputAudioMixerGroup = baseAudioSource.outputAudioMixerGroup;
        src.spatialBlend = baseAudioSource.spatialBlend;

        src.playOnAwake = false;
        src.loop = true;

        src.clip = ev.clip;
        src.volume = ev.volume;
        src.pitch = finalPitch;

        activeLoopSources.Add(src);

        src.Play();
    }

    private void StopAllLoopSources()
    {
        for (int i = 0; i < activeLoopSources.Count; i++)
        {
            AudioSource src = activeLoopSources[i];

            if (src == null)
                continue;

            src.Stop();
            // Removes the component, not the game object.
            Destroy(src);
        }

        activeLoopSources.Clear();
    }
}
