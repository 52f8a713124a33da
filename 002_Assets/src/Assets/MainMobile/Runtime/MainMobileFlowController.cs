/*
 * Holds the configuration and runtime state of a MonoBehaviour that runs the screens of the mobile
 * scene. This includes layout and timing constants, scene object names, Inspector-set sprites,
 * fonts and row prefabs, and cached references to pages, buttons, layout rects and coroutine
 * handles. Awake is the entry point. Outside the mobile scene it disables the component and stops.
 * Otherwise it applies display setup, stores the component in a static field and runs
 * initialization. Static properties read that stored instance so callers without a reference can
 * ask whether onboarding wants loading, auto-reconnect or post-connect settings suppressed, and
 * instance properties report where a notification toast may be placed.
 */
using System;
using FenmeFen.DAG;
using MPUIKit;
using SELDEREX;
using SimpleFileBrowser;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

[DisallowMultipleComponent]
public partial class MainMobileFlowController : MonoBehaviour
{
    private const string SceneName = "MainMobile";
    private const string ScanningRowPrefabResourcePath = "Mobile/DetectedDeviceRow_Scanning";
    private const string PairingRowPrefabResourcePath = "Mobile/DetectedDeviceRow_Pairing";
    private const string SelectRowPrefabResourcePath = "Mobile/DetectedDeviceRow_Select";
    private const float MobileTopNavigationNotificationButtonSize = 40f;
    private const float MobileTopNavigationNotificationIconSize = 20f;
    private const float MobileNotificationUnreadIndicatorOffset = 14f;
    /// <summary>
    /// This mobile key and SharedIntensityPrefKey are two distinct strings. A value saved under one
    /// is therefore not found under the other; each key is read and written independently.
    /// </summary>
    private const string IntensityPrefKey = "quarira_mobile_scent_intensity_level";
    private const string SharedIntensityPrefKey = "quarira_scent_intensity_level";
    /// <summary>
    /// The _v1 suffix is part of the key string itself. Changing the suffix gives a different key,
    /// and any completion flag already saved under this one would no longer be found.
    /// </summary>
    private const string MobileOnboardingCompletePrefKey = "quarira_mobile_onboarding_complete_v1";
    private const int DefaultIntensityLevel = 4;
    private const float ScentLabIntensityButtonGap = 8f;
    private const float MobilePreferencesFirmwareAutoCheckCooldownSeconds = 300f;
    private const string GlobalLoadingBlockerName = "Global Loading Blocker";
    private const string GlobalLoadingBlockerTextName = "Loading Text";
    private const string MobileOnboardingReleaseBlockerToken = "mobile-onboarding-release";
    private const string MobileHomeReadinessBlockerToken = "mobile-home-readiness";
    private const float MobileHomeReadinessTimeoutSeconds = 45f;
    private const float AppleBleAvailabilityWaitTimeoutSeconds = 5f;
    private const float AppleBleAutoConnectRecoveryRetryDelaySeconds = 2f;
    private const float AppleBleTransportRecreateSettleSeconds = 1f;
    private const int AppleBleAutoConnectRecoveryMaxRetryCount = 3;
    private const int AppleBleAutoConnectRecoveryMaxObservationCount = 8;
    private const string MobileTopNavigationNotificationButtonName = "btn - Button Notifications";
    private const string MobileLegacyTopNavigationSettingsButtonName = "btn - Button Device Seetings (Di";
    private const string MobileNotificationUnreadIndicatorName = "Unread Notification Indicator";
    private const float MobileNotificationUnreadIndicatorSize = 12f;
    private const string ConnectedDeviceLabelNameDevi = "Button Text Devi";
    private const string ConnectedDeviceLabelNameOmar = "Button Text Omar";
    private const string ConnectedDeviceLabelNameCurr = "Button Text Curr";
    private const string EmptyDeviceNameFallback = "Quarira";
    private const string ConnectedDeviceNameFetchingText = "Fetching...";
    private const string ConnectedDeviceNameNearbyHintText = "Keep Quarira nearby";
    private const float ConnectedDeviceNameNearbyHintDelaySeconds = 8f;
    private const string TopSafeAreaFillName = "Safe Area Top Fill";
    private const string DeviceOverlayDismissLayerName = "Overlay Device Selection Dismiss";
    private const string MinigamesSceneName = "Minigames";
    private const string WelcomePageName = "Mobile Screen Welcome";
    private const string AssemblyGuidePageName = "Mobile Screen Assembly Guide";
    private const string ConnectedPageName = "Mobile Screen Connected";
    private const string PermissionsCheckPageName = "Mobile Screen Permissions Check";
    private const string PermissionsPromptPageName = "Mobile Screen Permissions Prompt";
    private const string PermissionsCheckErrorPageName = "Mobile Screen Permissions Check Error";
    private const string PermissionPromptOverlayName = "Native Nearby Devices Prompt Overlay";
    private const string BluetoothOffPageName = "Mobile Screen Bluetooth Off";
    private const string LocationOffPageName = "Mobile Screen Location Off";
    private const string PairingFailedPageName = "Mobile Screen Pairing Failed";
    private const string NotificationPermissionPageName = "Mobile Screen Notification Permission";
    private const string NotificationsPromptPageName = "Mobile Screen Notifications Prompt";
    private const string PhoneChecksUpdatesPageName = "Mobile Screen Phone Checks Updates";
    private const string MobileUpdateAvailablePageName = "Mobile Screen Update Available";
    private const string MobileUpdateDownloadingPageName = "Mobile Screen Update Download";
    private const string MobileUpdateUpdatingPageName = "Mobile Screen Updating";
    private const string MobileUpdateCompletePageName = "Mobile Screen Update Complete";
    private const string MobileFirmwareRestartingPageName = "Mobile Screen Firmware Restarting";
    private const string MobileNoInternetPageName = "Mobile Screen No Internet";
    private const string MobileUpdateFailedPageName = "Mobile Screen Update Failed";
    private const string AlmostTherePageName = "Mobile Screen Almost There";
    private const string AllDonePageName = "Mobile Screen All Done";
    private const string CalibrationPositioningPageName = "Mobile Screen Calibration Positioning";
    private const string CalibrationFlowerCheckOverlayName = "Mobile Screen Calibration Flower Check";
    private const string CalibrationIntensityPageName = "Mobile Screen Calibration Intensity";
    private const string CalibrationIntensityContentViewportName = "Responsive Content Viewport";
    private const string CalibrationIntensityContentName = "MainContent";
    private const string RuntimePairingStartRootName = "Runtime Figma Pairing Start";
    private const string AssemblyGuideResourcePrefix = "MobileAssemblyGuide/";
    private const string AssemblyGuideVideoResourcePrefix = "MobileAssemblyGuideVideos/";
    private const int AssemblyGuideVideoPreloadAheadCount = 2;
    private const int AssemblyGuideVideoPreloadBehindCount = 1;
    private const string WelcomeProceedButtonName = "btn - Welcome Proceed";
    private const string WelcomeAssemblyGuideButtonName = "btn - Welcome Assembly Guide";
    private const string AssemblyGuideCloseButtonName = "btn - Assembly Guide Close";
    private const string AssemblyGuideContinueButtonName = "btn - Assembly Guide Continue";
    private const string PermissionsGrantButtonName = "btn - Nearby Permissions Grant";
    private const string PermissionsAllowButtonName = "btn - Nearby Permission Allow";
    private const string PermissionsDontAllowButtonName = "btn - Nearby Permission Dont Allow";
    private const string PermissionsOpenSettingsButtonName = "btn - Nearby Permissions Open Settings";
    private const string BluetoothOffTurnOnButtonName = "btn - Bluetooth Turn On";
    private const string LocationOffTurnOnButtonName = "btn - Location Turn On";
    private const string PairingFailedRetryButtonName = "btn - Pairing Failed Retry";
    private const string PairingFailedBackButtonName = "btn - Pairing Failed Back";
    private const string ConnectedDeviceNameInputName = "fld - Mobile Name Device";
    private const string ConnectedOnwardsButtonName = "btn - Onwards";
    private const string NotificationGrantButtonName = "btn - Grant Permissions";
    private const string NotificationAllowButtonName = "btn - Notification Allow";
    private const string NotificationDontAllowButtonName = "btn - Notification Dont Allow";
    private const string NotificationPromptOverlayName = "Native Notification Prompt Overlay";
    private const string MobileUpdateAvailableLaterButtonName = "btn - Update Available Maybe Later";
    private const string MobileUpdateAvailableUpdateButtonName = "btn - Update Available Update";
    private const string MobileUpdateDownloadCancelButtonName = "btn - Update Download Cancel";
    private const string MobileUpdateCompleteGotItButtonName = "btn - Update Complete Got It";
    private const string MobileNoInternetRetryButtonName = "btn - No Internet Retry";
    private const string MobileNoInternetSkipButtonName = "btn - No Internet Skip";
    private const string MobileUpdateFailedLaterButtonName = "btn - Update Failed Maybe Later";
    private const string MobileUpdateFailedRetryButtonName = "btn - Update Failed Retry";
    private const string AlmostThereCalibrateButtonName = "btn - Almost There Calibrate";
    private const string AlmostThereSkipButtonName = "btn - Almost There Skip";
    private const string AllDoneCalibrateButtonName = "btn - All Done Lets Go";
    private const string AllDoneSkipButtonName = "btn - All Done Skip";
    private const string CalibrationPositionCloseButtonName = "btn - Calibration Positioning Close";
    private const string CalibrationFlowerPlayButtonName = "btn - Calibration Flower Play";
    private const string CalibrationFlowerRetryButtonName = "btn - Calibration Flower Wait";
    private const string CalibrationFlowerConfirmButtonName = "btn - Calibration Flower Smells Great";
    private const string CalibrationIntensityCloseButtonName = "btn - Calibration Intensity Close";
    private const string CalibrationIntensityProceedButtonName = "btn - Calibration Intensity Proceed";
    /// <summary>
    /// The trailing space belongs to the prefix. Any name built by appending to it keeps that space
    /// between "Level" and the appended part.
    /// </summary>
    private const string CalibrationIntensityLevelButtonPrefix = "btn - Calibration Level ";
    private const string CalibrationScentFlowerKey = "Floral";
    private const string CalibrationScentIntensityKey = "Sweet";
    private const string CalibrationPositioningDistanceVideoResource = "distance";
    private const string CalibrationPositioningHeightVideoResource = "stand_adjustment";
    /// <summary>
    /// The prefix ends in a slash, as do AssemblyGuideResourcePrefix and
    /// AssemblyGuideVideoResourcePrefix above. Appending a bare asset name therefore yields a path
    /// inside that folder without adding a separator.
    /// </summary>
    private const string CalibrationPositioningPosterResourcePrefix = "MobileCalibrationVideoPosters/";
    private const float CalibrationPositioningVideoVisibleHeightThreshold = 0.35f;
    private const float DetectedDeviceSectionSpacing = 24f;
    private const float DetectedDeviceRowsSpacing = 8f;
    private const float DetectedDeviceListBottomPadding = 8f;
    private const int DetectedDevicesVisibleRowCount = 3;
    private const string DetectedDevicesHeading = "Detected Devices";
    private const float OnboardingOuterHorizontalPadding = 16f;
    private const float OnboardingOuterVerticalPadding = 34f;
    private const float OnboardingInnerVerticalPadding = 24f;
    private const float OnboardingWelcomeTitleHeight = 25f;
    private const float OnboardingWelcomeParagraphHeight = 48f;
    private const float OnboardingBodyFontSize = 16f;
    private const float OnboardingBodyLineSpacing = 29f;
    private const float OnboardingWelcomeEmphasisFontSize = 15.75f;
    private const float OnboardingWelcomeEmphasisLineSpacing = 31.4f;
    private const float AssemblyGuideHeaderHeight = 59f;
    private const float AssemblyGuideFinalHeaderHeight = 81f;
    private const float AssemblyGuideMediaHeight = 376f;
    private const float AssemblyGuideSwipeThresholdPixels = 60f;
    private const float AssemblyGuideBodyLineSpacing = 29f;
    /// <summary>
    /// Holds the same value as CalibrationCardWidth (343). The two are separate constants, so
    /// editing one does not change the other.
    /// </summary>
    private const float AssemblyGuideBodyWidth = 343f;
    private const float AssemblyGuideBodyLineHeight = 24f;
    private const float AssemblyGuideListSectionGap = 14f;
    private const float AssemblyGuideListItemGap = 8f;
    private const float AssemblyGuideListMarkerWidth = 16f;
    private const float AssemblyGuideListMarkerIndent = 8f;
    private const float AssemblyGuideOrderedMarkerWidth = 24f;
    private const float CalibrationTopNavigationHeight = 72f;
    private const float CalibrationTopInset = 34f;
    /// <summary>
    /// Equals the sum of the two values above: 72 (CalibrationTopNavigationHeight) + 34
    /// (CalibrationTopInset) = 106. It is stored as its own literal, so changing either of those
    /// constants does not update this one.
    /// </summary>
    private const float CalibrationNavigationTotalHeight = 106f;
    private const float CalibrationContentHorizontalPadding = 16f;
    private const float CalibrationIntensityContentDesignHeight = 740f;
    private const float CalibrationIntensityViewportBottomReserve = 12f;
    private const float CalibrationCardWidth = 343f;
    /// <summary>
    /// Two of these widths plus an 8-unit gap add up exactly to CalibrationCardWidth: 167.5 + 8 +
    /// 167.5 = 343. Changing any one of these numbers breaks that sum.
    /// </summary>
    private const float CalibrationIntensityCardWidth = 167.5f;
    private const float CalibrationIntensityCardHeight = 220f;
    private const float CalibrationIntensityImageHeight = 100f;
    /// <summary>
    /// The text uses a typographic apostrophe (’) rather than an ASCII one. Any TMP font asset that
    /// renders it needs that glyph, either directly or through a fallback font, or the character
    /// shows as missing.
    /// </summary>
    private const string AssemblyGuideIntroBody = "Finally, let’s prepare your Quarira for connection and use! You will need:";
    private const string AssemblyGuideRecommendationsHeading = "Recommendations:";
    /// <summary>
    /// Left unset in the Inspector, this holds MatchWidthOrHeight, the first value of
    /// CanvasScaler.ScreenMatchMode.
    /// </summary>
    [SerializeField]
    private CanvasScaler.ScreenMatchMode screenMatchMode;
    /// <summary>
    /// Field initializers such as this true only seed newly added components. Once the scene has
    /// serialized a value, the Inspector value is used instead of the initializer.
    /// </summary>
    [SerializeField]
    private bool overrideCanvasScalerAtRuntime = true;
    [SerializeField]
    private bool overrideLayoutAtRuntime = true;
    [SerializeField]
    private bool applyRuntimeHomeLayoutAdjustments;
    [SerializeField]
    private bool showHomeScentIntensitySelector;
    [SerializeField]
    private bool useFullscreenOnMobile = true;

