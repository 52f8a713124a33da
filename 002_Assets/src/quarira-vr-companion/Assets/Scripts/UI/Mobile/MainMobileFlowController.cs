/*
 * Builds and refreshes the device-settings part of the mobile preferences screen: info and
 * management rows, choice buttons for calibration level, LED preset and sleep timeout, a switch,
 * and firmware badge, summary and release-history text. The Add methods create widgets and
 * register their images and texts in dictionaries keyed by level, preset or minutes. The matching
 * Refresh methods walk those dictionaries and recolor each entry from the current preference
 * values, so a builder must run before its refresher has anything to color. Firmware text comes
 * from lastFirmwareCheckResult and latestFirmwareRelease. Release notes are stripped of markdown,
 * header lines are dropped, and the count and length of notes are capped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MPUIKIT;

public partial class MainMobileFlowController : MonoBehaviour
{
    private sealed partial class MobilePreferencesRuntimeView
    {
        /// <summary>
        /// Builds one 44-unit row at vertical offset y, with a label on the left (x 16, width 140)
        /// and a right-aligned value starting at x 150. The value width is contentWidth minus 166,
        /// but never below 120, so with contentWidth 360 it is 194. The value text is returned so
        /// the caller can update it later without rebuilding the row.
        /// </summary>
        private TMP_Text AddDeviceInfoRow(RectTransform parent, float y, string label, string value)
        {
            RectTransform row = CreateUiRect(label + " Row", parent);
            SetTopLeft(row, 0f, y, contentWidth, 44f);
            AddText(row, label + " Label", label, 16f, 12f, 140f, MobileTopNavigationNotificationIconSize, 12f, TextTertiaryColor, MobileTypographyWeight.Regular);
            TMP_Text valueText = AddText(row, label + " Value", value, 150f, 12f, Mathf.Max(120f, contentWidth - 166f), MobileTopNavigationNotificationIconSize, 12f, TextPrimaryColor, MobileTypographyWeight.Medium);
            valueText.alignment = TextAlignmentOptions.Right;
            // A divider is drawn only for rows below the top (y > 0), so the first row at y 0 gets
            // no line above it.
            if (y > 0f)
            {
                AddFullWidthDivider(parent, y);
            }

            return valueText;
        }

        /// <summary>
        /// Expanding or collapsing changes which widgets exist, so the content is rebuilt rather
        /// than resized. Refresh runs after the rebuild so the newly created widgets receive
        /// current values.
        /// </summary>
        private void ToggleFirmwareDetailsExpanded()
        {
            firmwareDetailsExpanded = !firmwareDetailsExpanded;
            RebuildDeviceSettingsContentPreservingScroll();
            Refresh();
        }

        /// <summary>
        /// Replaces every child of the device scroll content with a fresh build and restores the
        /// vertical scroll position. It returns without doing anything when the scroll rect or its
        /// content is missing.
        /// </summary>
        private void RebuildDeviceSettingsContentPreservingScroll()
        {
            if (deviceScrollRect == null || deviceScrollRect.content == null)
            {
                return;
            }

            // The position must be read before clearing. Once the children are gone the content
            // height changes and the scroll rect may reset its position. The value is normalized
            // (0 to 1), so after the rebuild it keeps the same relative place even if the height
            // differs.
            float normalizedY = deviceScrollRect.verticalNormalizedPosition;
            ClearChildren(deviceScrollRect.content);
            BuildDeviceSettingsContent(deviceScrollRect.content);
            deviceScrollRect.verticalNormalizedPosition = Mathf.Clamp01(normalizedY);
        }

        /// <summary>
        /// Builds a 64-unit row that is clickable across its whole area through the given action.
        /// It holds a 32×32 icon at (16,16), a label at y 13 and a detail line at y 35, both
        /// starting at x 62, and a chevron at ChevronX. Label and detail share a width of ChevronX
        /// minus 76, with a floor of 120, so the text stops before the chevron.
        /// </summary>
        private void AddManagementRow(RectTransform parent, float y, string iconResourceName, string fallbackIcon, Color iconFill, Color iconColor, string label, string detail, Color labelColor, UnityEngine.Events.UnityAction action)
        {
            RectTransform row = CreateUiRect(label + " Row", parent);
            SetTopLeft(row, 0f, y, contentWidth, 64f);
            AddButton(row, action);
            AddImageIcon(row, "Icon " + fallbackIcon, 16f, 16f, 32f, 32f, LoadPreferencesIconSprite(iconResourceName), new Vector2(MobileTopNavigationNotificationIconSize, MobileTopNavigationNotificationIconSize), fallbackIcon, iconFill, iconColor);
            float labelWidth = Mathf.Max(120f, ChevronX - 76f);
            AddText(row, label + " Label", label, 62f, 13f, labelWidth, MobileTopNavigationNotificationIconSize, 14f, labelColor, MobileTypographyWeight.Medium);
            AddText(row, label + " Detail", detail, 62f, 35f, labelWidth, 16f, 12f, TextTertiaryColor, MobileTypographyWeight.Regular);
            AddChevron(row, ChevronX, 24f, TextTertiaryColor);
            if (y > 0f)
            {
                AddFullWidthDivider(parent, y);
            }
        }

        private void AddCalibrationLevel(RectTransform parent, int level, float x, float y, float width)
        {
            // Out-of-range levels are folded onto the end buttons. For example, 0 becomes Level 1
            // and 7 becomes Level 4.
            int clampedLevel = Mathf.Clamp(level, 1, 4);
            string text = "Level " + clampedLevel;
            RectTransform button = AddRoundedRect(parent, text + " Button", x, y, width, 50f, Color.white, 4f, true);
            MPImageBasic image = button.GetComponent<MPImageBasic>();
            // The dictionary indexer replaces any earlier entry for the same level. If two calls
            // clamp to the same level, only the last button is recolored by
            // RefreshCalibrationChoices.
            calibrationChoiceImages[clampedLevel] = image;
            SetOutline(button, BorderColor, 1f);
            // The lambda captures clampedLevel, so each button always writes its own level to the
            // preferences service, whatever value the caller passed.
            AddButton(button, () =>
            {
                QuariraPreferencesService.EnsureInstance().SetCalibrationIntensityLevel(clampedLevel);
                Refresh();
            });

            // Centers the 34-unit gauge horizontally: x = (width − 34) / 2, so a width of 80 gives
            // x 23. Its fallback text is empty and its fill is clear, so without a sprite the cell
            // shows nothing.
            AddImageIcon(button, text + " Gauge", (width - 34f) * 0.5f, 8f, 34f, 14f, LoadPreferencesIconSprite("calibration_gauge"), new Vector2(34f, 14f), string.Empty, Color.clear, AccentColor);
            TMP_Text label = AddText(button, "Text", text, 0f, SwitchKnobSize, width, 16f, 11f, TextPrimaryColor, MobileTypographyWeight.Medium);
            label.alignment = TextAlignmentOptions.Center;
            calibrationChoiceTexts[clampedLevel] = label;
        }

        /// <summary>
        /// Adds one LED preset button, keyed by preset, for RefreshLedChoices to recolor. A tap
        /// stores the preset, shows the preferences service's summary text through
        /// ShowDeviceStatus, then runs Refresh.
        /// </summary>
        private void AddLedChoice(RectTransform parent, QuariraLedPreset preset, string label, float x, float y, float width, float height)
        {
            RectTransform button = AddRoundedRect(parent, "LED " + label, x, y, width, height, Color.white, 2f, true);
            MPImageBasic image = button.GetComponent<MPImageBasic>();
            ledChoiceImages[preset] = image;
            AddButton(button, () =>
            {
                QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
                preferences.SetLedPreset(preset, true);
                ShowDeviceStatus(preferences.BuildLedPresetSummary());
                Refresh();
            });
            TMP_Text text = AddText(button, "Text", label, 0f, 11f, width, FirmwareBulletMinHeight, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
            text.alignment = TextAlignmentOptions.Center;
            ledChoiceTexts[preset] = text;
        }

        /// <summary>
        /// Adds one sleep-timeout pill keyed by its minute value. A height of 32 with radius 16
        /// gives fully round ends. A tap stores the minutes and then runs Refresh.
        /// </summary>
        private void AddSleepChoice(RectTransform parent, int minutes, string label, float x, float y, float width)
        {
            RectTransform button = AddRoundedRect(parent, "Sleep " + label, x, y, width, 32f, NeutralSoftColor, 16f, true);
            MPImageBasic image = button.GetComponent<MPImageBasic>();
            sleepChoiceImages[minutes] = image;
            AddButton(button, () =>
            {
                QuariraPreferencesService.EnsureInstance().SetSleepTimeoutMinutes(minutes, true);
                Refresh();
            });
            TMP_Text text = AddText(button, "Text", label, 0f, 8f, width, 16f, 11f, TextTertiaryColor, MobileTypographyWeight.Medium);
            text.alignment = TextAlignmentOptions.Center;
            sleepChoiceTexts[minutes] = text;
        }

        /// <summary>
        /// Highlights the stored LED preset and falls back to On when there is no preferences
        /// service. The selected button gets an accent fill with white text; the others get a white
        /// fill with tertiary text.
        /// </summary>
        private void RefreshLedChoices(QuariraPreferencesService preferences)
        {
            QuariraLedPreset preset = preferences != null ? preferences.GetLedPreset() : QuariraLedPreset.On;
            foreach (KeyValuePair<QuariraLedPreset, MPImageBasic> pair in ledChoiceImages)
            {
                bool selected = pair.Key == preset;
                pair.Value.color = selected ? AccentColor : Color.white;
                TMP_Text text;
                if (ledChoiceTexts.TryGetValue(pair.Key, out text))
                {
                    text.color = selected ? Color.white : TextTertiaryColor;
                }
            }

            if (ledPreviewOrbImage != null)
            {
                // Three-way preview: Off gives a transparent orb outlined in the border color, Dim
                // gives the soft accent fill, and every other preset gives the full accent fill
                // with an accent outline.
                ledPreviewOrbImage.color = preset == QuariraLedPreset.Off ? Color.clear : (preset == QuariraLedPreset.Dim ? AccentSoftColor : AccentColor);
                ledPreviewOrbImage.OutlineColor = preset == QuariraLedPreset.Off ? BorderColor : AccentColor;
                ledPreviewOrbImage.OutlineWidth = 1f;
            }

            if (ledPreviewIconImage != null)
            {
                // The icon color runs opposite to the orb fill so it stays visible: tertiary on an
                // empty orb, accent on a soft orb, white on a full accent orb.
                ledPreviewIconImage.color = preset == QuariraLedPreset.Off ? TextTertiaryColor : (preset == QuariraLedPreset.Dim ? AccentColor : Color.white);
            }
        }

        private void RefreshSleepChoices(QuariraPreferencesService preferences)
        {
            // The 30-minute fallback never shows as selected. With no preferences service,
            // sleepEnabled is false, and a disabled timer leaves every pill unselected even when
            // its minutes match.
            int selectedMinutes = preferences != null ? preferences.SleepTimeoutMinutes : 30;
            bool sleepEnabled = preferences != null && preferences.SleepTimerEnabled;
            foreach (KeyValuePair<int, MPImageBasic> pair in sleepChoiceImages)
            {
                bool selected = sleepEnabled && pair.Key == selectedMinutes;
                pair.Value.color = selected ? AccentColor : NeutralSoftColor;
                TMP_Text text;
                if (sleepChoiceTexts.TryGetValue(pair.Key, out text))
                {
                    text.color = selected ? Color.white : TextTertiaryColor;
                }
            }
        }

        private void RefreshCalibrationChoices(QuariraPreferencesService preferences)
        {
            // Uses the same 1 to 4 clamp as AddCalibrationLevel, so a stored value outside that
            // range still highlights an end button. The default without preferences is level 4.
            int selectedLevel = preferences != null
                ? Mathf.Clamp(preferences.CalibrationIntensityLevel, 1, 4)
                : 4;
            foreach (KeyValuePair<int, MPImageBasic> pair in calibrationChoiceImages)
            {
                bool selected = pair.Key == selectedLevel;
                pair.Value.color = selected ? AccentSoftColor : Color.white;
                pair.Value.OutlineColor = selected ? AccentColor : BorderColor;
                pair.Value.OutlineWidth = selected ? 1.5f : 1f;
                TMP_Text text;
                if (calibrationChoiceTexts.TryGetValue(pair.Key, out text))
                {
                    text.color = selected ? AccentColor : TextPrimaryColor;
                }
            }
        }

        /// <summary>
        /// Chooses the badge in a fixed order. When disconnected it shows "Saved" if a saved
        /// connection exists, otherwise "Offline". When connected, UpdateAvailable shows "Update"
        /// and the four failure statuses show "Error". UpToDate, any other status, or no check
        /// result at all shows "Current", so a connected device that has not been checked yet still
        /// reads Current.
        /// </summary>
        private void RefreshMainFirmwareBadge(bool connected)
        {
            if (!connected)
            {
                QuariraPreferencesService savedConnectionPreferences = QuariraPreferencesService.EnsureInstance();
                SetMainFirmwareBadge(savedConnectionPreferences != null && savedConnectionPreferences.HasSavedConnection() ? "Saved" : "Offline", NeutralSoftColor, TextSecondaryColor);
                return;
            }

            if (lastFirmwareCheckResult != null)
            {
                switch (lastFirmwareCheckResult.Status)
                {
                    case QuariraFirmwareCheckStatus.UpdateAvailable:
                        SetMainFirmwareBadge("Update", FirmwareUpdateBadgeFillColor, FirmwareUpdateBadgeTextColor);
                        return;
                    case QuariraFirmwareCheckStatus.NoConnectedDevice:
                    case QuariraFirmwareCheckStatus.DeviceFirmwareUnavailable:
                    case QuariraFirmwareCheckStatus.ServiceUnavailable:
                    case QuariraFirmwareCheckStatus.Failed:
                        SetMainFirmwareBadge("Error", FirmwareErrorBadgeFillColor, FirmwareErrorBadgeTextColor);
                        return;
                }
            }

            SetMainFirmwareBadge("Current", SuccessFillColor, SuccessTextColor);
        }

        /// <summary>
        /// The image and the text are null-checked separately, so a badge missing either part still
        /// gets the other updated. The outline is zeroed so only the fill shows.
        /// </summary>
        private void SetMainFirmwareBadge(string text, Color fillColor, Color textColor)
        {
            if (mainBadgeImage != null)
            {
                mainBadgeImage.color = fillColor;
                mainBadgeImage.OutlineWidth = 0f;
            }

            SetText(mainBadgeText, text);
            if (mainBadgeText != null)
            {
                mainBadgeText.color = textColor;
            }
        }

        /// <summary>
        /// Picks the summary by priority: a running check first, then the status of the last check
        /// result, then a fallback built from the connection flag and the firmware string. Statuses
        /// not listed in the switch fall through to the fallback.
        /// </summary>
        private void RefreshFirmwareSummary(bool connected, string firmware)
        {
            if (firmwareCheckInProgress)
            {
                SetText(firmwareValueText, "Checking for firmware updates...");
                SetText(firmwareDetailText, "Hang tight!");
                return;
            }

            if (lastFirmwareCheckResult != null)
            {
                switch (lastFirmwareCheckResult.Status)
                {
                    case QuariraFirmwareCheckStatus.UpdateAvailable:
                        SetText(firmwareValueText, "Firmware update available");
                        // For an available update, the detail shows the release version (or
                        // "Latest firmware" when none is known), not the installed version.
                        SetText(firmwareDetailText, "Latest: " + BuildLatestFirmwareVersionText());
                        return;
                    case QuariraFirmwareCheckStatus.UpToDate:
                        SetText(firmwareValueText, "Quarira is up to date");
                        SetText(firmwareDetailText, FormatFirmwareVersion(lastFirmwareCheckResult.DeviceFirmwareVersion) + " - Installed on this Quarira");
                        return;
                    case QuariraFirmwareCheckStatus.NoConnectedDevice:
                        SetText(firmwareValueText, "Connect Quarira to check firmware");
                        SetText(firmwareDetailText, "Connect your Quarira to check firmware details");
                        return;
                    case QuariraFirmwareCheckStatus.DeviceFirmwareUnavailable:
                        SetText(firmwareValueText, "Firmware version unavailable");
                        SetText(firmwareDetailText, "Firmware data is not available yet");
                        return;
                    case QuariraFirmwareCheckStatus.ServiceUnavailable:
                        SetText(firmwareValueText, "Unable to check for updates");
                        SetText(firmwareDetailText, "Firmware update services are unavailable");
                        return;
                    case QuariraFirmwareCheckStatus.Failed:
                        SetText(firmwareValueText, "Unable to check for updates");
                        SetText(firmwareDetailText, "Check your internet connection and try again");
                        return;
                }
            }

            // Firmware counts as known only when the device is connected, IsMeaningful accepts the
            // string, and it is not the "--" placeholder. Otherwise the text distinguishes between
            // connected without data and not connected.
            bool hasFirmware = connected && IsMeaningful(firmware) && firmware != "--";
            SetText(firmwareValueText, hasFirmware ? "Quarira is up to date" : (connected ? "Firmware unavailable" : "Connect Quarira to check firmware"));
            SetText(firmwareDetailText, hasFirmware ? FormatFirmwareVersion(firmware) + " - Installed on this Quarira" : (connected ? "Firmware data is not available yet" : "Connect your Quarira to check firmware details"));
        }

        /// <summary>
        /// Fills up to three history rows: latest version with its title and date, release meta,
        /// and notes. It does nothing when no rows were built. Before any release is loaded, the
        /// rows show placeholder prompts instead.
        /// </summary>
        private void RefreshFirmwareHistoryRows()
        {
            if (firmwareHistoryRows.Count == 0)
            {
                return;
            }

            if (latestFirmwareRelease == null)
            {
                SetFirmwareHistoryRow(0, "Latest firmware", "Check for updates to load release details", "--");
                SetFirmwareHistoryRow(1, "Release info", "GitHub release details will appear here", string.Empty);
                SetFirmwareHistoryRow(2, "Notes", "Release notes not loaded yet", string.Empty);
                return;
            }

            List<string> notes = BuildLatestFirmwareBulletLines(latestFirmwareRelease);
            SetFirmwareHistoryRow(0, BuildLatestFirmwareVersionText(), BuildLatestFirmwareTitleText(), BuildLatestFirmwareDateText());
            SetFirmwareHistoryRow(1, "Release info", BuildLatestFirmwareMetaText(), string.Empty);
            SetFirmwareHistoryRow(2, "Notes", BuildLatestFirmwareNotesText(notes), string.Empty);
        }

        private void SetFirmwareHistoryRow(int index, string version, string detail, string date)
        {
            // Out-of-range indexes are ignored, so filling rows 0 to 2 is harmless when fewer rows
            // were created.
            if (index < 0 || index >= firmwareHistoryRows.Count)
            {
                return;
            }

            FirmwareHistoryRowBinding row = firmwareHistoryRows[index];
            SetText(row.versionText, version);
            SetText(row.detailText, detail);
            SetText(row.dateText, date);
        }

        /// <summary>
        /// Returns the trimmed release version, or the "Latest firmware" placeholder when the
        /// release or its version is missing. BuildFirmwareDisplayVersion treats that same
        /// placeholder as meaning no version.
        /// </summary>
        private string BuildLatestFirmwareVersionText()
        {
            if (latestFirmwareRelease == null || string.IsNullOrWhiteSpace(latestFirmwareRelease.version))
            {
                return "Latest firmware";
            }

            return latestFirmwareRelease.version.Trim();
        }

        private string BuildLatestFirmwareTitleText()
        {
            if (latestFirmwareRelease == null)
            {
                return "Check for updates to load release details";
            }

            string title = CleanReleaseDisplayText(latestFirmwareRelease.title);
            return string.IsNullOrEmpty(title) ? "Latest Quarira firmware release" : title;
        }

        /// <summary>
        /// Returns "--" when no publish time is present. The time is parsed with the invariant
        /// culture. A string without an offset is taken as UTC, the result is normalized to UTC,
        /// and then it is converted to device local time. It is formatted as a short month name,
        /// day and four-digit year. Text that fails to parse is shown trimmed but otherwise
        /// unchanged.
        /// </summary>
        private string BuildLatestFirmwareDateText()
        {
            if (latestFirmwareRelease == null || string.IsNullOrWhiteSpace(latestFirmwareRelease.publishedAt))
            {
                return "--";
            }

            DateTime publishedAt;
            if (DateTime.TryParse(latestFirmwareRelease.publishedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out publishedAt))
            {
                return publishedAt.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
            }

            return latestFirmwareRelease.publishedAt.Trim();
        }

        private string BuildLatestFirmwareMetaText()
        {
            if (latestFirmwareRelease == null)
            {
                return "Check for updates to fetch the latest release from GitHub";
            }

            // Shows the asset size, or "Size: --" when the byte count is zero or negative. The
            // source label reflects whether the release data came from a cached response.
            string size = latestFirmwareRelease.assetSizeBytes > 0 ? FormatFirmwareAssetSize(latestFirmwareRelease.assetSizeBytes) : "Size: --";
            string source = latestFirmwareRelease.usedCachedResponse ? "Cached" : "GitHub";
            return "Firmware release · " + size + FirmwareDetailsSeparator + source;
        }

        /// <summary>
        /// Drops the "Size: " prefix only when the size is known. For example, 2,621,440 bytes
        /// becomes "2.5 MB" followed by the separator and the date, while an unknown size keeps the
        /// full "Size: --".
        /// </summary>
        private string BuildFirmwareUpdateSizeAndDateText()
        {
            string size = latestFirmwareRelease != null && latestFirmwareRelease.assetSizeBytes > 0
                ? FormatFirmwareAssetSize(latestFirmwareRelease.assetSizeBytes).Replace("Size: ", string.Empty)
                : "Size: --";
            return size + FirmwareDetailsSeparator + BuildLatestFirmwareDateText();
        }

        private string BuildFirmwareUpdateFromVersionText()
        {
            // Uses the version from the last check result when one exists, even if that version is
            // empty. Only without a result does it read the device status singleton, and with
            // neither it uses an empty string.
            string current = BuildFirmwareDisplayVersion(lastFirmwareCheckResult != null
                ? lastFirmwareCheckResult.DeviceFirmwareVersion
                : DeviceStatus.instance != null ? DeviceStatus.instance.firmwareVersion : string.Empty);

            // BuildFirmwareDisplayVersion turns empty or unusable input into "Latest firmware", so
            // that placeholder is read here as an unknown current version.
            return string.IsNullOrWhiteSpace(current) || current == "Latest firmware"
                ? "from --"
                : "from " + current;
        }

        /// <summary>
        /// Normalizes a raw version or file name into "vX.Y" form. Example: "Firmware-2_0.bin"
        /// loses ".bin" and then "Firmware" to become "-2_0". Underscores and hyphens become dots,
        /// giving ".2.0", and trimming leaves "2.0", which becomes "v2.0". The Replace calls are
        /// case-sensitive, while the existing "v" check is not, so "V3.1" is kept as it is.
        /// </summary>
        private static string BuildFirmwareDisplayVersion(string raw)
        {
            string clean = CleanReleaseDisplayText(raw);
            if (string.IsNullOrWhiteSpace(clean) || string.Equals(clean, "Latest firmware", StringComparison.OrdinalIgnoreCase))
            {
                return "Latest firmware";
            }

            clean = clean
                .Replace(".bin", string.Empty)
                .Replace("QUARIRA", string.Empty)
                .Replace("Firmware", string.Empty)
                .Replace("_", ".")
                .Replace("-", ".")
                .Trim(new char[] { '.', ' ', '_', '-' });

            // Input made only of the removed tokens, such as ".bin" alone, ends up empty and falls
            // back to the placeholder.
            if (string.IsNullOrWhiteSpace(clean))
            {
                return "Latest firmware";
            }

            return clean.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? clean : "v" + clean;
        }

        /// <summary>
        /// Splits the release body on any line ending and cleans each line. Empty and header lines
        /// are skipped, and collection stops at 8 notes. A null release or body gives an empty
        /// list.
        /// </summary>
        private static List<string> BuildLatestFirmwareBulletLines(IONUploadManager.FirmwareReleaseMetadata release)
        {
            List<string> notes = new List<string>();
            if (release == null)
            {
                return notes;
            }

            string[] rawLines = (release.body ?? string.Empty).Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            for (int i = 0; i < rawLines.Length && notes.Count < 8; i++)
            {
                string note = CleanReleaseNoteLine(rawLines[i]);
                if (!string.IsNullOrEmpty(note) && !IsFirmwareReleaseHeaderLine(note))
                {
                    notes.Add(note);
                }
            }

            return notes;
        }

        /// <summary>
        /// Shows at most two notes, each prefixed with "- ", and summarizes the rest. For example,
        /// five notes give two bullet lines plus "+ 3 more changes". A null or empty list gives a
        /// fixed message.
        /// </summary>
        private static string BuildLatestFirmwareNotesText(List<string> notes)
        {
            if (notes == null || notes.Count == 0)
            {
                return "Release notes were not provided";
            }

            int maxVisibleNotes = Mathf.Min(2, notes.Count);
            List<string> visibleNotes = new List<string>(maxVisibleNotes);
            for (int i = 0; i < maxVisibleNotes; i++)
            {
                visibleNotes.Add("- " + notes[i]);
            }

            if (notes.Count > maxVisibleNotes)
            {
                visibleNotes.Add("+ " + (notes.Count - maxVisibleNotes).ToString(CultureInfo.InvariantCulture) + " more changes");
            }

            return string.Join("\n", visibleNotes.ToArray());
        }

        /// <summary>
        /// Treats a line as a header when it is blank, or when it equals a common release label
        /// after all surrounding parentheses are stripped (so "(Patch)" matches). Short
        /// version-like lines also count. For example, "v1.4.0" is 6 characters, contains a digit
        /// and starts with v, so it is dropped.
        /// </summary>
        private static bool IsFirmwareReleaseHeaderLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return true;
            }

            string trimmed = line.Trim();
            string normalized = trimmed.Trim(new char[] { '(', ')' }).Trim();
            if (string.Equals(normalized, "Patch", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "Hotfix", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "Minor", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "Major", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "Release", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "Release notes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "Changelog", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "Changes", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The 24-character limit keeps longer sentences that start with V or mention the
            // device name. It also means any short line that starts with V and contains a digit
            // counts as a header.
            if (trimmed.Length <= 24 && HasDigit(trimmed) && (trimmed.StartsWith("V", StringComparison.OrdinalIgnoreCase) || trimmed.IndexOf("QUARIRA", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true at the first digit found. char.IsDigit also accepts Unicode decimal digits
        /// from other scripts. Null or empty text has no digits.
        /// </summary>
        private static bool HasDigit(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsDigit(text[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Cleans one note line. Headings, code fences and image links become empty so the caller
        /// skips them. Leading bullet characters are then stripped, checkbox markers are removed,
        /// and the line is capped at 140 characters.
        /// </summary>
        private static string CleanReleaseNoteLine(string raw)
        {
            string line = CleanReleaseDisplayText(raw);
            if (string.IsNullOrEmpty(line)
                || line.StartsWith("#", StringComparison.Ordinal)
                || line.StartsWith("```", StringComparison.Ordinal)
                || line.StartsWith("![", StringComparison.Ordinal))
            {
                return string.Empty;
            }

            // This is a loop rather than a single check so stacked markers such as "- * item" are
            // fully removed. A line that is only a bullet ends up empty.
            while (line.StartsWith("-", StringComparison.Ordinal)
                || line.StartsWith("*", StringComparison.Ordinal)
                || line.StartsWith("•", StringComparison.Ordinal))
            {
                line = line.Substring(1).Trim();
            }

            // Only one checkbox marker is removed, and an unchecked box must be exactly "[ ]". The
            // checked form matches x in either case.
            if (line.StartsWith("[ ]", StringComparison.Ordinal) || line.StartsWith("[x]", StringComparison.OrdinalIgnoreCase))
            {
                line = line.Substring(3).Trim();
            }

            // Lines over 140 characters keep the first 137, lose any trailing spaces, and gain
            // "...", so the result is never longer than 140.
            if (line.Length > 140)
            {
                line = line.Substring(0, 137).TrimEnd() + "...";
            }

            return line;
        }

        /// <summary>
        /// Estimates how many lines text will wrap to. Average glyph width is taken as 0.52 × font
        /// size, and at least 12 characters fit per line. Each paragraph needs at least one line.
        /// Example: width 300 at font size 12 gives 6.24 per character, so 48 characters fit per
        /// line, and a 100-character paragraph counts as 3 lines. Blank text returns 1, and
        /// maxLines below 1 is treated as 1.
        /// </summary>
        private static int EstimateWrappedLineCount(string text, float width, float fontSize, int maxLines)
        {
            int safeMaxLines = Mathf.Max(1, maxLines);
            if (string.IsNullOrWhiteSpace(text))
            {
                return 1;
            }

            float averageCharacterWidth = Mathf.Max(1f, fontSize * 0.52f);
            int charsPerLine = Mathf.Max(12, Mathf.FloorToInt(width / averageCharacterWidth));
            string[] paragraphs = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int estimatedLines = 0;
            for (int i = 0; i < paragraphs.Length; i++)
            {
                string paragraph = paragraphs[i] ?? string.Empty;
                int paragraphLength = Mathf.Max(1, paragraph.Length);
                // Once the running total reaches the cap the method returns early, so the rest of
                // a long text is not scanned.
                estimatedLines += Mathf.Max(1, Mathf.CeilToInt((float)paragraphLength / charsPerLine));
                if (estimatedLines >= safeMaxLines)
                {
                    return safeMaxLines;
                }
            }

            return Mathf.Clamp(estimatedLines, 1, safeMaxLines);
        }

        /// <summary>
        /// Removes bold and underline markers, backticks and angle brackets after trimming. Null or
        /// whitespace-only input becomes empty. Single underscores survive, which
        /// BuildFirmwareDisplayVersion relies on when it turns "_" into ".".
        /// </summary>
        private static string CleanReleaseDisplayText(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            return raw.Trim()
                .Replace("**", string.Empty)
                .Replace("__", string.Empty)
                .Replace("`", string.Empty)
                .Replace("<", string.Empty)
                .Replace(">", string.Empty);
        }

        /// <summary>
        /// Formats with binary units (1048576 = 1024 × 1024). A mebibyte or more is shown with one
        /// decimal in MB, so 1,572,864 bytes gives "1.5 MB". Anything smaller is shown as whole KB,
        /// so 51,200 bytes gives "50 KB". A zero or negative size gives "Size: --".
        /// </summary>
        private static string FormatFirmwareAssetSize(int bytes)
        {
            if (bytes <= 0)
            {
                return "Size: --";
            }

            if (bytes >= 1048576)
            {
                return "Size: " + (bytes / 1048576f).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            }

            return "Size: " + (bytes / 1024f).ToString("0", CultureInfo.InvariantCulture) + " KB";
        }

        /// <summary>
        /// Shortens the summary from the preferences service by rewriting its prefix. A missing
        /// service or a blank summary gives the not-recorded text.
        /// </summary>
        private static string BuildMobileLastCalibrationSummary(QuariraPreferencesService preferences)
        {
            if (preferences == null)
            {
                return "Last calibrated: not recorded";
            }

            string summary = preferences.BuildLastCalibrationSummary();
            if (string.IsNullOrWhiteSpace(summary))
            {
                return "Last calibrated: not recorded";
            }

            return summary.Replace("Last full calibration:", "Last calibrated:");
        }

        /// <summary>
        /// Creates a switch whose track is the clickable button. The knob is created at x 22, the
        /// on position, and is not a raycast target, so taps reach the track. The track image and
        /// knob are returned through out parameters so the caller can keep them for UpdateSwitch.
        /// </summary>
        private static void CreateSwitch(RectTransform parent, float x, float y, out MPImageBasic trackImage, out RectTransform knobRect, UnityEngine.Events.UnityAction action)
        {
            RectTransform track = AddRoundedRect(parent, "Switch", x, y, SwitchTrackWidth, SwitchTrackHeight, AccentColor, 16.5f, true);
            trackImage = track.GetComponent<MPImageBasic>();
            SetOutline(track, AccentColor, 1f);
            AddButton(track, action);
            knobRect = AddRoundedRect(track, "Knob", 22f, 3f, SwitchKnobSize, SwitchKnobSize, SurfaceColor, 13.5f, false);
        }

        /// <summary>
        /// When on, the track is accent and the knob is surface-colored at x 22. When off, the
        /// colors swap and the knob moves to x 4. Each part is null-checked, so either can be
        /// updated alone. The knob size is reapplied every time.
        /// </summary>
        private static void UpdateSwitch(MPImageBasic trackImage, RectTransform knobRect, bool enabled)
        {
            if (trackImage != null)
            {
                trackImage.color = enabled ? AccentColor : SurfaceColor;
                trackImage.OutlineColor = AccentColor;
                trackImage.OutlineWidth = 1f;
            }

            if (knobRect != null)
            {
                float knobX = enabled ? 22f : 4f;
                float knobY = 3f;
                knobRect.anchoredPosition = new Vector2(knobX, -knobY);
                knobRect.sizeDelta = new Vector2(SwitchKnobSize, SwitchKnobSize);
                MPImageBasic knobImage = knobRect.GetComponent<MPImageBasic>();
                if (knobImage != null)
                {
                    knobImage.color = enabled ? SurfaceColor : AccentColor;
                }
            }
        }

        /// <summary>
        /// Builds a text-only icon tile. Both the corner radius (a quarter) and the font size (42%)
        /// scale from the shorter side, so a 32×32 tile gets radius 8 and font size 13.44. Wrapping
        /// is off and overflow is allowed so a glyph slightly wider than the tile is not cut.
        /// </summary>
        private static RectTransform CreateIconCell(Transform parent, float x, float y, float width, float height, string text, Color fill, Color textColor)
        {
            RectTransform cell = AddRoundedRect(parent, "Icon " + text, x, y, width, height, fill, Mathf.Min(width, height) * 0.25f, false);
            RectTransform labelRect = CreateUiRect("Text", cell);
            StretchToFill(labelRect);
            TextMeshProUGUI label = labelRect.gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = Mathf.Min(width, height) * 0.42f;
            label.fontStyle = FontStyles.Bold;
            label.color = textColor;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            return cell;
        }

        /// <summary>
        /// Builds a tile with a sprite icon when one is given, and falls back to centered text
        /// otherwise. The radius is one eighth of the shorter side. The sprite is centered at
        /// spriteSize, or at the full tile size when none is given, keeps its aspect ratio and is
        /// tinted with iconColor. Neither child is a raycast target, so taps reach the enclosing
        /// button.
        /// </summary>
        private RectTransform AddImageIcon(Transform parent, string name, float x, float y, float width, float height, Sprite sprite, Vector2? spriteSize, string fallbackText, Color fill, Color iconColor)
        {
            RectTransform cell = AddRoundedRect(parent, name, x, y, width, height, fill, Mathf.Min(width, height) * 0.125f, false);
            if (sprite != null)
            {
                RectTransform iconRect = CreateUiRect("Icon", cell);
                iconRect.anchorMin = new Vector2(0.5f, 0.5f);
                iconRect.anchorMax = new Vector2(0.5f, 0.5f);
                iconRect.pivot = new Vector2(0.5f, 0.5f);
                iconRect.sizeDelta = spriteSize.HasValue ? spriteSize.Value : new Vector2(width, height);
                iconRect.anchoredPosition = Vector2.zero;
                Image image = iconRect.gameObject.AddComponent<Image>();
                image.sprite = sprite;
                image.preserveAspect = true;
                image.color = iconColor;
                image.raycastTarget = false;
                return cell;
            }

            RectTransform labelRect = CreateUiRect("Text", cell);
            StretchToFill(labelRect);
            TMP_Text label = labelRect.gameObject.AddComponent<TextMeshProUGUI>();
            label.text = fallbackText ?? string.Empty;
            label.fontSize = Mathf.Min(width, height) * 0.42f;
            label.fontStyle = FontStyles.Bold;
            label.color = iconColor;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            // Only the text fallback goes through the owner's typography, which gives it the same
            // font treatment as other runtime labels.
            owner.ApplyRuntimeTypography(label as TextMeshProUGUI, FontStyles.Normal, MobileTypographyWeight.SemiBold);
            return cell;
        }

        /// <summary>
        /// Creates the label through the owner so it shares the screen's text setup, then places it
        /// with top-left coordinates.
        /// </summary>
        private TMP_Text AddText(Transform parent, string name, string text, float x, float y, float width, float height, float size, Color color, MobileTypographyWeight weight = MobileTypographyWeight.Regular)
        {
            TextMeshProUGUI label = owner.CreateTmpText(name, parent, text, size, color, FontStyles.Normal, weight);
            SetTopLeft(label.rectTransform, x, y, width, height);
            return label;
        }

        /// <summary>
        /// A card is a rounded rect in the surface color that does not receive taps. Its radius
        /// defaults to 12.
        /// </summary>
        private static RectTransform AddCard(Transform parent, string name, float x, float y, float width, float height, float radius = 12f)
        {
            return AddRoundedRect(parent, name, x, y, width, height, SurfaceColor, radius, false);
        }

        /// <summary>
        /// Shared builder for positioned rounded shapes. With clipChildren set, a RectMask2D is
        /// added so children outside the rect are hidden.
        /// </summary>
        private static RectTransform AddRoundedRect(Transform parent, string name, float x, float y, float width, float height, Color color, float radius, bool raycastTarget = true, bool clipChildren = false)
        {
            RectTransform rect = CreateUiRect(name, parent);
            SetTopLeft(rect, x, y, width, height);
            AddRoundedRectImage(rect.gameObject, color, radius, raycastTarget);
            if (clipChildren)
            {
                rect.gameObject.AddComponent<RectMask2D>();
            }

            return rect;
        }
    }
}
