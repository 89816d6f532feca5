// The slot's presentation scripts, each doing its job when the state that drives it comes.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using State = GameManager.GameState;

namespace Tests
{
    /// <summary>
    /// Each test drives the machine into the state that a presentation script reacts to. It then
    /// reads sprite names, alphas, textures and log lines to see the result.
    /// </summary>
    public class SlotEffectsTests
    {
        /// <summary>
        /// Gives an empty string when there is no sprite, so the StartsWith and regex checks get a
        /// name rather than null.
        /// </summary>
        static string SpriteOf(Play p, string name) => p.Get<Image>(name).sprite?.name ?? "";
        static float Alpha(Play p, string name) => p.Get<Image>(name).color.a;

        [Fact]
        public void EffectsPlayBetThenStopFramesTheirDelayedSoundAndThePersistentBackground()
        {
            using var p = new Play();
            p.Enter();
            p.Bet(Role.ChanceLeft, "wait 0.3");
            // After 0.3 s the effect shows a maxBet frame in the weak or strong rank, numbered 00
            // to 02.
            Assert.Matches("^normal_(weak|strong)_maxBet_0[0-2]$", SpriteOf(p, "EffectImage"));
            p.StopAll(idle: false);
            Assert.Matches("^normal_(weak|strong)_stop3_0[0-2]$", SpriteOf(p, "EffectImage"));
            // Just after the third stop, the stop3 sound has not played yet. By 0.5 s the frames
            // reach _stop3_02 and the delayed sound is logged.
            Assert.DoesNotContain("_stop3_se", p.Out.ToString());
            p.Do("wait 0.5");
            Assert.EndsWith("_stop3_02", SpriteOf(p, "EffectImage"));
            Assert.Matches("normal_(weak|strong)_stop3_se on EffectSEDelayed", p.Out.ToString());
            Assert.DoesNotContain("_stop1_se", p.Out.ToString()); // cut by the next stop's effect before its delay
            var bg = p.Get<RawImage>("PersistentBG");
            // Keeps the current frame name, so the check 0.1 s later can show that the background
            // is still cycling its bg_00 to bg_02 frames.
            string frame = bg.texture.name;
            p.Do("wait 0.1");
            Assert.True(bg.enabled);
            Assert.Matches("^bg_0[0-2]$", bg.texture.name);
            Assert.NotEqual(frame, bg.texture.name);
        }

        [Fact]
        public void AnUpperSTStockFreezeShowsItsEffectAndTheRainbow()
        {
            using var p = new Play();
            var gm = p.Enter();
            // UpperST with 5 games left; ChanceLeft is the role that gives the stock freeze here.
            gm.InState(State.UpperST, "upperGame", 5);
            p.Bet(Role.ChanceLeft);
            // Stops reels until input locks, at most three stops. The stop where the freeze fires
            // can vary.
            for (int reel = 0; reel < 3 && !gm.Field<bool>("inputLocked"); reel++) p.Stop(reel);
            p.Do("wait 0.2");
            // After 0.2 s input is still locked, the stock stop effect is showing and the rainbow
            // is enabled.
            Assert.True(gm.Field<bool>("inputLocked"));
            Assert.StartsWith("freezeUpperStockStopEffect_", SpriteOf(p, "EffectImage"));
            Assert.True(p.Get<Image>("UpperStockRainbow").enabled);
        }

        /// <summary>Plays first CZ games (at most 20) until the effect shown starts with that prefix. A CZ game other than the fixed 6th/2nd/last plays its effect half the time.</summary>
        static void CZGamesUntil(Play p, GameManager gm, string prefix)
        {
            // Makes up to 20 tries. Each try resets czGame to 10 and bets; from the second try on,
            // the previous game is first stopped and play waits for idle. After 20 misses the
            // caller's assertion fails.
            for (int i = 0; i < 20 && !SpriteOf(p, "EffectImage").StartsWith(prefix); i++)
            {
                if (i > 0) { p.StopAll(idle: false); p.WaitIdle(); }
                gm.InState(State.CZ, "czGame", 10);
                p.Bet(Role.None, "wait 0.3");
            }
        }

