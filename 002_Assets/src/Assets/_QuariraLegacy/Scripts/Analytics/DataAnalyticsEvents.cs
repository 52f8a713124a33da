/*
 * Forwards legacy scent, cartridge and hardware events to
 * QuariraAnalyticsService.RecordLegacyCesIntent, each as a fixed event name under the legacy_ces
 * category. Hardware error codes and expired cartridges are also deduplicated. Each is turned into
 * a string key and kept in a set that is loaded lazily from PlayerPrefs and written back as
 * newline-separated text. As a result a given code or cartridge is reported once across app
 * sessions, until the matching Clear method empties both the set and its stored key.
 */
using SELDEREX.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

public static class DataAnalyticsEvents
{
    private const string PlayerPrefsHWErrorsKey = "QuariraLegacyAnalytics_HWErrors";
    private const string PlayerPrefsCartridgesPastBestByKey = "QuariraLegacyAnalytics_CartridgesPastBestBy";

    /// <summary>
    /// Null until the matching Ensure method loads it. After that the in-memory set is the source
    /// of truth and is written back whole.
    /// </summary>
    private static HashSet<string> loggedHardwareErrors;
    private static HashSet<string> loggedCartridgesPastBestBy;

    public static void RecordCustomScentCreated(SavedFormula formula)
    {
        QuariraAnalyticsService.RecordLegacyCesIntent("custom_scent_created", "legacy_ces");
    }

    public static void RecordCustomScentEdited(string existingScentID, string previousCompositionJson, string newCompositionJson, int editCount, bool finalizedEdit)
    {
        QuariraAnalyticsService.RecordLegacyCesIntent("custom_scent_edited", "legacy_ces");
    }

    public static void RecordCartridgeViewed(string cartridgeName, Dictionary<string, float> channelLevels, string triggerContext)
    {
        QuariraAnalyticsService.RecordLegacyCesIntent("cartridge_viewed", "legacy_ces");
    }

    public static void RecordChannelPreviewed(string cartridgeName, string channelName, bool devMode)
    {
        QuariraAnalyticsService.RecordLegacyCesIntent("channel_previewed", "legacy_ces");
    }

    public static void RecordScentTestingSessionStarted(string sessionID, string triggerContext)
    {
        QuariraAnalyticsService.RecordLegacyCesIntent("scent_testing_session_started", "legacy_ces");
    }

    public static void RecordScentTestingSessionEnded(string sessionID, int numberOfTests, bool abandonedSession, string finalSelectedScentID)
    {
        QuariraAnalyticsService.RecordLegacyCesIntent("scent_testing_session_ended", "legacy_ces");
    }

    public static void RecordCartridgeDepleted(string cartridgeSerial, string cartridgeName, string channelName)
    {
        QuariraAnalyticsService.RecordLegacyCesIntent("channel_depleted", "legacy_ces");
    }

    /// <summary>
    /// Drops zeros and collapses repeats, then reports each code whose error_{code} key is new. For
    /// example, codes 0, 5, 5, 7 with error_5 already stored give the set {5, 7}, one event for 7,
    /// and a saved set holding error_5 and error_7. A null sequence reports nothing but still
    /// rewrites the stored set.
    /// </summary>
    public static void ProcessCurrentHWErrors(IEnumerable<int> currentErrorCodes, bool isFatal)
    {
        EnsureHardwareErrorDataLoaded();

        var normalizedErrorCodes = new HashSet<int>();
        if (currentErrorCodes != null)
        {
            foreach (var errorCode in currentErrorCodes)
            {
                if (errorCode == 0)
                {
                    continue;
                }

                normalizedErrorCodes.Add(errorCode);
            }
        }

        foreach (var errorCode in normalizedErrorCodes)
        {
            var trackingKey = $"error_{errorCode}";
            // Add returns false for a key that is already present, which suppresses repeats within
            // this run and after a reload from PlayerPrefs.
            if (!loggedHardwareErrors.Add(trackingKey))
            {
                continue;
            }

            QuariraAnalyticsService.RecordLegacyCesIntent("hardware_error_logged", "legacy_ces");
        }

        SaveSet(PlayerPrefsHWErrorsKey, loggedHardwareErrors);
    }

