/*
 * Drives the device steps of desktop onboarding. It waits for the connected device's name with a
 * timeout, fills and locks the name field during that wait, and writes an edited name back to the
 * device. Once firmware version metadata resolves, and the device name when that is required, it
 * starts a quiet background load of device data. While that runs it holds a bootstrap scope from
 * QuariraDeviceBootstrapCoordinator open and disposes it on each exit path. The firmware check
 * waits for the device firmware version, asks IONUploadManager for the latest release, and routes
 * to an update, no-network or continue page. Init completion, delayed init and firmware update
 * results all feed back into SetPageState.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using SELDEREX;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    /// <summary>
    /// Polls each frame until a valid device name appears or the wait is cut short. Unscaled time
    /// is used, so time scale changes do not stretch the wait. The budget is at least 0.5 s, so a
    /// configured 0 still polls for about half a second. After 8 s without a name the input shows
    /// the nearby hint, once. On success or timeout it clears its own handle and then calls
    /// CompleteDeviceNameFetch with stopRoutine false, so it does not try to stop itself.
    /// </summary>
    private IEnumerator DeviceNameFetchTimeoutRoutine()
    {
        float remaining = Mathf.Max(0.5f, deviceNameFetchTimeoutSeconds);
        float startTime = Time.unscaledTime;
        bool nearbyHintShown = false;

        while (remaining > 0f)
        {
            // Breaking here, rather than yield break, falls through to the failure completion
            // below, so an aborted wait is reported the same way as a timeout.
            if (currentPageState != DesktopSetupState.Personalize || DeviceStatus.instance == null || !deviceNameFetching)
            {
                break;
            }

            if (HasValidDeviceName(DeviceStatus.instance.deviceName))
            {
                deviceNameFetchRoutine = null;
                CompleteDeviceNameFetch(true, false);
                yield break;
            }

            // Elapsed time is measured from the start, separately from remaining. With a timeout
            // of 8 s or less this branch never runs, but SetDeviceNameTimeoutHint still shows the
            // same hint on timeout.
            if (!nearbyHintShown && Time.unscaledTime - startTime >= 8f)
            {
                nearbyHintShown = true;
                if (deviceNameInput != null)
                {
                    deviceNameInput.SetTextWithoutNotify(DeviceNameNearbyHintText);
                    // Marking the field unedited lets a later sync overwrite the hint even when
                    // force is false.
                    deviceNameInputEdited = false;
                }
            }

            // Counting down with unscaledDeltaTime keeps the budget on the same clock as
            // startTime.
            remaining -= Time.unscaledDeltaTime;
            yield return null;
        }

        deviceNameFetchRoutine = null;
        CompleteDeviceNameFetch(false, false);
    }

    /// <summary>
    /// Shared end of the name wait. The timeout routine calls it with stopRoutine false, and other
    /// callers use the default true, which stops a still-running wait. It clears the fetching flag
    /// and unlocks the UI. It then either forces the input to the device name or shows the timeout
    /// hint, and finally tries the silent warm load.
    /// </summary>
    private void CompleteDeviceNameFetch(bool receivedDeviceName, bool stopRoutine = true)
    {
        if (stopRoutine && deviceNameFetchRoutine != null)
        {
            StopCoroutine(deviceNameFetchRoutine);
            deviceNameFetchRoutine = null;
        }

        deviceNameFetching = false;
        SetDeviceNameFetchUi(false);

        if (receivedDeviceName)
        {
            // force true overwrites the text even if it was marked edited, since the field was
            // locked during the fetch.
            SyncDeviceNameInputFromDevice(true);
        }
        else
        {
            SetDeviceNameTimeoutHint();
        }

        if (!receivedDeviceName)
        {
            Debug.LogWarning("[DesktopSetupFlowController] Timed out fetching device name for desktop onboarding; leaving nearby hint until device name arrives.");
        }

        // Passing receivedDeviceName as requireDeviceName means that after a timeout the warm load
        // only waits for the firmware version, not the name.
        StartSilentDesktopDeviceWarmLoad(receivedDeviceName);
    }

    /// <summary>
    /// Gate for the background device load. If any precondition fails, it closes any open bootstrap
    /// scope and returns. The preconditions are: feature enabled, connected, DeviceStatus present,
    /// init data not yet loaded, and no init already pending. If the firmware version, or a
    /// required name, is still missing, it opens the scope and starts a single resolver coroutine.
    /// A second call while that coroutine runs does nothing. Otherwise it starts the load directly.
    /// </summary>
    private void StartSilentDesktopDeviceWarmLoad(bool requireDeviceName = false)
    {
        if (!useLightweightDeviceNameFetchOnOnboarding ||
            SELDEREX.ConnectionManager.instance == null ||
            !SELDEREX.ConnectionManager.instance.isConnected ||
            DeviceStatus.instance == null ||
            DeviceStatus.instance.initDataLoaded ||
            waitingForDeviceInit)
        {
            EndCriticalMetadataBootstrap();
            return;
        }

        bool hasFirmwareVersion = IsValidFirmwareVersion(DeviceStatus.instance.firmwareVersion);
        // When requireDeviceName is false the name check counts as passed.
        bool hasDeviceName = !requireDeviceName || HasValidDeviceName(DeviceStatus.instance.deviceName);

        if (!hasFirmwareVersion || !hasDeviceName)
        {
            if (criticalMetadataWarmLoadRoutine == null)
            {
                BeginCriticalMetadataBootstrap("desktop_onboarding_warm_load");
                criticalMetadataWarmLoadRoutine = StartCoroutine(ResolveCriticalMetadataThenStartSilentWarmLoad(requireDeviceName));
            }
            return;
        }

        BeginSilentDesktopDeviceWarmLoad();
    }

    /// <summary>
    /// Waits for QuariraDeviceMetadataResolver and captures its result through the callback. When a
    /// name is required the timeout is the larger of the two settings, e.g. firmware 5 s and name
    /// 10 s gives 10 s. A missing result, Disconnected or Unavailable abandons the load and closes
    /// the scope. Timeout only logs and still proceeds, so the load can start with incomplete
    /// metadata.
    /// </summary>
    private IEnumerator ResolveCriticalMetadataThenStartSilentWarmLoad(bool requireDeviceName)
    {
        QuariraDeviceMetadataResult result = null;
        float timeout = requireDeviceName
            ? Mathf.Max(firmwareVersionTimeoutSeconds, deviceNameFetchTimeoutSeconds)
            : firmwareVersionTimeoutSeconds;

        yield return StartCoroutine(QuariraDeviceMetadataResolver.ResolveCriticalMetadata(
            "desktop_onboarding_warm_load",
            timeout,
            true,
            requireDeviceName,
            false,
            true,
            delegate(QuariraDeviceMetadataResult resolved) { result = resolved; },
            requireDeviceName));

        // The handle is cleared before any branch. This lets StartSilentDesktopDeviceWarmLoad
        // start a fresh resolver later, and makes WaitForDeviceFirmwareVersion stop waiting on
        // this one.
        criticalMetadataWarmLoadRoutine = null;

        if (result == null)
        {
            Debug.LogWarning("[DesktopSetupFlowController] Critical metadata resolver finished without a result; skipping silent desktop warm-load.");
            EndCriticalMetadataBootstrap();
            yield break;
        }

        if (result.Status == QuariraDeviceMetadataStatus.Disconnected || result.Status == QuariraDeviceMetadataStatus.Unavailable)
        {
            Debug.LogWarning("[DesktopSetupFlowController] Skipping silent desktop warm-load because critical metadata failed. reason=" + result.Reason);
            EndCriticalMetadataBootstrap();
            yield break;
        }

        if (result.Status == QuariraDeviceMetadataStatus.Timeout)
        {
            Debug.LogWarning("[DesktopSetupFlowController] Critical metadata timed out before silent desktop warm-load. reason=" + result.Reason);
        }

        BeginSilentDesktopDeviceWarmLoad();
    }

    /// <summary>
    /// Re-checks the same preconditions, since state may have changed while the resolver ran.
    /// Setting waitingForDeviceInit also blocks further warm-load starts. Clearing the transition
    /// flag keeps HandleDeviceInitComplete from changing page when this background init ends. The
    /// scope is closed as soon as InitForOnboarding returns.
    /// </summary>
    private void BeginSilentDesktopDeviceWarmLoad()
    {
        if (!useLightweightDeviceNameFetchOnOnboarding ||
            SELDEREX.ConnectionManager.instance == null ||
            !SELDEREX.ConnectionManager.instance.isConnected ||
            DeviceStatus.instance == null ||
            DeviceStatus.instance.initDataLoaded ||
            waitingForDeviceInit)
        {
            EndCriticalMetadataBootstrap();
            return;
        }

        waitingForDeviceInit = true;
        transitionToPersonalizeAfterDeviceInit = false;
        DeviceStatus.instance.InitForOnboarding(false);
        EndCriticalMetadataBootstrap();
    }

    /// <summary>
    /// Cancels a pending resolver coroutine. The bootstrap scope is closed on both branches, so the
    /// phase cannot stay open.
    /// </summary>
    private void StopCriticalMetadataWarmLoad()
    {
        if (criticalMetadataWarmLoadRoutine == null)
        {
            EndCriticalMetadataBootstrap();
            return;
        }

        StopCoroutine(criticalMetadataWarmLoadRoutine);
        criticalMetadataWarmLoadRoutine = null;
        EndCriticalMetadataBootstrap();
    }

    /// <summary>
    /// Holds at most one scope. Repeat calls while a scope is open keep the first scope and its
    /// source label.
    /// </summary>
    private void BeginCriticalMetadataBootstrap(string source)
    {
        if (criticalMetadataBootstrapScope != null)
        {
            return;
        }

        criticalMetadataBootstrapScope = QuariraDeviceBootstrapCoordinator.BeginCriticalMetadataPhase(source);
    }

    /// <summary>
    /// Disposing and nulling together makes repeated calls harmless, so the many exit paths above
    /// can all call this.
    /// </summary>
    private void EndCriticalMetadataBootstrap()
    {
        if (criticalMetadataBootstrapScope == null)
        {
            return;
        }

        criticalMetadataBootstrapScope.Dispose();
        criticalMetadataBootstrapScope = null;
    }

    /// <summary>
    /// Writes the best known name into the input, unless the user edited it and force is false. The
    /// result is trimmed and cut to the max length clamped to 1–6. For example, "  Studio01 " with
    /// deviceNameMaxLength 6 becomes "Studio". The edited flag is reset so later syncs may
    /// overwrite the field again.
    /// </summary>
    private void SyncDeviceNameInputFromDevice(bool force)
    {
        if (deviceNameInput == null)
        {
            return;
        }

        if (!force && deviceNameInputEdited)
        {
            return;
        }

        string resolved = ResolveDeviceNameInputValue();
        // ResolveDeviceNameInputValue ends with DeviceNameFallbackValue, so this return only
        // happens when that fallback is itself blank.
        if (string.IsNullOrWhiteSpace(resolved))
        {
            return;
        }

        int maxLength = Mathf.Clamp(deviceNameMaxLength, 1, 6);
        string trimmed = resolved.Trim();
        if (trimmed.Length > maxLength)
        {
            trimmed = trimmed.Substring(0, maxLength);
        }

        deviceNameInput.SetTextWithoutNotify(trimmed);
        deviceNameInputEdited = false;
    }

    /// <summary>
    /// Picks a name in priority order. First a valid name from DeviceStatus, then the selected BLE
    /// row's display name, then the live BLE connection's name, and finally
    /// DeviceNameFallbackValue.
    /// </summary>
    private string ResolveDeviceNameInputValue()
    {
        if (DeviceStatus.instance != null && HasValidDeviceName(DeviceStatus.instance.deviceName))
        {
            return DeviceStatus.instance.deviceName.Trim();
        }

        string selectedBleName = GetSelectedDetectedDeviceDisplayName();
        if (!string.IsNullOrWhiteSpace(selectedBleName))
        {
            return selectedBleName.Trim();
        }

        SELDEREX.ConnectionManager connManager = SELDEREX.ConnectionManager.instance;
        if (connManager != null && connManager.IsBleConnected)
        {
            string bleName = connManager.GetDeviceName();
            if (!string.IsNullOrWhiteSpace(bleName))
            {
                return bleName.Trim();
            }
        }

        return DeviceNameFallbackValue;
    }

    /// <summary>
    /// On timeout, a name that arrived in the meantime still wins. Otherwise the nearby hint is
    /// shown, and HasValidDeviceName treats that hint as a placeholder rather than a real name.
    /// </summary>
    private void SetDeviceNameTimeoutHint()
    {
        if (deviceNameInput == null)
        {
            return;
        }

        if (DeviceStatus.instance != null && HasValidDeviceName(DeviceStatus.instance.deviceName))
        {
            SyncDeviceNameInputFromDevice(true);
            return;
        }

        deviceNameInput.SetTextWithoutNotify(DeviceNameNearbyHintText);
        deviceNameInputEdited = false;
    }

    /// <summary>
    /// selectedDetectedDeviceIndex counts USB fallback rows before BLE rows, so subtracting their
    /// count gives the BLE list index. For example, with 1 USB row, selected index 2 maps to
    /// discoveredBleDevices[1]. An index that lands on a USB row or past the list returns an empty
    /// string.
    /// </summary>
    private string GetSelectedDetectedDeviceDisplayName()
    {
        int bleIndex = selectedDetectedDeviceIndex - GetUsbFallbackDetectedDeviceRowCount();
        if (bleIndex < 0 || bleIndex >= discoveredBleDevices.Count)
        {
            return string.Empty;
        }

        return GetDetectedDeviceDisplayName(discoveredBleDevices[bleIndex]);
    }

    /// <summary>
    /// While fetching, locks the name input, and the onward button only on the Personalize page,
    /// and tints the input. The graphic's first seen color is captured once as the normal color, so
    /// repeated fetch cycles restore that color rather than the fetching tint.
    /// </summary>
    private void SetDeviceNameFetchUi(bool fetching)
    {
        if (deviceNameInput != null)
        {
            if (!deviceNameInputColorCaptured && deviceNameInput.targetGraphic != null)
            {
                deviceNameInputNormalColor = deviceNameInput.targetGraphic.color;
                deviceNameInputColorCaptured = true;
            }

            deviceNameInput.interactable = !fetching;

            if (deviceNameInput.targetGraphic != null)
            {
                deviceNameInput.targetGraphic.color = fetching
                    ? deviceNameInputFetchingColor
                    : deviceNameInputNormalColor;
            }
        }

        if (onwardButton != null && currentPageState == DesktopSetupState.Personalize)
        {
            onwardButton.interactable = !fetching;
        }
    }

    /// <summary>
    /// A value counts as a real name only if it is not blank, not the error value and not either
    /// placeholder text, all compared case-insensitively. This way text the UI wrote itself is
    /// never taken for a device name.
    /// </summary>
    private static bool HasValidDeviceName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return !string.Equals(value, DeviceNameErrorValue, StringComparison.OrdinalIgnoreCase) &&
               !IsDeviceNamePlaceholder(value);
    }

    private static bool IsDeviceNamePlaceholder(string value)
    {
        return string.Equals(value, DeviceNameFetchingText, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, DeviceNameNearbyHintText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Handles the end of device init. The waiting flag is cleared and the one-shot transition
    /// request consumed first, so a stale request cannot carry over to the next init. Failure flags
    /// a BLE failure, shows the Failure page and disconnects. On success, USB fallback and manual
    /// connect state are cleared. A pairing counts as succeeded only if the page is Connecting and
    /// a row is selected. Then it goes Home in reconnect mode, moves to Personalize if requested,
    /// or refreshes the name without overriding user edits.
    /// </summary>
    private void HandleDeviceInitComplete(bool success)
    {
        waitingForDeviceInit = false;
        bool transitionToPersonalize = transitionToPersonalizeAfterDeviceInit;
        transitionToPersonalizeAfterDeviceInit = false;
        if (!success)
        {
            bleConnectionFailureActive = true;
            bleConnectionFailureReason = "ProtocolInitializationFailed";
            manualBleConnectInProgress = false;
            manualBlePairingSucceeded = false;
            Debug.LogWarning("[DesktopSetupFlowController] Connected transport did not complete Quarira protocol initialization; disconnecting the unusable session.");
            SetPageState(DesktopSetupState.Failure, true);
            DisconnectUnreadyDeviceSession();
            return;
        }

        usbFallbackModeActive = false;
        manualBleConnectInProgress = false;
        manualBlePairingSucceeded = currentPageState == DesktopSetupState.Connecting && selectedDetectedDeviceIndex >= 0;
        RefreshDetectedDeviceRows(false);
        if (runtimeMode == SetupRuntimeMode.ReconnectFallback)
        {
            GoToHomeScreen();
            return;
        }

        if (transitionToPersonalize)
        {
            SetPageState(DesktopSetupState.Personalize, true);
            ShowNotificationsPromptIfNeeded();
        }
        else if (currentPageState == DesktopSetupState.Personalize)
        {
            SyncDeviceNameInputFromDevice(false);
        }
    }

    /// <summary>
    /// Starts real init through DeviceStatus. With no DeviceStatus the device cannot be validated,
    /// so pending init flags are cleared and the flow fails like a failed init, with reason
    /// ProtocolInitializationUnavailable.
    /// </summary>
    private void TryStartDeviceInit(bool showLoadingBlocker)
    {
        // skipDeviceInit no longer bypasses real device init; the inspector toggle only logs a warning.
        if (skipDeviceInit)
        {
            Debug.LogWarning("[DesktopSetupFlowController] skipDeviceInit is configured, but runtime bypass is disabled so an unvalidated device cannot reach Home.");
        }

        if (DeviceStatus.instance != null)
        {
            DeviceStatus.instance.InitForOnboarding(showLoadingBlocker);
        }
        else
        {
            waitingForDeviceInit = false;
            transitionToPersonalizeAfterDeviceInit = false;
            bleConnectionFailureActive = true;
            bleConnectionFailureReason = "ProtocolInitializationUnavailable";
            SetPageState(DesktopSetupState.Failure, true);
            DisconnectUnreadyDeviceSession();
        }
    }

    /// <summary>
    /// Stops any pending delayed init, so only the latest request runs. The transition flag is
    /// stored now and read later by HandleDeviceInitComplete. After a successful manual BLE pairing
    /// the delay is at least manualBlePairedMinimumSeconds, e.g. 0.5 s and 2 s give 2 s. A delay of
    /// zero or less starts init immediately.
    /// </summary>
    private void StartInitWithDelay(bool showLoadingBlocker, bool transitionAfterComplete)
    {
        if (initDelayRoutine != null)
        {
            StopCoroutine(initDelayRoutine);
            initDelayRoutine = null;
        }

        transitionToPersonalizeAfterDeviceInit = transitionAfterComplete;
        float effectiveInitDelaySeconds = manualBlePairingSucceeded
            ? Mathf.Max(initDelaySeconds, manualBlePairedMinimumSeconds)
            : initDelaySeconds;
        if (effectiveInitDelaySeconds <= 0f)
        {
            TryStartDeviceInit(showLoadingBlocker);
            return;
        }

        initDelayRoutine = StartCoroutine(DelayedInit(effectiveInitDelaySeconds, showLoadingBlocker));
    }

    /// <summary>
    /// Uses scaled WaitForSeconds, unlike the unscaled timers elsewhere here. The handle is cleared
    /// before init starts, so the field never points at a finished routine.
    /// </summary>
    private IEnumerator DelayedInit(float delaySeconds, bool showLoadingBlocker)
    {
        yield return new WaitForSeconds(delaySeconds);
        initDelayRoutine = null;
        TryStartDeviceInit(showLoadingBlocker);
    }

    /// <summary>
    /// With a positive delay, any pending delayed prompt is replaced by a new DelayPrompt
    /// coroutine. Otherwise the notifications modal opens at once.
    /// </summary>
    private void ShowNotificationsPromptIfNeeded()
    {
        if (!showNotificationsPromptOnConnect)
        {
            return;
        }

        if (promptDelaySeconds > 0f)
        {
            if (delayedPromptRoutine != null)
            {
                StopCoroutine(delayedPromptRoutine);
            }

            delayedPromptRoutine = StartCoroutine(DelayPrompt(DesktopSetupModal.NotificationsPrompt));
        }
        else
        {
            SetModalState(DesktopSetupModal.NotificationsPrompt, true);
        }
    }

    /// <summary>
    /// A configured skip only applies when simulation is off: it records a skipped result and
    /// continues onboarding. Otherwise the started event is recorded for real checks only, and any
    /// running check coroutine is replaced.
    /// </summary>
    private void StartFirmwareUpdateCheckFlow()
    {
        if (skipFirmwareCheck && !QuariraAppDebugSettings.IsFirmwareUpdateFlowSimulationEnabled)
        {
            QuariraAnalyticsService.RecordFirmwareCheckResult("desktop_onboarding", "skipped", false,
                "skip_firmware_check", null, null);
            ContinueAfterFirmwareUpdateStep();
            return;
        }

        if (!QuariraAppDebugSettings.IsFirmwareUpdateFlowSimulationEnabled)
        {
            QuariraAnalyticsService.RecordFirmwareCheckStarted("desktop_onboarding");
        }

        if (firmwareCheckRoutine != null)
        {
            StopCoroutine(firmwareCheckRoutine);
        }

        firmwareCheckRoutine = StartCoroutine(CheckFirmwareUpdateRoutine());
    }

    private void StopFirmwareCheckRoutine()
    {
        if (firmwareCheckRoutine != null)
        {
            StopCoroutine(firmwareCheckRoutine);
            firmwareCheckRoutine = null;
        }
    }

    /// <summary>
    /// Shows CheckingForUpdates first. In simulation it waits the simulated delay and reports an
    /// update. A real check finds IONUploadManager through the singleton, then a scene search. It
    /// waits for a firmware version, starts the silent warm load, and asks the manager for the
    /// latest release through three callbacks. The finally clears the handle on every exit,
    /// including each yield break.
    /// </summary>
    private IEnumerator CheckFirmwareUpdateRoutine()
    {
        try
        {
            SetPageState(DesktopSetupState.CheckingForUpdates, true);

            if (QuariraAppDebugSettings.IsFirmwareUpdateFlowSimulationEnabled)
            {
                QuariraAppDebugSettings.LogSimulation("desktop_onboarding", "check");
                yield return QuariraAppDebugSettings.WaitForSimulatedPhase(QuariraAppDebugSettings.CheckDelaySeconds);
                SetPageState(DesktopSetupState.FirmwareUpdateAvailable, true);
                yield break;
            }

            IONUploadManager manager = Singleton<IONUploadManager>.Instance;
            if (manager == null)
            {
                manager = UnityEngine.Object.FindObjectOfType<IONUploadManager>();
            }

            if (manager == null)
            {
                QuariraAnalyticsService.RecordFirmwareCheckResult("desktop_onboarding", "failed", false,
                    "upload_manager_unavailable", null, null);
                SetPageState(DesktopSetupState.NoNetwork, true);
                yield break;
            }

            QuariraDeviceMetadataResult metadataResult = null;
            yield return StartCoroutine(WaitForDeviceFirmwareVersion(delegate(QuariraDeviceMetadataResult result)
            {
                metadataResult = result;
            }));

            string deviceVersion = metadataResult != null ? metadataResult.FirmwareVersion : null;
            if (!IsValidFirmwareVersion(deviceVersion))
            {
                string metadataReason = metadataResult != null ? metadataResult.Reason : "metadata_result_missing";
                Debug.LogWarning("[DesktopSetupFlowController] Device firmware version unavailable; cannot check desktop firmware update. reason=" + metadataReason);
                QuariraAnalyticsService.RecordFirmwareCheckResult("desktop_onboarding", "failed", false,
                    "device_metadata_" + metadataReason, null, null);
                SetPageState(DesktopSetupState.NoNetwork, true);
                yield break;
            }

            // The firmware version is known at this point, so the warm load can start without
            // requiring a name while the release check runs.
            StartSilentDesktopDeviceWarmLoad();

            bool updateAvailable = false;
            string error = null;
            IONUploadManager.FirmwareReleaseMetadata latestRelease = null;
            yield return StartCoroutine(manager.CheckLatestFirmwareUpdate(
                delegate(bool hasUpdate) { updateAvailable = hasUpdate; },
                delegate(string err) { error = err; },
                delegate(IONUploadManager.FirmwareReleaseMetadata release) { latestRelease = release; },
                false));

            Debug.Log($"[DesktopSetupFlowController] Firmware check result: " +
                      $"device='{deviceVersion}', latest='{latestRelease?.version}', " +
                      $"asset='{latestRelease?.assetName}', updateAvailable={updateAvailable}, error='{error}'.");

            // An error string takes precedence over updateAvailable, so a result carrying an error
            // is always recorded as failed.
            if (!string.IsNullOrEmpty(error))
            {
                QuariraAnalyticsService.RecordFirmwareCheckResult("desktop_onboarding", "failed", false,
                    "network_or_api_error", deviceVersion, latestRelease?.version);
                SetPageState(DesktopSetupState.NoNetwork, true);
            }
            else
            {
                QuariraAnalyticsService.RecordFirmwareCheckResult("desktop_onboarding", "success", updateAvailable,
                    updateAvailable ? "update_available" : "up_to_date", deviceVersion, latestRelease?.version);

                if (updateAvailable)
                {
                    SetPageState(DesktopSetupState.FirmwareUpdateAvailable, true);
                }
                else
                {
                    ContinueAfterFirmwareUpdateStep();
                }
            }
        }
        finally
        {
            firmwareCheckRoutine = null;
        }
    }

    /// <summary>
    /// Waits on an in-flight warm-load resolver rather than starting a second one. It loops while
    /// that resolver exists, the version is still invalid and the deadline has not passed, and
    /// reports Disconnected if the connection drops. If a valid version is then present it reports
    /// Success. Otherwise it runs its own resolver with the remaining time, floored at 0.5 s. For
    /// example, with a 5 s timeout and 4.8 s elapsed, the resolver gets 0.5 s, not 0.2 s.
    /// </summary>
    private IEnumerator WaitForDeviceFirmwareVersion(System.Action<QuariraDeviceMetadataResult> onComplete)
    {
        float timeout = Mathf.Max(0.5f, firmwareVersionTimeoutSeconds);
        float deadline = Time.unscaledTime + timeout;
        while (criticalMetadataWarmLoadRoutine != null &&
               !IsValidFirmwareVersion(DeviceStatus.instance != null ? DeviceStatus.instance.firmwareVersion : null) &&
               Time.unscaledTime < deadline)
        {
            if (SELDEREX.ConnectionManager.instance == null || !SELDEREX.ConnectionManager.instance.isConnected)
            {
                onComplete?.Invoke(BuildDesktopMetadataResult(QuariraDeviceMetadataStatus.Disconnected, "device_disconnected", DeviceStatus.instance));
                yield break;
            }
            yield return null;
        }

        if (IsValidFirmwareVersion(DeviceStatus.instance != null ? DeviceStatus.instance.firmwareVersion : null))
        {
            onComplete?.Invoke(BuildDesktopMetadataResult(QuariraDeviceMetadataStatus.Success, "warm_load_metadata_ready", DeviceStatus.instance));
            yield break;
        }

        float closedLoopTimeout = Mathf.Max(0.5f, deadline - Time.unscaledTime);
        yield return StartCoroutine(QuariraDeviceMetadataResolver.ResolveCriticalMetadata(
            "desktop_firmware_check",
            closedLoopTimeout,
            true,
            false,
            false,
            true,
            onComplete,
            false));
    }

    /// <summary>
    /// Copies DeviceStatus fields into a result, using empty strings when there is no DeviceStatus.
    /// </summary>
    private static QuariraDeviceMetadataResult BuildDesktopMetadataResult(
        QuariraDeviceMetadataStatus status,
        string reason,
        DeviceStatus deviceStatus)
    {
        return new QuariraDeviceMetadataResult
        {
            Status = status,
            Reason = reason,
            FirmwareVersion = deviceStatus != null ? deviceStatus.firmwareVersion : string.Empty,
            DeviceName = deviceStatus != null ? deviceStatus.deviceName : string.Empty,
            DeviceVersion = deviceStatus != null ? deviceStatus.deviceVersion : string.Empty
        };
    }

    /// <summary>
    /// Internal app builds use internalFirmwareUrl. All others, including when there is no
    /// DeviceStatus, use externalFirmwareUrl.
    /// </summary>
    private string GetFirmwareUrl()
    {
        if (DeviceStatus.instance != null && DeviceStatus.instance.internalApp)
        {
            return internalFirmwareUrl;
        }

        return externalFirmwareUrl;
    }

    /// <summary>
    /// Builds an HTTP Basic Authorization value: "user:password" as ISO-8859-1 bytes, then Base64.
    /// For example, user "a" and password "b" give "Basic YTpi". If either part is blank it returns
    /// an empty string.
    /// </summary>
    private string BuildBasicAuthHeader()
    {
        if (string.IsNullOrWhiteSpace(firmwareAuthUser) || string.IsNullOrWhiteSpace(firmwareAuthPassword))
        {
            return string.Empty;
        }

        string combined = $"{firmwareAuthUser}:{firmwareAuthPassword}";
        string encoded = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(combined));
        return $"Basic {encoded}";
    }

    /// <summary>
    /// Parses with Unity's JsonUtility into FirmwareVersionPayload. Blank input, a null payload or
    /// any parse exception returns an empty string.
    /// </summary>
    private string ParseFirmwareVersion(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return string.Empty;
        }

        try
        {
            FirmwareVersionPayload payload = JsonUtility.FromJson<FirmwareVersionPayload>(json);
            return payload != null ? payload.Version : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private bool IsBleConnection()
    {
        SELDEREX.ConnectionManager connManager = SELDEREX.ConnectionManager.instance;
        if (connManager == null)
        {
            return false;
        }
        return connManager.IsBleConnected;
    }

    /// <summary>
    /// A version is valid when it is non-blank and not the error marker value, which is the same
    /// marker used for device names.
    /// </summary>
    private static bool IsValidFirmwareVersion(string firmwareVersion)
    {
        return !string.IsNullOrWhiteSpace(firmwareVersion) &&
               !string.Equals(firmwareVersion, DeviceNameErrorValue, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stops any restart flow first. In simulation it hands off to OnboardingDfuController and
    /// reports failure if that controller is absent. A real update needs BLE; without it the step
    /// is recorded as skipped and onboarding continues. If the DFU controller exists it drives the
    /// update. Otherwise DeviceStatus is flagged as updating and asked for the update directly.
    /// </summary>
    private void StartFirmwareUpdateSequence()
    {
        StopFirmwareRestartFlow(true, "firmware_update_started");

        if (QuariraAppDebugSettings.IsFirmwareUpdateFlowSimulationEnabled)
        {
            QuariraAppDebugSettings.LogSimulation("desktop_onboarding", "start");
            SetPageState(DesktopSetupState.FirmwareDownloading, true);
            if (onboardingDfuController != null)
            {
                onboardingDfuController.BeginFirmwareUpdate(this);
            }
            else
            {
                Debug.LogError("[DesktopSetupFlowController] Firmware simulation requires OnboardingDfuController; no real update was started.");
                ShowFirmwareUpdateFailed();
            }
            return;
        }

        if (!IsBleConnection())
        {
            QuariraAnalyticsService.RecordFirmwareUpdateResult("desktop_onboarding", "skipped", "ble_required");
            ContinueAfterFirmwareUpdateStep();
            return;
        }

        QuariraAnalyticsService.RecordFirmwareDownloadResult("desktop_onboarding", "started", null);
        SetPageState(DesktopSetupState.FirmwareDownloading, true);

        if (onboardingDfuController != null)
        {
            onboardingDfuController.BeginFirmwareUpdate(this);
            return;
        }

        if (DeviceStatus.instance != null)
        {
            DeviceStatus.instance.isFirmwareUpdating = true;
            DeviceStatus.instance.GetDeviceUpdate();
        }

        SetPageState(DesktopSetupState.FirmwareUpdating, true);
    }

    public void ShowFirmwareUpdateFailed()
    {
        StopFirmwareRestartFlow(true, "dfu_failed");
        QuariraAnalyticsService.RecordFirmwareUpdateResult("desktop_onboarding", "failed", "dfu_failed");
        SetPageState(DesktopSetupState.FirmwareUpdateFailed, true);
    }

    public void ShowFirmwareUpdateComplete()
    {
        ShowFirmwareUpdateComplete(true);
    }

    /// <summary>
    /// Clears the updating flag. If a restart is expected it registers that expectation, unless one
    /// is already registered; otherwise it tears down the restart flow. It then shows completion
    /// and schedules the auto-advance.
    /// </summary>
    public void ShowFirmwareUpdateComplete(bool restartExpected)
    {
        if (DeviceStatus.instance != null)
        {
            DeviceStatus.instance.isFirmwareUpdating = false;
        }

        if (restartExpected)
        {
            if (!firmwareRestartExpected)
            {
                NotifyFirmwareRestartExpected();
            }
        }
        else
        {
            StopFirmwareRestartFlow(true, "restart_not_required");
        }

        QuariraAnalyticsService.RecordFirmwareUpdateResult("desktop_onboarding", "success", null);
        SetPageState(DesktopSetupState.FirmwareUpdateComplete, true);
        ScheduleFirmwareRestartAutoAdvance();
    }

    /// <summary>
    /// Resets any restart flow, marks the restart as simulated, and may capture the connected
    /// device so the simulated restart can really disconnect and reconnect.
    /// </summary>
    public void ShowSimulatedFirmwareUpdateComplete()
    {
        StopFirmwareRestartFlow(true, "simulated_update_complete");
        firmwareRestartSimulation = true;
        CaptureSimulatedFirmwareRestartExpectation();

        if (DeviceStatus.instance != null)
        {
            DeviceStatus.instance.isFirmwareUpdating = false;
        }

        QuariraAppDebugSettings.LogSimulation("desktop_onboarding", "complete");
        SetPageState(DesktopSetupState.FirmwareUpdateComplete, true);
        ScheduleFirmwareRestartAutoAdvance();
    }

    /// <summary>
    /// Runs only when both simulation toggles ask for a real disconnect. With a BLE connection it
    /// records the device id and name and resets the disconnect and reconnect observations. It also
    /// defers scanning, begins the recovery session with the captured transport, and opens the
    /// restart metadata gate.
    /// </summary>
    private void CaptureSimulatedFirmwareRestartExpectation()
    {
        if (!QuariraAppDebugSettings.SimulateFirmwareRestartConnectionCycle ||
            !QuariraAppDebugSettings.ActuallyDisconnectDeviceDuringFirmwareRestartSimulation)
        {
            return;
        }

        SELDEREX.ConnectionManager connManager = SELDEREX.ConnectionManager.instance;
        if (connManager == null || !connManager.IsBleConnected)
        {
            Debug.LogWarning("[DesktopSetupFlowController] Could not capture a BLE device for the simulated firmware restart while showing Update Complete. The simulation will use its UI-only fallback if no device was captured previously.");
            return;
        }

        firmwareRestartExpectedDeviceId = TryGetActiveDeviceId(connManager);
        firmwareRestartExpectedDeviceName = connManager.GetDeviceName();
        firmwareRestartExpected = true;
        firmwareRestartDisconnectObserved = false;
        firmwareRestartConnectionObserved = false;
        firmwareRestartScanDeferred = true;
        firmwareRestartRecovery.Begin(
            "desktop_onboarding_simulation",
            firmwareRestartExpectedDeviceId,
            firmwareRestartExpectedDeviceName,
            QuariraFirmwareRestartRecoverySession.CaptureTransport(connManager, SELDEREX.API.SELDEREXConnectionTransportMode.HidPreferredWithBleFallback),
            false);
        BeginFirmwareRestartMetadataGate();

        Debug.Log($"[DesktopSetupFlowController] Captured BLE device before simulated firmware restart. deviceId='{firmwareRestartExpectedDeviceId}', deviceName='{firmwareRestartExpectedDeviceName}'.");
    }

    /// <summary>
    /// Follows the same single-scope rule as the bootstrap scope but uses its own field, so the
    /// restart hold and the warm-load phase can be open independently.
    /// </summary>
    private void BeginFirmwareRestartMetadataGate()
    {
        if (firmwareRestartMetadataGateScope != null)
        {
            return;
        }

        firmwareRestartMetadataGateScope = QuariraDeviceBootstrapCoordinator.BeginCriticalMetadataPhase(
            "desktop_firmware_restart_hold");
    }

    private void EndFirmwareRestartMetadataGate()
    {
        if (firmwareRestartMetadataGateScope == null)
        {
            return;
        }

        firmwareRestartMetadataGateScope.Dispose();
        firmwareRestartMetadataGateScope = null;
    }

    /// <summary>
    /// Skips while a fetch runs, for blank or placeholder text, and when the text already equals
    /// the device name exactly. That equality check is case-sensitive, unlike the placeholder
    /// check. Overlong text is cut to the clamped 1–6 characters and the field is updated to match,
    /// e.g. "Abcdefgh" becomes "Abcdef" at limit 6.
    /// </summary>
    private void ApplyDeviceNameFromInput()
    {
        if (deviceNameFetching || deviceNameInput == null || DeviceStatus.instance == null)
        {
            return;
        }

        string trimmed = deviceNameInput.text.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) || IsDeviceNamePlaceholder(trimmed))
        {
            return;
        }

        int maxLength = Mathf.Clamp(deviceNameMaxLength, 1, 6);
        if (trimmed.Length > maxLength)
        {
            trimmed = trimmed.Substring(0, maxLength);
            deviceNameInput.SetTextWithoutNotify(trimmed);
        }

        if (string.Equals(trimmed, DeviceStatus.instance.deviceName, StringComparison.Ordinal))
        {
            return;
        }

        DeviceStatus.instance.SetDeviceName(trimmed);
    }

    /// <summary>
    /// Keeps the field's characterLimit within the clamped 1–6 range, e.g. deviceNameMaxLength 10
    /// gives 6 and 0 gives 1. Existing text longer than the limit is truncated without raising
    /// change events.
    /// </summary>
    private void ApplyDeviceNameInputConstraints()
    {
        if (deviceNameInput == null)
        {
            return;
        }

        int maxLength = Mathf.Clamp(deviceNameMaxLength, 1, 6);

        if (deviceNameInput.characterLimit != maxLength)
        {
            deviceNameInput.characterLimit = maxLength;
        }

        if (!string.IsNullOrEmpty(deviceNameInput.text) && deviceNameInput.text.Length > maxLength)
        {
            deviceNameInput.SetTextWithoutNotify(deviceNameInput.text.Substring(0, maxLength));
        }
    }
}
