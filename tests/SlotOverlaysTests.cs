// The slot scene's overlays, lamps and ST lock screens, each driven by the state that the
// GameManager reaches in play.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using State = GameManager.GameState;

namespace Tests
{
    /// <summary>
    /// The tests share one pattern: enter the slot scene, push GameManager into CZ or ST through
    /// its pre phase, then read overlay images, lamp colours and the "[sound] clip on source" lines
    /// that the play writes to its output.
    /// </summary>
    public class SlotOverlaysTests
    {
        /// <summary>A pre phase on its last game (as NormalResolve sets it), then the bet that applies its queued transition.</summary>
        static void Into(Play p, GameManager gm, State pre)
        {
            // Setting preGame to 1 puts the pre phase on its last game; the first of the two
            // rounds plays that game, and the bet of the second applies the queued switch, so
            // PreCZ must land in CZ and any other pre given here in ST.
            gm.currentState = pre;
            gm.SetField("preGame", 1);
            p.Rounds(Role.None, 2);
            Assert.Equal(pre == State.PreCZ ? State.CZ : State.ST, gm.currentState);
        }

        /// <summary>
        /// The tests treat an ST reel lock as still holding while any one of the three reels blocks
        /// reverse stop input.
        /// </summary>
        static bool Locked(GameManager gm) => gm.reel1.IsReverseStopInputBlocked || gm.reel2.IsReverseStopInputBlocked || gm.reel3.IsReverseStopInputBlocked;

        /// <summary>The last ST game without a hit, then the bet that applies the queued end of ST.</summary>
        static void EndST(Play p, GameManager gm)
        {
            // With stGame at 1 the first no-hit round is the last ST game, and the second round's
            // bet applies the queued end, so the state must be Normal afterwards.
            gm.SetField("stGame", 1);
            p.Rounds(Role.None, 2);
            Assert.Equal(State.Normal, gm.currentState);
        }

        /// <summary>
        /// Each screen line of a cloned PreNoticeLetter is trimmed and its second-to-last character
        /// taken; concatenated in screen order they give the ring's text, and an empty string means
        /// no letter is on screen.
        /// </summary>
        static string Ring(Play p) => string.Concat(p.Screen.Split('\n').Where(l => l.StartsWith("PreNoticeLetter(Clone): ")).Select(l => l.Trim()[^2]));

        [Fact]
        public void CZOverlayLoopsTheChosenKeysFramesThroughCZAndStopsWhenCZEnds()
        {
            using var p = new Play();
            var gm = p.Enter();
            // Key B is chosen before entering CZ, so every overlay frame must carry the B prefix.
            p.Session.SetSelectedKey(GameSession.CharacterKey.B);
            Into(p, gm, State.PreCZ);
            var img = p.Get<Image>("CZOverlayImage");
            // The first sprite is kept so that, after 0.15 s, a different name proves the overlay
            // is turning frames and not showing a still.
            var shown = img.sprite.name;
            p.Do("wait 0.15");
            Assert.True(img.enabled);
            Assert.Equal(1f, img.color.a);
            Assert.StartsWith("cz_overlay_B_", img.sprite.name);
            Assert.NotEqual(shown, img.sprite.name);
            // czGame 1 and two rounds end CZ; the overlay must then be both disabled and left with
            // no sprite.
            gm.SetField("czGame", 1);
            p.Rounds(Role.None, 2);
            Assert.NotEqual(State.CZ, gm.currentState);
            Assert.False(img.enabled);
            Assert.Null(img.sprite);
        }

        [Fact]
        public void STOverlayLoopsItsFramesOnlyWhileST()
        {
            using var p = new Play();
            var gm = p.Enter();
            Into(p, gm, State.PreST);
            var img = p.Get<Image>("STOverlayImage");
            Assert.True(img.enabled);
            // No key is selected in this test, and the frames expected are those of key A.
            Assert.StartsWith("st_overlay_A_", img.sprite.name);
            Assert.False(p.Get<Image>("CZOverlayImage").enabled);
            EndST(p, gm);
            Assert.False(img.enabled);
        }

        [Fact]
        public void STLampLightsInSTInItsStockColourAndGoesOutWhenSTEnds()
        {
            using var p = new Play();
            var gm = p.Enter();
            var lamp = p.Get<Image>("STLampLight");
            // In Normal the ST lamp is fully transparent.
            Assert.Equal(0f, lamp.color.a);
            Into(p, gm, State.PreST);
            Assert.Equal(1f, lamp.color.a);
            // With no stock the red channel is full and green stays high, which the message calls
            // white to pale pink.
            Assert.True(lamp.color.r == 1f && lamp.color.g >= 0.88f, $"no stock: white to pale pink, was {lamp.color}");
            Assert.True(p.Get<Image>("STLampGlow").enabled);
            // Raising redStock to 3 and waiting 0.1 s gives the lamp time to pick up the new
            // count; three stocks must show green, with red below 0.4.
            gm.SetField("redStock", 3);
            p.Do("wait 0.1");
            Assert.True(lamp.color.g >= 0.9f && lamp.color.r < 0.4f, $"three stocks: green, was {lamp.color}");
            EndST(p, gm);
            Assert.Equal(0f, lamp.color.a);
            Assert.False(p.Get<Image>("STLampGlow").enabled);
        }

