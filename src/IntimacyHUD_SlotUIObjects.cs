/*
 * Drives the intimacy HUD for characters A, B and C: for each one it shows the art array for that
 * character's level in GameSession, and it switches slots 0 and 1 of that array by whether the
 * GameManager is in an ST state. Update polls the GameManager state and the session's levels,
 * meters and selected key, and GameManager events also push state changes. Both paths end in
 * Refresh, which snapshots the values and then either applies them at once or runs a fade-out,
 * swap, fade-in coroutine. Visibility goes through a CanvasGroup on each object, and each object's
 * running fade is kept in a FadeHandle component so later calls can stop it. A ThreeChance role
 * fixed on a bet hides everything and freezes updates until a max bet is executed.
 */
using UnityEngine;
using UnityEngine.UI;

public class IntimacyHUD_SlotUIObjects : MonoBehaviour
{
    [Header("References")]
    public GameManager gameManager;

    [System.Serializable]
    public class KeyLevelUISet
    {
        public GameSession.CharacterKey key;

        [Header("Lv1 UI")]
        public GameObject[] level1UIs;

        [Header("Lv2 UI")]
        public GameObject[] level2UIs;

        [Header("Lv3 UI")]
        public GameObject[] level3UIs;

        /// <summary>
        /// Level 3 or more picks level3UIs, exactly 2 picks level2UIs, and anything else falls back
        /// to level1UIs, including 0 and negative values. For example, level 5 gives level3UIs and
        /// level 0 gives level1UIs.
        /// </summary>
        public GameObject[] GetArrayByLevel(int level)
        {
            if (level >= 3)
            {
                return level3UIs;
            }

            if (level == 2)
            {
                return level2UIs;
            }

            return level1UIs;
        }

        public void HideAllImmediate()
        {
            HideArrayImmediate(level1UIs);
            HideArrayImmediate(level2UIs);
            HideArrayImmediate(level3UIs);
        }

        /// <summary>
        /// Forces each object fully transparent, non-interactive and inactive, skipping a null
        /// array and null entries. This nested copy does not touch FadeHandle, so HideAll stops
        /// every coroutine before it calls HideAllImmediate.
        /// </summary>
        private void HideArrayImmediate(GameObject[] array)
        {
            if (array == null)
            {
                return;
            }

            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] == null)
                {
                    continue;
                }

                CanvasGroup group = EnsureCanvasGroup(array[i]);
                group.alpha = 0f;
                group.interactable = false;
                group.blocksRaycasts = false;

