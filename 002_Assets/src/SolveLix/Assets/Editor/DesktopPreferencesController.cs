/*
 * Builds the desktop preferences screen's app update, notification, support, privacy and feedback
 * sections as Unity UI objects under a parent RectTransform, using shared helpers for text, rows,
 * icons and dividers. Each section method takes the top y and returns the y where the next section
 * starts, so a caller stacks them by passing each result into the next call. Layout varies with
 * the fields appUpdateDetailsExpanded and appFeedbackType. The feedback form binds its inputs to
 * draft fields and caches its submit and status controls in fields that it overwrites on every
 * build.
 */
using System;
using System.Collections.Generic;
using MPUIKIT;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class DesktopPreferencesController : MonoBehaviour
{
    /// <summary>
    /// Stacks the section header, a notice banner with a check button, a history header and the
    /// release info card. The returned y depends on appUpdateDetailsExpanded, so expanding the card
    /// pushes every later section down.
    /// </summary>
    private float AddAppUpdatesSection(RectTransform parent, float y)
    {
        y = AddSectionHeader(parent, y, "App Updates", "Manage how Quarira Scent Studio receives and installs updates");
        // 15.59375 below the header is the same gap the notification, support and privacy sections
        // use before their first container.
        RectTransform banner = CreateNoticeCard(parent, "App Update Notice Banner", y + 15.59375f, 73f, SuccessColor);
        CreateCheckCircleIcon(banner, "App Update Success Icon", new Vector2(16f, 24.5f), SuccessColor);
        SetTopLeft(CreateText("App Update Banner Title", banner, "You're up to date", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium).rectTransform, 420f, 20f, 52f, 17f);
        SetTopLeft(CreateText("App Update Banner Details", banner, BuildAppVersionLine(), 12f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular).rectTransform, 420f, RowSwitchKnobSize, 52f, 39f);
        Button checkButton = CreateSmallButton(banner, "Check App Updates Button", "Check for updates", new Vector2(568f, 16.5f), new Vector2(176f, RowSwitchTrackWidth), false);
        AddOutlineRect(checkButton.GetComponent<RectTransform>(), "Check App Updates Border", new Vector2(176f, RowSwitchTrackWidth), Vector2.zero, TextSecondary, 1f);
        // The search includes inactive children, and the null check lets a button without a text
        // child keep its default look. The label is set left aligned and inset to x=47, which
        // leaves the left part of the button free for the refresh icon added below.
        TMP_Text checkLabel = checkButton.GetComponentInChildren<TMP_Text>(true);
        if (checkLabel != null)
        {
            checkLabel.fontSize = 12f;
            checkLabel.color = TextSecondary;
            checkLabel.alignment = TextAlignmentOptions.Left;
            SetTopLeft(checkLabel.rectTransform, 116f, RowSwitchKnobSize, 47f, 11f);
        }
        AddRefreshIcon(checkButton.GetComponent<RectTransform>(), TextSecondary);
        checkButton.onClick.AddListener(HandleAppUpdateCheckClicked);
        // 73-high banner starting at y+15.59375 ends at y+88.59375; this header starts 16 below
        // that, at y+104.59375.
        SetTopLeft(CreateText("Recent App Update History Header", parent, "Latest App Update Details", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium).rectTransform, ContentWidth, 20f, 0f, y + 104.59375f);
        // Header top 104.59375 plus its 20 height plus an 11.59375 gap gives the card top of
        // 136.1875.
        float cardY = y + 136.1875f;
        AddAppUpdateInfoCard(parent, cardY, ResolveLatestAppRelease(), appUpdateDetailsExpanded);
        // Uses the same two height constants as AddAppUpdateInfoCard, so the returned y lands
        // exactly at the card's bottom edge.
        return cardY + (appUpdateDetailsExpanded ? FirmwareHistoryExpandedHeight : FirmwareHistoryCollapsedHeight);
    }
    /// <summary>
    /// Draws the release card for a release that may be null; every text comes from the Build*Text
    /// helpers, which supply placeholders, so a null release still gives a complete card.
    /// </summary>
    private void AddAppUpdateInfoCard(RectTransform parent, float y, QuariraAppReleaseInfo.AppReleaseEntry release, bool expanded)
    {
        RectTransform info = CreateInfoCard(parent, "App Update Info Card", y, expanded ? FirmwareHistoryExpandedHeight : FirmwareHistoryCollapsedHeight);
        AddFirmwareHistoryCheckIcon(info, new Vector2(16f, 21f), SuccessColor);
        SetTopLeft(CreateText("App Update Version", info, BuildAppUpdateVersionText(release), 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium).rectTransform, 185, 20f, 48f, 13f);
        SetTopLeft(CreateText("App Update Details", info, BuildAppUpdateTitleText(release), 12f, InfoIconColor, FontStyles.Normal, DesktopTypographyWeight.Regular).rectTransform, 360f, RowSwitchKnobSize, 48f, 34f);
        TMP_Text date = CreateText("App Update Date", info, BuildAppUpdateDateText(release), 12f, InfoIconColor, FontStyles.Normal, DesktopTypographyWeight.Regular);
        date.alignment = TextAlignmentOptions.Left;
        SetTopLeft(date.rectTransform, 112f, RowSwitchKnobSize, 604f, 23f);
        AddChevronDownIcon(info, new Vector2(726f, 22f), InfoIconColor, expanded);
        // The hit area only covers the collapsed-height strip, so only the header row toggles, not
        // the expanded notes. A Button needs a graphic to catch raycasts, hence the image with
        // alpha 0 and raycastTarget on; Transition.None stops the invisible image from tinting.
        RectTransform hitArea = CreateRect("App Update Header Toggle", info, new Vector2(ContentWidth, FirmwareHistoryCollapsedHeight), Vector2.zero);
        Image hitImage = hitArea.gameObject.AddComponent<Image>();
        hitImage.color = new Color(1f, 1f, 1f, 0f);
        hitImage.raycastTarget = true;
        Button button = hitArea.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.None;
        button.targetGraphic = hitImage;
        button.onClick.AddListener(ToggleAppUpdateDetailsExpanded);
        // A collapsed card ends here; the divider at 62, the meta line and the bullets exist only
        // when expanded.
        if (!expanded) return;

        AddFullWidthDivider(info, "App Update Details Divider", 62f);
        SetTopLeft(CreateText("App Update Meta", info, BuildAppUpdateMetaText(release), 12f, InfoIconColor, FontStyles.Normal, DesktopTypographyWeight.Regular).rectTransform, 520f, RowSwitchKnobSize, 17f, 83f);
        List<string> bullets = BuildAppUpdateBulletLines(release);
        // Bullets are 24 apart from 116; with the three-line cap in BuildAppUpdateBulletLines the
        // rows sit at 116, 140 and 164.
        for (int i = 0; i < bullets.Count; i++) AddAppUpdateBullet(info, 116f + i * 24f, bullets[i]);
    }
    /// <summary>
    /// One change-log row: a 5x5 accent dot at (17,6) with the text starting at x=33, right of the
    /// dot.
    /// </summary>
    private void AddAppUpdateBullet(RectTransform parent, float y, string text)
    {
        RectTransform row = CreateRect("App Update Bullet Row", parent, new Vector2(ContentWidth, RowSwitchKnobSize), new Vector2(0f, y));
        AddCircleImage(CreateRect("App Update Bullet", row, new Vector2(5f, 5f), new Vector2(17f, 6f)).gameObject, AccentColor, false);
        SetTopLeft(CreateText("App Update Bullet Text", row, text, 12f, InfoIconColor, FontStyles.Normal, DesktopTypographyWeight.Regular).rectTransform, 690, RowSwitchKnobSize, 33f, 0f);
    }
    /// <summary>
    /// Reads the provider on each call, so a rebuild shows whatever release it holds at that
    /// moment, and stores the result in latestAppRelease as a side effect.
    /// </summary>
    private QuariraAppReleaseInfo.AppReleaseEntry ResolveLatestAppRelease()
    {
        latestAppRelease = QuariraAppReleaseInfoProvider.LatestRelease;
        return latestAppRelease;
    }
    private string BuildAppUpdateVersionText(QuariraAppReleaseInfo.AppReleaseEntry release)
    {
        // A null release becomes an empty string before cleaning; an empty cleaned value falls
        // back to placeholder text, as do the title, date and type helpers below.
        string version = CleanReleaseDisplayText(release == null ? string.Empty : release.Version);
        return string.IsNullOrEmpty(version) ? "Latest app update" : version;
    }
    private string BuildAppUpdateTitleText(QuariraAppReleaseInfo.AppReleaseEntry release)
    {
        string title = CleanReleaseDisplayText(release == null ? string.Empty : release.Title);
        return string.IsNullOrEmpty(title) ? "Latest Quarira Scent Studio update" : title;
    }
    private string BuildAppUpdateDateText(QuariraAppReleaseInfo.AppReleaseEntry release)
    {
        string date = CleanReleaseDisplayText(release == null ? string.Empty : release.ReleaseDate);
        return string.IsNullOrEmpty(date) ? "--" : date;
    }
    private string BuildAppUpdateMetaText(QuariraAppReleaseInfo.AppReleaseEntry release)
    {
        string type = CleanReleaseDisplayText(release == null ? string.Empty : release.ReleaseType);
        // The prefix is always added; for example an empty ReleaseType yields "Type: App update".
        return "Type: " + (string.IsNullOrEmpty(type) ? "App update" : type);
    }
    /// <summary>
    /// Keeps change-log entries in order, skipping ones that clean to empty, and stops once three
    /// are collected. For example entries "", "Fix A", "Fix B", "Fix C", "Fix D" give Fix A, Fix B,
    /// Fix C, because the blank one is not counted.
    /// </summary>
    private List<string> BuildAppUpdateBulletLines(QuariraAppReleaseInfo.AppReleaseEntry release)
    {
        var bullets = new List<string>();
        if (release != null && release.ChangeLog != null)
        {
            for (int i = 0; i < release.ChangeLog.Count && bullets.Count < 3; i++)
            {
                string bullet = CleanReleaseNoteLine(release.ChangeLog[i]);
                if (!string.IsNullOrEmpty(bullet)) bullets.Add(bullet);
            }
        }
        // The list is never returned empty, so an expanded card always has at least one bullet
        // row.
        if (bullets.Count == 0) bullets.Add("Release notes have not been added for this app version.");
        return bullets;
    }
    /// <summary>
    /// Four toggle rows: the first is 72.78125 high and the rest 65.78125, so tops run 0, 72.78125,
    /// 138.5625, 204.34375 and end at 270.125, the container height. There is no divider between
    /// the first two rows. Getters are lambdas that read preferencesService when called rather than
    /// copying the current value; setters are passed as method groups.
    /// </summary>
    private float AddNotificationSettingsSection(RectTransform parent, float y)
    {
        y = AddSectionHeader(parent, y, "Notification Settings", "Control which alerts and updates you receive from Quarira Scent Studio");
        RectTransform rows = CreateRect("Notification Settings Container", parent, new Vector2(ContentWidth, 270.125f), new Vector2(0f, y + 15.59375f));
        AddAppToggleRow(rows, 0f, 72.78125f, "Enable Notifications", "Notifications are on", AppPreferenceIconKind.Bell, () => preferencesService.NotificationsEnabled, preferencesService.SetNotificationsEnabled, true);
        AddAppToggleRow(rows, 72.78125f, 65.78125f, "Product & Device Updates", "Firmware updates, new scent cassettes, and device health", AppPreferenceIconKind.Package, () => preferencesService.ProductDeviceUpdatesNotificationsEnabled, preferencesService.SetProductDeviceUpdatesNotificationsEnabled, false);
        AddFullWidthDivider(rows, "Product Updates Divider", 138.5625f);
        AddAppToggleRow(rows, 138.5625f, 65.78125f, "Content & Experiences", "New compatible games, scent experiences, teasers and trailers for upcoming content", AppPreferenceIconKind.Sparkles, () => preferencesService.ContentExperiencesNotificationsEnabled, preferencesService.SetContentExperiencesNotificationsEnabled, false);
        AddFullWidthDivider(rows, "Content Experiences Divider", 204.34375f);
        AddAppToggleRow(rows, 204.34375f, 65.78125f, "News & Promotions", "Nimbral news, updates, promotions", AppPreferenceIconKind.Megaphone, () => preferencesService.NewsPromotionsNotificationsEnabled, preferencesService.SetNewsPromotionsNotificationsEnabled, false);
        // 15.59375 gap plus the 270.125 container; the next section starts right at the
        // container's bottom edge.
        return y + 285.71875f;
    }
    /// <summary>
    /// Six 67-high rows fill the 402 container, with dividers at each multiple of 67 from 67 to
    /// 335. The privacy section is placed at y+433.59375, which is 15.59375 + 402 + 16.
    /// </summary>
    private float AddGeneralSettingsSection(RectTransform parent, float y)
    {
        y = AddSectionHeader(parent, y, "Support & Community", "One-stop shop for information");
        float groupY = y + 15.59375f;
        RectTransform rows = CreateRect("General Settings Container", parent, new Vector2(ContentWidth, 402f), new Vector2(0f, groupY));
        AddAppActionRow(rows, 0f, "Visit Our Website", "Learn more about Quarira products and services", "nimbral.example", AppPreferenceIconKind.Globe, () => OpenExternalUrl("Website", "https://www.nimbral.example/"));
        AddFullWidthDivider(rows, "Website Divider", 67f);
        AddSocialRow(rows, 67f);
        AddFullWidthDivider(rows, "Follow Us Divider", 134f);
        AddAppActionRow(rows, 134f, "Terms of Service", "Review our terms of service", "View", AppPreferenceIconKind.Document, () => OpenKnownLegalUrl("Terms of Service", TermsAndConditionsUrl));
        AddFullWidthDivider(rows, "Terms of Service Divider", 201f);
        AddAppActionRow(rows, 201f, "Health & Safety", "Review health and safety information", "View", AppPreferenceIconKind.Document, () => OpenExternalUrl("Health & Safety", "https://nimbral.example/pages/health-safety"));
        AddFullWidthDivider(rows, "App Version Divider", 268f);
        AddAppVersionRow(rows, 268f);
        AddFullWidthDivider(rows, "Support ID Divider", 335f);
        AddSupportIdRow(rows, 335f);
        // AddPrivacyAndDataSection returns no height, so the fixed y+715.75 returned below must
        // already include the privacy rows and notice; changing that layout means updating this
        // offset too.
        AddPrivacyAndDataSection(parent, y + 433.59375f);
        // Runs after AddSupportIdRow has created the support ID row.
        EnsureSupportIdLoaded();
        return y + 715.75f;
    }
    /// <summary>
    /// Two 65.78125-high toggles fill the 131.5625 container; the notice starts at rowsY+163.15625,
    /// which is 15.59375 + 131.5625 + 16.
    /// </summary>
    private void AddPrivacyAndDataSection(RectTransform parent, float y)
    {
        float rowsY = AddSectionHeader(parent, y, "Privacy & Data", "Control what data is shared to improve your experience and Quarira's services, products, and experiences");
        RectTransform rows = CreateRect("Privacy Data Container", parent, new Vector2(ContentWidth, 131.5625f), new Vector2(0f, rowsY + 15.59375f));
        AddAppToggleRow(rows, 0f, 65.78125f, "Usage Analytics", "Share usage data associated with your randomly generated Support ID", AppPreferenceIconKind.Analytics, () => preferencesService.AnalyticsEnabled, preferencesService.SetAnalyticsEnabled, false);
        AddFullWidthDivider(rows, "Usage Analytics Divider", 65.78125f);
        AddAppToggleRow(rows, 65.78125f, 65.78125f, "Crash Reporting", "Automatically send crash reports so we can identify and fix issues", AppPreferenceIconKind.Crash, () => preferencesService.CrashReportsEnabled, preferencesService.SetCrashReportsEnabled, false);
        RectTransform notice = CreateRect("Privacy Data Notice", parent, new Vector2(ContentWidth, 58f), new Vector2(0f, rowsY + 163.15625f));
        MPImageBasic noticeBackground = AddRoundedRectImage(notice.gameObject, new Color32(245, 239, 255, 255), 2f, true);
        noticeBackground.OutlineWidth = 1f;
        noticeBackground.OutlineColor = new Color32(225, 214, 255, 255);
        AddAppPreferenceIcon(notice, AppPreferenceIconKind.Info, new Vector2(17f, 19f), AccentColor);
        TMP_Text noticeText = CreateText("Privacy Data Notice Text", notice, "Usage analytics are associated with a randomly generated Support ID and used solely to improve Quarira Scent Studio and your experience with Nimbral Products. We never sell or share your personal information. Read our Privacy Policy →", 11f, AccentColor, FontStyles.Normal, DesktopTypographyWeight.Regular);
        // The 34-high box may be shorter than the wrapped text; overflow lets the last lines draw
        // past it instead of being cut.
        noticeText.overflowMode = TextOverflowModes.Overflow;
        SetTopLeft(noticeText.rectTransform, 697f, 34f, 47f, 12f);
        // The Button sits on the whole notice card, so a click anywhere on it, not only on the
        // policy phrase, opens the privacy policy.
        Button privacyPolicyButton = notice.gameObject.AddComponent<Button>();
        privacyPolicyButton.targetGraphic = noticeBackground;
        privacyPolicyButton.transition = Selectable.Transition.None;
        privacyPolicyButton.onClick.AddListener(() => OpenKnownLegalUrl("Privacy Policy", PrivacyPolicyUrl));
    }
    /// <summary>
    /// The layout depends on appFeedbackType. Compliment mode drops the severity question and the
    /// steps field, so the related-topics block moves up and the form and section heights switch to
    /// the Compliment constants.
    /// </summary>
    private float AddSendFeedbackSection(RectTransform parent, float y)
    {
        y = AddSectionHeader(parent, y, "Send Feedback", "Help us improve Quarira by sharing your thoughts, reporting issues, or requesting new features");
        bool compliment = appFeedbackType == AppFeedbackType.Compliment;
        float formHeight = compliment ? ComplimentFormHeight : FeedbackFormHeight;
        RectTransform form = CreateRect("Feedback Form", parent, new Vector2(ContentWidth, formHeight), new Vector2(0f, y + 16f));
        SetTopLeft(CreateText("Feedback Type Label", form, "What kind of feedback is this?", 12f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular).rectTransform, ContentWidth, 16f, 0f, 0f);
        AddFeedbackTypePill(form, "Bug Report", AppFeedbackType.BugReport, new Vector2(0f, 24f), new Vector2(106.5f, 34f));
        AddFeedbackTypePill(form, "Feature Request", AppFeedbackType.FeatureRequest, new Vector2(118.5f, 24f), new Vector2(134.5f, 34f));
        AddFeedbackTypePill(form, "General Feedback", AppFeedbackType.GeneralFeedback, new Vector2(265f, 24f), new Vector2(145.25f, 34f));
        AddFeedbackTypePill(form, "Compliment", AppFeedbackType.Compliment, new Vector2(422.25f, 24f), new Vector2(113f, 34f));
        // 78 is where the severity label would sit in compliment mode; otherwise 254 is below the
        // 2x2 severity grid, whose rows start at 102 and 171.75.
        float relatedLabelY = compliment ? 78f : 254f;
        if (!compliment)
        {
            SetTopLeft(CreateText("Feedback Severity Label", form, "How severe is this issue?", 12f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular).rectTransform, ContentWidth, 16f, 0f, 78f);
            AddFeedbackSeverityCard(form, "Low", "Minor issue, doesn't affect usage", AppFeedbackSeverity.Low, new Vector2(0f, 102f));
            AddFeedbackSeverityCard(form, "Medium", "Noticed issue, workaround available", AppFeedbackSeverity.Medium, new Vector2(384f, 102f));
            AddFeedbackSeverityCard(form, "High", "Major problem, blocks important features", AppFeedbackSeverity.High, new Vector2(0f, 171.75f));
            AddFeedbackSeverityCard(form, "Critical", "App crashes or data loss", AppFeedbackSeverity.Critical, new Vector2(384f, 171.75f));
        }
        SetTopLeft(CreateText("Feedback Related Label", form, compliment ? "What is your compliment related to?" : "What is the issue related to?", 12f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular).rectTransform, ContentWidth, 16f, 0f, relatedLabelY);
        SetTopLeft(CreateText("Feedback Related Helper", form, "Select all that apply", 12f, InfoIconColor, FontStyles.Normal, DesktopTypographyWeight.Regular).rectTransform, ContentWidth, 16f, 0f, relatedLabelY + 23f);
        // Six pills share the first line and the seventh wraps 36 below; only the first pill's
        // label changes between modes.
        float topicsTopY = relatedLabelY + 48f;
        AddFeedbackTopicPill(form, compliment ? "Device Experience" : "Crashes / Freezes", new Vector2(0f, topicsTopY), new Vector2(124.5f, 30f));
        AddFeedbackTopicPill(form, "Bluetooth", new Vector2(130.5f, topicsTopY), new Vector2(144.5f, 30f));
        AddFeedbackTopicPill(form, "Scent Playback", new Vector2(281f, topicsTopY), new Vector2(109.5f, 30f));
        AddFeedbackTopicPill(form, "UI / Display", new Vector2(396.5f, topicsTopY), new Vector2(86.75f, 30f));
        AddFeedbackTopicPill(form, "Performance / Speed", new Vector2(489.25f, topicsTopY), new Vector2(143f, 30f));
        AddFeedbackTopicPill(form, "Data Sync", new Vector2(638.25f, topicsTopY), new Vector2(79.75f, 30f));
        AddFeedbackTopicPill(form, "Installation / Updates", new Vector2(0f, topicsTopY + 36f), new Vector2(141.5f, 30f));
        // Cleared on every build so appFeedbackStepsInput stays null in compliment mode instead of
        // keeping the field from an earlier build.
        appFeedbackHappenedInput = null;
        appFeedbackExpectedInput = null;
        appFeedbackStepsInput = null;
        if (compliment)
        {
            appFeedbackHappenedInput = AddFeedbackTextArea(form, "What did you enjoy? *", "Tell us what you enjoyed...", new Vector2(0f, 237f), new Vector2(ContentWidth, 93f));
            appFeedbackExpectedInput = AddFeedbackTextArea(form, "Anything else? (optional)", "Share any additional thoughts...", new Vector2(0f, 374f), new Vector2(ContentWidth, 71f));
            // Compliment mode reuses the happened and expected input fields but binds them to
            // separate compliment drafts, so typed text is kept per mode and switching type does
            // not mix the two.
            ConfigureFeedbackInput(appFeedbackHappenedInput, appComplimentEnjoyedDraft, value => appComplimentEnjoyedDraft = value);
            ConfigureFeedbackInput(appFeedbackExpectedInput, appComplimentAdditionalDraft, value => appComplimentAdditionalDraft = value);
            AddFeedbackSystemInfoCheckboxRow(form, 489f);
            AddAppPreferencesStatusNotice(form, 535f);
        }
        else
        {
            // Inputs are created first and then configured with their stored draft and a setter
            // lambda, so text written back to the draft fields is shown again on the next build.
            appFeedbackHappenedInput = AddFeedbackTextArea(form, "What happened? *", "Describe the issue you encountered...", new Vector2(0f, 413f), new Vector2(ContentWidth, 93f));
            appFeedbackExpectedInput = AddFeedbackTextArea(form, "What did you expect to happen? *", "What should have happened instead...", new Vector2(0f, 550f), new Vector2(ContentWidth, 71f));
            appFeedbackStepsInput = AddFeedbackTextArea(form, "Steps to reproduce (optional)", "1. Go to...\n2. Click on...\n3. Notice that...", new Vector2(0f, 665f), new Vector2(ContentWidth, 93f));
            ConfigureFeedbackInput(appFeedbackHappenedInput, appFeedbackHappenedDraft, value => appFeedbackHappenedDraft = value);
            ConfigureFeedbackInput(appFeedbackExpectedInput, appFeedbackExpectedDraft, value => appFeedbackExpectedDraft = value);
            ConfigureFeedbackInput(appFeedbackStepsInput, appFeedbackStepsDraft, value => appFeedbackStepsDraft = value);
            AddFeedbackSystemInfoCheckboxRow(form, 778f);
            AddAppPreferencesStatusNotice(form, 824f);
        }
        // Each mode offsets its checkbox row, status notice and button by the same amount: 489,
        // 535, 556 versus 778, 824, 845, a difference of 289 in each case.
        Vector2 submitButtonPosition = compliment ? new Vector2(593f, 556f) : new Vector2(593f, 845f);
        Button submitButton = CreateSmallButton(form, "Send Feedback Button", BuildSendFeedbackButtonLabel(), submitButtonPosition, new Vector2(167f, RowSwitchTrackWidth), false);
        // The button, its background image, icon and label are kept in fields for use outside this
        // method; the label field is only reassigned when a text child is found.
        appFeedbackSubmitButton = submitButton;
        appFeedbackSubmitBackgroundImage = submitButton.GetComponent<Image>();
        appFeedbackSubmitIconImage = AddPreferencesIconSprite(submitButton.GetComponent<RectTransform>(), "Send Feedback Icon", "feedback_send", new Vector2(16f, 16f), new Vector2(24f, 12f), TextSecondary);
        TMP_Text submitLabel = submitButton.GetComponentInChildren<TMP_Text>(true);
        if (submitLabel != null)
        {
            submitLabel.fontSize = 12f;
            submitLabel.color = TextSecondary;
            submitLabel.alignment = TextAlignmentOptions.Left;
            SetTopLeft(submitLabel.rectTransform, 114f, RowSwitchKnobSize, 46f, 11f);
            appFeedbackSubmitLabelText = submitLabel;
        }
        submitButton.onClick.AddListener(HandleSendFeedbackClicked);
        return y + (compliment ? ComplimentSectionHeight : FeedbackSectionHeight);
    }
    /// <summary>
    /// The whole row is a Button that flips includeFeedbackSystemInfo. It changes the flag directly
    /// rather than through the binding's setter, then calls Refresh. The checkmark is also
    /// registered in switchBindings with a getter and setter on the same flag.
    /// </summary>
    private void AddFeedbackSystemInfoCheckboxRow(RectTransform parent, float y)
    {
        RectTransform row = CreateRect("Feedback System Info Checkbox Row", parent, new Vector2(ContentWidth, 64f), new Vector2(0f, y));
        MPImageBasic rowBackground = AddRoundedRectImage(row.gameObject, new Color32(239, 234, 255, 255), 4f, true);
        rowBackground.OutlineColor = new Color32(224, 214, 255, 255);
        rowBackground.OutlineWidth = 1f;
        Button rowButton = row.gameObject.AddComponent<Button>();
        rowButton.targetGraphic = rowBackground;
        rowButton.transition = Selectable.Transition.ColorTint;
        // The box is RowSwitchKnobSize square at (12,13); the 16x16 checkmark is inset by 1 at its
        // top left.
        RectTransform checkbox = CreateRect("System Info Checkbox", row, new Vector2(RowSwitchKnobSize, RowSwitchKnobSize), new Vector2(12f, 13f));
        AddCheckboxOutline(checkbox, "System Info Checkbox Outline", new Vector2(RowSwitchKnobSize, RowSwitchKnobSize), Vector2.zero, AccentColor);
        GameObject checkmark = CreateCheckboxCheckmark(checkbox, 16f, AccentColor);
        SetTopLeft(checkmark.GetComponent<RectTransform>(), 16f, 16f, 1f, 1f);
        SetTopLeft(CreateText("System Info Title", row, "Include system information", 12f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium).rectTransform, 680f, 16f, 39f, 12f);
        TMP_Text details = CreateText("System Info Details", row, "Includes app, device and connection details, plus your Support ID so we can correlate this report with diagnostic data.", 11f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        details.overflowMode = TextOverflowModes.Overflow;
        SetTopLeft(details.rectTransform, 690f, 28f, 39f, 35f);
        switchBindings.Add(new SwitchBinding
        {
            Checkmark = checkmark,
            Getter = () => includeFeedbackSystemInfo,
            Setter = value => includeFeedbackSystemInfo = value
        });
        rowButton.onClick.AddListener(() =>
        {
            includeFeedbackSystemInfo = !includeFeedbackSystemInfo;
            Refresh();
        });
    }
    /// <summary>
    /// Builds the status card hidden, with empty title and details, for other code to fill and
    /// show. Each call overwrites appPreferencesStatusCard and the two text fields, so only the
    /// most recently built notice is reachable through them.
    /// </summary>
    private void AddAppPreferencesStatusNotice(RectTransform parent, float y)
    {
        appPreferencesStatusCard = CreateRect("App Preferences Status Notice", parent, new Vector2(ContentWidth, AppPreferencesStatusNoticeHeight), new Vector2(0f, y));
        appPreferencesStatusCard.gameObject.AddComponent<Image>().color = Color.white;
        // Raycasts are turned off on the card and its accent so the hidden or shown notice never
        // blocks clicks on controls beneath it.
        appPreferencesStatusCard.GetComponent<Image>().raycastTarget = false;
        Outline cardOutline = appPreferencesStatusCard.gameObject.AddComponent<Outline>();
        cardOutline.effectColor = BorderColor;
        // An offset of (1,-1) draws the outline shifted one unit right and one down, giving a
        // border heavier on those sides.
        cardOutline.effectDistance = new Vector2(1f, -1f);
        // 4-wide strip the full notice height at the card's left edge, in WarningColor.
        Image accent = CreateRect("Accent", appPreferencesStatusCard, new Vector2(4f, AppPreferencesStatusNoticeHeight), Vector2.zero).gameObject.AddComponent<Image>();
        accent.color = WarningColor;
        accent.raycastTarget = false;
        appPreferencesStatusTitleText = CreateText("Status Title", appPreferencesStatusCard, string.Empty, 13f, TextPrimary, FontStyles.Bold, DesktopTypographyWeight.Regular);
        SetTopLeft(appPreferencesStatusTitleText.rectTransform, 710f, RowSwitchKnobSize, RowSwitchKnobSize, 10f);
        appPreferencesStatusDetailsText = CreateText("Status Details", appPreferencesStatusCard, string.Empty, 12f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        appPreferencesStatusDetailsText.overflowMode = TextOverflowModes.Overflow;
        SetTopLeft(appPreferencesStatusDetailsText.rectTransform, 720f, 32f, RowSwitchKnobSize, 32f);
        appPreferencesStatusCard.gameObject.SetActive(false);
    }
}
