/*
 * Static access to the release-info asset and to display strings built from it. Info loads the
 * asset on first use and caches it. LatestRelease falls back to an entry generated from
 * Application.version when the asset or any non-empty entry is missing. Clean turns blank text
 * into empty and trims everything else.
 */
using System.Collections.Generic;
using UnityEngine;

public static class QuariraAppReleaseInfoProvider
{
    private static QuariraAppReleaseInfo cachedInfo;

    public static QuariraAppReleaseInfo Info
    {
        get
        {
            // Uses Unity's null check, so a failed load is tried again on the next access.
            if (cachedInfo == null)
                cachedInfo = Resources.Load<QuariraAppReleaseInfo>(QuariraAppReleaseInfo.ResourcePath);

            return cachedInfo;
        }
    }

    public static QuariraAppReleaseInfo.AppReleaseEntry LatestRelease
    {
        get
        {
            QuariraAppReleaseInfo info = Info;
            if (info != null && info.LatestRelease != null)
                return info.LatestRelease;

            return BuildFallbackRelease();
        }
    }

    public static string BuildDisplayVersionLine()
    {
        string version = Clean(Application.version);
        if (string.IsNullOrEmpty(version))
            return "Quarira Scent Studio version unavailable";

        // "1.2.3" gives "Quarira Scent Studio v1.2.3"; "v1.2.3" or "V1.2.3" keeps its own prefix.
        return version.StartsWith("v", System.StringComparison.OrdinalIgnoreCase)
            ? $"Quarira Scent Studio {version}"
            : $"Quarira Scent Studio v{version}";
    }

    /// <summary>
    /// Blank lines are skipped and don't count toward maxCount, and a negative maxCount gives an
    /// empty list; ["a", " ", "b", "c"] with 2 gives ["a", "b"].
    /// </summary>
    public static List<string> BuildChangeLogLines(QuariraAppReleaseInfo.AppReleaseEntry release, int maxCount)
    {
        List<string> lines = new List<string>();
        if (release == null || release.ChangeLog == null)
            return lines;

        int safeMaxCount = Mathf.Max(0, maxCount);
        for (int i = 0; i < release.ChangeLog.Count && lines.Count < safeMaxCount; i++)
        {
            string entry = Clean(release.ChangeLog[i]);
            if (!string.IsNullOrEmpty(entry))
                lines.Add(entry);
        }

        return lines;
    }

    /// <summary>
    /// Makes the next Info access load the asset again.
    /// </summary>
    public static void ClearCache()
    {
        cachedInfo = null;
    }

    private static QuariraAppReleaseInfo.AppReleaseEntry BuildFallbackRelease()
    {
        string currentAppVersion = Clean(Application.version);
        return new QuariraAppReleaseInfo.AppReleaseEntry(
            string.IsNullOrEmpty(currentAppVersion) ? "Unavailable" : currentAppVersion,
            "Latest Quarira Scent Studio update",
            string.Empty,
            "App update",
            new[]
            {
                "App release notes have not been added yet."
            });
    }

    private static string Clean(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
