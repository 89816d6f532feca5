/*
 * Tints one Image with a colour picked from the session's selected character key and fades its
 * alpha between visibleAlpha and hiddenAlpha according to the game state. State changes arrive
 * through GameManager events and through an Update poll that compares against lastState, and the
 * two paths keep lastState in step so one change starts one fade. Key changes are polled each
 * frame and recolour the image without changing its visibility. Fixing the ThreeChance role paints
 * the image solid black and sets a hold that blocks polling, state handling and the enable-time
 * refresh until a max bet clears it and reapplies the current state at once.
 */
using UnityEngine;
using UnityEngine.UI;

public class CharacterKeyColorFadeUI : MonoBehaviour
{
    [Header("References")]
    public GameManager gameManager;
    public GameSession gameSession;
    public Image targetImage;

    [Header("Character Colors")]
    public Color colorA = new Color(0.25f, 0.55f, 1.00f, 1f);
    public Color colorB = new Color(0.35f, 1.00f, 0.45f, 1f);
    public Color colorC = new Color(1.00f, 0.35f, 0.45f, 1f);

    [Header("Alpha")]
    [Range(0f, 1f)]
    public float visibleAlpha = 1f;

    [Range(0f, 1f)]
    public float hiddenAlpha = 0f;

    [Header("Fade")]
    public float fadeOutSeconds = 2.5f;
    public float fadeInSeconds = 1.2f;
    public float colorChangeSeconds = 0.4f;

    /// <summary>
    /// currentKey picks the colour; lastDetectedKey is what the poll compares the session key
    /// against. Both start at "A", the same fallback GetKeyFromGameSession returns.
    /// </summary>
    private string currentKey = "A";
    private string lastDetectedKey = "A";
    private Coroutine fadeCoroutine;

    private bool threeChanceHideHold = false;
    private GameManager.GameState lastState;
    /// <summary>
    /// Stays false until a GameManager state has been read, so the first poll applies that state
    /// without a fade instead of comparing against an unset default.
    /// </summary>
    private bool hasLastState = false;

    private void Awake()
    {
        ResolveReferences();
        // Reading key and state here gives the image its correct colour and alpha before the first
        // frame.
        currentKey = GetKeyFromGameSession();
        lastDetectedKey = currentKey;

        if (gameManager != null)
        {
            lastState = gameManager.currentState;
            hasLastState = true;
        }

        ApplyImmediateByCurrentState();
    }

    private void OnEnable()
    {
        ResolveReferences();

        if (gameManager != null)
        {
            // Every handler added here is removed in OnDisable, so a disabled component receives
            // no events.
            gameManager.OnStateChanged += HandleStateChanged;
            gameManager.OnRoleFixedOnBet += HandleRoleFixedOnBet;
            gameManager.OnMaxBetExecuted += HandleMaxBetExecuted;

            // Refreshing lastState means a state entered while disabled is applied instantly
            // below, not faded in by the next poll.
            lastState = gameManager.currentState;
            hasLastState = true;
        }

        currentKey = GetKeyFromGameSession();
        lastDetectedKey = currentKey;

        ApplyImmediateByCurrentState();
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
        // While the black hold is set, neither state nor key changes are polled, so nothing
        // repaints the black fill.
        if (threeChanceHideHold)
            return;

        ResolveReferences();
        DetectStateChangeFallback();
        DetectKeyChange();
    }

    private void ResolveReferences()
    {
        if (gameSession == null)
            gameSession = GameSession.Instance;
    }

    /// <summary>
    /// Catches state changes that did not arrive as events; when the event did fire,
    /// HandleStateChanged already stored the new state, so this check sees no difference and starts
    /// no second fade.
    /// </summary>
    private void DetectStateChangeFallback()
    {
        if (gameManager == null)
            return;

        if (!hasLastState)
        {
            lastState = gameManager.currentState;
            hasLastState = true;
            ApplyState(gameManager.currentState, animate: false);
            return;
        }

        if (lastState == gameManager.currentState)
            return;

        lastState = gameManager.currentState;
        ApplyState(gameManager.currentState, animate: true);
    }

