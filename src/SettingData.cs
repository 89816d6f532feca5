/*
 * Serializable record of four floats: a direct hit chance and three rates.
 */
using System;

[Serializable]
public class SettingData
{
    public float directHitChance;
    public float fakePreChanceRate;
    public float realPreChanceRate;
    public float czRate;
}
