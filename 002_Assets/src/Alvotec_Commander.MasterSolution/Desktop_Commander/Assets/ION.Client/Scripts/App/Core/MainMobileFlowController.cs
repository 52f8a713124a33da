/*
 * Holds the static design constants for the mobile flow: scene lookup paths, colors, sizes and the
 * ordered assembly-guide slide table, plus small holder classes that keep references to UI pieces.
 * MobilePreferencesRuntimeView builds a preferences screen at runtime under a given parent. It has
 * one root with three stretched pages: main, device settings and app preferences. The constructor
 * creates the root and pages first, then measures the root's width and derives the content lane
 * from it, then builds the pages, and finally hides everything. SetVisible then picks which page
 * shows. NeedsRebuildForCurrentWidth reports when the measured width has drifted from the one the
 * pages were built for. Dispose cancels any active feedback submit before destroying the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DG.Tweening;
using MPUIKIT;
using Newtonsoft.Json;
using NativeFilePickerNamespace;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Each path array names the same screen under both roots listed in CanvasRootPaths, "Canvas"
    /// and "GameObject". The Scent Lab and BLE arrays below follow the same two-entry pattern.
    /// </summary>
    private static readonly string[] HomePaths = new string[] { "Canvas/Mobile Screen Home Screen - with", "GameObject/Mobile Screen Home Screen - with" };
    private static readonly string[] ScentLabPaths = new string[] { "Canvas/Mobile Screen Scent Lab - 022720", "GameObject/Mobile Screen Scent Lab - 022720" };
    private static readonly string[] BlePaths = new string[] { "Canvas/Mobile BLE Scanning & Device Sel", "GameObject/Mobile BLE Scanning & Device Sel" };
    private static readonly string[] CanvasRootPaths = new string[] { "Canvas", "GameObject" };
    /// <summary>
    /// Fallback page size in design units. The 375 width equals the PageWidth constant of the
    /// preferences view below.
    /// </summary>
    private static readonly Vector2 DefaultMobilePageSize = new Vector2(375f, 786f);
    /// <summary>
    /// Color32 components are bytes from 0 to 255 and convert implicitly to Color's 0 to 1 floats.
    /// For example, 239 becomes about 0.937, and an alpha of 255 becomes fully opaque 1.0.
    /// </summary>
    private static readonly Color MobileNotificationUnreadIndicatorColor = new Color32(239, 68, 68, 255);
    private static readonly Color MobileTopNavigationNotificationFillColor = new Color32(238, 232, 255, 255);
    private static readonly Color MobileTopNavigationNotificationOutlineColor = new Color32(155, 124, 255, 255);
    private static readonly Color MobileTopNavigationNotificationIconColor = new Color32(30, 32, 48, 255);
    /// <summary>
    /// The close icon is 20 units smaller than its button on each axis: 44 against 24.
    /// </summary>
    private static readonly Vector2 AssemblyGuideCloseButtonVisualSize = new Vector2(44f, 44f);
    private static readonly Vector2 AssemblyGuideCloseIconVisualSize = new Vector2(24f, 24f);
    /// <summary>
    /// Each size and offset pair below is passed to the slides in the table. The default pair goes
    /// to the five stand slides and the device intro. The drawer pair goes to the drawer and
    /// sticker steps. The cassette pair covers prongs through stand adjustment. The distance pair
    /// is used only by the distance step.
    /// </summary>
    private static readonly Vector2 AssemblyGuideDefaultImageSize = new Vector2(727f, 534f);
    private static readonly Vector2 AssemblyGuideDefaultImageOffset = new Vector2(11f, -8f);
    private static readonly Vector2 AssemblyGuideDrawerImageSize = new Vector2(591f, 434f);
    private static readonly Vector2 AssemblyGuideDrawerImageOffset = new Vector2(34f, 29f);
    private static readonly Vector2 AssemblyGuideCassetteImageSize = new Vector2(556f, 408f);
    private static readonly Vector2 AssemblyGuideCassetteImageOffset = new Vector2(23.5f, 16f);
    private static readonly Vector2 AssemblyGuideDistanceImageSize = new Vector2(583f, 428f);
    private static readonly Vector2 AssemblyGuideDistanceImageOffset = new Vector2(37f, 6f);
    private static readonly string[] AssemblyGuideIntroItems = new string[] { "Quarira", "Cassette" };
    /// <summary>
    /// Three tip sentences. They sit beside the final slide, whose layout is RecommendationList and
    /// whose own body text is empty.
    /// </summary>
    private static readonly string[] AssemblyGuideRecommendationItems = new string[]
    {
        "When adjusting the stand, loosen only one knob at a time to make final adjustments.",
        "Included wire management clips snap on to stand arms and go over USB C cable.",
        "We recommend sliding the Stand’s legs under your keyboard so that your Quarira is in your direct line of smell."
    };
    private static readonly Color TopSafeAreaFillFallbackColor = new Color32(250, 251, 253, 255);
    private static readonly Vector2 CassetteExitButtonVisualSize = new Vector2(32f, 32f);
    private static readonly Vector2 CassetteExitIconVisualSize = new Vector2(20f, 20f);
    private static readonly Color ConnectedPageBackgroundColor = new Color32(242, 243, 247, 255);
    private static readonly Color ConnectedCardColor = Color.white;
    private static readonly Color ConnectedInnerCardColor = new Color32(248, 249, 252, 255);
    private static readonly Color ConnectedBorderColor = new Color32(210, 214, 228, 255);
    private static readonly Color ConnectedTextPrimaryColor = new Color32(30, 32, 48, 255);
    private static readonly Color ConnectedTextSecondaryColor = new Color32(63, 67, 84, 255);
    private static readonly Color ConnectedTextTertiaryColor = new Color32(109, 115, 136, 255);
    private static readonly Color ConnectedSuccessColor = new Color32(47, 163, 107, 255);
    private static readonly Color ConnectedProgressTrackColor = new Color32(250, 251, 253, 255);
    private static readonly Color ConnectedProgressFillColor = new Color32(154, 161, 184, 255);
    private static readonly Color ConnectedButtonColor = new Color32(246, 243, 255, 255);
    private static readonly Color ConnectedButtonBorderColor = new Color32(194, 173, 255, 255);
    private static readonly Color ConnectedInputDisabledColor = new Color32(232, 234, 242, 255);
    private static readonly Color ConnectedSuccessFillColor = new Color32(79, 178, 134, 255);
    private static readonly Color AllDoneCircleColor = new Color32(235, 235, 240, 255);
    private static readonly Color AllDoneCheckColor = new Color32(169, 139, 255, 255);
    private static readonly Color DeviceBackdropPurpleColor = new Color32(211, 202, 226, 255);
    private static readonly Color DeviceBackdropNeutralColor = new Color32(235, 236, 244, 255);
    private static readonly Color ErrorCardColor = new Color32(253, 236, 236, 255);
    private static readonly Color ErrorBorderColor = new Color32(187, 27, 27, 255);
    private static readonly Color ErrorTextColor = new Color32(62, 10, 10, 255);
    private static readonly Color NotificationScrimColor = new Color(0f, 0f, 0f, 0.5f);
    private static readonly Color AndroidPromptTextColor = new Color32(33, 33, 33, 255);
    private static readonly Color AndroidPromptActionColor = new Color32(0, 114, 240, 255);
    private static readonly Color AndroidPromptStrokeColor = new Color32(224, 224, 224, 255);
    private static readonly Color UpdateProgressTrackColor = new Color32(242, 243, 247, 255);
    private static readonly Color PermissionAccentColor = new Color32(155, 124, 255, 255);
    private static readonly Color AndroidPromptOutlineColor = new Color32(121, 116, 126, 255);
    private static readonly Color ErrorActionColor = new Color32(225, 45, 45, 255);
    /// <summary>
    /// Fifteen slides in display order. The fifth argument grows with the body length: 48 for
    /// one-line steps, 72 or 96 for longer ones, and 216 for the power-on step with its tip. The
    /// sixth argument cycles 0 to 4 three times across the table. Only the first slide passes true
    /// for the first flag. The last slide is the only one passing false for the second flag, and it
    /// has a null image key and zero size and offset. The last argument repeats the image key on
    /// three cassette slides and is null elsewhere.
    /// </summary>
    private static readonly MobileAssemblyGuideSlide[] AssemblyGuideSlides = new MobileAssemblyGuideSlide[]
    {
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Desktop Stand Assembly", "stand", "Let’s get your Quarira set up. First we’ll assemble the Desktop Stand, included in your Quarira order.", 72f, 0, true, true, AssemblyGuideDefaultImageSize, AssemblyGuideDefaultImageOffset, MobileAssemblyGuideBodyLayout.StandardText, null),
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Desktop Stand Assembly", "legs", "<b>Step 1.</b> Open the Stand Legs to your preference.", 48f, 1, false, true, AssemblyGuideDefaultImageSize, AssemblyGuideDefaultImageOffset, MobileAssemblyGuideBodyLayout.StandardText, null),
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Desktop Stand Assembly", "arms", "<b>Step 2.</b> The arms will adjust freely until fastened.", 48f, 2, false, true, AssemblyGuideDefaultImageSize, AssemblyGuideDefaultImageOffset, MobileAssemblyGuideBodyLayout.StandardText, null),
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Desktop Stand Assembly", "knobs", "<b>Step 3.</b> Fasten the arms by turning the knobs clockwise.", 48f, 3, false, true, AssemblyGuideDefaultImageSize, AssemblyGuideDefaultImageOffset, MobileAssemblyGuideBodyLayout.StandardText, null),
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Desktop Stand Assembly", "adjustments", "<b>Step 4.</b> Make any necessary final adjustments.", 48f, 4, false, true, AssemblyGuideDefaultImageSize, AssemblyGuideDefaultImageOffset, MobileAssemblyGuideBodyLayout.StandardText, null),
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Quarira Set Up", "device", string.Empty, 110f, 0, false, true, AssemblyGuideDefaultImageSize, AssemblyGuideDefaultImageOffset, MobileAssemblyGuideBodyLayout.OrderedList, null),
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Quarira Set Up", "open_close_drawer", "<b>Step 1.</b> Open the drawer by sliding the top away from the Power Button. This is where your Cassette will be inserted and removed.", 72f, 1, false, true, AssemblyGuideDrawerImageSize, AssemblyGuideDrawerImageOffset, MobileAssemblyGuideBodyLayout.StandardText, null),
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Quarira Set Up", "sticker", "<b>Step 2.</b> Remove your Cassette from its sealed package and peel off the attached sticker. Scent will not release from your device without doing this.", 96f, 2, false, true, AssemblyGuideDrawerImageSize, AssemblyGuideDrawerImageOffset, MobileAssemblyGuideBodyLayout.StandardText, null),
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Quarira Set Up", "sticker_prongs", "<b>Step 3.</b> Note the prongs on the Cassette. These should be placed into your Quarira's insertion slots.", 72f, 3, false, true, AssemblyGuideCassetteImageSize, AssemblyGuideCassetteImageOffset, MobileAssemblyGuideBodyLayout.StandardText, "sticker_prongs"),
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Quarira Set Up", "insert_push_down", "<b>Step 4.</b> Once inserted, gently push down until the Cassette is laid flat.", 48f, 4, false, true, AssemblyGuideCassetteImageSize, AssemblyGuideCassetteImageOffset, MobileAssemblyGuideBodyLayout.StandardText, "insert_push_down"),
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Quarira Set Up", "insert_close_drawer", "<b>Step 5.</b> Close the drawer by rotating it upwards and sliding it back into place.", 48f, 0, false, true, AssemblyGuideCassetteImageSize, AssemblyGuideCassetteImageOffset, MobileAssemblyGuideBodyLayout.StandardText, "insert_close_drawer"),
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Quarira Set Up", "power_on", "<b>Step 6.</b> Let’s check out the back side of your Quarira. There is a Power Button and a USB-C port for wired connection and charging. Power your Quarira On/Off by pressing and holding the Power Button for 2 seconds.\n\n<b>Tip:</b> The Quarira holds 2 hours of wireless game play per full charge.", 216f, 1, false, true, AssemblyGuideCassetteImageSize, AssemblyGuideCassetteImageOffset, MobileAssemblyGuideBodyLayout.StandardText, null),
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Quarira Set Up", "stand_adjustment", "<b>Step 7.</b> Place your Quarira on the Stand’s magnetic mount. Adjust the device angle for your set up and height.", 72f, 2, false, true, AssemblyGuideCassetteImageSize, AssemblyGuideCassetteImageOffset, MobileAssemblyGuideBodyLayout.StandardText, null),
        new MobileAssemblyGuideSlide("Let’s put stuff together", "Quarira Set Up", "distance", "<b>Step 8.</b> Your Quarira should be about 9-12 inches away, pointing towards your nose for the best scent experience.", 72f, 3, false, true, AssemblyGuideDistanceImageSize, AssemblyGuideDistanceImageOffset, MobileAssemblyGuideBodyLayout.StandardText, null),
        new MobileAssemblyGuideSlide("Whew!", "You got everything assembled, but before you go...", null, string.Empty, 246f, 4, false, false, Vector2.zero, Vector2.zero, MobileAssemblyGuideBodyLayout.RecommendationList, null)
    };

    /// <summary>
    /// Static, so one value is shared across all instances. It starts at 1 and can be assigned only
    /// from inside this class.
    /// </summary>
    public static float GlobalIntensityScalar { get; private set; } = 1f;
    /// <summary>
    /// Groups the rect hosting a video, its player, and a playing flag, so all three can be kept
    /// and checked together.
    /// </summary>
    private sealed class CalibrationPositioningVideoBinding
    {
        public RectTransform hostRect;
        public AssemblyGuideVideoPlayer player;
        public bool playing;
    }
    /// <summary>
    /// Keeps the widgets of one detected-device row (label, action button, spinner, check mark and
    /// row view) so a row's state can be updated without searching the hierarchy.
    /// </summary>
    private sealed class Row
    {
        public TMP_Text name;
        public Button action;
        public GameObject spinner;
        public GameObject check;
        public MobileDetectedDeviceRowView view;
    }

    private sealed class BottomNavigationItem
    {
        public Image icon;
        public TMP_Text label;
        /// <summary>
        /// Nullable, so a navigation item may carry no page.
        /// </summary>
        public Page? selectedPage;
    }

    /// <summary>
    /// Keeps the moving indicator rect together with the three bottom navigation buttons it sits
    /// beside.
    /// </summary>
    private sealed class BottomNavigationIndicator
    {
        public RectTransform indicator;
        public Button homeButton;
        public Button scentLabButton;
        public Button preferencesButton;
    }

    private sealed partial class MobilePreferencesRuntimeView
    {
        /// <summary>
        /// Design width in units. It matches DefaultMobilePageSize.x on the outer class.
        /// </summary>
        private const float PageWidth = 375f;
        private const float FigmaPreferencesFrameHeight = 778f;
        private const float SceneTopNavigationDesignHeight = 72f;
        private const float SceneBottomNavigationDesignHeight = 98f;
        private const float MainPreferencesContentHeight = 586f;
        private const float SwitchTrackWidth = 53f;
        private const float SwitchTrackHeight = 33f;
        private const float SwitchKnobSize = 27f;
        private const float SwitchKnobInset = 4f;
        /// <summary>
        /// 343 is the design width minus the 16-unit inset on each side: 375 − 2 × 16 = 343.
        /// </summary>
        private const float DesignContentWidth = 343f;
        private const float ContentSideInset = 16f;
        private const float MinimumContentWidth = 300f;
        /// <summary>
        /// The latest-firmware block is 48 units tall collapsed and 189 expanded, a difference of
        /// 141.
        /// </summary>
        private const float FirmwareLatestCollapsedHeight = 48f;
        private const float FirmwareLatestExpandedHeight = 189f;
        private const float FirmwareUpdateNoticeHeight = 319f;
        /// <summary>
        /// Count limits for firmware notes: 2 notes in the latest details, 4 in the update notice,
        /// and at most 8 parsed.
        /// </summary>
        private const int FirmwareLatestDetailsVisibleNoteCount = 2;
        private const int FirmwareUpdateVisibleNoteCount = 4;
        private const int FirmwareParsedReleaseNoteLimit = 8;
        private const int FirmwareBulletMaxVisibleLines = 2;
        private const int FirmwareLatestNotesMaxVisibleLines = 5;
        /// <summary>
        /// At 15 units per line, a bullet capped at FirmwareBulletMaxVisibleLines (2) spans 30
        /// units. The 18-unit minimum sits above a single 15-unit line.
        /// </summary>
        private const float FirmwareBulletFontSize = 12f;
        private const float FirmwareBulletLineHeight = 15f;
        private const float FirmwareBulletMinHeight = 18f;
        private const float FirmwareBulletGap = 8f;
        private const float FirmwareMoreChangesHeight = 16f;
        private const float FirmwareUpdateNotesTop = 40f;
        private const float FirmwareUpdateNotesBottomPadding = 14f;
        private const float FirmwareLatestNotesLineHeight = 14f;
        /// <summary>
        /// A middle dot padded with a space on each side, used between parts of the firmware detail
        /// text.
        /// </summary>
        private const string FirmwareDetailsSeparator = " · ";
        private const string PreferencesIconResourcePrefix = "DesktopPreferencesIcons/";
        /// <summary>
        /// Back reference to the controller that created this view, passed in through the
        /// constructor.
        /// </summary>
        private readonly MainMobileFlowController owner;
        /// <summary>
        /// The root and the three pages are all created in the constructor, and each page is
        /// parented under root.
        /// </summary>
        private readonly RectTransform root;
        private readonly RectTransform mainPage;
        private readonly RectTransform devicePage;
        private readonly RectTransform appPage;
        private readonly ScrollRect mainScrollRect;
        private readonly ScrollRect deviceScrollRect;
        private readonly ScrollRect appScrollRect;
        /// <summary>
        /// These three widths are readonly and set once in the constructor. A different screen
        /// width therefore needs a new view, which NeedsRebuildForCurrentWidth detects.
        /// </summary>
        private readonly float pageWidth;
        private readonly float contentWidth;
        private readonly float contentLeft;

        private TMP_Text mainDeviceNameText;
        private TMP_Text mainDeviceDetailText;
        private MPImageBasic mainBadgeImage;
        private TMP_Text mainBadgeText;
        private TMP_Text mainStatusText;
        private TMP_Text mainTopDeviceNameText;
        private RectTransform mainTopDeviceChevronRect;
        private TMP_Text deviceTopDeviceNameText;
        private RectTransform deviceTopDeviceChevronRect;
        private TMP_Text appTopDeviceNameText;
        private RectTransform appTopDeviceChevronRect;
        private TMP_Text appUpdateBannerTitleText;
        private TMP_Text appUpdateBannerDetailText;
        private TMP_Text appStatusText;
        private TMP_Text supportIdValueText;
        private TMP_Text supportIdActionText;
        private MPImageBasic appNotificationsTrackImage;
        private RectTransform appNotificationsKnobRect;
        private MPImageBasic appProductUpdatesTrackImage;
        private RectTransform appProductUpdatesKnobRect;
        private MPImageBasic appContentUpdatesTrackImage;
        private RectTransform appContentUpdatesKnobRect;
        private MPImageBasic appNewsTrackImage;
        private RectTransform appNewsKnobRect;
        private MPImageBasic appAnalyticsTrackImage;
        private RectTransform appAnalyticsKnobRect;
        private MPImageBasic appCrashReportsTrackImage;
        private RectTransform appCrashReportsKnobRect;
        private TMP_InputField feedbackWhatHappenedInput;
        private TMP_InputField feedbackStepsInput;
        private TMP_Text feedbackWhatCounterText;
        private TMP_Text feedbackStepsCounterText;
        private Button feedbackSubmitButton;
        private MPImageBasic feedbackSubmitImage;
        private Graphic feedbackSubmitIconGraphic;
        private TMP_Text feedbackSubmitText;
        private MPImageBasic feedbackSystemInfoCheckboxImage;
        private TMP_Text feedbackSystemInfoCheckText;
        private TMP_Text firmwareValueText;
        private TMP_Text firmwareDetailText;
        private TMP_Text deviceNameValueText;
        private TMP_Text deviceVersionValueText;
        private TMP_Text serialValueText;
        private TMP_Text lastConnectedValueText;
        private TMP_Text autoReconnectDetailText;
        private TMP_Text ledSummaryText;
        private TMP_Text ledDetailText;
        private TMP_Text sleepSummaryText;
        private TMP_Text sleepHelperText;
        private TMP_Text calibrationIntensityDetailText;
        private TMP_Text lastCalibrationDetailText;
        private TMP_Text deviceStatusText;
        private MPImageBasic ledPreviewOrbImage;
        private Image ledPreviewIconImage;
        private MPImageBasic autoReconnectTrackImage;
        private RectTransform autoReconnectKnobRect;
        private MPImageBasic sleepTimerTrackImage;
        private RectTransform sleepTimerKnobRect;
        /// <summary>
        /// Flags that mark firmware check, details expansion and install state.
        /// </summary>
        private bool firmwareCheckInProgress;
        private bool firmwareDetailsExpanded;
        private bool firmwareInstallInProgress;
        private QuariraFirmwareCheckResult lastFirmwareCheckResult;
        private IONUploadManager.FirmwareReleaseMetadata latestFirmwareRelease;
        private bool includeFeedbackSystemInfo = false;
        private bool supportIdLoadInProgress;
        private bool feedbackSubmitInProgress;
        /// <summary>
        /// Handles to running coroutines, kept so they can be referenced while active.
        /// </summary>
        private Coroutine feedbackSubmitRoutine;
        private Coroutine feedbackStatusDismissRoutine;
        private Coroutine supportIdCopiedRoutine;
        private int feedbackStatusRevision;
        private MobileFeedbackType feedbackType;
        private MobileFeedbackSeverity feedbackSeverity;

        /// <summary>
        /// These are public Action fields rather than events, so any holder can assign or replace
        /// them. They stay null until something assigns them.
        /// </summary>
        public Action DeviceCardPressed;
        public Action<MobileAppPreferencesAnchor> AppPreferencesAnchorPressed;
        public Action BackPressed;
        public Action FirmwareCheckPressed;
        public Action FirmwareInstallPressed;
        public Action PairNewDevicePressed;
        public Action CalibrationPressed;

        /// <summary>
        /// Lookup tables keyed by option value (LED preset, sleep minutes, calibration level,
        /// feedback type or severity). They give access to each option's image and text.
        /// </summary>
        private readonly Dictionary<QuariraLedPreset, MPImageBasic> ledChoiceImages = new Dictionary<QuariraLedPreset, MPImageBasic>();
        private readonly Dictionary<QuariraLedPreset, TMP_Text> ledChoiceTexts = new Dictionary<QuariraLedPreset, TMP_Text>();
        private readonly Dictionary<int, MPImageBasic> sleepChoiceImages = new Dictionary<int, MPImageBasic>();
        private readonly Dictionary<int, TMP_Text> sleepChoiceTexts = new Dictionary<int, TMP_Text>();
        private readonly Dictionary<int, MPImageBasic> calibrationChoiceImages = new Dictionary<int, MPImageBasic>();
        private readonly Dictionary<int, TMP_Text> calibrationChoiceTexts = new Dictionary<int, TMP_Text>();
        private readonly List<FirmwareHistoryRowBinding> firmwareHistoryRows = new List<FirmwareHistoryRowBinding>();
        /// <summary>
        /// Stores one float per app-preferences anchor.
        /// </summary>
        private readonly Dictionary<MobileAppPreferencesAnchor, float> appPreferenceAnchors = new Dictionary<MobileAppPreferencesAnchor, float>();
        private readonly Dictionary<MobileFeedbackType, MPImageBasic> feedbackTypeImages = new Dictionary<MobileFeedbackType, MPImageBasic>();
        private readonly Dictionary<MobileFeedbackType, TMP_Text> feedbackTypeTexts = new Dictionary<MobileFeedbackType, TMP_Text>();
        private readonly Dictionary<MobileFeedbackType, Graphic> feedbackTypeIconGraphics = new Dictionary<MobileFeedbackType, Graphic>();
        private readonly Dictionary<MobileFeedbackSeverity, MPImageBasic> feedbackSeverityImages = new Dictionary<MobileFeedbackSeverity, MPImageBasic>();
        private readonly Dictionary<MobileFeedbackSeverity, TMP_Text> feedbackSeverityTexts = new Dictionary<MobileFeedbackSeverity, TMP_Text>();
        /// <summary>
        /// The drafts start as empty strings rather than null.
        /// </summary>
        private string feedbackWhatDraft = string.Empty;
        private string feedbackAdditionalDraft = string.Empty;
        private string complimentWhatDraft = string.Empty;
        private string complimentAdditionalDraft = string.Empty;
        /// <summary>
        /// The app version history starts out expanded.
        /// </summary>
        private bool appVersionHistoryExpanded = true;
        private string supportId = string.Empty;

        public MobilePreferencesRuntimeView(MainMobileFlowController owner, Transform parent)
        {
            this.owner = owner;
            // The root is made first and stretched over the parent, because the width measured
            // later is taken from it.
            root = CreateUiRect("Mobile Preferences Runtime", parent);
            StretchToFill(root);
            ConfigureRuntimeRootLayout(root);
            // The root moves to the last sibling position. Unity UI draws later siblings over
            // earlier ones, so the view appears on top of the parent's other children.
            root.SetAsLastSibling();
            mainPage = CreateUiRect("Mobile Preferences Main", root);
            StretchToFill(mainPage);
            devicePage = CreateUiRect("Mobile Device Settings", root);
            StretchToFill(devicePage);
            appPage = CreateUiRect("Mobile App Preferences", root);
            StretchToFill(appPage);
            // The width is read from root after StretchToFill, so it reflects the parent's actual
            // size rather than a design constant.
            pageWidth = ResolveFullScreenLocalWidth(root);
            contentWidth = ResolveContentLaneWidth(pageWidth);
            // Centers the content lane. For example, a page width of 375 and a content width of
            // 343 give (375 − 343) × 0.5 = 16.
            contentLeft = (pageWidth - contentWidth) * 0.5f;
            // The page builders run only after pageWidth, contentWidth and contentLeft are
            // assigned, so those values are already set when the builders run.
            mainScrollRect = BuildMainPage();
            deviceScrollRect = BuildDeviceSettingsPage();
            appScrollRect = BuildAppPreferencesPage();
            // The view starts hidden. The owner must call SetVisible(true, …) to show a page.
            SetVisible(false, false, false);
        }

        /// <summary>
        /// Shows the root and picks a page. The main page shows only when both deviceSettings and
        /// appPreferences are false. resetScroll scrolls only the page the flags select.
        /// </summary>
        public void SetVisible(bool visible, bool deviceSettings, bool appPreferences, bool resetScroll = false)
        {
            // SetActive is called only when the state actually changes.
            if (root.gameObject.activeSelf != visible)
            {
                root.gameObject.SetActive(visible);
            }

            // When hiding, the three pages keep their previous active states. Only the root is
            // deactivated.
            if (!visible)
            {
                return;
            }

            mainPage.gameObject.SetActive(!deviceSettings && !appPreferences);
            devicePage.gameObject.SetActive(deviceSettings);
            appPage.gameObject.SetActive(appPreferences);
            if (deviceSettings)
            {
                // Device settings content is rebuilt before Refresh, so Refresh works on the newly
                // built rows.
                RebuildDeviceSettingsContentPreservingScroll();
            }
            Refresh();
            RefreshRuntimeRootLayout();

            // The branches are checked in order: main, then device, then app. If both flags are
            // true, only the device page is scrolled.
            if (resetScroll && !deviceSettings && !appPreferences)
            {
                ResetScrollRectToTop(mainScrollRect);
            }
            else if (resetScroll && deviceSettings)
            {
                ResetScrollRectToTop(deviceScrollRect);
            }
            else if (resetScroll && appPreferences)
            {
                ResetScrollRectToTop(appScrollRect);
            }
        }

        /// <summary>
        /// Does nothing unless both rects exist and share a parent. Otherwise root takes the
        /// sibling's current index. For example, with root at 5 and sibling at 2, root moves to 2
        /// and the sibling shifts to 3.
        /// </summary>
        public void PlaceBefore(RectTransform sibling)
        {
            if (root == null || sibling == null || sibling.parent != root.parent)
            {
                return;
            }

            root.SetSiblingIndex(sibling.GetSiblingIndex());
        }

        /// <summary>
        /// Allows 1 unit of tolerance. With 375 stored, a new width of 375.6 returns false and 390
        /// returns true. A null root returns false.
        /// </summary>
        public bool NeedsRebuildForCurrentWidth()
        {
            if (root == null)
            {
                return false;
            }

            return Mathf.Abs(ResolveFullScreenLocalWidth(root) - pageWidth) > 1f;
        }

        public void Dispose()
        {
            // The active feedback submit is reset before the root is destroyed.
            ResetActiveFeedbackSubmitForDisable();
            if (root != null)
            {
                DestroyUnityObject(root.gameObject);
            }
        }
    }
}
