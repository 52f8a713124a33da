/*
 * Runs the calibration, connection-choice, onboarding-preference, notification-permission and
 * firmware-update steps of the desktop setup flow. Each button handler stops whatever coroutines
 * or connection attempts it supersedes, toggles the root GameObjects, and then moves the flow with
 * SetPageState and SetModalState. Calibration goes positioning then intensity: the positioning
 * page plays the flower scent at full level and a coroutine polls the device before Proceed is
 * allowed, while the intensity page plays a scent at a chosen level from 1 to 4 and saves it.
 * Shared fields carry the flow between calls, including the one-shot
 * returnToPreferencesAfterDesktopCalibration flag, the manual BLE selection flags,
 * usbFallbackModeActive, and the coroutine handles that must be stopped before new ones start.
 * Onboarding completion is stored both in a local PlayerPrefs flag and in the preferences service.
 */
using FenmeFen.FCU.Model;
using FenmeFen.Shared;
using MPUIKIT;
using SELDEREX;
using SELDEREX.API;
using SELDEREX.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UnityEngine.Video;
using Application = UnityEngine.Application;
using URect = UnityEngine.Rect;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    /// <summary>
    /// Restyles every intensity card from the stored selection and the device's readiness, and is
    /// re-run after every click whether or not a scent was dispatched. Being blocked dims and
    /// disables the cards. Being selected only turns on the border, sets the selector outline and
    /// makes the label bold.
    /// </summary>
    private void UpdateDesktopCalibrationIntensitySelectionVisuals()
    {
        bool blocked = IsDesktopCalibrationIntensityPreviewBlocked();
        // Any alpha below 1 also makes ApplyCanvasGroupAlpha turn off the canvas group's
        // interactable and raycast flags, so blocked cards ignore input at the group level as well
        // as through button.interactable.
        float cardAlpha = blocked ? 0.55f : 1f;

        for (int i = 0; i < desktopCalibrationIntensityCards.Count; i++)
        {
            DesktopCalibrationIntensityCard card = desktopCalibrationIntensityCards[i];
            if (card == null)
            {
                continue;
            }

            if (card.button != null)
            {
                card.button.interactable = !blocked;
                ApplyCanvasGroupAlpha(card.button.gameObject, cardAlpha);
            }

            // If no card carries the stored level, no card shows as selected.
            bool selected = card.level == desktopCalibrationSelectedIntensityLevel;

            if (card.cardImage != null)
            {
                card.cardImage.color = blocked
                    ? DesktopCalibrationBlockedSurfaceColor
                    : DesktopCalibrationSurfaceColor;
                card.cardImage.OutlineColor = DesktopCalibrationNeutral300Color;
                card.cardImage.OutlineWidth = 1f;
            }

            // The border follows the selection even while blocked, but the selector outline below
            // only uses the primary colour when the card is both selected and not blocked.
            if (card.selectionBorderRoot != null)
            {
                card.selectionBorderRoot.SetActive(selected);
            }

            if (card.selectorImage != null)
            {
                card.selectorImage.color = blocked
                    ? DesktopCalibrationBlockedSurfaceColor
                    : Color.white;
                card.selectorImage.OutlineColor = !blocked && selected
                    ? DesktopCalibrationPrimary700Color
                    : DesktopCalibrationNeutral300Color;
                card.selectorImage.OutlineWidth = 2f;
            }

            if (card.labelText != null)
            {
                card.labelText.color = blocked
                    ? DesktopCalibrationTextDisabledColor
                    : DesktopCalibrationTextPrimaryColor;
                card.labelText.fontStyle = selected ? FontStyle.Bold : FontStyle.Normal;
            }

            for (int pipIndex = 0; pipIndex < card.pipGraphics.Count; pipIndex++)
            {
                Graphic pip = card.pipGraphics[pipIndex];
                if (pip == null)
                {
                    continue;
                }

                // Pips below the card's own level are filled, whatever the selection. For example,
                // a level-3 card with four pips fills indices 0, 1 and 2 and leaves index 3
                // neutral.
                bool filled = pipIndex < card.level;
                pip.color = filled
                    ? (blocked ? DesktopCalibrationTextDisabledColor : DesktopCalibrationPrimary700Color)
                    : DesktopCalibrationNeutral300Color;
            }
        }
    }

    /// <summary>
    /// The preview is blocked when there is no manager singleton, no connection, or the device
    /// cannot take another odor command yet. The click handler uses the same check before it
    /// changes the selection.
    /// </summary>
    private bool IsDesktopCalibrationIntensityPreviewBlocked()
    {
        ConnectionManager manager = ConnectionManager.instance;
        return manager == null ||
            !manager.isConnected ||
            !manager.CanAcceptNextOdorCommand;
    }

    /// <summary>
    /// Attaches a CanvasGroup on first use, so the target keeps one from then on. Input stays
    /// enabled only at full alpha 1. For example, 0.55 fades the object and also disables
    /// interaction and raycasts.
    /// </summary>
    private static void ApplyCanvasGroupAlpha(GameObject target, float alpha)
    {
        if (target == null)
        {
            return;
        }

        CanvasGroup canvasGroup = target.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = target.AddComponent<CanvasGroup>();
        }

        canvasGroup.alpha = alpha;
        canvasGroup.interactable = alpha >= 1f;
        canvasGroup.blocksRaycasts = alpha >= 1f;
    }

    /// <summary>
    /// Searches inactive children too. A TMP label wins, and the legacy Text is recoloured only
    /// when no TMP label exists. Only the first label found is changed.
    /// </summary>
    private static void SetButtonTextColor(Button button, Color color)
    {
        if (button == null)
        {
            return;
        }

        TMP_Text tmpLabel = button.GetComponentInChildren<TMP_Text>(true);
        if (tmpLabel != null)
        {
            tmpLabel.color = color;
            return;
        }

        Text legacyLabel = button.GetComponentInChildren<Text>(true);
        if (legacyLabel != null)
        {
            legacyLabel.color = color;
        }
    }

    /// <summary>
    /// When calibration is disabled the flow ends at the home screen. Otherwise the return flag is
    /// cleared, so finishing or exiting this calibration routes to home or to the next screen
    /// rather than back to Preferences.
    /// </summary>
    private void HandleFinalCalibrate()
    {
        if (!desktopCalibrationEnabled)
        {
            GoToHomeScreen();
            return;
        }

        returnToPreferencesAfterDesktopCalibration = false;
        StartDesktopCalibrationFlow();
    }

    /// <summary>
    /// CacheReferences runs before any root field below is read. Firmware-check, connect-timeout,
    /// deferred-connect, connection and device-switch work are all halted, and any modal is closed,
    /// before the calibration page is shown.
    /// </summary>
    private void StartDesktopCalibrationFlow()
    {
        CacheReferences();

        StopFirmwareCheckRoutine();
        StopConnectTimeout();
        StopDeferredConnectStart();
        StopConnectionAttempts();
        StopDesktopDeviceSwitchRoutine();
        SetModalState(DesktopSetupModal.None, true);

        if (nextScreenRoot != null)
        {
            nextScreenRoot.SetActive(false);
        }
        if (homeScreenRoot != null)
        {
            homeScreenRoot.SetActive(false);
        }
        // The controller's own GameObject can be inactive at this point, for example after the
        // exit handler hands off to the next screen. It is reactivated so that the coroutines and
        // page changes below can run.
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }

        // Proceed stays inert until the flower preview completes again during this run.
        desktopCalibrationPositioningPreviewComplete = false;
        StopDesktopCalibrationProceedEnableRoutine();
        SetPageState(DesktopSetupState.CalibrationPositioning, true);
    }

    /// <summary>
    /// Tries the Preferences return first with a non-warning status. Otherwise it hands off to the
    /// next screen root and deactivates itself, or falls back to the Base page when there is no
    /// next screen.
    /// </summary>
    private void HandleDesktopCalibrationExitClicked()
    {
        StopDesktopCalibrationProceedEnableRoutine();
        StopDesktopCalibrationVideos();
        if (TryReturnToPreferencesCalibrationSection("Calibration not changed.", false))
        {
            return;
        }

        if (desktopCalibrationRoot != null)
        {
            desktopCalibrationRoot.SetActive(false);
        }

        if (nextScreenRoot != null)
        {
            nextScreenRoot.SetActive(true);
            gameObject.SetActive(false);
        }
        else
        {
            SetPageState(DesktopSetupState.Base, true);
        }
    }

    private void HandleDesktopCalibrationPositioningProceedClicked()
    {
        // Completion is set only by WaitForDesktopCalibrationPreviewCompletion, so Proceed does
        // nothing until that coroutine has finished successfully.
        if (!desktopCalibrationPositioningPreviewComplete)
        {
            return;
        }

        StopDesktopCalibrationProceedEnableRoutine();
        SetPageState(DesktopSetupState.CalibrationIntensity, true);
    }

    private void HandleDesktopCalibrationFlowerPlayClicked()
    {
        // A second click while a preview runs is ignored, so only one readiness coroutine exists
        // at a time.
        if (desktopCalibrationPositioningPreviewActive)
        {
            return;
        }

        StopDesktopCalibrationProceedEnableRoutine();

        // Level 4 maps to scalar 1, which is intensity 255. If the dispatch fails, only the
        // visuals refresh and the active and complete flags stay as they were.
        if (!TryPlayDesktopCalibrationOdor(DesktopCalibrationFlowerOdorKey, 4))
        {
            UpdateDesktopCalibrationPositioningVisualState();
            return;
        }

        desktopCalibrationPositioningPreviewComplete = false;
        desktopCalibrationPositioningPreviewActive = true;
        UpdateDesktopCalibrationPositioningVisualState();
        // The handle is kept so that StopDesktopCalibrationProceedEnableRoutine can cancel the
        // wait when the page changes or the flow exits.
        desktopCalibrationProceedEnableRoutine = StartCoroutine(
            WaitForDesktopCalibrationPreviewCompletion());
    }

    /// <summary>
    /// Does nothing unless the assembly guide is enabled. It stops the calibration coroutine and
    /// videos, then passes the positioning state to StartAssemblyGuide.
    /// </summary>
    private void HandleDesktopCalibrationAssemblyGuideClicked()
    {
        if (!assemblyGuideEnabled)
        {
            return;
        }

        StopDesktopCalibrationProceedEnableRoutine();
        StopDesktopCalibrationVideos();
        StartAssemblyGuide(DesktopSetupState.CalibrationPositioning);
    }

    /// <summary>
    /// Polls once per frame against unscaled time, so a changed Time.timeScale does not stretch the
    /// timeout. The loop stops early on a disconnect or as soon as the device can accept the next
    /// odor command.
    /// </summary>
    private IEnumerator WaitForDesktopCalibrationPreviewCompletion()
    {
        float timeoutAt = Time.unscaledTime + DesktopCalibrationPreviewReadyTimeoutSeconds;
        bool deviceReady = false;

        while (Time.unscaledTime < timeoutAt)
        {
            ConnectionManager preflightManager = ConnectionManager.instance;
            if (preflightManager == null || !preflightManager.isConnected)
            {
                break;
            }

            if (preflightManager.CanAcceptNextOdorCommand)
            {
                deviceReady = true;
                break;
            }

            yield return null;
        }

        ConnectionManager manager = ConnectionManager.instance;
        bool deviceSessionStillConnected = manager != null && manager.isConnected;

        if (!deviceReady && deviceSessionStillConnected)
        {
            Debug.LogWarning(
                $"[DesktopSetupFlowController] Calibration scent preview readiness timed out after {DesktopCalibrationPreviewReadyTimeoutSeconds:0.##}s. Restoring replay controls.");
        }

        desktopCalibrationProceedEnableRoutine = null;
        desktopCalibrationPositioningPreviewActive = false;
        // Proceed is enabled if the device became ready or is still connected after the timeout.
        // For example, a timeout with the session still up gives true plus the warning, while a
        // disconnect gives false and only the replay controls come back.
        desktopCalibrationPositioningPreviewComplete = deviceReady || deviceSessionStillConnected;
        UpdateDesktopCalibrationPositioningVisualState();
    }

    private void HandleDesktopCalibrationIntensityLevelClicked(int level)
    {
        // A blocked click leaves the stored selection unchanged and only refreshes the styling.
        if (IsDesktopCalibrationIntensityPreviewBlocked())
        {
            UpdateDesktopCalibrationIntensitySelectionVisuals();
            return;
        }

        // Out-of-range levels are pinned, for example 7 becomes 4 and 0 becomes 1. Visuals are
        // refreshed before playback so the selection shows even if the dispatch fails.
        desktopCalibrationSelectedIntensityLevel = Mathf.Clamp(level, 1, 4);
        UpdateDesktopCalibrationIntensitySelectionVisuals();

        if (TryPlayDesktopCalibrationOdor(
            DesktopCalibrationIntensityOdorKey,
            desktopCalibrationSelectedIntensityLevel))
        {
            // After a successful dispatch, a second refresh re-reads the device's readiness.
            UpdateDesktopCalibrationIntensitySelectionVisuals();
        }
    }

    private void HandleDesktopCalibrationIntensityProceedClicked()
    {
        // The intensity is saved before any routing, so it persists whichever screen comes next.
        SaveDesktopCalibrationIntensityToPrefs(true);

        if (TryReturnToPreferencesCalibrationSection("Calibration settings saved.", false))
        {
            return;
        }

        HideDesktopCalibrationRuntimeUi(true);
        GoToHomeScreen();
    }

    /// <summary>
    /// Returns true when it has handled navigation, including sending the user home because the
    /// device is not ready. Returns false when the caller must route itself.
    /// </summary>
    private bool TryReturnToPreferencesCalibrationSection(string statusMessage, bool isWarning)
    {
        if (!returnToPreferencesAfterDesktopCalibration)
        {
            return false;
        }

        // Cleared before any check, so the request is one-shot. Even when the tabs controller is
        // missing and false is returned, later calls do not try again.
        returnToPreferencesAfterDesktopCalibration = false;

        CacheReferences();
        if (!IsConnectedDeviceReady())
        {
            Debug.LogWarning(
                "[DesktopSetupFlowController] Calibration could not return to Preferences because the device session is no longer ready; routing through reconnect.");
            GoToHomeScreen();
            return true;
        }

        // The true argument includes inactive objects, so a hidden main menu is still found.
        DesktopMainMenuTabsController mainMenuTabs = FindObjectOfType<DesktopMainMenuTabsController>(true);
        if (mainMenuTabs == null)
        {
            Debug.LogWarning(
                "[DesktopSetupFlowController] Preferences return target was requested, but DesktopMainMenuTabsController was not found.");
            return false;
        }

        HideDesktopCalibrationRuntimeUi(true);

        if (homeScreenRoot != null)
        {
            homeScreenRoot.SetActive(true);
        }
        if (nextScreenRoot != null)
        {
            nextScreenRoot.SetActive(false);
        }

        // Deactivates this controller before the Preferences section is shown, so the home screen
        // root is the one left active.
        gameObject.SetActive(false);
        mainMenuTabs.ShowPreferencesCalibrationSection(statusMessage, isWarning);
        return true;
    }

    /// <summary>
    /// Stops the preview coroutine and videos, clears preview completion and hides all three
    /// calibration roots. With resetState, only a calibration page state is reverted to Base, by
    /// assigning the field directly rather than calling SetPageState.
    /// </summary>
    private void HideDesktopCalibrationRuntimeUi(bool resetState)
    {
        StopDesktopCalibrationProceedEnableRoutine();
        StopDesktopCalibrationVideos();
        desktopCalibrationPositioningPreviewComplete = false;

        if (desktopCalibrationPositioningRoot != null)
        {
            desktopCalibrationPositioningRoot.SetActive(false);
        }
        if (desktopCalibrationIntensityRoot != null)
        {
            desktopCalibrationIntensityRoot.SetActive(false);
        }
        if (desktopCalibrationRoot != null)
        {
            desktopCalibrationRoot.SetActive(false);
        }

        if (resetState && IsDesktopCalibrationState(currentPageState))
        {
            currentPageState = DesktopSetupState.Base;
        }
    }

    /// <summary>
    /// Looks up the odor in a scene catalog, including inactive objects, then asks the connection
    /// manager to play it. Each outcome is recorded as a desktop_calibration preview with -1 as the
    /// third argument and a reason code on failure. Returns true only when the play is accepted,
    /// which also notifies ScentLabScentCardController.
    /// </summary>
    private bool TryPlayDesktopCalibrationOdor(string odorKey, int level)
    {
        OdorCatalogDatabase database = FindObjectOfType<OdorCatalogDatabase>(true);
        if (database == null || !database.TryGetOdorAsset(odorKey, out OdorAsset odor) || odor == null)
        {
            Debug.LogWarning(
                $"[DesktopSetupFlowController] Calibration odor '{odorKey}' is not available in the odor catalog.");
            QuariraAnalyticsService.RecordScentPreview(
                "desktop_calibration",
                odorKey,
                -1,
                0f,
                false,
                "odor_unavailable");
            return false;
        }

        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null)
        {
            Debug.LogWarning(
                "[DesktopSetupFlowController] Calibration scent preview cannot play because ConnectionManager is not available.");
            QuariraAnalyticsService.RecordScentPreview(
                "desktop_calibration",
                odor,
                -1,
                0f,
                false,
                "connection_manager_missing");
            return false;
        }

        // Converts the level to the 0–255 range. For example, level 2 gives 0.5 × 255 = 127.5, and
        // the clamp keeps the result inside 0–255.
        float intensity = Mathf.Clamp(
            255f * ResolveDesktopCalibrationIntensityScalar(level),
            0f,
            255f);
        bool playAccepted = manager.PlayOdor(odor, intensity);
        QuariraAnalyticsService.RecordScentPreview(
            "desktop_calibration",
            odor,
            -1,
            intensity,
            playAccepted,
            playAccepted ? null : "play_not_dispatched");

        if (!playAccepted)
        {
            Debug.LogWarning(
                $"[DesktopSetupFlowController] Calibration scent preview '{odorKey}' was not dispatched. Device may be disconnected or not ready.");
            return false;
        }

        ScentLabScentCardController.NotifyExternalPlaybackDispatched();
        return true;
    }

    /// <summary>
    /// Clamps before the switch, so the default case only ever sees 4. Levels 1, 2 and 3 give 0.25,
    /// 0.5 and 0.75, and a level such as 9 becomes 4 and gives 1, while -3 becomes 1 and gives
    /// 0.25.
    /// </summary>
    private static float ResolveDesktopCalibrationIntensityScalar(int level)
    {
        switch (Mathf.Clamp(level, 1, 4))
        {
            case 1:
                return 0.25f;
            case 2:
                return 0.5f;
            case 3:
                return 0.75f;
            default:
                return 1f;
        }
    }

    /// <summary>
    /// Steps by direction within the slide bounds. At either end the clamped index equals the
    /// current one, and the method returns without a state change. A null or empty slide array does
    /// nothing.
    /// </summary>
    private void MoveAssemblyGuideSlide(int direction)
    {
        if (DesktopAssemblyGuideSlides == null || DesktopAssemblyGuideSlides.Length == 0)
        {
            return;
        }

        int nextIndex = Mathf.Clamp(
            assemblyGuideSlideIndex + direction,
            0,
            DesktopAssemblyGuideSlides.Length - 1);
        if (nextIndex == assemblyGuideSlideIndex)
        {
            return;
        }

        assemblyGuideSlideIndex = nextIndex;
        SetPageState(GetAssemblyGuideStateForCurrentSlide(), true);
    }

    /// <summary>
    /// The last slide shows the recommendations page, and every other slide shows the video
    /// tutorial page.
    /// </summary>
    private DesktopSetupState GetAssemblyGuideStateForCurrentSlide()
    {
        return IsFinalAssemblyGuideSlide()
            ? DesktopSetupState.AssemblyRecommendations
            : DesktopSetupState.AssemblyVideoTutorial;
    }

    private bool IsFinalAssemblyGuideSlide()
    {
        // The >= comparison also treats an index past the end as the final slide.
        return DesktopAssemblyGuideSlides != null &&
               DesktopAssemblyGuideSlides.Length > 0 &&
               assemblyGuideSlideIndex >= DesktopAssemblyGuideSlides.Length - 1;
    }

    /// <summary>
    /// While an assembly guide page is showing, Connect acts as the guide's forward button.
    /// Otherwise the checks run in order: USB fallback when BLE is missing and allowed, then the
    /// Bluetooth prompt when it is configured or BLE is missing, then the Connecting page. In
    /// serial-only mode both BLE branches are skipped, because bleAvailable is forced true.
    /// </summary>
    private void HandleConnectClicked()
    {
        if (IsAssemblyGuideState(currentPageState))
        {
            HandleAssemblyForwardClicked();
            return;
        }

        demoModeRetrySuppressed = false;
        usbFallbackModeActive = false;
        bool isSerialOnlyConnect = IsSerialOnlyConnectMode();
        bool bleAvailable = isSerialOnlyConnect || IsBleAvailable();
        Debug.Log($"[DesktopSetupFlowController] Connect clicked. currentState={currentPageState}, serialOnlyForPax={serialOnlyForPax}, showBluetoothPromptOnConnect={showBluetoothPromptOnConnect}, bleAvailable={bleAvailable}, useUsbFallbackWhenBleUnavailable={useUsbFallbackWhenBleUnavailable}");
        // Cancels a pending delayed-prompt coroutine, so it does not run alongside the choice made
        // in this click.
        if (delayedPromptRoutine != null)
        {
            StopCoroutine(delayedPromptRoutine);
            delayedPromptRoutine = null;
        }

        if (!isSerialOnlyConnect && !bleAvailable && useUsbFallbackWhenBleUnavailable && IsUsbFallbackSupportedOnCurrentPlatform())
        {
            StartUsbFallbackConnect("BLE unavailable");
            return;
        }

        if (!isSerialOnlyConnect && (showBluetoothPromptOnConnect || !bleAvailable))
        {
            SetModalState(DesktopSetupModal.BluetoothPrompt, true);
            return;
        }

        SetModalState(DesktopSetupModal.None, true);
        SetPageState(DesktopSetupState.Connecting, true);
    }

    /// <summary>
    /// Suppresses demo-mode retry and cancels any device switch. There are three outcomes: an
    /// in-progress manual BLE connect returns to scanning on the same page, a reconnect fallback
    /// that is not connected suppresses auto-reconnect for the session, and a reconnect fallback
    /// that is still connected goes home. Every other case lands on the Base page.
    /// </summary>
    private void HandleCancelClicked()
    {
        demoModeRetrySuppressed = true;
        usbFallbackModeActive = false;
        StopDemoModeRetry();
        StopDesktopDeviceSwitchRoutine();

        if (currentPageState == DesktopSetupState.Connecting &&
            ShouldUseManualBleSelectionForCurrentFlow() &&
            manualBleConnectInProgress)
        {
            StopConnectTimeout();
            ConnectionManager.instance?.CancelGlobalAutoConnect();
            manualBleConnectInProgress = false;
            manualBlePairingSucceeded = false;
            manualBleListVisible = true;
            selectedDetectedDeviceIndex = -1;
            bleConnectionFailureActive = false;
            bleConnectionFailureReason = string.Empty;
            reconnectFlowUsesSavedPreferences = false;
            // The page state is not changed here, so visibility and copy are reapplied by hand for
            // the Connecting page with the device list shown again.
            TryStartManualBleScan(false);
            ApplyVisibility();
            ApplyCopyForState(currentPageState);
            Debug.Log("[DesktopSetupFlowController] Canceled the selected-device connection attempt and resumed device scanning.");
            return;
        }

        // Evaluated before CancelGlobalAutoConnect runs, so it captures the connection state at
        // the moment of the click.
        bool cancelingReconnectFallback = runtimeMode == SetupRuntimeMode.ReconnectFallback && !IsManagerConnected();
        if (cancelingReconnectFallback)
        {
            QuariraPreferencesService.EnsureInstance().SuppressAutoReconnectForCurrentSession();
        }

        if (ConnectionManager.instance != null)
        {
            ConnectionManager.instance.CancelGlobalAutoConnect();
        }

        StopConnectTimeout();
        SetModalState(DesktopSetupModal.None, true);

        // With manual BLE selection available, a canceled saved-device reconnect goes back to the
        // Connecting page with a fresh, unselected device list instead of leaving the flow.
        if (cancelingReconnectFallback && ShouldUseManualBleSelectionForCurrentFlow())
        {
            reconnectFlowUsesSavedPreferences = false;
            manualBleConnectInProgress = false;
            manualBlePairingSucceeded = false;
            manualBleListVisible = true;
            selectedDetectedDeviceIndex = -1;
            bleConnectionFailureActive = false;
            bleConnectionFailureReason = string.Empty;
            SetPageState(DesktopSetupState.Connecting, true);
            Debug.Log("[DesktopSetupFlowController] Canceled the saved-device auto-connect attempt and resumed device scanning.");
            return;
        }

        if (runtimeMode == SetupRuntimeMode.ReconnectFallback && homeScreenRoot != null && IsManagerConnected())
        {
            GoToHomeScreen();
            return;
        }

        SetPageState(DesktopSetupState.Base, true);
    }

    /// <summary>
    /// Opens the OS Bluetooth settings, halts the connect timeout and connection attempts, and
    /// returns to the Base page with no modal open.
    /// </summary>
    private void HandleBluetoothOnClicked()
    {
        usbFallbackModeActive = false;
        TryOpenWindowsBluetoothSettings();
        StopConnectTimeout();
        StopConnectionAttempts();
        SetModalState(DesktopSetupModal.None, true);
        SetPageState(DesktopSetupState.Base, true);
    }

    /// <summary>
    /// Declining Bluetooth falls back to USB when configured and supported. Otherwise the flow goes
    /// to the Failure page.
    /// </summary>
    private void HandleBluetoothDeclined()
    {
        if (useUsbFallbackWhenBluetoothDeclined && IsUsbFallbackSupportedOnCurrentPlatform())
        {
            StartUsbFallbackConnect("Bluetooth declined");
            return;
        }

        SetModalState(DesktopSetupModal.None, true);
        SetPageState(DesktopSetupState.Failure, true);
    }

    /// <summary>
    /// Re-checks platform support, because this method is also reachable from handlers that did not
    /// check it. Serial is recorded as the pending onboarding choice before any connection work
    /// starts.
    /// </summary>
    private void StartUsbFallbackConnect(string reason)
    {
        if (!IsUsbFallbackSupportedOnCurrentPlatform())
        {
            Debug.LogWarning($"[DesktopSetupFlowController] USB fallback requested on an unsupported platform. reason={reason}");
            SetModalState(DesktopSetupModal.None, true);
            SetPageState(DesktopSetupState.Failure, true);
            return;
        }

        SetPendingOnboardingConnectionPreference(QuariraPreferredTransport.Serial);

        StopDesktopDeviceSwitchRoutine();
        // When configured to disconnect first and a device is connected, the switch runs as a
        // coroutine, and switchingDesktopDeviceBeforeConnect stays true until that coroutine
        // finishes on either path.
        if (disconnectConnectedDesktopDeviceBeforeNewConnect && IsManagerConnected())
        {
            switchingDesktopDeviceBeforeConnect = true;
            desktopDeviceSwitchRoutine = StartCoroutine(DisconnectThenStartUsbFallback(reason));
            return;
        }

        BeginUsbFallbackConnect(reason);
    }

    /// <summary>
    /// Requests a disconnect, then polls each frame until the manager reports disconnected or the
    /// deadline passes. The deadline is never shorter than 0.25 seconds. A timeout aborts the
    /// manual connect attempt instead of connecting. Both paths clear the routine handle and the
    /// switching flag.
    /// </summary>
    private IEnumerator DisconnectThenStartUsbFallback(string reason)
    {
        if (ConnectionManager.instance != null && IsManagerConnected())
        {
            ConnectionManager.instance.Disconnect();
        }

        float deadline = Time.unscaledTime + Mathf.Max(0.25f, desktopDeviceSwitchDisconnectTimeoutSeconds);
        while (IsManagerConnected() && Time.unscaledTime < deadline)
        {
            yield return null;
        }

        if (IsManagerConnected())
        {
            Debug.LogWarning("[DesktopSetupFlowController] Timed out disconnecting the current device before switching to USB fallback.");
            desktopDeviceSwitchRoutine = null;
            switchingDesktopDeviceBeforeConnect = false;
            AbortManualDeviceConnectAttempt();
            yield break;
        }

        // An optional realtime settle delay runs after the disconnect and before the USB connect
        // begins.
        if (desktopDeviceSwitchDisconnectSettleSeconds > 0f)
        {
            yield return new WaitForSecondsRealtime(desktopDeviceSwitchDisconnectSettleSeconds);
        }

        desktopDeviceSwitchRoutine = null;
        switchingDesktopDeviceBeforeConnect = false;
        BeginUsbFallbackConnect(reason);
    }

    /// <summary>
    /// Resets the manual BLE selection state, stops the device scan without its extra actions, and
    /// enters the Connecting page with USB fallback marked active.
    /// </summary>
    private void BeginUsbFallbackConnect(string reason)
    {
        demoModeRetrySuppressed = false;
        usbFallbackModeActive = true;
        serialOnlyFailureKind = SerialOnlyFailureKind.None;
        manualBleListVisible = false;
        manualBleConnectInProgress = false;
        manualBlePairingSucceeded = false;
        selectedDetectedDeviceIndex = -1;
        StopDetectedDeviceScan(false, false);
        StopConnectTimeout();
        SetModalState(DesktopSetupModal.None, true);
        Debug.Log($"[DesktopSetupFlowController] Starting USB fallback connection. reason={reason}");
        bool alreadyConnectingState = currentPageState == DesktopSetupState.Connecting;
        SetPageState(DesktopSetupState.Connecting, true);
        // When the page was already Connecting, visibility, the deferred connect flow and the
        // connect timeout are started here explicitly after the SetPageState call.
        if (alreadyConnectingState)
        {
            ApplyVisibility();
            StartDeferredConnectFlow();
            StartConnectTimeout();
        }
    }

    /// <summary>
    /// Applies only during onboarding that has not completed. The analytics call labels Serial as
    /// serial_auto and any other transport as manual_scan.
    /// </summary>
    private void SetPendingOnboardingConnectionPreference(QuariraPreferredTransport transport)
    {
        if (runtimeMode != SetupRuntimeMode.Onboarding || IsDesktopOnboardingComplete())
        {
            return;
        }

        pendingOnboardingConnectionPreference = transport;
        QuariraAnalyticsService.RecordOnboardingConnectionMethodSelected(
            "desktop",
            transport.ToString(),
            transport == QuariraPreferredTransport.Serial ? "serial_auto" : "manual_scan");
    }

    /// <summary>
    /// Records the transport resolved from the live connection, then sets the local completion
    /// flag, so later calls return early.
    /// </summary>
    private void RecordOnboardingConnectionPreferenceIfNeeded()
    {
        if (runtimeMode != SetupRuntimeMode.Onboarding || IsDesktopOnboardingComplete())
        {
            return;
        }

        QuariraPreferencesService.EnsureInstance()
            .RecordOnboardingConnectionPreference(
                ResolveOnboardingConnectionPreferenceFromCurrentConnection());
        MarkDesktopOnboardingCompleteLocal();
    }

    /// <summary>
    /// Records a transport preference only while a device is connected. Otherwise it just marks
    /// onboarding complete in the service. Either way the local flag is set.
    /// </summary>
    private void CompleteDesktopOnboardingIfNeeded()
    {
        if (runtimeMode != SetupRuntimeMode.Onboarding || IsDesktopOnboardingComplete())
        {
            return;
        }

        ConnectionManager manager = ConnectionManager.instance;
        QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
        if (manager != null && manager.isConnected)
        {
            preferences.RecordOnboardingConnectionPreference(
                ResolveOnboardingConnectionPreferenceFromCurrentConnection());
        }
        else
        {
            preferences.MarkOnboardingComplete();
        }

        MarkDesktopOnboardingCompleteLocal();
    }

    /// <summary>
    /// Resolves in priority order: the live device mode first, then a pending Serial or BLE choice,
    /// and BLE when neither is known.
    /// </summary>
    private QuariraPreferredTransport ResolveOnboardingConnectionPreferenceFromCurrentConnection()
    {
        ConnectionManager manager = ConnectionManager.instance;
        if (manager != null && manager.deviceState == DeviceState.SerialMode)
        {
            return QuariraPreferredTransport.Serial;
        }
        if (manager != null && manager.deviceState == DeviceState.BluetoothMode)
        {
            return QuariraPreferredTransport.BLE;
        }
        if (pendingOnboardingConnectionPreference == QuariraPreferredTransport.Serial ||
            pendingOnboardingConnectionPreference == QuariraPreferredTransport.BLE)
        {
            return pendingOnboardingConnectionPreference;
        }

        return QuariraPreferredTransport.BLE;
    }

    /// <summary>
    /// Onboarding counts as complete if either the local PlayerPrefs flag equals 1 or the service
    /// reports it. The service is read through Instance, and a null instance counts as not
    /// complete.
    /// </summary>
    private bool IsDesktopOnboardingComplete()
    {
        QuariraPreferencesService preferences = QuariraPreferencesService.Instance;
        return PlayerPrefs.GetInt(DesktopOnboardingCompletePrefKey, 0) == 1 ||
            (preferences != null && preferences.OnboardingComplete);
    }

    private bool ShouldSkipCompletedDesktopOnboarding()
    {
        // The testing replay flag overrides the skip even when onboarding is already complete.
        return skipDesktopOnboardingWhenComplete &&
            !replayDesktopOnboardingOnStartForTesting &&
            IsDesktopOnboardingComplete();
    }

    private void MarkDesktopOnboardingCompleteLocal()
    {
        PlayerPrefs.SetInt(DesktopOnboardingCompletePrefKey, 1);
        // Writes the flag to storage straight away instead of waiting for PlayerPrefs to be saved
        // later.
        PlayerPrefs.Save();
    }

    private void HandleNotificationsResolved()
    {
        SetModalState(DesktopSetupModal.None, true);
    }

    /// <summary>
    /// If notifications are already granted, the prompt is skipped and the flow goes straight to
    /// CheckingForUpdates and starts the firmware check. Otherwise the notifications modal opens.
    /// </summary>
    private void HandleGrantPermissionsClicked()
    {
        NotificationsManager manager = NotificationsManager.instance;
        if (manager != null && manager.HasGrantedNotifications())
        {
            QuariraAnalyticsService.RecordOnboardingPermissionResult(
                "desktop",
                "notifications",
                "already_granted",
                null);
            SetModalState(DesktopSetupModal.None, true);
            SetPageState(DesktopSetupState.CheckingForUpdates, true);
            StartFirmwareUpdateCheckFlow();
            return;
        }

        QuariraAnalyticsService.RecordOnboardingPermissionResult(
            "desktop",
            "notifications",
            "requested",
            null);
        SetModalState(DesktopSetupModal.NotificationsPrompt, true);
    }

    private void HandleSkipPermissionsClicked()
    {
        QuariraAnalyticsService.RecordOnboardingPermissionResult(
            "desktop",
            "notifications",
            "skipped",
            "user_skipped");
        SetModalState(DesktopSetupModal.None, true);
        StartFirmwareUpdateCheckFlow();
    }

    /// <summary>
    /// Awaits the OS grant request, then records granted or denied. A denial reason distinguishes a
    /// missing manager from an OS refusal. Every outcome continues to the firmware update check.
    /// </summary>
    private async void HandleNotificationsAllowed()
    {
        NotificationsManager manager = NotificationsManager.instance;
        bool granted = false;
        if (manager != null)
        {
            granted = await manager.GrantDesktopNotificationsAsync();
        }

        QuariraAnalyticsService.RecordOnboardingPermissionResult(
            "desktop",
            "notifications",
            granted ? "granted" : "denied",
            granted ? null : manager == null ? "manager_unavailable" : "os_denied_or_unavailable");

        SetModalState(DesktopSetupModal.None, true);

        StartFirmwareUpdateCheckFlow();
    }

    /// <summary>
    /// Tells the manager about the denial when one exists, records the result, closes the modal and
    /// continues to the firmware check as with a grant.
    /// </summary>
    private void HandleNotificationsDenied()
    {
        NotificationsManager manager = NotificationsManager.instance;
        if (manager != null)
        {
            manager.DenyNotifications();
        }

        QuariraAnalyticsService.RecordOnboardingPermissionResult(
            "desktop",
            "notifications",
            "denied",
            null);

        SetModalState(DesktopSetupModal.None, true);

        StartFirmwareUpdateCheckFlow();
    }

    /// <summary>
    /// Retrying after a network failure reruns the whole firmware check flow.
    /// </summary>
    private void HandleNoNetworkRetry()
    {
        StartFirmwareUpdateCheckFlow();
    }

    private void HandleContactSupportClicked()
    {
        // If the link cannot be opened, only a warning is logged and the page stays as it is.
        if (!QuariraExternalLinks.TryOpenUrl("mailto:support@scentdevice.example?subject=Quarira%20Scent%20Studio%20Support"))
        {
            Debug.LogWarning("[DesktopSetupFlowController] Support email destination is not configured.");
        }
    }

    private void HandleDfuCancel()
    {
        QuariraAnalyticsService.RecordFirmwareUpdateChoice(
            "desktop_onboarding",
            "cancel");
        ContinueAfterFirmwareUpdateStep();
    }

    private void HandleUpdateAvailableMaybeLater()
    {
        QuariraAnalyticsService.RecordFirmwareUpdateChoice(
            "desktop_onboarding",
            "maybe_later");
        ContinueAfterFirmwareUpdateStep();
    }

    private void HandleUpdateAvailableStart()
    {
        QuariraAnalyticsService.RecordFirmwareUpdateChoice(
            "desktop_onboarding",
            "update");
        StartFirmwareUpdateSequence();
    }

    /// <summary>
    /// Unlike the other choices, this path continues without recording a firmware update choice.
    /// </summary>
    private void HandleUpdateFailedMaybeLater()
    {
        ContinueAfterFirmwareUpdateStep();
    }

    private void HandleUpdateFailedRetry()
    {
        QuariraAnalyticsService.RecordFirmwareUpdateChoice(
            "desktop_onboarding",
            "retry");
        StartFirmwareUpdateSequence();
    }

    /// <summary>
    /// With skipToNextScreenWhenUpToDate set and a next screen available, the flow leaves
    /// immediately. Otherwise it uses stateAfterUpToDate, unless that equals the current page, in
    /// which case nextStateAfterUpdateCheck is used so the call still moves the flow.
    /// </summary>
    private void ContinueAfterFirmwareUpdateStep()
    {
        StopFirmwareCheckRoutine();
        if (skipToNextScreenWhenUpToDate && nextScreenRoot != null)
        {
            GoToNextScreen();
            return;
        }

        DesktopSetupState upToDateFallback = stateAfterUpToDate;
        if (upToDateFallback == currentPageState)
        {
            upToDateFallback = nextStateAfterUpdateCheck;
        }

        SetPageState(upToDateFallback, true);
    }

    /// <summary>
    /// On the update-complete page, simulation takes precedence over a real restart wait, and when
    /// neither is requested the flow proceeds directly. From any other page, Proceed goes straight
    /// to the next screen.
    /// </summary>
    private void HandleProceedDfu()
    {
        if (currentPageState == DesktopSetupState.FirmwareUpdateComplete)
        {
            if (firmwareRestartSimulation)
            {
                BeginSimulatedFirmwareRestartWait();
                return;
            }

            if (firmwareRestartExpected)
            {
                BeginFirmwareRestartWait();
                return;
            }

            Debug.Log("[DesktopSetupFlowController] Firmware completion did not request a device reset; proceeding without a restart wait.");
        }

        GoToNextScreen();
    }

    private bool ShouldAutomaticallyReconnectAfterFirmwareUpdate()
    {
        return firmwareRestartSimulation || firmwareRestartExpected;
    }

    /// <summary>
    /// Any earlier auto-advance is stopped first, so at most one runs. A new one is scheduled only
    /// on the update-complete page when a restart is expected or simulated.
    /// </summary>
    private void ScheduleFirmwareRestartAutoAdvance()
    {
        StopFirmwareRestartAutoAdvance();

        if (currentPageState != DesktopSetupState.FirmwareUpdateComplete ||
            !ShouldAutomaticallyReconnectAfterFirmwareUpdate())
        {
            return;
        }

        // Simulation takes its delay from the debug settings. Otherwise the configured seconds are
        // used, floored at 0, so a negative value advances at once.
        float delay = firmwareRestartSimulation
            ? QuariraAppDebugSettings.UpdateCompleteDisplaySeconds
            : Mathf.Max(0f, firmwareUpdateCompleteDisplaySeconds);
        Debug.Log(
            "[DesktopSetupFlowController] Firmware update complete; restart/reconnect will begin automatically. " +
            $"delaySeconds={delay:0.###}, simulation={firmwareRestartSimulation}.");
        firmwareRestartAutoAdvanceRoutine = StartCoroutine(FirmwareRestartAutoAdvanceRoutine(delay));
    }

}
