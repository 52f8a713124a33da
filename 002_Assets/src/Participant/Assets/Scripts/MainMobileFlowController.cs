/*
 * Builds the Quarira preferences screens in code and keeps them in step with live device and app
 * state. BuildMainPage, BuildDeviceSettingsPage and BuildAppPreferencesPage each make a
 * full-screen background and a vertical ScrollRect, then place cards, rows and text on it at
 * design coordinates. The build methods store TMP_Text, image and rect fields that Refresh later
 * fills from the preferences service, the connection manager, DeviceStatus and the cached firmware
 * release. Firmware check and install callbacks change shared flags, rebuild the device settings
 * content where needed, and then call Refresh. The build methods must therefore run before Refresh
 * can fill anything.
 */
using System;
using System.Collections.Generic;
using MPUIKIT;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    private sealed partial class MobilePreferencesRuntimeView
    {
        public void Refresh()
        {
            // The three sources are read again on every call. Connected is false whenever the
            // connection manager instance is missing, even if DeviceStatus exists.
            QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
            var connectionManager = SELDEREX.ConnectionManager.instance;
            DeviceStatus status = DeviceStatus.instance;
            bool connected = connectionManager != null && connectionManager.isConnected;
            string deviceName = ResolveDeviceName(preferences, connectionManager, status);
            string transport = ResolveTransportText(connectionManager);
            string firmware = ResolveFirmwareText(status);
            // The cached release is loaded only while none is held. Once ApplyFirmwareCheckResult
            // supplies a release, this cache read is skipped on later refreshes.
            if (latestFirmwareRelease == null)
            {
                latestFirmwareRelease = IONUploadManager.LoadCachedLatestFirmwareRelease();
            }

            // The same resolved name goes to the card label and to all three top-bar labels. Each
            // top-bar chevron is then moved to sit just after its name.
            SetText(mainDeviceNameText, deviceName);
            SetText(mainTopDeviceNameText, deviceName);
            SetText(deviceTopDeviceNameText, deviceName);
            SetText(appTopDeviceNameText, deviceName);
            PositionMainTopDeviceChevron(deviceName);
            PositionDeviceTopDeviceChevron(deviceName);
            PositionAppTopDeviceChevron(deviceName);
            // When connected the detail reads, for example, "Connected · <transport> · Firmware
            // <version>". When not connected it comes from BuildDisconnectedDetail.
            SetText(mainDeviceDetailText, connected
                ? "Connected · " + transport + " · Firmware " + firmware
                : BuildDisconnectedDetail(preferences));
            // The firmware badge, summary and history rows are refreshed next, before the device
            // detail fields that follow.
            RefreshMainFirmwareBadge(connected);
            RefreshFirmwareSummary(connected, firmware);
            RefreshFirmwareHistoryRows();
            SetText(deviceNameValueText, deviceName);
            SetText(deviceVersionValueText, ResolveDeviceVersionText(status, connected));
            SetText(serialValueText, ResolveSerialText(status, connected));
            // EnsureInstance's result is still null-checked here and below. Each null case shows a
            // fixed fallback string instead of calling the service.
            SetText(lastConnectedValueText,
                preferences != null ? preferences.BuildLastConnectedSummary() : "Not recorded");

            SetText(autoReconnectDetailText, BuildAutoReconnectDetail(preferences));
            SetText(ledSummaryText,
                preferences != null ? preferences.BuildLedPresetSummary() : "LED settings unavailable");
            SetText(ledDetailText,
                preferences != null ? preferences.BuildLedPresetDetails() : "Connect Quarira to manage LED settings");
            SetText(sleepSummaryText,
                preferences != null ? preferences.BuildSleepTimeoutSummary() : "Off");
            SetText(sleepHelperText, BuildSleepHelperText(preferences));
            SetText(calibrationIntensityDetailText,
                preferences != null ? preferences.BuildCalibrationIntensitySummary() : "Default intensity level is Level 4.");
            SetText(lastCalibrationDetailText, BuildMobileLastCalibrationSummary(preferences));
            // Both switches show as off when there is no preferences service, whatever their last
            // state was.
            UpdateSwitch(autoReconnectTrackImage, autoReconnectKnobRect,
                preferences != null && preferences.AutoReconnectEnabled);
            UpdateSwitch(sleepTimerTrackImage, sleepTimerKnobRect,
                preferences != null && preferences.SleepTimerEnabled);
            // The choice groups and feedback controls are refreshed after every text field has
            // been written.
            RefreshLedChoices(preferences);
            RefreshSleepChoices(preferences);
            RefreshCalibrationChoices(preferences);
            RefreshAppPreferences(preferences);
            RefreshFeedbackControls();
        }

        /// <summary>
        /// Starting a check clears the previous result, so HasFirmwareCheckResult reads false while
        /// checking. Passing false keeps whatever result was last stored.
        /// </summary>
        public void SetFirmwareCheckInProgress(bool checking)
        {
            firmwareCheckInProgress = checking;
            if (checking)
            {
                lastFirmwareCheckResult = null;
            }

            Refresh();
        }

        public void ApplyFirmwareCheckResult(QuariraFirmwareCheckResult result)
        {
            // The check is over whatever the result, so the spinner flag is always cleared first.
            firmwareCheckInProgress = false;
            lastFirmwareCheckResult = result;
            // An install flag only survives a result whose status is UpdateAvailable. A null
            // result or any other status also clears a pending install.
            if (result == null || result.Status != QuariraFirmwareCheckStatus.UpdateAvailable)
            {
                firmwareInstallInProgress = false;
            }

            // If the result has no release, fall back to the cached one so the summary still has
            // something to show.
            if (result != null && result.LatestRelease != null)
            {
                latestFirmwareRelease = result.LatestRelease;
            }
            else
            {
                latestFirmwareRelease = IONUploadManager.LoadCachedLatestFirmwareRelease();
            }

            // The content is rebuilt first and Refresh runs after it, so the newly created text
            // fields get filled instead of keeping their build-time placeholders.
            RebuildDeviceSettingsContentPreservingScroll();
            Refresh();
        }

        public bool HasFirmwareCheckResult => lastFirmwareCheckResult != null;

        /// <summary>
        /// Returns early when the flag is unchanged, so repeated calls with the same value don't
        /// rebuild the settings content each time.
        /// </summary>
        public void SetFirmwareInstallInProgress(bool installing)
        {
            if (firmwareInstallInProgress == installing)
            {
                return;
            }

            firmwareInstallInProgress = installing;
            RebuildDeviceSettingsContentPreservingScroll();
            Refresh();
        }

        public void ShowMainStatus(string message)
        {
            SetText(mainStatusText, message);
        }

        public void ShowDeviceStatus(string message)
        {
            SetText(deviceStatusText, message);
        }

        /// <summary>
        /// Any pending auto-dismissal is cancelled and the revision counter is bumped before
        /// writing, so this message counts as a new status.
        /// </summary>
        public void ShowAppStatus(string message)
        {
            CancelFeedbackStatusDismissal();
            feedbackStatusRevision++;
            SetText(appStatusText, message);
        }

        /// <summary>
        /// The app status text is cleared only when a dismissal routine was pending. A status
        /// written without a dismissal timer is left as it is.
        /// </summary>
        public void ResetActiveFeedbackSubmitForDisable()
        {
            bool clearedStatus = feedbackStatusDismissRoutine != null;
            if (feedbackSubmitRoutine != null)
            {
                // The submit coroutine runs on the owning MonoBehaviour, so it has to be stopped
                // through owner.
                owner.StopCoroutine(feedbackSubmitRoutine);
                feedbackSubmitRoutine = null;
            }

            feedbackSubmitInProgress = false;
            CancelFeedbackStatusDismissal();
            if (clearedStatus)
            {
                feedbackStatusRevision++;
                SetText(appStatusText, string.Empty);
            }
        }

        /// <summary>
        /// Content width minus 16 on each side, never below 1. For example, a contentWidth of 343
        /// gives 311.
        /// </summary>
        private float InnerContentWidth => Mathf.Max(1f, contentWidth - 32f);

        /// <summary>
        /// X of a 32-wide chevron slot that ends 16 from the right edge. With a contentWidth of 343
        /// this is 343 - 16 - 32 = 295.
        /// </summary>
        private float ChevronX => RightAlignedX(32f);

        private float SwitchX => RightAlignedX(SwitchTrackWidth);

        /// <summary>
        /// Returns the left X that right-aligns an element of the given width with the given right
        /// inset. It is clamped at 0 so narrow content never gives a negative X.
        /// </summary>
        private float RightAlignedX(float width, float rightInset = 16f)
        {
            return Mathf.Max(0f, contentWidth - rightInset - width);
        }

        /// <summary>
        /// Design Y values include a 72-unit top band that the content area doesn't have, so that
        /// band is subtracted. For example, 105 becomes 33, and anything under 72 becomes 0.
        /// </summary>
        private static float ContentY(float designY)
        {
            return Mathf.Max(0f, designY - 72f);
        }

        /// <summary>
        /// A missing LayoutElement is added. The min height is the smaller of the fixed content
        /// height and the viewport, so the root can shrink on short screens. The preferred height
        /// fills the viewport, and flexibleHeight 1 lets it take leftover space.
        /// </summary>
        private static void ConfigureRuntimeRootLayout(RectTransform rect)
        {
            if (rect == null)
            {
                return;
            }

            LayoutElement layout = rect.GetComponent<LayoutElement>();
            if (layout == null)
            {
                layout = rect.gameObject.AddComponent<LayoutElement>();
            }

            float viewportHeight = ResolvePreferencesViewportHeight(rect);
            layout.ignoreLayout = false;
            layout.minHeight = Mathf.Min(MainPreferencesContentHeight, viewportHeight);
            layout.preferredHeight = viewportHeight;
            layout.flexibleHeight = 1f;
        }

        private void RefreshRuntimeRootLayout()
        {
            ConfigureRuntimeRootLayout(root);
        }

        /// <summary>
        /// A rect whose height is over 1 is taken as already laid out, and that height is used.
        /// Otherwise the height is estimated as the full screen height less the 72-unit top band
        /// and SceneBottomNavigationDesignHeight, with a floor of 1.
        /// </summary>
        private static float ResolvePreferencesViewportHeight(RectTransform rect)
        {
            if (rect != null)
            {
                Rect rectBounds = rect.rect;
                if (rectBounds.height > 1f)
                {
                    return rectBounds.height;
                }
            }

            float fullScreenHeight = ResolveFullScreenLocalHeight(rect);
            return Mathf.Max(1f, fullScreenHeight - 72f - SceneBottomNavigationDesignHeight);
        }

        private UnityEngine.UI.ScrollRect BuildMainPage()
        {
            // The background spans the full screen width and viewport height. It is moved to first
            // sibling so it draws behind everything built afterwards.
            RectTransform background = AddRoundedRect(mainPage, "Preferences Background", 0f, 0f,
                ResolveFullScreenLocalWidth(mainPage), ResolvePreferencesViewportHeight(mainPage), NeutralSoftColor, 0f, false);
            background.SetAsFirstSibling();
            BuildMainTopNavigation();
            RectTransform scrollRect = CreateUiRect("Preferences Main Scroll", mainPage);
            float viewportHeight = ResolvePreferencesViewportHeight(mainPage);
            SetTopLeft(scrollRect, 0f, 0f, pageWidth, viewportHeight);
            // A fully transparent raycast target lets a drag that starts on empty space inside the
            // scroll area still reach the ScrollRect.
            Graphic captureImage = scrollRect.gameObject.AddComponent<Image>();
            captureImage.color = new Color(1f, 1f, 1f, 0f);
            captureImage.raycastTarget = true;
            UnityEngine.UI.ScrollRect scroll = scrollRect.gameObject.AddComponent<UnityEngine.UI.ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops overscroll at either end. Scrolling is vertical only.
            scroll.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;
            scroll.inertia = true;
            scroll.scrollSensitivity = 24f;

            RectTransform viewport = CreateUiRect("Viewport", scrollRect);
            StretchToFill(viewport);
            // RectMask2D clips the content to the viewport's rectangle.
            viewport.gameObject.AddComponent<RectMask2D>();
            scroll.viewport = viewport;

            RectTransform content = CreateUiRect("Content", viewport);
            // The content is at least as tall as the viewport. This way the clamped ScrollRect has
            // no slack, and the page fills the screen when the viewport is taller than
            // MainPreferencesContentHeight.
            SetTopLeft(content, 0f, 0f, pageWidth, Mathf.Max(viewportHeight, MainPreferencesContentHeight));
            scroll.content = content;

            // Page header.
            AddImageIcon(content, "Icon Preferences", contentLeft, ContentY(105f), 40f, 40f,
                LoadPreferencesIconSprite("preferences_header_icon"), null, "P", AccentSoftColor, AccentColor);
            TMP_Text title = AddText(content, "Preferences Title", "Preferences", contentLeft + AssemblyGuideSwipeThresholdPixels, ContentY(95f), 180f, 24f, FirmwareBulletMinHeight,
                TextPrimaryColor, MobileTypographyWeight.SemiBold);
            owner.ApplyMontserratSemiBold(title as TextMeshProUGUI);
            AddText(content, "Preferences Subtitle", "Manage your app preferences and device configuration",
                contentLeft + AssemblyGuideSwipeThresholdPixels, ContentY(121f), Mathf.Max(180f, contentWidth - 76f), 32f, 12f,
                TextTertiaryColor);

            // Device section.
            AddSectionLabel(content, contentLeft, ContentY(190f), "DEVICE");
            RectTransform deviceCard = AddCard(content, "Current Quarira Card", contentLeft,
                ContentY(211f), contentWidth, 80f, 12f);
            // Tapping anywhere on the card raises DeviceCardPressed, if anything is subscribed.
            // The card's own graphic is the button's target, so the tint applies to the whole
            // card.
            Button deviceCardButton = AddButton(deviceCard, () => DeviceCardPressed?.Invoke());
            deviceCardButton.targetGraphic = deviceCard.GetComponent<Graphic>();
            AddImageIcon(deviceCard, "Device Icon Cell", 16f, 24f, 32f, 32f,
                owner.ResolveSceneSpriteExact("Icon customomaradevice"),
                new Vector2(MobileTopNavigationNotificationIconSize, MobileTopNavigationNotificationIconSize), "O", AccentSoftColor, AccentColor);
            // These fields are what Refresh writes into. The fallback name and the "Firmware --"
            // detail are only shown until the first Refresh.
            mainDeviceNameText = AddText(deviceCard, "Device Name", EmptyDeviceNameFallback, 62f, 13f, 170f, MobileTopNavigationNotificationIconSize, 14f,
                TextPrimaryColor, MobileTypographyWeight.Medium);
            mainDeviceDetailText = AddText(deviceCard, "Device Detail",
                "Connected · Bluetooth 5.0 · Firmware --", 62f, 35f, Mathf.Max(140f, contentWidth - 162f), 32f, 12f,
                TextTertiaryColor);
            // The badge's left edge sits 90 from the right inset, and it is 55 wide. Its image and
            // text are kept so RefreshMainFirmwareBadge can recolour and relabel it.
            RectTransform badge = AddRoundedRect(deviceCard, "Current Badge", RightAlignedX(90f), 30f, 55f, MobileTopNavigationNotificationIconSize,
                SuccessFillColor, 10f, false);
            mainBadgeImage = badge.GetComponent<MPUIKIT.MPImageBasic>();
            mainBadgeText = AddText(badge, "Text", "Current", 0f, 2f, 55f, 16f, 12f, SuccessTextColor);
            mainBadgeText.alignment = TextAlignmentOptions.Center;
            AddChevron(deviceCard, ChevronX, 32f, TextTertiaryColor);

            // App preferences section.
            AddSectionLabel(content, contentLeft, ContentY(FirmwareUpdateNoticeHeight), "APP PREFERENCES");
            RectTransform appCard = AddCard(content, "App Preferences Card", contentLeft,
                ContentY(340f), contentWidth, 253f, 12f);
            // The rows are stacked at 0, 65, 130 and 195 with a one-unit gap between them. The
            // last row is 58 tall, so it ends at 253, which is exactly the card height. Each row
            // carries the anchor of the app preferences section it leads to.
            AddMainAppRow(appCard, 0f, 64f, "app_website", "G", AccentSoftColor, AccentColor,
                "Support & Community", "Docs, website, contact", MobileAppPreferencesAnchor.General);
            AddMainAppRow(appCard, 65f, 64f, "notification_bell_smooth_raster", "N", NotificationSoftColor, NotificationIconColor,
                "Notifications", "Game alerts, device updates, promotions", MobileAppPreferencesAnchor.Notifications);
            AddMainAppRow(appCard, 130f, 64f, "app_privacy_info", "P", PrivacySoftColor, PrivacyIconColor,
                "Privacy & Data", "Analytics, crash reporting", MobileAppPreferencesAnchor.PrivacyData);
            AddMainAppRow(appCard, 195f, 58f, "feedback_general", "F", NeutralSoftColor, TextSecondaryColor,
                "Send Feedback", null, MobileAppPreferencesAnchor.SendFeedback);

            // The status line starts empty and is filled only through ShowMainStatus.
            mainStatusText = AddText(content, "Preferences Placeholder Status", string.Empty,
                contentLeft, ContentY(596f), contentWidth, 24f, 12f, TextSecondaryColor);
            mainStatusText.alignment = TextAlignmentOptions.Center;
            TMP_Text footer = AddText(content, "Preferences Footer", "Built with the Architecture of Scent",
                contentLeft + SwitchTrackHeight, ContentY(625f), Mathf.Max(CalibrationIntensityCardHeight, contentWidth - 66f), SwitchTrackHeight,
                12f, TextTertiaryColor);
            footer.alignment = TextAlignmentOptions.Center;
            // The footer text becomes a button with no visual transition, so tapping it opens the
            // external page without any tint change.
            Button footerButton = footer.gameObject.AddComponent<Button>();
            footerButton.transition = Selectable.Transition.None;
            footerButton.targetGraphic = footer;
            footerButton.onClick.AddListener(() =>
            {
                OpenExternalUrl("https://scent-maker.example/pages/aos", "Architecture of Scent");
            });

            return scroll;
        }

        private void BuildMainTopNavigation()
        {
        }

        private void BuildDeviceTopNavigation()
        {
        }

        private void BuildAppTopNavigation()
        {
        }

        private void OpenNotificationInbox(string surface)
        {
            // The notification inbox overlay is shown over this view's root, tagged with the
            // calling surface.
            QuariraNotificationInboxOverlay.Show(surface, root);
        }

        /// <summary>
        /// The name's width is estimated at 9.4 per character of the trimmed name and clamped to
        /// the range 44 to 214. For example, "Quarira" has 7 characters, giving 65.8, so the
        /// chevron goes at x 71.8. Blank names are measured using EmptyDeviceNameFallback.
        /// </summary>
        private void PositionMainTopDeviceChevron(string deviceName)
        {
            if (mainTopDeviceChevronRect == null)
            {
                return;
            }

            float nameWidth = Mathf.Clamp((string.IsNullOrWhiteSpace(deviceName) ? EmptyDeviceNameFallback : deviceName.Trim()).Length * 9.4f,
                44f, 214f);
            mainTopDeviceChevronRect.anchoredPosition = new Vector2(nameWidth + 6f, -6f);
        }

        /// <summary>
        /// Uses the same width estimate as the main top bar, applied to the device page's chevron.
        /// </summary>
        private void PositionDeviceTopDeviceChevron(string deviceName)
        {
            if (deviceTopDeviceChevronRect == null)
            {
                return;
            }

            float nameWidth = Mathf.Clamp((string.IsNullOrWhiteSpace(deviceName) ? EmptyDeviceNameFallback : deviceName.Trim()).Length * 9.4f,
                44f, 214f);
            deviceTopDeviceChevronRect.anchoredPosition = new Vector2(nameWidth + 6f, -6f);
        }

        /// <summary>
        /// Uses the same width estimate again, applied to the app page's chevron.
        /// </summary>
        private void PositionAppTopDeviceChevron(string deviceName)
        {
            if (appTopDeviceChevronRect == null)
            {
                return;
            }

            float nameWidth = Mathf.Clamp((string.IsNullOrWhiteSpace(deviceName) ? EmptyDeviceNameFallback : deviceName.Trim()).Length * 9.4f,
                44f, 214f);
            appTopDeviceChevronRect.anchoredPosition = new Vector2(nameWidth + 6f, -6f);
        }

        private UnityEngine.UI.ScrollRect BuildDeviceSettingsPage()
        {
            RectTransform background = AddRoundedRect(devicePage, "Device Settings Background", 0f, 0f,
                ResolveFullScreenLocalWidth(devicePage), ResolvePreferencesViewportHeight(devicePage), NeutralSoftColor, 0f, false);
            background.SetAsFirstSibling();
            BuildDeviceTopNavigation();

            // The back button, title and subtitle are placed on the page itself, outside the
            // scroll view, so they stay fixed while the settings scroll.
            RectTransform backButton = AddRoundedRect(devicePage, "Device Settings Back Button", contentLeft, ContentY(105f), 40f, 40f, SurfaceColor, 4f, true);
            SetOutline(backButton, TextTertiaryColor, 1f);
            AddButton(backButton, () => BackPressed?.Invoke());
            // The forward chevron sprite is rotated 180 degrees about its centre pivot to point
            // back. If no sprite resolves, a "<" text glyph is drawn instead.
            Sprite deviceSettingsChevron = owner.ResolveChevronForwardSprite();
            if (deviceSettingsChevron != null)
            {
                RectTransform chevronRect = CreateUiRect("Back Chevron", backButton);
                SetTopLeft(chevronRect, 8f, 8f, 24f, 24f);
                chevronRect.pivot = new Vector2(0.5f, 0.5f);
                chevronRect.anchoredPosition = new Vector2(MobileTopNavigationNotificationIconSize, -20f);
                chevronRect.localEulerAngles = new Vector3(0f, 0f, 180f);
                Image chevronImage = chevronRect.gameObject.AddComponent<Image>();
                chevronImage.sprite = deviceSettingsChevron;
                chevronImage.preserveAspect = true;
                chevronImage.color = TextSecondaryColor;
                chevronImage.raycastTarget = false;
            }
            else
            {
                TMP_Text chevron = AddText(backButton, "Icon", "<", 0f, 5f, 40f, 26f, FirmwareBulletMinHeight,
                    TextSecondaryColor, MobileTypographyWeight.SemiBold);
                chevron.alignment = TextAlignmentOptions.Center;
            }

            TMP_Text title = AddText(devicePage, "Device Settings Title", "Device Settings", contentLeft + AssemblyGuideSwipeThresholdPixels, ContentY(95f),
                CalibrationIntensityCardHeight, 24f, FirmwareBulletMinHeight, TextPrimaryColor, MobileTypographyWeight.SemiBold);
            owner.ApplyMontserratSemiBold(title as TextMeshProUGUI);
            AddText(devicePage, "Device Settings Subtitle", "Update your Quarira and toggle device features",
                contentLeft + AssemblyGuideSwipeThresholdPixels, ContentY(121f), Mathf.Max(180f, contentWidth - 76f), 32f, 12f,
                TextTertiaryColor);

            RectTransform scrollViewRect = CreateUiRect("Device Settings Scroll", devicePage);
            // The scroll view starts at design Y 162, which is 90 in content space. It takes the
            // remaining viewport height, never less than 1.
            float settingsScrollTopY = ContentY(162f);
            float settingsScrollHeight = Mathf.Max(1f, ResolvePreferencesViewportHeight(devicePage) - settingsScrollTopY);
            SetTopLeft(scrollViewRect, contentLeft, settingsScrollTopY, contentWidth, settingsScrollHeight);
            Graphic settingsCaptureImage = scrollViewRect.gameObject.AddComponent<Image>();
            settingsCaptureImage.color = new Color(1f, 1f, 1f, 0f);
            settingsCaptureImage.raycastTarget = true;
            UnityEngine.UI.ScrollRect scroll = scrollViewRect.gameObject.AddComponent<UnityEngine.UI.ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;
            scroll.inertia = true;
            scroll.scrollSensitivity = 24f;

            RectTransform viewport = CreateUiRect("Viewport", scrollViewRect);
            StretchToFill(viewport);
            viewport.gameObject.AddComponent<RectMask2D>();
            scroll.viewport = viewport;

            RectTransform content = CreateUiRect("Content", viewport);
            // The settings content gets a fixed height of 2035, and BuildDeviceSettingsContent
            // lays its rows out inside it.
            float settingsContentHeight = 2035f;
            SetTopLeft(content, 0f, 0f, contentWidth, settingsContentHeight);
            scroll.content = content;
            BuildDeviceSettingsContent(content);

            return scroll;
        }

        /// <summary>
        /// Built the same way as the device settings page: fixed back button and header, then a
        /// scroll view from content Y 90 down to the bottom of the viewport.
        /// </summary>
        private UnityEngine.UI.ScrollRect BuildAppPreferencesPage()
        {
            RectTransform background = AddRoundedRect(appPage, "App Preferences Background", 0f, 0f,
                ResolveFullScreenLocalWidth(appPage), ResolvePreferencesViewportHeight(appPage), NeutralSoftColor, 0f, false);
            background.SetAsFirstSibling();
            BuildAppTopNavigation();

            RectTransform backButton = AddRoundedRect(appPage, "App Preferences Back Button", contentLeft, ContentY(105f), 40f, 40f, SurfaceColor, 4f, true);
            SetOutline(backButton, TextTertiaryColor, 1f);
            AddButton(backButton, () => BackPressed?.Invoke());
            Sprite appSettingsChevron = owner.ResolveChevronForwardSprite();
            if (appSettingsChevron != null)
            {
                RectTransform chevronRect = CreateUiRect("Back Chevron", backButton);
                SetTopLeft(chevronRect, 8f, 8f, 24f, 24f);
                chevronRect.pivot = new Vector2(0.5f, 0.5f);
                chevronRect.anchoredPosition = new Vector2(MobileTopNavigationNotificationIconSize, -20f);
                chevronRect.localEulerAngles = new Vector3(0f, 0f, 180f);
                Image chevronImage = chevronRect.gameObject.AddComponent<Image>();
                chevronImage.sprite = appSettingsChevron;
                chevronImage.preserveAspect = true;
                chevronImage.color = TextSecondaryColor;
                chevronImage.raycastTarget = false;
            }
            else
            {
                TMP_Text chevron = AddText(backButton, "Icon", "<", 0f, 5f, 40f, 26f, FirmwareBulletMinHeight,
                    TextSecondaryColor, MobileTypographyWeight.SemiBold);
                chevron.alignment = TextAlignmentOptions.Center;
            }

            TMP_Text title = AddText(appPage, "App Preferences Title", "App Preferences", contentLeft + AssemblyGuideSwipeThresholdPixels, ContentY(95f),
                CalibrationIntensityCardHeight, 24f, FirmwareBulletMinHeight, TextPrimaryColor, MobileTypographyWeight.SemiBold);
            owner.ApplyMontserratSemiBold(title as TextMeshProUGUI);
            AddText(appPage, "App Preferences Subtitle", "Manage notifications, support, privacy, and feedback",
                contentLeft + AssemblyGuideSwipeThresholdPixels, ContentY(121f), Mathf.Max(180f, contentWidth - 76f), 32f, 12f,
                TextTertiaryColor);

            RectTransform scrollViewRect = CreateUiRect("App Preferences Scroll", appPage);
            float appScrollTopY = ContentY(162f);
            float appScrollHeight = Mathf.Max(1f, ResolvePreferencesViewportHeight(appPage) - appScrollTopY);
            SetTopLeft(scrollViewRect, contentLeft, appScrollTopY, contentWidth, appScrollHeight);
            Graphic appCaptureImage = scrollViewRect.gameObject.AddComponent<Image>();
            appCaptureImage.color = new Color(1f, 1f, 1f, 0f);
            appCaptureImage.raycastTarget = true;
            UnityEngine.UI.ScrollRect scroll = scrollViewRect.gameObject.AddComponent<UnityEngine.UI.ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;
            scroll.inertia = true;
            scroll.scrollSensitivity = 24f;

            RectTransform viewport = CreateUiRect("Viewport", scrollViewRect);
            StretchToFill(viewport);
            viewport.gameObject.AddComponent<RectMask2D>();
            scroll.viewport = viewport;

            RectTransform content = CreateUiRect("Content", viewport);
            // This height is provisional. BuildAppPreferencesContent resizes the content once it
            // knows where the last section ends.
            float appPrefsContentHeight = 2050f;
            SetTopLeft(content, 0f, 0f, contentWidth, appPrefsContentHeight);
            scroll.content = content;
            BuildAppPreferencesContent(content);

            return scroll;
        }

        private void BuildAppPreferencesContent(RectTransform content)
        {
            // The anchor map and the feedback chip lists are cleared first. Otherwise a rebuild
            // would keep entries pointing at destroyed objects or at stale offsets.
            appPreferenceAnchors.Clear();
            feedbackTypeImages.Clear();
            feedbackTypeTexts.Clear();
            feedbackSeverityImages.Clear();
            feedbackSeverityTexts.Clear();

            // y is the running top of the next section. Each Add...Section call returns the Y just
            // below the section it drew.
            float y = 0f;

            // App updates are included only when AppUpdatesUiEnabled is set. When it is off,
            // Notifications starts at 0 and everything after it moves up.
            if (AppUpdatesUiEnabled)
            {
                appPreferenceAnchors[MobileAppPreferencesAnchor.AppUpdates] = y;
                y = AddAppUpdatesSection(content, y);
            }
            // Each anchor records the Y where its section starts, keyed by the same values the
            // main page rows carry.
            appPreferenceAnchors[MobileAppPreferencesAnchor.Notifications] = y;
            y = AddNotificationsSection(content, y);
            appPreferenceAnchors[MobileAppPreferencesAnchor.General] = y;
            y = AddGeneralSection(content, y);
            appPreferenceAnchors[MobileAppPreferencesAnchor.PrivacyData] = y;
            y = AddPrivacySection(content, y);
            appPreferenceAnchors[MobileAppPreferencesAnchor.SendFeedback] = y;
            y = AddFeedbackSection(content, y);

            // The status line goes 16 below the last section and is 44 tall. ShowAppStatus and
            // ResetActiveFeedbackSubmitForDisable write to it.
            appStatusText = AddText(content, "App Preferences Status", string.Empty, 0f, y + 16f, contentWidth, 44f, 12f,
                TextSecondaryColor);
            appStatusText.alignment = TextAlignmentOptions.Center;
            // The content height is y + 90 to leave room for the status line, but never less than
            // 2050. For example, y = 1800 gives 2050, and y = 2100 gives 2190.
            content.sizeDelta = new Vector2(contentWidth, Mathf.Max(2050f, y + 90f));
        }

        /// <summary>
        /// Draws the app update banner and the version history card starting at y. It returns y +
        /// 355 whether or not the history is expanded.
        /// </summary>
        private float AddAppUpdatesSection(RectTransform parent, float y)
        {
            AddAppSectionLabel(parent, y, "APP UPDATES");
            RectTransform banner = AddRoundedRect(parent, "App Update Banner", 0f, y + 43f,
                contentWidth, 69f, SuccessFillColor, 12f, true);
            SetOutline(banner, SuccessBorderColor, 1f);
            // Tapping the banner only shows a status message. It doesn't start any update.
            AddButton(banner, () => ShowAppStatus("App updates are handled by the operating system app store."));
            AddImageIcon(banner, "App Update Status Icon", FirmwareBulletLineHeight, 24f, FirmwareBulletMinHeight, FirmwareBulletMinHeight,
                LoadPreferencesIconSprite("check_circle"), new Vector2(FirmwareBulletMinHeight, FirmwareBulletMinHeight), "OK", Color.clear, SuccessTextColor);
            appUpdateBannerTitleText = AddText(banner, "App Update Title", "Quarira is up to date", 43f, 17f,
                CalibrationIntensityCardHeight, FirmwareBulletMinHeight, 12f, SuccessTextColor, MobileTypographyWeight.Medium);
            appUpdateBannerDetailText = AddText(banner, "App Update Detail",
                BuildLatestAppReleaseDetail(), 43f, 37f,
                CalibrationIntensityCardHeight, 16f, 11f, SuccessTextColor);
            AddImageIcon(banner, "App Update Refresh Icon", ChevronX - 2f, 24f, FirmwareBulletMinHeight, FirmwareBulletMinHeight,
                LoadPreferencesIconSprite("app_update_refresh"), new Vector2(FirmwareBulletMinHeight, FirmwareBulletMinHeight), "R", Color.clear, SuccessTextColor);

            // The history card is 237 tall when expanded and 48 when collapsed. Placed at y + 118,
            // the expanded card ends exactly at y + 355. A collapsed card leaves that space empty.
            float historyHeight = appVersionHistoryExpanded ? 237f : 48f;
            RectTransform history = AddCard(parent, "App Version History Card", 0f, y + 118f,
                contentWidth, historyHeight, 12f);
            // Tapping anywhere on the history card calls ToggleAppVersionHistoryExpanded.
            AddButton(history, ToggleAppVersionHistoryExpanded);
            AddImageIcon(history, "App Version History Icon", 16f, 14f, MobileTopNavigationNotificationIconSize, MobileTopNavigationNotificationIconSize,
                LoadPreferencesIconSprite("app_update_package"),
                new Vector2(MobileTopNavigationNotificationIconSize, MobileTopNavigationNotificationIconSize), "A", Color.clear, TextSecondaryColor);
            AddText(history, "App Version History Header", "App Version History", 48f, FirmwareBulletLineHeight, 210f, FirmwareBulletMinHeight, 12f,
                TextPrimaryColor, MobileTypographyWeight.Medium);
            AddDisclosureChevron(history, ChevronX, 16f, TextTertiaryColor, appVersionHistoryExpanded);
            if (appVersionHistoryExpanded)
            {
                AddFullWidthDivider(history, 48f);
                List<QuariraAppReleaseInfo.AppReleaseEntry> releases = BuildAppReleaseRows();
                // At most three releases are shown. They start at 49, just under the divider at
                // 48, and are 61 apart, so the third ends at 49 + 3 × 61 = 232, inside the 237
                // card. Every row except the first gets true for its last argument.
                int releaseCount = Mathf.Min(releases.Count, 3);
                for (int i = 0; i < releaseCount; i++)
                {
                    AddAppVersionReleaseRow(history, 49f + i * 61f, releases[i], i > 0);
                }
            }

            return y + 355f;
        }
    }
}
