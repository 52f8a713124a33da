/*
 * Runs a coroutine that waits, within a timeout, until the connected device's firmware version
 * and/or name are valid on the DeviceStatus singleton, and hands a result to onComplete.
 * Preconditions are checked first. Then, each frame, the loop confirms that the same connection
 * session is still live, asks the device for at most one missing value, and succeeds once every
 * required value is valid. On timeout, a reason is chosen in the same order the requests were
 * made. The whole run sits inside a critical-metadata phase scope, and each exit path invokes
 * onComplete once before ending.
 */
using System;
using System.Collections;
using UnityEngine;

public static class QuariraDeviceMetadataResolver {
    /// <summary>
    /// Meant to be started as a coroutine. Only firmware version and device name can block success;
    /// requestDeviceVersion just asks for the version along the way. useUnscaledTime picks the
    /// clock that drains the timeout.
    /// </summary>
    public static IEnumerator ResolveCriticalMetadata(
        string source,
        float timeoutSeconds,
        bool requireFirmwareVersion,
        bool requireDeviceName,
        bool requestDeviceVersion,
        bool useUnscaledTime,
        Action<QuariraDeviceMetadataResult> onComplete,
        bool requestDeviceNameBeforeFirmware = false
    ) {
        // The using scope is disposed when the iterator finishes, so every yield break path below
        // also ends the phase.
        using (QuariraDeviceBootstrapCoordinator.BeginCriticalMetadataPhase(source)) {
            QuariraDeviceMetadataResult failureResult = TryBuildUnavailableResult(source);
            if (failureResult != null) {
                onComplete?.Invoke(failureResult);
                yield break;
            }

            DeviceStatus status = DeviceStatus.instance;
            SELDEREX.ConnectionManager sessionManager = SELDEREX.ConnectionManager.instance;
            // A failed BeginConnectionSession is reported as Unavailable, just like a missing
            // singleton.
            if (status == null || sessionManager == null || !status.BeginConnectionSession(sessionManager)) {
                onComplete?.Invoke(BuildCurrentResult(
                    QuariraDeviceMetadataStatus.Unavailable,
                    "connection_session_unavailable",
                    status
                ));
                yield break;
            }

            // The session id is captured so that a reconnect is detected even if the
            // ConnectionManager object itself is unchanged.
            uint connectionSessionId = sessionManager.ConnectionSessionId;
            // The timeout is clamped to at least half a second, so a timeout of 0 or -2 runs for
            // 0.5s, while a timeout of 3 stays 3.
            float effectiveTimeoutSeconds = Mathf.Max(0.5f, timeoutSeconds);
            float remainingTimeoutSeconds = effectiveTimeoutSeconds;
            int requestsQueued = 0;
            bool firmwareVersionRequestQueued = false;
            bool deviceNameRequestQueued = false;
            bool deviceVersionRequestQueued = false;

            while (remainingTimeoutSeconds > 0f) {
                // Any of the four conditions ends the run as Disconnected: no manager, not
                // connected, a different manager instance, or a new session id.
                if (SELDEREX.ConnectionManager.instance == null
                    || !SELDEREX.ConnectionManager.instance.isConnected
                    || SELDEREX.ConnectionManager.instance != sessionManager
                    || SELDEREX.ConnectionManager.instance.ConnectionSessionId != connectionSessionId) {
                    Debug.LogWarning("[QuariraDeviceMetadataResolver] Critical metadata stopped for " + source + ": connection session changed or disconnected.");
                    onComplete?.Invoke(BuildCurrentResult(
                        QuariraDeviceMetadataStatus.Disconnected,
                        "connection_session_changed",
                        status
                    ));
                    yield break;
                }

                // DeviceStatus is re-read every frame so the checks and the result use the current
                // instance.
                status = DeviceStatus.instance;
                if (status == null) {
                    onComplete?.Invoke(BuildCurrentResult(
                        QuariraDeviceMetadataStatus.Unavailable,
                        "device_status_unavailable",
                        null
                    ));
                    yield break;
                }

                // A value that is not required counts as ready, so with both flags false the first
                // frame succeeds.
                bool firmwareReady = !requireFirmwareVersion || QuariraDeviceMetadataResult.IsValidValue(status.firmwareVersion);
                bool nameReady = !requireDeviceName || QuariraDeviceMetadataResult.IsValidValue(status.deviceName);

                // The request step runs before the success check. On the frame where the required
                // values become valid, a device-version request can still be sent once before
                // success is returned, and that version is never waited for.
                if (TryQueueNextMetadataRequest(
                        status,
                        requireFirmwareVersion,
                        requireDeviceName,
                        requestDeviceVersion,
                        requestDeviceNameBeforeFirmware,
                        source,
                        ref firmwareVersionRequestQueued,
                        ref deviceNameRequestQueued,
                        ref deviceVersionRequestQueued
                    )) {
                    requestsQueued++;
                }

                if (firmwareReady && nameReady) {
                    onComplete?.Invoke(BuildCurrentResult(
                        QuariraDeviceMetadataStatus.Success,
                        "success",
                        status
                    ));
                    yield break;
                }

                // Scaled time stops when timeScale is 0. In that case deltaTime is 0, so the
                // unscaled delta is used instead and the timeout still drains.
                float deltaTime = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                remainingTimeoutSeconds -= deltaTime > 0f ? deltaTime : Time.unscaledDeltaTime;
                yield return null;
            }

            // status is the last instance read inside the loop.
            string reason = ResolveTimeoutReason(
                status,
                requireFirmwareVersion,
                requireDeviceName,
                requestDeviceNameBeforeFirmware
            );
            QuariraDeviceMetadataResult result = BuildCurrentResult(
                QuariraDeviceMetadataStatus.Timeout,
                reason,
                status
            );

            // requestsQueued can be at most three, because each request kind is sent only once per
            // run.
            Debug.LogWarning(string.Format(
                "[QuariraDeviceMetadataResolver] Critical metadata timed out for {0}. reason={1}, requestsQueued={2}, firmware='{3}', deviceName='{4}', deviceVersion='{5}'.",
                source,
                result.Reason,
                requestsQueued,
                result.FirmwareVersion,
                result.DeviceName,
                result.DeviceVersion
            ));
            onComplete?.Invoke(result);
        }
    }

