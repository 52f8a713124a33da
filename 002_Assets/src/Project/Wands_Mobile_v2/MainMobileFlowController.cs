/*
 * Drives the mobile app's screen flow: the startup logo intro and first page, the onboarding
 * firmware update check, the Preferences screens, routes opened from notifications, the home
 * overlays, and the pairing and permission buttons. Navigation goes through SetPage, and most
 * coroutines check currentPage before moving on, so a check that finishes after the user has left
 * its screen does not pull them back. Each coroutine is tracked in a handle field such as
 * mobileUpdateCheckRoutine or mobilePreferencesFirmwareCheckRoutine. These handles block a second
 * run and are set back to null when the routine finishes or is stopped. Firmware checks go through
 * IONUploadManager for onboarding and through QuariraPreferencesService for Preferences.
 */
using System;
using System.Collections;
using UnityEngine;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Clamps progress into 0..1 and writes it to both the fill bar and a whole-percent label. For
    /// example, 0.456 becomes 45.6, which rounds to "46%", and 1.3 is clamped to 1, which shows
    /// "100%".
    /// </summary>
    private void SetMobileDfuProgress(float progress)
    {
        float clampedProgress = Mathf.Clamp01(progress);
        SetManualProgress(
            mobileUpdateProgressFill,
            mobileUpdateProgressText,
            clampedProgress,
            $"{Mathf.RoundToInt(clampedProgress * 100f)}%");
    }

    /// <summary>
    /// Looks in three places in order: the static Instance, then any MCUBootDFU in the loaded
    /// scenes, and only then creates a new one. A created object is marked DontDestroyOnLoad, so it
    /// stays alive across scene loads and later calls find it again.
    /// </summary>
    private static MCUBootDFU ResolveOrCreateMobileDfu()
    {
        MCUBootDFU singleton = MCUBootDFU.Instance;
        if (singleton != null)
        {
            return singleton;
        }

        MCUBootDFU existing = FindObjectOfType<MCUBootDFU>();
        if (existing != null)
        {
            return existing;
        }

        GameObject dfuObject = new GameObject("MCUBootDFU (Mobile Runtime)");
        DontDestroyOnLoad(dfuObject);
        return dfuObject.AddComponent<MCUBootDFU>();
    }

    /// <summary>
    /// Runs the onboarding firmware check. The cases are tried in this order: an optional minimum
    /// hold, simulation mode, the skip flag, a missing upload manager, device metadata on BLE, and
    /// finally the network check. Every exit clears mobileUpdateCheckRoutine first, and every page
    /// change is guarded by currentPage so the result only applies while the user is still on
    /// PhoneChecksUpdates.
    /// </summary>
    private IEnumerator CheckMobileFirmwareUpdateRoutine()
    {
        // The hold uses realtime seconds, so it still passes when Time.timeScale is zero. It keeps
        // the checking screen visible for at least this long even when the check itself would
        // finish sooner.
        if (mobileUpdateCheckMinimumHoldSeconds > 0f)
        {
            yield return new WaitForSecondsRealtime(mobileUpdateCheckMinimumHoldSeconds);
        }

        // Simulation always lands on the update-available page. It skips the upload manager and
        // records no check result.
        if (QuariraAppDebugSettings.IsFirmwareUpdateFlowSimulationEnabled)
        {
            QuariraAppDebugSettings.LogSimulation("mobile_onboarding", "check");
            yield return QuariraAppDebugSettings.WaitForSimulatedPhase(QuariraAppDebugSettings.CheckDelaySeconds);

            mobileUpdateCheckRoutine = null;
            if (currentPage == Page.PhoneChecksUpdates)
            {
                SetPage(Page.MobileUpdateAvailable);
            }
            yield break;
        }

        // When the check is skipped, it is recorded as "skipped" and the flow goes to
        // mobileFirmwareUpdateExitPage, not to a result page.
        if (skipMobileFirmwareUpdateCheck)
        {
            mobileUpdateCheckRoutine = null;
            QuariraAnalyticsService.RecordFirmwareCheckResult(
                "mobile_onboarding",
                "skipped",
                updateAvailable: false,
                errorReason: "skip_mobile_firmware_check");
            if (currentPage == Page.PhoneChecksUpdates)
            {
                SetPage(mobileFirmwareUpdateExitPage);
            }
            yield break;
        }

        QuariraAnalyticsService.RecordFirmwareCheckStarted("mobile_onboarding");
        // The manager is looked up again on every run. If none exists, the run is reported as a
        // failure and the no-internet page is shown.
        IONUploadManager firmwareManager = ResolveFirmwareUploadManager();
        if (firmwareManager == null)
        {
            Debug.LogWarning("[MainMobileFlowController] IONUploadManager unavailable; cannot check mobile firmware update.");
            mobileUpdateCheckRoutine = null;
            QuariraAnalyticsService.RecordFirmwareCheckResult(
                "mobile_onboarding",
                "failed",
                updateAvailable: false,
                errorReason: "upload_manager_unavailable");
            if (currentPage == Page.PhoneChecksUpdates)
            {
                SetPage(Page.MobileNoInternet);
            }
            yield break;
        }

        // Only a BLE connection waits for the device firmware version before the network check.
        // Other connections go straight to CheckLatestFirmwareUpdate.
        if (IsBleConnection())
        {
            QuariraDeviceMetadataResult metadataResult = null;
            // The lambda stores the result in a local. Yielding on StartCoroutine waits for the
            // nested routine to end, so the result is read only after it has finished. If the
            // routine never calls back, the result stays null and the reason becomes
            // "metadata_result_missing".
            yield return StartCoroutine(WaitForMobileDeviceFirmwareVersion(result => metadataResult = result));
            if (!IsValidFirmwareVersion(metadataResult != null ? metadataResult.FirmwareVersion : null))
            {
                string reason = metadataResult != null ? metadataResult.Reason : "metadata_result_missing";
                Debug.LogWarning($"[MainMobileFlowController] Device firmware version unavailable; cannot check mobile firmware update. reason={reason}");
                mobileUpdateCheckRoutine = null;
                // The error reason gets a prefix, so a disconnect is reported as
                // "device_metadata_device_disconnected". The user goes to the exit page, not to
                // no-internet.
                QuariraAnalyticsService.RecordFirmwareCheckResult(
                    "mobile_onboarding",
                    "failed",
                    updateAvailable: false,
                    errorReason: "device_metadata_" + reason);
                if (currentPage == Page.PhoneChecksUpdates)
                {
                    SetPage(mobileFirmwareUpdateExitPage);
                }
                yield break;
            }

            // Reached only after a valid device firmware version has been confirmed.
            StartSilentHomeDeviceWarmLoad();
        }

        bool updateAvailable = false;
        string error = null;
        // The two callbacks fill the locals. A non-blank error later takes priority over the found
        // flag.
        yield return StartCoroutine(firmwareManager.CheckLatestFirmwareUpdate(
            found => updateAvailable = found,
            err => error = err));

        // The handle is cleared before the page check, so a new check can start even when this
        // result is thrown away.
        mobileUpdateCheckRoutine = null;
        // If the user has left the checking page, the result is dropped with no success or failure
        // recorded.
        if (currentPage != Page.PhoneChecksUpdates)
        {
            yield break;
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            Debug.LogWarning($"[MainMobileFlowController] Mobile firmware update check failed: {error}");
            QuariraAnalyticsService.RecordFirmwareCheckResult(
                "mobile_onboarding",
                "failed",
                updateAvailable: false,
                errorReason: "network_or_api_error");
            SetPage(Page.MobileNoInternet);
            yield break;
        }

        QuariraAnalyticsService.RecordFirmwareCheckResult(
            "mobile_onboarding",
            "success",
            updateAvailable,
            updateAvailable ? "update_available" : "up_to_date");
        SetPage(updateAvailable ? Page.MobileUpdateAvailable : Page.MobileUpToDate);
    }

    /// <summary>
    /// Tries the generic Singleton instance first, then searches the scene. Unlike the DFU lookup,
    /// this never creates a manager, so callers must handle null.
    /// </summary>
    private static IONUploadManager ResolveFirmwareUploadManager()
    {
        IONUploadManager singleton = Singleton<IONUploadManager>.Instance;
        if (singleton != null)
        {
            return singleton;
        }

        return FindObjectOfType<IONUploadManager>();
    }

    /// <summary>
    /// First waits for the metadata warm load already running. If that does not produce a valid
    /// version, it falls back to QuariraDeviceMetadataResolver. The timeout is at least 0.5s. For
    /// example, with a 3s timeout and a warm load that has the version at 1.2s, the loop ends and
    /// Success is reported without calling the resolver.
    /// </summary>
    private IEnumerator WaitForMobileDeviceFirmwareVersion(Action<QuariraDeviceMetadataResult> onComplete)
    {
        float timeout = Mathf.Max(0.5f, mobileFirmwareVersionTimeoutSeconds);
        float deadline = Time.unscaledTime + timeout;

        // The loop stops when no warm load is running, when a valid version appears, or when the
        // deadline passes. If criticalMetadataWarmLoadRoutine is already null, it falls straight
        // through to the checks below.
        while (criticalMetadataWarmLoadRoutine != null &&
               !IsValidFirmwareVersion(DeviceStatus.instance != null ? DeviceStatus.instance.firmwareVersion : null) &&
               Time.unscaledTime < deadline)
        {
            // The connection is checked every frame, so a disconnect during the wait ends the
            // routine at once with a Disconnected result.
            if (SELDEREX.ConnectionManager.instance == null || !SELDEREX.ConnectionManager.instance.isConnected)
            {
                onComplete?.Invoke(BuildMobileMetadataResult(
                    QuariraDeviceMetadataStatus.Disconnected,
                    "device_disconnected",
                    DeviceStatus.instance));
                yield break;
            }

            yield return null;
        }

        if (IsValidFirmwareVersion(DeviceStatus.instance != null ? DeviceStatus.instance.firmwareVersion : null))
        {
            onComplete?.Invoke(BuildMobileMetadataResult(
                QuariraDeviceMetadataStatus.Success,
                "warm_load_metadata_ready",
                DeviceStatus.instance));
            yield break;
        }

        // The resolver always gets at least 0.5s, even if the deadline has already passed. For
        // example, a deadline passed 0.2s ago still leaves 0.5s.
        float remainingSeconds = Mathf.Max(0.5f, deadline - Time.unscaledTime);
        // onComplete is passed straight to the resolver, so the resolver reports the final result
        // to the caller.
        yield return StartCoroutine(QuariraDeviceMetadataResolver.ResolveCriticalMetadata(
            "mobile_firmware_check",
            remainingSeconds,
            requireFirmwareVersion: true,
            requireDeviceName: true,
            requestDeviceVersion: false,
            useUnscaledTime: true,
            onComplete));
    }

    /// <summary>
    /// Takes a snapshot of the current DeviceStatus fields into a result. Each field becomes
    /// string.Empty when there is no DeviceStatus.
    /// </summary>
    private static QuariraDeviceMetadataResult BuildMobileMetadataResult(
        QuariraDeviceMetadataStatus status,
        string reason,
        DeviceStatus deviceStatus)
    {
        return new QuariraDeviceMetadataResult
        {
            Status = status,
            Reason = reason,
            FirmwareVersion = deviceStatus != null ? deviceStatus.firmwareVersion : string.Empty,
            DeviceName = deviceStatus != null ? deviceStatus.deviceName : string.Empty,
            DeviceVersion = deviceStatus != null ? deviceStatus.deviceVersion : string.Empty
        };
    }

    private static bool IsBleConnection()
    {
        return SELDEREX.ConnectionManager.instance != null && SELDEREX.ConnectionManager.instance.IsBleConnected;
    }

    /// <summary>
    /// A version counts as valid when it is not blank and is not the text "ERROR" in any letter
    /// case. For example, "1.2.0" passes, while "error" and "  " fail.
    /// </summary>
    private static bool IsValidFirmwareVersion(string firmwareVersion)
    {
        return !string.IsNullOrWhiteSpace(firmwareVersion) &&
               !string.Equals(firmwareVersion, "ERROR", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The flag is set and the handle cleared before TryAdvanceAfterConnectedDeviceReady, so that
    /// the advance check sees the hold as finished.
    /// </summary>
    private IEnumerator CompleteBleConnectedSuccessAfterHold()
    {
        if (bleConnectedSuccessHoldSeconds > 0f)
        {
            yield return new WaitForSecondsRealtime(bleConnectedSuccessHoldSeconds);
        }

        bleConnectedSuccessHoldComplete = true;
        bleConnectedSuccessRoutine = null;
        TryAdvanceAfterConnectedDeviceReady();
    }

    /// <summary>
    /// Plays the intro first, then picks the first page. A device that is already ready goes to
    /// Home. A connected device that is not ready goes to Headset (or Searching if there is no
    /// select page) and starts the readiness gate. With no connection, the flow goes to Welcome, or
    /// to Searching if there is no welcome page.
    /// </summary>
    private IEnumerator RunStartupSequence()
    {
        yield return RunLogoIntroSequence();

        if (IsConnectedDeviceReady())
        {
            SetPage(Page.Home);
            startupSequenceRoutine = null;
            yield break;
        }

        if (SELDEREX.ConnectionManager.instance != null && SELDEREX.ConnectionManager.instance.isConnected)
        {
            SetPage(selectPage != null ? Page.Headset : Page.Searching);
            BeginConnectedDeviceReadinessGate(false);
        }
        else
        {
            SetPage(welcomePage != null ? Page.Welcome : Page.Searching);
        }

        startupSequenceRoutine = null;
    }

    /// <summary>
    /// Shows whichever logo pages exist. With both, the start logo is held, cross-faded into the
    /// end logo, and then the end logo is held. With only one, it is just held. With neither, the
    /// routine returns at once.
    /// </summary>
    private IEnumerator RunLogoIntroSequence()
    {
        bool hasStartLogo = logoStartPage != null;
        bool hasEndLogo = logoEndPage != null;

        if (!hasStartLogo && !hasEndLogo)
        {
            yield break;
        }

        SetPage(hasStartLogo ? Page.LogoStart : Page.LogoEnd);

        CanvasGroup startGroup = EnsureCanvasGroup(logoStartPage);
        CanvasGroup endGroup = EnsureCanvasGroup(logoEndPage);

        if (hasStartLogo)
        {
            logoStartPage.gameObject.SetActive(true);
            SetCanvasGroupAlpha(startGroup, 1f);
        }

        if (hasEndLogo)
        {
            logoEndPage.gameObject.SetActive(true);
            // When both logos exist, the end logo starts fully transparent so it can fade in over
            // the start logo.
            SetCanvasGroupAlpha(endGroup, hasStartLogo ? 0f : 1f);
        }

        if (hasStartLogo && introStartLogoHoldSeconds > 0f)
        {
            yield return new WaitForSecondsRealtime(introStartLogoHoldSeconds);
        }

        if (hasStartLogo && hasEndLogo)
        {
            float fadeOutDuration = Mathf.Max(0f, introStartLogoFadeOutSeconds);
            float fadeInDelay = Mathf.Max(0f, introEndLogoFadeInDelaySeconds);
            float fadeInDuration = Mathf.Max(0f, introEndLogoFadeInSeconds);
            // The transition lasts as long as the longer of the fade-out and the delay plus
            // fade-in. For example, with a 0.5s fade-out, 0.3s delay and 0.6s fade-in it lasts
            // 0.9s. At 0.6s elapsed the start alpha is clamped to 0 and the end alpha is
            // (0.6-0.3)/0.6 = 0.5.
            float totalTransitionDuration = Mathf.Max(fadeOutDuration, fadeInDelay + fadeInDuration);

            if (totalTransitionDuration > 0f)
            {
                float elapsed = 0f;
                while (elapsed < totalTransitionDuration)
                {
                    elapsed += Time.unscaledDeltaTime;

                    // A zero fade-out time hides the start logo on the first frame.
                    float startAlpha = fadeOutDuration > 0f
                        ? 1f - Mathf.Clamp01(elapsed / fadeOutDuration)
                        : 0f;
                    // A zero fade-in time shows the end logo fully as soon as the delay has
                    // passed. Before the delay, (elapsed - delay) is negative and clamps to 0.
                    float endAlpha = fadeInDuration > 0f
                        ? Mathf.Clamp01((elapsed - fadeInDelay) / fadeInDuration)
                        : (elapsed >= fadeInDelay ? 1f : 0f);

                    SetCanvasGroupAlpha(startGroup, startAlpha);
                    SetCanvasGroupAlpha(endGroup, endAlpha);
                    yield return null;
                }
            }

            // The final alphas are set directly. This covers a zero-length transition, where the
            // loop never runs, and leaves the end logo fully shown.
            SetCanvasGroupAlpha(startGroup, 0f);
            SetCanvasGroupAlpha(endGroup, 1f);
            SetPage(Page.LogoEnd);
        }
        else if (hasStartLogo)
        {
            SetPage(Page.LogoStart);
        }
        else
        {
            SetPage(Page.LogoEnd);
        }

        // The end-logo hold runs in all branches whenever an end logo exists.
        if (hasEndLogo && introEndLogoHoldSeconds > 0f)
        {
            yield return new WaitForSecondsRealtime(introEndLogoHoldSeconds);
        }
    }

    /// <summary>
    /// Toggles the device overlay. Opening it closes the cassette modal so only one dialog is open,
    /// and the backdrop is refreshed to match.
    /// </summary>
    private void HandleDeviceSelectorPressed()
    {
        if (deviceOverlay == null)
        {
            return;
        }

        bool openOverlay = !deviceOverlay.activeSelf;
        SetDeviceOverlayOpen(openOverlay);
        if (openOverlay && cassetteModal != null)
        {
            cassetteModal.SetActive(false);
        }

        RefreshHomeBackdrop();
    }

    /// <summary>
    /// Whether the manager is connected is read before StopScan runs. If it is connected,
    /// onboarding UI has been released, or there is no pairing start page, the scanning flow starts
    /// from Home. Otherwise the pairing start page is shown.
    /// </summary>
    private void HandleDeviceSettingsPressed()
    {
        bool isManagerConnected = IsManagerConnected();
        StopScan();
        if (isManagerConnected ||
            mobileOnboardingUiReleased ||
            pairingStartPage == null)
        {
            EnterScanningFlow(Page.Home, clear: true);
        }
        else
        {
            SetPage(Page.PairingStart);
        }
    }

    private void HandleMobileTopNavigationNotificationPressed()
    {
        // The surface label passed to the inbox depends on the current page. Any page not listed
        // counts as the home top nav.
        string surface = currentPage switch
        {
            Page.Preferences => "mobile_preferences_top_nav",
            Page.DeviceSettings => "mobile_device_settings_top_nav",
            Page.AppPreferences => "mobile_app_preferences_top_nav",
            Page.ScentLab => "mobile_scent_lab_top_nav",
            _ => "mobile_home_top_nav"
        };
        OpenMobileNotificationInbox(surface);
    }

    private void OpenMobileNotificationInbox(string surface)
    {
        // Uses the controller's own transform when homeRoot is not set.
        Transform surfaceRoot = homeRoot != null ? homeRoot : transform;
        QuariraNotificationInboxOverlay.Show(surface, surfaceRoot);
    }

    /// <summary>
    /// Stops scanning and closes both dialogs before showing Preferences. It may then start a
    /// firmware auto check, subject to that method's cooldown.
    /// </summary>
    private void HandleMobilePreferencesPressed()
    {
        StopScan();
        SetDeviceOverlayOpen(false);
        if (cassetteModal != null)
        {
            cassetteModal.SetActive(false);
        }

        SetPage(Page.Preferences);
        MaybeStartMobilePreferencesFirmwareAutoCheck();
    }

    private void HandleMobilePreferencesDeviceCardPressed()
    {
        SetPage(Page.DeviceSettings);
    }

    /// <summary>
    /// The scroll is deferred to the next frame, after AppPreferences becomes active.
    /// </summary>
    private void HandleMobileAppPreferencesAnchorPressed(MobileAppPreferencesAnchor anchor)
    {
        SetPage(Page.AppPreferences);
        StartMobileAppPreferencesAnchorScroll(anchor);
    }

    private void HandleMobilePreferencesBackPressed()
    {
        SetPage(Page.Preferences);
    }

    /// <summary>
    /// Maps a notification route to a page. The route is trimmed, lower-cased and backslashes
    /// become slashes, so " Preferences\Device_Settings " matches "preferences/device_settings".
    /// Scanning is stopped and dialogs are closed even when the route turns out unknown. Blank or
    /// unknown routes return false.
    /// </summary>
    public bool TryOpenMobileNotificationRoute(string route)
    {
        if (string.IsNullOrWhiteSpace(route))
        {
            return false;
        }

        string normalizedRoute = route.Trim().ToLowerInvariant().Replace('\\', '/');
        StopScan();
        SetDeviceOverlayOpen(false);
        if (cassetteModal != null)
        {
            cassetteModal.SetActive(false);
        }

        switch (normalizedRoute)
        {
            case "home":
                SetPage(Page.Home);
                return true;
            case "scent_lab":
                SetPage(Page.ScentLab);
                return true;
            case "preferences":
                SetPage(Page.Preferences);
                MaybeStartMobilePreferencesFirmwareAutoCheck();
                return true;
            case "preferences/device_settings":
            case "preferences/device_settings/firmware":
                SetPage(Page.DeviceSettings);
                MaybeStartMobilePreferencesFirmwareAutoCheck();
                return true;
            case "preferences/app_preferences":
                SetPage(Page.AppPreferences);
                return true;
            // The page switches before the view check, so a missing preferences view returns false
            // while AppPreferences is already showing.
            case "preferences/feedback":
                SetPage(Page.AppPreferences);
                if (mobilePreferencesView == null)
                {
                    return false;
                }

                mobilePreferencesView.ApplyPendingNotificationFeedbackPrefill();
                StartMobileAppPreferencesAnchorScroll(MobileAppPreferencesAnchor.SendFeedback);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Only one anchor scroll can be pending. A new request cancels the earlier one before
    /// starting.
    /// </summary>
    private void StartMobileAppPreferencesAnchorScroll(MobileAppPreferencesAnchor anchor)
    {
        if (mobileAppPreferencesAnchorRoutine != null)
        {
            StopCoroutine(mobileAppPreferencesAnchorRoutine);
        }

        mobileAppPreferencesAnchorRoutine = StartCoroutine(ScrollMobileAppPreferencesToAnchorNextFrame(anchor));
    }

    /// <summary>
    /// Waits one frame and forces a canvas update so the newly shown page has its layout positions
    /// before scrolling to the anchor.
    /// </summary>
    private IEnumerator ScrollMobileAppPreferencesToAnchorNextFrame(MobileAppPreferencesAnchor anchor)
    {
        yield return null;
        Canvas.ForceUpdateCanvases();
        mobilePreferencesView?.ScrollAppPreferencesToAnchor(anchor);
        mobileAppPreferencesAnchorRoutine = null;
    }

    /// <summary>
    /// Presses made while a check is already running are ignored.
    /// </summary>
    private void HandleMobilePreferencesFirmwareCheckPressed()
    {
        if (mobilePreferencesFirmwareCheckRoutine != null)
        {
            return;
        }

        mobilePreferencesFirmwareCheckRoutine = StartCoroutine(MobilePreferencesFirmwareCheckRoutine(showStatus: true));
    }

    /// <summary>
    /// Ignored while an update routine is running. Otherwise it rebuilds the firmware pages if
    /// needed, locks the install button, shows a downloading status, records the choice and starts
    /// the update.
    /// </summary>
    private void HandleMobilePreferencesFirmwareInstallPressed()
    {
        if (mobileFirmwareUpdateRoutine != null)
        {
            return;
        }

        EnsureMobileFirmwareUpdateFlowAvailable();
        mobilePreferencesView?.SetFirmwareInstallInProgress(true);
        mobilePreferencesView?.ShowDeviceStatus("Downloading firmware update...");
        QuariraAnalyticsService.RecordFirmwareUpdateChoice("mobile_preferences", "update");
        StartMobileFirmwareUpdateRoutine();
    }

    /// <summary>
    /// Runs an auto check only when checks are not skipped (or simulation is on), a view exists, no
    /// check is running, and a device is connected. The cooldown applies only once the view already
    /// has a result. For example, with a 60s cooldown, a result from t=100 blocks re-entry at
    /// t=130.
    /// </summary>
    private void MaybeStartMobilePreferencesFirmwareAutoCheck()
    {
        if (skipMobileFirmwareUpdateCheck && !QuariraAppDebugSettings.IsFirmwareUpdateFlowSimulationEnabled)
        {
            return;
        }

        if (mobilePreferencesView == null || mobilePreferencesFirmwareCheckRoutine != null)
        {
            return;
        }

        SELDEREX.ConnectionManager connectionManager = SELDEREX.ConnectionManager.instance;
        if (connectionManager == null || !connectionManager.isConnected)
        {
            return;
        }

        float elapsedSinceLastCheck = Time.unscaledTime - lastMobilePreferencesFirmwareAutoCheckRealtime;
        if (mobilePreferencesView.HasFirmwareCheckResult &&
            elapsedSinceLastCheck < MobilePreferencesFirmwareAutoCheckCooldownSeconds)
        {
            return;
        }

        // The timestamp is set when a check starts, not when it finishes.
        lastMobilePreferencesFirmwareAutoCheckRealtime = Time.unscaledTime;
        mobilePreferencesFirmwareCheckRoutine = StartCoroutine(MobilePreferencesFirmwareCheckRoutine(showStatus: false));
    }

    /// <summary>
    /// Shared by manual and automatic checks. Only manual checks (showStatus true) write status
    /// text, so auto checks update the view without a message.
    /// </summary>
    private IEnumerator MobilePreferencesFirmwareCheckRoutine(bool showStatus)
    {
        mobilePreferencesView?.SetFirmwareCheckInProgress(true);
        if (showStatus)
        {
            mobilePreferencesView?.ShowDeviceStatus("Checking firmware updates...");
        }

        QuariraPreferencesService service = QuariraPreferencesService.EnsureInstance();
        QuariraFirmwareCheckResult checkResult = null;
        yield return StartCoroutine(service.CheckFirmwareUpdateStatus(
            mobileFirmwareVersionTimeoutSeconds,
            result => checkResult = result));

        // The handle is cleared before the result is applied. The result can be null, and the
        // status message covers that case.
        mobilePreferencesFirmwareCheckRoutine = null;
        mobilePreferencesView?.ApplyFirmwareCheckResult(checkResult);

        if (showStatus)
        {
            mobilePreferencesView?.ShowDeviceStatus(BuildMobilePreferencesFirmwareStatusMessage(checkResult));
        }
    }

    /// <summary>
    /// Stopping the coroutine skips its own ending, so this method clears the handle and the
    /// in-progress state on the view itself.
    /// </summary>
    private void StopMobilePreferencesFirmwareCheckRoutine()
    {
        if (mobilePreferencesFirmwareCheckRoutine == null)
        {
            return;
        }

        StopCoroutine(mobilePreferencesFirmwareCheckRoutine);
        mobilePreferencesFirmwareCheckRoutine = null;
        mobilePreferencesView?.SetFirmwareCheckInProgress(false);
    }

    /// <summary>
    /// A null result gets a generic message. An unlisted status gives an empty string.
    /// </summary>
    private static string BuildMobilePreferencesFirmwareStatusMessage(QuariraFirmwareCheckResult result)
    {
        if (result == null)
        {
            return "Firmware update check did not return a result.";
        }

        switch (result.Status)
        {
            case QuariraFirmwareCheckStatus.UpdateAvailable:
                return "Firmware update available.";
            case QuariraFirmwareCheckStatus.UpToDate:
                return "Quarira firmware is up to date.";
            case QuariraFirmwareCheckStatus.NoConnectedDevice:
                return "Connect Quarira before checking firmware.";
            case QuariraFirmwareCheckStatus.DeviceFirmwareUnavailable:
                return "Firmware version is not available yet.";
            case QuariraFirmwareCheckStatus.ServiceUnavailable:
                return "Firmware update services are unavailable.";
            case QuariraFirmwareCheckStatus.Failed:
                return "Unable to check firmware updates.";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// The readiness gate runs with missing permissions not treated as an error. If it shows a
    /// page, pairing stops there. Otherwise scanning starts with DeviceSettings as the place to
    /// return to.
    /// </summary>
    private void HandleMobilePreferencesPairNewDevicePressed()
    {
        if (TryShowPairingReadinessGate(missingPermissionsAreError: false))
        {
            return;
        }

        QuariraAnalyticsService.RecordOnboardingConnectionMethodSelected(
            "mobile",
            "BLE",
            "preferences_pair_new_device");
        EnterScanningFlow(Page.DeviceSettings, clear: true);
    }

    /// <summary>
    /// Builds the calibration pages on demand and loads the saved intensity before starting.
    /// Calibration both starts from and exits to DeviceSettings.
    /// </summary>
    private void HandleMobilePreferencesCalibrationPressed()
    {
        if (!EnsureMobileCalibrationFlowAvailable())
        {
            mobilePreferencesView?.ShowDeviceStatus("Calibration flow is not available in this scene.");
            return;
        }

        LoadMobileCalibrationIntensityFromPreferences();
        StartCalibrationFlow(Page.DeviceSettings, exitPage: Page.DeviceSettings);
    }

    /// <summary>
    /// Returns true at once when all three calibration pages exist. Otherwise it creates the
    /// missing ones under bleRoot. It fails without bleRoot or if any page could not be made, and
    /// pages that were created stay in place. New pages are sized, the intensity page uses its own
    /// size, and buttons are rebound so the new pages respond.
    /// </summary>
    private bool EnsureMobileCalibrationFlowAvailable()
    {
        if (calibrationPositioningPage != null &&
            calibrationFlowerCheckOverlay != null &&
            calibrationIntensityPage != null)
        {
            return true;
        }

        if (bleRoot == null)
        {
            return false;
        }

        if (calibrationPositioningPage == null)
        {
            calibrationPositioningPage = CreateCalibrationPositioningPage(bleRoot);
        }

        if (calibrationFlowerCheckOverlay == null)
        {
            calibrationFlowerCheckOverlay = CreateCalibrationFlowerCheckOverlay(bleRoot);
        }

        if (calibrationIntensityPage == null)
        {
            calibrationIntensityPage = CreateCalibrationIntensityPage(bleRoot);
        }

        if (calibrationPositioningPage == null ||
            calibrationFlowerCheckOverlay == null ||
            calibrationIntensityPage == null)
        {
            return false;
        }

        NormalizeRectTransform(calibrationPositioningPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(calibrationFlowerCheckOverlay as RectTransform, mobilePageSize);
        NormalizeRectTransform(calibrationIntensityPage as RectTransform, ResolveCalibrationPageSize());
        ApplyCalibrationIntensityResponsiveFit();
        RebindCalibrationButtons();
        return true;
    }

    private void EnsureMobileFirmwareUpdateFlowAvailable()
    {
        // The onboarding firmware pages are released after onboarding; Install Update rebuilds them and returns here.
        mobileFirmwareUpdateExitPage = Page.DeviceSettings;
        // The exit page is set even when nothing is rebuilt. An existing downloading page is taken
        // to mean the whole set is already present.
        if (bleRoot == null || mobileUpdateDownloadingPage != null)
        {
            return;
        }

        // All eight onboarding firmware pages are created together, then laid out and their
        // buttons wired. Layout and binding must come after creation.
        phoneChecksUpdatesPage = CreatePhoneChecksUpdatesPage(bleRoot);
        mobileUpdateAvailablePage = CreateMobileUpdateAvailablePage(bleRoot);
        mobileUpdateDownloadingPage = CreateMobileUpdateDownloadingPage(bleRoot);
        mobileUpdateUpdatingPage = CreateMobileUpdateUpdatingPage(bleRoot);
        mobileUpdateCompletePage = CreateMobileUpdateCompletePage(bleRoot);
        mobileFirmwareRestartingPage = CreateMobileFirmwareRestartingPage(bleRoot);
        mobileNoInternetPage = CreateMobileNoInternetPage(bleRoot);
        mobileUpdateFailedPage = CreateMobileUpdateFailedPage(bleRoot);
        NormalizeMobileLayout();
        RebindGeneratedOnboardingButtons();
    }

    private void HandleOverlaySelectPressed()
    {
        SetDeviceOverlayOpen(false);
        RefreshHomeBackdrop();
    }

    /// <summary>
    /// Closes the overlay, then starts a fresh scan that returns to Home.
    /// </summary>
    private void HandleOverlayAddPressed()
    {
        SetDeviceOverlayOpen(false);
        RefreshHomeBackdrop();
        EnterScanningFlow(Page.Home, clear: true);
    }

    /// <summary>
    /// The press is ignored only when the app knows the cartridge presence and reports none. If
    /// presence is unknown, the modal still opens.
    /// </summary>
    private void HandleCassetteDetailPressed()
    {
        if (QuariraAppManager.Instance != null &&
            QuariraAppManager.Instance.HasKnownCartridgePresence &&
            !QuariraAppManager.Instance.HasCartridgeInserted)
        {
            Debug.Log("[MainMobileFlowController] Cassette details ignored because no cassette is detected.");
            return;
        }

        if (cassetteModal != null)
        {
            cassetteModal.SetActive(true);
        }

        // The scroll rect is set up before the gauge is told the modal opened, and is then reset
        // to the top so each opening starts at the beginning.
        ConfigureCassetteDetailsScrollRect();

        if (cassetteGaugePanel != null)
        {
            cassetteGaugePanel.OnModalOpened();
        }
        ResetScrollRectToTop(cassetteDetailsScrollRect);
        SetDeviceOverlayOpen(false);
        RefreshHomeBackdrop();
    }

    private void HandleCassetteExitPressed()
    {
        if (cassetteModal != null)
        {
            cassetteModal.SetActive(false);
        }

        RefreshHomeBackdrop();
    }

    private void HandleDeviceOverlayDismissPressed()
    {
        SetDeviceOverlayOpen(false);
    }

    /// <summary>
    /// Closes whichever dialogs are open. The backdrop is refreshed only if at least one dialog was
    /// closed.
    /// </summary>
    private void HandleHomeBackdropPressed()
    {
        bool closedDialog = false;

        if (cassetteModal != null && cassetteModal.activeSelf)
        {
            cassetteModal.SetActive(false);
            closedDialog = true;
        }

        if (deviceOverlay != null && deviceOverlay.activeSelf)
        {
            SetDeviceOverlayOpen(false);
            closedDialog = true;
        }

        if (closedDialog)
        {
            RefreshHomeBackdrop();
        }
    }

    private void HandleWelcomeProceedPressed()
    {
        SetPage(Page.PairingStart);
    }

    /// <summary>
    /// Resets the slide index so the guide always opens on its first slide.
    /// </summary>
    private void HandleWelcomeAssemblyGuidePressed()
    {
        assemblyGuideSlideIndex = 0;
        SetPage(Page.AssemblyGuide);
    }

    private void HandleAssemblyGuideClosePressed()
    {
        SetPage(Page.Welcome);
    }

    /// <summary>
    /// Runs the same readiness gate as pairing from Preferences, but returns to PairingStart.
    /// </summary>
    private void HandlePairingStartConnectPressed()
    {
        if (TryShowPairingReadinessGate(missingPermissionsAreError: false))
        {
            return;
        }

        QuariraAnalyticsService.RecordOnboardingConnectionMethodSelected(
            "mobile",
            "BLE",
            "manual_scan");
        EnterScanningFlow(Page.PairingStart, clear: true);
    }

    /// <summary>
    /// If permissions are already there, the request is skipped. Otherwise the request is recorded
    /// as "requested" before it begins.
    /// </summary>
    private void HandlePermissionsGrantPressed()
    {
        if (HasNearbyDevicePermissions())
        {
            ContinueAfterNearbyPermissionsSatisfied();
            return;
        }

        QuariraAnalyticsService.RecordOnboardingPermissionResult("mobile", "nearby_devices", "requested");
        BeginNearbyDevicePermissionRequest();
    }

    private void HandlePermissionsAllowPressed()
    {
        QuariraAnalyticsService.RecordOnboardingPermissionResult("mobile", "nearby_devices", "requested");
        BeginNearbyDevicePermissionRequest();
    }

    /// <summary>
    /// Cancels any pending permission check so it cannot change the page afterwards. Falls back to
    /// the first question page when there is no error page.
    /// </summary>
    private void HandlePermissionsDontAllowPressed()
    {
        StopNearbyDevicePermissionRequestRoutine();
        QuariraAnalyticsService.RecordOnboardingPermissionResult(
            "mobile",
            "nearby_devices",
            "denied",
            "user_declined_app_prompt");
        SetPage(permissionsCheckErrorPage != null ? Page.PermissionsCheckError : Page.PermissionsCheckQuestionOne);
    }

    /// <summary>
    /// The pending flag tells the flow to check again when the app comes back from settings. If
    /// settings could not open, the error page is shown.
    /// </summary>
    private void HandlePermissionsOpenSettingsPressed()
    {
        pendingPermissionSettingsReturn = OpenPlatformAppSettings();
        if (!pendingPermissionSettingsReturn)
        {
            SetPage(Page.PermissionsCheckError);
        }
    }

    /// <summary>
    /// Tries the system enable prompt first, then the Bluetooth settings screen. The return flag is
    /// set only if one of them opened. Otherwise the user goes back to PairingStart.
    /// </summary>
    private void HandleBluetoothOffTurnOnPressed()
    {
        bool enablePromptOpened = TryOpenAndroidBluetoothEnablePrompt();
        if (!enablePromptOpened)
        {
            enablePromptOpened = OpenAndroidSettings("android.settings.BLUETOOTH_SETTINGS");
        }

        if (enablePromptOpened)
        {
            pendingBluetoothSettingReturn = true;
        }
        else
        {
            SetPage(Page.PairingStart);
        }
    }

    /// <summary>
    /// Same pattern as Bluetooth: the return flag is set when location settings open, and the flow
    /// falls back to PairingStart when they do not.
    /// </summary>
    private void HandleLocationOffTurnOnPressed()
    {
        if (OpenAndroidSettings("android.settings.LOCATION_SOURCE_SETTINGS"))
        {
            pendingLocationSettingReturn = true;
        }
        else
        {
            SetPage(Page.PairingStart);
        }
    }

    /// <summary>
    /// Returns true when an error page was shown, so the caller stops its own action.
    /// </summary>
    private bool TryShowPairingReadinessGate(bool missingPermissionsAreError)
    {
        if (TryResolvePairingReadinessErrorPage(missingPermissionsAreError, out Page errorPage))
        {
            SetPage(errorPage);
            return true;
        }

        return false;
    }

    /// <summary>
    /// At this point missing permissions count as an error. If the gate passes, scanning starts
    /// from PairingStart.
    /// </summary>
    private void ContinueAfterNearbyPermissionsSatisfied()
    {
        if (TryShowPairingReadinessGate(missingPermissionsAreError: true))
        {
            return;
        }

        EnterScanningFlow(Page.PairingStart, clear: true);
    }

    /// <summary>
    /// Retry and Back both use the target stored when pairing failed. Back first passes it through
    /// ResolveValidScanningBackTarget.
    /// </summary>
    private void HandlePairingFailedRetryPressed()
    {
        EnterScanningFlow(
            pairingFailureReturnTarget,
            clear: true);
    }

    private void HandlePairingFailedBackPressed()
    {
        SetPage(ResolveValidScanningBackTarget(pairingFailureReturnTarget));
    }

    /// <summary>
    /// Records the permission as "not_required" and goes straight to scanning, with no native
    /// prompt.
    /// </summary>
    private void BeginNearbyDevicePermissionRequest()
    {
        QuariraAnalyticsService.RecordOnboardingPermissionResult(
            "mobile",
            "nearby_devices",
            "not_required",
            "editor_or_platform_not_app_owned");
        EnterScanningFlow(Page.PairingStart, clear: true);
    }

    /// <summary>
    /// Only one resolution can be pending. A new request cancels the earlier one and restarts the
    /// wait.
    /// </summary>
    private void QueueNearbyDevicePermissionResolution()
    {
        if (nearbyDevicePermissionResolveRoutine != null)
        {
            StopCoroutine(nearbyDevicePermissionResolveRoutine);
        }

        nearbyDevicePermissionResolveRoutine = StartCoroutine(ResolveNearbyDevicePermissionAfterSettle());
    }

    /// <summary>
    /// Waits one frame, plus the optional settle time in realtime, before reading permission state.
    /// The handle is cleared before finishing so that a follow-up request can queue again.
    /// </summary>
    private IEnumerator ResolveNearbyDevicePermissionAfterSettle()
    {
        yield return null;
        if (nativePermissionResolutionSettleSeconds > 0f)
        {
            yield return new WaitForSecondsRealtime(nativePermissionResolutionSettleSeconds);
        }

        nearbyDevicePermissionResolveRoutine = null;
        FinishNearbyDevicePermissionRequest();
    }

    /// <summary>
    /// Records granted or denied depending on the permission state when it is read. Denial shows
    /// the error page, or the first question page if there is no error page.
    /// </summary>
    private void FinishNearbyDevicePermissionRequest()
    {
        if (HasNearbyDevicePermissions())
        {
            QuariraAnalyticsService.RecordOnboardingPermissionResult("mobile", "nearby_devices", "granted");
            ContinueAfterNearbyPermissionsSatisfied();
        }
        else
        {
            QuariraAnalyticsService.RecordOnboardingPermissionResult(
                "mobile",
                "nearby_devices",
                "denied",
                "native_permission_missing");
            SetPage(permissionsCheckErrorPage != null ? Page.PermissionsCheckError : Page.PermissionsCheckQuestionOne);
        }
    }

    private static bool HasNearbyDevicePermissions()
    {
        return false;
    }

    private static bool ShouldShowNearbyPermissionsOffBranch()
    {
        return false;
    }

    private static bool ShouldShowBluetoothOffBranch()
    {
        return false;
    }

    private static bool ShouldShowLocationOffBranch()
    {
        return false;
    }
}
