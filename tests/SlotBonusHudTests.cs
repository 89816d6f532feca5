// The slot scene's bonus flipbook, upper CZ/ST presentation, ThreeChance blackout, dimmer and HUD,
// and GameManager's own LCD surfaces, each driven by the state that the GameManager reaches in play.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using State = GameManager.GameState;

namespace Tests
{
    /// <summary>
    /// Each test enters the slot and drives the GameManager into a state, either through played
    /// rounds or by setting its fields directly. It then reads images, audio sources, the log or
    /// the screen text.
    /// </summary>
    public class SlotBonusHudTests
    {
        /// <summary>ThreeChance, then the red seven of BonusPrepareRed: the bonus.</summary>
        static GameManager IntoBonus(Play p, GameManager gm)
        {
            // A ThreeChance round leads into BonusPrepareRed, and the RedSeven round played there
            // enters the bonus.
            p.Round(Role.ThreeChance);
            p.Round(Role.RedSeven);
            p.Do("wait 0.2");
            // If the two rounds did not reach Bonus, the calling test fails here, before any of
            // its own checks.
            Assert.Equal(State.Bonus, gm.currentState);
            // Returns the same GameManager, so a caller can write IntoBonus(p, p.Enter()).
            return gm;
        }

        /// <summary>
        /// Allows 0.01 of difference, so float colours and alphas can be compared after fades and
        /// arithmetic.
        /// </summary>
        static bool Near(float a, float b) => Mathf.Abs(a - b) < 0.01f;

        [Fact]
        public void BonusFlipbookLoopsWithItsVoicePlaysStop1OnTheFirstStopAndTheFinalOnTheLastGame()
        {
            using var p = new Play();
            var gm = p.Enter();
            // Key B at level 3: B's frames, the level-3 voices, and the normal frames where B has no lv3 folder.
            p.Session.SetSelectedKey(GameSession.CharacterKey.B);
            p.Session.intimacyB.level = 3;
            IntoBonus(p, gm);
            var img = p.Get<Image>("BonusSequence");
            Assert.True(img.enabled);
            Assert.StartsWith("loop_", img.sprite.name);
            // The loop voice's clip name carries both the key and the level, here level3B.
            Assert.Equal("sceneAudioSets0_level3B_loopVoice", p.Get<AudioSource>("BonusLoopVoice").clip.name);

            // The first stop swaps to the stop1 frames, plays the stop1 voice and SE on their own
            // sources, and stops the loop voice.
            p.Bet(Role.Bell);
            p.Stop(0);
            Assert.StartsWith("stop1_", img.sprite.name);
            Assert.Contains("[sound] sceneAudioSets0_level3B_stop1Voice on BonusVoice", p.Out.ToString());
            Assert.Contains("[sound] sceneAudioSets0_level3B_stop1Se on BonusSE", p.Out.ToString());
            Assert.False(p.Get<AudioSource>("BonusLoopVoice").isPlaying);
            // After 0.3 s and two key presses, the flipbook is back on its loop frames.
            p.Do("wait 0.3", "key DownArrow", "key RightArrow");
            Assert.StartsWith("loop_", img.sprite.name);

            // With bonusMedal at 211, the next game is the bonus's last, as the final_ frames and
            // the finalLevel3B voice show.
            gm.SetField("bonusMedal", 211);
            p.Bet(Role.Bell);
            p.Stop(0);
            p.Do("wait 0.1");
            Assert.StartsWith("final_", img.sprite.name);
            Assert.Contains("[sound] sceneAudioSets0_finalLevel3B_stop1Voice on BonusVoice", p.Out.ToString());
            p.Do("wait 0.3", "key DownArrow", "key RightArrow");
            Assert.Equal("sceneAudioSets0_finalLevel3B_loopVoice", p.Get<AudioSource>("BonusLoopVoice").clip.name);

            // One more round ends the bonus and enters ST. The flipbook hides and its loop voice
            // stops.
            p.Round(Role.None);
            Assert.Equal(State.ST, gm.currentState);
            Assert.False(img.enabled);
            Assert.False(p.Get<AudioSource>("BonusLoopVoice").isPlaying);
        }

