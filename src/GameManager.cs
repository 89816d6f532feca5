/*
 * Runs a slot-style reel game's per-frame input handling and state bookkeeping. Update turns keys
 * into queued bets, reel stops, skip requests for the bonus-prepare stop-3 animation, or auto-play
 * toggles. A queued bet runs only when input is unlocked, no reels are spinning and
 * nextBetAllowedAt has passed. A three-chance result is reserved by ReserveThreeChanceRedPrepare,
 * which mutes BGM and dims the display at once, and is applied later by
 * ApplyPendingTransitionIfAny ahead of any other queued transition. LateUpdate detects
 * currentState changes made during the frame, raises OnStateChanged and starts or stops the
 * bonus-prepare cell animation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using TMPro;

public partial class GameManager : MonoBehaviour
{
    /// <summary>
    /// Methods assign this field directly and raise no event. LateUpdate notices the change against
    /// _prevState and raises OnStateChanged for it.
    /// </summary>
    public GameState currentState;
    public EffectManager effectManager;
    public Image lcdImage;

    [Header("State Dimmer")]
    public StateDimmer stateDimmer;

    [Header("Debug Force Role")]
    [Tooltip("ONにするとLotteryRole()ではなく、forceRoleをこのBETの役にする")]
    public bool debugForceRole;

    [Tooltip("強制したい役")]
    public Role forceRole;

    public event Action OnPreNoticeBetTriggered;

    [Header("Setting LCD")]
    public Image settingLcdImage;

    private bool hideSettingLcdOnNextBet = false;
    private Coroutine visualStopRescueCo;

    [Header("Pre Background (1/2/3) - Sprites")]
    public Sprite preBg1_Normal;
    public Sprite preBg2;
    public Sprite preBg3;

    [Header("Pre Last2G Background (1/2/3) - Sprites")]
    public Sprite preLast2Bg1;
    public Sprite preLast2Bg2;
    public Sprite preLast2Bg3;

    [Header("Pre Background (1/2/3) - Videos")]
    public VideoClip preBg1Video;
    public VideoClip preBg2Video;
    public VideoClip preBg3Video;

    [Header("Pre Last2G Background (1/2/3) - Videos")]
    public VideoClip preLast2Bg1Video;
    public VideoClip preLast2Bg2Video;
    public VideoClip preLast2Bg3Video;

    [Tooltip("前兆背景MP4の再生開始遅延")]
    [Min(0f)]
    public float preBgVideoStartDelay = 0f;

    public Sprite normalSprite;
    public Sprite preSprite;
    public Sprite stSprite;
    public Sprite czSprite;
    public Sprite bonusPrepareRedSprite;
    public Sprite bonusPrepareBlueSprite;
    public Sprite bonusRedSprite;
    public Sprite bonusBlueSprite;
    public Sprite upperStSprite;

    public ReelController reel1;
    public ReelController reel2;
    public ReelController reel3;

    public Role currentRole;

    public ReelLightOverlay lightOverlay;
    public FrameLampController frameLamp;

    [Header("PreNotice / ST Lamp")]
    public PreNoticeAndSTLampManager preNoticeLampManager;

    private bool _stLockBgVideoHolding;
    private bool _stLockBgVideoSpeedCaptured;
    private Coroutine _stLockBgVideoFxCo;
    private Coroutine _stLockBgVideoRestoreCo;
    private bool _stLockBgVideoBaseScaleCached;

    public SideLampController sideLamp;
    private int czSideTier;

    /// <summary>
    /// Decides what Space does. While false it queues a bet; while true it stops the next reel.
    /// Queued bets also wait until it is false.
    /// </summary>
    private bool isSpinning = false;
    private int stopCount = 0;

    [Header("Game Count Debug / Inspector")]
    [SerializeField, Min(0)] private int preGame = 0;

    private int czGame = 0;
    private int czPoint = 0;

    /// <summary>
    /// Upper bound for the inspector Range sliders on the jealous point fields below, so they run
    /// from 0 to 1000.
    /// </summary>
    private const int JEALOUS_MAX = 1000;

    public event Action<GameState, GameState> OnStateChanged;
    public event Action<GameState> OnMaxBetExecuted;

    private bool upperCzActive = false;
    private string upperCzKey;

    /// <summary>
    /// This value and the two after it hold the CZ plan for the current game. The three-chance
    /// entry clears them so no plan carries into bonus prepare.
    /// </summary>
    private int czDeltaPlannedThisGame = 0;
    private int czPointProjectedThisGame = 0;
    private bool czFinalTrueSelectedThisGame = false;

    private int stGame = 0;
    private int upperCzGame = 0;
    public event Action<Role, GameState> OnRoleFixedOnBet;

    private STType currentSTType = STType.Left;

    /// <summary>
    /// Readable from outside but set only inside the class. The three-chance entry resets it to
    /// false.
    /// </summary>
    public bool LastBonusFromUpperCZ { get; private set; } = false;

    private BonusType currentBonusType = BonusType.Red;
    private int bonusMedal = 0;
    private bool hasUpperRight = false;
    private int redStock = 0;
    private bool isBonusPrepareStop3Playing = false;
    private bool skipBonusPrepareStop3Requested = false;
    private Coroutine bonusPrepareStop3SequenceCo;

    [Min(0)]
    [Tooltip("上位STの残りゲーム数")]
    [SerializeField]
    private int upperGame = 0;

    /// <summary>
    /// The state LateUpdate last reported. Start seeds it with currentState, so the initial state
    /// never raises OnStateChanged.
    /// </summary>
    private GameState _prevState;
    private bool _exitingToHub;

    public Sprite upperCzSprite;

    private bool _countedThisGame;
    public event Action OnDialogueHappened;
    public event Action<int> OnBonusStopRequested;
    public event Action OnCZLastGameStop3;

    [Header("Background Video (optional)")]
    [Tooltip("背景用のVideoPlayer（RenderTextureに出力しているもの）")]
    public VideoPlayer backgroundVideoPlayer;
    /// <summary>
    /// Entry chosen by LockBonusBackground. It stays null when no entry for the key is usable.
    /// </summary>
    private BonusBgEntry _lockedBonusBg = null;
    public LCDPunchZoom stLcdPunchZoom;
    private string _lastBgVideoKey = null;

    [Tooltip("背景動画を映すRawImage（RenderTextureが貼られているUI）")]
    public RawImage backgroundVideoRawImage;
    private Coroutine _bgVideoDelayRoutine;

    public Texture[] normalBgFrames;
    private Coroutine _bgFrameCo;

    private Coroutine _videoPrepCo;
    private int _videoToken = 0;
    private VideoClip _currentBgClip = null;
    private bool _bgVideoPrepared = false;
    /// <summary>
    /// Earliest Time.time at which Update may run a queued bet. A bet requested earlier stays
    /// queued rather than being dropped.
    /// </summary>
    private float nextBetAllowedAt = 0f;
    private bool betQueued = false;

    public EffectManager.EffectSet stFirstGameNoticeEffect;

    #region Freeze Events

    [Header("Freeze Events (global ThreeChance)")]
    public FreezeEvent freezeThreeChanceGlobal;

    [Header("Freeze Events (base)")]
    public FreezeEvent freezePreLast;
    public FreezeEvent freezeSTStartOnBet;
    public FreezeEvent freezeUpperSTStartOnBet;
    public FreezeEvent freezeCZLastAfterStop3;
    public FreezeEvent freezeBonusBlue7Stop1;
    public FreezeEvent freezeSTHitRandomStop;
    public FreezeEvent freezeUpperStockStop;

    [Header("Freeze Events (added)")]
    public FreezeEvent freezeCZStartOnBet;
    public FreezeEvent freezeUpperCZStartOnBet;
    public FreezeEvent freezeEnterBonusPrepareOnBet;
    public FreezeEvent freezeBonusPrepareAfterStop3;

    [Header("Freeze Events (endings)")]
    public FreezeEvent freezeBonusEndAfterStop3;
    public FreezeEvent freezeSTEndAfterStop3;

    [Header("Freeze Events (upper common 20%)")]
    public FreezeEvent freezeUpperCommonStockStop3;

    #endregion

    #region Freeze Start Still Overlay

    [Header("Freeze Start Still Overlay")]
    public Image freezeStartStillImage;

    public Sprite stStartStillSprite;
    public Sprite bonusStartStillSprite;
    public Sprite upperStartStillSprite;

    #endregion
    #region Bonus Prepare Cell Animation

    [Header("Bonus Prepare Cell Animation")]
    public Image bonusPrepareOverlayImage;
    public Sprite[] bonusPrepareRedFrames;
    public Sprite[] bonusPrepareBlueFrames;

    private Coroutine _bonusPrepareAnimCo;

    [Header("Bonus Prepare Stop3 Cell Animation")]
    public Image bonusPrepareStop3OverlayImage;
    public Sprite[] bonusPrepareStop3RedFrames;
    public Sprite[] bonusPrepareStop3BlueFrames;

    #endregion

    #region ST Lock Separate LCD Manager
    [Header("ST Lock Separate LCD Manager")]
    public STReelLockLCDManager stLockLcdManager;
    #endregion
    #region SE
    [Header("SE - Inputs")]
    public AudioClip seMaxBet;
    public AudioClip seStop1;
    public AudioClip seStop2;
    public AudioClip seStop3;

    [Header("SE - Reel")]
    public AudioClip seReelStart;

    [Header("SE - ST Reel")]
    public AudioClip seReelStartST;
    public AudioClip seStop1ST;
    public AudioClip seStop2ST;
    public AudioClip seStop3ST;

    [Header("SE - Roles")]
    public AudioClip seBell;
    public AudioClip seReplay;
    public AudioClip seChanceSingle;
    public AudioClip seChanceComplex;
    public AudioClip seThreeChance;
    public AudioClip seRedSeven;
    public AudioClip seBlueSeven;
    public AudioClip seBellBonus;

    [Header("SE - ST Roles")]
    public AudioClip seBellST;
    public AudioClip seReplayST;

    [Header("SE - Bonus Prepare")]
    public AudioClip seStop1BonusPrepare;
    public AudioClip seStop2BonusPrepare;
    public AudioClip seStop3BonusPrepare;
    #endregion

    private float stopInputAllowedAt = 0f;
    #region TMP
    [Header("TMP UI")]
    public TextMeshProUGUI medalTMP;
    public TextMeshProUGUI bonusRemainTMP;
    public TextMeshProUGUI stRemainTMP;
    public TextMeshProUGUI czRemainTMP;
    public TextMeshProUGUI stRemainLabelTMP;
    public TextMeshProUGUI czRemainLabelTMP;
    private bool _remainColorCached = false;
    [Header("UpperCZ Enter Animation")]
    public UpperCZEnterAnimManager upperCzEnterAnim;

    [Header("Stop Buttons Lamp (UI)")]
    public Image stopBtnLeft;
    public Image stopBtnMiddle;
    public Image stopBtnRight;

    #endregion
    #region AUTO
    [Header("Auto Play")]
    public bool autoPlay = false;

    private Coroutine autoPlayCoroutine;

    #endregion
    /// <summary>
    /// While true, HandleSpaceInput ignores Space, AutoPlayLoop idles one frame at a time, and
    /// Update does not run a queued bet.
    /// </summary>
    private bool inputLocked = false;
    private int _freezeSoundToken = 0;
    private FreezeTiming pendingFreezeTiming = FreezeTiming.None;
    private float pendingFreezeSeconds = 0f;
    private float pendingFreezeDelay = 0f;
    private EffectManager.EffectSet pendingFreezeEffect;
    private string _lastPlayerSelectedKey = null;
    private bool noMedalChangeThisGame = false;
    private bool noMedalChangeNextGame = false;
    private FreezeEvent currentFreezeEvent;
    private FreezeTiming _activeFreezeTiming = FreezeTiming.None;

    public bool appendG;
    public bool addSpace;

    #region Upper Stock Rainbow

    [Header("Upper Stock Rainbow Target")]
    public Image upperStockRainbowTargetImage;

    [Min(0)]
    public int upperCommonStockRainbowStartFrame = 1;

    [Min(0)]
    public int upperChanceStockRainbowStartFrame = 1;

    private Coroutine _upperStockRainbowCo;
    private bool stJustStarted = false;
    private bool stHitThisGame = false;
    private bool stHitPlannedThisGame = false;

    private Coroutine _czFinalBlinkCo;

    private bool upperJustStarted = false;
    private bool upperNoticePlayedThisGame = false;
    private bool stRemainHideArmed = false;
    private bool stRemainHidden = false;
    private bool stKeepRemainTemporarily = false;
    private int stKeepRemainValue = 0;
    private bool czJustStarted = false;
    private bool bonusPrepareJustStarted = false;
    private bool upperCommonStockThisGame = false;

    /// <summary>
    /// This flag and the next two are set together by ReserveThreeChanceRedPrepare for the current
    /// game only.
    /// </summary>
    private bool threeChanceFreezeKeepVisualThisGame = false;
    private bool muteNonFreezeAudioThisGame = false;
    private bool threeChanceSuppressNormalEffectsThisGame = false;

    [Header("ThreeChance Freeze BGM Stop")]
    [Tooltip("三連チャンス目フリーズ中に止めたいBGM AudioSourceを入れる")]
    public AudioSource[] bgmSourcesToPauseOnThreeChance;

    private bool holdBonusPrepareStop3LastFrame = false;
    /// <summary>
    /// While true, Update does nothing except watch for the key-up of thirdReleaseKey. Other keys,
    /// the bet queue and the remaining-count colour effect are suspended until that key-up arrives.
    /// </summary>
    private bool waitingThirdReleaseResolve = false;
    private KeyCode thirdReleaseKey = KeyCode.None;
    /// <summary>
    /// Records which key triggered the current stop. HandleSpaceInput sets it to Space and the
    /// arrow keys set their own code.
    /// </summary>
    private KeyCode currentStopInputKey = KeyCode.None;
    /// <summary>
    /// A single slot. QueueTransition overwrites it, so if several transitions are queued before it
    /// is applied, only the last one runs.
    /// </summary>
    private System.Action _pendingTransition = null;
    /// <summary>
    /// When set, ApplyPendingTransitionIfAny enters red bonus prepare and throws away whatever
    /// _pendingTransition holds.
    /// </summary>
    private bool threeChanceRedPreparePending = false;
    #endregion

    #region Jealous / Debug
    [Header("嫉妬ポイント View（表示専用）")]
    [SerializeField, Range(0, JEALOUS_MAX)] private int jealousA = 0;
    [SerializeField, Range(0, JEALOUS_MAX)] private int jealousB = 0;
    [SerializeField, Range(0, JEALOUS_MAX)] private int jealousC = 0;

    [Header("嫉妬ポイント Debug Override（テスト用）")]
    public bool debugOverrideJealous = false;
    /// <summary>
    /// Pushed into GameSession by ApplyJealousDebugOverrideIfEnabled, but only while
    /// debugOverrideJealous is on.
    /// </summary>
    [Range(0, JEALOUS_MAX)] public int debugJealousA = 0;
    [Range(0, JEALOUS_MAX)] public int debugJealousB = 0;
    [Range(0, JEALOUS_MAX)] public int debugJealousC = 0;
    #endregion
    #region SubLCD
    [Header("Sub LCD")]
    public SubLCDController subLcd;
    #endregion
    #region Negative-Positive

    [Header("Negative-Positive")]
    public Material invertImageMaterial;
    public Material invertRawImageMaterial;

    /// <summary>
    /// CacheNegativeOriginalMaterials records the material each listed Image and RawImage has at
    /// Start, keyed by component.
    /// </summary>
    public Image[] negativeTargetImages;
    public RawImage[] negativeTargetRawImages;

    private Coroutine _negaPosCoroutine;
    #endregion
    #region Normal Lamp Phase

    [Header("Normal Lamp Phase")]
    public NormalLampPhase normalLampPhase = NormalLampPhase.Day;

    public event Action<bool> OnPreNoticeSignal;
    public event Action<bool> OnSTLampSignal;

    #endregion
    #region ST End Screens (4 types)

    [Header("ST End Screens (4 types)")]
    public Sprite stEndDefault;
    public Sprite stEndS2Plus;
    public Sprite stEndS4Plus;
    public Sprite stEndS6;

    #region ST Others

    public event Action OnSTLampRainbowFlashRequested;
    #endregion
    #region SFX (New System)
    [Header("SFX (New System)")]
    public SFXManager sfx;
    #endregion
    private Coroutine _restoreFrameLampCo;
    private Coroutine _freezeStillForceHideCo;

    #endregion

    /// <summary>
    /// Variants 2 and below, including 0 or negatives, are always open, even without a GameSession.
    /// Variants 3 and 4 for keys A, B and C read the matching GameSession flags; for example key
    /// "B" with variant 4 returns gs.unlockB2. Any other key, variant 5 or above, or a missing
    /// session returns false.
    /// </summary>
    private bool IsBonusVariantUnlocked(string key, int variant)
    {
        if (variant <= 2) return true;

        var gs = GameSession.Instance;
        if (gs == null) return false;

        switch (key)
        {
            case "A":
                if (variant == 3) return gs.unlockA;
                if (variant == 4) return gs.unlockA2;
                break;

            case "B":
                if (variant == 3) return gs.unlockB;
                if (variant == 4) return gs.unlockB2;
                break;

            case "C":
                if (variant == 3) return gs.unlockC;
                if (variant == 4) return gs.unlockC2;
                break;
        }

        return false;
    }
    /// <summary>
    /// Clears the previous lock first, so a failed pick leaves no background from an earlier bonus.
    /// The key is still recorded, with variant 1. An entry counts only if its key matches, it is
    /// default-unlocked or IsBonusVariantUnlocked allows it, and it has a video or a sprite.
    /// </summary>
    private void LockBonusBackground(string key)
    {
        _lockedBonusBg = null;
        _lockedBonusKey = key;
        _lockedBonusVariant = 1;

        if (bonusBgEntries == null || bonusBgEntries.Count == 0) return;

        var candidates = new List<BonusBgEntry>();

        for (int i = 0; i < bonusBgEntries.Count; i++)
        {
            var e = bonusBgEntries[i];
            if (e == null) continue;
            if (e.key != key) continue;

            bool canUse =
                e.unlockedByDefault ||
                IsBonusVariantUnlocked(key, e.variant);

            if (!canUse) continue;
            if (e.video == null && e.sprite == null) continue;

            candidates.Add(e);
        }

        if (candidates.Count == 0) return;

        // The integer overload of Random.Range excludes the max. With 3 candidates it returns 0, 1
        // or 2, so each usable entry has an equal chance.
        _lockedBonusBg = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        _lockedBonusVariant = _lockedBonusBg.variant;

        Debug.Log($"[BONUS BG LOCK] key={_lockedBonusKey} v={_lockedBonusVariant} video={_lockedBonusBg.video != null} sprite={_lockedBonusBg.sprite != null}");
    }
    /// <summary>
    /// Linear search for the first entry matching both key and variant; later duplicates are never
    /// reached. Returns null if the list is missing or nothing matches.
    /// </summary>
    private BonusVariantStopSE GetBonusVariantSE(string key, int variant)
    {
        if (bonusVariantSEs == null) return null;

        for (int i = 0; i < bonusVariantSEs.Count; i++)
        {
            var e = bonusVariantSEs[i];
            if (e == null) continue;
            if (e.key != key) continue;
            if (e.variant != variant) continue;
            return e;
        }

        return null;
    }
    public int CurrentBonusMedal => bonusMedal;

    private void QueueTransition(System.Action action)
    {
        _pendingTransition = action;
    }

    /// <summary>
    /// The three-chance reservation wins and discards any queued action. Otherwise the slot is
    /// cleared before the action is invoked, so an action that queues another transition keeps it
    /// for the next call instead of having it erased.
    /// </summary>
    private void ApplyPendingTransitionIfAny()
    {
        if (threeChanceRedPreparePending)
        {
            threeChanceRedPreparePending = false;
            _pendingTransition = null;
            EnterRedBonusPrepareFromThreeChance();
            return;
        }

        if (_pendingTransition == null) return;

        var act = _pendingTransition;
        _pendingTransition = null;
        act.Invoke();
    }

    /// <summary>
    /// Clears the list first, then records only sources that were playing. Resume therefore never
    /// starts a source that was already stopped. Pause keeps the playback position, so the BGM
    /// continues where it left off.
    /// </summary>
    private void PauseBgmForThreeChanceFreeze()
    {
        _pausedBgmByThreeChance.Clear();

        if (bgmSourcesToPauseOnThreeChance == null) return;

        for (int i = 0; i < bgmSourcesToPauseOnThreeChance.Length; i++)
        {
            var src = bgmSourcesToPauseOnThreeChance[i];
            if (src == null) continue;
            if (!src.isPlaying) continue;

            src.Pause();
            _pausedBgmByThreeChance.Add(src);
        }

        Debug.Log($"[THREE CHANCE GLOBAL] pause BGM count={_pausedBgmByThreeChance.Count}");
    }

    /// <summary>
    /// Unpauses only the recorded sources, then clears the list, so a second call does nothing.
    /// </summary>
    private void ResumeBgmForThreeChanceFreeze()
    {
        if (_pausedBgmByThreeChance.Count == 0) return;

        for (int i = 0; i < _pausedBgmByThreeChance.Count; i++)
        {
            var src = _pausedBgmByThreeChance[i];
            if (src == null) continue;
            src.UnPause();
        }

        Debug.Log($"[THREE CHANCE GLOBAL] resume BGM count={_pausedBgmByThreeChance.Count}");
        _pausedBgmByThreeChance.Clear();
    }

    /// <summary>
    /// Only UpperST and UpperCZ grant the right. In any other state hasUpperRight is left as it is,
    /// not reset to false.
    /// </summary>
    private void GrantUpperRightIfThreeChanceInUpperState()
    {
        if (currentState == GameState.UpperST || currentState == GameState.UpperCZ)
        {
            hasUpperRight = true;
            Debug.Log("[THREE CHANCE GLOBAL] UpperST right granted by ThreeChance in upper state");
        }
    }

    /// <summary>
    /// Reserves the state change without making it; currentState is left unchanged and
    /// ApplyPendingTransitionIfAny performs the switch later. Muting, dimming, the BGM pause and
    /// the sub-LCD blackout take effect immediately, for the rest of this game.
    /// </summary>
    private void ReserveThreeChanceRedPrepare()
    {
        threeChanceRedPreparePending = true;

        // Must run before the state changes, because it checks currentState for the upper states,
        // and EnterRedBonusPrepareFromThreeChance overwrites that state.
        GrantUpperRightIfThreeChanceInUpperState();

        muteNonFreezeAudioThisGame = true;
        threeChanceFreezeKeepVisualThisGame = true;
        threeChanceSuppressNormalEffectsThisGame = true;

        PauseBgmForThreeChanceFreeze();

        if (subLcd != null)
        {
            subLcd.PlayBlackoutUntilNextGame();
        }

        if (stateDimmer != null)
        {
            stateDimmer.ForceThreeChanceDimHold();
        }

        bonusHitKey = currentGameKey;

        Debug.Log("[THREE CHANCE GLOBAL] reserved red bonus prepare / keep freeze visual / mute SE / pause BGM / subLCD blackout");
    }

    /// <summary>
    /// Zeroes every pre, CZ, ST and upper counter and flag so nothing from the earlier mode carries
    /// into bonus prepare. It then sets BonusPrepareRed and refreshes the frame lamp, sub LCD and
    /// LCD right away. OnStateChanged and the red cell animation follow in the next LateUpdate.
    /// </summary>
    private void EnterRedBonusPrepareFromThreeChance()
    {
        Debug.Log("[THREE CHANCE GLOBAL] enter BonusPrepareRed");

        // Drops any queued transition so it cannot run after this state change and overwrite
        // BonusPrepareRed.
        _pendingTransition = null;

        SendPreNoticeLamp(false);
        SendSTLamp(false);

        if (preNoticeLampManager != null)
        {
            preNoticeLampManager.ClearPreNoticeFromGame();
        }

        preGame = 0;
        czGame = 0;
        czPoint = 0;

        czDeltaPlannedThisGame = 0;
        czPointProjectedThisGame = 0;
        czFinalTrueSelectedThisGame = false;

        stGame = 0;
        stHitThisGame = false;
        stHitPlannedThisGame = false;
        stRemainHideArmed = false;
        stRemainHidden = false;
        stKeepRemainTemporarily = false;

        upperCzActive = false;
        upperCzKey = null;
        upperCzGame = 0;
        upperGame = 0;
        upperJustStarted = false;
        upperNoticePlayedThisGame = false;
        upperCommonStockThisGame = false;

        LastBonusFromUpperCZ = false;
        bonusHitKey = currentGameKey;

        preBgState = 1;
        currentState = GameState.BonusPrepareRed;
        bonusPrepareJustStarted = true;

        ApplyFrameLampForState(currentState);
        ApplySubLcd();
        ApplyLCDOnBet();
    }

    /// <summary>
    /// Overwrites the GameSession jealous points for A, B and C with the debug values. It does
    /// nothing when the override is off or no session exists.
    /// </summary>
    void ApplyJealousDebugOverrideIfEnabled()
    {
        if (!debugOverrideJealous) return;
        if (GameSession.Instance == null) return;

        GameSession.Instance.SetJealousPt("A", debugJealousA);
        GameSession.Instance.SetJealousPt("B", debugJealousB);
        GameSession.Instance.SetJealousPt("C", debugJealousC);
    }
    /// <summary>
    /// A GameSession setting is accepted only if it lies within 1 to 6. Otherwise the inspector
    /// value is kept and a warning is logged. The reel reference checks only log errors and do not
    /// halt startup.
    /// </summary>
    void Start()
    {
        CacheRemainBaseColors();

        if (GameSession.Instance != null && GameSession.Instance.currentSetting >= 1 && GameSession.Instance.currentSetting <= 6)
        {
            setting = GameSession.Instance.currentSetting;
            Debug.Log($"[GameManager] apply setting from GameSession: {setting}");
        }
        else
        {
            Debug.LogWarning($"[GameManager] GameSession or currentSetting invalid. use inspector setting={setting}");
        }
        if (reel1 == null || reel2 == null || reel3 == null)
            Debug.LogError("[REEL] missing reference (reel1/reel2/reel3)");

        if (reel1 == reel2 || reel1 == reel3 || reel2 == reel3)
            Debug.LogError("[REEL] duplicated reel references! Check inspector.");

        // Assumes reelStopped holds at least three entries, one per reel.
        reelStopped[0] = reelStopped[1] = reelStopped[2] = false;

        CacheNegativeOriginalMaterials();
        SetupBackgroundVideoPlayer();

        ApplyLCDOnBet();

        ApplyFrameLampForState(currentState);
        HideFreezeStartStillImmediate();

        UpdateUI();
        ApplySubLcd();
        HideSettingLCD();

        _prevState = currentState;

        SetAllReelBackgroundLit(false);
        // Paired with the removal in OnDestroy so the handler does not outlive this component.
        OnCZLastGameStop3 += HandleCZLastGameStop3Effect;
    }
    void OnDestroy()
    {
        OnCZLastGameStop3 -= HandleCZLastGameStop3Effect;
    }

    /// <summary>
    /// The ContainsKey guard lets the same component appear twice in the arrays without
    /// Dictionary.Add throwing. The first material recorded is kept.
    /// </summary>
    private void CacheNegativeOriginalMaterials()
    {
        _origImageMaterials.Clear();
        _origRawImageMaterials.Clear();

        if (negativeTargetImages != null)
        {
            for (int i = 0; i < negativeTargetImages.Length; i++)
            {
                var img = negativeTargetImages[i];
                if (img == null) continue;
                if (!_origImageMaterials.ContainsKey(img))
                    _origImageMaterials.Add(img, img.material);
            }
        }

        if (negativeTargetRawImages != null)
        {
            for (int i = 0; i < negativeTargetRawImages.Length; i++)
            {
                var ri = negativeTargetRawImages[i];
                if (ri == null) continue;
                if (!_origRawImageMaterials.ContainsKey(ri))
                    _origRawImageMaterials.Add(ri, ri.material);
            }
        }
    }
    /// <summary>
    /// The order of checks matters. The third-stop release wait returns early and blocks everything
    /// else. The animation flag is read before the Space and Return checks, so both keys can skip
    /// the bonus-prepare stop-3 animation even when CanNormalInputNow is false.
    /// </summary>
    void Update()
    {
        if (waitingThirdReleaseResolve)
        {
            if (thirdReleaseKey != KeyCode.None && Input.GetKeyUp(thirdReleaseKey))
            {
                waitingThirdReleaseResolve = false;
                thirdReleaseKey = KeyCode.None;
                ResolveThirdStopOnRelease(thirdReleaseReelIndex);
                thirdReleaseReelIndex = -1;
            }
            return;
        }
        bool bonusPrepareStop3Playing = isBonusPrepareStop3Playing;

        if (Input.GetKeyDown(KeyCode.A))
        {
            if (GameSession.Instance != null && GameSession.Instance.autoPlayUnlocked)
            {
                ToggleAutoPlay();
            }
            else
            {
                Debug.Log("[AUTO] locked");
            }
        }

        if ((CanNormalInputNow() || bonusPrepareStop3Playing) && Input.GetKeyDown(KeyCode.Space))
        {
            HandleSpaceInput();
        }

        if ((CanNormalInputNow() || bonusPrepareStop3Playing) && Input.GetKeyDown(KeyCode.Return))
        {
            if (isBonusPrepareStop3Playing)
            {
                skipBonusPrepareStop3Requested = true;
            }
            else
            {
                QueueMaxBet();
            }
        }

        // Left, Down and Right stop reels 1, 2 and 3. Each key is checked separately, so several
        // keys pressed in the same frame can stop several reels.
        if (CanNormalInputNow())
        {
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                currentStopInputKey = KeyCode.LeftArrow;
                StopReel1();
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                currentStopInputKey = KeyCode.DownArrow;
                StopReel2();
            }
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                currentStopInputKey = KeyCode.RightArrow;
                StopReel3();
            }
        }
        if (!inputLocked && !waitingThirdReleaseResolve && betQueued && !isSpinning && Time.time >= nextBetAllowedAt)
        {
            // Cleared before OnMaxBet_Execute, so a QueueMaxBet made during execution stays queued
            // for a later frame instead of being wiped.
            betQueued = false;
            Debug.Log($"[BET QUEUE] execute now t={Time.time:0.000}");
            OnMaxBet_Execute();
        }
        UpdateRemainTextColorEffect();
    }
    /// <summary>
    /// Space works as a single button. It skips the stop-3 animation if that is playing, queues a
    /// bet if no reels are spinning, and otherwise stops the lowest-numbered reel still turning,
    /// one reel per press. For example, with reel 1 stopped and reel 2 turning, one press calls
    /// StopReel2.
    /// </summary>
    void HandleSpaceInput()
    {
        if (inputLocked) return;

        if (isBonusPrepareStop3Playing)
        {
            skipBonusPrepareStop3Requested = true;
            return;
        }

        if (!isSpinning)
        {
            QueueMaxBet();
            return;
        }
        currentStopInputKey = KeyCode.Space;
        if (!reelStopped[0]) { StopReel1(); return; }
        if (!reelStopped[1]) { StopReel2(); return; }
        if (!reelStopped[2]) { StopReel3(); return; }
    }

    /// <summary>
    /// Checks the unlock again so calls that do not come through Update are also refused. A
    /// coroutine starts only when none is stored, which prevents two loops from betting and
    /// stopping at the same time.
    /// </summary>
    void ToggleAutoPlay()
    {
        if (GameSession.Instance == null || !GameSession.Instance.autoPlayUnlocked)
        {
            Debug.Log("[AUTO] locked");
            return;
        }

        autoPlay = !autoPlay;

        if (autoPlay)
        {
            if (autoPlayCoroutine == null)
                autoPlayCoroutine = StartCoroutine(AutoPlayLoop());

            Debug.Log("[AUTO] ON");
        }
        else
        {
            if (autoPlayCoroutine != null)
            {
                StopCoroutine(autoPlayCoroutine);
                autoPlayCoroutine = null;
            }

            Debug.Log("[AUTO] OFF");
        }
    }

    /// <summary>
    /// Each step performs one action: skip, bet, or stop the next reel. After a bet it waits
    /// autoBetDelay and after a stop autoStopDelay. A delay of 0 or less waits one frame, so the
    /// next step still comes in a later frame.
    /// </summary>
    IEnumerator AutoPlayLoop()
    {
        while (autoPlay)
        {
            if (inputLocked)
            {
                yield return null;
                continue;
            }

            if (isBonusPrepareStop3Playing)
            {
                skipBonusPrepareStop3Requested = true;
                yield return null;
                continue;
            }

            if (!isSpinning)
            {
                QueueMaxBet();

                if (autoBetDelay > 0f)
                    yield return new WaitForSeconds(autoBetDelay);
                else
                    yield return null;

                continue;
            }

            if (!reelStopped[0])
            {
                StopReel1();

                if (autoStopDelay > 0f)
                    yield return new WaitForSeconds(autoStopDelay);
                else
                    yield return null;

                continue;
            }

            if (!reelStopped[1])
            {
                StopReel2();

                if (autoStopDelay > 0f)
                    yield return new WaitForSeconds(autoStopDelay);
                else
                    yield return null;

                continue;
            }

            if (!reelStopped[2])
            {
                StopReel3();

                if (autoStopDelay > 0f)
                    yield return new WaitForSeconds(autoStopDelay);
                else
                    yield return null;

                continue;
            }
        }

        // Reached when autoPlay becomes false by some other means than ToggleAutoPlay, which stops
        // the coroutine itself. Clearing the handle lets a later toggle start a new loop.
        autoPlayCoroutine = null;
    }

    /// <summary>
    /// _prevState is updated before the event fires. If a handler changes currentState again, the
    /// next LateUpdate reports that change too. Several changes in one frame produce only one
    /// event; for example, Normal then X then BonusPrepareRed gives a single (Normal,
    /// BonusPrepareRed).
    /// </summary>
    void LateUpdate()
    {
        if (_prevState != currentState)
        {
            var from = _prevState;
            _prevState = currentState;
            OnStateChanged?.Invoke(from, currentState);

            if (currentState == GameState.Normal)
            {
                HideSettingLCD();
            }

            // Runs only on a state change. Red states pass true and blue states pass false, and
            // any other new state stops the cell animation.
            if (currentState == GameState.BonusPrepareRed)
            {
                PlayBonusPrepareCellAnim(true);
            }
            else if (currentState == GameState.BonusPrepareBlue)
            {
                PlayBonusPrepareCellAnim(false);
            }
            else
            {
                StopBonusPrepareCellAnim();
            }
        }
    }
}
