/*
 * Drives background music on one AudioSource from the GameManager's state. On each OnStateChanged
 * event it finds the first StateBgmEntry for the new state and plays, keeps or stops that clip;
 * OnCZLastGameStop3 fades the music out. It also reads private GameManager fields by reflection
 * every frame to handle ST moments. Update spots the ST random-hit freeze firing and arms a
 * delayed cut. LateUpdate spots the third stop of the ST first or last game and cuts or fades once
 * the third-release resolve has cleared. The fadeCoroutine and stRandomHitCutCoroutine handles are
 * tracked so the stop and apply paths can cancel pending fades and cuts.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

public class StateBGMManager : MonoBehaviour
{
    [Header("Refs")]
    public GameManager gm;
    public AudioSource bgmSource;

    [Header("Options")]
    [Tooltip("対象外の状態に行ったらBGMを止める")]
    public bool stopWhenNoMatch = true;

    [Tooltip("同じclipなら再生し直さない")]
    public bool keepPlayingIfSameClip = true;

    [Tooltip("Start時に現在stateに合わせて反映する")]
    public bool applyOnStart = true;

    [Header("Fade")]
    [Tooltip("停止時にフェードアウトする秒数")]
    [Min(0f)]
    public float fadeOutDuration = 2f;

    [Header("ST BGM Cut")]
    [Tooltip("通常STランダムヒットは、既存フリーズ発火からこの秒数後にBGMをぶつ切り")]
    [Min(0f)]
    public float stRandomHitCutDelay = 3f;

    /// <summary>
    /// Applies only when the GameManager's stFirstGameNoticeAtStop3 is set, stGame is 10 and a hit
    /// is planned for the game.
    /// </summary>
    [Tooltip("ST1G目当選は第三停止リリース処理後に即BGM停止")]
    public bool cutImmediatelyOnSTFirstGameHit = true;

    [Tooltip("ST最終Gは第三停止リリース処理後にBGMフェードアウト")]
    public bool fadeOutOnSTLastGameStop3 = true;

    [Header("BGM List")]
    public StateBgmEntry[] bgms;

    /// <summary>
    /// Handle of the running FadeOutAndStop, if any.
    /// </summary>
    private Coroutine fadeCoroutine;
    /// <summary>
    /// Handle of the pending delayed cut; it is cleared on each path that cancels it or lets it
    /// finish.
    /// </summary>
    private Coroutine stRandomHitCutCoroutine;
    /// <summary>
    /// Entry volume restored on the AudioSource after a fade or stop, so the source is never left
    /// at 0.
    /// </summary>
    private float currentTargetVolume = 1f;
    private float currentTargetPitch = 1f;

    /// <summary>
    /// Resolved by name against gm's runtime type; any that are null are looked up again on each
    /// frame that needs them.
    /// </summary>
    private FieldInfo currentFreezeEventField;
    private FieldInfo pendingFreezeTimingField;
    private FieldInfo stGameField;
    private FieldInfo stHitPlannedThisGameField;
    private FieldInfo stopCountField;
    private FieldInfo waitingThirdReleaseResolveField;

    /// <summary>
    /// Armed flags are set on the frame the stop count reaches 3 and acted on once
    /// waitingThirdReleaseResolve is false. Done flags block a second trigger within the same game.
    /// </summary>
    private bool armedSTFirstGameImmediateCut;
    private bool armedSTLastGameFadeOut;
    private bool stFirstGameCutDone;
    private bool stLastGameFadeDone;
    /// <summary>
    /// Previous frame's stop count, used to detect the crossing to 3.
    /// </summary>
    private int lastStopCount;
    /// <summary>
    /// Starts at "None" so no freeze can count as just fired on the first frame.
    /// </summary>
    private string lastPendingFreezeTiming = "None";

    /// <summary>
    /// Unity calls Reset in the editor when the component is added or reset; it finds or adds an
    /// AudioSource and presets it for looping BGM.
    /// </summary>
    private void Reset()
    {
        bgmSource = GetComponent<AudioSource>();
        if (bgmSource == null)
        {
            bgmSource = gameObject.AddComponent<AudioSource>();
        }

        bgmSource.playOnAwake = false;
        bgmSource.loop = true;
        bgmSource.pitch = 1f;
    }

    private void OnEnable()
    {
        Subscribe();
        // Subscribe and the lookup both do nothing while gm is null, so gm must be assigned before
        // the component is enabled.
        CachePrivateFields();
    }

    private void OnDisable()
    {
        Unsubscribe();

        if (stRandomHitCutCoroutine != null)
        {
            StopCoroutine(stRandomHitCutCoroutine);
            // Nulled so later checks don't try to stop a handle that is no longer running.
            stRandomHitCutCoroutine = null;
        }
    }

    private void Start()
    {
        if (bgmSource == null)
        {
            Debug.LogWarning("[StateBGMManager] bgmSource is null.");
            return;
        }

        bgmSource.playOnAwake = false;
        CachePrivateFields();

        if (applyOnStart && gm != null)
        {
            // Plays the entry for the state already current at startup, which no OnStateChanged
            // event would report.
            ApplyStateBgm(gm.currentState, false);
        }
    }

    private void Update()
    {
        WatchSTRandomHitFreezeFire();
    }

    private void LateUpdate()
    {
        // LateUpdate runs after every Update in the frame; this check runs once per frame after
        // the freeze check in Update.
        WatchSTSpecialStop3Cases();
    }

    private void CachePrivateFields()
    {
        if (gm == null)
        {
            return;
        }

        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        Type type = gm.GetType();

        currentFreezeEventField = type.GetField("currentFreezeEvent", flags);
        pendingFreezeTimingField = type.GetField("pendingFreezeTiming", flags);
        stGameField = type.GetField("stGame", flags);
        stHitPlannedThisGameField = type.GetField("stHitPlannedThisGame", flags);
        stopCountField = type.GetField("stopCount", flags);
        waitingThirdReleaseResolveField = type.GetField("waitingThirdReleaseResolve", flags);
    }

    private void WatchSTSpecialStop3Cases()
    {
        if (gm == null)
        {
            return;
        }

        if (
            stGameField == null ||
            stHitPlannedThisGameField == null ||
            stopCountField == null ||
            waitingThirdReleaseResolveField == null
        )
        {
            // Retries the lookup each frame while any of the four fields is missing; if one is
            // still null after that, nothing below runs.
            CachePrivateFields();
        }

        if (
            stGameField == null ||
            stHitPlannedThisGameField == null ||
            stopCountField == null ||
            waitingThirdReleaseResolveField == null
        )
        {
            return;
        }

        int stGame = (int)stGameField.GetValue(gm);
        bool stHitPlanned = (bool)stHitPlannedThisGameField.GetValue(gm);
        int stopCount = (int)stopCountField.GetValue(gm);
        bool waitingThirdReleaseResolve = (bool)waitingThirdReleaseResolveField.GetValue(gm);
        bool isST = gm.currentState == GameManager.GameState.ST;
        // True only on the frame the count crosses 3: for example lastStopCount 2 and stopCount 3
        // gives true, while 3 and 3 gives false.
        bool stopCountJustReached3 = lastStopCount < 3 && stopCount >= 3;

        // A stop count back at 0 marks a new game, so pending arms and done flags from the
        // previous game are cleared.
        if (stopCount == 0)
        {
            armedSTFirstGameImmediateCut = false;
            armedSTLastGameFadeOut = false;
            stFirstGameCutDone = false;
            stLastGameFadeDone = false;
        }

        if (
            cutImmediatelyOnSTFirstGameHit &&
            stopCountJustReached3 &&
            isST &&
            gm.stFirstGameNoticeAtStop3 &&
            stGame == 10 &&
            stHitPlanned &&
            !stFirstGameCutDone
        )
        {
            armedSTFirstGameImmediateCut = true;
        }

        if (
            fadeOutOnSTLastGameStop3 &&
            stopCountJustReached3 &&
            isST &&
            stGame == 1 &&
            !stLastGameFadeDone
        )
        {
            armedSTLastGameFadeOut = true;
        }

        // May fire on the same frame it was armed if the resolve flag is already false; otherwise
        // it waits frame by frame until the flag clears.
        if (armedSTFirstGameImmediateCut && !waitingThirdReleaseResolve)
        {
            armedSTFirstGameImmediateCut = false;
            stFirstGameCutDone = true;

            if (stRandomHitCutCoroutine != null)
            {
                StopCoroutine(stRandomHitCutCoroutine);
                stRandomHitCutCoroutine = null;
            }

            StopBgmImmediate();
            Debug.Log("[StateBGMManager] ST first game hit Stop3 resolved -> BGM cut immediate.");
        }

        if (armedSTLastGameFadeOut && !waitingThirdReleaseResolve)
        {
            armedSTLastGameFadeOut = false;
            stLastGameFadeDone = true;

            // Cancels a pending random-hit cut so it can't cut the music part way through this
            // fade.
            if (stRandomHitCutCoroutine != null)
            {
                StopCoroutine(stRandomHitCutCoroutine);
                stRandomHitCutCoroutine = null;
            }

            FadeOutBgm();
            Debug.Log("[StateBGMManager] ST last game Stop3 resolved -> BGM fade out.");
        }

        // Reached only when all four fields resolved, so a frame with a failed lookup leaves the
        // previous count in place.
        lastStopCount = stopCount;
    }

    private void WatchSTRandomHitFreezeFire()
    {
        if (gm == null)
        {
            return;
        }

        if (currentFreezeEventField == null || pendingFreezeTimingField == null)
        {
            CachePrivateFields();
        }

        if (currentFreezeEventField == null || pendingFreezeTimingField == null)
        {
            return;
        }

        object currentFreezeEvent = currentFreezeEventField.GetValue(gm);
        string pendingTiming = pendingFreezeTimingField.GetValue(gm).ToString();

        // True when the active freeze is the ST random-hit freeze and pending timing went from a
        // value other than "None" last frame to "None" now.
        bool freezeJustFired =
            currentFreezeEvent != null &&
            gm.freezeSTHitRandomStop != null &&
            currentFreezeEvent == gm.freezeSTHitRandomStop &&
            lastPendingFreezeTiming != "None" &&
            pendingTiming == "None";

        // Recorded before the early return so every frame updates the comparison base.
        lastPendingFreezeTiming = pendingTiming;

        if (!freezeJustFired)
        {
            return;
        }

        // A second fire restarts the timer, so the delay counts from the latest fire.
        if (stRandomHitCutCoroutine != null)
        {
            StopCoroutine(stRandomHitCutCoroutine);
        }

        stRandomHitCutCoroutine = StartCoroutine(CutBgmAfterSTRandomHitDelay());
        Debug.Log("[StateBGMManager] ST random hit freeze fired -> BGM cut timer armed.");
    }

    private IEnumerator CutBgmAfterSTRandomHitDelay()
    {
        // With a delay of 0 there is no yield, so the cut runs inside the StartCoroutine call
        // itself.
        if (stRandomHitCutDelay > 0f)
        {
            yield return new WaitForSeconds(stRandomHitCutDelay);
        }

        StopBgmImmediate();
        stRandomHitCutCoroutine = null;
        Debug.Log("[StateBGMManager] ST random hit freeze -> BGM cut immediate.");
    }

    private void Subscribe()
    {
        if (gm == null)
        {
            return;
        }

        // Subscribed in OnEnable, so a gm assigned later gets no handlers; Unsubscribe removes the
        // same two handlers.
        gm.OnStateChanged += HandleStateChanged;
        gm.OnCZLastGameStop3 += HandleCZLastGameStop3;
    }

    private void Unsubscribe()
    {
        if (gm == null)
        {
            return;
        }

        gm.OnStateChanged -= HandleStateChanged;
        gm.OnCZLastGameStop3 -= HandleCZLastGameStop3;
    }
    
    private void HandleStateChanged(GameManager.GameState prev, GameManager.GameState now)
    {
        ApplyStateBgm(now, false);
    }

    private void HandleCZLastGameStop3()
    {
        FadeOutBgm();
    }
    
    private void ApplyStateBgm(GameManager.GameState state, bool forceRestart)
    {
        if (bgmSource == null)
        {
            return;
        }

        // The first matching entry wins when several list the same state.
        StateBgmEntry entry = FindEntry(state);

        // With stopWhenNoMatch off, a state with no entry or a null clip leaves the current music
        // playing unchanged.
        if (entry == null || entry.clip == null)
        {
            if (stopWhenNoMatch)
            {
                StopBgmImmediate();
            }
            return;
        }

        bool sameClip = bgmSource.clip == entry.clip;

        // Cancels a running fade so it can't keep lowering the volume of the clip applied below.
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        bgmSource.loop = entry.loop;
        currentTargetVolume = Mathf.Clamp01(entry.volume);
        // The entry's range attribute only limits the inspector; for example a pitch of 2.5 set
        // from code becomes 2.
        currentTargetPitch = Mathf.Clamp(entry.pitch, 0.5f, 2f);

        bool samePitch = Mathf.Approximately(bgmSource.pitch, currentTargetPitch);

        // States that share a clip and pitch keep the music running and only adjust its volume. A
        // pitch changed by SetTempo makes samePitch false, so the next apply restarts the clip
        // from the start.
        if (sameClip && samePitch && keepPlayingIfSameClip && bgmSource.isPlaying && !forceRestart)
        {
            bgmSource.volume = currentTargetVolume;
            bgmSource.pitch = currentTargetPitch;
            return;
        }

        // A pending random-hit cut belongs to the clip it was armed for, not to this one.
        if (stRandomHitCutCoroutine != null)
        {
            StopCoroutine(stRandomHitCutCoroutine);
            stRandomHitCutCoroutine = null;
        }

        bgmSource.clip = entry.clip;
        bgmSource.volume = currentTargetVolume;
        bgmSource.pitch = currentTargetPitch;
        // Play starts the clip from the beginning, even when it is the same clip.
        bgmSource.Play();

        Debug.Log(
            $"[StateBGMManager] Play state={state} clip={entry.clip.name} volume={currentTargetVolume} pitch={currentTargetPitch}");
    }

    private StateBgmEntry FindEntry(GameManager.GameState state)
    {
        if (bgms == null)
        {
            return null;
        }

        for (int i = 0; i < bgms.Length; i++)
        {
            StateBgmEntry entry = bgms[i];
            if (entry != null && entry.state == state)
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// 指定時間でBGMフェードアウトして停止する
    /// </summary>
    public void FadeOutBgm()
    {
        // With nothing playing there is nothing to fade, so a running fade and the pending cut are
        // left alone.
        if (bgmSource == null)
            return;

        if (!bgmSource.isPlaying)
            return;

        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }

        // A zero duration stops at once instead of starting a coroutine.
        if (fadeOutDuration <= 0f)
        {
            StopBgmImmediate();
            return;
        }

        fadeCoroutine = StartCoroutine(FadeOutAndStop(fadeOutDuration));
    }

    private IEnumerator FadeOutAndStop(float duration)
    {
        // Fades from the current volume, not the entry volume: starting at 0.8 with a duration of
        // 2 s, the volume is 0.4 after 1 s.
        float startVolume = bgmSource.volume;
        float time = 0f;

        while (time < duration)
        {
            if (bgmSource == null)
                yield break;

            time += Time.deltaTime;
            float t = Mathf.Clamp01(time / duration);

            bgmSource.volume = Mathf.Lerp(startVolume, 0f, t);
            yield return null;
        }

        if (bgmSource != null)
        {
            bgmSource.volume = 0f;
            bgmSource.Stop();
            // Clearing the clip makes sameClip false on the next apply, so that apply always calls
            // Play.
            bgmSource.clip = null;

            // 次回再生用に元音量へ戻す
            bgmSource.volume = currentTargetVolume;
            // Pitch goes back to 1 while currentTargetPitch keeps its value until the next apply
            // or SetTempo.
            bgmSource.pitch = 1f;
        }

        fadeCoroutine = null;
    }

    /// <summary>
    /// 現在のBGMをフェードアウトして停止する
    /// </summary>
    public void StopBgm()
    {
        // Uses fadeOutDuration, so a duration of 0 makes this an immediate stop.
        FadeOutBgm();
    }

    public void StopBgmImmediate()
    {
        if (bgmSource == null)
        {
            return;
        }

        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        if (stRandomHitCutCoroutine != null)
        {
            StopCoroutine(stRandomHitCutCoroutine);
            stRandomHitCutCoroutine = null;
        }

        if (bgmSource.isPlaying)
        {
            bgmSource.Stop();
        }

        // Clip is cleared even when nothing was playing, so the next apply always restarts.
        bgmSource.clip = null;
        bgmSource.volume = currentTargetVolume;
        bgmSource.pitch = 1f;
    }

    /// <summary>
    /// 現在stateに合わせて音楽を強制再反映
    /// </summary>
    public void RefreshNow()
    {
        if (gm == null)
        {
            return;
        }

        // Passes forceRestart false, so a clip already playing at the same pitch keeps playing.
        ApplyStateBgm(gm.currentState, false);
    }

    public void SetTempo(float pitch)
    {
        if (bgmSource == null)
            return;

        // Also sets currentTargetPitch, but the next ApplyStateBgm replaces both with the entry's
        // pitch.
        currentTargetPitch = Mathf.Clamp(pitch, 0.5f, 2f);
        bgmSource.pitch = currentTargetPitch;
    }

    public void ResetTempo()
    {
        SetTempo(1f);
    }

    /// <summary>
    /// One inspector row mapping a GameManager state to a clip, volume, pitch and loop flag;
    /// FindEntry matches on state.
    /// </summary>
    [Serializable]
    public class StateBgmEntry
    {
        /// <summary>
        /// Only an inspector label; lookup never reads it.
        /// </summary>
        public string label;

        [Header("Target State")]
        public GameManager.GameState state;

        [Header("Audio")]
        public AudioClip clip;
        [Range(0f, 1f)] public float volume = 1f;

        [Tooltip("1 = 通常, 1.2 = 速い, 0.8 = 遅い。AudioSource.pitchなので音程も変わります。")]
        [Range(0.5f, 2.0f)] public float pitch = 1.0f;
        /// <summary>
        /// Copied onto the AudioSource on each apply, even when the same clip keeps playing.
        /// </summary>
        public bool loop = true;
    }
}
