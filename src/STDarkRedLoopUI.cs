/*
 * Drives the color of one UI Image from the GameManager state and the key held by GameSession.
 * State changes arrive through OnStateChanged and choose one effect in a fixed priority: a rainbow
 * loop for bonus states, a purple flash for UpperST, a fade to black followed by a black/deep-red
 * loop for ST, a key-based tint for CZ states, and otherwise a fade back to normalColor. Every
 * timed effect runs as the single coroutine kept in effectCoroutine, and each starter stops the
 * previous one first. A ThreeChance role fixed on bet sets a hold that paints the image black and
 * blocks all of these paths until a max bet clears it and the current state is applied again.
 */
using UnityEngine;
using UnityEngine.UI;

public class STDarkRedLoopUI : MonoBehaviour
{
    [Header("References")]
    public GameManager gameManager;
    public GameSession gameSession;
    public Image targetImage;

    [Header("Normal Display")]
    public Color normalColor = Color.white;

    [Header("Current Key")]
    [SerializeField]
    private string currentBackgroundKey = "A";

    [Header("CZ Key Tint")]
    public Color czColorA = new Color(0.25f, 0.55f, 1.0f, 1.0f);
    public Color czColorB = new Color(0.35f, 1.0f, 0.45f, 1.0f);
    public Color czColorC = new Color(1.0f, 0.35f, 0.45f, 1.0f);

    /// <summary>
    /// Lerp weight from normalColor toward the key color; with white and key A at 0.25 the tint is
    /// about (0.81, 0.89, 1.0).
    /// </summary>
    [Range(0f, 1f)]
    public float czTintStrength = 0.25f;
    public float czFadeSeconds = 1.2f;

    [Header("ST Black / Deep Red Loop")]
    public float fadeToBlackSeconds = 2.5f;
    public Color blackColor = new Color(0f, 0f, 0f, 1f);
    public Color deepRedColor = new Color(0.28f, 0f, 0f, 1f);
    /// <summary>
    /// Angular speed of the sine in radians per second; at 0.6 one black-to-red-to-black cycle
    /// lasts about 10.5 seconds.
    /// </summary>
    public float loopSpeed = 0.6f;

    [Range(0f, 1f)]
    public float effectAlpha = 0.85f;

    [Header("Bonus / Bonus Prepare Rainbow")]
    [Tooltip("Bonus / BonusPrepareRed / BonusPrepareBlue中の虹色スピード")]
    public float rainbowSpeed = 0.18f;
    [Tooltip("虹色の明るさ揺れ")]
    public float rainbowPulseSpeed = 2.0f;
    [Range(0f, 1f)]
    public float rainbowSaturation = 1.0f;
    [Range(0f, 1f)]
    public float rainbowMinValue = 0.65f;
    [Range(0f, 1f)]
    public float rainbowMaxValue = 1.0f;
    [Range(0f, 1f)]
    public float rainbowAlpha = 0.95f;

    [Header("Upper ST Purple Flash")]
    public Color upperPurpleDark = new Color(0.18f, 0f, 0.45f, 1f);
    public Color upperPurpleBright = new Color(0.95f, 0.25f, 1.0f, 1f);
    [Tooltip("上位STの紫ビカビカ速度。大きいほど速い")]
    public float upperPurpleFlashSpeed = 7.5f;
    [Range(0f, 1f)]
    public float upperPurpleAlpha = 1f;

    /// <summary>
    /// The one effect coroutine that writes the image color, or null when none is running.
    /// </summary>
    private Coroutine effectCoroutine;
    /// <summary>
    /// Every path that reads the key also writes it here, so the per-frame poll only reacts to a
    /// real change.
    /// </summary>
    private string lastDetectedKey = "";
    /// <summary>
    /// Set on a ThreeChance role and cleared on max bet; while true, polling, state handling and
    /// ApplyByCurrentState do nothing, and the running loops exit.
    /// </summary>
    private bool threeChanceHideHold = false;

    void Awake()
    {
        if (gameSession == null)
        {
            gameSession = GameSession.Instance;
        }

        currentBackgroundKey = GetKeyFromGameSession();
        lastDetectedKey = currentBackgroundKey;

        ApplyNormalDisplay();
    }

