// The slot machine's state flow (GameManager and its partial files): bonus, ST, CZ, upper CZ/ST,
// the pre phases, freezes, auto play, the bet queue and the free game after a Replay.
using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using S = GameManager.GameState;

namespace Tests
{
    public class SlotFlowTests
    {
        [Fact]
        public void ThreeChanceLeadsThroughRedPrepareAndBonusToSTAndItsEnd()
        {
            using var p = new Play();
            var gm = p.Enter();
            p.Round(Role.ThreeChance);
            Assert.Equal(S.Normal, gm.currentState); // only reserved: the switch comes with the next bet
            Assert.Equal(S.BonusPrepareRed, Bet(p, Role.RedSeven));
            p.StopAll();
            Assert.Equal(S.Bonus, gm.currentState);
            Assert.Equal("226", p.Text("BonusRemain"));
            for (int g = 1; g <= 16; g++)
            {
                int before = p.Session.medals;
                p.Round(Role.Bell);
                Assert.Equal(before - 3 + 15, p.Session.medals);
                Assert.Equal(Math.Max(0, 226 - 15 * g).ToString(), p.Text("BonusRemain"));
                Assert.Equal(S.Bonus, gm.currentState);
            }
            Assert.Equal(S.ST, Bet(p, Role.None)); // 240 >= 226: ST starts with the next bet
            p.StopAll();
            Assert.Equal("9", p.Text("STRemain"));
            for (int g = 0; g < 9; g++) p.Round(Role.None);
            Assert.Equal(S.ST, gm.currentState);
            Assert.Equal(S.Normal, Bet(p, Role.None));
        }

        [Fact]
        public void BlueSevenInTheBonusLeadsToUpperSTWhoseStockEndsInRedPrepare()
        {
            using var p = new Play();
            var gm = p.Enter();
            p.Round(Role.ThreeChance);
            p.Round(Role.RedSeven);
            int before = p.Session.medals;
            p.Round(Role.BlueSeven);
            Assert.Equal((before - 3, 0), (p.Session.medals, gm.CurrentBonusMedal)); // a seven pays nothing
            for (int g = 0; g < 16; g++) p.Round(Role.Bell);
            Assert.Equal(S.UpperST, Bet(p, Role.ChanceLeft));
            Assert.Equal(1, gm.GetSTLampStockCount()); // entering UpperST gives one stock
            p.StopAll();
            Assert.Equal((2, "9"), (gm.GetSTLampStockCount(), p.Text("STRemain"))); // a chance adds one
            for (int g = 0; g < 9; g++) p.Round(Role.R1);
            Assert.Equal((S.UpperST, 2), (gm.currentState, gm.GetSTLampStockCount()));
            Assert.Equal(S.BonusPrepareRed, Bet(p, Role.RedSeven));
            Assert.Equal(1, gm.GetSTLampStockCount());
        }

        [Theory]
        [InlineData(Role.ChanceLM, S.ST)]   // 2 points a game: 20
        [InlineData(Role.None, S.Normal)]   // at most 1 point a game: 10 or less
        public void CZRunsTenGamesOfPointsWithSideLampTiersThenEndsByItsPoints(Role role, S end)
        {
            using var p = new Play();
            var gm = p.Enter();
            gm.czFinalSuccessPt = 11; // Inspector value: above the 10 points that plain games can reach
            Assert.Equal(S.CZ, EnterFromPre(p, S.PreCZ, role));
            Assert.Equal(("10", Color.white), (p.Text("CZRemain"), p.Get<Image>("SideLampLight").color));
            p.StopAll();
            int tier = 0, point = 0;
            for (int g = 1; g <= 10; g++)
            {
                if (g > 1) p.Round(role);
                int pt = gm.GetCZPointForReelColor(), t = gm.GetCurrentCZSideLampTier();
                Assert.InRange(pt - point, 0, role == Role.None ? 1 : 2);
                Assert.InRange(t - tier, 0, 1); // a tier climbs one step at most each game...
                Assert.True(t <= Math.Min(4, pt / 2), $"tier {t} at {pt} points"); // ...and only as far as the points allow
                Assert.Equal(SideTiers[t], p.Get<Image>("SideLampLight").color);
                Assert.Equal((10 - g).ToString(), p.Text("CZRemain"));
                (tier, point) = (t, pt);
            }
            // Ten 70% draws to climb that all missed would leave it white (p = 0.3^10).
            if (role == Role.ChanceLM) Assert.True(tier >= 1);
            Assert.Equal(S.CZ, gm.currentState);
            Assert.Equal(end, Bet(p, Role.None));
            Assert.False(p.Get<TMPro.TMP_Text>("CZRemain").enabled);
        }

        [Fact]
        public void AFullJealousGaugeOfAnotherKeyTurnsCZIntoUpperCZThatEndsInBluePrepare()
        {
            using var p = new Play();
            var gm = p.Enter();
            p.Session.intimacyB.level = 2; // jealousy on for B
            p.Session.jealousPtB = 1000;
            Assert.Equal(S.UpperCZ, EnterFromPre(p, S.PreCZ));
            Assert.Equal((0, "5"), (p.Session.jealousPtB, p.Text("CZRemain")));
            p.StopAll();
            for (int g = 0; g < 4; g++) p.Round(Role.None);
            Assert.Equal(S.UpperCZ, gm.currentState);
            Assert.Equal(S.BonusPrepareBlue, Bet(p, Role.None)); // whatever the points
            Assert.True(gm.LastBonusFromUpperCZ);
            Assert.Equal("B", gm.CurrentBonusKey);
        }

