// SlotScene, its presentation: the effect manager with its pattern tables, video, sounds and
// persistent background; the reel light overlay and the frame lamps; the sub-LCD, the vertical
// ticker and the two state images. Each is wired to the objects it drives, as the scene holds them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Fx = EffectManager;
using State = GameManager.GameState;

namespace Example
{
    public static partial class Scenes
    {
        /// <summary>
        /// Each table and ABC set is built fresh from placeholder names, so the stop-3 clearing
        /// further down has to follow the "st" table it edits. After the tables, the reel light
        /// overlay and the frame lamps are built and handed to GameManager.
        /// </summary>
        static partial void WireEffects(SlotRefs s)
        {
            var gm = s.Game;
            var fx = s.Effects;
            // Parented to the canvas rather than to the effect manager, unlike the sources below.
            fx.upperStEffectImage = Kit.Image("UpperSTEffectImage", s.Canvas);
            // The effect manager keeps its own main and delayed sources, while the router created
            // next gets a separate pair of its own.
            fx.sfxSource = Kit.Source("EffectSE", fx.transform);
            fx.sfxDelayedSource = Kit.Source("EffectSEDelayed", fx.transform);
            var router = Kit.Add<SfxRouter>("EffectSfxRouter", fx.transform);
            router.mainSource = Kit.Source("RouterSE", router.transform);
            router.delayedSource = Kit.Source("RouterSEDelayed", router.transform);
            fx.sfx = router;

            (fx.effectVideoRawImage, fx.effectVideoPlayer) = Kit.VideoLayer("EffectVideo", s.Canvas);
            // Backgrounds for this image load from the Resources path set on the next line.
            fx.persistentBgRawImage = Kit.Raw("PersistentBG", s.Canvas);
            fx.persistentBgResourcesFolder = "Effect/PersistentBG";
            // The CZ keyed reverse drives the scene's own reels.
            fx.czReverseTargetReels = s.Reels;
            fx.enableCZKeyedReverse = true;

            // Every Table call returns one weak and one strong pattern, both keyed "A", so each
            // rank here offers a single choice.
            fx.normalCommonPatterns = Table("normalCommon");
            fx.normalPatterns = Table("normal");
            fx.prePatterns = Table("pre");
            fx.preNonePatterns = Table("preNone");
            fx.czPatterns = Table("cz");
            fx.stPatterns = Table("st");
            // In ST the third stop belongs to the first-game notice (GameManager.stFirstGameNoticeEffect),
            // which a planned stop-3 effect would replace at once.
            fx.stPatterns.weak[0].timings.stop3.Clear();
            fx.stPatterns.strong[0].timings.stop3.Clear();
            fx.bonusPatterns = Table("bonus");
            fx.upperPatterns = Table("upper");
            // Each Abc set holds three timing lists, named for example preLast3_A, preLast3_B and
            // preLast3_C.
            fx.preLast3KeyedABC = Abc("preLast3");
            fx.preLast2KeyedABC = Abc("preLast2");
            fx.preLast1KeyedABC = Abc("preLast1");
            fx.czKeyedABC = Abc("czKeyed");
            fx.preFinalTrueKeyedABC = Abc("preFinalTrue");
            fx.preFinalFailKeyedABC = Abc("preFinalFail");
            fx.czFixed5WeakABC = Abc("czFixed5Weak");
            fx.czFixed5StrongABC = Abc("czFixed5Strong");
            fx.czFixed9WeakABC = Abc("czFixed9Weak");
            fx.czFixed9StrongABC = Abc("czFixed9Strong");
            fx.czFixedFinalFailABC = Abc("czFixedFinalFail");
            fx.czFixedFinalSuccessABC = Abc("czFixedFinalSuccess");
            // Games count from 1: Seq("upperCzA_", 5) yields timings upperCzA_1 to upperCzA_5,
            // each with effects such as upperCzA_1_maxBet and upperCzA_1_stop2.
            List<Fx.TimingLists> Seq(string name, int games) => Enumerable.Range(1, games).Select(g => Timings($"{name}{g}")).ToList();
            fx.upperCzFixedSeqABC = new Fx.TimingSequenceABC { A = Seq("upperCzA_", 5), B = Seq("upperCzB_", 5), C = Seq("upperCzC_", 5) };
            // Each key gets exactly one jealousy entry.
            List<Fx.JealousEntry> Jealous(string key) => new List<Fx.JealousEntry> { new Fx.JealousEntry { timings = Timings("jealous" + key) } };
            fx.jealousyEntriesABC = new Fx.JealousEntriesABC { A = Jealous("A"), B = Jealous("B"), C = Jealous("C") };
            // One sequence per key, with id "A1", "B1" or "C1" and sixteen steps built from
            // bonusA1_1 to bonusA1_16 and so on.
            List<Fx.BonusSequence> Bonus(string key) => new List<Fx.BonusSequence>
            {
                new Fx.BonusSequence { id = key + "1", steps16 = Seq($"bonus{key}1_", 16).Select(t => new Fx.BonusStep { timings = t }).ToList() },
            };
            fx.bonusABC = new Fx.BonusSequencesABC { A = Bonus("A"), B = Bonus("B"), C = Bonus("C") };
            // Three frames and a 1.5-second video, plus a sound that has no delay and is not
            // stopped on overwrite, the same as an at-bet sound.
            gm.stFirstGameNoticeEffect = new Fx.EffectSet
            {
                name = "stFirstGameNoticeEffect", frames = Kit.Sprites("stFirstGameNoticeEffect", 3),
                videoClip = Kit.Video("stFirstGameNoticeEffect", 1.5), soundEvents = Sound("stFirstGameNoticeEffect_se", 0f, false),
            };

            // The nine reel-window cells, 1..9 from the top left, row by row.
            var overlay = Kit.Add<ReelLightOverlay>("ReelLightOverlay", s.Canvas);
            // cells[0] to cells[8] hold ReelLight1 to ReelLight9, so cell number n sits at array
            // index n - 1.
            overlay.cells = Enumerable.Range(1, 9).Select(i => Kit.Image($"ReelLight{i}", overlay.transform)).ToArray();
            // The lit cells are given, but their complement is stored as keepCells: Lit(Role.Bell,
            // 4, 5, 6) keeps 1, 2, 3, 7, 8, 9, which leaves the middle row as the lit part.
            ReelLightOverlay.RoleRule Lit(Role role, params int[] lit)
                => new ReelLightOverlay.RoleRule { role = role, keepCells = Enumerable.Range(1, 9).Except(lit).ToList() };
            // Replay lights the diagonal from top left to bottom right, and ChanceLeft,
            // ChanceMiddle and ChanceRight each light one column; the two-letter chances combine
            // two columns.
            overlay.roleRules = new List<ReelLightOverlay.RoleRule>
            {
                Lit(Role.Bell, 4, 5, 6), Lit(Role.Replay, 1, 5, 9),
                Lit(Role.ChanceLeft, 1, 4, 7), Lit(Role.ChanceMiddle, 2, 5, 8), Lit(Role.ChanceRight, 3, 6, 9),
                Lit(Role.ChanceLM, 1, 2, 4, 5, 7, 8), Lit(Role.ChanceMR, 2, 3, 5, 6, 8, 9), Lit(Role.ChanceLR, 1, 3, 4, 6, 7, 9),
            };
            // GameManager and EffectManager share one overlay instance.
            gm.lightOverlay = fx.lightOverlay = overlay;

            var lamp = Kit.Add<FrameLampController>("FrameLamp", s.Canvas);
            // Both lamp arrays hold a left image followed by a right one.
            lamp.dimImages = new[] { Kit.Image("FrameLampDimLeft", lamp.transform), Kit.Image("FrameLampDimRight", lamp.transform) };
            lamp.flashImages = new[] { Kit.Image("FrameLampFlashLeft", lamp.transform), Kit.Image("FrameLampFlashRight", lamp.transform) };
            gm.frameLamp = lamp;
        }

