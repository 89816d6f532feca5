/*
 * Checks that session rules hold across a game and across a load: a bought unlock survives a slot
 * round, intimacy level 2 unlocks C, and a loaded day 5 brings that day's machine settings.
 */
using Xunit;

namespace Tests
{
    public class SessionRuleTests
    {
        [Fact]
        public void ABoughtSceneUnlockOutlivesTheNextGame()
        {
            using var p = new Play();
            p.Do("click Continue", "click ToMap", "key Space", "click ToPrizeCounter", "click UnlockB", "click Exchange");
            Assert.True(p.Session.unlockB);
            // 2000 medals minus the 1500 that UnlockB costs.
            Assert.Equal(500, p.Session.medals);
            p.Do("click BackToMap", "click Shop0", "click Shop0Machine0", "wait 1.5");
            p.Round(Role.Bell);
            Assert.True(p.Session.unlockB);
            p.Session.intimacyC.level = 2;
            p.Session.ApplyIntimacyUnlocks();
            Assert.True(p.Session.unlockC);
        }

        [Fact]
        public void ALoadedDayPlaysWithThatDaysMachineSettings()
        {
            using (var first = new Play())
            {
                first.Session.day = 5;
                first.Session.SaveGame(1);
            }
            using var p = new Play(keepSaves: true);
            p.Do("click Continue");
            // On day 5, shop 4 is strong and has two machines, while shop 0 keeps five.
            Assert.True(p.Session.IsTodayStrong(ShopId.Shop4));
            Assert.Equal(2, p.Session.GetTodaySettingsForShop(ShopId.Shop4).Length);
            Assert.Equal(5, p.Session.GetTodaySettingsForShop(ShopId.Shop0).Length);
        }
    }
}
