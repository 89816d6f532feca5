/*
 * Spins one reel strip by advancing a float position measured in symbols, in one of four per-frame
 * modes: effect spin, pause, reverse or normal spin. A stop request turns into a target in the
 * same unwrapped units, and Update lands on it once the position gets there. Pause and reverse
 * come from timed coroutines that block stop input while they run. Refresh draws the cells from
 * the floor of the position and sets the backlight colour.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One reel of 20 symbol positions (GameManager_Spin.GetStopIndexes gives 0..19) that turns with
/// the frames. A stop request slides on to the nearest candidate within the allowed slip and lands
/// there. The visible cells show the symbols from the current position down, and the backlight
/// shows whether the reel is lit.
/// </summary>
public class ReelController : MonoBehaviour
{
    public const int SymbolCount = 20;

    [Header("Strip")]
    [Tooltip("リール配列（0..19）")]
    public Sprite[] symbols = new Sprite[SymbolCount];
    [Tooltip("見えている図柄（上から）")]
    public Image[] symbolCells;

    [Header("Backlight")]
    public Image backlight;
    public Color litColor = Color.white;
    public Color unlitColor = new Color(0.15f, 0.15f, 0.15f, 1f);

    [Header("Speed")]
    [Tooltip("1秒に進むコマ数")]
    public float symbolsPerSecond = 25f;

    /// <summary>
    /// Not wrapped while spinning, so it can grow past 20; Land, the end of an effect spin and
    /// SetIndexImmediate bring it back into 0..19.
    /// </summary>
    float position;
    bool spinning;
    bool hasTarget;
    float target;
    /// <summary>
    /// Spin does not reset the slip limit, so a value set earlier applies to every later stop until
    /// it is changed.
    /// </summary>
    int maxSlip = 6;

    bool paused;
    bool reversing;
    Coroutine pauseCo, reverseCo;
    float reverseSpeedMultiplier = 1f;

    bool effectSpinning;
    float effectStart, effectSeconds, effectFrom, effectTo;

    bool lit = true;
    bool forcedOff;

    public bool IsSpinningNow => spinning;
    public bool HasStopRequest => spinning && hasTarget;
    public bool IsReverseStopInputBlocked => paused || reversing;

    void Start()
    {
        Refresh();
    }

    public void Spin()
    {
        effectSpinning = false;
        forcedOff = false;
        spinning = true;
        hasTarget = false;
        Refresh();
    }

    public void SetNextMaxSlip(int slip)
    {
        maxSlip = Mathf.Max(0, slip);
    }

    public void StopAtNearest(int[] candidates)
    {
        if (!spinning || hasTarget) return;
        if (candidates == null || candidates.Length == 0) { Stop(); return; }

        // At position 7.3, from is 8; for candidates {10, 3}, the distances are 2 and Wrap(3 - 8)
        // = 15. With a slip limit of 6 the best is 2, which gives a target of 10.
        float from = Mathf.CeilToInt(position);
        int here = Wrap(Mathf.RoundToInt(from));
        int best = -1;
        foreach (int c in candidates)
        {
            int d = Wrap(c - here);
            if (d <= maxSlip && (best < 0 || d < best)) best = d;
        }
        // If no candidate lies within the slip limit, the reel stops at the nearest whole position
        // instead.
        if (best < 0) { Stop(); return; }

        target = from + best;
        hasTarget = true;
        // This only happens when the position is already a whole number, and then the reel lands
        // at once.
        if (position >= target) Land(target);
    }

    public void ForceStopToPlannedTarget()
    {
        if (!spinning) return;
        if (hasTarget) Land(target); else Stop();
    }

    public void Stop()
    {
        if (!spinning) return;
        // Rounding can move the reel back by up to half a symbol.
        Land(Mathf.Round(position));
    }

    public void SetBackgroundLit(bool on)
    {
        lit = on;
        Refresh();
    }

    public void ForceBackgroundOff()
    {
        // This stays in force even after SetBackgroundLit(true), until the next Spin clears it.
        forcedOff = true;
        Refresh();
    }

    public void SetIndexImmediate(int index)
    {
        effectSpinning = false;
        spinning = false;
        hasTarget = false;
        position = Wrap(index);
        Refresh();
    }

    /// <summary>
    /// An effect spin of that many seconds, forwards or backwards, that ends on index; it turns at
    /// full speed and slows down over its last slowDownSeconds.
    /// </summary>
    public void PlayEffectSpinToIndex(float seconds, bool forward, int index, float slowDownSeconds)
    {
        seconds = Mathf.Max(0.01f, seconds);
        // Full-speed travel minus half the slow-down time: at 25 symbols per second, over 2
        // seconds with 1 second of slow-down, travel is 25 × 1.5 = 37.5.
        float travel = symbolsPerSecond * (seconds - Mathf.Clamp(slowDownSeconds, 0f, seconds) * 0.5f);
        int offset = forward ? Wrap(index - Wrap(Mathf.RoundToInt(position))) : Wrap(Wrap(Mathf.RoundToInt(position)) - index);
        // Going forward from 3 to 10 gives an offset of 7, so turns = floor(30.5 / 20) = 1 and
        // distance = 27.
        int turns = Mathf.Max(0, Mathf.FloorToInt((travel - offset) / SymbolCount));
        float distance = offset + turns * SymbolCount;

        effectFrom = Mathf.Round(position);
        effectTo = forward ? effectFrom + distance : effectFrom - distance;
        effectStart = Time.time;
        effectSeconds = seconds;
        effectSpinning = true;
        // An effect spin cancels any normal spin and any pending stop.
        spinning = false;
        hasTarget = false;
    }

    public void ReverseStepAndPause(float seconds)
    {
        // The reel steps back one symbol at once, then holds still.
        position -= 1f;
        Refresh();
        if (pauseCo != null) StopCoroutine(pauseCo);
        pauseCo = StartCoroutine(Hold(seconds, false));
    }

    public void ReverseForSeconds(float seconds, float speedMultiplier)
    {
        reverseSpeedMultiplier = Mathf.Max(0f, speedMultiplier);
        if (reverseCo != null) StopCoroutine(reverseCo);
        reverseCo = StartCoroutine(Hold(seconds, true));
    }

    // The pause or the reverse lasts until its time has passed; a lock that follows another in the
    // same frame keeps the stop input blocked without a gap.
    IEnumerator Hold(float seconds, bool reverse)
    {
        if (reverse) reversing = true; else paused = true;
        yield return new WaitForSeconds(Mathf.Max(0f, seconds));
        if (reverse) { reversing = false; reverseCo = null; } else { paused = false; pauseCo = null; }
    }

    void Update()
    {
        if (effectSpinning)
        {
            float u = Mathf.Clamp01((Time.time - effectStart) / effectSeconds);
            // Quadratic ease-out: at the halfway point (u = 0.5), 0.75 of the distance has been
            // covered.
            float eased = 1f - (1f - u) * (1f - u);
            position = effectFrom + (effectTo - effectFrom) * eased;
            if (u >= 1f)
            {
                effectSpinning = false;
                position = Wrap(Mathf.RoundToInt(effectTo));
            }
        }
        else if (paused)
        {
            // held still by the ST lock
        }
        else if (reversing)
        {
            position -= symbolsPerSecond * reverseSpeedMultiplier * Time.deltaTime;
            // This keeps the target less than one lap ahead; with a target of 30 and the position
            // falling to 9.5, the target becomes 10.
            if (hasTarget && target - position > SymbolCount) target -= SymbolCount;
        }
        else if (spinning)
        {
            position += symbolsPerSecond * Time.deltaTime;
            // The stop happens only on a frame whose position reaches the target, and Land snaps
            // it onto the target exactly.
            if (hasTarget && position >= target) Land(target);
        }
        else if (position != Mathf.Round(position))
        {
            // Snaps back onto a whole symbol after a pause or reverse ends with no spin running.
            position = Mathf.Round(position);
        }
        Refresh();
    }

    void Land(float at)
    {
        position = Wrap(Mathf.RoundToInt(at));
        spinning = false;
        hasTarget = false;
        Refresh();
    }

    static int Wrap(int i)
    {
        // Also handles negatives: Wrap(-3) gives 17.
        return ((i % SymbolCount) + SymbolCount) % SymbolCount;
    }

    void Refresh()
    {
        // The floor is taken, so at position 19.6 the top cell still shows symbol 19 and the cells
        // below it show 0, 1 and onward.
        int index = Wrap(Mathf.FloorToInt(position));
        if (symbolCells != null && symbols != null && symbols.Length > 0)
        {
            for (int i = 0; i < symbolCells.Length; i++)
            {
                if (symbolCells[i] == null) continue;
                symbolCells[i].sprite = symbols[(index + i) % symbols.Length];
            }
        }
        if (backlight != null)
            backlight.color = (lit && !forcedOff) ? litColor : unlitColor;
    }
}
