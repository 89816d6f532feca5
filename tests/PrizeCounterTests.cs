/*
 * Walks to the prize counter with a set medal count and checks each item's message, the Exchange
 * button's state, the effects and costs of purchases, the refusals and the special-prize label.
 * The messages are matched exactly in Japanese, so a change of wording fails these tests.
 */
using Xunit;

namespace Tests
{
    public class PrizeCounterTests
    {
        /// <summary>
        /// Returns the Play undisposed; each test disposes it through using.
        /// </summary>
        static Play AtCounter(int medals)
        {
            var p = new Play();
            p.Session.medals = medals;
            p.Do("click Continue", "click ToMap", "key Space", "click ToPrizeCounter");
            Assert.Equal("PrizeHub", p.Scene);
            return p;
        }

        [Fact]
        public void SelectingAnItemShowsItsNameAndPriceAndOnlyThenTheExchangeButtonWorks()
        {
            using var p = AtCounter(20000);
            Assert.Equal("交換したいアイテムを選んでね", p.Text("Message"));
            // Before any item is chosen, the Exchange button is off.
            Assert.Contains("Exchange: image Exchange_button #FFFFFFFF | [button off]", p.Screen);
            foreach (var (button, text) in new[] { ("SpecialPrize", "特殊景品\n必要: 2500枚"), ("TimeItem", "時間アイテム\n必要: 500枚"),
                ("GuideBook", "攻略本\n必要: 100枚"), ("UnlockA", "シーン解禁 A\n必要: 1500枚"), ("AutoPlay", "オートプレイ解禁\n必要: 1950枚") })
            {
                p.Do("click " + button);
                Assert.StartsWith(text, p.Text("Message"));
            }
            p.Do("click UnlockA2");
            // A2 is refused before day 16, so the button stays off.
            Assert.Equal("シーン解禁 A2\n必要: 3000枚\n不可: 16日目から解禁", p.Text("Message"));
            Assert.Contains("Exchange: image Exchange_button #FFFFFFFF | [button off]", p.Screen);
        }

        [Fact]
        public void EachPurchaseHasItsEffectAndCostsItsPrice()
        {
            using var p = AtCounter(20000);
            p.Do("click SpecialPrize", "click Exchange", "click TimeItem", "click Exchange", "click UnlockC", "click Exchange",
                "click AutoPlay", "click Exchange");
            var gs = p.Session;
            Assert.Equal((1, true, true, true), (gs.specialPrizes, gs.timeItemBoughtToday, gs.unlockC, gs.autoPlayUnlocked));
            Assert.Equal(1f, gs.CurrentTimeSpeed);
            // 20000 minus 2500, 500, 1500 and 1950 leaves 13550 medals.
            Assert.Equal(20000 - 2500 - 500 - 1500 - 1950, gs.medals);
            Assert.Equal($"{gs.medals}", p.Text("Medals"));
            Assert.Contains("[sound] purchaseSE on GameSession", p.Out.ToString());

            p.Do("click TimeItem", "click Exchange");
            Assert.EndsWith("不可: 時間アイテムは1日1回まで", p.Text("Message"));
            // The second time item of the day is refused, and the host logs a click on a button
            // that is off.
            Assert.Contains("button Exchange is not interactable", p.Out.ToString());
            p.Do("click UnlockC");
            Assert.EndsWith("不可: すでに解禁済み", p.Text("Message"));

            // From day 16 on, B2 can be bought.
            gs.day = 16;
            p.Do("click UnlockB2", "click Exchange");
            Assert.True(gs.unlockB2);
            p.Do("click GuideBook", "click Exchange");
            Assert.Equal(1, gs.guideLevel);
            Assert.Contains(NovelId.Gallery_1, gs.unlockedGallery);
        }

        [Fact]
        public void NotEnoughMedalsIsRefusedAtTheExchange()
        {
            using var p = AtCounter(1000);
            p.Do("click UnlockA", "click Exchange");
            Assert.Equal("メダルが足りない", p.Text("Message"));
            Assert.Equal((1000, false), (p.Session.medals, p.Session.unlockA));
        }

        [Fact]
        public void TheSpecialPrizeLabelSaysSoldOutOnlyWhenAllTenAreBought()
        {
            using var p = AtCounter(5000);
            Assert.Equal("エンディングが変化しました 0/10", p.Text("SpecialPrizeLabel"));
            // With nine already bought, one more reaches the limit of ten and the label switches
            // to sold out.
            p.Session.specialPrizes = 9;
            p.Do("click SpecialPrize", "click Exchange");
            Assert.Equal("特殊景品は売り切れです 10/10", p.Text("SpecialPrizeLabel"));
            p.Do("click SpecialPrize");
            Assert.EndsWith("不可: 特殊景品は10個まで", p.Text("Message"));
        }
    }
}
