/*
 * Turns ConnectionManager and DeviceStatus events into page and modal changes for the desktop
 * setup flow, and picks the on-screen copy, progress value and device-name fetch for each page.
 * Most connection handlers act only while the page is Connecting. Serial-only mode goes straight
 * to Failure with a failure kind based on the serial ports found. BLE failures set a flag that
 * swaps in generic failure copy. During an expected firmware restart, three flags make sure that
 * only a connect after the expected disconnect counts as the reconnect. A realtime coroutine
 * bounds the Connecting page, and a second coroutine bounds the device-name fetch on Personalize.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using class_talks;
using MPUI;
using NativeFilePickerNamespace;
using SELDEREX;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    /// <summary>
    /// Listener for HandleBLEOnGlobalConnect. In serial-only mode it ends the attempt as a failure.
    /// Otherwise it interrupts the attempt only when IsBleAvailable gives a definite no, and it
    /// leaves the attempt running while BLE is available or still being probed.
    /// </summary>
    private void HandleBleFallbackRequested()
    {
        if (currentPageState != DesktopSetupState.Connecting) return;

		if (IsSerialOnlyConnectMode())
		{
            // Set before moving to Failure because ApplySerialOnlyFailureCopy reads this field to
            // choose between the no-ports text and the connect-failed text.
            serialOnlyFailureKind = ResolveSerialOnlyFailureKind();
			StopConnectTimeout();
			StopConnectionAttempts();
			SetModalState(DesktopSetupModal.None, true);
			SetPageState(DesktopSetupState.Failure, true);
			return;
		}

		if (!IsBleAvailable())
		{
            StopConnectTimeout();
            StopConnectionAttempts();
            SetModalState(DesktopSetupModal.BluetoothPrompt, true);
		}
    }

	/// <summary>
	/// Ignored unless the page is Connecting in serial-only mode. The reason is only logged, and
	/// the failure kind is worked out again from the current port list.
	/// </summary>
	private void HandleSerialAutoConnectFailed(string reason)
	{
		if (currentPageState != DesktopSetupState.Connecting || !IsSerialOnlyConnectMode())
		{
			return;
		}

		Debug.Log("[DesktopSetupFlowController] Serial-only auto-connect failed. reason=" + reason);
        serialOnlyFailureKind = ResolveSerialOnlyFailureKind();
		StopConnectTimeout();
		StopConnectionAttempts();
		SetModalState(DesktopSetupModal.None, true);
		SetPageState(DesktopSetupState.Failure, true);
	}

    /// <summary>
    /// Only BLE modes react. The timeout coroutine checks nothing but the page state, so it is
    /// stopped here to keep it from switching to Failure while the Bluetooth prompt is shown.
    /// </summary>
    private void HandleBleAvailabilityUnavailable(string state)
    {
		if (IsSerialOnlyConnectMode() || currentPageState != DesktopSetupState.Connecting)
		{
			return;
		}

        Debug.Log("[DesktopSetupFlowController] BLE unavailable from platform state: " + state);
        StopConnectTimeout();
		StopConnectionAttempts();
        SetModalState(DesktopSetupModal.BluetoothPrompt, true);
    }

    /// <summary>
    /// Ignored during an expected firmware restart, where dropped links are normal, and also
    /// outside Connecting and in serial-only mode.
    /// </summary>
    private void HandleBleConnectionAttemptFailed(string reason)
    {
        if (firmwareRestartExpected || currentPageState != DesktopSetupState.Connecting || IsSerialOnlyConnectMode())
        {
            return;
        }

        // While this flag is set, ApplyCopyForState shows the fixed BLE failure text on the
        // Failure page instead of the per-state copy. The stored reason is the policy-normalized
        // form of the raw reason.
        bleConnectionFailureActive = true;
        bleConnectionFailureReason = QuariraBleConnectionFailurePolicy.NormalizeReason(reason);
        // Clears the manual pairing flags so that a return to Connecting shows the selection
        // status copy, not the pairing or paired copy.
        manualBleConnectInProgress = false;
        manualBlePairingSucceeded = false;
        Debug.LogWarning("[DesktopSetupFlowController] BLE connection attempt failed. reason=" + bleConnectionFailureReason);
        StopConnectTimeout();
        SetModalState(DesktopSetupModal.None, true);
        SetPageState(DesktopSetupState.Failure, true);
    }

    /// <summary>
    /// Optimistic check: it returns true when no manager can be found and while the availability
    /// probe is pending. Only a finished check that reports no BLE gives false.
    /// </summary>
    private bool IsBleAvailable()
    {
        EnsureConnectionManagerReady();
        if (ConnectionManager.instance == null) return true;

        // Starts the availability probe so that a later call can get a definite answer from
        // CheckForBle.
        ConnectionManager.instance.EnsureBleAvailabilityProbeStarted();

        if (ConnectionManager.instance.IsBleAvailabilityPending())
        {
            return true;
        }

        return ConnectionManager.instance.CheckForBle();
    }

    /// <summary>
    /// Recovers the static ConnectionManager.instance when it is null by searching every loaded
    /// object, inactive ones included. The first non-null match that belongs to a valid scene is
    /// taken.
    /// </summary>
    private void EnsureConnectionManagerReady()
    {
        if (ConnectionManager.instance != null) return;

        ConnectionManager[] allManagers = Resources.FindObjectsOfTypeAll<ConnectionManager>();
        ConnectionManager recoveredManager = null;
        for (int i = 0; i < allManagers.Length; i++)
        {
            ConnectionManager manager = allManagers[i];
            if (manager == null) continue;
            // FindObjectsOfTypeAll also returns prefab assets. Those have no valid scene, so they
            // are skipped here.
            if (!manager.gameObject.scene.IsValid()) continue;
            recoveredManager = manager;
            break;
        }

        if (recoveredManager == null) return;

        // Unparenting with worldPositionStays true and then activating makes activeInHierarchy
        // true even when an old parent is inactive.
        if (!recoveredManager.gameObject.activeInHierarchy)
        {
            recoveredManager.transform.SetParent(null, true);
            recoveredManager.gameObject.SetActive(true);
            Debug.LogWarning("[DesktopSetupFlowController] Activated detached manager object '" + recoveredManager.name + "' to restore ConnectionManager startup.");
        }

        // Checked again because activating the object runs its Awake and OnEnable. The instance is
        // assigned only if it is still null and the object really ended up active.
        if (ConnectionManager.instance == null && recoveredManager.gameObject.activeInHierarchy)
        {
            ConnectionManager.instance = recoveredManager;
            Debug.LogWarning("[DesktopSetupFlowController] Recovered ConnectionManager instance from existing scene object.");
        }
    }

    /// <summary>
    /// Opens the configured settings URI only when the option is on, the platform is a Windows
    /// player or the Windows editor, and the URI is not blank.
    /// </summary>
    private void TryOpenWindowsBluetoothSettings()
    {
        if (!openWindowsBluetoothSettingsOnPrompt) return;
        if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor) return;
        if (string.IsNullOrWhiteSpace(windowsBluetoothSettingsUri)) return;

        Application.OpenURL(windowsBluetoothSettingsUri);
    }

    /// <summary>
    /// The slider value is step divided by total steps, clamped to 0..1. With 5 total steps,
    /// Permissions (step 3) gives 0.6. With 4 total steps, calibration (step 5) gives 1.25, which
    /// is clamped to 1. SetValueWithoutNotify keeps the slider's onValueChanged listeners from
    /// firing.
    /// </summary>
    private void UpdateProgressBarForState(DesktopSetupState state)
    {
        if (onboardingProgressSlider == null || onboardingProgressTotalSteps <= 0)
        {
            return;
        }

        int step = GetProgressStepForState(state);
        float targetValue = Mathf.Clamp01((float)step / onboardingProgressTotalSteps);
        onboardingProgressSlider.SetValueWithoutNotify(targetValue);
    }

    /// <summary>
    /// Order of steps: connect and assembly 1, Personalize 2, Permissions 3, update and firmware
    /// pages 4, calibration 5. Any state not listed falls back to 1.
    /// </summary>
    private int GetProgressStepForState(DesktopSetupState state)
    {
        switch (state)
        {
            case DesktopSetupState.Base:
            case DesktopSetupState.Connecting:
            case DesktopSetupState.Connected:
            case DesktopSetupState.Failure:
            case DesktopSetupState.AssemblyVideoTutorial:
            case DesktopSetupState.AssemblyVideoPressPlay:
            case DesktopSetupState.AssemblyVideoPlaying:
            case DesktopSetupState.AssemblyRecommendations:
                return 1;

            case DesktopSetupState.CalibrationPositioning:
            case DesktopSetupState.CalibrationIntensity:
                return 5;

            case DesktopSetupState.Personalize:
                return 2;

            case DesktopSetupState.Permissions:
                return 3;

            case DesktopSetupState.CheckingForUpdates:
            case DesktopSetupState.NoNetwork:
            case DesktopSetupState.FirmwareUpdateAvailable:
            case DesktopSetupState.FirmwareDownloading:
            case DesktopSetupState.FirmwareUpdating:
            case DesktopSetupState.FirmwareUpdateFailed:
            case DesktopSetupState.FirmwareUpdateComplete:
            case DesktopSetupState.QuariraConnected:
            case DesktopSetupState.FirmwareRestarting:
                return 4;

            default:
                return 1;
        }
    }

    private void HandleBleConnected()
    {
        // A connect event that comes before the expected restart disconnect still belongs to the
        // old link, so it must not count as proof of a reconnect.
        if (firmwareRestartExpected)
        {
            if (!firmwareRestartDisconnectObserved)
            {
                Debug.Log("[DesktopSetupFlowController] BLE connected event arrived before the expected firmware restart disconnect; ignoring it as reconnect evidence.");
                return;
            }

            // Records the reconnect, ends the restart scan and timeout, and rebinds DeviceStatus
            // to the new session. The page state is left unchanged here.
            firmwareRestartConnectionObserved = true;
            firmwareRestartRecovery.ObserveConnection();
            firmwareRestartConnectAttemptActive = false;
            firmwareRestartConnectAttemptStartedAt = -1f;
            StopFirmwareRestartScan();
            StopConnectTimeout();
            ResetDeviceStatusForNewDesktopConnection();
            Debug.Log("[DesktopSetupFlowController] Firmware restart reconnect observed; waiting for device metadata readiness.");
            return;
        }

        // While a firmware page owns the flow, a connect event must not pull onboarding back to
        // Personalize or start device init.
        if (IsFirmwareUpdateFlowState(currentPageState))
        {
            Debug.Log("[DesktopSetupFlowController] BLE connected event received while firmware UI owns onboarding; " +
                $"preserving state={currentPageState}.");
            return;
        }

        // Counts as an explicit choice only in the manual-selection flow, on the Connecting page,
        // with a detected row selected (index 0 or more). In that case the list stays visible and
        // ApplyCopyForState shows the pairing-in-progress status.
        bool isExplicitDetectedSelection = ShouldUseManualBleSelectionForCurrentFlow() &&
                                           currentPageState == DesktopSetupState.Connecting &&
                                           selectedDetectedDeviceIndex >= 0;
        switchingDesktopDeviceBeforeConnect = false;
        RecordOnboardingConnectionPreferenceIfNeeded();
        RememberConnectedDeviceForDetectedScanFilter();
        StopDetectedDeviceScan(false, false);
        manualBleConnectInProgress = isExplicitDetectedSelection;
        manualBlePairingSucceeded = false;
        manualBleListVisible = isExplicitDetectedSelection;
        RefreshDetectedDeviceRows(false);
        ApplyVisibility();
        ApplyCopyForState(currentPageState);
        demoModeRetrySuppressed = false;
        StopDemoModeRetry();
        StopConnectTimeout();
        // The session is rebound before any init or name fetch so that data from an earlier
        // connection is not taken as current.
        ResetDeviceStatusForNewDesktopConnection();

        // Lightweight onboarding path: it skips waiting for the full device init and goes straight
        // to Personalize.
        if (runtimeMode == SetupRuntimeMode.DesktopOnboarding && useLightweightDeviceNameFetchOnOnboarding)
        {
            waitingForDeviceInit = false;
            transitionToPersonalizeAfterDeviceInit = false;
            SetPageState(DesktopSetupState.Personalize, true);
            ShowNotificationsPromptIfNeeded();
            return;
        }

        // Otherwise the page changes only after init completes, because of transitionAfterComplete
        // true.
        waitingForDeviceInit = true;
        StartInitWithDelay(showLoadingBlocker: false, transitionAfterComplete: true);
    }

    private void HandleBleDisconnected()
    {
        // Pending init waits and the metadata warm load are dropped on every disconnect, whichever
        // branch follows.
        waitingForDeviceInit = false;
        transitionToPersonalizeAfterDeviceInit = false;
        StopCriticalMetadataWarmLoad();

        if (firmwareRestartExpected)
        {
            // Marks the restart disconnect so that the next connect event counts as the reconnect,
            // and clears any earlier reconnect mark.
            firmwareRestartDisconnectObserved = true;
            firmwareRestartConnectionObserved = false;
            firmwareRestartRecovery.ObserveDisconnect();
            Debug.Log("[DesktopSetupFlowController] Expected firmware restart disconnect observed.");

            if (currentPageState == DesktopSetupState.FirmwareRestarting)
            {
                // A connect attempt is already running, so no rescan is started on top of it.
                if (firmwareRestartConnectAttemptActive)
                {
                    Debug.Log("[DesktopSetupFlowController] BLE disconnect event received while firmware restart service discovery is still in flight; holding the connection attempt before rescanning.");
                    return;
                }

                StartFirmwareRestartScan();
            }

            return;
        }

        // A disconnect caused by switching devices is expected, so it only refreshes the device
        // list and does not reset the selection.
        if (switchingDesktopDeviceBeforeConnect)
        {
            RefreshDetectedDeviceRows(false);
            ApplyVisibility();
            return;
        }

        // In manual selection on the Connecting page, it clears the connected key and the
        // selection and rescans so that the user can pick a device again.
        if (ShouldUseManualBleSelectionForCurrentFlow() && currentPageState == DesktopSetupState.Connecting)
        {
            connectedDetectedDeviceKey = null;
            manualBleConnectInProgress = false;
            manualBlePairingSucceeded = false;
            manualBleListVisible = true;
            selectedDetectedDeviceIndex = -1;
            StopConnectTimeout();
            TryStartManualBleScan(false);
            ApplyVisibility();
            return;
        }

        // Any other disconnect clears the remembered device and may schedule a demo-mode retry.
        connectedDetectedDeviceKey = null;
        ScheduleDemoModeRetryIfNeeded("Disconnected");
    }
	
	/// <summary>
	/// Stopping the name fetch first clears deviceNameFetching, so a name change that arrives after
	/// the new session starts cannot complete the old fetch. DeviceStatus is then bound to the
	/// current ConnectionManager session.
	/// </summary>
	private void ResetDeviceStatusForNewDesktopConnection()
	{
		StopDeviceNameFetch();

		if (DeviceStatus.instance == null)
		{
			return;
		}

		DeviceStatus.instance.BeginConnectionSession(ConnectionManager.instance);
	}

	/// <summary>
	/// All five conditions must hold. The session-binding check keeps init data loaded during an
	/// earlier connection from counting as ready.
	/// </summary>
	private static bool IsConnectedDeviceReady()
	{
		ConnectionManager connectionManager = ConnectionManager.instance;
		DeviceStatus deviceStatus = DeviceStatus.instance;
		return connectionManager != null
			&& connectionManager.isConnected
			&& deviceStatus != null
			&& deviceStatus.IsBoundToCurrentConnectionSession
			&& deviceStatus.initDataLoaded;
	}

	/// <summary>
	/// Without a live connection it falls back to the reconnect flow. Otherwise it shows the
	/// Connecting page in ReconnectFallback mode as if pairing were in progress and starts init
	/// without an automatic page change, so the caller's completion handling decides what comes
	/// next.
	/// </summary>
	private void BeginReadinessCheckForConnectedDevice()
	{
		ConnectionManager connectionManager = ConnectionManager.instance;
		if (connectionManager == null || !connectionManager.isConnected)
		{
			StartReconnectFlow(false);
			return;
		}

		runtimeMode = SetupRuntimeMode.ReconnectFallback;
		reconnectFlowUsesSavedPreferences = false;
		CacheReferences();

		if (homeScreenRoot != null) homeScreenRoot.SetActive(false);
		if (nextScreenRoot != null) nextScreenRoot.SetActive(false);
		if (!gameObject.activeSelf) gameObject.SetActive(true);

		SetModalState(DesktopSetupModal.None, true);
		SetPageState(DesktopSetupState.Connecting, true);
		StopDeferredConnectStart();
		StopDetectedDeviceScan(false, false);
		manualBleListVisible = ShouldUseManualBleSelectionForCurrentFlow();
		manualBleConnectInProgress = true;
		manualBlePairingSucceeded = false;
		waitingForDeviceInit = true;

		ResetDeviceStatusForNewDesktopConnection();
		RefreshDetectedDeviceRows(false);
		ApplyVisibility();
		ApplyCopyForState(currentPageState);
		StartInitWithDelay(showLoadingBlocker: false, transitionAfterComplete: false);
	}

	/// <summary>
	/// Acts only while the manager is connected or still connecting. The reason is queued before
	/// Disconnect so that it goes with this disconnect.
	/// </summary>
	private static void DisconnectUnreadyDeviceSession()
	{
		if (ConnectionManager.instance == null)
		{
			return;
		}

		if (!ConnectionManager.instance.isConnected && !ConnectionManager.instance.IsConnectingInProgress())
		{
			return;
		}

		ConnectionManager.instance.QueueDisconnectReason("ProtocolInitializationFailed");
		ConnectionManager.instance.Disconnect();
	}

    /// <summary>
    /// Does nothing when no manager exists, so the listeners are attached only if the instance is
    /// set before this call. Each method group used here matches the one used in
    /// UnhookConnectionEvents, so RemoveListener can find it.
    /// </summary>
    private void HookConnectionEvents()
    {
        if (ConnectionManager.instance != null)
        {
            ConnectionManager.instance.OnNewDeviceFound.AddListener(HandleDetectedDeviceFound);
            ConnectionManager.instance.OnBLEConnected.AddListener(HandleBleConnected);
            ConnectionManager.instance.OnBLEDisconnected.AddListener(HandleBleDisconnected);
            ConnectionManager.instance.OnBLEConnectionAttemptFailed.AddListener(HandleBleConnectionAttemptFailed);
            ConnectionManager.instance.OnBLEAvailabilityUnavailable.AddListener(HandleBleAvailabilityUnavailable);
			ConnectionManager.instance.OnSerialAutoConnectFailed.AddListener(HandleSerialAutoConnectFailed);
            ConnectionManager.instance.HandleBLEOnGlobalConnect.AddListener(HandleBleFallbackRequested);
        }
    }

    private void UnhookConnectionEvents()
    {
        if (ConnectionManager.instance != null)
        {
            ConnectionManager.instance.OnNewDeviceFound.RemoveListener(HandleDetectedDeviceFound);
            ConnectionManager.instance.OnBLEConnected.RemoveListener(HandleBleConnected);
            ConnectionManager.instance.OnBLEDisconnected.RemoveListener(HandleBleDisconnected);
            ConnectionManager.instance.OnBLEConnectionAttemptFailed.RemoveListener(HandleBleConnectionAttemptFailed);
            ConnectionManager.instance.OnBLEAvailabilityUnavailable.RemoveListener(HandleBleAvailabilityUnavailable);
			ConnectionManager.instance.OnSerialAutoConnectFailed.RemoveListener(HandleSerialAutoConnectFailed);
            ConnectionManager.instance.HandleBLEOnGlobalConnect.RemoveListener(HandleBleFallbackRequested);
        }
    }

    /// <summary>
    /// These are static C# events. Hooking twice doubles the handler calls, and a subscription left
    /// in place keeps this object reachable from the static event.
    /// </summary>
    private void HookDeviceEvents()
    {
        DeviceStatus.OnDeviceNameChanged += HandleDeviceNameChanged;
        DeviceStatus.OnInitComplete += HandleDeviceInitComplete;
    }

    private void UnhookDeviceEvents()
    {
        DeviceStatus.OnDeviceNameChanged -= HandleDeviceNameChanged;
        DeviceStatus.OnInitComplete -= HandleDeviceInitComplete;
    }

    /// <summary>
    /// The base value is the serial-only timeout when it is positive, and connectTimeoutSeconds
    /// otherwise. BLE modes pass it through the failure policy. A non-positive result means no
    /// timeout is started, and any running timeout is replaced.
    /// </summary>
    private void StartConnectTimeout()
    {
        float activeTimeoutSeconds = GetActiveConnectTimeoutSeconds();
        if (!IsSerialOnlyConnectMode())
        {
            activeTimeoutSeconds = QuariraBleConnectionFailurePolicy.ResolveForegroundFailsafeSeconds(
                activeTimeoutSeconds);
        }

        if (activeTimeoutSeconds <= 0f)
        {
            return;
        }

        if (connectTimeoutRoutine != null)
        {
            StopCoroutine(connectTimeoutRoutine);
        }

        connectTimeoutRoutine = StartCoroutine(ConnectTimeout(activeTimeoutSeconds));
    }

    private void StopConnectTimeout()
    {
        if (connectTimeoutRoutine != null)
        {
            StopCoroutine(connectTimeoutRoutine);
            connectTimeoutRoutine = null;
        }
    }

    /// <summary>
    /// Uses realtime seconds, so Time.timeScale does not stretch the wait. The handle is cleared
    /// first so that a later StopConnectTimeout does not try to stop a coroutine that has finished.
    /// </summary>
    private IEnumerator ConnectTimeout(float timeoutSeconds)
    {
        yield return new WaitForSecondsRealtime(timeoutSeconds);
        connectTimeoutRoutine = null;

        // Has no effect once the page has left Connecting. When showFailureOnTimeout is false,
        // expiry does nothing at all.
        if (currentPageState != DesktopSetupState.Connecting)
        {
            yield break;
        }

        if (showFailureOnTimeout)
        {
            if (IsSerialOnlyConnectMode())
            {
                serialOnlyFailureKind = ResolveSerialOnlyFailureKind();
            }
            else
            {
                // Gives a fixed reason so that the Failure page shows the BLE failure copy, the
                // same as for a reported attempt failure.
                bleConnectionFailureActive = true;
                bleConnectionFailureReason = "ForegroundConnectFailsafeTimeout";
                Debug.LogWarning("[DesktopSetupFlowController] BLE foreground connection failsafe expired after " +
                                 timeoutSeconds.ToString("0.##") + "s.");
            }

            SetPageState(DesktopSetupState.Failure, true);
        }
    }

    /// <summary>
    /// Checks run in priority order: assembly guide, firmware restart, serial-only failure, BLE
    /// failure, manual-selection Connecting, then the per-state copy table. The first match
    /// returns.
    /// </summary>
    private void ApplyCopyForState(DesktopSetupState state)
    {
        if (IsAssemblyGuideState(state))
        {
            ApplyAssemblyGuideCopyForState(state);
            return;
        }

        if (state == DesktopSetupState.FirmwareRestarting)
        {
            SetTextIfNotEmpty(mainTitleText, firmwareRestartTitle);
            SetTextIfNotEmpty(mainDescriptionText, firmwareRestartDescription);
            return;
        }

        if (state == DesktopSetupState.Failure && IsSerialOnlyConnectMode())
        {
            ApplySerialOnlyFailureCopy();
            return;
        }

        if (state == DesktopSetupState.Failure && bleConnectionFailureActive)
        {
            SetTextIfNotEmpty(mainTitleText, "We couldn't connect to your Quarira");
            SetTextIfNotEmpty(
                mainDescriptionText,
                "Make sure your Quarira is turned on and nearby, and that Bluetooth is working. Then try again.");
            return;
        }

        if (state == DesktopSetupState.Connecting && ShouldUseManualBleSelectionForCurrentFlow())
        {
            SetTextIfNotEmpty(mainTitleText, manualBleSelectionTitle);
            SetTextIfNotEmpty(mainDescriptionText, manualBleSelectionDescription);

            // Status copy priority is paired, then pairing in progress, then selection.
            if (manualBlePairingSucceeded)
            {
                SetTextIfNotEmpty(connectingStatusTitleText, manualBlePairedStatusTitle);
                SetTextIfNotEmpty(connectingStatusDescriptionText, manualBlePairedStatusDescription);
            }
            else if (manualBleConnectInProgress)
            {
                SetTextIfNotEmpty(connectingStatusTitleText, manualBlePairingStatusTitle);
                SetTextIfNotEmpty(connectingStatusDescriptionText, manualBlePairingStatusDescription);
            }
            else
            {
                SetTextIfNotEmpty(connectingStatusTitleText, manualBleSelectionStatusTitle);
                SetTextIfNotEmpty(connectingStatusDescriptionText, manualBleSelectionStatusDescription);
            }

            UpdateDetectedDevicesLayout();
            return;
        }

        // Every later path needs the copy table, so with an empty table even the Permissions
        // fallback text is not applied.
        if (copyByState == null || copyByState.Length == 0)
        {
            return;
        }

        if (state == DesktopSetupState.Connecting && keepBaseCopyWhileConnecting)
        {
            return;
        }

        if (state == DesktopSetupState.NoNetwork && keepPermissionsCopyOnNoNetwork)
        {
            return;
        }

        // When no entry is found, only Permissions has built-in text. Other states keep whatever
        // text is already shown.
        DesktopSetupPageCopy copy = FindCopyForState(state);
        if (copy == null)
        {
            if (state == DesktopSetupState.Permissions)
            {
                SetTextIfNotEmpty(mainTitleText, permissionsTitle);
                SetTextIfNotEmpty(mainDescriptionText, permissionsDescription);
            }
            return;
        }

        SetTextIfNotEmpty(mainTitleText, copy.mainTitle);
        SetTextIfNotEmpty(mainDescriptionText, copy.mainDescription);
        UpdateDetectedDevicesLayout();
    }

    private void ApplyAssemblyGuideCopyForState(DesktopSetupState state)
    {
        // The final guide slide uses the recommendations layout even when the state is not
        // AssemblyRecommendations.
        if (state == DesktopSetupState.AssemblyRecommendations || IsFinalAssemblyGuideSlide())
        {
            ApplyAssemblyRecommendationsCopy();
            return;
        }

        DesktopAssemblyGuideSlide slide = GetCurrentAssemblyGuideSlide();
        if (slide != null)
        {
            SetMainCopyAllowEmpty(slide.title, BuildAssemblyGuideDescription(slide));
            return;
        }

    }

    /// <summary>
    /// Builds rich text with a bold subtitle. A subtitle "A" with body "B" gives
    /// "&lt;b&gt;A&lt;/b&gt;\n\nB". A subtitle alone gives "&lt;b&gt;A&lt;/b&gt;". Without a
    /// subtitle the body is returned as it is, or empty if it is null.
    /// </summary>
    private static string BuildAssemblyGuideDescription(DesktopAssemblyGuideSlide slide)
    {
        if (slide == null)
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(slide.subtitle))
        {
            return slide.body ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(slide.body))
        {
            return "<b>" + slide.subtitle + "</b>";
        }

        return "<b>" + slide.subtitle + "</b>\n\n" + slide.body;
    }

    private void ApplyAssemblyRecommendationsCopy()
    {
        SetTextAllowEmpty(mainTitleText, assemblyRecommendationsTitle);
        EnsureAssemblyRecommendationsTextRoot();
        if (assemblyRecommendationsTextRoot == null)
        {
            // With no separate recommendations root, the description text is the fallback for the
            // whole recommendations copy.
            SetTextAllowEmpty(mainDescriptionText, assemblyRecommendationsDescription);
            return;
        }

        // Emptying the description hides it, because SetTextAllowEmpty deactivates empty targets.
        // This leaves room for the recommendations block.
        SetTextAllowEmpty(mainDescriptionText, string.Empty);
        ConfigureAssemblyGuideMainTextLayout(true);
        assemblyRecommendationsTextRoot.SetActive(true);
        ConfigureAssemblyRecommendationText(
            assemblyRecommendationsSubtitleText,
            assemblyRecommendationsSubtitle,
            FontStyle.Bold,
            AssemblyGuideButtonTextColor,
            AssemblyGuideRecommendationsWidth,
            1f);
        ConfigureAssemblyRecommendationText(
            assemblyRecommendationsHeadingText,
            assemblyRecommendationsHeading,
            FontStyle.Bold,
            AssemblyGuideRecommendationsBodyColor,
            AssemblyGuideRecommendationsWidth,
            1f);
        RebuildAssemblyRecommendationRows();
        // Canvases are updated and the main text group is rebuilt right away so that the new rows
        // are laid out within the same frame.
        Canvas.ForceUpdateCanvases();
        if (mainTextsGroupRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(mainTextsGroupRect);
        }
    }

    private void SetMainCopyAllowEmpty(string title, string description)
    {
        // Hides the recommendations block left over from an earlier slide so that it does not
        // appear under normal slide text.
        if (assemblyRecommendationsTextRoot != null)
        {
            assemblyRecommendationsTextRoot.SetActive(false);
        }

        SetTextAllowEmpty(mainTitleText, title);
        SetTextAllowEmpty(mainDescriptionText, description);

        if (IsAssemblyGuideState(currentPageState))
        {
            ConfigureAssemblyGuideMainTextLayout(true);
        }
    }

    /// <summary>
    /// Unlike SetTextIfNotEmpty, this writes empty values and hides the target when the text is
    /// empty or null. The ordinal comparison skips setting text that is already the same.
    /// </summary>
    private static void SetTextAllowEmpty(Text target, string value)
    {
        if (target == null)
        {
            return;
        }

        string resolvedValue = value ?? string.Empty;
        if (!string.Equals(target.text, resolvedValue, StringComparison.Ordinal))
        {
            target.text = resolvedValue;
        }

        target.gameObject.SetActive(!string.IsNullOrEmpty(resolvedValue));
    }

    /// <summary>
    /// When several entries share a state, the last one wins. For Personalize with no entry of its
    /// own, a Connecting entry whose title contains "personalize" (case-insensitive) is used.
    /// </summary>
    private DesktopSetupPageCopy FindCopyForState(DesktopSetupState state)
    {
        DesktopSetupPageCopy matchedCopy = null;
        for (int i = 0; i < copyByState.Length; i++)
        {
            if (copyByState[i] != null && copyByState[i].state == state)
            {
                matchedCopy = copyByState[i];
            }
        }

        if (matchedCopy != null) return matchedCopy;

        if (state == DesktopSetupState.Personalize)
        {
            for (int i = 0; i < copyByState.Length; i++)
            {
                if (copyByState[i] != null && copyByState[i].state == DesktopSetupState.Connecting
                    && copyByState[i].mainTitle != null
                    && copyByState[i].mainTitle.IndexOf("personalize", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return copyByState[i];
                }
            }
        }

        if (state == DesktopSetupState.Connecting)
        {
            for (int i = 0; i < copyByState.Length; i++)
            {
                if (copyByState[i] != null && copyByState[i].state == DesktopSetupState.Connecting)
                {
                    bool isPersonalizeCopy = copyByState[i].mainTitle != null
                        && copyByState[i].mainTitle.IndexOf("personalize", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!isPersonalizeCopy)
                    {
                        return copyByState[i];
                    }
                }
            }
        }

        return null;
    }

    private void ApplySerialOnlyFailureCopy()
    {
        if (serialOnlyFailureKind == SerialOnlyFailureKind.NoPortsDetected)
        {
            SetTextIfNotEmpty(mainTitleText, serialOnlyNoPortsTitle);
            SetTextIfNotEmpty(mainDescriptionText, serialOnlyNoPortsDescription);
            return;
        }

        SetTextIfNotEmpty(mainTitleText, serialOnlyConnectFailedTitle);
        SetTextIfNotEmpty(mainDescriptionText, serialOnlyConnectFailedDescription);
    }

    /// <summary>
    /// The serial-only timeout is used only when it is positive. Otherwise the shared
    /// connectTimeoutSeconds applies.
    /// </summary>
    private float GetActiveConnectTimeoutSeconds()
    {
        if (IsSerialOnlyConnectMode() && serialOnlyConnectTimeoutSeconds > 0f)
        {
            return serialOnlyConnectTimeoutSeconds;
        }

        return connectTimeoutSeconds;
    }

    /// <summary>
    /// ConnectionFailed is the default. NoPortsDetected is returned only when a manager exists and
    /// gives a null or empty port list.
    /// </summary>
    private SerialOnlyFailureKind ResolveSerialOnlyFailureKind()
    {
        EnsureConnectionManagerReady();
        if (ConnectionManager.instance == null)
        {
            return SerialOnlyFailureKind.ConnectionFailed;
        }

        string[] availablePorts = ConnectionManager.instance.GetAvailableSerialPorts();
        if (availablePorts == null || availablePorts.Length == 0)
        {
            return SerialOnlyFailureKind.NoPortsDetected;
        }

        return SerialOnlyFailureKind.ConnectionFailed;
    }

    /// <summary>
    /// Empty or null values leave the current text as it is. A non-empty value also reactivates a
    /// target that an earlier empty write had hidden.
    /// </summary>
    private void SetTextIfNotEmpty(Text target, string value)
    {
        if (target == null || string.IsNullOrEmpty(value))
        {
            return;
        }

        if (!target.gameObject.activeSelf)
        {
            target.gameObject.SetActive(true);
        }

        if (!string.Equals(target.text, value, StringComparison.Ordinal))
        {
            target.text = value;
        }
    }

    /// <summary>
    /// Entering Personalize starts a fetch, and every other state stops any fetch in progress.
    /// </summary>
    private void HandleDeviceNameForState(DesktopSetupState previousState, DesktopSetupState newState)
    {
        if (newState != DesktopSetupState.Personalize)
        {
            StopDeviceNameFetch();
            return;
        }

        BeginDeviceNameFetch();
    }

    private void BeginDeviceNameFetch()
    {
        if (deviceNameInput == null)
        {
            return;
        }

        ApplyDeviceNameInputConstraints();
        BeginCriticalMetadataBootstrap("desktop_connected_metadata");

        // A valid name is already known, so the input is filled at once and no timeout is started.
        if (HasValidDeviceName(DeviceStatus.instance != null ? DeviceStatus.instance.deviceName : null))
        {
            StopDeviceNameFetch();
            SyncDeviceNameInputFromDevice(true);
            StartSilentDesktopDeviceWarmLoad(true);
            return;
        }

        StopDeviceNameFetch();
        deviceNameFetching = true;
        deviceNameInputEdited = false;
        // Shows the fetching placeholder without firing onValueChanged. deviceNameInputEdited is
        // reset so that later device names may overwrite the field.
        deviceNameInput.SetTextWithoutNotify(DeviceNameFetchingText);
        SetDeviceNameFetchUi(true);

        // With no live connection or DeviceStatus, the fetch ends as failed right away instead of
        // waiting for a timeout.
        if (!CanResolveDeviceMetadataForPersonalize())
        {
            CompleteDeviceNameFetch(false, true);
            return;
        }

        StartSilentDesktopDeviceWarmLoad(true);
        // StartCoroutine needs an active, enabled behaviour. When this one is inactive, the fetch
        // ends as failed at once.
        if (isActiveAndEnabled && gameObject.activeInHierarchy)
        {
            deviceNameFetchRoutine = StartCoroutine(DeviceNameFetchTimeoutRoutine());
            return;
        }

        CompleteDeviceNameFetch(false, true);
    }

    private bool CanResolveDeviceMetadataForPersonalize()
    {
        if (ConnectionManager.instance == null || !ConnectionManager.instance.isConnected || DeviceStatus.instance == null)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Outside Personalize names are ignored. During a fetch, the first name event ends it, and its
    /// validity decides success. Otherwise the field is synced with overwrite set to false.
    /// </summary>
    private void HandleDeviceNameChanged(string newName)
    {
        if (currentPageState != DesktopSetupState.Personalize)
        {
            return;
        }

        if (deviceNameFetching)
        {
            CompleteDeviceNameFetch(HasValidDeviceName(newName), true);
            return;
        }

        SyncDeviceNameInputFromDevice(false);
    }

    /// <summary>
    /// Only edits made after the fetch has finished count as user edits, so the placeholder written
    /// during a fetch does not.
    /// </summary>
    private void HandleDeviceNameInputChanged(string _)
    {
        if (deviceNameFetching)
        {
            return;
        }

        deviceNameInputEdited = true;
    }

    /// <summary>
    /// Stopping first ensures that only one timeout coroutine runs. It also clears
    /// deviceNameFetching and hides the fetch UI, so a caller that needs them set must set them
    /// again.
    /// </summary>
    private void StartDeviceNameFetchTimeout()
    {
        StopDeviceNameFetch();
        deviceNameFetchRoutine = StartCoroutine(DeviceNameFetchTimeoutRoutine());
    }

    /// <summary>
    /// Safe to call when no fetch is running: it always clears the fetching flag and hides the
    /// fetch UI.
    /// </summary>
    private void StopDeviceNameFetch()
    {
        if (deviceNameFetchRoutine != null)
        {
            StopCoroutine(deviceNameFetchRoutine);
            deviceNameFetchRoutine = null;
        }

        deviceNameFetching = false;
        SetDeviceNameFetchUi(false);
    }
}
