/// <summary>
/// Screen state; its only value is None.
/// </summary>
public enum ScreenState
{
    None
}