        [Fact]
        public void CZKeyedEffectTurnsTheSpinningReelsBackAndDropsThePersistentBackground()
        {
            using var p = new Play();
            var gm = p.Enter();
            // Gets the three reel controllers by name, through a method group.
            var reels = new[] { "Reel1", "Reel2", "Reel3" }.Select(p.Get<ReelController>).ToArray();
            CZGamesUntil(p, gm, "czKeyed_A");
            Assert.StartsWith("czKeyed_A_maxBet", SpriteOf(p, "EffectImage"));
            // During the keyed effect all three reels have reverse-stop input blocked and the
            // persistent background is off. After 1 s the block has lifted.
            Assert.All(reels, r => Assert.True(r.IsReverseStopInputBlocked));
            Assert.False(p.Get<RawImage>("PersistentBG").enabled);
            p.Do("wait 1");
            Assert.All(reels, r => Assert.False(r.IsReverseStopInputBlocked));
        }

        /// <summary>
        /// Builds a timing set whose four lists (maxBet and the three stops) are all empty.
        /// </summary>
        static EffectManager.TimingLists Empty() => new EffectManager.TimingLists { maxBet = new(), stop1 = new(), stop2 = new(), stop3 = new() };

        [Fact]
        public void AnEmptyCZKeyedSetPlaysTheRankedCZPatternWithoutTurningTheReelsBack()
        {
            using var p = new Play();
            var gm = p.Enter();
            // Empties key A's CZ keyed set, so a CZ game with key A plays the ranked cz_ pattern
            // instead and leaves the reels unblocked.
            p.Get<EffectManager>("EffectManager").czKeyedABC.A = Empty();
            var reels = new[] { "Reel1", "Reel2", "Reel3" }.Select(p.Get<ReelController>).ToArray();
            CZGamesUntil(p, gm, "cz_");
            Assert.Matches("^cz_(weak|strong)_maxBet", SpriteOf(p, "EffectImage"));
            Assert.All(reels, r => Assert.False(r.IsReverseStopInputBlocked));
        }

        [Fact]
        public void EmptyPreKeyedSetsForTheLastGamesPlayTheRankedPrePattern()
        {
            using var p = new Play();
            var gm = p.Enter();
            var fx = p.Get<EffectManager>("EffectManager");
            (fx.preLast3KeyedABC.A, fx.preLast2KeyedABC.A, fx.preFinalTrueKeyedABC.A) = (Empty(), Empty(), Empty());
            // Empties key A's keyed sets for the pre's last three games. The loop then checks that
            // preGame counts down 3, 2, 1 and that each game shows the ranked preNone maxBet
            // frames.
            gm.InState(State.PreCZ, "preGame", 3);
            foreach (int remain in new[] { 3, 2, 1 })
            {
                Assert.Equal(remain, gm.Field<int>("preGame"));
                p.Bet(Role.None, "wait 0.3");
                Assert.Matches("^preNone_(weak|strong)_maxBet", SpriteOf(p, "EffectImage"));
                p.StopAll();
            }
        }

        [Fact]
        public void AfterTheEffectManagerIsDisabledAndEnabledItsVideoStillShowsAndEndsWithTheClip()
        {
            using var p = new Play();
            var gm = p.Enter();
            var fx = p.Get<EffectManager>("EffectManager").gameObject;
            // Turns the EffectManager's object off and on again before the ST game.
            fx.SetActive(false);
            fx.SetActive(true);
            gm.InState(State.ST, "stGame", 10);
            p.Bet(Role.ChanceLM);
            p.StopAll(idle: false);
            if (!p.Out.ToString().Contains("[video] stFirstGameNoticeEffect")) { p.Do("wait 5.1"); p.StopAll(idle: false); } // the hit's 5 s freeze came at stop 1 or 2
            p.Do("wait 0.1");
            // The video image is on once the notice plays. By 1.5 s later it is off and the
            // player's clip is cleared.
            Assert.True(p.Get<RawImage>("EffectVideo").enabled);
            p.Do("wait 1.5");
            Assert.False(p.Get<RawImage>("EffectVideo").enabled);
            Assert.Null(p.Get<UnityEngine.Video.VideoPlayer>("EffectVideoPlayer").clip);
        }

