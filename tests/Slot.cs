// Driving the slot scene as a player would, reached from the map as the game reaches it.
using System.Reflection;
using UnityEngine;

namespace Tests
{
    public static class Slot
    {
        /// <summary>Continue (day 1), the map (its first-visit novel), shop 0, machine 0, the loading screen, the slot.</summary>
        public static GameManager Enter(this Play p, int machine = 0)
        {
            p.Do("click Continue", "click ToMap", "key Space", "click Shop0", $"click Shop0Machine{machine}", "wait 1.5");
            Xunit.Assert.Equal("SlotScene", p.Scene);
            return p.Game();
        }

        public static GameManager Game(this Play p) => p.Find<GameManager>("GameManager");

        /// <summary>A private field of the GameManager (the state that the code keeps for itself).</summary>
        public static T Field<T>(this GameManager gm, string name)
            => (T)typeof(GameManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(gm);

        public static void SetField(this GameManager gm, string name, object value)
            => typeof(GameManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(gm, value);

        /// <summary>Lets frames pass until the machine takes a bet again (no freeze, no spin, cooldown over), at most 60 s.</summary>
        public static void WaitIdle(this Play p)
        {
            p.Until(() => p.Game() is not GameManager gm || !gm.Field<bool>("inputLocked") && !gm.Field<bool>("isSpinning") && !gm.Field<bool>("betQueued")
                && !gm.Field<bool>("isBonusPrepareStop3Playing") && Time.time >= gm.Field<float>("nextBetAllowedAt"), 60f);
        }

        /// <summary>One game with the role forced as the Inspector's debugForceRole allows: MAX BET, then the three stops.</summary>
        public static void Round(this Play p, Role role)
        {
            p.Bet(role);
            p.StopAll();
        }

        /// <summary>MAX BET with the role forced, once the machine takes a bet; then the command given, if any.</summary>
        public static void Bet(this Play p, Role role, string then = null)
        {
            p.WaitIdle();
            var gm = p.Game();
            gm.debugForceRole = true;
            gm.forceRole = role;
            p.Do("key Space");
            if (then != null) p.Do(then);
        }

        /// <summary>Presses the stop of reel 0, 1 or 2 once the machine takes it (after a freeze, or the ST reel lock that holds a reel for seconds).</summary>
        public static void Stop(this Play p, int reel)
        {
            var gm = p.Game();
            p.Until(() => !gm || gm.Field<bool>("isSpinning") && !gm.Field<bool>("inputLocked") && Time.time >= gm.Field<float>("stopInputAllowedAt")
                && !gm.reel1.IsReverseStopInputBlocked && !gm.reel2.IsReverseStopInputBlocked && !gm.reel3.IsReverseStopInputBlocked);
            if (gm) p.Do(new[] { "key LeftArrow", "key DownArrow", "key RightArrow" }[reel]);
        }

        /// <summary>Puts the machine in a state with its game counter, as its own Start*_Immediate do, for the next bet.</summary>
        public static void InState(this GameManager gm, GameManager.GameState state, string counter, int games)
        {
            gm.currentState = state;
            gm.SetField(counter, games);
        }

        /// <summary>The three stops, each pressed once the machine takes it.</summary>
        public static void StopAll(this Play p, bool idle = true)
        {
            var gm = p.Game();
            for (int i = 0; i < 3 && gm; i++) p.Stop(i);
            p.Until(() => !gm || !gm.Field<bool>("isSpinning") && !gm.Field<bool>("waitingThirdReleaseResolve"));
            if (idle) p.WaitIdle();
        }

        /// <summary>Lets frames pass until done, at most that many seconds.</summary>
        public static void Until(this Play p, System.Func<bool> done, float seconds = 20f)
        {
            for (int i = 0; i < seconds * 60 && !done(); i++) Engine.Step();
            Xunit.Assert.True(done(), "timed out");
        }

        public static void Rounds(this Play p, Role role, int count)
        {
            for (int i = 0; i < count; i++) p.Round(role);
        }
    }
}
