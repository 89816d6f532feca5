// SlotScene, overlays: the CZ and ST overlays (frames from Resources/Overlay), the ST lamp, the
// pre-notice lamp with its rate buttons, badge and text ring, the ST reel lock LCD and LCD zoom
// (lock steps from Resources/STLock), and the ST dark-red background loop.
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static partial class Scenes
    {
        /// <summary>
        /// Every component is created with Kit.Add and a setup callback, and all of them share the
        /// GameManager. The pre-notice lamp manager is built before the rate buttons, the percent
        /// tint and the text ring, since each of those needs it.
        /// </summary>
        static partial void WireOverlays(SlotRefs s)
        {
            var gm = s.Game;

            // The CZ overlay is kept in a variable so that its binder can be pointed at it.
            var czOverlay = Kit.Add<CZOverlayByKey>("CZOverlay", s.Canvas, o => Kit.Set(o, "img", Kit.Image("CZOverlayImage", o.transform)));
            Kit.Add<CZOverlayAutoBinder>("CZOverlayBinder", s.Canvas, b => { b.gm = gm; b.overlay = czOverlay; });

            Kit.Add<STOverlayByKey>("STOverlay", s.Canvas, o =>
            {
                Kit.Set(o, "gm", gm);
                Kit.Set(o, "img", Kit.Image("STOverlayImage", o.transform));
            });

            Kit.Add<STLampManager>("STLamp", s.Canvas, l =>
            {
                l.gm = gm;
                l.glowImage = Kit.Image("STLampGlow", l.transform, "glowImage");
                l.stLampImage = Kit.Image("STLampLight", l.transform, "stLampImage");
            });

            var pre = gm.preNoticeLampManager = Kit.Add<PreNoticeAndSTLampManager>("PreNoticeLamp", s.Canvas, m =>
            {
                m.gm = gm;
                m.preNoticeLamp = Kit.Image("PreNoticeLampLight", m.transform, "preNoticeLamp");
                m.audioSource = Kit.Source("PreNoticeSE", m.transform);
                // AutoFill runs after the lamp and source have been set by hand.
                AutoFill(m);
            });
            // Each rate button calls its own setter on pre, and the button's Image is stored back
            // on pre.
            pre.offButtonImage = Kit.Button("PreNoticeOff", s.Canvas, "OFF", pre.SetPreNoticeRateOff).GetComponent<Image>();
            pre.rate25ButtonImage = Kit.Button("PreNotice25", s.Canvas, "25%", pre.SetPreNoticeRate25).GetComponent<Image>();
            pre.rate50ButtonImage = Kit.Button("PreNotice50", s.Canvas, "50%", pre.SetPreNoticeRate50).GetComponent<Image>();
            pre.rate100ButtonImage = Kit.Button("PreNotice100", s.Canvas, "100%", pre.SetPreNoticeRate100).GetComponent<Image>();

            Kit.Add<PreNoticePercentImageTint>("PreNoticePercent", s.Canvas, t =>
            {
                t.gm = gm;
                t.preNoticeManager = pre;
                t.targetImage = Kit.Image("PreNoticePercentImage", t.transform, "targetImage");
            });

            Kit.Add<PreNoticeTextRing>("PreNoticeRing", s.Canvas, r =>
            {
                r.gm = gm;
                r.preNoticeManager = pre;
                // The ring centres on the pre-notice lamp, which the pre-notice callback above has
                // already assigned.
                r.centerTarget = pre.preNoticeLamp.rectTransform;
                r.ringRoot = Kit.Obj("PreNoticeRingLetters", r.transform).GetComponent<RectTransform>();
                r.letterPrefab = Kit.Text("PreNoticeLetter", r.transform);
                // The letter serves as a hidden template.
                r.letterPrefab.gameObject.SetActive(false);
            });

            gm.stLockLcdManager = Kit.Add<STReelLockLCDManager>("STLockLCD", s.Canvas, m =>
            {
                m.gameManager = gm;
                m.lockLcdImage = Kit.Image("STLockLCDImage", m.transform);
                m.audioSource = Kit.Source("STLockSE", m.transform);
                AutoFill(m);
                m.commonStage1SEs = LockSEs("commonStage1SEs");
                m.commonStage2SEs = LockSEs("commonStage2SEs");
                var keys = new[] { "A", "B", "C" };
                // One set of stage-1 and stage-2 sounds is built for each key A, B and C.
                m.keyedSEs = System.Array.ConvertAll(keys, k => new STReelLockLCDManager.KeyedLockSESet
                    { key = k, stage1SEs = LockSEs($"keyedSEs{k}_stage1SEs"), stage2SEs = LockSEs($"keyedSEs{k}_stage2SEs") });
                // Three keys times nine games gives 27 entries; key B, game 4, for example, takes
                // clip stage1GameKeySEsB4.
                var perGame = new System.Collections.Generic.List<STReelLockLCDManager.Stage1GameKeySE>();
                foreach (var k in keys)
                    for (int g = 1; g <= 9; g++)
                        perGame.Add(new STReelLockLCDManager.Stage1GameKeySE { key = k, game = g, ses = LockSEs($"stage1GameKeySEs{k}{g}") });
                m.stage1GameKeySEs = perGame.ToArray();
            });

            // The zoom targets gm.lcdImage, which must already be set when this line runs.
            gm.stLcdPunchZoom = Kit.Add<LCDPunchZoom>("STLCDPunchZoom", s.Canvas, z => z.target = gm.lcdImage.rectTransform);

            Kit.Add<STDarkRedLoopUI>("STDarkRedLoop", s.Canvas, d =>
            {
                d.gameManager = gm;
                // GameSession.Instance is read once, at wiring time.
                d.gameSession = GameSession.Instance;
                d.targetImage = Kit.Image("STDarkRedLoopImage", d.transform, "targetImage");
            });
        }

        /// <summary>
        /// Builds one lock sound whose clip is named after the field.
        /// </summary>
        static STReelLockLCDManager.LockSE[] LockSEs(string field)
            => new[] { new STReelLockLCDManager.LockSE { clip = Kit.Clip(field) } };
    }
}