        [Fact]
        public void FirstSTGameHitPlaysTheNoticeVideoOnItsRawImageUntilTheClipEnds()
        {
            using var p = new Play();
            var gm = p.Enter();
            gm.InState(State.ST, "stGame", 10);
            p.Bet(Role.ChanceLM, "wait 0.3");
            // At the bet the notice video is not shown yet. It only comes after the hit's stops.
            Assert.False(p.Get<RawImage>("EffectVideo").enabled);
            p.StopAll(idle: false);
            if (!p.Out.ToString().Contains("[video] stFirstGameNoticeEffect")) { p.Do("wait 5.1"); p.StopAll(idle: false); } // the hit's 5 s freeze came at stop 1 or 2
            p.Do("wait 0.1");
            Assert.Contains("[video] stFirstGameNoticeEffect on EffectVideoPlayer", p.Out.ToString());
            Assert.Contains("[sound] stFirstGameNoticeEffect_se on EffectSE", p.Out.ToString());
            // The screen shows the video's raw image using EffectVideoTexture at full white.
            Assert.Contains("EffectVideo: raw EffectVideoTexture #FFFFFFFF", p.Screen);
            p.Do("wait 1.5");
            Assert.False(p.Get<RawImage>("EffectVideo").enabled);
        }

        [Fact]
        public void ReelLightShowsTheEffectLayerDuringTheGameThenTheRoleMaskAtTheThirdStop()
        {
            using var p = new Play();
            p.Enter();
            p.Bet(Role.ChanceRight, "wait 0.3");
            Assert.All(Enumerable.Range(1, 9), c => Assert.Contains($"ReelLight{c}: image none #FFEB0480", p.Screen)); // yellow, half
            p.StopAll(idle: false);
            p.WaitIdle();
            var lit = new[] { 3, 6, 9 };
            // Once idle, cells 3, 6 and 9 are clear and the other six sit at 0.6, so the mask
            // darkens every cell except the role's.
            Assert.All(Enumerable.Range(1, 9), c => Assert.Equal(lit.Contains(c) ? 0f : 0.6f, Alpha(p, $"ReelLight{c}"), 3));
            p.Bet(Role.None, "wait 0.3");
            Assert.All(Enumerable.Range(1, 9), c => Assert.NotEqual(0.6f, Alpha(p, $"ReelLight{c}"), 3)); // the next game lifts it
        }

        [Fact]
        public void FrameLampHoldsBlueAfterAReplayAndPulsesPinkInST()
        {
            using var p = new Play();
            var gm = p.Enter();
            p.Round(Role.Replay);
            // After a Replay, the left flash holds blue at alpha 0.65 and the right dim sits at
            // 0.25.
            Assert.Equal(new Color(0f, 0f, 1f, 0.65f), p.Get<Image>("FrameLampFlashLeft").color);
            Assert.Equal(0.25f, Alpha(p, "FrameLampDimRight"), 3);
            gm.InState(State.ST, "stGame", 10);
            p.Round(Role.None);
            var flash = p.Get<Image>("FrameLampFlashRight").color;
            // In ST the right flash is pink, with red 1 and green 0.35. Its alpha lies within 0.08
            // to 0.45 as it pulses, and the left dim is at 0.32.
            Assert.Equal((1f, 0.35f), (flash.r, flash.g));
            Assert.InRange(flash.a, 0.08f, 0.45f);
            Assert.Equal(0.32f, Alpha(p, "FrameLampDimLeft"), 3);
        }

        [Fact]
        public void FrameLampBlinksYellowForABellOverTheSTPulse()
        {
            using var p = new Play();
            var gm = p.Enter();
            gm.InState(State.ST, "stGame", 10);
            p.Round(Role.None);
            p.Bet(Role.Bell);
            p.StopAll(idle: false);
            var samples = new System.Collections.Generic.List<Color>();
            // Takes 20 samples 0.02 s apart. Every sample has yellow's red and green channels, and
            // at least one reaches alpha 0.9.
            for (int i = 0; i < 20; i++) { samples.Add(p.Get<Image>("FrameLampFlashLeft").color); p.Do("wait 0.02"); }
            Assert.All(samples, c => Assert.Equal((Color.yellow.r, Color.yellow.g), (c.r, c.g)));
            Assert.Contains(samples, c => Mathf.Approximately(c.a, 0.9f));
        }

