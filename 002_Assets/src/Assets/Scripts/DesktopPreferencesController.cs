/*
 * Refreshes the desktop preferences screen from live connection, device, game-link bridge and
 * preference-service state, and runs the firmware update check that feeds it. RefreshDeviceValues
 * is the central pass: it reads ConnectionManager.instance and DeviceStatus.instance, writes
 * labels and button states, then calls the firmware banner and card refreshers, the
 * pair-new-device details and the rename controls. FirmwareCheckRoutine sets
 * firmwareCheckInProgress and the banner override strings, waits for the service's check
 * coroutine, stores a result message and calls Refresh. The override strings take precedence over
 * computed banner text until ClearFirmwareBannerOverride empties them. Only one check runs at a
 * time, guarded by firmwareCheckInProgress together with the firmwareCheckRoutine handle, and
 * stopping the check resets both.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using MPUIKIT;

using SELDEREX;
using SELDEREX.API;

public partial class DesktopPreferencesController : MonoBehaviour
{
    /// <summary>
    /// Restyles every choice binding from its IsSelected delegate. Each colour comes from the
    /// binding's own nullable override and falls back through ?? to the shared palette, so a
    /// binding only needs to set the colours it wants to change.
    /// </summary>
    private void RefreshChoices()
    {
        for (int i = 0; i < choiceBindings.Count; i++)
        {
            ChoiceBinding binding = choiceBindings[i];
            // A binding with no IsSelected delegate is treated as unselected instead of throwing.
            bool selected = binding.IsSelected != null && binding.IsSelected();

            if (binding.Background != null)
            {
                binding.Background.color = selected
                    ? binding.SelectedBackgroundColor ?? new Color32(242, 238, 255, 255)
                    : binding.UnselectedBackgroundColor ?? MutedSurface;
            }
            if (binding.Border != null)
            {
                binding.Border.effectColor = selected
                    ? binding.SelectedBorderColor ?? AccentColor
                    : binding.UnselectedBorderColor ?? BorderColor;
            }
            // Only MPImageBasic backgrounds with a positive OutlineWidth get their outline
            // recoloured. A zero-width outline is left as it is.
            MPImageBasic basicBackground = binding.Background as MPImageBasic;
            if (basicBackground != null && basicBackground.OutlineWidth > 0f)
            {
                basicBackground.OutlineColor = selected
                    ? binding.SelectedBorderColor ?? AccentColor
                    : binding.UnselectedBorderColor ?? BorderColor;
            }
            if (binding.Label != null)
            {
                binding.Label.color = selected
                    ? binding.SelectedLabelColor ?? AccentColor
                    : binding.UnselectedLabelColor ?? TextPrimary;
                // The style is forced to Normal and then passed to ApplyRuntimeTypography, so the
                // weight comes only from labelWeight and not from a leftover bold or italic style.
                binding.Label.fontStyle = FontStyles.Normal;
                // A selected label is Semibold unless UseRegularSelectedLabel is set, and an
                // unselected one is Medium unless UseRegularUnselectedLabel is set. For example,
                // an unselected binding with UseRegularUnselectedLabel true renders Regular.
                DesktopTypographyWeight labelWeight = selected
                    ? binding.UseRegularSelectedLabel
                        ? DesktopTypographyWeight.Regular
                        : DesktopTypographyWeight.Semibold
                    : binding.UseRegularUnselectedLabel
                        ? DesktopTypographyWeight.Regular
                        : DesktopTypographyWeight.Medium;
                ApplyRuntimeTypography(binding.Label, binding.Label.fontStyle, labelWeight);
            }
            Color iconColor = selected
                ? binding.SelectedIconColor ?? AccentColor
                : binding.UnselectedIconColor ?? TextSecondary;
            SetImageColors(binding.IconImages, iconColor);
        }
    }

    /// <summary>
    /// The card shows when either the title or the details has non-whitespace text. When both are
    /// blank, both texts are also emptied, so stale text is not left inside the hidden card.
    /// </summary>
    private void RefreshAppPreferencesStatus()
    {
        bool hasMessage = !string.IsNullOrWhiteSpace(appPreferencesStatusTitle)
            || !string.IsNullOrWhiteSpace(appPreferencesStatusDetails);
        if (appPreferencesStatusCard != null)
        {
            appPreferencesStatusCard.gameObject.SetActive(hasMessage);
        }

        if (!hasMessage)
        {
            SetText(appPreferencesStatusTitleText, string.Empty);
            SetText(appPreferencesStatusDetailsText, string.Empty);
            return;
        }

        SetText(appPreferencesStatusTitleText, appPreferencesStatusTitle);
        SetText(appPreferencesStatusDetailsText, appPreferencesStatusDetails);
    }

    private void RefreshFeedbackControls()
    {
        // Submitting needs valid fields and no send in flight. While a send runs, the label reads
        // "Sending..." and every part of the button takes its inactive colours.
        bool canSubmit = CanSubmitFeedback() && !appFeedbackSubmitInProgress;
        SetText(appFeedbackSubmitLabelText, appFeedbackSubmitInProgress ? "Sending..." : BuildSendFeedbackButtonLabel());
        if (appFeedbackSubmitLabelText != null)
        {
            appFeedbackSubmitLabelText.color = canSubmit ? Color.white : TextSecondary;
        }
        if (appFeedbackSubmitIconImage != null)
        {
            appFeedbackSubmitIconImage.color = canSubmit ? Color.white : TextSecondary;
        }
        if (appFeedbackSubmitBackgroundImage != null)
        {
            appFeedbackSubmitBackgroundImage.color = canSubmit ? AccentColor : (Color)new Color32(219, 223, 235, 255);
        }
        if (appFeedbackSubmitButton != null)
        {
            appFeedbackSubmitButton.interactable = canSubmit;
            // ColorBlock is a struct, so the copy is edited and then assigned back to the button.
            // Without that assignment none of these colour changes would apply.
            ColorBlock colors = appFeedbackSubmitButton.colors;
            colors.normalColor = canSubmit ? AccentColor : (Color)new Color32(219, 223, 235, 255);
            colors.highlightedColor = canSubmit ? new Color32(138, 105, 245, 255) : new Color32(219, 223, 235, 255);
            colors.pressedColor = canSubmit ? new Color32(119, 90, 220, 255) : new Color32(219, 223, 235, 255);
            // The disabled colour is the same fixed value used for the inactive normal state,
            // because the button is non-interactable exactly when canSubmit is false.
            colors.disabledColor = new Color32(219, 223, 235, 255);
            appFeedbackSubmitButton.colors = colors;
        }
    }

    /// <summary>
    /// The "what happened" text is always required, and the "expected" text only when the type is
    /// not Compliment. For example, happened "Crashed" with an empty expected field passes for
    /// Compliment and fails for every other type. A missing input component counts as empty.
    /// </summary>
    private bool CanSubmitFeedback()
    {
        if (appFeedbackHappenedInput == null || string.IsNullOrWhiteSpace(appFeedbackHappenedInput.text))
        {
            return false;
        }

        AppFeedbackType feedbackType = appFeedbackType;
        return feedbackType == AppFeedbackType.Compliment
            || (appFeedbackExpectedInput != null && !string.IsNullOrWhiteSpace(appFeedbackExpectedInput.text));
    }

    /// <summary>
    /// Details are chosen in order of precedence: an explicit override, shown in the warning or
    /// secondary colour according to its flag; then the service's unavailable reason, in the
    /// warning colour; then the default text.
    /// </summary>
    private void RefreshPairNewDeviceDetails()
    {
        if (pairNewDeviceDetailsText == null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(pairNewDeviceDetailsOverride))
        {
            SetActionRowDetails(pairNewDeviceDetailsText, pairNewDeviceDetailsOverride, pairNewDeviceDetailsOverrideIsWarning ? WarningColor : TextSecondary);
            return;
        }

        string unavailableReason = preferencesService.BuildNewDevicePairingUnavailableReason();
        if (!string.IsNullOrEmpty(unavailableReason))
        {
            SetActionRowDetails(pairNewDeviceDetailsText, unavailableReason, WarningColor);
        }
        else
        {
            SetActionRowDetails(pairNewDeviceDetailsText, PairNewDeviceDefaultDetails, TextSecondary);
        }
    }

    /// <summary>
    /// Model, serial and firmware are read only while connected. Otherwise they show "Not
    /// reported", even if DeviceStatus still holds values from an earlier session.
    /// </summary>
    private void RefreshDeviceValues()
    {
        ConnectionManager manager = ConnectionManager.instance;
        DeviceStatus status = DeviceStatus.instance;
        bool connected = manager != null && manager.isConnected;
        // Passing true allows the saved BLE name as a fallback, so the display still shows the
        // last known name while disconnected. Rename controls pass false.
        string currentDeviceName = ResolveCurrentDeviceName(manager, status, true);

        SetText(deviceNameDisplayText, Clean(currentDeviceName, "Device name"));
        // The input is not overwritten while the user is typing in it. SetTextWithoutNotify
        // updates the text without firing the field's change listeners.
        if (deviceNameInput != null && !deviceNameInput.isFocused)
        {
            deviceNameInput.SetTextWithoutNotify(string.IsNullOrEmpty(currentDeviceName) ? string.Empty : currentDeviceName);
        }
        string modelValue = connected && status != null ? status.deviceVersion : null;
        string serialValue = connected && status != null ? status.deviceSerial : null;
        string firmwareValue = connected && status != null ? status.firmwareVersion : null;
        SetText(deviceModelValueText, Clean(modelValue, "Not reported"));
        SetText(deviceSerialValueText, Clean(serialValue, "Not reported"));
        SetText(firmwareCardVersionValueText, Clean(firmwareValue, "Not reported"));
        SetText(firmwareVersionValueText, Clean(firmwareValue, "Not reported"));
        SetText(manufacturedValueText, "Not reported");
        SetText(lastConnectedValueText, preferencesService.BuildLastConnectedSummary());

        // An empty fallback is used here so the banner builders and the details card receive the
        // raw firmware string rather than the "Not reported" placeholder.
        string sourceFirmwareValue = Clean(firmwareValue, "");
        string defaultFirmwareBannerTitle = BuildDefaultFirmwareBannerTitle(connected, sourceFirmwareValue);
        string defaultFirmwareBannerDetails = BuildDefaultFirmwareBannerDetails(connected, sourceFirmwareValue);
        // Details follow the same precedence as the title below: override first, then the
        // in-progress text, then the computed default. For example, during a check the override
        // set by FirmwareCheckRoutine already wins with the same "Hang tight!" text.
        string currentFirmwareDetails = !string.IsNullOrEmpty(firmwareDetailsOverride)
            ? firmwareDetailsOverride
            : firmwareCheckInProgress ? "Hang tight!" : defaultFirmwareBannerDetails;
        if (!string.IsNullOrEmpty(firmwareStatusOverride))
        {
            SetText(updateBannerTitleText, firmwareStatusOverride);
        }
        else if (firmwareCheckInProgress)
        {
            SetText(updateBannerTitleText, "Checking for firmware updates...");
        }
        else
        {
            SetText(updateBannerTitleText, defaultFirmwareBannerTitle);
        }
        SetText(updateBannerDetailsText, currentFirmwareDetails);
        RefreshFirmwareBannerVisual();
        RefreshFirmwareDetailsCard(connected, sourceFirmwareValue, defaultFirmwareBannerDetails);
        RefreshLatestFirmwareDetailsCard();

        if (connectedDeviceDot != null)
        {
            connectedDeviceDot.color = connected ? SuccessColor : TextSecondary;
        }
        SetText(connectedDeviceTitleText, connected ? Clean(currentDeviceName, "Quarira") + " · Connected" : "No device connected");
        string preferredUnavailableReason = preferencesService.BuildPreferredConnectionUnavailableReason();
        // Connecting discards any stored disconnect message, so it cannot reappear the next time
        // the device disconnects.
        if (connected)
        {
            connectedDeviceStatusOverride = string.Empty;
        }
        string connectedDetails = connected
            ? BuildConnectedDeviceDetails(manager)
            : !string.IsNullOrEmpty(connectedDeviceStatusOverride)
                ? connectedDeviceStatusOverride
                : BuildDisconnectedDeviceDetails(preferredUnavailableReason);
        SetText(connectedDeviceDetailsText, connectedDetails);

        // One button toggles between Disconnect and Reconnect. When connected it has a transparent
        // background, danger-coloured text and icons, and a visible outline, and it is always
        // clickable. When disconnected it needs a manager that is not mid-connect and a preferred
        // connection the service can begin.
        if (reconnectButton != null)
        {
            SetText(reconnectButtonLabelText, connected ? "Disconnect" : "Reconnect");
            Color reconnectTextColor = connected ? DangerColor : TextPrimary;
            if (reconnectButtonBackground != null)
            {
                reconnectButtonBackground.color = connected ? new Color(1f, 1f, 1f, 0f) : MutedSurface;
            }
            ColorBlock reconnectColors = reconnectButton.colors;
            reconnectColors.normalColor = connected ? new Color(1f, 1f, 1f, 0f) : MutedSurface;
            reconnectColors.highlightedColor = connected ? new Color(1f, 0.95f, 0.95f, 1f) : (Color)new Color32(235, 237, 244, 255);
            reconnectColors.pressedColor = connected ? new Color(1f, 0.90f, 0.90f, 1f) : (Color)new Color32(222, 225, 235, 255);
            reconnectButton.colors = reconnectColors;
            if (reconnectButtonOutline != null)
            {
                reconnectButtonOutline.gameObject.SetActive(connected);
                reconnectButtonOutline.OutlineColor = DangerColor;
            }
            if (reconnectButtonLabelText != null)
            {
                reconnectButtonLabelText.color = reconnectTextColor;
            }
            SetImageColors(reconnectButtonIconImages, reconnectTextColor);
            reconnectButton.interactable = connected
                || (manager != null && !manager.IsConnectingInProgress() && preferencesService.CanBeginPreferredConnection());
        }
        if (forgetSavedConnectionButton != null)
        {
            forgetSavedConnectionButton.interactable = preferencesService.HasSavedConnection();
        }
        RefreshPairNewDeviceDetails();

        // Game link has three states: live when a game client is attached; ready only when no
        // client is attached but the server runs; offline otherwise. Ready and offline share the
        // Offline badge and differ only in the details text.
        QuariraWebSocketBridge bridge = hookedGameLinkBridge;
        bool bridgeConnected = bridge != null && bridge.HasConnectedGameClient;
        bool bridgeReady = !bridgeConnected && bridge != null && bridge.IsServerRunning;
        if (bridgeDot != null)
        {
            bridgeDot.color = bridgeConnected ? GameLinkSuccessColor : GameLinkOfflineColor;
        }
        SetText(bridgeTitleText, bridgeConnected ? "Game Link · Live" : "Game Link · Offline");
        if (bridgeStatusBadgeBackground != null)
        {
            bridgeStatusBadgeBackground.color = bridgeConnected
                ? GetNoticeSurfaceColor(GameLinkSuccessColor)
                : MutedSurface;
        }
        SetText(bridgeStatusBadgeText, bridgeConnected ? "Live" : "Offline");
        if (bridgeStatusBadgeText != null)
        {
            bridgeStatusBadgeText.color = bridgeConnected
                ? GameLinkSuccessColor
                : GameLinkOfflineColor;
            // The live and offline badge texts use different SetTopLeft values (56 and 26 versus
            // 88 and 0) and different alignment. The badge icons are shown only when live.
            if (bridgeConnected)
            {
                SetTopLeft(
                    bridgeStatusBadgeText.rectTransform,
                    56f,
                    RowSwitchKnobSize,
                    26f,
                    4f);
                bridgeStatusBadgeText.alignment = TextAlignmentOptions.Left;
            }
            else
            {
                SetTopLeft(
                    bridgeStatusBadgeText.rectTransform,
                    88f,
                    RowSwitchKnobSize,
                    0f,
                    4f);
                bridgeStatusBadgeText.alignment = TextAlignmentOptions.Center;
            }
        }
        SetImageColors(bridgeStatusBadgeIconImages, Color.white);
        SetImagesActive(bridgeStatusBadgeIconImages, bridgeConnected);
        SetText(bridgeDetailsText, BuildGameLinkStatusText(bridge, bridgeConnected, bridgeReady));

        SetText(ledModeValueText, preferencesService.BuildLedPresetSummary());
        SetText(ledBrightnessValueText, preferencesService.BuildLedPresetDetails());
        // The LED dot takes the secondary text colour for Off, a fixed colour for Dim, and the
        // accent colour for any other preset.
        if (ledStatusDotImage != null)
        {
            QuariraLedPreset ledPreset = preferencesService.GetLedPreset();
            if (ledPreset == QuariraLedPreset.Off)
            {
                ledStatusDotImage.color = TextSecondary;
            }
            else if (ledPreset == QuariraLedPreset.Dim)
            {
                ledStatusDotImage.color = new Color32(185, 166, 255, 255);
            }
            else
            {
                ledStatusDotImage.color = AccentColor;
            }
        }
        SetText(sleepTimerValueText, preferencesService.BuildSleepTimeoutSummary());
        SetText(calibrationStatusText, BuildDesktopLastCalibrationSummary());
        SetText(calibrationIntensityValueText, preferencesService.BuildCalibrationIntensitySummary());
        SetText(preferredConnectionValueText, preferencesService.BuildPreferredConnectionSummary());
        RefreshAppColorSchemeDropdown();

        // The check button is hidden and disabled while a check runs. StartFirmwareCheck also
        // ignores repeat calls.
        if (checkUpdatesButton != null)
        {
            checkUpdatesButton.gameObject.SetActive(!firmwareCheckInProgress);
            checkUpdatesButton.interactable = !firmwareCheckInProgress;
        }
        // Rename controls are refreshed last because they compare the input text set above against
        // the resolved name.
        RefreshRenameControls();
    }

    /// <summary>
    /// Returns early when neither rename button exists, so renameEditMode is not reset in that
    /// case. Losing the connection or the status forces edit mode off. Save needs edit mode, a
    /// non-blank draft and an ordinal difference from the current name; for example, "Quarira"
    /// versus "quarira" counts as a change.
    /// </summary>
    private void RefreshRenameControls()
    {
        if (renameSaveButton == null && renameEditButton == null)
        {
            return;
        }

        ConnectionManager manager = ConnectionManager.instance;
        DeviceStatus status = DeviceStatus.instance;
        string draftName = deviceNameInput != null ? Clean(deviceNameInput.text, "") : string.Empty;
        string currentDeviceName = ResolveCurrentDeviceName(manager, status, false);
        bool canManageRename = manager != null && manager.isConnected && status != null;
        if (!canManageRename)
        {
            renameEditMode = false;
        }

        if (renameDisplayRoot != null)
        {
            renameDisplayRoot.gameObject.SetActive(!renameEditMode);
        }
        if (renameEditorRoot != null)
        {
            renameEditorRoot.gameObject.SetActive(renameEditMode);
        }
        if (renameEditButton != null)
        {
            renameEditButton.interactable = canManageRename;
        }
        if (renameSaveButton != null)
        {
            renameSaveButton.interactable = renameEditMode
                && canManageRename
                && !string.IsNullOrWhiteSpace(draftName)
                && !string.Equals(draftName, currentDeviceName, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Resolves the name in this order: status.deviceName while connected, then
    /// manager.GetDeviceName(), then, only when the fallback is allowed, the saved
    /// LastBleDeviceName. When disconnected without the fallback it returns empty.
    /// </summary>
    private string ResolveCurrentDeviceName(ConnectionManager manager, DeviceStatus status, bool includeSavedFallback)
    {
        bool connected = manager != null && manager.isConnected;
        string connectedName = connected ? Clean(status != null ? status.deviceName : null, "") : string.Empty;
        if (connected && string.IsNullOrEmpty(connectedName))
        {
            connectedName = Clean(manager.GetDeviceName(), "");
        }

        if (includeSavedFallback && string.IsNullOrEmpty(connectedName))
        {
            // The saved BLE name is used only when disconnected or connected over native BLE. A
            // serial link that reports no name therefore yields empty instead of an unrelated BLE
            // name.
            bool canUseSavedBleName = !connected || IsConnectedNativeBle(manager);
            if (canUseSavedBleName)
            {
                return Clean(preferencesService.LastBleDeviceName, "");
            }
        }

        return connectedName;
    }

    /// <summary>
    /// Produces, for example, "Bluetooth · Connected · &lt;id&gt;", or drops the id segment when
    /// the manager reports none.
    /// </summary>
    private string BuildConnectedDeviceDetails(ConnectionManager manager)
    {
        if (manager == null)
        {
            return "No connection manager";
        }

        string transport = BuildConnectedTransportLabel(manager);
        string deviceId = Clean(manager.GetActiveDeviceId(), "");
        if (!string.IsNullOrEmpty(deviceId))
        {
            return transport + " · Connected · " + deviceId;
        }
        return transport + " · Connected";
    }

    /// <summary>
    /// A non-blank unavailable reason always wins. An empty summary or "Last connected device"
    /// means there is no target, "Manual connection" is returned as is, and any other summary X
    /// becomes "Last connection: X". These comparisons ignore case.
    /// </summary>
    private string BuildDisconnectedDeviceDetails(string preferredUnavailableReason)
    {
        if (!string.IsNullOrWhiteSpace(preferredUnavailableReason))
        {
            return preferredUnavailableReason;
        }

        string preferredSummary = Clean(
            preferencesService != null
                ? preferencesService.BuildPreferredConnectionSummary()
                : string.Empty,
            "");
        if (string.IsNullOrEmpty(preferredSummary)
            || string.Equals(preferredSummary, "Last connected device", StringComparison.OrdinalIgnoreCase))
        {
            return "No saved connection target";
        }

        if (string.Equals(preferredSummary, "Manual connection", StringComparison.OrdinalIgnoreCase))
        {
            return preferredSummary;
        }

        return "Last connection: " + preferredSummary;
    }

    /// <summary>
    /// Maps the three known transport modes to labels. Any other mode falls back to deviceState,
    /// where NORMAL reads as Bluetooth and every other state as Serial.
    /// </summary>
    private string BuildConnectedTransportLabel(ConnectionManager manager)
    {
        if (manager == null)
        {
            return "Unknown";
        }

        switch (manager.GetActiveTransportMode())
        {
            case SELDEREXConnectionTransportMode.WebSocket:
                return "WebSocket";
            case SELDEREXConnectionTransportMode.Serial:
                return "Serial";
            case SELDEREXConnectionTransportMode.Bluetooth:
                return "Bluetooth";
        }

        return manager.deviceState == DeviceState.NORMAL ? "Bluetooth" : "Serial";
    }

    /// <summary>
    /// The bridge URL is trimmed and appended when present. Latency is not measured here and always
    /// shows "--".
    /// </summary>
    private string BuildGameLinkStatusText(QuariraWebSocketBridge bridge, bool bridgeConnected, bool bridgeReady)
    {
        string url = bridge != null ? bridge.WebSocketUrl : string.Empty;
        string transportSummary = string.IsNullOrWhiteSpace(url)
            ? "WebSocket"
            : "WebSocket · " + url.Trim();
        if (bridgeConnected)
        {
            return transportSummary + " · Latency: --";
        }

        if (bridgeReady)
        {
            return transportSummary + " · Waiting for a game";
        }

        return transportSummary + " · Server offline";
    }

    /// <summary>
    /// Checking both the flag and the coroutine handle keeps two checks from overlapping, including
    /// in the short window before the routine sets the flag.
    /// </summary>
    private void StartFirmwareCheck()
    {
        if (firmwareCheckInProgress || firmwareCheckRoutine != null)
        {
            return;
        }

        firmwareCheckRoutine = StartCoroutine(FirmwareCheckRoutine());
    }

    /// <summary>
    /// The in-progress flag and the "checking" override are set before the first Refresh, so the
    /// banner switches immediately. The routine falls back to
    /// QuariraPreferencesService.EnsureInstance when no service field is set.
    /// </summary>
    private IEnumerator FirmwareCheckRoutine()
    {
        firmwareCheckInProgress = true;
        SetFirmwareBannerOverride("Checking for firmware updates...", "Hang tight!");
        Refresh();

        QuariraPreferencesService service = preferencesService != null
            ? preferencesService
            : QuariraPreferencesService.EnsureInstance();
        QuariraFirmwareCheckResult checkResult = null;
        // Yielding on the nested coroutine waits until it finishes. If it ends without invoking
        // the callback, checkResult stays null and the null path below handles it.
        yield return StartCoroutine(service.CheckFirmwareUpdateStatus(3f, result =>
        {
            checkResult = result;
        }));

        if (checkResult == null)
        {
            SetFirmwareBannerOverride(
                "Unable to check for updates",
                "Check your internet connection and try again.");
            Debug.LogWarning("[DesktopPreferencesController] Firmware update check did not return a result.");
        }
        else if (checkResult.LatestRelease != null)
        {
            // The release is kept even when the status later reports a failure, so the release
            // card can still show what was fetched or cached.
            latestFirmwareRelease = checkResult.LatestRelease;
        }

        // A null result leaves the "Unable to check" override in place, clears both guards so a
        // new check can start, and ends early.
        if (checkResult == null)
        {
            firmwareCheckInProgress = false;
            firmwareCheckRoutine = null;
            Refresh();
            yield break;
        }

        if (checkResult.Status == QuariraFirmwareCheckStatus.DeviceUnavailable
            || checkResult.Status == QuariraFirmwareCheckStatus.DeviceFirmwareUnavailable)
        {
            // Here "connected" means the device is reachable but has not reported its firmware
            // version, as opposed to no device at all.
            bool connected = checkResult.Status == QuariraFirmwareCheckStatus.DeviceFirmwareUnavailable;
            SetFirmwareBannerOverride(
                connected ? "Firmware version unavailable" : "Connect Quarira to check updates",
                connected
                    ? "Connected device has not reported its firmware version yet."
                    : "Connect your Quarira device, then try checking for updates again.");
            Debug.LogWarning("[DesktopPreferencesController] Device firmware version unavailable; cannot check firmware update. connected=" + connected);
        }
        else if (checkResult.Status == QuariraFirmwareCheckStatus.ServiceUnavailable)
        {
            SetFirmwareBannerOverride(
                "Unable to check for updates",
                "Firmware update services are not available in this scene.");
            Debug.LogWarning("[DesktopPreferencesController] " + checkResult.ErrorMessage);
        }
        else if (checkResult.Status == QuariraFirmwareCheckStatus.Failed)
        {
            SetFirmwareBannerOverride(
                "Unable to check for updates",
                "Check your internet connection and try again.");
            Debug.LogWarning("[DesktopPreferencesController] Firmware update check failed: " + checkResult.ErrorMessage);
        }
        else
        {
            // A non-blank cacheWarning on the release appends a note to either the
            // update-available or the up-to-date message.
            string cachedDetail = checkResult.LatestRelease != null && !string.IsNullOrWhiteSpace(checkResult.LatestRelease.cacheWarning)
                ? " Showing cached release details."
                : string.Empty;
            SetFirmwareBannerOverride(
                checkResult.HasUpdate ? "Firmware update available" : "You're up to date",
                checkResult.HasUpdate
                    ? "A newer firmware version is available: " + BuildLatestFirmwareVersionText() + "." + cachedDetail
                    : BuildDefaultFirmwareBannerDetails(true, checkResult.DeviceFirmwareVersion) + cachedDetail);
        }

        // Both guards are cleared before Refresh so the check button reappears. The result
        // override stays and keeps the banner message until it is cleared.
        firmwareCheckInProgress = false;
        firmwareCheckRoutine = null;
        Refresh();
    }

    private void SetFirmwareBannerOverride(string title, string details)
    {
        firmwareStatusOverride = title ?? string.Empty;
        firmwareDetailsOverride = details ?? string.Empty;
    }

    private void ClearFirmwareBannerOverride()
    {
        firmwareStatusOverride = string.Empty;
        firmwareDetailsOverride = string.Empty;
    }

    /// <summary>
    /// Stops the coroutine if one is tracked, and clears the in-progress flag even when none was
    /// running.
    /// </summary>
    private void StopFirmwareCheckRoutine()
    {
        if (firmwareCheckRoutine != null)
        {
            StopCoroutine(firmwareCheckRoutine);
            firmwareCheckRoutine = null;
        }

        firmwareCheckInProgress = false;
    }

    /// <summary>
    /// On a connection change, any running check is stopped and its message dropped, so a result
    /// for the previous device is not shown for the new one.
    /// </summary>
    private void ResetFirmwareCheckStateForConnectionChange()
    {
        StopFirmwareCheckRoutine();
        ClearFirmwareBannerOverride();
    }

    /// <summary>
    /// Does nothing when no check is active, so a finished check's message survives the component
    /// being disabled and re-enabled.
    /// </summary>
    private void ResetActiveFirmwareCheckForDisable()
    {
        if (!firmwareCheckInProgress && firmwareCheckRoutine == null)
        {
            return;
        }

        StopFirmwareCheckRoutine();
        ClearFirmwareBannerOverride();
    }

    /// <summary>
    /// Loads the cached release from IONUploadManager when none is in memory. Bullet rows beyond
    /// the available lines are hidden but keep their old text.
    /// </summary>
    private void RefreshLatestFirmwareDetailsCard()
    {
        if (latestFirmwareRelease == null)
        {
            latestFirmwareRelease = IONUploadManager.LoadCachedLatestFirmwareRelease();
        }

        SetText(latestFirmwareVersionText, BuildLatestFirmwareVersionText());
        SetText(latestFirmwareTitleText, BuildLatestFirmwareTitleText());
        SetText(latestFirmwareDateText, BuildLatestFirmwareDateText());
        SetText(latestFirmwareMetaText, BuildLatestFirmwareMetaText());

        if (latestFirmwareBulletBindings.Count == 0)
        {
            return;
        }

        List<string> bulletLines = BuildLatestFirmwareBulletLines();
        for (int i = 0; i < latestFirmwareBulletBindings.Count; i++)
        {
            FirmwareBulletBinding binding = latestFirmwareBulletBindings[i];
            bool hasLine = i < bulletLines.Count;
            if (binding.Row != null)
            {
                binding.Row.gameObject.SetActive(hasLine);
            }
            if (hasLine)
            {
                SetText(binding.Text, bulletLines[i]);
            }
        }
    }

    private string BuildLatestFirmwareVersionText()
    {
        if (latestFirmwareRelease == null || string.IsNullOrWhiteSpace(latestFirmwareRelease.version))
        {
            return "Latest firmware";
        }

        return latestFirmwareRelease.version;
    }

    private string BuildLatestFirmwareTitleText()
    {
        if (latestFirmwareRelease == null)
        {
            return "Check for updates to load release details";
        }

        string name = CleanReleaseDisplayText(latestFirmwareRelease.title);
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }

        return "Latest Quarira firmware release";
    }

    /// <summary>
    /// A timestamp without a zone is assumed to be UTC, then converted to local time and formatted
    /// with invariant month names. A string that fails to parse is shown as it is.
    /// </summary>
    private string BuildLatestFirmwareDateText()
    {
        if (latestFirmwareRelease == null || string.IsNullOrWhiteSpace(latestFirmwareRelease.publishedAt))
        {
            return "--";
        }

        DateTime publishedDate;
        if (DateTime.TryParse(
            latestFirmwareRelease.publishedAt,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out publishedDate))
        {
            return publishedDate.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
        }

        return latestFirmwareRelease.publishedAt;
    }

    private string BuildLatestFirmwareMetaText()
    {
        if (latestFirmwareRelease == null)
        {
            return "Check for updates to fetch the latest release from GitHub";
        }

        string size = latestFirmwareRelease.assetSizeBytes > 0
            ? FormatFirmwareAssetSize(latestFirmwareRelease.assetSizeBytes)
            : "Size: --";
        string source = latestFirmwareRelease.usedCachedResponse ? "Cached" : "GitHub";
        return "Type: Firmware release · " + size + StatusSeparator + source;
    }

    /// <summary>
    /// Keeps at most the first three lines that survive cleaning. Fixed messages stand in when
    /// there is no release or no usable note line.
    /// </summary>
    private List<string> BuildLatestFirmwareBulletLines()
    {
        List<string> lines = new List<string>();
        if (latestFirmwareRelease == null)
        {
            lines.Add("Check for updates to load the latest firmware release notes.");
            return lines;
        }

        string[] rawLines = (latestFirmwareRelease.body ?? string.Empty)
            .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        for (int i = 0; i < rawLines.Length && lines.Count < 3; i++)
        {
            string cleaned = CleanReleaseNoteLine(rawLines[i]);
            if (!string.IsNullOrEmpty(cleaned))
            {
                lines.Add(cleaned);
            }
        }

        if (lines.Count == 0)
        {
            lines.Add("Release notes were not provided for this firmware.");
        }

        return lines;
    }

    /// <summary>
    /// Drops headings, code fences and image lines, strips any run of bullet markers and then one
    /// checkbox prefix. For example, "- [x] Fix pairing" becomes "[x] Fix pairing" and then "Fix
    /// pairing". Lines over 104 characters are cut to 101 characters plus "...", at most 104 in
    /// total.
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

        while (line.StartsWith("-", StringComparison.Ordinal)
            || line.StartsWith("*", StringComparison.Ordinal)
            || line.StartsWith("•", StringComparison.Ordinal))
        {
            line = line.Substring(1).Trim();
        }

        if (line.StartsWith("[ ]", StringComparison.Ordinal) || line.StartsWith("[x]", StringComparison.OrdinalIgnoreCase))
        {
            line = line.Substring(3).Trim();
        }

        if (line.Length > 104)
        {
            line = line.Substring(0, 101).TrimEnd() + "...";
        }

        return line;
    }

    /// <summary>
    /// Removes paired bold or underline markers, backticks and angle brackets after trimming.
    /// Single * or _ characters are kept.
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
    /// The threshold is 1,048,576 bytes. For example, 1,572,864 bytes gives "Size: 1.5 MB", while
    /// 1,500 bytes gives 1.46 KB rounded up to "Size: 2 KB".
    /// </summary>
    private static string FormatFirmwareAssetSize(int bytes)
    {
        if (bytes <= 0)
        {
            return "Size: --";
        }

        if (bytes >= 1024 * 1024)
        {
            return "Size: " + (bytes / (1024f * 1024f)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        return "Size: " + Mathf.CeilToInt(bytes / 1024f).ToString(CultureInfo.InvariantCulture) + " KB";
    }
}
