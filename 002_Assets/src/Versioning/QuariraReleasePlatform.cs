/// <summary>
/// Target platforms; Unknown is the zero value, so default(QuariraReleasePlatform) yields it.
/// </summary>
public enum QuariraReleasePlatform
{
    Unknown = 0,
    Android,
    IOS,
    Windows,
    MacOS
}
