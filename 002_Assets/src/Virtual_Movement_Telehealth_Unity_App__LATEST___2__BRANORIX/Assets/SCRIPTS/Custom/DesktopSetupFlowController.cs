/*
 * Resolves the scene objects this setup screen drives, and decides how connection attempts start,
 * repeat and stop. CacheReferences first clears any stored reference that does not sit under this
 * object, then fills each empty slot from a fixed child path under this transform, or from sibling
 * screens under the parent, falling back to a name search or component search in a few cases.
 * Where a target object lacks a Button or Graphic, the helpers add one. The connect helpers choose
 * between a manual BLE scan and ConnectionManager's global auto-connect, based on the runtime mode
 * and the serial-only flags. The demo-mode helpers start a connect at launch and keep at most one
 * pending retry coroutine, which re-enters the Connecting page when no connection is active or
 * pending.
 */
using System;
using System.Collections;
using FenmeFen.FCU;
using MPUIKIT;
using SELDEREX;
using Shapes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    /// <summary>
    /// Can be run more than once: every lookup below only fills a slot that is still null, so
    /// references set in the inspector are kept as long as they pass the descendant check. The
    /// three Ensure/Apply calls at the end run last, after every lookup here has been tried.
    /// </summary>
    private void CacheReferences()
    {
        // The clearing pass must come before the lookups so that any slot it nulls is refilled
        // from this hierarchy. nextScreenRoot and homeScreenRoot are siblings found through the
        // parent, not descendants, so a stored value for them is cleared here and found again on
        // every call. The same applies to finalSkipButton, which lives under the sibling screen.
        ClearIfForeign(ref containerPrimary);
        ClearIfForeign(ref connectingCard);
        ClearIfForeign(ref actionsSecondary);
        ClearIfForeign(ref actionsPrimaryInput);
        ClearIfForeign(ref actionsPrimaryButtons2);
        ClearIfForeign(ref rightActionsPrimary);
        ClearIfForeign(ref rightContentBody);
        ClearIfForeign(ref rightContentSecondary);
        ClearIfForeign(ref actionsPrimaryConnect);
        ClearIfForeign(ref contentPrimaryDfuCheck);
        ClearIfForeign(ref contentFirmwareUpdateAvailable);
        ClearIfForeign(ref contentFirmwareUpdateAvailableSerial);
        ClearIfForeign(ref contentFirmwareDownloading);
        ClearIfForeign(ref contentFirmwareUpdating);
        ClearIfForeign(ref contentFirmwareUpdateFailed);
        ClearIfForeign(ref contentFirmwareUpdateComplete);
        ClearIfForeign(ref contentFirmwareRestarting);
        ClearIfForeign(ref firmwareRestartProgressBar);
        ClearIfForeign(ref contentQuariraConnected);
        ClearIfForeign(ref nextScreenRoot);
        ClearIfForeign(ref homeScreenRoot);
        ClearIfForeign(ref modalBluetooth);
        ClearIfForeign(ref modalNotifications);
        ClearIfForeign(ref overlayBackdrop);
        ClearIfForeign(ref onboardingProgressSlider);
        ClearIfForeign(ref connectButton);
        ClearIfForeign(ref onwardButton);
        ClearIfForeign(ref retryButton);
        ClearIfForeign(ref cancelButton);
        ClearIfForeign(ref grantPermissionsButton);
        ClearIfForeign(ref skipPermissionsButton);
        ClearIfForeign(ref turnBluetoothOnButton);
        ClearIfForeign(ref turnBluetoothOffButton);
        ClearIfForeign(ref noNetworkRetryButton);
        ClearIfForeign(ref noNetworkSkipButton);
        ClearIfForeign(ref dfuCancelButton);
        ClearIfForeign(ref updateAvailableMaybeLaterButton);
        ClearIfForeign(ref updateAvailableUpdateButton);
        ClearIfForeign(ref updateAvailableSerialMaybeLaterButton);
        ClearIfForeign(ref updateFailedMaybeLaterButton);
        ClearIfForeign(ref updateFailedRetryButton);
        ClearIfForeign(ref proceedDfuButton);
        ClearIfForeign(ref notificationsAllowButton);
        ClearIfForeign(ref notificationsDontAllowButton);
        ClearIfForeign(ref finalSkipButton);
        ClearIfForeign(ref assemblyGuideButton);
        ClearIfForeign(ref assemblyExitButton);
        ClearIfForeign(ref assemblyPlayButton);
        ClearIfForeign(ref assemblyPaginationBackButton);
        ClearIfForeign(ref assemblyPaginationForwardButton);
        ClearIfForeign(ref assemblyRecommendationsTextRoot);
        ClearIfForeign(ref mainTitleText);
        ClearIfForeign(ref mainDescriptionText);
        ClearIfForeign(ref connectingStatusTitleText);
        ClearIfForeign(ref connectingStatusDescriptionText);
        ClearIfForeign(ref assemblyRecommendationsSubtitleText);
        ClearIfForeign(ref assemblyRecommendationsHeadingText);
        ClearIfForeign(ref assemblyGuideLinkText);
        ClearIfForeign(ref deviceNameInput);
        ClearIfForeign(ref assemblyRuntimeControlsRoot);
        ClearIfForeign(ref assemblyPlayOverlayRoot);
        ClearIfForeign(ref assemblyVideoPlayer);
        ClearIfForeign(ref assemblyPaginationButtonsRoot);
        ClearIfForeign(ref assemblyTextTopSpacerRect);
        ClearIfForeign(ref assemblyRecommendationsListRoot);
        ClearIfForeign(ref contentPrimaryRect);
        ClearIfForeign(ref contentSecondaryRect);
        ClearIfForeign(ref mainTextsGroupRect);

        // Transform.Find with a slash path walks exact child names level by level, inactive
        // children included, and returns null if any segment is missing. A renamed node therefore
        // leaves its field null instead of throwing.
        if (containerPrimary == null) containerPrimary = FindByPath("Container Primary");
        if (connectingCard == null) connectingCard = FindByPath("Container Primary/Content Secondary/Content Primary");
        if (actionsSecondary == null) actionsSecondary = FindByPath("Container Primary/Content Primary/Content Body/Actions Secondary");
        if (actionsPrimaryInput == null) actionsPrimaryInput = FindByPath("Container Primary/Content Primary/Actions Primary Input");
        if (actionsPrimaryButtons2 == null) actionsPrimaryButtons2 = FindByPath("Container Primary/Content Primary/Buttons Primary Actions 2 Button");
        if (rightActionsPrimary == null) rightActionsPrimary = FindByPath("Container Primary/Content Secondary/Actions Primary");
        if (rightContentBody == null) rightContentBody = FindByPath("Container Primary/Content Secondary/Content Body");
        if (rightContentSecondary == null) rightContentSecondary = FindByPath("Container Primary/Content Secondary/Content Secondary");
        if (actionsPrimaryConnect == null) actionsPrimaryConnect = FindByPath("Container Primary/Content Secondary/Actions Primary Connect");
        if (contentPrimaryDfuCheck == null) contentPrimaryDfuCheck = FindByPath("Container Primary/Content Secondary/Content Primary DFU Check");
        if (contentFirmwareUpdateAvailable == null) contentFirmwareUpdateAvailable = FindByPath("Container Primary/Content Secondary/Content Firmware Update Available");
        if (contentFirmwareUpdateAvailableSerial == null) contentFirmwareUpdateAvailableSerial = FindByPath("Container Primary/Content Secondary/Content Firmware Update Available Serial");
        if (contentFirmwareDownloading == null) contentFirmwareDownloading = FindByPath("Container Primary/Content Secondary/Content Downloading Firmware Upd");
        if (contentFirmwareUpdating == null) contentFirmwareUpdating = FindByPath("Container Primary/Content Secondary/Content Updating Firmware DO NOT");
        if (contentFirmwareUpdateFailed == null) contentFirmwareUpdateFailed = FindByPath("Container Primary/Content Secondary/Content Firmware Update Failed");
        if (contentFirmwareUpdateComplete == null) contentFirmwareUpdateComplete = FindByPath("Container Primary/Content Secondary/Content Firmware Update Complete");
        if (contentFirmwareRestarting == null) contentFirmwareRestarting = FindByPath("Container Primary/Content Secondary/Content Restarting Device");
        // The progress bar is only looked for once the restarting panel itself was found. The true
        // argument includes inactive children, so the bar is found while the panel is hidden.
        if (firmwareRestartProgressBar == null && contentFirmwareRestarting != null)
        {
            firmwareRestartProgressBar = contentFirmwareRestarting.GetComponentInChildren<LoopingProgressBar>(true);
        }
        if (contentQuariraConnected == null) contentQuariraConnected = FindByPath("Container Primary/Content Secondary/Content Quarira Connected");

        if (nextScreenRoot == null && base.transform.parent != null)
        {
            // Searches this object's siblings, not its children. The name must match exactly,
            // including the trailing space.
            Transform nextRoot = base.transform.parent.Find("Desktop Screen Set Up 16 Almost ");
            if (nextRoot != null)
            {
                nextScreenRoot = nextRoot.gameObject;
            }
        }
        if (homeScreenRoot == null && base.transform.parent != null)
        {
            Transform homeRoot = base.transform.parent.Find("Desktop Screen Home Screen - Uni");
            if (homeRoot != null)
            {
                homeScreenRoot = homeRoot.gameObject;
            }
        }

        if (modalBluetooth == null) modalBluetooth = FindByPath("Container Modal 1 Button");
        if (modalNotifications == null) modalNotifications = FindByPath("Container Modal 2 Buttons");
        if (overlayBackdrop == null) overlayBackdrop = FindByPath("Overlay Backdrop");
        if (onboardingProgressSlider == null) onboardingProgressSlider = GetSliderAtPath("Container Primary/OnBoardingProgressBarSlider");
        // This is a scene-wide search for an active instance. The field is not part of the
        // clearing pass, so the controller may live anywhere in the scene.
        if (onboardingDfuController == null) onboardingDfuController = FindObjectOfType<OnboardingDfuController>();

        // First tries the exact path. If the button has been moved, it falls back to a name search
        // over every descendant button.
        if (connectButton == null) connectButton = GetButtonAtPath("Container Primary/Content Primary/btn - Primary Connect Quarira");
        if (connectButton == null) connectButton = FindButtonByName("btn - Primary Connect Quarira");
        if (connectButton == null)
            Debug.LogWarning("[DesktopSetupFlowController] Could not find Connect Quarira button. Connect flow will not start from UI click.");
        if (onwardButton == null) onwardButton = GetButtonAtPath("Container Primary/Content Primary/Actions Primary Input/btn - Onwards");
        if (retryButton == null) retryButton = GetButtonAtPath("Container Primary/Content Secondary/Actions Primary/Actions Primary/btn - Primary Retry");

        if (mainTitleText == null) mainTitleText = GetTextAtPath("Container Primary/Content Primary/Content Body/Texts/Text Title");
        if (mainDescriptionText == null) mainDescriptionText = GetTextAtPath("Container Primary/Content Primary/Content Body/Texts/Text Description");
        if (connectingStatusTitleText == null) connectingStatusTitleText = GetTextAtPath("Container Primary/Content Secondary/Content Primary/Content Body/Text Body");
        if (connectingStatusDescriptionText == null) connectingStatusDescriptionText = GetTextAtPath("Container Primary/Content Secondary/Content Primary/Content Body/Text Description");

        if (contentPrimaryRect == null)
        {
            GameObject contentPrimaryObj = FindByPath("Container Primary/Content Primary");
            contentPrimaryRect = contentPrimaryObj != null ? contentPrimaryObj.GetComponent<RectTransform>() : null;
        }
        if (contentSecondaryRect == null)
        {
            GameObject contentSecondaryObj = FindByPath("Container Primary/Content Secondary");
            contentSecondaryRect = contentSecondaryObj != null ? contentSecondaryObj.GetComponent<RectTransform>() : null;
        }
        if (mainTextsGroupRect == null)
        {
            GameObject mainTextsObj = FindByPath("Container Primary/Content Primary/Content Body/Texts");
            mainTextsGroupRect = mainTextsObj != null ? mainTextsObj.GetComponent<RectTransform>() : null;
        }

        // If the input is not at its expected path, the first TMP_InputField anywhere under
        // Actions Primary Input, active or not, is used instead.
        if (deviceNameInput == null)
        {
            deviceNameInput = GetTMPInputAtPath("Container Primary/Content Primary/Actions Primary Input/fld - Name Device");
            if (deviceNameInput == null && actionsPrimaryInput != null)
            {
                deviceNameInput = actionsPrimaryInput.GetComponentInChildren<TMP_InputField>(true);
            }
        }
        if (cancelButton == null) cancelButton = GetButtonAtPath("Container Primary/Content Secondary/Content Primary/Content Body/btn - Secondary Cancel");
        if (grantPermissionsButton == null) grantPermissionsButton = GetButtonAtPath("Container Primary/Content Primary/Buttons Primary Actions 2 Button/btn - Primary Grant Permission (");
        if (skipPermissionsButton == null) skipPermissionsButton = GetButtonAtPath("Container Primary/Content Primary/Buttons Primary Actions 2 Button/btn - Secondary Skip");
        if (noNetworkRetryButton == null) noNetworkRetryButton = GetButtonAtPath("Container Primary/Content Secondary/Actions Primary Connect/Actions Primary/btn - Primary Retry");
        if (noNetworkSkipButton == null) noNetworkSkipButton = GetButtonAtPath("Container Primary/Content Secondary/Actions Primary Connect/Actions Primary/btn - Secondary Contact Support");
        if (dfuCancelButton == null) dfuCancelButton = GetButtonAtPath("Container Primary/Content Secondary/Content Primary DFU Check/Content Body/btn - Secondary Cancel");
        if (updateAvailableMaybeLaterButton == null) updateAvailableMaybeLaterButton = GetButtonAtPath("Container Primary/Content Secondary/Content Firmware Update Available/Actions Button Group/btn - Button Secondary Maybe Lat");
        if (updateAvailableUpdateButton == null) updateAvailableUpdateButton = GetButtonAtPath("Container Primary/Content Secondary/Content Firmware Update Available/Actions Button Group/btn - Button Primary Update");
        if (updateAvailableSerialMaybeLaterButton == null) updateAvailableSerialMaybeLaterButton = GetButtonAtPath("Container Primary/Content Secondary/Content Firmware Update Available Serial/Actions Button Group/btn - Button Secondary Maybe Lat");
        if (updateFailedMaybeLaterButton == null) updateFailedMaybeLaterButton = GetButtonAtPath("Container Primary/Content Secondary/Content Firmware Update Failed/Retry Firmware Update Actions/btn - Button Maybe Later");
        if (updateFailedRetryButton == null) updateFailedRetryButton = GetButtonAtPath("Container Primary/Content Secondary/Content Firmware Update Failed/Retry Firmware Update Actions/btn - Button Retry Firmware Upda");
        if (proceedDfuButton == null) proceedDfuButton = GetButtonAtPath("Container Primary/Content Primary/btn - Primary Proceed DFU");
        // finalSkipButton was cleared above whenever it pointed into the sibling screen, so this
        // block normally runs on each call. finalCalibrateButton is not part of the clearing pass
        // and keeps any value it already has.
        if (finalCalibrateButton == null || finalSkipButton == null)
        {
            if (base.transform.parent != null)
            {
                Transform nextRoot = base.transform.parent.Find("Desktop Screen Set Up 16 Almost ");
                if (nextRoot != null)
                {
                    Transform actionsGroup = nextRoot.Find("Container Almost There Ending Se/Optional Calibrate Actions Butto");
                    if (actionsGroup != null)
                    {
                        if (finalCalibrateButton == null)
                        {
                            Transform calibrateTransform = actionsGroup.Find("btn - Button Calibrate");
                            if (calibrateTransform != null)
                            {
                                // Finding the calibrate button also activates it, so it is visible
                                // whenever this lookup fills the slot.
                                calibrateTransform.gameObject.SetActive(true);
                                finalCalibrateButton = calibrateTransform.GetComponent<Button>();
                            }
                        }
                        if (finalSkipButton == null)
                        {
                            Transform skipTransform = actionsGroup.Find("btn - Button Skip");
                            if (skipTransform != null)
                            {
                                finalSkipButton = skipTransform.GetComponent<Button>();
                            }
                        }
                    }
                }
            }
        }
        // GetOrAddButtonAtPath attaches a Button when the node exists without one, so this modal
        // action and the assembly link below always get a clickable component if their objects are
        // present.
        if (turnBluetoothOnButton == null) turnBluetoothOnButton = GetOrAddButtonAtPath("Container Modal 1 Button/Container Actions/Button Primary Turn BLE On");
        if (turnBluetoothOffButton == null) turnBluetoothOffButton = GetButtonAtPath("Container Modal 1 Button/Container Actions/btn - Secondary No");
        if (notificationsAllowButton == null) notificationsAllowButton = GetButtonAtPath("Container Modal 2 Buttons/Button Primary/btn - Primary Allow Notification");
        if (notificationsDontAllowButton == null) notificationsDontAllowButton = GetButtonAtPath("Container Modal 2 Buttons/Button Primary/btn - Secondary Don't Allow");
        if (assemblyGuideButton == null) assemblyGuideButton = GetOrAddButtonAtPath("Container Primary/Content Primary/Content Body/Actions Secondary/Link Secondary Assembly");
        // Gives the assembly link an invisible hit area when it has no Graphic, so its Button
        // receives pointer clicks. Later calls return early because the added Image is itself a
        // Graphic.
        EnsureTransparentButtonRaycast(assemblyGuideButton);

        if (assemblyGuideLinkText == null) assemblyGuideLinkText = GetTextAtPath("Container Primary/Content Primary/Content Body/Actions Secondary/Link Secondary Assembly/Link/Text Link");
        EnsureAssemblyGuideRuntimeUi();
        EnsureDetectedDevicesUi();
        ApplyDeviceNameInputConstraints();
    }

    /// <summary>
    /// The equality check uses Unity's overloaded null test, so a destroyed object also returns
    /// early here. A live reference whose transform is outside this object's hierarchy is set to
    /// null so CacheReferences can look it up again by path.
    /// </summary>
    private void ClearIfForeign(ref GameObject target)
    {
        if (target == null)
        {
            return;
        }

        if (!IsDescendant(target.transform))
        {
            target = null;
        }
    }

    /// <summary>
    /// Same rule as the GameObject overload, applied to the Button's own transform.
    /// </summary>
    private void ClearIfForeign(ref Button target)
    {
        if (target == null)
        {
            return;
        }

        if (!IsDescendant(target.transform))
        {
            target = null;
        }
    }

    /// <summary>
    /// Same descendant rule, for the assembly guide video player component.
    /// </summary>
    private void ClearIfForeign(ref AssemblyGuideVideoPlayer target)
    {
        if (target == null)
        {
            return;
        }

        if (!IsDescendant(target.transform))
        {
            target = null;
        }
    }

    /// <summary>
    /// Same descendant rule, for legacy UI Text fields.
    /// </summary>
    private void ClearIfForeign(ref Text target)
    {
        if (target == null)
        {
            return;
        }

        if (!IsDescendant(target.transform))
        {
            target = null;
        }
    }

    /// <summary>
    /// Same descendant rule, for the device name input.
    /// </summary>
    private void ClearIfForeign(ref TMP_InputField target)
    {
        if (target == null)
        {
            return;
        }

        if (!IsDescendant(target.transform))
        {
            target = null;
        }
    }

    /// <summary>
    /// Same descendant rule. For a RectTransform, target.transform is the component itself.
    /// </summary>
    private void ClearIfForeign(ref RectTransform target)
    {
        if (target == null)
        {
            return;
        }

        if (!IsDescendant(target.transform))
        {
            target = null;
        }
    }

    /// <summary>
    /// Same descendant rule, for the onboarding progress slider.
    /// </summary>
    private void ClearIfForeign(ref Slider target)
    {
        if (target == null)
        {
            return;
        }

        if (!IsDescendant(target.transform))
        {
            target = null;
        }
    }

    /// <summary>
    /// Same descendant rule, for the firmware restart progress bar.
    /// </summary>
    private void ClearIfForeign(ref LoopingProgressBar target)
    {
        if (target == null)
        {
            return;
        }

        if (!IsDescendant(target.transform))
        {
            target = null;
        }
    }

    /// <summary>
    /// Walks from the candidate up through its parents and returns true when it reaches this
    /// transform. This object itself therefore counts as a descendant. For example, Container
    /// Primary/Content Primary goes to Container Primary, then to this transform, and returns true.
    /// A null candidate, or an object in another branch that reaches the scene root, returns false.
    /// </summary>
    private bool IsDescendant(Transform candidate)
    {
        if (candidate == null)
        {
            return false;
        }

        for (Transform cursor = candidate; cursor != null; cursor = cursor.parent)
        {
            if (cursor == base.transform)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The path is relative to this transform. A null result means some segment of the path was not
    /// found.
    /// </summary>
    private GameObject FindByPath(string path)
    {
        Transform transform = base.transform.Find(path);
        return transform != null ? transform.gameObject : null;
    }

    private Button GetButtonAtPath(string path)
    {
        GameObject obj = FindByPath(path);
        return obj != null ? obj.GetComponent<Button>() : null;
    }

    /// <summary>
    /// Searches all descendant buttons, inactive ones included, and returns the first whose
    /// GameObject name matches exactly. The match is ordinal and case-sensitive. A null or empty
    /// name returns null without scanning.
    /// </summary>
    private Button FindButtonByName(string buttonName)
    {
        if (string.IsNullOrEmpty(buttonName))
        {
            return null;
        }

        Button[] buttons = GetComponentsInChildren<Button>(true);
        for (int i = 0; i < buttons.Length; i++)
        {
            Button candidate = buttons[i];
            // Skips entries that compare equal to null under Unity's null test.
            if (candidate == null)
            {
                continue;
            }

            if (string.Equals(candidate.name, buttonName, StringComparison.Ordinal))
            {
                return candidate;
            }
        }

        return null;
    }

    private Text GetTextAtPath(string path)
    {
        GameObject obj = FindByPath(path);
        return obj != null ? obj.GetComponent<Text>() : null;
    }

    private TMP_InputField GetTMPInputAtPath(string path)
    {
        GameObject obj = FindByPath(path);
        return obj != null ? obj.GetComponent<TMP_InputField>() : null;
    }

    private Slider GetSliderAtPath(string path)
    {
        GameObject obj = FindByPath(path);
        return obj != null ? obj.GetComponent<Slider>() : null;
    }

    /// <summary>
    /// Returns null only when the path is missing. Otherwise it returns the existing Button, or a
    /// Button added to that object with default settings.
    /// </summary>
    private Button GetOrAddButtonAtPath(string path)
    {
        GameObject obj = FindByPath(path);
        if (obj == null)
        {
            return null;
        }

        Button button = obj.GetComponent<Button>();
        if (button == null)
        {
            button = obj.AddComponent<Button>();
        }

        return button;
    }

    /// <summary>
    /// A GameObject can hold only one Graphic component, so any existing Image, Text or other
    /// Graphic is left alone and used as it is.
    /// </summary>
    private static void EnsureTransparentButtonRaycast(Button button)
    {
        if (button == null)
        {
            return;
        }

        Graphic graphic = button.GetComponent<Graphic>();
        if (graphic != null)
        {
            return;
        }

        // White with alpha 0 draws nothing visible but still takes raycasts. It is also set as the
        // target graphic so the Button's transitions have a graphic to act on.
        Image image = button.gameObject.AddComponent<Image>();
        image.color = new Color(1f, 1f, 1f, 0f);
        image.raycastTarget = true;
        button.targetGraphic = image;
    }

    /// <summary>
    /// In uGUI, later siblings draw on top of earlier ones. The backdrop is placed at the index
    /// just after Container Primary when both share a parent, and at index 0 otherwise.
    /// </summary>
    private void EnsureOverlayOrder()
    {
        if (overlayBackdrop == null || overlayBackdrop.transform.parent == null)
        {
            return;
        }

        int backdropIndex = 0;
        if (containerPrimary != null && containerPrimary.transform.parent == overlayBackdrop.transform.parent)
        {
            // Uses the container's index from before the move. The clamp keeps the index in range
            // when the container is the last child: with 4 children and the container at index 3,
            // the result is clamped from 4 to 3.
            backdropIndex = Mathf.Clamp(containerPrimary.transform.GetSiblingIndex() + 1, 0, overlayBackdrop.transform.parent.childCount - 1);
        }

        // The sibling index is only changed when it differs, so repeated calls do not reorder the
        // hierarchy.
        if (overlayBackdrop.transform.GetSiblingIndex() != backdropIndex)
        {
            overlayBackdrop.transform.SetSiblingIndex(backdropIndex);
        }
    }

    /// <summary>
    /// Manual BLE selection needs three things: the feature must be enabled, the mode must be
    /// Onboarding (or ReconnectFallback with its opt-in flag set), and serial-only mode must be
    /// off. Serial-only mode overrides the other two.
    /// </summary>
    private bool ShouldUseManualBleSelectionForCurrentFlow()
    {
        bool supportsRuntimeFlow = runtimeMode == SetupRuntimeMode.Onboarding ||
                                   (runtimeMode == SetupRuntimeMode.ReconnectFallback && useManualBleSelectionForReconnectFallback);
        return manualBleSelectionEnabled && supportsRuntimeFlow && !IsSerialOnlyConnectMode();
    }

    /// <summary>
    /// Serial-only mode requires platform support for the USB fallback. On top of that, either the
    /// PAX flag or an active USB fallback turns it on.
    /// </summary>
    private bool IsSerialOnlyConnectMode()
    {
        return IsUsbFallbackSupportedOnCurrentPlatform() &&
               (serialOnlyForPax || usbFallbackModeActive);
    }

    /// <summary>
    /// Exactly one path runs: the manual scan when the check passes, otherwise the global
    /// auto-connect.
    /// </summary>
    private void TryStartConnectFlowForCurrentMode()
    {
        if (ShouldUseManualBleSelectionForCurrentFlow())
        {
            TryStartManualBleScan(true);
            return;
        }

        TryStartGlobalAutoConnect();
    }

    /// <summary>
    /// EnsureConnectionManagerReady runs first so the singleton has a chance to exist before the
    /// null check. If it is still null, the attempt is only logged as an error and nothing starts.
    /// </summary>
    private void TryStartGlobalAutoConnect()
    {
        EnsureConnectionManagerReady();
        if (ConnectionManager.instance != null)
        {
            bool serialOnly = IsSerialOnlyConnectMode();
            Debug.Log(serialOnly
                ? "[DesktopSetupFlowController] Calling ConnectionManager.GlobalAutoConnect(serial-only)."
                : "[DesktopSetupFlowController] Calling ConnectionManager.GlobalAutoConnect().");
            // The argument is the negation of serial-only mode, so it is false exactly when
            // serial-only mode is active.
            ConnectionManager.instance.GlobalAutoConnect(!serialOnly);
        }
        else
        {
            Debug.LogError("[DesktopSetupFlowController] ConnectionManager.instance is null. Cannot start scan/connect.");
        }
    }

    /// <summary>
    /// Acts only when demo auto-connect is on, the mode is Onboarding, the page is ConnectPrompt or
    /// Failure, and nothing is connected or pending. Any other state returns without changes.
    /// </summary>
    private void TryBeginDemoModeLaunchConnect()
    {
        if (!demoModeAutoConnectOnLaunch)
        {
            return;
        }

        if (runtimeMode != SetupRuntimeMode.Onboarding)
        {
            return;
        }

        if (currentPageState != DesktopSetupState.ConnectPrompt &&
            currentPageState != DesktopSetupState.Failure)
        {
            return;
        }

        if (HasActiveOrPendingConnection())
        {
            return;
        }

        // Clears the suppression flag so that ScheduleDemoModeRetryIfNeeded can schedule retries
        // again after this launch attempt.
        demoModeRetrySuppressed = false;
        Debug.Log("[DesktopSetupFlowController] Demo mode auto-connect on launch triggered.");
        if (demoModeSkipOnboardingAfterAutoConnect)
        {
            StartReconnectFlow();
            return;
        }

        // The modal is cleared before the page changes to Connecting, so no modal is left showing
        // over the connecting page.
        SetModalState(DesktopSetupModal.None, true);
        SetPageState(DesktopSetupState.Connecting, true);
    }

    /// <summary>
    /// Schedules no retry when the feature is off, retries are suppressed, or this component or its
    /// GameObject is inactive. A coroutine cannot be started on an inactive object in any case.
    /// </summary>
    private void ScheduleDemoModeRetryIfNeeded(string reason)
    {
        if (!demoModeAutoRetryWhileDisconnected ||
            demoModeRetrySuppressed ||
            !isActiveAndEnabled ||
            !gameObject.activeInHierarchy)
        {
            return;
        }

        // Keeps at most one pending retry, and schedules none while a connection exists or is in
        // progress.
        if (HasActiveOrPendingConnection() || demoModeRetryRoutine != null)
        {
            return;
        }

        // A delay of zero or below falls back to 0.5 seconds: a value of 0 gives 0.5, while 2
        // stays 2. The "0.##" format logs 1.5 as "1.5" and 2 as "2".
        float retryDelay = demoModeRetryDelaySeconds > 0f ? demoModeRetryDelaySeconds : 0.5f;
        Debug.Log("[DesktopSetupFlowController] Scheduling demo mode reconnect retry in " + retryDelay.ToString("0.##") + "s. reason=" + reason);
        demoModeRetryRoutine = StartCoroutine(DemoModeRetryRoutine(retryDelay));
    }

    /// <summary>
    /// Nulling the handle lets ScheduleDemoModeRetryIfNeeded start a new retry later.
    /// </summary>
    private void StopDemoModeRetry()
    {
        if (demoModeRetryRoutine == null)
        {
            return;
        }

        StopCoroutine(demoModeRetryRoutine);
        demoModeRetryRoutine = null;
    }

    private IEnumerator DemoModeRetryRoutine(float retryDelaySeconds)
    {
        // Uses real time, so the delay still elapses when Time.timeScale is 0.
        yield return new WaitForSecondsRealtime(retryDelaySeconds);
        // The handle is cleared before the checks below, so even a retry that bails out does not
        // block the next one from being scheduled.
        demoModeRetryRoutine = null;

        // The state is checked again because a connection may have started, or the object may have
        // been disabled, during the wait.
        if (!isActiveAndEnabled ||
            !gameObject.activeInHierarchy ||
            HasActiveOrPendingConnection())
        {
            yield break;
        }

        Debug.Log("[DesktopSetupFlowController] Demo mode reconnect retry starting.");
        SetModalState(DesktopSetupModal.None, true);
        SetPageState(DesktopSetupState.Connecting, true);
    }

    /// <summary>
    /// waitingForDeviceInit and the Connecting page both count as pending without asking the
    /// manager. Otherwise any one of the manager's three connection flags makes this return true. A
    /// missing manager counts as not connected.
    /// </summary>
    private bool HasActiveOrPendingConnection()
    {
        if (waitingForDeviceInit || currentPageState == DesktopSetupState.Connecting)
        {
            return true;
        }

        EnsureConnectionManagerReady();
        return ConnectionManager.instance != null &&
               (ConnectionManager.instance.isConnected ||
                ConnectionManager.instance.IsBleConnected ||
                ConnectionManager.instance.IsSerialConnected);
    }

    /// <summary>
    /// Stops local work first: the device-switch coroutine and the detected-device scan. It then
    /// cancels the manager's auto-connect. That last step is skipped when the singleton is null,
    /// and unlike the connect path it does not call EnsureConnectionManagerReady.
    /// </summary>
    private void StopConnectionAttempts()
    {
        StopDesktopDeviceSwitchRoutine();
        StopDetectedDeviceScan(false, false);
        if (ConnectionManager.instance != null)
        {
            ConnectionManager.instance.CancelGlobalAutoConnect();
        }
    }

    private void StopDesktopDeviceSwitchRoutine()
    {
        if (desktopDeviceSwitchRoutine != null)
        {
            StopCoroutine(desktopDeviceSwitchRoutine);
            desktopDeviceSwitchRoutine = null;
        }

        // Reset even when no coroutine was running, so the switching flag is false after every
        // call.
        switchingDesktopDeviceBeforeConnect = false;
    }

    /// <summary>
    /// Runs the same three-flag connection test as HasActiveOrPendingConnection, but ignores
    /// pending states and does not call EnsureConnectionManagerReady. Being static, it reads only
    /// the singleton.
    /// </summary>
    private static bool IsManagerConnected()
    {
        ConnectionManager manager = ConnectionManager.instance;
        return manager != null && (manager.isConnected || manager.IsBleConnected || manager.IsSerialConnected);
    }
}
