/*
 * Builds the Unity UI pages of a mobile onboarding and firmware-update flow in code. Each method
 * creates one page or overlay under a given parent and returns its root. Most pages follow one
 * recipe: a page root, then a vertical content column holding a progress bar and a card, often a
 * device image, and finally a bottom button group, a button stack or a dialog. Buttons the flow
 * reacts to are stored in instance fields, while look-alike buttons on backdrop pages stay local
 * and disabled. The two prompt overlays and the connected page start inactive. Whenever a root
 * comes back null, the method returns null before building anything.
 */
using MPUIKIT;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Builds the first onboarding page: a progress bar, a text block and device image, then a
    /// two-button stack. Proceed is the primary button and Assembly Guide the secondary one, and
    /// each gets a trailing icon. Both buttons are stored in fields so the flow can attach handlers
    /// to them.
    /// </summary>
    Transform CreateWelcomePage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(WelcomePageName, parent);
        // A null root stops the build, so the button fields set below keep whatever they held
        // before and the caller receives null.
        if (page == null) return null;
        RectTransform content = CreateOnboardingMainContent(page, 58f, 168f);
        ConfigureVerticalLayout(content, 32f);
        BuildOnboardingProgressBar(content, 43f, ConnectedProgressFillColor);
        RectTransform textContent = CreateUiRect("Step 1 Content", content);
        ConfigureVerticalLayout(textContent, 24f);
        BuildWelcomeOnboardingTextBlock(textContent);
        BuildOnboardingDeviceImage(textContent, "img - Quarira Device", new Vector2(210f, 116f));
        RectTransform buttonGroup = CreateBottomButtonStack(page, 116f);
        welcomeProceedBtn = CreateOnboardingButton(buttonGroup, WelcomeProceedButtonName, "Proceed", true);
        AddTrailingButtonIcon(welcomeProceedBtn, ResolveChevronForwardSprite(), "chevron_forward", 39f);
        welcomeAssemblyGuideBtn = CreateOnboardingButton(buttonGroup, WelcomeAssemblyGuideButtonName, "Assembly Guide", false);
        AddTrailingButtonIcon(welcomeAssemblyGuideBtn, ResolveAssemblyGuideIconSprite(), "Icon / Assemble", 68f);
        return page;
    }

    /// <summary>
    /// Builds the swipeable assembly guide: a header with title, subtitle and close button, a body
    /// with an image and three alternative body areas, five pagination dots, a swipe tip, and a
    /// hidden Exit button. Text fields start empty and are filled by RefreshAssemblyGuideSlide from
    /// the fields assigned here.
    /// </summary>
    Transform CreateAssemblyGuidePage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(AssemblyGuidePageName, parent);
        if (page == null) return null;
        // The swipe surface is added to the page before any content is created under it.
        AddAssemblyGuideSwipeSurface(page);

        RectTransform content = CreateOnboardingMainContent(
            page,
            58f,
            88f);
        ConfigureVerticalLayout(content, 24f);

        RectTransform header = CreateUiRect("Header", content);
        // The header rect is kept in a field as well as being used locally, so code outside this
        // method can reach it.
        assemblyGuideHeaderRect = header;
        AddPreferredHeight(header, AssemblyGuideHeaderHeight);
        assemblyGuideTitleText = CreateTmpText("Text Header", header, string.Empty, MobileTopNavigationNotificationIconSize, ConnectedTextPrimaryColor, FontStyles.Normal, MobileTypographyWeight.Medium);
        assemblyGuideTitleText.overflowMode = TextOverflowModes.Overflow;
        RectTransform titleRect = assemblyGuideTitleText.rectTransform;
        // Anchoring to the top edge and stretching across the width, the offsets give a band 25
        // units tall (0 down to -25). It stops 42 units short of the right edge, which leaves
        // space for the close button anchored in that corner.
        titleRect.anchorMin = new Vector2(0f, 1f);
        titleRect.anchorMax = new Vector2(1f, 1f);
        titleRect.pivot = new Vector2(0f, 1f);
        titleRect.offsetMin = new Vector2(0f, -25f);
        titleRect.offsetMax = new Vector2(-42f, 0f);

        assemblyGuideSubtitleText = CreateTmpText("Text Subheader", header, string.Empty, 16f, ConnectedTextPrimaryColor, FontStyles.Normal, MobileTypographyWeight.Medium);
        assemblyGuideSubtitleText.overflowMode = TextOverflowModes.Overflow;
        RectTransform subtitleRect = assemblyGuideSubtitleText.rectTransform;
        // The subtitle uses the same top-stretch anchoring: it runs from -37 to -59, so it is 22
        // units tall and starts 12 units below the title's bottom edge at -25. It keeps the same
        // 42-unit right inset.
        subtitleRect.anchorMin = new Vector2(0f, 1f);
        subtitleRect.anchorMax = new Vector2(1f, 1f);
        subtitleRect.pivot = new Vector2(0f, 1f);
        subtitleRect.offsetMin = new Vector2(0f, -59f);
        subtitleRect.offsetMax = new Vector2(-42f, -37f);

        RectTransform closeButton = CreateUiRect(AssemblyGuideCloseButtonName, header);
        // The close button is pinned to the header's top-right corner, with its centre 12 units
        // left of and 12 units below that corner.
        closeButton.anchorMin = new Vector2(1f, 1f);
        closeButton.anchorMax = new Vector2(1f, 1f);
        closeButton.pivot = new Vector2(0.5f, 0.5f);
        closeButton.sizeDelta = AssemblyGuideCloseButtonVisualSize;
        closeButton.anchoredPosition = new Vector2(-12f, -12f);
        // A near-transparent Image (alpha 0.01) with raycastTarget on gives the button a tappable
        // area and a target graphic. It stays visually invisible, so only the icon built below is
        // seen.
        Image closeHit = closeButton.gameObject.AddComponent<Image>();
        closeHit.color = new Color(1f, 1f, 1f, 0.01f);
        closeHit.raycastTarget = true;
        assemblyGuideCloseBtn = closeButton.gameObject.AddComponent<Button>();
        assemblyGuideCloseBtn.targetGraphic = closeHit;
        // Mode None takes the close button out of keyboard and gamepad navigation, so it can be
        // reached only by pointer or touch.
        assemblyGuideCloseBtn.navigation = new Navigation { mode = Navigation.Mode.None };
        RectTransform closeIcon = CreateUiRect("Icon close", closeButton);
        closeIcon.anchorMin = new Vector2(0.5f, 0.5f);
        closeIcon.anchorMax = new Vector2(0.5f, 0.5f);
        closeIcon.pivot = new Vector2(0.5f, 0.5f);
        closeIcon.sizeDelta = AssemblyGuideCloseIconVisualSize;
        closeIcon.anchoredPosition = Vector2.zero;
        BuildAssemblyGuideCloseIcon(closeIcon);

        RectTransform body = CreateUiRect("Content", content);
        ConfigureVerticalLayout(body, 24f);
        BuildAssemblyGuideImage(body);
        // Rich text is enabled so the body copy can carry TMP tags, and overflow mode lets long
        // text spill past the rect instead of being clipped.
        assemblyGuideBodyText = CreateTmpText("Text Body", body, string.Empty, 16f, ConnectedTextSecondaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        assemblyGuideBodyText.richText = true;
        assemblyGuideBodyText.lineSpacing = 29f;
        assemblyGuideBodyText.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(assemblyGuideBodyText.rectTransform, CalibrationTopNavigationHeight);
        // Two extra body roots are built next to the plain body text and both start hidden. Which
        // one, if any, becomes visible is left to the slide refresh.
        assemblyGuideOrderedBodyRoot = BuildAssemblyGuideOrderedBody(body);
        assemblyGuideRecommendationsBodyRoot = BuildAssemblyGuideRecommendationsBody(body);
        assemblyGuideOrderedBodyRoot.gameObject.SetActive(false);
        assemblyGuideRecommendationsBodyRoot.gameObject.SetActive(false);

        RectTransform dots = CreateUiRect("Pagination Dots", page);
        dots.anchorMin = new Vector2(0.5f, 0f);
        dots.anchorMax = new Vector2(0.5f, 0f);
        dots.pivot = new Vector2(0.5f, 0.5f);
        dots.sizeDelta = new Vector2(92f, 12f);
        dots.anchoredPosition = new Vector2(0f, MobileTopNavigationNotificationButtonSize);
        ConfigureHorizontalLayout(dots, 12f);
        // Both dot lists are cleared before refilling, so calling this method again does not leave
        // references to dots from an earlier build. Index i in one list matches index i in the
        // other.
        assemblyGuideDotRects.Clear();
        assemblyGuideDotImages.Clear();
        // Five dots of 8 units with four 12-unit gaps need 5×8 + 4×12 = 88 units, which fits in
        // the 92-unit-wide row.
        for (int i = 0; i < 5; i++)
        {
            RectTransform dot = CreateUiRect("Dot", dots);
            AddPreferredSize(dot, 8f, 8f);
            MPImageBasic image = AddCircleImage(dot.gameObject, ConnectedProgressFillColor);
            assemblyGuideDotRects.Add(dot);
            assemblyGuideDotImages.Add(image);
        }

        BuildAssemblyGuideSwipeTip(page);

        RectTransform buttonGroup = CreateBottomButtonGroup(page, 52f);
        assemblyGuideContinueBtn = CreateOnboardingButton(buttonGroup, AssemblyGuideContinueButtonName, "Exit", true);
        // The Exit button is created hidden. It is stored so the slide refresh or other flow code
        // can show it later.
        assemblyGuideContinueBtn.gameObject.SetActive(false);

        // Refresh runs last so that the title, subtitle, body roots, dot lists and continue button
        // it works from have all been assigned.
        RefreshAssemblyGuideSlide();
        return page;
    }

    /// <summary>
    /// Builds the permission request page with the shared permissions content and one Grant button,
    /// which is stored in permissionsGrantBtn.
    /// </summary>
    Transform CreatePermissionsCheckPage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(PermissionsCheckPageName, parent);
        if (page == null) return null;
        BuildPermissionsContent(page);
        RectTransform buttonGroup = CreateBottomButtonGroup(page, 52f);
        permissionsGrantBtn = CreateOnboardingButton(buttonGroup, PermissionsGrantButtonName, "Grant permissions", true);
        return page;
    }

    /// <summary>
    /// Builds the same layout as the permissions check page, but its Grant button is disabled and
    /// kept only in a local variable. The page serves as an inert backdrop behind the permission
    /// prompt overlay.
    /// </summary>
    Transform CreatePermissionsPromptPage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(PermissionsPromptPageName, parent);
        if (page == null) return null;
        BuildPermissionsContent(page);
        RectTransform buttonGroup = CreateBottomButtonGroup(page, 52f);
        Button grant = CreateOnboardingButton(buttonGroup, PermissionsGrantButtonName, "Grant permissions", true);
        grant.interactable = false;
        return page;
    }

    /// <summary>
    /// Builds the page shown when permissions are missing: a progress bar, an explanatory text
    /// block and a single Open settings button, stored in permissionsOpenSettingsBtn.
    /// </summary>
    Transform CreatePermissionsCheckErrorPage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(PermissionsCheckErrorPageName, parent);
        if (page == null) return null;
        RectTransform content = CreateOnboardingMainContent(page, 58f, 112f);
        ConfigureVerticalLayout(content, 32f);
        BuildOnboardingProgressBar(content, 129f, ConnectedProgressFillColor);
        RectTransform card = CreateUiRect("Content", content);
        ConfigureVerticalLayout(card, 24f);
        BuildOnboardingTextBlock(card, "Permissions missing", "To proceed, you need to grant the app permissions in your phone's settings menu. Return to the Quarira app afterwards.", 28f, 96f);
        RectTransform buttonGroup = CreateBottomButtonGroup(page, 52f);
        permissionsOpenSettingsBtn = CreateOnboardingButton(buttonGroup, PermissionsOpenSettingsButtonName, "Open settings", true);
        return page;
    }

    /// <summary>
    /// Builds a full-screen overlay that imitates a native nearby-devices prompt. A scrim sits
    /// under the prompt content.
    /// </summary>
    RectTransform CreatePermissionPromptOverlay(Transform parent)
    {
        // This method has no page-root helper, so it checks the parent itself and returns null
        // when there is none.
        if (parent == null) return null;
        RectTransform overlay = CreateUiRect(PermissionPromptOverlayName, parent);
        StretchToFill(overlay);
        RectTransform scrim = CreateUiRect("Native Prompt Scrim", overlay);
        StretchToFill(scrim);
        Graphic scrimGraphic = scrim.gameObject.AddComponent<Image>();
        scrimGraphic.color = NotificationScrimColor;
        // raycastTarget on the full-stretch scrim stops taps from reaching the pages underneath
        // while the overlay is shown.
        scrimGraphic.raycastTarget = true;
        BuildNearbyDevicesPrompt(overlay);
        // The overlay starts inactive. SetAsLastSibling places it after every sibling that exists
        // at this moment, so it draws above them; siblings added under the parent later will still
        // come after it.
        overlay.gameObject.SetActive(false);
        overlay.SetAsLastSibling();
        return overlay;
    }

    /// <summary>
    /// One builder serves two settings pages. The bluetooth flag is passed to the dialog builder
    /// and also decides which field receives the dialog's continue button. With bluetooth true it
    /// goes to bluetoothOffTurnOnBtn, otherwise to locationOffTurnOnBtn.
    /// </summary>
    Transform CreatePhoneSettingRequiredPage(Transform parent, string pageName, string title, string message, string buttonText, string buttonName, bool bluetooth)
    {
        RectTransform page = CreateOnboardingPageRoot(pageName, parent);
        if (page == null) return null;
        RectTransform content = CreateOnboardingMainContent(page, 58f, 112f);
        ConfigureVerticalLayout(content, 32f);
        BuildOnboardingProgressBar(content, 86f, ConnectedProgressFillColor);
        RectTransform card = CreateUiRect("Content", content);
        ConfigureVerticalLayout(card, 24f);
        BuildOnboardingTextBlock(card, "Let's get you paired", "Make sure that your Quarira device is properly assembled, and powered on to pairing mode (when off, hold power button for 5 seconds); the LED will turn yellow while pairing and green once connected.", 28f, 118f);
        BuildOnboardingDeviceImage(card, "Image", new Vector2(210f, 116f));
        RectTransform buttonGroup = CreateBottomButtonGroup(page, 52f);
        // The page's own Connect button is disabled and not stored, so the dialog's button is the
        // only action this page stores in a field.
        Button waiting = CreateOnboardingButton(buttonGroup, "btn - Button Connect Quarira", "Connect Quarira", true);
        waiting.interactable = false;
        AddOnboardingScrim(page);
        Button continueButton = BuildPhoneSettingDialog(page, title, message, buttonText, buttonName, bluetooth);
        if (bluetooth) bluetoothOffTurnOnBtn = continueButton; else locationOffTurnOnBtn = continueButton;
        return page;
    }

    /// <summary>
    /// Builds the pairing failure page: an error card with header and body, a device image, and a
    /// Retry and Back stack stored in fields.
    /// </summary>
    Transform CreateMobilePairingFailedPage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(PairingFailedPageName, parent);
        if (page == null) return null;
        RectTransform content = CreateOnboardingMainContent(
            page,
            58f,
            168f);
        ConfigureVerticalLayout(content, 32f);
        BuildOnboardingProgressBar(content, 86f, ConnectedProgressFillColor);
        RectTransform card = CreateUiRect("Content", content);
        ConfigureVerticalLayout(card, 24f);
        BuildOnboardingErrorCard(card, "We couldn't connect to your Quarira", "Make sure your Quarira is turned on and nearby, and that Bluetooth is working. Then try again.", 166f);
        BuildOnboardingDeviceImage(card, "Image", new Vector2(210f, 116f));
        RectTransform buttonGroup = CreateBottomButtonStack(page, 116f);
        pairingFailedRetryBtn = CreateOnboardingButton(buttonGroup, PairingFailedRetryButtonName, "Retry", true);
        pairingFailedBackBtn = CreateOnboardingButton(buttonGroup, PairingFailedBackButtonName, "Back", false);
        return page;
    }

    /// <summary>
    /// Rewrites the failure card's header and body with the same strings passed to
    /// BuildOnboardingErrorCard at build time, so any other copy written into these labels is
    /// replaced. Each lookup uses the null-conditional operator, and each assignment is guarded, so
    /// a missing label is skipped instead of throwing.
    /// </summary>
    void ApplyPairingFailureCopy()
    {
        Transform card = FindDeepExact(pairingFailedPage, "Card Error");
        TMP_Text header = FindDeepExact(card, "Text Header")?.GetComponent<TMP_Text>();
        TMP_Text body = FindDeepExact(card, "Text Body")?.GetComponent<TMP_Text>();
        if (header != null) header.text = "We couldn't connect to your Quarira";
        if (body != null) body.text = "Make sure your Quarira is turned on and nearby, and that Bluetooth is working. Then try again.";
    }
    /// <summary>
    /// Builds the connected page by hand instead of through CreateOnboardingPageRoot. It sizes the
    /// root against referenceResolution, gives it a background that captures raycasts, and leaves
    /// it inactive.
    /// </summary>
    Transform CreateMobileConnectedPage(Transform parent)
    {
        if (parent == null) return null;
        RectTransform page = CreateUiRect(ConnectedPageName, parent);
        NormalizeRectTransform(page, referenceResolution);
        Graphic background = page.gameObject.AddComponent<Image>();
        background.color = ConnectedPageBackgroundColor;
        background.raycastTarget = true;
        page.gameObject.SetActive(false);

        RectTransform content = CreateUiRect(CalibrationIntensityContentName, page);
        // Full-stretch anchors with these offsets inset the content 16 units left and right, 96
        // from the bottom and 58 from the top.
        content.anchorMin = Vector2.zero;
        content.anchorMax = Vector2.one;
        content.offsetMin = new Vector2(16f, 96f);
        content.offsetMax = new Vector2(-16f, -58f);
        ConfigureVerticalLayout(content, 32f);
        BuildConnectedProgressBar(content);
        RectTransform card = CreateUiRect("Content", content);
        ConfigureVerticalLayout(card, 24f);
        TextMeshProUGUI welcome = CreateTmpText("Text Body Intro", card, "Say hello to your new companion!", 16f, ConnectedTextSecondaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        welcome.lineSpacing = 0f;
        AddPreferredHeight(welcome.rectTransform, 24f);
        BuildConnectedCard(card);
        BuildConnectedDeviceImage(card);
        BuildConnectedNameSection(card);

        RectTransform buttonGroup = CreateUiRect("Button Group", page);
        // The button group is anchored to the bottom edge and stretched across the width. Offsets
        // give a band from y 34 to 86, which is 52 units tall, with 16-unit side insets.
        buttonGroup.anchorMin = new Vector2(0f, 0f);
        buttonGroup.anchorMax = new Vector2(1f, 0f);
        buttonGroup.pivot = new Vector2(0.5f, 0f);
        buttonGroup.offsetMin = new Vector2(16f, 34f);
        buttonGroup.offsetMax = new Vector2(-16f, 86f);
        connectedOnwardsBtn = CreateConnectedButton(buttonGroup);
        return page;
    }

    /// <summary>
    /// Builds the notification permission page with one Grant button, which is stored in
    /// notificationGrantBtn.
    /// </summary>
    Transform CreateNotificationPermissionPage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(NotificationPermissionPageName, parent);
        if (page == null) return null;
        BuildNotificationPermissionContent(page);
        RectTransform buttonGroup = CreateBottomButtonGroup(page, 52f);
        notificationGrantBtn = CreateOnboardingButton(buttonGroup, NotificationGrantButtonName, "Grant permissions", true);
        return page;
    }

    /// <summary>
    /// Same content as the notification permission page, but its Grant button is disabled and kept
    /// local. It acts as the backdrop for the notification prompt overlay.
    /// </summary>
    Transform CreateNotificationsPromptPage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(NotificationsPromptPageName, parent);
        if (page == null) return null;
        BuildNotificationPermissionContent(page);
        RectTransform buttonGroup = CreateBottomButtonGroup(page, 52f);
        Button grant = CreateOnboardingButton(buttonGroup, NotificationGrantButtonName, "Grant permissions", true);
        grant.interactable = false;
        return page;
    }

    /// <summary>
    /// Mirrors CreatePermissionPromptOverlay: a full-stretch overlay with a raycast-blocking scrim
    /// and, here, the notification prompt. It starts inactive and is placed after the existing
    /// siblings.
    /// </summary>
    RectTransform CreateNotificationPromptOverlay(Transform parent)
    {
        if (parent == null) return null;
        RectTransform overlay = CreateUiRect(NotificationPromptOverlayName, parent);
        StretchToFill(overlay);
        RectTransform scrim = CreateUiRect("Native Prompt Scrim", overlay);
        StretchToFill(scrim);
        Graphic scrimGraphic = scrim.gameObject.AddComponent<Image>();
        scrimGraphic.color = NotificationScrimColor;
        scrimGraphic.raycastTarget = true;
        BuildAndroidNotificationPrompt(overlay);
        overlay.gameObject.SetActive(false);
        overlay.SetAsLastSibling();
        return overlay;
    }

    /// <summary>
    /// Builds the update-check page with a progress bar, the update-check card and a device image.
    /// It creates no button group, so the page offers no action of its own.
    /// </summary>
    Transform CreatePhoneChecksUpdatesPage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(PhoneChecksUpdatesPageName, parent);
        if (page == null) return null;
        RectTransform content = CreateOnboardingMainContent(page, 58f, 96f);
        ConfigureVerticalLayout(content, 32f);
        BuildOnboardingProgressBar(content, 215f, ConnectedProgressFillColor);
        RectTransform card = CreateUiRect("Content", content);
        ConfigureVerticalLayout(card, 24f);
        BuildUpdateCheckCard(card);
        BuildOnboardingDeviceImage(card, "Image", new Vector2(210f, 116f));
        return page;
    }

    /// <summary>
    /// Builds on CreateFirmwareCheckBasePage rather than the plain page root and adds a dialog on
    /// top of it. The dialog row receives Maybe later first and Update second, and both buttons are
    /// stored in fields.
    /// </summary>
    Transform CreateMobileUpdateAvailablePage(Transform parent)
    {
        RectTransform page = CreateFirmwareCheckBasePage(MobileUpdateAvailablePageName, parent);
        if (page == null) return null;
        RectTransform dialog = CreateOnboardingDialog(page, "Dialog Firmware Update Available");
        BuildDialogText(dialog, "Firmware update available", "There's a new update for your Quarira device. We recommend installing it, but you do you.");
        RectTransform actions = CreateDialogButtonRow(dialog);
        mobileUpdateAvailableLaterBtn = CreateOnboardingButton(actions, MobileUpdateAvailableLaterButtonName, "Maybe later", false);
        mobileUpdateAvailableUpdateBtn = CreateOnboardingButton(actions, MobileUpdateAvailableUpdateButtonName, "Update", true);
        return page;
    }

    /// <summary>
    /// Builds the download progress page. The card's fill rect and label are returned through out
    /// parameters straight into mobileDownloadProgressFill and mobileDownloadProgressText, which is
    /// how other code can reach this bar and label.
    /// </summary>
    Transform CreateMobileUpdateDownloadingPage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(MobileUpdateDownloadingPageName, parent);
        if (page == null) return null;
        RectTransform content = CreateOnboardingMainContent(page, 58f, 168f);
        ConfigureVerticalLayout(content, 32f);
        BuildOnboardingProgressBar(content, 172f, ConnectedProgressFillColor);
        RectTransform card = CreateUiRect("Content", content);
        ConfigureVerticalLayout(card, 24f);
        BuildFirmwareProgressCard(card, "Downloading...", "It'll take but a moment!", "30% of 29.87 MB", 166f, out mobileDownloadProgressFill, out mobileDownloadProgressText);
        BuildOnboardingDeviceImage(card, "Image", new Vector2(210f, 116f));
        RectTransform actions = CreateBottomButtonGroup(page, 52f);
        mobileUpdateDownloadCancelBtn = CreateOnboardingButton(actions, MobileUpdateDownloadCancelButtonName, "Cancel downloading", false);
        // The Cancel button is restyled as an outline button in ErrorActionColor after creation,
        // so it looks different from the default secondary style.
        StyleOutlineButton(mobileUpdateDownloadCancelBtn, ErrorActionColor);
        return page;
    }

    /// <summary>
    /// Builds the firmware install page. Its fill and label go into mobileUpdateProgressFill and
    /// mobileUpdateProgressText, separate from the download fields, so each page's bar is updated
    /// on its own. The page has no buttons.
    /// </summary>
    Transform CreateMobileUpdateUpdatingPage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(MobileUpdateUpdatingPageName, parent);
        if (page == null) return null;
        RectTransform content = CreateOnboardingMainContent(page, 58f, 96f);
        ConfigureVerticalLayout(content, 32f);
        BuildOnboardingProgressBar(content, 172f, ConnectedProgressFillColor);
        RectTransform card = CreateUiRect("Content", content);
        ConfigureVerticalLayout(card, 24f);
        BuildFirmwareProgressCard(card, "Updating...", "<b>DO NOT</b> turn off your Quarira.\n\nNo, seriously.", "30%", 206f, out mobileUpdateProgressFill, out mobileUpdateProgressText);
        BuildOnboardingDeviceImage(card, "Image", new Vector2(210f, 116f));
        return page;
    }

    /// <summary>
    /// Builds a finished-update page: the same progress card as the updating page, then a
    /// completion dialog whose Got it button is stored in mobileUpdateCompleteGotItBtn.
    /// </summary>
    Transform CreateMobileUpdateCompletePage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(MobileUpdateCompletePageName, parent);
        if (page == null) return null;
        RectTransform content = CreateOnboardingMainContent(page, 58f, 96f);
        ConfigureVerticalLayout(content, 32f);
        BuildOnboardingProgressBar(content, 172f, ConnectedProgressFillColor);
        RectTransform card = CreateUiRect("Content", content);
        ConfigureVerticalLayout(card, 24f);
        BuildFirmwareProgressCard(card, "Updating...", "<b>DO NOT</b> turn off your Quarira.\n\nNo, seriously.", "100%", 206f, out RectTransform progressFill, out TMP_Text progressText);
        // The bar is set once to a value of 1 with a "100%" label. Its fill and text stay local
        // because nothing changes them afterwards.
        SetManualProgress(progressFill, progressText, 1f, "100%");
        BuildOnboardingDeviceImage(card, "Image", new Vector2(210f, 116f));
        RectTransform dialog = CreateOnboardingDialog(page, "Dialog Firmware Update Complete");
        BuildDialogText(dialog, "Update complete", "Your Quarira will now restart. Enjoy!");
        RectTransform actions = CreateDialogButtonRow(dialog);
        mobileUpdateCompleteGotItBtn = CreateOnboardingButton(actions, MobileUpdateCompleteGotItButtonName, "Got it", true);
        return page;
    }

    /// <summary>
    /// Builds the restart page, which reuses the progress card but turns it into an indeterminate
    /// looping bar with no label.
    /// </summary>
    Transform CreateMobileFirmwareRestartingPage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(MobileFirmwareRestartingPageName, parent);
        if (page == null) return null;
        RectTransform content = CreateOnboardingMainContent(page, 58f, 96f);
        ConfigureVerticalLayout(content, 32f);
        BuildOnboardingProgressBar(content, 172f, ConnectedProgressFillColor);
        RectTransform card = CreateUiRect("Content", content);
        ConfigureVerticalLayout(card, 24f);
        BuildFirmwareProgressCard(card, "Restarting your device...", "This should take a couple seconds.", string.Empty, 154f, out RectTransform loadingHost, out TMP_Text loadingLabel);
        // The fill rect returned by the card becomes the moving piece. Its parent hosts the
        // looping bar, and the whole branch is skipped when either the fill or its parent is
        // missing.
        RectTransform loadingParent = loadingHost != null ? loadingHost.parent as RectTransform : null;
        if (loadingParent != null)
        {
            // The fill is reset to the origin with a fixed 120-unit width. The height of 0 means
            // its height comes from its anchors.
            loadingHost.anchoredPosition = Vector2.zero;
            loadingHost.sizeDelta = new Vector2(120f, 0f);
            AttachLoopingProgressBar(loadingParent);
            // The LoopingProgressBar is read from the same object AttachLoopingProgressBar was
            // given. The field is null if no such component ends up there.
            mobileFirmwareRestartProgressBar = loadingParent.GetComponent<LoopingProgressBar>();
            LayoutElement hostLayout = loadingParent.parent != null ? loadingParent.parent.GetComponent<LayoutElement>() : null;
            if (hostLayout != null)
            {
                // The host's grandparent LayoutElement is pinned to 12 units for both min and
                // preferred height, fixing the height the bar row takes in the vertical layout.
                hostLayout.minHeight = 12f;
                hostLayout.preferredHeight = 12f;
            }
        }
        if (loadingLabel != null)
        {
            // The label is hidden because this card was built with an empty string and the looping
            // bar carries no percentage.
            loadingLabel.gameObject.SetActive(false);
        }
        BuildOnboardingDeviceImage(card, "Image", new Vector2(210f, 116f));
        return page;
    }

    /// <summary>
    /// Builds the no-network page: an error card with the message, a device image, and a Retry and
    /// Skip stack stored in fields.
    /// </summary>
    Transform CreateMobileNoInternetPage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(MobileNoInternetPageName, parent);
        if (page == null) return null;
        RectTransform content = CreateOnboardingMainContent(
            page,
            58f,
            168f);
        ConfigureVerticalLayout(content, 32f);
        BuildOnboardingProgressBar(content, 129f, ConnectedProgressFillColor);
        RectTransform card = CreateUiRect("Content", content);
        ConfigureVerticalLayout(card, 24f);
        BuildOnboardingErrorCard(card, "No network", "Your device has no internet connection. We can neither check for new updates nor download them.\n\nRestore access to the internet and retry, or skip updating for now.", 214f);
        BuildOnboardingDeviceImage(card, "Image", new Vector2(210f, 116f));
        RectTransform actions = CreateBottomButtonStack(page, 116f);
        mobileNoInternetRetryBtn = CreateOnboardingButton(actions, MobileNoInternetRetryButtonName, "Retry", true);
        mobileNoInternetSkipBtn = CreateOnboardingButton(actions, MobileNoInternetSkipButtonName, "Skip", false);
        return page;
    }

    /// <summary>
    /// Builds the failed-update page: the updating card and device image, then a failure dialog.
    /// Its Skip button is stored in mobileUpdateFailedLaterBtn and its Retry button in
    /// mobileUpdateFailedRetryBtn.
    /// </summary>
    Transform CreateMobileUpdateFailedPage(Transform parent)
    {
        RectTransform page = CreateOnboardingPageRoot(MobileUpdateFailedPageName, parent);
        if (page == null) return null;
        RectTransform content = CreateOnboardingMainContent(page, 58f, 96f);
        ConfigureVerticalLayout(content, 32f);
        BuildOnboardingProgressBar(content, 172f, ConnectedProgressFillColor);
        RectTransform card = CreateUiRect("Content", content);
        ConfigureVerticalLayout(card, 24f);
        BuildUpdatingCard(card);
        BuildOnboardingDeviceImage(card, "Image", new Vector2(210f, 116f));
        RectTransform dialog = CreateOnboardingDialog(page, "Dialog Firmware Update Failed");
        BuildDialogText(dialog, "Update Failed", "We weren't able to update your Quarira. Please try again, and if that doesn't work, let us know.");
        RectTransform actions = CreateDialogButtonRow(dialog);
        mobileUpdateFailedLaterBtn = CreateOnboardingButton(actions, MobileUpdateFailedLaterButtonName, "Skip", false);
        mobileUpdateFailedRetryBtn = CreateOnboardingButton(actions, MobileUpdateFailedRetryButtonName, "Retry", true);
        return page;
    }
}
