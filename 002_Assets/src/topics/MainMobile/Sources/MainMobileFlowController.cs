/*
 * Runs the mobile main scene's controller lifecycle. OnEnable turns the component off outside the
 * mobile scene; otherwise it applies display settings, registers as an auto-reconnect owner,
 * initializes once, and subscribes to connection, preferences, inbox, low-memory and device
 * events. OnDisable unsubscribes, stops the controller's routines and scan, and hides the
 * readiness blocker. Update retries initialization, reapplies display and layout settings each
 * frame and throttles RefreshUi by a resolved interval. InitializeIfNeeded sets the initialized
 * flag only after references, canvas, layout, buttons and defaults are set up, so later calls
 * become no-ops.
 */
using Quarira.UI.LoadingPreload;
using UI;
using UI.Debug;
using UI.Demo;
using UI.Home;
using UI.Mobile;
using UI.Preferences;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    private void OnEnable()
    {
        // Outside the mobile scene the component disables itself before touching any shared state,
        // so none of the hooks below are attached.
        if (!InMobileScene())
        {
            enabled = false;
            return;
        }

        ApplyMobileFullscreenPreference();
        ApplyAndroidSystemBarStyle();
        ApplyMobileFramePacing();
        activeInstance = this;
        // The suppression callback lets this owner hold off shared auto-reconnect during mobile
        // onboarding; OnDisable unregisters the same owner.
        QuariraConnectionAutomationCoordinator.RegisterAutoReconnectOwner(
            this,
            "mobile_flow",
            ShouldSuppressSharedAutoReconnectForMobileOnboarding);

        InitializeIfNeeded();
        // On a re-enable after an earlier successful initialization, InitializeIfNeeded returns at
        // once, so buttons are wired here instead.
        if (initialized)
        {
            WireButtons();
        }

        HookConnectionEvents();
        HookPreferencesEvents();
        HookNotificationInboxEvents();
        // Removing the handler before adding it keeps repeated enables from attaching it twice.
        Application.lowMemory -= HandleLowMemory;
        Application.lowMemory += HandleLowMemory;
        DeviceStatus.OnDeviceNameChanged += HandleDeviceNameChanged;
        DeviceStatus.OnInitComplete += HandleDeviceInitComplete;
        DeviceStatus.OnBatteryLevelChanged += HandleBatteryLevelChanged;
        EnsureDeviceStateAvailable();
        RefreshUi();
    }

    private void OnDisable()
    {
        mobilePreferencesView?.ResetActiveFeedbackSubmitForDisable();
        QuariraConnectionAutomationCoordinator.UnregisterAutoReconnectOwner(this);
        Application.lowMemory -= HandleLowMemory;
        DeviceStatus.OnDeviceNameChanged -= HandleDeviceNameChanged;
        DeviceStatus.OnInitComplete -= HandleDeviceInitComplete;
        DeviceStatus.OnBatteryLevelChanged -= HandleBatteryLevelChanged;
        StopStartupSequence();
        StopBleConnectedSuccessRoutine();
        StopMobileDeviceSwitchRoutine();
        StopScanRestartAfterDisconnectRoutine();
        StopAppleBleAvailabilityScanRoutine();
        StopAppleBleAutoConnectRecoveryRoutine();
        StopConnectedDeviceNameFetch(enableControls: false);
        StopCriticalMetadataWarmLoad();
        StopMobileUpdateCheckRoutine();
        StopMobilePreferencesFirmwareCheckRoutine();
        StopMobileFirmwareUpdateRoutine(cancelled: true);
        StopMobileFirmwareRestartFlow(clearExpectation: true, reason: "controller_disabled");
        StopScan();
        StopHomeScrollLayoutRefreshRoutine();
        UnhookConnectionEvents();
        UnhookPreferencesEvents();
        UnhookNotificationInboxEvents();
        AppLoadingBlocker.Hide(MobileHomeReadinessBlockerToken);

        // Only clears the static reference when it still points at this controller, so another
        // controller that became active is left in place.
        if (activeInstance == this)
        {
            activeInstance = null;
        }

        // A non-positive value makes Update set a fresh due time on the next enabled frame.
        nextRefreshTime = -1f;
    }

    private void Update()
    {
        // Covers frames where initialization has not completed yet; if the roots cannot be
        // resolved, the component disables itself and Update stops running.
        if (!initialized)
        {
            InitializeIfNeeded();
        }

        HookConnectionEvents();
        ApplyMobileFullscreenPreference();
        ApplyAndroidSystemBarStyle();
        if (overrideLayoutAtRuntime)
        {
            ApplyResponsiveLayoutIfNeeded();
        }
        else if (applyRuntimeHomeLayoutAdjustments)
        {
            ApplyHomeLayoutIfNeeded();
        }

        ApplyTopSafeAreaIfNeeded();
        RebuildMobilePreferencesForCurrentWidthIfNeeded();
        // Selection visuals are refreshed every frame only while the intensity calibration page is
        // shown.
        if (currentPage == Page.CalibrationIntensity)
        {
            UpdateCalibrationIntensitySelectionVisuals();
        }

        // The due time is only ever moved earlier here. With interval 0.5 at time 10, it becomes
        // 10.5 when unset or when a stored 12 is later than 10.5, so a shortened interval takes
        // effect at once.
        float uiRefreshInterval = ResolveUiRefreshInterval();
        float uiRefreshDueTime = Time.unscaledTime + uiRefreshInterval;
        if (nextRefreshTime <= 0f || nextRefreshTime > uiRefreshDueTime)
        {
            nextRefreshTime = uiRefreshDueTime;
        }

        if (Time.unscaledTime >= nextRefreshTime)
        {
            RefreshUi();
        }

        ProcessScanningErrorStateIfNeeded();
        ProcessConnectTimeoutIfNeeded();
    }

    /// <summary>
    /// Regaining focus and resuming from pause both call the same continuation, since either event
    /// can follow a trip to the phone settings.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (hasFocus)
        {
            ContinueAfterPhoneSettingReturnIfNeeded();
        }
    }

    private void OnApplicationPause(bool pauseStatus)
    {
        if (!pauseStatus)
        {
            ContinueAfterPhoneSettingReturnIfNeeded();
        }
    }

    private void HandleLowMemory()
    {
        Debug.LogWarning("[MainMobileFlowController] OS low-memory warning received.");
        LogMobileMemoryCheckpoint("OS low-memory warning");

        // Onboarding UI is released on memory pressure only once onboarding is complete.
        if (IsMobileOnboardingComplete())
        {
            ReleaseCompletedMobileOnboardingUiIfNeeded();
        }
    }

    private void ApplyMobileFullscreenPreference()
    {
        // Writes Screen.fullScreen only on the first call or when the current mode drifts from the
        // preference, which keeps the per-frame call from reassigning it.
        if (appliedFullscreenPreference && Screen.fullScreen == useFullscreenOnMobile)
        {
            return;
        }

        Screen.fullScreen = useFullscreenOnMobile;
        appliedFullscreenPreference = true;
    }

    private void ApplyAndroidSystemBarStyle()
    {
        int statusBarColor = ToAndroidColor(androidStatusBarColor);
        int navigationBarColor = ToAndroidColor(androidNavigationBarColor);
        bool shouldClearFullscreen = !useFullscreenOnMobile;
        Vector2Int screenSize = new Vector2Int(Screen.width, Screen.height);
        int centerFeedbackDockBottomInset = Mathf.RoundToInt(
            Mathf.Max(0f, Screen.height - Screen.safeArea.yMax));

        // Early return when every style input and the screen size match the last applied values; a
        // rotation or resize changes screenSize and passes through.
        if (appliedAndroidSystemBarStyle &&
            lastAppliedAndroidShouldClearFullscreen == shouldClearFullscreen &&
            lastAppliedAndroidStatusBarEnabled == styleAndroidStatusBar &&
            lastAppliedAndroidNavigationBarEnabled == styleAndroidNavigationBar &&
            lastAppliedAndroidDarkStatusBarIcons == androidUseDarkStatusBarIcons &&
            lastAppliedAndroidDarkNavigationBarIcons == androidUseDarkNavigationBarIcons &&
            lastAppliedAndroidDrawStatusBarBackgroundForEdgeToEdge == androidDrawStatusBarBackgroundForEdgeToEdge &&
            lastAppliedAndroidStatusBarColor == statusBarColor &&
            lastAppliedAndroidNavigationBarColor == navigationBarColor &&
            lastAppliedAndroidSystemBarScreenSize == screenSize)
        {
            return;
        }

        appliedAndroidSystemBarStyle = true;
        lastAppliedAndroidShouldClearFullscreen = shouldClearFullscreen;
        lastAppliedAndroidStatusBarEnabled = styleAndroidStatusBar;
        lastAppliedAndroidNavigationBarEnabled = styleAndroidNavigationBar;
        lastAppliedAndroidDarkStatusBarIcons = androidUseDarkStatusBarIcons;
        lastAppliedAndroidDarkNavigationBarIcons = androidUseDarkNavigationBarIcons;
        lastAppliedAndroidDrawStatusBarBackgroundForEdgeToEdge =
            androidDrawStatusBarBackgroundForEdgeToEdge;
        lastAppliedAndroidStatusBarColor = statusBarColor;
        lastAppliedAndroidNavigationBarColor = navigationBarColor;
        lastAppliedAndroidSystemBarScreenSize = screenSize;
    }

    /// <summary>
    /// Packs a colour as ARGB in one int. Opaque red gives a=255, r=255 and 0xFFFF0000, which reads
    /// as -65536 because the alpha byte sets the sign bit.
    /// </summary>
    private static int ToAndroidColor(Color color)
    {
        Color32 packed = color;
        return (packed.a << 24) | (packed.r << 16) | (packed.g << 8) | packed.b;
    }

    private void ApplyMobileFramePacing()
    {
    }

    public void InitializeIfNeeded()
    {
        if (initialized)
        {
            return;
        }

        ResolveReferences();
        OptimizeMobileTextMeshProRuntimeSettings();
        // Both roots are needed. If either is missing, initialization stops and initialized stays
        // false.
        if (homeRoot == null || bleRoot == null)
        {
            Debug.LogWarning("[MainMobileFlowController] Could not resolve MainMobile roots.");
            enabled = false;
            return;
        }

        ConfigureCanvas();
        // Either the full responsive layout is rebuilt, or only the camera background and optional
        // home adjustments are applied. This mirrors the branch Update uses each frame.
        if (overrideLayoutAtRuntime)
        {
            NormalizeMobileLayout();
            ApplyResponsiveLayoutIfNeeded(force: true);
        }
        else
        {
            ConfigureCameraBackground();
            if (applyRuntimeHomeLayoutAdjustments)
            {
                ApplyHomeLayoutIfNeeded(force: true);
            }
        }
        // Forced so the safe-area pass runs even if its change check would otherwise skip it.
        ApplyTopSafeAreaIfNeeded(force: true);
        WireButtons();
        ApplyIntensity(initialLoad: true);
        ApplyMobileOnboardingPreferenceResetForTesting();
        ApplyDefaults();
        RefreshUi();
        // Set last, so an early return above leaves the controller uninitialized.
        initialized = true;
    }
}