    /// <summary>
    /// Header only draws a label in the Inspector above the next field. It changes neither
    /// serialization nor runtime behaviour.
    /// </summary>
    [Header("Mobile Sprite Assets")]
    [SerializeField]
    private Sprite mobileChevronForwardSprite;
    [SerializeField]
    private Sprite mobileAssemblyGuideIconSprite;
    [SerializeField]
    private Sprite mobileConnectedCheckSprite;
    [SerializeField]
    private Sprite mobileClosedDeviceSprite;
    [SerializeField]
    private Sprite mobileTaltelioSprite;
    [Tooltip("Deletes the mobile onboarding-complete PlayerPrefs key on startup so QA builds can keep replaying the onboarding flow.")]
    [SerializeField]
    private bool resetMobileOnboardingCompletePreferenceOnStartForTesting;
    [SerializeField]
    private bool skipMobileFirmwareUpdateCheck;
    [SerializeField]
    private bool disableAlmostThereCalibrateUntilImplemented = true;
    [SerializeField]
    private TMP_FontAsset figmaInterRegularFont;
    [SerializeField]
    private TMP_FontAsset figmaInterMediumFont;
    [SerializeField]
    private TMP_FontAsset figmaInterSemiBoldFont;
    [SerializeField]
    private TMP_FontAsset figmaInterBoldFont;
    [SerializeField]
    private TMP_FontAsset figmaMontserratSemiBoldFont;
    /// <summary>
    /// These three Inspector row prefabs correspond one-to-one by name to the three row resource
    /// paths declared at the top: scanning, pairing and select.
    /// </summary>
    [SerializeField]
    private MobileDetectedDeviceRowView scanningRowPrefab;
    [SerializeField]
    private MobileDetectedDeviceRowView pairingRowPrefab;
    [SerializeField]
    private MobileDetectedDeviceRowView selectRowPrefab;

