/// <summary>
/// Social networks the app can name, from X to Bluesky.
/// </summary>
public enum QuariraSocialPlatform
{
    X,
    LinkedIn,
    Instagram,
    YouTube,
    TikTok,
    Discord,
    Bluesky
}
