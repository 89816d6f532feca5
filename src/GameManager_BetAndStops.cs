/*
 * Runs one game of the slot machine from the bet through the three reel stops, and moves the game
 * between its normal, pre-notice, CZ, ST and bonus-prepare states. A bet request passes a cooldown
 * gate, then OnMaxBet_Execute resets the per-game flags and fixes the game key. It takes 3 medals,
 * draws the role, plans CZ points and ST hits, and arms freezes. It then either starts the spin or
 * hands off to an on-bet freeze coroutine. StopControl handles each reel stop and picks its stop
 * targets and sound; the third stop is resolved at once or when its key is released. The shared
 * fields (currentState, currentRole, czPoint, preGame, stopCount, reelStopped and the pending
 * freeze fields) carry data between these steps, and the jealous-point helpers decide whether a
 * finished PreCZ becomes an upper CZ.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using TMPro;

public partial class GameManager : MonoBehaviour
{
    /// <summary>
    /// A bet request during the cooldown is not dropped; it is only recorded in betQueued. A
    /// request made while input is locked or the reels are spinning is discarded outright.
    /// </summary>
    private void QueueMaxBet()
    {
        if (inputLocked) return;
        if (isSpinning) return;

        // Example: with betCooldownSeconds 0.5 and the last bet at 10.0, nextBetAllowedAt is 10.5,
        // so a press at 10.3 is queued instead of executed.
        if (Time.time < nextBetAllowedAt)
        {
            betQueued = true;
            Debug.Log($"[BET QUEUE] queued (cooldown) now={Time.time:0.000} allowAt={nextBetAllowedAt:0.000}");
            return;
        }
        OnMaxBet_Execute();
    }

    // 抽選
    private Role GetRoleForThisBet()
    {
        // With the debug override on, forceRole replaces the lottery. In one-shot mode the
        // override turns itself off here, so only this bet is forced and the next bet goes back to
        // LotteryRole.
        if (debugForceRole)
        {
            Role r = forceRole;
            Debug.Log($"[DEBUG FORCE ROLE] role={r}");
            if (debugForceRoleOneShot) debugForceRole = false;
            return r;
        }
        return LotteryRole();
    }

    /// <summary>
    /// Everything above the inputLocked/isSpinning guards runs even when the bet is then refused.
    /// This includes clearing the three-chance hold, the audio and effect flags and the
    /// bonus-prepare hold, and restoring the LCD or background video. Everything after the guards
    /// (cooldown, medal payment, role draw, spin) happens only for an accepted bet.
    /// </summary>
    private void OnMaxBet_Execute()
    {
        CancelVisualStopRescue();
        if (stateDimmer != null)
            stateDimmer.ClearThreeChanceDimHold();
        // These three-chance flags live for one game. They are cleared at every bet, so a freeze
        // visual or audio mute set in the previous game cannot leak into this one.
        threeChanceFreezeKeepVisualThisGame = false;
        muteNonFreezeAudioThisGame = false;
        threeChanceSuppressNormalEffectsThisGame = false;
        ResumeBgmForThreeChanceFreeze();
        ApplyJealousDebugOverrideIfEnabled();
        ClearBonusPrepareStop3Hold();

        // The setting LCD is hidden on the first bet after hideSettingLcdOnNextBet was armed, and
        // the flag is cleared, so the hide happens only once.
        if (hideSettingLcdOnNextBet)
        {
            hideSettingLcdOnNextBet = false;
            HideSettingLCD();
        }

        // LCD演出：動画状態（背景動画を表示）
        bool needBgResume =
            currentState == GameState.CZ || currentState == GameState.ST ||
            currentState == GameState.UpperCZ || currentState == GameState.UpperST ||
            currentState == GameState.Bonus ||
            (usePreBgVideo && IsPreState(currentState));

        // In video states the background RawImage is forced to full alpha and shown, and the
        // static LCD is hidden. The video states are CZ, ST, the upper states, Bonus, and the pre
        // states when usePreBgVideo is on. In every other state the LCD is re-enabled at full
        // alpha, but only if it has a sprite to show.
        if (needBgResume)
        {
            if (backgroundVideoRawImage != null)
            {
                Color vc = backgroundVideoRawImage.color;
                vc.a = 1f;
                backgroundVideoRawImage.color = vc;
                backgroundVideoRawImage.enabled = true;
            }
            if (lcdImage != null)
                lcdImage.enabled = false;
        }
        else
        {
            // 画像状態：LCDを有効に戻す
            if (lcdImage != null && lcdImage.sprite != null)
            {
                Color lc = lcdImage.color;
                lc.a = 1f;
                lcdImage.color = lc;
                lcdImage.enabled = true;
            }
        }

        // These guards come after the display restoration on purpose. Moving them to the top would
        // leave the LCD and background untouched when a bet is refused.
        if (inputLocked) return;
        if (isSpinning) return;

        // Listeners receive the state from before ApplyPendingTransitionIfAny runs. Every check
        // below this line uses currentState after the pending transition, so the two can differ
        // within one bet.
        OnMaxBetExecuted?.Invoke(currentState);
        ApplyPendingTransitionIfAny();

        // The cooldown starts from the accepted bet. It is set before the medal check, so even a
        // bet that ends in game over starts it.
        nextBetAllowedAt = Time.time + betCooldownSeconds;

        // Hiding the ST remaining count takes effect one bet after it is armed, and the arm flag
        // is consumed so this happens once.
        if (stRemainHideArmed)
        {
            stRemainHidden = true;
            stRemainHideArmed = false;
        }

        // ★ホールド中のランプを即時消灯
        if (frameLamp != null && frameLamp.IsHolding)
            frameLamp.HoldOff();

        PlaySE(seMaxBet, seVolMaxBet, 1f);
        // A "no medal change" request made for the next game becomes active for this game, and the
        // request is cleared. It therefore covers exactly one game.
        noMedalChangeThisGame = noMedalChangeNextGame;
        noMedalChangeNextGame = false;

        //ゲーム単位でランプON
        ApplyFrameLampForState(currentState);

        //演出リセット
        if (effectManager != null)
        {
            effectManager.StopEffect();
        }

        // In CZ the side lamp is reactivated if it was turned off, and it is repainted with the
        // tier stored in czSideTier.
        if (currentState == GameState.CZ && sideLamp != null)
        {
            if (!sideLamp.gameObject.activeSelf)
                sideLamp.gameObject.SetActive(true);

            ApplySideLampTier(czSideTier);
        }

        // ====== currentGameKey ======
        string key = (GameSession.Instance != null) ? GameSession.Instance.GetSelectedKeyString() : "A";
        if (string.IsNullOrEmpty(key)) key = "A";

        if (string.IsNullOrEmpty(_lastPlayerSelectedKey))
        {
            _lastPlayerSelectedKey = key;
            currentGameKey = key;
        }
        else if (IsKeyLockedNow())
        {
            if (key != currentGameKey)
            {
                RevertSelectedKeyToCurrentGameKey();
                key = currentGameKey;
            }
        }
        else
        {
            if (key != _lastPlayerSelectedKey)
            {
                _lastPlayerSelectedKey = key;
                currentGameKey = key;
            }
        }

        // The effect manager and sub LCD are given the final key, so they follow the reverted key
        // and not the player's rejected pick.
        if (effectManager != null)
        {
            effectManager.SetGameKey(currentGameKey);
        }
        ApplySubLcd();
        // The medals are taken and the UI is refreshed before the game-over check. A bet that
        // reaches 0 (for example 3 → 0) pays, then returns before any role is drawn, so the reels
        // never spin.
        AddMedal(-3);
        UpdateUI();

        // 3枚払うと「0枚以下」になるならゲームオーバー
        if (GameSession.Instance != null && GameSession.Instance.medals <= 0)
        {
            GameSession.Instance.CheckGameOverByMedals();
            return;
        }

        // The role is drawn exactly once per accepted bet. upperNoticePlayedThisGame is reset here
        // because StopControl sets it when it plays the UpperST freeze during this game.
        currentRole = GetRoleForThisBet();
        upperNoticePlayedThisGame = false;
        OnRoleFixedOnBet?.Invoke(currentRole, currentState);
        // A ThreeChance role forces the dim hold for this game. The hold is released at the start
        // of the next bet by ClearThreeChanceDimHold.
        if (currentRole == Role.ThreeChance && stateDimmer != null)
            stateDimmer.ForceThreeChanceDimHold();

        // 嫉妬の加算は“ベット時”に1回だけ
        UpdateJealousPointsPerGame();

        // preBgState is decided before ApplyLCDOnBet, so the LCD update on this bet already
        // reflects this game's background state.
        DecidePreBgStateOnBet_Fixed();
        ApplyLCDOnBet();

        czDeltaPlannedThisGame = 0;

        // projected CZPt は「内部遷移用」に計算
        czPointProjectedThisGame = czPoint;

        // czPoint is not changed here. Only the projection is computed, and it is passed to the
        // effect manager. A ThreeChance role lifts the projection to at least 15; any other role
        // adds the planned delta. Examples: czPoint 7 with delta 3 projects to 10; ThreeChance
        // with czPoint 4 projects to 15, and with czPoint 18 it projects to 18.
        if (currentState == GameState.CZ || currentState == GameState.UpperCZ)
        {
            czDeltaPlannedThisGame = CalcCzPointDeltaOnBet();

            if (currentRole == Role.ThreeChance)
                czPointProjectedThisGame = Mathf.Max(czPoint, 15);
            else
                czPointProjectedThisGame = czPoint + czDeltaPlannedThisGame;

            if (effectManager != null)
            {
                effectManager.SetCZPoint(czPointProjectedThisGame);
            }

            Debug.Log($"[CZ PLAN] role={currentRole} delta={czDeltaPlannedThisGame} pt={czPoint} -> projected={czPointProjectedThisGame}");
        }

        // ====== ベット時にCZ到達確定なら、ベット瞬間で点灯する ======
        bool extraNoticeFire = false;
        // The extra notice fires only when this bet carries plain CZ from below 9 points to 9 or
        // more. Example: czPoint 8 projecting to 9 fires it, while czPoint 9 projecting to 11 does
        // not. UpperCZ and ThreeChance are excluded.
        if (currentState == GameState.CZ && currentRole != Role.ThreeChance)
        {
            bool beforeLt9 = (czPoint < 9);
            bool projReach9Now = (czPointProjectedThisGame >= 9);
            if (beforeLt9 && projReach9Now)
            {
                extraNoticeFire = true;
                Debug.Log("[PRE NOTICE EXTRA] BET CZ will reach 9pt");
            }
        }

        // Bonus中の青七なら、Bet瞬間で点灯
        if (currentState == GameState.Bonus && currentRole == Role.BlueSeven)
        {
            extraNoticeFire = true;
            Debug.Log("[PRE NOTICE EXTRA] BET Bonus BlueSeven");
        }

        if (extraNoticeFire)
        {
            ForcePlayPreNoticeLampNow();
        }
        // ===================================================

        //ST時役抽選
        stHitPlannedThisGame = false;
        // The ST hit is decided at bet time and stored for the rest of the game. A ThreeChance
        // role never plans an ST hit. A planned hit lights the pre-notice lamp at this bet.
        if (currentState == GameState.ST)
        {
            if (currentRole == Role.ThreeChance)
            {
                stHitPlannedThisGame = false;
            }
            else
            {
                stHitPlannedThisGame = EvaluateSTHitFixed(currentRole);

                if (stHitPlannedThisGame)
                {
                    SendPreNoticeLamp(true); // 前兆ランプ点灯

                    FirePreNoticeBetNow();   // このベットで即点灯
                }
            }
        }

        // ====== 枠ランプ ======
        if (lightOverlay != null)
            lightOverlay.BeginGame(currentRole);

        // Freezes are armed only after the role and the plans are fixed, because the pending
        // freeze fields read below depend on them.
        ArmFreezesOnBet();  // ★このタイミングで凍結を確定
        _countedThisGame = false;

        // The log shows -1 as the medal count when there is no GameSession.
        int medalBeforeText = (GameSession.Instance != null) ? GameSession.Instance.medals : -1;
        Debug.Log($"[BET] state={currentState} role={currentRole} preGame={preGame} czGame={czGame} czPt={czPoint} stGame={stGame} upperGame={upperGame} medal={medalBeforeText} key={currentGameKey} bonusHitKey={bonusHitKey}");
        // For an on-bet freeze, the pending values are copied to locals and the pending fields are
        // cleared before the coroutine starts. This stops the stop-time checks in StopControl from
        // matching the same freeze again. The method returns without calling DoSpinStart.
        if (pendingFreezeTiming == FreezeTiming.OnBet)
        {
            float s = pendingFreezeSeconds;
            float d = pendingFreezeDelay;
            var eff = pendingFreezeEffect;

            _activeFreezeTiming = pendingFreezeTiming;

            pendingFreezeTiming = FreezeTiming.None;
            pendingFreezeSeconds = 0f;
            pendingFreezeDelay = 0f;
            pendingFreezeEffect = null;

            StartCoroutine(FreezeCoroutine(s, d, eff, true));
            return;
        }
        DoSpinStart();
    }


    /// <summary>
    /// Clears all reel-stop and third-stop tracking and plays the reel-start sound for the current
    /// state. It pushes the bonus remaining count and CZ points to the effect manager, chooses at
    /// most one bet effect, then spins the reels and opens stop input after a guard delay.
    /// </summary>
    void DoSpinStart()
    {
        CancelVisualStopRescue();

        SetAllReelBackgroundLit(true);

        //リール停止
        reelStopped[0] = false;
        reelStopped[1] = false;
        reelStopped[2] = false;
        stopCount = 0;

        // これ以降は「完全新規ゲーム」なので、前ゲームの取りこぼし状態は必ず捨てる
        waitingThirdReleaseResolve = false;
        thirdReleaseKey = KeyCode.None;
        thirdReleaseReelIndex = -1;
        currentStopInputKey = KeyCode.None;

        if (currentState == GameState.Bonus)
        {
            // During Bonus, the reel-start sound comes from the locked bonus key and variant skin.
            // The common sound is used when the skin or its clip is missing.
            var skinSE = GetBonusVariantSE(_lockedBonusKey, _lockedBonusVariant);
            if (skinSE != null && skinSE.reelStart != null)
                PlaySE(skinSE.reelStart, skinSE.vol, 1f);
            else
                PlaySE(seReelStart, seVolReelStart);
        }
        else if (currentState == GameState.ST && seReelStartST != null)
        {
            PlaySE(seReelStartST, seVolReelStart);
        }
        else
        {
            PlaySE(seReelStart, seVolReelStart);
        }

        reelStopped[0] = reelStopped[1] = reelStopped[2] = false;

        if (currentState == GameState.Bonus && effectManager != null)
        {
            // Example: bonusMedal 200 gives 26; bonusMedal 240 is clamped to 0 rather than going
            // negative.
            int remainAll = Mathf.Max(0, 226 - bonusMedal);
            effectManager.SetBonusRemainMedal(remainAll);
        }

        // The projected CZ point is sent again here, because this method can also run after an
        // on-bet freeze.
        if (currentState == GameState.CZ || currentState == GameState.UpperCZ)
        {
            if (effectManager != null)
            {
                effectManager.SetCZPoint(czPointProjectedThisGame);
            }
        }

        // ====== ベット演出 ======
        if (threeChanceFreezeKeepVisualThisGame)
        {
            Debug.Log("[THREE CHANCE GLOBAL] keep freeze visual: skip DoSpinStart bet effects");
        }
        else if (currentState == GameState.BonusPrepareRed || currentState == GameState.BonusPrepareBlue)
        {
            if (effectManager != null)
                effectManager.StopEffect();
        }
        else if (effectManager != null)
        {
            // remainGames is the counter for the current state: preGame, czGame, upperCzGame,
            // stGame or upperGame. States without a counter, such as Normal and Bonus, use 0.
            int remainGames =
                IsPreState(currentState) ? preGame :
                (currentState == GameState.CZ) ? czGame :
                (currentState == GameState.UpperCZ) ? upperCzGame :
                (currentState == GameState.ST) ? stGame :
                (currentState == GameState.UpperST) ? upperGame :
                0;

            // =========================
            // ① UpperCZ中
            // =========================
            if (currentState == GameState.UpperCZ)
            {
                // UpperCZ always plays a bet effect. It is Strong once the projected points reach
                // 9, and Weak below 9.
                EffectManager.EffectRank er =
                    (czPointProjectedThisGame >= 9) ? EffectManager.EffectRank.Strong : EffectManager.EffectRank.Weak;

                effectManager.PlayOnBet(currentRole, GameState.UpperCZ, remainGames, er);
            }

            // ① CZ中
            // =========================
            else if (currentState == GameState.CZ)
            {
                // プロジェクト（到達判定用）
                int proj = czPointProjectedThisGame;

                // CZ has fixed judgement games at 6, 2 and 1 remaining games. These compare the
                // projected points with 5, 9 and czFinalSuccessPt. Every other CZ game plays a
                // normal bet effect only half the time. Example: czGame 6 with projection 4 plays
                // PlayCZFixed5(false).
                int czFixed5Remain = 6;
                int czFixed9Remain = 2;
                int czFinalJudgeRemain = 1;

                if (remainGames == czFixed5Remain
                    || remainGames == czFixed9Remain
                    || remainGames == czFinalJudgeRemain
                    || Random.value < 0.5f)
                {
                    if (remainGames == czFixed5Remain)
                    {
                        bool ok5 = (proj >= 5);
                        effectManager.PlayCZFixed5(ok5);
                    }
                    else if (remainGames == czFixed9Remain)
                    {
                        bool ok9 = (proj >= 9);
                        effectManager.PlayCZFixed9(ok9);
                    }
                    else if (remainGames == czFinalJudgeRemain)
                    {
                        bool ok = (proj >= czFinalSuccessPt);
                        // This flag is written only in the final-judge game, so it keeps the final
                        // verdict after this call.
                        czFinalTrueSelectedThisGame = ok;
                        effectManager.PlayCZFinalJudge(ok);
                    }
                    else
                    {
                        EffectManager.EffectRank er =
                            (proj >= 9) ? EffectManager.EffectRank.Strong : EffectManager.EffectRank.Weak;

                        effectManager.PlayOnBet(currentRole, GameState.CZ, remainGames, er);
                    }
                }
            }
            // その他の状態
            else
            {
                bool playBetEffect = true;

                // ② UPPER ST中は保障演出を除外して安定
                if (currentState == GameState.UpperST && upperNoticePlayedThisGame)
                    playBetEffect = false;

                // Pre states override the defaults. In the last 3 games an effect always plays.
                // True pre states (PreBonus, PreCZ, PreST) play an effect 70% of the time. Any
                // other pre state plays one for chance-like roles, or otherwise 70% of the time.
                if (IsPreState(currentState))
                {
                    bool isTruePre = (currentState == GameState.PreBonus || currentState == GameState.PreCZ || currentState == GameState.PreST);
                    bool isChanceLike = (IsSingleChance() || IsComplexChance() || currentRole == Role.ThreeChance);

                    if (remainGames <= 3)
                    {
                        playBetEffect = true;
                    }
                    else if (isTruePre)
                    {
                        playBetEffect = (Random.value < 0.70f);
                    }
                    else
                    {
                        playBetEffect = isChanceLike || (Random.value < 0.70f);
                    }
                }

                if (currentState == GameState.Normal)
                {
                    // In Normal, None, Bell and Replay suppress the bet effect 80% of the time.
                    // Inside a suppressed game there is a 5% chance of a jealousy line for a
                    // random eligible key. That is about 4% of those weak-role games when an
                    // eligible key exists.
                    if ((currentRole == Role.None || currentRole == Role.Bell || currentRole == Role.Replay) && Random.value < 0.80f)
                    {
                        playBetEffect = false;

                        if (HasAnyJealousEligible(out var eligible) && eligible.Count > 0 && Random.value < 0.05f)
                        {
                            string jk = eligible[Random.Range(0, eligible.Count)];
                            int jpt = GetJealousPt(jk);
                            effectManager.PlayJealousyLine(jk, jpt);
                        }
                    }
                }

                if (playBetEffect)
                {
                    // The rank for every other bet effect comes from DecideEffectRank, using the
                    // role and the state.
                    EffectManager.EffectRank er = DecideEffectRank(currentRole, currentState);
                    effectManager.PlayOnBet(currentRole, currentState, remainGames, er);
                }
            }
        }

        //リール始動
        SetStopButtonState_SpinStart();
        // The stop tracking is reset again right before the reels spin. Anything changed in it
        // during the effect calls above is cleared before stop input is accepted.
        reelStopped[0] = false;
        reelStopped[1] = false;
        reelStopped[2] = false;
        stopCount = 0;
        waitingThirdReleaseResolve = false;
        thirdReleaseKey = KeyCode.None;
        thirdReleaseReelIndex = -1;
        currentStopInputKey = KeyCode.None;
        if (reel1 != null) reel1.Spin();
        if (reel2 != null) reel2.Spin();
        if (reel3 != null) reel3.Spin();

        // Setting isSpinning blocks new bets and opens StopControl. Stop presses are still ignored
        // until stopInputAllowedAt; for example, a guard of 0.2 ignores stops for 0.2 s after the
        // spin starts.
        isSpinning = true;
        stopInputAllowedAt = Time.time + stopInputGuardAfterSpin;
        TryTriggerSTReelLockStep();
    }

    // =========================================================
    // preBgState を「ベット時に1ゲームにつき固定」で回す
    // =========================================================
    void DecidePreBgStateOnBet_Fixed()
    {
        // Runs once per bet, so the background state holds for the whole game. In Normal, a double
        // chance (ChanceLM/MR/LR) sets 2, and nothing else changes it there. In PreBonus and
        // PreST, a state below 3 is raised to 3 with a 1/15 chance, because Range(0, 15) returns
        // 0–14. This check runs before the state-1 check, so a raise to 3 is never overwritten.
        // From state 1, a double chance gives 2, or else a 1/15 chance gives 2. All other states
        // leave preBgState unchanged.
        bool chanceLike = (currentRole == Role.ChanceLM || currentRole == Role.ChanceMR || currentRole == Role.ChanceLR);

        // Normal
        // （ダブルチャンスなら 2 固定）
        if (currentState == GameState.Normal)
        {
            if (chanceLike)
            {
                preBgState = 2;
            }
            return;
        }

        // 前兆中：PreBonus/PreST は 1/15 で 3
        // 1 のときはダブルチャンスか 1/15 で 2
        if (IsPreState(currentState))
        {
            if ((currentState == GameState.PreBonus || currentState == GameState.PreST) && preBgState < 3 && UnityEngine.Random.Range(0, 15) == 0)
            {
                preBgState = 3;
            }

            if (preBgState == 1)
            {
                if (chanceLike)
                {
                    preBgState = 2;
                    return;
                }

                if (UnityEngine.Random.Range(0, 15) == 0)
                    preBgState = 2;
            }
        }
    }

    // ==============================
    // STOPボタン からも止められるようにする関数（ボタンOnClickに紐付け）
    // ==============================
    public void StopReel1() { StopControl(reel1, 0); }
    /// <summary>
    /// Button entry points map the reels to indexes 0–2. This is the same index StopControl uses
    /// for reelStopped.
    /// </summary>
    public void StopReel2() { StopControl(reel2, 1); }
    public void StopReel3() { StopControl(reel3, 2); }

    // 停止ボタン押下時
    private void StopControl(ReelController reel, int index)
    {
        // The upper-stock rainbow is cleared before any guard, so even an ignored press clears it.
        // The guards then reject a press while input is locked, while not spinning, during the
        // start guard, for a missing reel, for a reel already stopped, or while reverse-stop input
        // is blocked.
        ClearUpperStockRainbow();

        if (inputLocked) return;
        if (!isSpinning) return;
        if (Time.time < stopInputAllowedAt) return;
        if (reel == null) return;
        if (reelStopped[index]) return;
        if (reel.IsReverseStopInputBlocked) return;

        if (currentState == GameState.Bonus)
        {
            // The bonus stop event numbers the reels from 1 to 3, not from 0 to 2.
            OnBonusStopRequested?.Invoke(index + 1); // 1,2,3
        }


        int[] stopIndexes = GetStopIndexes(currentRole, index);

        if (stopIndexes != null && stopIndexes.Length > 0)
        {
            // Seven roles may slip up to 19 to reach a target, and every other role is limited to
            // 6. The limit is set before StopAtNearest so it applies to this stop. When there are
            // no target indexes, the reel stops where it is with Stop().
            bool allowLongSlip =
                (currentRole == Role.RedSeven ||
                 currentRole == Role.BlueSeven ||
                 (currentState == GameState.Bonus && currentRole == Role.BlueSeven));

            reel.SetNextMaxSlip(allowLongSlip ? 19 : 6);

            Debug.Log($"[STOP] reel={reel.gameObject.name} role={currentRole} allowLongSlip={allowLongSlip}");
            reel.StopAtNearest(stopIndexes);
        }
        else
        {
            reel.Stop();
        }

        // The reel is marked stopped and counted before the sound and freeze handling. A second
        // press on the same reel then returns at the reelStopped guard, and stopCount counts each
        // reel only once.
        reelStopped[index] = true;
        stopCount++;
        bool isThirdStop = stopCount >= 3;

        SetStopButtonState_AddRed(index);

        // The third stop plays its sound, starts a Stop3Press freeze, and then resolves. It
        // resolves at once for the special bonus press-only timing, for a stop with no input key
        // recorded, and in autoplay. Otherwise it waits for the key to be released through
        // waitingThirdReleaseResolve. The early return skips the overlay, effect, UpperST and
        // Stop1/Stop2 freeze handling below.
        if (isThirdStop)
        {
            PlayThirdStopSEOnly();

            if (pendingFreezeTiming == FreezeTiming.Stop3Press)
                StartFreezeNow();

            // The input key is copied before currentStopInputKey is cleared. Swapping these steps
            // would always store None and force an immediate resolve.
            thirdReleaseKey = currentStopInputKey;
            thirdReleaseReelIndex = index;

            bool resolveOnPressOnlyThirdStop =
                ShouldResolveThirdStopOnPressOnlySpecialBonusTiming();

            currentStopInputKey = KeyCode.None;

            if (resolveOnPressOnlyThirdStop)
            {
                waitingThirdReleaseResolve = false;
                ResolveThirdStopOnRelease(thirdReleaseReelIndex);

                thirdReleaseKey = KeyCode.None;
                thirdReleaseReelIndex = -1;
            }
            else
            {
                waitingThirdReleaseResolve = true;

                if (thirdReleaseKey == KeyCode.None || autoPlay)
                {
                    waitingThirdReleaseResolve = false;
                    ResolveThirdStopOnRelease(thirdReleaseReelIndex);

                    thirdReleaseKey = KeyCode.None;
                    thirdReleaseReelIndex = -1;
                }
            }
            return;
        }
        else
        {
            // The first and second stops play sounds for the current state. Bonus uses the skin
            // clips at the skin volume clamped to 0–1, and falls back to the common clips at
            // seVolStop. ST and bonus prepare use their own clips and fall back to the common ones
            // when those are null.
            currentStopInputKey = KeyCode.None;
            if (currentState == GameState.Bonus)
            {
                var skinSE = GetBonusVariantSE(_lockedBonusKey, _lockedBonusVariant);

                AudioClip stopClip = null;
                float stopVol = seVolStop;

                if (skinSE != null)
                {
                    stopVol = Mathf.Clamp01(skinSE.vol);

                    if (stopCount == 1)
                        stopClip = skinSE.stop1;
                    else if (stopCount == 2)
                        stopClip = skinSE.stop2;
                }

                if (stopClip != null)
                {
                    PlaySE(stopClip, stopVol);
                }
                else
                {
                    if (stopCount == 1)
                        PlaySE(seStop1, seVolStop);
                    else if (stopCount == 2)
                        PlaySE(seStop2, seVolStop);
                }
            }
            else if (currentState == GameState.ST)
            {
                if (stopCount == 1)
                {
                    if (seStop1ST != null)
                        PlaySE(seStop1ST, seVolStop);
                    else
                        PlaySE(seStop1, seVolStop);  // ← ST専用が無い時は共通にフォールバック
                }
                else if (stopCount == 2)
                {
                    if (seStop2ST != null)
                        PlaySE(seStop2ST, seVolStop);
                    else
                        PlaySE(seStop2, seVolStop);
                }
            }
            else if (currentState == GameState.BonusPrepareRed || currentState == GameState.BonusPrepareBlue)
            {
                if (stopCount == 1)
                {
                    if (seStop1BonusPrepare != null)
                        PlaySE(seStop1BonusPrepare, seVolStop);
                    else
                        PlaySE(seStop1, seVolStop);
                }
                else if (stopCount == 2)
                {
                    if (seStop2BonusPrepare != null)
                        PlaySE(seStop2BonusPrepare, seVolStop);
                    else
                        PlaySE(seStop2, seVolStop);
                }
            }
            else
            {
                if (stopCount == 1) PlaySE(seStop1, seVolStop);
                else if (stopCount == 2) PlaySE(seStop2, seVolStop);
            }
        }

        // =========================
        // UpperST の 凍結演出
        // 条件：UpperST中・残り10G・stopCount==1・対象チャンス役
        //        → 凍結演出を即再生＆予約クリア
        // =========================
        bool isChanceRole =
            (currentRole == Role.ChanceLeft || currentRole == Role.ChanceMiddle || currentRole == Role.ChanceRight ||
             currentRole == Role.ChanceLM || currentRole == Role.ChanceMR || currentRole == Role.ChanceLR ||
             currentRole == Role.ThreeChance);

        bool trigger =
            (currentState == GameState.UpperST
             && upperGame == 10
             && stopCount == 1           // ★第1停止時に開始
             && isChanceRole);

        if (trigger && effectManager != null)
        {
            EffectManager.EffectSet pickedEffect = null;

            // 凍結演出から1つ選ぶ
            if (freezeUpperStockStop != null && freezeUpperStockStop.effects != null && freezeUpperStockStop.effects.Count > 0)
                pickedEffect = PickRandomFreezeEffect(freezeUpperStockStop.effects);

            // 選ばれたら即再生
            if (pickedEffect != null)
                effectManager.PlayImmediate(pickedEffect);

            ClearFreezeReserve();
            upperNoticePlayedThisGame = true;
        }

        // The overlay hears only about stops 1 and 2 here, because the third stop returned
        // earlier.
        if (lightOverlay != null)
        {
            if (stopCount == 1) lightOverlay.NotifyTiming(ReelLightOverlay.ApplyTiming.Stop1);
            else if (stopCount == 2) lightOverlay.NotifyTiming(ReelLightOverlay.ApplyTiming.Stop2);
        }


        // While a three-chance freeze visual is kept, the effect manager is not told about reel
        // stops, so the frozen visual is not interrupted.
        if (effectManager != null && !threeChanceFreezeKeepVisualThisGame)
            effectManager.OnReelStop(index, stopCount);

        // ★停止タイミングの凍結
        if (pendingFreezeTiming == FreezeTiming.Stop1 && stopCount == 1)
        {
            StartFreezeNow();
            return;
        }
        if (pendingFreezeTiming == FreezeTiming.Stop2 && stopCount == 2)
        {
            StartFreezeNow();
            return;
        }
    }

    /// <summary>
    /// 押すだけ成立時も、3リール目停止SEは必ず鳴らす
    /// </summary>
    void PlayThirdStopSEOnly()
    {
        // The clip is chosen in priority order: Bonus skin clip, ST clip, bonus-prepare clip, then
        // the common seStop3. In ST without its own clip, the method falls through to the common
        // clip at the end.
        if (currentState == GameState.Bonus)
        {
            var skinSE = GetBonusVariantSE(_lockedBonusKey, _lockedBonusVariant);
            if (skinSE != null && skinSE.stop3 != null)
            {
                PlaySE(skinSE.stop3, Mathf.Clamp01(skinSE.vol));
            }
            else
            {
                PlaySE(seStop3, seVolStop);
            }
            return;
        }
        if (currentState == GameState.ST && seStop3ST != null)
        {
            PlaySE(seStop3ST, seVolStop);
            return;
        }
        if (currentState == GameState.BonusPrepareRed || currentState == GameState.BonusPrepareBlue)
        {
            if (seStop3BonusPrepare != null)
                PlaySE(seStop3BonusPrepare, seVolStop);
            else
                PlaySE(seStop3, seVolStop);
            return;
        }
        PlaySE(seStop3, seVolStop);
    }

    /// <summary>
    /// The direct bonus draw comes first. With denom 100, Range(0, 100) == 0 hits 1 time in 100,
    /// and a denom of 0 or less disables it. For a single chance, r &lt; 0.075 (7.5%) starts a true
    /// pre-notice and 0.075 ≤ r &lt; 0.09 (1.5%) starts a fake one. A complex chance always starts
    /// one of the two, 40% true and 60% fake. Other roles leave the state unchanged.
    /// </summary>
    void NormalResolve()
    {
        int denom = GetDirectBonusDenom();
        if (denom > 0 && Random.Range(0, denom) == 0)
        {
            currentState = GameState.PreBonus;
            preGame = 24;
            Debug.Log($"★★ 直撃 → PreBonus(24G) denom=1/{denom} ★★");
            return;
        }

        if (IsSingleChance())
        {
            float r = Random.value;

            if (r < 0.075f)
            {
                // GetSTRatio is the probability that a true pre-notice leads to ST rather than CZ.
                if (Random.value < GetSTRatio())
                    currentState = GameState.PreST;
                else
                    currentState = GameState.PreCZ;

                // A true pre-notice gets its length from PickTruePreGames and lights the
                // pre-notice lamp on this very bet. A fake one runs 8 games 70% of the time, and
                // 16 otherwise.
                preGame = PickTruePreGames();
                SendPreNoticeLamp(true);
                FirePreNoticeBetNow();

                Debug.Log("単チャンス → 本前兆開始");
                return;
            }
            else if (r < 0.09f)
            {
                currentState = GameState.PreFake;
                preGame = (Random.value < 0.7f) ? 8 : 16;

                Debug.Log("単チャンス → フェイク前兆");
                return;
            }
            else
            {
                Debug.Log("単チャンス → 何もなし");
                return;
            }
        }

        if (IsComplexChance())
        {
            if (Random.value < 0.40f)
            {
                if (Random.value < GetSTRatio())
                    currentState = GameState.PreST;
                else
                    currentState = GameState.PreCZ;

                preGame = PickTruePreGames();
                SendPreNoticeLamp(true);
                FirePreNoticeBetNow();

                Debug.Log("複合チャンス → 本前兆開始");
                return;
            }
            else
            {
                currentState = GameState.PreFake;
                preGame = (Random.value < 0.7f) ? 8 : 16;

                Debug.Log("複合チャンス → フェイク前兆");
                return;
            }
        }
    }


    // =========================================================
    // PreResolve（前兆の消化と書き換え）
    // =========================================================
    void PreResolve()
    {
        // フェイク → 本前兆 書き換え
        if (currentState == GameState.PreFake && preGame > 1)
        {
            // 三連チャンスは 100% ボーナスへ書き換え（赤七待機）
            if (currentRole == Role.ThreeChance)
            {
                // A fake pre-notice can be rewritten only while more than 1 game remains, so the
                // last fake game simply ends. ThreeChance sets the bonus key and enters
                // BonusPrepareRed at once, and returns before the countdown. Single chances are
                // rewritten to a true pre-notice 7.5% of the time and complex chances 40% of the
                // time; the remaining games are kept.
                bonusHitKey = currentGameKey;
                LastBonusFromUpperCZ = false;
                currentState = GameState.BonusPrepareRed;

                bonusPrepareJustStarted = true;
                preGame = 0; // ★Bonus保障中は preGame を使わない（0で終端）

                Debug.Log("★★ フェイク中：3連 → 100%書き換え（赤七待機） ★★");
                return;
            }
            else if (IsSingleChance())
            {
                if (Random.value < 0.075f)
                    RewriteFakeToTruePre();
            }
            else if (IsComplexChance() && Random.value < 0.40f)
            {
                RewriteFakeToTruePre();
            }
        }

        // The countdown runs after any rewrite, so a rewritten pre-notice keeps counting from the
        // same remaining games. Example: a PreFake with 5 games left rewritten to PreST drops to
        // 4. A fake ends in Normal with the background reset to 1. True pre-notices queue their
        // transition instead of switching state now.
        preGame--;
        if (preGame > 0)
            return;

        if (currentState == GameState.PreFake)
        {
            currentState = GameState.Normal;

            // 背景状態をリセット
            preBgState = 1;

            return; // preGameはここで終了（負数にしない）
        }

        if (currentState == GameState.PreBonus)
        {
            // The bonus key is fixed now, from the current game. The switch to BonusPrepareRed and
            // the frame lamp update wait until the queued transition runs.
            bonusHitKey = currentGameKey;

            QueueTransition(() =>
            {
                LastBonusFromUpperCZ = false;
                currentState = GameState.BonusPrepareRed;

                // ★Bonusに入る代わりに「赤七を狙う」状態へ（完全停止直後に開始）
                bonusPrepareJustStarted = true;

                // ★Bonusに入っても preGame は触らない（0で終端）
                ApplyFrameLampForState(currentState);
            });
            return;
        }

        if (currentState == GameState.PreCZ)
        {
            // The upper-versus-normal CZ choice happens when the queued transition runs, so it
            // uses the jealous points as they stand then, not as they stand now.
            QueueTransition(() =>
            {
                TryStartUpperCzOrNormalCz();
            });
            return;
        }

        if (currentState == GameState.PreST)
        {
            QueueTransition(() =>
            {
                StartST_Immediate();
            });
            return;
        }
    }
    /// <summary>
    /// Only the target state changes, chosen by the ST ratio. preGame is left as it is, which is
    /// why the log reports the remaining games as the new count.
    /// </summary>
    void RewriteFakeToTruePre()
    {
        if (Random.value < GetSTRatio())
            currentState = GameState.PreST;
        else
            currentState = GameState.PreCZ;

        SendPreNoticeLamp(true);
        FirePreNoticeBetNow();

        Debug.Log("★★ フェイク→本前兆書き換え ★★ 次=" + currentState + " / 新規G=" + preGame);
    }

    // =========================================================
    // 嫉妬判定（key / CZPt）
    // =========================================================
    private bool IsJealousTargetKey(string key)
    {
        // Each of these wrappers returns false or 0, or does nothing, when there is no
        // GameSession.
        if (GameSession.Instance == null) return false;
        return GameSession.Instance.IsJealousEnabledForKey(key);
    }

    private int GetJealousPt(string key)
    {
        if (GameSession.Instance == null) return 0;
        return GameSession.Instance.GetJealousPt(key);
    }

    private void SetJealousPt(string key, int v)
    {
        if (GameSession.Instance == null) return;
        GameSession.Instance.SetJealousPt(key, v);
    }

    private void AddJealousPt(string key, int add)
    {
        if (GameSession.Instance == null) return;
        GameSession.Instance.AddJealousPt(key, add);
    }

    // 「いま遊んでる台」以外で、嫉妬ONのキーを返す（A/B/Cの3択）
    private List<string> BuildJealousEligibleKeys()
    {
        // Only the fixed keys A, B and C are considered, and the key being played is excluded.
        // Example: playing "B" with A and C enabled gives ["A", "C"].
        var list = new List<string>(3);
        if (currentGameKey != "A" && IsJealousTargetKey("A")) list.Add("A");
        if (currentGameKey != "B" && IsJealousTargetKey("B")) list.Add("B");
        if (currentGameKey != "C" && IsJealousTargetKey("C")) list.Add("C");
        return list;
    }

    // 「いま遊んでる台」以外で、嫉妬ONのキーがあるか
    private bool HasAnyJealousEligible(out List<string> eligible)
    {
        // The out list is always assigned, even when it is empty, so callers can use it after a
        // false result.
        eligible = BuildJealousEligibleKeys();
        return eligible != null && eligible.Count > 0;
    }

    // =========================================================
    // ベット時に嫉妬ゲージを +1（ゲーム毎）
    // =========================================================
    private void UpdateJealousPointsPerGame()
    {
        // ★対象（現在遊んでいる台以外の嫉妬ON台）が無ければスキップ
        if (!HasAnyJealousEligible(out var eligible))
            return;

        // Each eligible key gains 1 point per bet and stops at JEALOUS_MAX. Example: with a max of
        // 10, a key at 9 goes to 10 and then stays at 10.
        for (int i = 0; i < eligible.Count; i++)
        {
            if (GetJealousPt(eligible[i]) < JEALOUS_MAX)
                AddJealousPt(eligible[i], 1);
        }
    }

    /// <summary>
    /// Only keys that have reached JEALOUS_MAX qualify, and the highest of them wins. Ties go to
    /// the earlier key in A, B, C order because the comparison is strictly greater. Example: with a
    /// max of 10, A=10 and C=12 picks C, and A=10 and C=9 picks A.
    /// </summary>
    private bool TryPickMaxJealousKey_NotSelected(string czKey, out string jealousKey)
    {
        jealousKey = null;

        // ★対象が 1つも無いならスキップ
        if (!HasAnyJealousEligible(out var eligible))
            return false;

        int maxPt = -1;
        string maxKey = null;

        for (int i = 0; i < eligible.Count; i++)
        {
            string k = eligible[i];
            if (k == czKey) continue;

            int pt = GetJealousPt(k);
            if (pt >= JEALOUS_MAX && pt > maxPt)
            {
                maxPt = pt;
                maxKey = k;
            }
        }

        if (maxKey == null) return false;

        jealousKey = maxKey;
        return true;
    }

    /// <summary>
    /// A full jealous gauge on another key turns this CZ into an upper CZ for that key. Otherwise a
    /// normal CZ starts for the current key.
    /// </summary>
    private void TryStartUpperCzOrNormalCz()
    {
        string czKey = currentGameKey;

        if (TryPickMaxJealousKey_NotSelected(czKey, out var jk))
        {
            StartUpperCZ_Immediate(jk);
            return;
        }
        StartCZ_Immediate();
    }

    /// <summary>
    /// A normal CZ starts with 10 games and 0 points, and the pre-notice lamp is turned off.
    /// czJustStarted is set, the side lamp is reset to tier 0 in white, and the frame lamp and sub
    /// LCD are refreshed. The 0 points are also pushed to the effect manager so its display starts
    /// from zero.
    /// </summary>
    void StartCZ_Immediate()
    {
        SendPreNoticeLamp(false);
        currentState = GameState.CZ;
        czGame = 10;
        czPoint = 0;
        czJustStarted = true;

        if (effectManager != null)
        {
            effectManager.SetCZPoint(czPoint);
        }

        Debug.Log("CZ開始");

        // CZ開始時に初期化
        czSideTier = 0;

        // サイドランプの初期点灯（白）
        if (sideLamp != null)
            sideLamp.SetColor(sideWhite, -1f);

        ApplyFrameLampForState(currentState);
        ApplySubLcd();
    }

}