        [Fact]
        public void UpperCZEntryPlaysItsFullScreenFramesStartSoundAndMusicThenHides()
        {
            using var p = new Play();
            var gm = p.Enter();
            // A pre-CZ on its last game while B, jealous at level 2, is full: the next CZ is B's upper CZ.
            p.Session.intimacyB.level = 2;
            p.Session.SetJealousPt("B", 1000);
            gm.currentState = State.PreCZ;
            gm.SetField("preGame", 1);
            // Playing the last pre game makes the next game the upper CZ. The Space press and the
            // wait let its entry begin.
            p.Round(Role.None);
            p.Do("key Space", "wait 0.5");
            Assert.Equal(State.UpperCZ, gm.currentState);
            var img = p.Get<Image>("UpperCZEnterImage");
            Assert.True(img.enabled);
            Assert.StartsWith("frames_", img.sprite.name);
            // While the entry frames play, the animation blocks, and its start sound and music are
            // on their own sources. After 1.2 s more the image hides and the block is lifted.
            Assert.True(gm.upperCzEnterAnim.IsBlocking);
            Assert.Contains("[sound] startSe on UpperCZEnterSE", p.Out.ToString());
            Assert.True(p.Get<AudioSource>("UpperCZEnterBGM").isPlaying);
            p.Do("wait 1.2");
            Assert.False(img.enabled);
            Assert.False(gm.upperCzEnterAnim.IsBlocking);
        }

        [Fact]
        public void UpperSTLoopsTheCommonAndBonusKeySoundsUntilUpperSTEnds()
        {
            using var p = new Play();
            var gm = p.Enter();
            // A bonusHitKey of "C" selects the keyed set C for the UpperST loops.
            gm.SetField("bonusHitKey", "C");
            gm.currentState = State.UpperST;
            gm.SetField("upperGame", 1);
            p.Do("wait 0.1");
            var loops = p.Get<UpperSTAudioByBonusHitKey>("UpperSTAudio").GetComponents<AudioSource>();
            // Exactly these four clips are playing on loop. Sorting by name keeps the order of the
            // components from mattering.
            Assert.Equal(new[] { "commonSE", "commonVoice", "keyedAudioSetsC_seList", "keyedAudioSetsC_voiceList" },
                loops.Where(a => a.isPlaying && a.loop).Select(a => a.clip.name).OrderBy(n => n));
            // Two full games take upperGame past its single remaining game, so UpperST ends.
            for (int i = 0; i < 2; i++) { p.Bet(Role.None); p.StopAll(); }
            Assert.NotEqual(State.UpperST, gm.currentState); // Normal, or a red bonus if the game won a stock
            // Once UpperST ends, only one AudioSource is left on the object, so the looping
            // sources are gone.
            Assert.Single(p.Get<UpperSTAudioByBonusHitKey>("UpperSTAudio").GetComponents<AudioSource>());
        }

        [Fact]
        public void ThreeChanceBlacksOutTheBlackboardUntilTheNextBet()
        {
            using var p = new Play();
            p.Enter();
            p.Round(Role.ThreeChance);
            var cover = p.Get<Image>("ThreeChanceBlackCover");
            // The cover is active, black, and a child of the Blackboard. The next bet hides it.
            Assert.True(cover.gameObject.activeInHierarchy);
            Assert.Equal(Color.black, cover.color);
            Assert.Equal("Blackboard", cover.transform.parent.name);
            p.Do("key Space", "wait 0.1");
            Assert.False(cover.gameObject.activeInHierarchy);
        }

