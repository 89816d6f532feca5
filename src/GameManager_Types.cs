using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public partial class GameManager : MonoBehaviour
{
    /// <summary>
    /// Explicit values fix Common at 0 and Chance at 1, so an integer cast or stored elsewhere
    /// keeps mapping to the same kind even if members are reordered.
    /// </summary>
    private enum UpperStockRainbowKind
    {
        Common = 0,
        Chance = 1
    }

    public partial class KeyedVideo
    {
        [Tooltip("A=Left, B=Middle, C=Right")]
        public string key = "A";
        public bool loop = true;
        [Header("Video Color")]
        [Tooltip("この動画をRawImageに出す時の色。白=そのまま、少し暗くすると背景が落ちる")]
        public Color tint = Color.white;
    }

    /// <summary>
    /// Serializable so Unity shows it in the Inspector and saves it with the GameManager; the
    /// header groups video and sprite as the two background sources.
    /// </summary>
    [Serializable]
    public class BonusBgEntry
    {
        [Header("Background (either)")]
        public VideoClip video;
        public Sprite sprite;
        /// <summary>
        /// Min only clamps edits made in the Inspector, so a value set from code can still be
        /// negative.
        /// </summary>
        [Min(0f)] public float startDelay = 0f;
        [Tooltip("A/B/C（キャラキー）")]
        public string key = "A";
        /// <summary>
        /// Range limits Inspector input to 1 through 4; assignments from code are not checked.
        /// </summary>
        [Range(1, 4)] public int variant = 1;
        [Header("Video Options")]
        public bool loop = true;
        [Header("Unlock")]
        public bool unlockedByDefault = true;
    }

    /// <summary>
    /// Groups reel-start, three stop, and bell-payout clips under one key and variant pair, with
    /// vol held to 0 through 1 in the Inspector.
    /// </summary>
    [Serializable]
    public class BonusVariantStopSE
    {
        public AudioClip reelStart;
        public AudioClip stop1;
        public AudioClip stop2;
        public AudioClip stop3;
        public AudioClip bellPayout;

        public string key = "A";

        [Range(1, 4)] public int variant = 1;
        [Range(0f, 1f)] public float vol = 1f;
    }

    [Serializable]
    public class FreezeEvent
    {
        [Tooltip("フリーズ発生から演出を開始するまでの遅延（秒）")]
        public float effectDelay;

        [Header("Visual (EffectManager.EffectSet)")]
        public List<EffectManager.EffectSet> effects;

        [Header("Mask During Freeze (Overlay)")]
        [Tooltip("trueでフリーズ中だけマスク（暗転/点灯）を表示する")]
        public bool showMaskDuringFreeze;

        [Header("Time")]
        public float seconds = 5f;

        [Tooltip("trueなら全セル / falseなら maskCells のみ")]
        public bool maskApplyToAll = true;

        [Tooltip("maskApplyToAll=false の時に使う (1..9)")]
        public List<int> maskCells = new List<int>();

        /// <summary>
        /// Inspector slider from 0 to 1; at the default of 1 the mask is fully opaque.
        /// </summary>
        [Range(0f, 1f)]
        public float maskAlpha = 1f;

        [Header("Sounds During Freeze - Common")]
        public List<EffectManager.SoundEvent> freezeSounds = new List<EffectManager.SoundEvent>();

        [Header("Sounds During Freeze - Keyed Additive")]
        public List<KeyedFreezeSoundSet> keyedFreezeSounds = new List<KeyedFreezeSoundSet>();

        [Serializable]
        public class KeyedFreezeSoundSet
        {
            // *フリーズ演出中専用。キー別SEを上乗せする。
            public string key = "A";
            public List<EffectManager.SoundEvent> sounds = new List<EffectManager.SoundEvent>();
        }
    }

    [Serializable]
    public class KeyedSevenSoundSet
    {
        // *7揃い中専用。キー別SEを上乗せする。
        public string key = "A";
        public List<EffectManager.SoundEvent> sounds = new List<EffectManager.SoundEvent>();
    }

    /// <summary>
    /// All four weights are clamped at zero or above in the Inspector, and setting is limited to 1
    /// through 6.
    /// </summary>
    [Serializable]
    public class EndScreenWeights
    {
        // *終了画面(end-screen)の抽選に使う重み。

        [Min(0f)] public float wS2Plus;
        [Min(0f)] public float wS4Plus;
        [Min(0f)] public float wS6;

        [Range(1, 6)] public int setting = 1;
        [Min(0f)] public float wDefault = 1f;
    }

    public enum BonusType { Red, Blue }

    /// <summary>
    /// None is 0, which is also the default of any unassigned field of this type.
    /// </summary>
    private enum FreezeTiming
    {
        None = 0,
        OnBet = 1,
        Stop1 = 2,
        Stop2 = 3,
        Stop3Press = 4,
        Stop3 = 5,
        AfterStop3 = 6
    }

    /// <summary>
    /// No explicit values are given, so Normal is 0 and the default; adding a member in the middle
    /// renumbers every later state and changes any stored integer.
    /// </summary>
    public enum GameState
    {
        Normal,
        PreFake,
        PreBonus,
        PreCZ,
        PreST,
        CZ,
        ST,
        BonusPrepareRed,
        BonusPrepareBlue,
        Bonus,
        UpperCZ,
        UpperST
    }
    /// <summary>
    /// Day is 0 and therefore the default phase.
    /// </summary>
    public enum NormalLampPhase { Day, Evening, Night }
    public enum STType
    {
        Left,
        Middle,
        Right
    }
}
