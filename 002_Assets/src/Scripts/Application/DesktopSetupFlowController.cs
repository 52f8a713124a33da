/*
 * Runs the firmware-restart stage of desktop setup. After an update it waits for the device's BLE
 * link to drop, scans for that same device, reconnects and reads critical metadata, then moves to
 * the next screen or falls back to the connect page. Real and simulated restarts share one set of
 * flags (expected, disconnect observed, connection observed, scan deferred, connect attempt
 * active), the captured device identity and one `firmwareRestartRoutine` coroutine slot.
 * `NotifyFirmwareRestartExpected` must run before the restart; without it,
 * `BeginFirmwareRestartWait` just advances. `StopFirmwareRestartFlow` is the common teardown; with
 * `true` it also clears every flag and releases the recovery session. The file also holds the
 * skip, onward and retry handlers and the screen transitions.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SELDEREX.API;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    /// <summary>
    /// Waits one frame, then an optional realtime delay that ignores Time.timeScale. It starts the
    /// restart wait only if the page is still FirmwareUpdateComplete and automatic reconnect is
    /// still wanted.
    /// </summary>
    private IEnumerator FirmwareRestartAutoAdvanceRoutine(float delaySeconds)
    {
        yield return null;

        if (delaySeconds > 0f)
        {
            yield return new WaitForSecondsRealtime(delaySeconds);
        }

        // The user may have left the completion page during the delay, so the routine ends without
        // starting anything.
        if (currentPageState != DesktopSetupState.FirmwareUpdateComplete
            || !ShouldAutomaticallyReconnectAfterFirmwareUpdate())
        {
            firmwareRestartAutoAdvanceRoutine = null;
            yield break;
        }

        // The handle is cleared before either Begin method runs. Their teardown then finds it null
        // and does not try to stop this coroutine while it is finishing.
        firmwareRestartAutoAdvanceRoutine = null;

        if (firmwareRestartSimulation)
        {
            BeginSimulatedFirmwareRestartWait();
        }
        else
        {
            BeginFirmwareRestartWait();
        }
    }

    /// <summary>
    /// Safe to call repeatedly; it only stops a routine that is recorded.
    /// </summary>
    private void StopFirmwareRestartAutoAdvance()
    {
        if (firmwareRestartAutoAdvanceRoutine == null)
        {
            return;
        }

        StopCoroutine(firmwareRestartAutoAdvanceRoutine);
        firmwareRestartAutoAdvanceRoutine = null;
    }

    /// <summary>
    /// Uses a real BLE disconnect when both debug switches are on and that path can start.
    /// Otherwise it falls back to a UI-only restart cycle that never touches the link.
    /// </summary>
    private void BeginSimulatedFirmwareRestartWait()
    {
        if (QuariraAppDebugSettings.SimulateFirmwareRestartConnectionCycle
            && QuariraAppDebugSettings.ActuallyDisconnectDeviceDuringFirmwareRestartSimulation
            && TryBeginSimulatedFirmwareRestartDisconnectWait())
        {
            return;
        }

        // Passing false keeps the expectation and the captured device identity, so restarting the
        // wait does not lose the target device.
        StopFirmwareRestartFlow(false, "simulated_restart_wait_restarted");
        SetModalState(DesktopSetupModal.None, true);
        SetPageState(DesktopSetupState.FirmwareRestarting, true);

        if (firmwareRestartProgressBar != null)
        {
            firmwareRestartProgressBar.enabled = true;
            firmwareRestartProgressBar.StartLoop();
        }

        QuariraAppDebugSettings.LogSimulation("desktop_onboarding", "restart");
        firmwareRestartRoutine = StartCoroutine(SimulatedFirmwareRestartWaitRoutine());
    }

    /// <summary>
    /// Returns false without changing any state when there is no connection manager, or when
    /// nothing is connected and no earlier disconnect was captured for a known device. Past those
    /// checks it always returns true and owns the restart flow.
    /// </summary>
    private bool TryBeginSimulatedFirmwareRestartDisconnectWait()
    {
        var manager = SELDEREX.ConnectionManager.instance;
        if (manager == null)
        {
            Debug.LogWarning(
                "[DesktopSetupFlowController] Actual firmware-restart simulation disconnect requested, " +
                "but ConnectionManager is unavailable; using the UI-only restart cycle.");
            return false;
        }

        // Read every actual-disconnect fact before enabling simulator branches.
        bool hasExpectedIdentity = !string.IsNullOrWhiteSpace(firmwareRestartExpectedDeviceId)
            || !string.IsNullOrWhiteSpace(firmwareRestartExpectedDeviceName);
        // Covers a repeated run: a previous attempt already saw the disconnect and captured an id
        // or name, so the device can still be matched while BLE is down.
        bool alreadyRecoveringExpectedDevice = firmwareRestartExpected
            && firmwareRestartDisconnectObserved
            && hasExpectedIdentity;
        if (!manager.IsBleConnected && !alreadyRecoveringExpectedDevice)
        {
            Debug.LogWarning(
                "[DesktopSetupFlowController] Actual firmware-restart simulation disconnect requested, " +
                "but no active or previously captured BLE device is available; using the UI-only restart cycle.");
            return false;
        }

        StopFirmwareRestartFlow(false, "simulated_actual_disconnect_restarted");

        // Id and name are filled only when missing, so identity captured earlier by
        // NotifyFirmwareRestartExpected wins over the current connection.
        if (string.IsNullOrWhiteSpace(firmwareRestartExpectedDeviceId))
        {
            firmwareRestartExpectedDeviceId = TryGetActiveDeviceId(manager);
        }

        if (string.IsNullOrWhiteSpace(firmwareRestartExpectedDeviceName))
        {
            firmwareRestartExpectedDeviceName = manager.GetDeviceName();
        }

        firmwareRestartExpected = true;
        // A live link means the disconnect has not happened yet. If the link is already down, the
        // flag keeps its earlier value, which is true in the recovering case.
        if (manager.IsBleConnected)
        {
            firmwareRestartDisconnectObserved = false;
        }

        firmwareRestartConnectionObserved = false;
        // Begin the same deferred gate used by real reconnect recovery. The
        // scan is enqueued only after the fixed restart window, so the actual
        // BLE disconnect cannot be raced by a simulator-issued scan.
        firmwareRestartScanDeferred = true;
        // The session learns whether the link has already dropped, so it starts in the matching
        // phase.
        firmwareRestartRecovery.Begin(
            "desktop_onboarding_simulation",
            firmwareRestartExpectedDeviceId,
            firmwareRestartExpectedDeviceName,
            QuariraFirmwareRestartRecoverySession.CaptureTransport(
                manager,
                SELDEREXConnectionTransportMode.LeGatt),
            firmwareRestartDisconnectObserved);
        // Opened here and closed only when StopFirmwareRestartFlow clears the expectation.
        BeginFirmwareRestartMetadataGate();

        SetModalState(DesktopSetupModal.None, true);
        SetPageState(DesktopSetupState.FirmwareRestarting, true);

        if (firmwareRestartProgressBar != null)
        {
            firmwareRestartProgressBar.enabled = true;
            firmwareRestartProgressBar.StartLoop();
        }

        QuariraAppDebugSettings.LogSimulation("desktop_onboarding", "restart_actual_disconnect");
        Debug.Log(
            "[DesktopSetupFlowController] Simulated firmware restart will preserve the real BLE " +
            "disconnect and automatically reconnect the expected BLE device. " +
            $"deviceId='{firmwareRestartExpectedDeviceId}', deviceName='{firmwareRestartExpectedDeviceName}', " +
            $"connectedAtRestartEntry={manager.IsBleConnected}.");

        // Stored in the shared slot so any later teardown can cancel it.
        firmwareRestartRoutine = StartCoroutine(
            SimulatedFirmwareRestartDisconnectWaitRoutine(manager));
        return true;
    }

    /// <summary>
    /// Checks page, simulation flag and expectation after each yield. A teardown or navigation
    /// during the wait may have cleared any of them, and then the routine stops without scanning.
    /// </summary>
    private IEnumerator SimulatedFirmwareRestartDisconnectWaitRoutine(
        SELDEREX.ConnectionManager manager)
    {
        yield return null;
        if (currentPageState != DesktopSetupState.FirmwareRestarting
            || !firmwareRestartSimulation
            || !firmwareRestartExpected)
        {
            firmwareRestartRoutine = null;
            yield break;
        }

        // Disconnects only if still connected. The reason is queued before the call so it goes
        // with the drop.
        if (manager != null && manager.IsBleConnected)
        {
            manager.QueueDisconnectReason("ManualFirmwareRestartSimulation");
            manager.Disconnect();
        }

        // Marked as observed even when the link was already down, which is what lets the later
        // scan start.
        firmwareRestartDisconnectObserved = true;
        firmwareRestartConnectionObserved = false;
        firmwareRestartRecovery.ObserveDisconnect();
        float restartDelaySeconds = QuariraAppDebugSettings.RestartReconnectDelaySeconds;
        Debug.Log(
            "[DesktopSetupFlowController] Simulated firmware restart transport disconnected; " +
            $"waiting {restartDelaySeconds:0.###} seconds before same-device scanning.");

        // Gives the device the fixed restart window before any scan is queued.
        yield return QuariraAppDebugSettings.WaitForSimulatedPhase(restartDelaySeconds);
        if (currentPageState != DesktopSetupState.FirmwareRestarting
            || !firmwareRestartSimulation
            || !firmwareRestartExpected)
        {
            firmwareRestartRoutine = null;
            yield break;
        }

        // The scan gate is lifted only after the window. The routine then hands off to the normal
        // wait loop, replacing its own handle, and ends.
        firmwareRestartScanDeferred = false;
        firmwareRestartRoutine = StartCoroutine(FirmwareRestartWaitRoutine());
    }

    /// <summary>
    /// UI-only variant: the two callbacks just flip the observed flags as the simulated phases
    /// pass, with no BLE traffic.
    /// </summary>
    private IEnumerator SimulatedFirmwareRestartWaitRoutine()
    {
        yield return QuariraAppDebugSettings.RunSimulatedRestartConnectionCycle(
            "desktop_onboarding",
            () =>
            {
                firmwareRestartDisconnectObserved = true;
                firmwareRestartConnectionObserved = false;
            },
            () => firmwareRestartConnectionObserved = true);

        // The handle is cleared first because this routine is finishing. The state is then
        // re-checked before advancing, since the page may have changed during the cycle.
        firmwareRestartRoutine = null;
        if (currentPageState != DesktopSetupState.FirmwareRestarting || !firmwareRestartSimulation)
        {
            yield break;
        }

        StopFirmwareRestartFlow(true, "simulated_restart_complete");
        GoToNextScreen();
    }

    /// <summary>
    /// Clears any earlier restart flow, then captures id and name from the current connection. If
    /// there is no manager or no live link, the disconnect counts as already seen and the wait loop
    /// may scan at once. Example: while connected, the flag stays false, and scanning waits until
    /// something marks the disconnect.
    /// </summary>
    public void NotifyFirmwareRestartExpected()
    {
        StopFirmwareRestartFlow(true, "new_restart_expected");

        var manager = SELDEREX.ConnectionManager.instance;
        firmwareRestartExpectedDeviceId = TryGetActiveDeviceId(manager);
        firmwareRestartExpectedDeviceName = manager != null ? manager.GetDeviceName() : string.Empty;
        firmwareRestartExpected = true;
        firmwareRestartDisconnectObserved = manager == null || !manager.IsBleConnected;
        firmwareRestartConnectionObserved = false;
        firmwareRestartRecovery.Begin(
            "desktop_onboarding",
            firmwareRestartExpectedDeviceId,
            firmwareRestartExpectedDeviceName,
            QuariraFirmwareRestartRecoverySession.CaptureTransport(manager, SELDEREXConnectionTransportMode.LeGatt),
            firmwareRestartDisconnectObserved);

        Debug.Log(
            $"[DesktopSetupFlowController] Firmware reset expected. deviceId='{firmwareRestartExpectedDeviceId}', deviceName='{firmwareRestartExpectedDeviceName}'.");
    }

    /// <summary>
    /// Without an expectation there is nothing to wait for, so setup moves straight on.
    /// </summary>
    private void BeginFirmwareRestartWait()
    {
        if (!firmwareRestartExpected)
        {
            GoToNextScreen();
            return;
        }

        StopFirmwareRestartFlow(false, "restart_wait_restarted");

        // Reuses a session already started by NotifyFirmwareRestartExpected or the simulator. One
        // is created only when none is active.
        if (!firmwareRestartRecovery.IsActive)
        {
            var manager = SELDEREX.ConnectionManager.instance;
            firmwareRestartRecovery.Begin(
                "desktop_onboarding",
                firmwareRestartExpectedDeviceId,
                firmwareRestartExpectedDeviceName,
                QuariraFirmwareRestartRecoverySession.CaptureTransport(
                    manager,
                    SELDEREXConnectionTransportMode.LeGatt),
                firmwareRestartDisconnectObserved);
        }

        BeginFirmwareRestartMetadataGate();
        SetModalState(DesktopSetupModal.None, true);
        SetPageState(DesktopSetupState.FirmwareRestarting, true);

        if (firmwareRestartProgressBar != null)
        {
            firmwareRestartProgressBar.enabled = true;
            firmwareRestartProgressBar.StartLoop();
        }

        Debug.Log("[DesktopSetupFlowController] Firmware restart screen entered.");
        firmwareRestartRoutine = StartCoroutine(FirmwareRestartWaitRoutine());
    }

    /// <summary>
    /// Main reconnect loop, bounded by one overall deadline of at least 5 seconds. For example, a
    /// timeout of 3 gives 5 s and a timeout of 60 gives 60 s. Each frame it scans or waits,
    /// validates once connected, and ends in success, a rescan or the timeout handler.
    /// </summary>
    private IEnumerator FirmwareRestartWaitRoutine()
    {
        float startedAt = Time.unscaledTime;
        float deadline = startedAt + Mathf.Max(5f, firmwareRestartReconnectTimeoutSeconds);
        yield return null;

        while (currentPageState == DesktopSetupState.FirmwareRestarting && firmwareRestartExpected)
        {
            if (Time.unscaledTime >= deadline)
            {
                firmwareRestartRoutine = null;
                HandleFirmwareRestartTimeout("restart_reconnect_timeout");
                yield break;
            }

            var manager = SELDEREX.ConnectionManager.instance;
            // A connection counts only after a disconnect was seen, so the link from before the
            // restart is never taken for the rebooted device.
            bool observedLiveRestartConnection = manager != null
                && manager.IsBleConnected
                && firmwareRestartDisconnectObserved;
            if (!observedLiveRestartConnection)
            {
                if (firmwareRestartConnectAttemptActive)
                {
                    // Each connect attempt gets at least 1 second. For example, a setting of 0.2
                    // still waits 1 s measured from the time stored when the device was found.
                    float attemptTimeout = Mathf.Max(1f, firmwareRestartConnectAttemptTimeoutSeconds);
                    if (Time.unscaledTime - firmwareRestartConnectAttemptStartedAt < attemptTimeout)
                    {
                        yield return null;
                        continue;
                    }

                    Debug.LogWarning(
                        "[DesktopSetupFlowController] Firmware restart BLE connection attempt timed out; resetting the attempt before scanning again.");
                    firmwareRestartConnectAttemptActive = false;
                    firmwareRestartConnectAttemptStartedAt = -1f;
                    // Scanning is deferred for one frame while Disconnect tears the stale attempt
                    // down, so no scan starts mid-teardown.
                    firmwareRestartScanDeferred = true;
                    manager?.Disconnect();
                    yield return null;
                    firmwareRestartScanDeferred = false;
                }

                // Called every frame. StartFirmwareRestartScan returns early while a scan or
                // attempt is running, so repeated calls start at most one scan.
                if (firmwareRestartDisconnectObserved)
                {
                    StartFirmwareRestartScan();
                }

                yield return null;
                continue;
            }

            // The device status is reset only on the first frame the new connection is seen.
            if (!firmwareRestartConnectionObserved)
            {
                firmwareRestartConnectionObserved = true;
                ResetDeviceStatusForNewDesktopConnection();
                Debug.Log("[DesktopSetupFlowController] Recovered firmware restart connection state from ConnectionManager.");
            }

            // Keeps the restart screen up for a minimum time. Example: minimum 3 s and reconnected
            // after 1.2 s means a further 1.8 s wait.
            float visibleSeconds = Time.unscaledTime - startedAt;
            float minimumVisibleSeconds = Mathf.Max(0f, firmwareRestartMinimumVisibleSeconds);
            if (visibleSeconds < minimumVisibleSeconds)
            {
                yield return new WaitForSecondsRealtime(minimumVisibleSeconds - visibleSeconds);
            }

            StopFirmwareRestartScan();
            firmwareRestartRecovery.BeginValidation();
            QuariraDeviceMetadataResult metadataResult = null;
            // The metadata window is min(max(0.5, metadata timeout), max(0.5, time left)). With a
            // timeout of 10 and 4 s left it is 4. With 0.2 s left it is 0.5, so validation can run
            // slightly past the deadline.
            float remainingRecoverySeconds = Mathf.Max(0.5f, deadline - Time.unscaledTime);
            float metadataWindow = Mathf.Min(
                Mathf.Max(0.5f, firmwareRestartMetadataTimeoutSeconds),
                remainingRecoverySeconds);
            // The result arrives through the callback and stays null if the resolver never invokes
            // it.
            yield return StartCoroutine(
                QuariraDeviceMetadataResolver.ResolveCriticalMetadata(
                    "desktop_firmware_restart",
                    metadataWindow,
                    true,
                    false,
                    false,
                    true,
                    result => metadataResult = result,
                    false));

            // The page or expectation may have changed while metadata was read; if so, the routine
            // exits without a verdict.
            if (currentPageState != DesktopSetupState.FirmwareRestarting || !firmwareRestartExpected)
            {
                firmwareRestartRoutine = null;
                yield break;
            }

            // Success needs a Ready result and a link that is still up, since the device could
            // drop right after answering.
            if (metadataResult != null
                && metadataResult.Status == QuariraDeviceMetadataStatus.Ready
                && SELDEREX.ConnectionManager.instance != null
                && SELDEREX.ConnectionManager.instance.IsBleConnected)
            {
                firmwareRestartRoutine = null;
                CompleteFirmwareRestartWait(metadataResult.FirmwareVersion);
                yield break;
            }

            // A drop during validation is not fatal. The disconnect flag stays true, so the loop
            // rescans and keeps trying until the overall deadline.
            if (metadataResult != null
                && metadataResult.Status == QuariraDeviceMetadataStatus.Disconnected)
            {
                firmwareRestartConnectionObserved = false;
                StartFirmwareRestartScan();
                yield return null;
                continue;
            }

            // Any other status, or no result at all, ends the flow through the timeout path with
            // that reason.
            string failureReason = metadataResult != null
                ? metadataResult.Reason
                : "metadata_result_missing";
            firmwareRestartRoutine = null;
            HandleFirmwareRestartTimeout(failureReason);
            yield break;
        }

        // Reached when the page changes or the expectation is cleared while the loop runs.
        firmwareRestartRoutine = null;
    }

    /// <summary>
    /// Does nothing unless a restart is expected on the restarting page with no scan, deferral or
    /// connect attempt in progress. It also returns when already connected or when BLE is
    /// unavailable.
    /// </summary>
    private void StartFirmwareRestartScan()
    {
        if (!firmwareRestartExpected
            || firmwareRestartScanActive
            || firmwareRestartScanDeferred
            || firmwareRestartConnectAttemptActive
            || currentPageState != DesktopSetupState.FirmwareRestarting)
        {
            return;
        }

        EnsureConnectionManagerReady();
        var manager = SELDEREX.ConnectionManager.instance;
        if (manager == null)
        {
            Debug.LogWarning("[DesktopSetupFlowController] Cannot scan during firmware restart because ConnectionManager is unavailable.");
            return;
        }

        if (manager.IsBleConnected)
        {
            return;
        }

        if (!IsBleAvailable())
        {
            Debug.LogWarning("[DesktopSetupFlowController] BLE is unavailable while waiting for firmware restart reconnect.");
            return;
        }

        // Any earlier scan is stopped before a new one starts. The active flag is set before Init
        // so further calls in the same frame are ignored.
        manager.StopScan();
        firmwareRestartScanActive = true;
        manager.ONBLEStartScan?.Invoke();
        manager.Init(DeviceState.BLEInit, SELDEREX.BLEConnectionStyle.ScanningForFirstAvailable);
        Debug.Log("[DesktopSetupFlowController] Scanning for the device after firmware restart.");
    }

    private void StopFirmwareRestartScan()
    {
        if (!firmwareRestartScanActive)
        {
            return;
        }

        SELDEREX.ConnectionManager.instance?.StopScan();
        firmwareRestartScanActive = false;
    }

    /// <summary>
    /// Acts only on a matching device while no connect attempt is running, so duplicate discoveries
    /// are ignored. The scan stops first, and the attempt start time is recorded for the
    /// per-attempt timeout in the wait loop.
    /// </summary>
    private void HandleFirmwareRestartDeviceFound(SELDEREX.CrossPlatformDevice device)
    {
        if (device == null
            || firmwareRestartConnectAttemptActive
            || !IsExpectedFirmwareRestartDevice(device))
        {
            return;
        }

        EnsureConnectionManagerReady();
        var manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || device.nativeDeviceRef == null)
        {
            return;
        }

        string displayName = GetDetectedDeviceDisplayName(device);
        string deviceId = string.IsNullOrWhiteSpace(device.deviceId) ? string.Empty : device.deviceId.Trim();
        firmwareRestartScanActive = false;
        manager.StopScan();
        firmwareRestartConnectAttemptActive = true;
        firmwareRestartConnectAttemptStartedAt = Time.unscaledTime;
        Debug.Log($"[DesktopSetupFlowController] Expected firmware restart device rediscovered. deviceId='{deviceId}', deviceName='{displayName}'.");
        manager.ConnectToDevice(device.nativeDeviceRef);
    }

    /// <summary>
    /// Match order: the recovery session's matcher when it is active, then a trimmed
    /// case-insensitive id comparison, then the name. If neither id nor name was captured, any
    /// device matches.
    /// </summary>
    private bool IsExpectedFirmwareRestartDevice(SELDEREX.CrossPlatformDevice device)
    {
        if (device == null)
        {
            return false;
        }

        string deviceId = string.IsNullOrWhiteSpace(device.deviceId) ? string.Empty : device.deviceId.Trim();
        string deviceName = GetDetectedDeviceDisplayName(device);

        if (firmwareRestartRecovery.IsActive)
        {
            return firmwareRestartRecovery.MatchesDevice(deviceId, deviceName);
        }

        if (!string.IsNullOrWhiteSpace(firmwareRestartExpectedDeviceId))
        {
            return string.Equals(deviceId, firmwareRestartExpectedDeviceId.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        return string.IsNullOrWhiteSpace(firmwareRestartExpectedDeviceName)
            || string.Equals(deviceName, firmwareRestartExpectedDeviceName.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The session is marked ready before the teardown releases it. The device warm load then
    /// starts and setup advances.
    /// </summary>
    private void CompleteFirmwareRestartWait(string firmwareVersion)
    {
        firmwareRestartRecovery.MarkReady(firmwareVersion);
        StopFirmwareRestartFlow(true, "restart_ready");
        Debug.Log($"[DesktopSetupFlowController] Firmware restart reconnect is ready. firmwareVersion='{firmwareVersion}'.");
        StartSilentDesktopDeviceWarmLoad();
        GoToNextScreen();
    }

    /// <summary>
    /// Connection state is read before the teardown. A live but unready link is then dropped, and
    /// the user returns to the connect start page.
    /// </summary>
    private void HandleFirmwareRestartTimeout(string reason)
    {
        bool shouldDisconnect = SELDEREX.ConnectionManager.instance != null && SELDEREX.ConnectionManager.instance.IsBleConnected;
        StopFirmwareRestartFlow(true, reason);
        Debug.LogWarning(
            "[DesktopSetupFlowController] Firmware restart/reconnect did not become ready; returning to the existing scan flow. " +
            $"reason={reason}");

        if (shouldDisconnect)
        {
            SELDEREX.ConnectionManager.instance.Disconnect();
        }

        ReturnToOnboardingConnectStartAfterDfu();
    }

    /// <summary>
    /// With false it only stops the auto-advance, the wait routine, the scan and the progress loop.
    /// With true it also resets every flag and the identity, closes the metadata gate and releases
    /// the session with the reason.
    /// </summary>
    private void StopFirmwareRestartFlow(bool clearExpectation, string reason)
    {
        // Stopping the auto-advance first keeps it from starting a new wait after this teardown.
        StopFirmwareRestartAutoAdvance();

        if (firmwareRestartRoutine != null)
        {
            StopCoroutine(firmwareRestartRoutine);
            firmwareRestartRoutine = null;
        }

        StopFirmwareRestartScan();
        firmwareRestartProgressBar?.StopLoop();
        if (!clearExpectation)
        {
            return;
        }

        bool hadExpectation = firmwareRestartExpected;
        firmwareRestartExpected = false;
        firmwareRestartSimulation = false;
        firmwareRestartDisconnectObserved = false;
        firmwareRestartConnectionObserved = false;
        firmwareRestartScanDeferred = false;
        firmwareRestartConnectAttemptActive = false;
        firmwareRestartConnectAttemptStartedAt = -1f;
        firmwareRestartExpectedDeviceId = string.Empty;
        firmwareRestartExpectedDeviceName = string.Empty;
        EndFirmwareRestartMetadataGate();
        firmwareRestartRecovery.Release(reason);
        // Logs only if an expectation existed, so repeated teardowns stay quiet.
        if (hadExpectation)
        {
            Debug.Log($"[DesktopSetupFlowController] Firmware restart expectation cleared. reason={reason}");
        }
    }

    /// <summary>
    /// Resets to first-run mode, stops the firmware check, connect timeout and connection attempts,
    /// and hides the other screens. It reactivates this object, which the screen transitions below
    /// deactivate, before showing the Base page.
    /// </summary>
    private void ReturnToOnboardingConnectStartAfterDfu()
    {
        runtimeMode = SetupRuntimeMode.FirstRun;
        StopFirmwareCheckRoutine();
        StopConnectTimeout();
        StopConnectionAttempts();

        SetModalState(DesktopSetupModal.None, true);

        if (homeScreenRoot != null)
        {
            homeScreenRoot.SetActive(false);
        }

        if (nextScreenRoot != null)
        {
            nextScreenRoot.SetActive(false);
        }

        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }

        SetPageState(DesktopSetupState.Base, true);
    }

    private void HandleFinalSkip()
    {
        GoToHomeScreen();
    }

    /// <summary>
    /// Ignored while the device name is still being fetched, so input is not applied before the
    /// fetch result arrives.
    /// </summary>
    private void HandleOnwardClicked()
    {
        if (deviceNameFetching)
        {
            return;
        }

        ApplyDeviceNameFromInput();
        SetModalState(DesktopSetupModal.None, true);
        SetPageState(DesktopSetupState.Permissions, true);
    }

    private void HandleRetryClicked()
    {
        // Fallback state is dropped only when serialOnlyForPax is off. The selection index is
        // reset to -1, meaning no device is selected.
        if (usbFallbackModeActive && !serialOnlyForPax)
        {
            usbFallbackModeActive = false;
            serialOnlyFailureKind = SerialOnlyFailureKind.None;
            manualBleConnectInProgress = false;
            manualBlePairingSucceeded = false;
            selectedDetectedDeviceIndex = -1;
        }

        SetModalState(DesktopSetupModal.None, true);
        SetPageState(DesktopSetupState.Connecting, true);
    }

    /// <summary>
    /// Deactivating this GameObject also stops every coroutine running on it, so the flow's
    /// routines end here.
    /// </summary>
    private void GoToNextScreen()
    {
        CompleteDesktopOnboardingIfNeeded();

        runtimeMode = SetupRuntimeMode.FirstRun;
        StopFirmwareCheckRoutine();
        StopConnectTimeout();
        SetModalState(DesktopSetupModal.None, true);

        if (nextScreenRoot != null)
        {
            nextScreenRoot.SetActive(true);
        }

        gameObject.SetActive(false);
    }

    /// <summary>
    /// Home is blocked until the device session is ready. A connected but unready device gets a
    /// readiness check; otherwise a reconnect flow starts.
    /// </summary>
    private void GoToHomeScreen()
    {
        if (!IsConnectedDeviceReady())
        {
            Debug.LogWarning("[DesktopSetupFlowController] Blocked Home navigation because the active device session is not initialized.");
            if (SELDEREX.ConnectionManager.instance != null && SELDEREX.ConnectionManager.instance.isConnected)
            {
                BeginReadinessCheckForConnectedDevice();
            }
            else
            {
                StartReconnectFlow(false);
            }
            return;
        }

        CompleteDesktopOnboardingIfNeeded();

        runtimeMode = SetupRuntimeMode.FirstRun;
        StopFirmwareCheckRoutine();
        StopConnectTimeout();
        SetModalState(DesktopSetupModal.None, true);
        HideDesktopCalibrationRuntimeUi(true);

        if (homeScreenRoot != null)
        {
            homeScreenRoot.SetActive(true);
        }

        if (nextScreenRoot != null)
        {
            nextScreenRoot.SetActive(false);
        }

        gameObject.SetActive(false);
    }

    /// <summary>
    /// WaitForSeconds uses scaled time, so this delay follows Time.timeScale, unlike the realtime
    /// waits above. The handle is cleared once the modal is shown.
    /// </summary>
    private IEnumerator DelayPrompt(DesktopSetupModal nextModal)
    {
        yield return new WaitForSeconds(promptDelaySeconds);
        SetModalState(nextModal, true);
        delayedPromptRoutine = null;
    }
}
