/*
 * Runs the mobile onboarding's setup and teardown. It wires onboarding buttons to their handlers,
 * picks a start page, and stores that onboarding is finished. Once onboarding is done it frees the
 * onboarding UI. ApplyDefaults chooses one of three starts: Home when already connected, the
 * scanning flow when a stored completion flag allows skipping, or the startup sequence. Completion
 * is written to a shared preferences service and to a local PlayerPrefs key, and the release step
 * only runs once that key reads 1, so marking must come first. On completion a coroutine shows a
 * loading blocker, destroys the onboarding roots, clears their cached fields, waits for the asset
 * unload it started, then shows Home. The ShouldSuppress predicates report whether the onboarding
 * currently owns the screen or connection, so shared systems can hold back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using SELDEREX;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Each call pairs a button name, looked up under bleRoot, with a handler. Several names share
    /// one handler, so two buttons on different screens lead to the same action.
    /// </summary>
    private void RebindGeneratedOnboardingButtons()
    {
        RebindAllButtons(bleRoot, WelcomeProceedButtonName, HandleWelcomeProceedPressed);
        RebindAllButtons(bleRoot, WelcomeAssemblyGuideButtonName, HandleWelcomeAssemblyGuidePressed);
        RebindAllButtons(bleRoot, AssemblyGuideCloseButtonName, HandleAssemblyGuideClosePressed);
        // Continue on the assembly guide uses the close handler, so both buttons leave the guide
        // the same way.
        RebindAllButtons(bleRoot, AssemblyGuideContinueButtonName, HandleAssemblyGuideClosePressed);

        RebindAllButtons(bleRoot, PermissionsGrantButtonName, HandlePermissionsGrantPressed);
        RebindAllButtons(bleRoot, PermissionsAllowButtonName, HandlePermissionsAllowPressed);
        RebindAllButtons(bleRoot, PermissionsDontAllowButtonName, HandlePermissionsDontAllowPressed);
        RebindAllButtons(bleRoot, PermissionsOpenSettingsButtonName, HandlePermissionsOpenSettingsPressed);
        RebindAllButtons(bleRoot, BluetoothOffTurnOnButtonName, HandleBluetoothOffTurnOnPressed);
        RebindAllButtons(bleRoot, LocationOffTurnOnButtonName, HandleLocationOffTurnOnPressed);
        RebindAllButtons(bleRoot, PairingFailedRetryButtonName, HandlePairingFailedRetryPressed);
        RebindAllButtons(bleRoot, PairingFailedBackButtonName, HandlePairingFailedBackPressed);
        RebindAllButtons(bleRoot, ConnectedOnwardsButtonName, HandleConnectedOnwardsPressed);
        RebindAllButtons(bleRoot, NotificationGrantButtonName, HandleNotificationGrantPressed);
        RebindAllButtons(bleRoot, NotificationAllowButtonName, HandleNotificationAllowPressed);
        RebindAllButtons(bleRoot, NotificationDontAllowButtonName, HandleNotificationDontAllowPressed);
        RebindAllButtons(bleRoot, MobileUpdateAvailableLaterButtonName, HandleMobileFirmwareUpdateMaybeLaterPressed);
        RebindAllButtons(bleRoot, MobileUpdateAvailableUpdateButtonName, HandleMobileFirmwareUpdatePressed);
        RebindAllButtons(bleRoot, MobileUpdateDownloadCancelButtonName, HandleMobileFirmwareDownloadCancelPressed);
        RebindAllButtons(bleRoot, MobileUpdateCompleteGotItButtonName, HandleMobileUpdateCompleteGotItPressed);
        RebindAllButtons(bleRoot, MobileNoInternetRetryButtonName, HandleMobileNoInternetRetryPressed);
        // Skip on the no-internet screen uses the same maybe-later handler as the update-available
        // Later button, so skipping acts like declining the update.
        RebindAllButtons(bleRoot, MobileNoInternetSkipButtonName, HandleMobileFirmwareUpdateMaybeLaterPressed);
        // Later on the update-failed screen also uses the maybe-later handler.
        RebindAllButtons(bleRoot, MobileUpdateFailedLaterButtonName, HandleMobileFirmwareUpdateMaybeLaterPressed);
        RebindAllButtons(bleRoot, MobileUpdateFailedRetryButtonName, HandleMobileUpdateFailedRetryPressed);
        RebindAllButtons(bleRoot, AlmostThereCalibrateButtonName, HandleAlmostThereCalibratePressed);
        RebindAllButtons(bleRoot, AlmostThereSkipButtonName, HandleAlmostThereSkipPressed);
        RebindAllButtons(bleRoot, CalibrationPositionCloseButtonName, HandleCalibrationClosePressed);
        RebindAllButtons(bleRoot, CalibrationFlowerPlayButtonName, HandleCalibrationFlowerPlayPressed);
        RebindAllButtons(bleRoot, CalibrationFlowerRetryButtonName, HandleCalibrationFlowerRetryPressed);
        RebindAllButtons(bleRoot, CalibrationFlowerConfirmButtonName, HandleCalibrationFlowerConfirmPressed);
        // Close on the intensity page shares the calibration close handler with the positioning
        // page's close button.
        RebindAllButtons(bleRoot, CalibrationIntensityCloseButtonName, HandleCalibrationClosePressed);
        RebindAllButtons(bleRoot, CalibrationIntensityProceedButtonName, HandleCalibrationIntensityProceedPressed);
        RebindAllButtons(bleRoot, AllDoneCalibrateButtonName, HandleAllDoneCalibratePressed);
        RebindAllButtons(bleRoot, AllDoneSkipButtonName, HandleAllDoneSkipPressed);
    }

    /// <summary>
    /// Rebuilds the list of intensity level buttons from scratch. Clearing first keeps repeated
    /// calls from adding duplicates. Levels are appended in order 1 to 4, so if each name matches
    /// one button, index 0 is level 1 and index 3 is level 4.
    /// </summary>
    private void ResolveCalibrationIntensityButtons()
    {
        calibrationIntensityButtons.Clear();
        CollectButtons(calibrationIntensityPage, "btn - Calibration Level 1", calibrationIntensityButtons);
        CollectButtons(calibrationIntensityPage, "btn - Calibration Level 2", calibrationIntensityButtons);
        CollectButtons(calibrationIntensityPage, "btn - Calibration Level 3", calibrationIntensityButtons);
        CollectButtons(calibrationIntensityPage, "btn - Calibration Level 4", calibrationIntensityButtons);
    }

    /// <summary>
    /// Calibrate stays enabled unless the disable flag is set and the positioning page is missing.
    /// Example: flag true and page null gives false, so the button is disabled; flag false gives
    /// true whatever the page is.
    /// </summary>
    private void ApplyAlmostThereCalibrateAvailability()
    {
        bool enabled = !disableAlmostThereCalibrateUntilImplemented ||
                       calibrationPositioningPage != null;

        SetButtonInteractable(almostThereCalibrateBtn, enabled);

        // Without bleRoot only the cached button can be updated.
        if (bleRoot == null)
        {
            return;
        }

        // Every button found by name under bleRoot is updated, not just the cached field, because
        // duplicate copies or a cleared field would otherwise keep their old state.
        List<Button> calibrateButtons = new List<Button>();
        CollectButtons(bleRoot, AlmostThereCalibrateButtonName, calibrateButtons);
        for (int i = 0; i < calibrateButtons.Count; i++)
        {
            SetButtonInteractable(calibrateButtons[i], enabled);
        }
    }

    /// <summary>
    /// The null check lets callers pass button fields that were cleared when the onboarding UI was
    /// released.
    /// </summary>
    private static void SetButtonInteractable(Button button, bool interactable)
    {
        if (button == null)
        {
            return;
        }

        button.interactable = interactable;
    }


    /// <summary>
    /// Running routines are stopped and the overlays closed first, so whichever start path follows
    /// begins from a quiet state and does not overlap a previous startup or permission routine.
    /// RefreshRows(false) runs after every path.
    /// </summary>
    private void ApplyDefaults()
    {
        StopStartupSequence();
        StopNearbyDevicePermissionRequestRoutine();
        StopNotificationPermissionContinueRoutine();
        SetDeviceOverlayOpen(false);

        if (cassetteModal != null)
        {
            cassetteModal.SetActive(false);
        }

        if (scentLabBaseContainer != null)
        {
            scentLabBaseContainer.SetActive(false);
        }

        ResetScentLabTransientLayers();

        // A live connection counts as finished onboarding. Marking must come before the release
        // call, because the release only acts once the stored completion key reads 1.
        if (ConnectionManager.instance != null && ConnectionManager.instance.isConnected)
        {
            MarkMobileOnboardingComplete();
            ReleaseCompletedMobileOnboardingUiIfNeeded();
            SetPage(Page.Home, true);
        }
        else if (ShouldSkipCompletedMobileOnboarding())
        {
            // The onboarding UI is released before scanning starts, so the scanning flow opens
            // with the setup pages already destroyed.
            ReleaseCompletedMobileOnboardingUiIfNeeded();
            Debug.Log("[MainMobileFlowController] Mobile onboarding is complete; opening the BLE connection page.");
            EnterScanningFlow(Page.Home, true, true);
        }
        else
        {
            StartStartupSequence();
        }

        RefreshRows(false);
    }

    private bool ShouldSkipCompletedMobileOnboarding()
    {
        return skipMobileOnboardingWhenComplete && IsMobileOnboardingComplete();
    }

    private bool IsMobileOnboardingComplete()
    {
        // A missing key reads as 0, and only exactly 1 counts as complete.
        return PlayerPrefs.GetInt(MobileOnboardingCompletePrefKey, 0) == 1;
    }

    /// <summary>
    /// True only while this component is active, the UI has not been released, completion is not
    /// stored, and the current page is an onboarding page. Any one of these failing lets the shared
    /// loading overlay behave normally.
    /// </summary>
    private bool ShouldSuppressGlobalAppLoadingForMobileOnboarding()
    {
        return isActiveAndEnabled &&
               !mobileOnboardingUiReleased &&
               !IsMobileOnboardingComplete() &&
               IsMobileOnboardingPage(currentPage);
    }

    private bool ShouldSuppressSharedAutoReconnectForMobileOnboarding()
    {
        // An inactive component or object never blocks the shared auto-reconnect, because the flow
        // is not on screen.
        if (!isActiveAndEnabled || !gameObject.activeInHierarchy)
        {
            return false;
        }

        // Counts as the connection flow when showing scanning, pairing or pairing-failed, or while
        // a connect or device switch started here is still in progress.
        bool onboardingConnectionFlow =
            currentPage == Page.Scanning ||
            currentPage == Page.Pairing ||
            currentPage == Page.PairingFailed ||
            connectingSelected ||
            switchingMobileDeviceBeforeConnect;
        // Also suppresses whenever any incomplete onboarding page is visible, even one unrelated
        // to connecting.
        bool incompleteOnboardingVisible =
            !mobileOnboardingUiReleased &&
            !IsMobileOnboardingComplete() &&
            IsMobileOnboardingPage(currentPage);

        return onboardingConnectionFlow || incompleteOnboardingVisible;
    }

    /// <summary>
    /// True only when all three conditions hold: one of the listed post-connect pages is showing,
    /// the device is connected, and device data is still loading. Example: on AlmostThere,
    /// connected, with initDataLoaded false, it returns true. After init data loads and no name
    /// fetch, warm load or bootstrap scope is active, it returns false.
    /// </summary>
    private bool ShouldSuppressSharedPostConnectDeviceSettingsForMobileOnboarding()
    {
        if (!isActiveAndEnabled || !gameObject.activeInHierarchy)
        {
            return false;
        }

        Page page = currentPage;
        bool mobilePostConnectPage =
            page == Page.PhoneChecksUpdates ||
            page == Page.MobileUpdateAvailable ||
            page == Page.MobileUpdateDownloading ||
            page == Page.MobileUpdateUpdating ||
            page == Page.MobileUpdateComplete ||
            page == Page.MobileFirmwareRestarting ||
            page == Page.MobileNoInternet ||
            page == Page.MobileUpdateFailed ||
            page == Page.PermissionsCheckError ||
            page == Page.AlmostThere ||
            page == Page.CalibrationPositioning ||
            page == Page.CalibrationFlowerCheck ||
            page == Page.CalibrationIntensity ||
            page == Page.AllDone;

        if (!mobilePostConnectPage)
        {
            return false;
        }

        ConnectionManager connectionManager = ConnectionManager.instance;
        if (connectionManager == null || !connectionManager.isConnected)
        {
            return false;
        }

        // A missing DeviceStatus counts as still loading, so shared settings wait rather than run
        // without it.
        DeviceStatus deviceStatus = DeviceStatus.instance;
        return connectedDeviceNameFetching ||
               criticalMetadataWarmLoadRoutine != null ||
               criticalMetadataBootstrapScope != null ||
               deviceStatus == null ||
               !deviceStatus.initDataLoaded;
    }

    /// <summary>
    /// Every page except Home and ScentLab counts as onboarding, including the scanning and pairing
    /// pages.
    /// </summary>
    private static bool IsMobileOnboardingPage(Page page)
    {
        return page != Page.Home &&
               page != Page.ScentLab;
    }

    private void MarkMobileOnboardingComplete()
    {
        // The shared service is updated only when it does not already report completion, so a
        // stored transport preference is not rewritten on each call.
        QuariraPreferencesService preferencesService = QuariraPreferencesService.EnsureInstance();
        if (!preferencesService.OnboardingComplete)
        {
            ConnectionManager connectionManager = ConnectionManager.instance;
            if (connectionManager != null && connectionManager.isConnected)
            {
                // Mobile onboarding ends on BLE, so plain next launch should prefer BLE.
                preferencesService.RecordOnboardingConnectionPreference(QuariraPreferredTransport.BLE);
            }
            else
            {
                preferencesService.MarkOnboardingComplete();
            }
        }

        // The local key is written only once. Later calls return here without a needless
        // PlayerPrefs.Save.
        if (IsMobileOnboardingComplete())
        {
            return;
        }

        // Save flushes PlayerPrefs to storage at once instead of waiting for a normal app quit.
        PlayerPrefs.SetInt(MobileOnboardingCompletePrefKey, 1);
        PlayerPrefs.Save();
    }

    private void ApplyMobileOnboardingPreferenceResetForTesting()
    {
        // Runs at most once per component instance. The flag is set before the testing option is
        // checked, so with the option off the call only sets the flag.
        if (mobileOnboardingPreferenceResetApplied)
        {
            return;
        }

        mobileOnboardingPreferenceResetApplied = true;
        if (!resetMobileOnboardingCompletePreferenceOnStartForTesting)
        {
            return;
        }

        ClearMobileOnboardingCompletePreference();
    }

    /// <summary>
    /// ContextMenu adds this method to the component's inspector menu for manual use in the editor.
    /// </summary>
    [ContextMenu("Clear Mobile Onboarding Complete Preference")]
    private void ClearMobileOnboardingCompletePreference()
    {
        // An absent key needs no delete or Save.
        if (!PlayerPrefs.HasKey(MobileOnboardingCompletePrefKey))
        {
            return;
        }

        PlayerPrefs.DeleteKey(MobileOnboardingCompletePrefKey);
        PlayerPrefs.Save();
    }

    private void CompleteMobileOnboardingAndShowHome()
    {
        // The firmware restart flow is stopped before anything else, so it cannot change pages
        // during the handoff to Home.
        StopMobileFirmwareRestartFlow(true, "mobile_onboarding_complete_handoff");
        MarkMobileOnboardingComplete();
        // The release path needs an active GameObject, because Unity cannot start a coroutine on
        // an inactive one. Otherwise Home is shown at once without releasing.
        if (releaseMobileOnboardingUiAfterCompletion && !mobileOnboardingUiReleased && gameObject.activeInHierarchy)
        {
            // A second call while the coroutine is running does not start another, and Home is
            // left to the running one.
            if (mobileOnboardingCompletionRoutine == null)
            {
                mobileOnboardingCompletionRoutine = StartCoroutine(CompleteMobileOnboardingAndShowHomeAfterRelease());
            }
            return;
        }

        SetPage(Page.Home, true);
    }

    /// <summary>
    /// The blocker hides the screen while pages are destroyed and assets unload, and the same token
    /// lets the method hide it afterwards.
    /// </summary>
    private IEnumerator CompleteMobileOnboardingAndShowHomeAfterRelease()
    {
        LogMobileMemoryCheckpoint("before onboarding release");
        AppLoadingBlocker.Show(MobileOnboardingReleaseBlockerToken, "Loading", 8f);
        ReleaseCompletedMobileOnboardingUiIfNeeded();

        // Let deactivated/destroyed Fast Controller roots drop Unity references before
        // Unity scans unloaded assets for Resources.UnloadUnusedAssets.
        if (mobileOnboardingAssetUnloadRoutine != null)
        {
            // Yielding a Coroutine waits until it finishes, so Home appears only after the unload
            // pass and its memory log.
            yield return mobileOnboardingAssetUnloadRoutine;
        }
        else
        {
            // When no unload was started (option off, or already released earlier), only one frame
            // is waited.
            yield return null;
        }

        LogMobileMemoryCheckpoint("before Home after onboarding release");
        SetPage(Page.Home, true);
        AppLoadingBlocker.Hide(MobileOnboardingReleaseBlockerToken);
        // Clearing the field lets a later completion start the routine again.
        mobileOnboardingCompletionRoutine = null;
    }

    private void ReleaseCompletedMobileOnboardingUiIfNeeded()
    {
        // Acts only once: it needs the release option and a stored completion, and the released
        // flag is set straight away, before any destruction.
        if (!releaseMobileOnboardingUiAfterCompletion ||
            mobileOnboardingUiReleased ||
            !IsMobileOnboardingComplete())
        {
            return;
        }

        mobileOnboardingUiReleased = true;
        // Routines and video resources are stopped before the pages they drive are destroyed.
        StopStartupSequence();
        StopMobileUpdateCheckRoutine();
        StopMobileFirmwareUpdateRoutine(true);
        StopBleConnectedSuccessRoutine();
        ReleaseAssemblyGuideActiveVideoResources();
        ReleaseCalibrationPositioningVideoResources();

        // The total only feeds the log line.
        int destroyedRoots = 0;
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, "Mobile Screen Logo Open Start");
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, "Mobile Screen Logo Open End");
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, WelcomePageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, AssemblyGuidePageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, ConnectedPageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, NotificationPermissionPageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, NotificationsPromptPageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, NotificationPromptOverlayName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, PhoneChecksUpdatesPageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, MobileUpdateAvailablePageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, MobileUpdateDownloadingPageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, MobileUpdateUpdatingPageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, MobileUpdateCompletePageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, MobileFirmwareRestartingPageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, MobileNoInternetPageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, MobileUpdateFailedPageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, PermissionsCheckErrorPageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, AlmostTherePageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, CalibrationPositioningPageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, CalibrationFlowerCheckOverlayName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, CalibrationIntensityPageName);
        destroyedRoots += DestroyDirectChildrenByExactName(bleRoot, AllDonePageName);
        // Every other direct child of bleRoot is destroyed except the five connection pages, which
        // scanning and reconnecting still use. Null keep entries are ignored, so a child whose
        // field is null is not protected.
        destroyedRoots += DestroyDirectChildrenExcept(
            bleRoot,
            pairingStartPage,
            scanningPage,
            pairingPage,
            selectPage,
            pairingFailedPage);

        Debug.Log("[MainMobileFlowController] Released completed mobile onboarding UI. " +
                  "Destroyed " + destroyedRoots + " setup/onboarding roots.");

        // Clearing the fields drops this script's references to the destroyed objects and their
        // assets before the unload pass, and makes later code see null.
        logoStartPage = null;
        logoEndPage = null;
        welcomePage = null;
        assemblyGuidePage = null;
        permissionsCheckPage = null;
        permissionsPromptPage = null;
        permissionsCheckErrorPage = null;
        permissionPromptOverlay = null;
        bluetoothOffPage = null;
        locationOffPage = null;
        connectedPage = null;
        notificationPermissionPage = null;
        notificationsPromptPage = null;
        notificationPromptOverlay = null;
        phoneChecksUpdatesPage = null;
        mobileUpdateAvailablePage = null;
        mobileUpdateDownloadingPage = null;
        mobileUpdateUpdatingPage = null;
        mobileUpdateCompletePage = null;
        mobileNoInternetPage = null;
        mobileUpdateFailedPage = null;
        almostTherePage = null;
        calibrationPositioningPage = null;
        calibrationFlowerCheckOverlay = null;
        calibrationIntensityPage = null;
        allDonePage = null;

        welcomeProceedBtn = null;
        welcomeAssemblyGuideBtn = null;
        assemblyGuideCloseBtn = null;
        assemblyGuideContinueBtn = null;
        assemblyGuideHeaderRect = null;
        assemblyGuideMediaCardRect = null;
        assemblyGuideMediaImageRect = null;
        assemblyGuideSwipeTipRect = null;
        assemblyGuideOrderedBodyRoot = null;
        assemblyGuideRecommendationsBodyRoot = null;
        // The handler is removed before the reference is dropped, so the swipe controller stops
        // holding a delegate to this component.
        if (assemblyGuideSwipeController != null)
        {
            assemblyGuideSwipeController.SwipeDetected -= HandleAssemblyGuideSwipeDetected;
        }
        assemblyGuideSwipeController = null;
        assemblyGuideTitleText = null;
        assemblyGuideSubtitleText = null;
        assemblyGuideBodyText = null;
        assemblyGuideMediaImage = null;
        assemblyGuideVideoPlayer = null;
        assemblyGuideVideoPreloadRoutine = null;
        // Cached sprites, posters, videos and bindings are cleared for the same reason as the
        // fields above.
        calibrationPositioningVideoBindings.Clear();
        calibrationPositioningPosterSpriteCache.Clear();
        calibrationPositioningScrollRect = null;
        calibrationPositioningVideoPageActive = false;
        assemblyGuideDotRects.Clear();
        assemblyGuideDotImages.Clear();
        assemblyGuideSpriteCache.Clear();
        assemblyGuideVideoCache.Clear();
        // The slide index goes back to 0, so a rebuilt guide would start on its first slide.
        assemblyGuideSlideIndex = 0;

        permissionsOpenSettingsBtn = null;
        connectedOnwardsBtn = null;
        notificationGrantBtn = null;
        notificationAllowBtn = null;
        notificationDontAllowBtn = null;
        mobileUpdateAvailableLaterBtn = null;
        mobileUpdateAvailableUpdateBtn = null;
        mobileUpdateDownloadCancelBtn = null;
        mobileUpdateCompleteGotItBtn = null;
        mobileNoInternetRetryBtn = null;
        mobileNoInternetSkipBtn = null;
        mobileUpdateFailedLaterBtn = null;
        mobileUpdateFailedRetryBtn = null;
        almostThereCalibrateBtn = null;
        almostThereSkipBtn = null;
        calibrationPositionCloseBtn = null;
        calibrationFlowerPlayBtn = null;
        calibrationFlowerRetryBtn = null;
        calibrationFlowerConfirmBtn = null;
        calibrationIntensityCloseBtn = null;
        calibrationIntensityProceedBtn = null;
        calibrationIntensityButtons.Clear();
        allDoneCalibrateBtn = null;
        allDoneSkipBtn = null;
        connectedDeviceNameInput = null;

        mobileDownloadProgressFill = null;
        mobileUpdateProgressFill = null;
        mobileDownloadProgressText = null;
        mobileUpdateProgressText = null;

        // The unload starts at most once at a time. The field stays set while it runs, which is
        // what the completion coroutine waits on.
        if (unloadUnusedAssetsAfterMobileOnboardingRelease && mobileOnboardingAssetUnloadRoutine == null)
        {
            mobileOnboardingAssetUnloadRoutine = StartCoroutine(UnloadReleasedMobileOnboardingAssets());
        }
    }

    private IEnumerator UnloadReleasedMobileOnboardingAssets()
    {
        // Waiting one frame lets the Destroy calls made this frame take effect before the unload
        // scans for unused assets.
        yield return null;
        yield return Resources.UnloadUnusedAssets();
        LogMobileMemoryCheckpoint("after onboarding UnloadUnusedAssets");
        // Cleared after the checkpoint log, so the field marks the unload as running until it has
        // fully finished.
        mobileOnboardingAssetUnloadRoutine = null;
    }

    /// <summary>
    /// Returns how many direct children were destroyed. A null root or blank name gives 0. Matches
    /// are gathered into a list first, and null entries are skipped without being counted.
    /// </summary>
    private static int DestroyDirectChildrenByExactName(Transform root, string exactName)
    {
        if (root == null || string.IsNullOrWhiteSpace(exactName))
        {
            return 0;
        }

        List<Transform> matches = new List<Transform>();
        GetDirectChildrenByExactName(root, exactName, matches);

        int destroyedCount = 0;
        for (int i = 0; i < matches.Count; i++)
        {
            Transform match = matches[i];
            if (match == null)
            {
                continue;
            }

            DestroyUnityObject(match.gameObject);
            destroyedCount++;
        }

        return destroyedCount;
    }

    /// <summary>
    /// Returns how many direct children were destroyed. The first pass only collects targets,
    /// because DestroyImmediate in edit mode detaches children at once and would shift the indices
    /// the loop walks.
    /// </summary>
    private static int DestroyDirectChildrenExcept(Transform root, params Transform[] keepChildren)
    {
        if (root == null)
        {
            return 0;
        }

        // Null entries in the keep list are ignored, so they protect nothing.
        HashSet<Transform> keepSet = new HashSet<Transform>();
        if (keepChildren != null)
        {
            for (int i = 0; i < keepChildren.Length; i++)
            {
                if (keepChildren[i] != null)
                {
                    keepSet.Add(keepChildren[i]);
                }
            }
        }

        List<Transform> destroyTargets = new List<Transform>();
        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (child != null && !keepSet.Contains(child))
            {
                destroyTargets.Add(child);
            }
        }

        for (int i = 0; i < destroyTargets.Count; i++)
        {
            DestroyUnityObject(destroyTargets[i].gameObject);
        }

        return destroyTargets.Count;
    }

    /// <summary>
    /// Play mode uses Destroy, which runs at the end of the frame. Edit mode needs
    /// DestroyImmediate, because Destroy is not allowed outside play mode.
    /// </summary>
    private static void DestroyUnityObject(UnityEngine.Object target)
    {
        if (target == null)
        {
            return;
        }

        if (Application.isPlaying)
        {
            Destroy(target);
        }
        else
        {
            DestroyImmediate(target);
        }
    }

    /// <summary>
    /// Reads four profiler totals (allocated, reserved, unused reserved, managed heap in use) and
    /// logs each in megabytes with one decimal, tagged with the checkpoint label.
    /// </summary>
    private static void LogMobileMemoryCheckpoint(string label)
    {
        long allocatedBytes = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
        long reservedBytes = UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong();
        long unusedReservedBytes = UnityEngine.Profiling.Profiler.GetTotalUnusedReservedMemoryLong();
        long monoUsedBytes = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong();

        Debug.Log("[MainMobileFlowController] Memory " + label + ": " +
                  "allocated=" + BytesToMegabytes(allocatedBytes).ToString("F1") + "MB, " +
                  "reserved=" + BytesToMegabytes(reservedBytes).ToString("F1") + "MB, " +
                  "unusedReserved=" + BytesToMegabytes(unusedReservedBytes).ToString("F1") + "MB, " +
                  "monoUsed=" + BytesToMegabytes(monoUsedBytes).ToString("F1") + "MB");
    }

    /// <summary>
    /// Divides by 1024 × 1024. Example: 5242880 bytes gives 5.0, and 1572864 bytes gives 1.5.
    /// </summary>
    private static float BytesToMegabytes(long bytes)
    {
        return bytes / 1048576f;
    }
}
