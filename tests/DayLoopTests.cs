/*
 * Drives whole days through typed clicks, keys and waits: the start novel, the map and its
 * first-visit novel, the shops and machines open today, customer and guide-book novels, and the
 * two ways the trial ends. Each test builds its own Play, which resets the engine and deletes the
 * prefs file, so no state passes between tests; the assertions read the active scene, the session
 * and the text dump of the screen.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    public class DayLoopTests
    {
        [Fact]
        public void NewGamePlaysTheStartNovelAndNextGoesToTheRoom()
        {
            using var p = new Play();
            // The test checks both that the pending novel id was cleared and that Main_Start was
            // recorded as seen.
            p.Do("click NewGame", "click Next");
            Assert.Equal("ReturnHub", p.Scene);
            Assert.Equal(NovelId.None, p.Session.pendingNovelId);
            Assert.Contains(NovelId.Main_Start, p.Session.seenNovelEvents);
        }

        [Fact]
        public void TheFirstMapVisitOfDayOnePlaysItsNovelOnce()
        {
            using var p = new Play();
            p.Do("click Continue", "click ToMap");
            Assert.Equal(("NovelScene", "Main_Day1FirstMap"), (p.Scene, p.Text("NovelTitle")));
            // Return closes the novel onto the map (Hub); going to the room and back must not
            // start the novel again, which shows it plays once.
            p.Do("key Return");
            Assert.Equal("Hub", p.Scene);
            p.Do("click ToRoom", "click ToMap");
            Assert.Equal("Hub", p.Scene);
        }

        [Fact]
        public void TheMapOffersTheShopsOpenTodayWithTheDaysMachines()
        {
            using var p = new Play();
            // Space passes the day-one map novel, then each name Shop0 to Shop6 is looked for as
            // "Shop{k}: ", which the screen dump prints only for an active object that shows
            // something.
            p.Do("click Continue", "click ToMap", "key Space");
            var shops = Enumerable.Range(0, 7).Where(k => p.Screen.Contains($"Shop{k}: ")).ToArray();
            Assert.Equal(new[] { 0, 1, 2, 5 }, shops);
            Assert.False(p.Session.IsShopOpenToday(ShopId.Shop6));

            p.Do("click Shop0");
            Assert.Equal(ShopId.Shop0, p.Session.currentShop);
            Assert.Contains("Shop0Machine1: ", p.Screen);
            Assert.DoesNotContain("Shop0Machine2: ", p.Screen);
            // The settings are read before switching shops; index 1 is the one that machine 1 must
            // receive once the slot opens.
            var settings = p.Session.GetTodaySettingsForShop(ShopId.Shop0);
            p.Do("click Shop1");
            Assert.Contains("Shop1Machine4: ", p.Screen);
            Assert.DoesNotContain("Shop0Machine0: ", p.Screen);
            p.Do("click Shop0");

            p.Do("click Shop0Machine1");
            Assert.Equal("LoadingScene", p.Scene);
            Assert.Equal(settings[1], p.Session.currentSetting);
            // 1.5 s is enough for the loading screen, which opens the next scene after about a
            // second, to hand over to the slot.
            p.Do("wait 1.5");
            Assert.Equal("SlotScene", p.Scene);
            Assert.Equal(settings[1], p.Game().Field<int>("setting"));
            Assert.Equal("Hub", p.Session.lastShopSceneName);
        }

        [Fact]
        public void AtTheDaysEndTheRoomKeepsTheMapShut()
        {
            using var p = new Play();
            p.Do("click Continue");
            // The room clock starts at 10:00 (minute 75 shows 11:15), so minute 720 is 22:00.
            p.Session.minuteOfDay = 720;
            p.Do("click ToMap");
            Assert.Equal("ReturnHub", p.Scene);
        }

        [Fact]
        public void TheSameDayAndShopGiveTheSameSettingsInANewSession()
        {
            int[] first;
            // The first Play is disposed before the second is built, so the second session comes
            // from a fresh boot.
            using (var p = new Play()) first = p.Session.GetTodaySettingsForShop(ShopId.Shop2);
            using var q = new Play();
            Assert.Equal(first, q.Session.GetTodaySettingsForShop(ShopId.Shop2));
            Assert.Equal(5, first.Length);
        }

        [Fact]
        public void ACustomerTalksInTheirNovelAndTheShopComesBack()
        {
            using var p = new Play();
            p.Do("click Continue", "click ToMap", "key Space", "click Shop5", "click Shop5CustomerB");
            Assert.Equal("CustomerB_Shop5", p.Text("NovelTitle"));
            p.Do("click Next");
            Assert.Equal("Hub", p.Scene);
        }

        [Fact]
        public void TheDaysLastGameEndsTheTrialWithTheDemoEndingAndAFreshSession()
        {
            using var p = new Play();
            var gm = p.Enter();
            // One game short of the day's limit, so the single round below is the day's last.
            p.Session.gamesToday = p.Session.GetEffectiveMaxGamesPerDay() - 1;
            p.Round(Role.Bell);
            p.Do("wait 0.1");
            Assert.Equal(("NovelScene", "Main_Day7"), (p.Scene, p.Text("NovelTitle")));
            var old = p.Session;
            p.Do("click Next");
            Assert.Equal("StartScene", p.Scene);
            // A destroyed Unity object compares false, so this checks that the old session was
            // destroyed and that Session now returns a new one with day 1, no games and 2000
            // medals.
            Assert.False(old);
            Assert.Equal((1, 0, 2000), (p.Session.day, p.Session.gamesToday, p.Session.medals));
        }

        [Fact]
        public void SleepingInTheRoomEndsTheTrialTheSameWay()
        {
            using var p = new Play();
            p.Do("click Continue", "click Sleep");
            Assert.Equal("Main_Day7", p.Text("NovelTitle"));
            Assert.True(p.Session.destroyOnNextSceneAfterNovel);
            p.Do("click Next");
            Assert.Equal(("StartScene", 1), (p.Scene, p.Session.day));
        }

        [Fact]
        public void ABetThatLeavesNoMedalsIsGameOver()
        {
            using var p = new Play();
            var gm = p.Enter();
            // Three medals, so the bet that Space starts leaves none, which leads to the game-over
            // novel.
            p.Session.medals = 3;
            p.Do("key Space");
            Assert.Equal("NovelScene", p.Scene);
            Assert.Equal(p.Session.gameOverNovelId.ToString(), p.Text("NovelTitle"));
            p.Do("key Space");
            Assert.Equal(("StartScene", 2000), (p.Scene, p.Session.medals));
        }

        [Fact]
        public void AGuideBookPurchasePlaysItsNovelAndComesBack()
        {
            using var p = new Play();
            // The guide book costs 100 of the starting 2000 medals, so the exchange goes through
            // and its Gallery_1 novel plays.
            p.Do("click Continue", "click ToMap", "key Space", "click ToPrizeCounter", "click GuideBook", "click Exchange");
            Assert.Equal(("NovelScene", "Gallery_1"), (p.Scene, p.Text("NovelTitle")));
            p.Do("click Next");
            Assert.Equal(("PrizeHub", 1), (p.Scene, p.Session.guideLevel));
        }
    }
}