                array[i].SetActive(false);
            }
        }
    }

    [Header("UI Objects A")]
    public KeyLevelUISet uiA = new KeyLevelUISet { key = GameSession.CharacterKey.A };

    [Header("UI Objects B")]
    public KeyLevelUISet uiB = new KeyLevelUISet { key = GameSession.CharacterKey.B };

    [Header("UI Objects C")]
    public KeyLevelUISet uiC = new KeyLevelUISet { key = GameSession.CharacterKey.C };

    [Header("Fade")]
    [Tooltip("1秒で消えて、1秒で出る。合計2秒")]
    public float fadeSeconds = 1f;

    [Tooltip("フェードの丸み。大きいほどゆっくり始まってゆっくり終わる")]
    public AnimationCurve fadeCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Header("Meter Dim Layers")]
    public Image[] dimA = new Image[12];
    public Image[] dimB = new Image[12];
    public Image[] dimC = new Image[12];

    [Header("Meter Max")]
    public int meterMax = 12;

    [Header("表示方式")]
    [Tooltip("trueなら選択中キャラだけ表示。falseならA/B/C全部表示")]
    public bool showSelectedOnly = false;

    /// <summary>
    /// Last GameManager state seen by the poll or the event. hasLastState marks it valid, because
    /// the enum field has no unset value of its own.
    /// </summary>
    private GameManager.GameState lastState;
    private bool hasLastState;

    /// <summary>
    /// Snapshot of the values last applied by Refresh. A level or meter of -1 never matches a
    /// session value, so an unset snapshot reads as changed; hasSnapshot covers the bool and key
    /// fields, which have no such sentinel.
    /// </summary>
    private int lastLevelA = -1;
    private int lastLevelB = -1;
    private int lastLevelC = -1;
    private int lastMeterA = -1;
    private int lastMeterB = -1;
    private int lastMeterC = -1;

    private GameSession.CharacterKey lastSelectedKey;
    private bool lastSTBonus;
    private bool lastUpperST;
    private bool hasSnapshot;

    /// <summary>
    /// The single running fade-out, swap and fade-in sequence. Refresh, OnDisable and HideAll stop
    /// it, so two sequences never interleave.
    /// </summary>
    private Coroutine refreshSequenceCoroutine;

    /// <summary>
    /// Set while a ThreeChance role is in force. It keeps Update, Refresh and HandleStateChanged
    /// from showing any art until a max bet clears it.
    /// </summary>
    private bool threeChanceHideHold;

    private void Awake()
    {
        // Gives every assigned object a CanvasGroup before any refresh; EnsureCanvasGroup would
        // otherwise add them lazily on first use.
        SetupAllCanvasGroups();
    }

    private void OnEnable()
    {
        // EnsureCanvasGroup reuses existing components, so repeating the setup on every enable
        // never adds a second group.
        SetupAllCanvasGroups();

        if (gameManager != null)
        {
            gameManager.OnStateChanged += HandleStateChanged;
            gameManager.OnRoleFixedOnBet += HandleRoleFixedOnBet;
            gameManager.OnMaxBetExecuted += HandleMaxBetExecuted;
            // Seeding lastState keeps the first poll in Update from seeing a change and starting a
            // faded refresh right after the immediate one below.
            lastState = gameManager.currentState;
            hasLastState = true;
        }

        // Applies without fading, so the HUD matches the session from the first frame after
        // enable.
        ForceRefreshImmediate();
    }

    private void OnDisable()
    {
        if (gameManager != null)
        {
            gameManager.OnStateChanged -= HandleStateChanged;
            gameManager.OnRoleFixedOnBet -= HandleRoleFixedOnBet;
            gameManager.OnMaxBetExecuted -= HandleMaxBetExecuted;
        }

        if (refreshSequenceCoroutine != null)
        {
            StopCoroutine(refreshSequenceCoroutine);
            refreshSequenceCoroutine = null;
        }
    }

    private void Update()
    {
        // No polling happens during the hold. Changes made meanwhile are picked up only by the
        // refresh that ClearThreeChanceHideHold runs.
        if (threeChanceHideHold)
        {
            return;
        }

        WatchGameManagerState();
        WatchGameSessionValues();
    }

    private void HandleStateChanged(GameManager.GameState prev, GameManager.GameState now)
    {
        // lastState is recorded even during the hold, so WatchGameManagerState does not later
        // treat this same change as new.
        lastState = now;
        hasLastState = true;

        if (threeChanceHideHold)
        {
            return;
        }

        Refresh(false);
    }

    private void HandleRoleFixedOnBet(Role role, GameManager.GameState state)
    {
        // Only ThreeChance starts the hold; other roles leave the HUD as it is.
        if (role != Role.ThreeChance)
        {
            return;
        }

        ForceThreeChanceHideHold();
    }

    private void HandleMaxBetExecuted(GameManager.GameState state)
    {
        // Any max bet reaches ClearThreeChanceHideHold, which returns without a refresh when no
        // hold is set.
        ClearThreeChanceHideHold();
    }

    private void WatchGameManagerState()
    {
        if (gameManager == null)
        {
            return;
        }

        // Reached only when OnEnable ran without a gameManager, so lastState was never seeded; the
        // first state seen then triggers a refresh.
        if (!hasLastState)
        {
            lastState = gameManager.currentState;
            hasLastState = true;
            Refresh(false);
            return;
        }

        if (lastState == gameManager.currentState)
        {
            return;
        }

        lastState = gameManager.currentState;
        Refresh(false);
    }

    private void WatchGameSessionValues()
    {
        GameSession session = GameSession.Instance;
        if (session == null)
        {
            return;
        }

        // ST state is part of the snapshot because it decides whether slot 0 or slot 1 shows, even
        // when no session value moved.
        bool currentSTBonus = IsSTBonusState();
        bool currentUpperST = IsUpperSTState();

        bool changed = false;

        // The chain stops at the first difference, since one is enough. Any difference, including
        // a meter-only one, goes through Refresh(false) and therefore through the fade sequence.
        if (!hasSnapshot)
        {
            changed = true;
        }
        else if (lastSTBonus != currentSTBonus)
        {
            changed = true;
        }
        else if (lastUpperST != currentUpperST)
        {
            changed = true;
        }
        else if (lastLevelA != session.intimacyA.level)
        {
            changed = true;
        }
        else if (lastLevelB != session.intimacyB.level)
        {
            changed = true;
        }
        else if (lastLevelC != session.intimacyC.level)
        {
            changed = true;
        }
        else if (lastMeterA != session.intimacyA.meter)
        {
            changed = true;
        }
        else if (lastMeterB != session.intimacyB.meter)
        {
            changed = true;
        }
        else if (lastMeterC != session.intimacyC.meter)
        {
            changed = true;
        }
        else if (lastSelectedKey != session.selectedKey)
        {
            changed = true;
        }

        if (!changed)
        {
            return;
        }

        Refresh(false);
    }

    public void ForceRefreshImmediate()
    {
        Refresh(true);
    }

    /// <summary>
    /// Returns early while the hold is on or when no GameSession exists. Otherwise it records the
    /// snapshot first, so the next poll compares against what is being shown, then applies the
    /// levels at once or through CoRefreshFadeOutIn.
    /// </summary>
    public void Refresh(bool immediate)
    {
        if (threeChanceHideHold)
        {
            return;
        }

        GameSession session = GameSession.Instance;
        if (session == null)
        {
            return;
        }

        bool stBonus = IsSTBonusState();
        bool upperST = IsUpperSTState();

        lastSTBonus = stBonus;
        lastUpperST = upperST;

        lastLevelA = session.intimacyA.level;
        lastLevelB = session.intimacyB.level;
        lastLevelC = session.intimacyC.level;

        lastMeterA = session.intimacyA.meter;
        lastMeterB = session.intimacyB.meter;
        lastMeterC = session.intimacyC.meter;

        lastSelectedKey = session.selectedKey;
        hasSnapshot = true;

        // Stops an unfinished sequence, so its pending swap cannot apply older levels after this
        // call.
        if (refreshSequenceCoroutine != null)
        {
            StopCoroutine(refreshSequenceCoroutine);
            refreshSequenceCoroutine = null;
        }

        // A fadeSeconds of 0 or less is handled like an immediate request.
        if (immediate || fadeSeconds <= 0f)
        {
            ApplyRefreshImmediate(session.selectedKey, session.intimacyA.level, session.intimacyB.level, session.intimacyC.level, stBonus);
        }
        else
        {
            // Levels and stBonus are passed by value, so the sequence applies what the session
            // held when it started.
            refreshSequenceCoroutine = StartCoroutine(CoRefreshFadeOutIn(session.selectedKey, session.intimacyA.level, session.intimacyB.level, session.intimacyC.level, stBonus));
        }

        // Meters are never faded; they update in this same call whichever path ran above.
        UpdateMeter(dimA, session.intimacyA.meter);
        UpdateMeter(dimB, session.intimacyB.meter);
        UpdateMeter(dimC, session.intimacyC.meter);
    }

    private void ApplyRefreshImmediate(GameSession.CharacterKey selectedKey, int levelA, int levelB, int levelC, bool stBonus)
    {
        // In selected-only mode the two other sets are hidden outright, and any key other than A
        // or B falls through to set C.
        if (showSelectedOnly)
        {
            HideUnselectedImmediate(selectedKey);

            if (selectedKey == GameSession.CharacterKey.A)
            {
                ApplySet(uiA, levelA, stBonus, true);
            }
            else if (selectedKey == GameSession.CharacterKey.B)
            {
                ApplySet(uiB, levelB, stBonus, true);
            }
            else
            {
                ApplySet(uiC, levelC, stBonus, true);
            }
        }
        else
        {
            ApplySet(uiA, levelA, stBonus, true);
            ApplySet(uiB, levelB, stBonus, true);
            ApplySet(uiC, levelC, stBonus, true);
        }
    }

    /// <summary>
    /// Runs in two halves of fadeSeconds each: it fades out the visible switching slots, waits,
    /// snaps them hidden, then reapplies the levels with fades. With fadeSeconds 1, the swap
    /// happens at 1 s and the sequence ends at 2 s.
    /// </summary>
    private System.Collections.IEnumerator CoRefreshFadeOutIn(GameSession.CharacterKey selectedKey, int levelA, int levelB, int levelC, bool stBonus)
    {
        FadeOutSwitchingOnly();
        yield return new WaitForSeconds(fadeSeconds);

        // Snaps slots 0 and 1 of every array fully hidden and clears their fade handles, so each
        // fade-in starts from alpha 0 whatever point the fade-out reached.
        HideSwitchingOnlyImmediate();

        if (showSelectedOnly)
        {
            HideUnselectedImmediate(selectedKey);

            if (selectedKey == GameSession.CharacterKey.A)
            {
                ApplySet(uiA, levelA, stBonus, false);
            }
            else if (selectedKey == GameSession.CharacterKey.B)
            {
                ApplySet(uiB, levelB, stBonus, false);
            }
            else
            {
                ApplySet(uiC, levelC, stBonus, false);
            }
        }
        else
        {
            ApplySet(uiA, levelA, stBonus, false);
            ApplySet(uiB, levelB, stBonus, false);
            ApplySet(uiC, levelC, stBonus, false);
        }

        // This second wait only keeps refreshSequenceCoroutine set until the fade-ins are due to
        // end; the per-object fades run on their own coroutines.
        yield return new WaitForSeconds(fadeSeconds);
        refreshSequenceCoroutine = null;
    }

    /// <summary>
    /// Hides the levels that are not current, then shows the current level's array slot by slot.
    /// The two hide helpers differ only for a level below 1: HideOtherLevels also hides level1UIs,
    /// and GetArrayByLevel then hands that same array back to be shown.
    /// </summary>
    private void ApplySet(KeyLevelUISet set, int level, bool stBonus, bool immediate)
    {
        if (set == null)
        {
            return;
        }

        if (immediate)
        {
            HideOtherLevels(set, level);
        }
        else
        {
            HideInactiveLevelsImmediate(set, level);
        }

        GameObject[] activeArray = set.GetArrayByLevel(level);
        ApplyArrayWithUpperSTOverride(set, activeArray, stBonus, immediate);
    }

    /// <summary>
    /// Slot 0 shows only in an ST state, slot 1 only outside one, and slots from 2 up always show.
    /// upperST is read here at call time; in the faded sequence that is the swap moment, while
    /// stBonus was captured when the sequence started.
    /// </summary>
    private void ApplyArrayWithUpperSTOverride(KeyLevelUISet set, GameObject[] activeArray, bool stBonus, bool immediate)
    {
        if (set == null || activeArray == null)
        {
            return;
        }

        bool upperST = IsUpperSTState();

        for (int i = 0; i < activeArray.Length; i++)
        {
            GameObject obj = activeArray[i];
            if (obj == null)
            {
                continue;
            }

            bool shouldShow = true;

            if (i == 0)
            {
                shouldShow = stBonus;
            }
            else if (i == 1)
            {
                shouldShow = !stBonus;
            }
            else
            {
                shouldShow = true;
            }

            // In UpperST, slot 0 of the current level is hidden and level3UIs[0] is shown in its
            // place. When the current level is 3, both calls target the same object and the show
            // call comes second.
            if (upperST && i == 0)
            {
                SetVisible(obj, false, immediate);

                GameObject lvl3First = GetLevel3FirstObject(set);
                if (lvl3First != null)
                {
                    SetVisible(lvl3First, true, immediate);
                }

                continue;
            }

            SetVisible(obj, shouldShow, immediate);
        }
    }

    /// <summary>
    /// Returns null when the set has no level-3 art; the UpperST swap then only hides slot 0.
    /// </summary>
    private GameObject GetLevel3FirstObject(KeyLevelUISet set)
    {
        if (set == null)
        {
            return null;
        }

        if (set.level3UIs == null || set.level3UIs.Length <= 0)
        {
            return null;
        }

        return set.level3UIs[0];
    }

    /// <summary>
    /// Immediate requests, or a fadeSeconds of 0 or less, cancel any fade on the object and set its
    /// active state, alpha and input flags at once. Otherwise an object already at its target is
    /// left alone; any other object has its old fade stopped and a new one started from its current
    /// alpha.
    /// </summary>
    private void SetVisible(GameObject obj, bool visible, bool immediate)
    {
        if (obj == null)
        {
            return;
        }

        CanvasGroup group = EnsureCanvasGroup(obj);

        if (immediate || fadeSeconds <= 0f)
        {
            StopFadeOn(obj);

            obj.SetActive(visible);
            group.alpha = visible ? 1f : 0f;
            group.interactable = visible;
            group.blocksRaycasts = visible;
            return;
        }

        float targetAlpha = visible ? 1f : 0f;

        if (Mathf.Approximately(group.alpha, targetAlpha) && obj.activeSelf == visible)
        {
            return;
        }

        StopFadeOn(obj);

        // The object must be active for the alpha changes to show. A hidden object fading in
        // starts from its current alpha, which is 0 after a hard hide.
        obj.SetActive(true);
        Coroutine cr = StartCoroutine(FadeOne(obj, group, visible));
        FadeHandle handle = obj.GetComponent<FadeHandle>();

        if (handle == null)
        {
            handle = obj.AddComponent<FadeHandle>();
        }

        // Stored on the object itself, so StopFadeOn can find and stop this fade from any later
        // call.
        handle.coroutine = cr;
    }

    /// <summary>
    /// Input is off for the whole fade in either direction and restored only at the end.
    /// Time.deltaTime makes the fade follow the time scale: with fadeSeconds 1 and the default ease
    /// curve, 0.5 s in gives t 0.5, a curve value of 0.5, and an alpha halfway from start to end.
    /// </summary>
    private System.Collections.IEnumerator FadeOne(GameObject obj, CanvasGroup cg, bool visible)
    {
        float start = cg.alpha;
        float end = visible ? 1f : 0f;

        cg.interactable = false;
        cg.blocksRaycasts = false;

        float timer = 0f;

        while (timer < fadeSeconds)
        {
            timer += Time.deltaTime;
            float t = Mathf.Clamp01(timer / fadeSeconds);

            float curved = fadeCurve != null ? fadeCurve.Evaluate(t) : t;
            cg.alpha = Mathf.Lerp(start, end, curved);

            yield return null;
        }

        cg.alpha = end;
        cg.interactable = visible;
        cg.blocksRaycasts = visible;

        // A fade-out ends with the object inactive, the same state an immediate hide leaves.
        obj.SetActive(visible);

        // Clears its own handle, so a later StopFadeOn finds nothing to stop.
        FadeHandle handle = obj.GetComponent<FadeHandle>();
        if (handle != null)
        {
            handle.coroutine = null;
        }
    }

    private void StopFadeOn(GameObject obj)
    {
        if (obj == null)
        {
            return;
        }

        FadeHandle handle = obj.GetComponent<FadeHandle>();
        if (handle != null && handle.coroutine != null)
        {
            StopCoroutine(handle.coroutine);
            handle.coroutine = null;
        }
    }

    /// <summary>
    /// Per-object holder for a fade coroutine started by this behaviour; SetVisible adds it on
    /// demand.
    /// </summary>
    private class FadeHandle : MonoBehaviour
    {
        public Coroutine coroutine;
    }

    private void FadeOutSwitchingOnly()
    {
        FadeOutSwitchingArray(uiA.level1UIs);
        FadeOutSwitchingArray(uiA.level2UIs);
        FadeOutSwitchingArray(uiA.level3UIs);

        FadeOutSwitchingArray(uiB.level1UIs);
        FadeOutSwitchingArray(uiB.level2UIs);
        FadeOutSwitchingArray(uiB.level3UIs);

        FadeOutSwitchingArray(uiC.level1UIs);
        FadeOutSwitchingArray(uiC.level2UIs);
        FadeOutSwitchingArray(uiC.level3UIs);
    }

    /// <summary>
    /// Only slots 0 and 1 switch with the ST state, so only they fade out. Inactive ones are
    /// skipped because SetVisible's fade path would first activate them.
    /// </summary>
    private void FadeOutSwitchingArray(GameObject[] array)
    {
        if (array == null)
        {
            return;
        }

        int count = Mathf.Min(2, array.Length);

        for (int i = 0; i < count; i++)
        {
            GameObject obj = array[i];

            if (obj == null)
            {
                continue;
            }

            if (obj.activeSelf == false)
            {
                continue;
            }

            SetVisible(obj, false, false);
        }
    }

    private void HideSwitchingOnlyImmediate()
    {
        HideSwitchingArrayImmediate(uiA.level1UIs);
        HideSwitchingArrayImmediate(uiA.level2UIs);
        HideSwitchingArrayImmediate(uiA.level3UIs);

        HideSwitchingArrayImmediate(uiB.level1UIs);
        HideSwitchingArrayImmediate(uiB.level2UIs);
        HideSwitchingArrayImmediate(uiB.level3UIs);

        HideSwitchingArrayImmediate(uiC.level1UIs);
        HideSwitchingArrayImmediate(uiC.level2UIs);
        HideSwitchingArrayImmediate(uiC.level3UIs);
    }

    private void HideSwitchingArrayImmediate(GameObject[] array)
    {
        if (array == null)
        {
            return;
        }

        // Covers the same two slots as FadeOutSwitchingArray, but also hides slots that were
        // already inactive.
        int count = Mathf.Min(2, array.Length);

        for (int i = 0; i < count; i++)
        {
            GameObject obj = array[i];

            if (obj == null)
            {
                continue;
            }

            StopFadeOn(obj);

            CanvasGroup group = EnsureCanvasGroup(obj);
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;

            obj.SetActive(false);
        }
    }

    /// <summary>
    /// With UpperST on and the current level below 3, level3UIs[0] is left as it is, because
    /// ApplyArrayWithUpperSTOverride shows it in place of slot 0.
    /// </summary>
    private void HideOtherLevels(KeyLevelUISet set, int activeLevel)
    {
        if (set == null)
        {
            return;
        }

        bool upperST = IsUpperSTState();

        if (activeLevel != 1)
        {
            HideArrayImmediate(set.level1UIs);
        }

        if (activeLevel != 2)
        {
            HideArrayImmediate(set.level2UIs);
        }

        if (activeLevel < 3)
        {
            if (upperST)
            {
                HideArrayImmediateExceptFirst(set.level3UIs);
            }
            else
            {
                HideArrayImmediate(set.level3UIs);
            }
        }
    }

    /// <summary>
    /// Follows the same rules as HideOtherLevels, except that a level below 1 leaves level1UIs
    /// untouched, since GetArrayByLevel returns that array to be shown anyway.
    /// </summary>
    private void HideInactiveLevelsImmediate(KeyLevelUISet set, int activeLevel)
    {
        if (set == null)
        {
            return;
        }

        bool upperST = IsUpperSTState();

        if (activeLevel >= 2)
        {
            HideArrayImmediate(set.level1UIs);
        }

        if (activeLevel != 2)
        {
            HideArrayImmediate(set.level2UIs);
        }

        if (activeLevel < 3)
        {
            if (upperST)
            {
                HideArrayImmediateExceptFirst(set.level3UIs);
            }
            else
            {
                HideArrayImmediate(set.level3UIs);
            }
        }
    }

    private void HideArrayImmediateExceptFirst(GameObject[] array)
    {
        if (array == null)
        {
            return;
        }

        for (int i = 1; i < array.Length; i++)
        {
            if (array[i] == null)
            {
                continue;
            }

            StopFadeOn(array[i]);

            CanvasGroup group = EnsureCanvasGroup(array[i]);
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;

            array[i].SetActive(false);
        }
    }

    /// <summary>
    /// The selected set is left for ApplySet; every other set loses all its levels.
    /// </summary>
    private void HideUnselectedImmediate(GameSession.CharacterKey selected)
    {
        if (selected != GameSession.CharacterKey.A)
        {
            uiA.HideAllImmediate();
        }

        if (selected != GameSession.CharacterKey.B)
        {
            uiB.HideAllImmediate();
        }

        if (selected != GameSession.CharacterKey.C)
        {
            uiC.HideAllImmediate();
        }
    }

    /// <summary>
    /// Works like the nested version but first stops each object's fade, so a running fade-in
    /// cannot show the object again when it ends.
    /// </summary>
    private void HideArrayImmediate(GameObject[] array)
    {
        if (array == null)
        {
            return;
        }

        for (int i = 0; i < array.Length; i++)
        {
            if (array[i] == null)
            {
                continue;
            }

            StopFadeOn(array[i]);

            CanvasGroup group = EnsureCanvasGroup(array[i]);
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;

            array[i].SetActive(false);
        }
    }

    /// <summary>
    /// True in both ST and UpperST, so UpperST also picks slot 0 over slot 1.
    /// </summary>
    private bool IsSTBonusState()
    {
        if (gameManager == null)
        {
            return false;
        }

        GameManager.GameState state = gameManager.currentState;
        return state == GameManager.GameState.ST || state == GameManager.GameState.UpperST;
    }

    private bool IsUpperSTState()
    {
        if (gameManager == null)
        {
            return false;
        }

        return gameManager.currentState == GameManager.GameState.UpperST;
    }

    /// <summary>
    /// Dims cover the unfilled cells: entry i is enabled when i &gt;= meter. With meterMax 12 and
    /// meter 5, dims 0 to 4 are off and 5 to 11 on. A meter of 20 clamps to 12 and turns all twelve
    /// off, a negative meter clamps to 0 and dims everything, and entries past meterMax stay
    /// dimmed.
    /// </summary>
    private void UpdateMeter(Image[] dims, int meter)
    {
        if (dims == null)
        {
            return;
        }

        int max = Mathf.Max(1, meterMax);
        int m = Mathf.Clamp(meter, 0, max);

        for (int i = 0; i < dims.Length; i++)
        {
            if (dims[i] == null)
            {
                continue;
            }

            dims[i].enabled = i >= m;
        }
    }

    private void SetupAllCanvasGroups()
    {
        SetupSet(uiA);
        SetupSet(uiB);
        SetupSet(uiC);
    }

    private void SetupSet(KeyLevelUISet set)
    {
        if (set == null)
        {
            return;
        }

        SetupArray(set.level1UIs);
        SetupArray(set.level2UIs);
        SetupArray(set.level3UIs);
    }

    private void SetupArray(GameObject[] array)
    {
        if (array == null)
        {
            return;
        }

        for (int i = 0; i < array.Length; i++)
        {
            if (array[i] == null)
            {
                continue;
            }

            EnsureCanvasGroup(array[i]);
        }
    }

    /// <summary>
    /// Reuses an existing CanvasGroup or adds one, so repeated calls never stack components.
    /// </summary>
    private static CanvasGroup EnsureCanvasGroup(GameObject obj)
    {
        CanvasGroup cg = obj.GetComponent<CanvasGroup>();
        if (cg == null)
        {
            cg = obj.AddComponent<CanvasGroup>();
        }
        return cg;
    }

    /// <summary>
    /// HideAll does not set the hold itself, so after a plain HideAll the next Refresh shows art
    /// again.
    /// </summary>
    public void HideAll()
    {
        if (refreshSequenceCoroutine != null)
        {
            StopCoroutine(refreshSequenceCoroutine);
            refreshSequenceCoroutine = null;
        }

        // The per-object fades run on this behaviour too; a fade-in left running would re-show
        // its art when it ends.
        StopAllCoroutines();

        uiA.HideAllImmediate();
        uiB.HideAllImmediate();
        uiC.HideAllImmediate();
    }

    private void ForceThreeChanceHideHold()
    {
        // The flag is set first, so Refresh and both pollers stay off from this point on.
        threeChanceHideHold = true;

        if (refreshSequenceCoroutine != null)
        {
            StopCoroutine(refreshSequenceCoroutine);
            refreshSequenceCoroutine = null;
        }

        HideAll();
    }

    private void ClearThreeChanceHideHold()
    {
        // Refreshes only when a hold was actually active, so max bets outside a ThreeChance do not
        // redraw the HUD.
        if (!threeChanceHideHold)
        {
            return;
        }

        threeChanceHideHold = false;
        // Immediate, with no fade; it also re-snapshots any values that changed while polling was
        // off.
        ForceRefreshImmediate();
    }
}