    /// <summary>
    /// Every scene reference from here on starts null until assigned. Unity's overloaded == also
    /// reports a destroyed UnityEngine.Object as null. The null test on homeScrollContentRootRect
    /// in IsNotificationToastHomeActive relies on this, so it also rejects a destroyed root.
    /// </summary>
    private Transform homeRoot;
    private Transform scentLabRoot;
    private Transform bleRoot;
    private Transform welcomePage;
    private Transform assemblyGuidePage;
    private Transform pairingStartPage;
    private Transform permissionsCheckPage;
    private Transform permissionsPromptPage;
    private Transform permissionsCheckErrorPage;
    private RectTransform permissionPromptOverlay;
    private Transform bluetoothOffPage;
    private Transform locationOffPage;
    private Transform pairingFailedPage;
    private Transform scanningPage;
    private Transform pairingPage;
    private Transform selectPage;
    private Transform connectedPage;
    private Transform notificationPermissionPage;
    private Transform notificationsPromptPage;
    private RectTransform notificationPromptOverlay;
    private Transform phoneChecksUpdatesPage;
    private Transform mobileUpdateAvailablePage;
    private Transform mobileUpdateDownloadingPage;
    private Transform mobileUpdateUpdatingPage;
    private Transform mobileUpdateCompletePage;
    private Transform mobileFirmwareRestartingPage;
    private Transform mobileNoInternetPage;
    private Transform mobileUpdateFailedPage;
    private Transform almostTherePage;
    private Transform calibrationPositioningPage;
    private Transform calibrationFlowerCheckOverlay;
    private Transform calibrationIntensityPage;
    private Transform allDonePage;
    private Transform logoStartPage;
    private Transform logoEndPage;

