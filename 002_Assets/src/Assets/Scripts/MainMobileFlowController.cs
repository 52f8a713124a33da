/*
 * Binds the controller to its scene by finding the home, scent lab and BLE roots, then caching
 * each page, overlay, button, text, scroll and layout component it needs, looked up by object name
 * beneath those roots. Most onboarding, permission, update and calibration pages are built at
 * runtime when the scene lacks them, so the button lookups that follow have a page to search. The
 * order of steps matters: roots come first, then pages, then buttons scoped to those pages, then
 * layout, scroll and row setup that reads the rects found earlier. Several lookups try the scent
 * lab root first and then fall back to the home root. The preferences runtime view is also created
 * here, with its callbacks wired. It is rebuilt when it reports that the screen width needs it,
 * and the visibility of the current page is restored afterwards.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Fills the cached reference fields in a fixed order, and each later step reads fields set by
    /// an earlier one. Moving a step above the lookup it depends on leaves that step working with
    /// null references. The lists are cleared before they are refilled, so running this again
    /// replaces their contents instead of adding to them.
    /// </summary>
    private void ResolveReferences()
    {
        homeRoot = FindFirstByPath(HomePaths);
        scentLabRoot = FindFirstByPath(ScentLabPaths);
        bleRoot = FindFirstByPath(BlePaths);
        // Runs as soon as the three roots are known and before any child lookup under the scent
        // lab root.
        NormalizeScentLabRootRect();

        homeBackdrop = ToGameObject(FindDeepExact(homeRoot, "Mobile Overlay"));
        deviceOverlay = ToGameObject(FindDeepExact(homeRoot, "Overlay Device Selection and Add"));
        // Stays null when the device overlay is absent, so code that reads it must handle a
        // missing overlay.
        deviceOverlayRect = deviceOverlay != null ? deviceOverlay.GetComponent<RectTransform>() : null;
        cassetteModal = ToGameObject(FindDeepExact(homeRoot, "Mobile Drawer Modal Cassette Det"));
        scentLabBaseContainer = ToGameObject(FindDeepExact(scentLabRoot, "Container Mobile Scent Lab"));
        scentLabOverlay = ToGameObject(FindDeepExact(scentLabRoot, "Mobile Overlay"));
        scentLabScentDetailModal = ToGameObject(FindDeepExact(scentLabRoot, "Mobile Drawer Modal Scent Detail"));
        // The scent detail modal may sit under either root, so the scent lab root is searched
        // first and the home root only when nothing is found there. The two check dialogs below
        // use the same two-step search.
        if (scentLabScentDetailModal == null)
        {
            scentLabScentDetailModal = ToGameObject(FindDeepExact(homeRoot, "Mobile Drawer Modal Scent Detail"));
        }
        scentLabDialogUnchecked = ToGameObject(FindDeepExact(scentLabRoot, "Dialog Mobile Modal Check Unchec"));
        if (scentLabDialogUnchecked == null)
        {
            scentLabDialogUnchecked = ToGameObject(FindDeepExact(homeRoot, "Dialog Mobile Modal Check Unchec"));
        }
        scentLabDialogChecked = ToGameObject(FindDeepExact(scentLabRoot, "Dialog Mobile Modal Check Checke"));
        if (scentLabDialogChecked == null)
        {
            scentLabDialogChecked = ToGameObject(FindDeepExact(homeRoot, "Dialog Mobile Modal Check Checke"));
        }
        // Called after both modal lookups, with the scent lab base objects already set.
        ResolveMobileCassetteGaugePanel();

        // Pages use a substring match instead of an exact name. A missing welcome page is created
        // under the BLE root, so the welcome buttons resolved further down still have a parent to
        // search.
        welcomePage = FindDeepContains(bleRoot, WelcomePageName);
        if (welcomePage == null)
        {
            welcomePage = CreateWelcomePage(bleRoot);
        }
        assemblyGuidePage = FindDeepContains(bleRoot, AssemblyGuidePageName);
        if (assemblyGuidePage == null)
        {
            assemblyGuidePage = CreateAssemblyGuidePage(bleRoot);
        }
        // This page has no runtime fallback, so it, and the connect button looked up inside it,
        // can remain null.
        pairingStartPage = FindDeepContains(bleRoot, "Mobile Screen Pairing Start");
        permissionsCheckPage = FindDeepContains(bleRoot, PermissionsCheckPageName);
        if (permissionsCheckPage == null)
        {
            permissionsCheckPage = CreatePermissionsCheckPage(bleRoot);
        }
        // The permissions prompt page is found but never created. Only the check page and the
        // error page get builders.
        permissionsPromptPage = FindDeepContains(bleRoot, PermissionsPromptPageName);
        permissionsCheckErrorPage = FindDeepContains(bleRoot, PermissionsCheckErrorPageName);
        if (permissionsCheckErrorPage == null)
        {
            permissionsCheckErrorPage = CreatePermissionsCheckErrorPage(bleRoot);
        }
        // The cast yields null both when no exact match exists and when the match has no
        // RectTransform. The allow and don't-allow buttons are then looked up under a null parent.
        permissionPromptOverlay = FindDeepExact(bleRoot, PermissionPromptOverlayName) as RectTransform;
        bluetoothOffPage = FindDeepContains(bleRoot, BluetoothOffPageName);
        if (bluetoothOffPage == null)
        {
            // The Bluetooth and location pages share one builder. Only the page name, the three
            // copy strings, the button name and the final flag differ between the two calls.
            bluetoothOffPage = CreatePhoneSettingRequiredPage(
                bleRoot,
                BluetoothOffPageName,
                "Bluetooth disabled",
                "We cannot connect to your Quarira because your Bluetooth is off. Please turn it on.",
                "Turn Bluetooth on",
                BluetoothOffTurnOnButtonName,
                true);
        }
        locationOffPage = FindDeepContains(bleRoot, LocationOffPageName);
        if (locationOffPage == null)
        {
            locationOffPage = CreatePhoneSettingRequiredPage(
                bleRoot,
                LocationOffPageName,
                "Location disabled",
                "We cannot connect to your Quarira because your Location is off. Please turn it on.",
                "Turn Location on",
                LocationOffTurnOnButtonName,
                false);
        }
        pairingFailedPage = FindDeepContains(bleRoot, PairingFailedPageName);
        if (pairingFailedPage == null)
        {
            pairingFailedPage = CreateMobilePairingFailedPage(bleRoot);
        }
        // Runs only after the pairing failed page is guaranteed to exist, whether it was found or
        // built just above.
        ApplyPairingFailureCopy();
        scanningPage = FindDeepContains(bleRoot, "Mobile Screen BLE Scanning");
        pairingPage = FindDeepContains(bleRoot, "Mobile Screen BLE Pairing");
        selectPage = FindDeepContains(bleRoot, "Mobile Screen BLE Device Select");
        // Depends on the scanning page assigned on the previous lines. If that page is missing,
        // the heading lookup receives null.
        scanningDetectedDevicesHeadingText = FindDetectedDevicesHeading(scanningPage);
        heroImageRect = FindDeepContains(homeRoot, "img - Visual DeviceHero") as RectTransform;
        connectedPage = FindDeepContains(bleRoot, ConnectedPageName);
        if (connectedPage == null)
        {
            connectedPage = CreateMobileConnectedPage(bleRoot);
        }
        notificationPermissionPage = FindDeepContains(bleRoot, NotificationPermissionPageName);
        if (notificationPermissionPage == null)
        {
            notificationPermissionPage = CreateNotificationPermissionPage(bleRoot);
        }
        // Like the permissions prompt, the notifications prompt page and its overlay are found but
        // never created.
        notificationsPromptPage = FindDeepContains(bleRoot, NotificationsPromptPageName);
        notificationPromptOverlay = FindDeepExact(bleRoot, NotificationPromptOverlayName) as RectTransform;
        phoneChecksUpdatesPage = FindDeepContains(bleRoot, PhoneChecksUpdatesPageName);
        if (phoneChecksUpdatesPage == null)
        {
            phoneChecksUpdatesPage = CreatePhoneChecksUpdatesPage(bleRoot);
        }
        mobileUpdateAvailablePage = FindDeepContains(bleRoot, MobileUpdateAvailablePageName);
        if (mobileUpdateAvailablePage == null)
        {
            mobileUpdateAvailablePage = CreateMobileUpdateAvailablePage(bleRoot);
        }
        mobileUpdateDownloadingPage = FindDeepContains(bleRoot, MobileUpdateDownloadingPageName);
        if (mobileUpdateDownloadingPage == null)
        {
            mobileUpdateDownloadingPage = CreateMobileUpdateDownloadingPage(bleRoot);
        }
        mobileUpdateUpdatingPage = FindDeepContains(bleRoot, MobileUpdateUpdatingPageName);
        if (mobileUpdateUpdatingPage == null)
        {
            mobileUpdateUpdatingPage = CreateMobileUpdateUpdatingPage(bleRoot);
        }
        mobileUpdateCompletePage = FindDeepContains(bleRoot, MobileUpdateCompletePageName);
        if (mobileUpdateCompletePage == null)
        {
            mobileUpdateCompletePage = CreateMobileUpdateCompletePage(bleRoot);
        }
        mobileFirmwareRestartingPage = FindDeepContains(bleRoot, MobileFirmwareRestartingPageName);
        if (mobileFirmwareRestartingPage == null)
        {
            mobileFirmwareRestartingPage = CreateMobileFirmwareRestartingPage(bleRoot);
        }
        mobileNoInternetPage = FindDeepContains(bleRoot, MobileNoInternetPageName);
        if (mobileNoInternetPage == null)
        {
            mobileNoInternetPage = CreateMobileNoInternetPage(bleRoot);
        }
        mobileUpdateFailedPage = FindDeepContains(bleRoot, MobileUpdateFailedPageName);
        if (mobileUpdateFailedPage == null)
        {
            mobileUpdateFailedPage = CreateMobileUpdateFailedPage(bleRoot);
        }
        almostTherePage = FindDeepContains(bleRoot, AlmostTherePageName);
        if (almostTherePage == null)
        {
            almostTherePage = CreateAlmostTherePage(bleRoot);
        }
        calibrationPositioningPage = FindDeepContains(bleRoot, CalibrationPositioningPageName);
        if (calibrationPositioningPage == null)
        {
            calibrationPositioningPage = CreateCalibrationPositioningPage(bleRoot);
        }
        calibrationFlowerCheckOverlay = FindDeepContains(bleRoot, CalibrationFlowerCheckOverlayName);
        if (calibrationFlowerCheckOverlay == null)
        {
            calibrationFlowerCheckOverlay = CreateCalibrationFlowerCheckOverlay(bleRoot);
        }
        calibrationIntensityPage = FindDeepContains(bleRoot, CalibrationIntensityPageName);
        if (calibrationIntensityPage == null)
        {
            calibrationIntensityPage = CreateCalibrationIntensityPage(bleRoot);
        }
        allDonePage = FindDeepContains(bleRoot, AllDonePageName);
        if (allDonePage == null)
        {
            allDonePage = CreateAllDonePage(bleRoot);
        }
        // The logo start and end pages are looked up but never built, so either can stay null.
        logoStartPage = FindDeepContains(bleRoot, "Mobile Screen Logo Open Start");
        logoEndPage = FindDeepContains(bleRoot, "Mobile Screen Logo Open End");

        deviceSelectorBtn = FindFirstButton(homeRoot, "btn - Button Device Selector");
        // Prefers the notification button in the top navigation and falls back to the legacy
        // settings button name. The value may be replaced again once the top navigation rects are
        // resolved further down.
        deviceSettingsBtn = FindFirstButton(homeRoot, MobileTopNavigationNotificationButtonName);
        if (deviceSettingsBtn == null)
        {
            deviceSettingsBtn = FindFirstButton(
                homeRoot,
                MobileLegacyTopNavigationSettingsButtonName);
        }
        overlaySelectBtn = FindFirstButton(homeRoot, "btn - Button Select Device");
        overlayAddBtn = FindFirstButton(homeRoot, "btn - Button Add new Quarira devic");
        cassetteExitBtn = FindFirstButton(homeRoot, "btn - Button Exit Modal");

        // The backdrop button is derived from the home backdrop object found earlier. It depends
        // on that object rather than searching the home root directly.
        homeBackdropBtn = ResolveBackdropButton(homeBackdrop);

        welcomeProceedBtn = FindFirstButton(welcomePage, WelcomeProceedButtonName);
        welcomeAssemblyGuideBtn = FindFirstButton(welcomePage, WelcomeAssemblyGuideButtonName);
        assemblyGuideCloseBtn = FindFirstButton(assemblyGuidePage, AssemblyGuideCloseButtonName);
        assemblyGuideContinueBtn = FindFirstButton(assemblyGuidePage, AssemblyGuideContinueButtonName);
        pairingStartConnectBtn = FindFirstButton(pairingStartPage, "btn - Button Connect Quarira");
        permissionsGrantBtn = FindFirstButton(permissionsCheckPage, PermissionsGrantButtonName);
        permissionsAllowBtn = FindFirstButton(permissionPromptOverlay, PermissionsAllowButtonName);
        permissionsDontAllowBtn = FindFirstButton(permissionPromptOverlay, PermissionsDontAllowButtonName);
        permissionsOpenSettingsBtn = FindFirstButton(permissionsCheckErrorPage, PermissionsOpenSettingsButtonName);
        bluetoothOffTurnOnBtn = FindFirstButton(bluetoothOffPage, BluetoothOffTurnOnButtonName);
        locationOffTurnOnBtn = FindFirstButton(locationOffPage, LocationOffTurnOnButtonName);
        pairingFailedRetryBtn = FindFirstButton(pairingFailedPage, PairingFailedRetryButtonName);
        pairingFailedBackBtn = FindFirstButton(pairingFailedPage, PairingFailedBackButtonName);
        // The scanning and pairing pages use the same back button name. Scoping each search to its
        // own page keeps the two fields pointing at different buttons.
        scanningBackBtn = FindFirstButton(scanningPage, "btn - Button Mobile Back");
        pairingBackBtn = FindFirstButton(pairingPage, "btn - Button Mobile Back");
        homeHomeBtn = FindFirstButton(homeRoot, "btn - Button Navigate to Home");
        homeScentLabBtn = FindFirstButton(homeRoot, "btn - Button Navigate to Scent L");
        playDemoBtn = FindFirstButton(homeRoot, "btn - Play Demo");
        homeBrowseBtn = FindFirstButton(homeRoot, "btn - Button Navigate to Browse ");
        homeAppPreferencesBtn = FindFirstButton(homeRoot, "btn - Button Navigate to App Pre");
        // The bottom navigation names are the same as on home, but these are searched under the
        // scent lab root, so each screen keeps its own set of buttons.
        scentLabHomeBtn = FindFirstButton(scentLabRoot, "btn - Button Navigate to Home");
        scentLabScentLabBtn = FindFirstButton(scentLabRoot, "btn - Button Navigate to Scent L");
        scentLabBrowseBtn = FindFirstButton(scentLabRoot, "btn - Button Navigate to Browse ");
        scentLabAppPreferencesBtn = FindFirstButton(scentLabRoot, "btn - Button Navigate to App Pre");
        // The link is searched under the scent lab root first and then under home. The click
        // component is reused when present and added otherwise. Configure runs on every pass, so
        // it overwrites any settings already on an existing component.
        Transform learnMoreLinkTransform = FindDeepContains(scentLabRoot, "Link Learn More about Scent Scie");
        if (learnMoreLinkTransform == null)
        {
            learnMoreLinkTransform = FindDeepContains(homeRoot, "Link Learn More about Scent Scie");
        }
        if (learnMoreLinkTransform != null)
        {
            scentScienceLearnMoreLink = learnMoreLinkTransform.GetComponent<OpenExternalUrlOnClick>();
            if (scentScienceLearnMoreLink == null)
            {
                scentScienceLearnMoreLink = learnMoreLinkTransform.gameObject.AddComponent<OpenExternalUrlOnClick>();
            }
            scentScienceLearnMoreLink.Configure(
                "https://brand.example/blogs/news",
                true,
                10f);
        }
        // Passing true includes inactive children, so the field is found even while the connected
        // page is hidden. The first input field in hierarchy order is used.
        connectedDeviceNameInput = connectedPage != null
            ? connectedPage.GetComponentInChildren<TMP_InputField>(true)
            : null;
        connectedOnwardsBtn = FindFirstButton(connectedPage, ConnectedOnwardsButtonName);
        notificationGrantBtn = FindFirstButton(notificationPermissionPage, NotificationGrantButtonName);
        notificationAllowBtn = FindFirstButton(notificationPromptOverlay, NotificationAllowButtonName);
        notificationDontAllowBtn = FindFirstButton(notificationPromptOverlay, NotificationDontAllowButtonName);
        mobileUpdateAvailableLaterBtn = FindFirstButton(
            mobileUpdateAvailablePage,
            MobileUpdateAvailableLaterButtonName);
        mobileUpdateAvailableUpdateBtn = FindFirstButton(
            mobileUpdateAvailablePage,
            MobileUpdateAvailableUpdateButtonName);
        mobileUpdateDownloadCancelBtn = FindFirstButton(
            mobileUpdateDownloadingPage,
            MobileUpdateDownloadCancelButtonName);
        mobileUpdateCompleteGotItBtn = FindFirstButton(
            mobileUpdateCompletePage,
            MobileUpdateCompleteGotItButtonName);
        // Both progress fills and both progress texts share names across the downloading and
        // updating pages. Scoping each search to its page keeps them apart.
        mobileDownloadProgressFill = FindDeepExact(
            mobileUpdateDownloadingPage,
            "Loading Fill") as RectTransform;
        mobileUpdateProgressFill = FindDeepExact(
            mobileUpdateUpdatingPage,
            "Loading Fill") as RectTransform;
        // The null-conditional skips the GetComponent call when no "Text Progress" child exists,
        // and the field then becomes null.
        mobileDownloadProgressText = FindDeepExact(
            mobileUpdateDownloadingPage,
            "Text Progress")?
            .GetComponent<TMP_Text>();
        mobileUpdateProgressText = FindDeepExact(
            mobileUpdateUpdatingPage,
            "Text Progress")?
            .GetComponent<TMP_Text>();
        mobileNoInternetRetryBtn = FindFirstButton(
            mobileNoInternetPage,
            MobileNoInternetRetryButtonName);
        mobileNoInternetSkipBtn = FindFirstButton(
            mobileNoInternetPage,
            MobileNoInternetSkipButtonName);
        mobileUpdateFailedLaterBtn = FindFirstButton(
            mobileUpdateFailedPage,
            MobileUpdateFailedLaterButtonName);
        mobileUpdateFailedRetryBtn = FindFirstButton(
            mobileUpdateFailedPage,
            MobileUpdateFailedRetryButtonName);
        almostThereCalibrateBtn = FindFirstButton(almostTherePage, AlmostThereCalibrateButtonName);
        almostThereSkipBtn = FindFirstButton(almostTherePage, AlmostThereSkipButtonName);
        calibrationPositionCloseBtn = FindFirstButton(
            calibrationPositioningPage,
            CalibrationPositionCloseButtonName);
        calibrationFlowerPlayBtn = FindFirstButton(
            calibrationPositioningPage,
            CalibrationFlowerPlayButtonName);
        calibrationFlowerRetryBtn = FindFirstButton(
            calibrationFlowerCheckOverlay,
            CalibrationFlowerRetryButtonName);
        calibrationFlowerConfirmBtn = FindFirstButton(
            calibrationFlowerCheckOverlay,
            CalibrationFlowerConfirmButtonName);
        calibrationIntensityCloseBtn = FindFirstButton(
            calibrationIntensityPage,
            CalibrationIntensityCloseButtonName);
        calibrationIntensityProceedBtn = FindFirstButton(
            calibrationIntensityPage,
            CalibrationIntensityProceedButtonName);
        // Runs after the calibration intensity page is guaranteed to exist, because that page may
        // have been built just above.
        ResolveCalibrationIntensityButtons();
        allDoneCalibrateBtn = FindFirstButton(allDonePage, AllDoneCalibrateButtonName);
        allDoneSkipBtn = FindFirstButton(allDonePage, AllDoneSkipButtonName);
        // The normalizer returns a button that replaces the one found earlier on the pairing start
        // page. Read pairingStartConnectBtn only after this point.
        pairingStartConnectBtn = NormalizePairingStartScreen(pairingStartPage, pairingStartConnectBtn);
        // The touch target padding passes run once all the buttons they may adjust have been
        // resolved.
        ApplyDeviceSelectorTouchTargetPadding();
        ApplyCloseTouchTargetPadding();
        ApplyBackTouchTargetPadding();
        ApplyBottomNavigationTouchTargetPadding();

        // The list is cleared before collection, so repeated resolves do not leave stale or
        // duplicate button entries.
        cassetteDetailButtons.Clear();
        CollectButtons(homeRoot, "btn - Button See Cassette Detail", cassetteDetailButtons);

        // Buttons for all four intensity levels are collected into one list, first from home and
        // then from the scent lab side, so a single list covers both screens.
        intensityButtons.Clear();
        CollectButtons(homeRoot, "btn - Button Level 1 Scent Inten", intensityButtons);
        CollectButtons(homeRoot, "btn - Button Level 2 Scent Inten", intensityButtons);
        CollectButtons(homeRoot, "btn - Button Level 3 Scent Inten", intensityButtons);
        CollectButtons(homeRoot, "btn - Button Level 4 Scent Inten", intensityButtons);
        // Uses the scent lab root when present. Otherwise it uses the scent detail modal, and
        // otherwise null. For example, with no scent lab root and a detail modal found under home,
        // the levels are collected from that modal's subtree.
        Transform intensityCollectionRoot = scentLabRoot != null
            ? scentLabRoot
            : (scentLabScentDetailModal != null ? scentLabScentDetailModal.transform : null);
        CollectButtons(intensityCollectionRoot, "btn - Button Level 1 Scent Inten", intensityButtons);
        CollectButtons(intensityCollectionRoot, "btn - Button Level 2 Scent Inten", intensityButtons);
        CollectButtons(intensityCollectionRoot, "btn - Button Level 3 Scent Inten", intensityButtons);
        CollectButtons(intensityCollectionRoot, "btn - Button Level 4 Scent Inten", intensityButtons);
        // Receives the same root used for the scent lab intensity collection above, so the
        // template is applied to the same subtree those buttons came from.
        ApplyScentLabIntensitySelectorVisualTemplate(intensityCollectionRoot);

        // The connected device labels are rebuilt from three name constants. Every matching text
        // under home is added to the list.
        connectedLabels.Clear();
        CollectTexts(homeRoot, ConnectedDeviceLabelNameDevi, connectedLabels);
        CollectTexts(homeRoot, ConnectedDeviceLabelNameOmar, connectedLabels);
        CollectTexts(homeRoot, ConnectedDeviceLabelNameCurr, connectedLabels);

        homeContainerRect = FindDeepExact(homeRoot, "Container Mobile Home Screen") as RectTransform;
        homeContainerLayout = homeContainerRect != null ? homeContainerRect.GetComponent<VerticalLayoutGroup>() : null;
        // Runs after the device overlay and the home container have been resolved.
        EnsureDeviceOverlayDismissLayer();
        scentLabContentRootRect = FindDeepExact(scentLabRoot, "Content Mobile Scent Lab") as RectTransform;

        Transform batteryTransform = FindDeepContains(homeRoot, "Text Body Batter");
        batteryLabel = batteryTransform != null ? batteryTransform.GetComponent<TMP_Text>() : null;
        Transform icon = FindDeepContains(homeRoot, "Icon bluetooth_connected");
        connectionIcon = icon != null ? icon.GetComponent<Image>() : null;
        topNavigationRect = FindDeepExact(homeRoot, "Navigation Top Navigation Mobile") as RectTransform;
        scentLabTopNavigationRect = FindDeepExact(scentLabRoot, "Navigation Top Navigation Mobile") as RectTransform;
        topNavigationContentRect = FindDeepExact(
            topNavigationRect,
            "Container Mobile Top Navigation") as RectTransform;
        scentLabTopNavigationContentRect = FindDeepExact(
            scentLabTopNavigationRect,
            "Container Mobile Top Navigation") as RectTransform;
        // The left and right top navigation rects are looked up inside the content rect, which is
        // looked up inside the host rect. A null at any level leaves the rects below it null.
        topNavigationLeftButtonRect = FindDeepExact(
            topNavigationContentRect,
            "btn - Button Device Selector") as RectTransform;
        topNavigationRightButtonRect = FindMobileTopNavigationNotificationButton(
            topNavigationContentRect);
        scentLabTopNavigationLeftButtonRect = FindDeepExact(
            scentLabTopNavigationContentRect,
            "btn - Button Device Selector") as RectTransform;
        scentLabTopNavigationRightButtonRect = FindMobileTopNavigationNotificationButton(
            scentLabTopNavigationContentRect);
        // Both screens' notification buttons go through the same configuration. Each call receives
        // whatever rect was found for its screen, including null.
        ConfigureMobileTopNavigationNotificationButton(topNavigationRightButtonRect);
        ConfigureMobileTopNavigationNotificationButton(scentLabTopNavigationRightButtonRect);
        // When the home top navigation's right button exists, its Button takes priority over the
        // earlier name-based lookup. The ?? operator keeps the earlier value when no Button is
        // returned.
        if (topNavigationRightButtonRect != null)
        {
            deviceSettingsBtn = topNavigationRightButtonRect.GetComponent<Button>()
                                ?? deviceSettingsBtn;
        }
        // The host layout group, the host fitter and the content layout group are cached from the
        // rects above. Each stays null when its rect is missing.
        topNavigationHostLayout = topNavigationRect != null ? topNavigationRect.GetComponent<HorizontalLayoutGroup>() : null;
        topNavigationHostFitter = topNavigationRect != null ? topNavigationRect.GetComponent<ContentSizeFitter>() : null;
        topNavigationContentLayout = topNavigationContentRect != null ? topNavigationContentRect.GetComponent<HorizontalLayoutGroup>() : null;
        homeScrollRect = (FindDeepContains(homeRoot, "scroll - ScrollView Mobile Home") as RectTransform);
        // The scent lab scroll view is searched under home first and under the scent lab root only
        // as a fallback. This is the reverse of the order used for the modal lookups.
        scentLabScrollRect = FindDeepContains(homeRoot, "scroll - ScrollView Mobile Scent") as RectTransform;
        if (scentLabScrollRect == null)
        {
            scentLabScrollRect = FindDeepContains(scentLabRoot, "scroll - ScrollView Mobile Scent") as RectTransform;
        }
        homeContentScrollRect = homeScrollRect != null ? homeScrollRect.GetComponent<ScrollRect>() : null;
        scentLabContentScrollRect = scentLabScrollRect != null ? scentLabScrollRect.GetComponent<ScrollRect>() : null;
        // The content root is searched only inside the home scroll view, not across the whole home
        // root.
        homeScrollContentRootRect = FindDeepExact(homeScrollRect, "Content Mobile Home Screen") as RectTransform;
        // Runs after the home ScrollRect is cached. The gesture surfaces are then added to both
        // scroll views.
        ConfigureHomeScrollRect();
        EnsureScrollGestureSurface(homeScrollRect);
        EnsureScrollGestureSurface(scentLabScrollRect);
        bottomNavigationRect = FindDeepContains(homeRoot, "Navigation BottomNavigationMobil") as RectTransform;
        heroSectionRect = FindDeepContains(homeRoot, "Container Mobile Hero Visual and") as RectTransform;
        homeCardsSectionRect = FindDeepContains(homeRoot, "Container Mobile Home Screen Fun") as RectTransform;
        scentIntensityCardRect = FindDeepContains(homeRoot, "Card Container Mobile Scent Inte") as RectTransform;
        scentIntensityContentRect = FindDeepContains(homeRoot, "Card Content Scent Intensity Sel") as RectTransform;
        // Runs after the intensity card rects are cached, because the visibility pass works on
        // them.
        ApplyHomeScentIntensitySelectorVisibility();
        cassetteStatusGreenRect = FindDeepContains(homeRoot, "Card Cassette Status Green Mobil") as RectTransform;
        cassetteStatusYellowRect = FindDeepContains(homeRoot, "Card Cassette Action Status Yell") as RectTransform;
        cassetteStatusRedRect = FindDeepContains(homeRoot, "Card Cassette Action Status Red") as RectTransform;
        topScentsCardRect = FindDeepContains(homeRoot, "Card Mobile Top Scents") as RectTransform;
        // Runs after the top scents card rect is set.
        EnsureTopScentsController();
        // An exact match under the cassette modal. When the modal is missing, a null parent is
        // passed and the ScrollRect stays null.
        Transform cassetteScrollTransform = FindDeepExact(cassetteModal != null ? cassetteModal.transform : null, "scroll - ScrollView");
        cassetteDetailsScrollRect = cassetteScrollTransform != null ? cassetteScrollTransform.GetComponent<ScrollRect>() : null;
        ConfigureCassetteDetailsScrollRect();
        // Tries an exact name match inside the scent detail modal first, then a substring match,
        // before reading its ScrollRect.
        Transform scentDetailScrollTransform = FindDeepExact(scentLabScentDetailModal != null ? scentLabScentDetailModal.transform : null, "scroll - ScrollView Mobile Scent");
        if (scentDetailScrollTransform == null)
        {
            scentDetailScrollTransform = FindDeepContains(scentLabScentDetailModal != null ? scentLabScentDetailModal.transform : null, "scroll - ScrollView Mobile Scent");
        }
        scentDetailsScrollRect = scentDetailScrollTransform != null ? scentDetailScrollTransform.GetComponent<ScrollRect>() : null;
        ConfigureScentDetailsScrollRect();
        // Must follow the bottom navigation lookup, because the preferences view is parented next
        // to that navigation and placed before it.
        EnsureMobilePreferencesRuntimeView();
        ResolveBottomNavigationStateReferences();
        // The BLE device list is set up in order: row prefabs, then containers and templates, then
        // scroll and loading bar configuration and screen normalization. After that the rows are
        // synced and the list layouts refreshed.
        ResolveDetectedDeviceRowPrefabs();
        ResolveRowContainersAndTemplates();
        ConfigureDetectedDeviceListScrollRects();
        ConfigureBleLoadingBars();
        NormalizeBleScanningScreen();
        SyncDynamicRows();
        RefreshDetectedDeviceListLayouts(false);

        // Controlled by a flag. When it is set, all three roots are processed, including pages
        // created during this call.
        if (disableNonInteractiveTextRaycasts)
        {
            DisableNonInteractiveTextRaycasts(homeRoot);
            DisableNonInteractiveTextRaycasts(scentLabRoot);
            DisableNonInteractiveTextRaycasts(bleRoot);
        }

        // Captures the top safe area layout near the end, after the top navigation and padding
        // changes above have been applied. The home scroll layout is refreshed last.
        CaptureTopSafeAreaBaseLayout();
        RefreshHomeScrollLayout();
    }

    /// <summary>
    /// Returns at once when a view already exists or when there is no home root, so repeated calls
    /// create at most one view.
    /// </summary>
    private void EnsureMobilePreferencesRuntimeView()
    {
        if (mobilePreferencesView != null || homeRoot == null)
        {
            return;
        }

        Transform runtimeParent = ResolveMobilePreferencesRuntimeParent();
        // Before constructing the view, removes any direct child named "Mobile Preferences
        // Runtime" under the home root. It does the same under the chosen parent when that parent
        // is a different transform.
        DestroyExistingMobilePreferencesRuntime(homeRoot);
        if (runtimeParent != null && runtimeParent != homeRoot)
        {
            DestroyExistingMobilePreferencesRuntime(runtimeParent);
        }
        // Parents the view under the bottom navigation's parent when one is found and under the
        // home root otherwise.
        mobilePreferencesView =
            new MobilePreferencesRuntimeView(this, runtimeParent != null ? runtimeParent : homeRoot);
        // The bottom navigation rect passed here may be null when the navigation was not found.
        mobilePreferencesView.PlaceBefore(bottomNavigationRect);
        // Each callback routes a press in the view to a handler in this controller. They are
        // assigned right after construction, so every new view, including rebuilt ones, is wired
        // the same way.
        mobilePreferencesView.DeviceCardPressed = HandleMobilePreferencesDeviceCardPressed;
        mobilePreferencesView.AppPreferencesAnchorPressed = HandleMobileAppPreferencesAnchorPressed;
        mobilePreferencesView.BackPressed = HandleMobilePreferencesBackPressed;
        mobilePreferencesView.FirmwareCheckPressed = HandleMobilePreferencesFirmwareCheckPressed;
        mobilePreferencesView.FirmwareInstallPressed = HandleMobilePreferencesFirmwareInstallPressed;
        mobilePreferencesView.PairNewDevicePressed = HandleMobilePreferencesPairNewDevicePressed;
        mobilePreferencesView.CalibrationPressed = HandleMobilePreferencesCalibrationPressed;
    }

    /// <summary>
    /// Does nothing unless a view exists and reports that it needs rebuilding for the current
    /// width. Otherwise it tears the view down, recreates it and restores its visibility.
    /// </summary>
    private void RebuildMobilePreferencesForCurrentWidthIfNeeded()
    {
        if (mobilePreferencesView == null ||
            !mobilePreferencesView.NeedsRebuildForCurrentWidth())
        {
            return;
        }

        // The page is captured before disposal. For example, when currentPage is DeviceSettings,
        // visible and deviceSettingsVisible are true and appPreferencesVisible is false.
        bool preferencesVisible = currentPage == Page.Preferences;
        bool deviceSettingsVisible = currentPage == Page.DeviceSettings;
        bool appPreferencesVisible = currentPage == Page.AppPreferences;
        bool visible = preferencesVisible ||
                       deviceSettingsVisible ||
                       appPreferencesVisible;
        // The anchor routine is stopped and its handle cleared before the old view is disposed.
        // Later code that checks the handle then sees that no routine is running.
        if (mobileAppPreferencesAnchorRoutine != null)
        {
            StopCoroutine(mobileAppPreferencesAnchorRoutine);
            mobileAppPreferencesAnchorRoutine = null;
        }

        mobilePreferencesView.Dispose();
        // The field must be set to null first, because EnsureMobilePreferencesRuntimeView returns
        // early while a view is still assigned.
        mobilePreferencesView = null;
        EnsureMobilePreferencesRuntimeView();
        // The null-conditional is needed because the view stays null when there is no home root.
        // The last argument is passed as true.
        mobilePreferencesView?.SetVisible(
            visible,
            deviceSettingsVisible,
            appPreferencesVisible,
            true);
    }

    /// <summary>
    /// Returns the bottom navigation's parent when both exist. Otherwise it returns the home root,
    /// which may itself be null.
    /// </summary>
    private Transform ResolveMobilePreferencesRuntimeParent()
    {
        if (bottomNavigationRect != null && bottomNavigationRect.parent != null)
        {
            return bottomNavigationRect.parent;
        }

        return homeRoot;
    }

    /// <summary>
    /// Checks direct children only, using an exact, case-sensitive name comparison. Deeper
    /// descendants with the same name are left in place.
    /// </summary>
    private static void DestroyExistingMobilePreferencesRuntime(Transform parent)
    {
        if (parent == null)
        {
            return;
        }

        // Iterates backwards, so the indices of children not yet visited stay valid if a removal
        // takes effect at once.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Transform child = parent.GetChild(i);
            if (child == null ||
                !string.Equals(
                    child.name,
                    "Mobile Preferences Runtime",
                    StringComparison.Ordinal))
            {
                continue;
            }

            // Deactivates the object before destroying it, so it is hidden immediately whenever
            // the destruction takes effect.
            child.gameObject.SetActive(false);
            DestroyUnityObject(child.gameObject);
        }
    }
}
