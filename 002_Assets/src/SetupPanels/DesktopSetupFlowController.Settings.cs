/*
 * Holds the desktop setup flow's Inspector configuration and its private runtime state, with each
 * group under a Header attribute. The groups are feature switches, flow targets, connection and
 * firmware timing, visibility toggles, on-screen text and layout sizes. Unity fills the serialized
 * fields from the saved scene or prefab, so the initializers only take effect on a freshly added
 * component or a field not yet saved. The private fields at the end are not serialized and start
 * from their initializers each time the component is created.
 */
using System.Collections.Generic;
using SELDEREX;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    [Header("Features")]
    [SerializeField] private bool assemblyGuideEnabled = true;
    [SerializeField] private bool assemblyVideoStopWhenHidden = true;
    [SerializeField] private bool desktopCalibrationEnabled = true;
    /// <summary>
    /// Each card carries its own level field, so a card's position in this list and its level value
    /// are independent and can disagree.
    /// </summary>
    [SerializeField] private List<DesktopCalibrationIntensityCard> desktopCalibrationIntensityCards = new List<DesktopCalibrationIntensityCard>();

    [Header("Flow")]
    [SerializeField] private bool skipDesktopOnboardingWhenComplete = true;
    [SerializeField] private bool skipToNextScreenWhenUpToDate = true;
    /// <summary>
    /// Both targets default to the same DesktopSetupState value; they only diverge when set
    /// differently in the Inspector.
    /// </summary>
    [SerializeField] private DesktopSetupState stateAfterUpToDate = DesktopSetupState.QuariraConnected;
    [SerializeField] private DesktopSetupState nextStateAfterUpdateCheck = DesktopSetupState.QuariraConnected;
    [SerializeField] private bool showFailureOnTimeout = true;
    [SerializeField] private bool useLightweightDeviceNameFetchOnOnboarding = true;
    /// <summary>
    /// Plain int with no Min attribute, so the Inspector will accept zero or a negative step count.
    /// </summary>
    [SerializeField] private int onboardingProgressTotalSteps = 5;

    [Header("Connection")]
    [SerializeField] private bool manualBleSelectionEnabled = true;
    [SerializeField] private bool useManualBleSelectionForReconnectFallback = true;
    [SerializeField] private bool showUsbFallbackDetectedDeviceRow = true;
    [SerializeField] private bool useUsbFallbackWhenBleUnavailable = true;
    [SerializeField] private bool useUsbFallbackWhenBluetoothDeclined = true;
    [SerializeField] private bool disconnectConnectedDesktopDeviceBeforeNewConnect = true;
    [SerializeField] private bool openWindowsBluetoothSettingsOnPrompt = true;
    /// <summary>
    /// ms-settings:bluetooth is the Windows URI scheme for the Bluetooth page of the Settings app.
    /// Keeping it as a serialized string lets another settings page be chosen without code changes.
    /// </summary>
    [SerializeField] private string windowsBluetoothSettingsUri = "ms-settings:bluetooth";
    /// <summary>
    /// All durations below are in seconds and have no Min attribute. The serial-only connect
    /// defaults to a shorter budget (20 s) than the general connect (30 s).
    /// </summary>
    [SerializeField] private float connectTimeoutSeconds = 30f;
    [SerializeField] private float serialOnlyConnectTimeoutSeconds = 20f;
    [SerializeField] private float demoModeRetryDelaySeconds = 3f;
    [SerializeField] private float desktopDeviceSwitchDisconnectSettleSeconds = 0.5f;
    [SerializeField] private float desktopDeviceSwitchDisconnectTimeoutSeconds = 3f;
    [SerializeField] private float initDelaySeconds = 0.5f;
    [SerializeField] private float manualBlePairedMinimumSeconds = 1.5f;

    [Header("Device Metadata")]
    [SerializeField] private int deviceNameMaxLength = 6;
    [SerializeField] private float deviceNameFetchTimeoutSeconds = 15f;
    [SerializeField] private float firmwareVersionTimeoutSeconds = 10f;
    /// <summary>
    /// Color32 converts implicitly to Color by dividing each byte by 255, so 232, 234, 242 becomes
    /// roughly 0.91, 0.92, 0.95 with alpha 1.
    /// </summary>
    [SerializeField] private Color deviceNameInputFetchingColor = new Color32(232, 234, 242, 255);

    [Header("Firmware Update")]
    [SerializeField] private float firmwareUpdateCompleteDisplaySeconds = 2f;
    /// <summary>
    /// The 90 s overall restart budget is six times the 15 s per-attempt connect timeout at the
    /// default values.
    /// </summary>
    [SerializeField] private float firmwareRestartReconnectTimeoutSeconds = 90f;
    [SerializeField] private float firmwareRestartConnectAttemptTimeoutSeconds = 15f;
    [SerializeField] private float firmwareRestartMinimumVisibleSeconds = 3f;
    [SerializeField] private float firmwareRestartMetadataTimeoutSeconds = 10f;
    [SerializeField] private string internalFirmwareUrl = string.Empty;
    [SerializeField] private string externalFirmwareUrl = string.Empty;
    [SerializeField] private string firmwareAuthUser = string.Empty;
    [SerializeField] private string firmwareAuthPassword = string.Empty;

    [Header("Visibility")]
    [SerializeField] private bool showConnectButtonOnBase = true;
    [SerializeField] private bool showActionsSecondaryOnBase = true;
    [SerializeField] private bool showDeviceNameOnPersonalize = true;
    [SerializeField] private bool showRightActionsPrimaryOnPersonalize = true;
    [SerializeField] private bool showButtons2OnPermissions = true;
    [SerializeField] private bool showDfuCheckOnChecking = true;
    [SerializeField] private bool showActionsPrimaryConnectOnNoNetwork = true;

    [Header("Copy Behavior")]
    [SerializeField] private bool keepBaseCopyWhileConnecting = false;
    [SerializeField] private bool keepPermissionsCopyOnNoNetwork = false;

    [Header("Connection Copy")]
    [SerializeField] private string manualBleSelectionTitle = "Select your Quarira";
    [SerializeField] private string manualBleSelectionDescription = "Make sure your Quarira is turned on and nearby, then choose it from the list.";
    [SerializeField] private string manualBleSelectionStatusTitle = "Searching for devices";
    [SerializeField] private string manualBleSelectionStatusDescription = "Nearby Quarira devices will appear in the list.";
    [SerializeField] private string manualBlePairingStatusTitle = "Connecting...";
    [SerializeField] private string manualBlePairingStatusDescription = "Keep your Quarira nearby while it connects.";
    [SerializeField] private string manualBlePairedStatusTitle = "Connected";
    [SerializeField] private string manualBlePairedStatusDescription = "Getting your Quarira ready...";
    [SerializeField] private string detectedDevicesHeading = "Detected Devices";
    [SerializeField] private string usbFallbackDetectedDeviceName = "USB Serial";
    [SerializeField] private string bluetoothDeclineUsbFallbackButtonText = "Connect with USB";
    [SerializeField] private string serialOnlyNoPortsTitle = "No USB connection found";
    [SerializeField] private string serialOnlyNoPortsDescription = "Connect your Quarira to this computer with a USB-C cable, make sure it is turned on, then try again.";
    [SerializeField] private string serialOnlyConnectFailedTitle = "We couldn't connect over USB";
    [SerializeField] private string serialOnlyConnectFailedDescription = "Unplug the USB-C cable, plug it back in, make sure your Quarira is turned on, then try again.";

    [Header("Setup Copy")]
    [SerializeField] private string permissionsTitle = "Stay in the loop";
    [SerializeField] private string permissionsDescription = "Allow notifications so Quarira can tell you about firmware updates and device alerts.";
    [SerializeField] private string firmwareRestartTitle = "Restarting your device...";
    [SerializeField] private string firmwareRestartDescription = "This should take a couple seconds.";

    [Header("Assembly Guide Copy")]
    [SerializeField] private string assemblyGuideLinkDefaultText = "Assembly Guide";
    [SerializeField] private string assemblyRecommendationsTitle = "Whew!";
    [SerializeField] private string assemblyRecommendationsSubtitle = "You got everything assembled, but before you go...";
    [SerializeField] private string assemblyRecommendationsHeading = "Recommendations:";
    [SerializeField] private string assemblyRecommendationsDescription = "You got everything assembled. Adjust the stand one knob at a time, clip the USB-C cable to the stand arms, and keep your Quarira in your direct line of smell.";
    /// <summary>
    /// Three items by default, but the count is not fixed, since the Inspector can add or remove
    /// entries.
    /// </summary>
    [SerializeField] private string[] assemblyRecommendationItems = new string[]
    {
        "When adjusting the stand, loosen only one knob at a time to make final adjustments.",
        "Included wire management clips snap on to stand arms and go over USB C cable.",
        "We recommend sliding the Stand’s legs under your keyboard so that your Quarira is in your direct line of smell."
    };

    [Header("Layout")]
    [SerializeField] private float assemblyGuideTextDownOffset = AssemblyGuideTextGroupTopOffset;
    [SerializeField] private Vector2 detectedDevicesPreferredSize = new Vector2(472f, 240f);
    [SerializeField] private float detectedDevicesTopGap = 24f;
    [SerializeField] private float detectedDevicesHeaderGap = 12f;
    [SerializeField] private float detectedDevicesBottomPadding = 24f;
    [SerializeField] private float detectedDevicesRowGap = 8f;

    /// <summary>
    /// The calibration level starts at the DesktopCalibrationDefaultIntensityLevel constant on
    /// every new instance, regardless of any earlier session.
    /// </summary>
    private int desktopCalibrationSelectedIntensityLevel = DesktopCalibrationDefaultIntensityLevel;
    /// <summary>
    /// -1 lies outside any valid list index.
    /// </summary>
    private int selectedDetectedDeviceIndex = -1;
    private string bleConnectionFailureReason = string.Empty;
    /// <summary>
    /// A negative time, which no Unity time reading since startup can equal.
    /// </summary>
    private float firmwareRestartConnectAttemptStartedAt = -1f;
    /// <summary>
    /// readonly fixes these instances for the component's lifetime: their contents can change, but
    /// the fields cannot be pointed at new objects.
    /// </summary>
    private readonly QuariraFirmwareRestartRecoverySession firmwareRestartRecovery = new QuariraFirmwareRestartRecoverySession();
    private readonly List<CrossPlatformDevice> discoveredBleDevices = new List<CrossPlatformDevice>();
    /// <summary>
    /// The HashSet holds each key string at most once, while the list beside it keeps insertion
    /// order and accepts duplicates.
    /// </summary>
    private readonly HashSet<string> discoveredBleDeviceKeys = new HashSet<string>();
    private readonly List<MobileDetectedDeviceRowView> detectedDeviceRows = new List<MobileDetectedDeviceRowView>();
    private readonly List<Text> assemblyRecommendationBodyTexts = new List<Text>();
    private readonly Dictionary<string, VideoClip> assemblyGuideVideoCache = new Dictionary<string, VideoClip>();
    private readonly Dictionary<string, Sprite> desktopCalibrationSpriteCache = new Dictionary<string, Sprite>();
}
