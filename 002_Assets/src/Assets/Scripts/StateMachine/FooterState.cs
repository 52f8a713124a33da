/// <summary>
/// Footer state; its only value is Shown.
/// </summary>
public enum FooterState
{
    Shown
}