    private Transform scanningRowsContainer;
    private Transform pairingRowsContainer;
    private Transform selectRowsContainer;

    private RectTransform homeContainerRect;
    private RectTransform scentLabContentRootRect;
    private RectTransform topNavigationRect;
    private RectTransform scentLabTopNavigationRect;
    private RectTransform topNavigationContentRect;
    private RectTransform scentLabTopNavigationContentRect;
    private RectTransform topNavigationLeftButtonRect;
    private RectTransform topNavigationRightButtonRect;
    private RectTransform scentLabTopNavigationLeftButtonRect;
    private RectTransform scentLabTopNavigationRightButtonRect;
    private RectTransform homeTopSafeAreaFillRect;
    private RectTransform scentLabTopSafeAreaFillRect;
    private RectTransform deviceOverlayRect;
    private RectTransform homeScrollRect;
    private RectTransform scentLabScrollRect;
    private RectTransform bottomNavigationRect;
    private RectTransform heroSectionRect;
    private RectTransform homeCardsSectionRect;
    private RectTransform scentIntensityCardRect;
    private RectTransform scentIntensityContentRect;
    private RectTransform cassetteStatusGreenRect;
    private RectTransform cassetteStatusYellowRect;
    private RectTransform cassetteStatusRedRect;
    private RectTransform topScentsCardRect;
    private RectTransform heroImageRect;
    private RectTransform homeScrollContentRootRect;
    private ScrollRect homeContentScrollRect;
    private ScrollRect scentLabContentScrollRect;
    private ScrollRect cassetteDetailsScrollRect;
    private ScrollRect scentDetailsScrollRect;
    private ScrollRect scanningDevicesScrollRect;
    private ScrollRect pairingDevicesScrollRect;
    private ScrollRect selectDevicesScrollRect;
    private TMP_Text scanningDetectedDevicesHeadingText;
    private VerticalLayoutGroup homeContainerLayout;
    private HorizontalLayoutGroup topNavigationHostLayout;
    private ContentSizeFitter topNavigationHostFitter;
    private HorizontalLayoutGroup topNavigationContentLayout;

