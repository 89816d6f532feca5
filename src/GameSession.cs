/*
 * Holds the state of one play-through in a single object that survives scene loads: medals, day
 * and clock, prizes, unlock flags, and per-character intimacy and jealousy. AddGames turns games
 * played into clock minutes. When the day's minute or game limit is reached, it hands off to a
 * close-of-day novel and then a day advance. Every day change moves the pre-drawn tomorrow
 * settings into today, draws a new tomorrow from a seeded RNG and re-applies unlocks. Novels are
 * queued in pendingNovelId with a return scene before the novel scene loads. A deferred day
 * advance runs only when RunPostNovelActions is called, and saves are JSON strings in PlayerPrefs.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System;
using UnityEngine.UI;

/// <summary>
/// Only one instance is kept. Awake destroys any later copy, so values set on a scene's own copy
/// are dropped once a session already exists.
/// </summary>
public class GameSession : MonoBehaviour
{
    // =========================
    // ★ 所持メダル / ★地図解放日（ここに出します）

    // ========= ★ HUD（共通表示UI）=========
    [Header("HUD")]
    public GameObject hudPrefab;
    private static GameObject _hudInstance;
    // ======================================

    [Header("Currency")]
    [Tooltip("所持メダル（ゲーム開始地点は2000枚）")]
    public int medals = 2000;

    /// <summary>
    /// IsMap2Unlocked compares day against map2UnlockDay, so with the default 16 the second map
    /// opens on day 16 and stays open afterwards.
    /// </summary>
    [Header("Map Unlock")]
    [Tooltip("地図2が解放される日（例：16日）")]
    [Range(1, 31)] public int map2UnlockDay = 16;

    // ===== Singleton =====
    public static GameSession Instance { get; private set; }

    // ===== RNG / weights =====
    [Header("RNG")]
    public int seedBase = 12345;

    // ===== Day rotation =====
    [Header("Day Rotation")]
    [Tooltip("弱日ローテ: day % weakRotationMod (例: 3)")]
    public int weakRotationMod = 3;

    // ===== Inspector: shops =====
    [Header("Configs")]
    public ShopConfigSO[] shops;

    // ===== Inspector: open rules (fixed days) =====
    [Serializable]
    public class ShopOpenRule
    {
        /// <summary>
        /// GetOpenRule matches this with Equals; when two rules share a shopId, only the first in
        /// openRules is used.
        /// </summary>
        public ShopId shopId;

        /// <summary>
        /// Each listed day is compared to day by plain equality, so order and duplicates make no
        /// difference.
        /// </summary>
        [Tooltip("この店が開く日（例: 7,11,17...）")]
        public int[] openDays;

        /// <summary>
        /// Applies only when openDays is null or empty; set it false to keep such a shop closed on
        /// every day.
        /// </summary>
        [Tooltip("openDaysが空なら '毎日開く' とみなす")]
        public bool treatEmptyAsEveryday = true;
    }

    /// <summary>
    /// A shop with no rule in this array is treated as open every day.
    /// </summary>
    [Header("Open Rules (Fixed Days)")]
    public ShopOpenRule[] openRules;

    // ===== Settings per day =====
    private Dictionary<ShopId, int[]> todaySettings = new Dictionary<ShopId, int[]>();
    /// <summary>
    /// Both maps go from ShopId to that shop's machine settings (values 1..6). At each day change,
    /// the tomorrow map becomes the today map by reference and a new tomorrow map is filled.
    /// </summary>
    private Dictionary<ShopId, int[]> tomorrowSettings = new Dictionary<ShopId, int[]>();

    // ===== Progress =====
    [Header("Progress")]
    [Range(1, 31)] public int day = 1;

    [Header("Clear / Over")]
    public int prizeGoal = 10;
    /// <summary>
    /// Only IsGameClear compares this with prizeGoal; the ending choice looks at specialPrizes
    /// instead.
    /// </summary>
    public int prizes;

    // ★ 体験版（フラグで制御）
    [Header("Demo Version")]
    [Tooltip("trueの場合、1日が終了した時点で終了ノベルを再生してStartSceneへ戻る")]
    public bool isDemoVersion = true;
    /// <summary>
    /// PlayDemoEnding falls back to shopCloseNovelId when this is None, and skips the novel
    /// entirely if both are None.
    /// </summary>
    [Tooltip("体験版終了時に再生するノベル。Noneの場合はshopCloseNovelIdを使用")]
    public NovelId demoEndNovelId = NovelId.None;
    /// <summary>
    /// An empty value is replaced by StartScene in PlayDemoEnding.
    /// </summary>
    [Tooltip("体験版終了ノベル後に戻るシーン")]
    public string demoEndReturnSceneName = "StartScene";
    /// <summary>
    /// Latch set by the first PlayDemoEnding call, so repeated end-of-day triggers start the demo
    /// ending once; StartNewGame clears it.
    /// </summary>
    private bool isDemoEndingProcessing = false;

    /// <summary>
    /// Set by StartSlotFromShopButton to the slot scene just before the loading scene is loaded.
    /// </summary>
    public string nextSceneName;
    [Header("Loading")]
    public string loadingSceneName = "LoadingScene";

    /// <summary>
    /// GetEndingNovelId picks one of these three; a None pick makes JudgeEndOfGame go straight to
    /// endingReturnSceneName without a novel.
    /// </summary>
    [Header("Ending Novels")]
    public NovelId trueEndingNovelId;
    public NovelId normalEndingNovelId;
    public NovelId badEndingNovelId;
    [Tooltip("エンディング後に戻るシーン")]
    public string endingReturnSceneName = "StartScene";

    /// <summary>
    /// Used only by CheckGameOverByMedals once medals reach zero.
    /// </summary>
    [Header("Game Over")]
    [Tooltip("メダルが尽きた時に流すノベル")]
    public NovelId gameOverNovelId = NovelId.Main_Day7;
    [Tooltip("ゲームオーバー後に飛ぶシーン名")]
    public string gameOverSceneName = "StartScene";

    /// <summary>
    /// Latch so CheckGameOverByMedals acts once even if it is called every frame at zero medals;
    /// StartNewGame clears it.
    /// </summary>
    private bool isGameOverProcessing = false;

    // =========================
    // ★ 時計（10:00-22:00 を 0..720分で保持）
    // =========================
    [Header("Clock (10:00 - 22:00)")]
    public const int StartHour = 10;
    public const int EndHour = 22;
    /// <summary>
    /// The clock spans 10:00 to 22:00, so minuteOfDay 0 is opening and 720 is closing;
    /// GetClockText, AddGames and the game cap all rely on this span.
    /// </summary>
    public const int MinutesPerDay = 720; // 12h

    // 0=10:00, 720=22:00
    [Tooltip("10:00を0分として扱う (0..720)")]
    [Range(0, MinutesPerDay)]
    public int minuteOfDay = 0;

    /// <summary>
    /// baseTimeSpeed times itemTimeMultiplier gives CurrentTimeSpeed. That value scales both the
    /// minutes each game costs and the daily game cap.
    /// </summary>
    [Header("Time Speed")]
    [Tooltip("通常は2倍で進める（= 1日540Gで終わる）")]
    [Range(0.25f, 10f)]
    public float baseTimeSpeed = 2f;

    /// <summary>
    /// Written only through SetItemTimeMultiplier, which clamps it to 0.1..10, and through
    /// StartNewGame; every day change resets it to 1.
    /// </summary>
    [SerializeField]
    [Tooltip("アイテムなどの倍率（0.5にすると時間進行が半分）")]
    private float itemTimeMultiplier = 1f;

    /// <summary>
    /// When false, the cap stays at 1080 games at any speed. At speed 2 the clock then reaches
    /// 22:00 after 540 games, long before the cap matters.
    /// </summary>
    [Tooltip("true: timeSpeedに合わせてMaxGamesPerDayも変わる（通常2倍なら540G/日）")]
    public bool scaleMaxGamesPerDayWithTime = true;

    /// <summary>
    /// Read fresh on each use, so a multiplier change affects the next AddGames call and the next
    /// cap check at once.
    /// </summary>
    public float CurrentTimeSpeed => baseTimeSpeed * itemTimeMultiplier;

    // 時間進行のための端数（秒ではなく「秒相当」を保持しない方式にしても良いが
    // ここでは “1ゲーム=40秒” を分に落とすと 2/3分 なので端数管理する）
    private float secondRemainder = 0f;

    /// <summary>
    /// gamesToday counts games since the day began and is zeroed on every day change; it feeds the
    /// game cap in IsEndOfDay and AddGames.
    /// </summary>
    [Header("Time (by Games)")]
    public int gamesToday = 0;
    /// <summary>
    /// At speed 1 a game costs 40 seconds, and 1080 × 40 s is exactly 720 minutes, so the clock and
    /// the game cap end the day together.
    /// </summary>
    public const int MaxGamesPerDay = 1080; // ★ timeSpeed=1 のときの基準（2倍なら540G）

    // ========= Special Prizes =========
    [Header("Prize Hub Progress")]
    public int specialPrizes = 0;

    // ★攻略本 Lv0..Lv5（ゲーム開始地点は0）
    [Range(0, 5)]
    public int guideLevel = 0;

    /// <summary>
    /// AddSpecialPrize clamps specialPrizes to this value. HasAllSpecialPrizes needs it reached for
    /// the true or normal ending.
    /// </summary>
    public const int MaxSpecialPrizes = 10;

    /// <summary>
    /// Reset to false on every day change, and saved and loaded with the rest of the day state.
    /// </summary>
    [Header("Prize Hub Daily Limits")]
    public bool timeItemBoughtToday = false;

    /// <summary>
    /// ApplyIntimacyUnlocks only ever sets these flags to true; they return to false only in
    /// StartNewGame or by loading a save.
    /// </summary>
    [Header("Scene Unlock Flags")]
    public bool unlockA = false;
    public bool unlockB = false;
    public bool unlockC = false;

    public bool unlockA2 = false;
    public bool unlockB2 = false;
    public bool unlockC2 = false;

    /// <summary>
    /// Set by TryUnlockAutoPlay once its cost is paid; later calls then succeed without charging.
    /// </summary>
    [Header("System Unlock Flags")]
    public bool autoPlayUnlocked = false;

    // =========================
    // ★ ノベル積み上げ
    // =========================

    [Header("Auto Novel IDs")]
    public NovelId startNovelId = NovelId.Main_Start;   // Mainの始まり（2000枚到達で流す）
    /// <summary>
    /// A None value makes day 15 advance like any other day in both AdvanceDay and SleepToNextDay.
    /// </summary>
    public NovelId day15EndNovelId = NovelId.Main_Day15End;   // 15日目終了ノベルを差し込み

    /// <summary>
    /// PlayGuideBookPurchaseNovel indexes this with the new level minus one, clamped to 0..4. It
    /// plays nothing if the array has fewer than five entries.
    /// </summary>
    [Header("Novel Triggers")]
    [Tooltip("攻略本Lv1..Lv5 購入時ノベル（index0=Lv1, index4=Lv5）")]
    public NovelId[] guideBookPurchaseNovelIds = new NovelId[5];

    /// <summary>
    /// Shown at most once per game through TryPlayDay1FirstMapNovel, which is guarded by
    /// hasShownDay1FirstMapNovel rather than by the seen list.
    /// </summary>
    [Tooltip("1日目のマップに初めて出た時ノベル")]
    public NovelId day1FirstMapNovelId = NovelId.Main_Day1FirstMap;

    /// <summary>
    /// Played by ForceEndOfDay through PlayShopCloseNovel_ThenAdvanceDay, and by PlayDemoEnding as
    /// the fallback demo novel.
    /// </summary>
    [Tooltip("閉店(強制終了)時ノベル")]
    public NovelId shopCloseNovelId = NovelId.Main_Day7;

    /// <summary>
    /// Every novel path loads this scene. An empty name makes PlayNovel return without doing
    /// anything, and the other paths either skip the novel or load their return scene directly.
    /// </summary>
    [Header("Novel Scenes")]
    public string novelSceneName = "NovelScene";

    /// <summary>
    /// Saved and loaded with the game, so the day-1 map novel does not repeat after a reload.
    /// </summary>
    [Header("Novel Flags")]
    public bool hasShownDay1FirstMapNovel = false;
    /// <summary>
    /// Set by PlayShopCloseNovel_ThenAdvanceDay and consumed by RunPostNovelActions, which then
    /// advances the day. PlayDemoEnding and StartNewGame clear it so that no advance follows.
    /// </summary>
    public bool pendingAdvanceDayAfterNovel = false;

    // ★ PlayGameOverNovel の完了後にシーンを破棄するフラグ
    public bool destroyOnNextSceneAfterNovel = false;

    /// <summary>
    /// Stored in SaveData as lists of int. When filled through MarkSeen and UnlockGallery, each
    /// list holds an ID at most once because both check Contains first.
    /// </summary>
    [Header("Novel Save")]
    public List<NovelId> seenNovelEvents = new List<NovelId>();
    public List<NovelId> unlockedGallery = new List<NovelId>();

    /// <summary>
    /// RequestPlayNovel writes these two fields. Nothing in this class plays the novel itself; the
    /// callers only load the novel scene afterwards.
    /// </summary>
    [Header("Novel Runtime")]
    public NovelId pendingNovelId = NovelId.None;
    public string pendingNovelReturnScene = "ReturnHub";

    /// <summary>
    /// PlayPurchaseSE plays only when both this source and purchaseSE are assigned; unlike
    /// uiSeSource, Awake does not create it.
    /// </summary>
    [Header("Purchase SE (optional)")]
    public AudioSource purchaseSeSource; // GameSessionに付けたAudioSource（Pitch固定）
    public AudioClip purchaseSE;

    /// <summary>
    /// A null list counts as nothing seen.
    /// </summary>
    public bool HasSeen(NovelId id)
    {
        return seenNovelEvents != null && seenNovelEvents.Contains(id);
    }

    /// <summary>
    /// IDs equal to None are ignored and each ID is added once, so calling this again for the same
    /// ID changes nothing.
    /// </summary>
    public void MarkSeen(NovelId id)
    {
        if (id == NovelId.None) return;

        if (seenNovelEvents == null){seenNovelEvents = new List<NovelId>();}

        if (!seenNovelEvents.Contains(id))seenNovelEvents.Add(id);
    }

    public bool IsGalleryUnlocked(NovelId id)
    {
        return unlockedGallery != null && unlockedGallery.Contains(id);
    }

    /// <summary>
    /// Same rules as MarkSeen: None is ignored, duplicates are skipped, and the list is created if
    /// it is null.
    /// </summary>
    public void UnlockGallery(NovelId id)
    {
        if (id == NovelId.None) return;

        if (unlockedGallery == null) unlockedGallery = new List<NovelId>();
        if (!unlockedGallery.Contains(id)) unlockedGallery.Add(id);
    }

    /// <summary>
    /// ★攻略本Lv(0..5) から回想アンロックを再計算
    /// </summary>
    public void ApplyGuideUnlocks()
    {
        // ★回想100pt条件を「ここ1か所」で統一
        if (guideLevel >= 1) UnlockGallery(NovelId.Gallery_1);
        // The checks are cumulative, so guideLevel 3 unlocks Gallery_1 to Gallery_3. Lowering
        // guideLevel never removes an entry, and repeated calls add no duplicates.
        if (guideLevel >= 2) UnlockGallery(NovelId.Gallery_2);
        if (guideLevel >= 3) UnlockGallery(NovelId.Gallery_3);
        if (guideLevel >= 4) UnlockGallery(NovelId.Gallery_4);
        if (guideLevel >= 5) UnlockGallery(NovelId.Gallery_5);
    }

    // ===== Novel control =====
    public void RequestPlayNovel(NovelId id, string returnScene)
    {
        // Only records the request; the caller still loads the novel scene. A null or empty return
        // scene becomes ReturnHub.
        pendingNovelId = id;
        pendingNovelReturnScene = string.IsNullOrEmpty(returnScene) ? "ReturnHub" : returnScene;
    }
    public void PlayPurchaseSE()
    {
        // Unity's object-to-bool check is false for both null and destroyed components or clips.
        if (purchaseSeSource && purchaseSE)
            purchaseSeSource.PlayOneShot(purchaseSE);
    }
    public void PlayClick()
    {
        // Awake fills uiSeSource when it is left unassigned, so this stays silent mainly when
        // clickSe is missing.
        if (uiSeSource != null && clickSe != null)
            uiSeSource.PlayOneShot(clickSe);
    }
    // =========================
    // ★ Intimacy
    // =========================

    public enum CharacterKey { A, B, C }

    /// <summary>
    /// AddIntimacyPoint, RefreshIntimacyUI and the hit-rate getters without a key argument all act
    /// on selectedKey; SetSelectedKey also redraws the HUD.
    /// </summary>
    [Header("Intimacy")]
    public CharacterKey selectedKey = CharacterKey.A; // ★選択キー（3択/攻略本対象）

    /// <summary>
    /// Per-character progress: pt buys meter segments, twelve full segments raise the level, and
    /// level 3 is final with the meter shown full.
    /// </summary>
    [Serializable]
    public class IntimacyState
    {
        [Range(0, 12)] public int meter = 0; // メーター(0～12)
        /// <summary>
        /// Points not yet spent on a segment. They carry over between calls but are zeroed on each
        /// level-up and at level 3.
        /// </summary>
        public int pt = 0;                   // ★今メーターに入ってるpt（足りない分は持ち越し）
        [Range(1, 3)] public int level = 1;  // 親密度レベル(1～3)
    }

    public IntimacyState intimacyA = new IntimacyState();
    public IntimacyState intimacyB = new IntimacyState();
    public IntimacyState intimacyC = new IntimacyState();

    /// <summary>
    /// A segment costs 150 pt at level 1 and 300 pt at level 2, so a full meter costs 12 × 150 =
    /// 1800 and 12 × 300 = 3600 pt.
    /// </summary>
    private const int MeterMax = 12;
    private const int PtPerMeter_Lv1 = 150;
    private const int PtPerMeter_Lv2 = 300;

    /// <summary>
    /// If uiSeSource is left empty, Awake takes an AudioSource already on this object or adds one.
    /// </summary>
    [Header("UI Click SE")]
    public AudioSource uiSeSource;      // GameSessionに付けた AudioSource
    public AudioClip clickSe;
    /// <summary>
    /// Only the first instance gets past the singleton check; later copies destroy themselves and
    /// return before touching any state.
    /// </summary>
    private void Awake()
    {
        // ========= Singleton =========
        if (Instance != null && Instance != this)
        {
            // Destroy takes effect at the end of the frame, so the return is what keeps this copy
            // from replacing Instance or redrawing settings.
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // Keeping the object across loads lets day, medals and the pending novel survive the trip
        // through the novel, loading and slot scenes.
        DontDestroyOnLoad(gameObject);

        //Click SE
        if (uiSeSource == null)
        {
            // ① 普通に GetComponent でだめなら AddComponent で確実に付ける
            uiSeSource = GetComponent<AudioSource>();
            // An existing AudioSource on the GameObject is reused before one is added. The
            // playOnAwake and loop settings are applied only in this branch, not to a source
            // assigned in the inspector.
            if (uiSeSource == null)
            {
                uiSeSource = gameObject.AddComponent<AudioSource>();
            }

            uiSeSource.playOnAwake = false;
            uiSeSource.loop = false;
        }

        // 初回所持メダル（未設定なら）
        if (medals <= 0) medals = 2000;

        // 攻略本解放（起動時にも整合）
        ApplyGuideUnlocks();

        // 条件設定生成
        if (todaySettings.Count == 0)
        {
            // The Count guard keeps already drawn settings from being redrawn. Tomorrow is capped
            // at day 31, so on day 31 both maps hold day-31 settings.
            GenerateAllForDay(day, todaySettings);
            GenerateAllForDay(Mathf.Min(31, day + 1), tomorrowSettings);
        }

        // Re-derives unlock flags from the inspector intimacy levels and draws the HUD for the
        // selected key.
        ApplyIntimacyUnlocks();
        RefreshIntimacyUI();
        ApplyKeyUnlocksByLevel();
    }
    private void TryAutoStartNovel()
    {
        if (startNovelId == NovelId.None) return;
        if (HasSeen(startNovelId)) return;

        MarkSeen(startNovelId);
        RequestPlayNovel(startNovelId, SceneManager.GetActiveScene().name);

        if (!string.IsNullOrEmpty(novelSceneName))
            SceneManager.LoadScene(novelSceneName);
    }

    // =========================
    // ★所持メダル操作
    // =========================
    public void AddMedals(int delta)
    {
        // Negative deltas can spend medals but never push the balance below zero; for example, 50
        // plus −80 leaves 0. Reaching zero does not end the game until CheckGameOverByMedals is
        // called.
        medals = Mathf.Max(0, medals + delta);
    }

    public bool TrySpendMedals(int cost)
    {
        // A negative cost is treated as 0, so such a call always succeeds and leaves medals
        // unchanged.
        cost = Mathf.Max(0, cost);
        // Fails without side effects when the balance is short; spending the exact balance is
        // allowed and leaves 0.
        if (medals < cost) return false;

        medals -= cost;
        return true;
    }

    // =========================
    // clock
    // =========================
    public string GetClockText()
    {
        // Clamped to 0..720, so out-of-range values show 10:00 or 22:00. Example: minuteOfDay 135
        // gives 600 + 135 = 735 minutes, shown as 12:15.
        int m = Mathf.Clamp(minuteOfDay, 0, MinutesPerDay);
        int total = StartHour * 60 + m;

        int hh = total / 60;
        int mm = total % 60;
        return $"{hh:00}:{mm:00}";
    }

    public float GetDayProgress01()
    {
        // Example: 360 of 720 minutes gives 0.5; values past 720 stay at 1.
        return Mathf.Clamp01(minuteOfDay / (float)MinutesPerDay);
    }

    /// <summary>
    /// 現在の timeSpeed を反映した「1日のプレイ上限G」を返す
    /// </summary>
    public int GetEffectiveMaxGamesPerDay()
    {
        // The cap shrinks as speed grows: 1080 / 2 = 540 games at speed 2. The time-half item at
        // base speed 2 gives speed 1 and a cap of 1080.
        if (!scaleMaxGamesPerDayWithTime)
            return MaxGamesPerDay;

        // tSpeed=1 を基準 1080 とし: 1080 / tSpeed
        float speed = Mathf.Max(0.01f, CurrentTimeSpeed);
        // Speed is floored at 0.01 so the division never uses zero, and the result is at least 1
        // game.
        int v = Mathf.RoundToInt(MaxGamesPerDay / speed);
        return Mathf.Max(1, v);
    }

    public bool IsEndOfDay()
    {
        // Either limit ends the day. This method only reports it; AddGames is what triggers
        // ForceEndOfDay.
        return minuteOfDay >= MinutesPerDay || gamesToday >= GetEffectiveMaxGamesPerDay();
    }

    public void AddSpecialPrize(int amount)
    {
        amount = Mathf.Max(0, amount);
        // Negative amounts count as 0, and the total stops at MaxSpecialPrizes, so any excess is
        // dropped.
        specialPrizes = Mathf.Clamp(specialPrizes + amount, 0, MaxSpecialPrizes);
    }

    /// <summary>
    /// ★アイテム：時間進行を半分にする
    /// 例）timeSpeed=2 → 実効1（進行が半分）
    ///     上限は effective= 1080/1 = 1080G（timeSpeedによる縮小を相殺）
    /// </summary>
    public void UseItem_TimeHalf()
    {
        // Sets the multiplier to 0.5 rather than halving it again, so using the item twice still
        // leaves 0.5.
        SetItemTimeMultiplier(0.5f);
    }

    /// <summary>
    /// アイテム効果を切る
    /// </summary>
    public void ClearItem_TimeModifier()
    {
        SetItemTimeMultiplier(1f);
    }

    /// <summary>
    /// 時間倍率を直接セット（必要なら複数アイテム化も可能）
    /// </summary>
    public void SetItemTimeMultiplier(float multiplier)
    {
        // Clamp example: 0.05 becomes 0.1 and 20 becomes 10. Each day change resets the value
        // through ClearItem_TimeModifier.
        itemTimeMultiplier = Mathf.Clamp(multiplier, 0.1f, 10f);
    }

    // =========================
    // Ending / GameOver triggers
    // =========================
    public bool AreAllGirlsLevel3()
    {
        // GetEndingNovelId needs this together with all special prizes for the true ending.
        return intimacyA.level >= 3 && intimacyB.level >= 3 && intimacyC.level >= 3;
    }

    public bool HasAllSpecialPrizes()
    {
        return specialPrizes >= MaxSpecialPrizes;
    }

    // ========= Return =========
    [Header("Return")]
    [Tooltip("スロットに入る直前の店シーン名")]
    public string lastShopSceneName;

    /// <summary>
    /// currentShop is set by SelectShop, and currentButtonIndex and currentSetting by
    /// StartSlotFromShopButton.
    /// </summary>
    [Header("Runtime (Selected)")]
    public ShopId currentShop;
    public int currentButtonIndex;
    public int currentSetting;

    // ===== Public API =====
    public int GetShopIndex(ShopId shop)
    {
        // Clamps any ShopId value into 0..6, so every value past 6 shares index 6.
        return Mathf.Clamp((int)shop, 0, 6);
    }

    public NovelId GetCustomerNovelId(ShopId shop, CustomerType type)
    {
        int shopIndex = GetShopIndex(shop);
        // The NovelId value is 12 + type × 7 + shop index. For customer type 1 at shop index 2
        // that is 12 + 7 + 2 = 21, cast to NovelId.
        int baseAddress = 12 + (int)type * 7;
        return (NovelId)(baseAddress + shopIndex);
    }

    /// <summary>
    /// The novel plays whether or not it was seen before; the seen mark is only recorded.
    /// </summary>
    public void PlayCustomerNovelOnTalk(ShopId shop, CustomerType customer, string returnSceneName = "")
    {
        NovelId novelId = GetCustomerNovelId(shop, customer);

        if (!HasSeen(novelId))
        {
            MarkSeen(novelId);
        }

        // Without an explicit return scene, the novel returns to the scene that was active when
        // the talk started.
        string finalReturn = string.IsNullOrEmpty(returnSceneName)
            ? SceneManager.GetActiveScene().name
            : returnSceneName;

        RequestPlayNovel(novelId, finalReturn);

        // With an empty novelSceneName the request stays queued, but no scene is loaded.
        if (!string.IsNullOrEmpty(novelSceneName))
        {
            SceneManager.LoadScene(novelSceneName);
        }
    }

    public bool IsMap2Unlocked()
    {
        return day >= map2UnlockDay;
    }

    public int GetWeakRotationIndex()
    {
        if (weakRotationMod <= 0) return 0;
        // Example with weakRotationMod 3: day 16 gives 1 and day 18 gives 0. A mod of 0 or less
        // always gives 0.
        return day % weakRotationMod;
    }

    public bool IsShopOpenToday(ShopId shop)
    {
        var rule = GetOpenRule(shop);
        // No matching rule means the shop is open every day.
        if (rule == null) return true;

        if (rule.openDays == null || rule.openDays.Length == 0)
            return rule.treatEmptyAsEveryday;

        // Example: openDays {7, 11, 17} opens the shop on day 11 and keeps it closed on day 12.
        for (int i = 0; i < rule.openDays.Length; i++)
        {
            if (rule.openDays[i] == day) return true;
        }
        return false;
    }

    public bool CanEnterShopToday(ShopId shop)
    {
        return IsShopOpenToday(shop);
    }
    /// <summary>
    /// Ends a demo run: it marks the demo novel seen, flags the session for discarding after the
    /// novel, and loads the novel with the configured return scene.
    /// </summary>
    private void PlayDemoEnding()
    {
        if (isDemoEndingProcessing) return;
        isDemoEndingProcessing = true;

        // Cleared so that returning from the demo novel does not also advance the day.
        pendingAdvanceDayAfterNovel = false;

        NovelId endingId =demoEndNovelId != NovelId.None ? demoEndNovelId : shopCloseNovelId;
        string returnScene = string.IsNullOrEmpty(demoEndReturnSceneName)? "StartScene" : demoEndReturnSceneName;

        // Without a novel, the object is destroyed at the end of the frame and the return scene is
        // loaded, so that scene starts without this session.
        if (endingId == NovelId.None || string.IsNullOrEmpty(novelSceneName))
        {
            // ノベルが無い場合は直接StartSceneへ
            Destroy(gameObject);
            SceneManager.LoadScene(returnScene);
            return;
        }

        if (!HasSeen(endingId))MarkSeen(endingId);

        // Besides this method, only CheckGameOverByMedals sets destroyOnNextSceneAfterNovel;
        // StartNewGame clears it.
        destroyOnNextSceneAfterNovel = true;
        RequestPlayNovel(endingId, returnScene);
        SceneManager.LoadScene(novelSceneName);
    }

    /// <summary>
    /// day を進める（年末到達時は true を返す）
    /// </summary>
    public bool AdvanceDay()
    {
        // Returns true when control passes to a demo, novel or ending path, and false after an
        // ordinary advance. The demo check comes first, so a demo never advances the day here.
        if (isDemoVersion)
        {
            PlayDemoEnding();
            return true;
        }

        Debug.Log($"[AdvanceDay] start day={day}, id={day15EndNovelId}, seen={HasSeen(day15EndNovelId)}");

        // ★15日目終了で保険（IDが入ってたら絶対流す）
        // ===== 16日以上（15日終了後）: 強制で15日終了ノベル =====
        if (day == 16 && day15EndNovelId != NovelId.None && !HasSeen(day15EndNovelId))
        {
            // This branch plays the day-15 novel while day stays at 16. It resets no daily state
            // and sets no pending advance.
            Debug.Log("[AdvanceDay] force play day15 end novel at day 16");

            MarkSeen(day15EndNovelId);
            RequestPlayNovel(day15EndNovelId, "ReturnHub");

            Debug.Log($"[AdvanceDay] pendingNovelId={pendingNovelId}, return={pendingNovelReturnScene}");

            if (!string.IsNullOrEmpty(novelSceneName))
            {
                Debug.Log("[AdvanceDay] load novel scene: " + novelSceneName);
                SceneManager.LoadScene(novelSceneName);
                return true;
            }
            else
            {
                Debug.LogWarning("[AdvanceDay] novelSceneName is empty");
                return true;
            }
        }


        // ===== 15→16: “金曜” だけ保険救済 =====
        if (day == 15)
        {
            // With an ID set, leaving day 15 always advances to 16 here before the novel plays,
            // with no HasSeen check on this path; the novel then returns to ReturnHub.
            if (day15EndNovelId != NovelId.None)
            {
                Debug.Log("[AdvanceDay] force play day15 end novel");

                // ★ここでも日付を進める（15→16を確実に作る）
                day = Mathf.Clamp(day + 1, 1, 31);

                // 新日の初期化（AdvanceDay本体と同等）
                gamesToday = 0;
                minuteOfDay = 0;
                secondRemainder = 0f;

                timeItemBoughtToday = false;

                ClearItem_TimeModifier();
                ApplyGuideUnlocks();

                // Same rotation as the ordinary path below: the pre-drawn tomorrow becomes today,
                // and day + 1 is drawn, capped at 31.
                todaySettings = tomorrowSettings;
                tomorrowSettings = new Dictionary<ShopId, int[]>();
                GenerateAllForDay(Mathf.Min(31, day + 1), tomorrowSettings);

                // ★ノベル再生
                MarkSeen(day15EndNovelId);
                RequestPlayNovel(day15EndNovelId, "ReturnHub");

                Debug.Log($"[AdvanceDay] pendingNovelId={pendingNovelId}, return={pendingNovelReturnScene}");

                if (!string.IsNullOrEmpty(novelSceneName))
                {
                    Debug.Log("[AdvanceDay] load novel scene: " + novelSceneName);
                    SceneManager.LoadScene(novelSceneName);
                    return true;
                }
                else
                {
                    Debug.LogWarning("[AdvanceDay] novelSceneName is empty");
                    return true;
                }
            }
            else
            {
                // With no ID, execution falls through to the ordinary advance from 15 to 16.
                Debug.LogWarning("[AdvanceDay] day15EndNovelId is None");
            }
        }


        // ★最終日到達後はエンディング
        if (day >= 31)
        {
            // Day 31 is the last day: ending it leads to the ending instead of an increment, so
            // day never passes 31.
            JudgeEndOfGame();
            return true;
        }

        // 日を進める
        day = Mathf.Clamp(day + 1, 1, 31);

        // 1日の状態リセット
        gamesToday = 0;
        // The daily counters restart, so the clock shows 10:00 and the game cap counts from zero.
        minuteOfDay = 0;
        secondRemainder = 0f;

        timeItemBoughtToday = false;

        // ★アイテム効果は翌日に持ち越さない（安全）
        ClearItem_TimeModifier();

        // 攻略本解放反映
        ApplyGuideUnlocks();

        // todaySettings takes the dictionary object that tomorrowSettings held, and tomorrow gets
        // a new one instead of being cleared, so the two never share an instance.
        todaySettings = tomorrowSettings;
        tomorrowSettings = new Dictionary<ShopId, int[]>();
        GenerateAllForDay(Mathf.Min(31, day + 1), tomorrowSettings);

        minuteOfDay = 0;
        secondRemainder = 0f;

        // false leaves the choice of the next scene to the caller.
        return false;
    }

    private void TryAutoDay15EndNovel()
    {
        if (day15EndNovelId == NovelId.None) return;
        if (HasSeen(day15EndNovelId)) return;

        // ★15日終了 → 16日へ
        day = Mathf.Clamp(day + 1, 1, 31);

        // 新日の初期化（AdvanceDay本体と同等）
        gamesToday = 0;
        minuteOfDay = 0;
        secondRemainder = 0f;

        timeItemBoughtToday = false;

        ClearItem_TimeModifier();

        todaySettings = tomorrowSettings;
        tomorrowSettings = new Dictionary<ShopId, int[]>();
        GenerateAllForDay(Mathf.Min(31, day + 1), tomorrowSettings);
        ApplyGuideUnlocks();
        // ★ノベル再生
        MarkSeen(day15EndNovelId);
        RequestPlayNovel(day15EndNovelId, "ReturnHub");

        if (!string.IsNullOrEmpty(novelSceneName))
            SceneManager.LoadScene(novelSceneName);
    }

    public bool IsGameClear()
    {
        return prizes >= prizeGoal;
    }

    /// <summary>年末(31日終了)でエンディング判定</summary>
    public void JudgeEndOfGame()
    {
        // ★ まずここで「何を出すか」を確定する
        NovelId endId = GetEndingNovelId();

        Debug.Log($"[End] Novel = {endId}");

        // None（入れ忘れ系）の保険
        if (endId == NovelId.None)
        {
            // A None ending skips the novel and goes straight to endingReturnSceneName.
            Debug.LogWarning("[End] NovelId is None → 強制でStartSceneへ");
            SceneManager.LoadScene(endingReturnSceneName);   // StartSceneを直接指定
            return;
        }

        // ★ ノベル再生（結果に応じたエンディング）
        if (!HasSeen(endId))
            MarkSeen(endId);

        // The novel returns to endingReturnSceneName. Unlike the demo and game-over paths, the
        // session is not flagged for discarding here.
        RequestPlayNovel(endId, endingReturnSceneName);

        if (!string.IsNullOrEmpty(novelSceneName))
        {
            SceneManager.LoadScene(novelSceneName);
            return;
        }

        // ★ もしノベルシーン名が空でも落とさない
        Debug.LogWarning("[End] novelSceneName空 → StartSceneへ");
        SceneManager.LoadScene(endingReturnSceneName);
    }

    // ========= Time helpers (Games-based clock) =========
    public void AddGames(int add)
    {
        // Counts of zero or less do nothing, so time never runs backwards.
        add = Mathf.Max(0, add);
        if (add == 0) return;

        gamesToday += add;

        // ★ 基準は「timeSpeed=1で 1ゲーム=40秒相当」（720分で1080G）
        //    timeSpeed/アイテムで1ゲームあたりの経過時間を倍率補正する
        float speed = Mathf.Max(0.01f, CurrentTimeSpeed);

        // 端数を残量で持つため、まず秒単位で積んで分へ落とす
        float secondsPerGame = 40f * speed; // ★1ゲーム40秒の基準に速度倍率を掛ける
        // Whole minutes are taken from the accumulated seconds and the rest is carried. At speed 2
        // a game costs 80 s: the first game gives 80 → 1 min with 20 s left, the second 100 → 1
        // min with 40 s left, and the third 120 → 2 min with 0 left.
        float totalSeconds = add * secondsPerGame + secondRemainder;

        int addMinutes = (int)(totalSeconds / 60f);
        secondRemainder = totalSeconds - (addMinutes * 60f);

        // minuteOfDay can briefly pass 720 here before ForceEndOfDay pins it back to 720.
        minuteOfDay += addMinutes;

        // With scaleMaxGamesPerDayWithTime off and speed 2, the clock reaches 720 minutes at game
        // 540, long before the 1080-game cap.
        if (minuteOfDay >= MinutesPerDay || gamesToday >= GetEffectiveMaxGamesPerDay())
        {
            // ForceEndOfDay may load a novel or the start scene, so the current scene can be
            // replaced right after this call.
            ForceEndOfDay();
        }
    }

    public void ForceEndOfDay()
    {
        // Pins the clock to 22:00 so that IsEndOfDay is true and CanGoToMap is false until the day
        // changes.
        minuteOfDay = MinutesPerDay;
        secondRemainder = 0f;
        // ★ 体験版では、1日終了時点で終了ノベル→STARTへ戻す
        if (isDemoVersion)
        {
            // In a demo, the run ends here instead of going through the shop-close novel.
            PlayDemoEnding();
            return;
        }
        // ★ 閉店ノベル再生→寝て次の日へ（ノベル再生後の遷移はPostNovelActionで処理）
        PlayShopCloseNovel_ThenAdvanceDay("ReturnHub");
    }

    public void SelectShop(ShopId shop)
    {
        currentShop = shop;
    }

    public bool IsTodayStrong(ShopId shop)
    {
        // A shop with no config counts as a normal, non-strong day.
        var cfg = GetShopCfg(shop);
        if (cfg == null) return false;
        return cfg.IsStrongDay(day);
    }

    public int[] GetTodaySettingsForShop(ShopId shop)
    {
        // Today's settings are cached. A shop missing from the map is drawn on demand with the
        // same seed rule, so it matches what GenerateAllForDay would produce.
        if (todaySettings.TryGetValue(shop, out var arr)) return arr;

        var cfg = GetShopCfg(shop);
        // A shop with no config yields an empty array, which StartSlotFromShopButton reports as an
        // error.
        if (cfg == null) return Array.Empty<int>();

        int[] generated = GenerateShopSettings(cfg, day, seedBase);
        todaySettings[shop] = generated;
        return generated;
    }

    // todaySettingsから buttonIndex で設定番号を取ってスロットへ
    public void StartSlotFromShopButton(int buttonIndex, string slotSceneName)
    {
        // The shop scene is recorded before any validation, so it is updated even when the call
        // fails.
        lastShopSceneName = SceneManager.GetActiveScene().name;
        currentButtonIndex = buttonIndex;

        var arr = GetTodaySettingsForShop(currentShop);
        if (arr == null || arr.Length == 0)
        {
            Debug.LogError($"No settings for shop={currentShop} day={day}");
            return;
        }
        // buttonIndex must lie in 0..count − 1, where count is 2 on a strong day and 5 otherwise.
        if (buttonIndex < 0 || buttonIndex >= arr.Length)
        {
            Debug.LogError($"Invalid buttonIndex={buttonIndex} for shop={currentShop} len={arr.Length}");
            return;
        }

        // currentSetting is the 1..6 value drawn for that machine today.
        currentSetting = arr[buttonIndex];

        if (string.IsNullOrEmpty(slotSceneName))
        {
            Debug.LogError("slotSceneName is empty");
            return;
        }

        // The slot scene name is stored, and the loading scene is loaded in its place.
        nextSceneName = slotSceneName;
        SceneManager.LoadScene(loadingSceneName);
    }


    private ShopConfigSO GetShopCfg(ShopId id)
    {
        // Linear search in which the first non-null config with a matching shopId wins.
        foreach (var c in shops)
        {
            if (c == null) continue;
            if (c.shopId == id) return c;
        }
        return null;
    }

    private ShopOpenRule GetOpenRule(ShopId id)
    {
        if (openRules == null) return null;
        for (int i = 0; i < openRules.Length; i++)
        {
            var r = openRules[i];
            if (r == null) continue;
            if (r.shopId.Equals(id)) return r;
        }
        return null;
    }

    private void GenerateAllForDay(int targetDay, Dictionary<ShopId, int[]> dest)
    {
        // Null entries in shops are skipped, and a repeated shopId overwrites the earlier entry.
        foreach (var cfg in shops)
        {
            if (cfg == null) continue;
            dest[cfg.shopId] = GenerateShopSettings(cfg, targetDay, seedBase);
        }
    }

    /// <summary>
    /// 強日=2つ / 弱日=5つ、重みはshopConfigの日別設定
    /// </summary>
    private int[] GenerateShopSettings(ShopConfigSO cfg, int targetDay, int seedBaseLocal)
    {
        // Strong days get 2 machines and other days 5.
        int count = cfg.IsStrongDay(targetDay) ? 2 : 5;

        // The seed depends only on seedBase, day and shop, and since 31 × 1000 < 100000 no two
        // day/shop pairs share a seed. Example: 12345 + 3 × 1000 + 2 × 100000 = 215345 for shop 2
        // on day 3.
        var rng = new System.Random(seedBaseLocal + (targetDay * 1000) + ((int)cfg.shopId * 100000));
        int[] weights = cfg.GetWeightsForDay(targetDay);

        int[] outSettings = new int[count];
        for (int i = 0; i < count; i++)
        {
            outSettings[i] = WeightedPickSetting1to6(weights, rng);
        }
        return outSettings;
    }

    private int WeightedPickSetting1to6(int[] weights, System.Random rng)
    {
        // Anything other than exactly six weights gives setting 1.
        if (weights == null || weights.Length != 6) return 1;

        int total = 0;
        // Negative weights count as 0, and if every weight is 0 the result is 1.
        for (int i = 0; i < 6; i++) total += Mathf.Max(0, weights[i]);
        if (total <= 0) return 1;

        // Example: weights {10, 20, 30, 20, 10, 10} total 100. r = 35 passes the cumulative sums
        // 10 and 30 and stops at 60, giving setting 3.
        int r = rng.Next(0, total);
        int acc = 0;
        for (int i = 0; i < 6; i++)
        {
            acc += Mathf.Max(0, weights[i]);
            if (r < acc) return i + 1; // 1..6
        }
        return 1;
    }

    // ========== SAVE / LOAD ==========
    private string GetSaveKey(int slot)
    {
        // Slots outside 1..3 are clamped, so slot 0 reads and writes slot 1 and slot 7 uses slot
        // 3.
        slot = Mathf.Clamp(slot, 1, 3);
        return $"SAVE_DATA_{slot}";
    }

    public bool HasSaveData(int slot)
    {
        return PlayerPrefs.HasKey(GetSaveKey(slot));
    }

    /// <summary>
    /// Writes one JSON string per slot and replaces whatever that slot held before.
    /// </summary>
    public void SaveGame(int slot)
    {
        SaveData data = new SaveData();

        data.day = day;

        data.medals = medals;
        data.prizes = prizes;
        data.specialPrizes = specialPrizes;
        data.guideLevel = guideLevel;

        data.minuteOfDay = minuteOfDay;
        data.gamesToday = gamesToday;
        data.timeItemBoughtToday = timeItemBoughtToday;

        data.unlockA = unlockA;
        data.unlockB = unlockB;
        data.unlockC = unlockC;
        data.unlockA2 = unlockA2;
        data.unlockB2 = unlockB2;
        data.unlockC2 = unlockC2;

        data.autoPlayUnlocked = autoPlayUnlocked;

        // List<NovelId> → List<int> に変換して保存
        data.seenNovelEvents = new List<int>();
        // Enum IDs are stored as ints, and a null list is saved as an empty one.
        if (seenNovelEvents != null)
        {
            foreach (var id in seenNovelEvents)
                data.seenNovelEvents.Add((int)id);
        }
        data.unlockedGallery = new List<int>();
        if (unlockedGallery != null)
        {
            foreach (var id in unlockedGallery)
                data.unlockedGallery.Add((int)id);
        }

        // CharacterKey → int
        data.selectedKey = (int)selectedKey;

        data.intimacyA_level = intimacyA.level;
        data.intimacyA_meter = intimacyA.meter;
        data.intimacyA_pt = intimacyA.pt;

        data.intimacyB_level = intimacyB.level;
        data.intimacyB_meter = intimacyB.meter;
        data.intimacyB_pt = intimacyB.pt;

        data.intimacyC_level = intimacyC.level;
        data.intimacyC_meter = intimacyC.meter;
        data.intimacyC_pt = intimacyC.pt;

        // Jealous
        data.jealousPtA = jealousPtA;
        data.jealousPtB = jealousPtB;
        data.jealousPtC = jealousPtC;

        data.hasShownDay1FirstMapNovel = hasShownDay1FirstMapNovel;

        data.bonusScene5UnlockedA = bonusScene5UnlockedA;
        data.bonusScene5UnlockedB = bonusScene5UnlockedB;
        data.bonusScene5UnlockedC = bonusScene5UnlockedC;

        // A null scene name becomes an empty string, so the field is always written.
        data.lastShopSceneName = lastShopSceneName ?? "";

        string json = JsonUtility.ToJson(data);
        PlayerPrefs.SetString(GetSaveKey(slot), json);
        // PlayerPrefs.Save writes to disk right away instead of waiting for the application to
        // quit.
        PlayerPrefs.Save();

        Debug.Log($"Game Saved : slot {slot}");
    }

    /// <summary>
    /// A missing slot only logs; every field keeps its current value.
    /// </summary>
    public void LoadGame(int slot)
    {
        string key = GetSaveKey(slot);
        if (!PlayerPrefs.HasKey(key))
        {
            Debug.Log($"No Save Data : slot {slot}");
            return;
        }

        string json = PlayerPrefs.GetString(key);
        // Fields absent from the JSON keep the values SaveData's own initialisation gives them.
        SaveData data = JsonUtility.FromJson<SaveData>(json);

        day = data.day;

        medals = data.medals;
        prizes = data.prizes;
        specialPrizes = data.specialPrizes;
        guideLevel = data.guideLevel;

        minuteOfDay = data.minuteOfDay;
        gamesToday = data.gamesToday;
        timeItemBoughtToday = data.timeItemBoughtToday;

        unlockA = data.unlockA;
        unlockB = data.unlockB;
        unlockC = data.unlockC;
        unlockA2 = data.unlockA2;
        unlockB2 = data.unlockB2;
        unlockC2 = data.unlockC2;

        autoPlayUnlocked = data.autoPlayUnlocked;

        selectedKey = (CharacterKey)data.selectedKey;

        intimacyA.level = data.intimacyA_level;
        intimacyA.meter = data.intimacyA_meter;
        intimacyA.pt = data.intimacyA_pt;

        intimacyB.level = data.intimacyB_level;
        intimacyB.meter = data.intimacyB_meter;
        intimacyB.pt = data.intimacyB_pt;

        intimacyC.level = data.intimacyC_level;
        intimacyC.meter = data.intimacyC_meter;
        intimacyC.pt = data.intimacyC_pt;

        jealousPtA = data.jealousPtA;
        jealousPtB = data.jealousPtB;
        jealousPtC = data.jealousPtC;

        hasShownDay1FirstMapNovel = data.hasShownDay1FirstMapNovel;

        bonusScene5UnlockedA = data.bonusScene5UnlockedA;
        bonusScene5UnlockedB = data.bonusScene5UnlockedB;
        bonusScene5UnlockedC = data.bonusScene5UnlockedC;

        lastShopSceneName = data.lastShopSceneName;
        // List<int> → List<NovelId>
        seenNovelEvents = new List<NovelId>();
        if (data.seenNovelEvents != null)
        {
            foreach (var raw in data.seenNovelEvents)
                seenNovelEvents.Add((NovelId)raw);
        }
        
        unlockedGallery = new List<NovelId>(); 
        if (data.unlockedGallery != null) 
        { 
            foreach (var raw in data.unlockedGallery) 
                unlockedGallery.Add((NovelId)raw);
        }

        // Today's and tomorrow's machine settings follow the loaded day.
        todaySettings = new Dictionary<ShopId, int[]>();
        tomorrowSettings = new Dictionary<ShopId, int[]>();
        // The settings are redrawn rather than stored. Because the draw is seeded by day and shop,
        // they match what the loaded day produced before saving, as long as seedBase and the shop
        // configs are the same.
        GenerateAllForDay(day, todaySettings);
        GenerateAllForDay(Mathf.Min(31, day + 1), tomorrowSettings);

        // 攻略本→回想解放
        ApplyGuideUnlocks();
        // The unlock flags were loaded above, and this call can only add more from the loaded
        // intimacy levels; the HUD then shows the loaded key.
        ApplyIntimacyUnlocks();
        RefreshIntimacyUI();
        Debug.Log($"Game Loaded : slot {slot}");
    }

    // =========================
    // ノベル再生API
    // =========================

    /// <summary>
    /// ノベルを既読化 ＋ ノベルへ行く
    /// </summary>
    public void PlayNovel(NovelId id, string returnScene)
    {
        // Both guards return silently, with no request recorded and no scene change.
        if (id == NovelId.None) return;
        if (string.IsNullOrEmpty(novelSceneName)) return;

        // 既読化（ランダム防止）
        if (!HasSeen(id))MarkSeen(id);

        // ★NovelSceneが知ってる戻り先に入れる
        RequestPlayNovel(id, returnScene);

        // ノベルへ
        SceneManager.LoadScene(novelSceneName);
    }

    public void PlayGuideBookPurchaseNovel(int newGuideLevel, string returnScene)
    {
        // Example: level 1 plays index 0 and level 5 plays index 4; a level of 0 or above 5 is
        // clamped to the nearer end.
        int idx = Mathf.Clamp(newGuideLevel - 1, 0, 4);
        if (guideBookPurchaseNovelIds == null || guideBookPurchaseNovelIds.Length < 5) return;

        NovelId novelId = guideBookPurchaseNovelIds[idx];
        PlayNovel(novelId, returnScene);
    }

    /// <summary>
    /// 1日目マップに初めて出た時の初回ノベル（1回だけ）
    /// </summary>
    public void TryPlayDay1FirstMapNovel(string returnScene)
    {
        // Runs only on day 1 and once per game. The flag is set before PlayNovel, so even if
        // PlayNovel does nothing, the novel is not tried again.
        if (day != 1) return;
        if (hasShownDay1FirstMapNovel) return;
        if (day1FirstMapNovelId == NovelId.None) return;

        hasShownDay1FirstMapNovel = true;
        PlayNovel(day1FirstMapNovelId, returnScene);
    }

    /// <summary>
    /// 閉店ノベル再生→その後 AdvanceDay（寝て次の日へ）
    /// </summary>
    public void PlayShopCloseNovel_ThenAdvanceDay(string returnSceneAfterNovel)
    {
        // Without a shop-close novel, the day advances at once; otherwise the advance waits for
        // RunPostNovelActions.
        if (shopCloseNovelId == NovelId.None || string.IsNullOrEmpty(novelSceneName))
        {
            AdvanceDay();
            return;
        }

        // The guard above excludes both cases in which PlayNovel would return early, so this flag
        // is always paired with a novel load.
        pendingAdvanceDayAfterNovel = true;

        PlayNovel(shopCloseNovelId, returnSceneAfterNovel);
    }

    /// <summary>
    /// ノベルから戻って来た時に呼ぶ（NovelSceneから戻り先へ）
    /// </summary>
    public void RunPostNovelActions()
    {
        // The flag is cleared before AdvanceDay, so a second call cannot advance twice even though
        // AdvanceDay may load a scene. With nothing pending, the call does nothing.
        if (pendingAdvanceDayAfterNovel)
        {
            pendingAdvanceDayAfterNovel = false;

            // ★ “寝て次の日へ”を実行
            AdvanceDay();
        }
    }

    // =========================
    // Intimacy API
    // =========================

    public void SetSelectedKey(CharacterKey k)
    {
        // Changing the key redraws the HUD but leaves each character's points where they are.
        selectedKey = k;
        RefreshIntimacyUI();
    }

    // ★スピン成功で入れる
    public void AddSpinPoint() { AddIntimacyPoint(1); }

    // ★ボーナス準備で入れる
    public void AddBonusPreparePoint() { AddIntimacyPoint(15); }

    /// <summary>
    /// Any value other than A or B maps to C.
    /// </summary>
    private IntimacyState GetState(CharacterKey k)
    {
        if (k == CharacterKey.A) return intimacyA;
        if (k == CharacterKey.B) return intimacyB;
        return intimacyC;
    }

    /// <summary>
    /// Only the selected character gains points: a spin success adds 1 and a bonus preparation adds
    /// 15.
    /// </summary>
    private void AddIntimacyPoint(int add)
    {
        var s = GetState(selectedKey);

        // MAXならptは溜まらない
        if (s.level >= 3)
        {
            // At level 3, incoming points are discarded and the state is normalised to level 3, a
            // full meter and 0 pt.
            s.level = 3;
            s.meter = MeterMax;
            s.pt = 0;
            ApplyIntimacyUnlocks();
            RefreshIntimacyUI();
            return;
        }

        // Negative additions count as 0.
        s.pt += Mathf.Max(0, add);

        // レベルごとの「メーター1本に必要なpt」
        int ptPerMeter = (s.level == 1) ? PtPerMeter_Lv1 : PtPerMeter_Lv2;

        // ★複数本を1回で処理する
        while (s.level < 3)
        {
            // まだメーターが埋まってないなら、ptが足りてる時だけ1本消費できる
            if (s.meter < MeterMax)
            {
                if (s.pt >= ptPerMeter)
                {
                    // Example at level 1: meter 11 and pt 140 plus 15 gives 155. One segment is
                    // bought (pt 5, meter 12), then the level becomes 2 and meter and pt reset to
                    // 0, so the 5 left over is lost.
                    s.pt -= ptPerMeter;
                    s.meter += 1;

                    // ★もしこの1本でメーターが満タンになったら、ここで昇格できる
                    if (s.meter >= MeterMax)
                    {
                        if (s.level == 1)
                        {
                            s.level = 2;
                            s.meter = 0;       // ★Lv2に上がったらメーター0から再スタート
                            s.pt = 0;          // ★ptも捨てる
                            ptPerMeter = PtPerMeter_Lv2;
                        }
                        else if (s.level == 2)
                        {
                            // A level-2 character with a full meter moves to level 3 and the loop
                            // stops with the meter at 12.
                            s.level = 3;
                            s.meter = MeterMax; // ★MAXはメーター満タン表示
                            s.pt = 0;           // ★MAX後はptは無意味なので0に固定
                            break;              // ★lv3到達でおしまい
                        }
                    }
                }
                else
                {
                    // ★メーターが埋まってない & ptが足りない なら終了（まだ消費できない）
                    break;
                }
            }
            else
            {
                // ★メーターが既に満タンの状態で入ってきた場合は何もしない
                break;
            }
        }

        // ここでは発火しないが、UI反映は必要なので呼ぶ（発火はNovelScene側で行う）
        ApplyIntimacyUnlocks();
        RefreshIntimacyUI();
    }

    /// <summary>
    /// ★親密度レベルでシーン解放フラグを反映
    /// </summary>
    public void ApplyIntimacyUnlocks()
    {
        // Lv2で解放 (unlockA/B/C); an unlock bought at the prize counter stays
        unlockA = unlockA || intimacyA.level >= 2;
        // The flags are ORed, so this can only set them. Level 3 sets both the level-2 flag and
        // the level-3 flag for that character.
        unlockB = unlockB || intimacyB.level >= 2;
        unlockC = unlockC || intimacyC.level >= 2;

        // Lv3でボーナス5
        unlockA2 = unlockA2 || intimacyA.level >= 3;
        unlockB2 = unlockB2 || intimacyB.level >= 3;
        unlockC2 = unlockC2 || intimacyC.level >= 3;
    }

    // ★keySpritesから取得（A/B/Cのレベル別Sprite）
    private Sprite GetKeySprite(CharacterKey k, int level)
    {
        // The first set whose key matches is used, and any level other than 1 or 2 returns that
        // set's level3 sprite.
        if (keySprites == null) return null;

        for (int i = 0; i < keySprites.Count; i++)
        {
            var s = keySprites[i];
            if (s == null) continue;
            if (s.key != k) continue;

            if (level == 1) return s.level1;
            if (level == 2) return s.level2;
            return s.level3;
        }
        return null;
    }

    // =========================
    // Intimacy UI
    // =========================

    [Header("Intimacy UI - Current Key Image")]
    public Image currentKeyImage; // ★HUDにある Image 1枚を入れる

    /// <summary>
    /// Twelve dim overlays, with index 0 for the first segment; RefreshIntimacyUI hides one overlay
    /// per filled segment.
    /// </summary>
    [Header("Intimacy UI - Meter Dim Layers (12)")]
    public Image[] intimacyDimLayers = new Image[12]; // ★dim1〜dim12（順番固定）

    [System.Serializable]
    public class KeySpriteSet
    {
        public CharacterKey key;
        public Sprite level1;
        public Sprite level2;
        public Sprite level3;
    }

    [Header("Intimacy UI - Key Sprites (A/B/C x Lv1..3)")]
    public List<KeySpriteSet> keySprites = new List<KeySpriteSet>(); // ★3キー分をここで登録

    /// <summary>
    /// Draws only the selected character, so it is called after any change to level, meter or
    /// selectedKey.
    /// </summary>
    public void RefreshIntimacyUI()
    {
        var s = GetState(selectedKey);

        // 1) 左側：キー画像（レベルに応じて差し替え）
        if (currentKeyImage != null)
        {
            Sprite spr = GetKeySprite(selectedKey, s.level);

            if (spr != null)
            {
                // A missing sprite keeps the previous one, and the image is hidden only when it
                // has no sprite at all.
                currentKeyImage.sprite = spr;
            }

            // 画像が無い時は見えないようにしておく（必要ならここを変えてOK）
            currentKeyImage.enabled = (currentKeyImage.sprite != null);
        }

        // 2) 右側：meterに応じてdim1〜dim12の表示/非表示（★MAXは考えない）
        // meter=0 → 全部表示 / meter=12 → 全部非表示
        if (intimacyDimLayers == null || intimacyDimLayers.Length == 0) return;

        int meter = Mathf.Clamp(s.meter, 0, MeterMax);

        for (int i = 0; i < intimacyDimLayers.Length; i++)
        {
            var img = intimacyDimLayers[i];
            if (img == null) continue;

            // Overlay i stays visible while i >= meter: meter 4 hides overlays 0..3 and shows
            // 4..11, meter 12 hides all twelve, and meter 0 shows all twelve.
            bool shouldBeVisible = (i >= meter); // i は0始まり
            img.enabled = shouldBeVisible;
        }
    }

    // =========================
    // ★キーのレベルから解放フラグを再計算
    // =========================
    public void ApplyKeyUnlocksByLevel()
    {
        // Same effect as calling ApplyIntimacyUnlocks directly.
        ApplyIntimacyUnlocks();
    }

    // =========================
    // ★選択キーを文字列で返す
    // =========================
    public string GetSelectedKeyString()
    {
        // Any key other than A or B is reported as C.
        if (selectedKey == CharacterKey.A) return "A";
        if (selectedKey == CharacterKey.B) return "B";
        return "C";
    }

    /// <summary>
    /// The level is clamped first, so a stored 0 reads as level 1 (0.66) and a stored 4 as level 3
    /// (1.0).
    /// </summary>
    public float GetSingleChanceHitRateForSelectedKey()
    {
        var s = GetState(selectedKey);
        int lv = Mathf.Clamp(s.level, 1, 3);

        if (lv >= 3) return 1f;

        if (lv == 2) return 0.80f;

        return 0.66f;
    }
    public float GetSingleChanceHitRate()
    {
        return GetSingleChanceHitRate(selectedKey);
    }

    /// <summary>
    /// The level is not clamped here, but the branches give the same results: 3 or more gives 1, 2
    /// gives 0.80, and anything else gives 0.66.
    /// </summary>
    public float GetSingleChanceHitRate(CharacterKey k)
    {
        var s = GetState(k);

        if (s.level >= 3) return 1f;
        if (s.level == 2) return 0.80f;
        return 0.66f;
    }
    // ★状態を int レベルに変換したい時用（自動先選択で使う）
    public int GetIntimacyLevelByKey(string key)
    {
        // Unrecognised strings, lower case included, count as A.
        CharacterKey k = (key == "B") ? CharacterKey.B : (key == "C") ? CharacterKey.C : CharacterKey.A;
        var s = GetState(k);
        return Mathf.Clamp(s.level, 1, 3);
    }

    // =========================
    // Jealous（このクラスで管理する）
    // =========================

    [Header("Jealous Points")]
    [Range(0, 1000)] public int jealousPtA = 0;
    [Range(0, 1000)] public int jealousPtB = 0;
    [Range(0, 1000)] public int jealousPtC = 0;

    /// <summary>
    /// SetJealousPt clamps every write to 0..JealousMax; saving and loading copy the values
    /// directly.
    /// </summary>
    const int JealousMax = 1000;

    /// <summary>
    /// Jealousy applies from intimacy level 2. Unrecognised strings count as C here, whereas
    /// GetIntimacyLevelByKey treats them as A.
    /// </summary>
    public bool IsJealousEnabledForKey(string keyStr)
    {
        // Lv2以上で嫉妬有効（intimacyLevel>=2）
        CharacterKey k = (keyStr == "A") ? CharacterKey.A : (keyStr == "B") ? CharacterKey.B : CharacterKey.C;
        var s = GetState(k);
        return s.level >= 2;
    }

    public int GetJealousPt(string key)
    {
        // Matching is exact and case-sensitive, and any other string reads 0.
        switch (key)
        {
            case "A": return jealousPtA;
            case "B": return jealousPtB;
            case "C": return jealousPtC;
            default: return 0;
        }
    }

    public void SetJealousPt(string key, int value)
    {
        value = Mathf.Clamp(value, 0, JealousMax);
        // An unknown key writes nothing.
        if (key == "A") jealousPtA = value;
        else if (key == "B") jealousPtB = value;
        else if (key == "C") jealousPtC = value;
    }

    public void AddJealousPt(string key, int add)
    {
        // Example: 990 plus 30 is stored as 1000, and 10 minus 30 as 0.
        SetJealousPt(key, GetJealousPt(key) + add);
    }

    public void ResetJealousPt(string key)
    {
        SetJealousPt(key, 0);
    }

    /// <summary>
    /// 寝る：時計を10:00に戻して端数を切り捨て
    /// </summary>
    public void SleepToMorning()
    {
        // Rewinds only the clock. Day, gamesToday and shop settings are unchanged, so the game cap
        // keeps counting.
        minuteOfDay = 0; // 10:00開始に戻す
        secondRemainder = 0f;
    }

    /// <summary>
    /// Returns true in the same cases as AdvanceDay. Here the ending check comes before the day-15
    /// check, and the day-15 branch runs only while that novel is unseen.
    /// </summary>
    public bool SleepToNextDay()
    {
        // 体験版では終了ノベルを再生
        if (isDemoVersion)
        {
            PlayDemoEnding();
            return true;
        }

        // 既に最終日に到達していたらエンディングへ
        if (day >= 31)
        {
            JudgeEndOfGame();
            return true;
        }

        // 15日終了ノベルを保険で刺す
        if (day == 15 && day15EndNovelId != NovelId.None && !HasSeen(day15EndNovelId))
        {
            // 15日を進めて16日へ（新規開始）
            day = Mathf.Clamp(day + 1, 1, 31);

            // ★“その日」状態を初期化
            gamesToday = 0;
            minuteOfDay = 0;
            secondRemainder = 0f;
            timeItemBoughtToday = false;
            ClearItem_TimeModifier();

            // 新しい今日/明日の設定を生成
            todaySettings = tomorrowSettings;
            tomorrowSettings = new Dictionary<ShopId, int[]>();
            GenerateAllForDay(Mathf.Min(31, day + 1), tomorrowSettings);
            ApplyGuideUnlocks();
            // This path also re-applies intimacy unlocks, which AdvanceDay does not do.
            ApplyIntimacyUnlocks();

            // ★ここで “返す”（飛ばさない）
            MarkSeen(day15EndNovelId);
            RequestPlayNovel(day15EndNovelId, "ReturnHub");
            if (!string.IsNullOrEmpty(novelSceneName))
            {
                SceneManager.LoadScene(novelSceneName);
                return true;
            }
            // novelSceneNameが空なら保険で下へ
        }


        // 次の日へ
        day = Mathf.Clamp(day + 1, 1, 31);

        // 1日の状態初期化
        gamesToday = 0;
        minuteOfDay = 0;
        secondRemainder = 0f;

        timeItemBoughtToday = false;
        ClearItem_TimeModifier();

        // 条件設定は「次の日を今日」にして、さらに明日分を作る
        todaySettings = tomorrowSettings;
        tomorrowSettings = new Dictionary<ShopId, int[]>();
        GenerateAllForDay(Mathf.Min(31, day + 1), tomorrowSettings);
        ApplyGuideUnlocks();
        ApplyIntimacyUnlocks();
        Debug.Log($"SleepToNextDay -> day={day}, minuteOfDay={minuteOfDay}, clock={GetClockText()}");
        return false;
    }

    /// <summary>
    /// Deleting an empty slot does nothing; the slot is clamped to 1..3 as everywhere else.
    /// </summary>
    public void DeleteSaveData(int slot)
    {
        string key = GetSaveKey(slot);
        if (PlayerPrefs.HasKey(key))
        {
            PlayerPrefs.DeleteKey(key);
            PlayerPrefs.Save();
            Debug.Log($"Deleted Save : slot {slot}");
        }
    }

    /// <summary>
    /// Returns a new object parsed from the slot, or null for a missing or empty entry, and changes
    /// no session field.
    /// </summary>
    public SaveData GetSaveData(int slot)
    {
        string key = GetSaveKey(slot);
        if (!PlayerPrefs.HasKey(key)) return null;

        string json = PlayerPrefs.GetString(key);
        if (string.IsNullOrEmpty(json)) return null;

        return JsonUtility.FromJson<SaveData>(json);
    }

    /// <summary>
    /// New Game: 初期値に戻してから条件設定を再生成し、開始ノベルまたはReturnHubへ
    /// </summary>
    public void StartNewGame()
    {
        // ★ GameSessionはDontDestroyOnLoadで生き残っているのでフィールドを全リセットしてから戻る
        day = 1;

        // The surviving instance would otherwise carry the last run into the new one, so every
        // run-scoped field is reset here. Inspector settings such as novel IDs, scene names and
        // base speed are kept.
        medals = 2000;
        prizes = 0;
        specialPrizes = 0;

        guideLevel = 0;

        minuteOfDay = 0;
        gamesToday = 0;
        secondRemainder = 0f;

        timeItemBoughtToday = false;

        unlockA = false;
        unlockB = false;
        unlockC = false;
        unlockA2 = false;
        unlockB2 = false;
        unlockC2 = false;

        autoPlayUnlocked = false;

        hasShownDay1FirstMapNovel = false;
        pendingAdvanceDayAfterNovel = false;
        pendingNovelId = NovelId.None;
        pendingNovelReturnScene = "ReturnHub";
        lastShopSceneName = "";

        isGameOverProcessing = false;
        isDemoEndingProcessing = false;
        destroyOnNextSceneAfterNovel = false;

        // ★既読/回想リストを空で再確保（前回の既読が残ると startNovelId の自動再生がスキップされるため）
        seenNovelEvents = new List<NovelId>();
        unlockedGallery = new List<NovelId>();
        selectedKey = CharacterKey.A;
        // New IntimacyState objects put every character at level 1, meter 0 and pt 0.
        intimacyA = new IntimacyState();
        intimacyB = new IntimacyState();
        intimacyC = new IntimacyState();

        jealousPtA = 0;
        jealousPtB = 0;
        jealousPtC = 0;
        // Restores the normal time speed, as ClearItem_TimeModifier would.
        itemTimeMultiplier = 1f;

        // 設定生成
        todaySettings = new Dictionary<ShopId, int[]>();
        tomorrowSettings = new Dictionary<ShopId, int[]>();
        // day is 1 here, so the two maps hold days 1 and 2.
        GenerateAllForDay(day, todaySettings);
        GenerateAllForDay(Mathf.Min(31, day + 1), tomorrowSettings);

        // 攻略本解放
        ApplyGuideUnlocks();
        ApplyIntimacyUnlocks();
        RefreshIntimacyUI();
        ApplyKeyUnlocksByLevel();

        // ★ Main_Start 新規プレイ時（2000枚到達）に流す
        if (startNovelId != NovelId.None && !HasSeen(startNovelId))
        {
            // The seen list was just emptied, so this branch runs whenever startNovelId is set;
            // the novel returns to ReturnHub.
            MarkSeen(startNovelId);
            RequestPlayNovel(startNovelId, "ReturnHub");
            if (!string.IsNullOrEmpty(novelSceneName))
            {
                SceneManager.LoadScene(novelSceneName);
                return;
            }
        }
        
        // Reached when there is no start novel or no novel scene name.
        SceneManager.LoadScene("ReturnHub");
    }
    /// <summary>
    /// False from 22:00 on, which is the time ForceEndOfDay sets.
    /// </summary>
    public bool CanGoToMap()
    {
        return minuteOfDay < MinutesPerDay;
    }

    /// <summary>
    /// An existing unlock returns true without spending, and a failed payment changes nothing.
    /// </summary>
    public bool TryUnlockAutoPlay(int cost)
    {
        if (autoPlayUnlocked) return true;
        if (!TrySpendMedals(cost)) return false;

        autoPlayUnlocked = true;
        return true;
    }

    // =========================
    // ★ゲームオーバー判定
    // =========================
    /// <summary>
    /// メダルが残っていない場合はゲームオーバー
    /// </summary>
    public void CheckGameOverByMedals()
    {
        // AddMedals and TrySpendMedals do not check for game over, so this has to be called after
        // medals change.
        if (isGameOverProcessing) return;
        // Any positive balance returns early, and the latch makes later calls do nothing until
        // StartNewGame.
        if (medals > 0) return;

        isGameOverProcessing = true;

        // 念のため0に固定
        medals = 0;

        Debug.Log("[GameOver] medals <= 0");

        // ===== ①ノベル再生 =====
        if (gameOverNovelId != NovelId.None && !string.IsNullOrEmpty(novelSceneName))
        {
            if (!HasSeen(gameOverNovelId))
                MarkSeen(gameOverNovelId);

            // ★ノベル完了後にシーンを破棄する（再プレイ時に状態が残らないようにする）
            destroyOnNextSceneAfterNovel = true;

            // The game-over novel returns to gameOverSceneName, and the flag above asks for this
            // session to be discarded after it.
            RequestPlayNovel(gameOverNovelId, gameOverSceneName);
            SceneManager.LoadScene(novelSceneName);
            return;
        }

        // ===== ②ノベルが無い場合は従来通り =====
        Destroy(gameObject);

        // Without a novel, the session is destroyed at the end of the frame and the game-over
        // scene loads if it is named; an empty name leaves the current scene in place.
        if (!string.IsNullOrEmpty(gameOverSceneName))
        {
            SceneManager.LoadScene(gameOverSceneName);
        }
    }

    /// <summary>
    /// 結果に応じたエンディングNovelIdを返す
    /// </summary>
    public NovelId GetEndingNovelId()
    {
        // Checked in order: the true ending needs all special prizes and every character at level
        // 3, and the normal ending needs only all prizes. Anything else gets the bad ending,
        // including every character at level 3 without the prizes.
        if (HasAllSpecialPrizes() && AreAllGirlsLevel3())
        {
            return trueEndingNovelId;
        }
        if (HasAllSpecialPrizes())
        {
            return normalEndingNovelId;
        }
        return badEndingNovelId;
    }

    // =========================
    // Bonus Scene 5（親密度Lv3で4→5追加）
    // =========================
    public bool bonusScene5UnlockedA;
    /// <summary>
    /// Per-character flags that are saved with the game and set only through UnlockBonusScene5.
    /// </summary>
    public bool bonusScene5UnlockedB;
    public bool bonusScene5UnlockedC;

    public bool bonusScene5Unlocked;

    /// <summary>
    /// Keys are trimmed and upper-cased, so " b" reads as B; null, empty or unknown keys read as A.
    /// </summary>
    public bool IsBonusScene5Unlocked(string key)
    {
        key = string.IsNullOrEmpty(key) ? "A" : key.Trim().ToUpper();
        if (key == "B") return bonusScene5UnlockedB;
        if (key == "C") return bonusScene5UnlockedC;
        return bonusScene5UnlockedA;
    }

    /// <summary>
    /// Uses the same key handling as IsBonusScene5Unlocked, so an unknown key unlocks A. These
    /// flags go back to false only when a save is loaded.
    /// </summary>
    public void UnlockBonusScene5(string key)
    {
        key = string.IsNullOrEmpty(key) ? "A" : key.Trim().ToUpper();
        if (key == "B") { bonusScene5UnlockedB = true; return; }
        if (key == "C") { bonusScene5UnlockedC = true; return; }
        bonusScene5UnlockedA = true;
    }
}