        [Fact]
        public void DimmerFadesInSTHoldsTheThreeChanceDarkAndClearsOnTheBetIntoBonusPrepare()
        {
            using var p = new Play();
            var gm = p.Enter();
            var dim = p.Get<Image>("StateDim");
            // The dimmer starts clear. After 1 s in ST it is partway in (0.05 to 0.4), and by 2.1
            // s it holds at 0.45.
            Assert.Equal(0f, dim.color.a);
            gm.currentState = State.ST;
            gm.SetField("stGame", 10);
            p.Do("wait 1");
            Assert.InRange(dim.color.a, 0.05f, 0.4f);
            p.Do("wait 1.1");
            Assert.True(Near(0.45f, dim.color.a));
            p.Round(Role.ThreeChance);
            // ThreeChance deepens the dimmer to 0.55. The bet into BonusPrepareRed clears it to 0.
            Assert.True(Near(0.55f, dim.color.a));
            p.Do("key Space", "wait 0.1");
            Assert.Equal(State.BonusPrepareRed, gm.currentState);
            Assert.Equal(0f, dim.color.a);
        }

        [Fact]
        public void CharacterColourFollowsTheChosenKeyGoesBlackOnThreeChanceAndFadesOutInBonusPrepare()
        {
            using var p = new Play();
            var gm = p.Enter();
            var fade = p.Get<CharacterKeyColorFadeUI>("CharacterColor");
            // The colour starts as key A's. Half a second after B is selected it shows colorB.
            Assert.Equal(fade.colorA, fade.targetImage.color);
            p.Session.SetSelectedKey(GameSession.CharacterKey.B);
            p.Do("wait 0.5");
            Assert.Equal(fade.colorB, fade.targetImage.color);
            p.Round(Role.ThreeChance);
            Assert.Equal(Color.black, fade.targetImage.color);
            // Space enters BonusPrepare. After 2.6 s the alpha is 0, while at least the green
            // channel is still colorB's.
            p.Do("key Space", "wait 2.6");
            var c = fade.targetImage.color;
            Assert.Equal(0f, c.a);
            Assert.Equal(fade.colorB.g, c.g);
        }

        [Fact]
        public void IntimacyHudShowsEachLevelsArtAndMeterAndSwapsToTheSTArtInST()
        {
            using var p = new Play();
            var gm = p.Enter();
            p.Session.intimacyA.meter = 5;
            p.Session.intimacyB.level = 2;
            p.Do("wait 2.1");
            // An art counts as shown only when its object is active and its alpha is exactly 1, so
            // art still fading does not count.
            bool Shown(string n) => p.Get<CanvasGroup>(n).gameObject.activeSelf && p.Get<CanvasGroup>(n).alpha == 1f;
            // Builds the expected enabled flags for the twelve dim cells. With meter 5, cells 0 to
            // 4 are undimmed and cells 5 to 11 stay dimmed.
            Assert.Equal(Enumerable.Range(0, 12).Select(i => i >= 5), Enumerable.Range(0, 12).Select(i => p.Get<Image>($"IntimacyADim{i:00}").enabled));
            Assert.True(Shown("IntimacyALv1") && Shown("IntimacyBLv2"));
            Assert.False(Shown("IntimacyBLv1") || Shown("IntimacyALv1ST"));
            // Switching to ST swaps each key's art to its ST version within 2.1 s and hides the
            // normal art.
            gm.currentState = State.ST;
            p.Do("wait 2.1");
            Assert.True(Shown("IntimacyALv1ST") && Shown("IntimacyBLv2ST"));
            Assert.False(Shown("IntimacyALv1") || Shown("IntimacyBLv2"));
        }

        [Fact]
        public void AThreeChanceDuringTheArtsFadeInKeepsTheArtHidden()
        {
            using var p = new Play();
            p.Enter();
            p.Session.intimacyB.level = 2;
            // By 1.3 s the level-2 art is still fading in. A ThreeChance bet then leaves its
            // object inactive, even after a further second.
            p.Do("wait 1.3");
            p.Bet(Role.ThreeChance, "wait 1");
            Assert.False(p.Get<CanvasGroup>("IntimacyBLv2").gameObject.activeSelf);
        }

