/*
 * Reports the running app's version strings for display and diagnostics. The release config asset
 * is loaded from Resources on first access and cached. A failed load stays null and is retried on
 * the next access, and ClearCache forces a reload. Each property resolves the current platform
 * through QuariraReleaseVersionConfig and reads that platform's entry when one exists.
 */
using System;
using UnityEngine;

public static class QuariraBuildVersion
{
    private static QuariraReleaseVersionConfig cachedConfig;

    public static QuariraReleaseVersionConfig Config
    {
        get
        {
            if (cachedConfig == null)
            {
                cachedConfig = Resources.Load<QuariraReleaseVersionConfig>(
                    QuariraReleaseVersionConfig.ResourcePath);
            }

            return cachedConfig;
        }
    }

    /// <summary>
    /// Runtime platforms the config does not map resolve to Unknown.
    /// </summary>
    public static QuariraReleasePlatform CurrentPlatform =>
        QuariraReleaseVersionConfig.TryResolveRuntimePlatform(
            Application.platform,
            out var platform)
            ? platform
            : QuariraReleasePlatform.Unknown;

    /// <summary>
    /// A nonblank Application.version wins and is returned trimmed. The registry version is only a
    /// fallback, and "Unavailable" is returned when neither exists.
    /// </summary>
    public static string MarketingVersion
    {
        get
        {
            var registryEntry = Config != null ? Config.Get(CurrentPlatform) : null;
            if (!string.IsNullOrWhiteSpace(Application.version))
            {
                return Application.version.Trim();
            }

            return registryEntry != null ? registryEntry.MarketingVersion : "Unavailable";
        }
    }

    public static int PlatformBuildNumber
    {
        get
        {
            var registryEntry = Config != null ? Config.Get(CurrentPlatform) : null;
            // Returns 0 when there is no config or no entry for the platform.
            return registryEntry != null ? registryEntry.LastSuccessfulBuild : 0;
        }
    }

    /// <summary>
    /// Gives, for example, "1.2.3 (Android build 42)", or "1.2.3 (iOS development build)" when the
    /// build number is 0 or less.
    /// </summary>
    public static string DisplayVersion
    {
        get
        {
            var platform = GetPlatformDisplayName(CurrentPlatform);
            var build = PlatformBuildNumber;
            if (build <= 0)
            {
                return MarketingVersion + " (" + platform + " development build)";
            }

            return MarketingVersion + " (" + platform + " build " + build + ")";
        }
    }

    /// <summary>
    /// Gives, for example, "android-42-" followed by Application.buildGUID, or "unknown-0" when
    /// there is no GUID. Negative build numbers show as 0.
    /// </summary>
    public static string DiagnosticBuildIdentity
    {
        get
        {
            var platformCode = GetPlatformCode(CurrentPlatform);
            var identity = platformCode + "-" +
                           Math.Max(0, PlatformBuildNumber).ToString();
            if (!string.IsNullOrWhiteSpace(Application.buildGUID))
            {
                identity += "-" + Application.buildGUID;
            }

            return identity;
        }
    }

    public static string GetPlatformDisplayName(QuariraReleasePlatform platform)
    {
        switch (platform)
        {
            case QuariraReleasePlatform.Android: return "Android";
            case QuariraReleasePlatform.IOS: return "iOS";
            case QuariraReleasePlatform.Windows: return "Windows";
            case QuariraReleasePlatform.MacOS: return "macOS";
            default: return "Unknown platform";
        }
    }

    public static string GetPlatformCode(QuariraReleasePlatform platform)
    {
        switch (platform)
        {
            case QuariraReleasePlatform.Android: return "android";
            case QuariraReleasePlatform.IOS: return "ios";
            case QuariraReleasePlatform.Windows: return "windows";
            case QuariraReleasePlatform.MacOS: return "macos";
            default: return "unknown";
        }
    }

    public static void ClearCache()
    {
        cachedConfig = null;
    }
}
