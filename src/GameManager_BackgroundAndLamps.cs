/*
 * Drives the slot machine's presentation side: it picks and plays the background video or sprite
 * for each game state, sets the frame and side lamps, re-sends reel stops, and steers the sub LCD
 * and the inverted-colour image effect. It also routes each finished game to its state's resolver,
 * counts games into the session, and leaves for the hub scene when the session's day changes.
 * Video work shares _videoToken as a generation counter: raising it makes any prepare coroutine
 * that captured an older value stop at its next check. Lamp flashes hand back to the state's lamp
 * mode through one restore coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Video;

public partial class GameManager : MonoBehaviour
{
    /// <summary>
    /// Returns false outside ST. ThreeChance and any complex chance always hit. A single chance
    /// hits when its side matches currentSTType, and otherwise on a 66% roll. Bell hits on 20% and
    /// Replay on 15%; every other role misses.
    /// </summary>
    bool PredictSTHitOnBet()
    {
        if (currentState != GameState.ST) return false;
        if (currentRole == Role.ThreeChance) return true;
        if (IsComplexChance()) return true;
        if (IsSingleChance())
        {
            bool matched =
                (currentRole == Role.ChanceLeft && currentSTType == STType.Left) ||
                (currentRole == Role.ChanceMiddle && currentSTType == STType.Middle) ||
                (currentRole == Role.ChanceRight && currentSTType == STType.Right);
            // The || short-circuits, so no random number is drawn when the side already matches.
            return matched || UnityEngine.Random.value < 0.66f;
        }
        if (currentRole == Role.Bell) return UnityEngine.Random.value < 0.2f;
        if (currentRole == Role.Replay) return UnityEngine.Random.value < 0.15f;
        return false;
    }

    /// <summary>
    /// A linear scan that returns the first entry whose key matches and whose sprite is set. A
    /// matching entry with a null sprite is skipped, so a later duplicate key can still win. A null
    /// list or empty key gives null.
    /// </summary>
    Sprite GetKeyedSprite(List<KeyedSprite> list, string key)
    {
        if (list == null || string.IsNullOrEmpty(key)) return null;

        for (int i = 0; i < list.Count; i++)
        {
            var it = list[i];
            if (it != null && it.key == key && it.sprite != null)
                return it.sprite;
        }
        return null;
    }

    /// <summary>
    /// Works like GetKeyedSprite but returns the whole entry, so callers can also read its loop,
    /// startDelay and tint.
    /// </summary>
    KeyedVideo GetKeyedVideo(List<KeyedVideo> list, string key)
    {
        if (list == null || string.IsNullOrEmpty(key)) return null;

        for (int i = 0; i < list.Count; i++)
        {
            var it = list[i];
            if (it != null && it.key == key && it.clip != null)
                return it;
        }
        return null;
    }

    /// <summary>
    /// Gives a key only in CZ and ST. Any other state returns null, and GetKeyedVideo treats a null
    /// key as no match.
    /// </summary>
    string GetCZSTKey()
    {
        if (currentState == GameState.CZ || currentState == GameState.ST)
            return KeyFromSTType(currentSTType);
        return null;
    }


    /// <summary>
    /// Counts the current game into the session at most once while _countedThisGame stays set. It
    /// does nothing when slot-based time is off, an exit is under way, or there is no session.
    /// </summary>
    void CountOneGameToSession_AndExitIfDayAdvanced()
    {
        if (!progressTimeBySlot) return;
        if (_countedThisGame) return;
        if (_exitingToHub) return;
        if (GameSession.Instance == null) return;

        _countedThisGame = true;

        // Reading day before and after AddGames(1) is how a day rollover is spotted. For example,
        // day 3 before and 4 after leads to the hub exit when returnHubWhenDayAdvanced is on.
        int before = GameSession.Instance.day;
        GameSession.Instance.AddGames(1);
        int after = GameSession.Instance.day;

        if (returnHubWhenDayAdvanced && after != before)
        {
            ForceExitToHub();
        }
    }

    /// <summary>
    /// _exitingToHub is set first, so any repeat call, including one from the game counter, returns
    /// at once and the scene is only loaded by the first call.
    /// </summary>
    void ForceExitToHub()
    {
        if (_exitingToHub) return;
        _exitingToHub = true;

        // Locking input and dropping the queued bet stop a new game from starting while the scene
        // unloads.
        inputLocked = true;
        betQueued = false;

        if (sfx != null)
        {
            sfx.CancelDelayed("freeze", true);
        }

        // Reels are brought to rest before isSpinning is cleared, so reels that already have a
        // stop request land on their planned symbols.
        ForceStopAnySpinningReels_ToPlannedTargets();
        isSpinning = false;

        if (backgroundVideoPlayer != null && backgroundVideoPlayer.isPlaying)
            backgroundVideoPlayer.Stop();

        _currentBgClip = null;
        _bgVideoPrepared = false;

        // An empty hubSceneName is replaced with "ReturnHub" and written back to the field, so
        // later calls reuse it.
        if (string.IsNullOrEmpty(hubSceneName))
            hubSceneName = "ReturnHub";

        SceneManager.LoadScene(hubSceneName);
    }


    /// <summary>
    /// True only when restartVideoFromBeginningOnBonusPrepare is on and the state is one of the two
    /// bonus-prepare states.
    /// </summary>
    bool ShouldForceRestartVideo(GameState state)
    {
        if (!restartVideoFromBeginningOnBonusPrepare) return false;
        return state == GameState.BonusPrepareRed || state == GameState.BonusPrepareBlue;
    }

    /// <summary>
    /// Resolution order for the clip: sprite mode first, then the keyed table for Bonus, CZ, ST,
    /// UpperCZ or UpperST, then the generic per-state entry. If none gives a clip, the video
    /// surface is torn down.
    /// </summary>
    void ApplyBackgroundVideoForState(GameState state, string keyForCZST)
    {
        if (backgroundVideoPlayer == null || backgroundVideoRawImage == null) return;

        // The frame-animation coroutine is stopped before the raw image is pointed back at the
        // player's render texture, so the two do not fight over the texture.
        StopBackgroundFrameAnim();
        if (backgroundVideoPlayer.targetTexture != null)
            backgroundVideoRawImage.texture = backgroundVideoPlayer.targetTexture;

        if (PreferSpriteBackgroundNow(state))
        {
            // Bumping the token, stopping the prepare coroutine and clearing the clip tear down
            // any video in flight before the video surface is hidden for the sprite background.
            _videoToken++;

            if (_videoPrepCo != null)
            {
                StopCoroutine(_videoPrepCo);
                _videoPrepCo = null;
            }

            if (backgroundVideoPlayer.isPlaying)
                backgroundVideoPlayer.Stop();

            backgroundVideoPlayer.clip = null;
            backgroundVideoPlayer.playbackSpeed = 1f;

            _currentBgClip = null;
            _bgVideoPrepared = false;

            // Alpha 0 plus a disabled RawImage hides the video surface completely.
            ApplyBackgroundVideoTint(Color.white, 0f);
            backgroundVideoRawImage.enabled = false;
            return;
        }

        VideoClip clipToUse = null;
        bool loop = true;
        float startDelay = 0f;

        float requestedSpeed = 1f;
        Color tint = Color.white;

        // The Bonus branch uses _lockedBonusBg, which carries no tint, so Bonus video keeps plain
        // white unless Normal's override applies. Negative start delays are clamped to 0
        // throughout.
        if (state == GameState.Bonus)
        {
            if (_lockedBonusBg != null && _lockedBonusBg.video != null)
            {
                clipToUse = _lockedBonusBg.video;
                loop = _lockedBonusBg.loop;
                startDelay = Mathf.Max(0f, _lockedBonusBg.startDelay);
            }
        }
        else if (state == GameState.CZ)
        {
            var v = GetKeyedVideo(czKeyVideos, keyForCZST);
            if (v != null && v.clip != null)
            {
                clipToUse = v.clip;
                loop = v.loop;
                startDelay = Mathf.Max(0f, v.startDelay);
                tint = v.tint;
            }
        }
        else if (state == GameState.ST)
        {
            var v = GetKeyedVideo(stKeyVideos, keyForCZST);
            if (v != null && v.clip != null)
            {
                clipToUse = v.clip;
                loop = v.loop;
                startDelay = Mathf.Max(0f, v.startDelay);
                tint = v.tint;
            }
        }
        else if (state == GameState.UpperCZ)
        {
            var v = GetKeyedVideo(upperCzKeyVideos, keyForCZST);
            if (v != null && v.clip != null)
            {
                clipToUse = v.clip;
                loop = v.loop;
                startDelay = Mathf.Max(0f, v.startDelay);
                tint = v.tint;
            }
        }
        else if (state == GameState.UpperST)
        {
            var v = GetKeyedVideo(upperStKeyVideos, keyForCZST);
            if (v != null && v.clip != null)
            {
                clipToUse = v.clip;
                loop = v.loop;
                startDelay = Mathf.Max(0f, v.startDelay);
                tint = v.tint;
            }
        }

        // The fallback entry sets clip, loop and delay but not tint, so a state with no keyed
        // match plays white-tinted.
        if (clipToUse == null)
        {
            var ent = GetBackgroundVideoForState(state);
            if (ent != null && ent.clip != null)
            {
                clipToUse = ent.clip;
                loop = ent.loop;
                startDelay = Mathf.Max(0f, ent.startDelay);
            }
        }

        // Normal overrides speed and tint whichever table the clip came from. Every other state
        // plays at speed 1.
        if (state == GameState.Normal)
        {
            requestedSpeed = normalBgVideoPlaybackSpeed;
            tint = normalBgVideoTint;
        }

        // With no clip at all, the player is reset like the sprite branch, but the RawImage colour
        // is left as it was; only the image is disabled.
        if (clipToUse == null)
        {
            _videoToken++;

            if (_videoPrepCo != null)
            {
                StopCoroutine(_videoPrepCo);
                _videoPrepCo = null;
            }

            if (backgroundVideoPlayer.isPlaying)
                backgroundVideoPlayer.Stop();

            backgroundVideoPlayer.clip = null;
            backgroundVideoPlayer.playbackSpeed = 1f;

            _currentBgClip = null;
            _bgVideoPrepared = false;

            backgroundVideoRawImage.enabled = false;
            return;
        }

        // Alpha is set to 1 so the surface is visible again after a sprite phase had set it to 0.
        backgroundVideoRawImage.enabled = true;
        ApplyBackgroundVideoTint(tint, 1f);

        // Clips are compared by reference. A state change that resolves to the same clip keeps
        // playing without a restart, unless the bonus-prepare rule forces one.
        bool changedClip = (_currentBgClip != clipToUse);
        bool forceRestart = ShouldForceRestartVideo(state);

        if (changedClip || forceRestart)
        {
            // A new token makes any older prepare coroutine that compares its captured token give
            // up, so only the newest request starts playback.
            _videoToken++;

            if (_videoPrepCo != null)
            {
                StopCoroutine(_videoPrepCo);
                _videoPrepCo = null;
            }

            if (backgroundVideoPlayer.isPlaying)
                backgroundVideoPlayer.Stop();

            backgroundVideoPlayer.clip = clipToUse;
            backgroundVideoPlayer.isLooping = loop;
            // Speed is held in 0.01 to 2.0; for example, a requested 3.0 plays at 2.0 and 0 plays
            // at 0.01.
            backgroundVideoPlayer.playbackSpeed = Mathf.Clamp(requestedSpeed, 0.01f, 2.0f);

            _currentBgClip = clipToUse;
            _bgVideoPrepared = false;

            // Time and frame are rewound before preparing so the new clip starts from its first
            // frame.
            backgroundVideoPlayer.time = 0;
            backgroundVideoPlayer.frame = 0;

            _videoPrepCo = StartCoroutine(PrepareAndPlayVideo_Light(startDelay));
        }
        else
        {
            // Same clip: loop, speed and tint are refreshed in place, and playback is restarted
            // from frame 0 only if the player has stopped, for example after a non-looping clip
            // ends.
            backgroundVideoPlayer.isLooping = loop;
            backgroundVideoPlayer.playbackSpeed = Mathf.Clamp(requestedSpeed, 0.01f, 2.0f);
            ApplyBackgroundVideoTint(tint, 1f);

            if (!backgroundVideoPlayer.isPlaying)
            {
                _videoToken++;
                _bgVideoPrepared = false;

                if (_videoPrepCo != null)
                {
                    StopCoroutine(_videoPrepCo);
                    _videoPrepCo = null;
                }

                backgroundVideoPlayer.time = 0;
                backgroundVideoPlayer.frame = 0;

                _videoPrepCo = StartCoroutine(PrepareAndPlayVideo_Light(startDelay));
            }
        }
    }

    /// <summary>
    /// The given alpha replaces the tint's own alpha, so callers pick visibility separately from
    /// colour.
    /// </summary>
    void ApplyBackgroundVideoTint(Color tint, float alpha)
    {
        if (backgroundVideoRawImage == null) return;
        tint.a = alpha;
        backgroundVideoRawImage.color = tint;
    }

    /// <summary>
    /// Pre-incrementing the token both claims a fresh value and invalidates every earlier holder.
    /// The token is checked after preparing, after the start delay and after the first frame, so a
    /// newer request silently ends this one.
    /// </summary>
    IEnumerator PrepareAndPlayVideo_NoWhite(float startDelay, bool keepSpriteUntilFirstFrame)
    {
        int token = ++_videoToken;
        if (backgroundVideoPlayer == null) yield break;

        backgroundVideoPlayer.Prepare();
        yield return new WaitUntil(() =>
            backgroundVideoPlayer != null && backgroundVideoPlayer.isPrepared);

        if (token != _videoToken) yield break;

        if (startDelay > 0f)
            yield return new WaitForSeconds(startDelay);

        if (token != _videoToken) yield break;

        backgroundVideoPlayer.Play();

        // With keepSpriteUntilFirstFrame, the LCD sprite stays opaque until the video reports
        // frame > 0. It is then faded to alpha 0, so no blank frame shows between the two.
        if (keepSpriteUntilFirstFrame)
        {
            yield return new WaitUntil(() =>
                backgroundVideoPlayer != null &&
                backgroundVideoPlayer.isPlaying &&
                backgroundVideoPlayer.frame > 0);
        }

        if (token != _videoToken) yield break;

        if (keepSpriteUntilFirstFrame && lcdImage != null)
        {
            Color c = lcdImage.color;
            c.a = 0f;
            lcdImage.color = c;
        }
    }

    /// <summary>
    /// Gives the CZ points earned by one bet. On the 85% roll an ordinary game averages 0.85
    /// points, while any single or complex chance always gives 2.
    /// </summary>
    int CalcCzPointDeltaOnBet()
    {
        // ★トリプルチャンス＝必ず15ポイント
        if (currentRole == Role.ThreeChance)
            return 15;

        bool hard = IsSingleChance() || IsComplexChance();
        if (hard) return 2;

        if (UnityEngine.Random.value < 0.85f) return 1;
        return 0;
    }


    /// <summary>
    /// True only in a pre state with preferSpriteBackgroundInPre on and usePreBgVideo off. With
    /// preferSpriteOnlyInPreLast2 on, it also needs preGame of 2 or less; for example, preGame 3
    /// returns false and video is used.
    /// </summary>
    bool PreferSpriteBackgroundNow(GameState state)
    {
        if (usePreBgVideo && IsPreState(state))
            return false;

        if (!IsPreState(state)) return false;
        if (!preferSpriteBackgroundInPre) return false;
        if (preferSpriteOnlyInPreLast2 && preGame > 2) return false;
        return true;
    }
    /// <summary>
    /// CZ holds white, while ST, all bonus states and UpperST get their hard modes. Every other
    /// state, including UpperCZ, Normal and the pre states, clears the mode and reapplies the day,
    /// evening or night visual.
    /// </summary>
    void ApplyFrameLampForState(GameState st)
    {
        if (frameLamp == null) return;

        switch (st)
        {
            case GameState.CZ:
                frameLamp.HoldOn(Color.white, 0.18f, 0.40f);
                break;

            case GameState.ST:
                frameLamp.SetMode(FrameLampController.Mode.ST_RandomHard);
                break;

            case GameState.BonusPrepareRed:
            case GameState.BonusPrepareBlue:
            case GameState.Bonus:
                frameLamp.SetMode(FrameLampController.Mode.Bonus_RandomHard);
                break;

            case GameState.UpperST:
                frameLamp.SetMode(FrameLampController.Mode.Upper_PurpleHard);
                break;

            default:
                frameLamp.SetMode(FrameLampController.Mode.None);
                ApplyNormalLampPhase();
                break;
        }
    }

    /// <summary>
    /// Any phase value outside the three cases leaves the current normal visual unchanged.
    /// </summary>
    void ApplyNormalLampPhase()
    {
        if (frameLamp == null) return;

        switch (normalLampPhase)
        {
            case NormalLampPhase.Day:
                frameLamp.SetNormalVisual(FrameLampController.NormalVisual.Day);
                break;

            case NormalLampPhase.Evening:
                frameLamp.SetNormalVisual(FrameLampController.NormalVisual.Evening);
                break;

            case NormalLampPhase.Night:
                frameLamp.SetNormalVisual(FrameLampController.NormalVisual.Night);
                break;
        }
    }

    /// <summary>
    /// Replay holds blue and schedules no restore. Bell, double chances and single or triple
    /// chances flash, and the same restoreSec is handed to the flash and to the restore scheduler,
    /// so the state's lamp mode comes back when the flash ends. Other roles leave the lamp alone.
    /// </summary>
    void PlayFrameLampByRole(Role role)
    {
        if (frameLamp == null) return;

        if (role == Role.Replay)
        {
            frameLamp.HoldOn(Color.blue, 0.65f, 0.25f);
            return;
        }

        if (role == Role.Bell)
        {
            float restoreSec = 0.90f;
            frameLamp.FlashBlink(
                Color.yellow,
                0.05f,
                restoreSec,
                0.9f,
                0.12f
            );

            ScheduleRestoreFrameLampMode(restoreSec);
            return;
        }

        bool isSingleChance =
            role == Role.ChanceLeft ||
            role == Role.ChanceMiddle ||
            role == Role.ChanceRight;

        if (role == Role.ChanceLM || role == Role.ChanceMR || role == Role.ChanceLR)
        {
            float restoreSec = 1.0f;

            frameLamp.FlashBlink(
                new Color(0.7f, 0f, 1f),
                0.03f,
                restoreSec,
                1.0f,
                0.08f
            );

            ScheduleRestoreFrameLampMode(restoreSec);
            return;
        }

        if (isSingleChance || role == Role.ThreeChance)
        {
            float restoreSec = 0.5f;

            frameLamp.FlashBlink(
                new Color(0.7f, 0f, 1f),
                0.03f,
                restoreSec,
                1.0f,
                0.08f
            );

            ScheduleRestoreFrameLampMode(restoreSec);
            return;
        }
    }

    /// <summary>
    /// After the wait, the frame lamp blacks out and the overlay's effect layers are cleared; each
    /// step is skipped if its object is missing.
    /// </summary>
    IEnumerator LampOffAfterSeconds(float sec)
    {
        yield return new WaitForSeconds(sec);
        if (frameLamp != null)
            frameLamp.BlackoutNow(1.0f);

        if (lightOverlay != null)
            lightOverlay.ClearEffectLayers();
    }

    /// <summary>
    /// Backlights go dark after waitSec for durationSec, and are relit only if reels are still
    /// spinning at that moment; otherwise they stay off.
    /// </summary>
    IEnumerator ReelBacklightOffForFreeze(float waitSec, float durationSec)
    {
        if (waitSec > 0f)
            yield return new WaitForSeconds(waitSec);

        SetAllReelBackgroundLit(false);

        if (durationSec > 0f)
            yield return new WaitForSeconds(durationSec);

        if (isSpinning)
            SetAllReelBackgroundLit(true);
    }

    /// <summary>
    /// Point tiers are 0–1 → 0, 2–3 → 1, 4–5 → 2, 6–7 → 3, and 8 or more → 4. The tier rises by at
    /// most one step per call, on a 70% roll, and never drops. Example: czPoint 9 with czSideTier 1
    /// gives target 4 and cap 2; 70% of the time it becomes 2, otherwise it stays 1.
    /// </summary>
    void UpdateCzSideLampColorOnStop3()
    {
        if (currentState != GameState.CZ) return;
        if (sideLamp == null) return;

        int p = czPoint;

        int tierTarget = 0;
        if (p >= 8) tierTarget = 4;
        else if (p >= 6) tierTarget = 3;
        else if (p >= 4) tierTarget = 2;
        else if (p >= 2) tierTarget = 1;
        else tierTarget = 0;

        int cap = Mathf.Min(tierTarget, czSideTier + 1);

        if (cap <= czSideTier)
        {
            ApplySideLampTier(czSideTier);
            return;
        }

        if (UnityEngine.Random.value < 0.7f)
            czSideTier = cap;

        ApplySideLampTier(czSideTier);
    }

    /// <summary>
    /// Tiers outside 0–4 fall back to white.
    /// </summary>
    void ApplySideLampTier(int tier)
    {
        if (sideLamp == null) return;

        switch (tier)
        {
            case 0: sideLamp.SetColor(sideWhite, -1f); break;
            case 1: sideLamp.SetColor(sideBlue, -1f); break;
            case 2: sideLamp.SetColor(sideYellow, -1f); break;
            case 3: sideLamp.SetColor(sideGreen, -1f); break;
            case 4: sideLamp.SetColor(sideRed, -1f); break;
            default: sideLamp.SetColor(sideWhite, -1f); break;
        }
    }

    /// <summary>
    /// Only one restore is pending at a time: a new flash cancels the earlier restore, so the
    /// latest flash's timing wins.
    /// </summary>
    void ScheduleRestoreFrameLampMode(float sec)
    {
        if (frameLamp == null) return;

        if (_restoreFrameLampCo != null)
            StopCoroutine(_restoreFrameLampCo);

        _restoreFrameLampCo = StartCoroutine(RestoreFrameLampModeAfter(sec));
    }

    /// <summary>
    /// A realtime wait is not slowed by timeScale. The state's mode is applied first, so
    /// RestoreByCurrentMode works from the right mode.
    /// </summary>
    IEnumerator RestoreFrameLampModeAfter(float sec)
    {
        yield return new WaitForSecondsRealtime(sec);

        ApplyFrameLampForState(currentState);
        frameLamp.RestoreByCurrentMode();

        _restoreFrameLampCo = null;
    }

    void ForceStopAnySpinningReels_ToPlannedTargets()
    {
        ForceStopOne(reel1);
        ForceStopOne(reel2);
        ForceStopOne(reel3);
    }

    /// <summary>
    /// Reels that already hold a stop request jump to their planned target; reels without one get a
    /// plain Stop.
    /// </summary>
    void ForceStopOne(ReelController reel)
    {
        if (reel == null) return;
        if (!reel.IsSpinningNow) return;

        if (reel.HasStopRequest)
        {
            reel.ForceStopToPlannedTarget();
            return;
        }

        reel.Stop();
    }

    /// <summary>
    /// Makes three resend passes, at 0 s, 0.05 s later and 0.12 s after that, about 0.17 s in all.
    /// It quits as soon as input is locked, checking before and after each wait, and clears
    /// visualStopRescueCo on every exit path so a new rescue can start.
    /// </summary>
    IEnumerator VisualStopRescueCoroutine()
    {
        float[] waits = { 0f, 0.05f, 0.12f };

        for (int t = 0; t < 3; t++)
        {
            if (inputLocked)
            {
                visualStopRescueCo = null;
                yield break;
            }

            if (t < waits.Length && waits[t] > 0f)
                yield return new WaitForSeconds(waits[t]);

            if (inputLocked)
            {
                visualStopRescueCo = null;
                yield break;
            }

            TryResendStop(reel1, 0);
            TryResendStop(reel2, 1);
            TryResendStop(reel3, 2);
        }

        visualStopRescueCo = null;
    }

    /// <summary>
    /// Skips reels that are not spinning or already marked stopped in reelStopped. When the role
    /// gives no stop indexes, the reel just stops where it is.
    /// </summary>
    void TryResendStop(ReelController reel, int index)
    {
        if (reel == null) return;
        if (!reel.IsSpinningNow) return;

        if (reelStopped != null && index >= 0 && index < reelStopped.Length && reelStopped[index])
            return;

        int[] targets = GetStopIndexes(currentRole, index);

        if (targets == null || targets.Length == 0)
        {
            reel.Stop();
            return;
        }

        bool redSeven = currentRole == Role.RedSeven;
        bool blueSeven =
            currentRole == Role.BlueSeven ||
            (currentState == GameState.Bonus && currentRole == Role.BlueSeven);

        // Red and blue seven roles may slip up to 19 positions to reach a target, other roles up
        // to 6.
        reel.SetNextMaxSlip((redSeven || blueSeven) ? 19 : 6);
        reel.StopAtNearest(targets);
    }

    /// <summary>
    /// Each state's resolver runs first, then steps common to all states. currentState is read
    /// again afterwards, so a resolver that changes it directly changes whether Bell pays its
    /// medal.
    /// </summary>
    void ResolveGame()
    {
        switch (currentState)
        {
            case GameState.Normal: NormalResolve(); break;
            case GameState.PreFake:
            case GameState.PreBonus:
            case GameState.PreCZ:
            case GameState.PreST: PreResolve(); break;
            case GameState.CZ: CZResolve(); break;
            case GameState.UpperCZ: UpperCZResolve(); break;
            case GameState.ST: STResolve(); break;
            case GameState.BonusPrepareRed: BonusPrepare(true); break;
            case GameState.BonusPrepareBlue: BonusPrepare(false); break;
            case GameState.Bonus: BonusResolve(); break;
            case GameState.UpperST: UpperResolve(); break;
        }
        // Bell pays 1 medal outside Bonus, and Replay sets a flag for the next game.
        if (currentState != GameState.Bonus && currentRole == Role.Bell)
            AddMedal(1);
        if (currentRole == Role.Replay)
            noMedalChangeNextGame = true;
        if (effectManager != null) effectManager.EndGame();
        UpdateUI();
        if (GameSession.Instance != null)
            GameSession.Instance.AddSpinPoint();
    }

    bool IsPreLast2G()
    {
        if (!IsPreState(currentState)) return false;
        return preGame <= 2;
    }

    /// <summary>
    /// Keeps the ST remaining count on screen for delay seconds, then clears the flag and refreshes
    /// the UI.
    /// </summary>
    IEnumerator ClearStRemainAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        stKeepRemainTemporarily = false;
        UpdateUI();
    }

    /// <summary>
    /// Any running animation is stopped first so only one runs. Frame 0 is shown at once, before
    /// the coroutine's first tick.
    /// </summary>
    void StartBackgroundFrameAnim()
    {
        StopBackgroundFrameAnim();

        if (normalBgFrames == null || normalBgFrames.Length == 0)
            return;

        if (backgroundVideoRawImage != null)
        {
            backgroundVideoRawImage.texture = normalBgFrames[0];
            backgroundVideoRawImage.enabled = true;
        }

        _bgFrameCo = StartCoroutine(BackgroundFrameCoroutine());
    }

    /// <summary>
    /// Steps frames on unscaled time with an accumulator, keeping the remainder. For example,
    /// normalBgFps 12 gives an interval of about 0.083 s. Fps below 1 is treated as 1, at most one
    /// frame advances per rendered frame, and the loop runs until StopBackgroundFrameAnim.
    /// </summary>
    IEnumerator BackgroundFrameCoroutine()
    {
        if (normalBgFrames == null || normalBgFrames.Length == 0)
            yield break;

        int index = 0;
        float interval = 1f / Mathf.Max(1f, normalBgFps);
        float t = 0f;

        while (true)
        {
            t += Time.unscaledDeltaTime;
            if (t >= interval)
            {
                t -= interval;

                if (backgroundVideoRawImage != null)
                    backgroundVideoRawImage.texture = normalBgFrames[index];

                index++;
                if (index >= normalBgFrames.Length)
                    index = 0;
            }

            yield return null;
        }
    }

    void StopBackgroundFrameAnim()
    {
        if (_bgFrameCo != null)
        {
            StopCoroutine(_bgFrameCo);
            _bgFrameCo = null;
        }
    }

    /// <summary>
    /// Cancels every video coroutine and the clip, then makes the video surface transparent while
    /// leaving it enabled, and brings the LCD sprite to full opacity.
    /// </summary>
    void ForceShowSpriteNow()
    {
        _videoToken++;

        if (_videoPrepCo != null) { StopCoroutine(_videoPrepCo); _videoPrepCo = null; }
        if (_bgVideoDelayRoutine != null) { StopCoroutine(_bgVideoDelayRoutine); _bgVideoDelayRoutine = null; }

        if (backgroundVideoPlayer != null)
        {
            if (backgroundVideoPlayer.isPlaying) backgroundVideoPlayer.Stop();
            backgroundVideoPlayer.clip = null;
        }

        _currentBgClip = null;
        _bgVideoPrepared = false;

        if (backgroundVideoRawImage != null)
        {
            Color c = backgroundVideoRawImage.color;
            c.a = 0f;
            backgroundVideoRawImage.color = c;
        }

        if (lcdImage != null)
        {
            lcdImage.enabled = true;
            Color c = lcdImage.color;
            c.a = 1f;
            lcdImage.color = c;
        }
    }

    /// <summary>
    /// Copies the session's jealous points into the view fields, or zeroes all three when there is
    /// no session.
    /// </summary>
    void SyncJealousView()
    {
        if (GameSession.Instance == null)
        {
            jealousA = 0;
            jealousB = 0;
            jealousC = 0;
            return;
        }

        jealousA = GameSession.Instance.jealousPtA;
        jealousB = GameSession.Instance.jealousPtB;
        jealousC = GameSession.Instance.jealousPtC;
    }

    /// <summary>
    /// Falls back to "A" when there is no session or the key is empty. The first call only records
    /// the key. A later change also drops the upper-CZ flags, though currentState is left as it is.
    /// </summary>
    void SyncGameKeyFromPlayerIfChanged()
    {
        string sel = (GameSession.Instance != null ? GameSession.Instance.GetSelectedKeyString() : "A");
        if (string.IsNullOrEmpty(sel)) sel = "A";

        if (string.IsNullOrEmpty(_lastPlayerSelectedKey))
        {
            _lastPlayerSelectedKey = sel;
            currentGameKey = sel;
            if (effectManager != null) effectManager.SetGameKey(currentGameKey);
            return;
        }

        if (sel != _lastPlayerSelectedKey)
        {
            _lastPlayerSelectedKey = sel;
            currentGameKey = sel;

            if (upperCzActive)
            {
                upperCzActive = false;
                upperCzKey = null;
            }

            if (effectManager != null) effectManager.SetGameKey(currentGameKey);

            Debug.Log($"[KEY SYNC] player changed -> currentGameKey={currentGameKey}");
        }
    }

    /// <summary>
    /// Runs once per upper-CZ game. StartUpperCZ_Immediate sets 5 games, so the fifth resolve
    /// queues the move to blue bonus prepare whatever czPoint is.
    /// </summary>
    void UpperCZResolve()
    {
        upperCzGame--;

        // ThreeChance raises points to at least 15 rather than adding: 20 stays 20, while 4
        // becomes 15.
        if (currentRole == Role.ThreeChance)
        {
            czPoint = Mathf.Max(czPoint, 15);
        }
        else
        {
            czPoint += CalcCzPointDeltaOnBet();
        }

        if (effectManager != null) effectManager.SetCZPoint(czPoint);

        if (upperCzGame <= 0)
        {
            QueueTransition(() =>
            {
                bonusHitKey = currentGameKey;

                LastBonusFromUpperCZ = true;

                currentState = GameState.BonusPrepareBlue;
                bonusPrepareJustStarted = true;

                if (effectManager != null) effectManager.EndUpperCZFixed();

                upperCzActive = false;
                upperCzKey = null;

                ApplyFrameLampForState(currentState);
            });
        }

    }

    /// <summary>
    /// Pre states with preGame of 2 or less show the PreLast2 view; everything else goes through
    /// ToSubViewState.
    /// </summary>
    void ApplySubLcd()
    {
        if (subLcd == null) return;

        string key = (GameSession.Instance != null ? GameSession.Instance.GetSelectedKeyString() : "A");
        if (string.IsNullOrEmpty(key)) key = "A";
        subLcd.SetKey(key);

        SubLCDController.ViewState vs =
            ((currentState == GameState.PreFake || currentState == GameState.PreBonus ||
              currentState == GameState.PreCZ || currentState == GameState.PreST) &&
             preGame <= 2)
            ? SubLCDController.ViewState.PreLast2
            : ToSubViewState(currentState);

        subLcd.Apply(vs, key);
    }

    /// <summary>
    /// Maps game states to sub-LCD views. Normal, the pre states and any state not listed all show
    /// NormalOrPre.
    /// </summary>
    SubLCDController.ViewState ToSubViewState(GameState s)
    {
        if (s == GameState.Normal || IsPreState(s))
            return SubLCDController.ViewState.NormalOrPre;

        if (s == GameState.CZ) return SubLCDController.ViewState.CZ;
        if (s == GameState.ST) return SubLCDController.ViewState.ST;
        if (s == GameState.Bonus || s == GameState.BonusPrepareRed || s == GameState.BonusPrepareBlue)
            return SubLCDController.ViewState.Bonus;

        if (s == GameState.UpperST) return SubLCDController.ViewState.UpperST;
        if (s == GameState.UpperCZ) return SubLCDController.ViewState.UpperCZ;

        return SubLCDController.ViewState.NormalOrPre;
    }
    /// <summary>
    /// Switches the game key to the jealous key, sets 5 games with czPoint reset to 0, and clears
    /// that key's jealous points. It then refreshes lamps, LCD and UI.
    /// </summary>
    void StartUpperCZ_Immediate(string jealousKey)
    {
        upperCzActive = true;
        upperCzKey = jealousKey;

        currentGameKey = jealousKey;
        if (effectManager != null) effectManager.SetGameKey(currentGameKey);

        currentState = GameState.UpperCZ;
        upperCzGame = 5;
        czPoint = 0;
        czJustStarted = true;

        if (effectManager != null) effectManager.BeginUpperCZFixed(currentGameKey, upperCzGame);

        if (upperCzEnterAnim != null)
            upperCzEnterAnim.Play();

        if (GameSession.Instance != null)
            GameSession.Instance.ResetJealousPt(jealousKey);

        Debug.Log($"[UPPER CZ] key={jealousKey} (5G / 100%)");

        ApplyFrameLampForState(currentState);
        ApplyLCDOnBet();
        UpdateUI();
    }

    /// <summary>
    /// On, each image gets the invert material. Off, it gets back the material recorded in the
    /// lookup tables, or null when none was recorded.
    /// </summary>
    void SetNegativePositive(bool on)
    {
        if (negativeTargetImages != null)
        {
            for (int i = 0; i < negativeTargetImages.Length; i++)
            {
                Image img = negativeTargetImages[i];
                if (img == null) continue;

                if (on)
                {
                    img.material = invertImageMaterial;
                }
                else
                {
                    if (_origImageMaterials.TryGetValue(img, out var orig))
                        img.material = orig;
                    else
                        img.material = null;
                }
            }
        }

        if (negativeTargetRawImages != null)
        {
            for (int i = 0; i < negativeTargetRawImages.Length; i++)
            {
                RawImage raw = negativeTargetRawImages[i];
                if (raw == null) continue;

                if (on)
                {
                    raw.material = invertRawImageMaterial;
                }
                else
                {
                    if (_origRawImageMaterials.TryGetValue(raw, out var orig))
                        raw.material = orig;
                    else
                        raw.material = null;
                }
            }
        }
    }

    /// <summary>
    /// Waits delay seconds, then turns the inverted look on.
    /// </summary>
    IEnumerator DelayedNegativePositive(float delay)
    {
        yield return new WaitForSeconds(delay);
        SetNegativePositive(true);
    }
    /// <summary>
    /// The null-conditional call does nothing when no listener is attached.
    /// </summary>
    void SendPreNoticeLamp(bool on)
    {
        OnPreNoticeSignal?.Invoke(on);
    }
    void SendSTLamp(bool on)
    {
        OnSTLampSignal?.Invoke(on);
    }
}