    private Transform scanningRowTemplate;
    private Transform pairingRowTemplate;
    private Transform selectRowTemplate;
    /// <summary>
    /// Base row counts start at 0 until assigned.
    /// </summary>
    private int scanningBaseRowCount;
    private int pairingBaseRowCount;
    private int selectBaseRowCount;
    private GameObject homeBackdrop;
    private GameObject deviceOverlay;
    private GameObject deviceOverlayDismissLayer;
    private GameObject cassetteModal;
    private GameObject scentLabBaseContainer;
    private GameObject scentLabOverlay;
    private GameObject scentLabScentDetailModal;
    private GameObject scentLabDialogUnchecked;
    private GameObject scentLabDialogChecked;
    private CassetteGaugePanelController cassetteGaugePanel;
    private Button deviceSelectorBtn;
    private Button deviceSettingsBtn;
    private Button deviceOverlayDismissBtn;
    private Button overlaySelectBtn;
    private Button overlayAddBtn;
    private Button cassetteExitBtn;
    private Button homeBackdropBtn;
    private Button welcomeProceedBtn;
    private Button welcomeAssemblyGuideBtn;
    private Button assemblyGuideCloseBtn;
    private Button assemblyGuideContinueBtn;
    private RectTransform assemblyGuideHeaderRect;
    private RectTransform assemblyGuideMediaCardRect;
    private RectTransform assemblyGuideMediaImageRect;
    private RectTransform assemblyGuideSwipeTipRect;
    private RectTransform assemblyGuideOrderedBodyRoot;
    private RectTransform assemblyGuideRecommendationsBodyRoot;
    private MobileSwipeGestureController assemblyGuideSwipeController;
    private TextMeshProUGUI assemblyGuideTitleText;
    private TextMeshProUGUI assemblyGuideSubtitleText;
    private TextMeshProUGUI assemblyGuideBodyText;
    private Image assemblyGuideMediaImage;
    private AssemblyGuideVideoPlayer assemblyGuideVideoPlayer;
    private Coroutine assemblyGuideVideoPreloadRoutine;
    private ScrollRect calibrationPositioningScrollRect;
    private bool calibrationPositioningVideoPageActive;
    private int assemblyGuideSlideIndex;
    private Button pairingStartConnectBtn;
    private Button permissionsGrantBtn;
    private Button permissionsAllowBtn;
    private Button permissionsDontAllowBtn;
    private Button permissionsOpenSettingsBtn;
    private Button bluetoothOffTurnOnBtn;
    private Button locationOffTurnOnBtn;
    private Button pairingFailedRetryBtn;
    private Button pairingFailedBackBtn;
    private Button scanningBackBtn;
    private Button pairingBackBtn;
    private Button homeHomeBtn;
    private Button homeScentLabBtn;
    private Button playDemoBtn;
    private Button homeBrowseBtn;
    private Button homeAppPreferencesBtn;
    private Button scentLabHomeBtn;
    private Button scentLabScentLabBtn;
    private Button scentLabBrowseBtn;
    private Button scentLabAppPreferencesBtn;
    private OpenExternalUrlOnClick scentScienceLearnMoreLink;
    private MobilePreferencesRuntimeView mobilePreferencesView;
    private Coroutine mobileAppPreferencesAnchorRoutine;
    private Button connectedOnwardsBtn;
    private Button notificationGrantBtn;
    private Button notificationAllowBtn;
    private Button notificationDontAllowBtn;
    private Button mobileUpdateAvailableLaterBtn;
    private Button mobileUpdateAvailableUpdateBtn;
    private Button mobileUpdateDownloadCancelBtn;
    private Button mobileUpdateCompleteGotItBtn;
    private Button mobileNoInternetRetryBtn;
    private Button mobileNoInternetSkipBtn;
    private Button mobileUpdateFailedLaterBtn;
    private Button mobileUpdateFailedRetryBtn;
    private Button almostThereCalibrateBtn;
    private Button almostThereSkipBtn;
    private Button calibrationPositionCloseBtn;
    private Button calibrationFlowerPlayBtn;
    private Button calibrationFlowerRetryBtn;
    private Button calibrationFlowerConfirmBtn;
    private Button calibrationIntensityCloseBtn;
    private Button calibrationIntensityProceedBtn;
    private Button allDoneCalibrateBtn;
    private Button allDoneSkipBtn;
    private TMP_InputField connectedDeviceNameInput;
    private TopScentsController topScentsController;
    private string connectedDeviceScanKey;