    /// <summary>
    /// Returns null only when the manager exists, is connected and DeviceStatus exists, and these
    /// are checked in that order. Each failure builds a result from whatever DeviceStatus is
    /// present.
    /// </summary>
    private static QuariraDeviceMetadataResult TryBuildUnavailableResult(string source) {
        if (SELDEREX.ConnectionManager.instance == null) {
            Debug.LogWarning("[QuariraDeviceMetadataResolver] Cannot resolve critical metadata for " + source + ": ConnectionManager unavailable.");
            return BuildCurrentResult(
                QuariraDeviceMetadataStatus.Unavailable,
                "connection_manager_unavailable",
                DeviceStatus.instance
            );
        }

        // A plain disconnect is returned without logging a warning.
        if (!SELDEREX.ConnectionManager.instance.isConnected) {
            return BuildCurrentResult(
                QuariraDeviceMetadataStatus.Disconnected,
                "device_disconnected",
                DeviceStatus.instance
            );
        }

        if (DeviceStatus.instance == null) {
            Debug.LogWarning("[QuariraDeviceMetadataResolver] Cannot resolve critical metadata for " + source + ": DeviceStatus unavailable.");
            return BuildCurrentResult(
                QuariraDeviceMetadataStatus.Unavailable,
                "device_status_unavailable",
                null
            );
        }

        return null;
    }

