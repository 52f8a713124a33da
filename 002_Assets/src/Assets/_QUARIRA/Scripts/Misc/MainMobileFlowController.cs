/*
 * Runs the mobile onboarding firmware update and then follows the device through its restart.
 * MobileFirmwareUpdateRoutine downloads the image, MobileFirmwareDfuRoutine installs it through
 * MCUBootDFU, and static DFU events record the outcome in fields that the routine reads once
 * PerformDFU returns. A restart-requested event records which device is expected back.
 * BeginMobileFirmwareRestartWait then runs a per-frame loop that rescans for that device,
 * reconnects, re-reads critical metadata under a bootstrap gate, and either moves on to the exit
 * page or falls back to the scan flow. Debug simulation paths drive the same flags and pages, and
 * StopMobileFirmwareRestartFlow is the shared teardown every path uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MPUIKIT;
using Newtonsoft.Json;
using SELDEREX;
using SELDEREX.API;
using TMPro;
using Unity.Services.Analytics;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Forces a real BLE drop for the simulated restart, waits the configured delay, then hands
    /// over to the normal restart wait routine. The page, simulation flag and expectation are
    /// checked both before and after the delay, so leaving the restart screen or clearing the flow
    /// at any point ends this routine without scanning.
    /// </summary>
    private IEnumerator SimulatedMobileFirmwareRestartDisconnectWaitRoutine(ConnectionManager manager)
    {
        yield return null;
        if (currentPage != Page.MobileFirmwareRestarting
            || !mobileFirmwareRestartSimulation
            || !mobileFirmwareRestartExpected)
        {
            // The handle is cleared before each early exit so StopMobileFirmwareRestartFlow never
            // tries to stop a coroutine that has already ended.
            mobileFirmwareRestartRoutine = null;
            yield break;
        }

        // If the link is already down there is nothing to disconnect, but the drop is still
        // recorded below so the wait routine will scan.
        if (manager != null && manager.IsBleConnected)
        {
            manager.QueueDisconnectReason("ManualFirmwareRestartSimulation");
            manager.Disconnect();
        }

        // The wait routine only scans once a disconnect has been observed, and it only counts a
        // live connection as recovered after one. Setting the flag here unlocks both of these.
        mobileFirmwareRestartDisconnectObserved = true;
        mobileFirmwareRestartConnectionObserved = false;
        mobileFirmwareRestartRecovery.ObserveDisconnect();
        float delay = QuariraAppDebugSettings.RestartReconnectDelaySeconds;
        Debug.Log($"[{nameof(MainMobileFlowController)}] Simulated firmware restart transport disconnected; waiting {delay:0.###} seconds before same-device scanning.");
        yield return QuariraAppDebugSettings.WaitForSimulatedPhase(delay);
        if (currentPage != Page.MobileFirmwareRestarting
            || !mobileFirmwareRestartSimulation
            || !mobileFirmwareRestartExpected)
        {
            mobileFirmwareRestartRoutine = null;
            yield break;
        }

        // CaptureSimulatedMobileFirmwareRestartExpectation set this deferral to block scanning
        // during the delay. Clearing it now lets StartMobileFirmwareRestartScan run.
        mobileFirmwareRestartScanDeferred = false;
        // The new handle replaces this routine's own handle so later teardown stops the real wait
        // loop.
        mobileFirmwareRestartRoutine = StartCoroutine(MobileFirmwareRestartWaitRoutine());
    }

    /// <summary>
    /// Fallback when no device was captured. The callbacks only flip the observed flags, and once
    /// the cycle ends the flow is cleared and the exit page is shown, provided the user is still on
    /// the restart screen.
    /// </summary>
    private IEnumerator SimulatedMobileFirmwareRestartWaitRoutine()
    {
        // Public flow debugging has no observed BLE disconnect. Run the same
        // expectation -> restart screen -> reconnect-state transitions and
        // retain the normal timeout as a true failure path.
        yield return QuariraAppDebugSettings.RunSimulatedRestartConnectionCycle(
            "mobile_onboarding",
            () =>
            {
                mobileFirmwareRestartDisconnectObserved = true;
                mobileFirmwareRestartConnectionObserved = false;
            },
            () => mobileFirmwareRestartConnectionObserved = true);
        mobileFirmwareRestartRoutine = null;
        if (currentPage != Page.MobileFirmwareRestarting || !mobileFirmwareRestartSimulation) yield break;
        StopMobileFirmwareRestartFlow(true, "simulated_restart_complete");
        SetPage(mobileFirmwareUpdateExitPage);
    }

    /// <summary>
    /// Runs when the DFU reports that the device will restart. Any earlier expectation and recovery
    /// session are released first. The active device's id and name are captured, or empty when
    /// there is no manager, and these later decide which rediscovered device counts as the same
    /// one.
    /// </summary>
    private void NotifyMobileFirmwareRestartExpected()
    {
        StopMobileFirmwareRestartFlow(clearExpectation: true, reason: "new_restart_expected");

        var manager = ConnectionManager.instance;
        mobileFirmwareRestartExpectedDeviceId = manager != null ? manager.GetActiveDeviceId() : string.Empty;
        mobileFirmwareRestartExpectedDeviceName = manager != null ? manager.GetDeviceName() : string.Empty;
        mobileFirmwareRestartExpected = true;
        // When the link has already dropped by the time the event arrives, the disconnect counts
        // as observed at once, so the wait routine can start scanning on its first pass.
        mobileFirmwareRestartDisconnectObserved = manager == null || !manager.IsBleConnected;
        mobileFirmwareRestartConnectionObserved = false;
        mobileFirmwareRestartScanDeferred = false;
        mobileFirmwareRestartRecovery.Begin(
            "mobile_onboarding",
            mobileFirmwareRestartExpectedDeviceId,
            mobileFirmwareRestartExpectedDeviceName,
            QuariraFirmwareRestartRecoverySession.CaptureTransport(manager, SELDEREXConnectionTransportMode.BluetoothLE),
            mobileFirmwareRestartDisconnectObserved);
        // The metadata gate holds until the restart either completes or is cleared.
        BeginMobileFirmwareRestartMetadataGate();

        Debug.Log($"[{nameof(MainMobileFlowController)}] Firmware reset expected. deviceId='{mobileFirmwareRestartExpectedDeviceId}', deviceName='{mobileFirmwareRestartExpectedDeviceName}'.");
    }

    /// <summary>
    /// Used only when the debug settings ask for a real disconnect during simulation, and only with
    /// a live BLE link. Otherwise nothing is recorded, and the simulation stays UI-only.
    /// </summary>
    private void CaptureSimulatedMobileFirmwareRestartExpectation()
    {
        if (!QuariraAppDebugSettings.SimulateFirmwareRestartConnectionCycle
            || !QuariraAppDebugSettings.ActuallyDisconnectDeviceDuringFirmwareRestartSimulation)
        {
            return;
        }

        var manager = ConnectionManager.instance;
        if (manager == null || !manager.IsBleConnected)
        {
            Debug.LogWarning($"[{nameof(MainMobileFlowController)}] Could not capture a BLE device for the simulated firmware restart. The simulation will use its UI-only fallback.");
            return;
        }

        mobileFirmwareRestartExpectedDeviceId = manager.GetActiveDeviceId();
        mobileFirmwareRestartExpectedDeviceName = manager.GetDeviceName();
        mobileFirmwareRestartExpected = true;
        mobileFirmwareRestartDisconnectObserved = false;
        mobileFirmwareRestartConnectionObserved = false;
        // Scanning stays blocked until SimulatedMobileFirmwareRestartDisconnectWaitRoutine has
        // dropped the link and waited out its delay.
        mobileFirmwareRestartScanDeferred = true;
        mobileFirmwareRestartRecovery.Begin(
            "mobile_onboarding_simulation",
            mobileFirmwareRestartExpectedDeviceId,
            mobileFirmwareRestartExpectedDeviceName,
            QuariraFirmwareRestartRecoverySession.CaptureTransport(manager, SELDEREXConnectionTransportMode.BluetoothLE),
            false);
        BeginMobileFirmwareRestartMetadataGate();

        Debug.Log($"[{nameof(MainMobileFlowController)}] Captured BLE device before simulated firmware restart. deviceId='{mobileFirmwareRestartExpectedDeviceId}', deviceName='{mobileFirmwareRestartExpectedDeviceName}'.");
    }

    /// <summary>
    /// Entry point for the restart screen. With no expectation, it clears state and skips straight
    /// to the exit page. Otherwise it keeps the captured device and flags, stops any earlier wait
    /// or scan, makes sure a recovery session exists, and starts a fresh wait loop.
    /// </summary>
    private void BeginMobileFirmwareRestartWait()
    {
        if (!mobileFirmwareRestartExpected)
        {
            StopMobileFirmwareRestartFlow(clearExpectation: true, reason: "restart_not_required");
            SetPage(mobileFirmwareUpdateExitPage);
            return;
        }

        // clearExpectation is false so the expected device id, name and observed flags survive the
        // restart of the wait.
        StopMobileFirmwareRestartFlow(clearExpectation: false, reason: "restart_wait_restarted");
        if (!mobileFirmwareRestartRecovery.IsActive)
        {
            var manager = ConnectionManager.instance;
            mobileFirmwareRestartRecovery.Begin(
                "mobile_onboarding",
                mobileFirmwareRestartExpectedDeviceId,
                mobileFirmwareRestartExpectedDeviceName,
                QuariraFirmwareRestartRecoverySession.CaptureTransport(manager, SELDEREXConnectionTransportMode.BluetoothLE),
                mobileFirmwareRestartDisconnectObserved);
        }
        // Any deferral left from simulation capture is lifted, so scanning may begin as soon as a
        // disconnect has been seen.
        mobileFirmwareRestartScanDeferred = false;
        BeginMobileFirmwareRestartMetadataGate();
        SetPage(Page.MobileFirmwareRestarting);
        mobileFirmwareRestartProgressBar?.StartLoop();
        Debug.Log($"[{nameof(MainMobileFlowController)}] Firmware restart screen entered.");
        mobileFirmwareRestartRoutine = StartCoroutine(MobileFirmwareRestartWaitRoutine());
    }

    /// <summary>
    /// Polls once per frame on unscaled time while the restart screen and the expectation both
    /// hold. Each pass either scans or reconnects, waits out the minimum screen time, or validates
    /// metadata. The deadline is shared by every phase, including rescans after a metadata
    /// disconnect.
    /// </summary>
    private IEnumerator MobileFirmwareRestartWaitRoutine()
    {
        float startedAt = Time.unscaledTime;
        // The timeout has a floor of 5 seconds. For example, a configured value of 2 gives
        // startedAt + 5, and 30 gives startedAt + 30.
        float deadline = startedAt + Mathf.Max(5f, mobileFirmwareRestartReconnectTimeoutSeconds);
        yield return null;

        while (currentPage == Page.MobileFirmwareRestarting && mobileFirmwareRestartExpected)
        {
            if (Time.unscaledTime >= deadline)
            {
                mobileFirmwareRestartRoutine = null;
                HandleMobileFirmwareRestartTimeout("restart_reconnect_timeout");
                yield break;
            }

            ConnectionManager manager = ConnectionManager.instance;
            // A live link only counts as recovered after a disconnect has been seen, so the
            // connection that existed before the restart is never mistaken for the reconnection.
            bool transportRecovered = manager != null && manager.IsBleConnected && mobileFirmwareRestartDisconnectObserved;
            if (!transportRecovered)
            {
                if (mobileFirmwareRestartConnectAttemptActive)
                {
                    // An in-flight connect attempt gets at least 1 second, measured from the
                    // timestamp set in TryHandleMobileFirmwareRestartDeviceFound.
                    float maximumConnectAttemptSeconds = Mathf.Max(
                        1f,
                        mobileFirmwareRestartConnectAttemptTimeoutSeconds);
                    if (Time.unscaledTime - mobileFirmwareRestartConnectAttemptStartedAt < maximumConnectAttemptSeconds)
                    {
                        yield return null;
                        continue;
                    }

                    // Android ConnectGatt has no deterministic timeout path in
                    // our transport. Cancel the native side, give it a frame to
                    // tear down, then scan for a fresh confirmed advertisement.
                    Debug.LogWarning($"[{nameof(MainMobileFlowController)}] Firmware restart BLE connection attempt timed out; resetting the attempt before scanning again.");
                    mobileFirmwareRestartConnectAttemptActive = false;
                    mobileFirmwareRestartConnectAttemptStartedAt = -1f;
                    // Scanning is deferred for exactly one frame so StartMobileFirmwareRestartScan
                    // cannot start before the native disconnect has torn down. The deferral is
                    // then lifted.
                    mobileFirmwareRestartScanDeferred = true;
                    if (manager != null)
                    {
                        manager.QueueDisconnectReason("ManualFirmwareRestartReconnectTimeout");
                        manager.Disconnect();
                    }
                    yield return null;
                    mobileFirmwareRestartScanDeferred = false;
                }

                if (mobileFirmwareRestartDisconnectObserved)
                {
                    // Repeated calls on later frames do nothing while a scan or connect attempt is
                    // active, because StartMobileFirmwareRestartScan guards on both.
                    StartMobileFirmwareRestartScan();
                }
                yield return null;
                continue;
            }

            // Device status is reset only once per recovered connection. The flag is cleared again
            // if metadata later reports a disconnect.
            if (!mobileFirmwareRestartConnectionObserved)
            {
                mobileFirmwareRestartConnectionObserved = true;
                ResetDeviceStatusForNewBleConnection();
                Debug.Log($"[{nameof(MainMobileFlowController)}] Recovered firmware restart connection state from ConnectionManager.");
            }

            // Keeps the restart screen up for a minimum time. For example, with a minimum of 3 s
            // and a reconnect at 1.2 s, the routine waits another 1.8 s in real time.
            float elapsed = Time.unscaledTime - startedAt;
            float minimumVisibleSeconds = Mathf.Max(0f, mobileFirmwareRestartMinimumVisibleSeconds);
            if (elapsed < minimumVisibleSeconds)
            {
                yield return new WaitForSecondsRealtime(minimumVisibleSeconds - elapsed);
            }

            StopMobileFirmwareRestartScan();
            mobileFirmwareRestartRecovery.BeginValidation();
            QuariraDeviceMetadataResult metadataResult = null;
            // The metadata timeout is the configured value, floored at 0.5 s and capped by the
            // time left before the deadline, which is also floored at 0.5 s. For example, a
            // setting of 8 with 3 s left gives 3, and with 0.2 s left gives 0.5.
            float metadataWait = Mathf.Max(0.5f, deadline - Time.unscaledTime);
            float metadataTimeout = Mathf.Min(
                Mathf.Max(0.5f, mobileFirmwareRestartMetadataTimeoutSeconds),
                metadataWait);
            // Firmware restart can clear device/session metadata even when the
            // native BLE connection is still alive. Re-read every critical
            // identity field before online app install ownership resumes.
            yield return StartCoroutine(QuariraDeviceMetadataResolver.ResolveCriticalMetadata(
                "mobile_firmware_restart",
                metadataTimeout,
                requireFirmwareVersion: true,
                requireDeviceName: true,
                requestDeviceVersion: true,
                useUnscaledTime: true,
                onComplete: result => metadataResult = result));

            // Resolving metadata spans many frames, so the page and expectation are checked again
            // before acting on the result.
            if (currentPage != Page.MobileFirmwareRestarting || !mobileFirmwareRestartExpected)
            {
                mobileFirmwareRestartRoutine = null;
                yield break;
            }

            // Success also requires the link to still be up, because the resolver may report Ready
            // just before the link drops.
            if (metadataResult != null
                && metadataResult.Status == QuariraDeviceMetadataStatus.Ready
                && ConnectionManager.instance != null
                && ConnectionManager.instance.IsBleConnected)
            {
                mobileFirmwareRestartRoutine = null;
                CompleteMobileFirmwareRestartWait(metadataResult.FirmwareVersion);
                yield break;
            }

            // A disconnect during validation sends the loop back to scanning, still bound by the
            // original deadline.
            if (metadataResult != null && metadataResult.Status == QuariraDeviceMetadataStatus.Disconnected)
            {
                mobileFirmwareRestartConnectionObserved = false;
                StartMobileFirmwareRestartScan();
                yield return null;
                continue;
            }

            // Any other status, or no result at all, ends the flow as a readiness failure.
            string failureReason = metadataResult != null
                ? metadataResult.Reason
                : "metadata_result_missing";
            mobileFirmwareRestartRoutine = null;
            HandleMobileFirmwareRestartTimeout(failureReason);
            yield break;
        }

        // Reached when the page changed or the expectation was cleared while waiting. Nothing else
        // is torn down here.
        mobileFirmwareRestartRoutine = null;
    }

    /// <summary>
    /// Starts a pairing-mode scan only when a restart is expected, the restart screen is showing,
    /// nothing is connected, and no scan, deferral or connect attempt is already active. This makes
    /// it safe to call every frame.
    /// </summary>
    private void StartMobileFirmwareRestartScan()
    {
        if (!mobileFirmwareRestartExpected
            || mobileFirmwareRestartScanActive
            || mobileFirmwareRestartScanDeferred
            || mobileFirmwareRestartConnectAttemptActive
            || currentPage != Page.MobileFirmwareRestarting)
        {
            return;
        }

        ConnectionManager manager = GetManager();
        if (manager == null)
        {
            Debug.LogWarning($"[{nameof(MainMobileFlowController)}] Cannot scan during firmware restart because ConnectionManager is unavailable.");
            return;
        }
        if (manager.IsBleConnected) return;

        manager.StopScan();
        // Marked active before Init so that device-found callbacks raised during Init pass the
        // scan-active check in TryHandleMobileFirmwareRestartDeviceFound.
        mobileFirmwareRestartScanActive = true;
        manager.Init(DeviceState.Pairing);
        Debug.Log($"[{nameof(MainMobileFlowController)}] Scanning for the device after firmware restart.");
    }

    /// <summary>
    /// Does nothing unless this flow started the scan, so scans owned by other flows are left
    /// running.
    /// </summary>
    private void StopMobileFirmwareRestartScan()
    {
        if (!mobileFirmwareRestartScanActive) return;
        // A confirmed-device connect owns the discovery lifecycle from this
        // point. Report the truth immediately so an overlapping restart
        // callback cannot issue a second connection handshake.
        ConnectionManager.instance?.StopScan();
        mobileFirmwareRestartScanActive = false;
    }

    /// <summary>
    /// Claims a discovered device for the restart reconnect and returns true only when it starts a
    /// connection. Clearing scan-active before connecting makes any later discovery in the same
    /// scan return false, so only one connect is issued.
    /// </summary>
    private bool TryHandleMobileFirmwareRestartDeviceFound(CrossPlatformDevice device)
    {
        if (device == null
            || mobileFirmwareRestartConnectAttemptActive
            || !mobileFirmwareRestartScanActive
            || !IsExpectedMobileFirmwareRestartDevice(device))
        {
            return false;
        }

        ConnectionManager manager = GetManager();
        if (manager == null || device.nativeDeviceRef == null) return false;

        string deviceName = string.IsNullOrWhiteSpace(device.deviceName) ? string.Empty : device.deviceName.Trim();
        string deviceId = string.IsNullOrWhiteSpace(device.deviceId) ? string.Empty : device.deviceId.Trim();
        mobileFirmwareRestartScanActive = false;
        manager.StopScan();
        mobileFirmwareRestartConnectAttemptActive = true;
        // This timestamp drives the connect-attempt timeout in MobileFirmwareRestartWaitRoutine.
        mobileFirmwareRestartConnectAttemptStartedAt = Time.unscaledTime;
        Debug.Log($"[{nameof(MainMobileFlowController)}] Expected firmware restart device rediscovered. deviceId='{deviceId}', deviceName='{deviceName}'.");
        manager.ConnectToDevice(device.nativeDeviceRef);
        return true;
    }

    /// <summary>
    /// Decides whether a discovered device is the one that restarted, comparing trimmed values. An
    /// active recovery session decides the match on its own. Without one, a non-blank expected id
    /// is compared case-insensitively, otherwise the expected name is. When both expected values
    /// are blank, every device matches.
    /// </summary>
    private bool IsExpectedMobileFirmwareRestartDevice(CrossPlatformDevice device)
    {
        if (device == null) return false;
        string deviceId = string.IsNullOrWhiteSpace(device.deviceId) ? string.Empty : device.deviceId.Trim();
        string deviceName = string.IsNullOrWhiteSpace(device.deviceName) ? string.Empty : device.deviceName.Trim();
        if (mobileFirmwareRestartRecovery.IsActive)
        {
            return mobileFirmwareRestartRecovery.MatchesDevice(deviceId, deviceName);
        }
        if (!string.IsNullOrWhiteSpace(mobileFirmwareRestartExpectedDeviceId))
        {
            return string.Equals(deviceId, mobileFirmwareRestartExpectedDeviceId.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        return string.IsNullOrWhiteSpace(mobileFirmwareRestartExpectedDeviceName)
            || string.Equals(deviceName, mobileFirmwareRestartExpectedDeviceName.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Success path. The wait routine and scan are stopped, but the expectation and recovery
    /// session are kept. The recovery session is marked ready with the version that was read, then
    /// device init is requested after the exit page is shown.
    /// </summary>
    private void CompleteMobileFirmwareRestartWait(string firmwareVersion)
    {
        StopMobileFirmwareRestartFlow(clearExpectation: false, reason: "restart_ready");
        EndMobileFirmwareRestartMetadataGate();
        mobileFirmwareRestartRecovery.MarkReady(firmwareVersion);

        Debug.Log($"[{nameof(MainMobileFlowController)}] Firmware restart reconnect is ready. firmwareVersion='{firmwareVersion}'. Mobile onboarding retains reconnect ownership until it hands off to the completed app.");
        SetPage(mobileFirmwareUpdateExitPage);
        RequestDeviceInit(false);
    }

    private void HandleMobileFirmwareRestartTimeout(string reason)
    {
        // The connection state is read before teardown so that only a link that was actually up
        // gets a disconnect queued with a reason.
        bool wasConnected = ConnectionManager.instance != null && ConnectionManager.instance.IsBleConnected;
        StopMobileFirmwareRestartFlow(clearExpectation: true, reason: reason);

        Debug.LogWarning($"[{nameof(MainMobileFlowController)}] Firmware restart/reconnect did not become ready; returning to the existing mobile scan flow. reason={reason}");

        if (wasConnected)
        {
            ConnectionManager.instance.QueueDisconnectReason("ManualFirmwareRestartReadinessTimeout");
            ConnectionManager.instance.Disconnect();
        }

        ReturnToMobileScanAfterFirmwareUpdate();
    }

    /// <summary>
    /// Resets selection and connect-timeout state so the scan page starts from nothing selected,
    /// with back navigation going to PairingStart.
    /// </summary>
    private void ReturnToMobileScanAfterFirmwareUpdate()
    {
        scanningBackTarget = Page.PairingStart;
        connectedDeviceScanKey = null;
        homeAddDeviceScanStartedConnected = false;
        connectingSelected = false;
        selectedDeviceIndex = -1;
        connectUiTimeoutUntil = -1f;

        SetPage(Page.Scanning);
        BeginScan(true, false);
    }

    /// <summary>
    /// Shared teardown for the restart flow. It always stops the auto-advance, the wait coroutine,
    /// the flow's own scan and the progress loop. With clearExpectation it also resets every
    /// restart flag and the captured device, releases the metadata gate, and ends the recovery
    /// session with the given reason. Calling it twice has no further effect.
    /// </summary>
    private void StopMobileFirmwareRestartFlow(bool clearExpectation, string reason)
    {
        StopMobileFirmwareRestartAutoAdvance();

        if (mobileFirmwareRestartRoutine != null)
        {
            StopCoroutine(mobileFirmwareRestartRoutine);
            mobileFirmwareRestartRoutine = null;
        }

        StopMobileFirmwareRestartScan();
        mobileFirmwareRestartProgressBar?.StopLoop();

        if (!clearExpectation) return;

        // The expectation is read before clearing so that only a real expectation is logged as
        // cleared.
        bool hadExpectation = mobileFirmwareRestartExpected;
        mobileFirmwareRestartExpected = false;
        mobileFirmwareRestartSimulation = false;
        mobileFirmwareRestartDisconnectObserved = false;
        mobileFirmwareRestartConnectionObserved = false;
        mobileFirmwareRestartScanDeferred = false;
        mobileFirmwareRestartConnectAttemptActive = false;
        mobileFirmwareRestartConnectAttemptStartedAt = -1f;
        mobileFirmwareRestartExpectedDeviceId = string.Empty;
        mobileFirmwareRestartExpectedDeviceName = string.Empty;
        EndMobileFirmwareRestartMetadataGate();
        mobileFirmwareRestartRecovery.Release(reason);

        if (hadExpectation)
        {
            Debug.Log($"[{nameof(MainMobileFlowController)}] Firmware restart expectation cleared. reason={reason}");
        }
    }

    /// <summary>
    /// At most one gate scope is held at a time. Repeated Begin calls reuse it, and End disposes it
    /// and clears the field so the gate can be taken again.
    /// </summary>
    private void BeginMobileFirmwareRestartMetadataGate()
    {
        if (mobileFirmwareRestartMetadataGateScope != null) return;
        mobileFirmwareRestartMetadataGateScope = QuariraDeviceBootstrapCoordinator.BeginCriticalMetadataPhase(
            "mobile_firmware_restart_hold");
    }

    private void EndMobileFirmwareRestartMetadataGate()
    {
        if (mobileFirmwareRestartMetadataGateScope == null) return;
        mobileFirmwareRestartMetadataGateScope.Dispose();
        mobileFirmwareRestartMetadataGateScope = null;
    }

    private void StartMobileUpdateCheckRoutine()
    {
        // Any earlier check is stopped first, so only one check coroutine runs at a time.
        StopMobileUpdateCheckRoutine();
        mobileUpdateCheckRoutine = StartCoroutine(CheckMobileFirmwareUpdateRoutine());
    }

    private void StopMobileUpdateCheckRoutine()
    {
        if (mobileUpdateCheckRoutine == null) return;
        StopCoroutine(mobileUpdateCheckRoutine);
        mobileUpdateCheckRoutine = null;
    }

    /// <summary>
    /// Starts a fresh download-and-install. The cached bytes are dropped so a new image is always
    /// downloaded.
    /// </summary>
    private void StartMobileFirmwareUpdateRoutine()
    {
        // A stale restart timeout must not appear after a completed/failed
        // install or on a later attempt.
        StopMobileFirmwareRestartFlow(clearExpectation: true, reason: "firmware_update_started");
        StopMobileFirmwareUpdateRoutine(cancelled: true);
        // This has to come after StopMobileFirmwareUpdateRoutine, which sets the cancelled flag to
        // true.
        mobileFirmwareUpdateCancelled = false;
        mobileFirmwareUpdateIsSimulated = false;
        cachedMobileFirmwareBytes = null;
        mobileFirmwareUpdateRoutine = StartCoroutine(MobileFirmwareUpdateRoutine());
    }

    /// <summary>
    /// A retry skips the download and reinstalls the cached image. When nothing is cached, it falls
    /// back to the full download routine.
    /// </summary>
    private void StartMobileFirmwareDfuRetryRoutine()
    {
        StopMobileFirmwareRestartFlow(clearExpectation: true, reason: "firmware_update_retry_started");
        StopMobileFirmwareUpdateRoutine(cancelled: true);
        if (cachedMobileFirmwareBytes == null || cachedMobileFirmwareBytes.Length == 0)
        {
            StartMobileFirmwareUpdateRoutine();
            return;
        }

        mobileFirmwareUpdateCancelled = false;
        mobileFirmwareUpdateRoutine = StartCoroutine(MobileFirmwareDfuRoutine(cachedMobileFirmwareBytes));
    }

    private void StopMobileFirmwareUpdateRoutine(bool cancelled)
    {
        // The simulation flag is read before it is reset, because a simulated install never set
        // the OTA flag and so must not clear it.
        bool wasSimulatedInstall = mobileFirmwareUpdateIsSimulated;
        if (cancelled) mobileFirmwareUpdateCancelled = true;
        if (mobileFirmwareUpdateRoutine != null)
        {
            StopCoroutine(mobileFirmwareUpdateRoutine);
            mobileFirmwareUpdateRoutine = null;
        }
        UnsubscribeMobileDfuEvents();
        if (!wasSimulatedInstall && ConnectionManager.instance != null)
        {
            ConnectionManager.instance.SetIsDoingOTA(false);
        }
        mobileFirmwareUpdateIsSimulated = false;
        mobilePreferencesView?.SetFirmwareInstallInProgress(false);
    }

    /// <summary>
    /// Picks between simulation, a disabled-DFU fallback and a real download. Each outcome is
    /// recorded in analytics, and the routine finishes through CompleteMobileFirmwareUpdateRoutine,
    /// except when the DFU routine it chains into does so itself.
    /// </summary>
    private IEnumerator MobileFirmwareUpdateRoutine()
    {
        if (QuariraAppDebugSettings.IsFirmwareUpdateFlowSimulationEnabled)
        {
            mobileFirmwareUpdateIsSimulated = true;
            yield return StartCoroutine(SimulateMobileFirmwareUpdateRoutine());
            yield break;
        }

        if (!enableMobileFirmwareDfu)
        {
            Debug.LogWarning($"[{nameof(MainMobileFlowController)}] Mobile firmware DFU is disabled; showing update failed fallback.");
            QuariraAnalyticsService.RecordFirmwareUpdateResult("mobile_onboarding", "skipped", "dfu_disabled");
            CompleteMobileFirmwareUpdateRoutine(Page.MobileUpdateFailed);
            yield break;
        }

        QuariraAnalyticsService.RecordFirmwareDownloadResult("mobile_onboarding", "started");
        SetPage(Page.MobileUpdateDownloading);
        SetMobileDownloadProgress(0.01f);

        IONUploadManager uploadManager = ResolveFirmwareUploadManager();
        if (uploadManager == null)
        {
            Debug.LogWarning($"[{nameof(MainMobileFlowController)}] IONUploadManager unavailable; cannot download mobile firmware.");
            QuariraAnalyticsService.RecordFirmwareDownloadResult("mobile_onboarding", "failed", "upload_manager_unavailable");
            CompleteMobileFirmwareUpdateRoutine(Page.MobileNoInternet);
            yield break;
        }

        byte[] firmwareBytes = null;
        string downloadError = null;
        bool alreadyUpToDate = false;
        // The callbacks fill these locals, which are then checked in a fixed order: cancellation,
        // then already up to date, then a download error, then an empty payload.
        yield return StartCoroutine(uploadManager.DownloadLatestFirmwareBytes(
            result => firmwareBytes = result,
            SetMobileDownloadProgress,
            error => downloadError = error,
            upToDate => alreadyUpToDate = upToDate));

        if (mobileFirmwareUpdateCancelled)
        {
            QuariraAnalyticsService.RecordFirmwareDownloadResult("mobile_onboarding", "cancelled", "user_cancelled");
            CompleteMobileFirmwareUpdateRoutine(Page.MobileUpdateAvailable);
            yield break;
        }

        // Being already up to date counts as a successful update and goes to the complete page.
        if (alreadyUpToDate)
        {
            QuariraAnalyticsService.RecordFirmwareDownloadResult("mobile_onboarding", "skipped", "already_up_to_date");
            QuariraAnalyticsService.RecordFirmwareUpdateResult("mobile_onboarding", "success", "already_up_to_date");
            CompleteMobileFirmwareUpdateRoutine(Page.MobileUpdateComplete);
            yield break;
        }

        if (!string.IsNullOrWhiteSpace(downloadError))
        {
            Debug.LogWarning($"[{nameof(MainMobileFlowController)}] Mobile firmware download failed: {downloadError}");
            QuariraAnalyticsService.RecordFirmwareDownloadResult("mobile_onboarding", "failed", "network_or_api_error");
            CompleteMobileFirmwareUpdateRoutine(Page.MobileNoInternet);
            yield break;
        }

        if (firmwareBytes == null || firmwareBytes.Length == 0)
        {
            Debug.LogWarning($"[{nameof(MainMobileFlowController)}] Mobile firmware download returned no bytes.");
            QuariraAnalyticsService.RecordFirmwareDownloadResult("mobile_onboarding", "failed", "empty_payload");
            CompleteMobileFirmwareUpdateRoutine(Page.MobileUpdateFailed);
            yield break;
        }

        SetMobileDownloadProgress(1f);
        // The bytes are cached so StartMobileFirmwareDfuRetryRoutine can retry the install without
        // downloading again.
        cachedMobileFirmwareBytes = firmwareBytes;
        QuariraAnalyticsService.RecordFirmwareDownloadResult("mobile_onboarding", "success");
        yield return StartCoroutine(MobileFirmwareDfuRoutine(firmwareBytes));
    }

    /// <summary>
    /// Installs the given image. The result comes from DFU events that set fields while PerformDFU
    /// runs, and those fields are read only after it returns.
    /// </summary>
    private IEnumerator MobileFirmwareDfuRoutine(byte[] firmwareBytes)
    {
        if (firmwareBytes == null || firmwareBytes.Length == 0)
        {
            Debug.LogWarning($"[{nameof(MainMobileFlowController)}] No cached mobile firmware bytes available for DFU.");
            QuariraAnalyticsService.RecordFirmwareUpdateResult("mobile_onboarding", "failed", "firmware_payload_missing");
            CompleteMobileFirmwareUpdateRoutine(Page.MobileUpdateFailed);
            yield break;
        }

        SetPage(Page.MobileUpdateUpdating);
        SetMobileDfuProgress(0f);

        MCUBootDFU dfu = ResolveOrCreateMobileDfu();
        if (dfu == null)
        {
            Debug.LogWarning($"[{nameof(MainMobileFlowController)}] MCUBootDFU unavailable; cannot run mobile firmware update.");
            QuariraAnalyticsService.RecordFirmwareUpdateResult("mobile_onboarding", "failed", "dfu_unavailable");
            CompleteMobileFirmwareUpdateRoutine(Page.MobileUpdateFailed);
            yield break;
        }

        // The result fields are reset before subscribing so a previous attempt's outcome cannot
        // carry over.
        mobileFirmwareDfuFinishedReceived = false;
        mobileFirmwareDfuSuccess = false;
        mobileFirmwareDfuError = null;
        SubscribeMobileDfuEvents();
        if (ConnectionManager.instance != null)
        {
            ConnectionManager.instance.SetIsDoingOTA(true);
        }
        yield return StartCoroutine(dfu.PerformDFU(firmwareBytes));

        if (mobileFirmwareUpdateCancelled)
        {
            QuariraAnalyticsService.RecordFirmwareUpdateResult("mobile_onboarding", "cancelled", "user_cancelled");
            CompleteMobileFirmwareUpdateRoutine(Page.MobileUpdateAvailable);
            yield break;
        }

        // If no finished event arrived, the install counts as failed even if no error was
        // reported.
        if (!mobileFirmwareDfuFinishedReceived)
        {
            mobileFirmwareDfuError = "DFU did not report completion.";
            mobileFirmwareDfuSuccess = false;
        }

        // The success flag reflects whichever of the finished or failed handlers ran last.
        if (!mobileFirmwareDfuSuccess && !string.IsNullOrWhiteSpace(mobileFirmwareDfuError))
        {
            Debug.LogWarning($"[{nameof(MainMobileFlowController)}] Mobile firmware update failed: {mobileFirmwareDfuError}");
        }

        QuariraAnalyticsService.RecordFirmwareUpdateResult(
            "mobile_onboarding",
            mobileFirmwareDfuSuccess ? "success" : "failed",
            mobileFirmwareDfuSuccess ? null : "dfu_failed");
        CompleteMobileFirmwareUpdateRoutine(mobileFirmwareDfuSuccess ? Page.MobileUpdateComplete : Page.MobileUpdateFailed);
    }

    /// <summary>
    /// Drives both progress bars over the debug durations without touching a device. A cancellation
    /// after either phase exits without leaving the page.
    /// </summary>
    private IEnumerator SimulateMobileFirmwareUpdateRoutine()
    {
        QuariraAppDebugSettings.LogSimulation("mobile_onboarding", "download_and_install");

        SetPage(Page.MobileUpdateDownloading);
        SetMobileDownloadProgress(0f);
        yield return StartCoroutine(QuariraAppDebugSettings.RunProgress(
            QuariraAppDebugSettings.DownloadDurationSeconds,
            SetMobileDownloadProgress));
        if (mobileFirmwareUpdateCancelled) yield break;

        SetPage(Page.MobileUpdateUpdating);
        SetMobileDfuProgress(0f);
        yield return StartCoroutine(QuariraAppDebugSettings.RunProgress(
            QuariraAppDebugSettings.InstallDurationSeconds,
            SetMobileDfuProgress));
        if (mobileFirmwareUpdateCancelled) yield break;

        CompleteMobileFirmwareUpdateRoutine(Page.MobileUpdateComplete);
    }

    /// <summary>
    /// Common end of every install path. It unsubscribes from DFU events, clears the OTA and
    /// in-progress flags, and prepares the restart flow. The complete page keeps any restart
    /// expectation and schedules the auto-advance after the page is shown. Every other page clears
    /// the expectation.
    /// </summary>
    private void CompleteMobileFirmwareUpdateRoutine(Page nextPage)
    {
        // Read first because it is reset below, and it decides both the OTA clear and whether the
        // restart is simulated.
        bool wasSimulatedInstall = mobileFirmwareUpdateIsSimulated;
        UnsubscribeMobileDfuEvents();
        if (!wasSimulatedInstall && ConnectionManager.instance != null)
        {
            ConnectionManager.instance.SetIsDoingOTA(false);
        }
        mobileFirmwareUpdateIsSimulated = false;
        mobileFirmwareUpdateRoutine = null;
        mobilePreferencesView?.SetFirmwareInstallInProgress(false);

        if (nextPage == Page.MobileUpdateComplete)
        {
            cachedMobileFirmwareBytes = null;
            // Marks the following restart as simulated only when this install was simulated.
            mobileFirmwareRestartSimulation = wasSimulatedInstall;
            if (wasSimulatedInstall)
            {
                CaptureSimulatedMobileFirmwareRestartExpectation();
                QuariraAppDebugSettings.LogSimulation("mobile_onboarding", "complete");
            }
        }
        else
        {
            StopMobileFirmwareRestartFlow(clearExpectation: true, reason: "firmware_update_not_complete");
        }

        SetPage(nextPage);
        if (nextPage == Page.MobileUpdateComplete)
        {
            ScheduleMobileFirmwareRestartAutoAdvance();
        }
    }

    /// <summary>
    /// The events are static, so the subscribed flag keeps the handlers from being attached twice.
    /// </summary>
    private void SubscribeMobileDfuEvents()
    {
        if (mobileFirmwareDfuSubscribed) return;
        MCUBootDFU.OnDfuProgress += HandleMobileDfuProgress;
        MCUBootDFU.OnDfuFinished += HandleMobileDfuFinished;
        MCUBootDFU.OnDfuFailed += HandleMobileDfuFailed;
        MCUBootDFU.OnDfuRestartRequested += HandleMobileDfuRestartRequested;
        mobileFirmwareDfuSubscribed = true;
    }

    private void UnsubscribeMobileDfuEvents()
    {
        if (!mobileFirmwareDfuSubscribed) return;
        MCUBootDFU.OnDfuProgress -= HandleMobileDfuProgress;
        MCUBootDFU.OnDfuFinished -= HandleMobileDfuFinished;
        MCUBootDFU.OnDfuFailed -= HandleMobileDfuFailed;
        MCUBootDFU.OnDfuRestartRequested -= HandleMobileDfuRestartRequested;
        mobileFirmwareDfuSubscribed = false;
    }

    private void HandleMobileDfuProgress(float progress)
    {
        SetMobileDfuProgress(progress);
    }

    private void HandleMobileDfuFinished(bool success)
    {
        // Only records the outcome. MobileFirmwareDfuRoutine acts on it after PerformDFU returns.
        mobileFirmwareDfuFinishedReceived = true;
        mobileFirmwareDfuSuccess = success;
    }

    private void HandleMobileDfuFailed(string error)
    {
        mobileFirmwareDfuError = error;
        mobileFirmwareDfuSuccess = false;
    }

    /// <summary>
    /// Only records the restart expectation and captured device. No page changes here.
    /// </summary>
    private void HandleMobileDfuRestartRequested()
    {
        // Do not tear down the firmware-control callback context that is
        // currently unwinding. Let the DFU teardown complete first; the
        // restart-wait coroutine then performs cleanup and waits visibly.
        NotifyMobileFirmwareRestartExpected();
    }

    /// <summary>
    /// Clamps to 0 to 1 and rounds to a whole percent. For example, 0.456 shows as 46%.
    /// </summary>
    private void SetMobileDownloadProgress(float progress)
    {
        float clamped = Mathf.Clamp01(progress);
        SetManualProgress(
            mobileDownloadProgressFill,
            mobileDownloadProgressText,
            clamped,
            $"{Mathf.RoundToInt(clamped * 100f)}% of 29.87 MB");
    }
}