        [Fact]
        public void SubLcdPlaysTheKeysFramesFallsBackToTheBaseFolderAndPlaysTheCZVideos()
        {
            using var p = new Play();
            var gm = p.Enter();
            string first = SpriteOf(p, "SubLCDImage");
            // The first sub-LCD frame is one of lcd_a_00 to lcd_a_02, and a different frame shows
            // 0.1 s later.
            Assert.Matches("^lcd_a_0[0-2]$", first);
            p.Do("wait 0.1");
            Assert.NotEqual(first, SpriteOf(p, "SubLCDImage"));
            p.Session.SetSelectedKey(GameSession.CharacterKey.B); // no SubLCD/NormalLCD/B folder: the base folder's frames, its subfolders' with them
            p.Bet(Role.None, "wait 0.3");
            var seen = new System.Collections.Generic.HashSet<string>();
            // Collects the frame names seen over about 0.6 s. lcd_00 being among them shows the
            // base folder's frames in use.
            for (int i = 0; i < 12; i++) { seen.Add(SpriteOf(p, "SubLCDImage")); p.Do("wait 0.05"); }
            Assert.Contains("lcd_00", seen);
            p.StopAll(idle: false);
            gm.InState(State.CZ, "czGame", 10);
            p.Bet(Role.None, "wait 0.3");
            Assert.Contains("[video] czBG_B on SubLCDBgVideoPlayer", p.Out.ToString());
            Assert.Contains("[video] czLCD_B on SubLCDVideoPlayer", p.Out.ToString());
            // In CZ, key B's videos play on both players. The frame image goes to alpha 0 and the
            // video image to 1.
            Assert.Equal((0f, 1f), (Alpha(p, "SubLCDImage"), p.Get<RawImage>("SubLCDVideo").color.a));
        }

        [Fact]
        public void AnSTHitBlackoutOnTheSubLcdStaysBlackThroughTheNextBet()
        {
            using var p = new Play();
            var gm = p.Enter();
            gm.InState(State.ST, "stGame", 5);
            p.Round(Role.ChanceLM); // the ST hit's 5 s freeze at a stop; the sub-LCD's blackout runs from its 3rd to its 8th second
            p.Bet(Role.None, "wait 0.1"); // the bonus prepare's game, with its own 5 s freeze
            Assert.Equal(Color.black, p.Get<Image>("SubLCDBg").color);
            Assert.Equal(0f, Alpha(p, "SubLCDImage"));
            p.StopAll();
            Assert.Equal(1f, p.Get<RawImage>("SubLCDBgVideo").color.a); // the blackout over, the bonus prepare's video shows
        }

        [Fact]
        public void SubLcdFreezeOverlayAndBlackoutsCancelEachOtherAndTheStateIsDrawnAgain()
        {
            using var p = new Play();
            var gm = p.Enter();
            var sub = gm.subLcd;
            (string, Color) Bg() => (SpriteOf(p, "SubLCDBg"), p.Get<Image>("SubLCDBg").color);
            // A 2 s blackout starts after 0.1 s. The freeze overlay is requested while it shows,
            // and once the overlay's time is over, the background is back to normalPreBG in white.
            sub.PlayBlackoutDelay(0.1f, 2f);
            p.Do("wait 0.5");
            sub.PlayDelayedFreezeOverlay(0.1f, 0.5f); // asked for while the timed blackout shows
            p.Do("wait 1");
            Assert.Equal(("normalPreBG", Color.white), Bg());
            // Reverses the order: the overlay runs first and a timed blackout is requested while
            // it shows. The background again returns to normalPreBG in white.
            sub.PlayDelayedFreezeOverlay(0.1f, 2f);
            p.Do("wait 0.5");
            sub.PlayBlackoutDelay(0.1f, 0.5f); // asked for while the freeze overlay shows
            p.Do("wait 1");
            Assert.Equal(("normalPreBG", Color.white), Bg());
            sub.PlayDelayedFreezeOverlay(0.1f, 2f);
            p.Do("wait 0.5");
            // A blackout that holds until the next game turns the background black. The bet
            // restores normalPreBG in white.
            sub.PlayBlackoutUntilNextGame(0.1f);
            p.Do("wait 0.5");
            Assert.Equal(Color.black, Bg().Item2);
            p.Bet(Role.None, "wait 0.1");
            Assert.Equal(("normalPreBG", Color.white), Bg());
        }

