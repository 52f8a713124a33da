/*
 * Runs the connection step of desktop setup. A deferred coroutine starts the connect flow for the
 * current mode, first preparing serial-only mode when that applies. The manual Bluetooth LE path
 * scans and keeps a de-duplicated list of found devices, and builds a scrollable list UI in code
 * when first needed. Picking a row connects to that device, first disconnecting any current link
 * if configured to. Every list index counts rows, and an optional USB serial row always sits at
 * row 0 ahead of the BLE devices. Scan, selection and connect progress are shared between methods
 * through the manualBle* flags, selectedDetectedDeviceIndex and the paired
 * discoveredBleDevices/discoveredBleDeviceKeys collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using SELDEREX;
using SELDEREX.API;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    /// <summary>
    /// Waits one frame, then gives up if the page has left the Connecting state in the meantime. In
    /// serial-only mode it first asks the connection manager to prepare for serial auto-connect,
    /// optionally waits the settle time in real time and checks the state again. Only then does it
    /// call TryStartConnectFlowForCurrentMode.
    /// </summary>
    private IEnumerator DeferredConnectFlow()
    {
        // Allow the freshly activated setup screen to stabilize before switching
        // the desktop scan manager into BLE/Serial mode and performing any blocking reset work.
        yield return null;
        // Cleared once the deferral frame has passed, so the field no longer refers to this
        // routine while it carries on.
        deferredConnectRoutine = null;

        // The user may have left the page during the yielded frame, so the state is checked before
        // any connection work.
        if (currentPageState != DesktopSetupState.Connecting)
        {
            yield break;
        }

        if (IsSerialOnlyConnectMode())
        {
            EnsureConnectionManagerReady();
            Debug.Log("[DesktopSetupFlowController] Preparing serial-only connection; canceling pending BLE/native connection work.");
            ConnectionManager.instance?.PrepareForSerialAutoConnect();

            if (desktopDeviceSwitchDisconnectSettleSeconds > 0f)
            {
                yield return new WaitForSecondsRealtime(desktopDeviceSwitchDisconnectSettleSeconds);
                // Real-time waits go on while Time.timeScale is zero, and the page may change
                // during the wait, so the state is checked again.
                if (currentPageState != DesktopSetupState.Connecting)
                {
                    yield break;
                }
            }
        }

        TryStartConnectFlowForCurrentMode();
    }

    /// <summary>
    /// Starts or restarts discovery for the manual BLE list. With clearExisting false, devices
    /// already found stay listed and are only added to. Without a connection manager it logs an
    /// error and stops. If BLE is unavailable it opens the Bluetooth prompt instead.
    /// </summary>
    private void TryStartManualBleScan(bool clearExisting)
    {
        EnsureConnectionManagerReady();

        if (ConnectionManager.instance == null)
        {
            Debug.LogError("[DesktopSetupFlowController] ConnectionManager.instance is null. Cannot start BLE device discovery.");
            return;
        }

        if (!IsBleAvailable())
        {
            // force reapplies visibility even when this modal is already the current one.
            SetModalState(DesktopSetupModal.BluetoothPrompt, true);
            return;
        }

        SetPendingOnboardingConnectionPreference(QuariraPreferredTransport.BLE);
        EnsureDetectedDevicesUi();
        EnsureDetectedDeviceRowPrefab();
        // Records the currently connected BLE device's key so HandleDetectedDeviceFound can hide
        // it from the results.
        SeedConnectedDeviceScanKeyFromConnectionManager();

        if (clearExisting)
        {
            discoveredBleDevices.Clear();
            discoveredBleDeviceKeys.Clear();
            // -1 means no row is selected; every row index is 0 or more.
            selectedDetectedDeviceIndex = -1;
            manualBlePairingSucceeded = false;
        }

        // Stopping any running scan first lets this method restart discovery cleanly when it is
        // called again.
        ConnectionManager.instance.StopScan();
        manualBleScanActive = true;
        manualBleConnectInProgress = false;
        manualBlePairingSucceeded = false;
        manualBleListVisible = true;
        StopConnectTimeout();
        ConnectionManager.instance.ONBLEStartScan?.Invoke();
        // A saved BLE auto-connect that has begun replaces the plain scan-mode Init. Otherwise the
        // auto-connect target is cleared so Init(BLE) only scans.
        if (!TryBeginSavedBleAutoConnectFromConnectionPage())
        {
            ConnectionManager.instance.ClearBleAutoConnectTarget();
            ConnectionManager.instance.Init(DeviceState.BLE);
        }
        RefreshDetectedDeviceRows();
    }

    /// <summary>
    /// Returns true only in the ReconnectFallback runtime mode with saved preferences in use, when
    /// the preferences hold an auto-reconnect target whose preferred device state is BLE and the
    /// preferred connection actually started.
    /// </summary>
    private bool TryBeginSavedBleAutoConnectFromConnectionPage()
    {
        if (runtimeMode != SetupRuntimeMode.ReconnectFallback || !reconnectFlowUsesSavedPreferences)
        {
            return false;
        }

        QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
        if (preferences == null || !preferences.HasAutoReconnectTarget() || preferences.ResolvePreferredDeviceState() != DeviceState.BLE)
        {
            return false;
        }

        bool started = preferences.TryBeginPreferredConnection();
        if (started)
        {
            Debug.Log("[DesktopSetupFlowController] Connection page is auto-connecting to the saved BLE device.");
        }
        return started;
    }

    /// <summary>
    /// Loads the row prefab from Resources only once it has been found. If the load fails the field
    /// stays null and the next call tries again.
    /// </summary>
    private void EnsureDetectedDeviceRowPrefab()
    {
        if (detectedDeviceRowPrefab != null)
        {
            return;
        }

        GameObject rowPrefab = Resources.Load<GameObject>(DetectedDeviceRowPrefabResourcePath);
        if (rowPrefab != null)
        {
            detectedDeviceRowPrefab = rowPrefab.GetComponent<MobileDetectedDeviceRowView>();
        }

        if (detectedDeviceRowPrefab == null)
        {
            Debug.LogWarning("[DesktopSetupFlowController] Missing detected device row prefab. Desktop detected-device list will be empty.");
        }
    }

    /// <summary>
    /// clearSelection resets the connect flags and the selected row. clearDiscoveredDevices empties
    /// the device list and its key set together, keeping them in step. The rows are redrawn either
    /// way.
    /// </summary>
    private void StopDetectedDeviceScan(bool clearSelection, bool clearDiscoveredDevices)
    {
        if (ConnectionManager.instance != null)
        {
            ConnectionManager.instance.StopScan();
        }

        manualBleScanActive = false;
        if (clearSelection)
        {
            manualBleConnectInProgress = false;
            manualBlePairingSucceeded = false;
            selectedDetectedDeviceIndex = -1;
        }

        if (clearDiscoveredDevices)
        {
            discoveredBleDevices.Clear();
            discoveredBleDeviceKeys.Clear();
        }

        RefreshDetectedDeviceRows();
    }

    /// <summary>
    /// During a firmware restart scan, results go to the restart handler instead. Otherwise a
    /// device is only added while the manual BLE list is active and visible on the Connecting page.
    /// </summary>
    private void HandleDetectedDeviceFound(CrossPlatformDevice device)
    {
        if (firmwareRestartScanActive && currentPageState == DesktopSetupState.FirmwareRestarting)
        {
            HandleFirmwareRestartDeviceFound(device);
            return;
        }

        if (!ShouldUseManualBleSelectionForCurrentFlow() ||
            currentPageState != DesktopSetupState.Connecting ||
            !manualBleScanActive ||
            !manualBleListVisible)
        {
            return;
        }

        string deviceKey = BuildDetectedDeviceKey(device);
        // Hides the device that is already connected, so it isn't offered for a new connection.
        if (ShouldSuppressConnectedDeviceScanResult(device, deviceKey))
        {
            return;
        }
        // Add returns false when the key is already present, e.g. a second advertisement for
        // "Band|AB12", so each device is listed once.
        if (!discoveredBleDeviceKeys.Add(deviceKey))
        {
            return;
        }

        discoveredBleDevices.Add(device);
        // true scrolls the list to the bottom, where the new row was appended.
        RefreshDetectedDeviceRows(true);
    }

    /// <summary>
    /// rowIndex counts the USB row. With the USB row shown, row 3 maps to discoveredBleDevices[2].
    /// Clicks are ignored while a connect is already in progress.
    /// </summary>
    private void HandleDetectedDeviceSelected(int rowIndex)
    {
        if (!ShouldUseManualBleSelectionForCurrentFlow() ||
            currentPageState != DesktopSetupState.Connecting ||
            manualBleConnectInProgress ||
            rowIndex < 0)
        {
            return;
        }

        if (IsUsbFallbackDetectedDeviceRow(rowIndex))
        {
            StartUsbFallbackConnect("USB detected-device row selected");
            return;
        }

        int deviceIndex = rowIndex - GetUsbFallbackDetectedDeviceRowCount();
        if (deviceIndex < 0 || deviceIndex >= discoveredBleDevices.Count)
        {
            return;
        }

        EnsureConnectionManagerReady();
        if (ConnectionManager.instance == null)
        {
            return;
        }

        // The row index, not the device index, is stored, because RefreshDetectedDeviceRows
        // compares it with row positions.
        selectedDetectedDeviceIndex = rowIndex;
        SetPendingOnboardingConnectionPreference(QuariraPreferredTransport.BLE);
        manualBleConnectInProgress = true;
        manualBlePairingSucceeded = false;
        ConnectionManager.instance.ClearBleAutoConnectTarget();

        // Neither the selection nor the list is cleared, so the chosen row stays on screen showing
        // its in-progress state.
        StopDetectedDeviceScan(false, false);
        StartConnectTimeout();
        ApplyCopyForState(currentPageState);
        RefreshDetectedDeviceRows();
        ConnectToDetectedBleDevice(discoveredBleDevices[deviceIndex]);
    }

    /// <summary>
    /// Stops any earlier switch routine first so only one can run at once. A null manager or device
    /// aborts the attempt, which may restart the scan. When the disconnect-first option is set and
    /// a link exists or is being made, the connect goes through
    /// DisconnectThenConnectDetectedBleDevice.
    /// </summary>
    private void ConnectToDetectedBleDevice(CrossPlatformDevice device)
    {
        StopDesktopDeviceSwitchRoutine();

        if (ConnectionManager.instance == null || device == null)
        {
            AbortManualDeviceConnectAttempt();
            return;
        }

        if (disconnectConnectedDesktopDeviceBeforeNewConnect &&
            (IsManagerConnected() || ConnectionManager.instance.IsConnectingInProgress()))
        {
            switchingDesktopDeviceBeforeConnect = true;
            desktopDeviceSwitchRoutine = StartCoroutine(DisconnectThenConnectDetectedBleDevice(device));
            return;
        }

        ConnectionManager.instance.ConnectToDevice(device.nativeDeviceRef);
    }

    /// <summary>
    /// Disconnects an existing link or cancels a pending auto-connect, then polls each frame until
    /// neither remains. The deadline is never under 0.25 s: a setting of 0 still waits up to 0.25
    /// s. ConnectionManager.instance is read again after each frame in case it was replaced.
    /// </summary>
    private IEnumerator DisconnectThenConnectDetectedBleDevice(CrossPlatformDevice device)
    {
        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null || device == null)
        {
            AbortManualDeviceConnectAttempt();
            yield break;
        }

        if (IsManagerConnected())
        {
            manager.Disconnect();
        }
        else if (manager.IsConnectingInProgress())
        {
            manager.CancelGlobalAutoConnect();
        }

        float deadline = Time.unscaledTime + Mathf.Max(0.25f, desktopDeviceSwitchDisconnectTimeoutSeconds);
        while (manager != null && (IsManagerConnected() || manager.IsConnectingInProgress()) && Time.unscaledTime < deadline)
        {
            yield return null;
            manager = ConnectionManager.instance;
        }

        // Still busy at the deadline: the switch is abandoned and the manual attempt aborted,
        // which returns the page to scanning.
        if (manager != null && (IsManagerConnected() || manager.IsConnectingInProgress()))
        {
            Debug.LogWarning("[DesktopSetupFlowController] Timed out settling the current connection attempt before switching desktop devices.");
            desktopDeviceSwitchRoutine = null;
            switchingDesktopDeviceBeforeConnect = false;
            AbortManualDeviceConnectAttempt();
            yield break;
        }

        if (desktopDeviceSwitchDisconnectSettleSeconds > 0f)
        {
            yield return new WaitForSecondsRealtime(desktopDeviceSwitchDisconnectSettleSeconds);
        }

        // The user may have left the page, or the attempt may have been aborted during the waits.
        // Then it stops without connecting and without aborting again.
        if (!manualBleConnectInProgress || currentPageState != DesktopSetupState.Connecting)
        {
            desktopDeviceSwitchRoutine = null;
            switchingDesktopDeviceBeforeConnect = false;
            yield break;
        }

        EnsureConnectionManagerReady();
        manager = ConnectionManager.instance;
        if (manager == null)
        {
            desktopDeviceSwitchRoutine = null;
            switchingDesktopDeviceBeforeConnect = false;
            AbortManualDeviceConnectAttempt();
            yield break;
        }

        desktopDeviceSwitchRoutine = null;
        manager.ConnectToDevice(device.nativeDeviceRef);
    }

    /// <summary>
    /// Clears the selection and the connect timeout. Still on the Connecting page in manual mode,
    /// it restarts the scan without clearing the list, so devices already found stay listed.
    /// Otherwise it only redraws the rows.
    /// </summary>
    private void AbortManualDeviceConnectAttempt()
    {
        manualBleConnectInProgress = false;
        manualBlePairingSucceeded = false;
        selectedDetectedDeviceIndex = -1;
        StopConnectTimeout();

        if (currentPageState == DesktopSetupState.Connecting && ShouldUseManualBleSelectionForCurrentFlow())
        {
            TryStartManualBleScan(false);
            ApplyCopyForState(currentPageState);
            ApplyVisibility();
            return;
        }

        RefreshDetectedDeviceRows();
    }

    /// <summary>
    /// Builds the list hierarchy in code: root, then a heading Text and a ScrollRect, then a
    /// Viewport with an Image and RectMask2D, then a Content with a vertical layout and a size
    /// fitter. It returns early when the root already sits under contentPrimaryRect, so repeated
    /// calls build it only once. The root starts hidden.
    /// </summary>
    private void EnsureDetectedDevicesUi()
    {
        if (contentPrimaryRect == null)
        {
            return;
        }

        if (detectedDevicesRootRect != null && detectedDevicesRootRect.parent == contentPrimaryRect)
        {
            return;
        }

        // Reuses the description text's font so the heading matches it, falling back to Unity's
        // built-in legacy runtime font.
        Font labelFont = mainDescriptionText != null && mainDescriptionText.font != null
            ? mainDescriptionText.font
            : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        GameObject rootObject = new GameObject("Detected Devices", typeof(RectTransform));
        rootObject.transform.SetParent(contentPrimaryRect, false);
        detectedDevicesRootRect = rootObject.GetComponent<RectTransform>();
        // Places the root last among its siblings, so it draws above the page's other content.
        detectedDevicesRootRect.SetSiblingIndex(contentPrimaryRect.childCount - 1);

        GameObject headingObject = new GameObject("Detected Devices Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
        headingObject.transform.SetParent(detectedDevicesRootRect, false);
        detectedDevicesHeadingText = headingObject.GetComponent<Text>();
        detectedDevicesHeadingText.font = labelFont;
        detectedDevicesHeadingText.fontSize = 14;
        detectedDevicesHeadingText.fontStyle = FontStyle.Normal;
        detectedDevicesHeadingText.alignment = TextAnchor.MiddleLeft;
        detectedDevicesHeadingText.color = DetectedDevicesLabelColor;
        detectedDevicesHeadingText.raycastTarget = false;
        detectedDevicesHeadingText.horizontalOverflow = HorizontalWrapMode.Wrap;
        detectedDevicesHeadingText.verticalOverflow = VerticalWrapMode.Truncate;
        detectedDevicesHeadingText.text = detectedDevicesHeading;

        GameObject scrollObject = new GameObject("Detected Devices Scroll View", typeof(RectTransform), typeof(ScrollRect));
        scrollObject.transform.SetParent(detectedDevicesRootRect, false);
        detectedDevicesScrollRect = scrollObject.GetComponent<ScrollRect>();
        detectedDevicesScrollRect.horizontal = false;
        detectedDevicesScrollRect.vertical = true;
        detectedDevicesScrollRect.movementType = ScrollRect.MovementType.Clamped;
        detectedDevicesScrollRect.scrollSensitivity = 24f;

        GameObject viewportObject = new GameObject("Viewport", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(RectMask2D));
        viewportObject.transform.SetParent(scrollObject.transform, false);
        detectedDevicesViewportRect = viewportObject.GetComponent<RectTransform>();
        Graphic viewportGraphic = viewportObject.GetComponent<Image>();
        viewportGraphic.color = DetectedDevicesViewportColor;
        // The viewport image takes raycasts so drags on empty list space still scroll the list.
        // RectMask2D clips rows outside it.
        viewportGraphic.raycastTarget = true;

        GameObject contentObject = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        contentObject.transform.SetParent(viewportObject.transform, false);
        detectedDevicesContentRect = contentObject.GetComponent<RectTransform>();
        VerticalLayoutGroup layout = contentObject.GetComponent<VerticalLayoutGroup>();
        layout.spacing = detectedDevicesRowGap;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = false;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        ContentSizeFitter fitter = contentObject.GetComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        // Content grows to its rows' preferred height and is anchored at the top. That height sets
        // the scroll range.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        detectedDevicesScrollRect.viewport = detectedDevicesViewportRect;
        detectedDevicesScrollRect.content = detectedDevicesContentRect;
        StretchToParent(detectedDevicesViewportRect);

        detectedDevicesContentRect.anchorMin = new Vector2(0f, 1f);
        detectedDevicesContentRect.anchorMax = new Vector2(1f, 1f);
        detectedDevicesContentRect.pivot = new Vector2(0.5f, 1f);
        detectedDevicesContentRect.anchoredPosition = Vector2.zero;
        detectedDevicesContentRect.sizeDelta = Vector2.zero;

        detectedDevicesRootRect.gameObject.SetActive(false);
    }

    /// <summary>
    /// Puts the section below the main texts. Example: parent 600 high, texts 200, top gap 16 and
    /// bottom padding 24 leave 360, which a preferred height of 320 clamps to 320. With a header
    /// gap of 8 the scroll view is then max(140, 320-20-8) = 292 high.
    /// </summary>
    private void UpdateDetectedDevicesLayout()
    {
        if (detectedDevicesRootRect == null || contentPrimaryRect == null)
        {
            return;
        }

        // Layout is rebuilt before measuring, so the text group's height reflects its current
        // text.
        Canvas.ForceUpdateCanvases();
        if (mainTextsGroupRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(mainTextsGroupRect);
        }

        float mainTextsBottom = mainTextsGroupRect != null ? mainTextsGroupRect.rect.height : 0f;
        // Width is the larger of the preferred width and the ratio share of the parent, capped at
        // the parent's width.
        float width = Mathf.Min(
            Mathf.Max(detectedDevicesPreferredSize.x, contentPrimaryRect.rect.width * DetectedDevicesDesktopWidthRatio),
            contentPrimaryRect.rect.width);
        const float titleHeight = 20f;
        const float minimumListHeight = 140f;
        const float minimumSectionHeight = 208f;
        float preferredSectionHeight = detectedDevicesPreferredSize.y;
        float height = Mathf.Clamp(contentPrimaryRect.rect.height - mainTextsBottom - detectedDevicesTopGap - detectedDevicesBottomPadding, minimumSectionHeight, preferredSectionHeight);
        float scrollHeight = Mathf.Max(minimumListHeight, height - titleHeight - detectedDevicesHeaderGap);

        SetTopLeft(detectedDevicesRootRect, 0f, mainTextsBottom + detectedDevicesTopGap, width, titleHeight + detectedDevicesHeaderGap + scrollHeight);

        RectTransform labelRect = detectedDevicesHeadingText != null ? detectedDevicesHeadingText.rectTransform : null;
        if (labelRect != null)
        {
            SetTopLeft(labelRect, 0f, 0f, width, titleHeight);
        }

        RectTransform scrollRect = detectedDevicesScrollRect != null ? detectedDevicesScrollRect.transform as RectTransform : null;
        if (scrollRect != null)
        {
            SetTopLeft(scrollRect, 0f, titleHeight + detectedDevicesHeaderGap, width, scrollHeight);
        }
    }

    /// <summary>
    /// Gives row i the USB row when i is below the USB row count, and otherwise the BLE device at i
    /// minus that count. The heading shows a count only above three rows, e.g. "(5)" for five rows.
    /// Rows past the total are hidden rather than removed.
    /// </summary>
    private void RefreshDetectedDeviceRows(bool revealNewestDevice = false)
    {
        if (detectedDevicesContentRect == null)
        {
            return;
        }

        int usbFallbackRowCount = GetUsbFallbackDetectedDeviceRowCount();
        int totalRowCount = usbFallbackRowCount + discoveredBleDevices.Count;
        if (detectedDevicesHeadingText != null)
        {
            detectedDevicesHeadingText.text = totalRowCount > 3
                ? string.Format("{0} ({1})", detectedDevicesHeading, totalRowCount)
                : detectedDevicesHeading;
        }

        EnsureDetectedDeviceRowCapacity(totalRowCount);

        for (int i = 0; i < detectedDeviceRows.Count; i++)
        {
            MobileDetectedDeviceRowView row = detectedDeviceRows[i];
            bool hasDevice = i < totalRowCount;
            row.gameObject.SetActive(hasDevice);
            if (!hasDevice)
            {
                continue;
            }

            bool isUsbFallbackRow = i < usbFallbackRowCount;
            int bleDeviceIndex = i - usbFallbackRowCount;
            row.ResolveBindings();
            if (row.DeviceNameText != null)
            {
                row.DeviceNameText.text = isUsbFallbackRow
                    ? GetUsbFallbackDetectedDeviceDisplayName()
                    : GetDetectedDeviceDisplayName(discoveredBleDevices[bleDeviceIndex]);
            }

            Button primaryButton = row.EnsurePrimaryActionButton();
            if (primaryButton != null)
            {
                // A per-iteration copy is needed because a C# for-loop variable is shared by all
                // lambdas; capturing i would give every button the final value.
                int capturedIndex = i;
                RebindButton(primaryButton, delegate { HandleDetectedDeviceSelected(capturedIndex); });
            }

            if (row.ConnectButton != null && row.ConnectButton != primaryButton)
            {
                int capturedIndex = i;
                RebindButton(row.ConnectButton, delegate { HandleDetectedDeviceSelected(capturedIndex); });
            }

            bool hasSelection = manualBleConnectInProgress || manualBlePairingSucceeded;
            bool selected = i == selectedDetectedDeviceIndex;
            // Rows are clickable only while nothing is connecting or paired, on the Connecting
            // page with the list visible.
            bool interactable = !hasSelection &&
                                currentPageState == DesktopSetupState.Connecting &&
                                manualBleListVisible;
            row.SetActionInteractable(interactable);
            // The in-progress and success visuals show only on the selected row. The last flag is
            // true for every row when nothing is selected, and otherwise only for the selected
            // row.
            row.SetStatusVisual(
                manualBleConnectInProgress && selected,
                manualBlePairingSucceeded && selected,
                !hasSelection || selected);

            RectTransform rowRect = row.transform as RectTransform;
            if (rowRect != null)
            {
                LayoutElement rowLayout = row.GetComponent<LayoutElement>();
                if (rowLayout == null)
                {
                    rowLayout = row.gameObject.AddComponent<LayoutElement>();
                }
                // A fixed 62-unit height, set on both the LayoutElement and the rect, because the
                // layout group doesn't control child height.
                rowLayout.preferredHeight = 62f;
                rowLayout.minHeight = 62f;
                rowLayout.flexibleWidth = 1f;

                rowRect.anchorMin = new Vector2(0f, 1f);
                rowRect.anchorMax = new Vector2(1f, 1f);
                rowRect.pivot = new Vector2(0.5f, 1f);
                rowRect.sizeDelta = new Vector2(0f, 62f);
            }
        }

        // Rebuilds at once so the size fitter's new height is in place before the scroll position
        // is set below.
        LayoutRebuilder.ForceRebuildLayoutImmediate(detectedDevicesContentRect);

        if (revealNewestDevice && detectedDevicesScrollRect != null)
        {
            // A normalized position of 0 is the bottom of a vertical ScrollRect.
            detectedDevicesScrollRect.verticalNormalizedPosition = 0f;
        }
    }

    /// <summary>
    /// Grows the pool by instantiating the prefab and shrinks it by destroying from the end.
    /// Without a prefab it changes nothing, so the pool can have fewer than targetCount rows.
    /// </summary>
    private void EnsureDetectedDeviceRowCapacity(int targetCount)
    {
        EnsureDetectedDeviceRowPrefab();
        if (detectedDeviceRowPrefab == null)
        {
            return;
        }

        while (detectedDeviceRows.Count < targetCount)
        {
            MobileDetectedDeviceRowView row = Instantiate(detectedDeviceRowPrefab, detectedDevicesContentRect);
            row.name = "Container Desktop Detected Device";
            detectedDeviceRows.Add(row);
        }

        for (int i = detectedDeviceRows.Count - 1; i >= targetCount; i--)
        {
            if (detectedDeviceRows[i] != null)
            {
                Destroy(detectedDeviceRows[i].gameObject);
            }
            detectedDeviceRows.RemoveAt(i);
        }
    }

    private bool IsUsbFallbackDetectedDeviceRow(int rowIndex)
    {
        return GetUsbFallbackDetectedDeviceRowCount() > 0 && rowIndex == 0;
    }

    private int GetUsbFallbackDetectedDeviceRowCount()
    {
        return ShouldShowUsbFallbackDetectedDeviceRow() ? 1 : 0;
    }

    /// <summary>
    /// The USB row is shown when a serial link is already up or at least one supported serial port
    /// is listed. It is worked out again on every call, so the row offset can change between a
    /// click and a later call.
    /// </summary>
    private bool ShouldShowUsbFallbackDetectedDeviceRow()
    {
        if (!showUsbFallbackDetectedDeviceRow || !IsUsbFallbackSupportedOnCurrentPlatform())
        {
            return false;
        }

        EnsureConnectionManagerReady();
        if (ConnectionManager.instance == null)
        {
            return false;
        }

        if (ConnectionManager.instance.IsSerialConnected)
        {
            return true;
        }

        string[] ports = ConnectionManager.instance.GetAvailableSupportedSerialPorts();
        return ports != null && ports.Length > 0;
    }

    private string GetUsbFallbackDetectedDeviceDisplayName()
    {
        if (!string.IsNullOrWhiteSpace(usbFallbackDetectedDeviceName))
        {
            return usbFallbackDetectedDeviceName.Trim();
        }

        return "USB Serial";
    }

    /// <summary>
    /// Returns true on every platform as written, so only the setting and the port check decide.
    /// </summary>
    private static bool IsUsbFallbackSupportedOnCurrentPlatform()
    {
        return true;
    }

    private static void StretchToParent(RectTransform rect)
    {
        if (rect == null)
        {
            return;
        }

        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Anchors and pivots the rect at the parent's top-left corner. top is measured downward, so
    /// top 236 gives anchoredPosition y = -236.
    /// </summary>
    private static void SetTopLeft(RectTransform rect, float left, float top, float width, float height)
    {
        if (rect == null)
        {
            return;
        }

        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(left, -top);
        rect.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// Identity is the trimmed deviceId, or else the native reference's ToString(), or "null" when
    /// that is missing. A null device gives an empty key.
    /// </summary>
    private static string BuildDetectedDeviceKey(CrossPlatformDevice device)
    {
        if (device == null)
        {
            return string.Empty;
        }

        string deviceId = string.IsNullOrWhiteSpace(device.deviceId) ? string.Empty : device.deviceId.Trim();
        string refText = device.nativeDeviceRef != null ? device.nativeDeviceRef.ToString() : "null";
        string identity = !string.IsNullOrEmpty(deviceId) ? deviceId : refText;
        return BuildDetectedDeviceKeyFromParts(GetDetectedDeviceDisplayName(device), identity);
    }

    /// <summary>
    /// Joins the name and identity with "|". Blank parts get defaults: ("  Band ", "") gives
    /// "Band|null".
    /// </summary>
    private static string BuildDetectedDeviceKeyFromParts(string deviceName, string identity)
    {
        string normalizedName = string.IsNullOrWhiteSpace(deviceName) ? "Quarira Device" : deviceName.Trim();
        string normalizedIdentity = string.IsNullOrWhiteSpace(identity) ? "null" : identity.Trim();
        return normalizedName + "|" + normalizedIdentity;
    }

    /// <summary>
    /// The same default name is used for display and keys, so nameless devices still get stable
    /// keys.
    /// </summary>
    private static string GetDetectedDeviceDisplayName(CrossPlatformDevice device)
    {
        if (device == null)
        {
            return "Quarira Device";
        }

        return string.IsNullOrWhiteSpace(device.deviceName)
            ? "Quarira Device"
            : device.deviceName.Trim();
    }

    /// <summary>
    /// Turns the stored row index back into a BLE index by removing the USB row offset. USB and
    /// out-of-range selections leave the key unchanged.
    /// </summary>
    private void RememberConnectedDeviceForDetectedScanFilter()
    {
        int deviceIndex = selectedDetectedDeviceIndex - GetUsbFallbackDetectedDeviceRowCount();
        if (deviceIndex >= 0 && deviceIndex < discoveredBleDevices.Count)
        {
            connectedDetectedDeviceKey = BuildDetectedDeviceKey(discoveredBleDevices[deviceIndex]);
        }
    }

    /// <summary>
    /// Sets the key only while BLE is connected and both the active id and name are non-blank.
    /// Otherwise any earlier key is kept.
    /// </summary>
    private void SeedConnectedDeviceScanKeyFromConnectionManager()
    {
        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null || !manager.IsBleConnected)
        {
            return;
        }

        string activeDeviceId = TryGetActiveDeviceId(manager);
        string activeDeviceName = manager.GetDeviceName();
        if (!string.IsNullOrWhiteSpace(activeDeviceId) && !string.IsNullOrWhiteSpace(activeDeviceName))
        {
            connectedDetectedDeviceKey = BuildDetectedDeviceKeyFromParts(activeDeviceName, activeDeviceId);
        }
    }

    /// <summary>
    /// Checks in order: the device id against the active id, ignoring case; then the full key
    /// against the remembered key, exact match. If a remembered key exists but didn't match, the
    /// device is shown. Only without a key does it match by display name, ignoring the generic
    /// "Quarira Device" name.
    /// </summary>
    private bool ShouldSuppressConnectedDeviceScanResult(CrossPlatformDevice device, string key)
    {
        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null || !manager.IsBleConnected)
        {
            return false;
        }

        string activeDeviceId = TryGetActiveDeviceId(manager);
        string deviceId = device != null && !string.IsNullOrWhiteSpace(device.deviceId) ? device.deviceId.Trim() : string.Empty;
        if (!string.IsNullOrEmpty(activeDeviceId) &&
            !string.IsNullOrEmpty(deviceId) &&
            string.Equals(deviceId, activeDeviceId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrEmpty(connectedDetectedDeviceKey) &&
            !string.IsNullOrEmpty(key) &&
            string.Equals(key, connectedDetectedDeviceKey, StringComparison.Ordinal))
        {
            return true;
        }

        if (!string.IsNullOrEmpty(connectedDetectedDeviceKey))
        {
            return false;
        }

        string connectedName = manager.GetDeviceName();
        return !string.IsNullOrWhiteSpace(connectedName) &&
               !string.Equals(connectedName.Trim(), "Quarira Device", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(GetDetectedDeviceDisplayName(device), connectedName.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks the method up by reflection: a public, parameterless GetActiveDeviceId on the
    /// manager's runtime type. A missing method, a non-string result or a thrown error all give an
    /// empty string.
    /// </summary>
    private static string TryGetActiveDeviceId(ConnectionManager manager)
    {
        if (manager == null)
        {
            return string.Empty;
        }

        try
        {
            MethodInfo method = manager.GetType().GetMethod("GetActiveDeviceId", Type.EmptyTypes);
            object value = method?.Invoke(manager, null);
            return value as string ?? string.Empty;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[DesktopSetupFlowController] Could not resolve active BLE device id: " + exception.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Skips the visibility pass when the modal is unchanged, unless force is set.
    /// </summary>
    private void SetModalState(DesktopSetupModal newModal, bool force = false)
    {
        if (!force && currentModalState == newModal)
        {
            return;
        }

        currentModalState = newModal;
        ApplyVisibility();
    }
}
