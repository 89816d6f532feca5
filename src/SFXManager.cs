/*
 * Plays sound effects either right away as one-shots on mainSource, or after a delay on
 * delayedSource through a coroutine per id. Each delayed request records its coroutine in
 * _routines and its token in _tokens. Cancelling stops the coroutine and bumps the token, and the
 * coroutine checks the token after its wait, so a replaced or cancelled request never plays.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Delayed sounds keyed by id. A new request with the same id replaces the pending one, and each id
/// has its own token. A null or empty id shares the "__default" slot. Cancelling an id also cancels
/// the ids of its group, those that start with it and "_" ("freeze" takes "freeze_common_…").
/// </summary>
public class SFXManager : MonoBehaviour
{
    [Header("Audio Sources")]
    public AudioSource mainSource;
    public AudioSource delayedSource;

    /// <summary>
    /// Pending coroutine per id; an entry is removed when its sound plays or when it is cancelled.
    /// </summary>
    private readonly Dictionary<string, Coroutine> _routines = new Dictionary<string, Coroutine>();
    /// <summary>
    /// Counter per id that only ever increases; a delayed sound plays only if the counter still
    /// holds the value it was given at start.
    /// </summary>
    private readonly Dictionary<string, int> _tokens = new Dictionary<string, int>();

    public void Play(AudioClip clip, float volume = 1f, float pitch = 1f)
    {
        if (clip == null) return;
        if (mainSource == null) return;

        // A pitch within 0.01 of zero becomes 1, other pitches are clamped to -3..3, and volume is
        // clamped to 0..1. The pitch stays set on mainSource for later plays.
        if (Mathf.Abs(pitch) < 0.01f)
        {
            pitch = 1f;
        }

        mainSource.pitch = Mathf.Clamp(pitch, -3f, 3f);
        mainSource.PlayOneShot(clip, Mathf.Clamp01(volume));
    }

    public void PlayDelayed(string id, AudioClip clip, float delay, float volume = 1f, float pitch = 1f, bool stopDelayed = false)
    {
        if (string.IsNullOrEmpty(id)) id = "__default";

        if (clip == null || delayedSource == null) return;

        // Cancels this id and its group without stopping audio already playing, so queuing a
        // replacement does not cut off current sound.
        CancelDelayed(id, false);

        // Bumping after the cancel gives this request a token newer than that of any stopped
        // routine.
        int token = BumpToken(id);
        _routines[id] = StartCoroutine(CoPlayDelayed(id, token, clip, delay, volume, pitch, stopDelayed));
    }

    public void CancelDelayed(string id, bool stopAudio = true)
    {
        if (string.IsNullOrEmpty(id)) id = "__default";

        var ids = new List<string> { id };
        // Keys are collected first because the loop below removes entries from _routines, which
        // cannot happen while it is being enumerated.
        foreach (var k in _routines.Keys) if (k.StartsWith(id + "_")) ids.Add(k);

        foreach (var one in ids)
        {
            Coroutine cr;
            if (_routines.TryGetValue(one, out cr))
            {
                if (cr != null)
                {
                    StopCoroutine(cr);
                }
            }
            _routines.Remove(one);

            // Bumped even for ids with nothing pending, which also creates their token entry.
            BumpToken(one);
        }

        if (stopAudio && delayedSource != null)
        {
            delayedSource.Stop();
        }
    }

    public void CancelAllDelayed(bool stopAudio = true)
    {
        foreach (var kv in _routines)
        {
            if (kv.Value != null)
            {
                StopCoroutine(kv.Value);
            }
        }
        _routines.Clear();

        // Keys are copied before the values change, which keeps the enumeration apart from the
        // writes.
        var keys = new List<string>(_tokens.Keys);
        for (int i = 0; i < keys.Count; i++)
        {
            _tokens[keys[i]] = _tokens[keys[i]] + 1;
        }

        if (stopAudio && delayedSource != null)
        {
            delayedSource.Stop();
        }
    }

    private int BumpToken(string id)
    {
        // The first bump for an id yields 1.
        if (!_tokens.ContainsKey(id)) _tokens[id] = 0;
        _tokens[id] = _tokens[id] + 1;
        return _tokens[id];
    }

    private IEnumerator CoPlayDelayed(string id, int token, AudioClip clip, float delay, float volume, float pitch, bool stopDelayed)
    {
        float safeDelay = Mathf.Max(0f, delay);

        if (safeDelay > 0f)
        {
            // Realtime wait, so the delay ignores Time.timeScale, including a pause at 0.
            yield return new WaitForSecondsRealtime(safeDelay);
        }

        int cur;
        // A later request or cancel for this id has bumped the token, so this routine exits
        // without playing.
        if (!_tokens.TryGetValue(id, out cur) || cur != token)
        {
            yield break;
        }

        if (delayedSource == null)
        {
            yield break;
        }

        // While the source's object is inactive or the component is disabled, the sound is
        // dropped, not retried.
        if (!delayedSource.gameObject.activeInHierarchy || !delayedSource.enabled)
        {
            yield break;
        }

        if (stopDelayed)
        {
            delayedSource.Stop();
        }

        if (Mathf.Abs(pitch) < 0.01f)
        {
            pitch = 1f;
        }

        delayedSource.pitch = Mathf.Clamp(pitch, -3f, 3f);
        delayedSource.PlayOneShot(clip, Mathf.Clamp01(volume));

        // Reached only with a current token, so this removes the routine's own entry and never a
        // newer one.
        _routines.Remove(id);
    }
}
