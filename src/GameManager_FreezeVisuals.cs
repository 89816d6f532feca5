/*
 * Runs a reel freeze: it locks input, picks the lamp, overlay, negative/positive and rainbow
 * visuals by comparing currentFreezeEvent with known freeze events, plays the effect and the
 * freeze sounds, waits out the lock and then undoes each visual it applied. The flags are computed
 * once at the start, so the restore after the wait matches what was applied, and
 * currentFreezeEvent is cleared last. The rainbow tint runs as its own coroutine held in
 * _upperStockRainbowCo, and it steps an Image's colour at the effect's frame speed. Freeze sounds
 * play a common list and then the entries whose key matches GetFreezeSoundKey.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public partial class GameManager
{
    /// <summary>
    /// currentFreezeEvent must be set before this starts, because every branch below reads it.
    /// </summary>
    IEnumerator FreezeCoroutine(float seconds, float effectDelay, EffectManager.EffectSet freezeEffect, bool autoContinueSpin)
    {
        inputLocked = true;

        // Both stock-stop events take the same path: an ST lamp rainbow flash, an immediate lamp
        // blackout and an immediate negative/positive. This is the same event pair that
        // shouldRainbowFreezeVisual tests.
        bool isStockStopFreezeVisual =
            (currentFreezeEvent == freezeUpperStockStop || currentFreezeEvent == freezeUpperCommonStockStop3);

        // freezeSTHitRandomStop gets the global blackout only when the role is ThreeChance. With
        // any other role it still gets the sub-LCD blackout and the delayed lamp-off.
        bool isThreeChanceGlobalFreeze =
            (currentRole == Role.ThreeChance) &&
            ((currentFreezeEvent == freezeThreeChanceGlobal) || (currentFreezeEvent == freezeSTHitRandomStop));

        bool isCommonUpperRainbowFreeze =
            (currentFreezeEvent == freezeUpperCommonStockStop3);

        bool isUpperChanceRainbowFreeze =
            (currentFreezeEvent == freezeUpperStockStop);

        bool shouldRainbowFreezeVisual =
            isCommonUpperRainbowFreeze || isUpperChanceRainbowFreeze;

        // Used only when shouldRainbowFreezeVisual is true. For any other event Chance is selected
        // but never read.
        UpperStockRainbowKind rainbowKind =
            isCommonUpperRainbowFreeze
            ? UpperStockRainbowKind.Common
            : UpperStockRainbowKind.Chance;

        if (isStockStopFreezeVisual) SendSTLampRainbowFlash();

        if (isThreeChanceGlobalFreeze && lightOverlay != null)
            lightOverlay.SetForceBlackout(true);

        bool shouldLampOff =
            (currentFreezeEvent == freezeSTHitRandomStop) ||
            (currentFreezeEvent == freezeBonusBlue7Stop1) ||
            isStockStopFreezeVisual;

        bool needsDelayedNegativePositive =
            (currentFreezeEvent == freezeBonusBlue7Stop1) ||
            isStockStopFreezeVisual;

        // Forced off first so each freeze starts from the same state. A Blue7 stop1 turns it on
        // after 3 s through _negaPosCoroutine, and the teardown stops that coroutine if it is
        // still pending when the lock ends.
        SetNegativePositive(false);
        if (needsDelayedNegativePositive)
        {
            if (isStockStopFreezeVisual)
            {

                SetNegativePositive(true);
            }
            else
            {

                _negaPosCoroutine = StartCoroutine(DelayedNegativePositive(3f));
            }
        }

        if (currentFreezeEvent == freezeSTHitRandomStop && subLcd != null)
            subLcd.PlayBlackoutDelay(3f, seconds);

        if (isThreeChanceGlobalFreeze)
            StartCoroutine(ReelBacklightOffForFreeze(0f, seconds));

        // Stock stops darken the frame lamp and clear the overlay layers at once. STHitRandomStop
        // and Blue7 stop1 go dark 3 s into the freeze.
        if (shouldLampOff)
        {

            if (isStockStopFreezeVisual)
            {

                if (frameLamp != null) frameLamp.BlackoutNow(1f);
                if (lightOverlay != null) lightOverlay.ClearEffectLayers();
            }
            else
            {

                StartCoroutine(LampOffAfterSeconds(3f));
            }
        }

        if (sfx != null) sfx.CancelDelayed("freeze", true);

        Debug.Log($"[FREEZE] start lock={seconds:0.00}s delay={effectDelay:0.00}s");

        bool freezeMaskApplied = false;
        // With maskApplyToAll the cell list stays empty. Otherwise it uses maskCells, or an empty
        // list if that is null. A duration of 9999 keeps the mask up for the whole freeze, and the
        // teardown removes it only when freezeMaskApplied is set. Alpha is clamped, so 1.4 becomes
        // 1.
        if (currentFreezeEvent != null && currentFreezeEvent.showMaskDuringFreeze && lightOverlay != null)
        {
            var maskLayer = new ReelLightOverlay.LayerSettings
            {
                applyToAll = currentFreezeEvent.maskApplyToAll,
                targetCells = currentFreezeEvent.maskApplyToAll
                    ? new List<int>()
                    : (currentFreezeEvent.maskCells ?? new List<int>()),
                delay = 0f,
                duration = 9999f,
                color = Color.white,
                alpha = Mathf.Clamp01(currentFreezeEvent.maskAlpha),
                blink = false
            };

            lightOverlay.SetTempShowEffectLayersThisGame(true);
            lightOverlay.AddEffectLayerNow(maskLayer);
            freezeMaskApplied = true;
        }

        PlayFreezeSounds(currentFreezeEvent);

        // effectDelay is waited only when an effect plays, and it comes before the lock wait. For
        // example, a delay of 0.5 with seconds 3 unlocks input 3.5 s after the start.
        if (effectManager != null && freezeEffect != null)
        {
            if (effectDelay > 0f) yield return new WaitForSeconds(effectDelay);
            effectManager.PlayImmediate(freezeEffect);

            if (shouldRainbowFreezeVisual)
                StartUpperStockRainbow(rainbowKind, freezeEffect);
        }

        yield return new WaitForSeconds(seconds);

        // Teardown order: stop the pending negative/positive and the rainbow, clear the mask, lift
        // the forced blackout and then unlock input. Spin restart comes after the unlock.
        if (_negaPosCoroutine != null)
        {
            StopCoroutine(_negaPosCoroutine);
            _negaPosCoroutine = null;
        }
        SetNegativePositive(false);

        StopUpperStockRainbow();

        _activeFreezeTiming = FreezeTiming.None;

        if (freezeMaskApplied && lightOverlay != null)
            lightOverlay.ClearEffectLayers();

        if (isThreeChanceGlobalFreeze && lightOverlay != null)
            lightOverlay.SetForceBlackout(false);

        inputLocked = false;
        Debug.Log("[FREEZE] end");

        // Lamps are restored from the current state only when this freeze turned them off.
        if (shouldLampOff)
        {

            ApplyFrameLampForState(currentState);

            if (frameLamp != null)
                frameLamp.RestoreByCurrentMode();
        }

        // The spin is started again only if none is already running.
        if (autoContinueSpin && !isSpinning)
            DoSpinStart();

        currentFreezeEvent = null;
    }

    /// <summary>
    /// Only halts the tint loop. The image keeps its last colour and stays enabled, unlike
    /// ClearUpperStockRainbow, which also makes it transparent, removes its sprite and disables it.
    /// </summary>
    void StopUpperStockRainbow()
    {
        if (_upperStockRainbowCo != null)
        {
            StopCoroutine(_upperStockRainbowCo);
            _upperStockRainbowCo = null;
        }
    }

    void ClearUpperStockRainbow()
    {
        if (_upperStockRainbowCo != null)
        {
            StopCoroutine(_upperStockRainbowCo);
            _upperStockRainbowCo = null;
        }

        if (upperStockRainbowTargetImage != null)
        {
            upperStockRainbowTargetImage.color = new Color(1f, 1f, 1f, 0f);
            upperStockRainbowTargetImage.sprite = null;
            upperStockRainbowTargetImage.enabled = false;
        }
    }

    /// <summary>
    /// Needs the target image and at least one effect frame. The image is enabled and set to white
    /// first, because the coroutine loops only while the image is enabled.
    /// </summary>
    void StartUpperStockRainbow(UpperStockRainbowKind kind, EffectManager.EffectSet effect)
    {
        StopUpperStockRainbow();

        if (upperStockRainbowTargetImage == null)
            return;

        if (effect == null || effect.frames == null || effect.frames.Length == 0)
            return;

        upperStockRainbowTargetImage.enabled = true;
        upperStockRainbowTargetImage.color = Color.white;

        _upperStockRainbowCo = StartCoroutine(
            UpperStockRainbowCoroutine(upperStockRainbowTargetImage, kind, effect)
        );
    }

    IEnumerator UpperStockRainbowCoroutine(Image img, UpperStockRainbowKind kind, EffectManager.EffectSet effect)
    {
        int frameCount = (effect != null && effect.frames != null) ? effect.frames.Length : 0;
        if (frameCount <= 0)
            yield break;

        // The floor keeps each step positive, so hueT always advances even when frameSpeed is zero
        // or negative.
        float interval = Mathf.Max(0.001f, effect.frameSpeed);

        bool useRange;
        int startFrame;
        int endFrame;

        if (kind == UpperStockRainbowKind.Common)
        {
            useRange = upperCommonStockRainbowUseFrameRange;
            startFrame = upperCommonStockRainbowStartFrame;
            endFrame = upperCommonStockRainbowEndFrame;
        }
        else
        {
            useRange = upperChanceStockRainbowUseFrameRange;
            startFrame = upperChanceStockRainbowStartFrame;
            endFrame = upperChanceStockRainbowEndFrame;
        }

        // Clamped into the frame list with end >= start. For example, with 10 frames, start 12 and
        // end 3 both become 9.
        startFrame = Mathf.Clamp(startFrame, 0, frameCount - 1);
        endFrame = Mathf.Clamp(endFrame, startFrame, frameCount - 1);

        int rawFrame = 0;
        float hueT = 0f;

        while (img != null && img.enabled)
        {
            // rawFrame modulo the frame count follows the effect's frame at the same interval. In
            // range, the start frame resets to white and the other frames take a hue. With hue
            // speed 0.5 and interval 0.1, after 4 steps hueT is 0.4 and the hue is 0.2.
            int frameIndex = rawFrame % frameCount;

            bool inRange = !useRange || (frameIndex >= startFrame && frameIndex <= endFrame);

            if (inRange)
            {
                if (frameIndex == startFrame)
                {

                    img.color = Color.white;
                }
                else
                {
                    float hue = Mathf.Repeat(hueT * upperStockRainbowHueSpeed, 1f);
                    Color c = Color.HSVToRGB(hue, 1f, 1f);
                    c.a = 1f;
                    img.color = c;
                }
            }
            else
            {

                img.color = Color.white;
            }

            rawFrame++;
            hueT += interval;
            yield return new WaitForSeconds(interval);
        }

        // Clears the handle when the loop ends because the image was destroyed or disabled.
        _upperStockRainbowCo = null;
    }

    /// <summary>
    /// Both lists are skipped without sfx. Every keyed entry whose key equals the current key
    /// plays, so duplicate keys all sound.
    /// </summary>
    void PlayFreezeSounds(FreezeEvent fe)
    {
        if (fe == null || sfx == null) return;

        PlayFreezeSoundList(fe.freezeSounds, "freeze_common");

        string key = GetFreezeSoundKey();

        if (fe.keyedFreezeSounds == null) return;

        for (int i = 0; i < fe.keyedFreezeSounds.Count; i++)
        {
            var ks = fe.keyedFreezeSounds[i];
            if (ks == null) continue;
            if (ks.key != key) continue;

            PlayFreezeSoundList(ks.sounds, $"freeze_key_{ks.key}");
        }
    }

    void PlayFreezeSoundList(List<EffectManager.SoundEvent> list, string idPrefix)
    {
        if (list == null || sfx == null) return;

        for (int idx = 0; idx < list.Count; idx++)
        {
            var e = list[idx];
            if (e == null) continue;
            if (e.clip == null) continue;

            // Frame count and index keep the ids distinct within one call. A negative delay is
            // played as 0, and a pitch with an absolute value below 0.01 is replaced by 1.
            string id = $"{idPrefix}_{Time.frameCount}_{idx}";
            sfx.PlayDelayed(id, e.clip, Mathf.Max(0f, e.delay), e.volume, Mathf.Abs(e.pitch) < 0.01f ? 1f : e.pitch, false);
        }
    }

    /// <summary>
    /// Priority: in Bonus, _lockedBonusKey is returned as is, even when empty. Next comes UpperCZ
    /// with a non-empty upperCzKey, then a non-empty currentGameKey, and otherwise "A".
    /// </summary>
    string GetFreezeSoundKey()
    {

        if (currentState == GameState.Bonus) return _lockedBonusKey;

        if (currentState == GameState.UpperCZ && !string.IsNullOrEmpty(upperCzKey)) return upperCzKey;
        if (!string.IsNullOrEmpty(currentGameKey)) return currentGameKey;
        return "A";
    }
}
