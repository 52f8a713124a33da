/*
 * Drives which mobile screen is visible and what runs while it is shown. SetPage is the single
 * entry point: it refuses Home until the connected device is ready, stops the coroutines that
 * belong to the page being left, toggles every page root (serialized references plus same-named
 * children under bleRoot), starts the work tied to the new page, then refreshes the bottom
 * navigation and Home chrome. Each background task keeps its Coroutine handle in a field that is
 * stopped and cleared to null, and each start helper stops the previous run first, so at most one
 * copy of each runs. The firmware-restart helpers at the end move from the update-complete screen
 * into a real or simulated restart wait.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SELDEREX.API;
using SELDEREX;

public partial class MainMobileFlowController : MonoBehaviour
{
    private void SetPage(Page page, bool force = false)
    {
        // The page is normalized before anything else, so the Home gate, the early return and
        // every visibility check below see the normalized value rather than the caller's.
        page = NormalizeLegacyPage(page);
        // Home is gated on device readiness. In both branches the method returns without making
        // Home current, so currentPage only changes through the nested DeviceSelect call or
        // through whatever the scanning flow shows.
        if (page == Page.Home && !IsConnectedDeviceReady())
        {
            SELDEREX.ConnectionManager readinessManager = GetManager();
            Debug.LogWarning(
                "[MainMobileFlowController] Blocked Home navigation because the active device session is not initialized.");
            // A live connection that is not yet ready waits on the readiness gate: the flag asks
            // for Home once readiness completes, DeviceSelect is shown meanwhile, and the gate is
            // started only if it is not already waiting. The nested call targets DeviceSelect, not
            // Home, so it cannot re-enter this branch.
            if (readinessManager != null && readinessManager.isConnected)
            {
                openHomeAfterBleDeviceReadiness = true;
                if (currentPage != Page.DeviceSelect && selectPage != null)
                {
                    SetPage(Page.DeviceSelect, true);
                }

                if (!waitingForBleDeviceReadiness)
                {
                    BeginConnectedDeviceReadinessGate(false);
                }
            }
            else
            {
                // With no manager or no connection there is nothing to wait for, so the pending
                // Home request is dropped and the user is sent to scanning instead.
                openHomeAfterBleDeviceReadiness = false;
                EnterScanningFlow(Page.Home, true, true);
            }

            return;
        }

        // Without force, asking for the page already shown does nothing at all. With force, the
        // same page is re-applied: visibility, entry work and scroll resets run again, while the
        // leave handlers below are skipped because they need the page to actually differ.
        if (!force)
        {
            if (currentPage == page) return;
        }
        // Each leave handler runs only when moving off its page to a different one. For example,
        // Scanning to Pairing stops the scan, cancels any queued scan restart and clears both scan
        // flags, but Scanning to Scanning with force touches none of them.
        Page previousPage = currentPage;
        bool pageChanged = previousPage != page;
        if (previousPage == Page.Scanning && page != Page.Scanning)
        {
            StopScan();
            StopScanRestartAfterDisconnectRoutine();
            homeAddDeviceScanStartedConnected = false;
            reconnectScanUsesSavedPreferences = false;
        }

        if (previousPage == Page.PhoneChecksUpdates && page != Page.PhoneChecksUpdates)
        {
            StopMobileUpdateCheckRoutine();
        }

        if (previousPage == Page.PermissionsPrompt && page != Page.PermissionsPrompt)
        {
            StopNearbyDevicePermissionRequestRoutine();
        }

        if (previousPage == Page.NotificationsPrompt && page != Page.NotificationsPrompt)
        {
            StopNotificationPermissionContinueRoutine();
        }

        if (previousPage == Page.Connected && page != Page.Connected)
        {
            StopConnectedDeviceNameFetch();
        }

        if (previousPage == Page.MobileFirmwareRestarting && page != Page.MobileFirmwareRestarting)
        {
            // Leaving the restart screen ends the restart flow and passes a reason string naming
            // this exit.
            StopMobileFirmwareRestartFlow(true, "restart_state_exited");
        }
        // The firmware update screens count as one group, so Downloading to Updating to Complete
        // to Restarting keeps the update routine alive. It is stopped only when the new page is
        // outside the group.
        if (IsMobileFirmwareUpdatePage(previousPage) && !IsMobileFirmwareUpdatePage(page))
        {
            StopMobileFirmwareUpdateRoutine(true);
        }
        if (previousPage == Page.AssemblyGuide && page != Page.AssemblyGuide)
        {
            ReleaseAssemblyGuideActiveVideoResources();
        }

        // currentPage is written before any per-page work starts, because coroutines launched
        // below, such as the delayed Home layout refresh, compare against it to detect that the
        // user has already moved on.
        currentPage = page;
        // One onboarding-step analytics event is recorded for every call that reaches this point,
        // including forced re-entries of the same page, using the enum name as the step.
        QuariraAnalyticsService.RecordOnboardingStepViewed("mobile", page.ToString());

        bool showMainMobilePage =
            page == Page.Home ||
            page == Page.ScentLab ||
            page == Page.Preferences ||
            page == Page.DeviceSettings ||
            page == Page.AppPreferences;
        // The three preference pages are also listed in showMainMobilePage, so all five app pages
        // share homeRoot. Every other page belongs to the BLE/onboarding side under bleRoot.
        bool showPreferencesPage =
            page == Page.Preferences ||
            page == Page.DeviceSettings ||
            page == Page.AppPreferences;
        // The preferences view is created on demand the first time a preference page is needed, so
        // the SetVisible call below has an instance to drive.
        if (showPreferencesPage && mobilePreferencesView == null)
        {
            EnsureMobilePreferencesRuntimeView();
        }
        bool showAnyMobileApplicationPage = showMainMobilePage || showPreferencesPage;
        bool showBlePages = !showAnyMobileApplicationPage;

        if (homeRoot != null) homeRoot.gameObject.SetActive(showAnyMobileApplicationPage);
        if (scentLabRoot != null) scentLabRoot.gameObject.SetActive(page == Page.ScentLab);
        // The scent-lab base container is hidden on every navigation, whatever page is entered.
        if (scentLabBaseContainer != null) scentLabBaseContainer.SetActive(false);
        SetActive(homeScrollRect, page == Page.Home);
        SetActive(scentLabScrollRect, page == Page.ScentLab);
        if (mobilePreferencesView != null)
        {
            // The flags select which preference sub-screen is shown. The last argument tells the
            // view whether this is a fresh entry rather than a repeat.
            mobilePreferencesView.SetVisible(
                showPreferencesPage,
                page == Page.DeviceSettings,
                page == Page.AppPreferences,
                pageChanged || force);
        }

        if (bleRoot != null) bleRoot.gameObject.SetActive(showBlePages);
        SetActive(logoStartPage, page == Page.LogoStart);
        SetActive(logoEndPage, page == Page.LogoEnd);
        SetActive(welcomePage, page == Page.Welcome);
        SetActive(assemblyGuidePage, page == Page.AssemblyGuide);
        // Assembly guide entry refreshes the current slide and starts preloading its video. Its
        // video resources are released only when leaving the page, in the leave handlers above.
        if (page == Page.AssemblyGuide)
        {
            RefreshAssemblyGuideSlide();
            StartAssemblyGuideVideoPreload();
        }
        SetActive(pairingStartPage, page == Page.PairingStart);
        SetActive(permissionsCheckPage, page == Page.PermissionsCheck);
        SetActive(permissionsPromptPage, page == Page.PermissionsPrompt);
        SetActive(permissionsCheckErrorPage, page == Page.PermissionsCheckError);
        // The permission overlay is shown alongside the permissions prompt page rather than
        // replacing it. The notification and calibration overlays below follow the same pattern.
        SetActive(permissionPromptOverlay, page == Page.PermissionsPrompt);
        SetActive(bluetoothOffPage, page == Page.BluetoothOff);
        SetActive(locationOffPage, page == Page.LocationOff);
        SetActive(pairingFailedPage, page == Page.PairingFailed);
        SetActive(scanningPage, page == Page.Scanning);
        SetActive(pairingPage, page == Page.Pairing);
        SetActive(selectPage, page == Page.DeviceSelect);
        SetActive(connectedPage, page == Page.Connected);
        SetActive(notificationPermissionPage, page == Page.NotificationPermission);
        SetActive(notificationsPromptPage, page == Page.NotificationsPrompt);
        SetActive(notificationPromptOverlay, page == Page.NotificationsPrompt);
        SetActive(phoneChecksUpdatesPage, page == Page.PhoneChecksUpdates);
        SetActive(mobileUpdateAvailablePage, page == Page.MobileUpdateAvailable);
        SetActive(mobileUpdateDownloadingPage, page == Page.MobileUpdateDownloading);
        SetActive(mobileUpdateUpdatingPage, page == Page.MobileUpdateUpdating);
        SetActive(mobileUpdateCompletePage, page == Page.MobileUpdateComplete);
        SetActive(mobileFirmwareRestartingPage, page == Page.MobileFirmwareRestarting);
        SetActive(mobileNoInternetPage, page == Page.MobileNoInternet);
        SetActive(mobileUpdateFailedPage, page == Page.MobileUpdateFailed);
        SetActive(almostTherePage, page == Page.AlmostThere);
        // The positioning page stays visible under the flower-check overlay. Video playback,
        // however, receives true only for CalibrationPositioning, so on CalibrationFlowerCheck the
        // page is shown but receives false.
        SetActive(calibrationPositioningPage, page == Page.CalibrationPositioning || page == Page.CalibrationFlowerCheck);
        SetActive(calibrationFlowerCheckOverlay, page == Page.CalibrationFlowerCheck);
        SetActive(calibrationIntensityPage, page == Page.CalibrationIntensity);
        SetActive(allDonePage, page == Page.AllDone);
        SetCalibrationPositioningVideoPlayback(page == Page.CalibrationPositioning);

        // The serialized references above may not cover every instance of a page, so the same
        // states are also applied by exact name to bleRoot's direct children.
        SetGeneratedOnboardingPagesActive(page);

        // Unity UI draws later siblings on top, so each overlay is moved to the last sibling slot
        // to render above the page it accompanies.
        if (page == Page.PermissionsPrompt && permissionPromptOverlay != null)
        {
            permissionPromptOverlay.transform.SetAsLastSibling();
        }

        if (page == Page.NotificationsPrompt && notificationPromptOverlay != null)
        {
            notificationPromptOverlay.transform.SetAsLastSibling();
        }

        if (page == Page.CalibrationFlowerCheck && calibrationFlowerCheckOverlay != null)
        {
            calibrationFlowerCheckOverlay.SetAsLastSibling();
        }

        // Connected entry starts the device-name fetch; the matching stop runs in the leave
        // handlers when the user navigates away from Connected.
        if (page == Page.Connected)
        {
            BeginConnectedDeviceNameFetch();
        }

        if (page == Page.PhoneChecksUpdates)
        {
            StartMobileUpdateCheckRoutine();
        }
        else if (page == Page.AlmostThere)
        {
            ApplyAlmostThereCalibrateAvailability();
            StartSilentHomeDeviceWarmLoad(false);
        }
        else if (page == Page.CalibrationIntensity)
        {
            ApplyCalibrationIntensityResponsiveFit();
            UpdateCalibrationIntensitySelectionVisuals();
        }
        else if (page == Page.MobileUpdateDownloading)
        {
            // Both progress screens open at a fixed fill of 0.30 with fixed label text. Nothing in
            // this method drives them afterwards.
            SetManualProgress(mobileDownloadProgressFill, mobileDownloadProgressText, 0.30f, "30% of 29.87 MB");
        }
        else if (page == Page.MobileUpdateUpdating)
        {
            SetManualProgress(mobileUpdateProgressFill, mobileUpdateProgressText, 0.30f, "30%");
        }
        else if (page == Page.MobileUpdateComplete)
        {
            if (mobileUpdateCompleteGotItBtn != null)
            {
                // The Got It button is hidden when the flow will reconnect by itself, meaning a
                // simulated restart or an expected real one, so the user is not offered a manual
                // exit that competes with the automatic advance.
                mobileUpdateCompleteGotItBtn.gameObject.SetActive(
                    !ShouldAutomaticallyReconnectAfterMobileFirmwareUpdate());
            }
        }
        else if (page == Page.MobileFirmwareRestarting)
        {
            mobileFirmwareRestartProgressBar?.StartLoop();
        }

        RefreshScanningBackButtonState();

        // Any page other than Home closes the device overlay and the cassette modal, so neither is
        // still open when the user returns to Home.
        if (page != Page.Home)
        {
            SetDeviceOverlayOpen(false);
            if (cassetteModal != null) cassetteModal.SetActive(false);
        }
        if (page != Page.ScentLab)
        {
            ResetScentLabTransientLayers();
        }

        if (page == Page.Home)
        {
            // Home layout is refreshed immediately. On entry the content also scrolls to the top,
            // and a second refresh is scheduled one frame later, after the newly activated objects
            // have been laid out.
            RefreshHomeScrollLayout();

            if (pageChanged || force)
            {
                ResetScrollRectToTop(homeContentScrollRect);
                StartHomeScrollLayoutRefreshRoutine();
            }
        }
        if (page == Page.ScentLab && (pageChanged || force))
        {
            ResetScrollRectToTop(scentLabContentScrollRect);
        }
        // On any BLE-side page all three device lists scroll back to the top, even lists whose
        // page is not the one shown.
        if ((pageChanged || force) && showBlePages)
        {
            ResetScrollRectToTop(scanningDevicesScrollRect);
            ResetScrollRectToTop(pairingDevicesScrollRect);
            ResetScrollRectToTop(selectDevicesScrollRect);
        }

        // These refreshes run last so they read the final currentPage and visibility state set
        // above.
        RefreshBottomNavigationState(page);
        RefreshHomeReadinessBlocker();
        RefreshHomeBackdrop();
    }

    /// <summary>
    /// Each onboarding page name is matched against bleRoot's direct children, and the predicates
    /// mirror the serialized toggles in SetPage, including the positioning page also shown under
    /// the flower-check overlay.
    /// </summary>
    private void SetGeneratedOnboardingPagesActive(Page page)
    {
        SetDirectChildrenActiveByName(bleRoot, WelcomePageName, page == Page.Welcome);
        SetDirectChildrenActiveByName(bleRoot, AssemblyGuidePageName, page == Page.AssemblyGuide);
        SetDirectChildrenActiveByName(bleRoot, PermissionsCheckPageName, page == Page.PermissionsCheck);
        SetDirectChildrenActiveByName(bleRoot, PermissionsPromptPageName, page == Page.PermissionsPrompt);
        SetDirectChildrenActiveByName(bleRoot, PermissionsCheckErrorPageName, page == Page.PermissionsCheckError);
        SetDirectChildrenActiveByName(bleRoot, PermissionPromptOverlayName, page == Page.PermissionsPrompt);
        SetDirectChildrenActiveByName(bleRoot, BluetoothOffPageName, page == Page.BluetoothOff);
        SetDirectChildrenActiveByName(bleRoot, LocationOffPageName, page == Page.LocationOff);
        SetDirectChildrenActiveByName(bleRoot, PairingFailedPageName, page == Page.PairingFailed);
        SetDirectChildrenActiveByName(bleRoot, ConnectedPageName, page == Page.Connected);
        SetDirectChildrenActiveByName(bleRoot, NotificationPermissionPageName, page == Page.NotificationPermission);
        SetDirectChildrenActiveByName(bleRoot, NotificationsPromptPageName, page == Page.NotificationsPrompt);
        SetDirectChildrenActiveByName(bleRoot, NotificationPromptOverlayName, page == Page.NotificationsPrompt);
        SetDirectChildrenActiveByName(bleRoot, PhoneChecksUpdatesPageName, page == Page.PhoneChecksUpdates);
        SetDirectChildrenActiveByName(bleRoot, MobileUpdateAvailablePageName, page == Page.MobileUpdateAvailable);
        SetDirectChildrenActiveByName(bleRoot, MobileUpdateDownloadingPageName, page == Page.MobileUpdateDownloading);
        SetDirectChildrenActiveByName(bleRoot, MobileUpdateUpdatingPageName, page == Page.MobileUpdateUpdating);
        SetDirectChildrenActiveByName(bleRoot, MobileUpdateCompletePageName, page == Page.MobileUpdateComplete);
        SetDirectChildrenActiveByName(bleRoot, MobileFirmwareRestartingPageName, page == Page.MobileFirmwareRestarting);
        SetDirectChildrenActiveByName(bleRoot, MobileNoInternetPageName, page == Page.MobileNoInternet);
        SetDirectChildrenActiveByName(bleRoot, MobileUpdateFailedPageName, page == Page.MobileUpdateFailed);
        SetDirectChildrenActiveByName(bleRoot, AlmostTherePageName, page == Page.AlmostThere);
        SetDirectChildrenActiveByName(bleRoot, CalibrationPositioningPageName, page == Page.CalibrationPositioning || page == Page.CalibrationFlowerCheck);
        SetDirectChildrenActiveByName(bleRoot, CalibrationFlowerCheckOverlayName, page == Page.CalibrationFlowerCheck);
        SetDirectChildrenActiveByName(bleRoot, CalibrationIntensityPageName, page == Page.CalibrationIntensity);
        SetDirectChildrenActiveByName(bleRoot, AllDonePageName, page == Page.AllDone);
    }

    /// <summary>
    /// A null root or a blank name does nothing. Otherwise every direct child with exactly that
    /// name gets the same state, so duplicate copies are switched together; deeper descendants are
    /// not searched.
    /// </summary>
    private static void SetDirectChildrenActiveByName(Transform root, string exactName, bool active)
    {
        if (root == null || string.IsNullOrWhiteSpace(exactName)) return;

        // A fresh list is built on each call, and SetPage calls this once per page name on every
        // navigation.
        List<Transform> matches = new List<Transform>();
        GetDirectChildrenByExactName(root, exactName, matches);
        for (int i = 0; i < matches.Count; i++)
        {
            SetActive(matches[i], active);
        }
    }

    /// <summary>
    /// Both lists are cleared first, so calling this again rebuilds them without duplicates. The
    /// Home and ScentLab screens each carry their own copy of the navigation bar, and both copies
    /// are registered.
    /// </summary>
    private void ResolveBottomNavigationStateReferences()
    {
        bottomNavigationItems.Clear();
        bottomNavigationIndicators.Clear();

        AddBottomNavigationItem(homeHomeBtn, Page.Home);
        AddBottomNavigationItem(homeScentLabBtn, Page.ScentLab);
        // Browse entries get no page, so RefreshBottomNavigationState never marks them active and
        // always paints them with the inactive color.
        AddBottomNavigationItem(homeBrowseBtn, null);
        AddBottomNavigationItem(homeAppPreferencesBtn, Page.Preferences);
        AddBottomNavigationItem(scentLabHomeBtn, Page.Home);
        AddBottomNavigationItem(scentLabScentLabBtn, Page.ScentLab);
        AddBottomNavigationItem(scentLabBrowseBtn, null);
        AddBottomNavigationItem(scentLabAppPreferencesBtn, Page.Preferences);

        // One indicator per bar, each tied to that bar's Home, ScentLab and Preferences buttons,
        // so both bars track the same page.
        AddBottomNavigationIndicator(homeHomeBtn, homeScentLabBtn, homeAppPreferencesBtn);
        AddBottomNavigationIndicator(scentLabHomeBtn, scentLabScentLabBtn, scentLabAppPreferencesBtn);

        // The current active color is passed in together with the Scent Lab and Home buttons, and
        // the result replaces the field. The inactive color is resolved the same way from the
        // other six buttons.
        bottomNavActiveColor = ResolveBottomNavigationColor(
            bottomNavActiveColor,
            scentLabScentLabBtn,
            homeHomeBtn);
        bottomNavInactiveColor = ResolveBottomNavigationColor(
            bottomNavInactiveColor,
            scentLabHomeBtn,
            homeScentLabBtn,
            homeBrowseBtn,
            homeAppPreferencesBtn,
            scentLabBrowseBtn,
            scentLabAppPreferencesBtn);
    }

    /// <summary>
    /// Every item is repainted on every call, not just the ones that changed. For example, on
    /// DeviceSettings both Preferences entries turn active through IsBottomNavigationPageActive,
    /// and the Home, ScentLab and Browse entries turn inactive. A null item is still passed on,
    /// with null icon and label.
    /// </summary>
    private void RefreshBottomNavigationState(Page page)
    {
        for (int i = 0; i < bottomNavigationItems.Count; i++)
        {
            BottomNavigationItem item = bottomNavigationItems[i];
            bool isActive = item != null &&
                item.selectedPage.HasValue &&
                IsBottomNavigationPageActive(item.selectedPage.Value, page);
            ApplyBottomNavigationItemVisual(
                item != null ? item.icon : null,
                item != null ? item.label : null,
                isActive);
        }

        for (int i = 0; i < bottomNavigationIndicators.Count; i++)
        {
            RefreshBottomNavigationIndicator(bottomNavigationIndicators[i], page);
        }
    }

    /// <summary>
    /// Icon and label share one color, and each is skipped independently when missing.
    /// </summary>
    private void ApplyBottomNavigationItemVisual(Image icon, TMP_Text label, bool isActive)
    {
        Color color = isActive ? bottomNavActiveColor : bottomNavInactiveColor;
        if (icon != null) icon.color = color;
        if (label != null) label.color = color;
    }

    /// <summary>
    /// The indicator is moved under the button of the current tab. Pages outside Home, ScentLab and
    /// the preference group leave activeParent null. For example, on Connected the indicator is
    /// hidden but stays under its last parent, so returning to that same tab needs no reparenting.
    /// </summary>
    private void RefreshBottomNavigationIndicator(BottomNavigationIndicator indicatorState, Page page)
    {
        if (indicatorState == null || indicatorState.indicator == null) return;

        Transform activeParent = null;
        if (page == Page.Home)
        {
            activeParent = indicatorState.homeButton != null ?
                indicatorState.homeButton.transform : null;
        }
        else if (page == Page.ScentLab)
        {
            activeParent = indicatorState.scentLabButton != null ?
                indicatorState.scentLabButton.transform : null;
        }
        else if (page == Page.Preferences || page == Page.DeviceSettings || page == Page.AppPreferences)
        {
            activeParent = indicatorState.preferencesButton != null ?
                indicatorState.preferencesButton.transform : null;
        }

        if (activeParent != null && indicatorState.indicator.transform.parent != activeParent)
        {
            // worldPositionStays is false, so the indicator keeps its local layout relative to the
            // new button. First-sibling placement makes it render behind the button's own
            // children.
            indicatorState.indicator.transform.SetParent(activeParent, false);
            indicatorState.indicator.transform.SetAsFirstSibling();
        }

        bool showIndicator = activeParent != null;
        // SetActive is called only when the state actually changes.
        if (indicatorState.indicator.gameObject.activeSelf != showIndicator)
        {
            indicatorState.indicator.gameObject.SetActive(showIndicator);
        }
    }

    /// <summary>
    /// The Preferences tab stands for the whole preference group, so it stays highlighted on
    /// DeviceSettings and AppPreferences. Every other tab needs an exact match.
    /// </summary>
    private static bool IsBottomNavigationPageActive(Page itemPage, Page currentPage)
    {
        if (itemPage == Page.Preferences)
        {
            return currentPage == Page.Preferences ||
                currentPage == Page.DeviceSettings ||
                currentPage == Page.AppPreferences;
        }

        return itemPage == currentPage;
    }

    /// <summary>
    /// Any running startup sequence is stopped first, so restarting it never leaves two copies
    /// running.
    /// </summary>
    private void StartStartupSequence()
    {
        StopStartupSequence();
        startupSequenceRoutine = StartCoroutine(RunStartupSequence());
    }

    private void StopStartupSequence()
    {
        if (startupSequenceRoutine == null) return;

        StopCoroutine(startupSequenceRoutine);
        startupSequenceRoutine = null;
    }

    private void StopBleConnectedSuccessRoutine()
    {
        if (bleConnectedSuccessRoutine == null) return;

        StopCoroutine(bleConnectedSuccessRoutine);
        bleConnectedSuccessRoutine = null;
    }

    /// <summary>
    /// The running fetch is stopped and the fetching flag is cleared even when no routine was
    /// running. The fetch UI is updated only when the caller asks for it; SetPage's leave handler
    /// uses the default and leaves it as is.
    /// </summary>
    private void StopConnectedDeviceNameFetch(bool enableControls = false)
    {
        if (connectedDeviceNameFetchRoutine != null)
        {
            StopCoroutine(connectedDeviceNameFetchRoutine);
            connectedDeviceNameFetchRoutine = null;
        }

        connectedDeviceNameFetching = false;
        if (enableControls)
        {
            SetConnectedDeviceNameFetchUi(false);
        }
    }

    private void StopNearbyDevicePermissionRequestRoutine()
    {
        if (nearbyDevicePermissionResolveRoutine != null)
        {
            StopCoroutine(nearbyDevicePermissionResolveRoutine);
            nearbyDevicePermissionResolveRoutine = null;
        }
    }

    private void StopNotificationPermissionContinueRoutine()
    {
        if (notificationPermissionContinueRoutine == null) return;

        StopCoroutine(notificationPermissionContinueRoutine);
        notificationPermissionContinueRoutine = null;
    }

    private void StartHomeScrollLayoutRefreshRoutine()
    {
        StopHomeScrollLayoutRefreshRoutine();

        // Unity cannot start a coroutine on an inactive object, so the refresh is skipped in that
        // case rather than started.
        if (!isActiveAndEnabled || !gameObject.activeInHierarchy) return;

        homeScrollLayoutRefreshRoutine = StartCoroutine(RefreshHomeScrollLayoutAfterActivation());
    }

    private void StopHomeScrollLayoutRefreshRoutine()
    {
        if (homeScrollLayoutRefreshRoutine == null) return;

        StopCoroutine(homeScrollLayoutRefreshRoutine);
        homeScrollLayoutRefreshRoutine = null;
    }

    /// <summary>
    /// Waits one frame so freshly activated Home content has been laid out. The handle is cleared
    /// before the page check, so it is null whether the refresh runs or is abandoned because the
    /// user left Home during that frame.
    /// </summary>
    private IEnumerator RefreshHomeScrollLayoutAfterActivation()
    {
        yield return null;

        homeScrollLayoutRefreshRoutine = null;
        if (currentPage != Page.Home) yield break;

        RefreshHomeScrollLayout();
        EnsureHomeScrollRuntimeLayout();
    }

    /// <summary>
    /// The switching flag is cleared whether or not a routine was running, so the flag cannot stay
    /// set after a stop.
    /// </summary>
    private void StopMobileDeviceSwitchRoutine()
    {
        if (mobileDeviceSwitchRoutine != null)
        {
            StopCoroutine(mobileDeviceSwitchRoutine);
            mobileDeviceSwitchRoutine = null;
        }

        switchingMobileDeviceBeforeConnect = false;
    }

    private void StopScanRestartAfterDisconnectRoutine()
    {
        if (scanRestartAfterDisconnectRoutine == null) return;

        StopCoroutine(scanRestartAfterDisconnectRoutine);
        scanRestartAfterDisconnectRoutine = null;
    }

    /// <summary>
    /// Any earlier queued restart is replaced instead of stacking. As with the Home refresh,
    /// nothing is queued while the object is inactive.
    /// </summary>
    private void QueueScanRestartAfterDisconnect()
    {
        StopScanRestartAfterDisconnectRoutine();

        if (!isActiveAndEnabled || !gameObject.activeInHierarchy) return;

        scanRestartAfterDisconnectRoutine = StartCoroutine(RestartScanAfterDisconnectRoutine());
    }

    private IEnumerator RestartScanAfterDisconnectRoutine()
    {
        // The settle time has a floor of 0.05 s, so a setting of 0 still waits 0.05 s and a
        // setting of 0.3 waits 0.3 s. Realtime waiting ignores Time.timeScale.
        float delay = Mathf.Max(0.05f, mobileDeviceSwitchDisconnectSettleSeconds);
        yield return new WaitForSecondsRealtime(delay);

        scanRestartAfterDisconnectRoutine = null;

        // After the wait, the scan restarts only if the user is still on Scanning and no device
        // connection has started meanwhile.
        if (currentPage != Page.Scanning || connectingSelected) yield break;

        BeginScan(false, false);
    }

    private static bool IsMobileFirmwareUpdatePage(Page page)
    {
        return page == Page.MobileUpdateDownloading ||
            page == Page.MobileUpdateUpdating ||
            page == Page.MobileUpdateComplete ||
            page == Page.MobileFirmwareRestarting;
    }

    /// <summary>
    /// Automatic reconnection applies to simulated restarts and to real updates that expect the
    /// device to restart. Both the Got It button and the auto-advance depend on this.
    /// </summary>
    private bool ShouldAutomaticallyReconnectAfterMobileFirmwareUpdate()
    {
        return mobileFirmwareRestartSimulation || mobileFirmwareRestartExpected;
    }

    /// <summary>
    /// The previous auto-advance is always cancelled first. A new one is scheduled only while the
    /// update-complete page is shown and reconnection is automatic.
    /// </summary>
    private void ScheduleMobileFirmwareRestartAutoAdvance()
    {
        StopMobileFirmwareRestartAutoAdvance();

        if (currentPage != Page.MobileUpdateComplete ||
            !ShouldAutomaticallyReconnectAfterMobileFirmwareUpdate())
        {
            return;
        }

        mobileFirmwareRestartAutoAdvanceRoutine =
            StartCoroutine(MobileFirmwareRestartAutoAdvanceRoutine());
    }

    private IEnumerator MobileFirmwareRestartAutoAdvanceRoutine()
    {
        // Simulation uses the debug display time, and real updates use the serialized time clamped
        // at zero. For example, -2 becomes 0 and the routine continues without waiting.
        float delaySeconds = mobileFirmwareRestartSimulation
            ? QuariraAppDebugSettings.UpdateCompleteDisplaySeconds
            : Mathf.Max(0f, mobileFirmwareUpdateCompleteDisplaySeconds);
        if (delaySeconds > 0f)
        {
            yield return new WaitForSecondsRealtime(delaySeconds);
        }

        mobileFirmwareRestartAutoAdvanceRoutine = null;

        // The page and the reconnect rule are checked again after the wait, because the user may
        // have left the complete screen or the restart expectation may have changed during the
        // delay.
        if (currentPage != Page.MobileUpdateComplete ||
            !ShouldAutomaticallyReconnectAfterMobileFirmwareUpdate())
        {
            yield break;
        }

        if (mobileFirmwareRestartSimulation)
        {
            BeginSimulatedMobileFirmwareRestartWait();
        }
        else
        {
            BeginMobileFirmwareRestartWait();
        }
    }

    private void StopMobileFirmwareRestartAutoAdvance()
    {
        if (mobileFirmwareRestartAutoAdvanceRoutine == null) return;

        StopCoroutine(mobileFirmwareRestartAutoAdvanceRoutine);
        mobileFirmwareRestartAutoAdvanceRoutine = null;
    }

    /// <summary>
    /// A real disconnect is tried only when both debug switches are on. If it is not tried, or it
    /// declines, the flow falls back to a UI-only cycle: reset the restart flow, force the
    /// restarting page, start the progress loop, log, and run the simulated wait coroutine.
    /// </summary>
    private void BeginSimulatedMobileFirmwareRestartWait()
    {
        if (QuariraAppDebugSettings.SimulateFirmwareRestartConnectionCycle &&
            QuariraAppDebugSettings.ActuallyDisconnectDeviceDuringFirmwareRestartSimulation)
        {
            if (TryBeginSimulatedMobileFirmwareRestartDisconnectWait()) return;
        }

        StopMobileFirmwareRestartFlow(false, "simulated_restart_wait_restarted");
        SetPage(Page.MobileFirmwareRestarting, true);
        mobileFirmwareRestartProgressBar?.StartLoop();
        QuariraAppDebugSettings.LogSimulation("mobile_onboarding", "restart");
        mobileFirmwareRestartRoutine =
            StartCoroutine(SimulatedMobileFirmwareRestartWaitRoutine());
    }

    /// <summary>
    /// Returns false, after logging a warning, when there is no ConnectionManager, or when BLE is
    /// not connected and no earlier restart recovery can be resumed. In both cases the caller falls
    /// back to the UI-only cycle.
    /// </summary>
    private bool TryBeginSimulatedMobileFirmwareRestartDisconnectWait()
    {
        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null)
        {
            Debug.LogWarning(
                "[MainMobileFlowController] Actual firmware-restart simulation disconnect requested, but ConnectionManager is unavailable; using the UI-only restart cycle.");
            return false;
        }

        // A recovery can be resumed without a live link only when a restart was already expected,
        // its disconnect was already seen, and either a device id or a device name was kept. This
        // lets a capture survive a scene change.
        bool hasRecoveryIdentity =
            !string.IsNullOrWhiteSpace(mobileFirmwareRestartExpectedDeviceId) ||
            !string.IsNullOrWhiteSpace(mobileFirmwareRestartExpectedDeviceName);
        bool resumeCapturedRecoveryAcrossScene =
            mobileFirmwareRestartExpected &&
            mobileFirmwareRestartDisconnectObserved &&
            hasRecoveryIdentity;
        if (!manager.IsBleConnected && !resumeCapturedRecoveryAcrossScene)
        {
            Debug.LogWarning(
                "[MainMobileFlowController] Actual firmware-restart simulation disconnect requested, but no active or previously captured BLE device is available; using the UI-only restart cycle.");
            return false;
        }

        // The previous restart flow is stopped before the expected identity and flags are written
        // below, so the new wait starts from the values set here.
        StopMobileFirmwareRestartFlow(false, "simulated_actual_disconnect_restarted");

        // A kept id or name is preserved. Only missing values are filled from the current
        // connection, so a resumed recovery keeps the device it captured earlier.
        if (string.IsNullOrWhiteSpace(mobileFirmwareRestartExpectedDeviceId))
        {
            mobileFirmwareRestartExpectedDeviceId = manager.GetActiveDeviceId();
        }

        if (string.IsNullOrWhiteSpace(mobileFirmwareRestartExpectedDeviceName))
        {
            mobileFirmwareRestartExpectedDeviceName = manager.GetDeviceName();
        }

        mobileFirmwareRestartExpected = true;
        // The disconnect-observed flag is cleared only while still connected. A disconnect already
        // recorded during a resumed recovery stays true and is handed to the recovery session.
        if (manager.IsBleConnected)
        {
            mobileFirmwareRestartDisconnectObserved = false;
        }
        mobileFirmwareRestartConnectionObserved = false;
        // The connection-observed flag is cleared and scanning is deferred before the recovery
        // session begins, with the transport captured as BLE.
        mobileFirmwareRestartScanDeferred = true;
        mobileFirmwareRestartRecovery.Begin(
            "mobile_onboarding_simulation",
            mobileFirmwareRestartExpectedDeviceId,
            mobileFirmwareRestartExpectedDeviceName,
            QuariraFirmwareRestartRecoverySession.CaptureTransport(
                manager,
                SELDEREXConnectionTransportMode.Ble),
            mobileFirmwareRestartDisconnectObserved);
        // The metadata gate is started before the page change and the wait coroutine.
        BeginMobileFirmwareRestartMetadataGate();

        SetPage(Page.MobileFirmwareRestarting, true);
        mobileFirmwareRestartProgressBar?.StartLoop();
        QuariraAppDebugSettings.LogSimulation("mobile_onboarding", "restart_actual_disconnect");
        Debug.Log(
            "[MainMobileFlowController] Simulated firmware restart will disconnect and automatically reconnect the expected BLE device. " +
            $"deviceId='{mobileFirmwareRestartExpectedDeviceId}', " +
            $"deviceName='{mobileFirmwareRestartExpectedDeviceName}', " +
            $"connectedAtRestartEntry={manager.IsBleConnected}.");

        // The disconnect wait receives the same manager instance checked above and stores its
        // handle in mobileFirmwareRestartRoutine, the same field the UI-only cycle uses.
        mobileFirmwareRestartRoutine =
            StartCoroutine(SimulatedMobileFirmwareRestartDisconnectWaitRoutine(manager));
        return true;
    }
}