        [Fact]
        public void PreNoticeLampFlashesWithItsSoundOnlyAtTheRateItsButtonsChose()
        {
            using var p = new Play();
            var gm = p.Enter();
            Into(p, gm, State.PreCZ);
            var lamp = p.Get<Image>("PreNoticeLampLight");
            // With the rate Off the crossing of 9 points must neither play preNoticeSe nor light
            // the lamp, so alpha stays 0.
            p.Do("click PreNoticeOff");
            gm.SetField("czPoint", 7);
            p.Round(Role.ChanceLeft); // 7 + 2 crosses 9 points on the bet: the game's own notice
            Assert.DoesNotContain("preNoticeSe", p.Out.ToString());
            Assert.Equal(0f, lamp.color.a);
            // At 100% the same crossing from 7 points must always fire, so the sound line and a
            // white lamp are expected without any seeding.
            p.Do("click PreNotice100");
            // Choosing a rate also recolours the buttons: the chosen one takes its selected colour
            // and Off takes the off colour.
            Assert.Equal(gm.preNoticeLampManager.buttonSelected100Color, p.Get<Image>("PreNotice100").color);
            Assert.Equal(gm.preNoticeLampManager.buttonOffColor, p.Get<Image>("PreNoticeOff").color);
            gm.SetField("czPoint", 7);
            p.Round(Role.ChanceLeft);
            Assert.Contains("[sound] preNoticeSe on PreNoticeSE", p.Out.ToString());
            Assert.Equal(Color.white, lamp.color);
        }

        [Fact]
        public void PreNoticePercentBadgeTakesTheRateColourAndHidesInCZ()
        {
            using var p = new Play();
            var gm = p.Enter();
            var img = p.Get<Image>("PreNoticePercentImage");
            // At 25% the badge shows with a red channel of 0.15; its alpha is only checked against
            // a range, not one value.
            p.Do("click PreNotice25", "wait 0.1");
            Assert.True(img.enabled);
            Assert.Equal(0.15f, img.color.r, 3);
            Assert.InRange(img.color.a, 0.15f, 0.706f);
            // Switching to Off clears the badge's alpha to 0.
            p.Do("click PreNoticeOff", "wait 0.1");
            Assert.Equal(0f, img.color.a);
            // The rate is set to 100% before CZ so that the hidden badge in CZ cannot come from
            // the Off setting.
            p.Do("click PreNotice100");
            Into(p, gm, State.PreCZ);
            Assert.False(img.enabled);
        }

        [Fact]
        public void PreNoticeRingSpellsTheRateAndHidesInCZ()
        {
            using var p = new Play();
            var gm = p.Enter();
            // Before any button is clicked the ring already spells the 50% rate.
            Assert.Equal("PRE NOTICE 50%", Ring(p));
            p.Do("click PreNotice100", "wait 0.1");
            Assert.Equal("PRE NOTICE 100%", Ring(p));
            Into(p, gm, State.PreCZ);
            // In CZ no letter clone is on screen, so the ring reads empty.
            Assert.Equal("", Ring(p));
        }

        [Fact]
        public void STReelLockShowsTheLockLCDWithItsSoundsAndTheKeysLockStep()
        {
            using var p = new Play();
            var gm = p.Enter();
            Into(p, gm, State.PreST);
            var lcd = p.Get<Image>("STLockLCDImage");
            Assert.Equal(0f, lcd.color.a);
            // The bet is followed by 0.2 s of play, which in ST is enough for the reels to lock
            // and the lock LCD to show at full alpha.
            p.Bet(Role.None, "wait 0.2");
            Assert.True(Locked(gm));
            Assert.Equal(1f, lcd.color.a);
            // The LCD plays the first stage's frames, and the effect image shows key A's
            // first-stage lock frames.
            Assert.StartsWith("stage1Frames_", lcd.sprite.name);
            Assert.StartsWith("stlock_A1_", p.Get<Image>("EffectImage").sprite.name);
            // All three sound sets must play on the STLockSE source: the common first-stage set,
            // key A's first-stage set and a game-key set for A.
            foreach (var se in new[] { "commonStage1SEs", "keyedSEsA_stage1SEs", "stage1GameKeySEsA9" })
                Assert.Contains($"[sound] {se} on STLockSE", p.Out.ToString());
            p.Do("wait 0.4");
            // Only alpha should be moving during the fade, so the blue channel still equals
            // stage1EndColor's.
            Assert.InRange(lcd.color.a, 0.05f, 0.95f); // fading out from the end colour
            Assert.Equal(p.Get<STReelLockLCDManager>("STLockLCD").stage1EndColor.b, lcd.color.b);
            // A second later the lock still holds but the LCD has faded to nothing.
            p.Do("wait 0.6");
            Assert.True(Locked(gm));
            Assert.Equal(0f, lcd.color.a);
        }

