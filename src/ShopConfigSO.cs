using System;
using UnityEngine;

/// <summary>
/// One shop's data: its strong days and the weights of settings 1..6 that GameSession draws the
/// day's machines from (2 machines on a strong day, 5 on any other).
/// </summary>
[CreateAssetMenu(menuName = "Slot/Shop Config")]
public class ShopConfigSO : ScriptableObject
{
    public ShopId shopId;

    [Tooltip("強日（この日は2台）")]
    public int[] strongDays = new int[0];

    [Tooltip("設定1..6の重み（通常日）")]
    public int[] normalWeights = { 40, 25, 15, 10, 6, 4 };

    [Tooltip("設定1..6の重み（強日）")]
    public int[] strongWeights = { 0, 0, 10, 20, 30, 40 };

    public bool IsStrongDay(int day)
    {
        return strongDays != null && Array.IndexOf(strongDays, day) >= 0;
    }

    public int[] GetWeightsForDay(int day)
    {
        return IsStrongDay(day) ? strongWeights : normalWeights;
    }
}
