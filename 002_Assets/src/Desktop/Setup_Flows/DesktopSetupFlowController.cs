/*
 * Turns the flow's current page state and modal state into which setup UI objects are active,
 * wires every button's handler and styling, and drives the assembly guide's text layout, video and
 * pagination. ApplyVisibility works out one flag per UI region from currentPageState,
 * currentModalState and per-state serialized toggles, then applies the flags and hands off to the
 * assembly-guide and desktop-calibration visibility methods. WireButtons ends with those same two
 * methods, so newly wired controls match the current state at once. Assembly text layout is
 * recorded once before the guide overrides it, and that record is restored when the guide is left.
 * Guide video clips are loaded from Resources and kept in a cache by name.
 */
using SimpleFileBrowser;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.Video;
using UnityEngine.UI;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    /// <summary>
    /// Every flag is computed first and applied after. Each object reference is null-checked, so an
    /// object left unassigned in the scene is skipped rather than raising an error.
    /// </summary>
    private void ApplyVisibility()
    {
        var showConnectingCard = currentPageState == DesktopSetupState.Connecting;
        var showAssemblyGuide = IsAssemblyGuideState(currentPageState);
        var showDesktopCalibration = IsDesktopCalibrationState(currentPageState);
        var showBluetoothModal = currentModalState == DesktopSetupModal.BluetoothPrompt;
        var showNotificationsModal = currentModalState == DesktopSetupModal.NotificationsPrompt;
        var showAnyModal = showBluetoothModal || showNotificationsModal;

        // Any state not listed falls through to false, so Connecting and Connected never show the
        // secondary actions, whatever the toggles say.
        var showActionsSecondary = currentPageState switch
        {
            DesktopSetupState.Base => showActionsSecondaryOnBase,
            DesktopSetupState.Personalize => showActionsSecondaryOnPersonalize,
            DesktopSetupState.Permissions => showActionsSecondaryOnPermissions,
            DesktopSetupState.Failure => showActionsSecondaryOnFailure,
            _ => false
        };

        var showActionsInput = currentPageState switch
        {
            DesktopSetupState.Base => showDeviceNameOnBase,
            DesktopSetupState.Connecting => showDeviceNameOnConnecting,
            DesktopSetupState.Connected => showDeviceNameOnConnected,
            DesktopSetupState.Personalize => showDeviceNameOnPersonalize,
            DesktopSetupState.Permissions => showDeviceNameOnPermissions,
            _ => false
        };

        // Personalize and Permissions are hard-coded false here, so no serialized toggle can show
        // the connect button on those pages.
        var showActionsConnect = currentPageState switch
        {
            DesktopSetupState.Base => showConnectButtonOnBase,
            DesktopSetupState.Connecting => showConnectButtonOnConnecting,
            DesktopSetupState.Connected => showConnectButtonOnConnected,
            DesktopSetupState.Personalize => false,
            DesktopSetupState.Permissions => false,
            DesktopSetupState.Failure => showConnectButtonOnFailure,
            _ => false
        };

        // Inside the guide, the connect flag is true on every slide except the recommendations
        // page, where the exit button takes over its slot (see ApplyAssemblyExitButtonLayout).
        if (showAssemblyGuide)
        {
            showActionsConnect = currentPageState != DesktopSetupState.AssemblyRecommendations;
        }

        if (showDesktopCalibration)
        {
            showActionsConnect = false;
        }

        var showActionsButtons2 = currentPageState switch
        {
            DesktopSetupState.Personalize => showButtons2OnPersonalize,
            DesktopSetupState.Permissions => showButtons2OnPermissions,
            _ => false
        };

        // Failure always shows the right-hand primary actions and has no toggle to turn them off.
        var showRightActionsPrimary = currentPageState switch
        {
            DesktopSetupState.Personalize => showRightActionsPrimaryOnPersonalize,
            DesktopSetupState.Permissions => showRightActionsPrimaryOnPermissions,
            DesktopSetupState.Failure => true,
            _ => false
        };

        var showRightContentBody = currentPageState switch
        {
            DesktopSetupState.Personalize => showRightContentBodyOnPersonalize,
            DesktopSetupState.Permissions => showRightContentBodyOnPermissions,
            _ => false
        };

        var showRightContentSecondary = currentPageState switch
        {
            DesktopSetupState.Personalize => showRightContentSecondaryOnPersonalize,
            DesktopSetupState.Permissions => showRightContentSecondaryOnPermissions,
            _ => false
        };

        // This flag drives actionsPrimaryConnect, the no-network action group. It is a separate
        // object from connectButton, which follows showActionsConnect.
        var showNoNetworkActions = currentPageState == DesktopSetupState.NoNetwork && showActionsPrimaryConnectOnNoNetwork;
        var showDfuChecking = currentPageState == DesktopSetupState.CheckingForUpdates && showDfuCheckOnChecking;
        var showFirmwareUpdateAvailable = currentPageState == DesktopSetupState.FirmwareUpdateAvailable;
        // The serial variant of the update-available panel is chosen when the connection is not
        // BLE, and the wireless variant otherwise. Exactly one of the two flags is true on that
        // page.
        var showFirmwareUpdateAvailableSerial = showFirmwareUpdateAvailable && !IsBleConnection();
        var showFirmwareUpdateAvailableWireless = showFirmwareUpdateAvailable && !showFirmwareUpdateAvailableSerial;

        // If no serial panel is assigned, the wireless panel is forced on so the page is not left
        // blank. For example, on a non-BLE link with contentFirmwareUpdateAvailableSerial null,
        // the serial flag is true but has no object to show, so the wireless panel is shown.
        if (showFirmwareUpdateAvailable && contentFirmwareUpdateAvailableSerial == null)
        {
            showFirmwareUpdateAvailableWireless = true;
        }

        var showFirmwareDownloading = currentPageState == DesktopSetupState.FirmwareDownloading;
        var showFirmwareUpdating = currentPageState == DesktopSetupState.FirmwareUpdating;
        var showFirmwareUpdateFailed = currentPageState == DesktopSetupState.FirmwareUpdateFailed;
        var showFirmwareUpdateComplete = currentPageState == DesktopSetupState.FirmwareUpdateComplete;
        var showFirmwareRestarting = currentPageState == DesktopSetupState.FirmwareRestarting;
        var showQuariraConnected = currentPageState == DesktopSetupState.QuariraConnected;
        // The proceed button appears only on the update-complete page and only when the flow will
        // not reconnect on its own; otherwise the user has nothing to press.
        var showProceedDfuButton = currentPageState == DesktopSetupState.FirmwareUpdateComplete && !ShouldAutomaticallyReconnectAfterFirmwareUpdate();
        // The manual device list needs all three conditions: the Connecting page, the list toggled
        // visible, and a flow that uses manual BLE selection.
        var showManualBleDeviceList = currentPageState == DesktopSetupState.Connecting
                                      && manualBleListVisible
                                      && ShouldUseManualBleSelectionForCurrentFlow();

        // Sibling order decides draw order in Unity UI, where later siblings render on top. Moving
        // the active modal to the last sibling after the overlay order is set keeps it above the
        // backdrop and the other content.
        EnsureOverlayOrder();

        if (showBluetoothModal && modalBluetooth != null)
        {
            modalBluetooth.transform.SetAsLastSibling();
        }

        if (showNotificationsModal && modalNotifications != null)
        {
            modalNotifications.transform.SetAsLastSibling();
        }

        if (connectingCard != null)
            connectingCard.SetActive(showConnectingCard);
        if (actionsSecondary != null) actionsSecondary.SetActive(showActionsSecondary);
        if (actionsPrimaryInput != null) actionsPrimaryInput.SetActive(showActionsInput);
        if (actionsPrimaryButtons2 != null) actionsPrimaryButtons2.SetActive(showActionsButtons2);
        if (rightActionsPrimary != null) rightActionsPrimary.SetActive(showRightActionsPrimary);
        if (rightContentBody != null) rightContentBody.SetActive(showRightContentBody);
        if (rightContentSecondary != null) rightContentSecondary.SetActive(showRightContentSecondary);
        if (actionsPrimaryConnect != null) actionsPrimaryConnect.SetActive(showNoNetworkActions);
        if (contentPrimaryDfuCheck != null) contentPrimaryDfuCheck.SetActive(showDfuChecking);
        if (contentFirmwareUpdateAvailable != null) contentFirmwareUpdateAvailable.SetActive(showFirmwareUpdateAvailableWireless);
        if (contentFirmwareUpdateAvailableSerial != null) contentFirmwareUpdateAvailableSerial.SetActive(showFirmwareUpdateAvailableSerial);
        if (contentFirmwareDownloading != null) contentFirmwareDownloading.SetActive(showFirmwareDownloading);
        if (contentFirmwareUpdating != null) contentFirmwareUpdating.SetActive(showFirmwareUpdating);
        if (contentFirmwareUpdateFailed != null) contentFirmwareUpdateFailed.SetActive(showFirmwareUpdateFailed);
        if (contentFirmwareUpdateComplete != null) contentFirmwareUpdateComplete.SetActive(showFirmwareUpdateComplete);
        if (contentFirmwareRestarting != null) contentFirmwareRestarting.SetActive(showFirmwareRestarting);
        if (contentQuariraConnected != null) contentQuariraConnected.SetActive(showQuariraConnected);
        if (modalBluetooth != null) modalBluetooth.SetActive(showBluetoothModal);
        if (modalNotifications != null) modalNotifications.SetActive(showNotificationsModal);
        // The backdrop follows the modals, so it shows whenever either the Bluetooth or the
        // notifications prompt is open.
        if (overlayBackdrop != null) overlayBackdrop.SetActive(showAnyModal);
        if (proceedDfuButton != null) proceedDfuButton.gameObject.SetActive(showProceedDfuButton);

        if (connectButton != null)
        {
            connectButton.gameObject.SetActive(showActionsConnect);
            // The button can be visible but not clickable. For example, on Connecting with
            // showConnectButtonOnConnecting set, it shows but is disabled; only Base and the guide
            // states make it interactable.
            connectButton.interactable = currentPageState == DesktopSetupState.Base || showAssemblyGuide;
        }

        // This runs after connectButton's activation above, so its own connectButton handling
        // (hiding it during the guide) has the last word.
        ApplyAssemblyGuideVisibility(showAssemblyGuide);
        ApplyDesktopCalibrationVisibility(showDesktopCalibration);
        // The detected-devices UI is built and laid out only when the list will show. Hiding is
        // done through the root rect below, which may exist from an earlier build.
        if (showManualBleDeviceList)
        {
            EnsureDetectedDevicesUi();
            UpdateDetectedDevicesLayout();
        }
        if (detectedDevicesRootRect != null)
        {
            detectedDevicesRootRect.gameObject.SetActive(showManualBleDeviceList);
        }
    }

    /// <summary>
    /// Attaches a click handler to every button, then layers on press feedback and chrome variants,
    /// and finally syncs the guide and calibration views to the current state. Both
    /// update-available "maybe later" buttons share one handler, and the no-network skip button
    /// opens contact support.
    /// </summary>
    private void WireButtons()
    {
        RebindButton(connectButton, HandleConnectClicked);
        RebindButton(onwardButton, HandleOnwardClicked);
        RebindButton(retryButton, HandleRetryClicked);
        RebindButton(cancelButton, HandleCancelClicked);
        RebindButton(grantPermissionsButton, HandleGrantPermissionsClicked);
        RebindButton(skipPermissionsButton, HandleSkipPermissionsClicked);
        RebindButton(turnBluetoothOnButton, HandleBluetoothOnClicked);
        RebindButton(turnBluetoothOffButton, HandleBluetoothDeclined);
        RebindButton(noNetworkRetryButton, HandleNoNetworkRetry);
        RebindButton(noNetworkSkipButton, HandleContactSupportClicked);
        RebindButton(dfuCancelButton, HandleDfuCancel);
        RebindButton(updateAvailableMaybeLaterButton, HandleUpdateAvailableMaybeLater);
        RebindButton(updateAvailableUpdateButton, HandleUpdateAvailableStart);
        RebindButton(updateAvailableSerialMaybeLaterButton, HandleUpdateAvailableMaybeLater);
        RebindButton(updateFailedMaybeLaterButton, HandleUpdateFailedMaybeLater);
        RebindButton(updateFailedRetryButton, HandleUpdateFailedRetry);
        RebindButton(proceedDfuButton, HandleProceedDfu);
        RebindButton(notificationsAllowButton, HandleNotificationsAllowed);
        RebindButton(notificationsDontAllowButton, HandleNotificationsDenied);
        RebindButton(finalCalibrateButton, HandleFinalCalibrate);
        RebindButton(finalSkipButton, HandleFinalSkip);
        RebindButton(assemblyGuideButton, HandleAssemblyGuideClicked);
        RebindButton(assemblyExitButton, ExitAssemblyGuide);
        RebindButton(assemblyPlayButton, HandleAssemblyPlayClicked);
        RebindButton(assemblyPaginationBackButton, HandleAssemblyBackClicked);
        RebindButton(assemblyPaginationForwardButton, HandleAssemblyForwardClicked);
        WireDesktopCalibrationButtons();
        WireDeviceNameInputEvents();

        ApplyRuntimeButtonFeedback(connectButton);
        ApplyRuntimeButtonFeedback(onwardButton);
        ApplyRuntimeButtonFeedback(retryButton);
        ApplyRuntimeButtonFeedback(cancelButton);
        ApplyRuntimeButtonFeedback(grantPermissionsButton);
        ApplyRuntimeButtonFeedback(skipPermissionsButton);
        ApplyRuntimeButtonFeedback(turnBluetoothOnButton);
        ApplyRuntimeButtonFeedback(turnBluetoothOffButton);
        ApplyRuntimeButtonFeedback(noNetworkRetryButton);
        ApplyRuntimeButtonFeedback(noNetworkSkipButton);
        ApplyRuntimeButtonFeedback(dfuCancelButton);
        ApplyRuntimeButtonFeedback(updateAvailableMaybeLaterButton);
        ApplyRuntimeButtonFeedback(updateAvailableUpdateButton);
        ApplyRuntimeButtonFeedback(updateAvailableSerialMaybeLaterButton);
        ApplyRuntimeButtonFeedback(updateFailedMaybeLaterButton);
        ApplyRuntimeButtonFeedback(updateFailedRetryButton);
        ApplyRuntimeButtonFeedback(proceedDfuButton);
        ApplyRuntimeButtonFeedback(notificationsAllowButton);
        ApplyRuntimeButtonFeedback(notificationsDontAllowButton);
        ApplyRuntimeButtonFeedback(finalCalibrateButton);
        ApplyRuntimeButtonFeedback(finalSkipButton);
        ApplyRuntimeButtonFeedback(assemblyGuideButton);
        ApplyRuntimeButtonFeedback(assemblyExitButton);
        ApplyRuntimeButtonFeedback(assemblyPlayButton);
        // The pagination buttons get their own chrome; the flag tells the forward button apart
        // from the back button.
        ApplyAssemblyPaginationButtonChrome(assemblyPaginationBackButton, false);
        ApplyAssemblyPaginationButtonChrome(assemblyPaginationForwardButton, true);

        ApplySecondaryButtonChrome(cancelButton);
        ApplySecondaryButtonChrome(skipPermissionsButton);
        ApplySecondaryButtonChrome(turnBluetoothOffButton);
        ApplySecondaryButtonChrome(noNetworkSkipButton);
        ApplySecondaryButtonChrome(dfuCancelButton);
        ApplySecondaryButtonChrome(updateAvailableMaybeLaterButton);
        ApplySecondaryButtonChrome(updateAvailableSerialMaybeLaterButton);
        ApplySecondaryButtonChrome(updateFailedMaybeLaterButton);
        ApplySecondaryButtonChrome(notificationsDontAllowButton);
        ApplySecondaryButtonChrome(finalSkipButton);
        ApplySecondaryButtonChrome(assemblyExitButton);
        ApplyAssemblyGuideEntryButtonChrome(assemblyGuideButton);
        ApplyDesktopCalibrationButtonChrome(finalCalibrateButton, true);
        // These labels are set in code, so any text authored on these buttons in the scene is
        // replaced each time buttons are wired.
        SetButtonText(finalCalibrateButton, "Calibrate  >");
        SetButtonText(finalSkipButton, "Skip Calibration");
        ApplyDesktopCalibrationFinalActionLayout();
        // This runs after the chrome calls, so the fallback label is the last text applied to the
        // decline button.
        ApplyBluetoothPromptButtonCopy();
        ApplyAssemblyGuideVisibility(IsAssemblyGuideState(currentPageState));
        ApplyDesktopCalibrationVisibility(IsDesktopCalibrationState(currentPageState));
    }

    private void ApplyBluetoothPromptButtonCopy()
    {
        // The decline button is relabelled only when USB fallback is enabled, the platform
        // supports it and the label is not blank; otherwise the scene's label stays.
        if (!useUsbFallbackWhenBluetoothDeclined ||
            !IsUsbFallbackSupportedOnCurrentPlatform() ||
            string.IsNullOrWhiteSpace(bluetoothDeclineUsbFallbackButtonText))
        {
            return;
        }

        SetButtonText(turnBluetoothOffButton, bluetoothDeclineUsbFallbackButtonText);
    }

    private void WireDeviceNameInputEvents()
    {
        if (deviceNameInput == null)
        {
            return;
        }

        // UnityEvent allows the same listener to be added more than once. Removing it first means
        // repeated wiring leaves exactly one subscription, so each edit is not handled several
        // times.
        deviceNameInput.onValueChanged.RemoveListener(HandleDeviceNameInputChanged);
        deviceNameInput.onValueChanged.AddListener(HandleDeviceNameInputChanged);
    }

    /// <summary>
    /// These four states make up the assembly guide; ApplyVisibility and WireButtons both use this
    /// test to switch the guide UI.
    /// </summary>
    private static bool IsAssemblyGuideState(DesktopSetupState state)
    {
        return state == DesktopSetupState.AssemblyVideoTutorial ||
               state == DesktopSetupState.AssemblyVideoPressPlay ||
               state == DesktopSetupState.AssemblyVideoPlaying ||
               state == DesktopSetupState.AssemblyRecommendations;
    }

    /// <summary>
    /// The two calibration pages; in these states the connect button is forced hidden.
    /// </summary>
    private static bool IsDesktopCalibrationState(DesktopSetupState state)
    {
        return state == DesktopSetupState.CalibrationPositioning ||
               state == DesktopSetupState.CalibrationIntensity;
    }

    /// <summary>
    /// The runtime guide UI is created first, so the null checks below see the built objects. The
    /// steps then run in order: text layout, controls, video, recommendations copy, pagination, and
    /// connect button.
    /// </summary>
    private void ApplyAssemblyGuideVisibility(bool showAssemblyGuide)
    {
        EnsureAssemblyGuideRuntimeUi();
        ApplyAssemblyGuideTextOffset(showAssemblyGuide);

        // The link text is reset to its default only when leaving the guide; while the guide
        // shows, its text is left as other code set it.
        if (assemblyGuideLinkText != null && !showAssemblyGuide)
        {
            SetTextAllowEmpty(assemblyGuideLinkText, assemblyGuideLinkDefaultText);
        }

        if (assemblyRuntimeControlsRoot != null)
        {
            assemblyRuntimeControlsRoot.SetActive(showAssemblyGuide);
        }

        if (assemblyExitButton != null)
        {
            assemblyExitButton.gameObject.SetActive(showAssemblyGuide);
        }

        // The standalone play overlay is managed here only when no video player exists; otherwise
        // it stays as last set. It shows only on the press-play slide.
        if (assemblyPlayOverlayRoot != null && assemblyVideoPlayer == null)
        {
            assemblyPlayOverlayRoot.SetActive(showAssemblyGuide && currentPageState == DesktopSetupState.AssemblyVideoPressPlay);
        }

        ApplyAssemblyVideoState(showAssemblyGuide);

        var showAssemblyRecommendations = showAssemblyGuide && currentPageState == DesktopSetupState.AssemblyRecommendations;
        // On the recommendations page the exit button moves into the primary action slot; on other
        // slides it returns to the top-left corner.
        ApplyAssemblyExitButtonLayout(showAssemblyRecommendations);
        if (assemblyRecommendationsTextRoot != null)
        {
            assemblyRecommendationsTextRoot.SetActive(showAssemblyRecommendations);
        }

        if (showAssemblyRecommendations)
        {
            // Recommendations copy is applied only while that page is shown, not on every
            // visibility pass.
            ApplyAssemblyRecommendationsCopy();
        }

        UpdateAssemblyPaginationButtons(showAssemblyGuide);

        if (connectButton != null)
        {
            if (showAssemblyGuide)
            {
                connectButton.gameObject.SetActive(false);
            }
            else
            {
                SetButtonText(connectButton, "Connect Quarira");
            }
        }
    }

    /// <summary>
    /// Moves the exit button either onto the connect button's rect (same anchors, pivot, position
    /// and size) or to a fixed top-left spot. If connectButton or its rect is missing, the fixed
    /// spot is used even when the primary slot was asked for.
    /// </summary>
    private void ApplyAssemblyExitButtonLayout(bool usePrimaryActionSlot)
    {
        if (assemblyExitButton == null)
        {
            return;
        }

        var exitRect = assemblyExitButton.GetComponent<RectTransform>();
        if (exitRect == null)
        {
            return;
        }

        if (usePrimaryActionSlot && connectButton != null)
        {
            var connectRect = connectButton.GetComponent<RectTransform>();
            if (connectRect != null)
            {
                exitRect.anchorMin = connectRect.anchorMin;
                exitRect.anchorMax = connectRect.anchorMax;
                exitRect.pivot = connectRect.pivot;
                exitRect.anchoredPosition = connectRect.anchoredPosition;
                exitRect.sizeDelta = connectRect.sizeDelta;
                return;
            }
        }

        // Fixed spot: anchored to the parent's top-left with a centred pivot, placed at (46, -20)
        // with size 92×40. That puts the button's edges at x 0 to 92 and y 0 to -40 from the
        // corner.
        exitRect.anchorMin = new Vector2(0f, 1f);
        exitRect.anchorMax = new Vector2(0f, 1f);
        exitRect.pivot = new Vector2(0.5f, 0.5f);
        exitRect.anchoredPosition = new Vector2(46f, -20f);
        exitRect.sizeDelta = new Vector2(92f, 40f);
    }

    /// <summary>
    /// The clip is looked up only while the guide shows and a slide exists. Configure runs only
    /// when there is a clip. ApplyFlowState runs on every call, so the player is also told when
    /// there is no video, including after leaving the guide.
    /// </summary>
    private void ApplyAssemblyVideoState(bool showAssemblyGuide)
    {
        EnsureAssemblyVideoPlayer();
        if (assemblyVideoPlayer == null)
        {
            return;
        }

        var slide = GetCurrentAssemblyGuideSlide();
        var clip = showAssemblyGuide && slide != null
            ? ResolveAssemblyGuideVideoClip(slide.videoResource)
            : null;
        var hasVideo = showAssemblyGuide && clip != null;

        if (hasVideo)
        {
            assemblyVideoPlayer.Configure(
                AssemblyGuideVideoPlayer.VideoSourceMode.VideoClip,
                clip,
                null,
                null,
                true,
                true,
                0f,
                assemblyPlayIconSprite,
                assemblyVideoStopWhenHidden,
                true);
        }

        assemblyVideoPlayer.ApplyFlowState(hasVideo, false, hasVideo);
    }

    private void UpdateAssemblyPaginationButtons(bool showAssemblyGuide)
    {
        // Example with three slides: at index 0 only forward shows, at index 1 both show, and at
        // index 2 only back shows. Outside the guide both are false, so the root is hidden.
        var canGoBack = showAssemblyGuide && assemblyGuideSlideIndex > 0;
        var canGoForward = showAssemblyGuide && assemblyGuideSlideIndex < DesktopAssemblyGuideSlides.Length - 1;

        if (assemblyPaginationButtonsRoot != null)
        {
            assemblyPaginationButtonsRoot.SetActive(canGoBack || canGoForward);
        }

        if (assemblyPaginationBackButton != null)
        {
            assemblyPaginationBackButton.gameObject.SetActive(canGoBack);
        }

        if (assemblyPaginationForwardButton != null)
        {
            assemblyPaginationForwardButton.gameObject.SetActive(canGoForward);
        }

        var rootRect = assemblyPaginationButtonsRoot != null
            ? assemblyPaginationButtonsRoot.GetComponent<RectTransform>()
            : null;
        if (rootRect == null)
        {
            return;
        }

        var bothVisible = canGoBack && canGoForward;
        // Root width is one button width, or two plus an 8-unit gap when both buttons show. At
        // index 1, for instance, the forward button starts at one button width plus 8.
        rootRect.sizeDelta = new Vector2(
            bothVisible ? AssemblyGuidePaginationButtonSize.x * 2f + 8f : AssemblyGuidePaginationButtonSize.x,
            AssemblyGuidePaginationButtonSize.y);

        // The back button always starts at the left edge. When the forward button shows alone it
        // takes that same first slot, so a single button is never left with a gap before it.
        PositionAssemblyPaginationButton(assemblyPaginationBackButton, 0f);
        PositionAssemblyPaginationButton(assemblyPaginationForwardButton, bothVisible ? AssemblyGuidePaginationButtonSize.x + 8f : 0f);
    }

    private DesktopAssemblyGuideSlide GetCurrentAssemblyGuideSlide()
    {
        if (DesktopAssemblyGuideSlides == null || DesktopAssemblyGuideSlides.Length == 0)
        {
            return null;
        }

        // The clamp is written back to assemblyGuideSlideIndex, so an out-of-range index is fixed
        // for later readers too. With three slides, index 5 becomes 2 and index -1 becomes 0.
        assemblyGuideSlideIndex = Mathf.Clamp(assemblyGuideSlideIndex, 0, DesktopAssemblyGuideSlides.Length - 1);
        return DesktopAssemblyGuideSlides[assemblyGuideSlideIndex];
    }

    /// <summary>
    /// Results are cached by name, and a missing clip is cached as null too. The warning therefore
    /// logs once per name, and Resources.Load is not repeated for a known miss. A blank name
    /// returns null without touching the cache.
    /// </summary>
    private VideoClip ResolveAssemblyGuideVideoClip(string resourceName)
    {
        if (string.IsNullOrWhiteSpace(resourceName))
        {
            return null;
        }

        if (assemblyGuideVideoCache.TryGetValue(resourceName, out var cachedClip))
        {
            return cachedClip;
        }

        var resourcePath = AssemblyGuideVideoResourcePrefix + resourceName;
        var clip = Resources.Load<VideoClip>(resourcePath);
        if (clip == null)
        {
            Debug.LogWarning("[DesktopSetupFlowController] Missing Assembly Guide video resource: MobileAssemblyGuideVideos/" + resourceName);
        }

        assemblyGuideVideoCache[resourceName] = clip;
        return clip;
    }

    /// <summary>
    /// Places the button by its centre, half a button width right of the given left offset and half
    /// a height up, so left 0 puts the button's left edge at the root's origin.
    /// </summary>
    private static void PositionAssemblyPaginationButton(Button button, float left)
    {
        if (button == null)
        {
            return;
        }

        var rect = button.GetComponent<RectTransform>();
        if (rect == null)
        {
            return;
        }

        rect.anchoredPosition = new Vector2(left + AssemblyGuidePaginationButtonSize.x * 0.5f,
            AssemblyGuidePaginationButtonSize.y * 0.5f);
    }

    /// <summary>
    /// The original layout is recorded before the guide frame is applied, so
    /// RestoreAssemblyTextLayoutOriginals has values to return to. The top spacer is hidden in both
    /// directions.
    /// </summary>
    private void ApplyAssemblyGuideTextOffset(bool showAssemblyGuide)
    {
        if (mainTextsGroupRect == null)
        {
            return;
        }

        if (showAssemblyGuide)
        {
            CaptureAssemblyTextLayoutOriginals();
            ApplyAssemblyGuideTextFrame();
        }
        else
        {
            RestoreAssemblyTextLayoutOriginals();
        }

        if (assemblyTextTopSpacerRect != null)
        {
            assemblyTextTopSpacerRect.gameObject.SetActive(false);
        }

        ConfigureAssemblyGuideMainTextLayout(showAssemblyGuide);
    }

    /// <summary>
    /// The flag makes this a one-time snapshot: entering the guide again does not record the
    /// guide's own overridden values as originals. Fitter and layout values are recorded only if
    /// those components exist.
    /// </summary>
    private void CaptureAssemblyTextLayoutOriginals()
    {
        if (assemblyTextLayoutOriginalCaptured || mainTextsGroupRect == null)
        {
            return;
        }

        assemblyTextOriginalAnchorMin = mainTextsGroupRect.anchorMin;
        assemblyTextOriginalAnchorMax = mainTextsGroupRect.anchorMax;
        assemblyTextOriginalPivot = mainTextsGroupRect.pivot;
        assemblyTextOriginalAnchoredPosition = mainTextsGroupRect.anchoredPosition;
        assemblyTextOriginalSizeDelta = mainTextsGroupRect.sizeDelta;

        var fitter = mainTextsGroupRect.GetComponent<ContentSizeFitter>();
        if (fitter != null)
        {
            assemblyTextOriginalFitterEnabled = fitter.enabled;
            assemblyTextOriginalHorizontalFit = fitter.horizontalFit;
            assemblyTextOriginalVerticalFit = fitter.verticalFit;
        }

        var layout = mainTextsGroupRect.GetComponent<VerticalLayoutGroup>();
        if (layout != null)
        {
            assemblyTextOriginalLayoutEnabled = layout.enabled;
            // RectOffset is a reference type, so the padding is copied into a new instance.
            // Storing layout.padding directly would keep a live reference that later padding
            // changes would alter.
            assemblyTextOriginalLayoutPadding = new RectOffset(
                layout.padding.left,
                layout.padding.right,
                layout.padding.top,
                layout.padding.bottom);
            assemblyTextOriginalLayoutSpacing = layout.spacing;
            assemblyTextOriginalLayoutAlignment = layout.childAlignment;
            assemblyTextOriginalChildControlWidth = layout.childControlWidth;
            assemblyTextOriginalChildControlHeight = layout.childControlHeight;
            assemblyTextOriginalChildForceExpandWidth = layout.childForceExpandWidth;
            assemblyTextOriginalChildForceExpandHeight = layout.childForceExpandHeight;
        }

        assemblyTextLayoutOriginalCaptured = true;
    }

    /// <summary>
    /// The ContentSizeFitter is turned off first; otherwise it could resize the rect and overwrite
    /// the sizeDelta set below.
    /// </summary>
    private void ApplyAssemblyGuideTextFrame()
    {
        if (mainTextsGroupRect == null)
        {
            return;
        }

        var fitter = mainTextsGroupRect.GetComponent<ContentSizeFitter>();
        if (fitter != null)
        {
            fitter.enabled = false;
        }

        mainTextsGroupRect.anchorMin = new Vector2(0f, 1f);
        mainTextsGroupRect.anchorMax = new Vector2(0f, 1f);
        mainTextsGroupRect.pivot = new Vector2(0f, 1f);
        // A negative offset is clamped to 0, so the text group never moves above the top edge: an
        // offset of 24 gives y = -24, and -10 gives y = 0.
        mainTextsGroupRect.anchoredPosition = new Vector2(0f, -Mathf.Max(0f, assemblyGuideTextDownOffset));
        mainTextsGroupRect.sizeDelta = new Vector2(AssemblyGuideRecommendationsWidth, AssemblyGuideTextGroupPreferredHeight);
    }
}
