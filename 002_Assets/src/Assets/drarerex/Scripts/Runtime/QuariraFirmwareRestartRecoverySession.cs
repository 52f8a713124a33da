/*
 * Holds the state of one planned firmware restart. Begin stores the expected device, the transport
 * and whether a disconnect was already seen. ObserveDisconnect, ObserveConnection or
 * BeginValidation, and then MarkReady move Phase through Reconnecting, Validating and
 * ReadyForHandoff. MatchesDevice checks a reconnected device against the stored identity, and
 * Release puts every field back to its Idle defaults. The observe and mark methods do nothing
 * while Phase is Idle, so Begin must come first.
 */
using System;
using SELDEREX;
using SELDEREX.API;
using UnityEngine;

/// <summary>
/// Tracks ownership of an intentional firmware activation/restart recovery.
/// The session checks that the reconnected device is the one the app expected.
/// </summary>
public sealed class QuariraFirmwareRestartRecoverySession
{
    /// <summary>
    /// Used only in log messages. It falls back to "unknown" when Begin gets a blank owner.
    /// </summary>
    private string source = "unknown";

    public QuariraFirmwareRestartRecoveryPhase Phase { get; private set; }
    public SELDEREXConnectionTransportMode Transport { get; private set; }
    public string ExpectedDeviceId { get; private set; } = string.Empty;
    public string ExpectedDeviceName { get; private set; } = string.Empty;
    public string ValidatedFirmwareVersion { get; private set; } = string.Empty;
    public bool DisconnectObserved { get; private set; }
    public bool IsActive => Phase != QuariraFirmwareRestartRecoveryPhase.Idle;
    public bool IsReadyForHandoff =>
        Phase == QuariraFirmwareRestartRecoveryPhase.ReadyForHandoff;

    /// <summary>
    /// Returns the manager's active transport, or the fallback when the manager is null or reports
    /// None.
    /// </summary>
    public static SELDEREXConnectionTransportMode CaptureTransport(
        ConnectionManager manager,
        SELDEREXConnectionTransportMode fallback)
    {
        if (manager == null)
            return fallback;

        SELDEREXConnectionTransportMode active = manager.GetActiveTransportMode();
        return active != SELDEREXConnectionTransportMode.None ? active : fallback;
    }

    public void Begin(
        string owner,
        string expectedDeviceId,
        string expectedDeviceName,
        SELDEREXConnectionTransportMode transport,
        bool disconnectObserved)
    {
        source = string.IsNullOrWhiteSpace(owner) ? "unknown" : owner.Trim();
        ExpectedDeviceId = Normalize(expectedDeviceId);
        ExpectedDeviceName = Normalize(expectedDeviceName);
        ValidatedFirmwareVersion = string.Empty;
        Transport = transport;
        DisconnectObserved = disconnectObserved;
        // If the drop already happened before Begin, the session waits for a reconnect. Otherwise
        // it validates the current connection straight away.
        Phase = disconnectObserved
            ? QuariraFirmwareRestartRecoveryPhase.Reconnecting
            : QuariraFirmwareRestartRecoveryPhase.Validating;

        Debug.Log(
            "[QuariraFirmwareRestartRecoverySession] Recovery ownership started. " +
            $"source={source}, transport={Transport}, phase={Phase}, " +
            $"deviceId='{ExpectedDeviceId}', deviceName='{ExpectedDeviceName}'.");
    }

    public void ObserveDisconnect()
    {
        if (!IsActive)
            return;

        DisconnectObserved = true;
        Phase = QuariraFirmwareRestartRecoveryPhase.Reconnecting;
    }

    public bool ObserveConnection()
    {
        // A connection counts only after a disconnect. A link that was still up before the restart
        // returns false and leaves Phase unchanged.
        if (!IsActive || !DisconnectObserved)
            return false;

        // Repeated connection events keep a ready session ready instead of sending it back to
        // Validating.
        if (IsReadyForHandoff)
            return true;

        Phase = QuariraFirmwareRestartRecoveryPhase.Validating;
        return true;
    }

    public void BeginValidation()
    {
        // This is a silent no-op while idle or before a disconnect was seen.
        if (IsActive && DisconnectObserved)
            Phase = QuariraFirmwareRestartRecoveryPhase.Validating;
    }

    public void MarkReady(string firmwareVersion)
    {
        // There is no DisconnectObserved check, so a session begun with disconnectObserved false
        // can reach ReadyForHandoff straight from Validating.
        if (!IsActive)
            return;

        ValidatedFirmwareVersion = Normalize(firmwareVersion);
        Phase = QuariraFirmwareRestartRecoveryPhase.ReadyForHandoff;
        Debug.Log(
            "[QuariraFirmwareRestartRecoverySession] Reconnected device is ready for ownership handoff. " +
            $"source={source}, transport={Transport}, " +
            $"firmwareVersion='{ValidatedFirmwareVersion}'.");
    }

    public bool MatchesDevice(string deviceId, string deviceName)
    {
        string normalizedId = Normalize(deviceId);
        // An expected ID takes precedence and the name is ignored. For example, Begin with " ABC "
        // stores "ABC", so an incoming "abc" matches, but a null or blank ID normalizes to empty
        // and fails.
        if (!string.IsNullOrEmpty(ExpectedDeviceId))
        {
            return string.Equals(
                normalizedId,
                ExpectedDeviceId,
                StringComparison.OrdinalIgnoreCase);
        }

        string normalizedName = Normalize(deviceName);
        // With neither an ID nor a name expected, any device matches.
        return string.IsNullOrEmpty(ExpectedDeviceName) ||
            string.Equals(
                normalizedName,
                ExpectedDeviceName,
                StringComparison.OrdinalIgnoreCase);
    }

    public void Release(string reason)
    {
        // It logs only for an active session, but the reset below always runs, so a second Release
        // just resets again without logging.
        if (IsActive) {
            Debug.Log(
                "[QuariraFirmwareRestartRecoverySession] Recovery ownership released. " +
                $"source={source}, phase={Phase}, reason={Normalize(reason)}.");
        }

        source = "unknown";
        ExpectedDeviceId = string.Empty;
        ExpectedDeviceName = string.Empty;
        ValidatedFirmwareVersion = string.Empty;
        Transport = SELDEREXConnectionTransportMode.None;
        DisconnectObserved = false;
        Phase = QuariraFirmwareRestartRecoveryPhase.Idle;
    }

    private static string Normalize(string value)
    {
        // Null, empty and whitespace-only values all become empty, and other values are trimmed,
        // so comparisons ignore surrounding spaces.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
