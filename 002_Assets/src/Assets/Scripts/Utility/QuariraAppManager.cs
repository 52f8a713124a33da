/*
 * Works out whether a cartridge is present in the connected device and drives cartridge UI
 * refreshes from that answer. Presence comes from three places: error-status bytes (from the
 * ConnectionManager event, or polled in Update by version number), the device ready-state signal
 * as a fallback, and identities passed to ObserveCartridgeIdentity, which filter out the firmware
 * placeholder identity. All of them go through TriggerCartridgeRefresh. That method either parks
 * the request while bootstrap or onboarding runs, to be flushed later, or clears stale data, shows
 * a loading blocker, asks for the cartridge serial and name, and raises CartridgeRefreshEvent.
 * Update polls each frame until trusted data arrives, the cartridge is known missing or the link
 * drops, then hides the blocker.
 */
using System.Collections;
using System.Collections.Generic;
using SELDEREX;
using SELDEREX.API;
using UnityEngine;
using UnityEngine.Events;

public class QuariraAppManager : MonoBehaviour
{
    /// <summary>
    /// Key for this manager's AppLoadingBlocker entry, so its Show and Hide calls pair with each
    /// other and not with other blockers.
    /// </summary>
    private const string CartridgeLoadingBlockerToken = "quarira_app_cartridge_load";
    /// <summary>
    /// Passed to AppLoadingBlocker.Show as the timeout argument while a cartridge load is running.
    /// </summary>
    private const float CartridgeLoadingTimeoutSeconds = 45f;
    /// <summary>
    /// Gap after the critical-metadata phase ends before a parked refresh may run; if the phase
    /// ends at unscaled time 10.0, the refresh runs on the first flush attempt at or after 10.75.
    /// </summary>
    private const float DeferredCartridgeRefreshPostMetadataDelaySeconds = 0.75f;

    /// <summary>
    /// Set in Awake; a second instance destroys its own GameObject, so static helpers below read
    /// this one object.
    /// </summary>
    public static QuariraAppManager Instance { get; private set; }
    [Header("Cartridge Refresh")]
    public UnityEvent CartridgeRefreshEvent = new UnityEvent();
    /// <summary>
    /// False until some source reports presence for the current connection; until then
    /// HasCartridgeInserted stays at its default and means nothing.
    /// </summary>
    public bool HasKnownCartridgePresence { get; private set; }
    /// <summary>
    /// Defaults to true, so "known missing" checks need HasKnownCartridgePresence as well.
    /// </summary>
    public bool HasCartridgeInserted { get; private set; } = true;

