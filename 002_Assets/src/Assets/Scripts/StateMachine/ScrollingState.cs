/// <summary>
/// Whether scrolling is idle, the default, or in progress.
/// </summary>
public enum ScrollingState
{
    Idle,
    Scrolling
}
