/*
 * Keeps three switches whose getters chain: each reads true only when its own stored value is 1
 * and the switch before it is also on. Setters store each value on its own, so turning the main
 * switch off and on again restores the dependent ones. Phase timings are fixed values. The
 * coroutine helpers wait in unscaled real time, so a zero Time.timeScale does not stall a
 * simulated phase.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Debug switches for walking through the firmware update flow without a real
/// update: the check reports a simulated release, download and install run as
/// timed progress, and the restart can be simulated with or without really
/// dropping the device connection. All switches are off by default and are kept
/// in PlayerPrefs, so a debug build (or the host) turns them on for a data folder.
/// </summary>
public static class QuariraAppDebugSettings
{
    private const string KeyPrefix = "quarira_debug_";
    private const string FirmwareFlowSimulationKey = KeyPrefix + "firmware_update_flow_simulation";
    private const string RestartConnectionCycleKey = KeyPrefix + "firmware_restart_connection_cycle";
    private const string ActuallyDisconnectKey = KeyPrefix + "firmware_restart_actually_disconnect";

    public const string SimulatedFirmwareVersion = "99.0.0";

    public static bool IsFirmwareUpdateFlowSimulationEnabled
    {
        // Stored as 1 or 0; any other stored number reads as off.
        get { return PlayerPrefs.GetInt(FirmwareFlowSimulationKey, 0) == 1; }
        set { SetSwitch(FirmwareFlowSimulationKey, value); }
    }

    public static bool SimulateFirmwareRestartConnectionCycle
    {
        // True only while flow simulation is on as well.
        get { return IsFirmwareUpdateFlowSimulationEnabled && PlayerPrefs.GetInt(RestartConnectionCycleKey, 0) == 1; }
        set { SetSwitch(RestartConnectionCycleKey, value); }
    }

    public static bool ActuallyDisconnectDeviceDuringFirmwareRestartSimulation
    {
        // Needs all three stored switches set to 1.
        get { return SimulateFirmwareRestartConnectionCycle && PlayerPrefs.GetInt(ActuallyDisconnectKey, 0) == 1; }
        set { SetSwitch(ActuallyDisconnectKey, value); }
    }

    /// <summary>
    /// Fixed durations; check, download, install, reconnect and completion add up to 14.5 seconds.
    /// </summary>
    public static float CheckDelaySeconds
    {
        get { return 1.5f; }
    }

    public static float DownloadDurationSeconds
    {
        get { return 3f; }
    }

    public static float InstallDurationSeconds
    {
        get { return 5f; }
    }

    public static float RestartReconnectDelaySeconds
    {
        get { return 3f; }
    }

    public static float UpdateCompleteDisplaySeconds
    {
        get { return 2f; }
    }

    public static void LogSimulation(string flow, string phase)
    {
        Debug.Log("[QuariraAppDebugSettings] Simulated firmware update flow=" + (flow ?? "unknown") + " phase=" + (phase ?? "unknown"));
    }

    public static WaitForSecondsRealtime WaitForSimulatedPhase(float seconds)
    {
        // Negative durations are clamped to zero.
        return new WaitForSecondsRealtime(Mathf.Max(0f, seconds));
    }

    public static IEnumerator RunProgress(float seconds, Action<float> onProgress)
    {
        // Reports 0 first, then elapsed over duration once per frame, clamped to 1; after 1.5 of 3
        // seconds it reports 0.5. With zero duration the loop never runs, so only 0 and 1 are
        // reported and nothing is divided by zero.
        float duration = Mathf.Max(0f, seconds);
        float startedAt = Time.unscaledTime;
        onProgress?.Invoke(0f);
        while (Time.unscaledTime - startedAt < duration)
        {
            yield return null;
            onProgress?.Invoke(Mathf.Clamp01((Time.unscaledTime - startedAt) / duration));
        }

        // The last frame may already have reported 1, so listeners can receive 1 twice.
        onProgress?.Invoke(1f);
    }

    /// <summary>
    /// Runs the disconnect callback, waits 3 seconds of real time, then runs the reconnect
    /// callback; it does not check any switch itself.
    /// </summary>
    public static IEnumerator RunSimulatedRestartConnectionCycle(string flow, Action onDisconnect, Action onReconnect)
    {
        LogSimulation(flow, "restart_disconnect");
        onDisconnect?.Invoke();
        yield return WaitForSimulatedPhase(RestartReconnectDelaySeconds);
        LogSimulation(flow, "restart_reconnect");
        onReconnect?.Invoke();
    }

    public static IONUploadManager.FirmwareReleaseMetadata CreateSimulatedReleaseMetadata()
    {
        // Stamped from the current UTC clock, read separately for the text date and the ticks.
        return new IONUploadManager.FirmwareReleaseMetadata
        {
            version = SimulatedFirmwareVersion,
            title = "Simulated firmware " + SimulatedFirmwareVersion,
            body = "Debug simulation of a firmware release. Nothing is downloaded or installed.",
            publishedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            fetchedUtcTicks = DateTime.UtcNow.Ticks
        };
    }

    private static void SetSwitch(string key, bool enabled)
    {
        PlayerPrefs.SetInt(key, enabled ? 1 : 0);
        // Written to disk at once rather than waiting for the application to quit.
        PlayerPrefs.Save();
    }
}
