// SlotScene: the slot machine. GameManager with its three reels, side lamp, LCD, texts, stop
// buttons and sound, the effect manager, and the buttons back to the room and the shop. The
// presentation scripts are wired by the Wire* parts in the SlotScene*.cs files beside this one.
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Example
{
    /// <summary>What the slot scene's builders share: the canvas and the main scripts.</summary>
    public sealed class SlotRefs
    {
        /// <summary>
        /// Filled in by BuildSlot before any Wire* call, so every Wire* part can read all of these
        /// fields.
        /// </summary>
        public Transform Canvas;
        public GameManager Game;
        public EffectManager Effects;
        public SFXManager Sfx;
        public ReelController[] Reels;
    }

    public static partial class Scenes
    {
        static void BuildSlot()
        {
            var s = new SlotRefs { Canvas = Kit.Obj("Canvas").transform };
            var gm = s.Game = Kit.Add<GameManager>("GameManager");
            // AutoFill runs first, giving GameManager's empty public art, sound and video fields
            // blank assets named after those fields; the lines after it set the UI references it
            // does not touch.
            AutoFill(gm);

            gm.lcdImage = Kit.Image("LCD", s.Canvas);
            gm.settingLcdImage = Kit.Image("SettingLCD", s.Canvas);
            (gm.backgroundVideoRawImage, gm.backgroundVideoPlayer) = Kit.VideoLayer("BackgroundVideo", s.Canvas);

            // Exactly three reels, kept in order in s.Reels and also as reel1 to reel3.
            s.Reels = new ReelController[3];
            for (int r = 0; r < 3; r++)
            {
                var reel = Kit.Add<ReelController>($"Reel{r + 1}", s.Canvas);
                // One blank sprite per symbol, named reel1_00 onward, ReelController.SymbolCount
                // of them.
                reel.symbols = Kit.Sprites($"reel{r + 1}", ReelController.SymbolCount);
                // Cells run top, middle, bottom; WireBonusAndHud later adds all nine cells to the
                // negative targets.
                reel.symbolCells = new[]
                {
                    Kit.Image($"Reel{r + 1}Top", reel.transform),
                    Kit.Image($"Reel{r + 1}Middle", reel.transform),
                    Kit.Image($"Reel{r + 1}Bottom", reel.transform),
                };
                reel.backlight = Kit.Image($"Reel{r + 1}Backlight", reel.transform);
                s.Reels[r] = reel;
            }
            gm.reel1 = s.Reels[0];
            gm.reel2 = s.Reels[1];
            gm.reel3 = s.Reels[2];

            var side = Kit.Add<SideLampController>("SideLamp", s.Canvas);
            side.lampImage = Kit.Image("SideLampLight", side.transform);
            side.lampImage.color = side.offColor;
            gm.sideLamp = side;

            gm.medalTMP = Kit.Text("Medals", s.Canvas);
            gm.bonusRemainTMP = Kit.Text("BonusRemain", s.Canvas);
            gm.stRemainLabelTMP = Kit.Text("STRemainLabel", s.Canvas, "ST");
            gm.stRemainTMP = Kit.Text("STRemain", s.Canvas);
            gm.czRemainLabelTMP = Kit.Text("CZRemainLabel", s.Canvas, "CZ");
            gm.czRemainTMP = Kit.Text("CZRemain", s.Canvas);

            // A null label means no label child; GameManager keeps only each stop button's Image,
            // while the click still calls StopReel1 to StopReel3.
            gm.stopBtnLeft = Kit.Button("StopLeft", s.Canvas, null, gm.StopReel1).GetComponent<Image>();
            gm.stopBtnMiddle = Kit.Button("StopMiddle", s.Canvas, null, gm.StopReel2).GetComponent<Image>();
            gm.stopBtnRight = Kit.Button("StopRight", s.Canvas, null, gm.StopReel3).GetComponent<Image>();

            var sfx = s.Sfx = Kit.Add<SFXManager>("SFX");
            // SFXManager's two sources are children of its object, which sits outside the canvas.
            sfx.mainSource = Kit.Source("SE", sfx.transform);
            sfx.delayedSource = Kit.Source("SEDelayed", sfx.transform);
            gm.sfx = sfx;

            var effects = s.Effects = Kit.Add<EffectManager>("EffectManager", s.Canvas);
            effects.effectImage = Kit.Image("EffectImage", s.Canvas);
            gm.effectManager = effects;

            BuildSlotReturns(s.Canvas);

            var states = Kit.Add<StateManager>("StateManager");
            Kit.Button("StateSingleChance", s.Canvas, "単発チャンス", states.OnSingleChance);
            Kit.Button("StateCompositeChance", s.Canvas, "複合チャンス", states.OnCompositeChance);
            Kit.Button("StateDirectST", s.Canvas, "ST直撃", states.OnDirectST);
            // The last button passes GameState.ST to RewriteToTrue through a lambda, since that
            // method takes an argument.
            Kit.Button("StateRewriteToST", s.Canvas, "やめ恐", () => states.RewriteToTrue(StateManager.GameState.ST));

            // The Wire* calls come after every SlotRefs field and the GameManager references above
            // are set; WireBonusAndHud, for one, reads gm.lcdImage and the reels' cells.
            WireEffects(s);
            WireLampsAndLcds(s);
            WireAudio(s);
            WireOverlays(s);
            WireBonusAndHud(s);
        }

        /// <summary>
        /// Partial methods are implicitly private and must return void.
        /// </summary>
        static partial void WireEffects(SlotRefs s);
        static partial void WireLampsAndLcds(SlotRefs s);
        static partial void WireAudio(SlotRefs s);
        static partial void WireOverlays(SlotRefs s);
        static partial void WireBonusAndHud(SlotRefs s);

        /// <summary>The buttons out of the slot: to the room (with its confirm dialog), to the map and to the shop.</summary>
        static void BuildSlotReturns(Transform canvas)
        {
            // The dialog root is active; its yes and no buttons get no onClick here, only the
            // click sound.
            var dialogRoot = Kit.Obj("ConfirmDialog", canvas);
            var dialog = dialogRoot.AddComponent<ConfirmDialog>();
            dialog.panel = Kit.Obj("ConfirmPanel", dialogRoot.transform);
            dialog.messageText = Kit.Text("ConfirmMessage", dialog.panel.transform);
            dialog.yesButton = Kit.Button("Yes", dialog.panel.transform, "はい", null);
            dialog.noButton = Kit.Button("No", dialog.panel.transform, "いいえ", null);

            var toRoom = Kit.Obj("ReturnRoom", canvas).AddComponent<ReturnHubWithConfirm>();
            toRoom.confirmDialog = dialog;
            // The room button goes through the confirm dialog via TryReturnHub, while the map and
            // shop buttons rest on their added scripts.
            Kit.Button("ToRoomButton", canvas, "部屋へ", toRoom.TryReturnHub);

            var toMap = Kit.Button("ToMapButton", canvas, "地図へ", null).gameObject.AddComponent<ReturnToHubButton>();
            toMap.hubSceneName = Map;
            // ReturnToShopButton gets no scene name here.
            Kit.Button("ToShopButton", canvas, "店へ", null).gameObject.AddComponent<ReturnToShopButton>();
        }

        /// <summary>Blank placeholders, named after their fields, for every art, sound and video field of a script.</summary>
        static void AutoFill(object target)
        {
            // Only public instance fields are visited, so non-public [SerializeField] fields are
            // left alone.
            foreach (var f in target.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                // Unity's Object bool is false for null and destroyed objects, so only those are
                // replaced; a live asset already set is kept.
                if (f.GetValue(target) is Object o && o) continue;
                var t = f.FieldType;
                // Each asset is named after its field; a Sprite[] field gets four frames, from the
                // field name plus _00 to _03.
                if (t == typeof(Sprite)) f.SetValue(target, Kit.Sprite(f.Name));
                else if (t == typeof(AudioClip)) f.SetValue(target, Kit.Clip(f.Name));
                else if (t == typeof(VideoClip)) f.SetValue(target, Kit.Video(f.Name));
                else if (t == typeof(Sprite[])) f.SetValue(target, Kit.Sprites(f.Name, 4));
            }
        }
    }
}
