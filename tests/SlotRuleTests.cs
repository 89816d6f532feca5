/*
 * Rules of GameManager that play alone cannot reach reliably, tested by setting its private fields
 * and invoking its non-public methods through reflection: the ST effect rank, the last UpperCZ
 * game's stop event, and dropping a freeze's queued sounds.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SlotRuleTests
    {
        /// <summary>
        /// The method is looked up by name among non-public instance methods; a wrong name makes
        /// GetMethod return null and the call throw.
        /// </summary>
        static object Call(GameManager gm, string method, params object[] args)
            => typeof(GameManager).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(gm, args);

        [Fact]
        public void AnSTGameThatWillHitGetsTheStrongEffectMostOfTheTime()
        {
            using var p = new Play();
            var gm = p.Enter();
            gm.currentState = GameManager.GameState.ST;
            gm.SetField("stHitPlannedThisGame", true);
            gm.SetField("stHitThisGame", false);
            // A fixed seed makes the 200 draws repeatable; the expected range of 110 to 170 strong
            // ranks is 55% to 85%.
            Random.InitState(7);
            int strong = Enumerable.Range(0, 200).Count(_ =>
                (EffectManager.EffectRank)Call(gm, "DecideEffectRank", Role.Bell, GameManager.GameState.ST) == EffectManager.EffectRank.Strong);
            Assert.InRange(strong, 110, 170);
        }

        [Fact]
        public void TheLastUpperCZGameRaisesTheLastGameStop()
        {
            using var p = new Play();
            var gm = p.Enter();
            p.Round(Role.Bell);
            bool fired = false;
            gm.OnCZLastGameStop3 += () => fired = true;
            gm.currentState = GameManager.GameState.UpperCZ;
            // With upperCzGame at 1 the next round is UpperCZ's last game, whose third stop must
            // raise the event.
            gm.SetField("upperCzGame", 1);
            p.Round(Role.Bell);
            Assert.True(fired);
        }

        [Fact]
        public void ANewFreezeDropsTheQueuedSoundsOfTheLastOne()
        {
            using var p = new Play();
            var gm = p.Enter();
            var fe = new GameManager.FreezeEvent();
            fe.freezeSounds.Add(new EffectManager.SoundEvent { delay = 1f, clip = Example.Kit.Clip("freezeVoice") });
            fe.keyedFreezeSounds.Add(new GameManager.FreezeEvent.KeyedFreezeSoundSet { key = "A" });
            fe.keyedFreezeSounds[0].sounds.Add(new EffectManager.SoundEvent { delay = 1f, clip = Example.Kit.Clip("freezeKeyVoice") });
            // Both sound sets are queued with a 1 s delay, and the freeze starts before either is
            // due.
            Call(gm, "PlayFreezeSounds", fe);
            Call(gm, "StartFreezeNow");
            p.Do("wait 1.5");
            // Half a second after they were due, no sound line may mention freeze.
            Assert.DoesNotContain("freeze", p.Out.ToString().Split('\n').Where(l => l.StartsWith("[sound]")).Aggregate("", (a, l) => a + l));
        }
    }
}