    /// <summary>
    /// The single static slot read by the three static Suppress properties. Only the component that
    /// passes the scene check in Awake writes itself here. If more than one controller in the
    /// mobile scene runs Awake, the one that runs last holds the slot.
    /// </summary>
    private static MainMobileFlowController activeInstance;

    private TMP_Text batteryLabel;
    private Image connectionIcon;
    private ConnectionManager managerHook;
    private QuariraPreferencesService preferencesHook;
    private QuariraNotificationInboxService notificationInboxHook;
    /// <summary>
    /// Coroutine handles start null. Keeping the handle returned by StartCoroutine is what lets
    /// StopCoroutine target one specific running routine later.
    /// </summary>
    private Coroutine startupSequenceRoutine;
    private Coroutine bleConnectedSuccessRoutine;
    private Coroutine mobileUpdateCheckRoutine;
    private Coroutine mobilePreferencesFirmwareCheckRoutine;
    private Coroutine mobileFirmwareUpdateRoutine;
    private Coroutine mobileFirmwareRestartAutoAdvanceRoutine;
    private Coroutine mobileFirmwareRestartRoutine;
    private Coroutine mobileOnboardingAssetUnloadRoutine;
    private Coroutine mobileOnboardingCompletionRoutine;
    private Coroutine mobileDeviceSwitchRoutine;
    private Coroutine scanRestartAfterDisconnectRoutine;
    private Coroutine appleBleAvailabilityScanRoutine;
    private Coroutine appleBleAutoConnectRecoveryRoutine;
    private Coroutine homeScrollLayoutRefreshRoutine;
    private Coroutine connectedDeviceNameFetchRoutine;
    private Coroutine criticalMetadataWarmLoadRoutine;
    private IDisposable criticalMetadataBootstrapScope;
    private Coroutine nearbyDevicePermissionResolveRoutine;
    private Coroutine notificationPermissionContinueRoutine;
    private RectTransform mobileDownloadProgressFill;
    private RectTransform mobileUpdateProgressFill;
    private TMP_Text mobileDownloadProgressText;
    private TMP_Text mobileUpdateProgressText;
    private LoopingProgressBar mobileFirmwareRestartProgressBar;
    /// <summary>
    /// The firmware flags below all start false, mobileFirmwareDfuError starts null, and both
    /// IDisposable scopes start null until code assigns them.
    /// </summary>
    private bool mobileFirmwareDfuSubscribed;
    private bool mobileFirmwareDfuFinishedReceived;
    private bool mobileFirmwareDfuSuccess;
    private string mobileFirmwareDfuError;
    private bool mobileFirmwareUpdateCancelled;
    private bool mobileFirmwareUpdateIsSimulated;
    private bool mobileFirmwareRestartExpected;
    private bool mobileFirmwareRestartSimulation;
    private bool mobileFirmwareRestartDisconnectObserved;
    private bool mobileFirmwareRestartConnectionObserved;
    private bool mobileFirmwareRestartScanActive;
    private bool mobileFirmwareRestartScanDeferred;
    private bool mobileFirmwareRestartConnectAttemptActive;
    private IDisposable mobileFirmwareRestartMetadataGateScope;
    private byte[] cachedMobileFirmwareBytes;
    private CanvasScaler canvasScaler;
    private Camera sceneCamera;
    private int baseHomeContainerTopPadding;
    private int baseHomeContentBottomPadding;
    private Vector2 homeScrollBaseOffsetMin;
    private Vector2 homeScrollBaseOffsetMax;
    private Vector2 scentLabScrollBaseOffsetMin;
    private Vector2 scentLabScrollBaseOffsetMax;
    private Vector2 scentLabContentBaseOffsetMin;
    private Vector2 scentLabContentBaseOffsetMax;

