using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using MPUIKit;
using SELDEREX;
using SimpleFileBrowser;
using TMPro;
using Unity.Services.Analytics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Checks run in priority order: expected firmware-restart disconnect, drop during the
    /// readiness gate, a manual connect still in flight, the Home add-device background scan, the
    /// post-connect suppression window, and finally a full reset with back-navigation. Each earlier
    /// branch returns, so a later one never overrides it. Background work and the readiness blocker
    /// are always torn down first, whichever branch is then taken.
    /// </summary>
    private void HandleBleDisconnected()
    {
        // Captured before the flag is cleared a few lines below; without this copy the
        // readiness-failure branch could never fire.
        bool wasWaitingForDeviceReadiness = waitingForBleDeviceReadiness;
        StopBleConnectedSuccessRoutine();
        StopConnectedDeviceNameFetch();
        StopCriticalMetadataWarmLoad();
        AppLoadingBlocker.Hide(MobileHomeReadinessBlockerToken);
        requestedInit = false;
        waitingForBleDeviceReadiness = false;
        bleConnectedSuccessHoldComplete = false;
        openHomeAfterBleDeviceReadiness = false;
        mobileHomeReadinessReleasedForCurrentConnection = false;

        // During an expected firmware restart a disconnect is normal, so no failure page is shown.
        // Scan and connect state is left untouched, and every path in this block returns.
        if (mobileFirmwareRestartExpected)
        {
            // Read before ObserveDisconnect records this disconnect, so the handoff branch below
            // sees the state from before this event.
            bool recoveryWasReadyForHandoff = mobileFirmwareRestartRecovery.IsReadyForHandoff;
            mobileFirmwareRestartDisconnectObserved = true;
            mobileFirmwareRestartConnectionObserved = false;
            mobileFirmwareRestartRecovery.ObserveDisconnect();
            Debug.Log("[MainMobileFlowController] Expected firmware restart disconnect observed.");

            if (currentPage == Page.MobileFirmwareRestarting)
            {
                // A restart connect attempt is still running, so no second scan is started on top
                // of it; the attempt's own result decides what happens next.
                if (mobileFirmwareRestartConnectAttemptActive)
                {
                    Debug.Log("[MainMobileFlowController] BLE disconnect event received while firmware restart service discovery is still in flight; holding the connection attempt before rescanning.");
                    return;
                }

                StartMobileFirmwareRestartScan();
            }
            else if (recoveryWasReadyForHandoff)
            {
                Debug.Log("[MainMobileFlowController] Firmware restart connection dropped before mobile onboarding handed reconnect ownership to the completed app; resuming the restart recovery screen.");
                // Off the restart page, a connection that was ready for handoff and then dropped
                // sends the user back to the restart wait instead of the normal disconnect
                // navigation.
                BeginMobileFirmwareRestartWait();
            }
            return;
        }

        // A drop while waiting for protocol init is reported as a connection failure, not handled
        // as a plain disconnect.
        if (wasWaitingForDeviceReadiness)
        {
            PresentBleConnectionFailure("DisconnectedDuringProtocolInitialization");
            return;
        }

        SELDEREX.ConnectionManager manager = GetManager();
        // Any one of the controller's own connect flags or the manager's in-progress state counts
        // as a connect in flight.
        bool manualConnectInFlight =
            connectingSelected ||
            switchingMobileDeviceBeforeConnect ||
            (manager != null && manager.IsConnectingInProgress());
        // The window is off when the deadline is -1 or has passed. Example: a 3 s guard armed at
        // unscaled time 10 suppresses navigation until 13.
        bool suppressDisconnectDrivenNavigation =
            suppressDisconnectNavigationUntil > 0f &&
            Time.unscaledTime < suppressDisconnectNavigationUntil;

        if (currentPage == Page.Scanning && manualConnectInFlight)
        {
            // During a manual connect attempt, leave the final error to the connect path.
            RefreshUi();
            return;
        }

        // Disconnect raised during the Home→AddDevice background scan: restart the
        // scan through the post-disconnect queue instead of leaving the page.
        if (currentPage == Page.Scanning
            && homeAddDeviceScanStartedConnected)
        {
            // If the manager is still connected, control falls through to the later checks.
            // Otherwise scan state is cleared here without stopping the restart routine, and the
            // rescan is queued so the user stays on the Scanning page.
            SELDEREX.ConnectionManager managerForRouting = manager;
            bool managerStillConnected = managerForRouting != null && managerForRouting.isConnected;
            if (!managerStillConnected)
            {
                suppressDisconnectNavigationUntil = -1f;
                connectedDeviceScanKey = null;
                homeAddDeviceScanStartedConnected = false;
                scanning = false;
                connectingSelected = false;
                connectUiTimeoutUntil = -1f;
                RefreshUi();
                QueueScanRestartAfterDisconnect();
                return;
            }
        }

        // Inside the guard window only the UI is refreshed; page, scan state and the suppression
        // deadline are all kept.
        if (suppressDisconnectDrivenNavigation)
        {
            RefreshUi();
            return;
        }

        // Full reset. Scanning returns to its resolved back target, Pairing and DeviceSelect
        // return to PairingStart, and any other page stays where it is.
        suppressDisconnectNavigationUntil = -1f;
        StopScanRestartAfterDisconnectRoutine();
        homeAddDeviceScanStartedConnected = false;
        connectedDeviceScanKey = null;
        scanning = false;
        connectingSelected = false;
        connectUiTimeoutUntil = -1f;
        RefreshUi();

        if (currentPage == Page.Scanning)
        {
            SetPage(ResolveValidScanningBackTarget(scanningBackTarget), true);
        }
        else if (currentPage == Page.Pairing || currentPage == Page.DeviceSelect)
        {
            SetPage(Page.PairingStart, true);
        }
    }

    /// <summary>
    /// Builds the key that lets scan results hide the already connected device. The manager's
    /// active id and name are preferred, then the selected discovered entry. If neither is
    /// available, the previous key is left as it was rather than cleared.
    /// </summary>
    private void RememberConnectedDeviceForScanningFilter()
    {
        SELDEREX.ConnectionManager manager = GetManager();
        if (manager != null && manager.isConnected)
        {
            string activeDeviceId = manager.GetActiveDeviceId();
            if (!string.IsNullOrWhiteSpace(activeDeviceId))
            {
                connectedDeviceScanKey = BuildDeviceKey(manager.GetDeviceName(), activeDeviceId);
                return;
            }
        }

        if (selectedDeviceIndex >= 0 && selectedDeviceIndex < discoveredDevices.Count)
        {
            connectedDeviceScanKey = BuildDeviceKey(discoveredDevices[selectedDeviceIndex]);
        }
    }

    /// <summary>
    /// Matches on device id (trimmed, case-insensitive) or on the exact scan key. Example: active
    /// id " AA:BB " and scanned "aa:bb" match. Returns false whenever the manager is not connected,
    /// so a stale key cannot hide devices after a disconnect.
    /// </summary>
    private bool ShouldSuppressConnectedDeviceScanResult(SELDEREX.CrossPlatformDevice device, string key)
    {
        SELDEREX.ConnectionManager manager = GetManager();
        if (manager == null || !manager.isConnected)
        {
            return false;
        }

        string activeDeviceId = manager.GetActiveDeviceId();
        string scannedDeviceId = device != null && !string.IsNullOrWhiteSpace(device.deviceId)
            ? device.deviceId.Trim()
            : string.Empty;
        bool sameDeviceId =
            !string.IsNullOrEmpty(activeDeviceId) &&
            !string.IsNullOrEmpty(scannedDeviceId) &&
            string.Equals(scannedDeviceId, activeDeviceId.Trim(), StringComparison.OrdinalIgnoreCase);
        bool sameScanKey =
            !string.IsNullOrEmpty(connectedDeviceScanKey) &&
            !string.IsNullOrEmpty(key) &&
            string.Equals(key, connectedDeviceScanKey, StringComparison.Ordinal);

        return sameDeviceId || sameScanKey;
    }

    /// <summary>
    /// Requests init at most once until requestedInit is cleared, which happens on init completion,
    /// on a new-connection reset or on disconnect. When the device is not connected, no flag is
    /// set, so a later call can still request init.
    /// </summary>
    private void RequestDeviceInit(bool showLoadingBlocker)
    {
        if (requestedInit)
        {
            return;
        }

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        DeviceStatus status = DeviceStatus.instance;
        if (manager == null || !manager.isConnected || status == null)
        {
            return;
        }

        requestedInit = true;
        status.InitForOnboarding(showLoadingBlocker);
    }

    /// <summary>
    /// The session-binding check keeps init data loaded during an earlier connection from counting
    /// as ready for this one.
    /// </summary>
    private static bool IsConnectedDeviceReady()
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        DeviceStatus status = DeviceStatus.instance;
        return
            manager != null &&
            manager.isConnected &&
            status != null &&
            status.IsBoundToCurrentConnectionSession &&
            status.initDataLoaded;
    }

    /// <summary>
    /// Arms the post-connect gate. The UI moves on only once both the optional success hold and
    /// device init have finished, whichever ends last.
    /// </summary>
    private void BeginConnectedDeviceReadinessGate(bool showSuccessHold)
    {
        SELDEREX.ConnectionManager manager = GetManager();
        if (manager == null || !manager.isConnected || DeviceStatus.instance == null)
        {
            PresentBleConnectionFailure("ProtocolInitializationUnavailable");
            return;
        }

        // Must run before RequestDeviceInit, because it clears requestedInit and binds
        // DeviceStatus to the new session.
        ResetDeviceStatusForNewBleConnection();
        waitingForBleDeviceReadiness = true;
        // Counts as already complete when no hold is wanted or the hold is zero or negative.
        // Otherwise the coroutine started below runs the hold.
        bleConnectedSuccessHoldComplete = !showSuccessHold || bleConnectedSuccessHoldSeconds <= 0f;
        // connectingSelected stays true during the gate, which hides the scanning back button and
        // keeps the fast refresh rate. Setting the timeout to -1 turns the connect failsafe off
        // while the gate waits.
        connectingSelected = true;
        connectUiTimeoutUntil = -1f;

        if (!bleConnectedSuccessHoldComplete)
        {
            StopBleConnectedSuccessRoutine();
            bleConnectedSuccessRoutine = StartCoroutine(CompleteBleConnectedSuccessAfterHold());
        }

        RequestDeviceInit(false);
        // Tried right away in case the device is already ready and no hold applies; otherwise
        // HandleDeviceInitComplete calls it again later.
        TryAdvanceAfterConnectedDeviceReady();
    }

    /// <summary>
    /// Releases the gate only when all three conditions hold. It then arms the disconnect guard;
    /// example: a 2 s guard at unscaled time 50 suppresses disconnect navigation until 52.
    /// </summary>
    private void TryAdvanceAfterConnectedDeviceReady()
    {
        if (!waitingForBleDeviceReadiness || !bleConnectedSuccessHoldComplete || !IsConnectedDeviceReady())
        {
            return;
        }

        waitingForBleDeviceReadiness = false;
        connectingSelected = false;
        connectUiTimeoutUntil = -1f;
        suppressDisconnectNavigationUntil = postConnectDisconnectGuardSeconds > 0f
            ? Time.unscaledTime + postConnectDisconnectGuardSeconds
            : -1f;
        RefreshScanningBackButtonState();
        RefreshRows(false);

        // A pending open-Home request is consumed here and takes precedence over the normal
        // post-connect page.
        if (openHomeAfterBleDeviceReadiness)
        {
            openHomeAfterBleDeviceReadiness = false;
            SetPage(Page.Home, true);
            return;
        }

        ShowPostBleConnectPage();
    }

    /// <summary>
    /// A weaker check than IsConnectedDeviceReady: it needs neither the session binding nor loaded
    /// init data.
    /// </summary>
    private bool CanResolveConnectedDeviceMetadata()
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        DeviceStatus status = DeviceStatus.instance;
        return
            manager != null &&
            manager.isConnected &&
            status != null;
    }

    /// <summary>
    /// The flags are cleared even when DeviceStatus is missing, so the next connection starts with
    /// init unrequested and the Home blocker armed.
    /// </summary>
    private void ResetDeviceStatusForNewBleConnection()
    {
        requestedInit = false;
        mobileHomeReadinessReleasedForCurrentConnection = false;
        if (DeviceStatus.instance == null)
        {
            return;
        }

        DeviceStatus.instance.BeginConnectionSession(SELDEREX.ConnectionManager.instance);
    }

    private void ShowPostBleConnectPage()
    {
        // Connected is chosen only when enabled and its page is assigned, then
        // NotificationPermission if its page is assigned, otherwise Home.
        Page targetPage = showConnectedPersonalizePage && connectedPage != null
            ? Page.Connected
            : notificationPermissionPage != null
                ? Page.NotificationPermission
                : Page.Home;
        SetPage(targetPage, true);

        // The Connected page is excluded from starting the warm load here.
        if (targetPage != Page.Connected)
        {
            StartSilentHomeDeviceWarmLoad();
        }
    }

    /// <summary>
    /// Only acts while connected with init data still missing and onboarding not suppressing global
    /// loading; it then defers to the blocker logic, which also starts the warm load.
    /// </summary>
    private void EnsureDeviceStateAvailable()
    {
        SELDEREX.ConnectionManager manager = GetManager();
        if (manager == null || !manager.isConnected || DeviceStatus.instance == null)
        {
            return;
        }

        if (DeviceStatus.instance.initDataLoaded || ShouldSuppressGlobalAppLoadingForMobileOnboarding())
        {
            return;
        }

        RefreshHomeReadinessBlocker();
    }

    /// <summary>
    /// Skips when init is already loaded or requested, closing any open bootstrap scope. An invalid
    /// firmware version, or a missing name when one is required, routes through the metadata
    /// resolver; otherwise init is requested directly.
    /// </summary>
    private void StartSilentHomeDeviceWarmLoad(bool requireDeviceName = false)
    {
        if (SELDEREX.ConnectionManager.instance == null
            || !SELDEREX.ConnectionManager.instance.isConnected
            || DeviceStatus.instance == null
            || DeviceStatus.instance.initDataLoaded
            || requestedInit)
        {
            EndCriticalMetadataBootstrap();
            return;
        }

        bool hasValidFirmware = IsValidFirmwareVersion(DeviceStatus.instance.firmwareVersion);
        bool needsName = requireDeviceName && !HasValidDeviceName(DeviceStatus.instance.deviceName);
        if (!hasValidFirmware || needsName)
        {
            // The null check ensures only one resolver coroutine runs; repeat calls while it runs
            // simply return.
            if (criticalMetadataWarmLoadRoutine == null)
            {
                BeginCriticalMetadataBootstrap("mobile_onboarding_warm_load");
                criticalMetadataWarmLoadRoutine = StartCoroutine(
                    ResolveCriticalMetadataThenStartSilentHomeWarmLoad(requireDeviceName));
            }
            return;
        }

        BeginSilentHomeDeviceWarmLoad();
    }

    private IEnumerator ResolveCriticalMetadataThenStartSilentHomeWarmLoad(bool requireDeviceName)
    {
        QuariraDeviceMetadataResult metadataResult = null;
        // When a name is required, the longer of the two timeouts is used. Example: 5 s firmware
        // and 8 s name gives 8 s.
        float timeout = requireDeviceName
            ? Mathf.Max(mobileFirmwareVersionTimeoutSeconds, connectedDeviceNameFetchTimeoutSeconds)
            : mobileFirmwareVersionTimeoutSeconds;
        yield return StartCoroutine(QuariraDeviceMetadataResolver.ResolveCriticalMetadata(
            "mobile_onboarding_warm_load",
            timeout,
            true,
            requireDeviceName,
            false,
            true,
            resolved => metadataResult = resolved,
            requireDeviceName));
        // Cleared before the result is inspected so a later warm-load call can start a fresh
        // resolver.
        criticalMetadataWarmLoadRoutine = null;

        if (metadataResult == null)
        {
            Debug.LogWarning("[MainMobileFlowController] Critical metadata resolver finished without a result; skipping silent mobile warm-load.");
            EndCriticalMetadataBootstrap();
            yield break;
        }

        // On a hard failure the Home blocker is released so Home is not left behind a spinner, and
        // init is not requested.
        if (metadataResult.Status == QuariraDeviceMetadataStatus.Disconnected ||
            metadataResult.Status == QuariraDeviceMetadataStatus.Unavailable)
        {
            Debug.LogWarning($"[MainMobileFlowController] Skipping silent mobile warm-load because critical metadata failed. reason={metadataResult.Reason}");
            ReleaseMobileHomeReadinessBlocker("critical_metadata_failed");
            EndCriticalMetadataBootstrap();
            yield break;
        }

        // A timeout is only logged; the warm load still proceeds with whatever metadata is
        // present.
        if (metadataResult.Status == QuariraDeviceMetadataStatus.Timeout)
        {
            Debug.LogWarning($"[MainMobileFlowController] Critical metadata timed out before silent mobile warm-load. reason={metadataResult.Reason}");
        }

        BeginSilentHomeDeviceWarmLoad();
    }

    /// <summary>
    /// Repeats the guard from StartSilentHomeDeviceWarmLoad because state can change while the
    /// resolver coroutine waits. The bootstrap scope is closed on both paths.
    /// </summary>
    private void BeginSilentHomeDeviceWarmLoad()
    {
        if (SELDEREX.ConnectionManager.instance == null
            || !SELDEREX.ConnectionManager.instance.isConnected
            || DeviceStatus.instance == null
            || DeviceStatus.instance.initDataLoaded
            || requestedInit)
        {
            EndCriticalMetadataBootstrap();
            return;
        }

        RequestDeviceInit(false);
        EndCriticalMetadataBootstrap();
    }

    /// <summary>
    /// Closes the bootstrap scope even when no coroutine is running, so a scope opened elsewhere
    /// does not stay open.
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
    /// At most one scope is open at a time; a second Begin is ignored until End runs.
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
    /// Disposes the scope once and clears the field, so repeated calls do nothing.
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
    /// The blocker is shown only on Home or ScentLab while connected with readiness not yet
    /// released, and it also starts the warm load; in every other case it is hidden. Show and Hide
    /// share one token, so they act on the same blocker.
    /// </summary>
    private void RefreshHomeReadinessBlocker()
    {
        if ((currentPage != Page.Home && currentPage != Page.ScentLab)
            || SELDEREX.ConnectionManager.instance == null
            || !SELDEREX.ConnectionManager.instance.isConnected
            || DeviceStatus.instance == null
            || !ShouldBlockMobileHomeForDeviceReadiness())
        {
            AppLoadingBlocker.Hide(MobileHomeReadinessBlockerToken);
            return;
        }

        StartSilentHomeDeviceWarmLoad();
        AppLoadingBlocker.Show(MobileHomeReadinessBlockerToken, "Loading cassette data…", MobileHomeReadinessTimeoutSeconds);
    }

    /// <summary>
    /// Has a side effect: once init is loaded or DeviceStatus is missing, the release flag is
    /// latched true. It stays true until a new connection reset or a disconnect clears it.
    /// </summary>
    private bool ShouldBlockMobileHomeForDeviceReadiness()
    {
        if (DeviceStatus.instance == null || DeviceStatus.instance.initDataLoaded)
        {
            mobileHomeReadinessReleasedForCurrentConnection = true;
            return false;
        }

        return !mobileHomeReadinessReleasedForCurrentConnection;
    }

    /// <summary>
    /// Latching the flag keeps RefreshHomeReadinessBlocker from showing the blocker again for this
    /// connection, even though init data is still missing after a failure.
    /// </summary>
    private void ReleaseMobileHomeReadinessBlocker(string reason)
    {
        mobileHomeReadinessReleasedForCurrentConnection = true;
        AppLoadingBlocker.Hide(MobileHomeReadinessBlockerToken);
        Debug.Log($"[MainMobileFlowController] Released mobile home readiness blocker. reason={reason}");
    }

    /// <summary>
    /// While a name fetch is pending, the change completes that fetch instead of overwriting the
    /// name input.
    /// </summary>
    private void HandleDeviceNameChanged(string _)
    {
        RefreshConnectedLabels();
        RefreshRows(false);

        if (connectedDeviceNameFetching)
        {
            CompleteConnectedDeviceNameFetch(true, true);
            return;
        }

        SyncConnectedDeviceNameInputFromDevice();
    }

    /// <summary>
    /// requestedInit is cleared first so a retry can request init again.
    /// </summary>
    private void HandleDeviceInitComplete(bool success)
    {
        requestedInit = false;

        // A failed init and an init that finished on a stale or dropped session are treated the
        // same.
        if (!success || !IsConnectedDeviceReady())
        {
            ReleaseMobileHomeReadinessBlocker("device_init_failed");
            // An expected firmware restart makes the failure routine, so no error page is shown
            // and no disconnect is forced.
            if (mobileFirmwareRestartExpected)
            {
                return;
            }

            // Computed before the gate flag is cleared below, because it depends on that flag.
            bool presentFailure =
                waitingForBleDeviceReadiness ||
                currentPage == Page.Home ||
                currentPage == Page.ScentLab ||
                currentPage == Page.DeviceSelect ||
                currentPage == Page.Connected;
            waitingForBleDeviceReadiness = false;
            bleConnectedSuccessHoldComplete = false;
            StopBleConnectedSuccessRoutine();

            SELDEREX.ConnectionManager manager = GetManager();
            if (presentFailure)
            {
                PresentBleConnectionFailure("ProtocolInitializationFailed");
            }

            // The reason is queued before Disconnect so the manager can attach it to the
            // disconnect it raises.
            if (manager != null && (manager.isConnected || manager.IsConnectingInProgress()))
            {
                manager.QueueDisconnectReason("ProtocolInitializationFailed");
                manager.Disconnect();
            }
            return;
        }

        ReleaseMobileHomeReadinessBlocker("device_init_complete");
        SyncConnectedDeviceNameInputFromDevice();
        TryAdvanceAfterConnectedDeviceReady();
        RefreshUi();
        // Page-specific follow-up after a successful init: Home re-lays out its scroll content,
        // and DeviceSettings re-runs the firmware check.
        if (currentPage == Page.Home)
        {
            RefreshHomeScrollLayout();
        }
        else if (currentPage == Page.DeviceSettings)
        {
            HandleMobilePreferencesFirmwareCheckPressed();
        }
    }

    private void HandleBatteryLevelChanged(float _)
    {
        RefreshBatteryAndConnection();
    }

    /// <summary>
    /// Each full refresh also schedules the next periodic one, using the interval for the current
    /// page.
    /// </summary>
    private void RefreshUi()
    {
        RefreshConnectedLabels();
        RefreshBatteryAndConnection();
        RefreshScanningBackButtonState();
        RefreshRows();
        EnsureHomeScrollRuntimeLayout();
        mobilePreferencesView?.Refresh();
        RefreshMobileNotificationUnreadIndicators();
        nextRefreshTime = Time.unscaledTime + ResolveUiRefreshInterval();
    }

    private void RefreshScanningBackButtonState()
    {
        if (scanningBackBtn == null)
        {
            return;
        }

        // The button is both disabled and hidden outside Scanning and while a connect is running.
        // SetActive is called only on change.
        bool interactable = currentPage == Page.Scanning && !connectingSelected;
        scanningBackBtn.interactable = interactable;

        GameObject backButtonGo = scanningBackBtn.gameObject;
        if (backButtonGo.activeSelf != interactable)
        {
            backButtonGo.SetActive(interactable);
        }
    }

    private float ResolveUiRefreshInterval()
    {
        // The floors keep inspector values from driving a refresh every frame. Example: an active
        // setting of 0.02 becomes 0.05.
        float activeInterval = Mathf.Max(0.05f, activeUiRefreshIntervalSeconds);
        float idleInterval = Mathf.Max(0.1f, idleUiRefreshIntervalSeconds);
        bool pageBenefitsFromFasterRefresh =
            scanning ||
            connectingSelected ||
            currentPage == Page.Welcome ||
            currentPage == Page.AssemblyGuide ||
            currentPage == Page.PermissionsCheck ||
            currentPage == Page.PermissionsPrompt ||
            currentPage == Page.PermissionsCheckError ||
            currentPage == Page.BluetoothOff ||
            currentPage == Page.LocationOff ||
            currentPage == Page.PairingFailed ||
            currentPage == Page.Scanning ||
            currentPage == Page.Pairing ||
            currentPage == Page.DeviceSelect ||
            currentPage == Page.Connected ||
            currentPage == Page.NotificationPermission ||
            currentPage == Page.NotificationsPrompt ||
            currentPage == Page.PhoneChecksUpdates ||
            currentPage == Page.MobileUpdateAvailable ||
            currentPage == Page.MobileUpdateDownloading ||
            currentPage == Page.MobileUpdateUpdating ||
            currentPage == Page.MobileUpdateComplete ||
            currentPage == Page.MobileFirmwareRestarting ||
            currentPage == Page.MobileNoInternet ||
            currentPage == Page.MobileUpdateFailed ||
            currentPage == Page.AlmostThere ||
            currentPage == Page.AllDone;
        return pageBenefitsFromFasterRefresh ? activeInterval : idleInterval;
    }

    /// <summary>
    /// Applies only on Scanning when it was entered from PairingStart or Pairing. Connect and scan
    /// state is cleared before jumping to the error page.
    /// </summary>
    private void ProcessScanningErrorStateIfNeeded()
    {
        if (currentPage != Page.Scanning ||
            (scanningBackTarget != Page.PairingStart && scanningBackTarget != Page.Pairing))
        {
            return;
        }

        if (!TryResolvePairingReadinessErrorPage(true, out Page errorPage))
        {
            return;
        }

        StopMobileDeviceSwitchRoutine();
        StopScanRestartAfterDisconnectRoutine();
        connectingSelected = false;
        selectedDeviceIndex = -1;
        connectUiTimeoutUntil = -1f;
        homeAddDeviceScanStartedConnected = false;
        connectedDeviceScanKey = null;
        SetPage(errorPage, true);
    }

    /// <summary>
    /// Priority order is nearby permissions, then Bluetooth, then Location. The permissions error
    /// page is used only when requested and assigned; otherwise the prompt is shown. On false,
    /// errorPage is just the current page.
    /// </summary>
    private bool TryResolvePairingReadinessErrorPage(bool missingPermissionsAreError, out Page errorPage)
    {
        if (ShouldShowNearbyPermissionsOffBranch())
        {
            errorPage = missingPermissionsAreError && permissionsCheckErrorPage != null
                ? Page.PermissionsCheckError
                : Page.PermissionsPrompt;
            return true;
        }

        if (ShouldShowBluetoothOffBranch())
        {
            errorPage = Page.BluetoothOff;
            return true;
        }

        if (ShouldShowLocationOffBranch())
        {
            errorPage = Page.LocationOff;
            return true;
        }

        errorPage = currentPage;
        return false;
    }

    /// <summary>
    /// Fires only when a connect is selected and its deadline is positive and past. It does nothing
    /// while the manager is connected (unless a device switch is running) or still connecting.
    /// </summary>
    private void ProcessConnectTimeoutIfNeeded()
    {
        if (!connectingSelected || connectUiTimeoutUntil <= 0f || Time.unscaledTime < connectUiTimeoutUntil)
        {
            return;
        }

        SELDEREX.ConnectionManager manager = GetManager();
        if (manager != null)
        {
            if (manager.isConnected && !switchingMobileDeviceBeforeConnect)
            {
                return;
            }
            if (manager.IsConnectingInProgress())
            {
                return;
            }
        }

        StopMobileDeviceSwitchRoutine();
        connectingSelected = false;
        connectUiTimeoutUntil = -1f;

        // Only the Scanning page shows the failure screen; other pages just redraw their rows.
        if (currentPage == Page.Scanning)
        {
            PresentBleConnectionFailure("ForegroundConnectFailsafeTimeout");
        }
        else
        {
            RefreshRows();
        }
    }

    /// <summary>
    /// Labels are discovered lazily the first time the list is empty. Text is written only on
    /// change, while alignment is forced to Left every time.
    /// </summary>
    private void RefreshConnectedLabels()
    {
        if (connectedLabels.Count == 0)
        {
            ResolveConnectedLabels();
        }

        string label = BuildConnectedLabel();
        for (int i = 0; i < connectedLabels.Count; i++)
        {
            TMP_Text text = connectedLabels[i];
            if (text != null && !string.Equals(text.text, label, StringComparison.Ordinal))
            {
                text.text = label;
            }

            if (text != null)
            {
                text.alignment = TextAlignmentOptions.Left;
            }
        }
    }

    /// <summary>
    /// Searches inactive children too, matching the three exact object names with an ordinal
    /// comparison.
    /// </summary>
    private void ResolveConnectedLabels()
    {
        connectedLabels.Clear();
        if (homeRoot == null)
        {
            return;
        }

        TMP_Text[] texts = homeRoot.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text text = texts[i];
            if (text == null)
            {
                continue;
            }

            string textName = text.gameObject.name;
            if (string.Equals(textName, ConnectedDeviceLabelNameDevi, StringComparison.Ordinal)
                || string.Equals(textName, ConnectedDeviceLabelNameOmar, StringComparison.Ordinal)
                || string.Equals(textName, ConnectedDeviceLabelNameCurr, StringComparison.Ordinal))
            {
                connectedLabels.Add(text);
                text.alignment = TextAlignmentOptions.Left;
            }
        }
    }

    /// <summary>
    /// Fallback order: the device's own name (the "ERROR" value is rejected case-insensitively),
    /// then the selected scan result, then the manager's name, then a fixed fallback string.
    /// </summary>
    private string BuildConnectedLabel()
    {
        if (DeviceStatus.instance != null)
        {
            string deviceName = DeviceStatus.instance.deviceName;
            if (!string.IsNullOrWhiteSpace(deviceName) && !string.Equals(deviceName, "ERROR", StringComparison.OrdinalIgnoreCase))
            {
                return deviceName.Trim();
            }
        }

        if (selectedDeviceIndex >= 0 && selectedDeviceIndex < discoveredDevices.Count)
        {
            string discoveredName = DeviceDisplayName(discoveredDevices[selectedDeviceIndex]);
            if (!string.IsNullOrWhiteSpace(discoveredName))
            {
                return discoveredName.Trim();
            }
        }

        SELDEREX.ConnectionManager manager = GetManager();
        if (manager != null)
        {
            string managerName = manager.GetDeviceName();
            if (!string.IsNullOrWhiteSpace(managerName))
            {
                return managerName.Trim();
            }
        }

        return EmptyDeviceNameFallback;
    }

    private void RefreshBatteryAndConnection()
    {
        // Connection state here comes from managerHook, not from GetManager.
        bool connected = managerHook != null && managerHook.isConnected;

        if (batteryLabel != null)
        {
            string batteryText;
            if (connected && DeviceStatus.instance != null && DeviceStatus.instance.initDataLoaded && DeviceStatus.instance.batteryLevelKnown)
            {
                // Example: a level of 0.456 becomes 46%. Out-of-range values are clamped to 0–100.
                // "--%" is shown unless the device is connected, init is loaded and the level is
                // known.
                int batteryPercent = Mathf.Clamp(Mathf.RoundToInt(DeviceStatus.instance.batteryLevel * 100f), 0, 100);
                batteryText = batteryPercent + "%";
            }
            else
            {
                batteryText = "--%";
            }

            if (!string.Equals(batteryLabel.text, batteryText, StringComparison.Ordinal))
            {
                batteryLabel.text = batteryText;
            }
        }

        if (connectionIcon != null)
        {
            Color nextColor = connected ? connectedIconColor : disconnectedIconColor;
            if (connectionIcon.color != nextColor)
            {
                connectionIcon.color = nextColor;
            }
        }
    }

    /// <summary>
    /// Each page gets its list container, its first row as a template, and the number of rows it
    /// started with.
    /// </summary>
    private void ResolveRowContainersAndTemplates()
    {
        ResolveRowContainerAndTemplate(scanningPage, out scanningRowsContainer, out scanningRowTemplate, out scanningBaseRowCount);
        ResolveRowContainerAndTemplate(pairingPage, out pairingRowsContainer, out pairingRowTemplate, out pairingBaseRowCount);
        ResolveRowContainerAndTemplate(selectPage, out selectRowsContainer, out selectRowTemplate, out selectBaseRowCount);
    }

    /// <summary>
    /// Loads from Resources only for fields not set in the inspector. A prefab without the row
    /// component leaves the field null, and EnsureRowCapacity then falls back to the template.
    /// </summary>
    private void ResolveDetectedDeviceRowPrefabs()
    {
        if (scanningRowPrefab == null)
        {
            GameObject prefab = Resources.Load<GameObject>(ScanningRowPrefabResourcePath);
            if (prefab != null)
            {
                scanningRowPrefab = prefab.GetComponent<MobileDetectedDeviceRowView>();
            }
        }

        if (pairingRowPrefab == null)
        {
            GameObject prefab = Resources.Load<GameObject>(PairingRowPrefabResourcePath);
            if (prefab != null)
            {
                pairingRowPrefab = prefab.GetComponent<MobileDetectedDeviceRowView>();
            }
        }

        if (selectRowPrefab == null)
        {
            GameObject prefab = Resources.Load<GameObject>(SelectRowPrefabResourcePath);
            if (prefab != null)
            {
                selectRowPrefab = prefab.GetComponent<MobileDetectedDeviceRowView>();
            }
        }
    }

    /// <summary>
    /// If the container is missing, every output stays null or zero.
    /// </summary>
    private static void ResolveRowContainerAndTemplate(Transform pageRoot, out Transform rowsContainer, out Transform rowTemplate, out int baseCount)
    {
        rowsContainer = FindDeepExact(pageRoot, "Container Detected Devices List");
        rowTemplate = null;
        baseCount = 0;
        if (rowsContainer == null)
        {
            return;
        }

        List<Transform> children = new List<Transform>();
        GetDirectChildrenByExactName(rowsContainer, "Container Mobile Detected Device", children);
        baseCount = children.Count;
        if (children.Count > 0)
        {
            rowTemplate = children[0];
        }
    }

    /// <summary>
    /// Scanning rows follow the discovered device count; pairing and select rows follow the
    /// selected-device count. Rows are resized before ResolveRows rebinds the row lists.
    /// </summary>
    private void SyncDynamicRows()
    {
        int scanningRows = discoveredDevices.Count;
        int selectedRows = SelectedDeviceRowCount();

        EnsureRowCapacity(scanningRowsContainer, scanningRowTemplate, scanningRowPrefab, scanningRows, false);
        EnsureRowCapacity(pairingRowsContainer, pairingRowTemplate, pairingRowPrefab, selectedRows, false);
        EnsureRowCapacity(selectRowsContainer, selectRowTemplate, selectRowPrefab, selectedRows, false);

        ResolveRows(scanningRowsContainer, this.scanningRows, true, true, false, false);
        ResolveRows(pairingRowsContainer, pairingRows, false, true, false, false);
        ResolveRows(selectRowsContainer, selectRows, false, false, true, false);
    }

    /// <summary>
    /// rowTemplate is a local copy, so the fallback to the first child does not change the caller's
    /// field.
    /// </summary>
    private void EnsureRowCapacity(Transform rowsContainer, Transform rowTemplate, MobileDetectedDeviceRowView rowPrefab, int targetCount, bool keepTemplate)
    {
        if (rowsContainer == null)
        {
            return;
        }

        List<Transform> children = new List<Transform>();
        GetDirectChildrenByExactName(rowsContainer, "Container Mobile Detected Device", children);
        if (rowTemplate == null && children.Count > 0)
        {
            rowTemplate = children[0];
        }

        // A negative target is clamped to 0, which removes every row unless keepTemplate protects
        // the template.
        targetCount = Mathf.Max(0, targetCount);

        while (children.Count < targetCount)
        {
            if (rowPrefab == null && rowTemplate == null)
            {
                Debug.LogWarning("[MainMobileFlowController] Cannot grow '" + rowsContainer.name + "' because no row prefab/template is available.");
                break;
            }

            Transform clone = null;
            // The prefab is preferred over the template. A failed instantiate stops growth rather
            // than looping forever.
            if (rowPrefab != null)
            {
                MobileDetectedDeviceRowView cloneView = Instantiate(rowPrefab, rowsContainer);
                clone = cloneView != null ? cloneView.transform : null;
            }
            else if (rowTemplate != null)
            {
                clone = Instantiate(rowTemplate, rowsContainer);
            }
            if (clone == null)
            {
                break;
            }

            // Renamed to the exact lookup name so later GetDirectChildrenByExactName calls count
            // the clone. It is activated because the source may be inactive.
            clone.name = "Container Mobile Detected Device";
            clone.gameObject.SetActive(true);
            children.Add(clone);
        }

        // Trims from the end. Example: 5 rows with a target of 2 destroys indices 4, 3 and 2.
        // Unity's Destroy takes effect at the end of the frame, so the objects remain in the
        // hierarchy until then.
        for (int i = children.Count - 1; i >= targetCount; i--)
        {
            if (keepTemplate && children[i] == rowTemplate)
            {
                continue;
            }

            Destroy(children[i].gameObject);
            children.RemoveAt(i);
        }
    }
}
