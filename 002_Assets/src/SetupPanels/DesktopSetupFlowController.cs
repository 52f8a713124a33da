/*
 * Drives the desktop onboarding and reconnect setup screens as a page state machine. Awake picks
 * the runtime mode and forces the initial page. Start then either opens Home, validates an
 * existing connection, enters the reconnect flow, or tries the demo-mode launch connect. Every
 * page change goes through SetPageState, which records analytics and tears down the
 * firmware-restart, calibration and connecting work tied to the page being left. It then refreshes
 * visibility, copy, device name and progress, and starts the deferred connect coroutine on
 * entering Connecting. OnEnable and OnDisable register and unregister with the auto-reconnect
 * coordinator and hook and unhook connection and device events, while a static Instance exposes
 * suppression flags to other code.
 */
using System;
using DG.Tweening;
using SELDEREX.API;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    private const float DetectedDevicesDesktopWidthRatio = 0.91f;
    private const int DetectedDevicesVisibleRowCount = 3;
    private const string DetectedDeviceRowPrefabResourcePath = "Desktop/DetectedDeviceRow_Desktop";
    private const string LegacyAssemblyGuideBackButtonName = "Assembly Guide Back";
    private const string AssemblyGuideVideoResourcePrefix = "MobileAssemblyGuideVideos/";
    private const string AssemblyGuidePrimaryTitle = "Let’s put stuff together";
    private const float AssemblyGuidePaginationGap = 8f;
    private const float AssemblyGuideRecommendationsWidth = 472f;
    private const float AssemblyGuideRecommendationsSectionGap = 24f;
    private const float AssemblyGuideRecommendationsHeadingGap = 14f;
    private const float AssemblyGuideRecommendationBulletWidth = 12f;
    private const float AssemblyGuideRecommendationBulletGap = 8f;
    private const float AssemblyGuideRecommendationRowGap = 8f;
    private const float AssemblyGuideTextGroupTopOffset = 88f;
    private const float AssemblyGuideTextGroupPreferredHeight = 388f;
    private const float AssemblyGuideTitlePreferredHeight = 64f;
    private const float AssemblyGuideMinDescriptionHeight = 24f;
    private const string DesktopCalibrationSpriteResourcePrefix = "MobileCalibration/";
    private const string DesktopCalibrationSharedIntensityPrefKey = "quarira_scent_intensity_level";
    private const string DesktopCalibrationMobileIntensityPrefKey = "quarira_mobile_scent_intensity_level";
    private const string DesktopCalibrationFlowerOdorKey = "Floral";
    private const string DesktopCalibrationIntensityOdorKey = "Sweet";
    private const int DesktopCalibrationDefaultIntensityLevel = 4;
    private const float DesktopCalibrationPreviewReadyTimeoutSeconds = 2.5f;
    private const string DesktopOnboardingCompletePrefKey = "quarira_desktop_onboarding_complete_v1";
    private const float DesktopCalibrationButtonRadius = 2f;

    [Header("Panels")]
    [SerializeField] private GameObject containerPrimary;
    [SerializeField] private GameObject connectingCard;
    [SerializeField] private GameObject actionsSecondary;
    [SerializeField] private GameObject actionsPrimaryInput;
    [SerializeField] private GameObject actionsPrimaryButtons2;
    [SerializeField] private GameObject rightActionsPrimary;
    [SerializeField] private GameObject rightContentBody;
    [SerializeField] private GameObject rightContentSecondary;
    [SerializeField] private GameObject actionsPrimaryConnect;
    [SerializeField] private GameObject contentPrimaryDfuCheck;
    [SerializeField] private GameObject contentFirmwareUpdateAvailable;
    [SerializeField] private GameObject contentFirmwareUpdateAvailableSerial;
    [SerializeField] private GameObject contentFirmwareDownloading;
    [SerializeField] private GameObject contentFirmwareUpdating;
    [SerializeField] private GameObject contentFirmwareUpdateFailed;
    [SerializeField] private GameObject contentFirmwareUpdateComplete;
    [SerializeField] private GameObject contentFirmwareRestarting;
    [SerializeField] private GameObject contentQuariraConnected;
    [SerializeField] private GameObject nextScreenRoot;
    [SerializeField] private GameObject homeScreenRoot;

    [SerializeField] private GameObject modalBluetooth;
    [SerializeField] private GameObject modalNotifications;
    [SerializeField] private GameObject overlayBackdrop;
    [SerializeField] private Slider onboardingProgressSlider;
    [SerializeField] private OnboardingDfuController onboardingDfuController;

    [Header("Copy")]
    [SerializeField] private Text mainTitleText;
    [SerializeField] private Text mainDescriptionText;
    [SerializeField] private Text connectingStatusTitleText;
    [SerializeField] private Text connectingStatusDescriptionText;
    [SerializeField] private DesktopSetupPageCopy[] copyByState;

    [Header("Device Name")]
    [SerializeField] private TMP_InputField deviceNameInput;

    [Header("Buttons")]
    [SerializeField] private Button connectButton;
    [SerializeField] private Button onwardButton;
    [SerializeField] private Button retryButton;
    [SerializeField] private Button cancelButton;
    [SerializeField] private Button grantPermissionsButton;
    [SerializeField] private Button skipPermissionsButton;
    [SerializeField] private Button turnBluetoothOnButton;
    [SerializeField] private Button turnBluetoothOffButton;
    [SerializeField] private Button noNetworkRetryButton;
    [SerializeField] private Button noNetworkSkipButton;
    [SerializeField] private Button dfuCancelButton;
    [SerializeField] private Button updateAvailableMaybeLaterButton;
    [SerializeField] private Button updateAvailableUpdateButton;
    [SerializeField] private Button updateAvailableSerialMaybeLaterButton;
    [SerializeField] private Button updateFailedMaybeLaterButton;
    [SerializeField] private Button updateFailedRetryButton;
    [SerializeField] private Button proceedDfuButton;
    [SerializeField] private Button notificationsAllowButton;
    [SerializeField] private Button notificationsDontAllowButton;
    [SerializeField] private Button finalCalibrateButton;
    [SerializeField] private Button finalSkipButton;
    [SerializeField] private Button assemblyGuideButton;
    [SerializeField] private Button assemblyExitButton;
    [SerializeField] private Button assemblyPlayButton;
    [SerializeField] private Button assemblyPaginationBackButton;
    [SerializeField] private Button assemblyPaginationForwardButton;
    [SerializeField] private Text assemblyGuideLinkText;
    [SerializeField] private GameObject assemblyRuntimeControlsRoot;
    [SerializeField] private GameObject assemblyPlayOverlayRoot;
    [SerializeField] private AssemblyGuideVideoPlayer assemblyVideoPlayer;
    [SerializeField] private GameObject assemblyPaginationButtonsRoot;
    [SerializeField] private GameObject assemblyRecommendationsTextRoot;
    [SerializeField] private Sprite assemblyPlayIconSprite;
    [SerializeField] private MobileDetectedDeviceRowView detectedDeviceRowPrefab;

    [Header("Behavior")]
    [SerializeField] private DesktopSetupState initialState = DesktopSetupState.Base;
    [SerializeField] private bool startInReconnectFallbackMode;
    [Tooltip("Internal QA override that replays desktop onboarding without deleting the saved completion state. Keep disabled for beta and release-candidate builds.")]
    [SerializeField] private bool replayDesktopOnboardingOnStartForTesting;
    [SerializeField] private bool showBluetoothPromptOnConnect = false;
    [Tooltip("Show notifications prompt after connection succeeds.")]
    [SerializeField] private bool showNotificationsPromptOnConnect = false;
    [SerializeField] private float promptDelaySeconds = 0.15f;

    [Header("Demo Mode")]
    [SerializeField] private bool serialOnlyForPax = false;
    [SerializeField] private bool demoModeAutoConnectOnLaunch = false;
    [SerializeField] private bool demoModeSkipOnboardingAfterAutoConnect = false;
    [SerializeField] private bool demoModeAutoRetryWhileDisconnected = false;

    [Header("Visibility Overrides")]
    [SerializeField] private bool showDeviceNameOnBase = false;
    [SerializeField] private bool showDeviceNameOnConnecting = false;
    [SerializeField] private bool showDeviceNameOnConnected = false;
    [SerializeField] private bool showConnectButtonOnConnecting = false;
    [SerializeField] private bool showConnectButtonOnConnected = false;
    [SerializeField] private bool showActionsSecondaryOnPersonalize = false;
    [SerializeField] private bool showButtons2OnPersonalize = false;
    [SerializeField] private bool showDeviceNameOnPermissions = false;
    [SerializeField] private bool showActionsSecondaryOnPermissions = false;
    [SerializeField] private bool showRightActionsPrimaryOnPermissions = false;
    [SerializeField] private bool showRightContentBodyOnPermissions = false;
    [SerializeField] private bool showRightContentSecondaryOnPermissions = false;
    [SerializeField] private bool showRightContentBodyOnPersonalize = false;
    [SerializeField] private bool showRightContentSecondaryOnPersonalize = false;
    [SerializeField] private bool showConnectButtonOnFailure = false;
    [SerializeField] private bool showActionsSecondaryOnFailure = false;
    [SerializeField] private bool skipDeviceInit;

    [Header("Firmware Update Check")]
    [SerializeField] private bool skipFirmwareCheck;

    [Header("Firmware Restart")]
    [SerializeField] private LoopingProgressBar firmwareRestartProgressBar;

    private const string DeviceNameErrorValue = "ERROR";
    private const string DeviceNameFetchingText = "Fetching...";
    private const string DeviceNameNearbyHintText = "Keep Quarira nearby";
    private const float DeviceNameNearbyHintDelaySeconds = 8f;
    private const string DeviceNameFallbackValue = "Quarira";

    /// <summary>
    /// Starts as InitialOnboarding; Awake replaces it from startInReconnectFallbackMode and
    /// StartReconnectFlow switches it to ReconnectFallback.
    /// ShouldSuppressSharedPostConnectDeviceSettingsForDesktopOnboarding only returns true in
    /// InitialOnboarding, and IsHandlingReconnectOrSwitchFlow only in ReconnectFallback.
    /// </summary>
    private SetupRuntimeMode runtimeMode = SetupRuntimeMode.InitialOnboarding;
    private bool reconnectFlowUsesSavedPreferences;
    /// <summary>
    /// Changed here only through SetPageState. The Base default is overwritten by the forced
    /// SetPageState in Awake, so the initial page's side effects run even when initialState is also
    /// Base.
    /// </summary>
    private DesktopSetupState currentPageState = DesktopSetupState.Base;
    private DesktopSetupModal currentModalState = DesktopSetupModal.None;
    /// <summary>
    /// Stopped and nulled inline in OnDisable so a pending prompt cannot fire after the controller
    /// is disabled.
    /// </summary>
    private Coroutine delayedPromptRoutine;
    private Coroutine connectTimeoutRoutine;
    private bool waitingForDeviceInit = false;
    private Coroutine initDelayRoutine;
    private Coroutine firmwareCheckRoutine;
    private Coroutine firmwareRestartAutoAdvanceRoutine;
    private Coroutine firmwareRestartRoutine;
    private Coroutine criticalMetadataWarmLoadRoutine;
    private IDisposable criticalMetadataBootstrapScope;
    /// <summary>
    /// Holds at most one DeferredConnectFlow coroutine, because StartDeferredConnectFlow stops the
    /// previous one before starting another.
    /// </summary>
    private Coroutine deferredConnectRoutine;
    private Coroutine deviceNameFetchRoutine;
    private Coroutine demoModeRetryRoutine;
    private Coroutine desktopDeviceSwitchRoutine;
    /// <summary>
    /// The fields down to assemblyTextOriginalChildForceExpandHeight snapshot RectTransform,
    /// ContentSizeFitter and layout-group settings of the assembly text.
    /// assemblyTextLayoutOriginalCaptured marks whether the snapshot has been taken.
    /// </summary>
    private RectTransform assemblyTextTopSpacerRect;
    private bool assemblyTextLayoutOriginalCaptured;
    private Vector2 assemblyTextOriginalAnchorMin;
    private Vector2 assemblyTextOriginalAnchorMax;
    private Vector2 assemblyTextOriginalPivot;
    private Vector2 assemblyTextOriginalAnchoredPosition;
    private Vector2 assemblyTextOriginalSizeDelta;
    private bool assemblyTextOriginalFitterEnabled;
    private ContentSizeFitter.FitMode assemblyTextOriginalHorizontalFit;
    private ContentSizeFitter.FitMode assemblyTextOriginalVerticalFit;
    private bool assemblyTextOriginalLayoutEnabled;
    private RectOffset assemblyTextOriginalLayoutPadding;
    private float assemblyTextOriginalLayoutSpacing;
    private TextAnchor assemblyTextOriginalLayoutAlignment;
    private bool assemblyTextOriginalChildControlWidth;
    private bool assemblyTextOriginalChildControlHeight;
    private bool assemblyTextOriginalChildForceExpandWidth;
    private bool assemblyTextOriginalChildForceExpandHeight;
    /// <summary>
    /// Reset to None on entering Connecting, but only while serial-only connect mode is active;
    /// otherwise the previous failure kind is kept.
    /// </summary>
    private SerialOnlyFailureKind serialOnlyFailureKind = SerialOnlyFailureKind.None;
    /// <summary>
    /// Cleared by StartReconnectFlow, so each reconnect or add-device flow allows demo-mode retries
    /// again.
    /// </summary>
    private bool demoModeRetrySuppressed;
    private RectTransform contentPrimaryRect;
    private RectTransform contentSecondaryRect;
    private RectTransform mainTextsGroupRect;
    private Text assemblyRecommendationsSubtitleText;
    private Text assemblyRecommendationsHeadingText;
    private RectTransform assemblyRecommendationsListRoot;

    [Header("Desktop Calibration (authored in scene)")]
    [SerializeField] private GameObject desktopCalibrationRoot;
    [SerializeField] private GameObject desktopCalibrationPositioningRoot;
    [SerializeField] private GameObject desktopCalibrationIntensityRoot;
    [SerializeField] private Button desktopCalibrationPositioningExitButton;
    [SerializeField] private Button desktopCalibrationPositioningProceedButton;
    [SerializeField] private Button desktopCalibrationFlowerPlayButton;
    [SerializeField] private Button desktopCalibrationAssemblyGuideLinkButton;
    [SerializeField] private Button desktopCalibrationIntensityExitButton;
    [SerializeField] private Button desktopCalibrationIntensityProceedButton;
    [SerializeField] private Image desktopCalibrationFlowerImage;
    [SerializeField] private GameObject desktopCalibrationFlowerPlayOverlay;
    [SerializeField] private AssemblyGuideVideoPlayer desktopCalibrationDistanceVideoPlayer;
    [SerializeField] private AssemblyGuideVideoPlayer desktopCalibrationHeightVideoPlayer;

    private bool desktopCalibrationPositioningPreviewComplete;
    private bool desktopCalibrationPositioningPreviewActive;
    /// <summary>
    /// Set to true by OpenCalibrationFromPreferences just before the calibration flow starts,
    /// marking that calibration was opened from Preferences rather than from onboarding.
    /// </summary>
    private bool returnToPreferencesAfterDesktopCalibration;
    private Coroutine desktopCalibrationProceedEnableRoutine;
    private int assemblyGuideSlideIndex;
    private DesktopSetupState assemblyGuideReturnState = DesktopSetupState.Base;
    private RectTransform detectedDevicesRootRect;
    private Text detectedDevicesHeadingText;
    private ScrollRect detectedDevicesScrollRect;
    private RectTransform detectedDevicesViewportRect;
    private RectTransform detectedDevicesContentRect;
    /// <summary>
    /// The manual BLE flags are reset both on entering and on leaving Connecting, so a new connect
    /// attempt never inherits a previous list, pairing or in-progress state.
    /// </summary>
    private bool manualBleScanActive;
    private bool manualBleConnectInProgress;
    private bool manualBlePairingSucceeded;
    private bool manualBleListVisible;
    private bool bleConnectionFailureActive;
    /// <summary>
    /// Computed in StartReconnectFlow from the saved preferences and cleared whenever the page
    /// becomes Base.
    /// </summary>
    private bool usbFallbackModeActive;
    private bool switchingDesktopDeviceBeforeConnect;
    private bool deviceNameFetching;
    private bool deviceNameInputEdited;
    private bool deviceNameInputColorCaptured;
    private bool transitionToPersonalizeAfterDeviceInit;
    private string connectedDetectedDeviceKey;
    private bool firmwareRestartExpected;
    private bool firmwareRestartSimulation;
    private bool firmwareRestartDisconnectObserved;
    private bool firmwareRestartConnectionObserved;
    private bool firmwareRestartScanActive;
    private bool firmwareRestartScanDeferred;
    private bool firmwareRestartConnectAttemptActive;
    private IDisposable firmwareRestartMetadataGateScope;
    private string firmwareRestartExpectedDeviceId;
    private string firmwareRestartExpectedDeviceName;
    private QuariraPreferredTransport pendingOnboardingConnectionPreference = QuariraPreferredTransport.Unknown;
    private Color deviceNameInputNormalColor;

    /// <summary>
    /// The first controller to run Awake claims this; a later controller's Awake leaves an existing
    /// claim alone. OnDestroy releases it only if it still points at this object, and
    /// TryGetInstance can fill it lazily.
    /// </summary>
    public static DesktopSetupFlowController Instance { get; private set; }

    /// <summary>
    /// True whenever a registered controller is enabled and active in the hierarchy, whatever page
    /// it shows.
    /// </summary>
    public static bool SuppressGlobalAppLoadingForDesktopOnboarding
    {
        get { return Instance != null && Instance.ShouldSuppressGlobalAppLoadingForDesktopOnboarding(); }
    }

    /// <summary>
    /// Narrower than the loading flag: it also requires initial onboarding, incomplete onboarding,
    /// and one of the connecting, calibration or firmware pages listed in the instance method.
    /// </summary>
    public static bool SuppressSharedPostConnectDeviceSettingsForDesktopOnboarding
    {
        get { return Instance != null && Instance.ShouldSuppressSharedPostConnectDeviceSettingsForDesktopOnboarding(); }
    }

    /// <summary>
    /// Mirrors serial-only connect mode, so BLE fallback is suppressed exactly when only serial
    /// connects are allowed.
    /// </summary>
    public bool SuppressBleFallback
    {
        get { return IsSerialOnlyConnectMode(); }
    }



    /// <summary>
    /// The Instance == this check lets a re-run Awake keep its own claim. runtimeMode is set before
    /// the forced SetPageState, and force: true makes the initial page apply its visibility, copy
    /// and connect side effects even if it equals the current value.
    /// </summary>
    private void Awake()
    {
        if (Instance == null || Instance == this)
        {
            Instance = this;
        }

        runtimeMode = startInReconnectFallbackMode
            ? SetupRuntimeMode.ReconnectFallback
            : SetupRuntimeMode.InitialOnboarding;

        CacheReferences();
        ApplyDeviceNameInputConstraints();
        WireButtons();
        SetPageState(initialState, force: true);
    }

    /// <summary>
    /// A completed onboarding has three outcomes. If the connected device is ready, Home opens. If
    /// a connection exists but the device is not ready yet, a readiness check runs. With no
    /// connection, the reconnect page opens using saved preferences.
    /// </summary>
    private void Start()
    {
        if (ShouldSkipCompletedDesktopOnboarding())
        {
            SELDEREX.ConnectionManager connectionManager = SELDEREX.ConnectionManager.instance;
            if (IsConnectedDeviceReady())
            {
                Debug.Log("[DesktopSetupFlowController] Desktop onboarding is complete and the connected device is ready; opening Home.");
                GoToHomeScreen();
            }
            else if (connectionManager != null && connectionManager.isConnected)
            {
                Debug.Log("[DesktopSetupFlowController] Desktop onboarding is complete, but the existing connection has not completed protocol initialization; validating it before Home.");
                BeginReadinessCheckForConnectedDevice();
            }
            else
            {
                Debug.Log("[DesktopSetupFlowController] Desktop onboarding is complete; opening the connection page.");
                StartReconnectFlow(useSavedPreferences: true);
            }
            // Returning here keeps the demo-mode launch connect below from running once desktop
            // onboarding has been completed.
            return;
        }

        TryBeginDemoModeLaunchConnect();
    }

    /// <summary>
    /// Calibration visuals are refreshed every frame only while their page is showing. Arrow keys
    /// page the assembly guide only in an assembly guide state. GetKeyDown gives one step per
    /// press, and with both arrows pressed in the same frame only Back runs because of the else-if.
    /// </summary>
    private void Update()
    {
        if (currentPageState == DesktopSetupState.CalibrationPositioning)
            UpdateDesktopCalibrationPositioningVisualState();
        else if (currentPageState == DesktopSetupState.CalibrationIntensity)
            UpdateDesktopCalibrationIntensitySelectionVisuals();

        if (!IsAssemblyGuideState(currentPageState))
        {
            return;
        }

        if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            HandleAssemblyBackClicked();
        }
        else if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            HandleAssemblyForwardClicked();
        }
    }

    /// <summary>
    /// Runs on every enable, so references, input constraints and button wiring are applied again
    /// here even though Awake already did so on first activation. The coordinator receives
    /// ShouldSuppressSharedAutoReconnectForDesktopFlow as a callback under the owner key
    /// "desktop_setup_flow", so it can ask this controller live whether shared auto-reconnect
    /// should stay off.
    /// </summary>
    private void OnEnable()
    {
        CacheReferences();
        ApplyDeviceNameInputConstraints();
        WireButtons();
        EnsureConnectionManagerReady();
        QuariraConnectionAutomationCoordinator.RegisterAutoReconnectOwner(this, "desktop_setup_flow", ShouldSuppressSharedAutoReconnectForDesktopFlow);
        HookConnectionEvents();
        HookDeviceEvents();
    }

    /// <summary>
    /// Undoes OnEnable in reverse spirit: it releases the coordinator and the event hooks first,
    /// then stops the pending routines. The firmware restart flow is stopped with the reason
    /// "controller_disabled".
    /// </summary>
    private void OnDisable()
    {
        QuariraConnectionAutomationCoordinator.UnregisterAutoReconnectOwner(this);
        UnhookConnectionEvents();
        UnhookDeviceEvents();
        StopDeferredConnectStart();
        StopDeviceNameFetch();
        StopCriticalMetadataWarmLoad();
        StopFirmwareRestartFlow(true, "controller_disabled");
        StopDemoModeRetry();
        StopDesktopDeviceSwitchRoutine();
        StopDesktopCalibrationProceedEnableRoutine();
        StopDesktopCalibrationVideos();
        if (delayedPromptRoutine != null)
        {
            StopCoroutine(delayedPromptRoutine);
            delayedPromptRoutine = null;
        }
    }

    /// <summary>
    /// Clears Instance only when it still refers to this controller, so a different controller's
    /// claim survives this one being destroyed.
    /// </summary>
    private void OnDestroy()
    {
        QuariraConnectionAutomationCoordinator.UnregisterAutoReconnectOwner(this);
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns inactive objects and assets. The scene validity
    /// check skips prefab assets, so the first controller living in a loaded scene, active or not,
    /// is cached as Instance and returned. Returns null when none is found.
    /// </summary>
    public static DesktopSetupFlowController TryGetInstance()
    {
        if (Instance != null) return Instance;

        var controllers = Resources.FindObjectsOfTypeAll<DesktopSetupFlowController>();
        for (int i = 0; i < controllers.Length; i++)
        {
            var candidate = controllers[i];
            if (candidate == null) continue;
            if (!candidate.gameObject.scene.IsValid()) continue; // skip prefab assets
            Instance = candidate;
            return Instance;
        }

        return null;
    }

    /// <summary>
    /// These public entry points use the non-forced SetPageState, so asking for the page already
    /// showing does nothing.
    /// </summary>
    public void ShowBase()
    {
        SetPageState(DesktopSetupState.Base);
    }

    public void ShowConnecting()
    {
        SetPageState(DesktopSetupState.Connecting);
    }

    public void ShowPersonalize()
    {
        SetPageState(DesktopSetupState.Personalize);
    }

    public void ShowPermissions()
    {
        SetPageState(DesktopSetupState.Permissions);
    }

    /// <summary>
    /// Opening a modal goes through SetModalState without changing the current page.
    /// </summary>
    public void ShowBluetoothPrompt()
    {
        SetModalState(DesktopSetupModal.BluetoothPrompt);
    }

    public void ShowNotificationsPrompt()
    {
        SetModalState(DesktopSetupModal.NotificationsPrompt);
    }

    public void SetState(DesktopSetupState newState)
    {
        SetPageState(newState);
    }

    /// <summary>
    /// Returns false and logs a warning without changing state when desktop calibration is
    /// disabled. Otherwise it marks the return to Preferences before starting the calibration flow
    /// and returns true.
    /// </summary>
    public bool OpenCalibrationFromPreferences()
    {
        if (!desktopCalibrationEnabled)
        {
            Debug.LogWarning("[DesktopSetupFlowController] Desktop calibration is disabled; Preferences cannot open the calibration flow.");
            return false;
        }

        returnToPreferencesAfterDesktopCalibration = true;
        StartDesktopCalibrationFlow();
        return true;
    }

    /// <summary>
    /// Uses the reconnect flow without saved preferences, so usbFallbackModeActive is always false
    /// for an add-device flow started from Home.
    /// </summary>
    public void StartAddDeviceFromHomeFlow()
    {
        StartReconnectFlow(useSavedPreferences: false);
    }

    /// <summary>
    /// True only while the controller is enabled and active, in ReconnectFallback mode, and on the
    /// Connecting page; initial onboarding never counts.
    /// </summary>
    public bool IsHandlingReconnectOrSwitchFlow()
    {
        return isActiveAndEnabled
            && gameObject.activeInHierarchy
            && runtimeMode == SetupRuntimeMode.ReconnectFallback
            && currentPageState == DesktopSetupState.Connecting;
    }

    /// <summary>
    /// Same condition as the shared auto-reconnect check below: any enabled, active controller
    /// suppresses both, regardless of page.
    /// </summary>
    private bool ShouldSuppressGlobalAppLoadingForDesktopOnboarding()
    {
        return isActiveAndEnabled && gameObject.activeInHierarchy;
    }

    private bool ShouldSuppressSharedAutoReconnectForDesktopFlow()
    {
        return isActiveAndEnabled && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Checks are ordered from cheapest to most specific: inactive, non-onboarding mode or already
    /// completed onboarding each return false before the page list is consulted.
    /// </summary>
    private bool ShouldSuppressSharedPostConnectDeviceSettingsForDesktopOnboarding()
    {
        if (!isActiveAndEnabled || !gameObject.activeInHierarchy)
            return false;

        if (runtimeMode != SetupRuntimeMode.InitialOnboarding)
            return false;

        if (IsDesktopOnboardingComplete())
            return false;

        return currentPageState == DesktopSetupState.Connecting ||
               currentPageState == DesktopSetupState.CalibrationIntro ||
               currentPageState == DesktopSetupState.CalibrationPositioning ||
               currentPageState == DesktopSetupState.CalibrationIntensity ||
               currentPageState == DesktopSetupState.LatestFirmwareCheck ||
               currentPageState == DesktopSetupState.FirmwareUpdateAvailable ||
               currentPageState == DesktopSetupState.FirmwareUpdateAvailableSerial ||
               currentPageState == DesktopSetupState.FirmwareDownloading ||
               currentPageState == DesktopSetupState.FirmwareUpdating ||
               currentPageState == DesktopSetupState.FirmwareUpdateFailed ||
               currentPageState == DesktopSetupState.FirmwareUpdateComplete ||
               currentPageState == DesktopSetupState.FirmwareRestarting;
    }

    /// <summary>
    /// Covers the seven pages from update-available through restarting. LatestFirmwareCheck is
    /// excluded here, although the suppression list above includes it.
    /// </summary>
    private static bool IsFirmwareUpdateFlowState(DesktopSetupState state)
    {
        return state == DesktopSetupState.FirmwareUpdateAvailable ||
               state == DesktopSetupState.FirmwareUpdateAvailableSerial ||
               state == DesktopSetupState.FirmwareDownloading ||
               state == DesktopSetupState.FirmwareUpdating ||
               state == DesktopSetupState.FirmwareUpdateFailed ||
               state == DesktopSetupState.FirmwareUpdateComplete ||
               state == DesktopSetupState.FirmwareRestarting;
    }

    /// <summary>
    /// Public parameterless form that always uses saved preferences.
    /// </summary>
    public void StartReconnectFlow()
    {
        StartReconnectFlow(useSavedPreferences: true);
    }

    /// <summary>
    /// Enters the Connecting page in reconnect mode from anywhere. For example, with saved
    /// preferences, an auto-reconnect target whose preferred state is UsbConnected, and a platform
    /// that supports USB fallback, usbFallbackModeActive becomes true. If any condition fails, or
    /// when called from Home, it stays false.
    /// </summary>
    private void StartReconnectFlow(bool useSavedPreferences)
    {
        runtimeMode = SetupRuntimeMode.ReconnectFallback;
        reconnectFlowUsesSavedPreferences = useSavedPreferences;
        demoModeRetrySuppressed = false;
        QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
        usbFallbackModeActive = useSavedPreferences &&
                                preferences != null &&
                                preferences.HasAutoReconnectTarget() &&
                                preferences.ResolvePreferredDeviceState() == SELDEREX.API.DeviceState.UsbConnected &&
                                IsUsbFallbackSupportedOnCurrentPlatform();

        CacheReferences();
        EnsureConnectionManagerReady();
        StopDesktopDeviceSwitchRoutine();

        // Hides the home and next screens and activates this GameObject. With active parents,
        // SetActive(true) runs OnEnable at once, so events are hooked before the Connecting page
        // starts connecting.
        if (homeScreenRoot != null)
        {
            homeScreenRoot.SetActive(false);
        }

        if (nextScreenRoot != null)
        {
            nextScreenRoot.SetActive(false);
        }

        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }

        // Stops leftover firmware check and timeout work and closes any modal. Connecting is then
        // forced, so even when already on Connecting the connect branch of SetPageState reruns and
        // restarts the attempt.
        StopFirmwareCheckRoutine();
        StopConnectTimeout();
        SetModalState(DesktopSetupModal.None, force: true);
        SetPageState(DesktopSetupState.Connecting, force: true);
    }

    private void SetPageState(DesktopSetupState newState)
    {
        SetPageState(newState, force: false);
    }

    /// <summary>
    /// Central transition: returns early unless the page changes or force is set. It then handles
    /// cleanup for the page being left, resets state for the page being entered, refreshes the UI,
    /// and finally starts or stops connect work.
    /// </summary>
    private void SetPageState(DesktopSetupState newState, bool force)
    {
        if (!force && currentPageState == newState)
        {
            return;
        }

        DesktopSetupState previousState = currentPageState;
        currentPageState = newState;
        Debug.Log($"[DesktopSetupFlowController] State change: {previousState} -> {newState} (force={force})");
        // Analytics records every transition that passes the guard, including forced repeats of
        // the same page.
        QuariraAnalyticsService.RecordOnboardingStepViewed("desktop", newState.ToString());

        // Leaving FirmwareRestarting stops the whole restart flow. Leaving FirmwareUpdateComplete
        // only cancels its auto-advance. Both cannot apply at once because the previous page is a
        // single value.
        if (previousState == DesktopSetupState.FirmwareRestarting && newState != DesktopSetupState.FirmwareRestarting)
        {
            StopFirmwareRestartFlow(true, "restart_state_exited");
        }
        else if (previousState == DesktopSetupState.FirmwareUpdateComplete &&
                 newState != DesktopSetupState.FirmwareUpdateComplete)
        {
            StopFirmwareRestartAutoAdvance();
        }

        // Returning to Base always drops USB fallback mode, so a later connect from Base starts
        // without it.
        if (newState == DesktopSetupState.Base)
            usbFallbackModeActive = false;

        // Entering positioning, or forcing it again, marks the preview as not yet complete and
        // stops any pending proceed-enable routine, so the proceed step starts over.
        if (newState == DesktopSetupState.CalibrationPositioning && (previousState != DesktopSetupState.CalibrationPositioning || force))
        {
            desktopCalibrationPositioningPreviewComplete = false;
            StopDesktopCalibrationProceedEnableRoutine();
        }

        // Intensity is reloaded from prefs on each entry or forced repeat, so edits left unsaved
        // on an earlier visit are not kept.
        if (newState == DesktopSetupState.CalibrationIntensity && (previousState != DesktopSetupState.CalibrationIntensity || force))
        {
            LoadDesktopCalibrationIntensityFromPrefs();
        }

        // Calibration videos and the proceed-enable routine stop only when leaving calibration
        // altogether; moving between calibration pages keeps them.
        if (IsDesktopCalibrationState(previousState) && !IsDesktopCalibrationState(newState))
        {
            StopDesktopCalibrationProceedEnableRoutine();
            StopDesktopCalibrationVideos();
        }

        // Visibility is applied before copy, device name and progress. HandleDeviceNameForState
        // gets the previous page so it can react to the transition, not just the new page.
        ApplyVisibility();
        ApplyCopyForState(currentPageState);
        HandleDeviceNameForState(previousState, currentPageState);
        UpdateProgressBarForState(currentPageState);

        // On entering Connecting, failure flags and the manual BLE flags are reset.
        // ApplyVisibility runs a second time because manualBleListVisible has just changed. The
        // connect timeout is armed only when manual BLE selection is not used.
        if (newState == DesktopSetupState.Connecting && (previousState != DesktopSetupState.Connecting || force))
        {
            StopDemoModeRetry();
            bleConnectionFailureActive = false;
            bleConnectionFailureReason = string.Empty;
            if (IsSerialOnlyConnectMode())
                serialOnlyFailureKind = SerialOnlyFailureKind.None;
            manualBleListVisible = ShouldUseManualBleSelectionForCurrentFlow();
            manualBleConnectInProgress = false;
            manualBlePairingSucceeded = false;
            ApplyVisibility();
            StartDeferredConnectFlow();
            if (!ShouldUseManualBleSelectionForCurrentFlow())
            {
                StartConnectTimeout();
            }
        }
        else if (previousState == DesktopSetupState.Connecting && newState != DesktopSetupState.Connecting)
        {
            StopDeferredConnectStart();
            StopConnectTimeout();
            StopDesktopDeviceSwitchRoutine();
            StopDetectedDeviceScan(clearSelection: true, clearDiscoveredDevices: true);
            manualBleListVisible = false;
            manualBleConnectInProgress = false;
            manualBlePairingSucceeded = false;
        }

        // Failure stops the timeout and connection attempts and may schedule a demo-mode retry
        // tagged "Failure". Coming from Connecting, the leave-Connecting cleanup above has already
        // run.
        if (newState == DesktopSetupState.Failure)
        {
            StopConnectTimeout();
            StopConnectionAttempts();
            ScheduleDemoModeRetryIfNeeded("Failure");
        }
    }

    /// <summary>
    /// Stopping first ensures only one deferred connect coroutine runs, even when Connecting is
    /// forced repeatedly.
    /// </summary>
    private void StartDeferredConnectFlow()
    {
        StopDeferredConnectStart();
        deferredConnectRoutine = StartCoroutine(DeferredConnectFlow());
    }

    /// <summary>
    /// Nulls the handle after stopping so a later call is a no-op instead of stopping a finished
    /// coroutine.
    /// </summary>
    private void StopDeferredConnectStart()
    {
        if (deferredConnectRoutine != null)
        {
            StopCoroutine(deferredConnectRoutine);
            deferredConnectRoutine = null;
        }
    }
}
