/*
 * Runs the desktop home screen: at Awake it finds UI objects under this transform by hierarchy
 * path and by name, restyles the top navigation buttons at runtime, and wires clicks to the device
 * picker, modals, external links, the notification inbox and preferences routes. While enabled it
 * subscribes to DeviceStatus, the notification inbox, preferences and the live ConnectionManager,
 * which Update re-checks every frame. Each event re-reads those singletons to refresh the device
 * name, battery, transport icon and connection status visuals. A BLE disconnect can hand control
 * to the desktop setup flow's reconnect path. Awake must resolve references before the configure
 * and wire steps, because every later step skips null fields.
 */
using System;
using System.Collections.Generic;
using MPUIKIT;
using SELDEREX;
using SELDEREX.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Component placed at the top of the home screen hierarchy. Every serialized path below is
/// resolved with transform.Find relative to this object, so moving the component changes what is
/// found.
/// </summary>
public class DesktopHomeScreenController : MonoBehaviour
{
    /// <summary>
    /// Written into the top-right button's label. It is also one of the two texts FindFirstLabel
    /// accepts, so a second configuration pass (each OnEnable) still finds the label it already
    /// renamed.
    /// </summary>
    private const string TopRightNotificationsLabel = "Notifications";
    /// <summary>
    /// The runtime border children are looked up by these exact names before any new one is
    /// created. This keeps a single border per button across repeated Awake/OnEnable configuration.
    /// </summary>
    private const string CurrentDeviceButtonBorderName = "Current Device Button Border Runtime";
    private const string NotificationButtonBorderName = "Notification Button Border Runtime";
    private const string NotificationIconButtonBorderName = "Notification Icon Button Border Runtime";
    /// <summary>
    /// The icon button setup hides every child of the bell button except the bell icon and the
    /// child with this name, so the dot survives repeated configuration.
    /// </summary>
    private const string NotificationUnreadIndicatorName = "Unread Notification Indicator";
    private const string ContactSupportButtonName = "btn - Button Contact Support";
    /// <summary>
    /// Loaded through Resources. If the load returns null, the procedural BellIconGraphic draws the
    /// bell instead.
    /// </summary>
    private const string NotificationBellSpriteResourcePath = "DesktopPreferencesIcons/notification_bell_smooth_raster";
    /// <summary>
    /// Matched case-insensitively anywhere in a descendant's name. FindCurrentDeviceChevron falls
    /// back to the fragment "chevron" when nothing matches.
    /// </summary>
    private const string CurrentDeviceChevronNameFragment = "keyboard_arrow";
    /// <summary>
    /// Diameter of the red unread dot, in UI units; it is used for both width and height.
    /// </summary>
    private const float NotificationUnreadIndicatorSize = 8f;
    /// <summary>
    /// Exact, case-sensitive GameObject names of the TMP labels that receive the connected device
    /// name. Labels are searched under this transform, inactive ones included.
    /// </summary>
    private const string ConnectedDeviceLabelNameDevi = "Button Text Devi";
    private const string ConnectedDeviceLabelNameOmar = "Button Text Omar";
    private const string ConnectedTransportIconName = "Icon bluetooth_connected";
    /// <summary>
    /// Upper bound for the device-name label width inside the current-device button. Longer names
    /// are cut with an ellipsis by ConfigureCurrentDeviceNameLabel.
    /// </summary>
    private const float CurrentDeviceNameMaxWidth = 99f;
    private const float CurrentDeviceNameHeight = 20f;

    private static readonly Color TopRightButtonTextColor = new Color32(63, 67, 84, 255);
    private static readonly Color NotificationButtonBorderColor = new Color32(194, 173, 255, 255);
    private static readonly Color NotificationIconTileColor = new Color32(239, 234, 255, 255);
    private static readonly Color NotificationIconButtonBorderColor = new Color32(182, 156, 255, 255);
    private static readonly Color NotificationIconColor = new Color32(63, 67, 84, 255);
    private static readonly Color NotificationUnreadIndicatorColor = new Color32(225, 45, 45, 255);
    /// <summary>
    /// Offset of the dot's center from the icon button's top-right corner. With the 8-unit size,
    /// the dot spans from 7 units inside that corner to 1 unit beyond it on each axis.
    /// </summary>
    private static readonly Vector2 NotificationUnreadIndicatorOffset = new Vector2(-3f, -3f);

    [Header("Home Release UI")]
    [SerializeField] private bool showHomeScentIntensitySelector = false;

    [Header("Auto-Wired Paths")]
    [SerializeField] private string deviceSelectionOverlayPath =
        "Container Home Screen UI/Overlay Device Selection and Add";

    [SerializeField] private string desktopOverlayPath =
        "Desktop Overlay";

    [SerializeField] private string cassetteModalPath =
        "Modal Actions Cassette Gauge Inf";

    [SerializeField] private string scentModalPath =
        "Modal Actions Scent Category Inf";

    [SerializeField] private string currentDeviceButtonPath =
        "Container Home Screen UI/Content Home Screen UI/Content Home Screen Main UI/Top Navigation Menu Items/Quarira Device Action Items/btn - Button Current Device";

    [SerializeField] private string deviceSettingsButtonPath =
        "Container Home Screen UI/Content Home Screen UI/Content Home Screen Main UI/Top Navigation Menu Items/btn - Button Device Settings";

    /// <summary>
    /// Child name appended to deviceSettingsButtonPath to reach the square icon button that becomes
    /// the notification bell.
    /// </summary>
    [SerializeField] private string deviceSettingsIconButtonName = "btn - Icon_Button";

    [SerializeField] private string rightColumnRootPath =
        "Container Home Screen UI/Content Home Screen UI/Content Home Screen Main UI/Container Home Screen Menu Item /Content Right Side Home Screen M";

    [SerializeField] private string scentLabRightColumnRootPath =
        "Container Home Screen UI/Content Home Screen UI/Content Home Screen Main UI/Container Scent Lab Screen Cards/Content Right Side Scent Lab Men";

    [SerializeField] private string homeScentIntensitySelectorPath =
        "Container Home Screen UI/Content Home Screen UI/Content Home Screen Main UI/Container Home Screen Menu Item /Content Middle Home Screen Menu /Container Hero Quarira Graphic + S/Container Scent Intensity Select";

    [SerializeField] private string scentScienceLearnMorePath =
        "Container Home Screen UI/Content Home Screen UI/Content Home Screen Main UI/Container Home Screen Menu Item /Content Left Side Home Screen Me/Scent Science Text and Link/Link Learn More about Scent Scie";

    [SerializeField] private string architectureOfScentFooterPath =
        "Container Home Screen UI/Content Home Screen UI/Content Left Side Home Screen Me/AOS";

    [SerializeField] private string cassetteGaugePanelPath =
        "Modal Actions Cassette Gauge Inf/Container Casette Gauge Info/Container Scent Category Gauge I";

    /// <summary>
    /// Exact name of the add button inside the device picker. IsAddDeviceSelectionButton also
    /// accepts names or label texts that contain "Add" plus one of two other keywords.
    /// </summary>
    [SerializeField] private string deviceSelectionAddButtonName =
        "btn - Button Add new Quarira devic";

    [Header("Connected Transport Icons")]
    [SerializeField] private Sprite bleConnectedSprite;
    /// <summary>
    /// Shown only while connected with deviceState SERIAL. When this is unassigned, the BLE sprite
    /// is used in every state.
    /// </summary>
    [SerializeField] private Sprite serialConnectedSprite;

    [Header("Cassette Status (default: Green)")]
    [SerializeField] private string cassetteStatusYellowName = "Card Cassette Action Status Yell";
    [SerializeField] private string cassetteStatusRedName = "Card Cassette Action Status Red";
    [SerializeField] private string cassetteStatusGreenName = "Card Cassette Status Green";

    [Header("Temporary Reconnect Fallback")]
    [SerializeField] private bool useOnboardingAsReconnectFallback = true;
    /// <summary>
    /// With this true, a disconnect that happens before any connection was seen by this component
    /// does not start the reconnect flow.
    /// </summary>
    [SerializeField] private bool requireConnectedSessionBeforeFallback = true;

    [Header("Connected Device Name Labels")]
    [SerializeField] private bool requestDeviceNameOnEnable = true;
    /// <summary>
    /// Last resort in BuildConnectedDeviceLabelText, used when the device status, the live
    /// connection and the saved preferences all yield no name.
    /// </summary>
    [SerializeField] private string emptyDeviceNameFallback = "Quarira";
    [Header("Battery Labels")]
    [SerializeField] private string batteryPercentLabelName = "Text Battery Per";
    /// <summary>
    /// The objects with this name and with gameLinkStatusName anywhere under the root are turned
    /// into near-invisible buttons that open the connectivity preferences.
    /// </summary>
    [SerializeField] private string connectionStatusName = "Quarira Connection Status";
    [SerializeField] private string gameLinkStatusName = "Game Link Status";
    [SerializeField] private string connectionStatusLabelName = "Text Connection ";
    /// <summary>
    /// Applied to both the connection status labels and the transport icons, so the icon tint
    /// follows the same Connected/Offline decision.
    /// </summary>
    [SerializeField] private Color connectedStatusColor = new Color32(47, 163, 107, 255);
    [SerializeField] private Color disconnectedStatusColor = new Color32(99, 106, 128, 255);

    private GameObject deviceSelectionOverlay;
    private GameObject desktopOverlay;
    private GameObject cassetteModal;
    private GameObject scentModal;
    /// <summary>
    /// Taken from this same GameObject. Its open state counts toward showing the desktop overlay,
    /// and it gets the first chance to handle an overlay press.
    /// </summary>
    private ScentLabScentInfoModalController scentInfoModalController;

    private Button currentDeviceButton;
    private Button deviceSettingsButton;
    private Button deviceSettingsIconButton;
    private CassetteGaugePanelController cassetteGaugePanel;
    private GameObject homeScentIntensitySelector;
    private Button scentScienceLearnMoreButton;
    private Button architectureOfScentFooterButton;

    /// <summary>
    /// Created on the first open of the device picker, as a sibling just beneath the picker, and
    /// reused after that.
    /// </summary>
    private GameObject deviceSelectionDismissLayer;

    /// <summary>
    /// Filled once by ResolveReferences. Both the home "See Cassette Detail" buttons and the scent
    /// lab "Cassette info" buttons are added here, so both open the cassette modal.
    /// </summary>
    private readonly List<Button> cassetteDetailButtons = new List<Button>();
    private readonly List<Button> scentInfoButtons = new List<Button>();
    private readonly List<Button> deviceSelectButtons = new List<Button>();
    private readonly List<Button> deviceAddButtons = new List<Button>();
    private readonly List<Button> connectionStatusButtons = new List<Button>();
    private readonly List<Button> contactSupportButtons = new List<Button>();
    private readonly List<Image> connectedTransportIcons = new List<Image>();
    private readonly List<TMP_Text> connectedDeviceNameLabels = new List<TMP_Text>();
    private readonly List<TMP_Text> batteryPercentLabels = new List<TMP_Text>();
    private readonly List<TMP_Text> connectionStatusLabels = new List<TMP_Text>();

