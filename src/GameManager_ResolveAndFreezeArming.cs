/*
 * Handles what happens after each game in the CZ, ST, UpperST and bonus states, picks each game's
 * role, rebuilds the LCD and background layers on bet, and arms at most one freeze per game. The
 * resolve methods count down each state's games and read flags set earlier in the game
 * (czDeltaPlannedThisGame, stHitPlannedThisGame, upperCommonStockThisGame). When a state ends, the
 * change of state is wrapped in QueueTransition, so the next state is set when that queued action
 * runs. A pending freeze is held in shared fields: ReserveFreeze overwrites them,
 * ReserveFreezeIfEmpty only fills an empty slot, StartFreezeNow uses them up and
 * ClearFreezeReserve wipes them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Video;
using UnityEngine.UI;
using TMPro;

public partial class GameManager : MonoBehaviour
{
    /// <summary>
    /// Counts down one CZ game and applies this game's point gain. When the count reaches zero it
    /// queues the success or failure transition; before that, nothing else changes state.
    /// </summary>
    private void CZResolve()
    {
        czGame--;
        if (currentRole == Role.ThreeChance)
        {
            // A ThreeChance game sets a floor instead of adding. 8 points becomes 15, 22 stays 22,
            // and the planned delta is dropped for this game.
            czPoint = Mathf.Max(czPoint, 15);
        }
        else
        {
            czPoint += czDeltaPlannedThisGame;
        }
        // Resetting here means a delta planned for one game is applied only once, on either
        // branch.
        czDeltaPlannedThisGame = 0;
        UpdateCzSideLampColorOnStop3();
        if (effectManager != null) effectManager.SetCZPoint(czPoint);
        if (czGame <= 0)
        {
            // The outcome is decided inside the queued action, so upperCzActive and czPoint are
            // read when the transition runs, not at resolve time.
            QueueTransition(() =>
            {
                // An active upper CZ wins regardless of points. Otherwise czPoint must reach
                // czFinalSuccessPt: with a threshold of 30, 29 points fails and 30 succeeds.
                bool czSuccess = (upperCzActive || czPoint >= czFinalSuccessPt);

                if (czSuccess)
                {
                    if (upperCzActive)
                    {
                        upperCzActive = false;
                        upperCzKey = null;

                        // Records the current game key so that BonusPrepare can later lock the
                        // bonus effects and background to it.
                        bonusHitKey = currentGameKey;
                        currentState = GameState.BonusPrepareBlue;

                        // ArmFreezesOnBet reads this flag on the next bet to arm the bonus-prepare
                        // entry freeze, then clears it.
                        bonusPrepareJustStarted = true;
                        ApplyFrameLampForState(currentState);
                    }
                    else
                    {
                        // Calls the immediate version because this code already runs inside a
                        // queued transition, and StartST would queue another one.
                        StartST_Immediate();
                    }
                }
                else
                {
                    currentState = GameState.Normal;
                    // All three returns to Normal in this file (CZ failure, ST end, Upper end) set
                    // preBgState to 1 alongside the state.
                    preBgState = 1;
                    ApplyFrameLampForState(currentState);
                }

                // Cleared after either outcome and inside the action, so the success check above
                // still sees the final point total.
                czPoint = 0;
            });
            return;
        }

    }


    /// <summary>
    /// Enters ST at once. The lamps are switched first, and stJustStarted makes the first bet in ST
    /// arm the ST start freeze.
    /// </summary>
    private void StartST_Immediate()
    {
        // ST演出開始でSEND LAMP消灯＆ST LAMP虹色点滅
        SendPreNoticeLamp(false);
        SendSTLamp(true);
        SendSTLampRainbowFlash();

        currentState = GameState.ST;
        // STResolve counts this down. ST lasts up to 10 games and ends on the game that reaches
        // zero without a hit.
        stGame = 10;
        stJustStarted = true;
        Debug.Log("ST開始");
        ApplyFrameLampForState(currentState);
        ApplySubLcd();
    }
    /// <summary>
    /// Clears the flags that hide the remaining-games display right away, but puts off the actual
    /// ST entry until the queued transition runs.
    /// </summary>
    private void StartST()
    {
        stRemainHidden = false;
        stRemainHideArmed = false;

        QueueTransition(() =>
        {
            StartST_Immediate();
        });
    }
    /// <summary>
    /// Same pattern as StartST: the flags are cleared now, and UpperST is entered when the queue
    /// runs.
    /// </summary>
    private void StartUpper()
    {
        stRemainHidden = false;
        stRemainHideArmed = false;

        QueueTransition(() =>
        {
            StartUpper_Immediate();
        });
    }
    /// <summary>
    /// Cycles Left, then Middle, then Right, then back to Left. Any other value also goes to Left.
    /// </summary>
    private void RotateSTType()
    {
        if (currentSTType == STType.Left) currentSTType = STType.Middle;
        else if (currentSTType == STType.Middle) currentSTType = STType.Right;
        else currentSTType = STType.Left;
    }
    /// <summary>
    /// Counts down one ST game. A hit sends play to the bonus lottery; a miss on the last game
    /// queues the ST end screen and the return to Normal.
    /// </summary>
    private void STResolve()
    {

        stGame--;
        // The hit was decided before this point (stHitPlannedThisGame is also used by
        // ArmFreezesOnBet for the hit freeze). It is copied here so this game's result is fixed.
        stHitThisGame = stHitPlannedThisGame;
        if (stHitThisGame)
        {
            // On a hit, the return below skips the end check. So a hit on the last game (stGame
            // going from 1 to 0) still leads to bonus prepare rather than the ST end.
            stRemainHideArmed = true;
            STBonusLottery();
            StartCoroutine(ClearStRemainAfterDelay(3f));
            return;
        }
        // A miss that is not on the last game changes nothing else.
        if (stGame > 0)
        {
            return;
        }

        // The end screen is applied now and again when the queued action runs. That way it shows
        // from the resolve onward and is still in place when the state changes.
        ForceShowSpriteNow();

        // 終了演出を先に“確定”（SEND消える前に焼き込む）
        ApplySTEndScreenNow();

        QueueTransition(() =>
        {
            ApplySTEndScreenNow();

            if (lcdImage != null)
            {
                // On ST end the LCD sprite is made fully opaque and the video surface transparent,
                // so the sprite end screen is what is visible.
                lcdImage.enabled = true;
                Color c = lcdImage.color;
                c.a = 1f;
                lcdImage.color = c;
            }
            if (backgroundVideoRawImage != null)
            {
                Color c = backgroundVideoRawImage.color;
                c.a = 0f; // 終了演出はSprite LCD
                backgroundVideoRawImage.color = c;
            }

            // ST LAMP OFF
            SendSTLamp(false);

            // 次回種別ローテ
            RotateSTType();

            // RotateSTType runs before the return to Normal, so the next ST that starts uses the
            // next type in the cycle.
            currentState = GameState.Normal;
            preBgState = 1;
            ApplyFrameLampForState(currentState);

        });
    }

    /// <summary>
    /// Picks the bonus colour at resolve time. Random.value lies in [0,1], so a ratio of 0.3 gives
    /// blue about 30% of the time, and a ratio of 0 never gives blue.
    /// </summary>
    private void STBonusLottery()
    {
        float blueRatio = GetBlueRatio();
        bool blue = UnityEngine.Random.value < blueRatio;

        // The key is taken now, before the queued transition, so it matches the game that hit.
        bonusHitKey = currentGameKey;

        QueueTransition(() =>
        {
            currentState = blue ? GameState.BonusPrepareBlue : GameState.BonusPrepareRed;
            bonusPrepareJustStarted = true;
            ApplyFrameLampForState(currentState);
        });
    }

    /// <summary>
    /// Turns a prepare state into Bonus and resets bonusMedal. It locks the effects and the
    /// background to bonusHitKey and sets the remaining-medal display to 226, the same limit
    /// BonusResolve and ArmFreezesOnBet use.
    /// </summary>
    private void BonusPrepare(bool isRed)
    {
        if (GameSession.Instance != null)
            GameSession.Instance.AddBonusPreparePoint();
        currentState = GameState.Bonus;
        currentBonusType = isRed ? BonusType.Red : BonusType.Blue;
        bonusMedal = 0;
        if (effectManager != null)
        {
            effectManager.LockBonusKey(bonusHitKey);
            effectManager.PickAndLockBonusSequenceIfNeeded();
            // 226 here must match the end threshold in BonusResolve and the end-freeze prediction
            // in ArmFreezesOnBet.
            effectManager.SetBonusRemainMedal(226);
        }
        LockBonusBackground(bonusHitKey);
        ApplyFrameLampForState(currentState);
    }

    /// <summary>
    /// A BlueSeven adds nothing to bonusMedal and instead stocks through SevenHit; every other role
    /// adds 15. Ending takes 16 non-BlueSeven games: 15 games give 225, which is below 226, and 16
    /// give 240.
    /// </summary>
    private void BonusResolve()
    {
        if (currentRole == Role.BlueSeven)
        {
            SevenHit();
        }
        else
        {
            bonusMedal += 15;
            AddMedal(15);
        }

        // After the end, the order of priority is: a pending upper entitlement first, then red
        // stock, then ST.
        if (bonusMedal >= 226)
        {
            if (effectManager != null) effectManager.ClearBonusLock();
            // Dropping the locked background means the next bonus does not reuse this one's
            // background.
            _lockedBonusBg = null;
            if (hasUpperRight)
            {
                hasUpperRight = false;
                StartUpper();
            }
            else if (redStock > 0)
            {
                // Uses up one stock for each chained red bonus; any remaining stock is used on
                // later bonus ends.
                redStock--;
                QueueTransition(() =>
                {
                    LastBonusFromUpperCZ = false;
                    currentState = GameState.BonusPrepareRed;
                    bonusPrepareJustStarted = true;
                    ApplyFrameLampForState(currentState);
                });
            }
            else
            {
                // Rotates the type before StartST, so the ST that follows this bonus uses the next
                // type.
                RotateSTType();
                StartST();
            }
        }

    }

    /// <summary>
    /// The first BlueSeven sets hasUpperRight; each further one while it is set adds a red stock
    /// instead. Two BlueSevens in one bonus give hasUpperRight true and redStock +1.
    /// </summary>
    private void SevenHit()
    {
        if (!hasUpperRight)
            hasUpperRight = true;
        else
            redStock++;
    }

    /// <summary>
    /// Enters UpperST with 10 games and clears the flags that keep or hide the remaining-ST
    /// display. It also adds one red stock on top of any already held.
    /// </summary>
    private void StartUpper_Immediate()
    {
        //STのまま来たら確定OFFに戻す（UpperでSTが無くなる）
        stKeepRemainTemporarily = false;

        // Upper開始時に「ST…」を復帰
        stRemainHidden = false;
        stRemainHideArmed = false;

        redStock++;
        currentState = GameState.UpperST;
        upperGame = 10;
        upperJustStarted = true;
        ApplyFrameLampForState(currentState);
        UpdateUI();
    }

    /// <summary>
    /// Counts down one UpperST game and adds stock per role: +1 for a single chance, +1 for a
    /// complex chance, +3 for ThreeChance, and +1 when the common notice was drawn on this bet.
    /// </summary>
    private void UpperResolve()
    {
        upperGame--;
        if (IsSingleChance()) redStock++;
        if (IsComplexChance()) redStock++;
        if (currentRole == Role.ThreeChance) redStock += 3;

        // ArmFreezesOnBet sets this flag when it draws the common notice. Clearing it here means
        // it counts once, and the next bet resets it anyway.
        if (upperCommonStockThisGame)
        {
            redStock++;
            upperCommonStockThisGame = false;
        }


        if (upperGame <= 0)
        {
            QueueTransition(() =>
            {
                // Uses one stock to start a red bonus prepare and turns the ST lamp on. Any stock
                // left over is used when that bonus ends.
                if (redStock > 0)
                {
                    redStock--;

                    SendSTLamp(true);
                    LastBonusFromUpperCZ = false;
                    currentState = GameState.BonusPrepareRed;
                    bonusPrepareJustStarted = true;
                    ApplyFrameLampForState(currentState);
                }
                else
                {
                    // ST LAMP OFF
                    SendSTLamp(false);

                    RotateSTType();
                    currentState = GameState.Normal;
                    preBgState = 1;
                    ApplyFrameLampForState(currentState);
                }
            });
        }
    }
    /// <summary>
    /// Hides the persistent layer in Normal and in every PRE state except the final 2G. In all
    /// other states it is shown.
    /// </summary>
    private void ApplyPersistentOverlay()
    {
        if (effectManager == null) return;

        bool hidePersistent =
            (currentState == GameState.Normal) ||
            (IsPreState(currentState) && !IsPreLast2G()); // ★PRE最終G（2G）は表示ONへ戻す

        effectManager.SetPrePersistentLayer(hidePersistent);
    }

    /// <summary>
    /// Rebuilds the display layers on every bet, in this order: reset both layers, let a PRE video
    /// take over and return, choose between frame and video, handle Bonus and return, apply the
    /// per-state video, then pick the foreground sprite.
    /// </summary>
    void ApplyLCDOnBet()
    {
        // 常時演出（虹のアレ等）をまとめて切替
        ApplyPersistentOverlay();
        ShowFreezeStartStillIfNeeded();

        // ===== 背景（動画/フレーム/Sprite）を状態に応じて切替 =====
        // ここで「毎回」背景を作り直す（通常で内部静止画に戻る保険にもなる）

        if (lcdImage != null)
        {
            lcdImage.enabled = true;
            Color c = lcdImage.color;
            c.a = 1f;
            lcdImage.color = c;
        }

        // ===== 背景：VideoPlayer を状態に応じて切替 =====
        if (backgroundVideoRawImage != null)
        {
            backgroundVideoRawImage.enabled = true;
            Color c = backgroundVideoRawImage.color;
            c.a = 0f; // ★いったん透明。最後に必要な背景が勝つ
            backgroundVideoRawImage.color = c;
        }
        // ★PREのWAIT/CHANCE時は必ず動画を一度リセット
        if (IsPreState(currentState))
        {
            // When the PRE video is applied, the rest of the layer logic below is skipped for this
            // bet.
            if (TryApplyPreBgVideo())
            {
                return;
            }
        }

        // Checks whether a Normal clip is assigned, whatever the current state. The result only
        // matters for the Normal case of useFrameBg.
        bool normalVideoExists = false;
        var normalBg = GetBackgroundVideoForState(GameState.Normal);
        if (normalBg != null && normalBg.clip != null) normalVideoExists = true;

        // ★通常背景はフレーム再生（初期は動画ナシ）
        bool useFrameBg =
            useFrameInsteadOfVideoInNormal &&
            ((currentState == GameState.Normal && !normalVideoExists) ||
             (!usePreBgVideo && IsPreState(currentState) && !IsPreLast2G()));   // ★2G はフレームへ落とさない

        // Frames are used only when useFrameInsteadOfVideoInNormal is set. The state must also be
        // Normal with no Normal clip, or PRE with PRE video turned off outside the final 2G. For
        // example, Normal with a clip assigned takes the video path.
        if (useFrameBg)
        {
            StartBackgroundFrameAnim();

            // 動画は止める（重ならない）
            if (backgroundVideoRawImage != null)
            {
                // In frame mode the RawImage surface is kept opaque and enabled, as the frame
                // branch further down also does.
                Color vc = backgroundVideoRawImage.color;
                vc.a = 1f;
                backgroundVideoRawImage.color = vc;
                backgroundVideoRawImage.enabled = true;
            }
            if (backgroundVideoPlayer != null)
            {
                // Stopping the player and clearing the clip and cached fields keeps a later video
                // state from finding a stale clip or prepared flag.
                if (backgroundVideoPlayer.isPlaying) backgroundVideoPlayer.Stop();
                backgroundVideoPlayer.clip = null;
                backgroundVideoPlayer.playbackSpeed = 1f;
            }

            _currentBgClip = null;
            _bgVideoPrepared = false;
        }
        else
        {
            // フレームは止める
            StopBackgroundFrameAnim();
            if (backgroundVideoRawImage != null)
            {
                Color vc = backgroundVideoRawImage.color;
                vc.a = 0f;
                backgroundVideoRawImage.color = vc;
            }
        }


        // ★BONUS中も「ボーナス中背景（動画/静止）」を最優先
        if (currentState == GameState.Bonus)
        {
            // ★BONUS中背景もフレームより優先だが、2Gには関与しない
            if (_lockedBonusBg != null && _lockedBonusBg.video != null)
            {
                // 背景は動画
                ApplyBackgroundVideoForState(GameState.Bonus, null);

                // When the locked bonus background has a video, the video surface is shown fully
                // and the LCD is made transparent, so only the video is visible.
                if (backgroundVideoRawImage != null)
                {
                    Color vc = backgroundVideoRawImage.color;
                    vc.a = 1f;
                    backgroundVideoRawImage.color = vc;
                    backgroundVideoRawImage.enabled = true;
                }

                // LCDは背景だけにしたい → LCDを消す（または透明）
                if (lcdImage != null)
                {
                    Color lc = lcdImage.color;
                    lc.a = 0f;
                    lcdImage.color = lc;
                }
            }
            else
            {
                // 背景は静止画（Sprite） or 赤/青固定

                if (lcdImage != null)
                {
                    Color lc = lcdImage.color;
                    lc.a = 1f;
                    lcdImage.color = lc;

                    // The fallback order is: locked sprite, then the blue sprite for a blue bonus,
                    // then the red sprite. A blue bonus with no blue sprite shows the red sprite.
                    // If none is set, the previous sprite stays.
                    if (_lockedBonusBg != null && _lockedBonusBg.sprite != null)
                        lcdImage.sprite = _lockedBonusBg.sprite;
                    else if (currentBonusType == BonusType.Blue && bonusBlueSprite != null)
                        lcdImage.sprite = bonusBlueSprite;
                    else if (bonusRedSprite != null)
                        lcdImage.sprite = bonusRedSprite;

                }

                if (backgroundVideoRawImage != null)
                {
                    Color vc = backgroundVideoRawImage.color;
                    vc.a = 0f;
                    backgroundVideoRawImage.color = vc;
                    backgroundVideoRawImage.enabled = false;
                }
            }

            return; // ★BONUS中はここで終了（下の通常遷移に落ちない）
        }

        // The key is set only for CZ, ST, UpperCZ and UpperST; in every other state, null is
        // passed to the video and sprite lookups.
        string key = null;
        if (currentState == GameState.CZ || currentState == GameState.ST ||
            currentState == GameState.UpperCZ || currentState == GameState.UpperST)
        {
            key = currentGameKey; // beginタイミングで確定済み
        }
        // ★フレーム背景でなければ「背景」「前景」を分離
        bool bgVideoExists = false;
        if (!useFrameBg)
        {
            // 背景（VideoPlayer）
            ApplyBackgroundVideoForState(currentState, key);

            // Whether a video exists is read back from the player after applying it. Exactly one
            // of video and sprite is then made visible; with no clip, the video surface is
            // disabled and the LCD sprite is opaque.
            bgVideoExists =
                (backgroundVideoPlayer != null &&
                 backgroundVideoPlayer.clip != null);

            // RawImage（実体）は「動画が本当にあるか」で出し分け（← ここを bgVideoExists にする）
            if (backgroundVideoRawImage != null)
            {
                Color c = backgroundVideoRawImage.color;
                c.a = bgVideoExists ? 1f : 0f;
                backgroundVideoRawImage.color = c;
                backgroundVideoRawImage.enabled = bgVideoExists;
            }

            // 前景（固定Sprite）
            if (lcdImage != null)
            {
                Color lc = lcdImage.color;
                lc.a = bgVideoExists ? 0f : 1f; // 背景動画があるなら前景は消す
                lcdImage.color = lc;
                lcdImage.enabled = true;
            }
        }
        else
        {
            // フレーム背景中は背景面を常時表示し、前景LCDは消す
            if (backgroundVideoRawImage != null)
            {
                Color c = backgroundVideoRawImage.color;
                c.a = 1f;
                backgroundVideoRawImage.color = c;
                backgroundVideoRawImage.enabled = true;
            }
            if (lcdImage != null)
            {
                Color lc = lcdImage.color;
                lc.a = 0f;
                lcdImage.color = lc;
                lcdImage.enabled = true;
            }
        }

        // ===== 以下は従来通り：前景LCDの Sprite を選ぶだけ =====
        if (lcdImage == null) return;

        // CZ ST 上利 下利 のスプライト差し替え
        if (currentState == GameState.CZ)
        {
            // A sprite keyed to the game is tried first, then the state's default. UpperCZ adds a
            // further fallback to the CZ keyed sprite and then the CZ default.
            Sprite sp = GetKeyedSprite(czKeySprites, key);
            if (sp != null) lcdImage.sprite = sp;
            else if (czSprite != null) lcdImage.sprite = czSprite;
        }
        else if (currentState == GameState.UpperCZ)
        {
            Sprite sp = GetKeyedSprite(upperCzKeySprites, key);
            if (sp != null) lcdImage.sprite = sp;
            else if (upperCzSprite != null) lcdImage.sprite = upperCzSprite;
            else
            {
                sp = GetKeyedSprite(czKeySprites, key);
                if (sp != null) lcdImage.sprite = sp;
                else if (czSprite != null) lcdImage.sprite = czSprite;
            }
        }
        else if (currentState == GameState.ST)
        {
            Sprite sp = GetKeyedSprite(stKeySprites, key);
            if (sp != null) lcdImage.sprite = sp;
            else if (stSprite != null) lcdImage.sprite = stSprite;
        }
        else if (currentState == GameState.UpperST)
        {
            Sprite sp = GetKeyedSprite(upperStKeySprites, key);
            if (sp != null) lcdImage.sprite = sp;
            else if (upperStSprite != null) lcdImage.sprite = upperStSprite;
        }
        else
        {
            // ===== 通常・PRE などはまとめて通常時Spriteへ=====
            switch (currentState)
            {
                // --- 通常時 SPRITE ---
                case GameState.Normal:
                    if (normalSprite != null) lcdImage.sprite = normalSprite;
                    break;

                // --- PRE 背景系はひとまとめ（LCDで動かしてない） ---
                case GameState.PreFake:
                case GameState.PreBonus:
                case GameState.PreCZ:
                case GameState.PreST:
                    // ★BGをPreステート対応に（同プレハブで変化）
                    Sprite preBgSp = GetPreBgFallbackSprite();
                    // In PRE states the fallback sprite from GetPreBgFallbackSprite takes
                    // priority; preSprite is used only when that returns null.
                    if (preBgSp != null)
                    {
                        if (lcdImage != null) lcdImage.sprite = preBgSp;
                        break;
                    }

                    // （従来）どれもなければ preSprite
                    if (preSprite != null) lcdImage.sprite = preSprite;
                    break;

                // --- BONUS PREPARE 赤 SPRITE ---
                case GameState.BonusPrepareRed:
                    if (bonusPrepareRedSprite != null) lcdImage.sprite = bonusPrepareRedSprite;

                    // ★赤BONUS準備中はLCDを非表示（背景はPre動画側=red1〜3が担当）
                    {
                        Color c = lcdImage.color;
                        c.a = 0f;
                        lcdImage.color = c;
                    }
                    break;

                // --- BONUS PREPARE 青 SPRITE ---
                case GameState.BonusPrepareBlue:
                    if (bonusPrepareBlueSprite != null) lcdImage.sprite = bonusPrepareBlueSprite;

                    // ★青BONUS準備中はLCDを非表示（背景はPre動画側=blue1〜3が担当）
                    {
                        Color c = lcdImage.color;
                        c.a = 0f;
                        lcdImage.color = c;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Prepare states always return their seven. In a bonus only Bell or BlueSeven come out: red
    /// has 1 in 1024 for BlueSeven, blue has values 30 and 31 out of 32, which is 6.25%.
    /// </summary>
    Role LotteryRole()
    {
        if (currentState == GameState.BonusPrepareRed)
            return Role.RedSeven;
        if (currentState == GameState.BonusPrepareBlue)
            return Role.BlueSeven;
        if (currentState == GameState.Bonus)
        {
            if (currentBonusType == BonusType.Red)
                return (UnityEngine.Random.Range(0, 1024) == 1023) ? Role.BlueSeven : Role.Bell;
            else
                return (UnityEngine.Random.Range(0, 32) >= 30) ? Role.BlueSeven : Role.Bell;
        }

        // Range with int bounds excludes 1024, giving 0..1023. Values 0-127 give Bell and 1023
        // gives ThreeChance; the 711 values from 312 to 1022 give None, about 69.4%.
        int lot = UnityEngine.Random.Range(0, 1024);

        if (lot < 128) return Role.Bell;               // 12.5%
        if (lot < 192) return Role.Replay;             // 6.25%
        if (lot < 222) return Role.ChanceLeft;         // 2.93%
        if (lot < 252) return Role.ChanceMiddle;       // 2.93%
        if (lot < 282) return Role.ChanceRight;        // 2.93%
        if (lot < 292) return Role.ChanceLM;           // 0.98%
        if (lot < 302) return Role.ChanceMR;           // 0.98%
        if (lot < 312) return Role.ChanceLR;           // 0.98%
        if (lot == 1023) return Role.ThreeChance;      // 0.0977%

        return Role.None;
    }
    /// <summary>
    /// Arms the freeze for this game. It starts by clearing any reservation, so nothing carries
    /// over from the previous game. Because ReserveFreeze overwrites, later rules win. For example,
    /// on the last ST game with a planned hit, the ST end AfterStop3 freeze is replaced by the hit
    /// freeze at a random stop.
    /// </summary>
    private void ArmFreezesOnBet()
    {
        ClearFreezeReserve();
        // Reset every bet, so UpperResolve adds the common stock only for a notice drawn in this
        // same game.
        upperCommonStockThisGame = false;


        // ★3択次は他フリーズを予約しない（赤7準備確定の可視化のみアニメ付き）
        if (currentRole == Role.ThreeChance)
        {
            // ThreeChance takes a path of its own. After its reservation the method returns, so no
            // other rule can arm or overwrite a freeze.
            ReserveThreeChanceRedPrepare();
            // 3択はオン時に抽選フリーズ（エフェクトは無し）
            var ev = (freezeThreeChanceGlobal != null) ? freezeThreeChanceGlobal : freezeSTHitRandomStop;
            // Falls back to the ST hit event when no global ThreeChance event is set.
            ReserveFreeze(FreezeTiming.OnBet, ev);
            return;
        }
        // 例：PREの終盤（WAIT）
        if (IsPreState(currentState) && preGame == 1)
            ReserveFreezeIfEmpty(FreezeTiming.AfterStop3, freezePreLast);

        // 例：CZ最後
        if (currentState == GameState.CZ && czGame == 1)
            ReserveFreezeIfEmpty(FreezeTiming.AfterStop3, freezeCZLastAfterStop3);

        // Bonus終わり（226到達しそうなら終了演出）
        if (currentState == GameState.Bonus)
        {
            // Predicts the end with the same arithmetic as BonusResolve. 225 + 15 = 240 arms the
            // end freeze; a BlueSeven adds 0, so it never triggers it.
            int add = (currentRole == Role.BlueSeven) ? 0 : 15;
            if (bonusMedal + add >= 226)
                ReserveFreezeIfEmpty(FreezeTiming.AfterStop3, freezeBonusEndAfterStop3);
        }

        // stGame is 1 on the last ST game, because STResolve decrements it to 0 on this game.
        if (currentState == GameState.ST && stGame == 1)
            ReserveFreezeIfEmpty(FreezeTiming.AfterStop3, freezeSTEndAfterStop3);

        // ★BonusPrepare中は第3停止後にフリーズ
        if (currentState == GameState.BonusPrepareRed || currentState == GameState.BonusPrepareBlue)
            ReserveFreezeIfEmpty(FreezeTiming.AfterStop3, freezeBonusPrepareAfterStop3);

        //ST開始ゲームはベット時にフリーズ
        if (currentState == GameState.ST && stJustStarted)
        {
            // stJustStarted is set by StartST_Immediate and cleared here, so the ST start freeze
            // fires on the first bet only and overwrites any AfterStop3 freeze armed above.
            stJustStarted = false; // 1回だけ
            ReserveFreeze(FreezeTiming.OnBet, freezeSTStartOnBet);
            return;
        }

        //ST開始ゲームはベット時にフリーズ
        if (currentState == GameState.ST && stJustStarted)
        {
            stJustStarted = false;
            ReserveFreeze(FreezeTiming.OnBet, freezeSTStartOnBet);
            return;
        }

        // UPPERST開始ゲームはベット時にフリーズ（= 抽選結果を見せてから初めてフリーズ）
        if (currentState == GameState.UpperST && upperJustStarted)
        {
            upperJustStarted = false;
            ReserveFreeze(FreezeTiming.OnBet, freezeUpperSTStartOnBet);
            return;
        }

        //UpperCZ開始ゲームはベット時にフリーズ
        if (currentState == GameState.UpperCZ && czJustStarted)
        {
            czJustStarted = false;
            ReserveFreeze(FreezeTiming.OnBet, freezeUpperCZStartOnBet);
            return;
        }

        //CZ開始ゲームはベット時にフリーズ
        if (currentState == GameState.CZ && czJustStarted)
        {
            czJustStarted = false;
            ReserveFreeze(FreezeTiming.OnBet, freezeCZStartOnBet);
            return;
        }

        //CZ開始ゲームはベット時にフリーズ
        if (currentState == GameState.CZ && czJustStarted)
        {
            czJustStarted = false;
            ReserveFreeze(FreezeTiming.OnBet, freezeCZStartOnBet);
            return;
        }

        // BonusPrepare開始ゲームはベット時にフリーズ
        if (currentState == GameState.BonusPrepareRed || currentState == GameState.BonusPrepareBlue)
        {
            // Clearing the flag before reserving means that if the event is missing, the entry
            // freeze is still not retried on the next bet.
            if (bonusPrepareJustStarted)
            {
                bonusPrepareJustStarted = false;
                ReserveFreeze(FreezeTiming.OnBet, freezeEnterBonusPrepareOnBet);
                return;
            }
        }


        // Bonusが青7で終わりそうなら最左演出（これは既存ルールでOK）
        if (currentState == GameState.Bonus && currentRole == Role.BlueSeven)
            ReserveFreeze(FreezeTiming.Stop1, freezeBonusBlue7Stop1);



        // ★ST当たりのフリーズは第1〜第3停止からランダムに予約
        if (currentState == GameState.ST && stHitPlannedThisGame)
        {
            // Int Range(1, 4) gives 1, 2 or 3, each with a one-in-three chance.
            int stopNo = UnityEngine.Random.Range(1, 4); // 1,2,3
            if (stopNo == 1) ReserveFreeze(FreezeTiming.Stop1, freezeSTHitRandomStop);
            else if (stopNo == 2) ReserveFreeze(FreezeTiming.Stop2, freezeSTHitRandomStop);
            else ReserveFreeze(FreezeTiming.Stop3, freezeSTHitRandomStop);
        }

        //UpperST中のストック告知フリーズ
        if (currentState == GameState.UpperST)
        {
            bool isSingleChance = (currentRole == Role.ChanceLeft || currentRole == Role.ChanceMiddle || currentRole == Role.ChanceRight);
            bool isComplexChance = (currentRole == Role.ChanceLM || currentRole == Role.ChanceMR || currentRole == Role.ChanceLR);
            bool isThreeChance = (currentRole == Role.ThreeChance);

            // リール音なしの役のみ、通常告知（共通ストック）を追加
            bool isResultSoundRole = (currentRole == Role.None || currentRole == Role.Bell || currentRole == Role.Replay);

            // チャンス役は開始ゲーム以外でタイミング分布70/10/10/10の告知
            if ((isSingleChance || isComplexChance || isThreeChance) && upperGame != 10)
            {
                // upperGame starts at 10 and drops only in UpperResolve, so this skips the first
                // UpperST game. The chance and common roles do not overlap, so at most one of
                // these two notices is reserved.
                FreezeTiming timing = PickUpperNoticeTiming_Chance70101010();
                ReserveFreeze(timing, freezeUpperStockStop);

                upperNoticePlayedThisGame = true;

                // ★F周りで“子AudioSource停止”される前に鳴らす（＋AF後の保険）
                ForcePlayPreNoticeLampNow();

                Debug.Log("[PRE NOTICE EXTRA] UpperST freeze stock notice");
            }

            // 通常告知（共通ストック）も抽選
            if (isResultSoundRole && UnityEngine.Random.value < 0.50f)
            {
                // UpperResolve reads this flag to add one red stock. It is set on the 50% draw
                // even when ReserveFreeze ends up reserving nothing.
                upperCommonStockThisGame = true;

                FreezeTiming t = PickUpperNoticeTiming_CommonOnlyStops();
                ReserveFreeze(t, freezeUpperCommonStockStop3);

                ForcePlayPreNoticeLampNow();
                Debug.Log($"[UPPER ST COMMON NOTICE] timing={t}");
            }

        }


    }

    /// <summary>
    /// Each of the four timings has a 25% chance.
    /// </summary>
    private FreezeTiming PickUpperNoticeTiming25()
    {
        // ★4択すべて均等
        int r = UnityEngine.Random.Range(0, 4);
        switch (r)
        {
            case 0: return FreezeTiming.OnBet;
            case 1: return FreezeTiming.Stop1;
            case 2: return FreezeTiming.Stop2;
            default: return FreezeTiming.Stop3;
        }
    }
    // Chance系（単発/複合）：0-69OnBet / 70-79Stop1 / 80-89Stop2 / 90-99Stop3
    private FreezeTiming PickUpperNoticeTiming_Chance70101010()
    {
        int r = UnityEngine.Random.Range(0, 100);
        if (r < 70) return FreezeTiming.OnBet;
        if (r < 80) return FreezeTiming.Stop1;
        if (r < 90) return FreezeTiming.Stop2;
        return FreezeTiming.Stop3;
    }

    // 通常告知：Stop1/Stop2/Stop3Press/Stop3 を均等
    private FreezeTiming PickUpperNoticeTiming_CommonOnlyStops()
    {
        // The common notice uses Stop3Press in place of OnBet, so it never fires at bet.
        int r = UnityEngine.Random.Range(0, 4);
        if (r == 0) return FreezeTiming.Stop1;
        if (r == 1) return FreezeTiming.Stop2;
        if (r == 2) return FreezeTiming.Stop3Press;
        return FreezeTiming.Stop3;
    }

    // ★ST当たり抽選：役ごとの固定確率
    bool EvaluateSTHitFixed(Role currentRole)
    {
        // 3択は必ず当たり
        if (currentRole == Role.ThreeChance) return true;

        // 複合は必ず当たり
        if (currentRole == Role.ChanceLM ||
            currentRole == Role.ChanceMR ||
            currentRole == Role.ChanceLR)
            return true;

        // Bellは0.2
        if (currentRole == Role.Bell)
            return UnityEngine.Random.value < 0.20f;

        // Replayは0.15
        if (currentRole == Role.Replay)
            return UnityEngine.Random.value < 0.15f;

        // ★単発（L/M/R）は選択中キーの確率、取得できなければ0.8
        if (currentRole == Role.ChanceLeft ||
            currentRole == Role.ChanceMiddle ||
            currentRole == Role.ChanceRight)
        {
            float rate;

            // The parameter hides the currentRole field, so the role checked here is the one
            // passed in.
            GameSession gs = GameSession.Instance;
            if (gs != null)
            {
                rate = gs.GetSingleChanceHitRateForSelectedKey();
            }
            else
            {
                Debug.LogWarning("[EvaluateSTHitFixed] GameSession.Instance is NULL. Fallback rate used.");
                // With no session, single chances hit 80% of the time.
                rate = 0.80f;
            }

            // ★念のため：万一 80 みたいに％で返ってきても耐える
            if (rate > 1f) rate = rate * 0.01f;

            // A percentage such as 80 was first scaled to 0.8. Clamp01 then keeps the rate within
            // 0..1, so a negative rate never hits.
            rate = Mathf.Clamp01(rate);
            return UnityEngine.Random.value < rate;
        }

        // それ以外は未対応だが、仕様外なので基本falseでOK
        return false;
    }

    //--------
    void ReserveFreezeIfEmpty(FreezeTiming timing, FreezeEvent ev)
    {
        // Any pending timing blocks this, whichever rule armed it.
        if (pendingFreezeTiming != FreezeTiming.None) return; // ★既に予約が入っていれば入れない
        ReserveFreeze(timing, ev);
    }
    /// <summary>
    /// A null event, or one with seconds of 0 or less, leaves any existing reservation untouched.
    /// Otherwise every pending field is overwritten.
    /// </summary>
    void ReserveFreeze(FreezeTiming timing, FreezeEvent ev)
    {
        if (ev == null)
        {
            return;
        }

        // ★フリーズ秒=0（未設定）なら予約しない
        if (ev.seconds <= 0f)
        {
            return;
        }
        pendingFreezeTiming = timing;
        pendingFreezeSeconds = ev.seconds;
        // A negative effect delay is raised to 0.
        pendingFreezeDelay = Mathf.Max(0f, ev.effectDelay);

        // Effectをランダム選択
        pendingFreezeEffect = PickRandomFreezeEffect(ev.effects);

        // Kept until ClearFreezeReserve; StartFreezeNow does not clear it.
        currentFreezeEvent = ev;

        Debug.Log(
            $"[FREEZE ARM] timing={pendingFreezeTiming} " +
            $"sec={pendingFreezeSeconds:0.00} delay={pendingFreezeDelay:0.00} " +
            $"effect={(pendingFreezeEffect != null ? pendingFreezeEffect.name : "NULL")}"
        );
    }

    /// <summary>
    /// Returns null for a null or empty list. Otherwise it picks each entry with equal chance,
    /// since int Range excludes Count.
    /// </summary>
    EffectManager.EffectSet PickRandomFreezeEffect(List<EffectManager.EffectSet> list)
    {
        if (list == null || list.Count == 0)
            return null;

        int index = UnityEngine.Random.Range(0, list.Count);
        return list[index];
    }
    /// <summary>
    /// Delayed freeze sounds are cancelled before the checks, so they are cut even when no freeze
    /// starts. While input is locked it returns without clearing, so the reservation stays pending.
    /// </summary>
    void StartFreezeNow()
    {
        // ★フリーズ演出SEを中断
        if (sfx != null) sfx.CancelDelayed("freeze", true);

        Debug.Log($"[FREEZE FIRE] timing={pendingFreezeTiming} stopCount={stopCount} state={currentState}");

        // ★フリーズ中は入力ロック中なので予約してても発火させない
        if (inputLocked) return;

        // 1) ★フリーズ（秒数0）は何もしない
        if (pendingFreezeSeconds <= 0f)
        {
            return;
        }

        // 2) 実行用ローカル変数にコピー
        float seconds = pendingFreezeSeconds;
        float delay = pendingFreezeDelay;
        EffectManager.EffectSet effectSet = pendingFreezeEffect;

        // 3) pending をクリア（以降の予約を覆わない）
        _activeFreezeTiming = pendingFreezeTiming;
        pendingFreezeTiming = FreezeTiming.None;
        pendingFreezeSeconds = 0f;
        pendingFreezeDelay = 0f;
        pendingFreezeEffect = null;

        // 4) このフリーズだけ実行（currentFreezeEvent は触らない）
        StartCoroutine(
            FreezeCoroutine(
                seconds,
                delay,
                effectSet,
                false
            )
        );
    }
    // フリーズ中のSE一括キャンセル
    private void CancelFreezeSounds(bool stopAudio = true)
    {
        // 登録済みフリーズSEコルーチンを全停止
        for (int i = 0; i < _freezeSoundRoutines.Count; i++)
        {
            // Stops each stored freeze sound routine, skipping null entries, before the list is
            // emptied.
            if (_freezeSoundRoutines[i] != null)
                StopCoroutine(_freezeSoundRoutines[i]);
        }
        _freezeSoundRoutines.Clear();

        // これが大事：フリーズ終了直後の「遅延再生」を無効化する
        _freezeSoundToken++;

        // 必要なら再生中の音も止める（遅延再生対策で、こちらは true 推奨）
        if (stopAudio && effectManager != null && effectManager.sfxDelayedSource != null)
        {
            // The delayed sound source is stopped only when stopAudio is true, which is the
            // default.
            effectManager.sfxDelayedSource.Stop();
        }
    }

    //-----予約解除-------
    void ClearFreezeReserve()
    {
        // Unlike StartFreezeNow, this also drops currentFreezeEvent, so the next game starts with
        // no freeze armed.
        pendingFreezeTiming = FreezeTiming.None;
        pendingFreezeSeconds = 0f;
        pendingFreezeDelay = 0f;
        pendingFreezeEffect = null;

        currentFreezeEvent = null;
    }
}
