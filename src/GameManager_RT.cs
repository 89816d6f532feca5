/*
 * Holds the setting-driven and random decisions for a game: which ST end screen to show, effect
 * rank by state and role, pre-state game counts, ST and blue ratios, the direct bonus denominator
 * and medal changes. Most of these read the shared setting field, and each draw uses
 * UnityEngine.Random.value.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public partial class GameManager
{

    /// <summary>
    /// Returns the first entry whose setting matches. The fallback puts all its weight on the
    /// default screen, so a missing entry always shows the default.
    /// </summary>
    EndScreenWeights GetEndWeights()
    {
        if (stEndWeights != null)
        {
            for (int i = 0; i < stEndWeights.Count; i++)
            {
                var w = stEndWeights[i];
                if (w != null && w.setting == setting) return w;
            }
        }
        return new EndScreenWeights { setting = setting, wDefault = 1f, wS2Plus = 0f, wS4Plus = 0f, wS6 = 0f };
    }

    /// <summary>
    /// Weighted draw over four tiers, where a tier counts only at a high enough setting. For
    /// example, setting 4 with weights 6, 2, 2 and 5 zeroes S6, giving a total of 10. Then r below
    /// 6 picks the default, 6 to 8 picks S2+ and 8 to 10 picks S4+. A missing tier sprite falls
    /// back to the default.
    /// </summary>
    void ApplySTEndScreenNow()
    {

        Sprite pick = null;

        EndScreenWeights w = GetEndWeights();

        float wDef = Mathf.Max(0f, w.wDefault);
        float wS2 = (setting >= 2) ? Mathf.Max(0f, w.wS2Plus) : 0f;
        float wS4 = (setting >= 4) ? Mathf.Max(0f, w.wS4Plus) : 0f;
        float wS6 = (setting == 6) ? Mathf.Max(0f, w.wS6) : 0f;

        float total = wDef + wS2 + wS4 + wS6;
        if (total <= 0f)
        {
            pick = stEndDefault;
        }
        else
        {
            float r = UnityEngine.Random.value * total;

            if (r < wDef) pick = stEndDefault;
            else
            {
                r -= wDef;
                if (r < wS2) pick = (stEndS2Plus != null) ? stEndS2Plus : stEndDefault;
                else
                {
                    r -= wS2;
                    if (r < wS4) pick = (stEndS4Plus != null) ? stEndS4Plus : stEndDefault;
                    else pick = (stEndS6 != null) ? stEndS6 : stEndDefault;
                }
            }
        }

        // Alpha is forced to 1 so a faded-out image becomes visible again.
        if (lcdImage != null && pick != null)
        {
            lcdImage.sprite = pick;
            var c = lcdImage.color;
            c.a = 1f;
            lcdImage.color = c;
            lcdImage.enabled = true;
        }

        SetSettingLCD(pick);

        SetSettingLCD(pick);

        // The flag is only set here.
        hideSettingLcdOnNextBet = true;
    }

    /// <summary>
    /// Checked in order: ST, Bonus, CZ, the pre-states, UpperST, and then a role-only table for
    /// every other state.
    /// </summary>
    EffectManager.EffectRank DecideEffectRank(Role role, GameState state)
    {

        if (state == GameState.ST)
        {
            // In ST a hit planned for this game at bet time gives Strong 70% of the time, otherwise 10%.
            float strongRatio = stHitPlannedThisGame ? 0.70f : 0.10f;
            if (UnityEngine.Random.value < strongRatio) return EffectManager.EffectRank.Strong;
            return EffectManager.EffectRank.Weak;
        }

        if (state == GameState.Bonus)
        {
            return EffectManager.EffectRank.Strong;
        }

        // czPoint 12 or more gives Strong, 9 to 11 gives Middle and anything lower gives Weak.
        if (state == GameState.CZ)
        {
            if (czPoint >= 12) return EffectManager.EffectRank.Strong;
            if (czPoint >= 9) return EffectManager.EffectRank.Middle;
            return EffectManager.EffectRank.Weak;
        }

        // The pre-states draw from cumulative weights. For a PreCZ single chance, w is 0.4 and m
        // is 0.6, so a roll of 0.5 gives Middle.
        bool isPre =
            state == GameState.PreFake ||
            state == GameState.PreCZ ||
            state == GameState.PreST ||
            state == GameState.PreBonus;

        if (isPre)
        {
            bool isReplay_Bell = (role == Role.None || role == Role.Bell || role == Role.Replay);
            bool isSingleChance = (role == Role.ChanceLeft || role == Role.ChanceMiddle || role == Role.ChanceRight);
            bool isComplexChance = (role == Role.ChanceLM || role == Role.ChanceMR || role == Role.ChanceLR);

            float w, m, s;

            if (state == GameState.PreFake)
            {
                w = 0.90f; m = 0.10f; s = 0.00f;
            }
            else if (state == GameState.PreCZ)
            {
                if (isReplay_Bell) { w = 0.60f; m = 0.40f; s = 0.00f; }
                else if (isSingleChance) { w = 0.40f; m = 0.60f; s = 0.00f; }
                else if (isComplexChance) { w = 0.20f; m = 0.80f; s = 0.00f; }
                else if (role == Role.ThreeChance) { w = 0.00f; m = 1.00f; s = 0.00f; }
                else { w = 0.60f; m = 0.40f; s = 0.00f; }
            }
            else
            {
                // PreST and PreBonus share this table, and it is the only pre-state table where
                // Strong can come out. ThreeChance always gives Strong here.
                if (isReplay_Bell) { w = 0.70f; m = 0.20f; s = 0.10f; }
                else if (isSingleChance) { w = 0.30f; m = 0.50f; s = 0.20f; }
                else if (isComplexChance) { w = 0.20f; m = 0.60f; s = 0.20f; }
                else if (role == Role.ThreeChance) { w = 0.00f; m = 0.00f; s = 1.00f; }
                else { w = 0.70f; m = 0.20f; s = 0.10f; }
            }

            float roll = UnityEngine.Random.value;

            if (roll < w) return EffectManager.EffectRank.Weak;
            if (roll < w + m) return EffectManager.EffectRank.Middle;
            // A roll past w + m with s at zero still gives Middle, so a table without Strong never
            // returns Strong.
            return (s > 0f) ? EffectManager.EffectRank.Strong : EffectManager.EffectRank.Middle;
        }

        // Matches the fallback mapping below: ThreeChance gives Strong, complex chances give
        // Middle and the rest give Weak.
        if (state == GameState.UpperST)
        {
            if (role == Role.ThreeChance) return EffectManager.EffectRank.Strong;
            if (role == Role.ChanceLM || role == Role.ChanceMR || role == Role.ChanceLR) return EffectManager.EffectRank.Middle;
            if (role == Role.ChanceLeft || role == Role.ChanceMiddle || role == Role.ChanceRight) return EffectManager.EffectRank.Weak;
            return EffectManager.EffectRank.Weak;
        }

        if (role == Role.ThreeChance) return EffectManager.EffectRank.Strong;
        if (role == Role.ChanceLM || role == Role.ChanceMR || role == Role.ChanceLR) return EffectManager.EffectRank.Middle;
        if (role == Role.ChanceLeft || role == Role.ChanceMiddle || role == Role.ChanceRight) return EffectManager.EffectRank.Weak;
        return EffectManager.EffectRank.Weak;
    }

    bool IsSingleChance() => (currentRole == Role.ChanceLeft || currentRole == Role.ChanceMiddle || currentRole == Role.ChanceRight);
    bool IsComplexChance() => (currentRole == Role.ChanceLM || currentRole == Role.ChanceMR || currentRole == Role.ChanceLR);

    bool IsPreState(GameState s)
    {
        return (s == GameState.PreFake || s == GameState.PreBonus || s == GameState.PreCZ || s == GameState.PreST);
    }

    /// <summary>
    /// Odds are 15% for 8, 15% for 9, 35% for 16 and 35% for 17.
    /// </summary>
    int PickTruePreGames()
    {

        float r = UnityEngine.Random.value;
        if (r < 0.15f) return 8;
        if (r < 0.30f) return 9;
        if (r < 0.65f) return 16;
        return 17;
    }

    /// <summary>
    /// Settings 1 and 5 share 0.10, and any unlisted setting also gets 0.10.
    /// </summary>
    float GetSTRatio()
    {
        if (setting == 1 || setting == 5) return 0.10f;
        if (setting == 2) return 0.15f;
        if (setting == 3) return 0.30f;
        if (setting == 4) return 0.40f;
        if (setting == 6) return 0.50f;
        return 0.10f;
    }

    float GetBlueRatio()
    {
        return (setting == 5) ? 0.50f : 0.20f;
    }

    /// <summary>
    /// Every type other than Left and Middle maps to "C".
    /// </summary>
    string KeyFromSTType(STType t)
    {
        if (t == STType.Left) return "A";
        if (t == STType.Middle) return "B";
        return "C";
    }

    /// <summary>
    /// Settings 1, 3 and 5, and any unlisted value, use 400.
    /// </summary>
    int GetDirectBonusDenom()
    {
        if (setting == 2) return 200;
        if (setting == 4) return 150;
        if (setting == 6) return 100;
        return 400;
    }

/// <summary>
/// Does nothing when medals are frozen for this game or no session exists.
/// </summary>
void AddMedal(int delta)
    {
        if (noMedalChangeThisGame) return;
        if (GameSession.Instance != null) GameSession.Instance.AddMedals(delta);
    }
}
