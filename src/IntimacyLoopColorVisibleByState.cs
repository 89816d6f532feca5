/*
 * Shows or fades out a UI object through its CanvasGroup according to the game state. Each frame
 * it also recolours every Graphic and TMP text under it with a colour that swings between two
 * colours chosen by the intimacy level of targetKey. Visibility follows GameManager.OnStateChanged
 * plus an Update poll of currentState; currentlyVisible records the last requested visibility so
 * repeated requests start no new fade. When blackOutOnThreeChance is on, fixing the ThreeChance
 * role sets a hold that paints all children black every frame, keeping each one's own alpha, and
 * blocks both the colour loop and state-driven fades until a max bet clears it.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class IntimacyLoopColorVisibleByState : MonoBehaviour
{
    [Header("References")]
    public GameManager gameManager;

    [Tooltip("色とフェードをかけるUI。空ならこのGameObject")]
    public GameObject targetObject;

    [Header("Key")]
    [Tooltip("参照する好感度キー")]
    public GameSession.CharacterKey targetKey =
        GameSession.CharacterKey.A;

    [Header("Lv1 Colors")]
    [Tooltip("Lv1のループ開始色：青")]
    public Color level1ColorA = new Color(0.20f, 0.55f, 1.00f, 1f);

    [Tooltip("Lv1のループ終了色：濃い青")]
    public Color level1ColorB = new Color(0.00f, 0.05f, 0.45f, 1f);

    [Header("Lv2 Colors")]
    [Tooltip("Lv2のループ開始色：黄緑")]
    public Color level2ColorA = new Color(0.65f, 1.00f, 0.25f, 1f);

    [Tooltip("Lv2のループ終了色：濃い緑")]
    public Color level2ColorB = new Color(0.00f, 0.35f, 0.05f, 1f);

    [Header("Lv3 Colors")]
    [Tooltip("Lv3のループ開始色：ピンク")]
    public Color level3ColorA = new Color(1.00f, 0.45f, 0.75f, 1f);

    [Tooltip("Lv3のループ終了色：真赤")]
    public Color level3ColorB = new Color(1.00f, 0.00f, 0.00f, 1f);

    [Header("Color Loop")]
    [Tooltip("色が往復する速さ")]
    public float colorLoopSpeed = 1f;

    [Header("Fade")]
    [Tooltip("表示/非表示のフェード秒数")]
    public float fadeSeconds = 1.2f;

    [Tooltip("ふんわり補間")]
    public AnimationCurve fadeCurve =
        AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Header("Alpha")]
    [Range(0f, 1f)]
    public float visibleAlpha = 1f;

    [Range(0f, 1f)]
    public float hiddenAlpha = 0f;

    [Header("Three Chance Blackout")]
    [Tooltip("三連チャンス目成立時に真っ黒へ塗る")]
    public bool blackOutOnThreeChance = true;

    [Tooltip("三連チャンス目中もCanvasGroupを表示状態にする")]
    public bool keepVisibleWhileBlackOut = true;

    /// <summary>
    /// Alpha, interaction and raycast blocking all go through this group; Setup adds one if the
    /// target has none.
    /// </summary>
    private CanvasGroup canvasGroup;
    /// <summary>
    /// Collected once per Setup, inactive children included; elements added to the hierarchy later
    /// are not recoloured until Setup runs again.
    /// </summary>
    private Graphic[] graphics;
    private TMP_Text[] tmpTexts;

    private Coroutine fadeCoroutine;

    /// <summary>
    /// Starts true; ApplyVisibilityFade compares each request against it and skips requests that
    /// match.
    /// </summary>
    private bool currentlyVisible = true;

    private GameManager.GameState lastState;

    private bool hasLastState = false;

    private bool threeChanceBlackHold = false;

    private void Awake()
    {
        Setup();
    }

    private void OnEnable()
    {
        // Running Setup again on enable refreshes the cached child lists.
        Setup();

        if (gameManager != null)
        {
            // Every handler added here is removed in OnDisable.
            gameManager.OnStateChanged += HandleStateChanged;
            gameManager.OnRoleFixedOnBet += HandleRoleFixedOnBet;
            gameManager.OnMaxBetExecuted += HandleMaxBetExecuted;

            lastState = gameManager.currentState;
            hasLastState = true;
        }

        // Sets the current visibility without a fade when the component becomes enabled; this runs
        // even during the black hold, while Update keeps painting the children black.
        ApplyVisibilityImmediate(
            ShouldShowNow()
        );
    }

    private void OnDisable()
    {
        if (gameManager != null)
        {
            gameManager.OnStateChanged -= HandleStateChanged;
            gameManager.OnRoleFixedOnBet -= HandleRoleFixedOnBet;
            gameManager.OnMaxBetExecuted -= HandleMaxBetExecuted;
        }
    }

    private void Update()
    {
        if (threeChanceBlackHold)
        {
            // Repainting every frame overrides any colour another script writes to these children
            // during the hold.
            ApplyBlack();
            return;
        }

        WatchStateFallback();
        UpdateLoopColor();
    }

    /// <summary>
    /// Falls back to this GameObject, then gathers every Graphic and TMP_Text in its hierarchy, the
    /// true argument including inactive ones.
    /// </summary>
    private void Setup()
    {
        if (targetObject == null)
            targetObject = gameObject;

        canvasGroup =
            targetObject.GetComponent<CanvasGroup>();

        if (canvasGroup == null)
        {
            canvasGroup =
                targetObject.AddComponent<CanvasGroup>();
        }

        graphics =
            targetObject.GetComponentsInChildren<Graphic>(true);

        tmpTexts =
            targetObject.GetComponentsInChildren<TMP_Text>(true);
    }

    private void HandleStateChanged(
        GameManager.GameState prev,
        GameManager.GameState now)
    {
        // lastState is kept current during the hold so the poll does not re-fire this change
        // later.
        lastState = now;
        hasLastState = true;

        if (threeChanceBlackHold)
            return;

        ApplyVisibilityFade(
            !IsHideState(now)
        );
    }

    private void HandleRoleFixedOnBet(
        Role role,
        GameManager.GameState state)
    {
        if (!blackOutOnThreeChance)
            return;

        if (role != Role.ThreeChance)
            return;

        ForceThreeChanceBlackHold();
    }

    private void HandleMaxBetExecuted(
        GameManager.GameState state)
    {
        ClearThreeChanceBlackHold();
    }

    /// <summary>
    /// Catches state changes that did not arrive as events; the first-read branch covers a
    /// GameManager assigned after OnEnable ran.
    /// </summary>
    private void WatchStateFallback()
    {
        if (gameManager == null)
            return;

        if (!hasLastState)
        {
            lastState = gameManager.currentState;
            hasLastState = true;

            ApplyVisibilityFade(
                ShouldShowNow()
            );

            return;
        }

        if (lastState == gameManager.currentState)
            return;

        lastState = gameManager.currentState;

        ApplyVisibilityFade(
            ShouldShowNow()
        );
    }

    private bool ShouldShowNow()
    {
        // Without a GameManager the object is always shown.
        if (gameManager == null)
            return true;

        return !IsHideState(
            gameManager.currentState
        );
    }

    private bool IsHideState(
        GameManager.GameState state)
    {
        return
            state == GameManager.GameState.ST ||
            state == GameManager.GameState.BonusPrepareRed ||
            state == GameManager.GameState.BonusPrepareBlue ||
            state == GameManager.GameState.Bonus ||
            state == GameManager.GameState.UpperST;
    }

    /// <summary>
    /// The object stays active in both cases; hidden means hiddenAlpha and no interaction or
    /// raycasts through the CanvasGroup.
    /// </summary>
    private void ApplyVisibilityImmediate(bool visible)
    {
        currentlyVisible = visible;

        if (targetObject != null)
            targetObject.SetActive(true);

        if (canvasGroup == null)
            return;

        canvasGroup.alpha =
            visible
                ? visibleAlpha
                : hiddenAlpha;

        canvasGroup.interactable = visible;
        canvasGroup.blocksRaycasts = visible;
    }

    private void ApplyVisibilityFade(bool visible)
    {
        // Example: moving between two visible states both map to true, so the second request
        // starts no fade.
        if (currentlyVisible == visible)
            return;

        currentlyVisible = visible;

        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        if (targetObject != null)
            targetObject.SetActive(true);

        fadeCoroutine =
            StartCoroutine(FadeRoutine(visible));
    }

    private IEnumerator FadeRoutine(bool visible)
    {
        if (canvasGroup == null)
            yield break;

        float start = canvasGroup.alpha;

        float end =
            visible
                ? visibleAlpha
                : hiddenAlpha;

        // Input is blocked for the whole fade in either direction and restored only at the end,
        // and only when fading in.
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;

        float timer = 0f;

        // A fadeSeconds of zero or less skips the loop, so the end alpha is set at once without
        // dividing by zero.
        while (timer < fadeSeconds)
        {
            // If the black hold starts mid-fade, the alpha stays where the fade left it and input
            // stays blocked.
            if (threeChanceBlackHold)
                yield break;

            timer += Time.deltaTime;

            float rate =
                Mathf.Clamp01(
                    timer / fadeSeconds
                );

            // The default curve eases in and out; a null curve falls back to linear.
            float eased =
                fadeCurve != null
                    ? fadeCurve.Evaluate(rate)
                    : rate;

            canvasGroup.alpha =
                Mathf.Lerp(
                    start,
                    end,
                    eased
                );

            yield return null;
        }

        canvasGroup.alpha = end;
        canvasGroup.interactable = visible;
        canvasGroup.blocksRaycasts = visible;

        fadeCoroutine = null;
    }

    /// <summary>
    /// Runs every non-hold frame whether the group is visible or not, so the colour is already
    /// moving when it fades in.
    /// </summary>
    private void UpdateLoopColor()
    {
        GameSession gameSession =
            GameSession.Instance;

        if (gameSession == null)
            return;

        GameSession.IntimacyState state =
            GetState(
                gameSession,
                targetKey
            );

        if (state == null)
            return;

        Color startColor;
        Color endColor;

        // Level 3 or higher uses the Lv3 pair, 2 uses Lv2, and any other value, including 0 or
        // negative, uses Lv1.
        if (state.level >= 3)
        {
            startColor = level3ColorA;
            endColor = level3ColorB;
        }
        else if (state.level == 2)
        {
            startColor = level2ColorA;
            endColor = level2ColorB;
        }
        else
        {
            startColor = level1ColorA;
            endColor = level1ColorB;
        }

        // Maps the sine from -1..1 to 0..1; with colorLoopSpeed 1 a full round trip takes 2π,
        // about 6.28 s, and at Time.time = π/2 t is 1, the end colour.
        float t =
            (Mathf.Sin(Time.time * colorLoopSpeed) + 1f)
            * 0.5f;

        Color loopColor =
            Color.Lerp(
                startColor,
                endColor,
                t
            );

        ApplyColor(loopColor);
    }

    private GameSession.IntimacyState GetState(
        GameSession gs,
        GameSession.CharacterKey key)
    {
        // Any key other than A or B reads intimacyC.
        if (key == GameSession.CharacterKey.A)
            return gs.intimacyA;

        if (key == GameSession.CharacterKey.B)
            return gs.intimacyB;

        return gs.intimacyC;
    }

    /// <summary>
    /// Only red, green and blue are replaced; each element keeps its own alpha, so per-element
    /// transparency and the CanvasGroup fade are untouched.
    /// </summary>
    private void ApplyColor(Color color)
    {
        if (graphics != null)
        {
            for (
                int i = 0;
                i < graphics.Length;
                i++
            )
            {
                if (graphics[i] == null)
                    continue;

                Color next = color;
                next.a = graphics[i].color.a;

                graphics[i].color = next;
            }
        }

        if (tmpTexts != null)
        {
            for (
                int i = 0;
                i < tmpTexts.Length;
                i++
            )
            {
                if (tmpTexts[i] == null)
                    continue;

                Color next = color;
                next.a = tmpTexts[i].color.a;

                tmpTexts[i].color = next;
            }
        }
    }

    /// <summary>
    /// Does not change currentlyVisible. If keepVisibleWhileBlackOut is off, the group keeps
    /// whatever alpha it had, possibly hidden.
    /// </summary>
    private void ForceThreeChanceBlackHold()
    {
        threeChanceBlackHold = true;

        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        if (targetObject != null)
            targetObject.SetActive(true);

        if (
            canvasGroup != null &&
            keepVisibleWhileBlackOut
        )
        {
            canvasGroup.alpha = visibleAlpha;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        ApplyBlack();
    }

    private void ClearThreeChanceBlackHold()
    {
        if (!threeChanceBlackHold)
            return;

        threeChanceBlackHold = false;

        // Visibility snaps to the current state rather than fading, and the loop colour is
        // restored in the same call so no extra black frame is shown.
        ApplyVisibilityImmediate(
            ShouldShowNow()
        );

        UpdateLoopColor();
    }

    /// <summary>
    /// Same alpha-preserving pass as ApplyColor, but always writing black.
    /// </summary>
    private void ApplyBlack()
    {
        if (graphics != null)
        {
            for (
                int i = 0;
                i < graphics.Length;
                i++
            )
            {
                if (graphics[i] == null)
                    continue;

                Color next = Color.black;
                next.a = graphics[i].color.a;

                graphics[i].color = next;
            }
        }

        if (tmpTexts != null)
        {
            for (
                int i = 0;
                i < tmpTexts.Length;
                i++
            )
            {
                if (tmpTexts[i] == null)
                    continue;

                Color next = Color.black;
                next.a = tmpTexts[i].color.a;

                tmpTexts[i].color = next;
            }
        }
    }
}