    /// <summary>
    /// All of these state flags start false and the float starts at 0 until code assigns them.
    /// </summary>
    private bool initialized;
    private bool scanning;
    private bool connectingSelected;
    private bool switchingMobileDeviceBeforeConnect;
    private bool homeAddDeviceScanStartedConnected;
    private bool requestedInit;
    private bool waitingForBleDeviceReadiness;
    private bool bleConnectedSuccessHoldComplete;
    private bool openHomeAfterBleDeviceReadiness;
    private bool mobileHomeReadinessReleasedForCurrentConnection;
    private float nextRefreshTime;
    private bool mobileOnboardingPreferenceResetApplied;
    private bool mobileOnboardingUiReleased;
    private bool connectedDeviceNameInputEdited;
    private bool connectedDeviceNameFetching;
    private bool lastRenderedConnectingSelected;
    /// <summary>
    /// Starts on Welcome, so IsNotificationToastHomeActive stays false until currentPage is set to
    /// Home.
    /// </summary>
    private Page currentPage = Page.Welcome;
    private bool reconnectScanUsesSavedPreferences;
    private bool appliedFullscreenPreference;
    private bool appliedAndroidSystemBarStyle;
    private bool lastAppliedAndroidShouldClearFullscreen;
    private bool lastAppliedAndroidStatusBarEnabled;
    private bool lastAppliedAndroidNavigationBarEnabled;
    private bool lastAppliedAndroidDarkStatusBarIcons;
    private bool lastAppliedAndroidDarkNavigationBarIcons;
    private bool lastAppliedAndroidDrawStatusBarBackgroundForEdgeToEdge;
    private int lastAppliedAndroidStatusBarColor;
    private int lastAppliedAndroidNavigationBarColor;
    private bool pendingBluetoothSettingReturn;
    private bool pendingLocationSettingReturn;
    private bool pendingPermissionSettingsReturn;

