/*
 * Builds a preferences screen entirely in code, under this object's transform: a header, two tabs,
 * and two scrollable panels whose sections are stacked top to bottom. Awake builds the tree once.
 * OnEnable calls HookEvents and Refresh, Update calls the hook methods and spins the banner
 * spinner, and OnDisable resets any firmware check or feedback submit still running before calling
 * UnhookEvents. Refresh writes current values into the widgets, but first rebuilds the whole tree
 * when a layout-affecting flag differs from the value used at the last build, restoring both
 * panels' scroll offsets. Section offsets recorded during the build let the public Show methods
 * jump straight to a section.
 */
using System.Collections.Generic;
using MPUIKIT;
using Newtonsoft.Json;
using NativeFilePickerNamespace;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Playables;
using UnityEngine.UI;

public partial class DesktopPreferencesController : MonoBehaviour
{
    private const string PreferencesIconResourcePrefix = "DesktopPreferencesIcons/";

    [Header("Desktop Typography")]
    [SerializeField]
    private bool applyFigmaTypographyToRuntimeText = false;
    [SerializeField]
    private TMP_FontAsset figmaInterRegularFont;
    [SerializeField]
    private TMP_FontAsset figmaInterMediumFont;
    [SerializeField]
    private TMP_FontAsset figmaInterSemiBoldFont;
    [SerializeField]
    private TMP_FontAsset figmaInterBoldFont;
    [SerializeField]
    private TMP_FontAsset figmaMontserratMediumFont;
    [SerializeField]
    private TMP_FontAsset figmaMontserratSemiBoldFont;

    private QuariraPreferencesService preferencesService;
    private SELDEREX.ConnectionManager hookedConnectionManager;
    private QuariraWebSocketBridge hookedGameLinkBridge;
    /// <summary>
    /// The binding lists point at widgets inside the built tree, so BuildIfNeeded clears them every
    /// time it destroys and recreates that tree.
    /// </summary>
    private readonly List<SwitchBinding> switchBindings = new List<SwitchBinding>();
    private readonly List<ChoiceBinding> choiceBindings = new List<ChoiceBinding>();
    private readonly List<FirmwareBulletBinding> latestFirmwareBulletBindings = new List<FirmwareBulletBinding>();
    private PreferencesTab selectedTab = PreferencesTab.DeviceSettings;
    /// <summary>
    /// Gates Refresh until the tree exists. RebuildLayoutPreservingScroll sets this to false to
    /// force BuildIfNeeded to run again.
    /// </summary>
    private bool built;
    private bool firmwareCheckInProgress;
    private Coroutine firmwareCheckRoutine;
    /// <summary>
    /// The rendered flags hold the values the current tree was built with.
    /// RebuildDynamicLayoutIfNeeded compares the live values against them to decide whether a
    /// rebuild is due.
    /// </summary>
    private bool renderedSleepTimerExpanded;
    private bool renderedShowDeviceModel;
    /// <summary>
    /// The live expand state, flipped by the toggle methods; the matching rendered flag only
    /// catches up on the next build.
    /// </summary>
    private bool firmwareHistoryExpanded;
    private bool renderedFirmwareHistoryExpanded;
    private bool appUpdateDetailsExpanded;
    private bool renderedAppUpdateDetailsExpanded;
    private string firmwareStatusOverride;
    private string firmwareDetailsOverride;
    private string connectedDeviceStatusOverride;
    private string pairNewDeviceDetailsOverride;
    private bool pairNewDeviceDetailsOverrideIsWarning;
    private bool pairNewDeviceAttemptInProgress;
    private bool explicitReconnectDeviceInitPending;

