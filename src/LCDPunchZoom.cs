/*
 * Plays a zoom on a RectTransform: the pivot moves to bottom centre without moving the rect, the
 * scale grows with eased coroutine loops, and then it shrinks back and the saved pivot, position
 * and scale are restored. PlayByKey starts CoPlay, which runs ReturnToOriginal and Restore. Stage
 * 2 adds a short punch and a second growth, then holds until ReleaseHold clears waitingRelease.
 * Every scale is a multiple of originalScale, so the saved values set the size of each step.
 */
using System.Collections;
using UnityEngine;

public class LCDPunchZoom : MonoBehaviour
{
    public RectTransform target;

    [Header("Scale Settings")]
    public float firstScale = 1.2f;
    public float maxScale = 1.5f;

    public float maxScaleStage2 = 1.7f;

    [Header("Stage2 Punch")]
    public float stage2PunchScale = 1.85f;
    public float stage2PunchTime = 0.08f;

    [Header("Time Settings")]
    public float growTime1 = 2.5f;
    public float growTime2 = 2.5f;
    public float returnTime = 0.5f;

    public float quickReturnTime = 0.1f;

    /// <summary>
    /// Non-null while a zoom runs. PlayByKey uses it to stop the zoom before restarting, and
    /// Restore sets it back to null when a zoom ends normally.
    /// </summary>
    private Coroutine co;

    /// <summary>
    /// Polled by the stage 2 hold loop. CoPlay sets it to true at its start, so a ReleaseHold call
    /// made before PlayByKey has no effect on the next zoom.
    /// </summary>
    private bool waitingRelease = false;

    // Taken when no zoom is running, so a zoom that interrupts another still returns to them.
    private Vector3 originalScale;
    private Vector2 originalPivot;
    private Vector2 originalPos;

    /// <summary>
    /// The key is not used. A new call restarts the animation, keeping the scale, pivot and
    /// position that the target had before the zoom it interrupts.
    /// </summary>
    public void PlayByKey(string key, int stage)
    {
        if (target == null) return;

        if (co != null)
            StopCoroutine(co);
        else
        {
            originalScale = target.localScale;
            originalPivot = target.pivot;
            originalPos = target.anchoredPosition;
        }

        co = StartCoroutine(CoPlay(stage));
    }

    public void ReleaseHold()
    {
        waitingRelease = false;
    }

    /// <summary>
    /// Loops are driven by Time.deltaTime, so they follow the scaled game time. A time of zero or
    /// less skips its loop, and the scale snaps to that step's end value.
    /// </summary>
    IEnumerator CoPlay(int stage)
    {
        // Set before the growth, so a release that comes while it grows is kept.
        waitingRelease = true;

        // 🔥 下端中央を基準に拡大
        SetPivotKeepPosition(new Vector2(0.5f, 0f));

        Vector3 startScale = originalScale * firstScale;
        Vector3 max1Scale = originalScale * maxScale;

        target.localScale = startScale;

        float t = 0f;
        while (t < growTime1)
        {
            t += Time.deltaTime;
            float r = Mathf.Clamp01(t / growTime1);

            // easeOutQuad
            float eased = 1f - Mathf.Pow(1f - r, 2f);

            target.localScale = Vector3.Lerp(startScale, max1Scale, eased);
            yield return null;
        }

        target.localScale = max1Scale;

        // =========================
        // ③ Stage1：指定サイズ到達 → 戻る
        // =========================
        if (stage < 2)
        {
            yield return ReturnToOriginal(max1Scale, originalScale, returnTime);

            Restore(originalPivot, originalPos, originalScale);
            yield break;
        }

        // =========================
        // ④ Stage2：最小 → 最大 → 押下待ち → 押下解除で戻る
        // =========================
        Vector3 max2Scale = originalScale * maxScaleStage2;
        Vector3 punchScale = originalScale * stage2PunchScale;

        // ステージ2では押下解除まで戻さず、途中に拡大を追加してから押下解除まで保持する。
        float pt = 0f;
        while (pt < stage2PunchTime)
        {
            pt += Time.deltaTime;
            float r = Mathf.Clamp01(pt / stage2PunchTime);

            // 最大 → 追加拡大 → 最大
            float eased =
                r < 0.5f
                ? (r * 2f)
                : 1f - Mathf.Pow((r - 0.5f) * 2f, 2f);

            target.localScale = Vector3.Lerp(max1Scale, punchScale, eased);
            yield return null;
        }

        target.localScale = max1Scale;

        // 通常成長 → 押下解除まで最大サイズを保持する。
        t = 0f;
        while (t < growTime2)
        {
            t += Time.deltaTime;
            float r = Mathf.Clamp01(t / growTime2);

            // easeOutQuad
            float eased = 1f - Mathf.Pow(1f - r, 2f);

            target.localScale = Vector3.Lerp(max1Scale, max2Scale, eased);
            yield return null;
        }

        target.localScale = max2Scale;

        // 🔥 押下中はここで止まる（最大拡大を保持したまま）
        while (waitingRelease)
        {
            yield return null;
        }

        // 押下解除後は素早く元のサイズに戻す。
        yield return ReturnToOriginal(max2Scale, originalScale, quickReturnTime);

        Restore(originalPivot, originalPos, originalScale);
    }

    /// <summary>
    /// Ease-in: at half the time the scale has moved only a quarter of the way, for example r = 0.5
    /// gives 0.25. The final assignment makes sure the scale lands exactly on the target value.
    /// </summary>
    IEnumerator ReturnToOriginal(Vector3 from, Vector3 to, float time)
    {
        float t = 0f;

        while (t < time)
        {
            t += Time.deltaTime;
            float r = Mathf.Clamp01(t / time);

            // easeInQuad
            float eased = r * r;

            target.localScale = Vector3.Lerp(from, to, eased);
            yield return null;
        }

        target.localScale = to;
    }

    /// <summary>
    /// Setting co to null makes the next PlayByKey take a fresh copy of the target's scale, pivot
    /// and position.
    /// </summary>
    void Restore(Vector2 pivot, Vector2 pos, Vector3 scale)
    {
        target.pivot = pivot;
        target.anchoredPosition = pos;
        target.localScale = scale;
        co = null;
    }

    /// <summary>
    /// Moving the pivot shifts the drawn rect, so the position is moved by the same amount to
    /// cancel it. For example, going from pivot (0.5, 0.5) to (0.5, 0) with a height of 100 at
    /// scale 1 gives delta.y = -0.5, and the position moves down 50. The old bottom edge then
    /// becomes the new pivot point.
    /// </summary>
    void SetPivotKeepPosition(Vector2 newPivot)
    {
        Vector2 oldPivot = target.pivot;
        if (oldPivot == newPivot) return;

        Vector2 size = target.rect.size;
        Vector2 delta = newPivot - oldPivot;

        target.pivot = newPivot;

        target.anchoredPosition += new Vector2(
            delta.x * size.x * target.localScale.x,
            delta.y * size.y * target.localScale.y
        );
    }
}