    void OnEnable()
    {
        if (gameSession == null)
        {
            gameSession = GameSession.Instance;
        }

        if (gameManager != null)
        {
            // Subscriptions are mirrored in OnDisable; with no GameManager assigned none are made
            // and ApplyByCurrentState falls back to the normal color.
            gameManager.OnStateChanged += HandleStateChanged;
            gameManager.OnRoleFixedOnBet += HandleRoleFixedOnBet;
            gameManager.OnMaxBetExecuted += HandleMaxBetExecuted;
        }

        currentBackgroundKey = GetKeyFromGameSession();
        lastDetectedKey = currentBackgroundKey;

        // OnStateChanged only reports later changes, so the effect for the state already in force
        // is applied here.
        ApplyByCurrentState();
    }

    void OnDisable()
    {
        if (gameManager != null)
        {
            gameManager.OnStateChanged -= HandleStateChanged;
            gameManager.OnRoleFixedOnBet -= HandleRoleFixedOnBet;
            gameManager.OnMaxBetExecuted -= HandleMaxBetExecuted;
        }
    }

    void Update()
    {
        // Key changes are not tracked while held; clearing the hold rereads the key through
        // ApplyByCurrentState.
        if (threeChanceHideHold)
        {
            return;
        }

        DetectKeyChangeFromGameSession();
    }

    /// <summary>
    /// With no GameManager a key change applies the tint at once; with one, only CZ and UpperCZ
    /// refade, and in other states the key is just recorded for the next CZ entry.
    /// </summary>
    private void DetectKeyChangeFromGameSession()
    {
        string newKey = GetKeyFromGameSession();

        if (newKey == lastDetectedKey)
        {
            return;
        }

        lastDetectedKey = newKey;
        currentBackgroundKey = newKey;

        if (gameManager == null)
        {
            ApplyCZTintImmediate(currentBackgroundKey);
            return;
        }

        if (IsCZState(gameManager.currentState))
        {
            FadeToCZTint(currentBackgroundKey);
        }
    }

    /// <summary>
    /// Retries GameSession.Instance lazily, then trims and uppercases the key, so " b " becomes
    /// "B"; a missing session, an empty key or any value other than A, B or C yields "A".
    /// </summary>
    private string GetKeyFromGameSession()
    {
        if (gameSession == null)
        {
            gameSession = GameSession.Instance;
        }

        if (gameSession == null)
        {
            return "A";
        }

        string key = gameSession.GetSelectedKeyString();

        if (string.IsNullOrEmpty(key))
        {
            return "A";
        }

        key = key.Trim().ToUpper();

        if (key != "A" && key != "B" && key != "C")
        {
            return "A";
        }

        return key;
    }

    private void HandleStateChanged(GameManager.GameState prev, GameManager.GameState now)
    {
        // The key is refreshed before the hold check, so it stays current even while held.
        currentBackgroundKey = GetKeyFromGameSession();
        lastDetectedKey = currentBackgroundKey;

        if (threeChanceHideHold)
        {
            return;
        }

        // The order of these checks sets the priority; unlike ApplyByCurrentState, CZ and normal
        // are reached through fades.
        if (IsRainbowState(now))
        {
            StartRainbowLoop();
            return;
        }

        if (IsUpperSTState(now))
        {
            StartUpperPurpleFlash();
            return;
        }

        if (IsSTDarkRedState(now))
        {
            StartFadeThenDarkRedLoop();
            return;
        }

        if (IsCZState(now))
        {
            FadeToCZTint(currentBackgroundKey);
            return;
        }

        FadeToNormal();
    }

    private void HandleRoleFixedOnBet(Role role, GameManager.GameState state)
    {
        if (role != Role.ThreeChance)
        {
            return;
        }

        ForceThreeChanceHideHold();
    }

    /// <summary>
    /// Any max bet clears the hold; it does nothing when no hold is active.
    /// </summary>
    private void HandleMaxBetExecuted(GameManager.GameState state)
    {
        ClearThreeChanceHideHold();
    }

    /// <summary>
    /// Uses the same priority as HandleStateChanged but sets the CZ tint at once, and with no
    /// GameManager it shows the plain normal color.
    /// </summary>
    private void ApplyByCurrentState()
    {
        if (threeChanceHideHold)
        {
            return;
        }

        currentBackgroundKey = GetKeyFromGameSession();
        lastDetectedKey = currentBackgroundKey;

        if (gameManager == null)
        {
            ApplyNormalDisplay();
            return;
        }

        GameManager.GameState state = gameManager.currentState;

        if (IsRainbowState(state))
        {
            StartRainbowLoop();
            return;
        }

        if (IsUpperSTState(state))
        {
            StartUpperPurpleFlash();
            return;
        }

        if (IsSTDarkRedState(state))
        {
            StartFadeThenDarkRedLoop();
            return;
        }

        if (IsCZState(state))
        {
            ApplyCZTintImmediate(currentBackgroundKey);
            return;
        }

        ApplyNormalDisplay();
    }

