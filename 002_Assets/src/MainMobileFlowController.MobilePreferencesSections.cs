/*
 * Builds the device and app sections of a mobile preferences screen out of cards, rows, switches
 * and buttons. Each Add...Section method takes a top y, draws a label and a card below it, and
 * returns the y just under that card, so a caller can stack sections by passing each result into
 * the next call. The row helpers share one layout: an icon at x 16, text at x 62, and a switch,
 * chevron or link icon on the right, with a divider drawn above any row not at y 0. Switch
 * callbacks flip a setting on QuariraPreferencesService.EnsureInstance() and then call Refresh.
 * The feedback pills and severity buttons record their images and texts in dictionaries keyed by
 * their enum, which RefreshFeedbackControls uses later.
 */
using System;
using MPUIKIT;
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    private sealed partial class MobilePreferencesRuntimeView
    {
        /// <summary>
        /// Builds a card whose height depends on how many device fields have values. Device Name is
        /// always present, and Model, Serial Number and Last Connected are added only when
        /// IsReportedDeviceInfo accepts them. Returns the y below the card, counting the 49-unit
        /// label band.
        /// </summary>
        private float AddDeviceInfoSection(RectTransform parent, float y)
        {
            QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
            ConnectionManager connectionManager = ConnectionManager.instance;
            DeviceStatus deviceStatus = DeviceStatus.instance;
            // A missing ConnectionManager counts as not connected, and both version and serial are
            // resolved with that flag.
            bool isConnected = connectionManager != null && connectionManager.isConnected;
            string versionText = ResolveDeviceVersionText(deviceStatus, isConnected);
            string serialText = ResolveSerialText(deviceStatus, isConnected);
            // Without a preferences service, the fixed text "Not recorded" goes through the same
            // IsReportedDeviceInfo check as a real summary.
            string lastConnectedText = preferences != null
                ? preferences.BuildLastConnectedSummary()
                : "Not recorded";
            bool hasVersion = IsReportedDeviceInfo(versionText);
            bool hasSerial = IsReportedDeviceInfo(serialText);
            bool hasLastConnected = IsReportedDeviceInfo(lastConnectedText);
            // Each row is 47 tall, and one unit is trimmed from the total. With all three optional
            // rows, (1+1+1+1)*47-1 = 187. With only Device Name, 1*47-1 = 46.
            float actualSectionHeight = (1 + (hasVersion ? 1 : 0) + (hasSerial ? 1 : 0) + (hasLastConnected ? 1 : 0)) * 47f - 1f;
            AddDeviceSectionLabel(parent, y, "DEVICE INFO");
            RectTransform card = AddCard(parent, "Device Info Card", 0f, y + 49f, contentWidth, actualSectionHeight, 12f);
            float rowY = 0f;
            deviceNameValueText = AddDeviceInfoRow(card, rowY, "Device Name", ResolveDeviceName(preferences, connectionManager, deviceStatus));
            // These fields are cleared before the optional rows are built, so after this call a
            // field is non-null only if its row was added in this pass.
            deviceVersionValueText = null;
            serialValueText = null;
            lastConnectedValueText = null;
            // rowY moves forward before each optional row, so the rows that are shown pack
            // together with no gaps. For example, if Model is missing, Serial Number sits at 47
            // rather than 94.
            if (hasVersion)
            {
                rowY += 47f;
                deviceVersionValueText = AddDeviceInfoRow(card, rowY, "Model", versionText);
            }

            if (hasSerial)
            {
                rowY += 47f;
                serialValueText = AddDeviceInfoRow(card, rowY, "Serial Number", serialText);
            }

            if (hasLastConnected)
            {
                rowY += 47f;
                lastConnectedValueText = AddDeviceInfoRow(card, rowY, "Last Connected", lastConnectedText);
            }
            // Matches the card's placement at y + 49 with height actualSectionHeight, so the next
            // section starts right under it.
            return y + 49f + actualSectionHeight;
        }

        private float AddConnectivitySection(RectTransform parent, float y)
        {
            AddDeviceSectionLabel(parent, y, "CONNECTIVITY");
            RectTransform card = AddCard(parent, "Connectivity Card", 0f, y + 49f, contentWidth, 60f, 12f);
            AddImageIcon(card, "Auto Reconnect Icon", 16f, 14f, 32f, 32f, LoadPreferencesIconSprite("auto_reconnect"), new Vector2(32f, 32f), "A", AccentSoftColor, AccentColor);
            AddText(card, "Auto Reconnect Title", "Auto-Reconnect", 62f, 11f, 180f, 32f, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
            // The detail width stops the text before the switch, with a floor of 120 when SwitchX
            // is small. The returned text is kept in a field so it can be changed later.
            autoReconnectDetailText = AddText(card, "Auto Reconnect Detail", "Reconnect last paired Quarira", 62f, SwitchTrackHeight, Mathf.Max(120f, SwitchX - 72f), 16f, 12f, TextTertiaryColor, MobileTypographyWeight.Regular);

            // Each tap reads the current AutoReconnectEnabled value, stores its opposite, then
            // calls Refresh.
            CreateSwitch(card, SwitchX, 14.5f, out autoReconnectTrackImage, out autoReconnectKnobRect, () =>
            {
                QuariraPreferencesService pref = QuariraPreferencesService.EnsureInstance();
                pref.SetAutoReconnectEnabled(!pref.AutoReconnectEnabled);
                Refresh();
            });
            return y + 49f + 60f;
        }

        /// <summary>
        /// Fixed-height (191) card holding a three-way brightness control and a preview panel
        /// showing an orb, a summary and a detail line.
        /// </summary>
        private float AddLedSection(RectTransform parent, float y)
        {
            AddDeviceSectionLabel(parent, y, "LED & LIGHTING");
            RectTransform card = AddCard(parent, "LED Card", 0f, y + 49f, contentWidth, 191f, 12f);
            AddText(card, "Brightness Label", "Brightness", 16f, 12f, 160f, 32f, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);

            float innerWidth = InnerContentWidth;
            RectTransform brightnessControl = AddRoundedRect(card, "Brightness Segmented Control", 16f, 47f, innerWidth, 43f, SurfaceColor, 4f, raycastTarget: true);
            SetOutline(brightnessControl, BorderColor);
            // The control is inset by 1 on each side, so 2 is removed before splitting into
            // thirds, with a floor of 60. With innerWidth 311, each choice is 103 wide at x 1, 104
            // and 207.
            float choiceWidth = Mathf.Max(60f, (innerWidth - 2f) / 3f);
            AddLedChoice(brightnessControl, QuariraLedPreset.Off, "Off", 1f, 1f, choiceWidth, 41f);
            AddLedChoice(brightnessControl, QuariraLedPreset.Dim, "Dim", 1f + choiceWidth, 1f, choiceWidth, 41f);
            AddLedChoice(brightnessControl, QuariraLedPreset.On, "On", 1f + choiceWidth * 2f, 1f, choiceWidth, 41f);

            RectTransform previewPanel = AddRoundedRect(card, "LED Preview", 16f, 102f, innerWidth, 73f, NeutralSoftColor, 4f, raycastTarget: false);
            SetOutline(previewPanel, BorderColor);
            // Centers the 48-wide orb horizontally: with innerWidth 311, x = (311-48)*0.5 = 131.5.
            RectTransform previewOrb = AddRoundedRect(previewPanel, "LED Preview Orb", (innerWidth - 48f) * 0.5f, 12.5f, 48f, 48f, Color.clear, 24f, raycastTarget: false);
            // The orb's MPImageBasic and the icon's Image are kept in fields, so code outside this
            // method can restyle the preview without searching the hierarchy.
            ledPreviewOrbImage = previewOrb.GetComponent<MPImageBasic>();
            SetOutline(previewOrb, BorderColor);
            RectTransform previewIcon = AddImageIcon(previewOrb, "LED Preview Icon", 13f, 13f, 22f, 22f, LoadPreferencesIconSprite("led_off"), new Vector2(22f, 22f), "L", Color.clear, TextTertiaryColor);
            // The icon image is looked up on a child named "Icon". If the icon or that child is
            // missing, ledPreviewIconImage stays null.
            Transform previewIconTransform = previewIcon != null ? previewIcon.Find("Icon") : null;
            ledPreviewIconImage = previewIconTransform != null ? previewIconTransform.GetComponent<Image>() : null;
            // Text width is the space left of the orb minus a 24 margin, with a floor of 112. With
            // innerWidth 311, (263*0.5)-24 = 107.5, so 112 is used.
            float previewCopyWidth = Mathf.Max(112f, (innerWidth - 48f) * 0.5f - 24f);
            // The summary and detail texts are kept in fields; the strings given here are only
            // their starting values.
            ledSummaryText = AddText(previewPanel, "LED Summary", "LED is on", 16f, 8f, previewCopyWidth, 18f, 11f, TextPrimaryColor, MobileTypographyWeight.Medium);
            ledDetailText = AddText(previewPanel, "LED Details", "Full brightness for easy visibility", 16f, 28f, previewCopyWidth, 34f, 10f, TextTertiaryColor, MobileTypographyWeight.Regular);
            return y + 49f + 191f;
        }

        private float AddSleepSection(RectTransform parent, float y)
        {
            AddDeviceSectionLabel(parent, y, "SLEEP TIMER");
            RectTransform card = AddCard(parent, "Sleep Timer Card", 0f, y + 49f, contentWidth, 208f, 12f);
            AddImageIcon(card, "Sleep Icon", 16f, 14f, 32f, 32f, LoadPreferencesIconSprite("sleep_timer"), new Vector2(32f, 32f), "S", AccentSoftColor, AccentColor);
            AddText(card, "Sleep Title", "Auto Sleep", 62f, 11f, 160f, 32f, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
            AddText(card, "Sleep Detail", "Put device to sleep when idle", 62f, SwitchTrackHeight, Mathf.Max(120f, SwitchX - 72f), 16f, 12f, TextTertiaryColor, MobileTypographyWeight.Regular);

            // Unlike the auto-reconnect switch, this toggle passes sendIfConnected: true to
            // SetSleepTimer before calling Refresh.
            CreateSwitch(card, SwitchX, 14.5f, out sleepTimerTrackImage, out sleepTimerKnobRect, () =>
            {
                QuariraPreferencesService pref = QuariraPreferencesService.EnsureInstance();
                pref.SetSleepTimer(!pref.SleepTimerEnabled, sendIfConnected: true);
                Refresh();
            });

            AddText(card, "Sleep After Label", "Sleep after", 16f, 76f, 120f, 16f, 11f, TextTertiaryColor, MobileTypographyWeight.Regular);
            // The four duration choices use hand-placed x positions with 8-unit gaps: 16+43+8 =
            // 67, 67+57+8 = 132, 132+57+8 = 197. The integer argument is the duration in minutes.
            AddSleepChoice(card, 5, "5 min", 16f, 104f, 43f);
            AddSleepChoice(card, 15, "15 min", 67f, 104f, 57f);
            AddSleepChoice(card, 30, "30 min", 132f, 104f, 57f);
            AddSleepChoice(card, 60, "1 hour", 197f, 104f, 58f);
            // The helper text is built from the preferences as they are when this section is
            // built, and its TMP_Text is kept in sleepHelperText.
            sleepHelperText = AddText(card, "Sleep Helper", BuildSleepHelperText(QuariraPreferencesService.EnsureInstance()), 16f, 158f, InnerContentWidth, 32f, 11f, TextTertiaryColor, MobileTypographyWeight.Regular);
            return y + 49f + 208f;
        }

        /// <summary>
        /// Fixed-height (254) card with four intensity swatches, a Diffusion row with a Calibrate
        /// button, and a closing hint line.
        /// </summary>
        private float AddCalibrationSection(RectTransform parent, float y)
        {
            AddDeviceSectionLabel(parent, y, "CALIBRATION");
            RectTransform card = AddCard(parent, "Calibration Card", 0f, y + 49f, contentWidth, 254f, 12f);
            AddText(card, "Scent Intensity Title", "Scent Intensity", 16f, 13f, 180f, 32f, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
            calibrationIntensityDetailText = AddText(card, "Scent Intensity Detail", "Default intensity level is Level 4.", 16f, 35f, InnerContentWidth, 16f, 12f, TextTertiaryColor, MobileTypographyWeight.Regular);

            float gap = 8f;
            // The inner width is split into four swatches with three 8-unit gaps, with a floor of
            // 58 each. With width 311, (311-24)/4 = 71.75, so the swatches start at x 16, 95.75,
            // 175.5 and 255.25.
            float swatchWidth = Mathf.Max(58f, (InnerContentWidth - gap * 3f) / 4f);
            for (int i = 0; i < 4; i++)
            {
                // Levels are numbered from 1, so the loop passes 1 to 4 rather than the index.
                AddCalibrationLevel(card, i + 1, 16f + (swatchWidth + gap) * i, 66f, swatchWidth);
            }

            // The diffusion row spans the full card width from x 0, and a divider is drawn at the
            // same y along its top edge.
            RectTransform diffusionRow = AddRoundedRect(card, "Diffusion Row", 0f, 140f, contentWidth, 64f, SurfaceColor, 0f, raycastTarget: false);
            AddFullWidthDivider(card, 140f);
            AddImageIcon(diffusionRow, "Diffusion Icon", 16f, 16f, 32f, 32f, LoadPreferencesIconSprite("calibration_action"), new Vector2(32f, 32f), "D", InfoSoftColor, AccentColor);
            AddText(diffusionRow, "Diffusion Title", "Diffusion", 62f, 13f, 150f, 32f, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
            float calibrateButtonX = RightAlignedX(70f, 16f);
            // The detail width stops at the Calibrate button, with a floor of 120. The text is
            // stored so the last calibration time can be filled in later.
            lastCalibrationDetailText = AddText(diffusionRow, "Diffusion Detail", "Last calibrated: not recorded", 62f, 35f, Mathf.Max(120f, calibrateButtonX - 70f), 16f, 12f, TextTertiaryColor, MobileTypographyWeight.Regular);
            RectTransform calibrateButton = AddRoundedRect(diffusionRow, "Calibrate Button", calibrateButtonX, 32f, 54f, 24f, AccentSoftColor, 12f, raycastTarget: true);
            // The button raises CalibrationPressed through a null-conditional call, so a press
            // with no subscribers does nothing.
            AddButton(calibrateButton, () => CalibrationPressed?.Invoke());
            AddText(calibrateButton, "Text", "Calibrate", 0f, 5f, 54f, 14f, 10f, AccentColor, MobileTypographyWeight.SemiBold).alignment = TextAlignmentOptions.Center;

            AddText(card, "Calibration Warning", "For best results, aim towards your nose and calibrate!", 16f, 218f, InnerContentWidth, 16f, 11f, TextTertiaryColor, MobileTypographyWeight.Regular);
            return y + 49f + 254f;
        }

        private float AddDeviceManagementSection(RectTransform parent, float y)
        {
            AddDeviceSectionLabel(parent, y, "DEVICE MANAGEMENT");
            RectTransform card = AddCard(parent, "Device Management Card", 0f, y + 49f, contentWidth, 64f, 12f);
            // A single row fills the 64-high card, and tapping it raises PairNewDevicePressed.
            AddManagementRow(card, 0f, "pair_new_device", "P", AccentSoftColor, TextPrimaryColor, "Pair New Device", "Connect to another Quarira", TextPrimaryColor, () => PairNewDevicePressed?.Invoke());
            return y + 49f + 64f;
        }

        /// <summary>
        /// Row that navigates elsewhere: tapping anywhere on it raises AppPreferencesAnchorPressed
        /// with the anchor that was passed in. Its vertical offsets depend on the row height.
        /// </summary>
        private void AddMainAppRow(RectTransform parent, float y, float height, string iconResourceName, string fallbackIcon, Color iconFill, Color iconColor, string title, string detail, MobileAppPreferencesAnchor anchor)
        {
            RectTransform row = CreateUiRect(title + " Row", parent);
            SetTopLeft(row, 0f, y, contentWidth, height);
            AddButton(row, () => AppPreferencesAnchorPressed?.Invoke(anchor));
            // Rows 58 tall or shorter use tighter offsets. A 58-high row puts the icon at 13 and
            // the chevron at 21, while a 64-high row uses 16 and 24.
            float iconY = height <= 58f ? 13f : 16f;
            AddImageIcon(row, "Icon " + fallbackIcon, 16f, iconY, 32f, 32f, LoadPreferencesIconSprite(iconResourceName), new Vector2(32f, 32f), fallbackIcon, iconFill, iconColor);
            float chevronX = ChevronX;
            float titleWidth = Mathf.Max(120f, chevronX - 76f);
            // With no detail, the title is lowered to y 19 so the single line sits near the row's
            // middle instead of leaving space for a second line.
            if (string.IsNullOrEmpty(detail))
            {
                AddText(row, title + " Title", title, 62f, 19f, titleWidth, 32f, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
            }
            else
            {
                AddText(row, title + " Title", title, 62f, 13f, titleWidth, 32f, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
                AddText(row, title + " Detail", detail, 62f, 35f, titleWidth, 16f, 12f, TextTertiaryColor, MobileTypographyWeight.Regular);
            }
            AddChevron(row, chevronX, height <= 58f ? 21f : 24f, TextTertiaryColor);
            // A divider is drawn on the parent at the row's top edge only when y > 0, so the first
            // row in a card has no line above it.
            if (y > 0f)
            {
                AddFullWidthDivider(parent, y);
            }
        }

        /// <summary>
        /// Section heading for the app area: 11-point, single line, letter-spaced and ellipsized.
        /// It sits 28 units below y and takes its height from FirmwareBulletLineHeight.
        /// </summary>
        private void AddAppSectionLabel(Transform parent, float y, string text)
        {
            RectTransform label = CreateUiRect(text + " Label", parent);
            SetTopLeft(label, 4f, y + 28f, contentWidth, FirmwareBulletLineHeight);
            TextMeshProUGUI tmp = label.gameObject.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = 11f;
            tmp.fontStyle = FontStyles.Normal;
            tmp.color = TextTertiaryColor;
            tmp.alignment = TextAlignmentOptions.Left;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            tmp.characterSpacing = 5.5f;
            tmp.raycastTarget = false;
        }

        /// <summary>
        /// The same action is attached to both the row button and the switch, so tapping anywhere
        /// on the row toggles the setting. The track image and knob are returned to the caller,
        /// which is responsible for showing the on/off state.
        /// </summary>
        private void AddAppToggleRow(RectTransform parent, float y, string iconResourceName, string fallbackIcon, Color iconFill, Color iconColor, string title, string detail, out MPImageBasic trackImage, out RectTransform knobRect, UnityAction action)
        {
            RectTransform row = CreateUiRect(title + " Row", parent);
            SetTopLeft(row, 0f, y, contentWidth, 61f);
            AddButton(row, action);
            AddImageIcon(row, "Icon " + fallbackIcon, 16f, 14.5f, 32f, 32f, LoadPreferencesIconSprite(iconResourceName), new Vector2(32f, 32f), fallbackIcon, iconFill, iconColor);
            float maxTextWidth = Mathf.Max(120f, SwitchX - 72f);
            // Without a detail line, the title moves down from y 11 to y 32.
            AddText(row, title + " Title", title, 62f, string.IsNullOrEmpty(detail) ? 32f : 11f, maxTextWidth, 32f, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
            if (!string.IsNullOrEmpty(detail))
            {
                AddText(row, title + " Detail", detail, 62f, SwitchTrackHeight, maxTextWidth, 16f, 12f, TextTertiaryColor, MobileTypographyWeight.Regular);
            }
            CreateSwitch(row, SwitchX, FirmwareBulletLineHeight, out trackImage, out knobRect, action);
            if (y > 0f)
            {
                AddFullWidthDivider(parent, y);
            }
        }

        /// <summary>
        /// Link row that calls action on tap and shows an external-link icon where the chevron
        /// would be. It always draws a detail line, even when detail is empty.
        /// </summary>
        private void AddAppLinkRow(RectTransform parent, float y, string iconResourceName, string fallbackIcon, Color iconFill, Color iconColor, string title, string detail, UnityAction action)
        {
            RectTransform row = CreateUiRect(title + " Row", parent);
            SetTopLeft(row, 0f, y, contentWidth, 63f);
            AddButton(row, action);
            AddImageIcon(row, "Icon " + fallbackIcon, 16f, 15.5f, 32f, 32f, LoadPreferencesIconSprite(iconResourceName), new Vector2(32f, 32f), fallbackIcon, iconFill, iconColor);
            float chevronX = ChevronX;
            float titleWidth = Mathf.Max(120f, chevronX - 76f);
            AddText(row, title + " Title", title, 62f, 11f, titleWidth, 32f, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
            AddText(row, title + " Detail", detail, 62f, SwitchTrackHeight, titleWidth, 16f, 12f, TextTertiaryColor, MobileTypographyWeight.Regular);
            AddImageIcon(row, "External Link", chevronX, 23.5f, 16f, 16f, LoadPreferencesIconSprite("external_link"), new Vector2(16f, 16f), ">", Color.clear, TextTertiaryColor);
            if (y > 0f)
            {
                AddFullWidthDivider(parent, y);
            }
        }
        
        /// <summary>
        /// Read-only row showing QuariraBuildVersion.DisplayVersion. It has no button, unlike the
        /// other app rows.
        /// </summary>
        private void AddAppVersionRow(RectTransform parent, float y)
        {
            RectTransform row = CreateUiRect("App Version Row", parent);
            SetTopLeft(row, 0f, y, contentWidth, 63f);
            AddImageIcon(row, "App Version Icon", 16f, 15.5f, 32f, 32f, LoadPreferencesIconSprite("app_update_package"), new Vector2(32f, 32f), "V", InfoSoftColor, AccentColor);
            AddText(row, "App Version Title", "App Version", 62f, 11f, Mathf.Max(120f, contentWidth - 78f), 32f, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
            AddText(row, "App Version Value", QuariraBuildVersion.DisplayVersion, 62f, SwitchTrackHeight, Mathf.Max(120f, contentWidth - 78f), 16f, 12f, TextTertiaryColor, MobileTypographyWeight.Regular);
            if (y > 0f)
            {
                AddFullWidthDivider(parent, y);
            }
        }

        /// <summary>
        /// Taller (84) row: tapping anywhere calls HandleCopySupportIdClicked, and the value can
        /// wrap onto two lines.
        /// </summary>
        private void AddSupportIdRow(RectTransform parent, float y)
        {
            RectTransform row = CreateUiRect("Support ID Row", parent);
            SetTopLeft(row, 0f, y, contentWidth, 84f);
            AddButton(row, HandleCopySupportIdClicked);
            AddImageIcon(row, "Support ID Icon", 16f, 26f, 32f, 32f, LoadPreferencesIconSprite("app_privacy_info"), new Vector2(32f, 32f), "ID", PrivacySoftColor, PrivacyIconColor);
            float actionWidth = 54f;
            float actionX = RightAlignedX(actionWidth, 16f);
            AddText(row, "Support ID Title", "Support ID", 62f, 11f, Mathf.Max(76f, actionX - 70f), 32f, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
            supportIdActionText = AddText(row, "Support ID Copy Action", "Copy", actionX, 12f, actionWidth, 18f, 12f, AccentColor, MobileTypographyWeight.Medium);
            supportIdActionText.alignment = TextAlignmentOptions.Right;
            supportIdActionText.fontStyle = FontStyles.Underline;
            // A loading message is shown while supportId is null, empty or whitespace. The value
            // text is stored so it can be replaced once the ID is known.
            string pending = string.IsNullOrWhiteSpace(supportId) ? "Loading this app installation's Support ID..." : supportId;
            supportIdValueText = AddText(row, "Support ID Value", pending, 62f, 35f, Mathf.Max(160f, contentWidth - 78f), 39f, 11f, TextTertiaryColor, MobileTypographyWeight.Regular);
            supportIdValueText.textWrappingMode = TextWrappingModes.Normal;
            supportIdValueText.overflowMode = TextOverflowModes.Ellipsis;
            // Normal wrapping with a two-line limit and an ellipsis keeps a long ID inside the
            // 39-unit text box.
            supportIdValueText.maxVisibleLines = 2;
            if (y > 0f)
            {
                AddFullWidthDivider(parent, y);
            }
        }

        /// <summary>
        /// One 32x32 outlined button per platform returned by GetSocialPlatforms, laid out left to
        /// right 44 units apart (a 12-unit gap). The first button is at x, the second at x+44.
        /// </summary>
        private void AddSocialIconButtons(RectTransform parent, float x, float y)
        {
            QuariraSocialPlatform[] platforms = QuariraExternalLinks.GetSocialPlatforms();
            for (int i = 0; i < platforms.Length; i++)
            {
                // Copying the element into a local declared inside the loop gives each click
                // lambda its own platform. The loop counter i is a single shared variable, so
                // capturing it would not.
                QuariraSocialPlatform platform = platforms[i];
                RectTransform button = AddRoundedRect(parent, "Social " + QuariraExternalLinks.GetSocialLabel(platform), x + i * 44f, y, 32f, 32f, SurfaceColor, 4f, raycastTarget: true);
                SetOutline(button, ControlBorderColor);
                AddButton(button, () => OpenExternalUrl(QuariraExternalLinks.GetSocialUrl(platform), QuariraExternalLinks.GetSocialLabel(platform)));
                AddImageIcon(button, "Icon", 8f, 8f, 16f, 16f, LoadPreferencesIconSprite(QuariraExternalLinks.GetSocialIconResourceName(platform)), new Vector2(16f, 16f), QuariraExternalLinks.GetSocialFallbackText(platform), Color.clear, SocialIconColor);
            }
        }

        /// <summary>
        /// Rounded pill for one feedback type. Its background image, icon graphic and label are
        /// stored under the type key so they can be restyled when the selection changes.
        /// </summary>
        private void AddFeedbackTypePill(RectTransform parent, MobileFeedbackType type, string label, string iconResourceName, float x, float y, float width)
        {
            RectTransform pill = AddRoundedRect(parent, "Feedback Type " + label, x, y, width, 32f, NeutralSoftColor, 16f, raycastTarget: true);
            MPImageBasic image = pill.GetComponent<MPImageBasic>();
            // Entries are set through the indexer, so building a pill again for the same type
            // replaces the earlier references instead of throwing.
            feedbackTypeImages[type] = image;
            SetOutline(pill, ControlBorderColor);
            AddButton(pill, () => SelectFeedbackType(type));
            RectTransform icon = AddImageIcon(pill, "Icon", 13f, 9f, 14f, 14f, LoadPreferencesIconSprite(iconResourceName), new Vector2(14f, 14f), string.Empty, Color.clear, TextTertiaryColor);
            // The icon graphic is taken from the icon's first child, or null if the icon is
            // missing or has no children.
            feedbackTypeIconGraphics[type] = icon != null && icon.childCount > 0 ? icon.GetChild(0).GetComponent<Graphic>() : null;
            TMP_Text text = AddText(pill, "Text", label, SwitchTrackHeight, 8f, Mathf.Max(32f, width - 44f), 16f, 12f, TextTertiaryColor, MobileTypographyWeight.Medium);
            text.alignment = TextAlignmentOptions.Left;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            feedbackTypeTexts[type] = text;
        }

        /// <summary>
        /// Reselecting the current type does nothing. Otherwise the content is rebuilt with the
        /// scroll position kept, and then the feedback controls are refreshed.
        /// </summary>
        private void SelectFeedbackType(MobileFeedbackType type)
        {
            if (feedbackType == type)
            {
                return;
            }

            feedbackType = type;
            RebuildAppPreferencesContentPreservingScroll();
            RefreshFeedbackControls();
        }

        /// <summary>
        /// Uses a pending notification prefill at most once, through TryConsume, and returns
        /// without changes when there is none. The form is switched to a Bug report with Medium
        /// severity.
        /// </summary>
        public void ApplyPendingNotificationFeedbackPrefill()
        {
            if (!QuariraNotificationFeedbackContext.TryConsume(out QuariraNotificationFeedbackPrefill prefill))
            {
                return;
            }

            feedbackType = MobileFeedbackType.Bug;
            feedbackSeverity = MobileFeedbackSeverity.Medium;
            // The prompt is copied in only when the user's draft is blank, so text already typed
            // is not overwritten.
            if (string.IsNullOrWhiteSpace(feedbackWhatDraft))
            {
                feedbackWhatDraft = prefill.Prompt;
            }

            RebuildAppPreferencesContentPreservingScroll();
            RefreshFeedbackControls();
        }

        private void AddFeedbackSeverityButton(RectTransform parent, MobileFeedbackSeverity severity, string label, float x, float y, float width)
        {
            RectTransform button = AddRoundedRect(parent, "Severity " + label, x, y, width, 37f, NeutralSoftColor, 2f, raycastTarget: true);
            MPImageBasic image = button.GetComponent<MPImageBasic>();
            feedbackSeverityImages[severity] = image;
            SetOutline(button, ControlBorderColor);
            // Choosing a severity only updates the field and refreshes the controls. Unlike
            // changing the feedback type, it does not rebuild the content.
            AddButton(button, () =>
            {
                feedbackSeverity = severity;
                RefreshFeedbackControls();
            });
            TMP_Text text = AddText(button, "Text", label, 0f, 10f, width, 17f, 12f, TextTertiaryColor, MobileTypographyWeight.Medium);
            text.alignment = TextAlignmentOptions.Center;
            feedbackSeverityTexts[severity] = text;
        }
    }
}
