/*
 * Plays a PNG sprite-sequence animation and matching audio on a UI Image while the GameManager is
 * in the Bonus state. GameManager state changes, max-bet events and stop requests drive it.
 * Entering Bonus resolves a scene and key into a Resources path, loads and starts the looping
 * frames, and preloads the stop-1 frames and, shortly before the final window, the final frames. A
 * first stop request plays the stop-1 or final sequence once with its SE and voice, then returns
 * to the loop or loops the final sequence's tail. Loads wait for idle input, frame arrays and
 * coroutine handles are shared fields, and leaving Bonus stops everything, clears the arrays and
 * can unload unused assets.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BonusPngSequenceManager : MonoBehaviour
{
    /// <summary>
    /// Per-scene start frames for the final sequence's repeating tail, one index per key; the value
    /// is clamped to the final frame range when used.
    /// </summary>
    [System.Serializable]
    public class FinalLoopStartPattern
    {
        public int A;
        public int B;
        public int C;

        /// <summary>
        /// Maps a key to its field; any key other than B or C, including null, returns A.
        /// </summary>
        public int Get(string key)
        {
            switch (key)
            {
                case "A": return A;
                case "B": return B;
                case "C": return C;
                default: return A;
            }
        }
    }

    /// <summary>
    /// Clips for one scene, level and key combination; any of them may be null, and HasAnyAudioClip
    /// treats a pattern with all three null as absent so the level-3 variant falls back to normal.
    /// </summary>
    [System.Serializable]
    public class BonusAudioPattern
    {
        [Tooltip("このパターンのループ中に流す音声。")]
        public AudioClip loopVoice;

        [Tooltip("第一停止を押した瞬間に鳴らすSE。")]
        public AudioClip stop1Se;

        [Tooltip("第一停止を押した瞬間に鳴らす音声。")]
        public AudioClip stop1Voice;
    }

    [System.Serializable]
    public class BonusAudioKeySet
    {
        public BonusAudioPattern A = new BonusAudioPattern();
        public BonusAudioPattern B = new BonusAudioPattern();
        public BonusAudioPattern C = new BonusAudioPattern();

        /// <summary>
        /// Same fallback as FinalLoopStartPattern.Get: unknown keys use pattern A.
        /// </summary>
        public BonusAudioPattern Get(string key)
        {
            switch (key)
            {
                case "A": return A;
                case "B": return B;
                case "C": return C;
                default: return A;
            }
        }
    }

    /// <summary>
    /// Four key sets per scene; GetCurrentAudioPattern picks final or non-final by the sequence
    /// being played and level 3 by the intimacy level of the current key.
    /// </summary>
    [System.Serializable]
    public class BonusSceneAudioSet
    {
        [Header("通常")]
        public BonusAudioKeySet normal = new BonusAudioKeySet();

        [Header("レベル3")]
        public BonusAudioKeySet level3 = new BonusAudioKeySet();

        [Header("Final")]
        public BonusAudioKeySet final = new BonusAudioKeySet();

        [Header("Final レベル3")]
        public BonusAudioKeySet finalLevel3 = new BonusAudioKeySet();
    }

    [Header("References")]
    [SerializeField] private GameManager gameManager;
    [SerializeField] private Image targetImage;

    [Header("Audio Sources")]
    [SerializeField] private AudioSource loopVoiceSource;
    [SerializeField] private AudioSource seSource;
    [SerializeField] private AudioSource voiceSource;

    [Header("Scene5 / UpperCZ Audio Guard")]
    [Tooltip("Scene5はUpperCZ終了処理と同じタイミングでAudioSourceをStopされやすいため、音声再生を少し遅らせて再起動する。")]
    [SerializeField] private bool protectScene5AudioAfterUpperCZ = true;

    [Tooltip("UpperCZ終了処理のStop()を避けるための遅延秒数。0.02〜0.05推奨。")]
    [Range(0f, 0.2f)]
    [SerializeField] private float scene5AudioRestartDelay = 0.03f;

    /// <summary>
    /// Selected scene, 1 to 5; every per-scene array lookup clamps currentSceneIndex - 1 into 0..4,
    /// and DecideScene sets it on each bonus entry.
    /// </summary>
    [Header("Scene")]
    [Range(1, 5)]
    [SerializeField] private int currentSceneIndex = 1;

    [Header("Playback")]
    [SerializeField] private float loopFps = 12f;
    [SerializeField] private float stop1Fps = 18f;
    [SerializeField] private float finalStop1Fps = 18f;
    [SerializeField] private bool hideWhenNotBonus = true;
    [SerializeField] private bool resumeLoopAfterStop1 = true;

    [Header("Final")]
    [SerializeField] private bool loopFinalAfterOnce = true;
    /// <summary>
    /// One entry per scene, indexed by scene minus one; EnsureInspectorArrays forces exactly five
    /// non-null entries.
    /// </summary>
    [SerializeField] private FinalLoopStartPattern[] finalLoopStartFrames = new FinalLoopStartPattern[]
    {
        new FinalLoopStartPattern(),
        new FinalLoopStartPattern(),
        new FinalLoopStartPattern(),
        new FinalLoopStartPattern(),
        new FinalLoopStartPattern()
    };

    /// <summary>
    /// Audio per scene, indexed like finalLoopStartFrames and kept at five non-null entries by
    /// EnsureInspectorArrays.
    /// </summary>
    [Header("Audio By Scene / Key")]
    [SerializeField] private BonusSceneAudioSet[] sceneAudioSets = new BonusSceneAudioSet[]
    {
        new BonusSceneAudioSet(),
        new BonusSceneAudioSet(),
        new BonusSceneAudioSet(),
        new BonusSceneAudioSet(),
        new BonusSceneAudioSet()
    };

    [Header("Memory")]
    [SerializeField] private bool unloadAssetsOnBonusEnd = true;

    /// <summary>
    /// The single display coroutine (loop, once or final); StopCurrent ends it before any new
    /// sequence starts so only one coroutine drives the sprite.
    /// </summary>
    private Coroutine _playRoutine;
    private Coroutine _loadRoutine;
    /// <summary>
    /// Preload handles are nulled by the coroutines themselves on completion, or by
    /// StopPreloadRoutines.
    /// </summary>
    private Coroutine _stop1PreloadRoutine;
    private Coroutine _finalPreloadRoutine;
    private Coroutine _delayedLoopVoiceRoutine;
    private Coroutine _delayedStop1AudioRoutine;

    /// <summary>
    /// Lets HandleStop react only once per game; reset on bonus entry, on each max bet and in
    /// StopAll.
    /// </summary>
    private bool _stop1PlayedThisGame;
    /// <summary>
    /// True while a preload coroutine is in flight; the play coroutines spin on these flags before
    /// deciding whether to load frames themselves.
    /// </summary>
    private bool _stop1Preloading;
    private bool _finalPreloading;

    private Sprite[] loopFrames;
    private Sprite[] stop1Frames;
    private Sprite[] finalFrames;

    /// <summary>
    /// Key and Resources folder built by SetupPath, e.g. Bonus/Scene1/B/; folder names such as loop
    /// and stop1 are appended directly, so the trailing slash is required.
    /// </summary>
    private string currentKey = "A";
    private string currentBasePath = "";
    /// <summary>
    /// Caches WaitForSeconds by interval so the frame loops do not allocate one per frame.
    /// </summary>
    private readonly Dictionary<float, WaitForSeconds> _waitCache = new Dictionary<float, WaitForSeconds>();
    /// <summary>
    /// Consecutive input-free frames WaitUntilInputIdleForLoad requires before a synchronous load
    /// runs.
    /// </summary>
    private const int SafeIdleFramesBeforeLoad = 2;

    /// <summary>
    /// Converts fps to seconds per frame, treating fps below 1 as 1; e.g. 12 fps gives about 0.083
    /// s and 0 fps gives 1 s. Equal fps values produce the same key and share one instance.
    /// </summary>
    private WaitForSeconds GetWait(float fps)
    {
        float sec = 1f / Mathf.Max(1f, fps);
        if (!_waitCache.TryGetValue(sec, out var w))
        {
            w = new WaitForSeconds(sec);
            _waitCache[sec] = w;
        }
        return w;
    }

    /// <summary>
    /// Fixes the inspector arrays before any event can index them, and hides the image until a
    /// bonus loop starts.
    /// </summary>
    void Awake()
    {
        EnsureInspectorArrays();

        if (hideWhenNotBonus && targetImage != null)
        {
            targetImage.enabled = false;
        }
    }

    /// <summary>
    /// Resizes both arrays to exactly five, keeping existing entries by index; e.g. a three-entry
    /// array keeps 0..2 and gets new defaults at 3 and 4, while a seven-entry array drops 5 and 6.
    /// The following loops then replace any null slot, which also covers arrays that already had
    /// five entries.
    /// </summary>
    void EnsureInspectorArrays()
    {
        if (sceneAudioSets == null || sceneAudioSets.Length != 5)
        {
            var old = sceneAudioSets;
            sceneAudioSets = new BonusSceneAudioSet[5];

            for (int i = 0; i < sceneAudioSets.Length; i++)
            {
                if (old != null && i < old.Length && old[i] != null)
                {
                    sceneAudioSets[i] = old[i];
                }
                else
                {
                    sceneAudioSets[i] = new BonusSceneAudioSet();
                }
            }
        }

        for (int i = 0; i < sceneAudioSets.Length; i++)
        {
            if (sceneAudioSets[i] == null)
            {
                sceneAudioSets[i] = new BonusSceneAudioSet();
            }
        }

        if (finalLoopStartFrames == null || finalLoopStartFrames.Length != 5)
        {
            var old = finalLoopStartFrames;
            finalLoopStartFrames = new FinalLoopStartPattern[5];

            for (int i = 0; i < finalLoopStartFrames.Length; i++)
            {
                if (old != null && i < old.Length && old[i] != null)
                {
                    finalLoopStartFrames[i] = old[i];
                }
                else
                {
                    finalLoopStartFrames[i] = new FinalLoopStartPattern();
                }
            }
        }

        for (int i = 0; i < finalLoopStartFrames.Length; i++)
        {
            if (finalLoopStartFrames[i] == null)
            {
                finalLoopStartFrames[i] = new FinalLoopStartPattern();
            }
        }
    }

    /// <summary>
    /// Subscribes only when gameManager is assigned; OnDisable mirrors this with the same guard.
    /// </summary>
    void OnEnable()
    {
        if (gameManager == null) return;

        gameManager.OnStateChanged += HandleStateChanged;
        gameManager.OnMaxBetExecuted += HandleMaxBet;
        gameManager.OnBonusStopRequested += HandleStop;
    }

    void OnDisable()
    {
        if (gameManager == null) return;

        gameManager.OnStateChanged -= HandleStateChanged;
        gameManager.OnMaxBetExecuted -= HandleMaxBet;
        gameManager.OnBonusStopRequested -= HandleStop;
    }

    /// <summary>
    /// Entering Bonus rebuilds everything for the new game; every other new state, including a
    /// change between two non-bonus states, runs the full StopAll teardown.
    /// </summary>
    void HandleStateChanged(GameManager.GameState prev, GameManager.GameState now)
    {
        if (now == GameManager.GameState.Bonus)
        {
            _stop1PlayedThisGame = false;

            // 既に鳴っている前回音声だけ止める。
            StopAllAudio();

            // DecideScene must run before SetupPath because the path embeds currentSceneIndex, and
            // both must run before any load because the loaders read currentBasePath.
            DecideScene();
            SetupPath();

            // ClearAllFrameReferences inside this call empties stop1Frames and finalFrames, so the
            // preload checks below see nothing loaded and start fresh loads for this game's path.
            StartLoadAndPlayLoopSafely();
            StartPreloadStop1Safely();

            // Final frames are preloaded only while gameNo is 16 to 30; inside the final window
            // itself they are loaded on demand when the stop arrives.
            if (IsOneGameBeforeFinal())
            {
                StartPreloadFinalSafely();
            }
        }
        else
        {
            StopAll();
        }
    }

    /// <summary>
    /// Prepares the next game at max bet during Bonus: it re-arms the stop-1 trigger and discards
    /// the old stop-1 frames so the preload check does not skip, without touching display or audio.
    /// finalFrames are not cleared, so once loaded they are reused for later games.
    /// </summary>
    void HandleMaxBet(GameManager.GameState state)
    {
        if (gameManager == null) return;

        // Max bet前、つまり前ゲーム終了後に次ゲーム用の先読みを即開始する。
        // この時点ではまだ絵柄・音声の再生はしない。
        if (gameManager.currentState == GameManager.GameState.Bonus)
        {
            _stop1PlayedThisGame = false;
            stop1Frames = null;

            StartPreloadStop1Safely();

            if (IsOneGameBeforeFinal())
            {
                StartPreloadFinalSafely();
            }

            return;
        }
    }

    /// <summary>
    /// Only the first-stop request (index 1) reacts, once per game; in the final window it plays
    /// the final sequence, otherwise stop-1.
    /// </summary>
    void HandleStop(int stopIndex)
    {
        if (stopIndex != 1) return;
        if (_stop1PlayedThisGame) return;
        _stop1PlayedThisGame = true;

        if (IsFinalGame())
        {
            StartCoroutine(CoWaitReadyThenPlayFinal());
            return;
        }

        StartCoroutine(CoWaitReadyThenPlayStop1());
    }

    /// <summary>
    /// Cancels a pending loop load and hides the image so nothing from the previous game shows
    /// while the new loop frames load.
    /// </summary>
    void StartLoadAndPlayLoopSafely()
    {
        StopLoadRoutine();
        ClearAllFrameReferences();

        if (targetImage != null)
        {
            targetImage.enabled = false;
        }

        _loadRoutine = StartCoroutine(CoLoadLoopThenPlaySafely());
    }

    /// <summary>
    /// Loads and starts the loop once input is idle, bailing out if Bonus ended while waiting or
    /// during the frame after the load.
    /// </summary>
    IEnumerator CoLoadLoopThenPlaySafely()
    {
        yield return WaitUntilInputIdleForLoad();

        if (!IsInBonusState()) yield break;

        loopFrames = Resources.LoadAll<Sprite>(currentBasePath + "loop");
        yield return null;

        if (!IsInBonusState()) yield break;

        StartLoop();
    }

    /// <summary>
    /// Skips when not in Bonus, when a preload is already running, or when frames are already
    /// loaded. The running flag is set by the coroutine's first statement, which StartCoroutine
    /// executes before returning, so a second call in the same frame already sees it.
    /// </summary>
    void StartPreloadStop1Safely()
    {
        if (!IsInBonusState()) return;
        if (_stop1Preloading) return;
        if (stop1Frames != null && stop1Frames.Length > 0) return;

        if (_stop1PreloadRoutine != null)
        {
            StopCoroutine(_stop1PreloadRoutine);
        }

        _stop1PreloadRoutine = StartCoroutine(CoPreloadStop1Safely());
    }

    /// <summary>
    /// The flag is cleared only after the frame following the load, so CoWaitReadyThenPlayStop1
    /// resumes no earlier than that frame. If Bonus ended while waiting, nothing is loaded and
    /// stop1Frames keeps its value.
    /// </summary>
    IEnumerator CoPreloadStop1Safely()
    {
        _stop1Preloading = true;

        yield return WaitUntilInputIdleForLoad();

        if (IsInBonusState())
        {
            stop1Frames = LoadNormalOrLv3Frames("stop1", "stop1_lv3");
        }

        yield return null;
        _stop1Preloading = false;
        _stop1PreloadRoutine = null;
    }

    /// <summary>
    /// Same guards and flag handling as the stop-1 preload, applied to the final frames.
    /// </summary>
    void StartPreloadFinalSafely()
    {
        if (!IsInBonusState()) return;
        if (_finalPreloading) return;
        if (finalFrames != null && finalFrames.Length > 0) return;

        if (_finalPreloadRoutine != null)
        {
            StopCoroutine(_finalPreloadRoutine);
        }

        _finalPreloadRoutine = StartCoroutine(CoPreloadFinalSafely());
    }

    IEnumerator CoPreloadFinalSafely()
    {
        _finalPreloading = true;

        yield return WaitUntilInputIdleForLoad();

        if (IsInBonusState())
        {
            finalFrames = LoadNormalOrLv3Frames("final", "final_lv3");
        }

        yield return null;
        _finalPreloading = false;
        _finalPreloadRoutine = null;
    }

    /// <summary>
    /// Waits out a running preload, then loads on demand if it produced nothing, for example when
    /// both folders held no sprites; an empty result still reaches PlayOnce, which falls back to
    /// the loop when allowed.
    /// </summary>
    IEnumerator CoWaitReadyThenPlayStop1()
    {
        while (_stop1Preloading)
        {
            yield return null;
        }

        if (stop1Frames == null || stop1Frames.Length == 0)
        {
            yield return WaitUntilInputIdleForLoad();

            if (!IsInBonusState()) yield break;

            stop1Frames = LoadNormalOrLv3Frames("stop1", "stop1_lv3");
            yield return null;
        }

        PlayOnce(stop1Frames, stop1Fps, GetCurrentAudioPattern(false));
    }

    /// <summary>
    /// Same steps as the stop-1 path but for the final frames; loopFinalAfterOnce chooses between
    /// looping the tail of the final sequence and ordinary play-once behaviour.
    /// </summary>
    IEnumerator CoWaitReadyThenPlayFinal()
    {
        while (_finalPreloading)
        {
            yield return null;
        }

        if (finalFrames == null || finalFrames.Length == 0)
        {
            yield return WaitUntilInputIdleForLoad();

            if (!IsInBonusState()) yield break;

            finalFrames = LoadNormalOrLv3Frames("final", "final_lv3");
            yield return null;
        }

        if (loopFinalAfterOnce)
        {
            PlayFinalOnceThenLoop(finalFrames, finalStop1Fps, GetCurrentAudioPattern(true));
        }
        else
        {
            PlayOnce(finalFrames, finalStop1Fps, GetCurrentAudioPattern(true));
        }
    }

    /// <summary>
    /// Always yields one frame first, then counts consecutive frames with no touch, mouse button or
    /// key held; any held input resets the count. Example: input held for three frames then
    /// released gives two idle frames before returning, so the caller's synchronous
    /// Resources.LoadAll never runs while input is held.
    /// </summary>
    IEnumerator WaitUntilInputIdleForLoad()
    {
        int idleFrames = 0;

        yield return null;

        while (idleFrames < SafeIdleFramesBeforeLoad)
        {
            if (IsAnyInputHeld())
            {
                idleFrames = 0;
            }
            else
            {
                idleFrames++;
            }

            yield return null;
        }
    }

    /// <summary>
    /// Checks touches, the three mouse buttons and any key or button through the legacy Input
    /// manager.
    /// </summary>
    bool IsAnyInputHeld()
    {
        if (Input.touchCount > 0) return true;

        if (Input.GetMouseButton(0) ||
            Input.GetMouseButton(1) ||
            Input.GetMouseButton(2))
        {
            return true;
        }

        if (Input.anyKey) return true;

        return false;
    }

    /// <summary>
    /// Always loads the normal folder first; at level 3 the lv3 folder replaces it only when it
    /// contains sprites, so a missing lv3 folder falls back to normal.
    /// </summary>
    Sprite[] LoadNormalOrLv3Frames(string normalFolder, string lv3Folder)
    {
        Sprite[] frames = Resources.LoadAll<Sprite>(currentBasePath + normalFolder);

        if (IsCurrentLevel3())
        {
            Sprite[] lv3Frames = Resources.LoadAll<Sprite>(currentBasePath + lv3Folder);
            if (lv3Frames != null && lv3Frames.Length > 0)
            {
                frames = lv3Frames;
            }
        }

        return frames;
    }

    /// <summary>
    /// Hides the image when no loop frames exist; otherwise replaces any running sequence and
    /// starts the loop voice, which keeps playing if the same clip is already on.
    /// </summary>
    void StartLoop()
    {
        if (targetImage == null) return;

        if (loopFrames == null || loopFrames.Length == 0)
        {
            targetImage.enabled = false;
            return;
        }

        StopCurrent();
        targetImage.enabled = true;
        PlayLoopVoice(GetCurrentAudioPattern(false));
        _playRoutine = StartCoroutine(CoLoop(loopFrames, loopFps));
    }

    /// <summary>
    /// With empty frames it skips audio and goes back to the loop when allowed; otherwise it
    /// silences the loop voice before the stop-1 audio so the two do not overlap.
    /// </summary>
    void PlayOnce(Sprite[] frames, float fps, BonusAudioPattern audioPattern)
    {
        if (targetImage == null) return;

        if (frames == null || frames.Length == 0)
        {
            if (resumeLoopAfterStop1)
            {
                StartLoop();
            }
            return;
        }

        StopCurrent();
        StopLoopVoice();
        PlayStop1Audio(audioPattern);

        targetImage.enabled = true;
        _playRoutine = StartCoroutine(CoOnce(frames, fps));
    }

    /// <summary>
    /// Same entry steps as PlayOnce, but the coroutine receives the pattern so it can restart the
    /// loop voice after the single pass.
    /// </summary>
    void PlayFinalOnceThenLoop(Sprite[] frames, float fps, BonusAudioPattern audioPattern)
    {
        if (targetImage == null) return;

        if (frames == null || frames.Length == 0)
        {
            if (resumeLoopAfterStop1)
            {
                StartLoop();
            }
            return;
        }

        StopCurrent();
        StopLoopVoice();
        PlayStop1Audio(audioPattern);

        targetImage.enabled = true;
        _playRoutine = StartCoroutine(CoFinalOnceThenLoop(frames, fps, audioPattern));
    }

    /// <summary>
    /// Advances one frame per wait and wraps with modulo; e.g. 8 frames plays indices 0..7 then 0
    /// again. The checks read the array captured at start, so clearing loopFrames does not end this
    /// coroutine.
    /// </summary>
    IEnumerator CoLoop(Sprite[] frames, float fps)
    {
        var wait = GetWait(fps);
        int i = 0;

        while (true)
        {
            if (frames == null || frames.Length == 0) yield break;
            if (targetImage == null) yield break;

            targetImage.sprite = frames[i];
            i = (i + 1) % frames.Length;
            yield return wait;
        }
    }

    /// <summary>
    /// The last frame is held for one interval before the sequence hands back to the loop or hides
    /// the image.
    /// </summary>
    IEnumerator CoOnce(Sprite[] frames, float fps)
    {
        var wait = GetWait(fps);

        for (int i = 0; i < frames.Length; i++)
        {
            if (targetImage == null) yield break;
            targetImage.sprite = frames[i];
            yield return wait;
        }

        if (resumeLoopAfterStop1)
        {
            StartLoop();
        }
        else if (targetImage != null)
        {
            targetImage.enabled = false;
        }
    }

    /// <summary>
    /// Plays every frame once, then repeats from the scene and key start frame to the end. Example:
    /// 40 frames with start 25 shows 0..39 once, then 25..39 repeatedly; a start of 50 clamps to 39
    /// and holds the last frame, and a negative start loops the whole sequence.
    /// </summary>
    IEnumerator CoFinalOnceThenLoop(Sprite[] frames, float fps, BonusAudioPattern audioPattern)
    {
        var wait = GetWait(fps);

        for (int i = 0; i < frames.Length; i++)
        {
            if (targetImage == null) yield break;
            targetImage.sprite = frames[i];
            yield return wait;
        }

        int start = Mathf.Clamp(GetFinalLoopStartFrame(), 0, frames.Length - 1);
        int iLoop = start;

        // The loop voice restarts with the final pattern's clip only after the single pass has
        // finished.
        PlayLoopVoice(audioPattern);

        while (true)
        {
            if (targetImage == null) yield break;
            targetImage.sprite = frames[iLoop];

            iLoop++;
            if (iLoop >= frames.Length)
            {
                iLoop = start;
            }

            yield return wait;
        }
    }

    /// <summary>
    /// Picks the scene set by clamped index, then the final or non-final key sets; the level-3
    /// pattern wins only at level 3 and when it holds at least one clip. May return null, which the
    /// play methods treat as silence.
    /// </summary>
    BonusAudioPattern GetCurrentAudioPattern(bool isFinal)
    {
        int sceneArrayIndex = Mathf.Clamp(currentSceneIndex - 1, 0, 4);
        if (sceneAudioSets == null || sceneAudioSets.Length <= sceneArrayIndex || sceneAudioSets[sceneArrayIndex] == null)
        {
            return null;
        }

        BonusSceneAudioSet set = sceneAudioSets[sceneArrayIndex];
        bool lv3 = IsCurrentLevel3();

        if (isFinal)
        {
            BonusAudioPattern normalFinal = set.final != null ? set.final.Get(currentKey) : null;
            BonusAudioPattern lv3Final = set.finalLevel3 != null ? set.finalLevel3.Get(currentKey) : null;
            if (lv3 && HasAnyAudioClip(lv3Final))
            {
                return lv3Final;
            }
            return normalFinal;
        }

        BonusAudioPattern normal = set.normal != null ? set.normal.Get(currentKey) : null;
        BonusAudioPattern lv3Normal = set.level3 != null ? set.level3.Get(currentKey) : null;
        if (lv3 && HasAnyAudioClip(lv3Normal))
        {
            return lv3Normal;
        }
        return normal;
    }

    bool HasAnyAudioClip(BonusAudioPattern pattern)
    {
        return pattern != null && (pattern.loopVoice != null || pattern.stop1Se != null || pattern.stop1Voice != null);
    }

    /// <summary>
    /// Level 3 means the GameSession intimacy level for the current key is at least 3; with no
    /// GameSession instance the result is false.
    /// </summary>
    bool IsCurrentLevel3()
    {
        return GameSession.Instance != null && GameSession.Instance.GetIntimacyLevelByKey(currentKey) >= 3;
    }

    /// <summary>
    /// Delays audio only when the option is on, scene 5 is selected and GameManager reports the
    /// last bonus came from UpperCZ.
    /// </summary>
    bool ShouldGuardScene5Audio()
    {
        return protectScene5AudioAfterUpperCZ
            && currentSceneIndex == 5
            && gameManager != null
            && gameManager.LastBonusFromUpperCZ;
    }

    /// <summary>
    /// Reactivates, enables and unmutes a source before playing, and resets a volume of 0.001 or
    /// less to 1; other volumes are left alone.
    /// </summary>
    void PrepareAudioSourceForBonus(AudioSource src)
    {
        if (src == null) return;

        if (!src.gameObject.activeSelf)
        {
            src.gameObject.SetActive(true);
        }

        if (!src.enabled)
        {
            src.enabled = true;
        }

        src.mute = false;

        if (src.volume <= 0.001f)
        {
            src.volume = 1f;
        }
    }

    /// <summary>
    /// Waits one frame and then scene5AudioRestartDelay seconds, 0.03 s by default; this
    /// WaitForSeconds is not taken from the cache.
    /// </summary>
    IEnumerator WaitScene5AudioGuard()
    {
        yield return null;

        if (scene5AudioRestartDelay > 0f)
        {
            yield return new WaitForSeconds(scene5AudioRestartDelay);
        }
    }

    /// <summary>
    /// In the guarded case a newer request cancels the pending delayed one, so only the latest
    /// pattern starts.
    /// </summary>
    void PlayLoopVoice(BonusAudioPattern audioPattern)
    {
        if (ShouldGuardScene5Audio())
        {
            if (_delayedLoopVoiceRoutine != null)
            {
                StopCoroutine(_delayedLoopVoiceRoutine);
            }

            _delayedLoopVoiceRoutine = StartCoroutine(CoPlayLoopVoiceGuarded(audioPattern));
            return;
        }

        PlayLoopVoiceNow(audioPattern);
    }

    /// <summary>
    /// Drops the request if Bonus ended during the delay.
    /// </summary>
    IEnumerator CoPlayLoopVoiceGuarded(BonusAudioPattern audioPattern)
    {
        yield return WaitScene5AudioGuard();

        if (!IsInBonusState()) yield break;

        PlayLoopVoiceNow(audioPattern);
        _delayedLoopVoiceRoutine = null;
    }

    /// <summary>
    /// A pattern without a loop clip stops the loop voice rather than leaving the previous clip
    /// running.
    /// </summary>
    void PlayLoopVoiceNow(BonusAudioPattern audioPattern)
    {
        if (loopVoiceSource == null) return;

        PrepareAudioSourceForBonus(loopVoiceSource);

        AudioClip clip = audioPattern != null ? audioPattern.loopVoice : null;

        if (clip == null)
        {
            StopLoopVoice();
            return;
        }

        // 同じループ音声なら止めずに継続する。
        if (loopVoiceSource.clip == clip && loopVoiceSource.isPlaying)
        {
            return;
        }

        // Stopping before swapping the clip restarts playback from the beginning with looping
        // forced on.
        loopVoiceSource.Stop();
        loopVoiceSource.clip = clip;
        loopVoiceSource.loop = true;
        loopVoiceSource.Play();

        Debug.Log($"[BONUS PNG AUDIO] LoopVoice scene={currentSceneIndex} key={currentKey} clip={clip.name} src={loopVoiceSource.name}");
    }

    /// <summary>
    /// Also cancels a pending guarded start, otherwise the delayed coroutine could start the loop
    /// voice after this stop.
    /// </summary>
    void StopLoopVoice()
    {
        if (_delayedLoopVoiceRoutine != null)
        {
            StopCoroutine(_delayedLoopVoiceRoutine);
            _delayedLoopVoiceRoutine = null;
        }

        if (loopVoiceSource == null) return;

        loopVoiceSource.Stop();
        loopVoiceSource.clip = null;
    }

    void PlayStop1Audio(BonusAudioPattern audioPattern)
    {
        if (ShouldGuardScene5Audio())
        {
            if (_delayedStop1AudioRoutine != null)
            {
                StopCoroutine(_delayedStop1AudioRoutine);
            }

            _delayedStop1AudioRoutine = StartCoroutine(CoPlayStop1AudioGuarded(audioPattern));
            return;
        }

        PlayStop1AudioNow(audioPattern);
    }

    IEnumerator CoPlayStop1AudioGuarded(BonusAudioPattern audioPattern)
    {
        yield return WaitScene5AudioGuard();

        if (!IsInBonusState()) yield break;

        PlayStop1AudioNow(audioPattern);
        _delayedStop1AudioRoutine = null;
    }

    /// <summary>
    /// The voice replaces whatever voiceSource was playing, while the SE uses PlayOneShot and
    /// overlaps anything already on seSource; each part is skipped when its source or clip is
    /// missing.
    /// </summary>
    void PlayStop1AudioNow(BonusAudioPattern audioPattern)
    {
        if (audioPattern == null) return;

        PrepareAudioSourceForBonus(seSource);
        PrepareAudioSourceForBonus(voiceSource);

        if (voiceSource != null && audioPattern.stop1Voice != null)
        {
            voiceSource.Stop();
            voiceSource.clip = audioPattern.stop1Voice;
            voiceSource.loop = false;
            voiceSource.Play();

            Debug.Log($"[BONUS PNG AUDIO] Stop1Voice scene={currentSceneIndex} key={currentKey} clip={audioPattern.stop1Voice.name} src={voiceSource.name}");
        }

        if (seSource != null && audioPattern.stop1Se != null)
        {
            seSource.PlayOneShot(audioPattern.stop1Se);

            Debug.Log($"[BONUS PNG AUDIO] Stop1SE scene={currentSceneIndex} key={currentKey} clip={audioPattern.stop1Se.name} src={seSource.name}");
        }
    }

    /// <summary>
    /// Pending guarded starts are cancelled before the sources are stopped, so no delayed clip can
    /// begin after this call.
    /// </summary>
    void StopAllAudio()
    {
        if (_delayedLoopVoiceRoutine != null)
        {
            StopCoroutine(_delayedLoopVoiceRoutine);
            _delayedLoopVoiceRoutine = null;
        }

        if (_delayedStop1AudioRoutine != null)
        {
            StopCoroutine(_delayedStop1AudioRoutine);
            _delayedStop1AudioRoutine = null;
        }

        StopLoopVoice();

        if (seSource != null)
        {
            seSource.Stop();
        }

        if (voiceSource != null)
        {
            voiceSource.Stop();
            voiceSource.clip = null;
        }
    }

    /// <summary>
    /// Start frame for the current scene and key, 0 when no pattern exists; the caller clamps it to
    /// the frame range.
    /// </summary>
    int GetFinalLoopStartFrame()
    {
        int sceneArrayIndex = Mathf.Clamp(currentSceneIndex - 1, 0, 4);

        if (finalLoopStartFrames == null || finalLoopStartFrames.Length <= sceneArrayIndex || finalLoopStartFrames[sceneArrayIndex] == null)
        {
            return 0;
        }

        return finalLoopStartFrames[sceneArrayIndex].Get(currentKey);
    }

    /// <summary>
    /// gameNo is 226 minus CurrentBonusMedal, floored at 0; the final game is gameNo 15 or less.
    /// Example: CurrentBonusMedal 215 gives 11, final; 200 gives 26, not final; any value of 226 or
    /// more gives 0, final.
    /// </summary>
    bool IsFinalGame()
    {
        if (gameManager == null) return false;

        int gameNo = Mathf.Max(0, 226 - gameManager.CurrentBonusMedal);
        return gameNo <= 15;
    }

    /// <summary>
    /// The window just before the final, gameNo 16 to 30; e.g. CurrentBonusMedal 200 gives 26 and
    /// triggers the final preload. The two windows do not overlap.
    /// </summary>
    bool IsOneGameBeforeFinal()
    {
        if (gameManager == null) return false;

        int gameNo = Mathf.Max(0, 226 - gameManager.CurrentBonusMedal);
        return gameNo <= 30 && gameNo > 15;
    }

    bool IsInBonusState()
    {
        return gameManager != null && gameManager.currentState == GameManager.GameState.Bonus;
    }

    /// <summary>
    /// Cancels loads, preloads and the display coroutine, stops audio, then resets flags. Clearing
    /// the sprite and all frame arrays leaves the frames unreferenced when the optional unload
    /// runs.
    /// </summary>
    void StopAll()
    {
        StopLoadRoutine();
        StopPreloadRoutines();
        StopCurrent();
        StopAllAudio();

        _stop1PlayedThisGame = false;
        // Reset here because stopping the preload coroutines skips their own cleanup at the end.
        _stop1Preloading = false;
        _finalPreloading = false;

        if (targetImage != null)
        {
            targetImage.sprite = null;
        }

        ClearAllFrameReferences();

        if (hideWhenNotBonus && targetImage != null)
        {
            targetImage.enabled = false;
        }

        if (unloadAssetsOnBonusEnd)
        {
            StartCoroutine(CoUnloadUnusedAssets());
        }
    }

    void StopCurrent()
    {
        if (_playRoutine != null)
        {
            StopCoroutine(_playRoutine);
            _playRoutine = null;
        }
    }

    void StopLoadRoutine()
    {
        if (_loadRoutine != null)
        {
            StopCoroutine(_loadRoutine);
            _loadRoutine = null;
        }
    }

    void StopPreloadRoutines()
    {
        if (_stop1PreloadRoutine != null)
        {
            StopCoroutine(_stop1PreloadRoutine);
            _stop1PreloadRoutine = null;
        }

        if (_finalPreloadRoutine != null)
        {
            StopCoroutine(_finalPreloadRoutine);
            _finalPreloadRoutine = null;
        }
    }

    void ClearAllFrameReferences()
    {
        loopFrames = null;
        stop1Frames = null;
        finalFrames = null;
    }

    /// <summary>
    /// Waits three frames, then yields on the UnloadUnusedAssets operation until it completes.
    /// </summary>
    IEnumerator CoUnloadUnusedAssets()
    {
        yield return null;
        yield return null;
        yield return null;

        yield return Resources.UnloadUnusedAssets();
    }

    /// <summary>
    /// Always selects scene 1.
    /// </summary>
    void DecideScene()
    {
        currentSceneIndex = 1;
    }

    /// <summary>
    /// Builds Bonus/Scene{n}/{key}/; e.g. scene 1 with CurrentBonusKey " b" gives Bonus/Scene1/B/.
    /// Without a GameManager the key is A.
    /// </summary>
    void SetupPath()
    {
        if (gameManager == null)
        {
            currentKey = "A";
            currentBasePath = $"Bonus/Scene{currentSceneIndex}/{currentKey}/";
            return;
        }

        currentKey = SafeKey(gameManager.CurrentBonusKey);
        currentBasePath = $"Bonus/Scene{currentSceneIndex}/{currentKey}/";
    }

    /// <summary>
    /// Normalises to trimmed upper case and accepts only A, B or C; null, empty or any other value
    /// becomes A, e.g. "c " becomes C and "D" becomes A.
    /// </summary>
    string SafeKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return "A";

        key = key.Trim().ToUpper();

        if (key == "A" || key == "B" || key == "C")
            return key;

        return "A";
    }
}
