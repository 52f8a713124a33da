/*
 * Builds the firmware, device information, connectivity, LED, sleep timer, calibration and device
 * management sections of the desktop preferences page. Each Add…Section method takes the parent
 * content rect and a running y offset. It draws a section header, then places its cards at fixed
 * offsets below that header. It stores the labels, icons and buttons it creates in fields so other
 * parts of the class can update them, and it returns the y at which the next section should begin.
 * Choice buttons and toggles get two delegates: one reads the current value from
 * preferencesService and one writes it. The firmware history and sleep timer sections set their
 * height from state flags read at build time.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using MPUIKIT;

public partial class DesktopPreferencesController : MonoBehaviour
{
    /// <summary>
    /// Stacks a header, a 73-high notice banner at y+16, a "Latest Firmware Details" label at y+104
    /// and the history card at y+136. Example: with y = 0 and history collapsed, it returns 136 +
    /// FirmwareHistoryCollapsedHeight.
    /// </summary>
    private float AddFirmwareSection(RectTransform parent, float y) {
        y = AddSectionHeader(parent, y, "Firmware Updates", "Keep your Quarira device running with the latest performance and stability improvements");
        RectTransform noticeBanner = CreateNoticeCard(parent, "Preferences Update Notice Banner", y + 16f, 73f, SuccessColor);
        // The status dot is found by its child name, so renaming it inside CreateNoticeCard would
        // leave updateBannerMarkerImage null. The null check keeps a missing child from throwing.
        updateBannerBackgroundImage = noticeBanner.GetComponent<Image>(); Transform noticeMark = noticeBanner.Find("Notice Status Dot"); updateBannerMarkerImage = noticeMark != null ? noticeMark.GetComponent<MPImageBasic>() : null;
        // The spinner and the success icon share the point (16, 24.5), so they overlap. Both are
        // kept in fields so each one's visibility can be set separately.
        updateBannerSpinnerRoot = CreateSpinnerIcon(noticeBanner, "Update Banner Spinner", new Vector2(16f, 24.5f), AccentColor); updateBannerSuccessIconRoot = CreateCheckCircleIcon(noticeBanner, "Update Banner Success Icon", new Vector2(16f, 24.5f), SuccessColor);
        updateBannerTitleText = CreateText("Update Banner Title", noticeBanner, "You're up to date", 15f, TextPrimary, FontStyles.Bold); SetTopLeft(updateBannerTitleText.rectTransform, 410f, 20f, 44f, 14f);
        updateBannerDetailsText = CreateText("Update Banner Details", noticeBanner, "Current firmware version is ready for use.", 13f, TextSecondary); SetTopLeft(updateBannerDetailsText.rectTransform, 496f, RowSwitchKnobSize, 44f, RowSwitchTrackWidth);
        checkUpdatesButton = CreateSmallButton(noticeBanner, "Check Updates", "Check for updates", new Vector2(568f, 16.5f), new Vector2(176f, RowSwitchTrackWidth), false);
        AddOutlineRect(checkUpdatesButton.GetComponent<RectTransform>(), "Check Updates Border", new Vector2(176f, RowSwitchTrackWidth), Vector2.zero, TextSecondary);
        // Passing true lets the search include inactive children. The null check skips the label
        // restyle if the button has no TMP_Text.
        TMP_Text checkUpdatesLabel = checkUpdatesButton.GetComponentInChildren<TMP_Text>(true);
        if (checkUpdatesLabel != null) { checkUpdatesLabel.fontSize = 12f; checkUpdatesLabel.color = TextSecondary; checkUpdatesLabel.alignment = TextAlignmentOptions.Left; SetTopLeft(checkUpdatesLabel.rectTransform, 116f, RowSwitchKnobSize, 47f, 11f); }
        AddRefreshIcon(checkUpdatesButton.GetComponent<RectTransform>(), TextSecondary);
        checkUpdatesButton.onClick.AddListener(StartFirmwareCheck);
        SetTopLeft(CreateText("Update Status Header", parent, "Latest Firmware Details", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium).rectTransform, ContentWidth, RowSwitchTrackHeight, 0f, y + 104f);
        // Both the returned offset and AddFirmwareHistoryCard read firmwareHistoryExpanded, so the
        // space reserved always matches the card height drawn.
        float cardY = y + 136f; AddFirmwareHistoryCard(parent, "Firmware History Card", cardY, firmwareHistoryExpanded); return cardY + (firmwareHistoryExpanded ? FirmwareHistoryExpandedHeight : FirmwareHistoryCollapsedHeight);
    }
    /// <summary>
    /// Always draws the check icon, the version, title and date texts, the chevron and a header
    /// click area. The divider, meta text and bullet rows are added only when expanded is true.
    /// </summary>
    private void AddFirmwareHistoryCard(RectTransform parent, string name, float y, bool expanded) {
        RectTransform card = CreateInfoCard(parent, name, y, expanded ? FirmwareHistoryExpandedHeight : FirmwareHistoryCollapsedHeight);
        AddFirmwareHistoryCheckIcon(card, new Vector2(16f, 21f), SuccessColor); latestFirmwareVersionText = CreateText("Latest Firmware Version", card, BuildLatestFirmwareVersionText(), 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium); SetTopLeft(latestFirmwareVersionText.rectTransform, 185f, 20f, DesktopPreferencesScrollSensitivity, 13f);
        latestFirmwareTitleText = CreateText("Latest Firmware Details", card, BuildLatestFirmwareTitleText(), 12f, InfoIconColor); SetTopLeft(latestFirmwareTitleText.rectTransform, 360f, RowSwitchKnobSize, DesktopPreferencesScrollSensitivity, 34f);
        latestFirmwareDateText = CreateText("Latest Firmware Date", card, BuildLatestFirmwareDateText(), 12f, InfoIconColor); SetTopLeft(latestFirmwareDateText.rectTransform, 112f, RowSwitchKnobSize, 604f, 23f); latestFirmwareDateText.alignment = TextAlignmentOptions.Left;
        // The chevron points up when the card is expanded, which shows that a click will collapse
        // it.
        AddChevronDownIcon(card, new Vector2(726f, RowSwitchTrackHeight), InfoIconColor, expanded);
        // The image is fully transparent (alpha 0) but keeps raycastTarget on, so it catches
        // clicks without being seen. It is ContentWidth by the collapsed height, so only the
        // header strip toggles the card, not the expanded body.
        Component historyHeaderToggleComponent = CreateRect("Firmware History Header Toggle", card, new Vector2(ContentWidth, FirmwareHistoryCollapsedHeight), Vector2.zero); var historyHeaderImage = historyHeaderToggleComponent.gameObject.AddComponent<Image>(); historyHeaderImage.color = new Color(1f, 1f, 1f, 0f); historyHeaderImage.raycastTarget = true;
        // Transition.None stops the button from tinting its invisible target graphic on hover or
        // press.
        Button historyHeaderButton = historyHeaderToggleComponent.gameObject.AddComponent<Button>(); historyHeaderButton.transition = Selectable.Transition.None; historyHeaderButton.targetGraphic = historyHeaderImage;
        historyHeaderButton.onClick.AddListener(ToggleFirmwareHistoryExpanded);
        // When collapsed, the method returns here, so latestFirmwareMetaText and the bullet
        // bindings are not created in this pass.
        if (!expanded) return;
        AddFullWidthDivider(card, "Firmware History Divider", 62f);
        latestFirmwareMetaText = CreateText("Latest Firmware Meta", card, BuildLatestFirmwareMetaText(), 12f, InfoIconColor); SetTopLeft(latestFirmwareMetaText.rectTransform, 520f, RowSwitchKnobSize, 17f, 83f);
        // Adds three empty rows at y 116, 140 and 164, 24 apart. They are appended to
        // latestFirmwareBulletBindings, which is not cleared here.
        // RefreshLatestFirmwareDetailsCard runs right after to fill them.
        for (int i = 0; i < 3; i++) { latestFirmwareBulletBindings.Add(AddFirmwareHistoryBullet(card, 116f + i * 24f, string.Empty)); }
        RefreshLatestFirmwareDetailsCard();
    }
    /// <summary>
    /// Creates a full-width row with a 5×5 accent dot at (17, 6) and a 690-wide text starting at x
    /// 33. It returns both the row and the text so a caller can set the text or hide the row.
    /// </summary>
    private FirmwareBulletBinding AddFirmwareHistoryBullet(RectTransform parent, float y, string text) { RectTransform row = CreateRect("Latest Firmware Bullet Row", parent, new Vector2(ContentWidth, RowSwitchKnobSize), new Vector2(0f, y)); AddCircleImage(CreateRect("Latest Firmware Bullet", row, new Vector2(5f, 5f), new Vector2(17f, 6f)).gameObject, AccentColor, false); TMP_Text valueText = CreateText("Latest Firmware Bullet Text", row, text, 12f, InfoIconColor); SetTopLeft(valueText.rectTransform, 690f, RowSwitchKnobSize, 33f, 0f); return new FirmwareBulletBinding { Row = row, Text = valueText }; }
    /// <summary>
    /// Prefers the "firmware_history_badge" sprite and returns as soon as AddPreferencesIconSprite
    /// gives a non-null image. Otherwise it draws a fallback: a 16px circle inset by 2 and two
    /// white strokes at -45° and 45° forming a check.
    /// </summary>
    private void AddFirmwareHistoryCheckIcon(RectTransform parent, Vector2 position, Color color) { if (AddPreferencesIconSprite(parent, "Firmware History Check Icon", "firmware_history_badge", new Vector2(20f, 20f), position, color) != null) { return; } RectTransform icon = CreateRect("Firmware History Check Icon", parent, new Vector2(20f, 20f), position); AddCircleImage(CreateRect("Firmware History Check Circle", icon, new Vector2(16f, 16f), new Vector2(2f, 2f)).gameObject, color, false); AddIconStrokeCentered(icon, "Firmware History Check Short Stroke", Color.white, new Vector2(8.2f, 10.8f), new Vector2(1.5f, 5f), -45f); AddIconStrokeCentered(icon, "Firmware History Check Long Stroke", Color.white, new Vector2(12.2f, 9.2f), new Vector2(1.5f, 8f), 45f); }
    /// <summary>
    /// The sprite path converts the top-left position to a center by adding half the sprite size.
    /// "Up" reuses the down sprite rotated 180°. The stroke fallback centers at position + 9, half
    /// of an 18-unit box only if RowSwitchKnobSize is 18, and swaps the stroke angles and moves
    /// them 1 unit up to draw the up chevron.
    /// </summary>
    private void AddChevronDownIcon(RectTransform parent, Vector2 position, Color color, bool up) { Image chevronSpriteIcon = AddPreferencesIconSprite(parent, up ? "Chevron Up" : "Chevron Down", "chevron_down", new Vector2(RowSwitchKnobSize, RowSwitchKnobSize), position, color); if (chevronSpriteIcon != null) { SetCenteredTopLeft(chevronSpriteIcon.rectTransform, chevronSpriteIcon.rectTransform.sizeDelta.x, chevronSpriteIcon.rectTransform.sizeDelta.y, position.x + chevronSpriteIcon.rectTransform.sizeDelta.x * 0.5f, position.y + chevronSpriteIcon.rectTransform.sizeDelta.y * 0.5f); if (up) { chevronSpriteIcon.rectTransform.localEulerAngles = new Vector3(0f, 0f, 180f); } return; } RectTransform icon = CreateRect(up ? "Chevron Up" : "Chevron Down", parent, new Vector2(RowSwitchKnobSize, RowSwitchKnobSize), position); SetCenteredTopLeft(icon, RowSwitchKnobSize, RowSwitchKnobSize, position.x + 9f, position.y + 9f); if (up) { AddIconStrokeCentered(icon, "Chevron Left Stroke", color, new Vector2(6.5f, 8.5f), new Vector2(1.5f, 7f), -45f); AddIconStrokeCentered(icon, "Chevron Right Stroke", color, new Vector2(11.5f, 8.5f), new Vector2(1.5f, 7f), 45f); } else { AddIconStrokeCentered(icon, "Chevron Left Stroke", color, new Vector2(6.5f, 9.5f), new Vector2(1.5f, 7f), 45f); AddIconStrokeCentered(icon, "Chevron Right Stroke", color, new Vector2(11.5f, 9.5f), new Vector2(1.5f, 7f), -45f); } }
    /// <summary>
    /// Each info row is 49 high, starting at 56. With the model row, rows sit at 56, 105, 154, 203
    /// and 252, and 252 + 49 = 301 is the card height. Without it they sit at 56, 105, 154 and 203,
    /// giving 252.
    /// </summary>
    private float AddDeviceInformationSection(RectTransform parent, float y) {
        y = AddSectionHeader(parent, y, "Device Information", "Device details");
        float cardHeight = renderedShowDeviceModel ? 301f : 252f;
        RectTransform card = CreateCard(parent, "Device Information Container", y + 16f, cardHeight);
        AddInfoRow(card, 0f, "Device Name", InfoRowIconKind.DeviceName, out deviceNameValueText);
        // The plain name value is hidden because the rename editor created next takes its place on
        // the same row.
        if (deviceNameValueText != null) { deviceNameValueText.gameObject.SetActive(false); }
        CreateRenameEditor(card, new Vector2(416.5f, 14f), new Vector2(309.5f, 26.1875f));
        // Both fields are cleared before rows are built, so deviceModelValueText stays null when
        // the model row is skipped. manufacturedValueText is not set again in this method.
        deviceModelValueText = null;
        manufacturedValueText = null;
        float rowY = 56f;
        if (renderedShowDeviceModel) { AddDivider(card, rowY); AddInfoRow(card, rowY, "Model", InfoRowIconKind.Model, out deviceModelValueText); rowY += 49f; }
        AddDivider(card, rowY);
        AddInfoRow(card, rowY, "Serial Number", InfoRowIconKind.SerialNumber, out deviceSerialValueText);
        rowY += 49f;
        AddDivider(card, rowY);
        AddInfoRow(card, rowY, "Firmware Version", InfoRowIconKind.FirmwareVersion, out firmwareVersionValueText);
        rowY += 49f;
        AddDivider(card, rowY);
        AddInfoRow(card, rowY, "Last Connected", InfoRowIconKind.LastConnected, out lastConnectedValueText);
        rowY += 49f;
        AddDivider(card, rowY);
        regulatoryCertificationsStatusText = AddRegulatoryRequestRow(card, rowY);
        return y + 16f + cardHeight;
    }
    /// <summary>
    /// The &amp;&amp; chain short-circuits, so deviceVersion is read only when the connection
    /// manager exists and is connected and DeviceStatus.instance is not null.
    /// </summary>
    private static bool ShouldShowReportedDeviceModel() { SELDEREX.ConnectionManager cm = SELDEREX.ConnectionManager.instance; DeviceStatus status = DeviceStatus.instance; return cm != null && cm.isConnected && status != null && IsReportedDeviceInfo(status.deviceVersion); }
    /// <summary>
    /// Places the toggle card at y+16 (132 high), the connected-device card at y+164 (132 high) and
    /// the warning at y+312, then returns y+366.
    /// </summary>
    private float AddConnectivitySection(RectTransform parent, float y) {
        y = AddSectionHeader(parent, y, "Connectivity", "Configure how your Quarira device connects and communicates");
        RectTransform toggles = CreateCard(parent, "Connectivity Toggles", y + 16f, 132f); SetConnectivityTogglesSurface(toggles);
        // Each toggle row gets a lambda that reads the current value and a setter method group on
        // preferencesService.
        AddToggleRow(toggles, 0f, "Bluetooth", "When ON, OSS prioritizes Bluetooth connection to Quarira. Otherwise, a wired connection is required.", () => preferencesService.BluetoothEnabled, preferencesService.SetBluetoothEnabled, ToggleRowIconKind.Bluetooth);
        AddDivider(toggles, 66f); AddToggleRow(toggles, 66f, "Auto-Reconnect", "Automatically reconnect to the last paired Quarira", () => preferencesService.AutoReconnectEnabled, preferencesService.SetAutoReconnectEnabled, ToggleRowIconKind.AutoReconnect);
        RectTransform card = CreateCard(parent, "Connected Device Container", y + 164f, 132f);
        connectedDeviceDot = CreateDot(card, new Vector2(16f, 28f), SuccessColor);
        connectedDeviceTitleText = CreateText("Connected Device", card, "Connected Device", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium); SetTopLeft(connectedDeviceTitleText.rectTransform, 500f, 20f, RowSwitchTrackWidth, 14f);
        connectedDeviceDetailsText = CreateText("Connection Details", card, "No device connected", 12f, InfoIconColor); SetTopLeft(connectedDeviceDetailsText.rectTransform, 560f, RowSwitchKnobSize, RowSwitchTrackWidth, 39f);
        reconnectButton = CreateSmallButton(card, "Reconnect Button", "Reconnect", new Vector2(632f, 17f), new Vector2(108f, 31f), false);
        reconnectButtonBackground = reconnectButton.GetComponent<Image>();
        // The DangerColor outline is created hidden, so it can be switched on later without
        // rebuilding the button.
        reconnectButtonOutline = AddOutlineRect(reconnectButton.GetComponent<RectTransform>(), "Reconnect Button Outline", new Vector2(108f, 31f), Vector2.zero, DangerColor); reconnectButtonOutline.gameObject.SetActive(false);
        reconnectButtonLabelText = reconnectButton.GetComponentInChildren<TMP_Text>(true);
        if (reconnectButtonLabelText != null) { SetTopLeft(reconnectButtonLabelText.rectTransform, 72f, 16f, 31f, 7f); reconnectButtonLabelText.alignment = TextAlignmentOptions.Left; reconnectButtonLabelText.fontSize = 12f; }
        reconnectButtonIconImages = AddConnectionActionIcon(reconnectButton.GetComponent<RectTransform>(), TextPrimary);
        // Clicks go to HandleConnectionActionClicked, not a fixed reconnect call, so the same
        // button can serve whichever connection action the label shows.
        reconnectButton.onClick.AddListener(HandleConnectionActionClicked);
        AddDivider(card, 66f);
        bridgeDot = CreateDot(card, new Vector2(16f, 94f), TextSecondary);
        bridgeTitleText = CreateText("Bridge Connection", card, "Bridge - Not Connected", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium); SetTopLeft(bridgeTitleText.rectTransform, 500f, 20f, RowSwitchTrackWidth, 80f);
        bridgeDetailsText = CreateText("Bridge Details", card, "WebSocket - Not connected", 12f, InfoIconColor); SetTopLeft(bridgeDetailsText.rectTransform, 500f, RowSwitchKnobSize, RowSwitchTrackWidth, 105f);
        // The badge is 88×24 with a corner radius of 12, half its height, which gives it a pill
        // shape.
        RectTransform badge = CreateRect("Bridge Status Badge", card, new Vector2(88f, 24f), new Vector2(654f, 86f));
        bridgeStatusBadgeBackground = AddRoundedRectImage(badge.gameObject, MutedSurface, 12f);
        bridgeStatusBadgeIconImages = AddBridgeStatusIcon(badge, TextSecondary);
        bridgeStatusBadgeText = CreateText("Bridge Status Badge Text", badge, "Offline", 12f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Medium); SetTopLeft(bridgeStatusBadgeText.rectTransform, 88f, RowSwitchKnobSize, 0f, 4f); bridgeStatusBadgeText.alignment = TextAlignmentOptions.Center;
        RectTransform warning = CreateIconNoticeCard(parent, "Connection Warning", y + 312f, false);
        SetTopLeft(CreateText("Connection Warning Text", warning, "Ensure that you have fully quit out of the current Bridged game first before connecting to a new one.", 12f, InfoIconColor).rectTransform, 690f, RowSwitchKnobSize, 47f, 19f);
        return y + 366f;
    }
    /// <summary>
    /// This restyles a card made by CreateCard: it swaps its fill to the root background and turns
    /// off its Outline. Each step is skipped if the component is absent, and a null rect is
    /// ignored.
    /// </summary>
    private static void SetConnectivityTogglesSurface(RectTransform toggles) { if (toggles == null) { return; } Image background = toggles.GetComponent<Image>(); if (background != null) { background.color = DesktopPreferencesRootBackground; } Outline outline = toggles.GetComponent<Outline>(); if (outline != null) { outline.enabled = false; } }
    /// <summary>
    /// The segmented control is 718 wide. Buttons start at x 3, 240 and 477 with widths 237, 237
    /// and 238. That gives 3 + 237 = 240, 240 + 237 = 477 and 477 + 238 = 715, leaving a 3-unit
    /// margin on each side.
    /// </summary>
    private float AddLedSection(RectTransform parent, float y) {
        y = AddSectionHeader(parent, y, "LED Light Settings", "Control the indicator light on your Quarira device");
        RectTransform card = CreateCard(parent, "LED Light Settings Container", y + 16f, 144f); RectTransform dot = CreateRect("LED Status Dot", card, new Vector2(36f, 36f), new Vector2(21f, RowSwitchTrackHeight)); ledStatusDotImage = AddCircleImage(dot.gameObject, AccentColor, false);
        ledModeValueText = CreateText("LED Mode Label", card, "LED is on", 14f, TextPrimary); SetTopLeft(ledModeValueText.rectTransform, 260f, 20f, 71f, 20f); ledBrightnessValueText = CreateText("LED Mode Details", card, "LED brightness for low-light conditions.", 12f, TextSecondary); SetTopLeft(ledBrightnessValueText.rectTransform, 430f, RowSwitchKnobSize, 71f, 45f);
        RectTransform segmented = CreateRect("LED Preset Segmented Control", card, new Vector2(718f, 44f), new Vector2(21f, 80f)); AddRoundedRectImage(segmented.gameObject, ActionRowBorder, 4f);
        // Each choice is marked selected when GetLedPreset equals its preset. Clicking it calls
        // SetLedPreset with the preset and true.
        AddChoiceButton(segmented, "Off", new Vector2(3f, 3f), new Vector2(237f, 38f), () => preferencesService.GetLedPreset() == QuariraLedPreset.Off, () => preferencesService.SetLedPreset(QuariraLedPreset.Off, true), LedChoiceIconKind.Off);
        AddChoiceButton(segmented, "Dim", new Vector2(240f, 3f), new Vector2(237f, 38f), () => preferencesService.GetLedPreset() == QuariraLedPreset.Dim, () => preferencesService.SetLedPreset(QuariraLedPreset.Dim, true), LedChoiceIconKind.Dim);
        AddChoiceButton(segmented, "On", new Vector2(477f, 3f), new Vector2(238f, 38f), () => preferencesService.GetLedPreset() == QuariraLedPreset.On, () => preferencesService.SetLedPreset(QuariraLedPreset.On, true), LedChoiceIconKind.On);
        return y + 160f;
    }
    private float AddSleepTimerSection(RectTransform parent, float y) {
        y = AddSectionHeader(parent, y, "Device Sleep Timer", "Automatically put your Quarira to sleep after a period of inactivity to conserve power");
        // A null preferencesService counts as enabled, so the full-height layout is chosen in that
        // case.
        bool sleepTimerEnabled = preferencesService == null || preferencesService.SleepTimerEnabled;
        // The card is 210 high with the timeout choices and 73 high with only the toggle row. Its
        // fill is set to PageBackground instead of the default card color.
        RectTransform card = CreateCard(parent, "Sleep Timer Container", y + 16f, sleepTimerEnabled ? 210f : 73f); Image cardImage = card.GetComponent<Image>(); if (cardImage != null) { cardImage.color = PageBackground; }
        AddSleepTimerToggleRow(card);
        // When the timer is disabled, the method returns here, skipping the divider, summary and
        // choice tiles.
        if (!sleepTimerEnabled) { return y + 88f; }
        AddFullWidthDivider(card, "Sleep Timer Divider", 71f);
        AddSleepTimeoutSummaryRow(card);
        // Four 173-wide tiles at x 20, 201, 383 and 565 map to 5, 15, 30 and 60 minutes. A tile is
        // selected only when SleepTimeoutMinutes equals its exact value.
        AddSleepTimeoutChoiceTile(card, "5 min", new Vector2(20f, 126f), new Vector2(173f, 64f), () => preferencesService.SleepTimeoutMinutes == 5, () => preferencesService.SetSleepTimeoutMinutes(5, true));
        AddSleepTimeoutChoiceTile(card, "15 min", new Vector2(201f, 126f), new Vector2(173f, 64f), () => preferencesService.SleepTimeoutMinutes == 15, () => preferencesService.SetSleepTimeoutMinutes(15, true));
        AddSleepTimeoutChoiceTile(card, "30 min", new Vector2(383f, 126f), new Vector2(173f, 64f), () => preferencesService.SleepTimeoutMinutes == 30, () => preferencesService.SetSleepTimeoutMinutes(30, true));
        AddSleepTimeoutChoiceTile(card, "1 hour", new Vector2(565f, 126f), new Vector2(173f, 64f), () => preferencesService.SleepTimeoutMinutes == 60, () => preferencesService.SetSleepTimeoutMinutes(60, true));
        return y + 226f;
    }
    /// <summary>
    /// Places the status notice at y+16, the 163-high calibration card at y+86 and the warning at
    /// y+265, then returns y+319.
    /// </summary>
    private float AddCalibrationSection(RectTransform parent, float y) {
        y = AddSectionHeader(parent, y, "Calibration Settings", "Select the level and click calibrate. If you can smell all three, your Quarira is calibrated.");
        RectTransform status = CreateIconNoticeCard(parent, "Calibration Status", y + 16f, true);
        // The status line starts from BuildDesktopLastCalibrationSummary. It is kept in
        // calibrationStatusText so it can be replaced after a calibration.
        calibrationStatusText = CreateText("Calibration Date", status, BuildDesktopLastCalibrationSummary(), 12f, InfoIconColor); SetTopLeft(calibrationStatusText.rectTransform, 690f, RowSwitchKnobSize, 47f, 19f);
        RectTransform calibration = CreateRoundedCard(parent, "Calibration Function", y + 86f, 163f, 12f, PageBackground, ActionRowBorder);
        AddCalibrationHeaderIcon(calibration);
        // The body text starts from preferencesService.BuildCalibrationIntensitySummary and is
        // kept in a field so it can change when another level is chosen.
        SetTopLeft(CreateText("Calibration Title", calibration, "Scent Intensity", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium).rectTransform, 560f, 20f, 70f, 20f); calibrationIntensityValueText = CreateText("Calibration Body", calibration, preferencesService.BuildCalibrationIntensitySummary(), 12f, TextSecondary); SetTopLeft(calibrationIntensityValueText.rectTransform, 560f, RowSwitchKnobSize, 70f, 43f);
        Button calibrationButton = CreateCalibrationButton(calibration); calibrationButton.onClick.AddListener(HandleCalibrationClicked);
        // Levels 1–4 use 173.5-wide tiles with an 8-unit gap: 20 + 173.5 + 8 = 201.5, then 383 and
        // 564.5. Each tile is selected only when CalibrationIntensityLevel equals its level.
        AddCalibrationLevelTile(calibration, 1, new Vector2(20f, 76f), new Vector2(173.5f, 66f), () => preferencesService.CalibrationIntensityLevel == 1, () => preferencesService.SetCalibrationIntensityLevel(1)); AddCalibrationLevelTile(calibration, 2, new Vector2(201.5f, 76f), new Vector2(173.5f, 66f), () => preferencesService.CalibrationIntensityLevel == 2, () => preferencesService.SetCalibrationIntensityLevel(2)); AddCalibrationLevelTile(calibration, 3, new Vector2(383f, 76f), new Vector2(173.5f, 66f), () => preferencesService.CalibrationIntensityLevel == 3, () => preferencesService.SetCalibrationIntensityLevel(3)); AddCalibrationLevelTile(calibration, 4, new Vector2(564.5f, 76f), new Vector2(173.5f, 66f), () => preferencesService.CalibrationIntensityLevel == 4, () => preferencesService.SetCalibrationIntensityLevel(4));
        RectTransform warning = CreateIconNoticeCard(parent, "Calibration Warning", y + 265f, false);
        // Starts with CalibrationWarningDefaultDetails. The field allows the warning to be
        // rewritten later.
        calibrationWarningText = CreateText("Calibration Warning Text", warning, CalibrationWarningDefaultDetails, 12f, InfoIconColor); SetTopLeft(calibrationWarningText.rectTransform, 690f, RowSwitchKnobSize, 47f, 19f);
        return y + 319f;
    }
    /// <summary>
    /// The container is a bare 68-high rect with no card styling, holding one action row. The row's
    /// details text is kept in pairNewDeviceDetailsText, and the method returns y+84.
    /// </summary>
    private float AddDeviceManagementSection(RectTransform parent, float y) {
        y = AddSectionHeader(parent, y, "Device Management", "Advanced options for managing your Quarira device");
        RectTransform card = CreateRect("Device Management Container", parent, new Vector2(ContentWidth, 68f), new Vector2(0f, y + 16f));
        pairNewDeviceDetailsText = AddActionRow(card, 0f, "Pair a New Device", PairNewDeviceDefaultDetails, HandlePairNewDeviceClicked, ActionRowIconKind.Pair);
        return y + 84f;
    }
}