    /// <summary>
    /// Previous and current error-status payloads; comparing them finds transitions of
    /// NO_CARTRIDGE_ERROR_CODE.
    /// </summary>
    private byte[] lastErrorData;
    private byte[] errorData;
    /// <summary>
    /// Set when CartridgeRefreshEvent is raised and cleared by ConsumePendingCartridgeRefresh or by
    /// a suppressed refresh.
    /// </summary>
    private bool pendingCartridgeRefresh;
    private ConnectionManager boundConnectionManager;
    /// <summary>
    /// Edge detection for the ready signal: whether a value has been seen yet, and the last value.
    /// </summary>
    private bool hasObservedDeviceReadyState;
    private bool lastObservedDeviceReadyState = true;
    /// <summary>
    /// Latch: the ready-state fallback may refresh only while this is true. A refresh from
    /// insertion closes it, and a report of a missing cartridge opens it again.
    /// </summary>
    private bool allowReadyStateCartridgeRefresh = true;
    private bool hasObservedConnectionState;
    private bool lastObservedConnectionState;
    /// <summary>
    /// Starts at -1 so the first positive ErrorStatusVersion counts as new.
    /// </summary>
    private int observedErrorStatusVersion = -1;
    private bool hasObservedCartridgeStatus;
    private bool cartridgeLoadingInProgress;
    /// <summary>
    /// Parameters of a refresh parked during bootstrap, replayed by
    /// TryFlushDeferredCartridgeRefresh; a later parked call overwrites earlier ones.
    /// </summary>
    private bool deferredCartridgeRefreshPending;
    private bool criticalMetadataGateCompletedForCurrentConnection;
    /// <summary>
    /// Earliest unscaled time for the flush; -1 means no time gate.
    /// </summary>
    private float deferredCartridgeRefreshEarliestRealtime = -1f;
    /// <summary>
    /// True only around the nested TriggerCartridgeRefresh call in the flush, so the deferral check
    /// lets it through instead of parking it again.
    /// </summary>
    private bool flushingDeferredCartridgeRefresh;
    private bool deferredCartridgeRefreshCanUseLoadedData;
    private bool deferredCartridgeRefreshSuppressEventWhenLoaded;
    private string deferredCartridgeRefreshLogMessage = string.Empty;
    /// <summary>
    /// Latched when the firmware placeholder identity is seen; it blocks the ready-state fallback
    /// until a real identity or a clean status arrives.
    /// </summary>
    private bool firmwareMissingCartridgePlaceholderObserved;
    /// <summary>
    /// Distinct channel indices that returned a scent name during the current load; 16 of them
    /// count as complete.
    /// </summary>
    private readonly HashSet<int> cartridgeLoadingScentResponses = new HashSet<int>();
    /// <summary>
    /// Handle of the running identity-request coroutine, kept so a restart or cancel can stop it.
    /// </summary>
    private Coroutine cartridgeIdentityRequestRoutine;
    /// <summary>
    /// Error-status byte meaning no cartridge; it counts at any position in the payload.
    /// </summary>
    private const byte NO_CARTRIDGE_ERROR_CODE = 1;
    private const string FirmwareMissingCartridgePackName = "DEFAULT";
    private const string FirmwareMissingCartridgeSerial = "12345678";

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void OnEnable()
    {
        TryBindConnectionManagerListeners();
        // Removing first keeps a re-enable from subscribing twice.
        QuariraDeviceBootstrapCoordinator.CriticalMetadataPhaseEnded -= HandleCriticalMetadataPhaseEnded;
        QuariraDeviceBootstrapCoordinator.CriticalMetadataPhaseEnded += HandleCriticalMetadataPhaseEnded;
        SELDEREXMessage.OnScentNameReceived.AddListener(HandleScentNameReceived);
    }

    private void OnDisable()
    {
        QuariraDeviceBootstrapCoordinator.CriticalMetadataPhaseEnded -= HandleCriticalMetadataPhaseEnded;
        UnbindConnectionManagerListeners();
        SELDEREXMessage.OnScentNameReceived.RemoveListener(HandleScentNameReceived);
        // Drops any running load and hides the blocker so it is not left on screen while this
        // component is off.
        CancelCartridgeLoading(hideBlocker: true);
    }

    /// <summary>
    /// Order matters: bind so events reach this object, poll state (which may reset or refresh),
    /// flush parked refreshes, then check whether the load has finished.
    /// </summary>
    private void Update()
    {
        TryBindConnectionManagerListeners();
        PollConnectionManagerState();
        TryFlushDeferredCartridgeRefresh();
        PollCartridgeLoadingState();
    }

