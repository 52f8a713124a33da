/*
 * Drives a menu that only lets the game start once a Bluetooth LE device is connected through the
 * shared connection manager singleton. A Scan press starts a scan. Its found-device events fill a
 * deduplicated list, which is drawn as generated button rows. Clicking a row connects to that
 * device, first disconnecting any current one in a coroutine when configured. Connection events
 * from the manager clear the in-progress flags, stop the scan and refresh the status text. Update
 * re-subscribes whenever the singleton instance changes, and Play hides the menu root and hands
 * control to the runtime controller only while a device is connected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Placeholder main menu for Taltelio's Trail.
/// Keeps the scene flow shell-like: start on the menu and reveal the game on Play.
/// </summary>
public sealed class TaltelioTrailMainMenuController : MonoBehaviour
{
    /// <summary>
    /// When true, each Scan press empties the discovered list before scanning; otherwise devices
    /// from earlier scans stay listed.
    /// </summary>
    [Header("Scan Behavior")]
    [SerializeField] private bool clearDevicesOnScan = true;
    /// <summary>
    /// When true and a device is connected, scan results matching it are hidden so it can't be
    /// chosen again.
    /// </summary>
    [SerializeField] private bool suppressConnectedDevice = true;
    /// <summary>
    /// When true, selecting a device while one is connected goes through DisconnectThenConnect
    /// instead of connecting directly.
    /// </summary>
    [SerializeField] private bool disconnectBeforeConnectingNewDevice = true;
    /// <summary>
    /// Upper bound on waiting for the old device to report disconnected; DisconnectThenConnect also
    /// clamps it to at least 0.25 seconds, since the Min attribute only limits Inspector edits.
    /// </summary>
    [SerializeField, Min(0.25f)] private float disconnectTimeoutSeconds = 3f;
    /// <summary>
    /// Extra real-time pause after the disconnect completes and before connecting the new device;
    /// zero skips it.
    /// </summary>
    [SerializeField, Min(0f)] private float disconnectSettleSeconds = 0.2f;

    /// <summary>
    /// Scan results in discovery order; a device's index here is the index its row button passes to
    /// HandleDeviceSelected.
    /// </summary>
    private readonly List<SELDEREX.CrossPlatformDevice> discoveredDevices = new List<SELDEREX.CrossPlatformDevice>();
    /// <summary>
    /// Keys from BuildDeviceKey for every entry in discoveredDevices, used to drop repeat reports
    /// of the same device.
    /// </summary>
    private readonly HashSet<string> discoveredDeviceKeys = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Row objects currently under deviceListContent, destroyed and rebuilt on every
    /// RefreshDeviceList.
    /// </summary>
    private readonly List<GameObject> deviceRows = new List<GameObject>();
    /// <summary>
    /// Manager instance whose events this menu is subscribed to; compared against the singleton
    /// each frame.
    /// </summary>
    private SELDEREX.ConnectionManager managerHook;
    /// <summary>
    /// Handle of the running DisconnectThenConnect coroutine, or null.
    /// </summary>
    private UnityEngine.Coroutine switchDeviceRoutine;
    private bool scanActive;
    private bool connectInProgress;
    /// <summary>
    /// Key of the connected device as built by SeedConnectedDeviceScanKey; empty when none could be
    /// built.
    /// </summary>
    private string connectedDeviceScanKey;
    /// <summary>
    /// Row being connected to, or -1 for none; it is only highlighted while connectInProgress is
    /// also true.
    /// </summary>
    private int selectedDeviceIndex = -1;

    [Header("Flow")]
    [SerializeField] private TaltelioTrailRuntimeController runtimeController;
    [SerializeField] private GameObject menuRoot;

    [Header("Actions")]
    [SerializeField] private Button playButton;
    [SerializeField] private Button debugPlayButton;
    [SerializeField] private Button difficultyButton;
    [SerializeField] private Button scanButton;
    [SerializeField] private TMP_Text difficultyLabel;
    [SerializeField] private TMP_Text statusText;

    [Header("Device List")]
    [SerializeField] private GameObject devicesPanelRoot;
    [SerializeField] private RectTransform deviceListContent;
    [SerializeField] private TMP_Text devicesHeaderText;

    private void Awake()
    {
        // Falls back to this object so StartGame always has something to hide.
        if (menuRoot == null)
            menuRoot = gameObject;

        BindButtons();
        ApplyDebugPlayVisibility();
        // Layout components are added before the first RefreshDeviceList so generated rows are
        // sized by them.
        EnsureDeviceListLayout();
        RefreshDeviceList();
        SetDifficultyText();
    }

    private void OnEnable()
    {
        // Subscribes before reading status, so a connection event arriving afterwards still
        // updates the text.
        HookConnectionManager();
        RefreshConnectionStatus();
    }

    private void Update()
    {
        // The manager singleton may be created or replaced after this menu is enabled; polling
        // each frame moves the subscriptions to the current instance.
        if (managerHook != SELDEREX.ConnectionManager.instance)
        {
            HookConnectionManager();
            RefreshConnectionStatus();
        }
    }

    private void OnDisable()
    {
        // Cancels any pending reconnect, stops scanning and detaches handlers so the manager
        // doesn't call into a disabled menu.
        StopSwitchRoutine();
        StopScan();
        UnhookConnectionManager();
    }

    private void OnDestroy()
    {
        StopSwitchRoutine();
        StopScan();
        UnhookConnectionManager();
    }

    private void BindButtons()
    {
        // Each listener is removed before it is added, so calling BindButtons again never
        // registers a handler twice.
        if (playButton != null)
        {
            playButton.onClick.RemoveListener(HandlePlayPressed);
            playButton.onClick.AddListener(HandlePlayPressed);
        }

        if (difficultyButton != null)
        {
            difficultyButton.onClick.RemoveListener(HandleDifficultyPressed);
            difficultyButton.onClick.AddListener(HandleDifficultyPressed);
        }

        if (debugPlayButton != null)
        {
            debugPlayButton.onClick.RemoveListener(HandleDebugPlayPressed);
            debugPlayButton.onClick.AddListener(HandleDebugPlayPressed);
        }

        if (scanButton != null)
        {
            scanButton.onClick.RemoveListener(HandleScanPressed);
            scanButton.onClick.AddListener(HandleScanPressed);
        }
    }

    private void HandlePlayPressed()
    {
        // Play is refused with the prompt message unless the manager exists and reports a
        // connection.
        if (!IsDeviceConnected())
        {
            SetStatus(GetPlayBlockedMessage());
            return;
        }

        StartGame(debugMode: false);
    }

    private void HandleDebugPlayPressed()
    {
        SetStatus("Debug Play is only available in the Unity Editor.");
    }

    private void StartGame(bool debugMode)
    {
        // Cancels the reconnect coroutine and the scan before the menu root is deactivated, so the
        // manager isn't left scanning during play.
        StopSwitchRoutine();
        StopScan();

        GameObject root = menuRoot != null ? menuRoot : gameObject;
        root.SetActive(false);

        if (runtimeController != null)
            runtimeController.StartGameFromMenu(debugMode);
    }

    private void HandleDifficultyPressed()
    {
        SetStatus("Difficulty is a placeholder for this MVP.");
    }

    private void HandleScanPressed()
    {
        BeginScan(clearDevicesOnScan);
    }

    #region SELDEREX.ConnectionManager integration

    /// <summary>
    /// Starts BLE scanning through the shared SELDEREX.ConnectionManager.
    /// </summary>
    private void BeginScan(bool clear)
    {
        // Hooks first so found-device events from this scan reach HandleNewDeviceFound even if the
        // singleton just appeared.
        HookConnectionManager();

        SELDEREX.ConnectionManager connectionManager = SELDEREX.ConnectionManager.instance;
        if (connectionManager == null)
        {
            SetStatus("Connection manager not found in this scene.");
            return;
        }

        // If the availability check throws, the warning is logged and the scan proceeds as if
        // Bluetooth were available.
        bool bleIsAvailable = true;
        try
        {
            bleIsAvailable = connectionManager.CheckForBle();
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[TaltelioTrailMainMenu] BLE availability check failed: {ex.Message}", this);
        }

        if (!bleIsAvailable)
        {
            SetStatus("Bluetooth is off. Turn on Bluetooth, then scan again.");
            return;
        }

        // A new scan cancels any pending disconnect-then-connect switch.
        StopSwitchRoutine();

        if (clear)
            ClearDevices();

        // Seeded before scanning so ShouldSuppressConnectedDevice can recognize the connected
        // device among the results.
        SeedConnectedDeviceScanKey(connectionManager);

        scanActive = true;
        connectInProgress = false;
        selectedDeviceIndex = -1;
        // The manager's scan is stopped before Init, which restarts it with this menu's settings.
        connectionManager.StopScan();
        connectionManager.ONBLEStartScan?.Invoke();
        connectionManager.Init(SELDEREX.API.DeviceState.UnRegistered, SELDEREX.BLEConnectionStyle.Auto);
        RefreshDeviceList();
        // An existing connection is kept while scanning; it is only dropped once the user picks a
        // new device.
        SetStatus(connectionManager.isConnected
            ? "Scanning for another device. Current device stays connected until you choose one."
            : "Scanning for devices...");
    }

    private void StopScan()
    {
        if (SELDEREX.ConnectionManager.instance != null)
            SELDEREX.ConnectionManager.instance.StopScan();

        // Clearing scanActive makes HandleNewDeviceFound ignore late results, and the refresh
        // switches the header away from "Scanning...".
        scanActive = false;
        RefreshDeviceList();
    }

    private void HookConnectionManager()
    {
        SELDEREX.ConnectionManager connectionManager = SELDEREX.ConnectionManager.instance;
        // Nothing to do when already subscribed to the current instance, including when both are
        // null.
        if (connectionManager == managerHook)
            return;

        // Old subscriptions are removed first so a replaced manager can no longer call in.
        UnhookConnectionManager();
        managerHook = connectionManager;

        if (managerHook == null)
            return;

        // Remove-then-add keeps exactly one subscription per handler.
        managerHook.OnNewDeviceFound.RemoveListener(HandleNewDeviceFound);
        managerHook.OnNewDeviceFound.AddListener(HandleNewDeviceFound);
        managerHook.OnBLEConnected.RemoveListener(HandleBleConnected);
        managerHook.OnBLEConnected.AddListener(HandleBleConnected);
        managerHook.OnBLEDisconnected.RemoveListener(HandleBleDisconnected);
        managerHook.OnBLEDisconnected.AddListener(HandleBleDisconnected);
    }

    private void UnhookConnectionManager()
    {
        if (managerHook == null)
            return;

        managerHook.OnNewDeviceFound.RemoveListener(HandleNewDeviceFound);
        managerHook.OnBLEConnected.RemoveListener(HandleBleConnected);
        managerHook.OnBLEDisconnected.RemoveListener(HandleBleDisconnected);
        managerHook = null;
    }

    private void HandleNewDeviceFound(SELDEREX.CrossPlatformDevice device)
    {
        // Results arriving after StopScan are dropped.
        if (!scanActive || device == null)
            return;

        string key = BuildDeviceKey(device);
        if (ShouldSuppressConnectedDevice(device, key))
            return;

        // HashSet.Add returns false for a key already present, so a device reported repeatedly
        // gets only one row.
        if (!discoveredDeviceKeys.Add(key))
            return;

        discoveredDevices.Add(device);
        RefreshDeviceList();
        SetStatus("Select a device to connect.");
    }

    private void HandleDeviceSelected(int deviceIndex)
    {
        // Ignores clicks while a connect is already running, and indices outside the list.
        if (connectInProgress || deviceIndex < 0 || deviceIndex >= discoveredDevices.Count || SELDEREX.ConnectionManager.instance == null)
            return;

        selectedDeviceIndex = deviceIndex;
        // Set before StopScan so the rows rebuilt by its refresh are non-interactive and the
        // chosen row shows as connecting.
        connectInProgress = true;
        SetStatus($"Connecting to {DeviceDisplayName(discoveredDevices[deviceIndex])}...");
        StopScan();
        RefreshDeviceList();
        ConnectToSelectedDevice(discoveredDevices[deviceIndex]);
    }

    private void ConnectToSelectedDevice(SELDEREX.CrossPlatformDevice device)
    {
        StopSwitchRoutine();

        SELDEREX.ConnectionManager connectionManager = SELDEREX.ConnectionManager.instance;
        if (connectionManager == null || device == null)
        {
            AbortConnectAttempt("Device connection could not start.");
            return;
        }

        // Switching away from a connected device runs in a coroutine so the disconnect can be
        // awaited; otherwise the connect request goes straight to the manager.
        if (disconnectBeforeConnectingNewDevice && connectionManager.isConnected)
        {
            switchDeviceRoutine = StartCoroutine(DisconnectThenConnect(device));
            return;
        }

        connectionManager.ConnectToDevice(device.nativeDeviceRef);
    }

    private IEnumerator DisconnectThenConnect(SELDEREX.CrossPlatformDevice device)
    {
        SELDEREX.ConnectionManager connectionManager = SELDEREX.ConnectionManager.instance;
        if (connectionManager == null || device == null)
        {
            AbortConnectAttempt("Device connection could not start.");
            yield break;
        }

        SetStatus("Disconnecting current device...");
        connectionManager.Disconnect();

        // Unscaled time keeps the timeout independent of Time.timeScale; e.g. at unscaledTime 10
        // with a 3-second timeout the loop gives up at 13, and a configured 0.1 still waits 0.25.
        float deadline = UnityEngine.Time.unscaledTime + Mathf.Max(0.25f, disconnectTimeoutSeconds);
        // Checks once per frame and re-reads the instance each time, so a vanished manager ends
        // the wait.
        while (connectionManager != null && connectionManager.isConnected && UnityEngine.Time.unscaledTime < deadline)
        {
            yield return null;
            connectionManager = SELDEREX.ConnectionManager.instance;
        }

        // Still connected after the deadline, so the attempt is abandoned; the handle is cleared
        // first because the coroutine is about to end.
        if (connectionManager != null && connectionManager.isConnected)
        {
            switchDeviceRoutine = null;
            AbortConnectAttempt("Timed out disconnecting the current device.");
            yield break;
        }

        if (disconnectSettleSeconds > 0f)
            yield return new WaitForSecondsRealtime(disconnectSettleSeconds);

        // HandleBleConnected or AbortConnectAttempt may have cleared connectInProgress during the
        // wait; in that case no new connection is requested.
        if (!connectInProgress)
        {
            switchDeviceRoutine = null;
            yield break;
        }

        // Re-read because the singleton may have been replaced or destroyed during the settle
        // wait.
        connectionManager = SELDEREX.ConnectionManager.instance;
        if (connectionManager == null)
        {
            switchDeviceRoutine = null;
            AbortConnectAttempt("Connection manager was lost before reconnecting.");
            yield break;
        }

        SetStatus($"Connecting to {DeviceDisplayName(device)}...");
        // Handle cleared because the coroutine ends right after this call.
        switchDeviceRoutine = null;
        connectionManager.ConnectToDevice(device.nativeDeviceRef);
    }

    private void HandleBleConnected()
    {
        // Any successful connection ends the attempt, whichever path requested it.
        connectInProgress = false;
        selectedDeviceIndex = -1;
        StopSwitchRoutine();
        StopScan();
        // Re-seeding with the new device means a later scan hides the device just connected rather
        // than the previous one.
        SeedConnectedDeviceScanKey(SELDEREX.ConnectionManager.instance);
        RefreshDeviceList();
        RefreshConnectionStatus();
    }

    private void HandleBleDisconnected()
    {
        // During a switch the old device's disconnect is expected, so the idle prompt is not
        // shown; DisconnectThenConnect carries on by itself.
        if (connectInProgress)
        {
            SetStatus("Disconnected current device. Connecting...");
            return;
        }

        RefreshConnectionStatus();
    }

    /// <summary>
    /// Rebuilding the rows after clearing the flags makes them clickable again and removes the
    /// connecting highlight.
    /// </summary>
    private void AbortConnectAttempt(string message)
    {
        connectInProgress = false;
        selectedDeviceIndex = -1;
        SetStatus(message);
        RefreshDeviceList();
    }

    private void StopSwitchRoutine()
    {
        if (switchDeviceRoutine != null)
        {
            StopCoroutine(switchDeviceRoutine);
            switchDeviceRoutine = null;
        }
    }

    private void RefreshConnectionStatus()
    {
        SELDEREX.ConnectionManager connectionManager = SELDEREX.ConnectionManager.instance;
        if (connectionManager == null)
        {
            SetStatus("Connection manager not found. Scan requires the Taltelio managers prefab.");
            return;
        }

        // The connected status uses the manager's trimmed device name, with a generic message when
        // it is blank.
        if (connectionManager.isConnected)
        {
            string deviceName = connectionManager.GetDeviceName();
            SetStatus(string.IsNullOrWhiteSpace(deviceName)
                ? "Device connected. Press Play when ready."
                : $"Connected to {deviceName.Trim()}. Press Play when ready.");
        }
        else if (!scanActive && !connectInProgress)
        {
            // Shown only while idle: during a scan or a connect attempt, their own messages are
            // left in place.
            SetStatus(GetPlayBlockedMessage());
        }
    }

    private bool IsDeviceConnected()
    {
        return SELDEREX.ConnectionManager.instance != null &&
               SELDEREX.ConnectionManager.instance.isConnected;
    }

    private static string GetPlayBlockedMessage()
    {
        return "Connect an Quarira Device.";
    }

    private void ApplyDebugPlayVisibility()
    {
        if (debugPlayButton == null)
            return;

        // The Debug Play button is always hidden.
        debugPlayButton.gameObject.SetActive(false);
    }

    #endregion
    #region UI

    private void RefreshDeviceList()
    {
        // The list is rebuilt from scratch on each call rather than updated in place.
        ClearDeviceRows();

        if (devicesPanelRoot != null)
            devicesPanelRoot.SetActive(true);

        // "Scanning..." appears only while the list is still empty during a scan; otherwise the
        // header reads "Detected Devices".
        if (devicesHeaderText != null)
            devicesHeaderText.text = discoveredDevices.Count == 0 ? (scanActive ? "Scanning..." : "Detected Devices") : "Detected Devices";

        // Without a content container the header still updates but no rows are made.
        if (deviceListContent == null)
            return;

        for (int i = 0; i < discoveredDevices.Count; i++)
            CreateDeviceRow(discoveredDevices[i], i);
    }

    private void CreateDeviceRow(SELDEREX.CrossPlatformDevice device, int deviceIndex)
    {
        var rowObject = new GameObject(
            $"Device Row {deviceIndex + 1}",
            typeof(RectTransform),
            typeof(Image),
            typeof(Button),
            typeof(LayoutElement));
        // Passing false keeps the row's local layout values instead of preserving its world
        // position.
        rowObject.transform.SetParent(deviceListContent, false);
        deviceRows.Add(rowObject);

        var layout = rowObject.GetComponent<LayoutElement>();
        // Fixed 62-unit row height; the parent's VerticalLayoutGroup reads these values and
        // stretches the width.
        layout.minHeight = 62f;
        layout.preferredHeight = 62f;
        layout.flexibleWidth = 1f;

        var background = rowObject.GetComponent<Image>();
        // Only the selected row during an active connect gets the stronger highlight color.
        bool isConnecting = deviceIndex == selectedDeviceIndex && connectInProgress;
        background.color = isConnecting
            ? new Color(0.62f, 0.52f, 0.92f, 0.88f)
            : new Color(0.98f, 0.94f, 0.82f, 0.18f);

        var button = rowObject.GetComponent<Button>();
        button.targetGraphic = background;
        // All rows are disabled while a connect is in progress, backing up the guard in
        // HandleDeviceSelected.
        button.interactable = !connectInProgress;
        // The lambda captures this row's index; since discoveredDevices only grows or is cleared
        // and every change rebuilds the rows, the index still points at this device when clicked.
        int capturedIndex = deviceIndex;
        button.onClick.AddListener(() => HandleDeviceSelected(capturedIndex));

        var labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.transform.SetParent(rowObject.transform, false);
        var labelRect = labelObject.GetComponent<RectTransform>();
        // Anchors stretch the label over the whole row, inset 20 units on the left and right.
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(20f, 0f);
        labelRect.offsetMax = new Vector2(-20f, 0f);

        var label = labelObject.GetComponent<TextMeshProUGUI>();
        label.text = isConnecting ? $"{DeviceDisplayName(device)}  -  connecting..." : DeviceDisplayName(device);
        label.fontSize = 23f;
        label.color = new Color(1f, 0.96f, 0.84f, 1f);
        label.alignment = TextAlignmentOptions.MidlineLeft;
        // The label does not receive raycasts, so clicks land on the row's Image and trigger the
        // Button.
        label.raycastTarget = false;
    }

    private void ClearDevices()
    {
        discoveredDevices.Clear();
        discoveredDeviceKeys.Clear();
        // Selection is reset too, since its index would refer to a cleared list.
        selectedDeviceIndex = -1;
        ClearDeviceRows();
    }

    private void ClearDeviceRows()
    {
        for (int i = deviceRows.Count - 1; i >= 0; i--)
        {
            // Unity's null check skips rows already destroyed elsewhere; Destroy itself takes
            // effect at the end of the frame.
            if (deviceRows[i] != null)
                Destroy(deviceRows[i]);
        }

        deviceRows.Clear();
    }

    private void EnsureDeviceListLayout()
    {
        if (deviceListContent == null)
            return;

        // Reuses existing layout components when present, adds only missing ones, then overwrites
        // their settings.
        var vertical = deviceListContent.GetComponent<VerticalLayoutGroup>();
        if (vertical == null)
            vertical = deviceListContent.gameObject.AddComponent<VerticalLayoutGroup>();
        vertical.spacing = 10f;
        vertical.padding = new RectOffset(0, 0, 0, 0);
        vertical.childControlWidth = true;
        // With childControlHeight on and childForceExpandHeight off, each row takes the
        // LayoutElement's 62-unit preferred height instead of sharing spare space.
        vertical.childControlHeight = true;
        vertical.childForceExpandWidth = true;
        vertical.childForceExpandHeight = false;

        var fitter = deviceListContent.GetComponent<ContentSizeFitter>();
        if (fitter == null)
            fitter = deviceListContent.gameObject.AddComponent<ContentSizeFitter>();
        // Content height follows the rows' preferred heights plus spacing, e.g. three rows give 3
        // × 62 + 2 × 10 = 206.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    }

    #endregion

    private void SetDifficultyText()
    {
        if (difficultyLabel != null)
            difficultyLabel.text = "Difficulty: Normal";
    }

    /// <summary>
    /// Each status message is also written to the Unity console with a fixed tag.
    /// </summary>
    private void SetStatus(string message)
    {
        if (statusText != null)
            statusText.text = message;

        Debug.Log($"[TaltelioTrailMainMenu] {message}", this);
    }

    private bool ShouldSuppressConnectedDevice(SELDEREX.CrossPlatformDevice device, string key)
    {
        // Suppression only applies when enabled and a device is actually connected.
        if (!suppressConnectedDevice)
            return false;

        SELDEREX.ConnectionManager connectionManager = SELDEREX.ConnectionManager.instance;
        if (connectionManager == null || !connectionManager.isConnected)
            return false;

        // An exact ordinal match on the seeded key is the main test.
        if (!string.IsNullOrEmpty(connectedDeviceScanKey) && !string.IsNullOrEmpty(key) &&
            string.Equals(key, connectedDeviceScanKey, StringComparison.Ordinal))
        {
            return true;
        }

        // When a key was seeded, a mismatch means a different device; the name comparison below is
        // only a fallback for when no key could be built.
        if (!string.IsNullOrEmpty(connectedDeviceScanKey))
            return false;

        // The fallback compares the display name case-insensitively with the connected device's
        // trimmed name.
        string connectedName = connectionManager.GetDeviceName();
        return !string.IsNullOrWhiteSpace(connectedName) &&
               string.Equals(DeviceDisplayName(device), connectedName.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private void SeedConnectedDeviceScanKey(SELDEREX.ConnectionManager manager)
    {
        // Reset first so a key from an earlier connection never outlives it.
        connectedDeviceScanKey = string.Empty;
        if (manager == null || !manager.isConnected)
            return;

        string activeDeviceId = TryGetActiveDeviceId(manager);
        string activeName = manager.GetDeviceName();
        // Both parts are required; if either is blank the key stays empty and suppression falls
        // back to names.
        if (!string.IsNullOrWhiteSpace(activeDeviceId) && !string.IsNullOrWhiteSpace(activeName))
            connectedDeviceScanKey = BuildDeviceKeyFromParts(activeName.Trim(), activeDeviceId.Trim());
    }

    private static string TryGetActiveDeviceId(SELDEREX.ConnectionManager manager)
    {
        if (manager == null)
            return string.Empty;

        try
        {
            // The method is looked up by name at runtime with no parameters; if it doesn't exist,
            // method is null and the result is empty.
            MethodInfo method = manager.GetType().GetMethod("GetActiveDeviceId", Type.EmptyTypes);
            // A non-string return value also yields empty through the as cast.
            return method?.Invoke(manager, null) as string ?? string.Empty;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[TaltelioTrailMainMenu] Could not resolve active BLE device id: {ex.Message}");
            return string.Empty;
        }
    }

    private static string BuildDeviceKey(SELDEREX.CrossPlatformDevice device)
    {
        if (device == null)
            return string.Empty;

        // Identity prefers the trimmed deviceId, then the native reference's ToString, then
        // "null"; e.g. name "Pad" with id " abc " gives "Pad|abc".
        string deviceId = string.IsNullOrWhiteSpace(device.deviceId) ? string.Empty : device.deviceId.Trim();
        string nativeRef = device.nativeDeviceRef != null ? device.nativeDeviceRef.ToString() : "null";
        string identity = !string.IsNullOrEmpty(deviceId) ? deviceId : nativeRef;
        return BuildDeviceKeyFromParts(DeviceDisplayName(device), identity);
    }

    private static string BuildDeviceKeyFromParts(string deviceName, string identity)
    {
        // Blank parts are replaced with defaults, so the result always has the form name|identity.
        string normalizedName = string.IsNullOrWhiteSpace(deviceName) ? "Quarira Device" : deviceName.Trim();
        string normalizedIdentity = string.IsNullOrWhiteSpace(identity) ? "null" : identity.Trim();
        return $"{normalizedName}|{normalizedIdentity}";
    }

    private static string DeviceDisplayName(SELDEREX.CrossPlatformDevice device)
    {
        // ResolveRawDeviceName already substitutes the default name for blank names.
        string rawName = ResolveRawDeviceName(device);
        if (string.IsNullOrWhiteSpace(rawName))
            return "Quarira Device";

        // Only names that pass ShouldPrefixIonDeviceName get the fixed prefix added.
        if (!ShouldPrefixIonDeviceName(rawName))
            return rawName;

        return "ION " + rawName;
    }

    private static string ResolveRawDeviceName(SELDEREX.CrossPlatformDevice device)
    {
        if (device != null && !string.IsNullOrWhiteSpace(device.deviceName))
            return device.deviceName.Trim();

        return "Quarira Device";
    }

    private static bool ShouldPrefixIonDeviceName(string rawName)
    {
        if (string.IsNullOrWhiteSpace(rawName))
            return false;

        // Names that already carry the prefix are left alone, so it is never doubled.
        if (rawName.StartsWith("ION ", StringComparison.OrdinalIgnoreCase))
            return false;

        // Only names starting with V4, in any case, qualify.
        if (!rawName.StartsWith("V4", StringComparison.OrdinalIgnoreCase))
            return false;

        bool hasDigit = false;
        // Scans from index 2: the rest must contain at least one digit and may only hold letters,
        // digits, hyphens, underscores and whitespace; e.g. "v4-17" qualifies, "V4" and "V4 ab"
        // have no digit, and "V4.1" fails on the dot.
        for (int i = 2; i < rawName.Length; i++)
        {
            char c = rawName[i];
            if (char.IsDigit(c))
            {
                hasDigit = true;
                continue;
            }

            if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && !char.IsWhiteSpace(c))
                return false;
        }

        return hasDigit;
    }
}
