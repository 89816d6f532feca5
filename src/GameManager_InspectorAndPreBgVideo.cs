/*
 * Holds the Inspector-tuned settings for background video, remain-text colours, ST reel-lock
 * effects, bonus visuals and sounds, and the helpers that use some of them. The ST-lock helpers
 * cache the video's base scale and original playback speed once. They zoom and slow the
 * background, then either restore after a timed hold or wait until ReleaseSTLockBackgroundVideoFx
 * clears the hold flag. The pre-sign helpers pick a clip and a fallback sprite from preBgState,
 * preferring the last-2-game assets. TryApplyPreBgVideo then swaps or restarts the clip and keeps
 * the sprite visible until the video is playing. The remaining helpers restore remain-text
 * colours, compute a time-driven rainbow colour, and decide bonus timing and whether the character
 * key is locked.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Video;
using System.Linq;


public partial class GameManager : MonoBehaviour
{
    /// <summary>
    /// Range with float bounds on an int field still gives an integer slider limited to 1..6 in the
    /// Inspector.
    /// </summary>
    [Range(1f, 6f)]
    public int setting = 5;

    [Tooltip("trueなら1回BETで使ったあと自動OFF")]
    public bool debugForceRoleOneShot = true;

    /// <summary>
    /// TryApplyPreBgVideo reads this flag after the last-2-game check, so the final two pre games
    /// use sprites even when it is true.
    /// </summary>
    [Header("Pre Background Video Options")]
    [Tooltip("前兆背景MP4を使う。falseなら従来のSprite背景")]
    public bool usePreBgVideo = true;

    [Header("Normal Background Video Options")]
    [Tooltip("Normal背景MP4の再生速度。0.5なら半速")]
    [Range(0.05f, 1f)]
    public float normalBgVideoPlaybackSpeed = 0.65f;
    
    [Tooltip("Normal背景MP4の色味。白=そのまま")]
    public Color normalBgVideoTint = Color.white;

    [Tooltip("前兆背景MP4をループ再生する")]
    public bool preBgVideoLoop = true;

    /// <summary>
    /// TryApplyPreBgVideo clamps this to 0.01..1 before assigning it, so the Inspector range of
    /// 0.05..1 is the tighter bound.
    /// </summary>
    [Tooltip("前兆背景MP4の再生速度。0.5なら半速")]
    [Range(0.05f, 1f)]
    public float preBgVideoPlaybackSpeed = 0.55f;

    /// <summary>
    /// Passed to ApplyBackgroundVideoTint with a second argument of 1 whenever TryApplyPreBgVideo
    /// takes the video path, both on a clip swap and on a same-clip refresh.
    /// </summary>
    [Tooltip("前兆背景MP4の色味。白=そのまま。少しだけ色を変えたい場合に使う")]
    public Color preBgVideoTint = new Color(1f, 0.96f, 0.92f, 1f);

    /// <summary>
    /// Selects one of three pre background sets; GetPreBgVideoClip and GetPreBgFallbackSprite fall
    /// through to set 1 for any value outside 1..3.
    /// </summary>
    [SerializeField] private int preBgState = 1; // 1..3 (Inspectorで切替)

    [Header("ST Lock Background Video FX")]
    public bool enableSTLockBgVideoFx = true;
    /// <summary>
    /// Player speed captured before the first ST-lock slowdown and written back when the effect
    /// ends; the _stLockBgVideoSpeedCaptured guard keeps a second call from overwriting it with an
    /// already slowed speed.
    /// </summary>
    private float _stLockBgVideoOriginalPlaybackSpeed = 1f;

    [Tooltip("STリールロック中の背景動画拡大率")]
    [Range(1f, 1.5f)]
    public float stLockBgVideoScale = 1.12f;

    [Tooltip("STリールロック中の背景動画再生速度")]
    [Range(0.05f, 1f)]
    public float stLockBgVideoPlaybackSpeed = 0.35f;
    [Tooltip("拡大にかける秒数（旧設定。新規処理では下の1段階/2段階別設定を使用）")]
    [Min(0f)]
    public float stLockBgVideoZoomInSeconds = 0.12f;
    [Tooltip("STリールロック1段階目の背景拡大にかける秒数。すぐ拡大したい場合は0.1〜0.2")]
    [Min(0f)]
    public float stLockBgVideoStage1ZoomInSeconds = 0.12f;
    [Tooltip("STリールロック2段階目の背景拡大にかける秒数。ゆっくり拡大したい場合は3.0前後")]
    [Min(0f)]
    public float stLockBgVideoStage2ZoomInSeconds = 3f;
    /// <summary>
    /// CoRestoreSTLockBackgroundScale uses this as its duration; 0 is raised to 0.0001, so the
    /// restore finishes on the first frame.
    /// </summary>
    [Tooltip("元に戻す秒数")]
    [Min(0f)]
    public float stLockBgVideoZoomOutSeconds = 0.25f;
    /// <summary>
    /// Captured from the RawImage's localScale on the first ST-lock effect and never re-read, so
    /// every later zoom target and every restore is a multiple of that first value.
    /// </summary>
    private Vector3 _stLockBgVideoBaseScale = Vector3.one;

    [Tooltip("STリールロック2段階目の背景動画拡大率")]
    [Range(1f, 2f)]
    public float stLockBgVideoStage2Scale = 1.25f;

    [Tooltip("STリールロック2段階目の背景動画再生速度")]
    [Range(0.01f, 1f)]
    public float stLockBgVideoStage2PlaybackSpeed = 0.18f;

    /// <summary>
    /// Readonly private colours are not serialized, so the Inspector cannot change this palette.
    /// </summary>
    private readonly Color sideWhite  = Color.white;
    private readonly Color sideBlue   = new Color(0.20f, 0.55f, 1f);
    private readonly Color sideYellow = new Color(1.00f, 0.90f, 0.20f);
    private readonly Color sideGreen  = new Color(0.20f, 1.00f, 0.35f);
    private readonly Color sideRed    = new Color(1.00f, 0.20f, 0.25f);

    [Header("Return to Hub on 22:00")]
    public bool returnHubWhenDayAdvanced = true;
    public string hubSceneName = "ReturnHub";

    [Header("Time Progress")]
    public bool progressTimeBySlot = true;

    [Tooltip("前兆中は静止画背景を優先して、背景動画を使わない")]
    public bool preferSpriteBackgroundInPre = true;

    [Header("Keyed Background Sprites上位CZ (UpperCZ optional)")]
    public List<KeyedSprite> upperCzKeySprites = new List<KeyedSprite>();

    [Header("Keyed Background Videos (UpperCZ optional)")]
    public List<KeyedVideo> upperCzKeyVideos = new List<KeyedVideo>();
    
    [Header("Background Frame Animation")]
    public bool useFrameInsteadOfVideoInNormal = true;
    [Range(1f, 30f)]
    public float normalBgFps = 12f;
    [Tooltip("前兆の最終2Gだけ静止画を優先（それ以外は動画OK）")]
    public bool preferSpriteOnlyInPreLast2 = true;

    [Header("BONUS BG Entries (A/B/C × 1..4)")]
    public List<BonusBgEntry> bonusBgEntries = new();

    private string _lockedBonusKey = "A";
    private int _lockedBonusVariant = 1;

    [Header("SE - BONUS Variant (A/B/C × 1..4)")]
    public List<BonusVariantStopSE> bonusVariantSEs = new List<BonusVariantStopSE>();

    [Header("Keyed Background Sprites (optional)")]
    public List<KeyedSprite> czKeySprites = new List<KeyedSprite>();
    public List<KeyedSprite> stKeySprites = new List<KeyedSprite>();
    public List<KeyedSprite> upperStKeySprites = new List<KeyedSprite>();

    [Header("Keyed Background Videos (optional)")]
    public List<KeyedVideo> czKeyVideos = new List<KeyedVideo>();
    public List<KeyedVideo> stKeyVideos = new List<KeyedVideo>();
    public List<KeyedVideo> upperStKeyVideos = new List<KeyedVideo>();

    [Tooltip("stateごとの動画。clipが空ならそのstateはSprite表示にフォールバック")]
    public List<StateVideo> backgroundVideos = new();

    /// <summary>
    /// Starts as -1 cast to GameState, so it differs from any state with a non-negative underlying
    /// value until a real state is stored.
    /// </summary>
    private GameState _lastBgVideoState = (GameState)(-1);

    /// <summary>
    /// Serializable so each entry can be edited in the Inspector as an element of backgroundVideos.
    /// </summary>
    [Serializable]
    public class StateVideo
    {
        public GameState state;
        public VideoClip clip;

        [Tooltip("動画再生開始を少し遅らせたい場合(秒)")]
        [Min(0f)] public float startDelay = 0f;

        public bool loop = true;
    }

    [Header("CZ Fixed Specials (remain-based)")]
    [Min(1)] public int czFixedRemain9 = 9;   // 残り枚数
    public int czFixedRemain9_Threshold = 9;

    [Min(1)] public int czFixedRemain5 = 5;
    public int czFixedRemain5_Threshold = 5;

    [Min(1)] public int czFixedRemainFinal = 1;
    public int czFinalSuccessPt = 9;
    

    [Header("1Gごとの待機（MAXBETクールタイム）")]
    public float betCooldownSeconds = 1.5f;

    [Header("ST 1G目 告知（第三停止・フリーズなし）")]
    public bool stFirstGameNoticeAtStop3 = true;

    [Tooltip("動画が再生開始してから静止画を消すまでの最小表示秒数")]
    [Min(0f)] public float freezeStillMinShowTime = 0.08f;
    
    [Range(1f, 30f)]
    public float bonusPrepareAnimFps = 12f;
    public float bonusPrepareAnimDuration = 2.0f;

    [Range(1f, 30f)]
    public float bonusPrepareStop3AnimFps = 12f;
    public float bonusPrepareStop3AnimDuration = 2.0f;

    [Header("Bonus Prepare Stop3 Loop Range")]
    public bool bonusPrepareStop3EnableLoop = true;
    public int bonusPrepareStop3LoopStartIndex = 2;
    public int bonusPrepareStop3LoopEndIndex = 4;

    /// <summary>
    /// Starts as -1 cast to GameState, so the first comparison against a real state with a
    /// non-negative value does not match.
    /// </summary>
    private GameState _lastBonusPrepareState = (GameState)(-1);

    [Range(0f, 1f)] public float seVolReelStart = 1.0f;
    [Range(0f, 1f)] public float seVolMaxBet    = 1.0f;
    [Range(0f, 1f)] public float seVolStop      = 1.0f;
    [Range(0f, 1f)] public float seVolRole      = 1.0f;
    
    [Header("After Bonus Red Seven Sounds By Key")]
    public List<KeyedSevenSoundSet> afterBonusRedSevenSoundsByKey = new List<KeyedSevenSoundSet>();

    [Header("After Bonus Blue Seven Sounds By Key")]
    public List<KeyedSevenSoundSet> afterBonusBlueSevenSoundsByKey = new List<KeyedSevenSoundSet>();

    [Header("Stop Input Guard After Spin")]
    [Tooltip("BET直後、この秒数だけ停止入力を受け付けない")]
    public float stopInputGuardAfterSpin = 0.12f;

    [Header("Remain Text Color Effect")]
    public bool remainColorEffect = true;
    [Tooltip("STラベル『残り』も一緒に色を変える")]
    public bool applySTRemainColorToLabel = true;

    [Header("ST Remain Pink Loop")]
    [Tooltip("ST中のピンク濃淡ループ速度")]
    public float stRemainPinkLoopSpeed = 0.45f;
    [Tooltip("ST中の薄ピンク")]
    public Color stRemainLightPink = new Color(1f, 0.65f, 0.85f, 1f);
    [Tooltip("ST中の濃いピンク")]
    public Color stRemainDeepPink = new Color(1f, 0.15f, 0.55f, 1f);

    [Header("UpperST Remain Purple Loop")]
    [Tooltip("上位ST中の薄紫⇔濃紫ループ速度")]
    public float upperStRemainPurpleLoopSpeed = 0.65f;
    [Tooltip("上位ST中の薄紫")]
    public Color upperStRemainLightPurple = new Color(0.90f, 0.65f, 1f, 1f);
    [Tooltip("上位ST中の濃い紫")]
    public Color upperStRemainDeepPurple = new Color(0.35f, 0f, 0.95f, 1f);

    [Header("Bonus Remain Rainbow")]
    [Tooltip("ボーナス中の残り枚数を虹色にする")]
    public bool bonusRemainRainbow = true;
    [Tooltip("ボーナス中の虹ローテ速度")]
    public float bonusRemainRainbowSpeed = 0.95f;
    [Range(0f, 1f)]
    public float bonusRemainRainbowSaturation = 1f;
    [Range(0f, 1f)]
    public float bonusRemainRainbowValue = 1f;

    /// <summary>
    /// The restore helpers write these back to the remain texts; each stays white until something
    /// assigns it.
    /// </summary>
    private Color _baseSTRemainColor = Color.white;
    private Color _baseSTRemainLabelColor = Color.white;
    private Color _baseBonusRemainColor = Color.white;
    
    
    

    [Header("Video Restart")]
    [Tooltip("BONUS待機のたびに背景動画を先頭から再生し直す")]
    public bool restartVideoFromBeginningOnBonusPrepare = true;

    [Header("ST Lock Reverse Settings")]
    public float stLockReverseSeconds = 3.0f;
    public float stLockReverseSpeedMultiplier = 1.2f;

    [Header("Stop Buttons Colors")]
    public Color stopBtnSpinBlue = new Color(0.2f, 0.55f, 1f, 1);
    public Color stopBtnHitRed   = new Color(1f, 0.2f, 0.25f, 1);
    public Color stopBtnAllRed   = new Color(1f, 0.1f, 0.15f, 1);

    [Min(0f)] public float autoBetDelay = 0.1f;
    [Min(0f)] public float autoStopDelay = 0.1f;
    private int thirdReleaseReelIndex = -1;
    private string currentGameKey = "A";
    private string bonusHitKey = "A";
    /// <summary>
    /// One flag per reel, sized for three reels.
    /// </summary>
    private bool[] reelStopped = new bool[3];
    
    [Header("Remain Text Format")]
    public bool showRemainPrefix = true;
    public string remainPrefix = "残り";
    
    private readonly Dictionary<Image, Material> _origImageMaterials = new();
    private readonly Dictionary<RawImage, Material> _origRawImageMaterials = new();

    public List<EndScreenWeights> stEndWeights = new List<EndScreenWeights>();
    
    [Header("ST Reel Lock Step")]
    public bool enableSTReelLockStep = true;

    [Range(0f, 1f)] public float stLockStage2RateWhenFreeze = 0.5f;
    [Range(0f, 1f)] public float stLockStage2RateWhenNoFreeze = 0.05f;

    [Min(0f)] public float stLockSecondsPerStage = 3.0f;

    [Header("ST Lock Resources Auto Load")]
    public string stLockResourcesRoot = "STLock";

    private readonly Dictionary<string, STLockStepData[]> _stLockStepCache = new();

    private readonly List<Coroutine> _freezeSoundRoutines = new List<Coroutine>();

    [Range(1f, 30f)]
    public float upperStockRainbowFps = 30f;
    public float upperStockRainbowHueSpeed = 1.25f;

    [Header("Upper Stock Rainbow Frame Range - Common")]
    public bool upperCommonStockRainbowUseFrameRange = true;
    [Min(0)] public int upperCommonStockRainbowEndFrame = 20;

    [Header("Upper Stock Rainbow Frame Range - Chance")]
    public bool upperChanceStockRainbowUseFrameRange = true;
    [Min(0)] public int upperChanceStockRainbowEndFrame = 20;

    private Color _upperStockRainbowBaseColor = Color.white;

    private readonly List<AudioSource> _pausedBgmByThreeChance = new List<AudioSource>();

    /// <summary>
    /// Resets both the ST and the bonus remain text; each helper skips any text object that is
    /// null, so either can be missing.
    /// </summary>
    private void RestoreRemainTextColors()
    {
        RestoreSTRemainTextColor();
        RestoreBonusRemainTextColor();
    }

    private void RestoreSTRemainTextColor()
    {
        if (stRemainTMP != null)
            stRemainTMP.color = _baseSTRemainColor;

        if (stRemainLabelTMP != null)
            stRemainLabelTMP.color = _baseSTRemainLabelColor;
    }

    private void RestoreBonusRemainTextColor()
    {
        if (bonusRemainTMP != null)
            bonusRemainTMP.color = _baseBonusRemainColor;
    }

    /// <summary>
    /// Hue advances with unscaled time, so the colour keeps cycling while Time.timeScale is 0. For
    /// example, speed 0.95 at 2 s gives 1.9, which wraps to hue 0.9. A negative speed is floored to
    /// 0 and pins the hue at 0 (red). Saturation and value are clamped to 0..1, and alpha is forced
    /// to 1.
    /// </summary>
    private Color GetRainbowColor(float speed, float saturation, float value)
    {
        float hue = Mathf.Repeat(Time.unscaledTime * Mathf.Max(0f, speed), 1f);
        Color col = Color.HSVToRGB(hue, Mathf.Clamp01(saturation), Mathf.Clamp01(value));
        col.a = 1f;
        return col;
    }

    /// <summary>
    /// Returns false outside Bonus and true on the first bonus game (bonusMedal 0). Otherwise it
    /// computes remain as 226 minus bonusMedal, floored at 0, and returns true only for 16..30. For
    /// example, bonusMedal 200 gives remain 26 and returns true, while 211 gives 15 and returns
    /// false.
    /// </summary>
    private bool ShouldResolveThirdStopOnPressOnlySpecialBonusTiming()
    {
        if (currentState != GameState.Bonus) return false;

        if (bonusMedal == 0)
        {
            // 最初の1Gをfalseにしたい場合はここを false にする
            return true;
        }

        // ボーナス残りが16〜30のタイミングに当たった場合のみ
        int remain = Mathf.Max(0, 226 - bonusMedal);
        if (remain <= 30 && remain > 15)
            return true;

        return false;
    }

    private bool IsKeyLockedNow()
    {
        bool isPreNow =
            currentState == GameState.PreFake ||
            currentState == GameState.PreBonus ||
            currentState == GameState.PreCZ ||
            currentState == GameState.PreST;

        // Normal is checked first and is never locked; pre states unlock from their third game
        // (preGame 3 or more), and every other state counts as locked.
        if (currentState == GameState.Normal)
            return false;

        if (isPreNow && preGame >= 3)
            return false;

        return true;
    }

    /// <summary>
    /// Returns without any change when no GameSession exists. Otherwise it maps the string key to
    /// the enum, and an unrecognised key also resets currentGameKey to "A" so the string and the
    /// session key agree. It then syncs _lastPlayerSelectedKey and refreshes the sub LCD.
    /// </summary>
    private void RevertSelectedKeyToCurrentGameKey()
    {
        if (GameSession.Instance == null) return;

        GameSession.CharacterKey revert;

        switch (currentGameKey)
        {
            case "A": revert = GameSession.CharacterKey.A; break;
            case "B": revert = GameSession.CharacterKey.B; break;
            case "C": revert = GameSession.CharacterKey.C; break;
            default:
                revert = GameSession.CharacterKey.A;
                currentGameKey = "A";
                break;
        }

        GameSession.Instance.SetSelectedKey(revert);
        _lastPlayerSelectedKey = currentGameKey;
        ApplySubLcd();

        Debug.Log($"[KEY LOCK] reverted selectedKey to currentGameKey={currentGameKey}");
    }

    #region STロック中 拡大・減速（背景動画）

    /// <summary>
    /// Does nothing outside ST, when the effect is disabled or when there is no RawImage. It stops
    /// both a running effect and a running restore first, so only one coroutine writes localScale
    /// at a time.
    /// </summary>
    private void StartSTLockBackgroundVideoFx(float targetScale, float playbackSpeed, float zoomInSeconds, float holdSeconds, bool holdUntilStop3)
    {
        if (!enableSTLockBgVideoFx) return;
        if (currentState != GameState.ST) return;
        if (backgroundVideoRawImage == null) return;

        if (_stLockBgVideoFxCo != null)
        {
            StopCoroutine(_stLockBgVideoFxCo);
            _stLockBgVideoFxCo = null;
        }

        if (_stLockBgVideoRestoreCo != null)
        {
            StopCoroutine(_stLockBgVideoRestoreCo);
            _stLockBgVideoRestoreCo = null;
        }

        _stLockBgVideoFxCo = StartCoroutine(CoSTLockBackgroundVideoFx(targetScale, playbackSpeed, zoomInSeconds, holdSeconds, holdUntilStop3));
    }

    private IEnumerator CoSTLockBackgroundVideoFx(float targetScale, float playbackSpeed, float zoomInSeconds, float holdSeconds, bool holdUntilStop3)
    {
        var rt = backgroundVideoRawImage != null ? backgroundVideoRawImage.rectTransform : null;
        if (rt == null) yield break;

        // Cached only once; if an effect restarts mid-zoom, the base stays the unzoomed scale
        // rather than the partly zoomed one.
        if (!_stLockBgVideoBaseScaleCached)
        {
            _stLockBgVideoBaseScale = rt.localScale;
            _stLockBgVideoBaseScaleCached = true;
        }

        if (backgroundVideoPlayer != null && !_stLockBgVideoSpeedCaptured)
        {
            _stLockBgVideoOriginalPlaybackSpeed = backgroundVideoPlayer.playbackSpeed;
            _stLockBgVideoSpeedCaptured = true;
        }

        if (backgroundVideoPlayer != null)
        {
            // The requested speed is clamped to 0.01..1, so an effect can slow the video but never
            // speed it past normal.
            backgroundVideoPlayer.playbackSpeed = Mathf.Clamp(playbackSpeed, 0.01f, 1f);
        }

        // In hold mode, this flag keeps the zoom in place until ReleaseSTLockBackgroundVideoFx
        // clears it.
        _stLockBgVideoHolding = holdUntilStop3;

        // Starting from the current scale lets a restarted effect continue smoothly from wherever
        // the previous zoom or restore left off.
        Vector3 fromScale = rt.localScale;
        // Example: a base of (1,1,1) with targetScale 1.12 gives (1.12,1.12,1.12); any targetScale
        // below 1 is floored to 1, so the effect never shrinks below the base.
        Vector3 toScale = _stLockBgVideoBaseScale * Mathf.Max(1f, targetScale);
        float t = 0f;
        float zoomIn = Mathf.Max(0.0001f, zoomInSeconds);

        while (t < zoomIn)
        {
            if (holdUntilStop3 && !_stLockBgVideoHolding)
            {
                // 止め3が来たので演出終了へ移る
                yield break;
            }

            t += Time.deltaTime;
            float a = Mathf.Clamp01(t / zoomIn);
            // Smoothstep easing: a=0.25 becomes 0.15625 and a=0.5 stays 0.5, so the zoom eases in
            // and out.
            a = a * a * (3f - 2f * a);
            rt.localScale = Vector3.LerpUnclamped(fromScale, toScale, a);
            yield return null;
        }

        // Snapping to the exact target removes any overshoot or shortfall from the last frame's
        // deltaTime step.
        rt.localScale = toScale;

        // Hold mode leaves scale and speed zoomed; restoring them is left to
        // ReleaseSTLockBackgroundVideoFx, which also stops this coroutine.
        if (holdUntilStop3)
        {
            while (_stLockBgVideoHolding)
            {
                yield return null;
            }
        }
        else
        {
            // Timed mode waits holdSeconds, runs the zoom-out inline, and only then puts back the
            // original speed and clears the capture flag for the next effect.
            if (holdSeconds > 0f)
                yield return new WaitForSeconds(holdSeconds);

            yield return CoRestoreSTLockBackgroundScale(rt);

            if (backgroundVideoPlayer != null && _stLockBgVideoSpeedCaptured)
            {
                backgroundVideoPlayer.playbackSpeed = _stLockBgVideoOriginalPlaybackSpeed;
            }
            _stLockBgVideoSpeedCaptured = false;
        }

        _stLockBgVideoFxCo = null;
    }

    /// <summary>
    /// Clears the hold before stopping the effect, restores the captured speed, and starts a fresh
    /// zoom-out that replaces any restore already running.
    /// </summary>
    private void ReleaseSTLockBackgroundVideoFx()
    {
        _stLockBgVideoHolding = false;

        if (_stLockBgVideoFxCo != null)
        {
            StopCoroutine(_stLockBgVideoFxCo);
            _stLockBgVideoFxCo = null;
        }

        if (backgroundVideoPlayer != null && _stLockBgVideoSpeedCaptured)
        {
            backgroundVideoPlayer.playbackSpeed = _stLockBgVideoOriginalPlaybackSpeed;
        }
        _stLockBgVideoSpeedCaptured = false;

        if (backgroundVideoRawImage != null)
        {
            if (_stLockBgVideoRestoreCo != null)
                StopCoroutine(_stLockBgVideoRestoreCo);

            _stLockBgVideoRestoreCo = StartCoroutine(CoRestoreSTLockBackgroundScale(backgroundVideoRawImage.rectTransform));
        }
    }

    /// <summary>
    /// Exits without changes if no effect has ever cached a base scale, so calling it before any ST
    /// lock leaves the transform alone.
    /// </summary>
    private IEnumerator CoRestoreSTLockBackgroundScale(RectTransform rt)
    {
        if (rt == null) yield break;
        if (!_stLockBgVideoBaseScaleCached) yield break;

        Vector3 fromScale = rt.localScale;
        Vector3 toScale = _stLockBgVideoBaseScale;
        float t = 0f;
        float duration = Mathf.Max(0.0001f, stLockBgVideoZoomOutSeconds);

        while (t < duration)
        {
            t += Time.deltaTime;
            float a = Mathf.Clamp01(t / duration);
            a = a * a * (3f - 2f * a);
            rt.localScale = Vector3.LerpUnclamped(fromScale, toScale, a);
            yield return null;
        }

        rt.localScale = toScale;
        _stLockBgVideoRestoreCo = null;
    }
    #endregion
    /// <summary>
    /// In the last two pre games it prefers the dedicated clip for the current set and falls back
    /// to the regular clip when that is unassigned. An out-of-range preBgState skips the first
    /// switch and reaches the default, preBg1Video. It may return null, which TryApplyPreBgVideo
    /// treats as "use sprites".
    /// </summary>
    private VideoClip GetPreBgVideoClip()
    {
        // 前兆の最終2Gは最終2G専用動画を優先する
        if (IsPreLast2G())
        {
            switch (preBgState)
            {
                case 1:
                    return preLast2Bg1Video != null ? preLast2Bg1Video : preBg1Video;
                case 2:
                    return preLast2Bg2Video != null ? preLast2Bg2Video : preBg2Video;
                case 3:
                    return preLast2Bg3Video != null ? preLast2Bg3Video : preBg3Video;
            }
        }

        switch (preBgState)
        {
            case 1: return preBg1Video;
            case 2: return preBg2Video;
            case 3: return preBg3Video;
            default: return preBg1Video;
        }
    }

    /// <summary>
    /// Mirrors the clip lookup; set 1 uses preBg1_Normal as its regular sprite, and null is
    /// possible when nothing is assigned.
    /// </summary>
    private Sprite GetPreBgFallbackSprite()
    {
        // 動画に差し替えた場合でも、動画が開くまでの黒さ防止用に静止画フォールバックを出す
        if (IsPreLast2G())
        {
            switch (preBgState)
            {
                case 1:
                    return preLast2Bg1 != null ? preLast2Bg1 : preBg1_Normal;
                case 2:
                    return preLast2Bg2 != null ? preLast2Bg2 : preBg2;
                case 3:
                    return preLast2Bg3 != null ? preLast2Bg3 : preBg3;
            }
        }

        switch (preBgState)
        {
            case 1: return preBg1_Normal;
            case 2: return preBg2;
            case 3: return preBg3;
            default: return preBg1_Normal;
        }
    }
/// <summary>
/// Returns true only when the pre background is handled by video; false leaves the caller to show
/// sprites. All guards run before any player or image state is touched.
/// </summary>
private bool TryApplyPreBgVideo()
    {
        // ★最終2Gは前兆静止画 Sprite 優先
        if (IsPreLast2G())
        {
            return false;
        }

        if (!usePreBgVideo)
            return false;

        // 前兆の背景だけ動画にする
        if (!IsPreState(currentState))
            return false;

        if (backgroundVideoPlayer == null || backgroundVideoRawImage == null)
            return false;

        // A missing clip returns false while the frame animation is still running.
        VideoClip targetClip = GetPreBgVideoClip();
        if (targetClip == null)
            return false;

        // 静止画連番は止める
        StopBackgroundFrameAnim();

        // ★背景動画は固定 RenderTexture に描く（これは維持）
        if (backgroundVideoPlayer.targetTexture != null)
            backgroundVideoRawImage.texture = backgroundVideoPlayer.targetTexture;

        // ★Startで黒塗りしないための保険
        if (lcdImage != null)
        {
            // The sprite is shown opaque under the video so the screen is not black while the clip
            // prepares; it is hidden later once playback is confirmed.
            var fallback = GetPreBgFallbackSprite();
            if (fallback != null) lcdImage.sprite = fallback;
            lcdImage.enabled = true;

            // 動画準備中は静止画を不透明で表示する
            var c = lcdImage.color;
            c.a = 1f;
            lcdImage.color = c;
        }

        // RawImageも可視化
        backgroundVideoRawImage.enabled = true;

        ApplyBackgroundVideoTint(preBgVideoTint, 1f);

        // clip差し替え
        if (_currentBgClip != targetClip)
        {
            _videoToken++;
            if (_videoPrepCo != null)
            {
                StopCoroutine(_videoPrepCo);
                _videoPrepCo = null;
            }

            if (backgroundVideoPlayer.isPlaying)
                backgroundVideoPlayer.Stop();

            backgroundVideoPlayer.clip = targetClip;
            backgroundVideoPlayer.isLooping = preBgVideoLoop;
            backgroundVideoPlayer.playbackSpeed = Mathf.Clamp(preBgVideoPlaybackSpeed, 0.01f, 1f);
            _currentBgClip = targetClip;

            _bgVideoPrepared = false;
            backgroundVideoPlayer.time = 0;
            backgroundVideoPlayer.frame = 0;

            _videoPrepCo = StartCoroutine(
                PrepareAndPlayVideo_NoWhite(preBgVideoStartDelay, true)
            );
        }
        else
        {
            // 同じclipでも再確認
            backgroundVideoPlayer.isLooping = preBgVideoLoop;
            backgroundVideoPlayer.playbackSpeed = Mathf.Clamp(preBgVideoPlaybackSpeed, 0.01f, 1f);
            ApplyBackgroundVideoTint(preBgVideoTint, 1f);

            if (!backgroundVideoPlayer.isPlaying)
            {
                _videoToken++;
                _bgVideoPrepared = false;

                if (_videoPrepCo != null)
                {
                    StopCoroutine(_videoPrepCo);
                    _videoPrepCo = null;
                }

                backgroundVideoPlayer.time = 0;
                backgroundVideoPlayer.frame = 0;

                _videoPrepCo = StartCoroutine(
                    PrepareAndPlayVideo_NoWhite(preBgVideoStartDelay, true)
                );
            }
            else
            {
                // 再生中は静止画を隠す
                if (lcdImage != null)
                {
                    var c = lcdImage.color;
                    c.a = 0f;
                    lcdImage.color = c;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Serializable so lists of these appear in the Inspector; the key string is matched per entry.
    /// </summary>
    [Serializable]
    public class KeyedSprite
    {
        public Sprite sprite;

        [Tooltip("A=Left, B=Middle, C=Right")]
        public string key = "A";
    }

    [Serializable]
    public partial class KeyedVideo
    {
        /// <summary>
        /// Min(0) keeps the Inspector from setting a negative start delay.
        /// </summary>
        public VideoClip clip;

        [Min(0f)] public float startDelay;
    }
}