        [Fact]
        public void IntimacyLoopColoursFollowEachKeysLevelAndFadeOutInST()
        {
            using var p = new Play();
            var gm = p.Enter();
            p.Session.intimacyC.level = 3;
            p.Do("wait 0.5");
            var a = p.Get<Image>("IntimacyLoopAHeart").color;
            var c = p.Get<Image>("IntimacyLoopCHeart").color;
            Assert.True(a.b > 0.4f && a.r <= 0.2f);   // Lv1: blue to deep blue
            Assert.True(Near(1f, c.r) && c.g <= 0.45f); // Lv3: pink to red
            Assert.Equal(1f, p.Get<CanvasGroup>("IntimacyLoopA").alpha);
            gm.currentState = State.ST;
            p.Do("wait 1.3");
            // In ST the loop group fades from alpha 1 to 0 within 1.3 s.
            Assert.Equal(0f, p.Get<CanvasGroup>("IntimacyLoopA").alpha);
        }

        [Fact]
        public void UpDownArrowBobsAndTurnsTransparentOnThreeChanceUntilTheNextBet()
        {
            using var p = new Play();
            p.Enter();
            var arrow = p.Get<Image>("UpDownArrow");
            p.Do("wait 0.5");
            // The arrow's y follows sin(Time.time) × 30, so it swings between -30 and 30 with a
            // period of 2π seconds.
            Assert.True(Near(Mathf.Sin(Time.time) * 30f, arrow.rectTransform.anchoredPosition.y));
            p.Round(Role.ThreeChance);
            // ThreeChance makes the arrow fully transparent, and the next bet restores it to
            // white.
            Assert.Equal(0f, arrow.color.a);
            p.Do("key Space", "wait 0.1");
            Assert.Equal(Color.white, arrow.color);
        }

        [Fact]
        public void UpDownLabelCyclesItsColourAndGoesBlackOnThreeChance()
        {
            using var p = new Play();
            p.Enter();
            var label = p.Get<TMPro.TMP_Text>("UpDownColorLabel");
            p.Do("wait 1");
            // The red channel is 1 − (sin(0.5t) + 1) / 2, which maps sin's range of -1 to 1 onto 1
            // to 0. For example, when the sine is 0, red is 0.5.
            Assert.True(Near(1f - (Mathf.Sin(Time.time * 0.5f) + 1f) / 2f, label.color.r));
            p.Round(Role.ThreeChance);
            // ThreeChance turns the label black. After the next bet its red channel follows the
            // same formula again.
            Assert.Equal(Color.black, label.color);
            p.Do("key Space", "wait 0.1");
            Assert.True(Near(1f - (Mathf.Sin(Time.time * 0.5f) + 1f) / 2f, label.color.r));
        }

        [Fact]
        public void SlotHudClockShowsTheDayAndTheTimeAsGamesPass()
        {
            using var p = new Play();
            p.Enter();
            p.Do("wait 0.3");
            // The clock starts at DAY 1, 10:00.
            Assert.Equal("DAY 1", p.Text("HUDDay"));
            Assert.Equal("10:00", p.Text("HUDTime"));
            p.Rounds(Role.None, 2);
            p.Do("wait 0.3");
            Assert.NotEqual("10:00", p.Text("HUDTime"));
            // After two games the HUD time has moved and matches the session's own clock text.
            Assert.Equal(p.Session.GetClockText(), p.Text("HUDTime"));
        }

