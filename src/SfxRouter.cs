/*
 * Plays one-shot sound effects on mainSource and delayed ones on delayedSource. All delayed
 * requests share one token: each coroutine copies it at start and plays only if no CancelDelayed
 * has run since, so a single cancel voids every pending sound.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SfxRouter : MonoBehaviour
{
    [Header("Audio Sources")]
    public AudioSource mainSource;
    public AudioSource delayedSource;

    /// <summary>
    /// Every started delayed coroutine is added here; CancelDelayed stops and clears them all.
    /// </summary>
    private readonly List<Coroutine> _routines = new List<Coroutine>();
    /// <summary>
    /// Incremented by each CancelDelayed; delayed coroutines compare their copy against it after
    /// the wait.
    /// </summary>
    private int _token = 0;

    public void Play(AudioClip clip, float volume = 1f, float pitch = 1f, bool stopOnOverwrite = false)
    {
        if (clip == null) return;
        if (mainSource == null) return;

        if (stopOnOverwrite)
        {
            // Stops whatever mainSource is playing, one-shots included, before the new clip
            // starts.
            mainSource.Stop();
        }

        if (Mathf.Abs(pitch) < 0.01f)
        {
            pitch = 1f;
        }

        mainSource.pitch = Mathf.Clamp(pitch, -3f, 3f);
        mainSource.PlayOneShot(clip, Mathf.Clamp01(volume));
    }

    public void PlayDelayed(AudioClip clip, float delay, float volume = 1f, float pitch = 1f, bool stopOnOverwrite = false)
    {
        if (clip == null) return;
        if (delayedSource == null) return;

        int tokenAtStart = _token;
        _routines.Add(StartCoroutine(CoPlayDelayed(tokenAtStart, clip, Mathf.Max(0f, delay), volume, pitch, stopOnOverwrite)));
    }

    private IEnumerator CoPlayDelayed(int tokenAtStart, AudioClip clip, float delay, float volume, float pitch, bool stopOnOverwrite)
    {
        if (delay > 0f)
        {
            // Realtime wait, so the delay ignores Time.timeScale.
            yield return new WaitForSecondsRealtime(delay);
        }

        // A cancel during the wait changed _token, so this sound is dropped.
        if (tokenAtStart != _token)
        {
            yield break;
        }

        if (delayedSource == null)
        {
            yield break;
        }

        if (stopOnOverwrite)
        {
            delayedSource.Stop();
        }

        if (Mathf.Abs(pitch) < 0.01f)
        {
            pitch = 1f;
        }

        delayedSource.pitch = Mathf.Clamp(pitch, -3f, 3f);
        delayedSource.PlayOneShot(clip, Mathf.Clamp01(volume));
    }

    public void CancelDelayed(bool stopAudio = true)
    {
        for (int i = 0; i < _routines.Count; i++)
        {
            if (_routines[i] != null)
            {
                StopCoroutine(_routines[i]);
            }
        }
        _routines.Clear();

        _token++;

        if (stopAudio && delayedSource != null)
        {
            delayedSource.Stop();
        }
    }

    /// <summary>
    /// Same as CancelDelayed; mainSource is not stopped.
    /// </summary>
    public void Cancel(bool stopAudio = true)
    {
        CancelDelayed(stopAudio);
    }
}