        /// <summary>A placeholder effect: its frames, and a sound of its own (a delayed one, cut when the next effect comes, for the stops).</summary>
        static Fx.EffectSet Effect(string name, bool atBet)
        {
            // An at-bet sound plays at once and keeps playing when the next effect comes; a stop
            // sound waits 0.3 seconds and is cut on overwrite.
            var e = new Fx.EffectSet { name = name, frames = Kit.Sprites(name, 3), soundEvents = Sound(name + "_se", atBet ? 0f : 0.3f, !atBet) };
            // At bet, a light layer covers all cells at alpha 0.5 for 0.5 seconds. A stop effect
            // instead plays its intro and then holds from frame index 2, the last of its three
            // frames.
            if (atBet) e.lightEvents = new List<ReelLightOverlay.LayerSettings> { new ReelLightOverlay.LayerSettings { applyToAll = true, alpha = 0.5f, duration = 0.5f } };
            else { e.loopMode = Fx.LoopMode.IntroThenHoldFrame; e.loopFromIndex = 2; }
            return e;
        }

        /// <summary>
        /// Each effect gets one sound event.
        /// </summary>
        static List<Fx.SoundEvent> Sound(string clip, float delay, bool stopOnOverwrite)
            => new List<Fx.SoundEvent> { new Fx.SoundEvent { clip = Kit.Clip(clip, 0.5f), delay = delay, stopOnOverwrite = stopOnOverwrite } };