    private bool IsCZState(GameManager.GameState state)
    {
        return state == GameManager.GameState.CZ ||
               state == GameManager.GameState.UpperCZ;
    }

    private bool IsSTDarkRedState(GameManager.GameState state)
    {
        return state == GameManager.GameState.ST;
    }

    private bool IsRainbowState(GameManager.GameState state)
    {
        return state == GameManager.GameState.BonusPrepareRed ||
               state == GameManager.GameState.BonusPrepareBlue ||
               state == GameManager.GameState.Bonus;
    }

    private bool IsUpperSTState(GameManager.GameState state)
    {
        return state == GameManager.GameState.UpperST;
    }

    private Color GetCZBaseColorByKey(string key)
    {
        switch (key)
        {
            case "A":
                return czColorA;

            case "B":
                return czColorB;

            case "C":
                return czColorC;

            // Any key outside A to C gets the A color.
            default:
                return czColorA;
        }
    }

    /// <summary>
    /// Lerps normalColor toward the key color by czTintStrength, then keeps normalColor's alpha so
    /// the tint never changes transparency.
    /// </summary>
    private Color GetCZTintColor(string key)
    {
        Color baseColor = GetCZBaseColorByKey(key);
        Color tinted = Color.Lerp(normalColor, baseColor, czTintStrength);
        tinted.a = normalColor.a;
        return tinted;
    }

    /// <summary>
    /// Every effect starter calls this first, so at most one coroutine writes the image color at a
    /// time.
    /// </summary>
    private void StopCurrentEffect()
    {
        if (effectCoroutine != null)
        {
            StopCoroutine(effectCoroutine);
            effectCoroutine = null;
        }
    }

    private void StartFadeThenDarkRedLoop()
    {
        StopCurrentEffect();
        effectCoroutine = StartCoroutine(FadeThenDarkRedLoopRoutine());
    }

    private void StartRainbowLoop()
    {
        StopCurrentEffect();
        effectCoroutine = StartCoroutine(RainbowLoopRoutine());
    }

    private void StartUpperPurpleFlash()
    {
        StopCurrentEffect();
        effectCoroutine = StartCoroutine(UpperPurpleFlashRoutine());
    }

    private void FadeToCZTint(string key)
    {
        StopCurrentEffect();
        Color czTint = GetCZTintColor(key);
        effectCoroutine = StartCoroutine(FadeToColorRoutine(czTint, czFadeSeconds));
    }

    private void FadeToNormal()
    {
        StopCurrentEffect();
        effectCoroutine = StartCoroutine(FadeToColorRoutine(normalColor, czFadeSeconds));
    }

    private void ApplyNormalDisplay()
    {
        if (targetImage == null)
        {
            return;
        }

        targetImage.enabled = true;
        targetImage.color = normalColor;
    }

    private void ApplyCZTintImmediate(string key)
    {
        if (targetImage == null)
        {
            return;
        }

        targetImage.enabled = true;
        targetImage.color = GetCZTintColor(key);
    }

    /// <summary>
    /// Two phases: an eased fade from whatever color the image has now to black at effectAlpha,
    /// then an endless black/deep-red pulse for as long as the state stays ST and no hold is set.
    /// </summary>
    private System.Collections.IEnumerator FadeThenDarkRedLoopRoutine()
    {
        if (targetImage == null)
        {
            yield break;
        }

        targetImage.enabled = true;

        Color startColor = targetImage.color;
        Color targetBlack = blackColor;
        targetBlack.a = effectAlpha;

        float timer = 0f;

        while (timer < fadeToBlackSeconds)
        {
            // Leaving ST, losing the GameManager or a hold mid-fade hands over to FadeToNormal;
            // under a hold that fade exits on its first frame, so the hold's black stays.
            if (gameManager == null || !IsSTDarkRedState(gameManager.currentState) || threeChanceHideHold)
            {
                FadeToNormal();
                yield break;
            }

            timer += Time.deltaTime;
            float t = Mathf.Clamp01(timer / fadeToBlackSeconds);
            // SmoothStep eases both ends of the fade, e.g. a linear 0.5 stays 0.5 while 0.25
            // becomes about 0.16.
            t = Mathf.SmoothStep(0f, 1f, t);

            targetImage.color = Color.Lerp(startColor, targetBlack, t);
            yield return null;
        }

        while (gameManager != null && IsSTDarkRedState(gameManager.currentState) && !threeChanceHideHold)
        {
            // Maps the sine from -1..1 to 0..1 and eases it so the color lingers at black and at
            // red; Time.time makes the phase absolute, e.g. at 2.618 s with speed 0.6 the sine is
            // 1 and the color is pure deep red.
            float wave = (Mathf.Sin(Time.time * loopSpeed) + 1f) * 0.5f;
            wave = Mathf.SmoothStep(0f, 1f, wave);

            Color loopColor = Color.Lerp(blackColor, deepRedColor, wave);
            // effectAlpha replaces the alpha of both endpoint colors.
            loopColor.a = effectAlpha;

            targetImage.color = loopColor;
            yield return null;
        }

        // Reached once the state leaves ST or a hold is set.
        FadeToNormal();
    }

