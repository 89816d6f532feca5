/*
 * Copies the session's day number and clock text into two optional labels, at most once per
 * refreshInterval seconds instead of every frame.
 */
using UnityEngine;
using TMPro;

public class ClockUIBinder : MonoBehaviour
{
    [Header("Texts")]
    public TMP_Text dayText;
    public TMP_Text timeText;

    [Header("Auto Update")]
    public float refreshInterval = 0.25f;

    float timer;

    void Update()
    {
        if (GameSession.Instance == null)
            return;

        timer += Time.deltaTime;
        if (timer < refreshInterval)
            return;

        // Resetting to zero drops any time past the interval, so a 0.3 s frame at 0.25 s still
        // waits a full interval.
        timer = 0f;
        Refresh();
    }

    void Refresh()
    {
        var gs = GameSession.Instance;

        if (dayText)
            dayText.text = $"DAY {gs.day}";

        if (timeText)
            timeText.text = gs.GetClockText();
    }
}