    private bool includeFeedbackSystemInfo;
    private AppFeedbackType appFeedbackType = AppFeedbackType.BugReport;
    private AppFeedbackSeverity appFeedbackSeverity = AppFeedbackSeverity.Medium;
    private readonly HashSet<string> appFeedbackTopics = new HashSet<string>();
    private TMP_InputField appFeedbackHappenedInput;
    private TMP_InputField appFeedbackExpectedInput;
    private TMP_InputField appFeedbackStepsInput;
    private string appFeedbackHappenedDraft = string.Empty;
    private string appFeedbackExpectedDraft = string.Empty;
    private string appFeedbackStepsDraft = string.Empty;
    private string appComplimentEnjoyedDraft = string.Empty;
    private string appComplimentAdditionalDraft = string.Empty;
    private IONUploadManager.FirmwareReleaseMetadata latestFirmwareRelease;
    private QuariraAppReleaseInfo.AppReleaseEntry latestAppRelease;
    private string appPreferencesStatusTitle;
    private string appPreferencesStatusDetails;

    private RectTransform deviceSettingsRoot;
    private RectTransform appPreferencesRoot;
    private ScrollRect deviceSettingsScrollRect;
    private ScrollRect appPreferencesScrollRect;

    private Button deviceSettingsTabButton;
    private Button appPreferencesTabButton;
    private Image deviceSettingsTabUnderline;
    private Image appPreferencesTabUnderline;
    private Image[] deviceSettingsTabIconImages;
    private Image[] appPreferencesTabIconImages;
    private TMP_Text deviceSettingsTabText;
    private TMP_Text appPreferencesTabText;
    private Image updateBannerBackgroundImage;
    private MPImageBasic updateBannerMarkerImage;
    private RectTransform updateBannerSpinnerRoot;
    private RectTransform updateBannerSuccessIconRoot;
    private TMP_Text updateBannerTitleText;
    private TMP_Text updateBannerDetailsText;
    private TMP_Text deviceNameValueText;
    private TMP_Text deviceModelValueText;
    private TMP_Text deviceSerialValueText;
    private TMP_Text firmwareCardVersionValueText;
    private TMP_Text firmwareDetailsTitleText;
    private TMP_Text firmwareDetailsBodyText;
    private TMP_Text latestFirmwareVersionText;
    private TMP_Text latestFirmwareTitleText;
    private TMP_Text latestFirmwareDateText;
    private TMP_Text latestFirmwareMetaText;
    private TMP_Text firmwareVersionValueText;
    private TMP_Text manufacturedValueText;
    private TMP_Text lastConnectedValueText;
    private TMP_Text connectedDeviceTitleText;
    private TMP_Text connectedDeviceDetailsText;
    private TMP_Text bridgeTitleText;
    private TMP_Text bridgeDetailsText;
    private TMP_Text bridgeStatusBadgeText;
    private TMP_Text ledModeValueText;
    private TMP_Text ledBrightnessValueText;
    private MPImageBasic ledStatusDotImage;
    private TMP_Text sleepTimerValueText;
    private TMP_Text calibrationStatusText;
    private TMP_Text calibrationIntensityValueText;
    private TMP_Text calibrationWarningText;
    private TMP_Text preferredConnectionValueText;
    private TMP_Text appColorSchemeValueText;
    private RectTransform appPreferencesStatusCard;
    private TMP_Text appPreferencesStatusTitleText;
    private TMP_Text appPreferencesStatusDetailsText;
    private TMP_Text supportIdValueText;
    private TMP_Text supportIdActionText;
    private TMP_Text appFeedbackSubmitLabelText;
    private Image appFeedbackSubmitBackgroundImage;
    private Image appFeedbackSubmitIconImage;
    private Button appFeedbackSubmitButton;
    private bool appFeedbackSubmitInProgress;
    private bool supportIdLoadInProgress;
    private string supportId;
    private Coroutine appFeedbackSubmitRoutine;
    private Coroutine supportIdCopiedRoutine;
    private Coroutine appFeedbackStatusDismissRoutine;
    private int appFeedbackStatusRevision;
    private TMP_Text restartDeviceDetailsText;
    private TMP_Text pairNewDeviceDetailsText;
    private TMP_Text factoryResetDetailsText;
    private TMP_Text regulatoryCertificationsStatusText;
    private TMP_Dropdown appColorSchemeDropdown;

