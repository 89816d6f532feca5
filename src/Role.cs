/// <summary>
/// Members take implicit integers from None = 0, so reordering them changes each value.
/// </summary>
public enum Role
{
    None,
    Bell,
    Replay,
    ChanceLeft, ChanceMiddle, ChanceRight,
    ChanceLM, ChanceMR, ChanceLR,
    ThreeChance,
    BlueSeven, RedSeven,
    R1, R2A, R2B, R3, R4, R5A, R5B, R5C, R5D
}