    private System.Collections.IEnumerator RainbowLoopRoutine()
    {
        if (targetImage == null)
        {
            yield break;
        }

        targetImage.enabled = true;

        while (gameManager != null && IsRainbowState(gameManager.currentState) && !threeChanceHideHold)
        {
            // The hue wraps through the whole color wheel every 1/rainbowSpeed seconds, about 5.6
            // seconds at 0.18.
            float hue = Mathf.Repeat(Time.time * rainbowSpeed, 1f);

            float pulse = (Mathf.Sin(Time.time * rainbowPulseSpeed) + 1f) * 0.5f;
            pulse = Mathf.SmoothStep(0f, 1f, pulse);

            // Brightness swings between the min and max values; at pulse 0.5 with defaults it is
            // 0.825.
            float value = Mathf.Lerp(rainbowMinValue, rainbowMaxValue, pulse);
            Color rainbow = Color.HSVToRGB(hue, rainbowSaturation, value);
            rainbow.a = rainbowAlpha;

            targetImage.color = rainbow;
            yield return null;
        }

        FadeToNormal();
    }

    private System.Collections.IEnumerator UpperPurpleFlashRoutine()
    {
        if (targetImage == null)
        {
            yield break;
        }

        targetImage.enabled = true;

        while (gameManager != null && IsUpperSTState(gameManager.currentState) && !threeChanceHideHold)
        {
            float flash = (Mathf.Sin(Time.time * upperPurpleFlashSpeed) + 1f) * 0.5f;
            // Raising to the power 0.35 pushes values toward 1 so the bright phase dominates, e.g.
            // 0.1 becomes about 0.45.
            flash = Mathf.Pow(flash, 0.35f);

            Color c = Color.Lerp(upperPurpleDark, upperPurpleBright, flash);
            c.a = upperPurpleAlpha;

            targetImage.color = c;
            yield return null;
        }

        FadeToNormal();
    }

    /// <summary>
    /// Fades from the current image color with SmoothStep easing; a zero or negative duration sets
    /// the target at once, and a finished fade clears effectCoroutine itself.
    /// </summary>
    private System.Collections.IEnumerator FadeToColorRoutine(Color targetColor, float seconds)
    {
        if (targetImage == null)
        {
            yield break;
        }

        targetImage.enabled = true;

        Color startColor = targetImage.color;

        if (seconds <= 0f)
        {
            targetImage.color = targetColor;
            effectCoroutine = null;
            yield break;
        }

        float timer = 0f;

        while (timer < seconds)
        {
            // A hold ends the fade without touching the color, leaving the black the hold set.
            if (threeChanceHideHold)
            {
                yield break;
            }

            timer += Time.deltaTime;
            float t = Mathf.Clamp01(timer / seconds);
            t = Mathf.SmoothStep(0f, 1f, t);

            targetImage.color = Color.Lerp(startColor, targetColor, t);
            yield return null;
        }

        targetImage.color = targetColor;
        effectCoroutine = null;
    }

    /// <summary>
    /// The flag is raised first so any loop checking it exits, then the running effect is stopped
    /// and the image is painted opaque black whatever normalColor is.
    /// </summary>
    private void ForceThreeChanceHideHold()
    {
        threeChanceHideHold = true;
        StopCurrentEffect();

        if (targetImage != null)
        {
            targetImage.enabled = true;
            targetImage.color = Color.black;
        }
    }

    /// <summary>
    /// Does nothing without an active hold; otherwise reapplies the current state, with a CZ tint
    /// set at once instead of faded.
    /// </summary>
    private void ClearThreeChanceHideHold()
    {
        if (!threeChanceHideHold)
        {
            return;
        }

        threeChanceHideHold = false;
        ApplyByCurrentState();
    }
}