    private GameObject cassetteStatusYellow;
    private GameObject cassetteStatusRed;
    private GameObject cassetteStatusGreen;
    /// <summary>
    /// Set on a BLE connect, or when the hooked manager is already connected. Nothing in this class
    /// clears it, so after one connection it stays true for the component's lifetime.
    /// </summary>
    private bool hasObservedConnectedSession;
    /// <summary>
    /// The manager whose BLE events are currently subscribed. Update compares it with
    /// ConnectionManager.instance every frame to detect a replaced singleton.
    /// </summary>
    private ConnectionManager hookedConnectionManager;
    private DesktopMainMenuTabsController mainMenuTabsController;
    /// <summary>
    /// Cached by ResolvePreferencesService. UnhookPreferencesService relies on this cache to remove
    /// the handler that HookPreferencesService added.
    /// </summary>
    private QuariraPreferencesService preferencesService;
    /// <summary>
    /// Inbox instance whose InboxChanged event is subscribed. Kept so that the same instance is
    /// unhooked later.
    /// </summary>
    private QuariraNotificationInboxService notificationInboxHook;
    private RectTransform notificationUnreadIndicator;
    /// <summary>
    /// Limits the missing-manager warning to one per stretch of absence. It is reset as soon as a
    /// manager appears or the events are unhooked.
    /// </summary>
    private bool hasLoggedMissingConnectionManager;

    /// <summary>
    /// Order matters: the configure, wire and default steps all skip null references, so references
    /// must be resolved first.
    /// </summary>
    private void Awake()
    {
        ResolveReferences();
        // Styling runs before WireButtons, and the icon button setup replaces the icon button's
        // target graphic with the runtime border.
        ConfigureCurrentDeviceButtonBorder();
        ConfigureTopRightNotificationsButton();
        WireButtons();
        ApplyDefaults();
    }

    /// <summary>
    /// Repeats the styling because those steps are idempotent, then subscribes to events and
    /// refreshes every label once to match the current state.
    /// </summary>
    private void OnEnable()
    {
        Debug.Log("[DesktopHomeScreenController] OnEnable.");
        ConfigureCurrentDeviceButtonBorder();
        ConfigureTopRightNotificationsButton();
        ApplyHomeScentIntensitySelectorVisibility();
        HookPreferencesService();
        HookNotificationInboxEvents();

        // These are static events, so they outlive this component. OnDisable removes the same
        // three handlers.
        DeviceStatus.OnDeviceNameChanged += HandleDeviceNameChanged;
        DeviceStatus.OnInitComplete += HandleDeviceInitComplete;
        DeviceStatus.OnBatteryLevelChanged += HandleBatteryLevelChanged;
        HookConnectionEvents();
        ScentLabScentInfoModalController.ModalVisibilityChanged += HandleScentInfoModalVisibilityChanged;

        // The refreshes read the singletons directly, so the labels are correct even when no event
        // fires after enabling.
        RefreshConnectedDeviceNameLabels();
        RefreshBatteryPercentLabels();
        RequestDeviceNameIfNeeded();
        RefreshConnectedTransportIcons();
        RefreshConnectionStatusVisuals();
        RefreshDesktopOverlayVisibility();
    }

    private void Update()
    {
        // ConnectionManager may rebind instances during transitions, so keep
        // the desktop home hooked to the currently live manager while enabled.
        HookConnectionEvents();
    }

    /// <summary>
    /// Mirrors OnEnable, so no static or instance event keeps calling into a disabled screen.
    /// </summary>
    private void OnDisable()
    {
        Debug.Log("[DesktopHomeScreenController] OnDisable.");
        DeviceStatus.OnDeviceNameChanged -= HandleDeviceNameChanged;
        DeviceStatus.OnInitComplete -= HandleDeviceInitComplete;
        DeviceStatus.OnBatteryLevelChanged -= HandleBatteryLevelChanged;
        ScentLabScentInfoModalController.ModalVisibilityChanged -= HandleScentInfoModalVisibilityChanged;
        UnhookNotificationInboxEvents();
        UnhookPreferencesService();

        UnhookConnectionEvents();
    }

    /// <summary>
    /// Called once from Awake. The collection lists are appended to rather than cleared, except the
    /// label lists, the connection status buttons and the contact support list, which are cleared
    /// first.
    /// </summary>
    private void ResolveReferences()
    {
        deviceSelectionOverlay = FindGameObject(deviceSelectionOverlayPath);
        desktopOverlay = FindGameObject(desktopOverlayPath);
        cassetteModal = FindGameObject(cassetteModalPath);
        scentModal = FindGameObject(scentModalPath);
        // Null when the component is not on this GameObject; every later use checks for that.
        scentInfoModalController = GetComponent<ScentLabScentInfoModalController>();

        currentDeviceButton = FindButton(currentDeviceButtonPath);
        deviceSettingsButton = FindButton(deviceSettingsButtonPath);
        // The icon button is found by appending its name to the settings button path. This only
        // works while the settings button still has its scene name, which
        // ConfigureTopRightNotificationsButton later changes.
        deviceSettingsIconButton = FindButton(deviceSettingsButtonPath + "/" + deviceSettingsIconButtonName);
        homeScentIntensitySelector = FindGameObject(homeScentIntensitySelectorPath);
        // FindOrAddButton adds a Button component to a plain object, which makes a text link
        // clickable.
        scentScienceLearnMoreButton = FindOrAddButton(scentScienceLearnMorePath);
        architectureOfScentFooterButton = FindOrAddButton(architectureOfScentFooterPath);
        // Second attempt with a literal path, used when the serialized footer path finds nothing.
        if (architectureOfScentFooterButton == null)
        {
            architectureOfScentFooterButton = FindOrAddButton(
                "Container Home Screen UI/Content Home Screen UI/Content Left Side Home Screen Me/AOS");
        }
        // If the panel object is missing, the null-conditional yields null instead of throwing,
        // and ShowCassetteModal then skips the OnModalOpened call.
        cassetteGaugePanel = FindTransform(cassetteGaugePanelPath)?.GetComponent<CassetteGaugePanelController>();
        mainMenuTabsController = ResolveMainMenuTabsController();

        Transform rightColumn = FindTransform(rightColumnRootPath);
        if (rightColumn != null)
        {
            cassetteStatusYellow = FindChildByName(rightColumn, cassetteStatusYellowName);
            cassetteStatusRed = FindChildByName(rightColumn, cassetteStatusRedName);
            cassetteStatusGreen = FindChildByName(rightColumn, cassetteStatusGreenName);
            CollectButtonsByName(rightColumn, "btn - Button See Cassette Detail", cassetteDetailButtons);
            CollectButtonsByName(rightColumn, "btn - Button Scent Category Info", scentInfoButtons);
        }

        Transform scentLabRightColumn = FindTransform(scentLabRightColumnRootPath);
        if (scentLabRightColumn != null)
        {
            CollectButtonsByName(scentLabRightColumn, "btn - Button Cassette info", cassetteDetailButtons);
            // When the home path to the science link finds nothing, the scent lab column is
            // searched for a descendant whose name contains the link text. That descendant is made
            // a transparent hit target.
            if (scentScienceLearnMoreButton == null)
            {
                Transform scienceTextLink = FindDescendantContains(
                    scentLabRightColumn,
                    "Link Learn More about Scent Scie");
                scentScienceLearnMoreButton = EnsureTransparentButton(scienceTextLink);
            }
        }

        if (deviceSelectionOverlay != null)
        {
            // Includes inactive buttons. Each one is classified as either an add-device button or
            // a device entry that just closes the picker.
            Button[] overlayButtons = deviceSelectionOverlay.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < overlayButtons.Length; i++)
            {
                Button button = overlayButtons[i];
                if (button == null)
                {
                    continue;
                }

                if (IsAddDeviceSelectionButton(button))
                {
                    deviceAddButtons.Add(button);
                }
                else
                {
                    deviceSelectButtons.Add(button);
                }
            }
        }

        ResolveConnectedDeviceNameLabels();
        ResolveBatteryPercentLabels();
        ResolveConnectedTransportIcons();
        ResolveConnectionStatusVisuals();

