// SlotScene, bonus and HUD: the bonus flipbook (frames from Resources/Bonus) with its voices, the
// upper CZ enter animation, the upper ST loops by bonus key, the ThreeChance blackout, the state
// dimmer, the character colour, the intimacy HUD and loop colours, the bobbing UI, the clock, and
// GameManager's own LCD surfaces: background videos by state and key, the setting LCD, the freeze
// start still, the bonus prepare overlays, the upper stock rainbow and the negative targets.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using State = GameManager.GameState;

namespace Example
{
    public static partial class Scenes
    {
        /// <summary>
        /// The three bonus keys, used for the bonus audio sets, the upper ST sets and every keyed
        /// video, sprite and background below.
        /// </summary>
        static readonly string[] BonusKeys = { "A", "B", "C" };

        static partial void WireBonusAndHud(SlotRefs s)
        {
            var gm = s.Game;
            // GameSession.Instance is read once here and handed to the character colour component
            // below.
            var gs = GameSession.Instance;

            // Kit.Add runs this action right after adding the component, and Kit.Set reaches its
            // non-public fields by name.
            Kit.Add<BonusPngSequenceManager>("BonusSequence", s.Canvas, b =>
            {
                Kit.Set(b, "gameManager", gm);
                Kit.Set(b, "targetImage", b.gameObject.AddComponent<Image>());
                Kit.Set(b, "loopVoiceSource", Kit.Source("BonusLoopVoice", b.transform));
                Kit.Set(b, "seSource", Kit.Source("BonusSE", b.transform));
                Kit.Set(b, "voiceSource", Kit.Source("BonusVoice", b.transform));
                // Five scenes, each with four parts times three keys times three clips: 36 clips a
                // scene, 180 in all, named like sceneAudioSets0_normalA_loopVoice.
                var scenes = new BonusPngSequenceManager.BonusSceneAudioSet[5];
                for (int i = 0; i < scenes.Length; i++)
                {
                    var set = scenes[i] = new BonusPngSequenceManager.BonusSceneAudioSet();
                    // The tuples pair each part's name with the matching set field, so the clip
                    // names follow the field names.
                    foreach (var (part, keys) in new[] { ("normal", set.normal), ("level3", set.level3), ("final", set.final), ("finalLevel3", set.finalLevel3) })
                        foreach (var k in BonusKeys)
                        {
                            var a = keys.Get(k);
                            string n = $"sceneAudioSets{i}_{part}{k}_";
                            a.loopVoice = Kit.Clip(n + "loopVoice");
                            a.stop1Se = Kit.Clip(n + "stop1Se");
                            a.stop1Voice = Kit.Clip(n + "stop1Voice");
                        }
                }
                Kit.Set(b, "sceneAudioSets", scenes);
            });

            // The UpperCZEnter component is wired here and also stored on GameManager as
            // upperCzEnterAnim.
            gm.upperCzEnterAnim = Kit.Add<UpperCZEnterAnimManager>("UpperCZEnter", s.Canvas, u =>
            {
                u.fullScreenImage = Kit.Image("UpperCZEnterImage", u.transform);
                u.seSource = Kit.Source("UpperCZEnterSE", u.transform);
                u.bgmSource = Kit.Source("UpperCZEnterBGM", u.transform);
                // AutoFill on defaultAnim fills its public sprite, clip and video fields that are
                // still empty.
                AutoFill(u.defaultAnim);
            });

            Kit.Add<UpperSTAudioByBonusHitKey>("UpperSTAudio", s.Canvas, u =>
            {
                Kit.Set(u, "gm", gm);
                Kit.Set(u, "baseAudioSource", u.gameObject.AddComponent<AudioSource>());
                Kit.Set(u, "commonSE", UpperSTEvents("commonSE"));
                Kit.Set(u, "commonVoice", UpperSTEvents("commonVoice"));
                // One keyed set per bonus key, each list holding one event, with clips named like
                // keyedAudioSetsA_seList.
                Kit.Set(u, "keyedAudioSets", System.Array.ConvertAll(BonusKeys, k => new UpperSTAudioByBonusHitKey.KeyedUpperSTAudioSet
                    { key = k, seList = UpperSTEvents($"keyedAudioSets{k}_seList"), voiceList = UpperSTEvents($"keyedAudioSets{k}_voiceList") }));
            });

            // The full-screen surfaces in front of the LCD, hidden until the code shows them.
            gm.freezeStartStillImage = Kit.Image("FreezeStartStill", s.Canvas);
            // The two bonus prepare overlays start hidden in different ways: this one by a
            // transparent colour, the Stop3 one by disabling its Image.
            gm.bonusPrepareOverlayImage = Kit.Image("BonusPrepareOverlay", s.Canvas);
            gm.bonusPrepareOverlayImage.color = Color.clear;
            gm.bonusPrepareStop3OverlayImage = Kit.Image("BonusPrepareStop3Overlay", s.Canvas);
            gm.bonusPrepareStop3OverlayImage.enabled = false;
            // Six frames each for red and blue, for example bonusPrepareStop3RedFrames_00 to _05.
            gm.bonusPrepareStop3RedFrames = Kit.Sprites("bonusPrepareStop3RedFrames", 6);
            gm.bonusPrepareStop3BlueFrames = Kit.Sprites("bonusPrepareStop3BlueFrames", 6);
            gm.upperStockRainbowTargetImage = Kit.Image("UpperStockRainbow", s.Canvas);
            gm.upperStockRainbowTargetImage.enabled = false;
            // The dimmer draws through an Image added to its own object.
            gm.stateDimmer = Kit.Add<StateDimmer>("StateDim", s.Canvas, d => { d.gameManager = gm; d.dimImage = d.gameObject.AddComponent<Image>(); });

            // The slot HUD: clock, blackboard, character colour, intimacy art and meters, bobbing UI.
            var hud = Kit.Add<ClockUIBinder>("SlotHUD", s.Canvas, c =>
            {
                c.dayText = Kit.Text("HUDDay", c.transform);
                c.timeText = Kit.Text("HUDTime", c.transform);
            }).transform;
            Kit.Add<ThreeChanceBlackoutUI>("Blackboard", hud, b =>
            {
                b.gameObject.AddComponent<Image>().sprite = Kit.Sprite("Blackboard");
                b.gameManager = gm;
            });
            Kit.Add<CharacterKeyColorFadeUI>("CharacterColor", hud, c =>
            {
                c.gameManager = gm;
                c.gameSession = gs;
                c.targetImage = c.gameObject.AddComponent<Image>();
                c.targetImage.sprite = Kit.Sprite("CharacterColor");
            });
            Kit.Add<IntimacyHUD_SlotUIObjects>("IntimacyHUD", hud, h =>
            {
                h.gameManager = gm;
                // The tuples pair each key with its component's art set and dim array, which are
                // filled in place.
                foreach (var (k, set, dims) in new[] { ("A", h.uiA, h.dimA), ("B", h.uiB, h.dimB), ("C", h.uiC, h.dimC) })
                {
                    set.level1UIs = IntimacyArt(h.transform, k, 1);
                    set.level2UIs = IntimacyArt(h.transform, k, 2);
                    set.level3UIs = IntimacyArt(h.transform, k, 3);
                    // The loop fills the dim array at whatever length the component gives it; for
                    // A with i = 3 it makes IntimacyADim03 with sprite dimA_03.
                    for (int i = 0; i < dims.Length; i++) dims[i] = Kit.Image($"Intimacy{k}Dim{i:00}", h.transform, $"dim{k}_{i:00}");
                }
            });
            // The action runs inside Kit.Add before the loop moves on, so each component gets its
            // own key.
            foreach (var k in new[] { GameSession.CharacterKey.A, GameSession.CharacterKey.B, GameSession.CharacterKey.C })
                Kit.Add<IntimacyLoopColorVisibleByState>($"IntimacyLoop{k}", hud, l =>
                {
                    l.gameManager = gm;
                    l.targetKey = k;
                    Kit.Image($"IntimacyLoop{k}Heart", l.transform, $"IntimacyLoop{k}Heart");
                });
            Kit.Add<UIUpDownMove>("UpDownArrow", hud, m =>
            {
                m.gameObject.AddComponent<Image>().sprite = Kit.Sprite("UpDownArrow");
                m.gameManager = gm;
            });
            Kit.Add<UIUpDownColorMove>("UpDownColorLabel", hud, m =>
            {
                m.gameObject.AddComponent<TextMeshProUGUI>().text = "PUSH";
                m.gameManager = gm;
            });

            // GameManager's background: normal frames, videos by state and key, the bonus backgrounds.
            gm.normalBgFrames = new Texture[4];
            // Background frames are 1×1 Texture2D objects, not sprites, named normalBgFrames_00 to
            // _03.
            for (int i = 0; i < 4; i++) gm.normalBgFrames[i] = new Texture2D(1, 1) { name = $"normalBgFrames_{i:00}" };
            // Only the red and blue bonus prepare states get a background video in this list.
            foreach (var st in new[] { State.BonusPrepareRed, State.BonusPrepareBlue })
                gm.backgroundVideos.Add(new GameManager.StateVideo { state = st, clip = Kit.Video($"backgroundVideos{st}") });
            foreach (var k in BonusKeys)
            {
                // Per key, four video lists and four sprite lists each get one entry: 12 videos
                // and 12 sprites over the three keys.
                foreach (var (list, n) in new[] { (gm.czKeyVideos, "czKeyVideos"), (gm.stKeyVideos, "stKeyVideos"), (gm.upperCzKeyVideos, "upperCzKeyVideos"), (gm.upperStKeyVideos, "upperStKeyVideos") })
                    list.Add(new GameManager.KeyedVideo { key = k, clip = Kit.Video(n + k) });
                foreach (var (list, n) in new[] { (gm.czKeySprites, "czKeySprites"), (gm.stKeySprites, "stKeySprites"), (gm.upperCzKeySprites, "upperCzKeySprites"), (gm.upperStKeySprites, "upperStKeySprites") })
                    list.Add(new GameManager.KeyedSprite { key = k, sprite = Kit.Sprite(n + k) });
                // Variants 1 to 4 per key, of which 1 and 2 are unlocked by default: 12 entries, 6
                // of them unlocked.
                for (int v = 1; v <= 4; v++)
                    gm.bonusBgEntries.Add(new GameManager.BonusBgEntry { key = k, variant = v, unlockedByDefault = v <= 2, video = Kit.Video($"bonusBgEntries{k}{v}") });
            }
            // Settings 1 to 6 each get an entry with all four weights equal to 1.
            for (int st = 1; st <= 6; st++)
                gm.stEndWeights.Add(new GameManager.EndScreenWeights { setting = st, wDefault = 1f, wS2Plus = 1f, wS4Plus = 1f, wS6 = 1f });

            // The negative/positive flip of the freezes: the LCD and the reel cells, and the video surface.
            gm.invertImageMaterial = new Material((Shader)null) { name = "invertImageMaterial" };
            gm.invertRawImageMaterial = new Material((Shader)null) { name = "invertRawImageMaterial" };
            // The LCD plus three reels of three cells gives ten negative target images; the
            // background video RawImage is the only raw target.
            var negatives = new List<Image> { gm.lcdImage };
            foreach (var reel in s.Reels) negatives.AddRange(reel.symbolCells);
            gm.negativeTargetImages = negatives.ToArray();
            gm.negativeTargetRawImages = new[] { gm.backgroundVideoRawImage };
        }

        /// <summary>
        /// Every upper ST list built with this holds one event, its clip named after the field.
        /// </summary>
        static UpperSTAudioByBonusHitKey.AudioEvent[] UpperSTEvents(string field)
            => new[] { new UpperSTAudioByBonusHitKey.AudioEvent { clip = Kit.Clip(field) } };

        /// <summary>One level's art for a character: [0] the ST variant, [1] the normal variant.</summary>
        static GameObject[] IntimacyArt(Transform parent, string key, int level)
            => new[] { Kit.Image($"Intimacy{key}Lv{level}ST", parent, $"ui{key}_level{level}UIs_00").gameObject,
                       Kit.Image($"Intimacy{key}Lv{level}", parent, $"ui{key}_level{level}UIs_01").gameObject };
    }
}
