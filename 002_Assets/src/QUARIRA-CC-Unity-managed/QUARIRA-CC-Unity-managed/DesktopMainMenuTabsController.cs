/*
 * Drives a four-tab desktop main menu: it recolours the tab buttons and shows or hides the content
 * roots that match the chosen tab. Any button, icon, label, decoration or content root not set in
 * the Inspector is looked up by child name or by a fixed scene path. Awake runs a set order:
 * resolve references, give each button a background Image, bind click listeners, then select My
 * Device. Public methods let other code open the Preferences panel at a given section or by a
 * route string. The Preferences root is found or built on demand, and it always gets a
 * DesktopPreferencesController.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DesktopMainMenuTabsController : MonoBehaviour
{
    /// <summary>
    /// SelectTab and the content switch compare these values only for equality, so the shown code
    /// never uses their numbers.
    /// </summary>
    private enum TabId
    {
        MyDevice = 0,
        ScentLab = 1,
        BrowseGames = 2,
        Preferences = 3
    }

    [Header("Buttons")]
    [SerializeField] private Button myDeviceButton;
    [SerializeField] private Button scentLabButton;
    [SerializeField] private Button browseGamesButton;
    [SerializeField] private Button preferencesButton;

    [Header("Button Visuals")]
    [SerializeField] private Image myDeviceIcon;
    [SerializeField] private Image scentLabIcon;
    [SerializeField] private Image browseGamesIcon;
    [SerializeField] private Image preferencesIcon;
    [SerializeField] private TMP_Text myDeviceLabel;
    [SerializeField] private TMP_Text scentLabLabel;
    [SerializeField] private TMP_Text browseGamesLabel;
    [SerializeField] private TMP_Text preferencesLabel;
    [SerializeField] private GameObject myDeviceSelectedDecoration;
    [SerializeField] private GameObject scentLabSelectedDecoration;
    [SerializeField] private GameObject browseGamesSelectedDecoration;
    [SerializeField] private GameObject preferencesSelectedDecoration;

    [Header("Content Roots")]
    [SerializeField] private GameObject homeScreenMenuRoot;
    [SerializeField] private GameObject scentLabScreenCardsRoot;
    [SerializeField] private GameObject preferencesRoot;

    [Header("Browse Games Behavior")]
    [SerializeField] private bool browseGamesUsesHomeMenu = true;

    [Header("Colors")]
    [SerializeField] private Color selectedBackgroundColor = new Color32(0x1E, 0x20, 0x30, 0xFF);
    [SerializeField] private Color unselectedBackgroundColor = new Color32(0xFF, 0xFF, 0xFF, 0xFF);
    [SerializeField] private Color selectedForegroundColor = new Color32(0xFF, 0xFF, 0xFF, 0xFF);
    [SerializeField] private Color unselectedForegroundColor = new Color32(0x3F, 0x43, 0x54, 0xFF);

    /// <summary>
    /// Filled by CacheBackgrounds. Each stays null when its button could not be found.
    /// </summary>
    private Image myDeviceBackground;
    private Image scentLabBackground;
    private Image browseGamesBackground;
    private Image preferencesBackground;
    /// <summary>
    /// The first button background found, preferring My Device's existing Image; other backgrounds
    /// copy a few render settings from it.
    /// </summary>
    private Image backgroundTemplate;
    /// <summary>
    /// Guards against adding or removing the click listeners twice.
    /// </summary>
    private bool listenersBound;

    /// <summary>
    /// Unity calls this in the editor when the component is added or reset, so the Inspector shows
    /// the found references. It also goes through EnsurePreferencesRoot, so the Preferences root
    /// may be found or created here as well.
    /// </summary>
    private void Reset()
    {
        AutoAssignReferences();
    }

    private void Awake()
    {
        // The order below matters. Backgrounds and listeners need the buttons resolved first, and
        // the initial selection needs the backgrounds and content roots in place.
        QuariraPreferencesService.EnsureInstance();
        AutoAssignReferences();
        CacheBackgrounds();
        BindListeners();
        ApplyInitialState();
    }

    private void OnDestroy()
    {
        // Removes only what BindListeners added. Nothing happens if binding never ran.
        UnbindListeners();
    }

    /// <summary>
    /// Only fields that are still null get filled, so Inspector assignments always win. The named
    /// button lookups search direct children of this object only.
    /// </summary>
    private void AutoAssignReferences()
    {
        if (myDeviceButton == null)
        {
            myDeviceButton = FindButton("btn - Button My Device");
        }

        if (scentLabButton == null)
        {
            scentLabButton = FindButton("btn - Button Scent Lab");
        }

        if (browseGamesButton == null)
        {
            browseGamesButton = FindButton("btn - Button Browse Games");
        }

        if (preferencesButton == null)
        {
            preferencesButton = FindButton("btn - Button Preferences");
        }

        // Second try for Preferences: scan the whole hierarchy when no direct child had the
        // expected name.
        if (preferencesButton == null)
        {
            preferencesButton = FindPreferencesButton();
        }

        // Per-button visuals are searched inside that button. Scent Lab and Browse Games get no
        // decoration lookup, so their decorations come only from the Inspector.
        if (myDeviceButton != null)
        {
            if (myDeviceIcon == null)
            {
                myDeviceIcon = FindChildImage(myDeviceButton.transform, "img - Icon");
            }

            if (myDeviceLabel == null)
            {
                // Includes inactive children and returns the first TMP_Text on the button or its
                // descendants.
                myDeviceLabel = myDeviceButton.GetComponentInChildren<TMP_Text>(true);
            }

            if (myDeviceSelectedDecoration == null)
            {
                // Transform.Find with a plain name checks direct children only.
                Transform decoration = myDeviceButton.transform.Find("img - Button Decorative Shape");
                if (decoration != null)
                {
                    myDeviceSelectedDecoration = decoration.gameObject;
                }
            }
        }

        if (scentLabButton != null)
        {
            if (scentLabIcon == null)
            {
                scentLabIcon = FindChildImage(scentLabButton.transform, "img - Icon");
            }

            if (scentLabLabel == null)
            {
                scentLabLabel = scentLabButton.GetComponentInChildren<TMP_Text>(true);
            }
        }

        if (browseGamesButton != null)
        {
            if (browseGamesIcon == null)
            {
                // Matched as a case-sensitive substring of the child's name, so any child whose
                // name contains this text qualifies.
                browseGamesIcon = FindChildImage(browseGamesButton.transform, "sports_esports");
            }

            if (browseGamesLabel == null)
            {
                browseGamesLabel = browseGamesButton.GetComponentInChildren<TMP_Text>(true);
            }
        }

        if (preferencesButton != null)
        {
            if (preferencesIcon == null)
            {
                // Tries the "settings" name first, then any child whose name contains "Icon".
                preferencesIcon = FindChildImage(preferencesButton.transform, "settings");
                if (preferencesIcon == null)
                {
                    preferencesIcon = FindChildImage(preferencesButton.transform, "Icon");
                }
            }

            if (preferencesLabel == null)
            {
                preferencesLabel = preferencesButton.GetComponentInChildren<TMP_Text>(true);
            }

            if (preferencesSelectedDecoration == null)
            {
                Transform decoration = preferencesButton.transform.Find("img - Button Decorative Shape");
                if (decoration != null)
                {
                    preferencesSelectedDecoration = decoration.gameObject;
                }
            }
        }

        if (homeScreenMenuRoot == null)
        {
            // GameObject.Find returns only active objects. The path, including its trailing space,
            // must match the hierarchy names exactly.
            GameObject homeMenu = GameObject.Find("Canvas/Desktop Screen Home Screen - Uni/Container Home Screen UI/Content Home Screen UI/Content Home Screen Main UI/Container Home Screen Menu Item ");
            if (homeMenu != null)
            {
                homeScreenMenuRoot = homeMenu;
            }
        }

        if (scentLabScreenCardsRoot == null)
        {
            GameObject scentLabCards = GameObject.Find("Canvas/Desktop Screen Home Screen - Uni/Container Home Screen UI/Content Home Screen UI/Content Home Screen Main UI/Container Scent Lab Screen Cards");
            if (scentLabCards != null)
            {
                scentLabScreenCardsRoot = scentLabCards;
            }
        }

        // Runs last because, when the Preferences root is missing, it uses the parent of the home
        // menu or scent lab cards found above.
        EnsurePreferencesRoot();
    }

    /// <summary>
    /// Returns null when the direct child is missing or carries no Button.
    /// </summary>
    private Button FindButton(string childName)
    {
        Transform child = transform.Find(childName);
        return child != null ? child.GetComponent<Button>() : null;
    }

    /// <summary>
    /// Searches from the hierarchy root, including inactive objects. A candidate under a
    /// left-navigation ancestor is returned at once. Otherwise the first candidate in traversal
    /// order is returned, or null if there is none.
    /// </summary>
    private Button FindPreferencesButton()
    {
        Button[] buttons = (transform.root != null ? transform.root : transform).GetComponentsInChildren<Button>(true);
        Button fallback = null;

        for (int i = 0; i < buttons.Length; i++)
        {
            Button candidate = buttons[i];
            if (!IsPreferencesCandidate(candidate))
            {
                continue;
            }

            if (IsLikelyLeftNavigationButton(candidate))
            {
                return candidate;
            }

            if (fallback == null)
            {
                fallback = candidate;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Rejects buttons inside the runtime Preferences screen and buttons whose names contain App
    /// Preferences or Device Settings. It accepts three exact names, compared case-insensitively,
    /// or any button with a text child reading exactly "Preferences". For example, "Button App
    /// Preferences" is rejected before the label test runs.
    /// </summary>
    private static bool IsPreferencesCandidate(Button button)
    {
        if (button == null)
        {
            return false;
        }

        if (HasAncestorNamed(button.transform, "Desktop Preferences Screen Runtime"))
        {
            return false;
        }

        string buttonName = button.gameObject.name;
        if (NameContains(buttonName, "App Preferences") || NameContains(buttonName, "Device Settings"))
        {
            return false;
        }

        if (string.Equals(buttonName, "btn - Button Preferences", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(buttonName, "Button Preferences", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(buttonName, "Preferences", System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return HasExactChildLabel(button.transform, "Preferences");
    }

    /// <summary>
    /// Walks from the button itself up to the root; any name containing one of these substrings, in
    /// any case, counts.
    /// </summary>
    private static bool IsLikelyLeftNavigationButton(Button button)
    {
        for (Transform current = button.transform; current != null; current = current.parent)
        {
            string currentName = current.gameObject.name;
            if (NameContains(currentName, "Content / Left Side") ||
                NameContains(currentName, "Home Screen Menu Navigation") ||
                NameContains(currentName, "Below Divider") ||
                NameContains(currentName, "Left Side") ||
                NameContains(currentName, "Menu Navigation"))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The starting transform is tested as well as its ancestors.
    /// </summary>
    private static bool HasAncestorNamed(Transform transformToCheck, string partialName)
    {
        for (Transform current = transformToCheck; current != null; current = current.parent)
        {
            if (NameContains(current.gameObject.name, partialName))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks both TextMeshPro and legacy Text children, including inactive ones. The trimmed text
    /// must equal the label as a whole string, ignoring case: " Preferences " matches, "App
    /// Preferences" does not.
    /// </summary>
    private static bool HasExactChildLabel(Transform parent, string label)
    {
        TMP_Text[] tmpTexts = parent.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < tmpTexts.Length; i++)
        {
            TMP_Text tmpText = tmpTexts[i];
            if (tmpText != null && string.Equals(tmpText.text.Trim(), label, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        Text[] texts = parent.GetComponentsInChildren<Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            Text text = texts[i];
            if (text != null && string.Equals(text.text.Trim(), label, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Null or empty names never match; comparison is ordinal and ignores case.
    /// </summary>
    private static bool NameContains(string source, string value)
    {
        return !string.IsNullOrEmpty(source) && source.IndexOf(value, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Skips the parent's own Image, which serves as the button background, and returns the first
    /// descendant Image whose name contains the text. The match is case-sensitive.
    /// </summary>
    private static Image FindChildImage(Transform parent, string partialName)
    {
        if (parent == null)
        {
            return null;
        }

        Image[] images = parent.GetComponentsInChildren<Image>(true);
        for (int i = 0; i < images.Length; i++)
        {
            Image image = images[i];
            if (image == null)
            {
                continue;
            }

            if (image.transform == parent)
            {
                continue;
            }

            if (image.gameObject.name.Contains(partialName))
            {
                return image;
            }
        }

        return null;
    }

    /// <summary>
    /// My Device goes first and is the only one allowed to seed the template, so its existing Image
    /// sets the style the others copy.
    /// </summary>
    private void CacheBackgrounds()
    {
        myDeviceBackground = EnsureButtonBackground(myDeviceButton, true);
        scentLabBackground = EnsureButtonBackground(scentLabButton, false);
        browseGamesBackground = EnsureButtonBackground(browseGamesButton, false);
        preferencesBackground = EnsureButtonBackground(preferencesButton, false);
    }

    /// <summary>
    /// Example: My Device has an Image, which becomes the template unchanged. Scent Lab's Image
    /// then copies its style. If My Device is missing, the function returns null without touching
    /// the template. Scent Lab's copy then does nothing because no template exists yet, and Scent
    /// Lab's Image becomes the template for the buttons after it.
    /// </summary>
    private Image EnsureButtonBackground(Button button, bool allowTemplateSource)
    {
        if (button == null)
        {
            return null;
        }

        Image background = button.GetComponent<Image>();
        if (background == null)
        {
            // A button without an Image gets one added here. Its style is copied only if a
            // template already exists.
            background = button.gameObject.AddComponent<Image>();
            CopyTemplateBackgroundStyle(background);
        }
        else if (allowTemplateSource && backgroundTemplate == null)
        {
            backgroundTemplate = background;
        }
        else if (!allowTemplateSource)
        {
            CopyTemplateBackgroundStyle(background);
        }

        if (backgroundTemplate == null)
        {
            backgroundTemplate = background;
        }

        return background;
    }

    /// <summary>
    /// Resets just these four properties. Sprite and colour are left alone, and colour is set later
    /// by ApplyTabVisual. A null material makes the Image use the default UI material.
    /// </summary>
    private void CopyTemplateBackgroundStyle(Image target)
    {
        if (target == null || backgroundTemplate == null)
        {
            return;
        }

        target.material = null;
        target.type = Image.Type.Simple;
        target.preserveAspect = false;
        // Copying raycastTarget keeps click detection on the added or restyled backgrounds the
        // same as on the template.
        target.raycastTarget = backgroundTemplate.raycastTarget;
    }

    /// <summary>
    /// Missing buttons are skipped, and the flag is set even when no button was bound.
    /// </summary>
    private void BindListeners()
    {
        if (listenersBound)
        {
            return;
        }

        if (myDeviceButton != null)
        {
            myDeviceButton.onClick.AddListener(OnMyDeviceClicked);
        }

        if (scentLabButton != null)
        {
            scentLabButton.onClick.AddListener(OnScentLabClicked);
        }

        if (browseGamesButton != null)
        {
            browseGamesButton.onClick.AddListener(OnBrowseGamesClicked);
        }

        if (preferencesButton != null)
        {
            preferencesButton.onClick.AddListener(OnPreferencesClicked);
        }

        listenersBound = true;
    }

    /// <summary>
    /// RemoveListener matches the same method groups added in BindListeners.
    /// </summary>
    private void UnbindListeners()
    {
        if (!listenersBound)
        {
            return;
        }

        if (myDeviceButton != null)
        {
            myDeviceButton.onClick.RemoveListener(OnMyDeviceClicked);
        }

        if (scentLabButton != null)
        {
            scentLabButton.onClick.RemoveListener(OnScentLabClicked);
        }

        if (browseGamesButton != null)
        {
            browseGamesButton.onClick.RemoveListener(OnBrowseGamesClicked);
        }

        if (preferencesButton != null)
        {
            preferencesButton.onClick.RemoveListener(OnPreferencesClicked);
        }

        listenersBound = false;
    }

    private void ApplyInitialState()
    {
        SelectTab(TabId.MyDevice);
    }

    private void OnMyDeviceClicked()
    {
        SelectTab(TabId.MyDevice);
    }

    private void OnScentLabClicked()
    {
        SelectTab(TabId.ScentLab);
    }

    private void OnBrowseGamesClicked()
    {
        SelectTab(TabId.BrowseGames);
    }

    private void OnPreferencesClicked()
    {
        SelectTab(TabId.Preferences);
    }

    /// <summary>
    /// Each Show method first makes sure the root exists, then selects the tab, which activates the
    /// root, and only then asks the controller for the section. Without a root, only the tab
    /// visuals change.
    /// </summary>
    public void ShowPreferencesConnectivitySection()
    {
        EnsurePreferencesRoot();
        SelectTab(TabId.Preferences);
        DesktopPreferencesController preferencesController = preferencesRoot != null ? preferencesRoot.GetComponent<DesktopPreferencesController>() : null;
        if (preferencesController != null)
        {
            preferencesController.ShowConnectivitySection();
        }
    }

    public void ShowPreferencesDeviceSettings()
    {
        EnsurePreferencesRoot();
        SelectTab(TabId.Preferences);
        DesktopPreferencesController preferencesController = preferencesRoot != null ? preferencesRoot.GetComponent<DesktopPreferencesController>() : null;
        if (preferencesController != null)
        {
            preferencesController.ShowDeviceSettingsTop();
        }
    }

    public void ShowPreferencesAppPreferences()
    {
        EnsurePreferencesRoot();
        SelectTab(TabId.Preferences);
        DesktopPreferencesController preferencesController = preferencesRoot != null ? preferencesRoot.GetComponent<DesktopPreferencesController>() : null;
        if (preferencesController != null)
        {
            preferencesController.ShowAppPreferencesTop();
        }
    }

    /// <summary>
    /// Returns whether the controller was reached, so the route handler can report the outcome.
    /// </summary>
    public bool ShowPreferencesFeedbackSection()
    {
        EnsurePreferencesRoot();
        SelectTab(TabId.Preferences);
        DesktopPreferencesController preferencesController = preferencesRoot != null ? preferencesRoot.GetComponent<DesktopPreferencesController>() : null;
        if (preferencesController != null)
        {
            preferencesController.ShowFeedbackSection();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Normalises by trimming, lower-casing and turning backslashes into slashes: "
    /// Preferences\\Device_Settings " becomes "preferences/device_settings". Unknown, empty or
    /// whitespace routes return false and change nothing. Browse Games, connectivity and
    /// calibration have no route here.
    /// </summary>
    public bool TryOpenDesktopNotificationRoute(string route)
    {
        if (string.IsNullOrWhiteSpace(route))
            return false;

        string normalized = route.Trim().ToLowerInvariant().Replace('\\', '/');
        switch (normalized)
        {
            case "home":
                SelectTab(TabId.MyDevice);
                return true;
            case "scent_lab":
                SelectTab(TabId.ScentLab);
                return true;
            case "preferences":
                EnsurePreferencesRoot();
                SelectTab(TabId.Preferences);
                return true;
            case "preferences/device_settings":
            // The firmware route opens the same device settings view as its parent route.
            case "preferences/device_settings/firmware":
                ShowPreferencesDeviceSettings();
                return true;
            case "preferences/app_preferences":
                ShowPreferencesAppPreferences();
                return true;
            case "preferences/feedback":
                return ShowPreferencesFeedbackSection();
            default:
                return false;
        }
    }

    /// <summary>
    /// The message and warning flag pass through unchanged. They default to null and false.
    /// </summary>
    public void ShowPreferencesCalibrationSection(string statusMessage = null, bool isWarning = false)
    {
        EnsurePreferencesRoot();
        SelectTab(TabId.Preferences);
        DesktopPreferencesController preferencesController = preferencesRoot != null ? preferencesRoot.GetComponent<DesktopPreferencesController>() : null;
        if (preferencesController != null)
        {
            preferencesController.ShowCalibrationSection(statusMessage, isWarning);
        }
    }

    /// <summary>
    /// Both steps set every tab and root on each call, so selecting the current tab again is
    /// harmless.
    /// </summary>
    private void SelectTab(TabId tabId)
    {
        SetVisualState(tabId);
        SetContentState(tabId);
    }

    private void SetVisualState(TabId selectedTab)
    {
        ApplyTabVisual(myDeviceBackground, myDeviceIcon, myDeviceLabel, myDeviceSelectedDecoration, selectedTab == TabId.MyDevice);
        ApplyTabVisual(scentLabBackground, scentLabIcon, scentLabLabel, scentLabSelectedDecoration, selectedTab == TabId.ScentLab);
        ApplyTabVisual(browseGamesBackground, browseGamesIcon, browseGamesLabel, browseGamesSelectedDecoration, selectedTab == TabId.BrowseGames);
        ApplyTabVisual(preferencesBackground, preferencesIcon, preferencesLabel, preferencesSelectedDecoration, selectedTab == TabId.Preferences);
    }

    /// <summary>
    /// Any missing part is skipped. The decoration shows only on the selected tab.
    /// </summary>
    private void ApplyTabVisual(Image background, Image icon, TMP_Text label, GameObject selectedDecoration, bool selected)
    {
        if (background != null)
        {
            background.color = selected ? selectedBackgroundColor : unselectedBackgroundColor;
        }

        if (icon != null)
        {
            icon.color = selected ? selectedForegroundColor : unselectedForegroundColor;
        }

        if (label != null)
        {
            label.color = selected ? selectedForegroundColor : unselectedForegroundColor;
        }

        if (selectedDecoration != null)
        {
            selectedDecoration.SetActive(selected);
        }
    }

    /// <summary>
    /// The result for each tab: Preferences turns on its root and turns off the home menu and
    /// cards. Scent Lab turns off the home menu and turns on the cards. My Device turns on the home
    /// menu and turns off the cards. Browse Games does the same as My Device only when
    /// browseGamesUsesHomeMenu is set.
    /// </summary>
    private void SetContentState(TabId selectedTab)
    {
        if (preferencesRoot != null)
        {
            preferencesRoot.SetActive(selectedTab == TabId.Preferences);
        }

        if (selectedTab == TabId.Preferences)
        {
            if (homeScreenMenuRoot != null)
            {
                homeScreenMenuRoot.SetActive(false);
            }

            if (scentLabScreenCardsRoot != null)
            {
                scentLabScreenCardsRoot.SetActive(false);
            }
        }
        else if (selectedTab == TabId.ScentLab)
        {
            if (homeScreenMenuRoot != null)
            {
                homeScreenMenuRoot.SetActive(false);
            }

            if (scentLabScreenCardsRoot != null)
            {
                scentLabScreenCardsRoot.SetActive(true);
            }
        }
        else if (selectedTab == TabId.MyDevice || browseGamesUsesHomeMenu)
        {
            if (homeScreenMenuRoot != null)
            {
                homeScreenMenuRoot.SetActive(true);
            }

            if (scentLabScreenCardsRoot != null)
            {
                scentLabScreenCardsRoot.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Looks up the root by scene path while the field is unset. GameObject.Find skips inactive
    /// objects, so an inactive existing root is found only through the field.
    /// </summary>
    private void EnsurePreferencesRoot()
    {
        if (preferencesRoot == null)
        {
            preferencesRoot = GameObject.Find("Canvas/Desktop Screen Home Screen - Uni/Container Home Screen UI/Content Home Screen UI/Content Home Screen Main UI/Desktop Preferences Screen Runtime");
        }

        if (preferencesRoot != null)
        {
            // The layout is reapplied and a controller added even for a root that already existed,
            // so the Show methods can rely on both.
            ConfigurePreferencesRootRect(preferencesRoot.GetComponent<RectTransform>());
            if (preferencesRoot.GetComponent<DesktopPreferencesController>() == null)
            {
                preferencesRoot.AddComponent<DesktopPreferencesController>();
            }
            return;
        }

        // Parent fallbacks in order: the home menu's parent, then the cards' parent, then the main
        // content path.
        Transform parent = null;
        if (homeScreenMenuRoot != null && homeScreenMenuRoot.transform.parent != null)
        {
            parent = homeScreenMenuRoot.transform.parent;
        }
        else if (scentLabScreenCardsRoot != null && scentLabScreenCardsRoot.transform.parent != null)
        {
            parent = scentLabScreenCardsRoot.transform.parent;
        }

        if (parent == null)
        {
            GameObject mainContentRoot = GameObject.Find("Canvas/Desktop Screen Home Screen - Uni/Container Home Screen UI/Content Home Screen UI/Content Home Screen Main UI");
            if (mainContentRoot != null)
            {
                parent = mainContentRoot.transform;
            }
        }

        if (parent == null)
        {
            // The field stays null, so every later Preferences call repeats the search and content
            // switching skips the root.
            Debug.LogWarning("[DesktopMainMenuTabsController] Unable to create Preferences root because the desktop main content root was not found.");
            return;
        }

        // The name matches the ancestor that IsPreferencesCandidate excludes, so buttons inside
        // this screen never count as the navigation Preferences button.
        preferencesRoot = new GameObject("Desktop Preferences Screen Runtime", typeof(RectTransform));
        preferencesRoot.transform.SetParent(parent, false);
        ConfigurePreferencesRootRect(preferencesRoot.GetComponent<RectTransform>());
        preferencesRoot.AddComponent<DesktopPreferencesController>();
        // Created inactive so it stays hidden until the Preferences tab is selected.
        preferencesRoot.SetActive(false);
    }

    /// <summary>
    /// Anchors and pivots at the parent's top-left corner, places the root 72 units below that
    /// corner, and gives it a fixed 1176 by 828 size at unit scale.
    /// </summary>
    private static void ConfigurePreferencesRootRect(RectTransform rect)
    {
        if (rect == null)
        {
            return;
        }

        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(0f, -72f);
        rect.sizeDelta = new Vector2(1176f, 828f);
        rect.localScale = Vector3.one;
    }
}