        // Unity's transform.root returns this transform itself when there is no parent, so the
        // search always has a start.
        Transform templateRoot = transform.root != null ? transform.root : transform;
        // The first call clears the list and the second appends (clearTargetList false), so both
        // connection and game link status objects end up in one list.
        CollectTransparentButtonsByName(templateRoot, connectionStatusName, connectionStatusButtons);
        CollectTransparentButtonsByName(templateRoot, gameLinkStatusName, connectionStatusButtons, false);
        contactSupportButtons.Clear();
        CollectButtonsByName(templateRoot, ContactSupportButtonName, contactSupportButtons);
    }

    /// <summary>
    /// Most wiring removes a listener before adding it, so repeated runs never stack duplicates.
    /// RemoveListener only affects runtime listeners, so listeners set in the inspector stay.
    /// </summary>
    private void WireButtons()
    {
        if (currentDeviceButton != null)
        {
            currentDeviceButton.onClick.AddListener(ToggleDeviceSelectionOverlay);
        }

        if (deviceSettingsButton != null)
        {
            // The settings button is redirected to the notification inbox.
            // HandleDeviceSettingsClicked is removed first so that only the notifications handler
            // remains.
            deviceSettingsButton.onClick.RemoveListener(HandleDeviceSettingsClicked);
            deviceSettingsButton.onClick.RemoveListener(HandleNotificationsClicked);
            deviceSettingsButton.onClick.AddListener(HandleNotificationsClicked);
        }

        if (deviceSettingsIconButton != null)
        {
            deviceSettingsIconButton.onClick.RemoveListener(HandleDeviceSettingsClicked);
            deviceSettingsIconButton.onClick.RemoveListener(HandleNotificationsClicked);
            deviceSettingsIconButton.onClick.AddListener(HandleNotificationsClicked);
        }

        if (scentScienceLearnMoreButton != null)
        {
            scentScienceLearnMoreButton.onClick.RemoveListener(HandleScentScienceLearnMoreClicked);
            scentScienceLearnMoreButton.onClick.AddListener(HandleScentScienceLearnMoreClicked);
            // The first Graphic found in children, inactive ones included, becomes the tint
            // target, which can be the object's own Graphic.
            scentScienceLearnMoreButton.targetGraphic = scentScienceLearnMoreButton.GetComponentInChildren<Graphic>(true);
        }

        if (architectureOfScentFooterButton != null)
        {
            architectureOfScentFooterButton.onClick.RemoveListener(HandleArchitectureOfScentFooterClicked);
            architectureOfScentFooterButton.onClick.AddListener(HandleArchitectureOfScentFooterClicked);
            architectureOfScentFooterButton.targetGraphic = architectureOfScentFooterButton.GetComponentInChildren<Graphic>(true);
            // No color transition, so clicking the footer shows no visual feedback.
            architectureOfScentFooterButton.transition = Selectable.Transition.None;
        }

        // These loops add without removing first, and they run only from Awake.
        for (int i = 0; i < cassetteDetailButtons.Count; i++)
        {
            cassetteDetailButtons[i].onClick.AddListener(ShowCassetteModal);
        }

        for (int i = 0; i < scentInfoButtons.Count; i++)
        {
            scentInfoButtons[i].onClick.AddListener(ShowScentModal);
        }

        for (int i = 0; i < deviceSelectButtons.Count; i++)
        {
            deviceSelectButtons[i].onClick.RemoveListener(HideDeviceSelectionOverlay);
            deviceSelectButtons[i].onClick.AddListener(HideDeviceSelectionOverlay);
        }

        for (int i = 0; i < deviceAddButtons.Count; i++)
        {
            deviceAddButtons[i].onClick.RemoveListener(HandleAddNewDeviceClicked);
            deviceAddButtons[i].onClick.AddListener(HandleAddNewDeviceClicked);
        }

        for (int i = 0; i < connectionStatusButtons.Count; i++)
        {
            connectionStatusButtons[i].onClick.RemoveListener(HandleConnectionStatusClicked);
            connectionStatusButtons[i].onClick.AddListener(HandleConnectionStatusClicked);
        }

        for (int i = 0; i < contactSupportButtons.Count; i++)
        {
            contactSupportButtons[i].onClick.RemoveListener(HandleContactSupportClicked);
            contactSupportButtons[i].onClick.AddListener(HandleContactSupportClicked);
        }

        // A plain FindButton is tried first. If the object exists but lacks a Button,
        // FindOrAddButton adds one.
        Button cassetteCloseButton =
            FindButton("Modal Actions Cassette Gauge Inf/Container Casette Gauge Info/Content Header/btn - Button Icon Close")
            ?? FindOrAddButton("Modal Actions Cassette Gauge Inf/Container Casette Gauge Info/Content Header/btn - Button Icon Close");
        if (cassetteCloseButton != null)
        {
            cassetteCloseButton.onClick.AddListener(HideModals);
        }

        Button scentCloseButton =
            FindButton("Modal Actions Scent Category Inf/Container Scent Category Info an/Content Header/Button Icon Close")
            ?? FindOrAddButton("Modal Actions Scent Category Inf/Container Scent Category Info an/Content Header/Button Icon Close");
        if (scentCloseButton != null)
        {
            scentCloseButton.onClick.AddListener(HideModals);
        }

        // The overlay closes modals only if its GameObject carries a Button; no Button is added
        // here.
        Button desktopOverlayButton = desktopOverlay != null ? desktopOverlay.GetComponent<Button>() : null;
        if (desktopOverlayButton != null)
        {
            desktopOverlayButton.onClick.RemoveListener(HandleDesktopOverlayPressed);
            desktopOverlayButton.onClick.AddListener(HandleDesktopOverlayPressed);
        }
    }

    /// <summary>
    /// Puts the screen into its closed state: picker and modals hidden, which also hides the
    /// desktop overlay, and the cassette card set to green.
    /// </summary>
    private void ApplyDefaults()
    {
        ConfigureTopRightNotificationsButton();
        ApplyHomeScentIntensitySelectorVisibility();
        SetDeviceSelectionOverlayOpen(false);
        HideModals();
        // This is the only call to SetCassetteStatus in this class, so the cassette card always
        // shows green.
        SetCassetteStatus(CassetteStatus.Green);
    }

    private void ApplyHomeScentIntensitySelectorVisibility()
    {
        if (homeScentIntensitySelector != null &&
            homeScentIntensitySelector.activeSelf != showHomeScentIntensitySelector)
        {
            homeScentIntensitySelector.SetActive(showHomeScentIntensitySelector);
        }
    }

    /// <summary>
    /// Does nothing if the picker was not found. Otherwise it flips the picker's own active flag.
    /// </summary>
    private void ToggleDeviceSelectionOverlay()
    {
        if (deviceSelectionOverlay == null)
        {
            return;
        }

        bool shouldOpen = !deviceSelectionOverlay.activeSelf;
        SetDeviceSelectionOverlayOpen(shouldOpen);
    }

    private void HideDeviceSelectionOverlay()
    {
        SetDeviceSelectionOverlayOpen(false);
    }

    /// <summary>
    /// Step order matters. The dismiss layer is created or shown first at the picker's sibling
    /// index, which pushes the picker up, and then SetAsLastSibling lifts the picker above the
    /// layer and every other sibling.
    /// </summary>
    private void SetDeviceSelectionOverlayOpen(bool open)
    {
        SetDeviceSelectionDismissLayerVisible(open);

        if (deviceSelectionOverlay != null && deviceSelectionOverlay.activeSelf != open)
        {
            deviceSelectionOverlay.SetActive(open);
        }

        if (open && deviceSelectionOverlay != null)
        {
            // Without this, siblings drawn later could cover the picker and catch its clicks.
            deviceSelectionOverlay.transform.SetAsLastSibling();
        }

        // The chevron is rotated even when the picker is missing, so it reflects the requested
        // state rather than the actual one.
        ApplyCurrentDeviceChevronVisual(open);
    }

    /// <summary>
    /// Only opening creates the layer. Closing before any open finds it null and does nothing.
    /// </summary>
    private void SetDeviceSelectionDismissLayerVisible(bool visible)
    {
        if (visible)
        {
            EnsureDeviceSelectionDismissLayer();
        }

        if (deviceSelectionDismissLayer != null && deviceSelectionDismissLayer.activeSelf != visible)
        {
            deviceSelectionDismissLayer.SetActive(visible);
        }
    }

    /// <summary>
    /// Builds a full-screen, nearly transparent button beneath the picker, so a click anywhere
    /// outside the picker closes it. It needs both the picker and its parent, and it is never
    /// created twice.
    /// </summary>
    private void EnsureDeviceSelectionDismissLayer()
    {
        if (deviceSelectionDismissLayer != null || deviceSelectionOverlay == null)
        {
            return;
        }

        Transform parent = deviceSelectionOverlay.transform.parent;
        if (parent == null)
        {
            return;
        }

        deviceSelectionDismissLayer = new GameObject("Device Selection Dismiss Layer Runtime",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image),
            typeof(Button));

        RectTransform dismissRect = deviceSelectionDismissLayer.transform as RectTransform;
        // worldPositionStays false keeps the local anchor and offset values as set, rather than
        // preserving the world position.
        dismissRect.SetParent(parent, false);
        dismissRect.anchorMin = Vector2.zero;
        dismissRect.anchorMax = Vector2.one;
        dismissRect.offsetMin = Vector2.zero;
        dismissRect.offsetMax = Vector2.zero;
        dismissRect.localRotation = Quaternion.identity;
        dismissRect.localScale = Vector3.one;
        // Taking the picker's current index inserts the layer directly below the picker in draw
        // order.
        dismissRect.SetSiblingIndex(deviceSelectionOverlay.transform.GetSiblingIndex());

        Image image = deviceSelectionDismissLayer.GetComponent<Image>();
        // The alpha is tiny but not zero, and raycastTarget is on, so the image still receives
        // clicks while looking invisible.
        image.color = new Color(1f, 1f, 1f, 0.001f);
        image.raycastTarget = true;

        Button button = deviceSelectionDismissLayer.GetComponent<Button>();
        button.transition = Selectable.Transition.None;
        button.targetGraphic = image;
        button.onClick.AddListener(HideDeviceSelectionOverlay);

        // Left inactive; SetDeviceSelectionDismissLayerVisible activates it in the same call that
        // requested it.
        deviceSelectionDismissLayer.SetActive(false);
    }

    /// <summary>
    /// Chooses the rotation from the icon name. A name like "keyboard_arrow_up" contains "up" and
    /// not "down", so it rests at 180 degrees when closed and 0 when open. Any other name, such as
    /// "keyboard_arrow_down", rests at 0 and flips to 180 when open.
    /// </summary>
    private void ApplyCurrentDeviceChevronVisual(bool open)
    {
        Transform chevron = FindCurrentDeviceChevron();
        if (chevron == null)
        {
            return;
        }

        float target;
        string chevronName = chevron.name;
        if (chevronName.IndexOf("up", StringComparison.OrdinalIgnoreCase) >= 0 &&
            chevronName.IndexOf("down", StringComparison.OrdinalIgnoreCase) < 0)
        {
            target = open ? 0f : 180f;
        }
        else
        {
            target = open ? 180f : 0f;
        }

        chevron.localRotation = Quaternion.Euler(0f, 0f, target);
    }

    /// <summary>
    /// Returns the first depth-first descendant of the current-device button whose name contains
    /// the arrow fragment, and only then tries "chevron". Returns null without that button.
    /// </summary>
    private Transform FindCurrentDeviceChevron()
    {
        if (currentDeviceButton == null)
        {
            return null;
        }

        Transform chevron = FindDescendantContains(currentDeviceButton.transform, CurrentDeviceChevronNameFragment);
        if (chevron == null)
        {
            chevron = FindDescendantContains(currentDeviceButton.transform, "chevron");
        }

        return chevron;
    }

    /// <summary>
    /// Closes everything first, then delegates to the setup flow singleton. The click is dropped
    /// while that flow is already handling a reconnect or switch, so two flows never start at once.
    /// </summary>
    private void HandleAddNewDeviceClicked()
    {
        HideModals();
        HideDeviceSelectionOverlay();

        DesktopSetupFlowController flow = DesktopSetupFlowController.TryGetInstance();
        if (flow == null)
        {
            Debug.LogWarning("[DesktopHomeScreenController] Could not find DesktopSetupFlowController for Add New Device flow.");
            return;
        }

        if (flow.IsHandlingReconnectOrSwitchFlow())
        {
            Debug.Log("[DesktopHomeScreenController] Add New Device ignored because the desktop setup flow is already active.");
            return;
        }

        flow.StartAddDeviceFromHomeFlow();
    }

    /// <summary>
    /// The three link handlers only log when TryOpenUrl reports failure; the UI state is left
    /// unchanged.
    /// </summary>
    private void HandleScentScienceLearnMoreClicked()
    {
        if (!QuariraExternalLinks.TryOpenUrl("https://vendor.example/blogs/news"))
        {
            Debug.LogWarning("[DesktopHomeScreenController] Scent Science news destination is not configured.");
        }
    }

    private void HandleArchitectureOfScentFooterClicked()
    {
        if (!QuariraExternalLinks.TryOpenUrl("https://vendor.example/pages/aos"))
        {
            Debug.LogWarning("[DesktopHomeScreenController] Architecture of Scent destination is not configured.");
        }
    }

    private void HandleContactSupportClicked()
    {
        if (!QuariraExternalLinks.TryOpenUrl("mailto:support@vendor.example?subject=Quarira%20Scent%20Studio%20Support"))
        {
            Debug.LogWarning("[DesktopHomeScreenController] Support email destination is not configured.");
        }
    }

    /// <summary>
    /// Closes modals and the picker, then asks the tabs controller for the device-settings
    /// preferences page. The controller is resolved again if it was not found at Awake.
    /// </summary>
    private void HandleDeviceSettingsClicked()
    {
        HideModals();
        HideDeviceSelectionOverlay();

        if (mainMenuTabsController == null)
        {
            mainMenuTabsController = ResolveMainMenuTabsController();
        }

        if (mainMenuTabsController == null)
        {
            Debug.LogWarning("[DesktopHomeScreenController] Could not find DesktopMainMenuTabsController for Device Settings preferences route.");
            return;
        }

        mainMenuTabsController.ShowPreferencesDeviceSettings();
    }

    /// <summary>
    /// The first argument is a fixed source tag and the second is this transform.
    /// </summary>
    private void HandleNotificationsClicked()
    {
        HideModals();
        HideDeviceSelectionOverlay();
        QuariraNotificationInboxOverlay.Show("desktop_home", transform);
    }

    /// <summary>
    /// Same route as the device settings handler, except it opens the connectivity section of
    /// preferences.
    /// </summary>
    private void HandleConnectionStatusClicked()
    {
        HideModals();
        HideDeviceSelectionOverlay();

        if (mainMenuTabsController == null)
        {
            mainMenuTabsController = ResolveMainMenuTabsController();
        }

        if (mainMenuTabsController == null)
        {
            Debug.LogWarning("[DesktopHomeScreenController] Could not find DesktopMainMenuTabsController for Connection Status preferences route.");
            return;
        }

        mainMenuTabsController.ShowPreferencesConnectivitySection();
    }

    /// <summary>
    /// Blocks only when cartridge presence is known and no cartridge is inserted. With unknown
    /// presence, or with no app manager, the modal opens.
    /// </summary>
    private void ShowCassetteModal()
    {
        if (QuariraAppManager.Instance != null &&
            QuariraAppManager.Instance.HasKnownCartridgePresence &&
            !QuariraAppManager.Instance.HasCartridgeInserted)
        {
            Debug.Log("[DesktopHomeScreenController] Cassette details ignored because no cassette is detected.");
            return;
        }

        HideDeviceSelectionOverlay();
        if (cassetteModal != null)
        {
            cassetteModal.SetActive(true);
        }
        if (cassetteGaugePanel != null)
        {
            // Called after activation, so the panel's own code runs on an active hierarchy.
            cassetteGaugePanel.OnModalOpened();
        }
        // The cassette and scent modals are exclusive: opening one deactivates the other.
        if (scentModal != null)
        {
            scentModal.SetActive(false);
        }

        RefreshDesktopOverlayVisibility();
    }

    /// <summary>
    /// Unlike the cassette modal, this one has no cartridge check.
    /// </summary>
    private void ShowScentModal()
    {
        HideDeviceSelectionOverlay();
        if (scentModal != null)
        {
            scentModal.SetActive(true);
        }
        if (cassetteModal != null)
        {
            cassetteModal.SetActive(false);
        }

        RefreshDesktopOverlayVisibility();
    }

    /// <summary>
    /// Closes the two scene modals and the scent-info controller's modal, then recomputes the
    /// overlay, which ends hidden unless some other source keeps a modal visible.
    /// </summary>
    private void HideModals()
    {
        HideLegacyModals();
        if (scentInfoModalController != null)
        {
            scentInfoModalController.Close();
        }
        RefreshDesktopOverlayVisibility();
    }

    private void HideLegacyModals()
    {
        if (cassetteModal != null)
        {
            cassetteModal.SetActive(false);
        }
        if (scentModal != null)
        {
            scentModal.SetActive(false);
        }
    }

    /// <summary>
    /// An overlay press first goes to the scent-info controller. If it reports that it closed
    /// something, the cassette and scent modals stay as they are; otherwise those two are hidden.
    /// </summary>
    private void HandleDesktopOverlayPressed()
    {
        if (scentInfoModalController != null && scentInfoModalController.TryHandleOverlayClose())
        {
            RefreshDesktopOverlayVisibility();
            return;
        }

        HideLegacyModals();
        RefreshDesktopOverlayVisibility();
    }

    /// <summary>
    /// Raised by the scent-info controller's static event, so the overlay follows its modal even
    /// when it opens or closes on its own.
    /// </summary>
    private void HandleScentInfoModalVisibilityChanged()
    {
        RefreshDesktopOverlayVisibility();
    }

    /// <summary>
    /// Shows the overlay when the cassette modal, the scent modal or any scent-info modal is
    /// visible, and hides it otherwise. SetActive is only called on a change.
    /// </summary>
    private void RefreshDesktopOverlayVisibility()
    {
        if (desktopOverlay == null)
        {
            return;
        }

        bool shouldShow = false;
        if (cassetteModal != null && cassetteModal.activeSelf)
        {
            shouldShow = true;
        }
        else if (scentModal != null && scentModal.activeSelf)
        {
            shouldShow = true;
        }
        else if (scentInfoModalController != null && scentInfoModalController.IsAnyModalVisible)
        {
            shouldShow = true;
        }

        if (desktopOverlay.activeSelf != shouldShow)
        {
            desktopOverlay.SetActive(shouldShow);
        }
    }

    /// <summary>
    /// Runs every frame from Update. When the live manager equals the hooked one it returns right
    /// away, so the subscribe-and-refresh work only runs when the singleton appears or changes.
    /// </summary>
    private void HookConnectionEvents()
    {
        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null)
        {
            if (!hasLoggedMissingConnectionManager)
            {
                Debug.LogWarning("[DesktopHomeScreenController] HookConnectionEvents waiting: ConnectionManager.instance is null.");
                hasLoggedMissingConnectionManager = true;
            }
            return;
        }
        // Reset once a manager exists, so a later disappearance logs the warning again.
        hasLoggedMissingConnectionManager = false;

        if (hookedConnectionManager == manager)
        {
            return;
        }

        if (hookedConnectionManager != null)
        {
            Debug.Log($"[DesktopHomeScreenController] HookConnectionEvents rebinding from manager '{hookedConnectionManager.name}' id={hookedConnectionManager.GetInstanceID()} to '{manager.name}' id={manager.GetInstanceID()}");
            // The old manager's listeners are removed so that a replaced singleton cannot keep
            // calling in.
            UnhookConnectionEventsInternal(hookedConnectionManager);
        }

        Debug.Log($"[DesktopHomeScreenController] HookConnectionEvents binding to manager '{manager.name}' id={manager.GetInstanceID()} activeInHierarchy={manager.gameObject.activeInHierarchy} isConnected={manager.isConnected}");
        // Remove-then-add keeps exactly one listener, even if this manager was hooked before.
        manager.OnBLEConnected.RemoveListener(HandleBleConnected);
        manager.OnBLEConnected.AddListener(HandleBleConnected);
        manager.OnBLEDisconnected.RemoveListener(HandleBleDisconnected);
        manager.OnBLEDisconnected.AddListener(HandleBleDisconnected);
        hookedConnectionManager = manager;

        // Hooking a manager that is already connected counts as having seen a session, so a later
        // disconnect can use the reconnect fallback.
        if (manager.isConnected)
        {
            hasObservedConnectedSession = true;
        }

        // The transport icon and status are refreshed here because a new manager may already be
        // connected without firing OnBLEConnected.
        RefreshConnectedTransportIcons();
        RefreshConnectionStatusVisuals();
        Debug.Log($"[DesktopHomeScreenController] HookConnectionEvents complete. useOnboardingAsReconnectFallback={useOnboardingAsReconnectFallback}, requireConnectedSessionBeforeFallback={requireConnectedSessionBeforeFallback}, hasObservedConnectedSession={hasObservedConnectedSession}");
    }

    /// <summary>
    /// Clearing the hooked manager makes the next HookConnectionEvents, after re-enable, subscribe
    /// again.
    /// </summary>
    private void UnhookConnectionEvents()
    {
        UnhookConnectionEventsInternal(hookedConnectionManager);
        hookedConnectionManager = null;
        hasLoggedMissingConnectionManager = false;
    }

    private void UnhookConnectionEventsInternal(ConnectionManager manager)
    {
        if (manager == null)
        {
            return;
        }

        Debug.Log($"[DesktopHomeScreenController] UnhookConnectionEvents from manager '{manager.name}' id={manager.GetInstanceID()}");
        manager.OnBLEConnected.RemoveListener(HandleBleConnected);
        manager.OnBLEDisconnected.RemoveListener(HandleBleDisconnected);
    }

    /// <summary>
    /// Marks the session as observed before anything else, and asks for the device name only if it
    /// is still missing, before the labels refresh.
    /// </summary>
    private void HandleBleConnected()
    {
        hasObservedConnectedSession = true;
        Debug.Log("[DesktopHomeScreenController] HandleBleConnected invoked.");
        RequestDeviceNameIfNeeded();
        RefreshConnectedDeviceNameLabels();
        RefreshConnectedTransportIcons();
        RefreshConnectionStatusVisuals();
    }

    /// <summary>
    /// Labels always refresh first. The reconnect flow then starts only when every check passes in
    /// order: the disconnect was not manual, the device is not asleep, the fallback is enabled, a
    /// session was seen if that is required, the setup flow exists, and that flow is not already
    /// busy.
    /// </summary>
    private void HandleBleDisconnected()
    {
        Debug.Log($"[DesktopHomeScreenController] HandleBleDisconnected invoked. useOnboardingAsReconnectFallback={useOnboardingAsReconnectFallback}, requireConnectedSessionBeforeFallback={requireConnectedSessionBeforeFallback}, hasObservedConnectedSession={hasObservedConnectedSession}, isActiveAndEnabled={isActiveAndEnabled}, gameObjectActiveInHierarchy={gameObject.activeInHierarchy}");
        RefreshConnectedDeviceNameLabels();
        RefreshConnectedTransportIcons();
        RefreshConnectionStatusVisuals();

        var manager = ConnectionManager.instance;
        // A manual disconnect keeps the user on Home without starting onboarding.
        if (manager != null && manager.LastDisconnectSuppressesAutoReconnect)
        {
            Debug.Log("[DesktopHomeScreenController] Manual disconnect stays on Home; reconnect requires explicit user action.");
            return;
        }

        if (manager != null &&
            (manager.IsDeviceSleeping || manager.LastDisconnectWasDeviceSleep))
        {
            Debug.Log("[DesktopHomeScreenController] Device sleep disconnect stays on Home; the shared saved-device reconnect path will recover when Quarira is available.");
            return;
        }

        if (!useOnboardingAsReconnectFallback)
        {
            Debug.Log("[DesktopHomeScreenController] HandleBleDisconnected exiting: onboarding reconnect fallback disabled.");
            return;
        }

        if (requireConnectedSessionBeforeFallback && !hasObservedConnectedSession)
        {
            Debug.Log("[DesktopHomeScreenController] HandleBleDisconnected exiting: no observed connected session.");
            return;
        }

        DesktopSetupFlowController flow = DesktopSetupFlowController.TryGetInstance();
        if (flow == null)
        {
            Debug.LogWarning("[DesktopHomeScreenController] Could not find DesktopSetupFlowController for reconnect fallback.");
            return;
        }

        if (flow.IsHandlingReconnectOrSwitchFlow())
        {
            Debug.Log("[DesktopHomeScreenController] Reconnect fallback ignored because desktop setup flow is already handling reconnect/switch.");
            return;
        }

        // Modals and the picker are closed before the flow takes over, so they do not stay open
        // over it.
        HideModals();
        HideDeviceSelectionOverlay();
        Debug.Log("[DesktopHomeScreenController] HandleBleDisconnected triggering StartReconnectFlow().");
        flow.StartReconnectFlow();
    }

    private void HandleDeviceNameChanged(string _)
    {
        RefreshConnectedDeviceNameLabels();
    }

    /// <summary>
    /// Preferences can change the saved device name, which is used as a label fallback, and can
    /// change the inbox state that drives the unread dot.
    /// </summary>
    private void HandlePreferencesChanged()
    {
        RefreshConnectedDeviceNameLabels();
        RefreshConnectionStatusVisuals();
        RefreshNotificationUnreadIndicator();
    }

    /// <summary>
    /// When init data arrives, the battery label can leave "--%" and the status can change to
    /// Connected, so all three visuals are refreshed.
    /// </summary>
    private void HandleDeviceInitComplete(bool _)
    {
        RefreshConnectedDeviceNameLabels();
        RefreshBatteryPercentLabels();
        RefreshConnectionStatusVisuals();
    }

    private void HandleBatteryLevelChanged(float _)
    {
        RefreshBatteryPercentLabels();
    }

    /// <summary>
    /// Searches only under this transform, inactive objects included. The list is cleared first, so
    /// calling this again never duplicates entries.
    /// </summary>
    private void ResolveConnectedDeviceNameLabels()
    {
        connectedDeviceNameLabels.Clear();

        TMP_Text[] texts = GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text candidate = texts[i];
            if (candidate == null)
            {
                continue;
            }

            string candidateName = candidate.gameObject.name;
            if (string.Equals(candidateName, ConnectedDeviceLabelNameDevi, StringComparison.Ordinal) ||
                string.Equals(candidateName, ConnectedDeviceLabelNameOmar, StringComparison.Ordinal))
            {
                connectedDeviceNameLabels.Add(candidate);
            }
        }
    }

    /// <summary>
    /// Besides collecting the icons, this can fill bleConnectedSprite from the first icon that has
    /// a sprite, when the field is unassigned.
    /// </summary>
    private void ResolveConnectedTransportIcons()
    {
        connectedTransportIcons.Clear();

        Image[] images = GetComponentsInChildren<Image>(true);
        for (int i = 0; i < images.Length; i++)
        {
            Image candidate = images[i];
            if (candidate == null)
            {
                continue;
            }

            if (!string.Equals(candidate.gameObject.name, ConnectedTransportIconName, StringComparison.Ordinal))
            {
                continue;
            }

            connectedTransportIcons.Add(candidate);
            if (bleConnectedSprite == null && candidate.sprite != null)
            {
                bleConnectedSprite = candidate.sprite;
            }
        }
    }

    private void ResolveConnectionStatusVisuals()
    {
        connectionStatusLabels.Clear();

        TMP_Text[] texts = GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text candidate = texts[i];
            if (candidate == null || !string.Equals(candidate.gameObject.name, connectionStatusLabelName, StringComparison.Ordinal))
            {
                continue;
            }

            connectionStatusLabels.Add(candidate);
        }
    }

    private void ResolveBatteryPercentLabels()
    {
        batteryPercentLabels.Clear();

        TMP_Text[] texts = GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text candidate = texts[i];
            if (candidate == null || !string.Equals(candidate.gameObject.name, batteryPercentLabelName, StringComparison.Ordinal))
            {
                continue;
            }

            batteryPercentLabels.Add(candidate);
        }
    }

    /// <summary>
    /// If no labels were found yet, it searches again, for labels created after Awake. The text is
    /// written only when it differs, so no needless mesh rebuild happens.
    /// </summary>
    private void RefreshBatteryPercentLabels()
    {
        if (batteryPercentLabels.Count == 0)
        {
            ResolveBatteryPercentLabels();
        }

        string batteryLabelText = BuildBatteryPercentLabel();
        for (int i = 0; i < batteryPercentLabels.Count; i++)
        {
            TMP_Text label = batteryPercentLabels[i];
            if (label != null && !string.Equals(label.text, batteryLabelText, StringComparison.Ordinal))
            {
                label.text = batteryLabelText;
            }
        }
    }

    /// <summary>
    /// Returns "--%" unless connected, initialised and the battery level is known. The level is
    /// treated as a fraction: 0.456 becomes 45.6, rounds to 46 and gives "46%". A level of 1.02
    /// gives 102, which is clamped to "100%".
    /// </summary>
    private string BuildBatteryPercentLabel()
    {
        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null || !manager.isConnected ||
            DeviceStatus.instance == null ||
            !DeviceStatus.instance.initDataLoaded ||
            !DeviceStatus.instance.batteryLevelKnown)
        {
            return "--%";
        }

        int batteryPercent = Mathf.RoundToInt(DeviceStatus.instance.batteryLevel * 100f);
        batteryPercent = Mathf.Clamp(batteryPercent, 0, 100);
        return batteryPercent + "%";
    }

    /// <summary>
    /// Re-resolves an empty list, then writes the same text into every label and resizes the labels
    /// inside the current-device button.
    /// </summary>
    private void RefreshConnectedDeviceNameLabels()
    {
        if (connectedDeviceNameLabels.Count == 0)
        {
            ResolveConnectedDeviceNameLabels();
        }

        string label = BuildConnectedDeviceLabelText();
        for (int i = 0; i < connectedDeviceNameLabels.Count; i++)
        {
            TMP_Text candidate = connectedDeviceNameLabels[i];
            if (candidate == null)
            {
                continue;
            }

            candidate.text = label;
            ConfigureCurrentDeviceNameLabel(candidate, label);
        }
    }

    /// <summary>
    /// Applies only to labels under the current-device button. The width is the smaller of 99 and
    /// the rounded-up preferred width: a name measuring 63.2 gets 64, and one measuring 140 gets 99
    /// and is cut with an ellipsis. The height is fixed at 20.
    /// </summary>
    private void ConfigureCurrentDeviceNameLabel(TMP_Text label, string deviceName)
    {
        if (currentDeviceButton == null || !label.transform.IsChildOf(currentDeviceButton.transform))
        {
            return;
        }

        label.enableWordWrapping = false;
        label.enableAutoSizing = false;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.alignment = TextAlignmentOptions.MidlineLeft;

        // A ContentSizeFitter would override the explicit size set below, so both of its axes are
        // released.
        ContentSizeFitter fitter = label.GetComponent<ContentSizeFitter>();
        if (fitter != null)
        {
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
        }

        RectTransform labelRect = label.rectTransform;
        float preferredWidth = label.GetPreferredValues(deviceName).x;
        labelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Min(CurrentDeviceNameMaxWidth, Mathf.Ceil(preferredWidth)));
        labelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, CurrentDeviceNameHeight);

        RectTransform buttonRect = currentDeviceButton.transform as RectTransform;
        if (buttonRect != null)
        {
            // Forces the button's layout to rebuild at once, so the button resizes around the new
            // label width in the same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(buttonRect);
        }
    }

    /// <summary>
    /// If no sprite can be chosen, it returns and leaves each icon's existing sprite alone. Each
    /// changed icon is marked dirty so it redraws.
    /// </summary>
    private void RefreshConnectedTransportIcons()
    {
        if (connectedTransportIcons.Count == 0)
        {
            ResolveConnectedTransportIcons();
        }

        Sprite desiredSprite = ResolveConnectedTransportSprite();
        if (desiredSprite == null)
        {
            return;
        }

        for (int i = 0; i < connectedTransportIcons.Count; i++)
        {
            Image icon = connectedTransportIcons[i];
            if (icon == null || icon.sprite == desiredSprite)
            {
                continue;
            }

            icon.sprite = desiredSprite;
            icon.SetAllDirty();
        }
    }

    /// <summary>
    /// Shows "Connected" only when the manager is connected and DeviceStatus is bound to the
    /// current session with init data loaded. Right after a BLE connect, before init data arrives,
    /// the label still reads "Offline".
    /// </summary>
    private void RefreshConnectionStatusVisuals()
    {
        if (connectionStatusLabels.Count == 0)
        {
            ResolveConnectionStatusVisuals();
        }

        ConnectionManager manager = ConnectionManager.instance;
        DeviceStatus status = DeviceStatus.instance;
        bool isCommandConnected = manager != null &&
                                  manager.isConnected &&
                                  status != null &&
                                  status.IsBoundToCurrentConnectionSession &&
                                  status.initDataLoaded;
        string statusLabel = isCommandConnected ? "Connected" : "Offline";
        Color statusColor = isCommandConnected ? connectedStatusColor : disconnectedStatusColor;

        for (int i = 0; i < connectionStatusLabels.Count; i++)
        {
            TMP_Text label = connectionStatusLabels[i];
            if (label == null)
            {
                continue;
            }

            label.text = statusLabel;
            label.color = statusColor;
        }

        // Only the icon tint is changed here; the sprite choice stays with
        // RefreshConnectedTransportIcons.
        for (int i = 0; i < connectedTransportIcons.Count; i++)
        {
            Image icon = connectedTransportIcons[i];
            if (icon == null)
            {
                continue;
            }

            icon.color = statusColor;
        }
    }

    /// <summary>
    /// Uses the serial sprite only when connected, in SERIAL state, with that sprite assigned.
    /// Every other case returns the BLE sprite, which may be null.
    /// </summary>
    private Sprite ResolveConnectedTransportSprite()
    {
        ConnectionManager manager = ConnectionManager.instance;
        if (manager != null && manager.isConnected && manager.deviceState == DeviceState.SERIAL && serialConnectedSprite != null)
        {
            return serialConnectedSprite;
        }

        return bleConnectedSprite;
    }

    /// <summary>
    /// Adds or updates the rounded border child, then forces a layout rebuild so the button's size
    /// is current.
    /// </summary>
    private void ConfigureCurrentDeviceButtonBorder()
    {
        if (currentDeviceButton == null)
        {
            return;
        }

        RectTransform buttonRect = currentDeviceButton.transform as RectTransform;
        if (buttonRect == null)
        {
            return;
        }

        ConfigureTopNavigationButtonBorder(currentDeviceButton, buttonRect, CurrentDeviceButtonBorderName);
        LayoutRebuilder.ForceRebuildLayoutImmediate(buttonRect);
    }

    /// <summary>
    /// Turns the scene's device-settings button into the notifications button by renaming it,
    /// resizing it, moving it, bordering it and relabelling it. ResolveReferences must run before
    /// this, because the rename breaks the serialized path lookups.
    /// </summary>
    private void ConfigureTopRightNotificationsButton()
    {
        if (deviceSettingsButton == null)
        {
            return;
        }

        deviceSettingsButton.gameObject.name = "btn - Button Notifications";

        RectTransform buttonRect = deviceSettingsButton.GetComponent<RectTransform>();
        if (buttonRect != null)
        {
            ContentSizeFitter fitter = deviceSettingsButton.GetComponent<ContentSizeFitter>();
            if (fitter != null)
            {
                fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            }

            // Width is fixed at 154. The current height is kept, except that a zero height becomes
            // 48. Only x is moved, to 1051; y stays.
            buttonRect.sizeDelta = new Vector2(154f, Mathf.Approximately(buttonRect.sizeDelta.y, 0f) ? 48f : buttonRect.sizeDelta.y);
            buttonRect.anchoredPosition = new Vector2(1051f, buttonRect.anchoredPosition.y);
            ConfigureTopNavigationButtonBorder(
                deviceSettingsButton,
                buttonRect,
                NotificationButtonBorderName);
        }

        // FindFirstLabel accepts either the old or the new label text, so this still finds the
        // label after an earlier pass.
        TMP_Text label = FindFirstLabel(deviceSettingsButton.transform);
        if (label != null)
        {
            label.text = TopRightNotificationsLabel;
            label.color = TopRightButtonTextColor;
            label.fontSize = 14f;
            label.fontStyle = FontStyles.Normal;
            label.enableAutoSizing = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.alignment = TextAlignmentOptions.MidlineLeft;
        }

        // The bell button sits under this button, so it is styled before the final layout rebuild.
        ConfigureNotificationsIconButton();

        if (buttonRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(buttonRect);
        }
    }

    /// <summary>
    /// Shared by the current-device and notifications buttons, and both get the same outline color.
    /// The scene Outline is disabled and the border child is reused by name. The border is excluded
    /// from layout, inset by half a unit on every side, and drawn first so it sits behind the
    /// content.
    /// </summary>
    private void ConfigureTopNavigationButtonBorder(Button button, RectTransform buttonRect, string borderName)
    {
        Outline legacyOutline = button.GetComponent<Outline>();
        if (legacyOutline != null)
        {
            legacyOutline.enabled = false;
        }

        Transform borderTransform = buttonRect.Find(borderName);
        if (borderTransform == null)
        {
            GameObject borderObject = new GameObject(
                borderName,
                typeof(RectTransform),
                typeof(CanvasRenderer));
            borderObject.layer = button.gameObject.layer;
            borderObject.transform.SetParent(buttonRect, false);
            borderTransform = borderObject.transform;
        }

        LayoutElement layoutElement = borderTransform.GetComponent<LayoutElement>();
        if (layoutElement == null)
        {
            layoutElement = borderTransform.gameObject.AddComponent<LayoutElement>();
        }
        // Without ignoreLayout, a layout group on the button would place the border as a normal
        // child, not stretch it across the button.
        layoutElement.ignoreLayout = true;

        RectTransform borderRect = borderTransform as RectTransform;
        borderRect.anchorMin = Vector2.zero;
        borderRect.anchorMax = Vector2.one;
        borderRect.pivot = new Vector2(0.5f, 0.5f);
        borderRect.offsetMin = new Vector2(0.5f, 0.5f);
        borderRect.offsetMax = new Vector2(-0.5f, -0.5f);
        borderRect.localRotation = Quaternion.identity;
        borderRect.localScale = Vector3.one;

        MPImageBasic border = borderTransform.GetComponent<MPImageBasic>();
        if (border == null)
        {
            border = borderTransform.gameObject.AddComponent<MPImageBasic>();
        }

        border.Shape = DrawShape.Rectangle;
        border.RectangleCornerRadius = new Vector4(4f, 4f, 4f, 4f);
        border.FallOffDistance = 0.5f;
        border.color = Color.white;
        border.OutlineColor = NotificationButtonBorderColor;
        border.OutlineWidth = 1f;
        // The border never catches clicks, so the button itself keeps receiving them.
        border.raycastTarget = false;
        borderTransform.SetAsFirstSibling();
    }

    /// <summary>
    /// Rebuilds the square icon button as a fixed 32 by 32 bell tile. The layout group and fitter
    /// are disabled, so they cannot resize it, and every child except the bell and the unread dot
    /// is hidden.
    /// </summary>
    private void ConfigureNotificationsIconButton()
    {
        if (deviceSettingsIconButton == null)
        {
            return;
        }

        deviceSettingsIconButton.gameObject.name = "btn - Button Notification Bell";

        HorizontalLayoutGroup layoutGroup = deviceSettingsIconButton.GetComponent<HorizontalLayoutGroup>();
        if (layoutGroup != null)
        {
            layoutGroup.enabled = false;
        }

        ContentSizeFitter fitter = deviceSettingsIconButton.GetComponent<ContentSizeFitter>();
        if (fitter != null)
        {
            fitter.enabled = false;
        }

        RectTransform buttonRect = deviceSettingsIconButton.GetComponent<RectTransform>();
        if (buttonRect != null)
        {
            buttonRect.sizeDelta = new Vector2(32f, 32f);
        }

        LayoutElement buttonLayout = deviceSettingsIconButton.GetComponent<LayoutElement>();
        if (buttonLayout == null)
        {
            buttonLayout = deviceSettingsIconButton.gameObject.AddComponent<LayoutElement>();
        }
        buttonLayout.minWidth = 32f;
        buttonLayout.minHeight = 32f;
        buttonLayout.preferredWidth = 32f;
        buttonLayout.preferredHeight = 32f;

        Image legacyIconTile = deviceSettingsIconButton.GetComponent<Image>();
        if (legacyIconTile != null)
        {
            legacyIconTile.color = NotificationIconTileColor;
        }

        // Both runtime children are looked up before the loop, so the loop skips them when it
        // hides the remaining scene children.
        Transform iconTransform = deviceSettingsIconButton.transform.Find("Notification Bell Icon Runtime");
        Transform unreadIndicatorTransform = deviceSettingsIconButton.transform.Find(NotificationUnreadIndicatorName);
        for (int i = 0; i < deviceSettingsIconButton.transform.childCount; i++)
        {
            Transform child = deviceSettingsIconButton.transform.GetChild(i);
            if (child != iconTransform && child != unreadIndicatorTransform)
            {
                child.gameObject.SetActive(false);
            }
        }

        if (iconTransform == null)
        {
            GameObject iconObject = new GameObject(
                "Notification Bell Icon Runtime",
                typeof(RectTransform),
                typeof(CanvasRenderer));
            iconObject.transform.SetParent(deviceSettingsIconButton.transform, false);
            iconTransform = iconObject.transform;
        }
        else if (iconTransform.GetComponent<CanvasRenderer>() == null)
        {
            iconTransform.gameObject.AddComponent<CanvasRenderer>();
        }

        RectTransform iconRect = iconTransform as RectTransform;
        if (iconRect != null)
        {
            iconRect.anchorMin = new Vector2(0.5f, 0.5f);
            iconRect.anchorMax = new Vector2(0.5f, 0.5f);
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.anchoredPosition = Vector2.zero;
            iconRect.sizeDelta = new Vector2(24f, 24f);
        }

        BellIconGraphic bellIcon = iconTransform.GetComponent<BellIconGraphic>();
        Image bellImage = iconTransform.GetComponent<Image>();
        // A loaded sprite is shown through an Image, with the procedural graphic disabled. When
        // the sprite is missing, the Image is disabled and the procedural bell is drawn in the
        // same color.
        Sprite bellSprite = Resources.Load<Sprite>(NotificationBellSpriteResourcePath);
        if (bellSprite != null)
        {
            if (bellIcon != null)
            {
                bellIcon.enabled = false;
            }

            if (bellImage == null)
            {
                bellImage = iconTransform.gameObject.AddComponent<Image>();
            }

            bellImage.sprite = bellSprite;
            bellImage.type = Image.Type.Simple;
            bellImage.preserveAspect = true;
            bellImage.useSpriteMesh = true;
            bellImage.color = NotificationIconColor;
            bellImage.raycastTarget = false;
            bellImage.enabled = true;
        }
        else
        {
            if (bellImage != null)
            {
                bellImage.enabled = false;
            }

            if (bellIcon == null)
            {
                bellIcon = iconTransform.gameObject.AddComponent<BellIconGraphic>();
            }

            bellIcon.color = NotificationIconColor;
            bellIcon.raycastTarget = false;
            bellIcon.enabled = true;
        }

        // Activated at the end, because an earlier pass may have hidden it while it had a
        // different role.
        iconTransform.gameObject.SetActive(true);

        // The border is added before the dot, and the dot is moved last among the siblings, so it
        // draws on top of the tile and the bell.
        ConfigureNotificationIconButtonBorder(buttonRect, legacyIconTile);
        AttachNotificationUnreadIndicator();
    }

    /// <summary>
    /// The border takes over as the visible tile: it is filled with the tile color while the
    /// original Image becomes clear. It is then set as the target graphic, so button color
    /// transitions tint the border.
    /// </summary>
    private void ConfigureNotificationIconButtonBorder(RectTransform buttonRect, Image legacyTile)
    {
        if (deviceSettingsIconButton == null || buttonRect == null)
        {
            return;
        }

        Outline legacyOutline = deviceSettingsIconButton.GetComponent<Outline>();
        if (legacyOutline != null)
        {
            legacyOutline.enabled = false;
        }

        Transform borderTransform = buttonRect.Find(NotificationIconButtonBorderName);
        if (borderTransform == null)
        {
            GameObject borderObject = new GameObject(
                NotificationIconButtonBorderName,
                typeof(RectTransform),
                typeof(CanvasRenderer));
            borderObject.layer = deviceSettingsIconButton.gameObject.layer;
            borderObject.transform.SetParent(buttonRect, false);
            borderTransform = borderObject.transform;
        }

        LayoutElement layoutElement = borderTransform.GetComponent<LayoutElement>();
        if (layoutElement == null)
        {
            layoutElement = borderTransform.gameObject.AddComponent<LayoutElement>();
        }
        layoutElement.ignoreLayout = true;

        RectTransform borderRect = borderTransform as RectTransform;
        borderRect.anchorMin = Vector2.zero;
        borderRect.anchorMax = Vector2.one;
        borderRect.pivot = new Vector2(0.5f, 0.5f);
        borderRect.offsetMin = new Vector2(0.5f, 0.5f);
        borderRect.offsetMax = new Vector2(-0.5f, -0.5f);
        borderRect.localRotation = Quaternion.identity;
        borderRect.localScale = Vector3.one;

        MPImageBasic border = borderTransform.GetComponent<MPImageBasic>();
        if (border == null)
        {
            border = borderTransform.gameObject.AddComponent<MPImageBasic>();
        }

        border.Shape = DrawShape.Rectangle;
        border.RectangleCornerRadius = new Vector4(2f, 2f, 2f, 2f);
        border.FallOffDistance = 0.5f;
        border.color = NotificationIconTileColor;
        border.OutlineColor = NotificationIconButtonBorderColor;
        border.OutlineWidth = 1f;
        border.raycastTarget = false;
        borderTransform.gameObject.SetActive(true);
        // Placed first so it draws behind the bell and the unread dot.
        borderTransform.SetAsFirstSibling();

        if (legacyTile != null)
        {
            legacyTile.color = Color.clear;
        }

        deviceSettingsIconButton.targetGraphic = border;
    }

    /// <summary>
    /// For the same inbox instance it only refreshes the dot. For a new instance it unhooks the old
    /// one, subscribes once with remove-then-add, and refreshes.
    /// </summary>
    private void HookNotificationInboxEvents()
    {
        QuariraNotificationInboxService inbox = QuariraNotificationInboxService.EnsureInstance();
        if (inbox == null)
        {
            return;
        }

        if (notificationInboxHook == inbox)
        {
            RefreshNotificationUnreadIndicator();
            return;
        }

        UnhookNotificationInboxEvents();
        notificationInboxHook = inbox;
        notificationInboxHook.InboxChanged -= HandleNotificationInboxChanged;
        notificationInboxHook.InboxChanged += HandleNotificationInboxChanged;
        RefreshNotificationUnreadIndicator();
    }

    private void UnhookNotificationInboxEvents()
    {
        if (notificationInboxHook == null)
        {
            return;
        }

        notificationInboxHook.InboxChanged -= HandleNotificationInboxChanged;
        notificationInboxHook = null;
    }

    private void HandleNotificationInboxChanged()
    {
        RefreshNotificationUnreadIndicator();
    }

    /// <summary>
    /// Finds or creates the dot under the bell button, anchors it to the top-right corner, shapes
    /// it as an 8-unit circle and refreshes its visibility. It runs from the icon setup, so the dot
    /// exists before any inbox event arrives.
    /// </summary>
    private void AttachNotificationUnreadIndicator()
    {
        if (deviceSettingsIconButton == null)
        {
            return;
        }

        notificationUnreadIndicator = deviceSettingsIconButton.transform.Find(NotificationUnreadIndicatorName) as RectTransform;
        if (notificationUnreadIndicator == null)
        {
            GameObject indicatorObject = new GameObject(
                NotificationUnreadIndicatorName,
                typeof(RectTransform),
                typeof(CanvasRenderer));
            indicatorObject.transform.SetParent(deviceSettingsIconButton.transform, false);
            notificationUnreadIndicator = indicatorObject.GetComponent<RectTransform>();
        }

        MPImageBasic dot = notificationUnreadIndicator.GetComponent<MPImageBasic>();
        if (dot == null)
        {
            dot = notificationUnreadIndicator.gameObject.AddComponent<MPImageBasic>();
        }
        dot.Shape = DrawShape.Circle;
        // CircleFitToRect makes the circle's size follow the 8 by 8 rect instead of a separate
        // radius.
        dot.CircleFitToRect = true;
        dot.FallOffDistance = 0.5f;
        dot.color = NotificationUnreadIndicatorColor;
        dot.raycastTarget = false;

        notificationUnreadIndicator.anchorMin = Vector2.one;
        notificationUnreadIndicator.anchorMax = Vector2.one;
        notificationUnreadIndicator.pivot = new Vector2(0.5f, 0.5f);
        notificationUnreadIndicator.anchoredPosition = NotificationUnreadIndicatorOffset;
        notificationUnreadIndicator.sizeDelta = new Vector2(NotificationUnreadIndicatorSize, NotificationUnreadIndicatorSize);
        notificationUnreadIndicator.localRotation = Quaternion.identity;
        notificationUnreadIndicator.localScale = Vector3.one;
        notificationUnreadIndicator.SetAsLastSibling();

        RefreshNotificationUnreadIndicator();
    }

    /// <summary>
    /// The dot is shown when AttentionCount is above zero. The hooked inbox is preferred, with the
    /// static Instance as a fallback. It is moved last again so later siblings cannot cover it.
    /// </summary>
    private void RefreshNotificationUnreadIndicator()
    {
        if (notificationUnreadIndicator == null)
        {
            return;
        }

        QuariraNotificationInboxService inbox = notificationInboxHook != null
            ? notificationInboxHook
            : QuariraNotificationInboxService.Instance;
        bool hasAttention = inbox != null && inbox.AttentionCount > 0;
        notificationUnreadIndicator.gameObject.SetActive(hasAttention);
        if (hasAttention)
        {
            notificationUnreadIndicator.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Prefers a label whose text is either the old "Device Settings" or the new notifications
    /// text. Otherwise it returns the first TMP label in hierarchy order, or null when there is
    /// none.
    /// </summary>
    private static TMP_Text FindFirstLabel(Transform root)
    {
        if (root == null)
        {
            return null;
        }

        TMP_Text[] labels = root.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < labels.Length; i++)
        {
            TMP_Text candidate = labels[i];
            if (candidate == null)
            {
                continue;
            }

            if (candidate.text == "Device Settings" || candidate.text == TopRightNotificationsLabel)
            {
                return candidate;
            }
        }

        return labels.Length > 0 ? labels[0] : null;
    }

    /// <summary>
    /// Draws a bell outline from line quads in an 18-unit design space centered on the rect, with y
    /// pointing up. For a 24 by 24 rect, scale is 24/18 ≈ 1.33 and the stroke is max(1, 2) = 2
    /// units thick.
    /// </summary>
    private sealed class BellIconGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            Rect rect = GetPixelAdjustedRect();
            float scale = Mathf.Min(rect.width, rect.height) / 18f;
            // A zero-sized rect gives scale 0, so the cleared mesh is left empty.
            if (scale <= 0f)
            {
                return;
            }

            Vector2 center = rect.center;
            Color32 col = color;
            float thickness = Mathf.Max(1f, 1.5f * scale);

            // Short vertical stroke above the dome, from y 8 to y 10.
            AddPolyline(vh, center, scale, thickness, col, new[]
            {
                new Vector2(0f, 8f),
                new Vector2(0f, 10f)
            });

            // Bell outline.
            AddPolyline(vh, center, scale, thickness, col, new[]
            {
                new Vector2(-4.5f, 1.5f),
                new Vector2(-4.5f, 5f),
                new Vector2(-2.5f, 7.5f),
                new Vector2(0f, 8.5f),
                new Vector2(2.5f, 7.5f),
                new Vector2(4.5f, 5f),
                new Vector2(4.5f, 1.5f)
            });
            // Flared lower body, from the dome's shoulders at y 1.5 down to a base at y -4.5 that
            // is 13 units wide.
            AddPolyline(vh, center, scale, thickness, col, new[]
            {
                new Vector2(-4.5f, 1.5f),
                new Vector2(-6.5f, -4.5f),
                new Vector2(6.5f, -4.5f),
                new Vector2(4.5f, 1.5f)
            });

            // Short 4-unit stroke under the base.
            AddPolyline(vh, center, scale, thickness, col, new[]
            {
                new Vector2(-2f, -6.5f),
                new Vector2(2f, -6.5f)
            });
        }

        /// <summary>
        /// N points make N minus 1 independent segments. Corners are simply overlapping quads, with
        /// no joins between them.
        /// </summary>
        private static void AddPolyline(VertexHelper vh, Vector2 center, float scale, float thickness, Color32 color, Vector2[] points)
        {
            if (points == null || points.Length < 2)
            {
                return;
            }

            for (int index = 0; index < points.Length - 1; index++)
            {
                AddLine(vh, center + points[index] * scale, center + points[index + 1] * scale, thickness, color);
            }
        }

        /// <summary>
        /// Makes each segment a rectangle by offsetting both ends along the perpendicular by half
        /// the thickness. For (0,0) to (10,0) with thickness 2, the corners are (0,-1), (0,1),
        /// (10,1) and (10,-1), which form two triangles. Zero-length segments are skipped.
        /// </summary>
        private static void AddLine(VertexHelper vh, Vector2 start, Vector2 end, float thickness, Color32 color)
        {
            Vector2 direction = end - start;
            if (direction.sqrMagnitude <= Mathf.Epsilon)
            {
                return;
            }

            Vector2 normal = new Vector2(-direction.y, direction.x).normalized * (thickness * 0.5f);
            int index = vh.currentVertCount;

            vh.AddVert(start - normal, color, Vector2.zero);
            vh.AddVert(start + normal, color, Vector2.zero);
            vh.AddVert(end + normal, color, Vector2.zero);
            vh.AddVert(end - normal, color, Vector2.zero);

            vh.AddTriangle(index, index + 1, index + 2);
            vh.AddTriangle(index, index + 2, index + 3);
        }
    }

    /// <summary>
    /// Each value maps to one status card; SetCassetteStatus activates the matching card only.
    /// </summary>
    private enum CassetteStatus
    {
        Yellow,
        Red,
        Green
    }

    /// <summary>
    /// An empty or null path returns null, so unset serialized paths resolve to nothing.
    /// </summary>
    private Transform FindTransform(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        return transform.Find(path);
    }

    private GameObject FindGameObject(string path)
    {
        Transform t = FindTransform(path);
        return t != null ? t.gameObject : null;
    }

    private Button FindButton(string path)
    {
        Transform t = FindTransform(path);
        return t != null ? t.GetComponent<Button>() : null;
    }

    /// <summary>
    /// Returns null only when the path finds nothing. An existing object always comes back with a
    /// Button, one being added if needed.
    /// </summary>
    private Button FindOrAddButton(string path)
    {
        Transform t = FindTransform(path);
        if (t == null)
        {
            return null;
        }

        Button button = t.GetComponent<Button>();
        if (button == null)
        {
            button = t.gameObject.AddComponent<Button>();
        }

        return button;
    }

    /// <summary>
    /// Turns any object into a nearly invisible, clickable area. Negative raycastPadding enlarges
    /// the hit area by 10 units on each side. Navigation is turned off, so keyboard and gamepad
    /// focus skip it.
    /// </summary>
    private static Button EnsureTransparentButton(Transform target)
    {
        if (target == null)
        {
            return null;
        }

        Image hitTarget = target.GetComponent<Image>();
        if (hitTarget == null)
        {
            hitTarget = target.gameObject.AddComponent<Image>();
        }

        hitTarget.color = new Color(1f, 1f, 1f, 0.001f);
        hitTarget.raycastTarget = true;
        hitTarget.raycastPadding = new Vector4(-10f, -10f, -10f, -10f);

        Button button = target.GetComponent<Button>();
        if (button == null)
        {
            button = target.gameObject.AddComponent<Button>();
        }

        button.transition = Selectable.Transition.None;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.targetGraphic = hitTarget;
        return button;
    }

    /// <summary>
    /// Finds every descendant at any depth with the exact name, adds a Button where missing, and
    /// appends to the list without clearing it.
    /// </summary>
    private static void CollectButtonsByName(
        Transform root,
        string buttonName,
        List<Button> targetList)
    {
        if (root == null || string.IsNullOrEmpty(buttonName) || targetList == null)
        {
            return;
        }

        List<Transform> found = new List<Transform>();
        FindChildrenByName(root, buttonName, found);

        for (int i = 0; i < found.Count; i++)
        {
            Transform target = found[i];
            Button btn = target.GetComponent<Button>();
            if (btn == null)
            {
                btn = target.gameObject.AddComponent<Button>();
            }

            targetList.Add(btn);
        }
    }

    /// <summary>
    /// Same search as CollectButtonsByName, but each match also gets a near-transparent Image for
    /// hit testing. No padding is applied, unlike EnsureTransparentButton.
    /// </summary>
    private static void CollectTransparentButtonsByName(
        Transform root,
        string buttonName,
        List<Button> targetList,
        bool clearTargetList = true)
    {
        if (root == null || string.IsNullOrEmpty(buttonName) || targetList == null)
        {
            return;
        }

        if (clearTargetList)
        {
            targetList.Clear();
        }
        List<Transform> found = new List<Transform>();
        FindChildrenByName(root, buttonName, found);

        for (int i = 0; i < found.Count; i++)
        {
            Transform target = found[i];

            Button btn = target.GetComponent<Button>();
            if (btn == null)
            {
                btn = target.gameObject.AddComponent<Button>();
            }

            Image hitTarget = target.GetComponent<Image>();
            if (hitTarget == null)
            {
                hitTarget = target.gameObject.AddComponent<Image>();
            }

            hitTarget.color = new Color(1f, 1f, 1f, 0.001f);
            hitTarget.raycastTarget = true;

            btn.targetGraphic = hitTarget;
            targetList.Add(btn);
        }
    }

    /// <summary>
    /// Searches in order: this object, its parents (inactive included), its children, then the
    /// whole scene including inactive objects. The first hit wins.
    /// </summary>
    private DesktopMainMenuTabsController ResolveMainMenuTabsController()
    {
        DesktopMainMenuTabsController controller = GetComponent<DesktopMainMenuTabsController>();
        if (controller != null)
        {
            return controller;
        }

        controller = GetComponentInParent<DesktopMainMenuTabsController>(true);
        if (controller != null)
        {
            return controller;
        }

        controller = GetComponentInChildren<DesktopMainMenuTabsController>(true);
        if (controller != null)
        {
            return controller;
        }

        return FindObjectOfType<DesktopMainMenuTabsController>(true);
    }

    /// <summary>
    /// A button counts as "add device" if its name is the configured one, or if its name, TMP label
    /// or legacy Text contains the add keywords. For example, "Add Device" matches, while "Device
    /// A" does not.
    /// </summary>
    private bool IsAddDeviceSelectionButton(Button button)
    {
        if (button == null)
        {
            return false;
        }

        string inspectorName = button.gameObject.name;
        if (string.Equals(inspectorName, deviceSelectionAddButtonName, StringComparison.Ordinal) ||
            ContainsAddDeviceText(inspectorName))
        {
            return true;
        }

        TMP_Text labelText = button.GetComponentInChildren<TMP_Text>(true);
        if (labelText != null && ContainsAddDeviceText(labelText.text))
        {
            return true;
        }

        Text altText = button.GetComponentInChildren<Text>(true);
        return altText != null && ContainsAddDeviceText(altText.text);
    }

    /// <summary>
    /// Needs "Add" plus a second keyword, all compared case-insensitively, so a text containing
    /// "Add" alone does not match. Blank text is rejected.
    /// </summary>
    private static bool ContainsAddDeviceText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return value.IndexOf("Add", StringComparison.OrdinalIgnoreCase) >= 0 &&
               (value.IndexOf("Device", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("Quarira", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Direct children only, exact case-sensitive name, first match.
    /// </summary>
    private static GameObject FindChildByName(Transform root, string childName)
    {
        if (root == null || string.IsNullOrEmpty(childName))
        {
            return null;
        }

        foreach (Transform child in root)
        {
            if (child.name == childName)
            {
                return child.gameObject;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first: each child is checked, then its whole subtree, before the next sibling. The
    /// result is the first match in that order, not the shallowest one.
    /// </summary>
    private static Transform FindDescendantContains(Transform root, string nameFragment)
    {
        if (root == null || string.IsNullOrEmpty(nameFragment))
        {
            return null;
        }

        foreach (Transform child in root)
        {
            if (child.name.IndexOf(nameFragment, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return child;
            }

            Transform nested = FindDescendantContains(child, nameFragment);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Collects every match at all depths. A matching object's own children are searched too.
    /// </summary>
    private static void FindChildrenByName(Transform root, string childName, List<Transform> results)
    {
        if (root == null || results == null)
        {
            return;
        }

        foreach (Transform child in root)
        {
            if (child.name == childName)
            {
                results.Add(child);
            }

            if (child.childCount > 0)
            {
                FindChildrenByName(child, childName, results);
            }
        }
    }

    /// <summary>
    /// Name sources in priority order: DeviceStatus name, then the connected manager's name, then
    /// the saved-connection name from preferences, then the fallback. Each is trimmed, so " Studio
    /// " shows as "Studio", and whitespace-only names fall through to the next source.
    /// </summary>
    private string BuildConnectedDeviceLabelText()
    {
        if (DeviceStatus.instance != null)
        {
            string statusName = DeviceStatus.instance.deviceName;
            if (!string.IsNullOrWhiteSpace(statusName))
            {
                return statusName.Trim();
            }
        }

        ConnectionManager manager = ConnectionManager.instance;
        if (manager != null && manager.isConnected)
        {
            string managerName = manager.GetDeviceName();
            if (!string.IsNullOrWhiteSpace(managerName))
            {
                return managerName.Trim();
            }
        }

        QuariraPreferencesService preferences = ResolvePreferencesService();
        string savedName = preferences != null ? preferences.BuildSavedConnectionDisplayName() : string.Empty;
        if (!string.IsNullOrWhiteSpace(savedName))
        {
            return savedName.Trim();
        }

        return emptyDeviceNameFallback;
    }

    /// <summary>
    /// Resolving also caches the service, which the unhook relies on. Remove-then-add leaves a
    /// single handler.
    /// </summary>
    private void HookPreferencesService()
    {
        QuariraPreferencesService service = ResolvePreferencesService();
        if (service == null)
        {
            return;
        }

        service.PreferencesChanged -= HandlePreferencesChanged;
        service.PreferencesChanged += HandlePreferencesChanged;
    }

    private void UnhookPreferencesService()
    {
        if (preferencesService == null)
        {
            return;
        }

        preferencesService.PreferencesChanged -= HandlePreferencesChanged;
    }

    /// <summary>
    /// EnsureInstance is called only while the cache is empty. After that the cached instance is
    /// returned.
    /// </summary>
    private QuariraPreferencesService ResolvePreferencesService()
    {
        if (preferencesService == null)
        {
            preferencesService = QuariraPreferencesService.EnsureInstance();
        }

        return preferencesService;
    }

    /// <summary>
    /// Asks the device for its name only when the setting is on, no onboarding or metadata step is
    /// suppressing requests, a device is connected, and the current name is blank or "ERROR" in any
    /// letter case.
    /// </summary>
    private void RequestDeviceNameIfNeeded()
    {
        if (!requestDeviceNameOnEnable)
        {
            return;
        }

        if (QuariraDeviceBootstrapCoordinator.CriticalMetadataInProgress ||
            DesktopSetupFlowController.SuppressSharedPostConnectDeviceSettingsForDesktopOnboarding ||
            MainMobileFlowController.SuppressGlobalAppLoadingForMobileOnboarding)
        {
            return;
        }

        if (DeviceStatus.instance == null)
        {
            return;
        }

        if (ConnectionManager.instance == null || !ConnectionManager.instance.isConnected)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(DeviceStatus.instance.deviceName) &&
            !string.Equals(DeviceStatus.instance.deviceName, "ERROR", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        DeviceStatus.instance.GetDeviceName();
    }

    /// <summary>
    /// Activates the card matching the status and deactivates the other two. Cards that were not
    /// found are skipped.
    /// </summary>
    private void SetCassetteStatus(CassetteStatus status)
    {
        if (cassetteStatusYellow != null)
        {
            cassetteStatusYellow.SetActive(status == CassetteStatus.Yellow);
        }

        if (cassetteStatusRed != null)
        {
            cassetteStatusRed.SetActive(status == CassetteStatus.Red);
        }

        if (cassetteStatusGreen != null)
        {
            cassetteStatusGreen.SetActive(status == CassetteStatus.Green);
        }
    }

}