    private void DetectKeyChange()
    {
        string gsKey = GetKeyFromGameSession();

        if (gsKey == lastDetectedKey)
            return;

        lastDetectedKey = gsKey;
        currentKey = gsKey;

        if (targetImage == null)
            return;

        // In a hide state the image stays at hiddenAlpha and only its hue follows the new key,
        // applied in one step.
        if (IsCurrentStateHidden())
        {
            Color c = GetCharacterColor(currentKey);
            c.a = hiddenAlpha;  // 非表示フェード中は消したまま色だけ更新

            // A fade still running toward the hide state would paint the old colour over this.
            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
                fadeCoroutine = null;
            }

            targetImage.enabled = true;
            targetImage.color = c;
        }
        else
        {
            // Otherwise the colour fades to the new key at visibleAlpha over colorChangeSeconds,
            // replacing any fade still running.
            FadeToCharacterColor(visibleAlpha, colorChangeSeconds);
        }
    }

    /// <summary>
    /// Fills gameSession lazily, then trims and upper-cases the key, so " b" becomes "B"; null,
    /// empty or anything other than A, B or C gives "A".
    /// </summary>
    private string GetKeyFromGameSession()
    {
        if (gameSession == null)
            gameSession = GameSession.Instance;

        if (gameSession == null)
            return "A";

        string key = gameSession.GetSelectedKeyString();

        if (string.IsNullOrEmpty(key))
            return "A";

        key = key.Trim().ToUpper();

        if (key != "A" && key != "B" && key != "C")
            return "A";

        return key;
    }

    private void HandleStateChanged(
        GameManager.GameState prev,
        GameManager.GameState now)
    {
        // lastState is stored even during the hold, so after the hold clears the poll does not
        // treat this state as a fresh change.
        lastState = now;
        hasLastState = true;

        if (threeChanceHideHold)
            return;

        ApplyState(now, animate: true);
    }

    private void HandleRoleFixedOnBet(
        Role role,
        GameManager.GameState state)
    {
        if (role != Role.ThreeChance)
            return;

        ForceThreeChanceHideHold();
    }

    private void HandleMaxBetExecuted(GameManager.GameState state)
    {
        ClearThreeChanceHideHold();
    }

    /// <summary>
    /// Re-reads the key so the colour matches the current selection, and syncs lastDetectedKey so
    /// DetectKeyChange does not start a second fade for the same key.
    /// </summary>
    private void ApplyState(
        GameManager.GameState state,
        bool animate)
    {
        if (threeChanceHideHold)
            return;

        currentKey = GetKeyFromGameSession();
        lastDetectedKey = currentKey;

        if (IsHideState(state))
        {
            // Example: entering Bonus fades from the colour on screen to the key colour at
            // hiddenAlpha, 0 by default, over fadeOutSeconds, 2.5 s by default.
            if (animate)
                FadeToCharacterColor(hiddenAlpha, fadeOutSeconds);
            else
                ApplyImmediate(hiddenAlpha);

            return;
        }

        if (animate)
            FadeToCharacterColor(visibleAlpha, fadeInSeconds);
        else
            ApplyImmediate(visibleAlpha);
    }

    private void ApplyImmediateByCurrentState()
    {
        // 三連チャンス確定後の黒ベタを、後から発火したAwake / OnEnableで上書きしない。
        if (threeChanceHideHold)
            return;

        // Without a GameManager the image is simply shown at visibleAlpha.
        if (gameManager == null)
        {
            ApplyImmediate(visibleAlpha);
            return;
        }

        ApplyState(gameManager.currentState, animate: false);
    }

    private void ApplyImmediate(float alpha)
    {
        if (targetImage == null)
            return;

        Color c = GetCharacterColor(currentKey);
        c.a = alpha;

        targetImage.enabled = true;
        targetImage.color = c;
    }

    private bool IsCurrentStateHidden()
    {
        if (gameManager == null)
            return false;

        return IsHideState(gameManager.currentState);
    }

    /// <summary>
    /// Any state not listed here, including ones added later to the enum, counts as visible.
    /// </summary>
    private bool IsHideState(GameManager.GameState state)
    {
        return
            state == GameManager.GameState.ST ||
            state == GameManager.GameState.BonusPrepareRed ||
            state == GameManager.GameState.BonusPrepareBlue ||
            state == GameManager.GameState.Bonus ||
            state == GameManager.GameState.UpperST;
    }

    private Color GetCharacterColor(string key)
    {
        switch (key)
        {
            case "B":
                return colorB;

            case "C":
                return colorC;

            // Unknown keys fall back to colorA.
            case "A":
            default:
                return colorA;
        }
    }

    private void FadeToCharacterColor(float targetAlpha, float seconds)
    {
        if (targetImage == null)
            return;

        // Only one coroutine may write the colour, so any running fade is stopped before starting
        // the next.
        if (fadeCoroutine != null)
            StopCoroutine(fadeCoroutine);

        Color nextColor = GetCharacterColor(currentKey);
        nextColor.a = targetAlpha;

        fadeCoroutine = StartCoroutine(FadeColorRoutine(nextColor, seconds));
    }

    private System.Collections.IEnumerator FadeColorRoutine(
        Color targetColor,
        float seconds)
    {
        if (targetImage == null)
            yield break;

        targetImage.enabled = true;

        // Starting from the colour on screen lets an interrupted fade continue without a jump.
        Color startColor = targetImage.color;

        // A zero or negative duration sets the target at once and avoids dividing by zero.
        if (seconds <= 0f)
        {
            targetImage.color = targetColor;
            fadeCoroutine = null;
            yield break;
        }

        float timer = 0f;

        while (timer < seconds)
        {
            // 黒ベタへ移行したらここで中断する。
            if (threeChanceHideHold)
                yield break;

            timer += Time.deltaTime;
            // Clamping keeps a long last frame from overshooting; the target is then set exactly
            // after the loop.
            float t = Mathf.Clamp01(timer / seconds);

            targetImage.color = Color.Lerp(startColor, targetColor, t);
            yield return null;
        }

        targetImage.color = targetColor;
        fadeCoroutine = null;
    }

    /// <summary>
    /// The running fade is stopped first so it cannot repaint; black is opaque regardless of
    /// visibleAlpha.
    /// </summary>
    private void ForceThreeChanceHideHold()
    {
        threeChanceHideHold = true;

        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        if (targetImage != null)
        {
            targetImage.enabled = true;
            targetImage.color = Color.black;
        }
    }

    private void ClearThreeChanceHideHold()
    {
        if (!threeChanceHideHold)
            return;

        // The flag must be cleared before reapplying, since ApplyImmediateByCurrentState and
        // ApplyState return early while it is set.
        threeChanceHideHold = false;
        ApplyImmediateByCurrentState();
    }
}
