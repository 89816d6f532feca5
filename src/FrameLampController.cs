/*
 * Drives two sets of UI image overlays as frame lamps. The dim images carry a tint whose alpha
 * sets how dark the frame is, and the flash images carry a coloured glow. A looping mode
 * coroutine, one-off flash or blink coroutines, a timed dim lift, a hold state and a blackout lock
 * all paint these same images. Each entry point stops the coroutines it would clash with before
 * starting its own. Flashes and the hold restart the current mode when they end. While the
 * blackout lock is set, mode starts, flashes and blinks are refused until RestoreByCurrentMode
 * clears it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class FrameLampController : MonoBehaviour
{
    [Header("Overlays (multiple)")]
    public Image[] dimImages;
    public Image[] flashImages;

    [Header("Dim Tint (Normal Off)")]
    public Color dimTint = new Color(0.03f, 0.07f, 0.15f, 1f);

    [Header("Default Dim (Normal)")]
    [Range(0f, 1f)] public float defaultDimAlpha = 0.55f;

    /// <summary>
    /// Each handle tracks the one running coroutine of its kind so a later call can stop it before
    /// starting another.
    /// </summary>
    private Coroutine _flashCo;
    private Coroutine _modeCo;
    private Coroutine _dimCo;

    public enum Mode
    {
        None = 0,
        CZ_Random,
        ST_RandomHard,
        Bonus_RandomHard,
        Upper_PurpleHard // 上層（紫）
    }

    public enum NormalVisual
    {
        Day = 0,
        Evening = 1,
        Night = 2
    }

    /// <summary>
    /// Set by SetMode even while blacked out, so the stored mode can resume later.
    /// </summary>
    private Mode _mode = Mode.None;

    [Header("Normal Visual Tints")]
    public NormalVisual normalVisual = NormalVisual.Day;
    public Color dayTint     = new Color(0.03f, 0.07f, 0.15f, 1f);
    public Color eveningTint = new Color(0.18f, 0.08f, 0.05f, 1f);
    public Color nightTint   = new Color(0.02f, 0.03f, 0.10f, 1f);

    // HOLD（不 hide）
    private bool _holdActive = false;
    /// <summary>
    /// A running random-mode loop repaints the flash images from these hold values each frame while
    /// _holdActive is true.
    /// </summary>
    private Color _holdColor = Color.clear;
    private float _holdAlpha = 0f;
    private float _holdDim = 0.55f;

    // === 黑幕覆蓋鎖 ===
    private bool _blackoutLocked = false;

    public bool IsHolding => _holdActive;
    public Mode CurrentMode => _mode;

    void Awake()
    {
        // Awake runs before OnEnable, so this paints the resting look once before OnEnable
        // restarts the mode.
        ApplyNormalVisualTint();
        ApplyDim(defaultDimAlpha);
        SetFlashAlpha(0f);
    }

    void OnEnable()
    {
        ApplyNormalVisualTint();
        ForceRestartMode();
    }

    public void ForceRestartMode()
    {
        // Other calls go through here to resume a mode, so a blackout also blocks those resumes.
        if (_blackoutLocked) return;

        ApplyNormalVisualTint();

        if (_mode == Mode.None)
        {
            StopMode();
            ApplyDim(defaultDimAlpha);
            SetFlashAlpha(0f);
            SetFlashAlpha(0f);
        }
        else
        {
            StartMode(_mode, true);
        }
    }

    public void SetMode(Mode mode)
    {
        _mode = mode;

        // The mode is stored before the lock check, so RestoreByCurrentMode starts it once the
        // blackout ends.
        if (_blackoutLocked) return;
        StartMode(mode, false);
    }

    private void StartMode(Mode mode, bool force)
    {
        if (_blackoutLocked) return;

        _mode = mode;
        
        // HoldOff clears the flag before it restarts the mode, so the nested StartMode does not
        // recurse again. The StopMode below then stops whatever that nested call started.
        if (_holdActive) HoldOff();

        StopMode();

        ApplyDim(defaultDimAlpha);
        SetFlashAlpha(0f);

        // None only resets the overlays to rest and leaves no coroutine running.
        if (_mode == Mode.None) return;

        switch (_mode)
        {
            case Mode.CZ_Random:
                _modeCo = StartCoroutine(ModeRandomRoutineRealtime(
                    baseColor:new Color(1f,1f,1f),
                    minWait:0.18f, maxWait:0.42f,
                    minAlpha:0.06f, maxAlpha:0.28f,
                    liftDimTo:0.40f));
                break;

            case Mode.ST_RandomHard:
                _modeCo = StartCoroutine(ModePulseRoutineRealtime(
                    baseColor:new Color(1f,0.35f,0.75f),
                    speed:0.9f,
                    minAlpha:0.08f, maxAlpha:0.45f,
                    liftDimTo:0.32f));
                break;

            case Mode.Bonus_RandomHard:
                _modeCo = StartCoroutine(ModeRainbowRoutineRealtime(
                    speed:0.45f,
                    minAlpha:0.20f, maxAlpha:0.80f,
                    liftDimTo:0.20f));
                break;
                
            case Mode.Upper_PurpleHard:
                _modeCo = StartCoroutine(ModeRandomRoutineRealtime(
                    baseColor:new Color(0.75f, 0f, 1f),
                    minWait:0.015f, maxWait:0.050f,
                    minAlpha:0.35f, maxAlpha:1.00f,
                    liftDimTo:0.05f));
                break;
                
        }
    }

    private void StopMode()
    {
        if (_modeCo != null) StopCoroutine(_modeCo);
        _modeCo = null;
    }

    // -------------------------
    // 效果（Realtime 版）
    // -------------------------
    public void PlayBell()
    {
        // Each on/off cycle takes 2 × 0.05 = 0.1 s, so 0.9 s of blinking gives about nine cycles.
        // The dim is lifted to 0.12 for the same 0.9 s.
        FlashBlink(Color.yellow, 0.05f, 0.9f, flashAlpha: 0.9f, liftDimTo: 0.12f);
    }

    public void PlayReplayHold()
    {
        HoldOn(color: Color.blue, alpha: 0.65f, dimWhileHold: 0.25f);
    }

    public void PlayChanceSingle()
    {
        FlashBlink(new Color(0.7f,0f,1f), 0.03f, 0.5f, flashAlpha:1f, liftDimTo:0.08f);
    }

    public void PlayChanceComplex()
    {
        FlashBlink(new Color(0.7f,0f,1f), 0.03f, 1f, flashAlpha:1f, liftDimTo:0.08f);
    }

    /// <summary>
    /// Hold has no timer: the colour and dim stay until HoldOff or a call that runs it. It does not
    /// check the blackout lock.
    /// </summary>
    public void HoldOn(Color color, float alpha, float dimWhileHold)
    {
        // Stopping the flash and dim-lift coroutines first keeps them from overwriting the hold
        // colour when they finish.
        StopFlash();
        StopDimLift();

        _holdActive = true;
        _holdColor = color;
        _holdAlpha = Mathf.Clamp01(alpha);
        _holdDim = Mathf.Clamp01(dimWhileHold);

        ApplyDim(_holdDim);
        SetFlashColor(_holdColor, _holdAlpha);
    }

    public void HoldOff()
    {
        _holdActive = false;
        SetFlashAlpha(0f);

        ApplyNormalVisualTint();
        ApplyDim(defaultDimAlpha);

        // A mode stopped by the hold's caller is resumed here. With Mode.None the overlays simply
        // stay at rest.
        if (_mode != Mode.None) ForceRestartMode();
    }

    public void FlashOnce(Color c, float duration, float flashAlpha = 0.8f, float liftDimTo = 0.15f)
    {
        if (_blackoutLocked) return;
        if (_holdActive) HoldOff();

        // The mode loop paints the same images every frame, so it is stopped for the flash; the
        // flash's end restarts it.
        StopMode();
        StopFlash();
        StopDimLift();

        _flashCo = StartCoroutine(FlashOnceRoutineRealtime(c, duration, flashAlpha));
        // The dim lift runs beside the flash for the same duration, and each ends on its own.
        _dimCo = StartCoroutine(LiftDimRoutineRealtime(liftDimTo, duration));
    }

    private IEnumerator FlashOnceRoutineRealtime(Color c, float duration, float a)
    {
        SetFlashColor(c, a);

        yield return new WaitForSecondsRealtime(duration);

        SetFlashAlpha(0f);

        // This resumes the mode loop that FlashOnce stopped, or stays at rest if the mode is None.
        if (_mode != Mode.None) ForceRestartMode();
    }

    public void FlashBlink(Color c, float speed, float time, float flashAlpha = 0.9f, float liftDimTo = 0.10f)
    {
        if (_blackoutLocked) return;
        if (_holdActive) HoldOff();

        // The mode loop paints the same images every frame, so it is stopped for the blink; the
        // blink's end restarts it.
        StopMode();
        StopFlash();
        StopDimLift();

        _flashCo = StartCoroutine(BlinkRoutineRealtime(c, speed, time, flashAlpha));
        _dimCo   = StartCoroutine(LiftDimRoutineRealtime(liftDimTo, time));
    }

    /// <summary>
    /// The time spent is counted as 2 × speed per cycle, not as measured time. A speed of zero or
    /// below never advances t, so the blink does not end by itself.
    /// </summary>
    private IEnumerator BlinkRoutineRealtime(Color c, float speed, float time, float a)
    {
        float t = 0f;
        while (t < time)
        {
            SetFlashColor(c, a);
            yield return new WaitForSecondsRealtime(speed);

            SetFlashAlpha(0f);
            yield return new WaitForSecondsRealtime(speed);

            t += (speed * 2f);
        }

        SetFlashAlpha(0f);
        if (_mode != Mode.None) ForceRestartMode();
    }

    public void BlackoutNow(float dimAlpha = 1f)
    {
        _blackoutLocked = true;
        // The flag is cleared directly instead of through HoldOff, so no mode restart is triggered
        // under the blackout.
        _holdActive = false;

        StopFlash();
        StopDimLift();
        StopMode();

        SetFlashAlpha(0f);
        ApplyBlackout(Mathf.Clamp01(dimAlpha));
    }

    public void RestoreByCurrentMode()
    {
        _blackoutLocked = false;

        SetFlashAlpha(0f);
        ApplyNormalVisualTint();
        ApplyDim(defaultDimAlpha);

        // This restarts the stored mode, including one chosen by SetMode during the blackout.
        ForceRestartMode();
    }

    /// <summary>
    /// The loop runs while any mode is set and is ended by StopMode when the mode changes.
    /// Upper_PurpleHard waits 0.015–0.05 s per half, so it flickers much faster than CZ_Random at
    /// 0.18–0.42 s.
    /// </summary>
    private IEnumerator ModeRandomRoutineRealtime(Color baseColor, float minWait, float maxWait, float minAlpha, float maxAlpha, float liftDimTo)
    {
        while (_mode != Mode.None)
        {
            if (_holdActive)
            {
                SetFlashColor(_holdColor, _holdAlpha);
                ApplyDim(_holdDim);
                yield return null;
                continue;
            }

            float a = Random.Range(minAlpha, maxAlpha);
            SetFlashColor(baseColor, a);
            ApplyDim(liftDimTo);

            yield return new WaitForSecondsRealtime(Random.Range(minWait, maxWait));

            // If a hold began during the wait, the glow is not cleared, and the next pass repaints
            // the hold colour.
            if (_holdActive) continue;

            SetFlashAlpha(0f);
            ApplyDim(defaultDimAlpha);

            yield return new WaitForSecondsRealtime(Random.Range(minWait, maxWait));
        }

        SetFlashAlpha(0f);
        ApplyDim(defaultDimAlpha);
    }

    private IEnumerator ModePulseRoutineRealtime(Color baseColor, float speed, float minAlpha, float maxAlpha, float liftDimTo)
    {
        float t = 0f;
        // This ends by itself once _mode leaves ST_RandomHard, so the reset after the loop runs
        // even without StopMode.
        while (_mode == Mode.ST_RandomHard)
        {
            if (_holdActive)
            {
                yield return null;
                continue;
            }

            // Unscaled time keeps the pulse running when Time.timeScale is zero. At speed 0.9 one
            // sine period lasts 2π/0.9 ≈ 7 s.
            t += Time.unscaledDeltaTime * speed;
            // Maps sin from −1..1 to 0..1. At t = 0, v = 0.5, and SmoothStep keeps 0.5, giving
            // alpha 0.08 + 0.5 × 0.37 = 0.265.
            float v = (Mathf.Sin(t) + 1f) * 0.5f;
            v = Mathf.SmoothStep(0f, 1f, v);

            float a = Mathf.Lerp(minAlpha, maxAlpha, v);
            SetFlashColor(baseColor, a);
            ApplyDim(liftDimTo);

            yield return null;
        }

        SetFlashAlpha(0f);
        ApplyDim(defaultDimAlpha);
    }

    private IEnumerator ModeRainbowRoutineRealtime(float speed, float minAlpha, float maxAlpha, float liftDimTo)
    {
        float hue = 0f;

        while (_mode == Mode.Bonus_RandomHard)
        {
            if (_holdActive)
            {
                yield return null;
                continue;
            }

            // At speed 0.45 the hue goes once around the wheel in about 2.2 s, and subtracting 1
            // keeps it in 0..1.
            hue += Time.unscaledDeltaTime * speed;
            if (hue > 1f) hue -= 1f;
            Color c = Color.HSVToRGB(hue, 0.85f, 1f);

            // Brightness follows absolute unscaled time at 1.4 rad/s, a period of about 4.5 s,
            // independent of the hue cycle.
            float v = (Mathf.Sin(Time.unscaledTime * 1.4f) + 1f) * 0.5f;
            v = Mathf.SmoothStep(0f, 1f, v);
            float a = Mathf.Lerp(minAlpha, maxAlpha, v);

            SetFlashColor(c, a);
            ApplyDim(liftDimTo);

            yield return null;
        }

        SetFlashAlpha(0f);
        ApplyDim(defaultDimAlpha);
    }

    private IEnumerator LiftDimRoutineRealtime(float liftedAlpha, float duration)
    {
        ApplyDim(Mathf.Clamp01(liftedAlpha));
        yield return new WaitForSecondsRealtime(duration);

        // After the lift ends, the dim goes back to the hold level if a hold started meanwhile,
        // otherwise to the resting default.
        if (_holdActive) ApplyDim(_holdDim);
        else ApplyDim(defaultDimAlpha);
    }

    private void StopFlash()
    {
        if (_flashCo != null) StopCoroutine(_flashCo);
        _flashCo = null;
        // Stopping a flash coroutine mid-way could leave its glow painted, so the alpha is cleared
        // here.
        SetFlashAlpha(0f);
    }

    private void StopDimLift()
    {
        if (_dimCo != null) StopCoroutine(_dimCo);
        _dimCo = null;

        if (_holdActive) ApplyDim(_holdDim);
        else ApplyDim(defaultDimAlpha);
    }

    // ---------------
    // 手動切換模式
    // ---------------
    public void SetNormalVisual(NormalVisual visual)
    {
        normalVisual = visual;
        ApplyNormalVisualTint();

        // Under the blackout the tint is still updated but not painted, because ApplyBlackout
        // paints pure black.
        if (_blackoutLocked) return;

        if (_holdActive) ApplyDim(_holdDim);
        else ApplyDim(defaultDimAlpha);
    }

    private void ApplyNormalVisualTint()
    {
        switch (normalVisual)
        {
            case NormalVisual.Day:
                dimTint = dayTint;
                break;
            case NormalVisual.Evening:
                dimTint = eveningTint;
                break;
            case NormalVisual.Night:
                dimTint = nightTint;
                break;
        }
    }

    /// <summary>
    /// Only alpha changes between calls; the RGB always comes from dimTint. Null array entries are
    /// skipped and alpha is clamped to 0..1.
    /// </summary>
    private void ApplyDim(float a)
    {
        if (dimImages == null) return;
        a = Mathf.Clamp01(a);
        for (int i = 0; i < dimImages.Length; i++)
        {
            var img = dimImages[i];
            if (img == null) continue;
            img.color = new Color(dimTint.r, dimTint.g, dimTint.b, a);
        }
    }

    private void ApplyBlackout(float a)
    {
        if (dimImages == null) return;
        a = Mathf.Clamp01(a);
        for (int i = 0; i < dimImages.Length; i++)
        {
            var img = dimImages[i];
            if (img == null) continue;
            img.color = new Color(0f, 0f, 0f, a);
        }
    }

    private void SetFlashColor(Color c, float a)
    {
        if (flashImages == null) return;
        a = Mathf.Clamp01(a);
        for (int i = 0; i < flashImages.Length; i++)
        {
            var img = flashImages[i];
            if (img == null) continue;
            img.color = new Color(c.r, c.g, c.b, a);
        }
    }

    /// <summary>
    /// Keeps each image's current RGB and changes only its alpha, so a later nonzero alpha would
    /// show the last colour painted.
    /// </summary>
    private void SetFlashAlpha(float a)
    {
        if (flashImages == null) return;
        a = Mathf.Clamp01(a);
        for (int i = 0; i < flashImages.Length; i++)
        {
            var img = flashImages[i];
            if (img == null) continue;
            var c = img.color;
            img.color = new Color(c.r, c.g, c.b, a);
        }
    }
}