    /// <summary>
    /// Static so that code holding no reference to the controller can query it. Each of the three
    /// properties returns false when no controller has registered itself in activeInstance.
    /// </summary>
    public static bool SuppressGlobalAppLoadingForMobileOnboarding
    {
        get
        {
            // The && short-circuits. When activeInstance is null, the instance method is never
            // called, and the property yields false instead of throwing.
            return activeInstance != null && activeInstance.ShouldSuppressGlobalAppLoadingForMobileOnboarding();
        }
    }

    public static bool SuppressSharedAutoReconnectForMobileOnboarding
    {
        get
        {
            // Same pattern as above: a null activeInstance gives false without calling the
            // instance method.
            return activeInstance != null && activeInstance.ShouldSuppressSharedAutoReconnectForMobileOnboarding();
        }
    }

    public static bool SuppressSharedPostConnectDeviceSettingsForMobileOnboarding
    {
        get
        {
            // Same pattern again: a null activeInstance gives false without calling the instance
            // method.
            return activeInstance != null && activeInstance.ShouldSuppressSharedPostConnectDeviceSettingsForMobileOnboarding();
        }
    }

    /// <summary>
    /// True only when every condition holds: the component is enabled on an active object, the
    /// GameObject is active in the hierarchy, the current page is Home, and the home scroll content
    /// root exists and is itself active. For example, on Home with the content root deactivated,
    /// the last check fails and the result is false.
    /// </summary>
    public bool IsNotificationToastHomeActive
    {
        get
        {
            return isActiveAndEnabled
                && gameObject.activeInHierarchy
                && currentPage == Page.Home
                && homeScrollContentRootRect != null
                && homeScrollContentRootRect.gameObject.activeInHierarchy;
        }
    }

    public Transform NotificationToastLayoutParent
    {
        get
        {
            // Returns the home scroll content root only while IsNotificationToastHomeActive is
            // true, and null in every other case. A null result therefore means there is currently
            // no home host for a toast.
            return IsNotificationToastHomeActive ? homeScrollContentRootRect : null;
        }
    }

    public int NotificationToastSiblingIndex
    {
        get
        {
            // Always 0, the first child position under NotificationToastLayoutParent. A toast
            // given this index is placed before the parent's existing children in hierarchy order.
            return 0;
        }
    }

    /// <summary>
    /// Runs once when Unity loads the component. The order of steps is: scene check first, then
    /// display setup, then static registration, then initialization.
    /// </summary>
    private void Awake()
    {
        // A copy of this controller outside the mobile scene gets no further setup in Awake.
        if (!InMobileScene())
        {
            // Disabling the component stops Unity from calling Start and per-frame callbacks on
            // it. The return also skips registration, so activeInstance is never pointed at a
            // controller outside the mobile scene.
            enabled = false;
            return;
        }

        // Fullscreen, system bar and frame pacing setup run before InitializeIfNeeded, so the
        // display configuration is applied before initialization starts.
        ApplyMobileFullscreenPreference();
        ApplyAndroidSystemBarStyle();
        ApplyMobileFramePacing();
        // Registered before InitializeIfNeeded so that the static Suppress properties already
        // resolve to this controller while initialization runs, rather than returning false for
        // lack of an instance.
        activeInstance = this;
        InitializeIfNeeded();
    }
}
