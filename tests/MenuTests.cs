/*
 * Checks the start menu, the save slots, the loading screen, the character choice and the room
 * display through typed commands. Saves outlive a Play only when the next one passes keepSaves,
 * which keeps the prefs file that a plain Play deletes; the session itself is rebuilt at every
 * boot.
 */
using System.Linq;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class MenuTests
    {
        [Fact]
        public void NewGameResetsTheSessionAndPlaysTheStartNovel()
        {
            using var p = new Play();
            // These values are set before NewGame to show that it replaces them with 2000 medals
            // and day 1.
            p.Session.medals = 5;
            p.Session.day = 9;
            p.Do("click NewGame");
            Assert.Equal("NovelScene", p.Scene);
            Assert.Equal(NovelId.Main_Start, p.Session.pendingNovelId);
            Assert.Equal("Main_Start", p.Text("NovelTitle"));
            Assert.Equal((2000, 1), (p.Session.medals, p.Session.day));
        }

        [Fact]
        public void ContinueLoadsSlotOneThenTheRoom()
        {
            using (var first = new Play())
            {
                first.Session.day = 4;
                first.Session.medals = 1234;
                first.Session.UnlockBonusScene5("B");
                // Slot 1 is written inside the first Play; disposing that Play resets the engine
                // but leaves the prefs file.
                first.Session.SaveGame(1);
            }
            using var p = new Play(keepSaves: true);
            // Booting does not load slot 1; the saved values arrive only with Continue.
            Assert.Equal(2000, p.Session.medals);
            p.Do("click Continue");
            Assert.Equal("ReturnHub", p.Scene);
            Assert.Equal((1234, 4), (p.Session.medals, p.Session.day));
            Assert.True(p.Session.IsBonusScene5Unlocked("B"));
        }

        [Fact]
        public void ContinueWithAnEmptySlotKeepsTheSession()
        {
            using var p = new Play();
            // With slot 1 empty, Continue still goes to the room, and the session stays as it was
            // at boot.
            p.Do("click Continue");
            Assert.Equal("ReturnHub", p.Scene);
            Assert.Equal(2000, p.Session.medals);
        }

        [Fact]
        public void LoadPanelOpensAndCloses()
        {
            using var p = new Play();
            Assert.DoesNotContain("Slot1Title", p.Screen);
            p.Do("click OpenLoad");
            Assert.Contains("Slot1Title: \"SLOT 1\"", p.Screen);
            p.Do("click CloseLoad");
            Assert.DoesNotContain("Slot1Title", p.Screen);
        }

        [Fact]
        public void SlotsSaveLoadDeleteAndOutliveTheProgram()
        {
            using (var first = new Play())
            {
                // Space skips the start novel, then C is chosen on the character screen before the
                // save to slot 3.
                first.Do("click NewGame", "key Space", "click Character", "click SelectC");
                first.Session.minuteOfDay = 390;
                first.Session.intimacyC.level = 2;
                first.Do("click Slot3Save");
                // Minute 390 shows as 16:30, since minute 0 is 10:00 on the clock.
                Assert.Equal("DAY 1|16:30|MEDAL2000|KEY C|LV 2",
                    string.Join("|", new[] { "Day", "Time", "Medal", "Key", "Level" }.Select(f => first.Text("Slot3" + f))));
                Assert.Equal("EMPTY", first.Text("Slot2Status"));
            }
            using var p = new Play(keepSaves: true);
            p.Do("click OpenLoad");
            Assert.Equal("KEY C", p.Text("Slot3Key"));
            // Slot 2 is empty, so loading it leaves the menu on StartScene.
            p.Do("click Slot2Load");
            Assert.Equal("StartScene", p.Scene);
            p.Do("click Slot3Load");
            Assert.Equal("ReturnHub", p.Scene);
            Assert.Equal((390, GameSession.CharacterKey.C), (p.Session.minuteOfDay, p.Session.selectedKey));
            p.Do("click Slot3Delete");
            Assert.Equal("EMPTY", p.Text("Slot3Status"));
            Assert.Equal("", p.Text("Slot3Day"));
            Assert.False(p.Session.HasSaveData(3));
        }

        [Fact]
        public void LoadingScreenTurnsItsFramesAndOpensTheNextSceneAfterASecond()
        {
            using var p = new Play();
            p.Session.nextSceneName = "ReturnHub";
            UnityEngine.SceneManagement.SceneManager.LoadScene("LoadingScene");
            p.Do("wait 0.1");
            var image = p.Get<Image>("Loading");
            var seen = new System.Collections.Generic.HashSet<string>();
            // Eight samples 0.1 s apart, after the first 0.1 s, span 0.9 s; at least four
            // different sprites must appear, and the scene must not have changed yet.
            for (int i = 0; i < 8; i++) { seen.Add(image.sprite.name); p.Do("wait 0.1"); }
            Assert.True(seen.Count >= 4);
            Assert.Equal("LoadingScene", p.Scene);
            // 0.3 s more brings the total to 1.2 s, past the one second after which the loading
            // screen opens the room.
            p.Do("wait 0.3");
            Assert.Equal("ReturnHub", p.Scene);
        }

        [Fact]
        public void ChoosingACharacterHighlightsItsFrameAndSetsTheKey()
        {
            using var p = new Play();
            p.Do("click Continue", "click Character", "click SelectB");
            Assert.Equal(GameSession.CharacterKey.B, p.Session.selectedKey);
            Assert.DoesNotContain("SelectA", p.Screen);
            p.Do("click Character");
            // Reopening the screen shows the frames not chosen at alpha 0.2 and the chosen B at 1.
            Assert.Equal(new[] { 0.2f, 1f, 0.2f }, new[] { "FrameA", "FrameB", "FrameC" }.Select(f => p.Get<Image>(f).color.a));
        }

        [Fact]
        public void RoomShowsTheClockTheDayArtAndTheSpecialPrizes()
        {
            using var p = new Play();
            p.Session.minuteOfDay = 75;
            p.Session.specialPrizes = 3;
            p.Do("click Continue", "wait 0.3");
            Assert.Equal(("DAY 1", "11:15", "3/10"), (p.Text("Day"), p.Text("Time"), p.Text("SpecialPrizeCount")));
            Assert.Equal("beforeUnlockSprite", p.Get<Image>("DayArt").sprite.name);
            Assert.DoesNotContain("Day16Poster", p.Screen);

            p.Session.day = 16;
            // The room is loaded again so that it is built for day 16, which swaps the day art and
            // shows the poster.
            UnityEngine.SceneManagement.SceneManager.LoadScene("ReturnHub");
            p.Do("wait 0.3");
            Assert.Equal("afterUnlockSprite", p.Get<Image>("DayArt").sprite.name);
            Assert.Contains("Day16Poster", p.Screen);
            Assert.Equal("DAY 16", p.Text("Day"));
        }
    }
}
