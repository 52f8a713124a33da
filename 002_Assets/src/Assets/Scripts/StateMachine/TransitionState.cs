/// <summary>
/// Transition state; its only value is Idle.
/// </summary>
public enum TransitionState
{
    Idle
}