        [Fact]
        public void STLockLCDSecondStageEndsTheFirstStagesFramesForGood()
        {
            using var p = new Play();
            var gm = p.Enter();
            Into(p, gm, State.PreST);
            // A rate of 1 makes every lock without a freeze reach the second stage.
            gm.stLockStage2RateWhenNoFreeze = 1f;
            p.Get<STReelLockLCDManager>("STLockLCD").stage1Frames = Example.Kit.Sprites("stage1Frames", 40); // 12 at 12 fps, 28 at 5 fps: past the second stage
            var lcd = p.Get<Image>("STLockLCDImage");
            p.Bet(Role.None, "wait 5.5"); // the second stage plays from 3.05 s for 2 s, the lock holds to 6 s
            Assert.True(Locked(gm));
            // An alpha of 0 at 5.5 s shows the first stage's remaining frames did not play on
            // after the second stage ended.
            Assert.Equal(0f, lcd.color.a);
        }

        [Fact]
        public void LCDZoomsOnASecondStageLockAndHoldsUntilTheThirdStop()
        {
            using var p = new Play();
            var gm = p.Enter();
            Into(p, gm, State.PreST);
            gm.stLockStage2RateWhenNoFreeze = 1f;
            var lcd = gm.lcdImage.rectTransform;
            // One second after a second-stage lock the LCD is mid-zoom, between 1.2 and 1.5 times
            // its size.
            p.Bet(Role.None, "wait 1");
            Assert.InRange(lcd.localScale.x, 1.2f, 1.5f);
            // Seven seconds in, the lock is over but the zoom holds at 1.7; the first stage's
            // common sounds must have played exactly once.
            p.Do("wait 6");
            Assert.False(Locked(gm));
            Assert.Equal(1.7f, lcd.localScale.x, 3);
            Assert.Contains("commonStage2SEs", p.Out.ToString()); // the lock LCD's second stage
            Assert.Single(p.Out.ToString().Split('\n'), l => l.Contains("[sound] commonStage1SEs"));
            // The three stop keys and 0.3 s bring the LCD back to unit scale with a centred pivot.
            p.Do("key LeftArrow", "key DownArrow", "key RightArrow", "wait 0.3");
            Assert.Equal(Vector3.one, lcd.localScale);
            Assert.Equal(new Vector2(0.5f, 0.5f), lcd.pivot);
        }

        [Fact]
        public void LCDZoomPunchesOnceTakesAReleaseInItsGrowthAndANewLockKeepsItsScale()
        {
            using var p = new Play();
            var gm = p.Enter();
            Into(p, gm, State.PreST);
            gm.stLockStage2RateWhenNoFreeze = 1f;
            p.Get<LCDPunchZoom>("STLCDPunchZoom").growTime2 = 4f; // the lock ends and the third stop comes while it grows
            var lcd = gm.lcdImage.rectTransform;
            p.Bet(Role.None);
            var scales = new System.Collections.Generic.List<float>();
            // The zoom is sampled after each of 180 single engine steps, so every local peak of
            // the scale can be found.
            for (int i = 0; i < 180; i++) { Engine.Step(); scales.Add(lcd.localScale.x); }
            Assert.Single(Enumerable.Range(1, 178), i => scales[i] > scales[i - 1] && scales[i] > scales[i + 1]); // the punch peaks once and eases back
            // All reels are stopped while the 4 s growth is still running, which is the release
            // that must be taken mid-growth.
            p.StopAll();
            p.Round(Role.None); // its zoom starts while the last one still grows
            p.Do("wait 1");
            // A second later the LCD must be back at unit scale with a centred pivot.
            Assert.Equal(Vector3.one, lcd.localScale);
            Assert.Equal(new Vector2(0.5f, 0.5f), lcd.pivot);
        }

        [Fact]
        public void STBackgroundFadesToTheDarkRedLoopInSTAndBackWhenSTEnds()
        {
            using var p = new Play();
            var gm = p.Enter();
            var img = p.Get<Image>("STDarkRedLoopImage");
            // In Normal the background image stays plain white.
            Assert.Equal(Color.white, img.color);
            Into(p, gm, State.PreST);
            p.Do("wait 0.5");
            // Half a second into ST it must sit at alpha 0.85 with no green or blue and red at
            // 0.28 at most.
            Assert.Equal(0.85f, img.color.a, 3);
            Assert.True(img.color.r <= 0.28f && img.color.g == 0f && img.color.b == 0f, $"black to deep red, was {img.color}");
            EndST(p, gm);
            Assert.Equal(Color.white, img.color);
        }
    }
}
