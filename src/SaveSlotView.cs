/*
 * Draws a summary card for one save slot from GameSession's save data. Refresh chooses between an
 * empty state, labelled NO SESSION or EMPTY, and a filled state that shows the day, clock time,
 * medals, character key and that character's level. It runs on every enable and can be called
 * again after saving or deleting. Every text, group and background reference is optional and is
 * skipped when unassigned.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class SaveSlotView : MonoBehaviour
{
    [Header("Slot")]
    [Range(1, 3)]
    public int slot = 1;

    [Header("Texts")]
    public TextMeshProUGUI slotTitleText;// "SLOT 1"
    public TextMeshProUGUI statusText;   // "NO SESSION" / "EMPTY"
    public TextMeshProUGUI dayText;      // "DAY 12"
    public TextMeshProUGUI timeText;     // "16:30"
    public TextMeshProUGUI medalText;    // "MEDAL123"
    public TextMeshProUGUI keyText;      // "KEY A"
    public TextMeshProUGUI levelText;    // "LV 3"

    [Header("Optional Groups")]
    public GameObject emptyGroup;
    public GameObject filledGroup;

    [Header("Optional Visual")]
    public Image cardBackground;
    public Color emptyColor = new Color(1f, 1f, 1f, 0.35f);
    public Color filledColor = new Color(1f, 1f, 1f, 0.75f);

    void OnEnable()
    {
        Refresh();
    }

    public void Refresh()
    {
        if (slotTitleText != null)
            slotTitleText.text = $"SLOT {slot}";

        if (GameSession.Instance == null)
        {
            ShowEmpty("NO SESSION");
            return;
        }

        // HasSaveData is checked first, and a null result from GetSaveData is still treated as an
        // empty slot.
        if (!GameSession.Instance.HasSaveData(slot))
        {
            ShowEmpty("EMPTY");
            return;
        }

        SaveData data = GameSession.Instance.GetSaveData(slot);
        if (data == null)
        {
            ShowEmpty("EMPTY");
            return;
        }

        ShowFilled(data);
    }

    void ShowEmpty(string label)
    {
        if (statusText != null)
        {
            statusText.gameObject.SetActive(true);
            statusText.text = label;
        }

        // Clearing the detail texts stops values from a previously filled slot from showing
        // through.
        if (dayText != null) dayText.text = "";
        if (timeText != null) timeText.text = "";
        if (medalText != null) medalText.text = "";
        if (keyText != null) keyText.text = "";
        if (levelText != null) levelText.text = "";

        if (emptyGroup != null) emptyGroup.SetActive(true);
        if (filledGroup != null) filledGroup.SetActive(false);

        if (cardBackground != null)
            cardBackground.color = emptyColor;
    }

    void ShowFilled(SaveData data)
    {
        // In the filled state the status label is hidden, not cleared, and ShowEmpty turns it back
        // on.
        if (statusText != null)
            statusText.gameObject.SetActive(false);

        if (dayText != null)
            dayText.text = $"DAY {data.day}";

        if (timeText != null)
            timeText.text = FormatClock(data.minuteOfDay);

        if (medalText != null)
            medalText.text = $"MEDAL{data.medals}";

        if (keyText != null)
            keyText.text = "KEY " + GetKeyLabel(data.selectedKey);

        if (levelText != null)
            levelText.text = $"LV {GetSelectedKeyLevel(data)}";

        if (emptyGroup != null) emptyGroup.SetActive(false);
        if (filledGroup != null) filledGroup.SetActive(true);

        if (cardBackground != null)
            cardBackground.color = filledColor;
    }

    string FormatClock(int minuteOfDay)
    {
        // Clamps to the range 0 to MinutesPerDay, so the displayed time never falls before the
        // day's start or past its end.
        int fixedMinute = Mathf.Clamp(minuteOfDay, 0, GameSession.MinutesPerDay);

        // Hours count up from StartHour; for example, with StartHour 9, minute 450 gives 9 + 7 =
        // 16 and 450 % 60 = 30, shown as 16:30.
        int hour = GameSession.StartHour + (fixedMinute / 60);
        int minute = fixedMinute % 60;

        // The 00 format pads to two digits, so 5 minutes shows as 05.
        return $"{hour:00}:{minute:00}";
    }

    /// <summary>
    /// selectedKey is stored as an integer: 0, 1 and 2 map to A, B and C, and any other value shows
    /// as ?.
    /// </summary>
    string GetKeyLabel(int key)
    {
        switch (key)
        {
            case 0: return "A";
            case 1: return "B";
            case 2: return "C";
            default: return "?";
        }
    }

    int GetSelectedKeyLevel(SaveData data)
    {
        // Uses the same 0 to 2 mapping as GetKeyLabel, and an unknown key reports level 1.
        switch (data.selectedKey)
        {
            case 0: return data.intimacyA_level;
            case 1: return data.intimacyB_level;
            case 2: return data.intimacyC_level;
            default: return 1;
        }
    }
}