        /// <summary>
        /// One effect per timing, and only maxBet is built as an at-bet effect: Timings("jealousA")
        /// gives jealousA_maxBet, jealousA_stop1, jealousA_stop2 and jealousA_stop3.
        /// </summary>
        static Fx.TimingLists Timings(string name) => new Fx.TimingLists
        {
            maxBet = new List<Fx.EffectSet> { Effect(name + "_maxBet", true) },
            stop1 = new List<Fx.EffectSet> { Effect(name + "_stop1", false) },
            stop2 = new List<Fx.EffectSet> { Effect(name + "_stop2", false) },
            stop3 = new List<Fx.EffectSet> { Effect(name + "_stop3", false) },
        };

        static Fx.RankPatternTable Table(string name) => new Fx.RankPatternTable
        {
            weak = new List<Fx.WeightedPattern> { new Fx.WeightedPattern { key = "A", timings = Timings(name + "_weak") } },
            strong = new List<Fx.WeightedPattern> { new Fx.WeightedPattern { key = "A", timings = Timings(name + "_strong") } },
        };

        static Fx.TimingListsABC Abc(string name)
            => new Fx.TimingListsABC { A = Timings(name + "_A"), B = Timings(name + "_B"), C = Timings(name + "_C") };

        /// <summary>
        /// Builds the sub-LCD with its per-state layers, the vertical ticker and the two state
        /// image viewers, and hands the sub-LCD to GameManager.
        /// </summary>
        static partial void WireLampsAndLcds(SlotRefs s)
        {
            var gm = s.Game;
            var sub = Kit.Add<SubLCDController>("SubLCD", s.Canvas);
            // The background and LCD parts each get their own RectTransform under the sub-LCD,
            // each with an image and a video layer.
            sub.bgLayer = (RectTransform)Kit.Obj("SubLCDBgLayer", sub.transform).transform;
            sub.bgImage = Kit.Image("SubLCDBg", sub.bgLayer);
            (sub.bgVideoRawImage, sub.bgVideoPlayer) = Kit.VideoLayer("SubLCDBgVideo", sub.bgLayer);
            sub.lcdLayer = (RectTransform)Kit.Obj("SubLCDLayer", sub.transform).transform;
            sub.lcdImage = Kit.Image("SubLCDImage", sub.lcdLayer);
            (sub.lcdVideoRawImage, sub.lcdVideoPlayer) = Kit.VideoLayer("SubLCDVideo", sub.lcdLayer);
            // Layer defaults to video mode; only the two normalPre layers below pick a sprite or
            // sprite-sequence mode.
            sub.freezeSTHitBG = Layer("freezeSTHitBG");
            sub.freezeSTHitLCD = Layer("freezeSTHitLCD");
            sub.normalPreBG = Layer("normalPreBG", SubLCDController.RenderMode.Sprite);
            // The normal LCD is a frame sequence from Resources: SubLCD/NormalLCD/<key>, or SubLCD/NormalLCD
            // itself for a key without its own folder.
            sub.normalPreLCD = Layer("normalPreLCD", SubLCDController.RenderMode.SpriteSequence);
            // Layer leaves the sequence folder unset, so it has to be set here after the layer is
            // built.
            sub.normalPreLCD.sequenceResourcesFolder = "SubLCD/NormalLCD";
            sub.preLast2BG = Layer("preLast2BG");
            sub.preLast2LCD = Layer("preLast2LCD");
            sub.czBG = Layer("czBG");
            sub.czLCD = Layer("czLCD");
            sub.stBG = Layer("stBG");
            sub.stLCD = Layer("stLCD");
            sub.bonusBG = Layer("bonusBG");
            sub.bonusLCD = Layer("bonusLCD");
            sub.upperStBG = Layer("upperStBG");
            sub.upperStLCD = Layer("upperStLCD");
            sub.upperCzBG = Layer("upperCzBG");
            sub.upperCzLCD = Layer("upperCzLCD");
            gm.subLcd = sub;

            var ticker = Kit.Add<VerticalTickerManager>("Ticker", s.Canvas);
            ticker.gm = gm;
            ticker.bgImage = Kit.Image("TickerBG", ticker.transform);
            ticker.maskRect = (RectTransform)Kit.Obj("TickerMask", ticker.transform).transform;
            // The text is parented inside a 60 by 400 mask rectangle.
            ticker.maskRect.sizeDelta = new Vector2(60f, 400f);
            ticker.tickerTMP = Kit.Text("TickerText", ticker.maskRect);
            ticker.tickerRect = ticker.tickerTMP.rectTransform;

            var states = Kit.Add<StateImageViewer>("StateImage", s.Canvas);
            // These viewers have their fields set by name through Kit.Set, not through direct
            // assignment.
            Kit.Set(states, "gameManager", gm);
            Kit.Set(states, "targetImage", states.gameObject.AddComponent<Image>());
            Kit.Set(states, "displaySprite", Kit.Sprite("displaySprite"));
            // The image is shown in ST, Bonus, UpperST and UpperCZ.
            Kit.Set(states, "showStates", new List<State> { State.ST, State.Bonus, State.UpperST, State.UpperCZ });

            var czOnly = Kit.Add<CZOnlyImageViewer>("CZImage", s.Canvas);
            Kit.Set(czOnly, "gameManager", gm);
            Kit.Set(czOnly, "targetImage", czOnly.gameObject.AddComponent<Image>());
            Kit.Set(czOnly, "czSprite", Kit.Sprite("czSprite"));
            // The CZ image also covers UpperCZ.
            Kit.Set(czOnly, "includeUpperCZ", true);
        }

        /// <summary>A sub-LCD layer: its still, its video, and a video of each character key.</summary>
        static SubLCDController.LayerSetting Layer(string name, SubLCDController.RenderMode mode = SubLCDController.RenderMode.Video)
            => new SubLCDController.LayerSetting
            {
                mode = mode, sprite = Kit.Sprite(name), video = Kit.Video(name),
                keyedVideos = new[] { "A", "B", "C" }.Select(k => new SubLCDController.KeyedVideo { key = k, clip = Kit.Video($"{name}_{k}") }).ToList(),
            };
    }
}
