/*
 * Darkens a full-screen image, its colour forced to black, to targetAlpha while GameManager is in
 * ST, UpperCZ or UpperST, fading in over fadeSeconds and clearing instantly in any other state.
 * Only OnStateChanged drives it, plus an immediate apply on enable; nothing polls the state. The
 * public ForceThreeChanceDimHold and ClearThreeChanceDimHold pin the image at threeChanceAlpha and
 * make state events ignore it until cleared, after which it snaps to the current state's alpha
 * without a fade.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class StateDimmer : MonoBehaviour
{
    [Header("References")]
    public GameManager gameManager;

    [Tooltip("画面全体にかぶせる黒Image")]
    public Image dimImage;

    [Header("Dim Settings")]
    [Range(0f, 1f)]
    public float targetAlpha = 0.45f;

    [Min(0.01f)]
    public float fadeSeconds = 2f;

    [Header("Three Chance Dim")]
    [Tooltip("三連チャンス目成立時に一瞬で消灯させる暗さ")]
    [Range(0f, 1f)]
    public float threeChanceAlpha = 0.55f;

    private Coroutine fadeCoroutine;
    private bool holdThreeChanceDim = false;

    private void Awake()
    {
        if (dimImage != null)
        {
            // Starts fully transparent with raycasts off, so the overlay never blocks clicks on
            // the UI beneath.
            dimImage.color = new Color(0f, 0f, 0f, 0f);
            dimImage.raycastTarget = false;
        }
    }

    private void OnEnable()
    {
        if (gameManager != null)
            gameManager.OnStateChanged += HandleStateChanged;

        // Applied without a fade so enabling mid-state shows the right darkness at once.
        ApplyStateImmediate();
    }

    private void OnDisable()
    {
        if (gameManager != null)
            gameManager.OnStateChanged -= HandleStateChanged;

        // Clearing the handle means OnEnable starts with no fade recorded as running.
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }
    }

    private void HandleStateChanged(
        GameManager.GameState prev,
        GameManager.GameState now)
    {
        // 三連チャンス目成立時の暗さを保持している間は、
        // 通常の状態遷移では変更しない。
        if (holdThreeChanceDim)
            return;

        // Dimming fades in, but leaving a dim state clears the overlay in one step.
        if (ShouldDim(now))
            StartFadeTo(targetAlpha);
        else
            TurnOnImmediate();
    }

    private void ApplyStateImmediate()
    {
        // Both references are required; with either missing, the alpha is left as it is.
        if (gameManager == null || dimImage == null)
            return;

        if (holdThreeChanceDim)
        {
            SetAlpha(threeChanceAlpha);
            return;
        }

        if (ShouldDim(gameManager.currentState))
            SetAlpha(targetAlpha);
        else
            SetAlpha(0f);
    }

    private bool ShouldDim(GameManager.GameState state)
    {
        return state == GameManager.GameState.ST ||
               state == GameManager.GameState.UpperCZ ||
               state == GameManager.GameState.UpperST;
    }

    public void ForceThreeChanceDimHold()
    {
        holdThreeChanceDim = true;

        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        SetAlpha(threeChanceAlpha);
    }

    /// <summary>
    /// Stops any fade and snaps straight to the current state's alpha; a call without an active
    /// hold does nothing.
    /// </summary>
    public void ClearThreeChanceDimHold()
    {
        if (!holdThreeChanceDim)
            return;

        holdThreeChanceDim = false;

        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        if (gameManager != null && ShouldDim(gameManager.currentState))
            SetAlpha(targetAlpha);
        else
            SetAlpha(0f);
    }

    private void StartFadeTo(float alpha)
    {
        if (dimImage == null)
            return;

        if (fadeCoroutine != null)
            StopCoroutine(fadeCoroutine);

        fadeCoroutine = StartCoroutine(FadeTo(alpha));
    }

    /// <summary>
    /// Example: from 0 to targetAlpha 0.45 over 2 s, at 1 s normalized is 0.5, SmoothStep gives
    /// 0.5, so alpha is 0.225. The inspector minimum of 0.01 on fadeSeconds keeps the division
    /// positive.
    /// </summary>
    private IEnumerator FadeTo(float alpha)
    {
        float startAlpha = dimImage.color.a;
        float t = 0f;

        while (t < fadeSeconds)
        {
            t += Time.deltaTime;
            float normalized = Mathf.Clamp01(t / fadeSeconds);

            // SmoothStepなら開始と終了がふんわり
            float eased = Mathf.SmoothStep(0f, 1f, normalized);

            SetAlpha(Mathf.Lerp(startAlpha, alpha, eased));
            yield return null;
        }

        SetAlpha(alpha);
        fadeCoroutine = null;
    }

    // 暗くしない状態になったら即座に消す。
    private void TurnOnImmediate()
    {
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        SetAlpha(0f);
    }

    /// <summary>
    /// Red, green and blue are always reset to zero and alpha is clamped to 0..1, whatever colour
    /// the image had.
    /// </summary>
    private void SetAlpha(float alpha)
    {
        if (dimImage == null)
            return;

        Color c = dimImage.color;
        c.r = 0f;
        c.g = 0f;
        c.b = 0f;
        c.a = Mathf.Clamp01(alpha);
        dimImage.color = c;
    }
}
