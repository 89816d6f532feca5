/*
 * Shared UI helpers checked on the screen the play opens on and in the slot scene: the session's
 * click sound, the BGM slider, button tints, image hit thresholds and frame animation.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class UiWidgetTests
    {
        /// <summary>
        /// Splitting the output on the click-sound line yields one more piece than the number of
        /// times it occurs.
        /// </summary>
        static int Clicks(Play p) => p.Out.ToString().Split("[sound] clickSe on GameSession").Length - 1;

        [Fact]
        public void EveryButtonClickPlaysTheSessionsClickSound()
        {
            using var p = new Play();
            p.Do("click OpenLoad", "click CloseLoad");
            // Each of the two clicks must play the click sound exactly once.
            Assert.Equal(2, Clicks(p));
        }

        [Fact]
        public void AButtonThatWiresItsClickInCodeKeepsTheScenesClickSound()
        {
            using var p = new Play();
            p.Enter();
            p.Do("click ToRoomButton");
            int before = Clicks(p);
            p.Do("click No");
            // The No button, wired in code, must still add exactly one click sound, neither none
            // nor two.
            Assert.Equal(before + 1, Clicks(p));
        }

        [Fact]
        public void TheBgmSliderStartsAtTheSourcesVolumeAndSetsIt()
        {
            using var p = new Play();
            // The slider starts at the BGM source's volume of 0.8, and sliding it to 0.25 must set
            // the source and show on screen.
            Assert.Contains("BgmVolume: [slider 0.8]", p.Screen);
            p.Do("slide BgmVolume 0.25");
            Assert.Equal(0.25f, p.Get<AudioSource>("BGM").volume);
            Assert.Contains("BGM: plays bgm_title vol 0.25", p.Screen);
        }

        [Fact]
        public void ButtonAutoColorGivesTheButtonItsTintsAndAnOpaqueGraphic()
        {
            using var p = new Play();
            var b = p.Get<Button>("NewGame");
            // The normal tint is transparent white and the pressed tint black at alpha 200, while
            // the button's graphic stays fully opaque.
            Assert.Equal((Color)new Color32(255, 255, 255, 0), b.colors.normalColor);
            Assert.Equal((Color)new Color32(0, 0, 0, 200), b.colors.pressedColor);
            Assert.Equal(1f, b.targetGraphic.color.a);
            Assert.Contains("NewGame: image NewGame_button #FFFFFFFF hit>=0.1 | [button tint #FFFFFF00]", p.Screen);
        }

        [Fact]
        public void IgnoreTransparentUIImageSetsTheImagesHitThreshold()
        {
            using var p = new Play();
            // The image ignores clicks where its alpha is below 0.1.
            Assert.Equal(0.1f, p.Get<Image>("Continue").alphaHitTestMinimumThreshold);
        }

        [Fact]
        public void FrameSpriteAnimatorTurnsItsFramesAndLoops()
        {
            using var p = new Play();
            var logo = p.Get<Image>("TitleLogo");
            var seen = new System.Collections.Generic.List<string>();
            // Five samples taken 1/12 s apart read four frames and then the first again, so the
            // logo loops over four frames.
            for (int i = 0; i < 5; i++) { seen.Add(logo.sprite.name); p.Do($"wait {1f / 12f}"); }
            Assert.Equal(new[] { "TitleLogo_00", "TitleLogo_01", "TitleLogo_02", "TitleLogo_03", "TitleLogo_00" }, seen);
        }
    }
}
