// The slot's sound, as the scene wires it: state BGM, its cuts and fades, freeze sounds queued by id,
// bus volumes, GameManager's own sound effects and the BGM paused by a ThreeChance freeze.
using UnityEngine;
using Xunit;
using State = GameManager.GameState;

namespace Tests
{
    public class SlotAudioTests
    {
        /// <summary>Enters the slot and puts the machine in a state as the game's own Start*_Immediate does.</summary>
        static AudioSource InState(Play p, State state, string counter, int games)
        {
            // Enters the slot, then puts the machine straight into the given state with the named
            // counter set to the given number of remaining games.
            var gm = p.Enter();
            gm.InState(state, counter, games);
            // The short wait lets the state's music start before the source is read.
            p.Do("wait 0.1");
            // Returns the StateBGM source object, so the caller can watch its isPlaying, volume
            // and clip change as more steps run.
            return p.Get<AudioSource>("StateBGM");
        }

        /// <summary>
        /// Runs once for CZ and once for ST. With one game left, the round played here is the last
        /// game, so its third stop is what starts the fade.
        /// </summary>
        [Theory]
        [InlineData(State.CZ, "czGame")]
        [InlineData(State.ST, "stGame")]
        public void TheStatesBgmPlaysAndFadesOutAtTheLastGamesThirdStop(State state, string counter)
        {
            using var p = new Play();
            var bgm = InState(p, state, counter, 1);
            // The screen line shows the state's own clip, bgmCZ or bgmST, playing at full volume 1
            // before the fade.
            Assert.Contains($"StateBGM: plays bgm{state} vol 1", p.Screen);
            p.Bet(Role.None);
            p.StopAll(idle: false);
            p.Do("wait 1");
            // One second after the third stop the volume sits between 0.2 and 0.8, so this is a
            // gradual fade and not a cut. By 2.2 s the source has stopped and its clip is cleared.
            Assert.True(bgm.isPlaying && bgm.volume > 0.2f && bgm.volume < 0.8f, $"fading, vol {bgm.volume}");
            p.Do("wait 1.2");
            Assert.False(bgm.isPlaying);
            Assert.Null(bgm.clip);
        }

        [Fact]
        public void AHitInTheFirstSTGameCutsTheBgmAtTheThirdStop()
        {
            using var p = new Play();
            // Ten games remain, so the last-game fade cannot be what stops the music here.
            var bgm = InState(p, State.ST, "stGame", 10);
            // Setting stJustStarted marks this game as the first ST game, which is the case this
            // test covers.
            p.Game().SetField("stJustStarted", true);
            p.Bet(Role.ChanceLM);
            p.Stop(0);
            p.Stop(1);
            // The music is still playing after two stops, so the cut comes at the third stop and
            // not when the hit is drawn.
            Assert.Contains("StateBGM: plays bgmST", p.Screen);
            p.Stop(2);
            Assert.False(bgm.isPlaying);
        }

        [Fact]
        public void AnSTHitFreezeCutsTheBgmThreeSecondsAfterItFires()
        {
            using var p = new Play();
            var bgm = InState(p, State.ST, "stGame", 5);
            p.Bet(Role.ChanceLM);
            // Stops reels one at a time and breaks once pendingFreezeTiming reads None. The waits
            // below are counted from that stop, whichever reel it was.
            for (int reel = 0; reel < 3; reel++)
            {
                p.Stop(reel);
                if (p.Game().Field<object>("pendingFreezeTiming").ToString() == "None") break;
            }
            // Still playing at 2.8 s and stopped by 3.2 s, which brackets a cut at three seconds.
            p.Do("wait 2.8");
            Assert.True(bgm.isPlaying);
            p.Do("wait 0.4");
            Assert.False(bgm.isPlaying);
        }

        [Fact]
        public void FreezeSoundsPlayOnTheDelayedSourceEachAfterItsOwnDelay()
        {
            using var p = new Play();
            InState(p, State.PreFake, "preGame", 1);
            p.Bet(Role.None);
            p.StopAll(idle: false);
            // Right after the third stop neither freeze sound has played. The first appears by 0.5
            // s and the second only by 1.2 s, both on SEDelayed.
            Assert.DoesNotContain("freezePreLastSound", p.Out.ToString());
            p.Do("wait 0.5");
            Assert.Contains("[sound] freezePreLastSound1 on SEDelayed", p.Out.ToString());
            Assert.DoesNotContain("freezePreLastSound2", p.Out.ToString());
            p.Do("wait 0.7");
            Assert.Contains("[sound] freezePreLastSound2 on SEDelayed", p.Out.ToString());
        }

        [Fact]
        public void TheBinderPutsTheSlotsSourcesOnTheirBusVolumes()
        {
            using var p = new Play();
            p.Enter();
            // The binder sets the BGM to 0.8 and both effect sources to 0.9.
            Assert.Contains("StateBGM: plays bgmNormal vol 0.8", p.Screen);
            Assert.Equal(0.9f, p.Get<AudioSource>("SE").volume);
            Assert.Equal(0.9f, p.Get<AudioSource>("SEDelayed").volume);
        }

        [Fact]
        public void ARoundPlaysTheBetReelStopAndRoleSounds()
        {
            using var p = new Play();
            p.Enter();
            // Records the log length so that only output from this one round is searched.
            int from = p.Out.ToString().Length;
            p.Round(Role.Bell);
            var log = p.Out.ToString().Substring(from);
            int at = 0;
            // Each search starts where the previous clip was found, so the clips must appear in
            // this order. The trailing newline keeps "on SE" from matching "on SEDelayed".
            foreach (var clip in new[] { "seMaxBet", "seReelStart", "seStop1", "seStop2", "seStop3", "seBell" })
            {
                at = log.IndexOf($"[sound] {clip} on SE\n", at);
                Assert.True(at >= 0, clip);
            }
        }

        [Fact]
        public void AThreeChanceFreezePausesTheBgmUntilTheNextBet()
        {
            using var p = new Play();
            p.Enter();
            var bgm = p.Get<AudioSource>("StateBGM");
            // The BGM is paused with bgmNormal still assigned, not cleared. After the next bet the
            // log shows a resume with count 1, and the screen shows the BonusPrepareRed music.
            p.Bet(Role.ThreeChance);
            Assert.False(bgm.isPlaying);
            Assert.Equal("bgmNormal", bgm.clip.name);
            p.StopAll(idle: false);
            p.Bet(Role.None);
            Assert.Contains("resume BGM count=1", p.Out.ToString());
            Assert.Contains("StateBGM: plays bgmBonusPrepareRed", p.Screen);
        }
    }
}