    /// <summary>
    /// Sends at most one request per call and returns true only when it sends one. The fields are
    /// walked in the chosen order. While a required field is still invalid, the call returns there,
    /// even if that field was already requested, so the second field is only asked for after the
    /// first becomes valid. For example, with firmware first and both missing: frame 1 requests
    /// firmware, later frames return false until the firmware is valid, and then the name is
    /// requested.
    /// </summary>
    private static bool TryQueueNextMetadataRequest(
        DeviceStatus status,
        bool requireFirmwareVersion,
        bool requireDeviceName,
        bool requestDeviceVersion,
        bool requestDeviceNameBeforeFirmware,
        string source,
        ref bool firmwareVersionRequestQueued,
        ref bool deviceNameRequestQueued,
        ref bool deviceVersionRequestQueued
    ) {
        if (status == null) {
            return false;
        }

        if (requestDeviceNameBeforeFirmware) {
            if (requireDeviceName && !QuariraDeviceMetadataResult.IsValidValue(status.deviceName)) {
                if (!deviceNameRequestQueued) {
                    Debug.Log("[QuariraDeviceMetadataResolver] Queue critical metadata request. source=" + source + ", request=device_name");
                    status.GetDeviceName();
                    deviceNameRequestQueued = true;
                    return true;
                }
                return false;
            }

            if (requireFirmwareVersion && !QuariraDeviceMetadataResult.IsValidValue(status.firmwareVersion)) {
                if (!firmwareVersionRequestQueued) {
                    Debug.Log("[QuariraDeviceMetadataResolver] Queue critical metadata request. source=" + source + ", request=firmware_version");
                    status.GetFirmwareVersion();
                    firmwareVersionRequestQueued = true;
                    return true;
                }
                return false;
            }
        } else {
            if (requireFirmwareVersion && !QuariraDeviceMetadataResult.IsValidValue(status.firmwareVersion)) {
                if (!firmwareVersionRequestQueued) {
                    Debug.Log("[QuariraDeviceMetadataResolver] Queue critical metadata request. source=" + source + ", request=firmware_version");
                    status.GetFirmwareVersion();
                    firmwareVersionRequestQueued = true;
                    return true;
                }
                return false;
            }

            if (requireDeviceName && !QuariraDeviceMetadataResult.IsValidValue(status.deviceName)) {
                if (!deviceNameRequestQueued) {
                    Debug.Log("[QuariraDeviceMetadataResolver] Queue critical metadata request. source=" + source + ", request=device_name");
                    status.GetDeviceName();
                    deviceNameRequestQueued = true;
                    return true;
                }
                return false;
            }
        }

        if ((requireFirmwareVersion && !QuariraDeviceMetadataResult.IsValidValue(status.firmwareVersion))
            || (requireDeviceName && !QuariraDeviceMetadataResult.IsValidValue(status.deviceName))) {
            return false;
        }

        // The device version is only asked for once every required field is valid, and at most
        // once per run.
        if (requestDeviceVersion
            && !deviceVersionRequestQueued
            && !QuariraDeviceMetadataResult.IsValidValue(status.deviceVersion)) {
            Debug.Log("[QuariraDeviceMetadataResolver] Queue critical metadata request. source=" + source + ", request=device_version");
            status.GetDeviceVersion();
            deviceVersionRequestQueued = true;
            return true;
        }

        return false;
    }

    private static QuariraDeviceMetadataResult BuildCurrentResult(
        QuariraDeviceMetadataStatus status,
        string reason,
        DeviceStatus deviceStatus
    ) {
        // Without a DeviceStatus, all three values come back as empty strings.
        return new QuariraDeviceMetadataResult {
            Status = status,
            Reason = reason,
            FirmwareVersion = deviceStatus != null ? deviceStatus.firmwareVersion : string.Empty,
            DeviceName = deviceStatus != null ? deviceStatus.deviceName : string.Empty,
            DeviceVersion = deviceStatus != null ? deviceStatus.deviceVersion : string.Empty
        };
    }

    /// <summary>
    /// Checks follow the same order as the request step. With both values missing, name-first gives
    /// device_name_timeout, while the default order gives firmware_version_timeout. If both
    /// required values turned valid after the last check, the result is metadata_timeout.
    /// </summary>
    private static string ResolveTimeoutReason(
        DeviceStatus status,
        bool requireFirmwareVersion,
        bool requireDeviceName,
        bool requestDeviceNameBeforeFirmware
    ) {
        if (status == null) {
            return "device_status_unavailable";
        }

        if (requestDeviceNameBeforeFirmware
            && requireDeviceName
            && !QuariraDeviceMetadataResult.IsValidValue(status.deviceName)) {
            return "device_name_timeout";
        }

        if (requireFirmwareVersion && !QuariraDeviceMetadataResult.IsValidValue(status.firmwareVersion)) {
            return "firmware_version_timeout";
        }

        if (requireDeviceName && !QuariraDeviceMetadataResult.IsValidValue(status.deviceName)) {
            return "device_name_timeout";
        }

        return "metadata_timeout";
    }
}
