/*
 * Gathers the app's outbound links: fixed web and mail addresses as public constants, and
 * per-platform social data looked up by a switch on QuariraSocialPlatform. GetSocialPlatforms
 * supplies the display order, and for each returned platform the label, URL, icon resource name
 * and fallback text come from the matching getters. TryOpenUrl then hands a chosen address to
 * Unity. A new platform needs an entry in the order array and in each switch, or it falls to the
 * default branches.
 */
using UnityEngine;

public static class QuariraExternalLinks
{
    /// <summary>
    /// Order in which platforms are offered; YouTube has a case in every switch but is absent here,
    /// so GetSocialPlatforms never yields it.
    /// </summary>
    private static readonly QuariraSocialPlatform[] SocialPlatformOrder = new QuariraSocialPlatform[]
    {
        QuariraSocialPlatform.X,
        QuariraSocialPlatform.LinkedIn,
        QuariraSocialPlatform.Instagram,
        QuariraSocialPlatform.Discord,
        QuariraSocialPlatform.TikTok,
        QuariraSocialPlatform.Bluesky
    };

    public const string WebsiteUrl = "https://www.scentmaker.example/";
    public const string CassettePurchaseUrl = "https://shop.scentmaker.example/products/scent-cassette";
    public const string SupportEmailAddress = "support@scentmaker.example";
    /// <summary>
    /// Built at compile time from SupportEmailAddress; the subject is percent-encoded so its spaces
    /// survive inside the mailto URI.
    /// </summary>
    public const string SupportEmailUrl = "mailto:" + SupportEmailAddress + "?subject=Quarira%20Scent%20Studio%20Support";
    public const string TermsAndConditionsUrl = "https://scentmaker.example/pages/terms-service";
    public const string PrivacyPolicyUrl = "https://scentmaker.example/pages/privacy-policy";
    public const string HealthAndSafetyUrl = "https://scentmaker.example/pages/health-safety";
    public const string ScentScienceNewsUrl = "https://scentmaker.example/blogs/news";
    public const string ArchitectureOfScentUrl = "https://scentmaker.example/pages/aos";
    public const string RegulatoryEmailAddress = "regulatory@scentmaker.example";
    /// <summary>
    /// Here %26 encodes the ampersand in the subject, which would otherwise start a new query
    /// parameter.
    /// </summary>
    public const string RegulatoryEmailUrl = "mailto:" + RegulatoryEmailAddress + "?subject=Regulatory%20%26%20Certification%20Request";

    private const string XUrl = "https://x.com/scentmaker/";
    private const string LinkedInUrl = "https://www.linkedin.com/company/scentmaker/posts/?feedView=all";
    private const string InstagramUrl = "https://www.instagram.com/scentmaker/";
    private const string YouTubeUrl = "https://www.youtube.com/channel/YOUR_CHANNEL_ID";
    private const string TikTokUrl = "https://www.tiktok.com/@scentmaker";
    private const string DiscordUrl = "https://discord.gg/scentmaker";
    private const string BlueskyUrl = "https://bsky.app/profile/scentmaker.bsky.social";

    public static QuariraSocialPlatform[] GetSocialPlatforms()
    {
        // Returns a copy so a caller that sorts or edits the result cannot change the shared order
        // seen by later callers.
        return (QuariraSocialPlatform[])SocialPlatformOrder.Clone();
    }

    public static string GetSocialLabel(QuariraSocialPlatform platform)
    {
        switch (platform)
        {
            case QuariraSocialPlatform.X:
                return "X";
            case QuariraSocialPlatform.LinkedIn:
                return "LinkedIn";
            case QuariraSocialPlatform.Instagram:
                return "Instagram";
            case QuariraSocialPlatform.YouTube:
                return "YouTube";
            case QuariraSocialPlatform.TikTok:
                return "TikTok";
            case QuariraSocialPlatform.Discord:
                return "Discord";
            case QuariraSocialPlatform.Bluesky:
                return "Bluesky";
            // Unknown values get a generic readable label rather than an empty string, unlike the
            // other three getters.
            default:
                return "Social link";
        }
    }

    public static string GetSocialUrl(QuariraSocialPlatform platform)
    {
        switch (platform)
        {
            case QuariraSocialPlatform.X:
                return XUrl;
            case QuariraSocialPlatform.LinkedIn:
                return LinkedInUrl;
            case QuariraSocialPlatform.Instagram:
                return InstagramUrl;
            case QuariraSocialPlatform.YouTube:
                return YouTubeUrl;
            case QuariraSocialPlatform.TikTok:
                return TikTokUrl;
            case QuariraSocialPlatform.Discord:
                return DiscordUrl;
            case QuariraSocialPlatform.Bluesky:
                return BlueskyUrl;
            // Empty for unknown platforms; passing this to TryOpenUrl returns false without
            // opening anything.
            default:
                return string.Empty;
        }
    }

    public static string GetSocialIconResourceName(QuariraSocialPlatform platform)
    {
        switch (platform)
        {
            case QuariraSocialPlatform.X:
                return "social_x";
            case QuariraSocialPlatform.LinkedIn:
                return "social_linkedin";
            case QuariraSocialPlatform.Instagram:
                return "social_instagram";
            case QuariraSocialPlatform.YouTube:
                return "social_youtube";
            case QuariraSocialPlatform.TikTok:
                return "social_tiktok";
            case QuariraSocialPlatform.Discord:
                return "social_discord_raster";
            case QuariraSocialPlatform.Bluesky:
                return "social_bluesky_raster";
            // Empty means no icon resource is named for this platform.
            default:
                return string.Empty;
        }
    }

    public static string GetSocialFallbackText(QuariraSocialPlatform platform)
    {
        switch (platform)
        {
            case QuariraSocialPlatform.X:
                return "X";
            case QuariraSocialPlatform.LinkedIn:
                return "in";
            case QuariraSocialPlatform.Instagram:
                return "I";
            case QuariraSocialPlatform.YouTube:
                return "Y";
            case QuariraSocialPlatform.TikTok:
                return "T";
            case QuariraSocialPlatform.Discord:
                return "D";
            case QuariraSocialPlatform.Bluesky:
                return "B";
            // Empty for unknown platforms, so callers can tell there is no fallback text.
            default:
                return string.Empty;
        }
    }

    public static bool TryOpenUrl(string url)
    {
        // Rejects null, empty and whitespace-only input before Unity is asked to open it.
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        Application.OpenURL(url);
        // True only means the URL was passed to Application.OpenURL, which returns nothing, so
        // whether the open succeeded is not reported.
        return true;
    }
}