    private RectTransform renameDisplayRoot;
    private RectTransform renameEditorRoot;
    private TMP_Text deviceNameDisplayText;
    private TMP_InputField deviceNameInput;
    private Button renameEditButton;
    private Button renameSaveButton;
    private Image connectedDeviceDot;
    private Image bridgeDot;
    private MPImageBasic bridgeStatusBadgeBackground;
    private Image[] bridgeStatusBadgeIconImages;
    private Button checkUpdatesButton;
    private Button reconnectButton;
    private Image reconnectButtonBackground;
    private MPImageBasic reconnectButtonOutline;
    private TMP_Text reconnectButtonLabelText;
    private Image[] reconnectButtonIconImages;
    private Button forgetSavedConnectionButton;
    /// <summary>
    /// Vertical offsets of sections inside their content roots, written during each build and read
    /// by the Show methods that scroll to a section.
    /// </summary>
    private float connectivitySectionY;
    private float calibrationSectionY;
    private float appFeedbackSectionY;
    private bool renameEditMode;

    private const float DesignedWidth = 1176f;
    private const float DesignedHeight = 828f;
    private const float ContentWidth = 760f;
    private const float AppPreferencesStatusNoticeHeight = 74f;
    private const float RowSwitchTrackWidth = 40f;
    private const float RowSwitchTrackHeight = 22f;
    private const float RowSwitchKnobSize = 18f;
    private const float FirmwareVersionReadTimeoutSeconds = 3f;
    private const float FirmwareHistoryCollapsedHeight = 62.78125f;
    private const float FirmwareHistoryExpandedHeight = 189f;
    private const float DesktopPreferencesScrollSensitivity = 48f;
    private const float FeedbackFormHeight = 885.35156f;
    private const float ComplimentFormHeight = 596.35156f;
    /// <summary>
    /// Each section height is 95 units taller than its matching form height (980.35 − 885.35 and
    /// 691.35 − 596.35).
    /// </summary>
    private const float FeedbackSectionHeight = 980.35156f;
    private const float ComplimentSectionHeight = 691.35156f;
    private const string PairNewDeviceDefaultDetails = "Connect to a different Quarira";
    private const string CalibrationWarningDefaultDetails = "For best Calibration results, ensure that your Quarira is within your line of smell, or pointed towards your nose.";
    private const string StatusSeparator = " · ";
    private const string TermsAndConditionsUrl = "https://vendor.example/pages/terms-service";
    private const string PrivacyPolicyUrl = "https://vendor.example/pages/privacy-policy";

    private void Awake()
    {
        // The service must exist before building, because the build reads SleepTimerEnabled to
        // decide the sleep timer layout.
        preferencesService = QuariraPreferencesService.EnsureInstance();
        BuildIfNeeded();
    }

    private void OnEnable()
    {
        // The instance is fetched again on every enable. Refresh returns early if Awake has not
        // built the tree yet.
        preferencesService = QuariraPreferencesService.EnsureInstance();
        HookEvents();
        Refresh();
    }

    private void Update()
    {
        // Called every frame rather than once, so hooking is retried for as long as the component
        // is active.
        HookConnectionManager();
        HookGameLinkBridge();

        if (updateBannerSpinnerRoot != null && updateBannerSpinnerRoot.gameObject.activeInHierarchy)
        {
            // Turns the spinner at 180 degrees per second; the negative z angle gives a clockwise
            // turn. It uses unscaled time, so it keeps spinning when Time.timeScale is 0, and it
            // only runs while the spinner is visible in the hierarchy.
            updateBannerSpinnerRoot.Rotate(0f, 0f, -180f * Time.unscaledDeltaTime);
        }
    }

    private void OnDisable()
    {
        // In-flight firmware and feedback work is reset before the events are unhooked.
        ResetActiveFirmwareCheckForDisable();
        ResetActiveFeedbackSubmitForDisable();
        UnhookEvents();
    }

