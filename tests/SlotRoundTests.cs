/*
 * One round's medal and counter bookkeeping, the symbol a forced role lands on the reels, and the
 * slot scene's two exit buttons.
 */
using Xunit;

namespace Tests
{
    public class SlotRoundTests
    {
        [Fact]
        public void ARoundCostsThreeLandsTheRoleAndCountsTheGame()
        {
            using var p = new Play();
            var gm = p.Enter();
            p.Round(Role.Bell);
            // A Bell costs the bet of 3 and pays 1, so 2000 becomes 1998 and the medal text shows
            // the same number.
            Assert.Equal(2000 - 3 + 1, p.Session.medals);
            Assert.Equal("1998", p.Text("Medals"));
            Assert.Equal(1, p.Session.gamesToday);
            // Bell stops at 1/6/11/16 on reels 1 and 2, 2/7/12/17 on reel 3: the top cell shows it.
            Assert.Contains(int.Parse(p.Get<UnityEngine.UI.Image>("Reel1Top").sprite.name.Substring(6)), new[] { 1, 6, 11, 16 });
            // Substring(6) drops the first six characters of the sprite name, leaving the stop
            // index to check.
            Assert.Contains(int.Parse(p.Get<UnityEngine.UI.Image>("Reel3Top").sprite.name.Substring(6)), new[] { 2, 7, 12, 17 });
        }

        [Fact]
        public void TheRoomButtonAsksFirstAndTheShopButtonGoesBackToTheShop()
        {
            using var p = new Play();
            p.Enter();
            p.Do("click ToRoomButton");
            Assert.Contains("ConfirmMessage: \"部屋に戻りますか？", p.Screen);
            p.Do("click No");
            Assert.DoesNotContain("ConfirmMessage", p.Screen);
            Assert.Equal("SlotScene", p.Scene);
            p.Do("click ToRoomButton", "click Yes");
            Assert.Equal("ReturnHub", p.Scene);

            // The route goes back into the slot scene through the map and a shop's machine; after
            // waiting 1.5 s, the shop button must return to Hub and record it as the last shop
            // scene.
            p.Do("click ToMap", "click Shop1", "click Shop1Machine0", "wait 1.5", "click ToShopButton");
            Assert.Equal(("Hub", "Hub"), (p.Scene, p.Session.lastShopSceneName));
        }
    }
}
