/*
 * Drives the desktop preferences screen's firmware, device connection, rename, pairing, feedback
 * and support-ID sections. Button handlers mostly set override strings and flags on the controller
 * and then call Refresh, which reads that shared state to redraw. Firmware banner visuals depend
 * on firmwareCheckInProgress and on the banner title text, so the title has to be written before
 * RefreshFirmwareBannerVisual runs. Feedback is sent by a coroutine that polls a Task. A revision
 * counter, bumped on every status change, lets a delayed dismissal skip itself once a newer
 * message has replaced the success message. Event hooks remove a handler before adding it, so
 * calling HookEvents again never doubles the subscriptions.
 */
using SELDEREX;
using SELDEREX.API;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class DesktopPreferencesController : MonoBehaviour
{
    /// <summary>
    /// Picks one of three looks: checking (spinner, white background, check button hidden), up to
    /// date (success icon, tinted background), or the attention look (marker shown, bold title).
    /// For example, with no check running and the title reading "You're up to date", noticeState is
    /// true, the success icon shows, the marker hides and the background becomes
    /// GetNoticeSurfaceColor(SuccessColor).
    /// </summary>
    private void RefreshFirmwareBannerVisual()
    {
        bool checking = firmwareCheckInProgress;
        // Up to date is detected from the displayed title, so this literal must match
        // BuildDefaultFirmwareBannerTitle exactly (ordinal, case-sensitive). If either string
        // changes alone, the up-to-date look stops appearing.
        bool upToDate = !checking && updateBannerTitleText != null &&
            string.Equals(updateBannerTitleText.text, "You're up to date", StringComparison.Ordinal);
        bool noticeState = checking || upToDate;
        // Whenever no check is running the colour is SuccessColor. In the attention look this is
        // the colour the visible marker gets.
        Color noticeColor = checking ? AccentColor : SuccessColor;
        // The background stays plain white while checking. Otherwise it is the surface tint
        // derived from the notice colour.
        Color itemBadgeColor = checking ? Color.white : GetNoticeSurfaceColor(noticeColor);

        if (updateBannerBackgroundImage != null)
        {
            updateBannerBackgroundImage.color = itemBadgeColor;
        }

        if (updateBannerMarkerImage != null)
        {
            updateBannerMarkerImage.gameObject.SetActive(!noticeState);
            updateBannerMarkerImage.color = noticeColor;
        }

        if (updateBannerSpinnerRoot != null)
        {
            updateBannerSpinnerRoot.gameObject.SetActive(checking);
            if (!checking)
            {
                // Clears any rotation left from spinning, so the spinner does not reappear tilted
                // on the next check.
                updateBannerSpinnerRoot.localRotation = Quaternion.identity;
            }
        }

        if (updateBannerSuccessIconRoot != null)
        {
            updateBannerSuccessIconRoot.gameObject.SetActive(upToDate);
        }

        if (checkUpdatesButton != null)
        {
            // Hidden while a check runs, so the banner offers no way to start a second check at
            // the same time.
            checkUpdatesButton.gameObject.SetActive(!checking);
        }

        if (updateBannerTitleText != null)
        {
            // The notice looks use a smaller normal-weight title, and the attention look uses a
            // larger bold one. Font size, weight and the layout below switch together on
            // noticeState and must stay paired.
            updateBannerTitleText.fontSize = noticeState ? 14f : 15f;
            updateBannerTitleText.fontStyle = noticeState ? FontStyles.Normal : FontStyles.Bold;
            ApplyRuntimeTypography(
                updateBannerTitleText,
                updateBannerTitleText.fontStyle,
                noticeState ? DesktopTypographyWeight.Bold : DesktopTypographyWeight.Heavy);
            SetTopLeft(updateBannerTitleText.rectTransform, noticeState ? 420f : 410f, 20f, noticeState ? 52f : 44f, noticeState ? 17f : 14f);
        }

        if (updateBannerDetailsText != null)
        {
            updateBannerDetailsText.fontSize = noticeState ? 12f : 13f;
            // Reuses the row switch geometry constants as layout values, so changing those
            // constants also moves this text.
            SetTopLeft(updateBannerDetailsText.rectTransform, noticeState ? 420f : 496f, RowSwitchKnobSize, noticeState ? 52f : 44f, noticeState ? 39f : RowSwitchTrackWidth);
        }
    }

    /// <summary>
    /// Checks in priority order: a status override, then a running check, then disconnected, then
    /// an invalid version, then the detected case. Only the first match is written. For example, a
    /// connected device reporting a valid "1.4.2" gives "Installed firmware detected" with the raw
    /// version in the body, without the "v" prefix the banner adds.
    /// </summary>
    private void RefreshFirmwareDetailsCard(bool connected, string firmwareVersion, string defaultFirmwareDetails)
    {
        if (!string.IsNullOrEmpty(firmwareStatusOverride))
        {
            SetText(firmwareDetailsTitleText, firmwareStatusOverride);
            // With a title override but no details override, the caller's default banner details
            // fill the body.
            SetText(firmwareDetailsBodyText, string.IsNullOrEmpty(firmwareDetailsOverride)
                ? defaultFirmwareDetails
                : firmwareDetailsOverride);
            return;
        }

        if (firmwareCheckInProgress)
        {
            SetText(firmwareDetailsTitleText, "Checking firmware");
            SetText(firmwareDetailsBodyText, "Comparing the connected Quarira against available firmware releases.");
            return;
        }

        if (!connected)
        {
            SetText(firmwareDetailsTitleText, "Firmware details unavailable");
            SetText(firmwareDetailsBodyText, "Connect Quarira, then check for updates to compare the installed firmware against available releases.");
            return;
        }

        if (!QuariraPreferencesService.IsValidFirmwareVersion(firmwareVersion))
        {
            SetText(firmwareDetailsTitleText, "Firmware version unavailable");
            SetText(firmwareDetailsBodyText, "Connected device has not reported its firmware version yet.");
            return;
        }

        SetText(firmwareDetailsTitleText, "Installed firmware detected");
        SetText(firmwareDetailsBodyText, "Quarira firmware " + firmwareVersion + " is ready for an update check.");
    }

    /// <summary>
    /// A valid version yields "You're up to date" without any update check having run. This exact
    /// string is what RefreshFirmwareBannerVisual compares against to choose the up-to-date look.
    /// </summary>
    private static string BuildDefaultFirmwareBannerTitle(bool connected, string firmwareVersion)
    {
        if (!connected)
        {
            return "Connect Quarira to check updates";
        }

        return QuariraPreferencesService.IsValidFirmwareVersion(firmwareVersion)
            ? "You're up to date"
            : "Firmware version unavailable";
    }

    private static string BuildDefaultFirmwareBannerDetails(bool connected, string firmwareVersion)
    {
        if (!connected)
        {
            return "Connect your Quarira device to read the installed firmware version.";
        }

        if (!QuariraPreferencesService.IsValidFirmwareVersion(firmwareVersion))
        {
            return "Connected device has not reported its firmware version yet.";
        }

        return "Quarira Firmware " + BuildFirmwareVersionDisplay(firmwareVersion);
    }

    /// <summary>
    /// Adds a "v" prefix unless one is already there, in either case. For example, "1.4.2" becomes
    /// "v1.4.2", "V1.4.2" stays unchanged, and an empty cleaned value gives an empty string.
    /// </summary>
    private static string BuildFirmwareVersionDisplay(string firmwareVersion)
    {
        string clean = Clean(firmwareVersion, "");
        if (string.IsNullOrEmpty(clean))
        {
            return string.Empty;
        }

        return clean.StartsWith("v", StringComparison.OrdinalIgnoreCase)
            ? clean
            : "v" + clean;
    }

    /// <summary>
    /// Works as a toggle. When connected it disconnects; otherwise it behaves exactly like the
    /// reconnect button.
    /// </summary>
    private void HandleConnectionActionClicked()
    {
        ConnectionManager conManager = ConnectionManager.instance;
        if (conManager != null && conManager.isConnected)
        {
            explicitReconnectDeviceInitPending = false;
            pairNewDeviceAttemptInProgress = false;
            connectedDeviceStatusOverride = "Disconnecting device.";
            // Auto-reconnect is suppressed and global auto-connect cancelled before Disconnect, so
            // an automatic reconnect does not immediately undo the user's disconnect.
            // HandleReconnectClicked resumes it.
            preferencesService.SuppressAutoReconnectForCurrentSession();
            conManager.CancelGlobalAutoConnect();
            conManager.Disconnect();
            Refresh();
            return;
        }

        HandleReconnectClicked();
    }

    /// <summary>
    /// Clears pairing and pending-init flags and lifts the session suppression set by a manual
    /// disconnect. It then asks the service to start the preferred connection. Only a successful
    /// start sets explicitReconnectDeviceInitPending.
    /// </summary>
    private void HandleReconnectClicked()
    {
        explicitReconnectDeviceInitPending = false;
        pairNewDeviceAttemptInProgress = false;
        preferencesService.ResumeAutoReconnectForCurrentSession();
        if (preferencesService.TryBeginPreferredConnection())
        {
            explicitReconnectDeviceInitPending = true;
            connectedDeviceStatusOverride = "Starting reconnect: " + preferencesService.BuildPreferredConnectionSummary();
            Refresh();
            return;
        }

        string blockedReason = preferencesService.BuildPreferredConnectionUnavailableReason();
        string actionFailureReason = Clean(preferencesService.LastConnectionActionFailureReason, "");
        // Chooses the detail text in order: the last action failure reason, then the service's
        // blocked reason, then a generic sentence. For example, an empty failure reason plus a
        // non-empty blocked reason shows "Reconnect unavailable: " followed by the blocked reason.
        string details = !string.IsNullOrEmpty(actionFailureReason) ?
            actionFailureReason :
            string.IsNullOrEmpty(blockedReason) ?
            "Connection manager may be unavailable, connected, or already connecting." :
            blockedReason;
        connectedDeviceStatusOverride = "Reconnect unavailable: " + details;
        Refresh();
        Debug.Log("[DesktopPreferencesController] Preferred reconnect was not started. " + details);
    }

    private void HandleRenameEditClicked()
    {
        ConnectionManager conManager = ConnectionManager.instance;
        DeviceStatus deviceStatus = DeviceStatus.instance;
        // Without a connected manager, device status and input field, edit mode is turned off
        // instead of entered.
        if (conManager == null || !conManager.isConnected || deviceStatus == null || deviceNameInput == null)
        {
            renameEditMode = false;
            RefreshRenameControls();
            return;
        }

        string currentName = ResolveCurrentDeviceName(conManager, deviceStatus, true);
        // SetTextWithoutNotify fills the field without firing its change listeners. Select plus
        // ActivateInputField then gives it keyboard focus.
        deviceNameInput.SetTextWithoutNotify(Clean(currentName, ""));
        renameEditMode = true;
        RefreshRenameControls();
        deviceNameInput.Select();
        deviceNameInput.ActivateInputField();
    }

    private void HandleRenameSaveClicked()
    {
        ConnectionManager conManager = ConnectionManager.instance;
        DeviceStatus deviceStatus = DeviceStatus.instance;
        // Connection is checked again because the device may have disconnected while the user was
        // editing.
        if (conManager == null || !conManager.isConnected || deviceStatus == null || deviceNameInput == null)
        {
            Debug.LogWarning("[DesktopPreferencesController] Cannot rename device because no connected device is available.");
            RefreshRenameControls();
            return;
        }

        string trimmedName = Clean(deviceNameInput.text, "");
        // A blank entry returns without clearing renameEditMode, so the field stays open for
        // another try. The same happens when the name is unchanged.
        if (string.IsNullOrWhiteSpace(trimmedName))
        {
            RefreshRenameControls();
            return;
        }

        // Names are capped at six characters. For example, "ABCDEFGH" is saved as "ABCDEF".
        if (trimmedName.Length > 6)
        {
            trimmedName = trimmedName.Substring(0, 6);
        }

        string currentName = ResolveCurrentDeviceName(conManager, deviceStatus, false);
        // The comparison is ordinal, so a change in letter case alone still counts as a rename.
        if (string.Equals(trimmedName, currentName, StringComparison.Ordinal))
        {
            RefreshRenameControls();
            return;
        }

        // Writes the truncated value back so the field shows exactly what was saved.
        deviceNameInput.SetTextWithoutNotify(trimmedName);
        deviceStatus.SetDeviceName(trimmedName);

        // The name is stored by the preferences service only for an authenticated native
        // connection. Over the companion bridge WebSocket, only DeviceStatus is updated.
        if (IsConnectedNativeBle(conManager))
        {
            preferencesService.SaveConnectedBleDeviceName(trimmedName);
        }

        renameEditMode = false;
        Refresh();
    }

    /// <summary>
    /// True only when all three hold: connected, AUTHENTICATED, and a transport other than the
    /// companion bridge WebSocket. A null manager gives false.
    /// </summary>
    private static bool IsConnectedNativeBle(ConnectionManager manager)
    {
        return manager != null &&
            manager.isConnected &&
            manager.deviceState == DeviceState.AUTHENTICATED &&
            manager.GetActiveTransportMode() != SELDEREXConnectionTransportMode.COMPANION_BRIDGE_WEBSOCKET;
    }

    private void HandleRegulatoryCertificationsClicked()
    {
        if (QuariraExternalLinks.TryOpenUrl("mailto:regulatory@vendor.example?subject=Regulatory%20%26%20Certification%20Request"))
        {
            return;
        }

        // When the mail link cannot be opened, the request instructions are shown in the row's
        // status text instead.
        SetActionRowStatus(
            regulatoryCertificationsStatusText,
            "Email regulatory@vendor.example to request certifications.");
        Debug.LogWarning("[DesktopPreferencesController] Regulatory certification email destination is unavailable.");
    }

    private void HandleCalibrationClicked()
    {
        // The true argument makes the search include inactive objects, so a hidden setup flow is
        // still found.
        DesktopSetupFlowController setupFlow = FindObjectOfType<DesktopSetupFlowController>(true);
        if (setupFlow == null)
        {
            SetCalibrationWarning("Calibration flow is unavailable in this scene.", true);
            Debug.LogWarning("[DesktopPreferencesController] Cannot open calibration because DesktopSetupFlowController was not found.");
            return;
        }

        if (setupFlow.OpenCalibrationFromPreferences())
        {
            SetCalibrationWarning("Opening calibration flow.", false);
            return;
        }

        SetCalibrationWarning("Calibration flow is unavailable in this scene.", true);
    }

    /// <summary>
    /// Branches in order. First, the service refuses and a warning detail is shown. Second, the
    /// device is already connected, and all overrides are cleared. Third, nothing is connecting and
    /// a setup flow exists, and the work is handed to the add-device flow. Otherwise the screen
    /// marks a pairing attempt as in progress.
    /// </summary>
    private void HandlePairNewDeviceClicked()
    {
        if (!preferencesService.TryBeginNewDevicePairing())
        {
            pairNewDeviceAttemptInProgress = false;
            string blockedReason = preferencesService.BuildNewDevicePairingUnavailableReason();
            string actionFailureReason = Clean(preferencesService.LastConnectionActionFailureReason, "");
            string details = !string.IsNullOrEmpty(actionFailureReason) ?
                actionFailureReason :
                string.IsNullOrEmpty(blockedReason) ?
                "Connection manager may be unavailable, connected, or already connecting." :
                blockedReason;
            pairNewDeviceDetailsOverride = details;
            pairNewDeviceDetailsOverrideIsWarning = true;
            Debug.Log("[DesktopPreferencesController] New device pairing was not started. " + details);
            Refresh();
            return;
        }

        ConnectionManager conManager = ConnectionManager.instance;
        if (conManager != null && conManager.isConnected)
        {
            pairNewDeviceAttemptInProgress = false;
            connectedDeviceStatusOverride = string.Empty;
            pairNewDeviceDetailsOverride = string.Empty;
            pairNewDeviceDetailsOverrideIsWarning = false;
            Refresh();
            return;
        }

        DesktopSetupFlowController setupFlow = DesktopSetupFlowController.TryGetInstance();
        if (conManager != null && !conManager.IsConnectingInProgress() && setupFlow != null)
        {
            // Returns without Refresh, because the setup flow takes over the UI from here.
            setupFlow.StartAddDeviceFromHomeFlow();
            return;
        }

        pairNewDeviceAttemptInProgress = true;
        // Sets the same pending-init flag as a reconnect, so the in-progress state is shown until
        // that flag is cleared.
        explicitReconnectDeviceInitPending = true;
        connectedDeviceStatusOverride = "Starting new device pairing.";
        pairNewDeviceDetailsOverride = "Looking for a different Quarira.";
        pairNewDeviceDetailsOverrideIsWarning = false;
        Refresh();
    }

    private void HandleForgetSavedDeviceClicked()
    {
        // With no saved connection there is nothing to forget, so the view is only redrawn.
        if (!preferencesService.HasSavedConnection())
        {
            Refresh();
            return;
        }

        preferencesService.ForgetSavedDevice();
        pairNewDeviceAttemptInProgress = false;
        connectedDeviceStatusOverride = "Saved device forgotten.";
        Refresh();
    }

    private void HandleRestartDeviceClicked()
    {
        SetActionRowStatus(
            restartDeviceDetailsText,
            "Restart command needs confirmed firmware support before it can be enabled.");
        Debug.Log("[DesktopPreferencesController] Restart Device is displayed in Preferences but still needs confirmed firmware command support.");
    }

    private void HandleFactoryResetClicked()
    {
        SetActionRowStatus(
            factoryResetDetailsText,
            "Factory reset needs confirmed firmware/app reset behavior before it can be enabled.");
        Debug.Log("[DesktopPreferencesController] Factory Reset is displayed in Preferences but still needs confirmed firmware/app reset behavior.");
    }

    private static string BuildAppVersionLine()
    {
        return QuariraAppReleaseInfoProvider.BuildDisplayVersionLine();
    }

    private string BuildSendFeedbackButtonLabel()
    {
        // Any value not listed, including the bug report type, falls to the bug report label.
        switch (appFeedbackType)
        {
            case AppFeedbackType.FeatureRequest:
                return "Send Feature Request";
            case AppFeedbackType.GeneralFeedback:
                return "Send Feedback";
            case AppFeedbackType.Compliment:
                return "Send Compliment";
            default:
                return "Send Bug Report";
        }
    }

    private string BuildFeedbackTypeLabel()
    {
        switch (appFeedbackType)
        {
            case AppFeedbackType.FeatureRequest:
                return "Feature Request";
            case AppFeedbackType.GeneralFeedback:
                return "General Feedback";
            case AppFeedbackType.Compliment:
                return "Compliment";
            default:
                return "Bug Report";
        }
    }

    private string BuildFeedbackSeverityLabel()
    {
        // Any severity not listed falls back to "Medium".
        switch (appFeedbackSeverity)
        {
            case AppFeedbackSeverity.Low:
                return "Low";
            case AppFeedbackSeverity.High:
                return "High";
            case AppFeedbackSeverity.Critical:
                return "Critical";
            default:
                return "Medium";
        }
    }

    /// <summary>
    /// Compliments carry no severity or reproduction steps. Topics are joined with ", ", so an
    /// empty topic set gives an empty string. A missing input field contributes an empty string
    /// instead of throwing.
    /// </summary>
    private QuariraFeedbackSubmission BuildFeedbackSubmission()
    {
        bool compliment = appFeedbackType == AppFeedbackType.Compliment;
        return new QuariraFeedbackSubmission
        {
            FeedbackType = BuildFeedbackTypeLabel(),
            Severity = compliment ? string.Empty : BuildFeedbackSeverityLabel(),
            Topic = string.Join(", ", appFeedbackTopics),
            WhatHappened = appFeedbackHappenedInput == null ? string.Empty : appFeedbackHappenedInput.text,
            ExpectedBehavior = appFeedbackExpectedInput == null ? string.Empty : appFeedbackExpectedInput.text,
            StepsToReproduce = compliment || appFeedbackStepsInput == null ? string.Empty : appFeedbackStepsInput.text,
            Surface = "desktop_app_preferences",
            IncludeSystemInfo = includeFeedbackSystemInfo
        };
    }

    private void ShowDeferredAppRoute(string title, string details)
    {
        ShowAppPreferencesStatus(title + " is not linked yet", details);
        Debug.Log("[DesktopPreferencesController] " + title + " is displayed in App Preferences but still needs a confirmed destination.");
    }

    private void HandleAppUpdateCheckClicked()
    {
        ShowAppPreferencesStatus(
            "Desktop app updates are not linked yet",
            "Automatic update preference is saved, but the desktop update endpoint or store route still needs confirmation.");
        Debug.Log("[DesktopPreferencesController] App update check is displayed in App Preferences but still needs a confirmed desktop app update endpoint or store route.");
    }

    private void HandleLeaveFeedbackClicked()
    {
        ShowAppPreferencesStatus(
            "Feedback destination is not linked yet",
            "Feedback copy is ready in Preferences, but the final form, email, or support URL still needs confirmation.");
        Debug.Log("[DesktopPreferencesController] Leave feedback is displayed in App Preferences but still needs a confirmed feedback destination.");
    }

    private void HandleOpenSourceLicensesClicked()
    {
        ShowAppPreferencesStatus(
            "Open-source licenses are not linked yet",
            "License files exist, but the release-ready in-app license index still needs confirmation.");
        Debug.Log("[DesktopPreferencesController] Open-source licenses are displayed in App Preferences but still need a confirmed release-ready license index.");
    }

    private void HandleSendFeedbackClicked()
    {
        // Guards against a second submission while one is running. The flag is set inside
        // SubmitFeedbackRoutine and cleared by CompleteFeedbackSubmission or
        // ResetActiveFeedbackSubmitForDisable.
        if (appFeedbackSubmitInProgress)
        {
            return;
        }

        if (!CanSubmitFeedback())
        {
            ShowAppPreferencesStatus(
                "Feedback needs more detail",
                appFeedbackType == AppFeedbackType.Compliment ?
                    "Tell us what you enjoyed before sending your compliment." :
                    "Add what happened and what you expected before sending feedback.");
            return;
        }

        // The coroutine handle is kept so ResetActiveFeedbackSubmitForDisable can stop it.
        appFeedbackSubmitRoutine = StartCoroutine(SubmitFeedbackRoutine());
    }

    /// <summary>
    /// Sets the busy flag and the sending message before the first yield, so the controls lock in
    /// the same frame as the click. It then polls the Task once per frame and turns every outcome
    /// into a result object for CompleteFeedbackSubmission.
    /// </summary>
    private IEnumerator SubmitFeedbackRoutine()
    {
        appFeedbackSubmitInProgress = true;
        ShowAppPreferencesStatus(
            "Sending feedback...",
            "Submitting your report through the configured feedback service.");
        RefreshFeedbackControls();

        Task<QuariraFeedbackSubmitResult> submitTask = null;
        try
        {
            // SubmitAsync can throw before returning a Task. The catch leaves submitTask null,
            // which becomes a "could not start" result below.
            submitTask = QuariraFeedbackService.SubmitAsync(BuildFeedbackSubmission());
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[DesktopPreferencesController] Feedback submit could not start. exception=" + exception.GetType().Name);
        }

        while (submitTask != null && !submitTask.IsCompleted)
        {
            yield return null;
        }

        QuariraFeedbackSubmitResult result = null;
        if (submitTask == null)
        {
            result = QuariraFeedbackSubmitResult.Failed("The feedback service could not start.");
        }
        else if (submitTask.IsFaulted || submitTask.IsCanceled)
        {
            // A cancelled task may have no Exception, hence the null check. Only the exception
            // type name is logged, not its message.
            Exception baseException = submitTask.Exception == null ? null : submitTask.Exception.GetBaseException();
            Debug.LogWarning(
                "[DesktopPreferencesController] Feedback submit failed. exception=" +
                (baseException == null ? "Unknown" : baseException.GetType().Name));
            result = QuariraFeedbackSubmitResult.Failed("The feedback service could not submit the report.");
        }
        else
        {
            // Reading Result does not block here because the task has already completed
            // successfully.
            result = submitTask.Result;
        }

        CompleteFeedbackSubmission(result);
    }

    /// <summary>
    /// A null result becomes a generic failure, so the Title, Details and Success reads below
    /// always have an object.
    /// </summary>
    private void CompleteFeedbackSubmission(QuariraFeedbackSubmitResult result)
    {
        if (result == null)
        {
            result = QuariraFeedbackSubmitResult.Failed("The feedback service returned no result. Try again later.");
        }

        appFeedbackSubmitInProgress = false;
        appFeedbackSubmitRoutine = null;
        if (!result.Success)
        {
            Debug.LogWarning("[DesktopPreferencesController] Feedback submit completed without success. status=" + result.Status);
        }

        ShowAppPreferencesStatus(result.Title, result.Details);
        RefreshFeedbackControls();

        if (result.Success)
        {
            // The revision is read after ShowAppPreferencesStatus has bumped it. For example, if
            // the success message leaves the revision at 7 and another status appears within five
            // seconds, the revision becomes 8 and the delayed clear is skipped.
            int statusRevision = appFeedbackStatusRevision;
            appFeedbackStatusDismissRoutine = StartCoroutine(DismissFeedbackSuccessStatusAfterDelay(statusRevision));
        }
    }

    private IEnumerator DismissFeedbackSuccessStatusAfterDelay(int statusRevision)
    {
        // Realtime seconds keep the five-second delay independent of Time.timeScale.
        yield return new WaitForSecondsRealtime(5f);
        // The handle is cleared before ClearAppPreferencesStatus, so its
        // CancelFeedbackStatusDismissal does not try to stop this running routine.
        appFeedbackStatusDismissRoutine = null;

        if (statusRevision == appFeedbackStatusRevision)
        {
            ClearAppPreferencesStatus();
        }
    }

    private void CancelFeedbackStatusDismissal()
    {
        if (appFeedbackStatusDismissRoutine == null)
        {
            return;
        }

        StopCoroutine(appFeedbackStatusDismissRoutine);
        appFeedbackStatusDismissRoutine = null;
    }

    private void ResetActiveFeedbackSubmitForDisable()
    {
        // Whether a dismissal was scheduled is recorded before it is cancelled. In that case the
        // success message is cleared now, because the coroutine that would have cleared it no
        // longer runs.
        bool dismissScheduled = appFeedbackStatusDismissRoutine != null;
        if (appFeedbackSubmitRoutine != null)
        {
            StopCoroutine(appFeedbackSubmitRoutine);
            appFeedbackSubmitRoutine = null;
        }

        appFeedbackSubmitInProgress = false;
        CancelFeedbackStatusDismissal();
        if (dismissScheduled)
        {
            ClearAppPreferencesStatus();
        }
    }

    private void OpenKnownLegalUrl(string label, string url)
    {
        // A blank URL shows the unlinked legal-document status instead of opening anything.
        if (string.IsNullOrWhiteSpace(url))
        {
            HandleLegalLinkClicked(label);
            return;
        }

        // Known legal URLs go straight to Application.OpenURL, unlike OpenExternalUrl, which goes
        // through TryOpenUrl and falls back to a status message.
        Application.OpenURL(url);
    }

    private void OpenExternalUrl(string label, string url)
    {
        if (QuariraExternalLinks.TryOpenUrl(url))
        {
            return;
        }

        ShowAppPreferencesStatus(label + " is not linked yet", "External destination still needs confirmation.");
        Debug.Log("[DesktopPreferencesController] " + label + " is displayed in App Preferences but still needs a confirmed external URL.");
    }

    /// <summary>
    /// Loads the Support ID once and caches it. A cached ID only refreshes the row, and the
    /// supportIdLoadInProgress flag stops a second load from starting while one is pending.
    /// </summary>
    private async void EnsureSupportIdLoaded()
    {
        if (!string.IsNullOrWhiteSpace(supportId))
        {
            RefreshSupportIdRow();
            return;
        }

        if (supportIdLoadInProgress)
        {
            return;
        }

        supportIdLoadInProgress = true;
        string loadedSupportId = await QuariraAnalyticsService.GetSupportIdAsync();
        supportIdLoadInProgress = false;

        // Unity's overloaded equality makes this true once the component has been destroyed during
        // the await, so the destroyed object's UI is not touched.
        if (this == null)
        {
            return;
        }

        // A null result is stored as empty, so the next call starts a fresh load and the row shows
        // Retry.
        supportId = loadedSupportId ?? string.Empty;
        RefreshSupportIdRow();
    }

    private async void HandleCopySupportIdClicked()
    {
        // A missing ID starts a load and yields until the flag clears. This also waits for a load
        // that was already running before the click.
        if (string.IsNullOrWhiteSpace(supportId))
        {
            EnsureSupportIdLoaded();
            while (supportIdLoadInProgress)
            {
                await Task.Yield();
            }
        }

        // Covers a component destroyed during the wait and a load that returned nothing. In the
        // second case the row falls back to its Retry text.
        if (this == null || string.IsNullOrWhiteSpace(supportId))
        {
            RefreshSupportIdRow();
            return;
        }

        GUIUtility.systemCopyBuffer = supportId;
        SetText(supportIdActionText, "Copied");

        // Restarting the restore timer means repeated clicks keep "Copied" shown until two seconds
        // after the last click.
        if (supportIdCopiedRoutine != null)
        {
            StopCoroutine(supportIdCopiedRoutine);
        }

        supportIdCopiedRoutine = StartCoroutine(RestoreSupportIdCopyLabelAfterDelay());
    }

    private IEnumerator RestoreSupportIdCopyLabelAfterDelay()
    {
        yield return new WaitForSecondsRealtime(2f);
        supportIdCopiedRoutine = null;
        SetText(supportIdActionText, "Copy");
    }

    private void RefreshSupportIdRow()
    {
        if (!string.IsNullOrWhiteSpace(supportId))
        {
            SetText(supportIdValueText, supportId);
            // While the restore timer runs, the action label keeps showing "Copied" instead of
            // being reset to "Copy".
            if (supportIdCopiedRoutine == null)
            {
                SetText(supportIdActionText, "Copy");
            }
            return;
        }

        // With no ID, the value and action texts show whether a load is pending or a retry is
        // possible.
        SetText(
            supportIdValueText,
            supportIdLoadInProgress
                ? "Loading this app installation's Support ID..."
                : "Support ID is temporarily unavailable. Click to retry.");
        SetText(supportIdActionText, supportIdLoadInProgress ? "Loading" : "Retry");
    }

    private void HandleLegalLinkClicked(string label)
    {
        ShowAppPreferencesStatus(label + " is not linked yet", "Legal document destination still needs confirmation.");
        Debug.Log("[DesktopPreferencesController] " + label + " is displayed in App Preferences but still needs a confirmed legal document destination.");
    }

    /// <summary>
    /// Every status change cancels any pending success dismissal and bumps the revision, so an
    /// older delayed clear cannot erase this message. Null title or details are stored as empty
    /// strings.
    /// </summary>
    private void ShowAppPreferencesStatus(string title, string details)
    {
        CancelFeedbackStatusDismissal();
        appFeedbackStatusRevision += 1;
        appPreferencesStatusTitle = title ?? string.Empty;
        appPreferencesStatusDetails = details ?? string.Empty;
        RefreshAppPreferencesStatus();
    }

    /// <summary>
    /// Also bumps the revision, so clearing a status likewise invalidates any delayed dismissal
    /// still holding the old revision.
    /// </summary>
    private void ClearAppPreferencesStatus()
    {
        CancelFeedbackStatusDismissal();
        appFeedbackStatusRevision += 1;
        appPreferencesStatusTitle = string.Empty;
        appPreferencesStatusDetails = string.Empty;
        RefreshAppPreferencesStatus();
    }

    private void SetCalibrationWarning(string details, bool warning)
    {
        // Blank details fall back to the default calibration text. The colour then marks it as a
        // warning or as information.
        SetText(calibrationWarningText, string.IsNullOrWhiteSpace(details) ? CalibrationWarningDefaultDetails : details);
        if (calibrationWarningText != null)
        {
            calibrationWarningText.color = warning ? WarningColor : InfoIconColor;
        }
    }

    /// <summary>
    /// Wraps the value after the prefix in a rich-text colour tag. The prefix check ignores case,
    /// but the output always uses the canonical prefix. For example, "last full calibration: 3 days
    /// ago" becomes "Last full calibration: &lt;color=…&gt;3 days ago&lt;/color&gt;". A summary
    /// without the prefix is returned unchanged.
    /// </summary>
    private string BuildDesktopLastCalibrationSummary()
    {
        // Without a service the fallback text still starts with the prefix, so it is coloured the
        // same way.
        string summary = preferencesService != null ? preferencesService.BuildLastCalibrationSummary() : "Last full calibration: not recorded";
        const string prefix = "Last full calibration: ";
        if (!summary.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return summary;
        }

        string value = summary.Substring(prefix.Length);
        return prefix + "<color=#1E2030>" + value + "</color>";
    }

    private static void SetActionRowStatus(TMP_Text target, string details)
    {
        // Action row status text always uses the warning colour.
        SetActionRowDetails(target, details, WarningColor);
    }

    private static void SetActionRowDetails(TMP_Text target, string details, Color color)
    {
        // A missing text target is ignored, so rows not wired in the scene do not throw.
        if (target == null)
        {
            return;
        }

        target.text = details ?? string.Empty;
        target.color = color;
    }

    /// <summary>
    /// Each handler is removed before being added, so repeated calls leave exactly one
    /// subscription. The DeviceStatus events are reached through the type, so they keep this
    /// controller referenced until UnhookEvents runs.
    /// </summary>
    private void HookEvents()
    {
        if (preferencesService != null)
        {
            preferencesService.PreferencesChanged -= HandlePreferencesChanged;
            preferencesService.PreferencesChanged += HandlePreferencesChanged;
            preferencesService.DeviceSettingsChanged -= Refresh;
            preferencesService.DeviceSettingsChanged += Refresh;
        }

        DeviceStatus.OnDeviceNameChanged -= HandleDeviceNameChanged;
        DeviceStatus.OnDeviceNameChanged += HandleDeviceNameChanged;
        DeviceStatus.OnBatteryLevelChanged -= HandleBatteryChanged;
        DeviceStatus.OnBatteryLevelChanged += HandleBatteryChanged;
        DeviceStatus.OnInitComplete -= HandleInitComplete;
        DeviceStatus.OnInitComplete += HandleInitComplete;

        HookConnectionManager();
        HookGameLinkBridge();
    }

    private void UnhookEvents()
    {
        if (preferencesService != null)
        {
            preferencesService.PreferencesChanged -= HandlePreferencesChanged;
            preferencesService.DeviceSettingsChanged -= Refresh;
        }

        DeviceStatus.OnDeviceNameChanged -= HandleDeviceNameChanged;
        DeviceStatus.OnBatteryLevelChanged -= HandleBatteryChanged;
        DeviceStatus.OnInitComplete -= HandleInitComplete;

        UnhookConnectionManager();
        UnhookGameLinkBridge();
    }

    /// <summary>
    /// Attaches to the current manager instance only when it differs from the one already hooked,
    /// detaching from the old one first. When no instance exists yet, nothing happens and the next
    /// HookEvents call tries again.
    /// </summary>
    private void HookConnectionManager()
    {
        ConnectionManager conManager = ConnectionManager.instance;
        if (conManager == null || hookedConnectionManager == conManager)
        {
            return;
        }

        UnhookConnectionManager();
        hookedConnectionManager = conManager;
        // Native BLE and serial auto-connect failures share one handler. Companion bridge connect
        // and disconnect only trigger a redraw.
        hookedConnectionManager.OnBLEConnected.AddListener(HandleBleConnected);
        hookedConnectionManager.OnBLEDisconnected.AddListener(HandleBleDisconnected);
        hookedConnectionManager.OnBLEConnectionAttemptFailed.AddListener(HandleConnectionAttemptFailed);
        hookedConnectionManager.OnSerialAutoConnectFailed.AddListener(HandleConnectionAttemptFailed);
        hookedConnectionManager.OnCompanionBridgeConnected.AddListener(Refresh);
        hookedConnectionManager.OnCompanionBridgeDisconnected.AddListener(Refresh);
        hookedConnectionManager.OnCompanionBridgeUnavailable.AddListener(HandleCompanionBridgeUnavailable);
        hookedConnectionManager.OnCompanionBridgeFallbackToNative.AddListener(HandleCompanionBridgeFallbackToNative);
    }

    private void UnhookConnectionManager()
    {
        if (hookedConnectionManager == null)
        {
            return;
        }

        hookedConnectionManager.OnBLEConnected.RemoveListener(HandleBleConnected);
        hookedConnectionManager.OnBLEDisconnected.RemoveListener(HandleBleDisconnected);
        hookedConnectionManager.OnBLEConnectionAttemptFailed.RemoveListener(HandleConnectionAttemptFailed);
        hookedConnectionManager.OnSerialAutoConnectFailed.RemoveListener(HandleConnectionAttemptFailed);
        hookedConnectionManager.OnCompanionBridgeConnected.RemoveListener(Refresh);
        hookedConnectionManager.OnCompanionBridgeDisconnected.RemoveListener(Refresh);
        hookedConnectionManager.OnCompanionBridgeUnavailable.RemoveListener(HandleCompanionBridgeUnavailable);
        hookedConnectionManager.OnCompanionBridgeFallbackToNative.RemoveListener(HandleCompanionBridgeFallbackToNative);
        hookedConnectionManager = null;
    }

    private void HookGameLinkBridge()
    {
        // The search includes inactive objects. If the bridge instance changes, the old one is
        // unhooked before the new one is attached.
        QuariraWebSocketBridge bridge = FindObjectOfType<QuariraWebSocketBridge>(true);
        if (bridge == null || hookedGameLinkBridge == bridge)
        {
            return;
        }

        UnhookGameLinkBridge();
        hookedGameLinkBridge = bridge;
        hookedGameLinkBridge.StatusChanged -= HandleGameLinkStatusChanged;
        hookedGameLinkBridge.StatusChanged += HandleGameLinkStatusChanged;
    }

    private void UnhookGameLinkBridge()
    {
        if (hookedGameLinkBridge == null)
        {
            return;
        }

        hookedGameLinkBridge.StatusChanged -= HandleGameLinkStatusChanged;
        hookedGameLinkBridge = null;
    }

    private void HandleGameLinkStatusChanged()
    {
        Refresh();
    }

    private void HandleDeviceNameChanged(string value)
    {
        Refresh();
    }

    /// <summary>
    /// Any preference change clears every transient connection and pairing override and the app
    /// status message. Clearing the message also cancels a pending feedback success dismissal.
    /// </summary>
    private void HandlePreferencesChanged()
    {
        connectedDeviceStatusOverride = string.Empty;
        pairNewDeviceDetailsOverride = string.Empty;
        pairNewDeviceDetailsOverrideIsWarning = false;
        pairNewDeviceAttemptInProgress = false;
        ClearAppPreferencesStatus();
        Refresh();
    }
}
