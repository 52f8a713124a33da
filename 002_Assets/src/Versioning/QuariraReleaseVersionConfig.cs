/*
 * Stores, as a Unity asset, each release platform's marketing version and last successful build
 * number, and holds the rules for validating and bumping versions. QuariraBuildVersion loads the
 * asset by ResourcePath, so it must sit in a Resources folder under that name. Entries built in
 * code pass through validating setters. The serialized fields themselves are constrained only by
 * the inspector attributes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "QuariraReleaseVersionConfig", menuName = "Quarira/Release Version Config")]
public sealed class QuariraReleaseVersionConfig : ScriptableObject
{
    public const string ResourcePath = "QuariraReleaseVersionConfig";

    [Serializable]
    public sealed class PlatformReleaseVersion
    {
        [SerializeField] private QuariraReleasePlatform platform;
        [SerializeField] private string marketingVersion = "1.0.0";
        [Min(0), SerializeField] private int lastSuccessfulBuild;

        public QuariraReleasePlatform Platform => platform;
        public string MarketingVersion => marketingVersion;
        public int LastSuccessfulBuild => lastSuccessfulBuild;
        /// <summary>
        /// checked makes the increment throw OverflowException at int.MaxValue instead of wrapping.
        /// </summary>
        public int NextBuild => checked(lastSuccessfulBuild + 1);

        public PlatformReleaseVersion(
            QuariraReleasePlatform platform,
            string marketingVersion,
            int lastSuccessfulBuild)
        {
            this.platform = platform;
            // Going through the setters makes construction throw on an invalid version or a
            // negative build number, as later edits do.
            SetMarketingVersion(marketingVersion);
            SetLastSuccessfulBuild(lastSuccessfulBuild);
        }

        public void SetMarketingVersion(string value)
        {
            if (!TryNormalizeMarketingVersion(value, out var normalized))
            {
                throw new ArgumentException(
                    "Marketing version must use major.minor.patch format.",
                    nameof(value));
            }

            // Stores the normalized form, so "v01.2.3" is kept as "1.2.3".
            marketingVersion = normalized;
        }

        public void SetLastSuccessfulBuild(int value)
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            lastSuccessfulBuild = value;
        }
    }

    [SerializeField] private List<PlatformReleaseVersion> platforms =
        new List<PlatformReleaseVersion>();

    public IReadOnlyList<PlatformReleaseVersion> Platforms => platforms;

    /// <summary>
    /// Returns the first non-null entry for the platform, or null when none matches. A later
    /// duplicate entry is never reached.
    /// </summary>
    public PlatformReleaseVersion Get(QuariraReleasePlatform platform)
    {
        for (var i = 0; i < platforms.Count; ++i)
        {
            var entry = platforms[i];
            if (entry != null && entry.Platform == platform)
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// A missing platform is added with version 1.0.0 and build 0.
    /// </summary>
    public PlatformReleaseVersion GetOrCreate(QuariraReleasePlatform platform)
    {
        var existing = Get(platform);
        if (existing != null)
        {
            return existing;
        }

        var created = new PlatformReleaseVersion(platform, "1.0.0", 0);
        platforms.Add(created);
        return created;
    }

    public static bool TryNormalizeMarketingVersion(string value, out string normalized)
    {
        normalized = string.Empty;
        var trimmed = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        if (trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed.Substring(1);
        }

        var parts = trimmed.Split('.');
        if (parts.Length != 3 ||
            !int.TryParse(parts[0], System.Globalization.NumberStyles.None,
                          System.Globalization.CultureInfo.InvariantCulture, out var major) ||
            !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                          System.Globalization.CultureInfo.InvariantCulture, out var minor) ||
            !int.TryParse(parts[2], System.Globalization.NumberStyles.None,
                          System.Globalization.CultureInfo.InvariantCulture, out var patch) ||
            major < 0 || minor < 0 || patch < 0)
        {
            return false;
        }

        normalized = major + "." + minor + "." + patch;
        return true;
    }

    /// <summary>
    /// Bumps one component after normalizing: index 0 resets minor and patch, 1 resets patch, and 2
    /// bumps patch alone. So "1.4.7" gives "2.0.0", "1.5.0" or "1.4.8". Other indexes throw, and
    /// checked arithmetic throws on overflow.
    /// </summary>
    public static string IncrementMarketingVersion(string value, int componentIndex)
    {
        if (!TryNormalizeMarketingVersion(value, out var normalized))
        {
            throw new ArgumentException(
                "Marketing version must use major.minor.patch format.",
                nameof(value));
        }

        var parts = normalized.Split('.');
        var major = int.Parse(parts[0]);
        var minor = int.Parse(parts[1]);
        var patch = int.Parse(parts[2]);

        switch (componentIndex)
        {
            case 0:
                major = checked(major + 1);
                minor = 0;
                patch = 0;
                break;

            case 1:
                minor = checked(minor + 1);
                patch = 0;
                break;

            case 2:
                patch = checked(patch + 1);
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(componentIndex));
        }

        return major + "." + minor + "." + patch;
    }

    /// <summary>
    /// Editor and player builds of the same OS map to one platform. Any other runtime platform
    /// yields Unknown and false.
    /// </summary>
    public static bool TryResolveRuntimePlatform(
        RuntimePlatform runtimePlatform,
        out QuariraReleasePlatform platform)
    {
        switch (runtimePlatform)
        {
            case RuntimePlatform.Android:
                platform = QuariraReleasePlatform.Android;
                return true;

            case RuntimePlatform.IPhonePlayer:
                platform = QuariraReleasePlatform.IOS;
                return true;

            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                platform = QuariraReleasePlatform.Windows;
                return true;

            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXEditor:
                platform = QuariraReleasePlatform.MacOS;
                return true;

            default:
                platform = QuariraReleasePlatform.Unknown;
                return false;
        }
    }
}