    public void Refresh()
    {
        if (!built)
        {
            return;
        }

        // The rebuild must come first. Every later step writes into widget references that a
        // rebuild replaces, and running them earlier would update widgets that are about to be
        // destroyed.
        RebuildDynamicLayoutIfNeeded();
        ApplySelectedTabVisuals();
        RefreshDeviceValues();
        RefreshSwitches();
        RefreshChoices();
        RefreshFeedbackControls();
        RefreshAppPreferencesStatus();
    }

    private void BuildIfNeeded()
    {
        if (built)
        {
            return;
        }

        // Bindings are cleared before the children are destroyed, so no binding is left pointing
        // at a destroyed widget.
        switchBindings.Clear();
        choiceBindings.Clear();
        latestFirmwareBulletBindings.Clear();
        ClearChildren(transform);
        // The cached firmware release is loaded only when none is known, so a release already held
        // survives rebuilds. The app release, by contrast, is re-read on every build.
        if (latestFirmwareRelease == null)
        {
            latestFirmwareRelease = IONUploadManager.LoadCachedLatestFirmwareRelease();
        }
        latestAppRelease = QuariraAppReleaseInfoProvider.LatestRelease;

        RectTransform root = GetComponent<RectTransform>();
        // RectTransform and Image are added only when missing, which lets rebuilds reuse the
        // components on the root.
        if (root == null)
        {
            root = gameObject.AddComponent<RectTransform>();
        }

        Image background = GetComponent<Image>();
        if (background == null)
        {
            background = gameObject.AddComponent<Image>();
        }
        background.color = DesktopPreferencesRootBackground;
        // The background is drawn but does not take pointer raycasts.
        background.raycastTarget = false;

        // A missing service counts as "expanded". This must match the expression in
        // RebuildDynamicLayoutIfNeeded, otherwise every Refresh would see a change and rebuild.
        renderedSleepTimerExpanded = preferencesService == null || preferencesService.SleepTimerEnabled;
        renderedShowDeviceModel = ShouldShowReportedDeviceModel();
        renderedFirmwareHistoryExpanded = firmwareHistoryExpanded;
        renderedAppUpdateDetailsExpanded = appUpdateDetailsExpanded;

        BuildHeader(root);
        BuildTabs(root);
        BuildDeviceSettings(root);
        BuildAppPreferences(root);

        // Set before applying tab visuals, so a Refresh triggered from here on is no longer
        // ignored.
        built = true;
        ApplySelectedTabVisuals();
    }

    private void RebuildDynamicLayoutIfNeeded()
    {
        // The local variables shadow the fields of the same name. For example, if the sleep timer
        // was enabled at build time and is now disabled, false differs from true and the tree is
        // rebuilt. If all four values match, nothing happens.
        bool sleepTimerExpanded = preferencesService == null || preferencesService.SleepTimerEnabled;
        bool showDeviceModel = ShouldShowReportedDeviceModel();
        bool firmwareHistoryExpanded = this.firmwareHistoryExpanded;
        bool appUpdateDetailsExpanded = this.appUpdateDetailsExpanded;
        if (sleepTimerExpanded == renderedSleepTimerExpanded &&
            showDeviceModel == renderedShowDeviceModel &&
            firmwareHistoryExpanded == renderedFirmwareHistoryExpanded &&
            appUpdateDetailsExpanded == renderedAppUpdateDetailsExpanded)
        {
            return;
        }

        RebuildLayoutPreservingScroll();
    }

    private void RebuildLayoutPreservingScroll()
    {
        // A ScrollRect scrolls by moving its content's anchoredPosition, so saving these keeps
        // each panel's scroll offset. A root that did not exist yet saves Vector2.zero.
        Vector2 deviceSettingsPosition = deviceSettingsRoot != null ? deviceSettingsRoot.anchoredPosition : Vector2.zero;
        Vector2 appPreferencesPosition = appPreferencesRoot != null ? appPreferencesRoot.anchoredPosition : Vector2.zero;

        built = false;
        BuildIfNeeded();

        if (deviceSettingsRoot != null)
        {
            deviceSettingsRoot.anchoredPosition = deviceSettingsPosition;
        }

        if (appPreferencesRoot != null)
        {
            appPreferencesRoot.anchoredPosition = appPreferencesPosition;
        }
    }

