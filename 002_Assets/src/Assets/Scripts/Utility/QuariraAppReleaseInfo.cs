/*
 * A ScriptableObject asset holding a serialized list of app release entries, created from the
 * asset menu and loaded by resource path. LatestRelease returns the first entry in list order that
 * is neither null nor empty, so the list order decides which release is current. An entry counts
 * as empty only when all four strings are blank and no change-log line has text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "QuariraAppReleaseInfo", menuName = "Quarira/App Release Info")]
public sealed class QuariraAppReleaseInfo : ScriptableObject
{
    /// <summary>
    /// Path given to Resources.Load, so the asset must sit under a Resources folder with this name.
    /// </summary>
    public const string ResourcePath = "QuariraAppReleaseInfo";

    [SerializeField]
    private List<AppReleaseEntry> releases = new List<AppReleaseEntry>();

    public IReadOnlyList<AppReleaseEntry> Releases => releases;

    /// <summary>
    /// Returns null when the list is empty or holds only null or empty entries.
    /// </summary>
    public AppReleaseEntry LatestRelease
    {
        get
        {
            for (int i = 0; i < releases.Count; i++)
            {
                AppReleaseEntry release = releases[i];
                if (release != null && !release.IsEmpty)
                    return release;
            }

            return null;
        }
    }

    [Serializable]
    public sealed class AppReleaseEntry
    {
        [SerializeField]
        private string version = "v1.0.0";

        [SerializeField]
        private string title = "Latest Quarira Scent Studio update";

        [SerializeField]
        private string releaseDate = string.Empty;

        [SerializeField]
        private string releaseType = "App update";

        [TextArea(2, 8)]
        [SerializeField]
        private List<string> changeLog = new List<string>();

        public string Version => version;
        public string Title => title;
        public string ReleaseDate => releaseDate;
        public string ReleaseType => releaseType;
        public IReadOnlyList<string> ChangeLog => changeLog;

        public bool IsEmpty =>
            string.IsNullOrWhiteSpace(version) &&
            string.IsNullOrWhiteSpace(title) &&
            string.IsNullOrWhiteSpace(releaseDate) &&
            string.IsNullOrWhiteSpace(releaseType) &&
            !HasChangeLogLines();

        /// <summary>
        /// Keeps the field initializer defaults; needed for serialization.
        /// </summary>
        public AppReleaseEntry()
        {
        }

        /// <summary>
        /// Nulls become empty strings and the change log is copied into a new list, so later
        /// changes to the source don't reach this entry.
        /// </summary>
        public AppReleaseEntry(string version, string title, string releaseDate, string releaseType, IEnumerable<string> changeLog)
        {
            this.version = version ?? string.Empty;
            this.title = title ?? string.Empty;
            this.releaseDate = releaseDate ?? string.Empty;
            this.releaseType = releaseType ?? string.Empty;
            this.changeLog = changeLog != null ? new List<string>(changeLog) : new List<string>();
        }

        private bool HasChangeLogLines()
        {
            if (changeLog == null)
                return false;

            for (int i = 0; i < changeLog.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(changeLog[i]))
                    return true;
            }

            return false;
        }
    }
}
