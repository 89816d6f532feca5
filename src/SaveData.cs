/*
 * Holds one save's progress as plain public fields: the day and counters, the current day's clock
 * and purchases, unlock flags, the seen novel events and gallery entries, and the intimacy and
 * jealousy values for A, B and C. It has no logic of its own.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// One save slot, written and read by GameSession.SaveGame/LoadGame through JsonUtility.
/// </summary>
[Serializable]
public class SaveData
{
    public int day;
    public int medals;
    public int prizes;
    public int specialPrizes;
    public int guideLevel;

    public int minuteOfDay;
    public int gamesToday;
    public bool timeItemBoughtToday;

    public bool unlockA;
    public bool unlockB;
    public bool unlockC;
    public bool unlockA2;
    public bool unlockB2;
    public bool unlockC2;

    public bool autoPlayUnlocked;

    /// <summary>
    /// Neither list has an initializer, so a SaveData made with new holds null lists until they are
    /// assigned.
    /// </summary>
    public List<int> seenNovelEvents;
    public List<int> unlockedGallery;

    public int selectedKey;

    public int intimacyA_level;
    public int intimacyA_meter;
    public int intimacyA_pt;
    public int intimacyB_level;
    public int intimacyB_meter;
    public int intimacyB_pt;
    public int intimacyC_level;
    public int intimacyC_meter;
    public int intimacyC_pt;

    public int jealousPtA;
    public int jealousPtB;
    public int jealousPtC;

    public bool hasShownDay1FirstMapNovel;
    public bool bonusScene5UnlockedA;
    public bool bonusScene5UnlockedB;
    public bool bonusScene5UnlockedC;
    public string lastShopSceneName;
}
