/// <summary>
/// Two-value lock state, Unlocked being the default zero.
/// </summary>
public enum LockState
{
    Unlocked,
    Locked
}