        [Fact]
        public void TickerScrollsItsTextInCZAndHidesInNormal()
        {
            using var p = new Play();
            var gm = p.Enter();
            var text = p.Get<TMPro.TextMeshProUGUI>("TickerText");
            // The ticker text starts disabled in Normal.
            Assert.False(text.enabled);
            gm.InState(State.CZ, "czGame", 10);
            p.Bet(Role.None, "wait 0.3");
            float y = text.rectTransform.anchoredPosition.y;
            p.Do("wait 0.1");
            Assert.True(text.enabled && p.Get<TMPro.TextMeshProUGUI>("TickerText_B").enabled);
            Assert.Equal(p.Get<VerticalTickerManager>("Ticker").alwaysText, text.text);
            // In CZ, both text objects are on and show alwaysText. Their y changes within 0.1 s,
            // so the text is scrolling.
            Assert.NotEqual(y, text.rectTransform.anchoredPosition.y);
            Assert.True(p.Get<Image>("TickerBG").enabled);
            gm.currentState = State.Normal;
            p.Do("wait 0.3");
            // Back in Normal, the text and its background hide within 0.3 s.
            Assert.False(text.enabled || p.Get<Image>("TickerBG").enabled);
        }

        [Fact]
        public void TickerShowsAgainWhenReenabledInCZ()
        {
            using var p = new Play();
            var gm = p.Enter();
            gm.InState(State.CZ, "czGame", 10);
            p.Bet(Role.None, "wait 0.3");
            var ticker = p.Get<VerticalTickerManager>("Ticker");
            // Disables and re-enables the component mid-CZ. After 0.3 s the text and its
            // background are shown again.
            ticker.enabled = false;
            ticker.enabled = true;
            p.Do("wait 0.3");
            Assert.True(p.Get<TMPro.TextMeshProUGUI>("TickerText").enabled && p.Get<Image>("TickerBG").enabled);
        }

        [Fact]
        public void StateImageShowsItsSpriteOnlyInItsStates()
        {
            using var p = new Play();
            var gm = p.Enter();
            // The state image is off in Normal. After an ST round it shows displaySprite.
            Assert.False(p.Get<Image>("StateImage").enabled);
            gm.InState(State.ST, "stGame", 10);
            p.Round(Role.None);
            Assert.True(p.Get<Image>("StateImage").enabled);
            Assert.Equal("displaySprite", SpriteOf(p, "StateImage"));
        }

        [Fact]
        public void BackgroundVideoPlaysAfterTheSTEndWhenNormalUsesTheSameClip()
        {
            using var p = new Play();
            var gm = p.Enter();
            var clip = gm.stKeyVideos.First(v => v.key == "A").clip;
            // Gives Normal's background the same clip as key A's ST video.
            gm.backgroundVideos.Add(new GameManager.StateVideo { state = State.Normal, clip = clip });
            gm.InState(State.ST, "stGame", 1);
            // The next bet returns to Normal, and 0.3 s later that shared clip is assigned and
            // playing.
            p.Round(Role.None); // the last ST game: its end screen forces the sprite
            p.Bet(Role.None, "wait 0.3");
            Assert.Equal(clip, gm.backgroundVideoPlayer.clip);
            Assert.True(gm.backgroundVideoPlayer.isPlaying);
        }

        [Fact]
        public void CZImageShowsOnlyInCZ()
        {
            using var p = new Play();
            var gm = p.Enter();
            // The CZ image is off in Normal. After a CZ bet and 0.3 s it shows czSprite.
            Assert.False(p.Get<Image>("CZImage").enabled);
            gm.InState(State.CZ, "czGame", 10);
            p.Bet(Role.None, "wait 0.3");
            Assert.True(p.Get<Image>("CZImage").enabled);
            Assert.Equal("czSprite", SpriteOf(p, "CZImage"));
        }
    }
}
