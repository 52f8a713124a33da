/*
 * Builds one analytics event per Record call, appends it as a JSON line to a local log and
 * forwards its name to Unity Analytics. Every Record* helper packs its arguments into a property
 * dictionary and calls Record, which drops null values, turns the rest into invariant-culture
 * strings and stamps each event with the Support ID. The log file and the Support ID file share
 * one lock, so appends, reads and ID creation do not interleave. Cloud collection starts lazily on
 * the first recorded event and stops again when a Record call finds analytics turned off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SELDEREX.Data;
using Unity.Services.Analytics;
using Unity.Services.Core;
using UnityEngine;

/// <summary>
/// Product analytics of the Quarira apps. Every Record* call becomes one event
/// ("oss_" name, surface, UTC time, Support ID, string properties) appended as a
/// JSON line to analytics/events.jsonl under Application.persistentDataPath, where
/// ReadEventLog reads it back; its name also goes to Unity Analytics. Nothing is
/// recorded, and Unity Analytics collection stops, while the user has turned
/// analytics off in the preferences.
/// The Support ID is made once per installation and kept in the same folder.
/// </summary>
public static class QuariraAnalyticsService
{
    private const string FolderName = "analytics";
    private const string EventLogFileName = "events.jsonl";
    private const string SupportIdFileName = "support_id.txt";
    private const string AnalyticsEnabledPreferenceKey = "quarira_preferences_analytics_enabled";
    private const string EventPrefix = "oss_";

    /// <summary>
    /// Guards both the event log and the Support ID file; C# locks are reentrant, so a nested lock
    /// on the same thread would not deadlock.
    /// </summary>
    private static readonly object FileLock = new object();
    private static bool quitHooked;
    /// <summary>
    /// True once StartDataCollection has succeeded; cleared by StopCloudCollection so the next
    /// enabled event starts collection again.
    /// </summary>
    private static bool cloudCollectionStarted;
    private static Action applicationQuitRecording;

    /// <summary>Raised when the app quits, so open sessions can record their end first.</summary>
    public static event Action ApplicationQuitRecording
    {
        // The first subscriber hooks Application.quitting; later subscribers only join the
        // delegate.
        add
        {
            HookApplicationQuit();
            applicationQuitRecording += value;
        }
        remove
        {
            applicationQuitRecording -= value;
        }
    }

    /// <summary>
    /// The shape written to and read back from each JSON line; Properties holds only string values,
    /// already formatted by FormatValue.
    /// </summary>
    public sealed class LoggedEvent
    {
        public string Name;
        public string Surface;
        public string UtcTime;
        public string SupportId;
        public Dictionary<string, string> Properties = new Dictionary<string, string>();
    }

    public static bool IsEnabled
    {
        // A missing preference counts as enabled, so analytics is on until something stores a
        // value other than 1.
        get { return PlayerPrefs.GetInt(AnalyticsEnabledPreferenceKey, 1) == 1; }
    }

    public static string EventLogPath
    {
        get { return Path.Combine(Application.persistentDataPath, FolderName, EventLogFileName); }
    }

    /// <summary>
    /// The work is synchronous; the Task is returned already completed.
    /// </summary>
    public static Task<string> GetSupportIdAsync()
    {
        return Task.FromResult(GetOrCreateSupportId());
    }

    public static void Record(string eventName, Dictionary<string, object> properties, string surface)
    {
        // Events with a blank name are dropped before any file or cloud work.
        if (string.IsNullOrWhiteSpace(eventName))
        {
            return;
        }

        if (!IsEnabled)
        {
            // Turning analytics off also stops Unity Analytics on the next attempt to record, and
            // no local line is written.
            StopCloudCollection();
            return;
        }

        // The prefix is added only once: "firmware_check_started" becomes
        // "oss_firmware_check_started", while "oss_x" stays as it is.
        LoggedEvent entry = new LoggedEvent
        {
            Name = eventName.StartsWith(EventPrefix, StringComparison.Ordinal) ? eventName : EventPrefix + eventName,
            Surface = surface ?? string.Empty,
            UtcTime = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            SupportId = GetOrCreateSupportId()
        };

        if (properties != null)
        {
            foreach (KeyValuePair<string, object> pair in properties)
            {
                // Entries with an empty key or a null value are left out, so an optional argument
                // such as a null reason produces no property at all.
                if (!string.IsNullOrEmpty(pair.Key) && pair.Value != null)
                {
                    entry.Properties[pair.Key] = FormatValue(pair.Value);
                }
            }
        }

        try
        {
            lock (FileLock)
            {
                // The folder is created on every write, in case it was removed since the last one.
                Directory.CreateDirectory(Path.GetDirectoryName(EventLogPath));
                // Each event is one line ending in "\n", which is what lets ReadEventLog parse the
                // file line by line.
                File.AppendAllText(EventLogPath, JsonConvert.SerializeObject(entry) + "\n");
            }
        }
        catch (Exception exception)
        {
            // A failed write is only logged; the event is still sent to the cloud below.
            Debug.LogWarning("[QuariraAnalyticsService] Could not write event " + entry.Name + ": " + exception.Message);
        }

        SendToCloud(entry);
    }

    public static List<LoggedEvent> ReadEventLog()
    {
        List<LoggedEvent> events = new List<LoggedEvent>();
        string[] lines;
        // Only the file read is locked; parsing runs afterwards on the copied lines.
        lock (FileLock)
        {
            if (!File.Exists(EventLogPath))
            {
                return events;
            }

            lines = File.ReadAllLines(EventLogPath);
        }

        for (int i = 0; i < lines.Length; i++)
        {
            // Blank lines, such as a trailing newline, are skipped rather than parsed.
            if (string.IsNullOrWhiteSpace(lines[i]))
            {
                continue;
            }

            try
            {
                LoggedEvent entry = JsonConvert.DeserializeObject<LoggedEvent>(lines[i]);
                if (entry != null)
                {
                    events.Add(entry);
                }
            }
            catch (JsonException)
            {
                // A line cut short by a crash is skipped; the rest of the log stays readable.
            }
        }

        return events;
    }

    public static void RecordFirmwareCheckStarted(string surface)
    {
        Record("firmware_check_started", null, surface);
    }

    public static void RecordFirmwareCheckResult(
        string surface,
        string result,
        bool updateAvailable,
        string errorReason,
        string deviceVersion = null,
        string latestVersion = null)
    {
        Record("firmware_check_result", new Dictionary<string, object>
        {
            { "result", result },
            { "update_available", updateAvailable },
            { "reason", errorReason },
            { "device_version", deviceVersion },
            { "latest_version", latestVersion }
        }, surface);
    }

    public static void RecordFirmwareDownloadResult(string surface, string result, string reason = null)
    {
        Record("firmware_download_result", new Dictionary<string, object>
        {
            { "result", result },
            { "reason", reason }
        }, surface);
    }

    public static void RecordFirmwareUpdateResult(string surface, string result, string reason = null)
    {
        Record("firmware_update_result", new Dictionary<string, object>
        {
            { "result", result },
            { "reason", reason }
        }, surface);
    }

    public static void RecordFirmwareUpdateChoice(string surface, string choice)
    {
        Record("firmware_update_choice", new Dictionary<string, object>
        {
            { "choice", choice }
        }, surface);
    }

    /// <summary>
    /// The platform argument doubles as the event surface.
    /// </summary>
    public static void RecordOnboardingConnectionMethodSelected(string platform, string transport, string method)
    {
        Record("onboarding_connection_method_selected", new Dictionary<string, object>
        {
            { "platform", platform },
            { "transport", transport },
            { "method", method }
        }, platform);
    }

    /// <summary>
    /// An empty reason is turned into null so Record drops it instead of storing an empty string;
    /// the flow doubles as the surface.
    /// </summary>
    public static void RecordOnboardingPermissionResult(string flow, string permission, string result, string reason = null)
    {
        Record("onboarding_permission_result", new Dictionary<string, object>
        {
            { "flow", flow },
            { "permission", permission },
            { "result", result },
            { "reason", string.IsNullOrEmpty(reason) ? null : reason }
        }, flow);
    }

    public static void RecordOnboardingStepViewed(string flow, string step)
    {
        Record("onboarding_step_viewed", new Dictionary<string, object>
        {
            { "flow", flow },
            { "step", step }
        }, flow);
    }

    public static void RecordScentPreview(string surface, string odorKey, int channelIndex, float intensity, bool dispatched, string failureReason)
    {
        // A blank odor key is logged as "unknown" so every preview event carries that property.
        Record("scent_preview", new Dictionary<string, object>
        {
            { "odor_key", string.IsNullOrWhiteSpace(odorKey) ? "unknown" : odorKey },
            { "channel_index", channelIndex },
            { "intensity", intensity },
            { "dispatched", dispatched },
            { "reason", failureReason }
        }, surface);
    }

    public static void RecordScentPreview(string surface, OdorAsset odor, int channelIndex, float intensity, bool dispatched, string failureReason)
    {
        // A null asset passes a null name, which the overload above records as "unknown".
        RecordScentPreview(surface, odor != null ? odor.odorName : null, channelIndex, intensity, dispatched, failureReason);
    }

    public static void RecordModBridgeSessionStarted(string sessionId, string clientPath, string clientRole, int protocolVersion)
    {
        Record("mod_bridge_session_started", BuildBridgeProperties(sessionId, clientPath, clientRole, protocolVersion), "mod_bridge");
    }

    public static void RecordModScentCommand(
        string sessionId,
        string clientPath,
        string clientRole,
        int protocolVersion,
        string odorKey,
        float intensity,
        bool dispatched,
        string reason)
    {
        // Session properties come first; the command fields are added on top, all under the fixed
        // "mod_bridge" surface.
        Dictionary<string, object> properties = BuildBridgeProperties(sessionId, clientPath, clientRole, protocolVersion);
        properties["odor_key"] = odorKey;
        properties["intensity"] = intensity;
        properties["dispatched"] = dispatched;
        properties["reason"] = reason;
        Record("mod_scent_command", properties, "mod_bridge");
    }

    public static void RecordModBridgeSessionEnded(
        string sessionId,
        string clientPath,
        string clientRole,
        int protocolVersion,
        int elapsedSeconds,
        int commandsReceived,
        int commandsDispatched,
        int commandsFailed,
        string reason)
    {
        // A null reason here is dropped by Record, so an ended session may have no reason
        // property.
        Dictionary<string, object> properties = BuildBridgeProperties(sessionId, clientPath, clientRole, protocolVersion);
        properties["elapsed_seconds"] = elapsedSeconds;
        properties["commands_received"] = commandsReceived;
        properties["commands_dispatched"] = commandsDispatched;
        properties["commands_failed"] = commandsFailed;
        properties["reason"] = reason;
        Record("mod_bridge_session_ended", properties, "mod_bridge");
    }

    public static void RecordLegacyCesIntent(string intent, string surface)
    {
        Record("legacy_ces_intent", new Dictionary<string, object>
        {
            { "intent", intent }
        }, surface);
    }

    public static void RecordDeveloperModeToggled(bool enabled, string surface)
    {
        Record("developer_mode_toggled", new Dictionary<string, object>
        {
            { "enabled", enabled }
        }, surface);
    }

    /// <summary>
    /// The shared identity of a mod bridge session, attached to every bridge event so they can be
    /// grouped by session_id.
    /// </summary>
    private static Dictionary<string, object> BuildBridgeProperties(string sessionId, string clientPath, string clientRole, int protocolVersion)
    {
        return new Dictionary<string, object>
        {
            { "session_id", sessionId },
            { "client_path", clientPath },
            { "client_role", clientRole },
            { "protocol_version", protocolVersion }
        };
    }

    private static string FormatValue(object value)
    {
        // Bools become lowercase "true"/"false", rather than the capitalised form Convert.ToString
        // would give.
        if (value is bool flag)
        {
            return flag ? "true" : "false";
        }

        // Floats keep at most three decimals with a dot: 0.12345f gives "0.123" and 1f gives "1".
        if (value is float number)
        {
            return number.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // Other values, such as ints, are formatted with the invariant culture so the log does not
        // vary with the device locale.
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static string GetOrCreateSupportId()
    {
        string path = Path.Combine(Application.persistentDataPath, FolderName, SupportIdFileName);
        lock (FileLock)
        {
            try
            {
                if (File.Exists(path))
                {
                    // Surrounding whitespace is trimmed, and a file that is empty after trimming
                    // is treated as missing and overwritten with a new ID.
                    string stored = File.ReadAllText(path).Trim();
                    if (stored.Length > 0)
                    {
                        return stored;
                    }
                }

                // Format "N" gives 32 hex digits without hyphens.
                string created = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, created);
                return created;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[QuariraAnalyticsService] Support ID unavailable: " + exception.Message);
                // On failure the event carries an empty Support ID, and the next call tries again
                // to read or create the file.
                return string.Empty;
            }
        }
    }

    private static void HookApplicationQuit()
    {
        // Guards against adding the quit handler more than once when several subscribers register.
        if (quitHooked)
        {
            return;
        }

        quitHooked = true;
        Application.quitting += HandleApplicationQuitting;
    }

    private static void HandleApplicationQuitting()
    {
        // Runs the subscribers' end-of-session recording while the app is quitting.
        applicationQuitRecording?.Invoke();
    }

    private static void SendToCloud(LoggedEvent entry)
    {
        try
        {
            if (!cloudCollectionStarted)
            {
                // Initialization is started but not awaited; collection is requested right away
                // without waiting for it to finish.
                if (UnityServices.State == ServicesInitializationState.Uninitialized)
                {
                    _ = UnityServices.InitializeAsync();
                }

                AnalyticsService.Instance.StartDataCollection();
                // Set only after StartDataCollection returns, so if it throws the start is tried
                // again with the next event.
                cloudCollectionStarted = true;
            }

            // Only the event name reaches Unity Analytics; surface, time, Support ID and
            // properties stay in the local log.
            AnalyticsService.Instance.RecordEvent(entry.Name);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[QuariraAnalyticsService] Unity Analytics did not take event " + entry.Name + ": " + exception.Message);
        }
    }

    private static void StopCloudCollection()
    {
        // Does nothing when collection was never started, so repeated disabled Record calls are
        // cheap.
        if (cloudCollectionStarted)
        {
            AnalyticsService.Instance.StopDataCollection();
            cloudCollectionStarted = false;
        }
    }
}
