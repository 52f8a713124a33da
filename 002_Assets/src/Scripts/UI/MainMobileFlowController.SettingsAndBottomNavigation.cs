/*
 * Holds the inspector settings for this mobile flow controller: layout and safe area, Android
 * system bar styling, intro logo timing, BLE connect and switch timeouts, firmware restart
 * recovery and text optimisation. It also holds the runtime state fields: UI element lists, asset
 * caches, discovered devices, remembered screen sizes and page targets. The static helpers walk a
 * UI hierarchy by object name, including inactive objects, to find buttons, labels, icons and
 * indicators. Found bottom navigation items and indicators are appended to the shared lists here.
 * Helper searches return null or leave lists unchanged on a null root or a blank name.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using MPUIKIT;
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    [SerializeField] private Vector2 referenceResolution = new Vector2(375f, 812f);
    [SerializeField] [Range(0f, 1f)] private float matchWidthOrHeight = 0.5f;
    [SerializeField] private bool fitToSafeArea = true;
    [SerializeField] private bool useSafeAreaInEditor = true;
    [SerializeField] private bool styleAndroidStatusBar = true;
    [SerializeField] private Color androidStatusBarColor = TopSafeAreaFillFallbackColor;
    [SerializeField] private bool androidUseDarkStatusBarIcons = true;
    [SerializeField] private bool androidDrawStatusBarBackgroundForEdgeToEdge = true;
    [SerializeField] private bool styleAndroidNavigationBar = true;
    [SerializeField] private Color androidNavigationBarColor = TopSafeAreaFillFallbackColor;
    [SerializeField] private bool androidUseDarkNavigationBarIcons = true;
    [SerializeField] private Color cameraBackgroundColor = ConnectedPageBackgroundColor;
    [SerializeField] [Min(0f)] private float introStartLogoHoldSeconds = 0.5f;
    [SerializeField] [Min(0f)] private float introStartLogoFadeOutSeconds = 0.5f;
    [SerializeField] [Min(0f)] private float introEndLogoFadeInDelaySeconds = 0.25f;
    [SerializeField] [Min(0f)] private float introEndLogoFadeInSeconds = 0.5f;
    [SerializeField] [Min(0f)] private float introEndLogoHoldSeconds = 0.5f;
    [SerializeField] private Color connectedIconColor =
        new Color(0.35f, 0.95f, 0.56f, 1f);
    [SerializeField] private Color disconnectedIconColor =
        new Color(0.72f, 0.72f, 0.72f, 1f);
    [SerializeField] [Min(0f)] private float topNavigationContentInset = 16f;
    [SerializeField] [Min(0f)] private float homeContentSideInset = 16f;
    [SerializeField] [Min(1f)] private float homeContentMaxWidth = 344.06f;
    [SerializeField] [Min(0f)] private float homeContentBottomPaddingExtra = 25f;
    [SerializeField] [Min(0f)] private float homeScrollBottomNavigationGap = 6f;
    [SerializeField] [Min(0f)] private float cassetteExitHitPadding = 14f;
    [SerializeField] [Min(0f)] private float mobileBackHitPadding = 12f;
    [SerializeField] [Min(0f)] private float bottomNavigationHitPadding = 24f;
    [SerializeField] [Min(0f)] private float deviceSelectorHitPadding = 16f;
    [SerializeField] [Min(0f)] private float deviceOverlayTopGap = 8f;
    [SerializeField] [Min(0f)] private float deviceOverlayViewportPadding = 8f;
    [SerializeField] [Min(30)] private int mobileTargetFrameRate = 60;
    [SerializeField] private bool disableNonInteractiveTextRaycasts = true;
    [SerializeField] [Min(0.05f)] private float activeUiRefreshIntervalSeconds = 0.4f;
    [SerializeField] [Min(0.1f)] private float idleUiRefreshIntervalSeconds = 1.2f;
    [SerializeField] [Min(1f)] private float connectUiTimeoutSeconds = 9f;
    [SerializeField] private bool disconnectConnectedMobileDeviceBeforeNewBleConnect = true;
    [SerializeField] [Min(0.25f)] private float mobileDeviceSwitchDisconnectTimeoutSeconds = 2f;
    [SerializeField] [Min(0f)] private float mobileDeviceSwitchDisconnectSettleSeconds = 0.25f;
    [SerializeField] [Min(0f)] private float postConnectDisconnectGuardSeconds = 0.75f;
    [SerializeField] private bool showBleConnectedSuccessPage = true;
    [SerializeField] [Min(0f)] private float bleConnectedSuccessHoldSeconds = 0.85f;
    [SerializeField] private bool showConnectedPersonalizePage = true;
    [SerializeField] private string connectedDeviceNameFallback = "Quarira";
    [SerializeField] [Min(0.5f)] private float connectedDeviceNameFetchTimeoutSeconds = 25f;
    [SerializeField] private bool skipMobileOnboardingWhenComplete = true;
    [SerializeField] private bool releaseMobileOnboardingUiAfterCompletion = true;
    [SerializeField] private bool unloadUnusedAssetsAfterMobileOnboardingRelease = true;
    [SerializeField] private bool enableMobileFirmwareDfu = true;
    [SerializeField] [Min(0f)] private float mobileUpdateCheckMinimumHoldSeconds = 1.25f;
    [SerializeField] [Min(0.5f)] private float mobileFirmwareVersionTimeoutSeconds = 25f;
    [Header("Mobile Firmware Restart")]
    [SerializeField] [Min(0f)] private float mobileFirmwareUpdateCompleteDisplaySeconds = 2f;
    [SerializeField] [Min(0f)] private float mobileFirmwareRestartMinimumVisibleSeconds = 0.5f;
    [SerializeField] [Min(5f)] private float mobileFirmwareRestartReconnectTimeoutSeconds = 45f;
    [SerializeField] [Min(1f)] private float mobileFirmwareRestartConnectAttemptTimeoutSeconds = 12f;
    [SerializeField] [Min(0.5f)] private float mobileFirmwareRestartMetadataTimeoutSeconds = 15f;
    [SerializeField] [Min(0f)] private float nativePermissionResolutionSettleSeconds = 0.5f;
    [Header("Mobile Typography")]
    [SerializeField] private bool applyFigmaTypographyToRuntimeText = true;
    [Tooltip("Disables expensive TMP OpenType feature lookups on mobile UI text. This reduces startup/home-transition native memory spikes.")]
    [SerializeField] private bool optimizeMobileTextMeshProForRuntime = true;
    [SerializeField] private bool disableMobileTmpKerning = true;
    [SerializeField] private bool clearMobileTmpFontFeatures = true;
    [SerializeField] private bool replaceLegacyMontserratFontsWithInter = true;

    private readonly List<RectTransform> assemblyGuideDotRects = new List<RectTransform>();
    private readonly List<MPImageBasic> assemblyGuideDotImages = new List<MPImageBasic>();
    private readonly List<CalibrationPositioningVideoBinding> calibrationPositioningVideoBindings = new List<CalibrationPositioningVideoBinding>();
    private readonly Dictionary<string, Sprite> assemblyGuideSpriteCache = new Dictionary<string, Sprite>();
    private readonly Dictionary<string, UnityEngine.Video.VideoClip> assemblyGuideVideoCache = new Dictionary<string, UnityEngine.Video.VideoClip>();
    private readonly Dictionary<string, Sprite> calibrationPositioningPosterSpriteCache = new Dictionary<string, Sprite>();
    private readonly List<Button> cassetteDetailButtons = new List<Button>();
    private readonly List<Button> intensityButtons = new List<Button>();
    private readonly List<Button> calibrationIntensityButtons = new List<Button>();
    private readonly List<RectTransform> mobileNotificationUnreadIndicators = new List<RectTransform>();
    private readonly List<BottomNavigationItem> bottomNavigationItems = new List<BottomNavigationItem>();
    private readonly List<BottomNavigationIndicator> bottomNavigationIndicators = new List<BottomNavigationIndicator>();
    private readonly List<TMP_Text> connectedLabels = new List<TMP_Text>();
    private readonly List<Row> scanningRows = new List<Row>();
    private readonly List<Row> pairingRows = new List<Row>();
    private readonly List<Row> selectRows = new List<Row>();
    private readonly List<CrossPlatformDevice> discoveredDevices = new List<CrossPlatformDevice>();
    /// <summary>
    /// Ordinal comparison makes key matching exact and case-sensitive, so keys differing only in
    /// letter case count as different devices.
    /// </summary>
    private readonly HashSet<string> discoveredKeys = new HashSet<string>(StringComparer.Ordinal);
    private float lastMobilePreferencesFirmwareAutoCheckRealtime = -300f;
    private float mobileFirmwareRestartConnectAttemptStartedAt = -1f;
    private string mobileFirmwareRestartExpectedDeviceId = string.Empty;
    private string mobileFirmwareRestartExpectedDeviceName = string.Empty;
    private readonly QuariraFirmwareRestartRecoverySession mobileFirmwareRestartRecovery =
        new QuariraFirmwareRestartRecoverySession();
    private Vector2 mobilePageSize = DefaultMobilePageSize;
    /// <summary>
    /// These -1 values match no real safe area rectangle or screen size, so the first measured
    /// value always differs from the stored one.
    /// </summary>
    private Rect lastSafeArea = new Rect(-1f, -1f, -1f, -1f);
    private Vector2Int lastScreenSize = new Vector2Int(-1, -1);
    private Rect lastTopInsetSafeArea = new Rect(-1f, -1f, -1f, -1f);
    private Vector2Int lastTopInsetScreenSize = new Vector2Int(-1, -1);
    /// <summary>
    /// -1 is outside every list index, so no discovered device starts out selected.
    /// </summary>
    private int selectedDeviceIndex = -1;
    private Page pairingFailureReturnTarget = Page.PairingStart;
    private string bleConnectionFailureReason = string.Empty;
    private int selectedIntensity = 4;
    private float connectUiTimeoutUntil = -1f;
    private float suppressDisconnectNavigationUntil = -1f;
    private bool rowStructureDirty = true;
    private bool rowVisualsDirty = true;
    private int lastRenderedDiscoveredCount = -1;
    /// <summary>
    /// int.MinValue differs from every list index and from the -1 start value of
    /// selectedDeviceIndex, so the first comparison against either never matches.
    /// </summary>
    private int lastRenderedSelectedDeviceIndex = int.MinValue;
    private Color bottomNavActiveColor = new Color(0.11764706f, 0.1254902f, 0.1882353f, 1f);
    private Color bottomNavInactiveColor = new Color(0.427451f, 0.4509804f, 0.53333336f, 1f);
    private Page scanningBackTarget = Page.PairingStart;
    private Page calibrationCompletionPage = Page.AllDone;
    private Page calibrationExitPage = Page.AlmostThere;
    private Page mobileFirmwareUpdateExitPage = Page.AlmostThere;
    private Vector2Int lastAppliedAndroidSystemBarScreenSize = new Vector2Int(-1, -1);

    /// <summary>
    /// Searches root's descendants, including inactive ones, in GetComponentsInChildren order and
    /// returns the first component whose object name contains partialName, ignoring case. For
    /// example, "icon" matches an object named "NavIcon". Returns null if nothing matches, the root
    /// is null or the name is blank.
    /// </summary>
    private static T FindNamedComponentInChildren<T>(Transform root, string partialName)
        where T : Component
    {
        if (root == null || string.IsNullOrWhiteSpace(partialName))
        {
            return null;
        }

        T[] components = root.GetComponentsInChildren<T>(true);
        for (int i = 0; i < components.Length; i++)
        {
            T component = components[i];
            // GetComponentsInChildren also returns components on root itself, so root is skipped
            // and only true descendants can match.
            if (component == null || component.transform == root)
            {
                continue;
            }

            if (component.name.IndexOf(partialName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return component;
            }
        }

        return null;
    }

    /// <summary>
    /// Records a button's icon and label for the bottom bar, appending one entry per call. A null
    /// selectedPage keeps the item tied to no page, and a null button adds nothing.
    /// </summary>
    private void AddBottomNavigationItem(
        Button button,
        Page? selectedPage = null)
    {
        if (button == null) return;

        bottomNavigationItems.Add(new BottomNavigationItem
        {
            icon = ResolveButtonIcon(button),
            label = ResolveButtonLabel(button),
            selectedPage = selectedPage
        });
    }

    /// <summary>
    /// Looks up the active tab indicator, searching under the first non-null button in this order:
    /// home, scent lab, preferences. The entry keeps references to all three buttons, including any
    /// that are null.
    /// </summary>
    private void AddBottomNavigationIndicator(Button homeButton, Button scentLabButton, Button preferencesButton)
    {
        RectTransform indicator = FindDeepExact(
            homeButton != null
                ? homeButton.transform
                : scentLabButton != null
                    ? scentLabButton.transform
                    : preferencesButton != null
                        ? preferencesButton.transform
                        : null,
            "Navigation Active Tab Indicator") as RectTransform;

        if (indicator == null) return;

        bottomNavigationIndicators.Add(new BottomNavigationIndicator
        {
            indicator = indicator,
            homeButton = homeButton,
            scentLabButton = scentLabButton,
            preferencesButton = preferencesButton
        });
    }

    /// <summary>
    /// Reads a colour from the buttons in the order given. Within each button the icon colour wins
    /// over the label colour, and the first button that has either one decides the result. For
    /// example, if the first button has no icon but has a label, the label colour is returned and
    /// later buttons are not checked. The fallback is returned for a null or empty array, or when
    /// no button has an icon or label.
    /// </summary>
    private static Color ResolveBottomNavigationColor(Color fallback, params Button[] buttons)
    {
        if (buttons == null) return fallback;

        for (int i = 0; i < buttons.Length; i++)
        {
            Image icon = ResolveButtonIcon(buttons[i]);
            if (icon != null) return icon.color;

            TMP_Text label = ResolveButtonLabel(buttons[i]);
            if (label != null) return label.color;
        }

        return fallback;
    }

    /// <summary>
    /// Appends every Button found on descendants whose name exactly equals exactName. Objects with
    /// that name but no Button component are skipped. The output list is not cleared, so calling
    /// twice with the same arguments adds duplicates.
    /// </summary>
    private static void CollectButtons(Transform root, string exactName, List<Button> output)
    {
        if (root == null || output == null || string.IsNullOrWhiteSpace(exactName)) return;

        List<Transform> tabs = new List<Transform>();
        FindChildrenByExactName(root, exactName, tabs);
        for (int i = 0; i < tabs.Count; i++)
        {
            Button button = tabs[i].GetComponent<Button>();
            if (button != null) output.Add(button);
        }
    }

    /// <summary>
    /// Matching uses ordinal comparison on the label's object name, so it is case-sensitive and
    /// exact. Inactive labels are included, and matches are appended without clearing the output.
    /// </summary>
    private static void CollectTexts(Transform root, string exactName, List<TMP_Text> output)
    {
        if (root == null || output == null || string.IsNullOrWhiteSpace(exactName)) return;

        TMP_Text[] labels = root.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < labels.Length; i++)
        {
            TMP_Text label = labels[i];
            if (label == null || !string.Equals(label.gameObject.name, exactName, StringComparison.Ordinal)) continue;
            output.Add(label);
        }
    }

    /// <summary>
    /// Turns off raycastTarget on every TextMeshPro and legacy Text label under root, including
    /// inactive ones. Labels stay hit-testable only when a parent Selectable uses them as its
    /// targetGraphic. Clearing the flag stops plain labels from taking pointer hits meant for
    /// elements behind them. Running this again is harmless, because labels already off are
    /// skipped.
    /// </summary>
    private static void DisableNonInteractiveTextRaycasts(Transform root)
    {
        if (root == null) return;

        TMP_Text[] tmpLabels = root.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < tmpLabels.Length; i++)
        {
            TMP_Text label = tmpLabels[i];
            if (label == null || !label.raycastTarget || IsGraphicReferencedBySelectable(label)) continue;
            label.raycastTarget = false;
        }

        // Legacy UnityEngine.UI.Text is handled in a separate pass because it is a different
        // component type from TMP_Text.
        Text[] uiTexts = root.GetComponentsInChildren<Text>(true);
        for (int i = 0; i < uiTexts.Length; i++)
        {
            Text label = uiTexts[i];
            if (label == null || !label.raycastTarget || IsGraphicReferencedBySelectable(label)) continue;
            label.raycastTarget = false;
        }
    }

    /// <summary>
    /// Returns true when any Selectable above the graphic uses this exact graphic as its
    /// targetGraphic, so turning off its raycasts could stop that control's clicks.
    /// </summary>
    private static bool IsGraphicReferencedBySelectable(Graphic graphic)
    {
        if (graphic == null) return false;

        // GetComponentsInParent also includes the graphic's own GameObject, so a Button on the
        // same object as its label counts. Passing true includes inactive parents.
        Selectable[] parents = graphic.GetComponentsInParent<Selectable>(true);
        for (int i = 0; i < parents.Length; i++)
        {
            if (parents[i] != null && parents[i].targetGraphic == graphic)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true when the row list is null, or when any row is null, has no view or no name, or
    /// has no action while requireAction is set. An empty list returns false, so having no rows
    /// counts as valid.
    /// </summary>
    private static bool HasInvalidRowBindings(List<Row> rows, bool requireAction)
    {
        if (rows == null) return true;

        for (int i = 0; i < rows.Count; i++)
        {
            Row row = rows[i];
            if (row == null ||
                row.view == null ||
                row.name == null ||
                (requireAction && row.action == null))
            {
                return true;
            }
        }

        return false;
    }
}