    private void OnDestroy()
    {
        UnbindConnectionManagerListeners();
        SELDEREXMessage.OnScentNameReceived.RemoveListener(HandleScentNameReceived);
        CancelCartridgeLoading(hideBlocker: true);

        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Retried every frame from Update; it rebinds only when ConnectionManager.instance is a
    /// different object, unbinding the old one first.
    /// </summary>
    private void TryBindConnectionManagerListeners()
    {
        ConnectionManager connectionManager = ConnectionManager.instance;
        if (connectionManager == null || connectionManager == boundConnectionManager)
            return;

        UnbindConnectionManagerListeners();
        boundConnectionManager = connectionManager;
        boundConnectionManager.OnErrorUpdateResponse += UpdateErrors;
        boundConnectionManager.OnBLEConnected.AddListener(HandleBleConnected);
        boundConnectionManager.OnBLEDisconnected.AddListener(HandleBleDisconnected);
        boundConnectionManager.OnDeviceReadyStateChanged.AddListener(HandleDeviceReadyStateChanged);
    }

    private void UnbindConnectionManagerListeners()
    {
        if (boundConnectionManager == null)
            return;

        boundConnectionManager.OnErrorUpdateResponse -= UpdateErrors;
        boundConnectionManager.OnBLEConnected.RemoveListener(HandleBleConnected);
        boundConnectionManager.OnBLEDisconnected.RemoveListener(HandleBleDisconnected);
        boundConnectionManager.OnDeviceReadyStateChanged.RemoveListener(HandleDeviceReadyStateChanged);
        boundConnectionManager = null;
    }

    private void HandleBleConnected()
    {
        // Stores the device name, or an empty string with no bound manager, before the
        // per-connection reset.
        LocalStorage.SaveLastIon(boundConnectionManager != null ? boundConnectionManager.GetDeviceName() : string.Empty);
        ResetCartridgePresenceState();
    }

    private void HandleBleDisconnected()
    {
        ResetCartridgePresenceState();
    }

    /// <summary>
    /// Returns all per-connection state to defaults: presence unknown, inserted assumed, latches
    /// opened or cleared, parked refresh dropped, status version -1, metadata gate not done. It
    /// also cancels any load. Both the BLE events and the connection poll call it.
    /// </summary>
    private void ResetCartridgePresenceState()
    {
        lastErrorData = null;
        errorData = null;
        pendingCartridgeRefresh = false;
        HasKnownCartridgePresence = false;
        HasCartridgeInserted = true;
        hasObservedDeviceReadyState = false;
        lastObservedDeviceReadyState = true;
        allowReadyStateCartridgeRefresh = true;
        hasObservedCartridgeStatus = false;
        firmwareMissingCartridgePlaceholderObserved = false;
        deferredCartridgeRefreshPending = false;
        criticalMetadataGateCompletedForCurrentConnection = false;
        deferredCartridgeRefreshEarliestRealtime = -1f;
        flushingDeferredCartridgeRefresh = false;
        deferredCartridgeRefreshCanUseLoadedData = false;
        deferredCartridgeRefreshSuppressEventWhenLoaded = false;
        deferredCartridgeRefreshLogMessage = string.Empty;
        observedErrorStatusVersion = -1;
        CancelCartridgeLoading(hideBlocker: true);
    }

    /// <summary>
    /// Polling backstop for the events. A change in isConnected, including the first poll, resets
    /// state. A new error-status version is forwarded, and ready-state changes are fed into edge
    /// detection.
    /// </summary>
    private void PollConnectionManagerState()
    {
        ConnectionManager connectionManager = ConnectionManager.instance;
        if (connectionManager == null)
            return;

        bool isConnected = connectionManager.isConnected;
        if (!hasObservedConnectionState || lastObservedConnectionState != isConnected)
        {
            hasObservedConnectionState = true;
            lastObservedConnectionState = isConnected;
            ResetCartridgePresenceState();
        }

        if (!isConnected)
            return;

        // A version of 0 or less means no status has arrived yet; an equal version has already
        // been handled.
        if (connectionManager.ErrorStatusVersion > 0 &&
            connectionManager.ErrorStatusVersion != observedErrorStatusVersion)
        {
            observedErrorStatusVersion = connectionManager.ErrorStatusVersion;
            UpdateErrors(connectionManager.LatestErrorStatusBytes);
        }

        // CanAcceptNextOdorCommand serves as the device-ready signal.
        bool isReady = connectionManager.CanAcceptNextOdorCommand;
        if (!hasObservedDeviceReadyState || lastObservedDeviceReadyState != isReady)
            HandleDeviceReadyStateChanged(isReady);
    }

    /// <summary>
    /// Reads insertion from a rising edge. On the first observation, ready itself counts as
    /// inserted; after that only false→true counts. For example true (first) inserts, true→true
    /// does not, true→false does not, and false→true inserts.
    /// </summary>
    private void HandleDeviceReadyStateChanged(bool isReady)
    {
        bool cartridgeInserted = !hasObservedDeviceReadyState
            ? isReady
            : (!lastObservedDeviceReadyState && isReady);

        hasObservedDeviceReadyState = true;
        lastObservedDeviceReadyState = isReady;

        if (!cartridgeInserted || !ShouldRefreshFromReadyFallback())
            return;

        HasKnownCartridgePresence = true;
        HasCartridgeInserted = true;
        // Closes the fallback so repeated ready edges don't refresh again until the cartridge is
        // reported missing.
        allowReadyStateCartridgeRefresh = false;

        TriggerCartridgeRefresh("Device ready-state indicates a cartridge is available, refreshing UI...", allowLoadedDataShortcut: true);
    }

    /// <summary>
    /// Shifts the current payload to previous and stores the new one (null becomes empty), reports
    /// both to the notification manager, then judges presence from NO_CARTRIDGE_ERROR_CODE alone.
    /// </summary>
    private void UpdateErrors(byte[] data)
    {
        lastErrorData = errorData ?? System.Array.Empty<byte>();
        errorData = data ?? System.Array.Empty<byte>();
        QuariraLocalNotificationManager.ReportDeviceErrorStatus(lastErrorData, errorData);

        bool hadNoCartridgeError = ContainsByte(lastErrorData, NO_CARTRIDGE_ERROR_CODE);
        bool hasNoCartridgeError = ContainsByte(errorData, NO_CARTRIDGE_ERROR_CODE);
        bool hadObservedCartridgeStatus = hasObservedCartridgeStatus;
        bool cartridgeInserted = !hasNoCartridgeError;

        // Firmware can briefly send the DEFAULT/no-cartridge identity path even when
        // the cartridge is valid. Keep cartridge identity redirects keyed to the clean
        // NO_CARTRIDGE status stream, not that transient identity placeholder.
        if (cartridgeInserted)
        {
            firmwareMissingCartridgePlaceholderObserved = false;
        }

        hasObservedCartridgeStatus = true;
        HasKnownCartridgePresence = true;
        HasCartridgeInserted = cartridgeInserted;

        // Example for one connection: first payload [] gives firstInserted; then [1] gives a
        // change (removal refresh); [1] again gives no refresh and only reopens the latch.
        bool cartridgeStatusChanged = hadObservedCartridgeStatus && hadNoCartridgeError != hasNoCartridgeError;
        bool firstMissingCartridgeStatus = !hadObservedCartridgeStatus && hasNoCartridgeError;
        bool firstInsertedCartridgeStatus = !hadObservedCartridgeStatus && cartridgeInserted;

        if (cartridgeStatusChanged || firstMissingCartridgeStatus || firstInsertedCartridgeStatus)
        {
            // Insertion closes the ready-state fallback because the error stream now speaks for
            // presence; removal opens it so the next insertion can be caught by ready-state.
            allowReadyStateCartridgeRefresh = !cartridgeInserted;

            string logMessage = cartridgeInserted
                ? "Cartridge insertion detected, refreshing UI..."
                : "Cartridge removal detected, clearing cartridge UI...";

            // The loaded-data shortcut and event suppression apply only to the first status of a
            // connection.
            TriggerCartridgeRefresh(logMessage, allowLoadedDataShortcut: firstInsertedCartridgeStatus, suppressRefreshEventWhenLoaded: firstInsertedCartridgeStatus);
        }
        else if (hasNoCartridgeError)
        {
            allowReadyStateCartridgeRefresh = true;
        }
    }

    /// <summary>
    /// A placeholder identity marks the cartridge missing. A real identity clears that only when a
    /// placeholder was latched; otherwise identities don't change presence here.
    /// </summary>
    public void ObserveCartridgeIdentity(string scentPackName, string cartridgeSerial)
    {
        // Firmware can send a real-looking pack-name identity response with serial 12345678
        // while still reporting NO_CARTRIDGE. Device settings can still use that placeholder
        // for its own verify flow, but the app-level cartridge presence state must ignore it.
        if (IsFirmwareMissingCartridgePlaceholder(scentPackName, cartridgeSerial))
        {
            firmwareMissingCartridgePlaceholderObserved = true;

            // Already known missing, so there is no repeat clearing refresh.
            if (HasKnownCartridgePresence && !HasCartridgeInserted)
                return;

            hasObservedCartridgeStatus = true;
            HasKnownCartridgePresence = true;
            HasCartridgeInserted = false;
            allowReadyStateCartridgeRefresh = true;
            TriggerCartridgeRefresh("[QuariraAppManager] Firmware no-cartridge placeholder detected, clearing cartridge UI...");
            return;
        }

        // A serial-missing identity no longer de-latches this placeholder. Keep the
        // firmware fallback latched until real cartridge identity arrives.
        bool replacesObservedPlaceholder =
            firmwareMissingCartridgePlaceholderObserved &&
            !string.IsNullOrWhiteSpace(scentPackName) &&
            !string.IsNullOrWhiteSpace(cartridgeSerial) &&
            !IsFirmwareMissingCartridgePackName(scentPackName) &&
            !IsFirmwareMissingCartridgeSerial(cartridgeSerial);

        if (!replacesObservedPlaceholder)
            return;

        firmwareMissingCartridgePlaceholderObserved = false;
        hasObservedCartridgeStatus = true;
        HasKnownCartridgePresence = true;
        HasCartridgeInserted = true;
        allowReadyStateCartridgeRefresh = false;
        TriggerCartridgeRefresh("[QuariraAppManager] Cartridge identity replaced the firmware no-cartridge placeholder, refreshing UI...");
    }

    public static bool IsFirmwareMissingCartridgePackName(string scentPackName)
    {
        // Trimmed and case-insensitive; a null name compares as not equal.
        return string.Equals(scentPackName?.Trim(), FirmwareMissingCartridgePackName, System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsFirmwareMissingCartridgePlaceholder(string scentPackName, string cartridgeSerial)
    {
        return IsFirmwareMissingCartridgePackName(scentPackName)
            && IsFirmwareMissingCartridgeSerial(cartridgeSerial);
    }

    private static bool IsFirmwareMissingCartridgeSerial(string cartridgeSerial)
    {
        return string.Equals(cartridgeSerial?.Trim(), FirmwareMissingCartridgeSerial, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Single path for every refresh: park during bootstrap, else clear or keep data, start or
    /// cancel the load, then raise or suppress the event.
    /// </summary>
    private void TriggerCartridgeRefresh(
        string logMessage,
        bool allowLoadedDataShortcut = false,
        bool suppressRefreshEventWhenLoaded = false)
    {
        if (ShouldDeferCartridgeRefreshForBootstrap())
        {
            deferredCartridgeRefreshPending = true;
            // While metadata is still loading, any old time gate is dropped; the phase-ended
            // handler sets a new one.
            if (QuariraDeviceBootstrapCoordinator.CriticalMetadataInProgress)
                deferredCartridgeRefreshEarliestRealtime = -1f;
            deferredCartridgeRefreshLogMessage = logMessage;
            deferredCartridgeRefreshCanUseLoadedData = allowLoadedDataShortcut;
            deferredCartridgeRefreshSuppressEventWhenLoaded = suppressRefreshEventWhenLoaded;
            Debug.Log($"[QuariraAppManager] Deferring cartridge refresh during device bootstrap. reason={ResolveCartridgeRefreshDeferReason()}");
            return;
        }

        Debug.Log(logMessage);

        // Firmware can briefly drop the reliable LATEST_ERROR status while BLE is still
        // connected. Keep the already-loaded cartridge UI stable in that case instead of
        // falling back to a blank/default scent-pack page.
        bool canUseLoadedDataShortcut = allowLoadedDataShortcut && HasLoadedCartridgeIdentityData();
        if (!canUseLoadedDataShortcut && DeviceStatus.instance != null)
        {
            // Proactively wipe stale data for a full refresh. Loaded-data shortcuts keep
            // the existing scent-pack page and avoid one bad ack clearing it to DEFAULT.
            DeviceStatus.instance.ClearCurrentCartridgeData();
        }

        // Inserted: keep the loaded data and hide the blocker, or start a full load. Missing: stop
        // loading.
        if (HasCartridgeInserted)
        {
            if (canUseLoadedDataShortcut)
            {
                Debug.Log("[QuariraAppManager] Using already-loaded cartridge data for ready-state refresh.");
                CancelCartridgeLoading(hideBlocker: true);
            }
            else
            {
                BeginCartridgeLoading();
            }
        }
        else
        {
            CancelCartridgeLoading(hideBlocker: true);
        }

        // If the first status ack arrives after app data is already loaded, it usually means
        // no actual swap happened and another page's status poll caught us. Let the Update()
        // path from CartridgeLoadingBlocker.cs keep syncing via ConsumePendingCartridgeRefresh().
        if (canUseLoadedDataShortcut && suppressRefreshEventWhenLoaded)
        {
            pendingCartridgeRefresh = false;
            Debug.Log("[QuariraAppManager] Initial cartridge status matched loaded data; skipped redundant swap refresh.");
            return;
        }

        // Set before Invoke so listeners can consume it during the event.
        pendingCartridgeRefresh = true;
        CartridgeRefreshEvent.Invoke();
    }

    /// <summary>
    /// Marks the metadata gate done for this connection until the next reset, starts the
    /// post-metadata delay if a refresh is parked, and tries to flush. The delay usually holds the
    /// flush until a later Update.
    /// </summary>
    private void HandleCriticalMetadataPhaseEnded(string source)
    {
        criticalMetadataGateCompletedForCurrentConnection = true;

        if (deferredCartridgeRefreshPending)
            deferredCartridgeRefreshEarliestRealtime = Time.unscaledTime + DeferredCartridgeRefreshPostMetadataDelaySeconds;

        TryFlushDeferredCartridgeRefresh();
    }

    /// <summary>
    /// The parked fields are copied and cleared before the call, so the replay runs once and a
    /// newer request can park again afterwards.
    /// </summary>
    private void TryFlushDeferredCartridgeRefresh()
    {
        if (!deferredCartridgeRefreshPending || ShouldDeferCartridgeRefreshForBootstrap())
            return;

        // The > 0 test skips the time gate when it is -1.
        if (deferredCartridgeRefreshEarliestRealtime > 0f && Time.unscaledTime < deferredCartridgeRefreshEarliestRealtime)
            return;

        string logMessage = string.IsNullOrWhiteSpace(deferredCartridgeRefreshLogMessage)
            ? "Deferred cartridge refresh running after device bootstrap..."
            : deferredCartridgeRefreshLogMessage;
        bool allowLoadedDataShortcut = deferredCartridgeRefreshCanUseLoadedData;
        bool suppressRefreshEventWhenLoaded = deferredCartridgeRefreshSuppressEventWhenLoaded;

        deferredCartridgeRefreshPending = false;
        deferredCartridgeRefreshLogMessage = string.Empty;
        deferredCartridgeRefreshCanUseLoadedData = false;
        deferredCartridgeRefreshSuppressEventWhenLoaded = false;
        deferredCartridgeRefreshEarliestRealtime = -1f;
        Debug.Log("[QuariraAppManager] Running deferred cartridge refresh after device bootstrap.");
        flushingDeferredCartridgeRefresh = true;
        TriggerCartridgeRefresh(logMessage, allowLoadedDataShortcut, suppressRefreshEventWhenLoaded);
        flushingDeferredCartridgeRefresh = false;
    }

    /// <summary>
    /// A refresh is deferred while any bootstrap or onboarding condition holds, except during the
    /// flush itself.
    /// </summary>
    private static bool ShouldDeferCartridgeRefreshForBootstrap()
    {
        if (Instance != null && Instance.flushingDeferredCartridgeRefresh)
            return false;

        return QuariraDeviceBootstrapCoordinator.CriticalMetadataInProgress
            || MainMobileFlowController.SuppressGlobalAppLoadingForMobileOnboarding
            || DesktopSetupFlowController.SuppressSharedPostConnectDeviceSettingsForDesktopOnboarding
            || IsConnectedDeviceCriticalMetadataMissingBeforeGateFinished()
            || IsConnectedDeviceInitStillLoading();
    }

    /// <summary>
    /// Checks the same conditions in the same order and names the first one that holds, for the log
    /// line.
    /// </summary>
    private static string ResolveCartridgeRefreshDeferReason()
    {
        if (QuariraDeviceBootstrapCoordinator.CriticalMetadataInProgress)
            return "critical_metadata_in_progress";
        if (MainMobileFlowController.SuppressGlobalAppLoadingForMobileOnboarding)
            return "mobile_onboarding";
        if (DesktopSetupFlowController.SuppressSharedPostConnectDeviceSettingsForDesktopOnboarding)
            return "desktop_onboarding";
        if (IsConnectedDeviceCriticalMetadataMissingBeforeGateFinished())
            return "critical_metadata_missing";
        if (IsConnectedDeviceInitStillLoading())
            return "device_status_init_loading";
        return "none";
    }

    /// <summary>
    /// Missing means connected, init data not loaded, and firmwareVersion not a valid metadata
    /// value.
    /// </summary>
    private static bool IsConnectedDeviceCriticalMetadataMissing()
    {
        ConnectionManager connectionManager = ConnectionManager.instance;
        DeviceStatus status = DeviceStatus.instance;
        return connectionManager != null &&
            connectionManager.isConnected &&
            status != null &&
            !status.initDataLoaded &&
            !QuariraDeviceMetadataResult.IsValidValue(status.firmwareVersion);
    }

    /// <summary>
    /// Counts only until the gate is done for this connection; with no instance it always counts.
    /// </summary>
    private static bool IsConnectedDeviceCriticalMetadataMissingBeforeGateFinished()
    {
        QuariraAppManager instance = Instance;
        return (instance == null || !instance.criticalMetadataGateCompletedForCurrentConnection) &&
               IsConnectedDeviceCriticalMetadataMissing();
    }

    private static bool IsConnectedDeviceInitStillLoading()
    {
        ConnectionManager connectionManager = ConnectionManager.instance;
        DeviceStatus status = DeviceStatus.instance;
        return connectionManager != null &&
               connectionManager.isConnected &&
               status != null &&
               !status.initDataLoaded;
    }

    /// <summary>
    /// Clears earlier scent responses so completion counts only this load. The blocker is skipped
    /// during mobile or desktop onboarding suppression.
    /// </summary>
    private void BeginCartridgeLoading()
    {
        cartridgeLoadingInProgress = true;
        cartridgeLoadingScentResponses.Clear();
        if (!MainMobileFlowController.SuppressGlobalAppLoadingForMobileOnboarding &&
            !DesktopSetupFlowController.SuppressGlobalAppLoadingForDesktopOnboarding)
        {
            AppLoadingBlocker.Show(CartridgeLoadingBlockerToken, "Loading", CartridgeLoadingTimeoutSeconds);
        }
        RestartCartridgeIdentityRequestRoutine();
    }

    /// <summary>
    /// Stops any earlier request first. It starts a new one only while this behaviour is active and
    /// enabled, because StartCoroutine cannot run otherwise.
    /// </summary>
    private void RestartCartridgeIdentityRequestRoutine()
    {
        if (cartridgeIdentityRequestRoutine != null)
        {
            StopCoroutine(cartridgeIdentityRequestRoutine);
            cartridgeIdentityRequestRoutine = null;
        }

        if (!isActiveAndEnabled)
            return;

        cartridgeIdentityRequestRoutine = StartCoroutine(RequestCartridgeIdentityRoutine());
    }

    /// <summary>
    /// Asks for the serial, waits 0.04 s, checks again, then asks for the name. The handle is
    /// cleared on every exit path.
    /// </summary>
    private IEnumerator RequestCartridgeIdentityRoutine()
    {
        if (!CanRequestCartridgeIdentity())
        {
            cartridgeIdentityRequestRoutine = null;
            yield break;
        }

        DeviceStatus.instance.GetCartridgeSerial();

        yield return new WaitForSeconds(0.04f);

        if (!CanRequestCartridgeIdentity())
        {
            cartridgeIdentityRequestRoutine = null;
            yield break;
        }

        DeviceStatus.instance.GetCartridgeName();
        cartridgeIdentityRequestRoutine = null;
    }

    /// <summary>
    /// Requests need a connected device with init data loaded, no metadata phase or onboarding
    /// suppression, and no known-missing cartridge.
    /// </summary>
    private static bool CanRequestCartridgeIdentity()
    {
        ConnectionManager connectionManager = ConnectionManager.instance;
        DeviceStatus status = DeviceStatus.instance;
        return connectionManager != null &&
               connectionManager.isConnected &&
               status != null &&
               status.initDataLoaded &&
               !QuariraDeviceBootstrapCoordinator.CriticalMetadataInProgress &&
               !MainMobileFlowController.SuppressGlobalAppLoadingForMobileOnboarding &&
               !DesktopSetupFlowController.SuppressGlobalAppLoadingForDesktopOnboarding &&
               !IsKnownCartridgeMissing();
    }

    private void CancelCartridgeLoading(bool hideBlocker)
    {
        cartridgeLoadingInProgress = false;
        cartridgeLoadingScentResponses.Clear();

        if (cartridgeIdentityRequestRoutine != null)
        {
            StopCoroutine(cartridgeIdentityRequestRoutine);
            cartridgeIdentityRequestRoutine = null;
        }

        if (hideBlocker)
            AppLoadingBlocker.Hide(CartridgeLoadingBlockerToken);
    }

    /// <summary>
    /// Ends the load on disconnect, on a known-missing cartridge, or once the UI data is trusted.
    /// </summary>
    private void PollCartridgeLoadingState()
    {
        if (!cartridgeLoadingInProgress)
            return;

        ConnectionManager connectionManager = ConnectionManager.instance;
        if (connectionManager == null || !connectionManager.isConnected)
        {
            CancelCartridgeLoading(hideBlocker: true);
            return;
        }

        if (HasKnownCartridgePresence && !HasCartridgeInserted)
        {
            CancelCartridgeLoading(hideBlocker: true);
            return;
        }

        if (HasTrustedCartridgeUiData())
            CancelCartridgeLoading(hideBlocker: true);
    }

    private void HandleScentNameReceived(string scentName, int channelIndex)
    {
        // Negative channel indices are ignored; the HashSet counts a repeated channel once.
        if (!cartridgeLoadingInProgress || channelIndex < 0)
            return;

        cartridgeLoadingScentResponses.Add(channelIndex);
    }

    /// <summary>
    /// Needs a non-blank serial and pack name, plus either 16 non-blank live channel names or scent
    /// responses from 16 distinct channels.
    /// </summary>
    private bool HasTrustedCartridgeUiData()
    {
        DeviceStatus status = DeviceStatus.instance;
        if (status == null)
            return false;

        if (string.IsNullOrWhiteSpace(status.cartridgeSerial) || string.IsNullOrWhiteSpace(status.scentPackName))
            return false;

        if (HasCompleteLiveChannelNames(status))
            return true;

        return cartridgeLoadingScentResponses.Count >= 16;
    }

    /// <summary>
    /// Stricter than the trusted-data check: init data must be loaded and values equal to "ERROR"
    /// are rejected.
    /// </summary>
    private static bool HasLoadedCartridgeIdentityData()
    {
        DeviceStatus status = DeviceStatus.instance;
        return status != null &&
               status.initDataLoaded &&
               IsValidLoadedValue(status.cartridgeSerial) &&
               IsValidLoadedValue(status.scentPackName);
    }

    private static bool IsValidLoadedValue(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               !string.Equals(value.Trim(), "ERROR", System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasCompleteLiveChannelNames(DeviceStatus status)
    {
        // Only the first 16 entries are checked; longer lists pass if those are named.
        if (status == null || status.channelData == null || status.channelData.Count < 16)
            return false;

        for (int i = 0; i < 16; i++)
        {
            if (string.IsNullOrWhiteSpace(status.channelData[i].name))
                return false;
        }

        return true;
    }

    private static bool IsKnownCartridgeMissing()
    {
        return Instance != null && Instance.HasKnownCartridgePresence && !Instance.HasCartridgeInserted;
    }

    private bool ShouldRefreshFromReadyFallback()
    {
        // The ready-state signal is a useful wake-up trigger when BLE notifications are delayed,
        // but it also rises right after the firmware no-cartridge placeholder. Keep that fallback
        // latched until a real cartridge identity/status update arrives.
        return allowReadyStateCartridgeRefresh && !firmwareMissingCartridgePlaceholderObserved;
    }

    /// <summary>
    /// Read-and-clear: returns true once for each raised refresh, then false until the next one.
    /// </summary>
    public bool ConsumePendingCartridgeRefresh()
    {
        if (!pendingCartridgeRefresh)
            return false;

        pendingCartridgeRefresh = false;
        return true;
    }

    private static bool ContainsByte(byte[] data, byte value)
    {
        if (data == null || data.Length == 0)
            return false;

        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] == value)
                return true;
        }

        return false;
    }
}
