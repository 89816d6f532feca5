/// <summary>
/// Three members with implicit values A = 0, B = 1 and C = 2.
/// </summary>
public enum CustomerType
{
    A, B, C
}