    private void ToggleFirmwareHistoryExpanded()
    {
        // The rebuild is called directly, and then Refresh runs. Refresh's own check finds nothing
        // to do because the new build has already copied the flag into its rendered counterpart.
        firmwareHistoryExpanded = !firmwareHistoryExpanded;
        RebuildLayoutPreservingScroll();
        Refresh();
    }

    private void ToggleAppUpdateDetailsExpanded()
    {
        appUpdateDetailsExpanded = !appUpdateDetailsExpanded;
        RebuildLayoutPreservingScroll();
        Refresh();
    }

    private void BuildHeader(RectTransform root)
    {
        // A sprite icon is tried first. Only when it comes back null is a bordered box with a
        // drawn cog built in its place.
        if (AddPreferencesIconSprite(root, "Preferences Icon Container", "preferences_header_icon", new Vector2(40f, 40f), new Vector2(32f, 28f), Color.white) == null)
        {
            RectTransform iconContainer = CreateRect("Preferences Icon Container", root, new Vector2(40f, 40f), new Vector2(32f, 28f));
            MPImageBasic iconSurface = AddRoundedRectImage(iconContainer.gameObject, HeaderIconSurface, 2f);
            iconSurface.OutlineWidth = 1f;
            iconSurface.OutlineColor = new Color32(154, 163, 190, 255);
            CreateHeaderCogIcon(iconContainer);
        }

        RectTransform title = CreateText("Desktop Header Preferences", root, "Preferences", 20f, TextPrimary, FontStyles.Bold, DesktopTypographyWeight.Regular).rectTransform;
        SetTopLeft(title, 315f, 27f, 84f, 27f);

        RectTransform subtitle = CreateText("Preferences Header Details", root, "Manage your app preferences and device configuration", 12f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular).rectTransform;
        SetTopLeft(subtitle, 420f, 18f, 84f, 56f);
    }

    private void CreateHeaderCogIcon(RectTransform parent)
    {
        // The cog is eight 2×4 strokes (four on the axes and four rotated ±45°), plus a ring and a
        // filled center dot.
        AddIconStroke(parent, "Cog Tooth Top", HeaderIconStroke, new Vector2(19f, 10f), new Vector2(2f, 4f));
        AddIconStroke(parent, "Cog Tooth Bottom", HeaderIconStroke, new Vector2(19f, 26f), new Vector2(2f, 4f));
        AddIconStroke(parent, "Cog Tooth Left", HeaderIconStroke, new Vector2(10f, 19f), new Vector2(4f, 2f));
        AddIconStroke(parent, "Cog Tooth Right", HeaderIconStroke, new Vector2(26f, 19f), new Vector2(4f, 2f));

        Image upperLeft = AddIconStroke(parent, "Cog Tooth Upper Left", HeaderIconStroke, new Vector2(13f, 13f), new Vector2(2f, 4f));
        upperLeft.rectTransform.localEulerAngles = new Vector3(0f, 0f, -45f);
        Image upperRight = AddIconStroke(parent, "Cog Tooth Upper Right", HeaderIconStroke, new Vector2(25f, 13f), new Vector2(2f, 4f));
        upperRight.rectTransform.localEulerAngles = new Vector3(0f, 0f, 45f);
        Image lowerLeft = AddIconStroke(parent, "Cog Tooth Lower Left", HeaderIconStroke, new Vector2(13f, 25f), new Vector2(2f, 4f));
        lowerLeft.rectTransform.localEulerAngles = new Vector3(0f, 0f, 45f);
        Image lowerRight = AddIconStroke(parent, "Cog Tooth Lower Right", HeaderIconStroke, new Vector2(25f, 25f), new Vector2(2f, 4f));
        lowerRight.rectTransform.localEulerAngles = new Vector3(0f, 0f, -45f);

        // The ring fill has zero alpha, so only its 1.5-unit outline shows.
        MPImageBasic ring = AddCircleImage(CreateRect("Icon Cog Ring", parent, new Vector2(14f, 14f), new Vector2(13f, 13f)).gameObject, new Color(1f, 1f, 1f, 0f));
        ring.OutlineWidth = 1.5f;
        ring.OutlineColor = HeaderIconStroke;
        AddCircleImage(CreateRect("Icon Cog Center", parent, new Vector2(4f, 4f), new Vector2(18f, 18f)).gameObject, HeaderIconStroke);
    }