    public static void ProcessCurrentHWErrors(string deviceId, int[] currentErrorCodes, bool isFatal)
    {
        ProcessCurrentHWErrors((IEnumerable<int>)currentErrorCodes, isFatal);
    }

    /// <summary>
    /// Each byte widens to an int from 0 to 255. A null array is passed on as empty, so only the
    /// save step runs.
    /// </summary>
    public static void ProcessCurrentHWErrors(string deviceId, byte[] currentErrorCodes, bool isFatal)
    {
        if (currentErrorCodes == null)
        {
            ProcessCurrentHWErrors(Array.Empty<int>(), isFatal);
            return;
        }

        ProcessCurrentHWErrors(Array.ConvertAll(currentErrorCodes, value => (int)value), isFatal);
    }

    public static void ClearAllLoggedHWErrors()
    {
        // Loading first keeps Clear from touching a null set when nothing has been loaded yet.
        EnsureHardwareErrorDataLoaded();
        loggedHardwareErrors.Clear();
        PlayerPrefs.DeleteKey(PlayerPrefsHWErrorsKey);
        PlayerPrefs.Save();
    }

    public static void RecordCartridgePastBestBy(string cartridgeSerial, string cartridgeName, string bestByDate)
    {
        EnsureCartridgesPastBestByDataLoaded();

        // All cartridges with a blank serial share one key, so only the first of them is ever
        // reported. Other serials are keyed by a short hash.
        var trackingKey = string.IsNullOrWhiteSpace(cartridgeSerial)
            ? "unknown_cartridge"
            : $"cartridge_{HashStable(cartridgeSerial)}";

        // Unlike the hardware path, this path saves the set only when a new key was added.
        if (!loggedCartridgesPastBestBy.Add(trackingKey))
        {
            return;
        }

        QuariraAnalyticsService.RecordLegacyCesIntent("cartridge_best_by_expired", "legacy_ces");
        SaveSet(PlayerPrefsCartridgesPastBestByKey, loggedCartridgesPastBestBy);
    }

    public static void ClearAllLoggedCartridgesPastBestBy()
    {
        EnsureCartridgesPastBestByDataLoaded();
        loggedCartridgesPastBestBy.Clear();
        PlayerPrefs.DeleteKey(PlayerPrefsCartridgesPastBestByKey);
        PlayerPrefs.Save();
    }

    private static void EnsureHardwareErrorDataLoaded()
    {
        if (loggedHardwareErrors == null)
        {
            loggedHardwareErrors = LoadSet(PlayerPrefsHWErrorsKey);
        }
    }

    private static void EnsureCartridgesPastBestByDataLoaded()
    {
        if (loggedCartridgesPastBestBy == null)
        {
            loggedCartridgesPastBestBy = LoadSet(PlayerPrefsCartridgesPastBestByKey);
        }
    }

    /// <summary>
    /// Uses ordinal comparison. A missing or blank stored string yields an empty set, and entries
    /// are trimmed with blank lines dropped.
    /// </summary>
    private static HashSet<string> LoadSet(string key)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        var raw = PlayerPrefs.GetString(key, string.Empty);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return result;
        }

        var entries = raw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var entry in entries)
        {
            var trimmed = entry.Trim();
            if (!string.IsNullOrEmpty(trimmed))
            {
                result.Add(trimmed);
            }
        }

        return result;
    }

    private static void SaveSet(string key, HashSet<string> values)
    {
        if (values == null)
        {
            return;
        }

        // PlayerPrefs.Save writes to disk at once, so the record is kept even if the app stops
        // unexpectedly afterwards.
        PlayerPrefs.SetString(key, string.Join("\n", values));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Takes the SHA-256 of the UTF-8 bytes and keeps the first 8 bytes as 16 lowercase hex digits,
    /// so a given serial always yields the same key across runs.
    /// </summary>
    private static string HashStable(string raw)
    {
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw ?? string.Empty));
        var hex = new System.Text.StringBuilder(16);
        for (var i = 0; i < bytes.Length && i < 8; i++)
        {
            hex.Append(bytes[i].ToString("x2"));
        }

        return hex.ToString();
    }
}
