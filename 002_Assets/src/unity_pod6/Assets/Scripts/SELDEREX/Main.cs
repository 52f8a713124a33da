/*
 * Handles the button presses and other user inputs of a mobile onboarding and home flow, and most
 * handlers end by choosing the next `Page` through `SetPage`. Picking a scanned device cancels any
 * pending auto-reconnect target, then connects either at once or through a coroutine that first
 * disconnects the current device and waits for it to settle. The calibration flow runs from
 * positioning to flower check to intensity, and then to the page recorded in
 * `calibrationCompletionPage`; `StartCalibrationFlow` must set that page and `calibrationExitPage`
 * before the close and proceed handlers read them. The selected intensity is clamped to 1–4, saved
 * to `PlayerPrefs` and turned into `GlobalIntensityScalar`. Intensity buttons mark their selected
 * state by swapping sprites, and that state can be copied from template buttons.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    private void ContinueAfterPhoneSettingReturnIfNeeded()
    {
        // Does nothing until the controller is initialized and at least one of the three
        // settings-return flags is set. Otherwise it clears all three flags together and takes no
        // other action.
        if (!initialized || (!pendingPermissionSettingsReturn && !pendingBluetoothSettingReturn && !pendingLocationSettingReturn))
        {
            return;
        }

        pendingPermissionSettingsReturn = false;
        pendingBluetoothSettingReturn = false;
        pendingLocationSettingReturn = false;
    }

    private static bool TryOpenAndroidBluetoothEnablePrompt()
    {
        // Returns false for every call, so callers always take the path where the prompt did not
        // open.
        return false;
    }

    private static bool OpenAndroidSettings(string action)
    {
        // Ignores `action` and always reports that the settings screen did not open.
        return false;
    }

    private static bool OpenPlatformAppSettings()
    {
        // Always returns false, so callers act as if the app settings screen could not be opened.
        return false;
    }

    private void HandleScanningBackPressed()
    {
        // Evaluated before the cancellation below, so it reflects whether this scan began as a
        // saved-preferences reconnect while no device was connected.
        bool removingSessionReconnect = reconnectScanUsesSavedPreferences && !IsManagerConnected();
        // An in-flight connect to a picked row is cancelled before leaving. The manager is
        // disconnected only if it has not connected yet, so an established link is kept. Setting
        // the timeout to -1 turns off the connect UI timeout.
        if (connectingSelected)
        {
            StopMobileDeviceSwitchRoutine();
            SELDEREX.ConnectionManager cancelManager = GetManager();
            if (cancelManager != null && !cancelManager.isConnected)
            {
                cancelManager.Disconnect();
            }

            connectingSelected = false;
            selectedDeviceIndex = -1;
            connectUiTimeoutUntil = -1f;
            RefreshScanningBackButtonState();
            RefreshRows();
        }

        SELDEREX.ConnectionManager manager = GetManager();
        if (removingSessionReconnect)
        {
            // "Connect New Device" explicitly steps out of the current reconnect
            // session. Don't let SELDEREX drop or reconnect the device until this scan
            // later selects a replacement device.
            QuariraPreferencesService.EnsureInstance()?.SuppressAutoReconnectForCurrentSession();
            manager?.CancelGlobalAutoConnect();
        }
        // Scanning is stopped before navigating, so no scan keeps running behind the page that the
        // resolved back target shows.
        StopScan();
        SetPage(ResolveValidScanningBackTarget(scanningBackTarget));
    }

    private void HandlePairingBackPressed()
    {
        // Stops any disconnect-then-connect coroutine and clears the connecting flag before
        // returning to the scanning flow from Pairing, so no stale switch can connect later.
        StopMobileDeviceSwitchRoutine();
        connectingSelected = false;
        EnterScanningFlow(Page.Pairing, true);
    }

    private void HandleConnectedOnwardsPressed()
    {
        // Ignored while a device name is still being fetched. Otherwise the typed name is
        // committed before moving on to the notification permission page.
        if (connectedDeviceNameFetching)
        {
            return;
        }

        ApplyConnectedDeviceNameFromInput();
        SetPage(Page.NotificationPermission);
    }

    private void HandleNotificationGrantPressed()
    {
        NotificationsManager notifications = NotificationsManager.instance;
        // When notifications are already granted, the request is skipped and recorded as
        // "already_granted". Otherwise "requested" is recorded and the allow path runs.
        if (notifications != null && notifications.HasGrantedNotifications())
        {
            QuariraAnalyticsService.RecordOnboardingPermissionResult("mobile", "notifications", "already_granted");
            SetPage(Page.PhoneChecksUpdates);
            return;
        }

        QuariraAnalyticsService.RecordOnboardingPermissionResult("mobile", "notifications", "requested");
        HandleNotificationAllowPressed();
    }

    private void HandleNotificationAllowPressed()
    {
        // Only one continue routine may wait at a time, so any earlier one is stopped first.
        StopNotificationPermissionContinueRoutine();

        NotificationsManager notifications = NotificationsManager.instance;
        if (notifications == null)
        {
            // Without a notifications manager no request can be made, so the result is recorded as
            // skipped with a reason and the flow moves on anyway.
            QuariraAnalyticsService.RecordOnboardingPermissionResult("mobile", "notifications", "skipped", "manager_unavailable");
            SetPage(Page.PhoneChecksUpdates);
            return;
        }

        notifications.GrantNotifications();
        // The coroutine handle is kept so that `StopNotificationPermissionContinueRoutine` can
        // cancel the wait if another choice is made.
        notificationPermissionContinueRoutine = StartCoroutine(ContinueAfterNotificationPermissionDecision(notifications));
    }

    private void HandleNotificationDontAllowPressed()
    {
        // Stops a pending allow wait, so its late result cannot overwrite this denial or change
        // the page a second time.
        StopNotificationPermissionContinueRoutine();

        NotificationsManager notifications = NotificationsManager.instance;
        if (notifications != null)
        {
            notifications.DenyNotifications();
        }

        QuariraAnalyticsService.RecordOnboardingPermissionResult("mobile", "notifications", "denied");
        SetPage(Page.PhoneChecksUpdates);
    }

    private System.Collections.IEnumerator ContinueAfterNotificationPermissionDecision(NotificationsManager manager)
    {
        // Skips one frame before the first poll, so the pending check runs in a later frame than
        // the one that issued the request.
        yield return null;

        // Polls once per frame for as long as the platform request is pending. If the manager
        // object is destroyed, the loop exits and no result is recorded.
        while (manager != null && manager.IsNotificationPermissionRequestPending())
        {
            yield return null;
        }

        if (manager != null)
        {
            bool granted = manager.HasGrantedNotifications();
            QuariraAnalyticsService.RecordOnboardingPermissionResult(
                "mobile",
                "notifications",
                granted ? "granted" : "denied",
                granted ? string.Empty : "platform_response");
        }

        // The handle is cleared before navigating, so later stop calls do not target a routine
        // that has finished.
        notificationPermissionContinueRoutine = null;
        SetPage(Page.PhoneChecksUpdates);
    }

    private void HandleMobileNoInternetRetryPressed()
    {
        // Retry means showing the PhoneChecksUpdates page again.
        SetPage(Page.PhoneChecksUpdates);
    }

    private void HandleMobileFirmwareUpdateMaybeLaterPressed()
    {
        QuariraAnalyticsService.RecordFirmwareUpdateChoice("mobile_onboarding", "maybe_later");
        // `mobileFirmwareUpdateExitPage` decides where onboarding goes after the firmware offer.
        // This handler only reads it.
        SetPage(mobileFirmwareUpdateExitPage);
    }

    private void HandleMobileFirmwareUpdatePressed()
    {
        QuariraAnalyticsService.RecordFirmwareUpdateChoice("mobile_onboarding", "update");
        StartMobileFirmwareUpdateRoutine();
    }

    private void HandleMobileFirmwareDownloadCancelPressed()
    {
        QuariraAnalyticsService.RecordFirmwareUpdateChoice("mobile_onboarding", "cancel");
        // The routine is stopped with `true` before going back to the update offer page.
        StopMobileFirmwareUpdateRoutine(true);
        SetPage(Page.MobileUpdateAvailable);
    }

    private void HandleMobileUpdateCompleteGotItPressed()
    {
        // Auto-advance is stopped first, so it cannot move pages while a restart wait is starting.
        // A simulated restart takes precedence over an expected real restart. With neither, the
        // flow leaves at once.
        StopMobileFirmwareRestartAutoAdvance();

        if (mobileFirmwareRestartSimulation)
        {
            BeginSimulatedMobileFirmwareRestartWait();
        }
        else if (mobileFirmwareRestartExpected)
        {
            BeginMobileFirmwareRestartWait();
        }
        else
        {
            SetPage(mobileFirmwareUpdateExitPage);
        }
    }

    private void HandleMobileUpdateFailedRetryPressed()
    {
        StartMobileFirmwareDfuRetryRoutine();
    }

    private void HandleAlmostThereCalibratePressed()
    {
        // Blocked only when the flag is set and no positioning page is assigned. Once
        // `calibrationPositioningPage` exists, the flag has no effect.
        if (disableAlmostThereCalibrateUntilImplemented && calibrationPositioningPage == null)
        {
            Debug.LogWarning(
                "[MainMobileFlowController] Almost There Calibrate is disabled until calibration routing is implemented.");
            return;
        }

        // From Almost There, finishing calibration leads to AllDone and closing returns to
        // AlmostThere.
        StartCalibrationFlow(Page.AllDone, Page.AlmostThere);
    }

    private void StartCalibrationFlow(Page completionPage, Page exitPage)
    {
        calibrationCompletionPage = completionPage;
        calibrationExitPage = exitPage;
        // Buttons are rebound and visuals refreshed before the page is shown. The scroll reset
        // runs after `SetPage`, once the positioning page is active.
        RebindCalibrationButtons();
        UpdateCalibrationIntensitySelectionVisuals();
        SetPage(Page.CalibrationPositioning);
        ResetCalibrationPositioningScrollToTop();
    }

    private void LoadMobileCalibrationIntensityFromPreferences()
    {
        QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
        if (preferences == null)
        {
            return;
        }

        // Stored levels are clamped, so 0 becomes 1 and 7 becomes 4. If the preferences service is
        // missing, the current selection is kept.
        selectedIntensity = Mathf.Clamp(preferences.CalibrationIntensityLevel, 1, 4);
        UpdateCalibrationIntensitySelectionVisuals();
    }

    private void RebindCalibrationButtons()
    {
        // Both calibration close buttons go to the same handler, which returns to
        // `calibrationExitPage`.
        RebindAllButtons(bleRoot, CalibrationPositionCloseButtonName, HandleCalibrationClosePressed);
        RebindAllButtons(bleRoot, CalibrationFlowerPlayButtonName, HandleCalibrationFlowerPlayPressed);
        RebindAllButtons(bleRoot, CalibrationFlowerRetryButtonName, HandleCalibrationFlowerRetryPressed);
        RebindAllButtons(bleRoot, CalibrationFlowerConfirmButtonName, HandleCalibrationFlowerConfirmPressed);
        RebindAllButtons(bleRoot, CalibrationIntensityCloseButtonName, HandleCalibrationClosePressed);
        RebindAllButtons(bleRoot, CalibrationIntensityProceedButtonName, HandleCalibrationIntensityProceedPressed);

        ResolveCalibrationIntensityButtons();
        for (int i = 0; i < calibrationIntensityButtons.Count; i++)
        {
            Button button = calibrationIntensityButtons[i];
            if (button == null)
            {
                continue;
            }

            // The level comes from the button's name. A button whose name parses to zero or less
            // is left unbound.
            int localLevel = ParseIntensityLevel(button.name);
            if (localLevel <= 0)
            {
                continue;
            }

            // `localLevel` is declared inside the loop body, so each lambda captures its own
            // value. Capturing `i` would give every button the value it has after the loop ends.
            Rebind(button, () => HandleCalibrationIntensityLevelPressed(localLevel));
        }
    }

    private void HandleCalibrationClosePressed()
    {
        SetPage(calibrationExitPage);
    }

    private void HandleCalibrationFlowerPlayPressed()
    {
        // The flower scent always plays at level 4. The page changes even when the preview was not
        // dispatched, because the return value is ignored.
        TryPlayCalibrationOdor(CalibrationScentFlowerKey, 4);
        SetPage(Page.CalibrationFlowerCheck);
    }

    private void HandleCalibrationFlowerRetryPressed()
    {
        // Retry goes back to positioning to try again. Confirm moves forward to intensity
        // selection.
        SetPage(Page.CalibrationPositioning);
    }

    private void ResetCalibrationPositioningScrollToTop()
    {
        Transform scrollRoot = FindDeepExact(calibrationPositioningPage, "scroll - Calibration Positioning");
        // If the named scroll object is missing, null is passed on to `ResetScrollRectToTop`.
        ResetScrollRectToTop(scrollRoot != null ? scrollRoot.GetComponent<ScrollRect>() : null);
    }

    private void HandleCalibrationFlowerConfirmPressed()
    {
        SetPage(Page.CalibrationIntensity);
    }

    private void HandleCalibrationIntensityLevelPressed(int level)
    {
        // While a preview cannot be sent, the selection stays as it is. Visuals are still
        // refreshed so the tiles show as dimmed and not interactable.
        if (IsCalibrationIntensityPreviewBlocked())
        {
            UpdateCalibrationIntensitySelectionVisuals();
            return;
        }

        selectedIntensity = Mathf.Clamp(level, 1, 4);
        UpdateCalibrationIntensitySelectionVisuals();

        // After a preview is dispatched, the visuals are computed again so they show the blocked
        // state the manager reports at that point.
        if (TryPlayCalibrationOdor(CalibrationScentIntensityKey, selectedIntensity))
        {
            UpdateCalibrationIntensitySelectionVisuals();
        }
    }

    private void HandleCalibrationIntensityProceedPressed()
    {
        // `ApplyIntensity(false)` saves the level to `PlayerPrefs` and updates the scalar. This
        // happens even when the preferences service is missing and the completion record is
        // skipped.
        ApplyIntensity(false);
        QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
        if (preferences != null)
        {
            preferences.SetCalibrationIntensityLevel(selectedIntensity);
            preferences.RecordCalibrationCompleted();
        }

        SetPage(calibrationCompletionPage);
    }

    private void HandleAlmostThereSkipPressed()
    {
        SetPage(Page.AllDone);
    }

    private void HandleAllDoneCalibratePressed()
    {
        // Calibrate and Skip on AllDone both finish onboarding in exactly the same way.
        CompleteMobileOnboardingAndShowHome();
    }

    private void HandleAllDoneSkipPressed()
    {
        CompleteMobileOnboardingAndShowHome();
    }

    private void HandleConnectedDeviceNameInputChanged(string _)
    {
        // Changes that arrive while a name is being fetched are not counted as user edits.
        if (connectedDeviceNameFetching)
        {
            return;
        }

        connectedDeviceNameInputEdited = true;
    }

    private void HandleConnectedDeviceNameInputEndEdit(string _)
    {
        if (connectedDeviceNameFetching)
        {
            return;
        }

        ApplyConnectedDeviceNameFromInput();
    }

    private void HandleHomeScentLabPressed()
    {
        // Overlays, modals and dialogs left open from an earlier visit are hidden before Scent Lab
        // is shown.
        ResetScentLabTransientLayers();
        SetPage(Page.ScentLab);
    }

    private void HandlePlayDemoPressed()
    {
        // The startup sequence and scan are stopped before the scene check, so they stay stopped
        // even if the scene is missing and loading is abandoned.
        StopStartupSequence();
        StopScan();
        if (!Application.CanStreamedLevelBeLoaded(MinigamesSceneName))
        {
            Debug.LogError("[MainMobileFlowController] Scene 'Minigames' is not available in Build Settings.");
            return;
        }

        // `Single` mode replaces all loaded scenes, including the one holding this controller.
        UnityEngine.SceneManagement.SceneManager.LoadScene(
            MinigamesSceneName,
            UnityEngine.SceneManagement.LoadSceneMode.Single);
    }

    private void HandleScentLabHomePressed()
    {
        SetPage(Page.Home);
    }

    private void ResetScentLabTransientLayers()
    {
        if (scentLabOverlay != null)
        {
            scentLabOverlay.SetActive(false);
        }

        if (scentLabScentDetailModal != null)
        {
            scentLabScentDetailModal.SetActive(false);
        }

        if (scentLabDialogUnchecked != null)
        {
            scentLabDialogUnchecked.SetActive(false);
        }

        if (scentLabDialogChecked != null)
        {
            scentLabDialogChecked.SetActive(false);
        }
    }

    private void HandleScanningRowPressed(int rowIndex)
    {
        // Taps are ignored while a connection is already in progress or when the index falls
        // outside `discoveredDevices`.
        if (connectingSelected || rowIndex < 0 || rowIndex >= discoveredDevices.Count)
        {
            return;
        }

        SELDEREX.ConnectionManager manager = GetManager();
        if (manager == null)
        {
            return;
        }

        // The scan row is a user-selected device. Clear any global-auto target
        // so a late reconnect cannot replace it with a remembered device.
        manager.ClearBleAutoConnectTarget();

        // Sets the connection state before anything else. For example, with `unscaledTime` at 12
        // and a timeout of 15 seconds, the UI times out at 27. Setting -1 clears any
        // disconnect-navigation suppression.
        selectedDeviceIndex = rowIndex;
        bleConnectionFailureReason = string.Empty;
        connectingSelected = true;
        homeAddDeviceScanStartedConnected = false;
        connectUiTimeoutUntil = Time.unscaledTime + connectUiTimeoutSeconds;
        suppressDisconnectNavigationUntil = -1f;
        // The scan is stopped before connecting, so the device list cannot change while the chosen
        // row is in use.
        StopScan();
        RefreshScanningBackButtonState();
        RefreshRows();
        ConnectToSelectedScanningDevice(manager, discoveredDevices[rowIndex]);
    }

    private void ConnectToSelectedScanningDevice(SELDEREX.ConnectionManager manager, SELDEREX.CrossPlatformDevice device)
    {
        StopMobileDeviceSwitchRoutine();

        // When this option is on and the manager is busy, connecting is handed to a coroutine.
        // Otherwise the selected device is connected at once.
        if (disconnectConnectedMobileDeviceBeforeNewBleConnect &&
            (manager.isConnected || manager.IsConnectingInProgress()))
        {
            switchingMobileDeviceBeforeConnect = true;
            mobileDeviceSwitchRoutine = StartCoroutine(DisconnectThenConnectSelectedDevice(device));
            return;
        }

        manager.ConnectToDevice(device.nativeDeviceRef);
    }

    private System.Collections.IEnumerator DisconnectThenConnectSelectedDevice(SELDEREX.CrossPlatformDevice device)
    {
        SELDEREX.ConnectionManager manager = GetManager();
        if (manager == null)
        {
            AbortSelectedDeviceConnectAttempt();
            yield break;
        }

        // A live connection is disconnected. An attempt still in progress is cancelled through the
        // global auto-connect cancel.
        if (manager.isConnected)
        {
            manager.Disconnect();
        }
        else if (manager.IsConnectingInProgress())
        {
            manager.CancelGlobalAutoConnect();
        }

        // The wait is never shorter than 0.25 seconds. A setting of 0.1 gives 0.25, and a setting
        // of 3 gives 3.
        float deadline = Time.unscaledTime + Mathf.Max(0.25f, mobileDeviceSwitchDisconnectTimeoutSeconds);
        while (manager != null
            && (manager.isConnected || manager.IsConnectingInProgress())
            && Time.unscaledTime < deadline)
        {
            yield return null;
            // The manager is fetched again every frame, because the instance can change or vanish
            // while this coroutine waits.
            manager = GetManager();
        }

        // If the old link has still not settled by the deadline, the switch is abandoned and
        // scanning resumes instead of connecting alongside it.
        if (manager != null && (manager.isConnected || manager.IsConnectingInProgress()))
        {
            Debug.LogWarning("[MainMobileFlowController] Timed out settling the current BLE connection attempt before switching devices.");
            mobileDeviceSwitchRoutine = null;
            switchingMobileDeviceBeforeConnect = false;
            AbortSelectedDeviceConnectAttempt();
            yield break;
        }

        if (mobileDeviceSwitchDisconnectSettleSeconds > 0.0f)
        {
            yield return new WaitForSecondsRealtime(mobileDeviceSwitchDisconnectSettleSeconds);
        }

        // If the user backed out during the wait, the coroutine stops without connecting.
        // `HandleScanningBackPressed` clears `connectingSelected`, and leaving the page changes
        // `currentPage`.
        if (!connectingSelected || currentPage != Page.Scanning)
        {
            mobileDeviceSwitchRoutine = null;
            switchingMobileDeviceBeforeConnect = false;
            yield break;
        }

        manager = GetManager();
        if (manager == null)
        {
            mobileDeviceSwitchRoutine = null;
            switchingMobileDeviceBeforeConnect = false;
            AbortSelectedDeviceConnectAttempt();
            yield break;
        }

        mobileDeviceSwitchRoutine = null;
        manager.ConnectToDevice(device.nativeDeviceRef);
    }

    private void AbortSelectedDeviceConnectAttempt()
    {
        // Clears the connecting state and timeout. On the scanning page a fresh scan starts; on
        // any other page only the rows are redrawn.
        connectingSelected = false;
        connectUiTimeoutUntil = -1f;
        RefreshScanningBackButtonState();
        if (currentPage == Page.Scanning)
        {
            BeginScan(false);
        }
        else
        {
            RefreshRows();
        }
    }

    private void HandleSelectRowPressed(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= discoveredDevices.Count)
        {
            return;
        }

        // Rows cannot be selected while the device readiness wait is still running.
        if (waitingForBleDeviceReadiness)
        {
            return;
        }

        selectedDeviceIndex = rowIndex;
        StopBleConnectedSuccessRoutine();
        RefreshRows();
        RefreshConnectedLabels();

        // A device that is not ready leads to the failure page with the reason
        // "ProtocolInitializationUnavailable".
        if (IsConnectedDeviceReady())
        {
            ShowPostBleConnectPage();
        }
        else
        {
            PresentBleConnectionFailure("ProtocolInitializationUnavailable");
        }
    }

    private void HandleIntensityPressed(int level)
    {
        selectedIntensity = Mathf.Clamp(level, 1, 4);
        ApplyIntensity(false);
    }

    private void ApplyIntensity(bool initialLoad)
    {
        if (initialLoad)
        {
            // On first load, the shared key (default 4) is the fallback for the per-screen key. If
            // neither is stored the level is 4; if only the shared value 2 is stored it is 2; a
            // stored 9 is clamped to 4.
            int sharedLevel = Mathf.Clamp(PlayerPrefs.GetInt(SharedIntensityPrefKey, 4), 1, 4);
            selectedIntensity = Mathf.Clamp(
                PlayerPrefs.GetInt(IntensityPrefKey, sharedLevel),
                1,
                4);
        }
        else
        {
            // Both keys are written, so the level chosen here also becomes the shared default for
            // anything else that reads `SharedIntensityPrefKey`.
            PlayerPrefs.SetInt(IntensityPrefKey, selectedIntensity);
            PlayerPrefs.SetInt(SharedIntensityPrefKey, selectedIntensity);
            PlayerPrefs.Save();
        }

        GlobalIntensityScalar = ResolveIntensityScalar(selectedIntensity);
        UpdateCalibrationIntensitySelectionVisuals();

        for (int i = 0; i < intensityButtons.Count; i++)
        {
            Button button = intensityButtons[i];
            if (button == null)
            {
                continue;
            }

            bool selected = ParseIntensityLevel(button.name) == selectedIntensity;
            Image image = button.targetGraphic as Image;
            if (image == null)
            {
                continue;
            }

            // The sprite state's disabled slot is reused as the unselected sprite. If it is empty,
            // the image's current sprite is used.
            Sprite selectedSprite = button.spriteState.selectedSprite;
            Sprite unselectedSprite = button.spriteState.disabledSprite != null
                ? button.spriteState.disabledSprite
                : image.sprite;

            Sprite desiredSprite = selected ? selectedSprite : unselectedSprite;
            // When no sprite is available, the image keeps what it already shows.
            if (desiredSprite != null)
            {
                image.sprite = desiredSprite;
                image.overrideSprite = desiredSprite;
            }

            // Alpha is forced back to 1 on every button, whether selected or not.
            Color imageColor = image.color;
            imageColor.a = 1f;
            image.color = imageColor;
        }
    }

    private void UpdateCalibrationIntensitySelectionVisuals()
    {
        if (calibrationIntensityPage == null)
        {
            return;
        }

        // Dimming applies only while the intensity page is current, so refreshing from other pages
        // leaves the tiles at full alpha.
        bool previewBlocked = currentPage == Page.CalibrationIntensity && IsCalibrationIntensityPreviewBlocked();
        float visibleAlpha = previewBlocked ? 0.55f : 1f;

        for (int level = 1; level <= 4; level++)
        {
            Transform tileRoot = FindDeepExact(calibrationIntensityPage, CalibrationIntensityLevelButtonPrefix + level);
            if (tileRoot == null)
            {
                continue;
            }

            Button button = tileRoot.GetComponent<Button>();
            if (button != null)
            {
                button.interactable = !previewBlocked;
            }

            // At 0.55 the canvas group also stops input, which matches `interactable` being set to
            // false above.
            ApplyCanvasGroupAlpha(tileRoot.gameObject, visibleAlpha);

            bool selected = level == selectedIntensity;
            MPUIKIT.MPImageBasic tileImage = tileRoot.GetComponent<MPUIKIT.MPImageBasic>();
            if (tileImage != null)
            {
                tileImage.OutlineWidth = 0f;
                tileImage.OutlineColor = ConnectedInnerCardColor;
            }

            Transform selectedBorder = FindDeepExact(tileRoot, "Selected Border");
            if (selectedBorder != null)
            {
                selectedBorder.gameObject.SetActive(selected);
                // Moving the border to the last sibling makes it draw above the tile's other
                // children.
                selectedBorder.SetAsLastSibling();
            }

            Transform levelSelector = FindDeepExact(tileRoot, "Selector / IntensityLevel");
            MPUIKIT.MPImageBasic selectorImage = levelSelector != null
                ? levelSelector.GetComponent<MPUIKIT.MPImageBasic>()
                : null;
            if (selectorImage != null)
            {
                // The accent outline appears only on the selected tile, and only when previews are
                // allowed.
                selectorImage.OutlineColor = !previewBlocked && selected
                    ? PermissionAccentColor
                    : ConnectedBorderColor;
            }

            Transform playOverlay = FindDeepExact(tileRoot, "Play Overlay");
            if (playOverlay != null)
            {
                // The play overlay is shown on every tile, whatever the selection or blocked
                // state.
                playOverlay.gameObject.SetActive(true);
            }

            TMPro.TextMeshProUGUI label = FindNamedComponentInChildren<TMPro.TMP_Text>(tileRoot, "Text Level") as TMPro.TextMeshProUGUI;
            if (label != null)
            {
                label.color = previewBlocked ? ConnectedTextTertiaryColor : ConnectedTextPrimaryColor;
                ApplyRuntimeTypography(
                    label,
                    TMPro.FontStyles.Normal,
                    selected ? MobileTypographyWeight.Bold : MobileTypographyWeight.Regular);
            }
        }
    }

    private bool IsCalibrationIntensityPreviewBlocked()
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        // Previews are blocked if there is no manager, no connection, or the manager is not ready
        // for the next odor command.
        return manager == null || !manager.isConnected || !manager.CanAcceptNextOdorCommand;
    }

    /// <summary>
    /// Adds a `CanvasGroup` if one is missing. Only an alpha of 1 or more leaves the object
    /// interactive and able to catch raycasts, so 0.55 dims it and disables it. A null target does
    /// nothing.
    /// </summary>
    private static void ApplyCanvasGroupAlpha(GameObject target, float alpha)
    {
        if (target == null)
        {
            return;
        }

        CanvasGroup group = target.GetComponent<CanvasGroup>();
        if (group == null)
        {
            group = target.AddComponent<CanvasGroup>();
        }

        group.alpha = alpha;
        group.interactable = alpha >= 1f;
        group.blocksRaycasts = alpha >= 1f;
    }

    private bool TryPlayCalibrationOdor(string odorKey, int level)
    {
        // Passing `true` makes the search include inactive objects, so a disabled catalog is still
        // found.
        OdorCatalogDatabase catalog = UnityEngine.Object.FindObjectOfType<OdorCatalogDatabase>(true);
        // Each failure path records the preview with an intensity of -1 or 0 and a reason, so
        // analytics can tell a missing odor apart from a missing manager.
        if (catalog == null || !catalog.TryGetOdorAsset(odorKey, out SELDEREX.Data.OdorAsset asset) || asset == null)
        {
            Debug.LogWarning($"[MainMobileFlowController] Calibration odor '{odorKey}' is not available in the odor catalog.");
            QuariraAnalyticsService.RecordScentPreview("mobile_calibration", odorKey, -1, 0f, false, "odor_unavailable");
            return false;
        }

        if (SELDEREX.ConnectionManager.instance == null)
        {
            Debug.LogWarning("[MainMobileFlowController] Calibration scent preview cannot play because ConnectionManager is not available.");
            QuariraAnalyticsService.RecordScentPreview("mobile_calibration", asset, -1, 0f, false, "connection_manager_missing");
            return false;
        }

        // Maps the level's scalar onto 0–255. A scalar of 0.5 gives 127.5, and any scalar above 1
        // is clamped to 255.
        float intensity = Mathf.Clamp(255f * ResolveIntensityScalar(level), 0f, 255f);
        bool played = SELDEREX.ConnectionManager.instance.PlayOdor(asset, intensity);
        QuariraAnalyticsService.RecordScentPreview(
            "mobile_calibration",
            asset,
            -1,
            intensity,
            played,
            played ? null : "play_not_dispatched");
        if (!played)
        {
            Debug.LogWarning($"[MainMobileFlowController] Calibration scent preview '{odorKey}' was not dispatched. Device may be disconnected or not ready.");
            return false;
        }

        // Calibration previews play outside Scent Lab's card carousel, so notify it directly.
        ScentLabScentCardController.NotifyExternalPlaybackDispatched();
        return true;
    }

    private void ApplyScentLabIntensitySelectorVisualTemplate(Transform scentLabIntensityRoot)
    {
        if (homeRoot == null || scentLabIntensityRoot == null)
        {
            return;
        }

        // For each of the four levels, the first matching button under `homeRoot` is the template
        // for every button of the same name under the Scent Lab root.
        ApplyIntensityTemplateToButtonsByName(FindFirstButton(homeRoot, "btn - Button Level 1 Scent Inten"), scentLabIntensityRoot, "btn - Button Level 1 Scent Inten");
        ApplyIntensityTemplateToButtonsByName(FindFirstButton(homeRoot, "btn - Button Level 2 Scent Inten"), scentLabIntensityRoot, "btn - Button Level 2 Scent Inten");
        ApplyIntensityTemplateToButtonsByName(FindFirstButton(homeRoot, "btn - Button Level 3 Scent Inten"), scentLabIntensityRoot, "btn - Button Level 3 Scent Inten");
        ApplyIntensityTemplateToButtonsByName(FindFirstButton(homeRoot, "btn - Button Level 4 Scent Inten"), scentLabIntensityRoot, "btn - Button Level 4 Scent Inten");
        // Rects are normalized only after all four templates have been copied.
        NormalizeScentLabIntensityButtonRects(scentLabIntensityRoot);
    }

    /// <summary>
    /// Copies `source` onto every button named `buttonName` under `root`. A null source or root, or
    /// a blank name, leaves everything unchanged.
    /// </summary>
    private static void ApplyIntensityTemplateToButtonsByName(Button source, Transform root, string buttonName)
    {
        if (source == null || root == null || string.IsNullOrWhiteSpace(buttonName))
        {
            return;
        }

        var targets = new System.Collections.Generic.List<Button>();
        CollectButtons(root, buttonName, targets);
        for (int i = 0; i < targets.Count; i++)
        {
            CopyIntensityButtonVisualTemplate(source, targets[i]);
        }
    }

    private static void CopyIntensityButtonVisualTemplate(Button source, Button target)
    {
        // Copying a button onto itself is skipped, and so are buttons whose graphic is not an
        // `Image`.
        if (source == null || target == null || source == target)
        {
            return;
        }

        Image sourceImage = source.targetGraphic as Image;
        Image targetImage = target.GetComponent<Image>();
        if (sourceImage == null || targetImage == null)
        {
            return;
        }

        target.transition = source.transition;
        target.colors = source.colors;

        SpriteState sourceState = source.spriteState;
        // Uses the same unselected-sprite rule as `ApplyIntensity`: the disabled slot, or else the
        // source's current sprite.
        Sprite unselectedSprite = sourceState.disabledSprite != null
            ? sourceState.disabledSprite
            : sourceImage.sprite;

        // `SpriteState` is a struct. The copy must be edited and then assigned back, or the
        // changes are lost.
        SpriteState targetState = target.spriteState;
        targetState.highlightedSprite = sourceState.highlightedSprite;
        targetState.pressedSprite = sourceState.pressedSprite;
        targetState.selectedSprite = sourceState.selectedSprite;
        targetState.disabledSprite = unselectedSprite;
        target.spriteState = targetState;

        target.targetGraphic = targetImage;
        targetImage.preserveAspect = sourceImage.preserveAspect;
        targetImage.type = sourceImage.type;
        targetImage.material = sourceImage.material;
        // The tint is reset to white, so the sprites show in their own colours.
        targetImage.color = Color.white;
        if (unselectedSprite != null)
        {
            targetImage.sprite = unselectedSprite;
            targetImage.overrideSprite = unselectedSprite;
        }

        // Layout settings are copied last, and the legacy text and icon are then hidden so only
        // the sprite carries the visual.
        CopyIntensityButtonLayoutSettings(source, target);
        HideLegacyIntensityButtonText(target.transform);
        HideLegacyIntensityButtonIcon(target.transform);
    }

    private static void CopyIntensityButtonLayoutSettings(Button source, Button target)
    {
        if (source == null || target == null)
        {
            return;
        }

        ContentSizeFitter sourceFitter = source.GetComponent<ContentSizeFitter>();
        ContentSizeFitter targetFitter = target.GetComponent<ContentSizeFitter>();
        // A `ContentSizeFitter` is copied only when both buttons already have one; this code never
        // adds one.
        if (sourceFitter != null && targetFitter != null)
        {
            targetFitter.horizontalFit = sourceFitter.horizontalFit;
            targetFitter.verticalFit = sourceFitter.verticalFit;
        }

        LayoutElement sourceLayout = source.GetComponent<LayoutElement>();
        // Without a source `LayoutElement`, the target's layout is left as it is. With one, the
        // target gets a matching element, added if needed.
        if (sourceLayout == null)
        {
            return;
        }

        LayoutElement targetLayout = target.GetComponent<LayoutElement>();
        if (targetLayout == null)
        {
            targetLayout = target.gameObject.AddComponent<LayoutElement>();
        }

        targetLayout.ignoreLayout = sourceLayout.ignoreLayout;
        targetLayout.minWidth = sourceLayout.minWidth;
        targetLayout.minHeight = sourceLayout.minHeight;
        targetLayout.preferredWidth = sourceLayout.preferredWidth;
        targetLayout.preferredHeight = sourceLayout.preferredHeight;
        targetLayout.flexibleWidth = sourceLayout.flexibleWidth;
        targetLayout.flexibleHeight = sourceLayout.flexibleHeight;
        targetLayout.layoutPriority = sourceLayout.layoutPriority;
    }
}
