public enum Role
{
    /// <summary>
    /// None is 0, the default for unset Role fields.
    /// </summary>
    None,
    Bell,
    Replay,
    ChanceLeft, ChanceMiddle, ChanceRight,
    ChanceLM, ChanceMR, ChanceLR,
    ThreeChance,
    BlueSeven, RedSeven
}
