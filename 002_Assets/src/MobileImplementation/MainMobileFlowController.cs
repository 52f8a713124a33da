/*
 * Builds the scrolling content of a mobile preferences view. Each Add...Section method draws a
 * labelled card at a running vertical offset y, measured downward from the top, and returns the y
 * where the next section starts, so builders chain their results. Toggle rows flip one flag on the
 * preferences service singleton and then call Refresh. The feedback form swaps between a
 * compliment layout and a severity layout, and restores saved draft text into whichever one it
 * builds. The firmware section shows either an update notice or a status banner, and the notice's
 * height, notes card and install button all come from the same note list and sizing helpers.
 */
using System.Collections.Generic;
using System.Globalization;
using MPUIKIT;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    private sealed partial class MobilePreferencesRuntimeView
    {
        /// <summary>
        /// Puts the label at y and a 244-high card at y + 43 holding four toggle rows spaced 61
        /// apart (0, 61, 122, 183), then returns y + 287 (43 + 244). The out parameters put each
        /// row's track image and knob rect into fields.
        /// </summary>
        private float AddNotificationsSection(RectTransform parent, float y)
        {
            AddAppSectionLabel(parent, y, "NOTIFICATIONS");
            RectTransform notificationsCard = AddCard(parent, "Notifications Card", 0f, y + 43f, contentWidth, 244f);
            // Each toggle callback gets the preferences singleton, writes back the inverse of the
            // current flag, then calls Refresh so the view is updated after the change.
            AddAppToggleRow(notificationsCard, 0f, "notification_bell_smooth_raster", "N", NotificationSoftColor, NotificationIconColor, "Enable Notifications", null, out appNotificationsTrackImage, out appNotificationsKnobRect, () =>
            {
                QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
                preferences.SetNotificationsEnabled(!preferences.NotificationsEnabled);
                Refresh();
            });
            AddAppToggleRow(notificationsCard, 61f, "app_update_package", "U", WarningSoftColor, FirmwareUpdateBadgeTextColor, "Product & Device Updates", "Firmware, cassette, device health", out appProductUpdatesTrackImage, out appProductUpdatesKnobRect, () =>
            {
                QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
                preferences.SetProductDeviceUpdatesNotificationsEnabled(!preferences.ProductDeviceUpdatesNotificationsEnabled);
                Refresh();
            });
            AddAppToggleRow(notificationsCard, 122f, "app_content_experiences", "C", InfoSoftColor, AccentColor, "Content & Experiences", "New games, cassettes, partnerships", out appContentUpdatesTrackImage, out appContentUpdatesKnobRect, () =>
            {
                QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
                preferences.SetContentExperiencesNotificationsEnabled(!preferences.ContentExperiencesNotificationsEnabled);
                Refresh();
            });
            AddAppToggleRow(notificationsCard, 183f, "app_news_promotions", "N", AccentSoftColor, AccentColor, "News & Promotions", "Offers, community news, events", out appNewsTrackImage, out appNewsKnobRect, () =>
            {
                QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
                preferences.SetNewsPromotionsNotificationsEnabled(!preferences.NewsPromotionsNotificationsEnabled);
                Refresh();
            });
            return y + 287f;
        }

        /// <summary>
        /// The links card sits at y + 43 and is 336 high, with link rows at 0, 63 and 126, then the
        /// version row and the support ID row at 252. The follow-us card starts at y + 394 (43 +
        /// 336 + 15 gap) and is 111 high. The method returns y + 544, which leaves 39 below that
        /// card.
        /// </summary>
        private float AddGeneralSection(RectTransform parent, float y)
        {
            AddAppSectionLabel(parent, y, "SUPPORT & COMMUNITY");
            RectTransform learnCard = AddCard(parent, "General Links Card", 0f, y + 43f, contentWidth, 336f);
            // Each link row's callback opens its address through OpenExternalUrl, passing a
            // display name along with it.
            AddAppLinkRow(learnCard, 0f, "app_website", "W", InfoSoftColor, AccentColor, "Visit Website", "Learn more about Northwind Aroma", () =>
            {
                OpenExternalUrl("https://www.northwindaroma.example/", "Website");
            });
            AddAppLinkRow(learnCard, 63f, "app_terms", "T", AccentSoftColor, AccentColor, "Terms of Service", "Review our Terms of Service", () =>
            {
                OpenExternalUrl("https://northwindaroma.example/pages/terms-service", "Terms of Service");
            });
            AddAppLinkRow(learnCard, 126f, "app_terms", "H", AccentSoftColor, AccentColor, "Health & Safety", "Review health and safety information", () =>
            {
                OpenExternalUrl("https://northwindaroma.example/pages/health-safety", "Health & Safety");
            });
            AddAppVersionRow(learnCard, FirmwareLatestExpandedHeight);
            AddSupportIdRow(learnCard, 252f);

            // The follow-us card has an icon and title in its top 56 units, a full-width divider
            // at 56, and social buttons starting at y 65.
            RectTransform followUsCard = AddCard(parent, "Follow Us Card", 0f, y + 394f, contentWidth, 111f);
            AddImageIcon(followUsCard, "Follow Us Icon", 16f, 12f, 32f, 32f, LoadPreferencesIconSprite("app_share"), new Vector2(16f, 16f), "S", NeutralSoftColor, TextSecondaryColor);
            AddText(followUsCard, "Follow Us Title", "Follow Us", 58f, FirmwareBulletMinHeight, 180f, MobileTopNavigationNotificationIconSize, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
            AddFullWidthDivider(followUsCard, 56f);
            AddSocialIconButtons(followUsCard, 16f, 65f);
            // Runs after the support ID row has been created, on every rebuild of this section.
            EnsureSupportIdLoaded();
            return y + 544f;
        }

        /// <summary>
        /// The privacy card is 192 high, with rows at 0, 64 and 128 (two toggles and a policy
        /// link), and the method returns y + 235 (43 + 192).
        /// </summary>
        private float AddPrivacySection(RectTransform parent, float y)
        {
            AddAppSectionLabel(parent, y, "PRIVACY & DATA");
            RectTransform privacyCard = AddCard(parent, "Privacy Data Card", 0f, y + 43f, contentWidth, 192f);
            AddAppToggleRow(privacyCard, 0f, "app_usage_analytics", "A", PrivacySoftColor, PrivacyIconColor, "Usage Analytics", "Share usage data linked to your Support ID", out appAnalyticsTrackImage, out appAnalyticsKnobRect, () =>
            {
                QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
                preferences.SetAnalyticsEnabled(!preferences.AnalyticsEnabled);
                Refresh();
            });
            AddAppToggleRow(privacyCard, 64f, "app_crash_reporting", "C", DangerSoftColor, NotificationIconColor, "Crash Reporting", "Automatically send crash reports", out appCrashReportsTrackImage, out appCrashReportsKnobRect, () =>
            {
                QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
                preferences.SetCrashReportsEnabled(!preferences.CrashReportsEnabled);
                Refresh();
            });
            AddAppLinkRow(privacyCard, 128f, "app_privacy_info", "P", AccentSoftColor, AccentColor, "Privacy Policy", "We never sell/share your data", () =>
            {
                OpenExternalUrl("https://northwindaroma.example/pages/privacy-policy", "Privacy Policy");
            });
            return y + 235f;
        }

        /// <summary>
        /// The compliment form uses a 620-high card and returns y + 706. Every other type uses a
        /// 689-high card with a severity row and returns y + 775. In both cases the gap below the
        /// card is 43.
        /// </summary>
        private float AddFeedbackSection(RectTransform parent, float y)
        {
            AddAppSectionLabel(parent, y, "SEND FEEDBACK");
            // Only Compliment gets its own layout. Bug, Feature and Feedback all share the
            // severity and reproduction-steps form.
            bool compliment = feedbackType == MobileFeedbackType.Compliment;
            float cardHeight = compliment ? 620f : 689f;
            RectTransform feedbackCard = AddCard(parent, "Send Feedback Card", 0f, y + 43f, contentWidth, cardHeight);
            // The first three pills share a row at x 16, 92 and 190. The Compliment pill wraps to
            // a second row at y 68.
            AddFeedbackTypePill(feedbackCard, MobileFeedbackType.Bug, "Bug", "feedback_bug", 16f, MobileTopNavigationNotificationIconSize, 68f);
            AddFeedbackTypePill(feedbackCard, MobileFeedbackType.Feature, "Feature", "feedback_feature", 92f, MobileTopNavigationNotificationIconSize, 90f);
            AddFeedbackTypePill(feedbackCard, MobileFeedbackType.Feedback, "Feedback", "feedback_general", 190f, MobileTopNavigationNotificationIconSize, 103f);
            AddFeedbackTypePill(feedbackCard, MobileFeedbackType.Compliment, "Compliment", "feedback_compliment", 16f, 68f, 115f);
            // Both branches below assign all four references again. Clearing them first keeps none
            // of them pointing at controls from an earlier build.
            feedbackWhatHappenedInput = null;
            feedbackStepsInput = null;
            feedbackWhatCounterText = null;
            feedbackStepsCounterText = null;

            float submitY;
            if (compliment)
            {
                // Compliment text areas write to the compliment draft fields. The other branch
                // writes to its own draft fields, so switching type keeps the text typed for each
                // form.
                feedbackWhatHappenedInput = AddFeedbackTextArea(feedbackCard, "What did you enjoy?*", "Tell us what you enjoyed...", 16f, 110f, InnerContentWidth, 123f, value =>
                {
                    complimentWhatDraft = value;
                });
                // Each counter starts as "0 / 1000" and sits 6 below its 123-high text area (110 +
                // 123 + 6 = 239).
                feedbackWhatCounterText = AddText(feedbackCard, "What Did You Enjoy Counter", "0 / 1000", 16f, 239f, InnerContentWidth, 16f, 12f, TextTertiaryColor);
                feedbackStepsInput = AddFeedbackTextArea(feedbackCard, "Anything else? (optional)", "Share any additional thoughts...", 16f, 275f, InnerContentWidth, 123f, value =>
                {
                    complimentAdditionalDraft = value;
                });
                feedbackStepsCounterText = AddText(feedbackCard, "Anything Else Counter", "0 / 1000", 16f, 404f, InnerContentWidth, 16f, 12f, TextTertiaryColor);
                // Restores the saved drafts into the freshly built areas without running their
                // change callbacks.
                feedbackWhatHappenedInput.SetTextWithoutNotify(complimentWhatDraft);
                feedbackStepsInput.SetTextWithoutNotify(complimentAdditionalDraft);
                AddSystemInfoCheckbox(feedbackCard, 424f, "Includes app, device and connection details, plus your Support ID so we can correlate this report with diagnostic data.");
                // The submit row goes below the system-info checkbox. The card height, 620, equals
                // 547 + 52 + 21.
                submitY = 547f;
            }
            else
            {
                AddText(feedbackCard, "Severity Label", "Severity", 16f, 110f, 120f, 16f, 12f, TextTertiaryColor);
                const float severitySpacing = 8f;
                // Four buttons share InnerContentWidth with three 8-unit gaps. For example,
                // InnerContentWidth 300 gives (300 - 24) / 4 = 69, so the buttons sit at x 16, 93,
                // 170 and 247. The floor of 58 lets the row grow wider than the space when the
                // content is narrow.
                float severityWidth = Mathf.Max(58f, (InnerContentWidth - severitySpacing * 3f) / 4f);
                AddFeedbackSeverityButton(feedbackCard, MobileFeedbackSeverity.Low, "Low", 16f, 134f, severityWidth);
                AddFeedbackSeverityButton(feedbackCard, MobileFeedbackSeverity.Medium, "Medium", 16f + severityWidth + severitySpacing, 134f, severityWidth);
                AddFeedbackSeverityButton(feedbackCard, MobileFeedbackSeverity.High, "High", 16f + (severityWidth + severitySpacing) * 2f, 134f, severityWidth);
                AddFeedbackSeverityButton(feedbackCard, MobileFeedbackSeverity.Critical, "Critical", 16f + (severityWidth + severitySpacing) * 3f, 134f, severityWidth);
                // Unlike the compliment form, both text areas here are marked required and start
                // 78 lower, below the severity row.
                feedbackWhatHappenedInput = AddFeedbackTextArea(feedbackCard, "What happened?*", "A brief description of the issue...", 16f, 188f, InnerContentWidth, 123f, value =>
                {
                    feedbackWhatDraft = value;
                });
                feedbackWhatCounterText = AddText(feedbackCard, "What Happened Counter", "0 / 1000", 16f, 317f, InnerContentWidth, 16f, 12f, TextTertiaryColor);
                feedbackStepsInput = AddFeedbackTextArea(feedbackCard, "Steps to reproduce*", "1. Open the app\n2. Navigate to...", 16f, 353f, InnerContentWidth, 123f, value =>
                {
                    feedbackAdditionalDraft = value;
                });
                feedbackStepsCounterText = AddText(feedbackCard, "Steps Counter", "0 / 1000", 16f, 482f, InnerContentWidth, 16f, 12f, TextTertiaryColor);
                feedbackWhatHappenedInput.SetTextWithoutNotify(feedbackWhatDraft);
                feedbackStepsInput.SetTextWithoutNotify(feedbackAdditionalDraft);
                AddSystemInfoCheckbox(feedbackCard, 502f, "Includes app, device and connection details, plus your Support ID so we can correlate this report with diagnostic data.");
                // 616 + 52 + 21 = 689, the height used for this card.
                submitY = 616f;
            }

            // The button is 52 high and spans the inner width at submitY. Its image, button, icon
            // graphic and label are kept in fields.
            RectTransform submit = AddRoundedRect(feedbackCard, "Send Feedback Button", 16f, submitY, InnerContentWidth, 52f, ControlBorderColor, 2f, true);
            feedbackSubmitImage = submit.GetComponent<MPImageBasic>();
            feedbackSubmitButton = AddButton(submit, HandleSendFeedbackClicked);
            // Centres the icon, an 8-unit gap and the 136-wide label inside the button. With
            // InnerContentWidth 300 and an icon size of 20, the icon starts at (300 - 20 - 8 -
            // 136) / 2 = 68 and the label at 68 + 20 + 8 = 96.
            float submitContentX = (InnerContentWidth - MobileTopNavigationNotificationIconSize - 8f - 136f) * 0.5f;
            RectTransform submitIconRect = AddImageIcon(submit, "Send Feedback Icon", submitContentX, 16f, MobileTopNavigationNotificationIconSize, MobileTopNavigationNotificationIconSize, LoadPreferencesIconSprite("feedback_send"), new Vector2(MobileTopNavigationNotificationIconSize, MobileTopNavigationNotificationIconSize), ">", Color.clear, TextTertiaryColor);
            // The drawable graphic is taken from the icon rect's first child. The field is null
            // when the rect is null or has no children.
            feedbackSubmitIconGraphic = submitIconRect != null && submitIconRect.childCount > 0
                ? submitIconRect.GetChild(0).GetComponent<Graphic>()
                : null;
            // The label is created as "Send Bug Report" whatever feedback type is selected.
            feedbackSubmitText = AddText(submit, "Send Feedback Text", "Send Bug Report", submitContentX + MobileTopNavigationNotificationIconSize + 8f, 16f, 136f, MobileTopNavigationNotificationIconSize, 14f, TextTertiaryColor, MobileTypographyWeight.Medium);
            feedbackSubmitText.alignment = TextAlignmentOptions.MidlineLeft;
            return y + (compliment ? 706f : 775f);
        }

        /// <summary>
        /// The choice and row lists are cleared first because the section builders add to them
        /// again, and a rebuild would otherwise leave duplicate entries. The sections are then
        /// stacked by chaining y through each builder.
        /// </summary>
        private void BuildDeviceSettingsContent(RectTransform content)
        {
            firmwareHistoryRows.Clear();
            ledChoiceImages.Clear();
            ledChoiceTexts.Clear();
            sleepChoiceImages.Clear();
            sleepChoiceTexts.Clear();
            calibrationChoiceImages.Clear();
            calibrationChoiceTexts.Clear();

            float y = 0f;
            y = AddFirmwareSection(content, y);
            y = AddDeviceInfoSection(content, y);
            y = AddConnectivitySection(content, y);
            y = AddLedSection(content, y);
            y = AddSleepSection(content, y);
            y = AddCalibrationSection(content, y);
            y = AddDeviceManagementSection(content, y);

            // The status line sits 26 below the last section, centred across the full content
            // width.
            deviceStatusText = AddText(content, "Device Settings Status", string.Empty, 0f, y + 26f, contentWidth, 44f, 12f, TextSecondaryColor);
            deviceStatusText.alignment = TextAlignmentOptions.Center;
            // The content height is y + 120 with a floor of 2035. For example, sections ending at
            // y 2100 give 2220, and sections ending at 1800 give 2035.
            content.sizeDelta = new Vector2(contentWidth, Mathf.Max(2035f, y + 120f));
        }

        /// <summary>
        /// While the update notice applies, the section is the label, the notice at y + 49 and a 46
        /// gap, and it returns early without the banner or the details card. Otherwise a 56-high
        /// banner sits at y + 49 and the details card at y + 120 (49 + 56 + 15).
        /// </summary>
        private float AddFirmwareSection(RectTransform parent, float y)
        {
            AddDeviceSectionLabel(parent, y, "FIRMWARE");
            if (ShouldShowFirmwareUpdateNotice())
            {
                float updateNoticeHeight = ResolveFirmwareUpdateNoticeHeight();
                AddFirmwareUpdateNotice(parent, y + 49f, updateNoticeHeight);
                return y + 49f + updateNoticeHeight + 46f;
            }

            Color fillColor;
            Color borderColor;
            Color iconColor;
            Color titleColor;
            Color detailColor;
            string iconResourceName;
            string fallbackIcon;
            // Picks the banner colours and icon from the check state, last result and connection,
            // as resolved below.
            ResolveFirmwareBannerStyle(
                out fillColor,
                out borderColor,
                out iconColor,
                out titleColor,
                out detailColor,
                out iconResourceName,
                out fallbackIcon);

            RectTransform banner = AddRoundedRect(parent, "Firmware Status Banner", 0f, y + 49f, contentWidth, 56f, fillColor, 12f);
            SetOutline(banner, borderColor, 1f);
            // Tapping the banner raises FirmwareCheckPressed, or does nothing when it has no
            // subscribers.
            AddButton(banner, () => FirmwareCheckPressed?.Invoke());
            AddImageIcon(banner, "Firmware Banner Icon", 13f, 19f, FirmwareBulletMinHeight, FirmwareBulletMinHeight, LoadPreferencesIconSprite(iconResourceName), new Vector2(FirmwareBulletMinHeight, FirmwareBulletMinHeight), fallbackIcon, Color.clear, iconColor);
            // The title and detail texts are kept in fields and start with these strings.
            firmwareValueText = AddText(banner, "Firmware Banner Title", "Quarira is up to date", 43f, 10f, CalibrationIntensityCardHeight, FirmwareBulletMinHeight, 12f, titleColor, MobileTypographyWeight.Medium);
            firmwareDetailText = AddText(banner, "Firmware Banner Detail", "Firmware details unavailable", 43f, 30f, 236f, 16f, 11f, detailColor);
            AddChevron(banner, ChevronX - 2f, MobileTopNavigationNotificationIconSize, TextTertiaryColor);

            // Collapsed, the card is 48 high and shows only the header. Expanded, its height comes
            // from ResolveLatestFirmwareDetailsHeight, which measures the same release notes laid
            // out below.
            float latestSectionHeight = firmwareDetailsExpanded
                ? ResolveLatestFirmwareDetailsHeight()
                : 48f;
            RectTransform latestCard = AddCard(parent, "Latest Firmware Details Card", 0f, y + 120f, contentWidth, latestSectionHeight);
            AddButton(latestCard, ToggleFirmwareDetailsExpanded);
            AddText(latestCard, "Latest Firmware Details Header", "Latest Firmware Details", 48f, FirmwareBulletLineHeight, 210f, FirmwareBulletMinHeight, 12f, TextPrimaryColor, MobileTypographyWeight.Medium);
            AddImageIcon(latestCard, "Latest Firmware Details Icon", 16f, 12f, MobileTopNavigationNotificationIconSize, MobileTopNavigationNotificationIconSize, LoadPreferencesIconSprite("firmware_history_badge"), new Vector2(MobileTopNavigationNotificationIconSize, MobileTopNavigationNotificationIconSize), "H", AccentSoftColor, AccentColor);
            AddDisclosureChevron(latestCard, ChevronX, 16f, TextTertiaryColor, firmwareDetailsExpanded);
            // The expanded rows sit 45 apart at 49, 94 and 139, under the divider at 48. The notes
            // row takes its height from ResolveLatestFirmwareNotesHeight, so it matches the card
            // height. Each row is added to firmwareHistoryRows.
            if (firmwareDetailsExpanded)
            {
                List<string> latestNotesForLayout = BuildLatestFirmwareBulletLines(latestFirmwareRelease);
                AddFullWidthDivider(latestCard, 48f);
                firmwareHistoryRows.Add(AddFirmwareDetailsRow(latestCard, 49f, "Latest firmware", "Check for updates to load release details", "--", 16f, 1));
                firmwareHistoryRows.Add(AddFirmwareDetailsRow(latestCard, 94f, "Release info", "GitHub release details will appear here", string.Empty, 16f, 1));
                firmwareHistoryRows.Add(AddFirmwareDetailsRow(latestCard, 139f, "Notes", "Release notes not loaded yet", string.Empty, ResolveLatestFirmwareNotesHeight(latestNotesForLayout), 5));
            }

            return y + 120f + latestSectionHeight + 46f;
        }

        /// <summary>
        /// An install in progress shows the notice even when there is no check result. Otherwise
        /// the notice needs a last result whose status is UpdateAvailable.
        /// </summary>
        private bool ShouldShowFirmwareUpdateNotice()
        {
            return firmwareInstallInProgress ||
                (lastFirmwareCheckResult != null && lastFirmwareCheckResult.Status == QuariraFirmwareCheckStatus.UpdateAvailable);
        }

        /// <summary>
        /// Starts from the success style, then overrides it in priority order. A check in progress
        /// wins and returns at once. Next comes the last result's status, and last of all the
        /// connection state. Both out values must be assigned on every path, which is why the
        /// defaults are set first.
        /// </summary>
        private void ResolveFirmwareBannerStyle(
            out Color fillColor,
            out Color borderColor,
            out Color iconColor,
            out Color titleColor,
            out Color detailColor,
            out string iconResourceName,
            out string fallbackIcon)
        {
            fillColor = SuccessFillColor;
            borderColor = SuccessBorderColor;
            iconColor = SuccessTextColor;
            titleColor = SuccessTextColor;
            detailColor = TextTertiaryColor;
            iconResourceName = "check_circle";
            fallbackIcon = "OK";

            if (firmwareCheckInProgress)
            {
                fillColor = NeutralSoftColor;
                borderColor = BorderColor;
                iconColor = AccentColor;
                titleColor = TextPrimaryColor;
                detailColor = TextTertiaryColor;
                iconResourceName = "app_update_package";
                fallbackIcon = "...";
                return;
            }

            if (lastFirmwareCheckResult != null)
            {
                switch (lastFirmwareCheckResult.Status)
                {
                    // UpToDate returns here, so the success style stays even if the device is no
                    // longer connected.
                    case QuariraFirmwareCheckStatus.UpToDate:
                        return;
                    case QuariraFirmwareCheckStatus.NoConnectedDevice:
                        fillColor = NeutralSoftColor;
                        borderColor = BorderColor;
                        iconColor = TextSecondaryColor;
                        titleColor = TextPrimaryColor;
                        detailColor = TextTertiaryColor;
                        iconResourceName = "firmware_history_badge";
                        fallbackIcon = "i";
                        return;
                    // All three failure statuses share one danger style with the warning icon.
                    case QuariraFirmwareCheckStatus.DeviceFirmwareUnavailable:
                    case QuariraFirmwareCheckStatus.ServiceUnavailable:
                    case QuariraFirmwareCheckStatus.Failed:
                        fillColor = DangerSoftColor;
                        borderColor = FirmwareErrorBadgeTextColor;
                        iconColor = FirmwareErrorBadgeTextColor;
                        titleColor = FirmwareErrorBadgeTextColor;
                        detailColor = TextTertiaryColor;
                        iconResourceName = "calibration_status_warning";
                        fallbackIcon = "!";
                        return;
                }
            }

            // Reached when there is no result, or when its status is not one of the cases above
            // (for example UpdateAvailable). A missing connection manager counts the same as being
            // disconnected, and both give the neutral info style. Otherwise the success defaults
            // stand.
            SELDEREX.ConnectionManager connectionManager = SELDEREX.ConnectionManager.instance;
            if (connectionManager == null || !connectionManager.isConnected)
            {
                fillColor = NeutralSoftColor;
                borderColor = BorderColor;
                iconColor = TextSecondaryColor;
                titleColor = TextPrimaryColor;
                detailColor = TextTertiaryColor;
                iconResourceName = "firmware_history_badge";
                fallbackIcon = "i";
            }
        }

        /// <summary>
        /// The header band runs from 0 to 48 with the warning icon, the heading and a right-aligned
        /// version badge, closed by a 1-unit divider at 48. The title and meta lines follow at 64
        /// and 86, the notes card at 111, and the install button below it. The caller passes in
        /// noticeHeight from ResolveFirmwareUpdateNoticeHeight.
        /// </summary>
        private void AddFirmwareUpdateNotice(RectTransform parent, float y, float noticeHeight)
        {
            RectTransform notice = AddRoundedRect(parent, "Firmware Update Notice Banner", 0f, y, contentWidth, noticeHeight, WarningSoftColor, 12f);
            SetOutline(notice, FirmwareUpdateBorderColor, 1f);
            float badgeSize = FirmwareBulletMinHeight;
            float badgeX = 16f;
            float badgeY = FirmwareBulletLineHeight;
            AddImageIcon(notice, "Firmware Update Warning Icon", badgeX, badgeY, badgeSize, badgeSize, LoadPreferencesIconSprite("calibration_status_warning"), new Vector2(badgeSize, badgeSize), "!", Color.clear, FirmwareUpdateBadgeTextColor);
            AddText(notice, "Firmware Update Header", "Update available", 44f, 14f, 180f, MobileTopNavigationNotificationIconSize, 14f, FirmwareUpdateBadgeTextColor, MobileTypographyWeight.SemiBold);
            string latestVersionText = BuildLatestFirmwareVersionText();
            // The display version is built once and used in both the badge and the title line.
            string latestVersionDisplayText = BuildFirmwareDisplayVersion(latestVersionText);
            TMP_Text updateBadge = AddText(
                notice,
                "Firmware Update Version Badge",
                latestVersionDisplayText,
                RightAlignedX(70f, badgeX),
                badgeY,
                54f,
                17f,
                12f,
                FirmwareUpdateBadgeTextColor);
            updateBadge.alignment = TextAlignmentOptions.Right;
            // The divider is a plain Image spanning the full content width. It has raycasts off so
            // it does not catch taps.
            RectTransform divider = CreateUiRect("Firmware Update Header Divider", notice);
            SetTopLeft(divider, 0f, 48f, contentWidth, 1f);
            Image dividerImage = divider.gameObject.AddComponent<Image>();
            dividerImage.color = FirmwareUpdateBorderColor;
            dividerImage.raycastTarget = false;
            AddText(notice, "Firmware Update Title", "Firmware " + latestVersionDisplayText, 16f, 64f, 180f, MobileTopNavigationNotificationIconSize, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
            AddText(notice, "Firmware Update Meta", BuildFirmwareUpdateSizeAndDateText(), 16f, 86f, 180f, 17f, 12f, TextTertiaryColor);
            TMP_Text updateFromText = AddText(
                notice,
                "Firmware Update From Version",
                BuildFirmwareUpdateFromVersionText(),
                RightAlignedX(86f, 16f),
                80f,
                70f,
                FirmwareBulletMinHeight,
                12f,
                TextTertiaryColor);
            updateFromText.alignment = TextAlignmentOptions.Right;

            // ResolveFirmwareUpdateNoticeHeight builds this list again on its own. The notice
            // height and this layout only agree while both calls return the same notes.
            List<string> notes = BuildFirmwareUpdateDisplayNotes();
            float cardWidth = Mathf.Max(1f, contentWidth - 32f);
            float notesCardHeight = ResolveFirmwareUpdateNotesCardHeight(notes);
            RectTransform notesCard = AddRoundedRect(
                notice,
                "Firmware Update Whats New Card",
                16f,
                111f,
                cardWidth,
                notesCardHeight,
                SurfaceColor,
                4f);
            AddText(notesCard, "Firmware Update Whats New Header", "What's New", 12f, 12f, 180f, FirmwareBulletMinHeight, 12f, TextPrimaryColor, MobileTypographyWeight.Medium);
            // These offsets must match the constants in ResolveFirmwareUpdateNotesCardHeight, or
            // the bullets will not fit the card measured there.
            const float bulletStartY = 40f;
            const float bulletGap = 8f;
            float bulletY = bulletStartY;
            // At most four bullets are drawn. With six notes, four appear and then the line "+ 2
            // more changes".
            int visibleNoteCount = Mathf.Min(4, notes.Count);
            for (int i = 0; i < visibleNoteCount; i++)
            {
                float bulletHeight = ResolveFirmwareBulletHeight(notes[i]);
                AddFirmwareUpdateBullet(notesCard, bulletY, notes[i], bulletHeight);
                bulletY += bulletHeight + bulletGap;
            }

            // After the loop, bulletY already includes one gap past the last bullet. That matches
            // the extra gap the card height adds before the more-changes line.
            if (notes.Count > visibleNoteCount)
            {
                AddFirmwareMoreChangesText(notesCard, bulletY, notes.Count - visibleNoteCount);
            }

            float installButtonY = ResolveFirmwareUpdateInstallButtonY(notes);
            RectTransform installButton = AddRoundedRect(notice, "Firmware Update Install Button", 16f, installButtonY, Mathf.Max(1f, contentWidth - 32f), 40f, FirmwareUpdateButtonColor, 2f, true);
            // The click handler checks firmwareInstallInProgress again when tapped, on top of the
            // button being made non-interactable when it is built.
            Selectable installSelectable = AddButton(installButton, () =>
            {
                if (!firmwareInstallInProgress)
                {
                    FirmwareInstallPressed?.Invoke();
                }
            });
            installSelectable.interactable = !firmwareInstallInProgress;
            // The icon sits 68 left of the button's centre, next to the centred label.
            AddImageIcon(installButton, "Firmware Update Install Icon", (contentWidth - 32f) * 0.5f - 68f, 12f, 16f, 16f, LoadPreferencesIconSprite("app_update_package"), new Vector2(16f, 16f), "D", Color.clear, Color.white);
            AddText(
                    installButton,
                    "Firmware Update Install Text",
                    firmwareInstallInProgress ? "Downloading Update..." : "Install Update",
                    0f,
                    12f,
                    Mathf.Max(1f, contentWidth - 32f),
                    16f,
                    12f,
                    Color.white,
                    MobileTypographyWeight.Medium)
                .alignment = TextAlignmentOptions.Center;
        }

        /// <summary>
        /// Draws a 4x4 dot at x 12, 7 below the line top, with wrapped text at x 24. The text is
        /// capped at two lines with an ellipsis, the same two-line cap ResolveFirmwareBulletHeight
        /// uses when sizing it.
        /// </summary>
        private void AddFirmwareUpdateBullet(RectTransform parent, float y, string text, float height)
        {
            AddRoundedRect(parent, "Bullet", 12f, y + 7f, 4f, 4f, FirmwareUpdateBadgeTextColor, 2f);
            TMP_Text bulletText = AddText(parent, "Bullet Text", text, 24f, y, ResolveFirmwareBulletTextWidth(), height, 12f, TextTertiaryColor);
            bulletText.textWrappingMode = TextWrappingModes.Normal;
            bulletText.overflowMode = TextOverflowModes.Ellipsis;
            bulletText.maxVisibleLines = 2;
        }

        /// <summary>
        /// Draws nothing when the count is zero or negative. Otherwise it draws one unwrapped line
        /// that is cut off with an ellipsis.
        /// </summary>
        private void AddFirmwareMoreChangesText(RectTransform parent, float y, int remainingCount)
        {
            if (remainingCount <= 0)
            {
                return;
            }

            TMP_Text moreText = AddText(
                parent,
                "More Changes Text",
                "+ " + remainingCount.ToString(CultureInfo.InvariantCulture) + " more changes",
                24f,
                y,
                ResolveFirmwareBulletTextWidth(),
                16f,
                11f,
                TextTertiaryColor,
                MobileTypographyWeight.Medium);
            moreText.textWrappingMode = TextWrappingModes.NoWrap;
            moreText.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>
        /// The expanded card height is 167 + the notes row height + FirmwareBulletMinHeight, and
        /// never less than FirmwareLatestExpandedHeight. The notes row itself begins at 139 in the
        /// card.
        /// </summary>
        private float ResolveLatestFirmwareDetailsHeight()
        {
            List<string> latestNotes = BuildLatestFirmwareBulletLines(latestFirmwareRelease);
            float notesHeight = ResolveLatestFirmwareNotesHeight(latestNotes);
            return Mathf.Max(
                FirmwareLatestExpandedHeight,
                167f + notesHeight + FirmwareBulletMinHeight);
        }

        /// <summary>
        /// Estimates up to five wrapped lines at size 11 and allows 14 per line plus 2, with a
        /// floor of 34. For example, three lines give 44, and one line gives 16, which is raised to
        /// 34.
        /// </summary>
        private float ResolveLatestFirmwareNotesHeight(List<string> notes)
        {
            int lineCount = EstimateWrappedLineCount(
                BuildLatestFirmwareNotesText(notes),
                ResolveFirmwareLatestNotesTextWidth(),
                11f,
                5);
            return Mathf.Max(
                34f,
                lineCount * 14f + 2f);
        }

        /// <summary>
        /// The width is the x of an 88-wide value column right-aligned with a 16 margin, less 24,
        /// and is at least 150.
        /// </summary>
        private float ResolveFirmwareLatestNotesTextWidth()
        {
            float valueX = RightAlignedX(88f, 16f);
            float textRightMargin = 24f;
            return Mathf.Max(150f, valueX - textRightMargin);
        }

        /// <summary>
        /// The height is the install button's y plus its 40 height and 16 bottom padding, and is at
        /// least FirmwareUpdateNoticeHeight.
        /// </summary>
        private float ResolveFirmwareUpdateNoticeHeight()
        {
            List<string> notes = BuildFirmwareUpdateDisplayNotes();
            return Mathf.Max(
                FirmwareUpdateNoticeHeight,
                ResolveFirmwareUpdateInstallButtonY(notes) + 40f + 16f);
        }

        /// <summary>
        /// The button sits 16 below the bottom of the notes card, which starts at 111.
        /// </summary>
        private float ResolveFirmwareUpdateInstallButtonY(List<string> notes)
        {
            const float notesCardY = 111f;
            const float installButtonBottomPadding = 16f;
            return notesCardY + ResolveFirmwareUpdateNotesCardHeight(notes) + installButtonBottomPadding;
        }

        /// <summary>
        /// A null list counts as empty, which gives 40 + 14 = 54, raised to the 136 floor. For
        /// example, three notes of heights 20, 34 and 20 give 40 + 20 + 8 + 34 + 8 + 20 + 14 = 144.
        /// Six notes with four visible at 20 each give 40 + 80 + 24, plus 8 and 16 for the
        /// more-changes line, plus 14, which is 182.
        /// </summary>
        private float ResolveFirmwareUpdateNotesCardHeight(List<string> notes)
        {
            List<string> safeNotes = notes ?? new List<string>();
            const float bulletStartY = 40f;
            const float bulletGap = 8f;
            const float bottomPadding = 14f;
            float height = bulletStartY;
            int visibleNoteCount = Mathf.Min(4, safeNotes.Count);
            for (int i = 0; i < visibleNoteCount; i++)
            {
                height += ResolveFirmwareBulletHeight(safeNotes[i]);
                if (i < visibleNoteCount - 1)
                {
                    height += bulletGap;
                }
            }

            if (safeNotes.Count > visibleNoteCount)
            {
                if (visibleNoteCount > 0)
                {
                    height += bulletGap;
                }

                height += 16f;
            }

            return Mathf.Max(136f, height + bottomPadding);
        }

        /// <summary>
        /// Estimates up to two lines at size 12 and gives each FirmwareBulletLineHeight, plus 2.
        /// The result is never below FirmwareBulletMinHeight.
        /// </summary>
        private float ResolveFirmwareBulletHeight(string text)
        {
            int lineCount = EstimateWrappedLineCount(
                text,
                ResolveFirmwareBulletTextWidth(),
                12f,
                2);
            return Mathf.Max(FirmwareBulletMinHeight, lineCount * FirmwareBulletLineHeight + 2f);
        }

        /// <summary>
        /// The width is the content width less 68, with a floor of 120. The bullets, the
        /// more-changes line and their height estimates all use this same width.
        /// </summary>
        private float ResolveFirmwareBulletTextWidth()
        {
            const float bulletTextPadding = 68f;
            return Mathf.Max(120f, contentWidth - bulletTextPadding);
        }

        /// <summary>
        /// Never returns an empty list. When the release has no bullet lines, one fallback note is
        /// added, so the notice always draws at least one bullet.
        /// </summary>
        private List<string> BuildFirmwareUpdateDisplayNotes()
        {
            List<string> notes = BuildLatestFirmwareBulletLines(latestFirmwareRelease);
            if (notes.Count == 0)
            {
                notes.Add("Release notes were not provided");
            }

            return notes;
        }
    }
}