    private void BuildTabs(RectTransform root)
    {
        RectTransform tabList = CreateRect("Preferences Tab List", root, new Vector2(1144f, 45f), new Vector2(32f, 97f));

        // The device tab spans x 0–170 and the app tab spans x 184–372, which leaves a 14-unit
        // gap. Both tabs sit inside the 1144-wide list.
        deviceSettingsTabButton = CreateTabButton(
            tabList,
            "Device Settings Tab",
            "Device Settings",
            true,
            0f,
            170f,
            out deviceSettingsTabText,
            out deviceSettingsTabUnderline,
            out deviceSettingsTabIconImages);
        // Each lambda passes a fixed tab value, so no loop variable is captured.
        deviceSettingsTabButton.onClick.AddListener(() => SetSelectedTab(PreferencesTab.DeviceSettings));

        appPreferencesTabButton = CreateTabButton(
            tabList,
            "App Preferences Tab",
            "App Preferences",
            false,
            184f,
            188f,
            out appPreferencesTabText,
            out appPreferencesTabUnderline,
            out appPreferencesTabIconImages);
        appPreferencesTabButton.onClick.AddListener(() => SetSelectedTab(PreferencesTab.AppPreferences));
    }

    private Button CreateTabButton(RectTransform parent, string name, string label, bool deviceTab, float x, float width, out TMP_Text labelText, out Image underline, out Image[] iconImages)
    {
        RectTransform tab = CreateRect(name, parent, new Vector2(width, 44f), new Vector2(x, 0f));
        Button button = tab.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.ColorTint;

        Image tabImage = tab.gameObject.AddComponent<Image>();
        // The fill is fully transparent but stays a raycast target. This makes the whole 44-high
        // rectangle clickable and gives the Button a graphic to tint.
        tabImage.color = new Color(1f, 1f, 1f, 0f);
        tabImage.raycastTarget = true;
        button.targetGraphic = tabImage;

        // The icon images are returned through the out parameter so tab visuals can recolor them
        // later.
        iconImages = CreateTabIcon(tab, deviceTab);
        labelText = CreateText("Tab Text", tab, label, 15f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        // The label width is the tab width minus 44; for the device tab, 170 − 44 = 126.
        // RowSwitchTrackHeight (22) is reused here as the label height.
        SetTopLeft(labelText.rectTransform, width - 44f, RowSwitchTrackHeight, 40f, 12f);

        // At y 42 with height 2, the underline sits on the bottom edge of the 44-high tab.
        RectTransform underlineRect = CreateRect("Tab Underline", tab, new Vector2(width, 2f), new Vector2(0f, 42f));
        underline = underlineRect.gameObject.AddComponent<Image>();
        underline.color = AccentColor;
        underline.raycastTarget = false;
        return button;
    }

    private Image[] CreateTabIcon(RectTransform parent, bool deviceTab)
    {
        RectTransform icon = CreateRect("Tab Icon", parent, new Vector2(16f, 16f), new Vector2(16f, 14f));
        List<Image> images = new List<Image>();
        // The device glyph is a rectangle outline made of four 1.5-wide strokes, with a bar across
        // its middle.
        if (deviceTab)
        {
            images.Add(AddIconStroke(icon, "Device Top", TextSecondary, new Vector2(2f, 4f), new Vector2(12f, 1.5f)));
            images.Add(AddIconStroke(icon, "Device Bottom", TextSecondary, new Vector2(2f, 11f), new Vector2(12f, 1.5f)));
            images.Add(AddIconStroke(icon, "Device Left", TextSecondary, new Vector2(2f, 4f), new Vector2(1.5f, 8.5f)));
            images.Add(AddIconStroke(icon, "Device Right", TextSecondary, new Vector2(12.5f, 4f), new Vector2(1.5f, 8.5f)));
            images.Add(AddIconStroke(icon, "Device Center", TextSecondary, new Vector2(5f, 7.25f), new Vector2(6f, 1.5f)));
        }
        else
        {
            Image tabIcon = AddPreferencesIconSprite(
                icon,
                "App Preferences Tab Icon Asset",
                "app_preferences_tab",
                new Vector2(16f, 16f),
                Vector2.zero,
                TextSecondary);
            // When the sprite loads, the array holds just that one image, and the drawn slider
            // glyph below is skipped.
            if (tabIcon != null)
            {
                images.Add(tabIcon);
                return images.ToArray();
            }

            // Fallback slider glyph: three horizontal lines at y 4, 8 and 12, with a 3×3 knob on
            // each at a different x.
            images.Add(AddIconStroke(icon, "Slider Top Line", TextSecondary, new Vector2(1.5f, 4f), new Vector2(13f, 1.5f)));
            images.Add(AddIconStroke(icon, "Slider Middle Line", TextSecondary, new Vector2(1.5f, 8f), new Vector2(13f, 1.5f)));
            images.Add(AddIconStroke(icon, "Slider Bottom Line", TextSecondary, new Vector2(1.5f, 12f), new Vector2(13f, 1.5f)));

            RectTransform topKnob = CreateRect("Slider Top Knob", icon, new Vector2(3f, 3f), new Vector2(5f, 3.25f));
            images.Add(AddCircleImage(topKnob.gameObject, TextSecondary));
            RectTransform middleKnob = CreateRect("Slider Middle Knob", icon, new Vector2(3f, 3f), new Vector2(10f, 7.25f));
            images.Add(AddCircleImage(middleKnob.gameObject, TextSecondary));
            RectTransform bottomKnob = CreateRect("Slider Bottom Knob", icon, new Vector2(3f, 3f), new Vector2(7f, 11.25f));
            images.Add(AddCircleImage(bottomKnob.gameObject, TextSecondary));
        }
        return images.ToArray();
    }

    private void BuildDeviceSettings(RectTransform root)
    {
        RectTransform viewport = CreateScrollViewport("DeviceSettings Viewport", root, new Vector2(1144f, 652f), new Vector2(32f, 166f), out deviceSettingsRoot);
        // GetComponentInParent also checks the viewport itself and its ancestors. If no ScrollRect
        // is found, the content is never assigned.
        deviceSettingsScrollRect = viewport.GetComponentInParent<ScrollRect>();
        if (deviceSettingsScrollRect != null)
        {
            deviceSettingsScrollRect.content = deviceSettingsRoot;
        }

        // Each Add method returns the bottom y of its section, and the next section starts 32
        // units below it. If the firmware section ends at 200, for example, device information
        // starts at 232.
        float y = 0f;
        y = AddFirmwareSection(deviceSettingsRoot, y);
        y = AddDeviceInformationSection(deviceSettingsRoot, y + 32f);
        // Recorded from the same value that is passed to AddConnectivitySection, so scrolling to
        // it lands on that section's top.
        connectivitySectionY = y + 32f;
        y = AddConnectivitySection(deviceSettingsRoot, y + 32f);
        y = AddLedSection(deviceSettingsRoot, y + 32f);
        y = AddSleepTimerSection(deviceSettingsRoot, y + 32f);
        calibrationSectionY = y + 32f;
        y = AddCalibrationSection(deviceSettingsRoot, calibrationSectionY);
        y = AddDeviceManagementSection(deviceSettingsRoot, y + 32f);
        // The content height is the last section's bottom plus 24 units of padding, which sets how
        // far the ScrollRect can scroll.
        deviceSettingsRoot.sizeDelta = new Vector2(ContentWidth, y + 24f);
    }

    public void ShowConnectivitySection()
    {
        SetSelectedTab(PreferencesTab.DeviceSettings);
        ScrollDeviceSettingsTo(connectivitySectionY);
    }

    public void ShowDeviceSettingsTop()
    {
        SetSelectedTab(PreferencesTab.DeviceSettings);
        ScrollDeviceSettingsTo(0f);
    }

    public void ShowAppPreferencesTop()
    {
        SetSelectedTab(PreferencesTab.AppPreferences);
        ScrollAppPreferencesToTop();
    }

    public void ShowFeedbackSection()
    {
        // The prefill runs before scrolling because its rebuild records appFeedbackSectionY again.
        ApplyPendingNotificationFeedbackPrefill();
        SetSelectedTab(PreferencesTab.AppPreferences);
        ScrollAppPreferencesTo(appFeedbackSectionY);
    }

    private void ApplyPendingNotificationFeedbackPrefill()
    {
        // If nothing is pending, the feedback form is left exactly as it was.
        if (!QuariraNotificationFeedbackContext.TryConsume(out QuariraNotificationFeedbackPrefill prefill))
        {
            return;
        }

        appFeedbackType = AppFeedbackType.BugReport;
        appFeedbackSeverity = AppFeedbackSeverity.Medium;
        // For error codes 113 through 120 inclusive, the topic becomes "Bluetooth"; for example,
        // 115 gives Bluetooth and 121 gives Scent Playback. The set ignores a topic that is
        // already present.
        appFeedbackTopics.Remove("Device Experience");
        appFeedbackTopics.Add(prefill.ErrorCode >= 113 && prefill.ErrorCode <= 120 ? "Bluetooth" : "Scent Playback");
        // The drafts are filled only when blank or whitespace, so text the user already typed is
        // kept.
        if (string.IsNullOrWhiteSpace(appFeedbackHappenedDraft))
        {
            appFeedbackHappenedDraft = prefill.Prompt;
        }

        if (string.IsNullOrWhiteSpace(appFeedbackExpectedDraft))
        {
            appFeedbackExpectedDraft = "Quarira should continue operating without reporting Error " +
                                       prefill.ErrorCode.ToString() + ".";
        }

        // Forced rebuild: RebuildDynamicLayoutIfNeeded compares only the four layout flags, so it
        // would not react to changes in feedback type, severity, topics or drafts.
        RebuildLayoutPreservingScroll();
        RefreshFeedbackControls();
    }

    public void ShowCalibrationSection(string statusMessage = null, bool isWarning = false)
    {
        SetSelectedTab(PreferencesTab.DeviceSettings);
        ScrollDeviceSettingsTo(calibrationSectionY);
        // A null or blank message leaves the existing calibration warning unchanged.
        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            SetCalibrationWarning(statusMessage, isWarning);
        }
    }