        [Fact]
        public void BonusPrepareShowsTheStartStillItsVideoAndCellAnimationsThenTheBonusBackground()
        {
            using var p = new Play();
            var gm = p.Enter();
            p.Round(Role.ThreeChance);
            p.WaitIdle();
            // Forces the role of the next bet to RedSeven. The Space press places that bet, which
            // puts the machine in BonusPrepareRed.
            gm.debugForceRole = true;
            gm.forceRole = Role.RedSeven;
            p.Do("key Space");
            Assert.Equal(State.BonusPrepareRed, gm.currentState);
            // Right after the bet, the start still, the red prepare frames and the prepare video
            // are all set.
            Assert.Equal("bonusStartStillSprite", p.Get<Image>("FreezeStartStill").sprite.name);
            Assert.StartsWith("bonusPrepareRedFrames_", p.Get<Image>("BonusPrepareOverlay").sprite.name);
            Assert.Equal("backgroundVideosBonusPrepareRed", gm.backgroundVideoPlayer.clip.name);
            p.Do("wait 0.3");
            // After 0.3 s the video plays, the still is hidden and the LCD image is transparent.
            Assert.True(gm.backgroundVideoPlayer.isPlaying);
            Assert.False(p.Get<Image>("FreezeStartStill").enabled);
            Assert.Equal(0f, gm.lcdImage.color.a);

            p.StopAll(idle: false);
            p.Do("wait 0.3");
            var stop3 = p.Get<Image>("BonusPrepareStop3Overlay");
            // After the third stop the stop3 red frames show. They hide once play goes idle in
            // Bonus.
            Assert.True(stop3.enabled);
            Assert.StartsWith("bonusPrepareStop3RedFrames_", stop3.sprite.name);
            p.WaitIdle();
            Assert.Equal(State.Bonus, gm.currentState);
            Assert.False(stop3.enabled);

            p.Do("key Space", "wait 0.3");
            // The next bet picks one of two bonus background clips, so either one is accepted.
            Assert.Contains(gm.backgroundVideoPlayer.clip.name, new[] { "bonusBgEntriesA1", "bonusBgEntriesA2" });
            Assert.True(gm.backgroundVideoPlayer.isPlaying);
        }

        [Fact]
        public void STEndsWithAnEndScreenOnTheSettingLcdUntilTheNextBet()
        {
            using var p = new Play();
            var gm = p.Enter();
            gm.currentState = State.ST;
            gm.SetField("stGame", 1);
            // On the last ST game, the bet plays key A's ST video in the background.
            p.Bet(Role.None);
            Assert.Equal("stKeyVideosA", gm.backgroundVideoPlayer.clip.name);
            Assert.True(gm.backgroundVideoPlayer.isPlaying);
            p.StopAll();
            var lcd = p.Get<Image>("SettingLCD");
            // After the stops, the SettingLCD shows one of three end sprites, and the main LCD
            // shares the same sprite object.
            Assert.True(lcd.enabled);
            Assert.Equal(5, gm.setting);
            Assert.Contains(lcd.sprite.name, new[] { "stEndDefault", "stEndS2Plus", "stEndS4Plus" });
            Assert.Same(lcd.sprite, gm.lcdImage.sprite);
            // The next bet returns to Normal and empties the SettingLCD, leaving no sprite and
            // alpha 0.
            p.Do("key Space", "wait 0.1");
            Assert.Equal(State.Normal, gm.currentState);
            Assert.Null(lcd.sprite);
            Assert.Equal(0f, lcd.color.a);
        }

        [Fact]
        public void BlueSevenInTheBonusTurnsTheLcdAndReelsNegativeDuringItsFreeze()
        {
            using var p = new Play();
            var gm = IntoBonus(p, p.Enter());
            // BlueSeven in the bonus triggers a freeze at the first stop. After 3.1 s, the LCD, a
            // reel cell and the video image all carry invert materials.
            p.Bet(Role.BlueSeven);
            p.Stop(0);
            p.Do("wait 3.1");
            Assert.Equal("invertImageMaterial", gm.lcdImage.material?.name);
            Assert.Equal("invertImageMaterial", p.Get<Image>("Reel2Middle").material?.name);
            Assert.Equal("invertRawImageMaterial", gm.backgroundVideoRawImage.material?.name);
            // Two seconds later the LCD and video materials are back to null.
            p.Do("wait 2");
            Assert.Null(gm.lcdImage.material);
            Assert.Null(gm.backgroundVideoRawImage.material);
        }
    }
}
