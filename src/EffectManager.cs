/*
 * Chooses and plays the per-game effects of a reel game: the bet call picks a plan from inspector
 * tables by game state, role, rank and an A/B/C key, starts the bet-time effect at once and keeps
 * one effect per reel stop for OnReelStop. Each EffectSet plays either as a sprite animation on a
 * UI Image, following its LoopMode, or as a clip on a VideoPlayer shown through a RawImage. Both
 * paths schedule delayed light layers on the ReelLightOverlay and delayed sounds. A sound group
 * counter lets a newer effect cut only the older sounds marked stopOnOverwrite. The choices depend
 * on state the caller sets beforehand: the game key, the bonus key and remaining medals, and the
 * upper CZ fixed run. Separately, a texture sequence loaded from Resources loops as a background
 * layer while SetPrePersistentLayer has it on.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// All timing here runs as coroutines started on this component, and their handles are kept in
/// fields and lists so that a later effect can stop the earlier ones.
/// </summary>
public class EffectManager : MonoBehaviour
{
    /// <summary>
    /// Every mode ends in a pattern that repeats until the coroutine is stopped. The Intro modes
    /// first show all frames once at frameSpeed, and the index each mode uses is clamped into the
    /// frame range in PlayEffect.
    /// </summary>
    public enum LoopMode
    {
        LoopAll,               // 0->1->2-> ... ->0->1->2 ...
        HoldFrame,             // frames[loopFromIndex] only
        LoopFromFrame,         // loopFromIndex->... ->0->1->... (loopFromIndex-1) loop

        IntroThenLoopAll,          // presentation once, then loop all frames
        IntroThenHoldFrame,        // presentation once, then hold frames[loopFromIndex]
        IntroThenLoopFromFrame,    // presentation once, then loop from loopFromIndex
        IntroThenPingPongRange,    // presentation once, then ping-pong inside min-max range
    }

    /// <summary>
    /// One sound of an effect, scheduled when the effect starts and played delay seconds later by
    /// DelayThenPlaySound. stopOnOverwrite decides whether a newer effect can cancel it and which
    /// AudioSource plays it.
    /// </summary>
    [System.Serializable]
    public class SoundEvent
    {
        [Min(0f)] public float delay = 0f;
        public AudioClip clip;

        [Range(0f, 1f)] public float volume = 1f;
        [Range(-3f, 3f)] public float pitch = 1f;

        [Tooltip("true: 次の演出に上書きされたら、この音（遅延含む）を止める/鳴らさない")]
        public bool stopOnOverwrite = true;
    }

    /// <summary>
    /// It plays as video only when ShouldUseVideo passes. Otherwise it plays as frames, and an
    /// empty frames array shows nothing new and schedules none of its light or sound events either.
    /// </summary>
    [System.Serializable]
    public class EffectSet
    {
        public string name;
        public Sprite[] frames;

        [Header("Loop Settings")]
        public LoopMode loopMode = LoopMode.LoopAll;
        /// <summary>
        /// Used only by the hold and from-frame modes, as the held frame or the loop start; LoopAll
        /// and the ping-pong ignore it.
        /// </summary>
        public int loopFromIndex = 0;

        [Header("Mask Delay/Duration (Effect)")]
        [Min(0f)] public float maskDelay = 0f;
        [Min(0f)] public float maskDuration = 0f;

        [Header("Light Events (Effect Layers)")]
        public List<ReelLightOverlay.LayerSettings> lightEvents;

        [Header("Sound Events")]
        public List<EffectManager.SoundEvent> soundEvents;

        [Header("Video (optional)")]
        public VideoClip videoClip;
        public bool videoLoop = false;

        /// <summary>
        /// The wait starts after preparation finishes and uses scaled time. Lights and sounds were
        /// scheduled before preparation, so this delay does not shift them.
        /// </summary>
        [Tooltip("動画再生開始を少し遅らせたい場合(秒)")]
        [Min(0f)] public float videoStartDelay = 0f;

        /// <summary>
        /// Seconds each sprite stays up, waited with scaled-time WaitForSeconds; at the default
        /// 0.08, a 25-frame intro lasts 2 seconds before the loop part starts.
        /// </summary>
        public float frameSpeed = 0.08f;

        [Header("Ping Pong Range")]
        [Tooltip("IntroThenPingPongRange 用。ここから戻り始める下限フレーム。例: 50")]
        [Min(0)] public int pingPongMinIndex = 50;

        /// <summary>
        /// Resolved in PingPongRange: with 200 frames, -1 becomes 199 and 250 is clamped to 199. A
        /// minimum above the maximum is swapped, so 190 and 50 behave like 50 and 190.
        /// </summary>
        [Tooltip("IntroThenPingPongRange 用。ここまで進んでから戻る上限フレーム。例: 190。-1なら最後のフレーム")]
        public int pingPongMaxIndex = -1;
        [Tooltip("true: videoClipがある時はframesを無視して動画優先")]
        public bool preferVideo = true;
        [Tooltip("true: videoLoop=falseの時、最後まで行ったら自動で消す")]
        public bool hideWhenVideoFinished = true;
        [Tooltip("true: 次の演出で上書きされたら動画を止める（VisualOnlyの停止で止まるので基本trueでOK）")]
        public bool stopVideoOnOverwrite = true;
    }

    /// <summary>
    /// PlanFromTimingLists draws one entry from each list; a null or empty list leaves that timing
    /// without an effect. The maxBet draw plays at once, and stop1..stop3 wait for OnReelStop with
    /// stopCount 1..3.
    /// </summary>
    [System.Serializable]
    public class TimingLists
    {
        public List<EffectSet> maxBet;
        public List<EffectSet> stop1;
        public List<EffectSet> stop2;
        public List<EffectSet> stop3;
    }

    // ================================
    // ランク別パターン（weightで当選率調整）
    // ================================
    public enum EffectRank { Weak = 0, Middle = 1, Strong = 2 }


    /// <summary>
    /// Drawn by PickWeightedPattern in proportion to weight, and a weight of 0 excludes it. During
    /// PreBonus, PreCZ and PreST, PreferKeyList compares key with the current game key by exact
    /// string match.
    /// </summary>
    [System.Serializable]
    public class WeightedPattern
    {
        public TimingLists timings;

        public string key = "A";

        [Min(0f)]
        public float weight = 1f;
    }


    /// <summary>
    /// GetPatternListByRank_Fallback moves on to another rank when the requested list is null or
    /// empty.
    /// </summary>
    [System.Serializable]
    public class RankPatternTable
    {
        public List<WeightedPattern> weak = new List<WeightedPattern>();
        public List<WeightedPattern> middle = new List<WeightedPattern>();
        public List<WeightedPattern> strong = new List<WeightedPattern>();
    }

    /// <summary>
    /// Read through GetABC: key "A" or "B" picks that field, any other non-empty key picks C, and a
    /// null or empty key picks nothing.
    /// </summary>
    [System.Serializable]
    public class TimingListsABC
    {
        public TimingLists A;
        public TimingLists B;
        public TimingLists C;
    }

    /// <summary>
    /// PlayUpperCZFixedStep reads element step-1 of the key's list and clamps past the end, so a
    /// list of 10 in a 12-game run plays its last entry on games 10, 11 and 12.
    /// </summary>
    [System.Serializable]
    public class TimingSequenceABC
    {
        [Tooltip("1G目が[0]。上位CZのG数ぶん入れる")]
        public List<TimingLists> A = new List<TimingLists>();
        public List<TimingLists> B = new List<TimingLists>();
        public List<TimingLists> C = new List<TimingLists>();
    }

    // ================================
    // 嫉妬セリフ
    // ================================

    [System.Serializable]
    public class JealousEntry
    {
        /// <summary>
        /// An entry is a candidate only when the points passed in reach minPt and its timings hold
        /// at least one effect: with minPt 800, 799 points leave it out and 800 let it in.
        /// </summary>
        [Tooltip("この嫉妬pt以上で候補になる（例：800）")]
        [Min(0)] public int minPt = 0;

        [Tooltip("実際に再生するTimingLists（maxBet/stop1/stop2/stop3）")]
        public TimingLists timings;

        /// <summary>
        /// PlayJealousyLine also raises any weight below 1 to 1, so a candidate always keeps some
        /// chance.
        /// </summary>
        [Tooltip("出現率を調整したい場合の重み（1以上）")]
        [Min(1)] public int weight = 1;
    }
    [System.Serializable]
    public class JealousEntriesABC
    {
        public List<JealousEntry> A = new List<JealousEntry>();
        public List<JealousEntry> B = new List<JealousEntry>();
        public List<JealousEntry> C = new List<JealousEntry>();
    }

    [System.Serializable]
    public class BonusStep
    {
        public TimingLists timings;
    }

    [System.Serializable]
    public class BonusSequence
    {
        public string id = "A1";

        /// <summary>
        /// The 16 given to the list constructor is only a capacity, so the list starts empty.
        /// PlayOnBet uses the ranked bonus table until at least 16 steps are filled in.
        /// </summary>
        [Tooltip("size must be 16 (step1..16)")]
        public List<BonusStep> steps16 = new List<BonusStep>(16);
    }

    [System.Serializable]
    public class BonusSequencesABC
    {
        public List<BonusSequence> A = new List<BonusSequence>();
        public List<BonusSequence> B = new List<BonusSequence>();
        public List<BonusSequence> C = new List<BonusSequence>();
    }

    [Header("★UpperCZ Fixed Sequence (A/B/C)")]
    public TimingSequenceABC upperCzFixedSeqABC = new TimingSequenceABC();

    [Header("★嫉妬セリフ（条件付き） A/B/C")]
    public JealousEntriesABC jealousyEntriesABC = new JealousEntriesABC();

    /// <summary>
    /// Both values go unchanged to ReverseForSeconds on each reel of czReverseTargetReels that is
    /// still spinning.
    /// </summary>
    [Tooltip("CZ keyed(A/B/C) を拾った瞬間、何秒逆回転させるか")]
    [Min(0f)]
    public float czReverseSeconds = 1f;
    [Tooltip("逆回転時の速度倍率。1=通常速度, 2=2倍")]
    [Min(0.1f)]
    public float czReverseSpeedMultiplier = 1.2f;

    [Tooltip("CZ keyed(A/B/C) 演出で逆回転を有効にする")]
    public bool enableCZKeyedReverse = true;


    [Header("Effect Layers")]
    public Image effectImage;

    /// <summary>
    /// GetCurrentEffectImage returns it only while the layer state is UpperST. ClearAllEffectImages
    /// clears it as well, unless it is the same Image as effectImage.
    /// </summary>
    [Tooltip("上位ST中だけ使う演出レイヤー。未設定なら effectImage を使います。虹表示もこのImageを共用できます。")]
    public Image upperStEffectImage;

    [Header("Light / Sound")]
    public ReelLightOverlay lightOverlay;

    /// <summary>
    /// Plays the sounds whose stopOnOverwrite is false, which a newer effect does not cancel; only
    /// StopEffect stops this source.
    /// </summary>
    [Tooltip("即時SE用（OneShot中心）。未設定なら自動生成します。")]
    public AudioSource sfxSource;

    [Header("SFX Router (optional)")]
    public SfxRouter sfx;

    /// <summary>
    /// Plays the stopOnOverwrite sounds. It is kept apart from sfxSource so that stopping it on
    /// overwrite leaves the immediate sounds running.
    /// </summary>
    [Tooltip("遅延SE/上書き停止SE用。未設定なら自動生成します。")]
    public AudioSource sfxDelayedSource;


    [Header("Effect Video (optional)")]
    [Tooltip("演出動画を映すRawImage（RenderTextureが貼られているUI）")]
    public RawImage effectVideoRawImage;

    /// <summary>
    /// Read once in Awake; changing the folder or prefix afterwards does not reload the frames.
    /// </summary>
    [Header("Persistent BG Sequence (Resources auto load)")]
    [Tooltip("Resources配下。例: Effect/PersistentBG")]
    public string persistentBgResourcesFolder = "Effect/PersistentBG";

    /// <summary>
    /// Matched case-sensitively with ordinal StartsWith against each texture name.
    /// </summary>
    [Tooltip("この接頭辞で始まるファイルだけ使う。空なら全部")]
    public string persistentBgFilePrefix = "";

    [Range(1f, 30f)]
    public float persistentBgFps = 12f;

    [Range(0f, 1f)]
    public float persistentBgAlpha = 1f;

    [Header("Persistent BG Layer (optional)")]
    public RawImage persistentBgRawImage;

    /// <summary>
    /// Filled in Awake, from the cache or from Resources. It is null when the folder is empty or no
    /// name matches the prefix, and then the layer never shows.
    /// </summary>
    Texture[] persistentBgFrames;
    Coroutine _persistentBgCo;
    bool _persistentBgEnabled;

    /// <summary>
    /// Static, so every EffectManager shares it, keyed by folder plus "|" plus prefix. A failed
    /// load is stored as null, so later lookups return at once without scanning Resources again.
    /// </summary>
    static readonly Dictionary<string, Texture2D[]> _persistentBgCache = new Dictionary<string, Texture2D[]>();


    [Tooltip("演出用VideoPlayer（RenderTextureに出力してRawImageで表示）")]
    public VideoPlayer effectVideoPlayer;

    Coroutine effectVideoRoutine;
    /// <summary>
    /// effectVideoFinished is set by loopPointReached and read by the wait for the end of a clip.
    /// _firstVideoFrameArrived and _playingVideoClip let the frame handler show the RawImage once,
    /// for the latest clip. StopEffectVideoOnly resets all three.
    /// </summary>
    bool effectVideoFinished = false;
    bool _firstVideoFrameArrived = false;
    VideoClip _playingVideoClip = null;

    /// <summary>
    /// Next background texture to show. It survives StopPersistentLayer, so turning the layer back
    /// on resumes the sequence where it stopped.
    /// </summary>
    private int _persistentBgIndex;
    private bool _persistentBgRunning;


    /// <summary>
    /// The running PlayEffect coroutine, or PlayImmediate's video coroutine. Each start stops the
    /// previous one first, so a single animation drives the Image at a time.
    /// </summary>
    Coroutine playRoutine;


    /// <summary>
    /// Handles of the light-event delays of the running effect, stopped and cleared together in
    /// StopCurrentVisualCoroutineOnly.
    /// </summary>
    readonly List<Coroutine> scheduledLightRoutines = new List<Coroutine>();

    /// <summary>
    /// Tracks one pending sound coroutine so that cancel passes can stop it. Entries stay in
    /// scheduledSounds after their sound has played, until a cancel pass removes them.
    /// </summary>
    class ScheduledSound
    {
        public Coroutine routine;
        public int groupId;
        public bool stopOnOverwrite;
    }
    readonly List<ScheduledSound> scheduledSounds = new List<ScheduledSound>();

    [Header("通常（Normal）の共通役専用（None/Bell/Replay）")]
    public RankPatternTable normalCommonPatterns;

    [Header("通常（Normal）チャンス役")]
    public RankPatternTable normalPatterns;

    [Header("前兆（Pre 全共通）")]
    public RankPatternTable prePatterns;

    [Header("前兆（Pre中のハズレ専用：Role.None）")]
    public RankPatternTable preNonePatterns;

    [Header("CZ中（CZ）")]
    public RankPatternTable czPatterns;

    [Header("ST中（ST）")]
    public RankPatternTable stPatterns;

    [Header("BONUS中（Bonus）")]
    public RankPatternTable bonusPatterns;

    [Header("上位中（UpperST）")]
    public RankPatternTable upperPatterns;

    [Header("Pre Last3/2/1 keyed by NextSTKey (A/B/C)")]
    public TimingListsABC preLast3KeyedABC;
    public TimingListsABC preLast2KeyedABC;
    public TimingListsABC preLast1KeyedABC;

    [Header("CZ keyed by GameKey (A/B/C)")]
    public TimingListsABC czKeyedABC;


    [Header("Pre Final (remain==1) True/Fail keyed(A/B/C)")]
    public TimingListsABC preFinalTrueKeyedABC;
    public TimingListsABC preFinalFailKeyedABC;

    [Header("CZ Fixed Specials keyed by A/B/C")]
    public TimingListsABC czFixed5WeakABC;
    public TimingListsABC czFixed5StrongABC;
    public TimingListsABC czFixed9WeakABC;
    public TimingListsABC czFixed9StrongABC;
    public TimingListsABC czFixedFinalFailABC;
    public TimingListsABC czFixedFinalSuccessABC;

    [Header("CZ Reverse Hook")]
    public ReelController[] czReverseTargetReels;

    [Header("BONUS Sequences (A/B/C -> A1/A2.. -> 16 steps)")]
    public BonusSequencesABC bonusABC = new BonusSequencesABC();
    /// <summary>
    /// Compared by CalcBonusStep16 against a total of 226. The default equals that total, so until
    /// SetBonusRemainMedal is called the bonus plays step 1.
    /// </summary>
    int bonusRemainMedal = 226;

    /// <summary>
    /// soundGroupId goes up by one each time an effect begins, and each delayed sound compares it
    /// with the id it was scheduled under. sfxDelayedGroupId records the group that last played on
    /// sfxDelayedSource.
    /// </summary>
    int soundGroupId = 0;
    int sfxDelayedGroupId = 0;

    /// <summary>
    /// Set through SetGameKey and used for every keyed table and the key preference. While it is
    /// null or empty, all keyed lookups return nothing and only the rank pools play.
    /// </summary>
    string currentGameKey;
    GameManager.GameState currentStateForLayer;

    /// <summary>
    /// The sequence is drawn once and kept until ClearBonusLock, so every bonus game reads its
    /// steps from the same sequence.
    /// </summary>
    string lockedBonusKey = null;
    BonusSequence lockedBonusSeq = null;

    /// <summary>
    /// Indices already used by the CZ keyed no-repeat draw, one set per EffectSet list, keyed by
    /// list reference; only ResetCZKeyedHistory clears them.
    /// </summary>
    readonly Dictionary<List<EffectSet>, HashSet<int>> _czUsedIndices
        = new Dictionary<List<EffectSet>, HashSet<int>>();

    /// <summary>
    /// The current game's plan, one EffectSet per timing; null means that timing leaves the running
    /// effect alone.
    /// </summary>
    EffectSet plannedMaxBet, plannedStop1, plannedStop2, plannedStop3;

    /// <summary>
    /// While active and the state is UpperCZ, PlayOnBet plays the step of this fixed run and skips
    /// every other selection, the light overlay's BeginGame included.
    /// </summary>
    bool _upperCzFixedActive = false;
    string _upperCzFixedKey = null;   // A/B/C
    int _upperCzFixedTotal = 0;       // 1G～総数（ここではだいたい12になる）


    /// <summary>
    /// Awake runs before OnEnable, and both subscribe the video handlers; the remove-before-add
    /// pairs keep each handler attached once.
    /// </summary>
    void Awake()
    {
        EnsureAudioSources();
        SetupEffectVideoPlayer();

        // ★Resources自動読み込み（Inspector不要）
        persistentBgFrames = LoadPersistentBgFramesFromResources(persistentBgResourcesFolder, persistentBgFilePrefix);
    }
 
    /// <summary>
    /// Subscribes again after a disable; OnDisable removes the same two handlers, so a disabled
    /// manager ignores video events.
    /// </summary>
    void OnEnable()
    {
        if (effectVideoPlayer != null)
        {
            effectVideoPlayer.loopPointReached -= OnEffectVideoFinished;
            effectVideoPlayer.loopPointReached += OnEffectVideoFinished;
            effectVideoPlayer.frameReady -= OnEffectVideoFrameReady;
            effectVideoPlayer.frameReady += OnEffectVideoFrameReady;
        }
    }

    void OnDisable()
    {
        if (effectVideoPlayer != null)
        {
            effectVideoPlayer.loopPointReached -= OnEffectVideoFinished;
            effectVideoPlayer.frameReady -= OnEffectVideoFrameReady;
        }
    }

    void SetupEffectVideoPlayer()
    {
        if (effectVideoPlayer == null) return;

        effectVideoPlayer.playOnAwake = false;
        // With audio output set to None, clips play silently, and an effect's sound comes from its
        // SoundEvent list.
        effectVideoPlayer.audioOutputMode = VideoAudioOutputMode.None;
        effectVideoPlayer.waitForFirstFrame = true;

        // loopPointReached はイベントなので多重登録しない
        effectVideoPlayer.loopPointReached -= OnEffectVideoFinished;
        effectVideoPlayer.loopPointReached += OnEffectVideoFinished;

        // ★1枚目受け取りイベント
        effectVideoPlayer.sendFrameReadyEvents = true;
        effectVideoPlayer.frameReady -= OnEffectVideoFrameReady;
        effectVideoPlayer.frameReady += OnEffectVideoFrameReady;

        // 開始時は非表示に固定
        if (effectVideoRawImage != null)
            effectVideoRawImage.enabled = false;
    }

    /// <summary>
    /// Turns the RawImage on at the first frame of the latest clip and ignores frames of any other
    /// clip as well as later frames. The player sends these events only because
    /// SetupEffectVideoPlayer turns sendFrameReadyEvents on.
    /// </summary>
    void OnEffectVideoFrameReady(VideoPlayer vp, long frameIdx)
    {
        if (vp == null) return;
        if (vp.clip != _playingVideoClip) return;
        if (_firstVideoFrameArrived) return;

        _firstVideoFrameArrived = true;

        // ★1枚目が来た瞬間に表示ON（これで前動画の残像が消える）
        if (effectVideoRawImage != null)
            effectVideoRawImage.enabled = true;
    }

    /// <summary>
    /// Only the non-looping wait in PlayVideoEffectCoroutine reads this flag; for a looping clip it
    /// is set at each pass and nothing acts on it.
    /// </summary>
    void OnEffectVideoFinished(VideoPlayer vp)
    {
        effectVideoFinished = true;
    }



    /// <summary>
    /// Called in Awake and again before each delayed sound, so an unassigned or destroyed source is
    /// recreated: sfxSource on this GameObject, the delayed one on its own child object.
    /// </summary>
    void EnsureAudioSources()
    {
        if (sfxSource == null)
        {
            sfxSource = gameObject.AddComponent<AudioSource>();
            sfxSource.playOnAwake = false;
            sfxSource.loop = false;
        }

        if (sfxDelayedSource == null)
        {
            var go = new GameObject("EffectManager_SFXDelayed");
            go.transform.SetParent(transform, false);
            sfxDelayedSource = go.AddComponent<AudioSource>();
            sfxDelayedSource.playOnAwake = false;
            sfxDelayedSource.loop = false;
        }
    }

    public void SetGameKey(string key)
    {
        currentGameKey = key;
    }

    public void SetCurrentStateForLayer(GameManager.GameState state)
    {
        currentStateForLayer = state;
    }

    /// <summary>
    /// Decided at each effect start, so the layer follows the state given by the latest PlayOnBet
    /// or SetCurrentStateForLayer.
    /// </summary>
    Image GetCurrentEffectImage()
    {
        if (currentStateForLayer == GameManager.GameState.UpperST && upperStEffectImage != null)
            return upperStEffectImage;

        return effectImage;
    }

    /// <summary>
    /// Hides by zero alpha while leaving the Image enabled and drops the sprite, so the next effect
    /// only has to set a sprite and full alpha.
    /// </summary>
    void ClearImage(Image img)
    {
        if (img == null) return;
        img.sprite = null;
        img.color = new Color(1f, 1f, 1f, 0f);
        img.enabled = true;
    }

    void ClearAllEffectImages()
    {
        ClearImage(effectImage);

        // upperStEffectImage が別Imageの時だけ追加でクリア
        if (upperStEffectImage != null && upperStEffectImage != effectImage)
            ClearImage(upperStEffectImage);
    }

    /// <summary>
    /// Only stores the key; a sequence that is already drawn stays locked, so a new key takes
    /// effect after ClearBonusLock.
    /// </summary>
    public void LockBonusKey(string key)
    {
        lockedBonusKey = key;
    }

    /// <summary>
    /// An empty key falls back to "A" and a total below 1 is raised to 1; the run lasts until
    /// EndUpperCZFixed.
    /// </summary>
    public void BeginUpperCZFixed(string key, int totalGames)
    {
        _upperCzFixedActive = true;
        _upperCzFixedKey = string.IsNullOrEmpty(key) ? "A" : key;
        _upperCzFixedTotal = Mathf.Max(1, totalGames);
    }

    public void EndUpperCZFixed()
    {
        _upperCzFixedActive = false;
        _upperCzFixedKey = null;
        _upperCzFixedTotal = 0;
    }

    List<TimingLists> GetUpperSeqList(string key)
    {
        if (upperCzFixedSeqABC == null) return null;

        if (key == "A") return upperCzFixedSeqABC.A;
        if (key == "B") return upperCzFixedSeqABC.B;
        return upperCzFixedSeqABC.C;
    }

    /// <summary>
    /// Example with 12 entries: step 1 reads index 0, step 12 reads index 11, and a step of 15 is
    /// clamped to index 11. A null entry plays nothing and leaves the current effect on screen.
    /// </summary>
    void PlayUpperCZFixedStep(int step1Based)
    {
        var list = GetUpperSeqList(_upperCzFixedKey);
        if (list == null || list.Count == 0) return;

        int idx = Mathf.Clamp(step1Based - 1, 0, list.Count - 1);
        var tls = list[idx];
        if (tls == null) return;

        PlayFromTimingLists(tls);
    }

    public void ClearBonusLock()
    {
        lockedBonusKey = null;
        lockedBonusSeq = null;
    }

    /// <summary>
    /// Negative counts become 0, which CalcBonusStep16 maps to step 16.
    /// </summary>
    public void SetBonusRemainMedal(int remain)
    {
        bonusRemainMedal = Mathf.Max(0, remain);
    }

    public void SetCZPoint(int pt)
    {
        // 今回はkey選択に使わず、固定演出に置き換えたので何もしない
    }

    /// <summary>
    /// Draws one sequence uniformly from the key's list, with a key other than "A" or "B" using C.
    /// With no key or an empty list nothing is locked, and PlayOnBet falls back to the ranked bonus
    /// table.
    /// </summary>
    public void PickAndLockBonusSequenceIfNeeded()
    {
        if (lockedBonusSeq != null) return;
        if (string.IsNullOrEmpty(lockedBonusKey)) return;

        var list =
            (lockedBonusKey == "A") ? bonusABC.A :
            (lockedBonusKey == "B") ? bonusABC.B :
            bonusABC.C;

        if (list == null || list.Count == 0) return;
        lockedBonusSeq = list[UnityEngine.Random.Range(0, list.Count)];
    }

    // ========= CZ固定（5G/9G/Final） =========
    
    public void PlayCZFixed5(bool strong)
    {
        // The A/B/C variant follows currentGameKey; with no key GetABC returns null and
        // PlayFromTimingLists returns without touching the running effect.
        var tls = strong ? GetABC(czFixed5StrongABC, currentGameKey) : GetABC(czFixed5WeakABC, currentGameKey);
        PlayFromTimingLists(tls);
    }

    public void PlayCZFixed9(bool strong)
    {
        var tls = strong ? GetABC(czFixed9StrongABC, currentGameKey) : GetABC(czFixed9WeakABC, currentGameKey);
        PlayFromTimingLists(tls);
    }

    public void PlayCZFinalJudge(bool success)
    {
        var tls = success ? GetABC(czFixedFinalSuccessABC, currentGameKey) : GetABC(czFixedFinalFailABC, currentGameKey);
        PlayFromTimingLists(tls);
    }

    /// <summary>
    /// A null set returns before anything is stopped. Otherwise the running visuals and light
    /// layers are cleared, pending stopOnOverwrite sounds are dropped, and the new maxBet effect
    /// starts; a sound already playing on sfxDelayedSource lasts until a new effect begins.
    /// </summary>
    void PlayFromTimingLists(TimingLists tls)
    {
        if (tls == null) return;

        StopEffectVisualOnly();
        plannedMaxBet = plannedStop1 = plannedStop2 = plannedStop3 = null;

        PlanFromTimingLists(tls);
        PlayPlannedMaxBetIfAny();
    }

    /// <summary>
    /// Every call returns a new Texture[] built from the cached array, so the caller does not hold
    /// the cache's own array.
    /// </summary>
    Texture[] LoadPersistentBgFramesFromResources(string folder, string prefix)
    {
        if (string.IsNullOrEmpty(folder))
            return null;

        string key = folder + "|" + (prefix ?? "");

        if (_persistentBgCache.TryGetValue(key, out var cachedTex2D))
        {
            if (cachedTex2D == null) return null;

            var texArr = new Texture[cachedTex2D.Length];
            for (int i = 0; i < cachedTex2D.Length; i++) texArr[i] = cachedTex2D[i];
            return texArr;
        }

        // 例: folder = "Effect/PersistentBG"
        // - 連番: Resources/Effect/PersistentBG_0000.png ... みたいな形式
        var all = Resources.LoadAll<Texture2D>(folder);
        // The empty result is cached as null, so this warning appears once for each folder and
        // prefix; later calls return null silently.
        if (all == null || all.Length == 0)
        {
            Debug.LogWarning($"[EffectManager] Persistent BG sequence not found: {folder}");
            _persistentBgCache[key] = null;
            return null;
        }

        // The kept textures are then sorted by ordinal name, so frame order depends on equal-width
        // numbers: "BG_10" sorts before "BG_2" because '1' precedes '2'.
        var list = new List<Texture2D>();
        for (int i = 0; i < all.Length; i++)
        {
            var t = all[i];
            if (t == null) continue;

            if (string.IsNullOrEmpty(prefix) || t.name.StartsWith(prefix, System.StringComparison.Ordinal))
                list.Add(t);
        }

        // 名前順ソート（連番ファイル用）
        list.Sort((a, b) => string.CompareOrdinal(a.name, b.name));

        Texture2D[] arr = (list.Count > 0) ? list.ToArray() : null;
        _persistentBgCache[key] = arr;

        if (arr == null || arr.Length == 0)
        {
            Debug.LogWarning($"[EffectManager] Persistent BG sequence empty after filter. folder={folder} prefix={prefix}");
            return null;
        }

        var ret = new Texture[arr.Length];
        for (int i = 0; i < arr.Length; i++) ret[i] = arr[i];
        return ret;
    }

    /// <summary>
    /// Forwards with rank Weak, which still falls back to Middle and Strong when the Weak pool is
    /// empty.
    /// </summary>
    public void PlayOnBet(Role role, GameManager.GameState state, int remain)
    {
        PlayOnBet(role, state, remain, EffectRank.Weak);
    }
    /// <summary>
    /// Order of precedence: the bonus-prepare states play nothing; an active upper CZ run plays its
    /// step; Bonus plays the locked 16-step sequence; Normal games with a common role go on only
    /// about one time in five. Pre states then try the final-game and last-3/2 keyed sets, and CZ
    /// tries its keyed set. Everything else is a weighted draw from a rank pool. Each branch that
    /// plays returns at once.
    /// </summary>
    public void PlayOnBet(Role role, GameManager.GameState state, int remain, EffectRank rank)
    {
        currentStateForLayer = state;

        // Returns before anything is stopped, so the previous effect keeps running through the
        // bonus preparation games.
        if (state == GameManager.GameState.BonusPrepareRed || state == GameManager.GameState.BonusPrepareBlue) return;

        if (state == GameManager.GameState.UpperCZ && _upperCzFixedActive)
        {
            // 1G目で初めて呼ばれる時点で、残り=total の想定 → stepは1になるが
            // 念のため remain から逆算しても良い（ここはシンプルに）
            int step = Mathf.Clamp(_upperCzFixedTotal - remain + 1, 1, _upperCzFixedTotal);
            // With a total of 12, remain 12 gives step 1 and remain 1 gives step 12, while remain
            // 0 would give 13 and is clamped to 12.
            PlayUpperCZFixedStep(step);
            return;
        }

        if (lightOverlay != null) lightOverlay.BeginGame(role);

        // Clears before the image check, so the previous game's visuals and lights are gone even
        // when no effect layer is assigned.
        StopEffectVisualOnly();

        if (GetCurrentEffectImage() == null) return;
        // ★Bonus中は kind=bonus の固定演出に置き換える（既存パターンは使わない）
        if (state == GameManager.GameState.Bonus)
        {
            PickAndLockBonusSequenceIfNeeded();

            // Needs at least 16 steps, or the call falls through to the ranked bonusPatterns
            // table. Step N reads steps16[N-1], and a step with null timings plays nothing but
            // still returns.
            if (lockedBonusSeq != null && lockedBonusSeq.steps16 != null && lockedBonusSeq.steps16.Count >= 16)
            {
                // 226枚想定で 1..16 を決める
                int step = CalcBonusStep16(bonusRemainMedal, total: 226);
                var stepObj = lockedBonusSeq.steps16[step - 1];
                var tls = stepObj?.timings;

                // 既存のPlanFromTimingLists(TimingLists)を使って再生
                plannedMaxBet = plannedStop1 = plannedStop2 = plannedStop3 = null;
                PlanFromTimingLists(tls);
                PlayPlannedMaxBetIfAny();
                return;
            }
        }


        bool isPre = IsPreState(state);
        bool commonAllowed = (role == Role.None || role == Role.Bell || role == Role.Replay);
        bool isNormalCommonSpin = (state == GameManager.GameState.Normal) && commonAllowed;

        // Random.value lies in [0,1], so values from 0.20 up end the call and about 80% of these
        // games show no effect; the old visuals were already cleared above.
        if (isNormalCommonSpin)
        {
            // コモン演出出現率（要望）
            if (UnityEngine.Random.value >= 0.20f) return;
        }

        // A：Normal（チャンス役）の共通演出は commonAllowed で切り替え
        var table =
            isNormalCommonSpin ? normalCommonPatterns :
            (isPre ? GetPrePatternTableByRole(role) : GetPatternTableByState(state));

        // キー理由付け（A/B/C優先）は本前兆（PreBonus/PreCZ/PreST）のみ適用
        bool useKeySelection = state == GameManager.GameState.PreBonus ||
                               state == GameManager.GameState.PreCZ ||
                               state == GameManager.GameState.PreST;

        // Clears the plan so that a return further down without a pick leaves no reel-stop effect
        // from the previous game.
        plannedMaxBet = plannedStop1 = plannedStop2 = plannedStop3 = null;

        // PreFake中は Weak 90% / Middle 10% で演出ランクを決める
        if (state == GameManager.GameState.PreFake)
        {
            // PreFake replaces the caller's rank: a value below 0.9 gives Weak, so about 9 in 10
            // fake games draw from the Weak pool.
            rank = (UnityEngine.Random.value < 0.9f) ? EffectRank.Weak : EffectRank.Middle;
        }


        // ★Pre終盤：PreFake は fail専用、本前兆は true専用を先に採用
        if (isPre && remain == 1)
        {
            // PreFake takes the fail set and the three real Pre states take the true set. When
            // that set is empty or the key is missing, selection moves on to the rank pools, since
            // the remain-3/2 check below cannot match at remain 1.
            TimingLists preFinalTls = null;
            if (state == GameManager.GameState.PreFake)
                preFinalTls = GetABC(preFinalFailKeyedABC, currentGameKey);
            else if (useKeySelection)
                preFinalTls = GetABC(preFinalTrueKeyedABC, currentGameKey);

            if (HasAnyTiming(preFinalTls))
            {
                PlanFromTimingLists(preFinalTls);
                PlayPlannedMaxBetIfAny();
                return;
            }
        }


        if (isPre)
        {
            // Only the last three and two games have keyed sets; any other remain goes straight to
            // the rank pools.
            if (remain == 3 || remain == 2)
            {
                TimingLists keyedTls = null;

                if (remain == 3) keyedTls = GetABC(preLast3KeyedABC, currentGameKey);
                else /* remain == 2 */ keyedTls = GetABC(preLast2KeyedABC, currentGameKey);

                if (HasAnyTiming(keyedTls))
                {
                    PlanFromTimingLists(keyedTls);
                    PlayPlannedMaxBetIfAny();
                    return;
                }
            }


          }

        // ★CZ：keyed(A/B/C) をランクより優先（理由付け優先）
        // ※ここは「一回カギ演出が拾えたら、それで終わり」を維持
        if (state == GameManager.GameState.CZ)
        {
            // While a keyed CZ set with entries exists for the key, every CZ game uses it and the
            // rank pools are not reached. The reverse is started before planning and waits one
            // frame, so the reels are checked after this effect has begun.
            var czKeyedTls = GetABC(czKeyedABC, currentGameKey);
            if (HasAnyTiming(czKeyedTls))
            {
                TriggerCZKeyedReverse(); // ★これで、1行で「拾えたら逆回転」
                PlanFromTimingLists_NoRepeatForCZ(czKeyedTls);
                PlayPlannedMaxBetIfAny();
                return;
            }
        }


        // 通常/CZ/ST/Bonus：ランク別プールから重み抽選
        var rankRaw = GetPatternListByRank_Fallback(table, rank);

        // The key narrows the pool only in PreBonus, PreCZ and PreST, and when no entry carries
        // the key the whole pool is used.
        var rankPool = useKeySelection ? PreferKeyList(rankRaw, currentGameKey) : rankRaw;
        var picked = PickWeightedPattern(rankPool);

        // A null draw means the pool is missing or all its weights are zero. The retry walks Weak,
        // then Middle, then Strong, and if that also yields nothing the game shows no effect.
        if (picked == null || picked.timings == null)
        {
            // 弱パターンが無ければ他ランクへ
            var altRaw = GetPatternListByRank_Fallback(table, EffectRank.Weak);
            var altPool = useKeySelection ? PreferKeyList(altRaw, currentGameKey) : altRaw;
            picked = PickWeightedPattern(altPool);
            if (picked == null || picked.timings == null) return;
        }

        PlanFromTimingLists(picked.timings);
        PlayPlannedMaxBetIfAny();
    }

    public void OnReelStop(int stopCount)
    {
        // Forwards with reel index 0.
        OnReelStop(0, stopCount);
    }
    /// <summary>
    /// stopCount is the number of reels stopped so far: values 1 to 3 notify the light overlay and
    /// play that timing's planned effect, and other values do nothing. With no effect planned for
    /// that timing, the running effect goes on together with its pending sounds.
    /// </summary>
    public void OnReelStop(int reelIndex, int stopCount)
    {
        if (lightOverlay != null)
        {
            if (stopCount == 1) lightOverlay.NotifyTiming(ReelLightOverlay.ApplyTiming.Stop1);
            else if (stopCount == 2) lightOverlay.NotifyTiming(ReelLightOverlay.ApplyTiming.Stop2);
            else if (stopCount == 3) lightOverlay.NotifyTiming(ReelLightOverlay.ApplyTiming.Stop3);
        }

        EffectSet picked = null;

        if (stopCount == 1) picked = plannedStop1;
        else if (stopCount == 2) picked = plannedStop2;
        else if (stopCount == 3) picked = plannedStop3;

        if (picked != null)
        {
            // Stops the previous animation, its light coroutines and its pending overwrite sounds,
            // but leaves the Image as it is. A new effect with neither video nor frames therefore
            // leaves the previous sprite on screen.
            StopCurrentVisualCoroutineOnly();
            playRoutine = StartCoroutine(PlayEffect(picked));
        }
    }

    /// <summary>
    /// Clears only the plan; what is on screen and any scheduled sound keep running.
    /// </summary>
    public void EndGame()
    {
        plannedMaxBet = plannedStop1 = plannedStop2 = plannedStop3 = null;
    }

    /// <summary>
    /// Plays one effect outside the planned timings; a null effect, or one without video and
    /// frames, just blanks the current layer. The plan is left in place, so a later reel stop can
    /// still replace this effect.
    /// </summary>
    public void PlayImmediate(EffectSet effect)
    {
        Image targetImage = GetCurrentEffectImage();
        if (targetImage == null) return;

        StopCurrentVisualCoroutineOnly();
        StopEffectVideoOnly();

        if (effect == null)
        {
            ClearImage(targetImage);
            return;
        }

        if (ShouldUseVideo(effect))
        {
            ClearImage(targetImage);
            playRoutine = StartCoroutine(PlayVideoEffectCoroutine(effect));
            return;
        }

        if (effect.frames == null || effect.frames.Length == 0)
        {
            ClearImage(targetImage);
            return;
        }

        targetImage.enabled = true;
        targetImage.color = new Color(1f, 1f, 1f, 1f);

        playRoutine = StartCoroutine(PlayEffect(effect));
    }


    /// <summary>
    /// On top of the visual stop it drops the plan and all pending sounds, including those without
    /// stopOnOverwrite, and silences both audio sources at once.
    /// </summary>
    public void StopEffect()
    {
        StopEffectVideoOnly();
        StopCurrentVisualCoroutineOnly();
        EndGame();
        ClearAllEffectImages();
        if (lightOverlay != null)
            lightOverlay.ClearEffectLayers();

        CancelSoundsAll(stopNow: true);
    }

    /// <summary>
    /// Used before a new plan starts: clears video, animation, images and light layers, but drops
    /// only pending stopOnOverwrite sounds and lets sounds already playing finish.
    /// </summary>
    void StopEffectVisualOnly()
    {
        StopEffectVideoOnly();
        StopCurrentVisualCoroutineOnly();
        ClearAllEffectImages();

        if (lightOverlay != null)
            lightOverlay.ClearEffectLayers();
    }

    /// <summary>
    /// If any check fails, the effect goes to the frame path, so a video effect with no RawImage
    /// assigned plays its frames, or nothing when it has none.
    /// </summary>
    bool ShouldUseVideo(EffectSet effect)
    {
        if (effect == null) return false;
        if (!effect.preferVideo) return false;
        if (effect.videoClip == null) return false;
        if (effectVideoPlayer == null) return false;
        if (effectVideoRawImage == null) return false;
        return true;
    }

    /// <summary>
    /// With nothing playing it only resets the flags and hides the RawImage. The clip is unassigned
    /// as well, and the checks in the frame-ready handler depend on that.
    /// </summary>
    void StopEffectVideoOnly()
    {
        if (effectVideoRoutine != null)
        {
            StopCoroutine(effectVideoRoutine);
            effectVideoRoutine = null;
        }

        effectVideoFinished = false;
        _firstVideoFrameArrived = false;
        _playingVideoClip = null;

        if (effectVideoPlayer != null)
        {
            if (effectVideoPlayer.isPlaying)
                effectVideoPlayer.Stop();

            effectVideoPlayer.clip = null;
        }

        if (effectVideoRawImage != null)
            effectVideoRawImage.enabled = false;
    }

    /// <summary>
    /// Makes rt the active target so GL.Clear fills it with transparent, then restores the previous
    /// target so other rendering is not redirected.
    /// </summary>
    void ClearRenderTexture(RenderTexture rt)
    {
        if (rt == null) return;

        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(true, true, Color.clear);
        RenderTexture.active = prev;
    }

    /// <summary>
    /// Schedules the effect's lights and sounds under a new sound group and blanks the frame Image.
    /// It then clears the render texture so no frame of the previous clip shows, and prepares and
    /// plays the clip. A non-looping clip with hideWhenVideoFinished is waited out and then
    /// stopped. The RawImage stays hidden until the first frame arrives.
    /// </summary>
    IEnumerator PlayVideoEffectCoroutine(EffectSet effect)
    {
        if (effect == null || effect.videoClip == null)
            yield break;
        if (effectVideoPlayer == null || effectVideoRawImage == null)
            yield break;

        BeginNewSoundGroup();
        if (lightOverlay != null)
        {
            lightOverlay.SetTempMaskDelayThisGame(effect.maskDelay);
            lightOverlay.SetTempMaskDurationThisGame(effect.maskDuration);

            if (effect.lightEvents != null && effect.lightEvents.Count > 0)
                lightOverlay.SetTempShowEffectLayersThisGame(true);
        }
        ScheduleLightEvents(effect);
        ScheduleSoundEvents(effect);

        // 動画再生中は静止詳細画像を消す（背景「58」などが残って被るのを防止）
        ClearImage(GetCurrentEffectImage());

        if (effect.stopVideoOnOverwrite)
            StopEffectVideoOnly();

        // 旧演出の残像を確実に殺す
        effectVideoFinished = false;
        _firstVideoFrameArrived = false;
        _playingVideoClip = effect.videoClip;
        if (effectVideoRawImage != null)
            effectVideoRawImage.enabled = false;

        // これが一番効く（前クリップの最終フレームを消す）
        if (effectVideoPlayer.targetTexture != null)
            ClearRenderTexture(effectVideoPlayer.targetTexture);

        effectVideoPlayer.isLooping = effect.videoLoop;
        effectVideoPlayer.clip = effect.videoClip;
        effectVideoPlayer.Prepare();

        // Prepare works asynchronously, and this loop polls once per frame until the player
        // reports that it is ready.
        while (!effectVideoPlayer.isPrepared)
            yield return null;

        if (effect.videoStartDelay > 0f)
            yield return new WaitForSeconds(effect.videoStartDelay);

        effectVideoPlayer.Play();

        // A looping clip, or one set to stay, remains until another effect or StopEffect stops the
        // video.
        if (!effect.videoLoop && effect.hideWhenVideoFinished)
        {
            while (effectVideoPlayer != null
                && effectVideoRawImage != null
                && effectVideoPlayer.clip != null
                && !effectVideoFinished)
            {
                yield return null;
            }

            StopEffectVideoOnly();
        }
    }

    /// <summary>
    /// Stops everything a running effect owns except the Image contents. stopNow false lets a sound
    /// already playing on sfxDelayedSource keep sounding while its pending siblings are dropped.
    /// </summary>
    void StopCurrentVisualCoroutineOnly()
    {
        StopEffectVideoOnly();
        if (playRoutine != null)
        {
            StopCoroutine(playRoutine);
            playRoutine = null;
        }

        for (int i = 0; i < scheduledLightRoutines.Count; i++)
        {
            if (scheduledLightRoutines[i] != null)
                StopCoroutine(scheduledLightRoutines[i]);
        }
        scheduledLightRoutines.Clear();

        if (lightOverlay != null)
            lightOverlay.ClearEffectLayers();

        CancelSoundsOverwriteOnly(stopNow: false);
    }



    /// <summary>
    /// Called when an effect actually starts. The increment makes still-pending stopOnOverwrite
    /// sounds of older groups skip themselves in DelayThenPlaySound, and stopNow cuts what is
    /// already sounding on sfxDelayedSource.
    /// </summary>
    void BeginNewSoundGroup()
    {
        // 新しい演出で使うグループ番号
        soundGroupId++;

        // 次の演出に上書きされるので、旧演出のSEは止める対象だけ消す
        CancelSoundsOverwriteOnly(stopNow: true);
    }

    /// <summary>
    /// Walks backwards so that RemoveAt does not shift entries still to be visited; entries with
    /// stopOnOverwrite false are left in place.
    /// </summary>
    void CancelSoundsOverwriteOnly(bool stopNow)
    {
        // 旧演出で予約された“上書き停止対象”だけ止める
        for (int i = scheduledSounds.Count - 1; i >= 0; i--)
        {
            var s = scheduledSounds[i];
            if (s == null) { scheduledSounds.RemoveAt(i); continue; }

            if (!s.stopOnOverwrite) continue;

            if (s.routine != null) StopCoroutine(s.routine);
            scheduledSounds.RemoveAt(i);
        }

        // stopNow の時だけ sfxDelayedSource を止める
        if (stopNow && sfxDelayedSource != null)
        {
            sfxDelayedSource.Stop();
        }

        // SfxRouter（tap/reject）で予約したDelayed SEが残ったら、ここでキャンセル
        if (sfx != null)
        {
            // The same stopNow flag is passed to the router, so its delayed sounds follow the same
            // stop-now or let-play choice.
            sfx.CancelDelayed(stopNow);
        }
    }

    void CancelSoundsAll(bool stopNow)
    {
        // 予約SEはすべてキャンセル
        for (int i = scheduledSounds.Count - 1; i >= 0; i--)
        {
            var s = scheduledSounds[i];
            if (s == null) { scheduledSounds.RemoveAt(i); continue; }

            if (s.routine != null) StopCoroutine(s.routine);
            scheduledSounds.RemoveAt(i);
        }

        if (stopNow)
        {
            if (sfxSource != null) sfxSource.Stop();
            if (sfxDelayedSource != null) sfxDelayedSource.Stop();
        }

        // SfxRouter側の遅延SE/即時SEもキャンセル（演出停止・ゲーム終了時に飛ばない）
        if (sfx != null)
        {
            sfx.CancelDelayed(stopNow);
        }
    }


    /// <summary>
    /// Each timing draws on its own and uniformly, so 3 stop1 entries and 2 stop2 entries give 6
    /// equally likely stop1/stop2 pairs; empty lists give null.
    /// </summary>
    void PlanFromTimingLists(TimingLists tls)
    {
        plannedMaxBet = plannedStop1 = plannedStop2 = plannedStop3 = null;
        if (tls == null) return;

        plannedMaxBet = GetRandom(tls.maxBet);
        plannedStop1 = GetRandom(tls.stop1);
        plannedStop2 = GetRandom(tls.stop2);
        plannedStop3 = GetRandom(tls.stop3);
    }

    /// <summary>
    /// Only the maxBet effect starts here, and the stop effects wait for OnReelStop; without a
    /// maxBet effect nothing is stopped or started.
    /// </summary>
    void PlayPlannedMaxBetIfAny()
    {
        if (plannedMaxBet == null) return;

        StopCurrentVisualCoroutineOnly();
        playRoutine = StartCoroutine(PlayEffect(plannedMaxBet));
    }

    /// <summary>
    /// Video effects are handed to their own coroutine and this one ends. Otherwise it begins a new
    /// sound group, schedules lights and sounds, stops any video, shows the Image at full alpha and
    /// runs the LoopMode pattern, which does not end by itself.
    /// </summary>
    IEnumerator PlayEffect(EffectSet effect)
    {
        if (effect == null) yield break;

        Image targetImage = GetCurrentEffectImage();
        if (targetImage == null) yield break;

        if (ShouldUseVideo(effect))
        {
            if (effectVideoRoutine != null)
                StopCoroutine(effectVideoRoutine);

            effectVideoRoutine = StartCoroutine(PlayVideoEffectCoroutine(effect));
            yield break;
        }

        if (effect.frames == null || effect.frames.Length == 0)
            yield break;


        BeginNewSoundGroup();


        if (lightOverlay != null)
        {
            lightOverlay.SetTempMaskDelayThisGame(effect.maskDelay);
            lightOverlay.SetTempMaskDurationThisGame(effect.maskDuration);

            if (effect.lightEvents != null && effect.lightEvents.Count > 0)
                lightOverlay.SetTempShowEffectLayersThisGame(true);
        }
        ScheduleLightEvents(effect);
        ScheduleSoundEvents(effect);

        // 画像演出側では残っている可能性がある動画を止める
        StopEffectVideoOnly();

        targetImage.enabled = true;
        targetImage.color = new Color(1f, 1f, 1f, 1f);

        int len = effect.frames.Length;
        // With 10 frames, a loopFromIndex of 15 becomes 9 and -2 becomes 0.
        int idx = Mathf.Clamp(effect.loopFromIndex, 0, len - 1);
        // Sets the frame once and then idles each frame, so the coroutine ends only when it is
        // stopped.
        IEnumerator HoldFrameForever()
        {
            targetImage.sprite = effect.frames[idx];

            while (true)
                yield return null;
        }

        IEnumerator PlayLoopAll()
        {
            while (true)
            {
                for (int i = 0; i < len; i++)
                {
                    targetImage.sprite = effect.frames[i];
                    yield return new WaitForSeconds(effect.frameSpeed);
                }
            }
        }

        IEnumerator PlayLoopFromTo(int fromIndex, int toIndex)
        {
            while (true)
            {
                for (int i = fromIndex; i <= toIndex; i++)
                {
                    targetImage.sprite = effect.frames[i];
                    yield return new WaitForSeconds(effect.frameSpeed);
                }
            }
        }

        // Example with 200 frames, min 50 and max -1: it shows 199 down to 50, then 51 up to 199,
        // and repeats, so each turn lasts 299 frame intervals.
        IEnumerator PingPongRange(int minIndex, int maxIndex)
        {
            minIndex = Mathf.Clamp(minIndex, 0, len - 1);
            maxIndex = (maxIndex < 0) ? len - 1 : Mathf.Clamp(maxIndex, 0, len - 1);

            if (minIndex > maxIndex)
            {
                int tmp = minIndex;
                minIndex = maxIndex;
                maxIndex = tmp;
            }

            while (true)
            {
                // max -> min
                for (int i = maxIndex; i >= minIndex; i--)
                {
                    targetImage.sprite = effect.frames[i];
                    yield return new WaitForSeconds(effect.frameSpeed);
                }

                // min -> max（端は二重表示しない）
                for (int i = minIndex + 1; i <= maxIndex; i++)
                {
                    targetImage.sprite = effect.frames[i];
                    yield return new WaitForSeconds(effect.frameSpeed);
                }
            }
        }

        // 1回だけ再生（frameSpeed間隔）
        IEnumerator PlayIntroOnce()
        {
            for (int i = 0; i < len; i++)
            {
                targetImage.sprite = effect.frames[i];
                yield return new WaitForSeconds(effect.frameSpeed);
            }
        }

        // A yielded nested iterator runs as a sub-coroutine until it ends, so the intro finishes
        // before the loop starts. Every loop pattern repeats forever, so the breaks are never
        // reached.
        switch (effect.loopMode)
        {
            case LoopMode.HoldFrame:
                {
                    yield return HoldFrameForever();
                    break;
                }

            // Repeats from the clamped loopFromIndex to the last frame, with no intro: with 10
            // frames and loopFromIndex 4 it shows 4 to 9, then 4 to 9 again.
            case LoopMode.LoopFromFrame:
                {
                    int startFrom = Mathf.Clamp(effect.loopFromIndex, 0, len - 1);
                    yield return PlayLoopFromTo(startFrom, len - 1);
                    break;
                }

            case LoopMode.IntroThenLoopAll:
                {
                    yield return PlayIntroOnce();
                    yield return PlayLoopAll();
                    break;
                }

            case LoopMode.IntroThenHoldFrame:
                {
                    yield return PlayIntroOnce();
                    yield return HoldFrameForever();
                    break;
                }

            case LoopMode.IntroThenLoopFromFrame:
                {
                    int startFrom = Mathf.Clamp(effect.loopFromIndex, 0, len - 1);
                    yield return PlayIntroOnce();
                    yield return PlayLoopFromTo(startFrom, len - 1);
                    break;
                }

            case LoopMode.IntroThenPingPongRange:
                {
                    yield return PlayIntroOnce();
                    yield return PingPongRange(effect.pingPongMinIndex, effect.pingPongMaxIndex);
                    break;
                }


            case LoopMode.LoopAll:
                {
                    yield return PlayLoopAll();
                    break;
                }

            default:
                yield break;
        }
    }

    /// <summary>
    /// One coroutine per light event, all kept in scheduledLightRoutines so that a later effect can
    /// drop the ones still waiting; null events are skipped.
    /// </summary>
    void ScheduleLightEvents(EffectSet effect)
    {
        if (lightOverlay == null) return;
        if (effect.lightEvents == null || effect.lightEvents.Count == 0) return;

        for (int i = 0; i < effect.lightEvents.Count; i++)
        {
            var ev = effect.lightEvents[i];
            if (ev == null) continue;

            Coroutine r = StartCoroutine(DelayThenAddEffectLight(ev));
            scheduledLightRoutines.Add(r);
        }
    }

    IEnumerator DelayThenAddEffectLight(ReelLightOverlay.LayerSettings ev)
    {
        // A negative delay counts as zero, and then the layer is added in the same frame without
        // yielding.
        float d = Mathf.Max(0f, ev.delay);
        if (d > 0f) yield return new WaitForSeconds(d);

        if (lightOverlay != null)
            lightOverlay.AddEffectLayerNow(ev);
    }

    void ScheduleSoundEvents(EffectSet effect)
    {
        if (effect == null) return;
        if (effect.soundEvents == null || effect.soundEvents.Count == 0) return;

        // Captures the group id begun just before, so each sound can later tell whether a newer
        // effect has started.
        int g = soundGroupId; // この演出グループID

        for (int i = 0; i < effect.soundEvents.Count; i++)
        {
            var se = effect.soundEvents[i];
            if (se == null) continue;
            if (se.clip == null) continue;

            Coroutine r = StartCoroutine(DelayThenPlaySound(se, g));

            // 「後から上書きしたいかどうか」は予約リストで管理
            scheduledSounds.Add(new ScheduledSound
            {
                routine = r,
                groupId = g,
                stopOnOverwrite = se.stopOnOverwrite
            });
        }
    }

    /// <summary>
    /// Plays one sound after its delay unless a newer effect has overwritten it. It then picks the
    /// source by stopOnOverwrite and, for the delayed source, stops what an older group left
    /// playing before this group's first sound.
    /// </summary>
    IEnumerator DelayThenPlaySound(SoundEvent se, int groupAtSchedule)
    {
        float d = Mathf.Max(0f, se.delay);
        if (d > 0f) yield return new WaitForSeconds(d);

        // groupIdが変わっていたら（=上書きされたら）、stopOnOverwriteのものは鳴らさない
        if (groupAtSchedule != soundGroupId && se.stopOnOverwrite)
            yield break;

        // Pitch 0.005 plays at 1, -2 becomes 0.01, and 1.5 stays 1.5; volume is clamped to 0..1.
        float p = Mathf.Abs(se.pitch) < 0.01f ? 1f : Mathf.Max(0.01f, se.pitch);
        float v = Mathf.Clamp01(se.volume);

        EnsureAudioSources();

        // stopOnOverwrite は「遅延が終わってから」だと止められない（すでに鳴ってる）ので、
        // stopOnOverwrite=true の音は sfxDelayedSource で鳴らして、上書き時に Stop できる形にする。
        var src = se.stopOnOverwrite ? sfxDelayedSource : sfxSource;
        if (src == null) yield break;

        // 上書きされた後に鳴ってしまった音は止める
        // Only an older effect's sound is stopped; the sounds of one effect do not cut each other.
        if (se.stopOnOverwrite && sfxDelayedGroupId != groupAtSchedule)
        {
            src.Stop();
            sfxDelayedGroupId = groupAtSchedule;
        }

        src.pitch = p;
        src.PlayOneShot(se.clip, v);
    }


    /// <summary>
    /// Example with weights 1, 3 and 0: the sum is 4, and r in [0,4] picks the first entry when r
    /// is at most 1, about a quarter of the time, and the second otherwise. The zero-weight entry
    /// never wins.
    /// </summary>
    WeightedPattern PickWeightedPattern(List<WeightedPattern> list)
    {
        if (list == null || list.Count == 0) return null;

        float sum = 0f;
        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            if (e == null || e.weight <= 0f) continue;
            sum += e.weight;
        }
        if (sum <= 0f) return null;

        float r = UnityEngine.Random.value * sum;
        float cur = 0f;

        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            if (e == null || e.weight <= 0f) continue;

            cur += e.weight;
            if (r <= cur) return e;
        }

        // 念のため（浮動小数誤差）
        for (int i = list.Count - 1; i >= 0; i--)
            if (list[i] != null && list[i].weight > 0f) return list[i];

        return null;
    }

    /// <summary>
    /// Any rank other than Weak or Middle maps to the strong list.
    /// </summary>
    List<WeightedPattern> GetPatternListByRank(RankPatternTable table, EffectRank rank)
    {
        if (table == null) return null;

        switch (rank)
        {
            case EffectRank.Weak: return table.weak;
            case EffectRank.Middle: return table.middle;
            default: return table.strong;
        }
    }
    // ================================
    // rank指定のリスト取得（無ければ近いランクへフォールバック）
    // ================================
    List<WeightedPattern> GetPatternListByRank_Fallback(RankPatternTable table, EffectRank rank)
    {
        // Treats an empty list like a missing one; a list holding only null or zero-weight entries
        // still counts as present.
        List<WeightedPattern> TryGet(EffectRank r)
        {
            var l = GetPatternListByRank(table, r);
            return (l != null && l.Count > 0) ? l : null;
        }

        if (table == null) return null;

        // Strong asks Strong, Middle, Weak; Middle asks Middle, Weak, Strong; Weak asks Weak,
        // Middle, Strong.
        if (rank == EffectRank.Strong)
        {
            return TryGet(EffectRank.Strong)
                ?? TryGet(EffectRank.Middle)
                ?? TryGet(EffectRank.Weak);
        }
        if (rank == EffectRank.Middle)
        {
            return TryGet(EffectRank.Middle)
                ?? TryGet(EffectRank.Weak)
                ?? TryGet(EffectRank.Strong);
        }
        return TryGet(EffectRank.Weak)
            ?? TryGet(EffectRank.Middle)
            ?? TryGet(EffectRank.Strong);
    }
    // ================================
    // 理由付け(A/B/C)があれば優先
    // ================================
    List<WeightedPattern> PreferKeyList(List<WeightedPattern> list, string key)
    {
        // With entries keyed A, B, A and key "A", the two A entries form the new pool and keep
        // their weights; with key "C" and no C entry, the full list comes back unchanged.
        if (list == null || list.Count == 0) return list;
        if (string.IsNullOrEmpty(key)) return list;

        List<WeightedPattern> matched = null;

        for (int i = 0; i < list.Count; i++)
        {
            var p = list[i];
            if (p == null) continue;
            if (p.key != key) continue;

            if (matched == null) matched = new List<WeightedPattern>();
            matched.Add(p);
        }

        return (matched != null && matched.Count > 0) ? matched : list;
    }


    RankPatternTable GetPrePatternTableByRole(Role role)
    {
        // Pre中のハズレ(None)専用
        if (role == Role.None && preNonePatterns != null)
            return preNonePatterns;

        // それ以外はPre共通
        return prePatterns;
    }

    /// <summary>
    /// PlayOnBet routes Pre states through GetPrePatternTableByRole instead, and any state not
    /// listed, Normal included, gets normalPatterns.
    /// </summary>
    RankPatternTable GetPatternTableByState(GameManager.GameState state)
    {
        if (state == GameManager.GameState.PreFake ||
            state == GameManager.GameState.PreBonus ||
            state == GameManager.GameState.PreCZ ||
            state == GameManager.GameState.PreST)
        {
            return prePatterns;
        }

        if (state == GameManager.GameState.CZ) return czPatterns;
        if (state == GameManager.GameState.UpperCZ) return czPatterns; // 暫定：上位CZはCZ系を流用
        if (state == GameManager.GameState.ST) return stPatterns;
        if (state == GameManager.GameState.Bonus) return bonusPatterns;
        if (state == GameManager.GameState.UpperST) return upperPatterns;

        return normalPatterns;
    }
    TimingLists GetABC(TimingListsABC abc, string key)
    {
        if (abc == null || string.IsNullOrEmpty(key)) return null;
        if (key == "A") return abc.A;
        if (key == "B") return abc.B;
        return abc.C;
    }

    // A set left empty in the inspector plans nothing, so callers pass over it (to the ranked
    // pools, or to another jealousy entry).
    bool HasAnyTiming(TimingLists tls)
    {
        return tls != null && (tls.maxBet?.Count > 0 || tls.stop1?.Count > 0 || tls.stop2?.Count > 0 || tls.stop3?.Count > 0);
    }



    /// <summary>
    /// With total 226 each step covers 14.125 medals: 226 left gives step 1, 100 left gives (126 /
    /// 14.125 = 8.9) floor 8 + 1 = step 9, and 0 left gives 17, clamped to 16.
    /// </summary>
    int CalcBonusStep16(int remainMedal, int total)
    {
        total = Mathf.Max(1, total);
        remainMedal = Mathf.Clamp(remainMedal, 0, total);

        float unit = total / 16f;
        return Mathf.Clamp(Mathf.FloorToInt((total - remainMedal) / unit) + 1, 1, 16);
    }

    bool IsPreState(GameManager.GameState s)
    {
        return s == GameManager.GameState.PreFake ||
               s == GameManager.GameState.PreBonus ||
               s == GameManager.GameState.PreCZ ||
               s == GameManager.GameState.PreST;
    }

    /// <summary>
    /// The int overload of Random.Range excludes its upper bound, so each index from 0 to Count-1
    /// can come up.
    /// </summary>
    EffectSet GetRandom(List<EffectSet> list)
    {
        if (list == null || list.Count == 0) return null;
        return list[UnityEngine.Random.Range(0, list.Count)];
    }

    /// <summary>
    /// Example with 3 entries: the first three calls return all three in some order. The fourth
    /// finds none left, clears the history and draws from all three again, so it can repeat the
    /// third pick.
    /// </summary>
    EffectSet GetRandomNoRepeatForCZ(List<EffectSet> list)
    {
        if (list == null || list.Count == 0) return null;

        if (!_czUsedIndices.TryGetValue(list, out var used))
        {
            used = new HashSet<int>();
            _czUsedIndices[list] = used;
        }

        var candidates = new List<int>();
        for (int i = 0; i < list.Count; i++)
            if (!used.Contains(i)) candidates.Add(i);

        if (candidates.Count == 0)
        {
            used.Clear();
            for (int i = 0; i < list.Count; i++) candidates.Add(i);
        }

        int pickIdx = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        used.Add(pickIdx);
        return list[pickIdx];
    }
    /// <summary>
    /// Each timing keeps its own history, so the stop1 and stop2 lists cycle independently.
    /// </summary>
    void PlanFromTimingLists_NoRepeatForCZ(TimingLists tls)
    {
        plannedMaxBet = plannedStop1 = plannedStop2 = plannedStop3 = null;
        if (tls == null) return;

        plannedMaxBet = GetRandomNoRepeatForCZ(tls.maxBet);
        plannedStop1 = GetRandomNoRepeatForCZ(tls.stop1);
        plannedStop2 = GetRandomNoRepeatForCZ(tls.stop2);
        plannedStop3 = GetRandomNoRepeatForCZ(tls.stop3);
    }


    /// <summary>
    /// Forgets every CZ keyed history, so the next draws can pick any entry again.
    /// </summary>
    public void ResetCZKeyedHistory()
    {
        _czUsedIndices.Clear();
    }


    /// <summary>
    /// Preランプ中（PreFakeのフェーク含む）だけ背景レイヤーを有効化する。
    /// ON/OFF判定の責務はここに集約。
    /// </summary>
    public void SetPrePersistentLayer(bool enable)
    {
        // Acts only when the flag changes, so repeated calls with the same value do nothing. The
        // flag is set before starting, and PersistentBgCoroutine keeps looping only while it stays
        // true.
        if (persistentBgRawImage == null) return;

        if (_persistentBgEnabled == enable) return;

        _persistentBgEnabled = enable;

        if (!enable)
        {
            StopPersistentLayer();
            return;
        }

        StartPersistentLayer();
    }

    void StartPersistentLayer()
    {
        // With no frames loaded the layer stays hidden, even though SetPrePersistentLayer has
        // already set the flag.
        if (persistentBgRawImage == null) return;

        if (persistentBgFrames == null || persistentBgFrames.Length == 0)
            return;

        // すでに動いていたら止めない（連続ゲーム中のチラつき防止）
        if (_persistentBgRunning && _persistentBgCo != null)
        {
            // Already running: only the visibility and alpha are refreshed, so a changed
            // persistentBgAlpha is applied here as well.
            persistentBgRawImage.enabled = true;
            var cc = persistentBgRawImage.color;
            cc.a = persistentBgAlpha;
            persistentBgRawImage.color = cc;
            return;
        }

        // OFF→ON時は index を保つ（連続Pre中に0へ戻らない）
        _persistentBgIndex = Mathf.Clamp(_persistentBgIndex, 0, persistentBgFrames.Length - 1);

        // ★描画を止めてからテクスチャ差し替え（古い参照を描かせない）
        persistentBgRawImage.enabled = false;
        persistentBgRawImage.texture = persistentBgFrames[_persistentBgIndex];

        var c = persistentBgRawImage.color;
        c.a = persistentBgAlpha;
        persistentBgRawImage.color = c;

        persistentBgRawImage.enabled = true;

        // Stops a leftover coroutine before starting a new one, so two loops never advance the
        // index together.
        if (_persistentBgCo != null)
            StopCoroutine(_persistentBgCo);

        _persistentBgCo = StartCoroutine(PersistentBgCoroutine());
    }

    /// <summary>
    /// Stopping the coroutine directly skips its own end cleanup, so the texture and visibility are
    /// reset here too.
    /// </summary>
    void StopPersistentLayer()
    {
        _persistentBgRunning = false;
        if (_persistentBgCo != null)
        {
            StopCoroutine(_persistentBgCo);
            _persistentBgCo = null;
        }

        if (persistentBgRawImage != null)
        {
            // 参照が残ると破棄済みTextureを掴んで即死するのでクリア
            persistentBgRawImage.texture = null;
            persistentBgRawImage.enabled = false;
        }
    }


    /// <summary>
    /// Changes the texture at most once per rendered frame: t keeps the remainder past each
    /// interval, so a slow frame delays the sequence rather than skipping textures. Unscaled time
    /// keeps it moving when Time.timeScale is 0, and the loop ends once the enabled flag goes
    /// false.
    /// </summary>
    IEnumerator PersistentBgCoroutine()
    {
        _persistentBgRunning = true;

        float interval = 1f / Mathf.Max(1f, persistentBgFps);
        float t = 0f;

        while (_persistentBgEnabled)
        {
            t += Time.unscaledDeltaTime;
            if (t >= interval)
            {
                t -= interval;

                if (persistentBgRawImage != null && persistentBgFrames != null && persistentBgFrames.Length > 0)
                {
                    persistentBgRawImage.texture = persistentBgFrames[_persistentBgIndex];

                    _persistentBgIndex++;
                    if (_persistentBgIndex >= persistentBgFrames.Length)
                        _persistentBgIndex = 0;
                }
            }

            yield return null;
        }

        _persistentBgRunning = false;

        if (persistentBgRawImage != null)
        {
            persistentBgRawImage.texture = null;
            persistentBgRawImage.enabled = false;
        }

        _persistentBgCo = null;
    }

    /// <summary>
    /// Example with candidates weighted 2 and 1: the total is 3, and Random.Range(0, 3) gives 0 or
    /// 1 for the first and 2 for the second, which is reached after subtracting 2. Entries below
    /// the points threshold or without timings never join the draw.
    /// </summary>
    public void PlayJealousyLine(string key, int jealousPt)
    {
        var list = GetJealousEntriesByKey(key);
        if (list == null || list.Count == 0) return;

        // minPt が jealousPt 以下で条件を満たすものだけ候補にする
        List<JealousEntry> filtered = null;
        int totalWeight = 0;

        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            if (e == null) continue;
            if (jealousPt < e.minPt) continue;
            if (!HasAnyTiming(e.timings)) continue;

            if (filtered == null) filtered = new List<JealousEntry>();
            filtered.Add(e);
            totalWeight += Mathf.Max(1, e.weight);
        }

        if (filtered == null || filtered.Count == 0) return;

        // 重みで抽選
        int r = UnityEngine.Random.Range(0, totalWeight);
        JealousEntry picked = null;
        for (int i = 0; i < filtered.Count; i++)
        {
            int w = Mathf.Max(1, filtered[i].weight);
            if (r < w)
            {
                picked = filtered[i];
                break;
            }
            r -= w;
        }
        if (picked == null) picked = filtered[0];

        PlayFromTimingLists(picked.timings);
        Debug.Log($"[JEALOUS] key={key} pt={jealousPt} picked(minPt={picked.minPt}, w={picked.weight})");
    }

    /// <summary>
    /// Same key rule as GetABC, except that a null or empty key picks C rather than nothing.
    /// </summary>
    List<JealousEntry> GetJealousEntriesByKey(string key)
    {
        if (jealousyEntriesABC == null) return null;
        if (key == "A") return jealousyEntriesABC.A;
        if (key == "B") return jealousyEntriesABC.B;
        return jealousyEntriesABC.C;
    }

    /// <summary>
    /// The switch affects only the reverse; the CZ keyed effect plays either way.
    /// </summary>
    void TriggerCZKeyedReverse()
    {
        // CZ専用スイッチ（ON以外では何もしない）
        if (!enableCZKeyedReverse) return;

        // ★固定フレームでは拾えないので、演出開始直後にチェック
        StartCoroutine(CoTriggerCZKeyedReverse());
    }

    IEnumerator CoTriggerCZKeyedReverse()
    {
        yield return null; // CZ確定演出側の1-3Gサイン更新が終わってから拾う

        if (czReverseTargetReels == null || czReverseTargetReels.Length == 0)
            yield break;

        // 回ってるリールにだけ掛ける（stopしたリールを巻き戻さない）
        for (int i = 0; i < czReverseTargetReels.Length; i++)
        {
            var rc = czReverseTargetReels[i];
            if (rc == null) continue;
            if (rc.IsSpinningNow)
            {
                rc.ReverseForSeconds(czReverseSeconds, czReverseSpeedMultiplier);
            }
        }
    }

    /// <summary>
    /// 指定秒後に「格子＋白1マス（黒を重ねて疑似白1マス）」のオーバーレイを開始する。
    /// ※WhiteActiveCells は使わず、格子＋白1マスだけの構図になる。
    /// </summary>
    public void PlaySpecialOverlayAfterDelay(float delaySeconds, float overlayDuration = 0.5f)
    {
        // The coroutine handle is not kept, so StopEffect and new effects do not cancel the wait,
        // and the overlay appears after the delay regardless.
        StartCoroutine(CoPlaySpecialOverlayAfterDelay(delaySeconds, overlayDuration));
    }

    IEnumerator CoPlaySpecialOverlayAfterDelay(float delaySeconds, float overlayDuration)
    {
        // Scaled time: with Time.timeScale at 0 the wait does not finish.
        yield return new WaitForSeconds(delaySeconds);

        // Clearing first removes the layers of any running effect. The two cell lists split cells
        // 1 to 9 between them with no overlap, and both layers share one duration so they end
        // together.
        if (lightOverlay == null) yield break;

        // 古い演出オーバーレイを消してから出す
        lightOverlay.ClearEffectLayers();

        // 白スポット（点滅）
        var spotWhite = new ReelLightOverlay.LayerSettings
        {
            targetCells = new List<int> { 1, 3, 4, 6, 8 },
            applyToAll = false,
            delay = 0f,
            duration = overlayDuration,
            color = Color.white,
            alpha = 1f,
            blink = true,
            blinkInterval = 0.05f,
        };

        // 黒オーバーレイ：残りのマス
        var blackOver = new ReelLightOverlay.LayerSettings
        {
            targetCells = new List<int> { 2, 5, 7, 9 },
            applyToAll = false,
            delay = 0f,                 // ★完全同時
            duration = overlayDuration, // ★完全同時
            color = Color.black,
            alpha = 0f,          // "黒ベタ" にしたいならここを 0.8〜0.95 に上げる
            blink = false,
        };

        // 先に black、後に white を足す
        lightOverlay.AddEffectLayerNow(blackOver);
        lightOverlay.AddEffectLayerNow(spotWhite);
    }
}