    private void BuildAppPreferences(RectTransform root)
    {
        RectTransform viewport = CreateScrollViewport("AppPreferences Viewport", root, new Vector2(1144f, 652f), new Vector2(32f, 166f), out appPreferencesRoot);
        // Unlike the device panel, this looks only on the viewport's direct parent. A ScrollRect
        // further up the hierarchy is not found.
        appPreferencesScrollRect = viewport.parent != null ? viewport.parent.GetComponent<ScrollRect>() : null;
        if (appPreferencesScrollRect != null)
        {
            appPreferencesScrollRect.content = appPreferencesRoot;
        }

        float y = 0f;
        // With the updates UI off, notification settings start at y 0.
        if (AppUpdatesUiEnabled)
        {
            y = AddAppUpdatesSection(appPreferencesRoot, y);
            y += 32f;
        }
        y = AddNotificationSettingsSection(appPreferencesRoot, y);
        y += 32f;
        y = AddGeneralSettingsSection(appPreferencesRoot, y);
        y += 32f;

        // Recorded after the 32-unit gap, so it equals the feedback section's top offset.
        appFeedbackSectionY = y;
        y = AddSendFeedbackSection(appPreferencesRoot, y);
        appPreferencesRoot.sizeDelta = new Vector2(ContentWidth, y + 24f);
    }
}
