/*
 * StateManager's own flow, counted in engine frames rather than games: a direct ST, pre phases
 * from a composite chance, rewriting a fake pre, and how often a single chance starts a pre.
 */
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StateManagerTests
    {
        /// <summary>
        /// The slot scene is entered first, then its StateManager component is fetched by name.
        /// </summary>
        static StateManager Enter(Play p)
        {
            p.Enter();
            return p.Get<StateManager>("StateManager");
        }

        [Fact]
        public void DirectSTRunsTenFramesThenBackToNormal()
        {
            using var p = new Play();
            var sm = Enter(p);
            p.Do("click StateDirectST");
            Assert.Equal(StateManager.GameState.ST, sm.currentState);
            // Ten frames are enough to end a direct ST and log the change back to NORMAL.
            Engine.RunFrames(10);
            Assert.Equal(StateManager.GameState.NORMAL, sm.currentState);
            Assert.Contains("状態変更 → NORMAL", p.Out.ToString());
        }

        [Fact]
        public void ACompositeChanceStartsAPreThatResolvesOnItsCount()
        {
            using var p = new Play();
            var sm = Enter(p);
            Random.InitState(3);
            sm.OnCompositeChance();
            Assert.Contains(sm.currentState, new[] { StateManager.GameState.PRE_FAKE, StateManager.GameState.PRE_TRUE });
            // Seed 3 fixes the draw; after 17 frames the pre must have resolved to NORMAL, CZ or
            // ST.
            Engine.RunFrames(17);
            Assert.Contains(sm.currentState, new[] { StateManager.GameState.NORMAL, StateManager.GameState.CZ, StateManager.GameState.ST });
        }

        [Fact]
        public void RewriteTurnsOnlyAFakePreTrue()
        {
            using var p = new Play();
            var sm = Enter(p);
            // In NORMAL a rewrite has no pre to change, so the state stays NORMAL.
            sm.RewriteToTrue(StateManager.GameState.CZ);
            Assert.Equal(StateManager.GameState.NORMAL, sm.currentState);
            // Seeds are tried one after another, resetting to NORMAL each time, until a composite
            // chance gives PRE_FAKE.
            for (int seed = 0; sm.currentState != StateManager.GameState.PRE_FAKE; seed++)
            {
                sm.currentState = StateManager.GameState.NORMAL;
                Random.InitState(seed);
                sm.OnCompositeChance();
            }
            sm.RewriteToTrue(StateManager.GameState.CZ);
            Assert.Equal(StateManager.GameState.PRE_TRUE, sm.currentState);
            // The rewritten pre must then reach the CZ passed to the rewrite after 16 frames.
            Engine.RunFrames(16);
            Assert.Equal(StateManager.GameState.CZ, sm.currentState);
        }

        [Fact]
        public void ASingleChanceStartsAPreOnlyRarely()
        {
            using var p = new Play();
            var sm = Enter(p);
            int pres = 0;
            Random.InitState(11);
            // Each of the 400 tries starts from NORMAL, and between 10 and 60 pres is 2.5% to 15%
            // of them.
            for (int i = 0; i < 400; i++)
            {
                sm.currentState = StateManager.GameState.NORMAL;
                sm.OnSingleChance();
                if (sm.currentState != StateManager.GameState.NORMAL) pres++;
            }
            Assert.InRange(pres, 10, 60);
        }
    }
}