        [Theory]
        [InlineData(S.PreFake, S.Normal)]
        [InlineData(S.PreBonus, S.BonusPrepareRed)]
        [InlineData(S.PreCZ, S.CZ)]
        [InlineData(S.PreST, S.ST)]
        public void APrePhaseResolvesWhenItsGamesRunOut(S pre, S next)
        {
            using var p = new Play();
            var gm = p.Enter();
            gm.currentState = pre;
            gm.SetField("preGame", 2);
            p.Round(Role.None);
            Assert.Equal((pre, 1), (gm.currentState, gm.Field<int>("preGame")));
            p.Round(Role.None);
            // A fake ends at once; a true one switches with the next bet.
            Assert.Equal(pre == S.PreFake ? S.Normal : pre, gm.currentState);
            Assert.Equal(next, Bet(p, Role.None));
        }

        [Fact]
        public void AComplexChanceStartsAPrePhaseAndThreeChanceRewritesAFakeAtOnce()
        {
            using var p = new Play();
            var gm = p.Enter();
            p.Round(Role.ChanceLM);
            // True or fake pre (or a direct PreBonus of 24), whatever the draw.
            Assert.Contains(gm.currentState, new[] { S.PreFake, S.PreBonus, S.PreCZ, S.PreST });
            Assert.Contains(gm.Field<int>("preGame"), new[] { 8, 9, 16, 17, 24 });
            gm.currentState = S.PreFake;
            gm.SetField("preGame", 8);
            p.Round(Role.ThreeChance);
            Assert.Equal((S.BonusPrepareRed, 0), (gm.currentState, gm.Field<int>("preGame")));
        }

        [Fact]
        public void AHitInSTLeadsToABonusPrepare()
        {
            using var p = new Play();
            var gm = p.Enter();
            Assert.Equal(S.ST, EnterFromPre(p, S.PreST));
            p.StopAll();
            p.Round(Role.ChanceLM); // a complex chance always hits in ST
            Assert.Equal((S.ST, 8), (gm.currentState, gm.Field<int>("stGame")));
            Assert.Contains(Bet(p, Role.RedSeven), new[] { S.BonusPrepareRed, S.BonusPrepareBlue });
        }

        [Fact]
        public void AFreezeLocksInputForItsTime()
        {
            using var p = new Play();
            var gm = p.Enter();
            gm.freezeThreeChanceGlobal.seconds = 2f;
            Bet(p, Role.ThreeChance);
            float start = Time.time;
            Assert.True(gm.Field<bool>("inputLocked"));
            Assert.False(gm.Field<bool>("isSpinning")); // the freeze holds the spin start
            p.Do("wait 1", "key Space", "key Return", "key LeftArrow");
            Assert.Equal(1997, p.Session.medals);
            Assert.False(gm.Field<bool>("betQueued"));
            Assert.False(gm.Field<bool>("isSpinning"));
            p.Until(() => !gm.Field<bool>("inputLocked"));
            Assert.InRange(Time.time - start, 1.95f, 2.05f);
            Assert.True(gm.Field<bool>("isSpinning"));
        }

        [Fact]
        public void AutoPlayRunsWithAOnlyOnceUnlocked()
        {
            using var p = new Play();
            var gm = p.Enter();
            p.Do("key A", "wait 3");
            Assert.False(gm.autoPlay);
            Assert.Equal((0, 2000), (p.Session.gamesToday, p.Session.medals));
            p.Session.autoPlayUnlocked = true;
            p.Do("key A", "wait 8");
            Assert.True(gm.autoPlay);
            Assert.True(p.Session.gamesToday >= 2, $"{p.Session.gamesToday} games");
            p.Do("key A");
            int games = p.Session.gamesToday;
            p.Do("wait 5");
            Assert.False(gm.autoPlay);
            Assert.Equal(games, p.Session.gamesToday);
        }

        [Fact]
        public void ABetDuringTheCooldownIsQueuedAndRunsWhenItEnds()
        {
            using var p = new Play();
            var gm = p.Enter();
            Bet(p, Role.None);
            p.StopAll(idle: false);
            float allowAt = gm.Field<float>("nextBetAllowedAt");
            Assert.True(Time.time < allowAt - 0.5f);
            p.Do("key Space");
            Assert.True(gm.Field<bool>("betQueued"));
            Assert.Equal((1997, false), (p.Session.medals, gm.Field<bool>("isSpinning")));
            p.Until(() => gm.Field<bool>("isSpinning"));
            Assert.InRange(Time.time, allowAt, allowAt + 0.02f);
            Assert.Equal((1994, false), (p.Session.medals, gm.Field<bool>("betQueued")));
        }

        [Fact]
        public void AfterAReplayTheNextGameCostsNothing()
        {
            using var p = new Play();
            p.Enter();
            p.Round(Role.Replay);
            Assert.Equal(1997, p.Session.medals);
            p.Round(Role.None);
            Assert.Equal(1997, p.Session.medals);
            p.Round(Role.None);
            Assert.Equal(1994, p.Session.medals);
        }

        // The side lamp's colour for CZ tiers 0..4: white, blue, yellow, green, red.
        static readonly Color[] SideTiers =
        {
            Color.white, new Color(0.20f, 0.55f, 1f), new Color(1f, 0.90f, 0.20f), new Color(0.20f, 1f, 0.35f), new Color(1f, 0.20f, 0.25f),
        };

        /// <summary>A pre phase on its last game (set as the Inspector would), one game, then the bet that leaves it.</summary>
        static S EnterFromPre(Play p, S pre, Role first = Role.None)
        {
            var gm = p.Game();
            gm.currentState = pre;
            gm.SetField("preGame", 1);
            p.Round(Role.None);
            return Bet(p, first);
        }

        /// <summary>MAX BET with the role forced; returns the state the game is played in.</summary>
        static S Bet(Play p, Role role)
        {
            p.Bet(role);
            return p.Game().currentState;
        }
    }
}
