/*
 * Drives the timed visuals and sounds around reel stops: the bonus-prepare overlay frame loops,
 * the handoff from still images to the background video, the ST reel lock steps loaded from
 * Resources, the last-game CZ reel effect, and the color cycling of the remain counters. Running
 * coroutines are kept in fields such as _bonusPrepareAnimCo, _freezeStillForceHideCo,
 * _czFinalBlinkCo and visualStopRescueCo, so a new start can stop the older one first. The video
 * coroutines capture _videoToken when they start and drop their remaining steps once it has
 * changed, so a newer video request cancels pending hides. ResolveThirdStopOnRelease is the main
 * path after the third stop. In bonus prepare it hands off to BonusPrepareStop3Sequence, which
 * resolves the game only after its animation ends. Otherwise it resolves at once and then starts
 * either a freeze or the visual stop rescue.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Video;
using Rect = UnityEngine.Rect;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class GameManager : MonoBehaviour
{
    // =========================
    // ST LAMP RAINBOW FLASH BRIDGE
    // =========================
    private void SendSTLampRainbowFlash()
    {
        // The null-conditional invoke does nothing when no listener is subscribed.
        OnSTLampRainbowFlashRequested?.Invoke();
    }

    // =========================
    // PRE NOTICE
    // =========================
    public int GetSTLampStockCount()
    {
        // Negative stock is reported as zero, so a redStock of -2 returns 0.
        return Mathf.Max(0, redStock);
    }
    private void FirePreNoticeBetNow()
    {
        OnPreNoticeBetTriggered?.Invoke();
    }

    /// <summary>
    /// Sends the lamp request first and raises the bet event after it, so bet listeners run once
    /// the lamp is already on.
    /// </summary>
    private void ForcePlayPreNoticeLampNow()
    {
        Debug.Log("[PRE NOTICE EXTRA] event route force");
        SendPreNoticeLamp(true);
        FirePreNoticeBetNow();
    }
    // =========================
    // BONUS PREPARE FRAME ANIM
    // =========================
    private void PlayBonusPrepareCellAnim(bool isRed)
    {
        // The target state only serves as a key to spot a repeated request for the same color;
        // currentState is not changed here.
        GameState targetState = isRed ? GameState.BonusPrepareRed : GameState.BonusPrepareBlue;

        // 如果已經在同一個 state 的 Coroutine 裡，不要重新切 sprite
        if (_bonusPrepareAnimCo != null && _lastBonusPrepareState == targetState)
        {
            return;
        }

        // Stopping first also resets _lastBonusPrepareState and hides the overlay, so an early
        // return below leaves the overlay hidden with no coroutine running.
        StopBonusPrepareCellAnim();

        Sprite[] frames = isRed ? bonusPrepareRedFrames : bonusPrepareBlueFrames;
        if (frames == null || frames.Length == 0)
        {
            return;
        }

        if (bonusPrepareOverlayImage == null)
        {
            return;
        }

        // The state is recorded before the coroutine starts so the next call's guard can match it
        // while the coroutine handle is non-null.
        _lastBonusPrepareState = targetState;
        _bonusPrepareAnimCo = StartCoroutine(BonusPrepareCellAnimCoroutine(frames));
    }

    /// <summary>
    /// Stops the running frame loop and hides the overlay by clearing its sprite and setting alpha
    /// to 0; the Image component itself stays enabled.
    /// </summary>
    private void StopBonusPrepareCellAnim()
    {
        if (_bonusPrepareAnimCo != null)
        {
            StopCoroutine(_bonusPrepareAnimCo);
            _bonusPrepareAnimCo = null;
        }

        // A value cast from -1 serves as "no animation", so the next PlayBonusPrepareCellAnim call
        // for either color starts fresh.
        _lastBonusPrepareState = (GameState)(-1);

        if (bonusPrepareOverlayImage != null)
        {
            bonusPrepareOverlayImage.sprite = null;

            Color c = bonusPrepareOverlayImage.color;
            c.a = 0f;
            bonusPrepareOverlayImage.color = c;
        }
    }

    /// <summary>
    /// Shows the overlay, cycles the frames at the configured rate until the accumulated interval
    /// time reaches the duration, then hides it by alpha. For example, fps 12 with duration 1 gives
    /// an interval of about 0.083 s and 12 frames; with 5 sprites the order is 0–4, 0–4, 0, 1.
    /// </summary>
    private IEnumerator BonusPrepareCellAnimCoroutine(Sprite[] frames)
    {
        if (bonusPrepareOverlayImage == null || frames == null || frames.Length == 0)
        {
            yield break;
        }

        // The floor of 1 fps keeps the interval at 1 s or less and avoids a divide by zero; the
        // 0.01 s floor on duration makes sure at least one frame is shown.
        float fps = Mathf.Max(1f, bonusPrepareAnimFps);
        float interval = 1f / fps;
        float duration = Mathf.Max(0.01f, bonusPrepareAnimDuration);

        float timer = 0f;
        int index = 0;

        // 出現
        Color showColor = bonusPrepareOverlayImage.color;
        showColor.a = 1f;
        bonusPrepareOverlayImage.color = showColor;

        while (timer < duration)
        {
            bonusPrepareOverlayImage.sprite = frames[index];
            yield return new WaitForSeconds(interval);

            // The timer adds the nominal interval rather than the real elapsed time, so the frame
            // count is fixed at ceil(duration / interval).
            timer += interval;
            index++;
            if (index >= frames.Length) index = 0;
        }

        // 消失
        Color hideColor = bonusPrepareOverlayImage.color;
        hideColor.a = 0f;
        bonusPrepareOverlayImage.color = hideColor;

        // Clearing the handle makes PlayBonusPrepareCellAnim's repeat guard fail, so the next call
        // restarts even for the same color.
        _bonusPrepareAnimCo = null;
    }
    // =========================
    // VIDEO START
    // =========================
    private IEnumerator PrepareAndPlayVideo_Light(float startDelay)
    {
        // Captures the current video token; every later check compares against it, so a newer
        // video request makes this coroutine exit before it touches the player or the images.
        int token = _videoToken;
        if (backgroundVideoPlayer == null || backgroundVideoPlayer.clip == null)
        {
            yield break;
        }
        backgroundVideoPlayer.Prepare();
        // Polled once per frame until the clip has finished preparing.
        yield return new WaitUntil(() =>
            backgroundVideoPlayer != null &&
            backgroundVideoPlayer.isPrepared);
        if (token != _videoToken)
        {
            yield break;
        }
        // Marks the clip as prepared, which lets PlayPreparedVideo_Light skip Prepare on later
        // starts.
        _bgVideoPrepared = true;
        if (startDelay > 0f)
        {
            yield return new WaitForSeconds(startDelay);
        }
        if (token != _videoToken)
        {
            yield break;
        }
        backgroundVideoPlayer.Play();
        if (backgroundVideoRawImage != null)
        {
            Color c = backgroundVideoRawImage.color;
            c.a = 1f;
            backgroundVideoRawImage.color = c;
        }
        // Waits at most 0.25 s of unscaled time for playback to begin. The exit condition is true
        // whenever isPlaying is true, so the frame count does not affect when the loop ends.
        float wait = 0f;
        float maxWait = 0.25f;
        while (wait < maxWait)
        {
            if (token != _videoToken)
            {
                yield break;
            }
            if (backgroundVideoPlayer == null)
            {
                yield break;
            }
            if ((backgroundVideoPlayer.isPlaying && backgroundVideoPlayer.frame > 0) ||
                backgroundVideoPlayer.isPlaying)
            {
                break;
            }
            wait += Time.unscaledDeltaTime;
            yield return null;
        }
        if (token != _videoToken)
        {
            yield break;
        }
        // Both hides use freezeStillMinShowTime and the same token, so the LCD image and the
        // freeze still stay up for at least that long after playback starts.
        if (lcdImage != null)
        {
            StartCoroutine(HideLcdImageAfterDelay(freezeStillMinShowTime, token));
        }
        if (freezeStartStillImage != null)
        {
            StartCoroutine(HideFreezeStartStillAfterDelay(freezeStillMinShowTime, token));
        }
        // The handle is cleared on the path that reaches the end.
        _videoPrepCo = null;
    }
    /// <summary>
    /// Restarts the force-hide timer, so only one pending force-hide exists. It is not gated by the
    /// video token and fires whatever video is playing.
    /// </summary>
    private void StartFreezeStillForceHide(float delay)
    {
        if (_freezeStillForceHideCo != null)
        {
            StopCoroutine(_freezeStillForceHideCo);
            _freezeStillForceHideCo = null;
        }
        _freezeStillForceHideCo = StartCoroutine(FreezeStillForceHideCoroutine(delay));
    }
    private IEnumerator FreezeStillForceHideCoroutine(float delay)
    {
        yield return new WaitForSeconds(delay);
        HideFreezeStartStillImmediate();
        _freezeStillForceHideCo = null;
    }
    /// <summary>
    /// Fast path for a clip that is already prepared. Otherwise it runs the full prepare path with
    /// the same delay and waits for it to finish. On this path the LCD image hides after a fixed
    /// 0.05 s and the freeze still is not hidden.
    /// </summary>
    private IEnumerator PlayPreparedVideo_Light(float startDelay)
    {
        int token = _videoToken;
        if (backgroundVideoPlayer == null || backgroundVideoPlayer.clip == null)
        {
            yield break;
        }
        if (!_bgVideoPrepared)
        {
            // The nested coroutine captures its own token when it starts, which happens in this
            // same frame.
            yield return StartCoroutine(PrepareAndPlayVideo_Light(startDelay));
            yield break;
        }
        if (startDelay > 0f)
        {
            yield return new WaitForSeconds(startDelay);
        }
        if (token != _videoToken)
        {
            yield break;
        }
        backgroundVideoPlayer.Play();
        if (backgroundVideoRawImage != null)
        {
            Color c = backgroundVideoRawImage.color;
            c.a = 1f;
            backgroundVideoRawImage.color = c;
        }
        if (lcdImage != null)
        {
            StartCoroutine(HideLcdImageAfterDelay(0.05f, token));
        }
        _videoPrepCo = null;
    }
    // =========================
    // LCD VIDEO START HANDOFF
    // =========================
    private IEnumerator HideLcdImageAfterDelay(float delay, int token)
    {
        // Hides the image by alpha only and leaves it enabled. A token mismatch means a newer
        // video start has taken over, so this stale hide is skipped.
        yield return new WaitForSeconds(delay);

        if (token != _videoToken)
        {
            yield break;
        }

        if (lcdImage != null)
        {
            Color c = lcdImage.color;
            c.a = 0f;
            lcdImage.color = c;
        }
    }
    /// <summary>
    /// Picks the still sprite for the opening of a state, checked in this order: ST, then either
    /// bonus-prepare color, then upper ST. Each case requires its just-started flag, so a freeze
    /// later in the same state gets null.
    /// </summary>
    private Sprite GetFreezeStartStillSprite()
    {
        // ST 開始：只在剛開始 ST 那段顯示，ST 內凍結就不用再顯示
        if (currentState == GameState.ST && stJustStarted)
        {
            return stStartStillSprite;
        }
        // 前兆開始：剛開始前兆那段顯示，前兆內凍結就不用再顯示
        if (currentState == GameState.BonusPrepareRed ||
            currentState == GameState.BonusPrepareBlue)
        {
            if (bonusPrepareJustStarted)
            {
                return bonusStartStillSprite;
            }
        }
        // 上層 ST 開始
        if (currentState == GameState.UpperST && upperJustStarted)
        {
            return upperStartStillSprite;
        }
        return null;
    }
    /// <summary>
    /// Shows the matching still at full alpha, or hides the image when no still applies to the
    /// current state.
    /// </summary>
    private void ShowFreezeStartStillIfNeeded()
    {
        if (freezeStartStillImage == null)
        {
            return;
        }

        Sprite s = GetFreezeStartStillSprite();

        // 沒有對應的靜止照片：清掉
        if (s == null)
        {
            HideFreezeStartStillImmediate();
            return;
        }

        freezeStartStillImage.sprite = s;
        freezeStartStillImage.enabled = true;

        Color c = freezeStartStillImage.color;
        c.a = 1f;
        freezeStartStillImage.color = c;

        // 2 秒後強制隱藏，不受視頻影響
        StartFreezeStillForceHide(2f);
    }

    /// <summary>
    /// Clears the sprite, disables the Image and zeroes alpha. Every hide path in this file ends
    /// here.
    /// </summary>
    private void HideFreezeStartStillImmediate()
    {
        if (freezeStartStillImage == null)
        {
            return;
        }

        freezeStartStillImage.sprite = null;
        freezeStartStillImage.enabled = false;

        Color c = freezeStartStillImage.color;
        c.a = 0f;
        freezeStartStillImage.color = c;
    }

    /// <summary>
    /// Token-gated hide, so a newer video start keeps its own still visible.
    /// </summary>
    private IEnumerator HideFreezeStartStillAfterDelay(float delay, int token)
    {
        yield return new WaitForSeconds(delay);

        if (token != _videoToken)
        {
            yield break;
        }

        HideFreezeStartStillImmediate();
    }
    /// <summary>
    /// Reels that are null are skipped.
    /// </summary>
    private void SetAllReelBackgroundLit(bool on)
    {
        if (reel1 != null) reel1.SetBackgroundLit(on);
        if (reel2 != null) reel2.SetBackgroundLit(on);
        if (reel3 != null) reel3.SetBackgroundLit(on);
    }
    private IEnumerator BonusPrepareStop3Sequence(bool isRed)
    {
        // isBonusPrepareStop3Playing stays true for the length of the animation only; it is
        // cleared before the game resolves.
        isBonusPrepareStop3Playing = true;
        // A skip request left over from earlier is discarded here, so it cannot cut the new
        // animation short.
        skipBonusPrepareStop3Requested = false;

        // The reel backgrounds go dark while the stop3 animation plays.
        SetAllReelBackgroundLit(false);

        Sprite[] frames = isRed ? bonusPrepareStop3RedFrames : bonusPrepareStop3BlueFrames;

        yield return StartCoroutine(
            BonusPrepareStop3CellAnimCoroutine(
                frames,
                bonusPrepareStop3LoopStartIndex,
                bonusPrepareStop3LoopEndIndex,
                bonusPrepareStop3EnableLoop
            )
        );

        isBonusPrepareStop3Playing = false;

        // 前兆 third-stop 動畫播完後進入結算狀態
        inputLocked = true;

        // Resolves and counts the game in the same order as the non-bonus-prepare branch of
        // ResolveThirdStopOnRelease, only delayed until the animation is done.
        ResolveGame();
        CountOneGameToSession_AndExitIfDayAdvanced();

        PlayRoleSE(currentRole);
        // The frame lamp is skipped in CZ, matching the other resolve path.
        if (currentState != GameState.CZ)
        {
            PlayFrameLampByRole(currentRole);
        }

        inputLocked = false;

        // A skip pressed during the animation breaks the frame loop early and is then turned into
        // a queued max bet once the game has resolved.
        if (skipBonusPrepareStop3Requested)
        {
            skipBonusPrepareStop3Requested = false;
            QueueMaxBet();
        }
    }
    /// <summary>
    /// The first cycle plays every frame from 0 to the last. After that it loops loopStart..loopEnd
    /// when looping is on, or restarts from 0 when it is off, until the duration runs out or a skip
    /// is requested. With 10 frames, loopStart 6 and loopEnd 8, the order is 0–9, then 6, 7, 8, 6,
    /// 7, 8 and so on.
    /// </summary>
    private IEnumerator BonusPrepareStop3CellAnimCoroutine(
        Sprite[] frames,
        int loopStartIndex,
        int loopEndIndex,
        bool enableLoop)
    {
        if (bonusPrepareStop3OverlayImage == null || frames == null || frames.Length == 0)
        {
            yield break;
        }

        float fps = Mathf.Max(1f, bonusPrepareStop3AnimFps);
        float interval = 1f / fps;
        float duration = Mathf.Max(0.01f, bonusPrepareStop3AnimDuration);

        int maxIndex = frames.Length - 1;
        // Clamps keep the loop range inside the array with end ≥ start. With 10 frames, loopStart
        // 20 becomes 9, and loopEnd 3 is then raised to 9.
        loopStartIndex = Mathf.Clamp(loopStartIndex, 0, maxIndex);
        loopEndIndex = Mathf.Clamp(loopEndIndex, loopStartIndex, maxIndex);

        float timer = 0f;
        int index = 0;
        bool firstCycleFinished = false;

        bonusPrepareStop3OverlayImage.enabled = true;

        Color showColor = bonusPrepareStop3OverlayImage.color;
        showColor.a = 1f;
        bonusPrepareStop3OverlayImage.color = showColor;
        while (timer < duration)
        {
            // The skip flag is checked before each frame, so a skip takes effect within one
            // interval.
            if (skipBonusPrepareStop3Requested)
            {
                break;
            }
            bonusPrepareStop3OverlayImage.sprite = frames[index];
            yield return new WaitForSeconds(interval);
            timer += interval;
            index++;
            if (!firstCycleFinished)
            {
                if (index > maxIndex)
                {
                    firstCycleFinished = true;
                    index = enableLoop ? loopStartIndex : 0;
                }
            }
            else
            {
                if (enableLoop)
                {
                    if (index > loopEndIndex)
                    {
                        index = loopStartIndex;
                    }
                }
                else
                {
                    if (index > maxIndex)
                    {
                        index = 0;
                    }
                }
            }
        }
        // 把 hold 旗子清掉，本次一律自己清乾淨
        holdBonusPrepareStop3LastFrame = false;
        // Unlike the prepare overlay, this one is also disabled, not only made transparent.
        bonusPrepareStop3OverlayImage.sprite = null;
        Color hideColor = bonusPrepareStop3OverlayImage.color;
        hideColor.a = 0f;
        bonusPrepareStop3OverlayImage.color = hideColor;
        bonusPrepareStop3OverlayImage.enabled = false;
    }
    /// <summary>
    /// Acts only while the hold flag is set. It clears the sprite and alpha but leaves the Image's
    /// enabled state unchanged.
    /// </summary>
    private void ClearBonusPrepareStop3Hold()
    {
        if (!holdBonusPrepareStop3LastFrame)
        {
            return;
        }

        if (bonusPrepareStop3OverlayImage == null)
        {
            return;
        }

        bonusPrepareStop3OverlayImage.sprite = null;

        Color c = bonusPrepareStop3OverlayImage.color;
        c.a = 0f;
        bonusPrepareStop3OverlayImage.color = c;

        holdBonusPrepareStop3LastFrame = false;
    }
    /// <summary>
    /// Tiers 1 to 4 map to blue, yellow, green and red; any other value, including 0, gives white.
    /// </summary>
    public UnityEngine.Color GetCurrentCZSideLampColor()
    {


        switch (czSideTier)
        {
            case 1:
                return sideBlue;
            case 2:
                return sideYellow;
            case 3:
                return sideGreen;
            case 4:
                return sideRed;
            default:
                return sideWhite;
        }
    }
    // 和CZ最后必射
    private void HandleCZLastGameStop3Effect()
    {
        // Does nothing unless the final true effect was selected this game. The previous blink is
        // stopped before a new one starts, so only one blink coroutine is tracked; the reel effect
        // coroutine is not tracked.
        if (!czFinalTrueSelectedThisGame)
        {
            return;
        }

        // 先停掉上一局遺留的 CZ 最終閃黃
        if (_czFinalBlinkCo != null)
        {
            StopCoroutine(_czFinalBlinkCo);
            _czFinalBlinkCo = null;
        }

        StartCoroutine(CoCZLastGameTrueReelEffect());
        _czFinalBlinkCo = StartCoroutine(CZFinalBlinkRoutine());
    }

    /// <summary>
    /// Timeline measured from the call: at 2.4 s the reel backgrounds go off, the reels snap to
    /// indices 3, 0 and 13, and the effect spin and delayed overlay begin. The blink routine
    /// started alongside this one fires at 5.4 s.
    /// </summary>
    private IEnumerator CoCZLastGameTrueReelEffect()
    {
        yield return new WaitForSeconds(2.4f);
        if (reel1 != null)
        {
            reel1.ForceBackgroundOff();
        }

        if (reel2 != null)
        {
            reel2.ForceBackgroundOff();
        }

        if (reel3 != null)
        {
            reel3.ForceBackgroundOff();
        }
        // The reels are placed on their target indices before the effect spin, which uses the same
        // indices as its targets.
        reel1.SetIndexImmediate(3);
        reel2.SetIndexImmediate(0);
        reel3.SetIndexImmediate(13);

        reel1.PlayEffectSpinToIndex(3.9f, true, 3, 0.7f);
        reel2.PlayEffectSpinToIndex(3.9f, false, 0, 0.7f);
        reel3.PlayEffectSpinToIndex(3.9f, true, 13, 0.7f);

        if (effectManager != null)
        {
            effectManager.PlaySpecialOverlayAfterDelay(3f, 2f);
        }

        // The flag is cleared only after the 2.4 s wait, so until then it still reads true to the
        // checks in ResolveThirdStopOnRelease.
        czFinalTrueSelectedThisGame = false;
    }

    /// <summary>
    /// After 5.4 s it starts the overlay blink, which lasts until the next game, then clears its
    /// own handle.
    /// </summary>
    private IEnumerator CZFinalBlinkRoutine()
    {
        yield return new WaitForSeconds(5.4f);

        if (lightOverlay != null)
        {
            lightOverlay.StartSpecialBlinkUntilNextGame(0.05f);
        }

        _czFinalBlinkCo = null;
    }
    /// <summary>
    /// Nine roles in all turn the reel backgrounds off after the third stop; every other role turns
    /// them on.
    /// </summary>
    private bool ShouldTurnOffReelBackgroundByRole(Role role)
    {
        return role == Role.R1
        || role == Role.R2A
        || role == Role.R2B
        || role == Role.R3
        || role == Role.R4
        || role == Role.R5A
        || role == Role.R5B
        || role == Role.R5C
        || role == Role.R5D;
    }
    public int GetCZPointForReelColor()
    {
        return czPoint;
    }
    public int GetCurrentCZSideLampTier()
    {
        return czSideTier;
    }
    /// <summary>
    /// Falls back to "A" when no bonus key is set, the same default LoadSTLockStepDataByKey uses
    /// for an empty key.
    /// </summary>
    public string CurrentBonusKey
    {
        get
        {
            return (string.IsNullOrEmpty(bonusHitKey)) ? "A" : bonusHitKey;
        }
    }
    /// <summary>
    /// Triggers only when the feature is on, the state is ST and stGame is between 1 and 9. Stage 2
    /// is chosen with a probability that depends on whether a freeze is pending or active; for
    /// example, a rate of 0.3 gives stage 2 when Random.value is below 0.3.
    /// </summary>
    private void TryTriggerSTReelLockStep()
    {
        if (enableSTReelLockStep == false)
        {
            return;
        }

        if (currentState != GameState.ST)
        {
            return;
        }

        if (stGame >= 10)
        {
            return;
        }

        if (stGame <= 0)
        {
            return;
        }

        // A freeze counts when one is scheduled through pendingFreezeTiming or one is already
        // running.
        bool hasFreeze = (pendingFreezeTiming != FreezeTiming.None) || (currentFreezeEvent != null);

        int picked = 1;
        float pTwoStage = (hasFreeze == true) ? stLockStage2RateWhenFreeze : stLockStage2RateWhenNoFreeze;

        if (Random.value < pTwoStage)
        {
            picked = 2;
        }

        StartCoroutine(CoSTReelLockStep(picked));
    }
    /// <summary>
    /// Stage 1 plays the step data, starts the background video effect, runs the punch zoom and
    /// reverse-steps the reels that are still spinning. Stage 2 waits one segment, replays the same
    /// step data with the stage-2 video settings and then reverses every reel, spinning or not.
    /// </summary>
    private IEnumerator CoSTReelLockStep(int stage)
    {
        // Waits one frame so the reels are in their spinning state for this game before they are
        // checked.
        yield return null;

        int finalStage = Mathf.Clamp(stage, 1, 2);

        // 局數對應的索引（1~9）
        int lockGameIndex = 10 - stGame;
        lockGameIndex = Mathf.Clamp(lockGameIndex, 1, 9);

        float seg = stLockSecondsPerStage;
        PlaySTLockStepData(lockGameIndex);
        StartSTLockBackgroundVideoFx(stLockBgVideoScale, stLockBgVideoPlaybackSpeed, stLockBgVideoStage1ZoomInSeconds, seg, false);
        if (stLcdPunchZoom != null)
        {
            stLcdPunchZoom.PlayByKey(currentGameKey, finalStage);
        }
        if (reel1 != null && reel1.IsSpinningNow)
        {
            reel1.ReverseStepAndPause(seg);
        }

        if (reel2 != null && reel2.IsSpinningNow)
        {
            reel2.ReverseStepAndPause(seg);
        }

        if (reel3 != null && reel3.IsSpinningNow)
        {
            reel3.ReverseStepAndPause(seg);
        }


        if (finalStage >= 2)
        {
            yield return new WaitForSeconds(seg);
            PlaySTLockStepData(lockGameIndex);
            StartSTLockBackgroundVideoFx(stLockBgVideoStage2Scale, stLockBgVideoStage2PlaybackSpeed, stLockBgVideoStage2ZoomInSeconds, 0f, true);
            if (reel1 != null)
            {
                reel1.ReverseForSeconds(stLockReverseSeconds, stLockReverseSpeedMultiplier);
            }

            if (reel2 != null)
            {
                reel2.ReverseForSeconds(stLockReverseSeconds, stLockReverseSpeedMultiplier);
            }

            if (reel3 != null)
            {
                reel3.ReverseForSeconds(stLockReverseSeconds, stLockReverseSpeedMultiplier);
            }
        }
    }
    /// <summary>
    /// Loads each key's step assets once and caches them, including a null result for a missing
    /// folder, so Resources is not queried again for that key.
    /// </summary>
    private STLockStepData[] LoadSTLockStepDataByKey(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            key = "A";
        }

        STLockStepData[] cached;
        if (_stLockStepCache.TryGetValue(key, out cached))
        {
            return cached;
        }

        string folder = stLockResourcesRoot + "/" + key;
        STLockStepData[] loaded = Resources.LoadAll<STLockStepData>(folder);

        if (loaded == null || loaded.Length == 0)
        {
            Debug.LogWarning("[ST LOCK] data not found: Resources/" + folder);
            // Caching null keeps a missing folder from being reloaded, and its warning is logged
            // only once per key.
            _stLockStepCache[key] = null;
            return null;
        }

        // 依名稱排序
        System.Array.Sort(loaded, (a, b) => string.CompareOrdinal(a.name, b.name));

        _stLockStepCache[key] = loaded;
        return loaded;
    }
    private STLockStepData GetSTLockStepData(string key, int lockGameIndex)
    {
        STLockStepData[] datas = LoadSTLockStepDataByKey(key);

        if (datas == null || datas.Length == 0)
        {
            return null;
        }

        // Step index 1 reads element 0. An index past the end reuses the last element, so with 5
        // assets, index 9 gives element 4.
        int index = Mathf.Clamp(lockGameIndex - 1, 0, datas.Length - 1);

        return datas[index];
    }
    private void PlaySTLockStepData(int lockGameIndex)
    {
        STLockStepData data = GetSTLockStepData(currentGameKey, lockGameIndex);

        if (data == null)
        {
            return;
        }

        // The frames are loaded from Resources on each call, with no caching.
        EffectManager.EffectSet effect = BuildEffectFromFolder(data);



        if (effectManager != null && effect != null)
        {
            effectManager.PlayImmediate(effect);
        }

        if (data.se != null)
        {
            PlaySE(data.se, data.seVolume, 1f);
        }
    }
    /// <summary>
    /// Builds a looping effect from the sprites in the data's frames folder, sorted by ordinal
    /// name. It returns null when the folder name is empty or no sprites are found.
    /// </summary>
    private EffectManager.EffectSet BuildEffectFromFolder(STLockStepData data)
    {
        if (data == null)
        {
            return null;
        }

        if (string.IsNullOrEmpty(data.framesFolder))
        {
            return null;
        }

        Sprite[] frames = Resources.LoadAll<Sprite>(data.framesFolder);

        if (frames == null || frames.Length == 0)
        {
            Debug.LogWarning("Frames not found: " + data.framesFolder);
            return null;
        }

        System.Array.Sort(frames, (a, b) =>
            string.CompareOrdinal(a.name, b.name));


        return new EffectManager.EffectSet
        {
            frames = frames,
            frameSpeed = data.frameSpeed,
            loopMode = EffectManager.LoopMode.LoopAll
        };
    }
    /// <summary>
    /// Runs when the third stop button is released. It ends the lock video effect, resets the stop
    /// buttons and clears isSpinning before any other step.
    /// </summary>
    private void ResolveThirdStopOnRelease(int index)
    {
        ReleaseSTLockBackgroundVideoFx();
        SetStopButtonState_AllRed();
        isSpinning = false;


        if (stLcdPunchZoom != null)
        {
            stLcdPunchZoom.ReleaseHold();
        }

        // The first-game notice plays only when the option is on, the state is ST, stGame is 10
        // and a hit is planned for this game.
        if (stFirstGameNoticeAtStop3 &&
            currentState == GameState.ST &&
            stGame == 10 &&
            stHitPlannedThisGame &&
            effectManager != null &&
            stFirstGameNoticeEffect != null)
        {
            effectManager.PlayImmediate(stFirstGameNoticeEffect);
        }

        if (lightOverlay != null)
        {
            lightOverlay.NotifyTiming(ReelLightOverlay.ApplyTiming.Stop3);
        }

        if (effectManager != null)
        {
            effectManager.OnReelStop(index, 3);
        }

        // ===== FREEZE (STOP3 / AFTER_STOP3) =====
        bool freezeAtStop3 = (pendingFreezeTiming == FreezeTiming.Stop3);
        bool isST = (currentState == GameState.ST);

        // A count of 1 (czGame, or upperCzGame in upper CZ) marks the last CZ game. The final blink
        // is restarted here, so only one blink coroutine exists at a time.
        if (currentState == GameState.CZ || currentState == GameState.UpperCZ)
        {
            if ((currentState == GameState.UpperCZ ? upperCzGame : czGame) == 1)
            {
                OnCZLastGameStop3?.Invoke();

                if (czFinalTrueSelectedThisGame && lightOverlay != null)
                {
                    if (_czFinalBlinkCo != null)
                    {
                        StopCoroutine(_czFinalBlinkCo);
                        _czFinalBlinkCo = null;
                    }

                    _czFinalBlinkCo = StartCoroutine(CZFinalBlinkRoutine());
                }
            }
        }

        // Leaving the third stop in ST clears the pre-notice lamp and its game-side state.
        if (isST)
        {
            SendPreNoticeLamp(false);
            if (preNoticeLampManager != null)
            {
                preNoticeLampManager.ClearPreNoticeFromGame();
            }
        }

        // ===== BONUS PREPARE 7 ANIMATION =====
        if (currentState == GameState.BonusPrepareRed ||
            currentState == GameState.BonusPrepareBlue)
        {
            bool isRed = (currentState == GameState.BonusPrepareRed);

            PlayAfterBonusSevenSounds(isRed);
            // 前兆third-stop動畫長度不固定，直接走協程時機最正確。
            StartCoroutine(BonusPrepareStop3Sequence(isRed));
            // Resolution, counting and sounds are left to BonusPrepareStop3Sequence, so neither a
            // freeze nor a rescue starts on this path.
            return;
        }
        else
        {
            ResolveGame();
            // The reel background light is set from the role after ResolveGame, which runs just
            // before it.
            if (ShouldTurnOffReelBackgroundByRole(currentRole))
            {
                SetAllReelBackgroundLit(false);
            }
            else
            {
                SetAllReelBackgroundLit(true);
            }

            CountOneGameToSession_AndExitIfDayAdvanced();

            PlayRoleSE(currentRole);
            if (currentState != GameState.CZ)
            {
                PlayFrameLampByRole(currentRole);
            }

            bool freezeAfterStop3 = (pendingFreezeTiming == FreezeTiming.AfterStop3);
            // A freeze at or after stop3 replaces the visual stop rescue. Otherwise any older
            // rescue is cancelled before the new one starts, so only one runs.
            if (freezeAtStop3 || freezeAfterStop3)
            {
                StartFreezeNow();
            }
            else
            {
                CancelVisualStopRescue();
                visualStopRescueCo = StartCoroutine(VisualStopRescueCoroutine());
            }
        }
    }
    /// <summary>
    /// A null sprite both zeroes the alpha and disables the image; any other sprite shows at full
    /// alpha.
    /// </summary>
    private void SetSettingLCD(Sprite sprite)
    {
        if (settingLcdImage == null)
        {
            return;
        }

        settingLcdImage.sprite = sprite;

        Color c = settingLcdImage.color;
        c.a = (sprite == null) ? 0f : 1f;
        settingLcdImage.color = c;

        settingLcdImage.enabled = (sprite != null);
    }

    private void HideSettingLCD()
    {
        if (settingLcdImage == null)
        {
            return;
        }

        settingLcdImage.sprite = null;

        Color c = settingLcdImage.color;
        c.a = 0f;
        settingLcdImage.color = c;

        // Unlike SetSettingLCD(null), the image stays enabled and is hidden by alpha only.
        settingLcdImage.enabled = true;
    }

    // =========================
    // BONUS PREPARE 7 COMBO SOUNDS (per game key)
    // =========================
    private void PlayAfterBonusSevenSounds(bool isRed)
    {
        if (sfx == null)
        {
            return;
        }

        // The bonus hit key takes priority; the current game key is used only when no bonus key is
        // set.
        string key = string.IsNullOrEmpty(bonusHitKey) ? currentGameKey : bonusHitKey;

        List<KeyedSevenSoundSet> list = isRed
            ? afterBonusRedSevenSoundsByKey
            : afterBonusBlueSevenSoundsByKey;

        if (list == null)
        {
            return;
        }

        KeyedSevenSoundSet ks = null;

        // The first non-null entry whose key matches wins; later duplicates are ignored.
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] != null && list[i].key == key)
            {
                ks = list[i];
                break;
            }
        }

        if (ks == null || ks.sounds == null)
        {
            return;
        }

        string prefix = isRed ? "after_bonus_red7_" : "after_bonus_blue7_";

        for (int i = 0; i < ks.sounds.Count; i++)
        {
            EffectManager.SoundEvent s = ks.sounds[i];
            if (s == null || s.clip == null)
            {
                continue;
            }

            // Each sound gets a distinct id made from the color prefix, key, frame count and
            // index, for example "after_bonus_red7_B_1200_0". A negative delay becomes 0, and a
            // pitch close to 0 becomes 1.
            sfx.PlayDelayed(prefix + key + "_" + Time.frameCount.ToString() + "_" + i.ToString(), s.clip, Mathf.Max(0f, s.delay), s.volume, Mathf.Abs(s.pitch) < 0.01f ? 1f : s.pitch, false);
        }
    }
    /// <summary>
    /// Normal input is blocked both while input is locked and while a third-release resolve is
    /// pending.
    /// </summary>
    private bool CanNormalInputNow()
    {
        return !inputLocked
               && !waitingThirdReleaseResolve
               ;
    }

    /// <summary>
    /// Stops and forgets the rescue coroutine; safe to call when none is running.
    /// </summary>
    private void CancelVisualStopRescue()
    {
        if (visualStopRescueCo != null)
        {
            StopCoroutine(visualStopRescueCo);
            visualStopRescueCo = null;
        }
    }
    // =========================
    // ST / BONUS / UPPER ST REMAIN TEXT COLOR EFFECT
    // =========================
    private void CacheRemainBaseColors()
    {
        // The base colors are captured once. The flag is set even when some texts are null, so a
        // text assigned later keeps no cached base color.
        if (_remainColorCached)
        {
            return;
        }

        if (stRemainTMP != null)
        {
            _baseSTRemainColor = stRemainTMP.color;
        }

        if (stRemainLabelTMP != null)
        {
            _baseSTRemainLabelColor = stRemainLabelTMP.color;
        }

        if (bonusRemainTMP != null)
        {
            _baseBonusRemainColor = bonusRemainTMP.color;
        }

        _remainColorCached = true;
    }
    /// <summary>
    /// Upper ST swings between the two purples and ST between the two pinks; any other state
    /// restores the ST text. Bonus uses the rainbow color when bonusRemainRainbow is on; otherwise
    /// the bonus text is restored. With the effect off, every text goes back to its cached base
    /// color.
    /// </summary>
    private void UpdateRemainTextColorEffect()
    {
        CacheRemainBaseColors();

        if (!remainColorEffect)
        {
            RestoreRemainTextColors();
            return;
        }

        bool inST = (currentState == GameState.ST);
        bool inUpper = (currentState == GameState.UpperST);
        bool inBonus = (currentState == GameState.Bonus);

        if (inST || inUpper)
        {
            Color dynamicColor;

            if (inUpper)
            {
                float speed = Mathf.Max(0.01f, upperStRemainPurpleLoopSpeed);

                // 淺紫和深紫之間來回
                // Mathf.Sin(...) 的值原本會在 -1~1 之間來回
                // + 1 變成 0~2，* 0.5f 變成 0 ~ 1
                float t = (Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f * speed) + 1f) * 0.5f;

                dynamicColor = Color.Lerp(
                    upperStRemainLightPurple,
                    upperStRemainDeepPurple,
                    t
                );

                // This alpha does not reach the text, because ApplySTRemainTextColor replaces it
                // with each text's current alpha.
                dynamicColor.a = 1f;
            }
            else
            {
                float speed = Mathf.Max(0.01f, stRemainPinkLoopSpeed);

                float t = (Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f * speed) + 1f) * 0.5f;
                dynamicColor = Color.Lerp(
                    stRemainLightPink,
                    stRemainDeepPink,
                    t
                );

                dynamicColor.a = 1f;
            }

            ApplySTRemainTextColor(dynamicColor);
        }
        else
        {
            RestoreSTRemainTextColor();
        }

        // BONUS 裡面用彩虹色
        if (inBonus && bonusRemainRainbow)
        {
            Color rainbowColor = GetRainbowColor(
                bonusRemainRainbowSpeed,
                bonusRemainRainbowSaturation,
                bonusRemainRainbowValue
            );

            ApplyBonusRemainTextColor(rainbowColor);
        }
        else
        {
            RestoreBonusRemainTextColor();
        }
    }

    /// <summary>
    /// Keeps each text's own alpha so fades applied elsewhere survive the color change. The label
    /// is recolored only when applySTRemainColorToLabel is set.
    /// </summary>
    private void ApplySTRemainTextColor(Color c)
    {
        if (stRemainTMP != null)
        {
            float keepAlpha = stRemainTMP.color.a;
            c.a = keepAlpha;
            stRemainTMP.color = c;
        }

        if (applySTRemainColorToLabel && stRemainLabelTMP != null)
        {
            float keepAlpha = stRemainLabelTMP.color.a;
            c.a = keepAlpha;
            stRemainLabelTMP.color = c;
        }
    }
    /// <summary>
    /// Keeps the bonus text's current alpha and changes only its RGB.
    /// </summary>
    private void ApplyBonusRemainTextColor(Color c)
    {
        if (bonusRemainTMP != null)
        {
            float keepAlpha = bonusRemainTMP.color.a;
            c.a = keepAlpha;
            bonusRemainTMP.color = c;
        }
    }
}
