/*
 * Refreshes the on-screen counters and button colours, and chooses which sounds and background
 * videos play. UpdateUI shows the medal count, at most one remaining-games counter, with CZ ahead
 * of ST, and the bonus remainder, then syncs the jealous view. Role sounds choose ST and bonus
 * variants from currentState. All the non-freeze sound goes through PlaySE, which honours the
 * per-game mute.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public partial class GameManager
{

    void UpdateUI()
    {

        if (medalTMP != null)
        {
            // Shows 0 when no session exists.
            int v = (GameSession.Instance != null) ? GameSession.Instance.medals : 0;
            medalTMP.text = v.ToString();
            medalTMP.enabled = true;
        }

        // All four counter texts are hidden first, and only the one chosen below is turned back
        // on.
        if (czRemainLabelTMP != null) czRemainLabelTMP.enabled = false;
        if (stRemainLabelTMP != null) stRemainLabelTMP.enabled = false;
        if (czRemainTMP != null) czRemainTMP.enabled = false;
        if (stRemainTMP != null) stRemainTMP.enabled = false;

        bool showCzRemain = (currentState == GameState.CZ || currentState == GameState.UpperCZ);

        // stKeepRemainTemporarily shows the ST counter outside ST states, even when it is hidden,
        // with stKeepRemainValue as the number. The CZ states still take precedence through the
        // else-if.
        bool showStRemain = ((currentState == GameState.ST || currentState == GameState.UpperST) && !stRemainHidden)
                            || stKeepRemainTemporarily;

        if (showCzRemain)
        {
            if (czRemainLabelTMP != null) czRemainLabelTMP.enabled = true;

            if (czRemainTMP != null)
            {
                czRemainTMP.enabled = true;
                int val = (currentState == GameState.UpperCZ) ? upperCzGame : czGame;
                czRemainTMP.text = val.ToString();
            }
        }
        else if (showStRemain)
        {
            if (stRemainLabelTMP != null) stRemainLabelTMP.enabled = true;

            if (stRemainTMP != null)
            {
                stRemainTMP.enabled = true;

                int val;
                if (stKeepRemainTemporarily)
                    val = stKeepRemainValue;
                else
                    val = (currentState == GameState.UpperST) ? upperGame : stGame;

                stRemainTMP.text = val.ToString();
            }
        }

        if (bonusRemainTMP != null)
        {
            bool show = (currentState == GameState.Bonus);
            bonusRemainTMP.enabled = show;

            if (show)
            {

                // Counts down from 226. For example, bonusMedal 200 shows 26, and 230 shows 0
                // instead of a negative number.
                int remain = Mathf.Max(0, 226 - bonusMedal);
                bonusRemainTMP.text = remain.ToString();
            }
        }

        SyncJealousView();
    }

    /// <summary>
    /// Builds the text from flags. For example, value 12 with prefix "R", addSpace and appendG
    /// gives "R 12G". "G" is appended even when the prefix is off.
    /// </summary>
    string FormatRemainText(int value)
    {
        string n = value.ToString();
        string gap = addSpace ? " " : "";

        string text = showRemainPrefix ? (remainPrefix + gap + n) : n;

        if (appendG) text += "G";

        return text;
    }

    /// <summary>
    /// Any index other than 0 or 1 maps to the right button.
    /// </summary>
    Image GetStopBtnImageByIndex(int index)
    {
        if (index == 0) return stopBtnLeft;
        if (index == 1) return stopBtnMiddle;
        return stopBtnRight;
    }

    void SetAllStopButtons(Color c)
    {
        if (stopBtnLeft != null) stopBtnLeft.color = c;
        if (stopBtnMiddle != null) stopBtnMiddle.color = c;
        if (stopBtnRight != null) stopBtnRight.color = c;
    }

    void SetStopButtonState_SpinStart()
    {
        SetAllStopButtons(stopBtnSpinBlue);
    }

    /// <summary>
    /// Recolours only the stopped reel's button, and the others keep their current colour.
    /// </summary>
    void SetStopButtonState_AddRed(int stoppedIndex)
    {
        Image btn = GetStopBtnImageByIndex(stoppedIndex);
        if (btn != null) btn.color = stopBtnHitRed;
    }

    void SetStopButtonState_AllRed()
    {
        SetAllStopButtons(stopBtnAllRed);
    }

    void PlaySE(AudioClip clip, float volume = 1.0f, float pitch = 1.0f)
    {
        if (clip == null) return;
        if (sfx == null) return;
        // Freeze sounds bypass this mute because PlayFreezeSoundList calls sfx.PlayDelayed
        // directly.
        if (muteNonFreezeAudioThisGame) return;

        sfx.Play(clip, volume, pitch);
    }

    /// <summary>
    /// Bell fallback order: the ST clip in ST, then in Bonus the locked variant's clip at its own
    /// clamped volume, then the bonus bell, and finally the plain bell. A role not listed plays
    /// nothing.
    /// </summary>
    void PlayRoleSE(Role role)
    {
        switch (role)
        {
            case Role.Bell:
                {

                    if (currentState == GameState.ST && seBellST != null)
                    {
                        PlaySE(seBellST, seVolRole);
                        break;
                    }
                    if (currentState == GameState.Bonus)
                    {
                        var variantSE = GetBonusVariantSE(_lockedBonusKey, _lockedBonusVariant);
                        if (variantSE != null && variantSE.bellPayout != null)
                        {
                            PlaySE(variantSE.bellPayout, Mathf.Clamp01(variantSE.vol));
                            break;
                        }

                        if (seBellBonus != null)
                        {
                            PlaySE(seBellBonus, seVolRole);
                            break;
                        }

                    }
                    PlaySE(seBell, seVolRole);
                    break;
                }

            case Role.Replay:
                if (currentState == GameState.ST && seReplayST != null)
                {
                    PlaySE(seReplayST, seVolRole);
                    break;
                }
                PlaySE(seReplay, seVolRole);
                break;

            case Role.ChanceLeft:
            case Role.ChanceMiddle:
            case Role.ChanceRight:
                PlaySE(seChanceSingle, seVolRole);
                break;
            case Role.ChanceLM:
            case Role.ChanceMR:
            case Role.ChanceLR:
                PlaySE(seChanceComplex, seVolRole);
                break;
            case Role.ThreeChance:
                PlaySE(seThreeChance, seVolRole);
                break;
            case Role.RedSeven:
                PlaySE(seRedSeven, seVolRole);
                break;
            case Role.BlueSeven:
                PlaySE(seBlueSeven, seVolRole);
                break;
        }
    }

    void SetupBackgroundVideoPlayer()
    {
        if (backgroundVideoPlayer == null) return;
        // Muted, not auto-playing and looping, with the raw image hidden until a video is started.
        backgroundVideoPlayer.audioOutputMode = VideoAudioOutputMode.None;
        backgroundVideoPlayer.playOnAwake = false;
        backgroundVideoPlayer.isLooping = true;
        if (backgroundVideoRawImage != null) backgroundVideoRawImage.enabled = false;
    }

    /// <summary>
    /// Priority: a sprite preference returns false, then the locked bonus video, then a keyed video
    /// for CZ, ST or UpperST. A keyed miss falls through to any backgroundVideos entry for the
    /// state that has a clip.
    /// </summary>
    bool HasBackgroundVideoForState(GameState state, string keyForCZST)
    {
        if (PreferSpriteBackgroundNow(state)) return false;

        if (state == GameState.Bonus && _lockedBonusBg != null && _lockedBonusBg.video != null) return true;

        if (state == GameState.CZ)
        {
            var kv = GetKeyedVideo(czKeyVideos, keyForCZST);
            if (kv != null && kv.clip != null) return true;
        }
        else if (state == GameState.ST)
        {
            var kv = GetKeyedVideo(stKeyVideos, keyForCZST);
            if (kv != null && kv.clip != null) return true;
        }
        else if (state == GameState.UpperST)
        {
            var kv = GetKeyedVideo(upperStKeyVideos, keyForCZST);
            if (kv != null && kv.clip != null) return true;
        }

        if (backgroundVideos == null) return false;

        for (int i = 0; i < backgroundVideos.Count; i++)
        {
            var v = backgroundVideos[i];
            if (v == null) continue;
            if (v.state != state) continue;
            if (v.clip == null) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first entry for the state that has a clip. Unlike HasBackgroundVideoForState, it
    /// ignores keyed and bonus videos.
    /// </summary>
    StateVideo GetBackgroundVideoForState(GameState state)
    {
        if (backgroundVideos == null) return null;

        for (int i = 0; i < backgroundVideos.Count; i++)
        {
            var v = backgroundVideos[i];
            if (v == null) continue;
            if (v.state != state) continue;
            if (v.clip == null) continue;
            return v;
        }
        return null;
    }
    IEnumerator DelayThenPlayBgVideo(float delay)
    {
        yield return new WaitForSeconds(delay);

        if (backgroundVideoPlayer != null)
            backgroundVideoPlayer.Play();

        // The handle is cleared after playing so it is null once no delayed start is pending.
        _bgVideoDelayRoutine = null;
    }
}
