/*
 * Shows one scent's info modal at a time and writes the user's choices straight back. Awake finds
 * and binds the named parts, then hides the root; OpenForCard builds a root if none was found,
 * fills the parts from the card and the saved intensity level, and shows it. The toggle, level and
 * play handlers act only while a card is open: they write to the card controller's enabled-scent
 * store and to QuariraPreferencesService, then RefreshControls re-derives which buttons are
 * usable. ModalVisibilityChanged fires only when the modal actually goes from hidden to shown or
 * back.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The Scent Lab's scent info modal, opened from a card's info button: the scent's name and image, whether the
// scent is enabled on the device, its intensity level (1-4, kept per channel by QuariraPreferencesService) and a
// preview at that level. Its parts are found by name under the modal root; when the scene has no modal root the
// controller builds a plain one under its own transform.
[DisallowMultipleComponent]
public class ScentLabScentInfoModalController : MonoBehaviour
{
    private const string ModalRootName = "Modal Scent Lab Scent Info";
    private const string TitleName = "Text Scent Name";
    private const string ImageName = "Image Scent";
    private const string EnabledToggleName = "Toggle Scent Enabled";
    private const string PlayButtonName = "btn - Button Play Scent";
    private const string CloseButtonName = "btn - Button Icon Close";
    private const string LevelButtonNamePrefix = "btn - Button Intensity Level ";
    private const int LevelCount = 4;

    /// <summary>
    /// Static, so listeners hear every controller's show and hide changes.
    /// </summary>
    public static event Action ModalVisibilityChanged;

    [SerializeField] private GameObject modalRoot;

    private TMP_Text titleText;
    private Image scentImage;
    private Toggle enabledToggle;
    private Button playButton;
    private Button closeButton;
    private readonly Button[] levelButtons = new Button[LevelCount];
    private ScentLabScentCardController currentCard;
    /// <summary>
    /// Full level 4, also used when no preferences service exists at open time.
    /// </summary>
    private int currentLevel = LevelCount;

    /// <summary>
    /// activeInHierarchy is also false while any parent is inactive.
    /// </summary>
    public bool IsAnyModalVisible => modalRoot != null && modalRoot.activeInHierarchy;

    private void Awake()
    {
        if (modalRoot == null)
        {
            // The search includes inactive children. If none is found, nothing is bound until
            // OpenForCard builds a root.
            Transform found = FindDeep(transform, ModalRootName);
            modalRoot = found != null ? found.gameObject : null;
        }

        if (modalRoot != null)
        {
            BindParts();
            // Hidden at start without raising ModalVisibilityChanged.
            modalRoot.SetActive(false);
        }
    }

    public void OpenForCard(ScentLabScentCardController card)
    {
        if (card == null)
        {
            return;
        }

        EnsureModal();
        currentCard = card;
        // The trimmed name, or the GameObject name when it is blank, is both shown and used to
        // look up the enabled state.
        string scentName = string.IsNullOrWhiteSpace(card.ScentName) ? card.name : card.ScentName.Trim();
        if (titleText != null)
        {
            titleText.text = scentName;
        }

        if (scentImage != null)
        {
            scentImage.sprite = card.ScentImage;
            scentImage.enabled = card.ScentImage != null;
        }

        if (enabledToggle != null)
        {
            // Without notify, so filling the modal does not run HandleEnabledChanged and write the
            // value back.
            enabledToggle.SetIsOnWithoutNotify(ScentLabScentCardController.IsScentEnabled(scentName));
        }

        QuariraPreferencesService preferences = QuariraPreferencesService.Instance;
        // Uses the channel's saved level, with the calibration level as the default; without a
        // preferences instance it uses level 4.
        currentLevel = preferences != null ? preferences.GetSavedScentLabChannelIntensityLevel(card.ChannelIndex, preferences.CalibrationIntensityLevel) : LevelCount;
        RefreshControls();

        // Opening for another card while already shown does not raise the event again.
        bool wasVisible = IsAnyModalVisible;
        modalRoot.SetActive(true);
        if (!wasVisible)
        {
            ModalVisibilityChanged?.Invoke();
        }
    }

    public void Close()
    {
        // The card is cleared first, so even an already hidden modal drops its card and the
        // handlers then ignore late input.
        currentCard = null;
        if (!IsAnyModalVisible)
        {
            return;
        }

        modalRoot.SetActive(false);
        ModalVisibilityChanged?.Invoke();
    }

    // A click on the shared overlay behind the modal closes it; false when there was nothing to close.
    public bool TryHandleOverlayClose()
    {
        if (!IsAnyModalVisible)
        {
            return false;
        }

        Close();
        return true;
    }

    private void HandleEnabledChanged(bool enabled)
    {
        if (currentCard == null)
        {
            return;
        }

        string scentName = currentCard.ScentName;
        // Written to the card controller's store first, so RefreshControls below reads the new
        // state.
        ScentLabScentCardController.SetScentEnabled(scentName, enabled);
        QuariraPreferencesService.EnsureInstance().ApplyScentLabChannelEnabledState(scentName, currentCard.ChannelIndex, enabled);
        RefreshControls();
    }

    private void HandleLevelSelected(int level)
    {
        if (currentCard == null)
        {
            return;
        }

        // The level comes from the clicked button's closure, 1 to 4.
        currentLevel = level;
        QuariraPreferencesService.EnsureInstance().SetScentLabChannelIntensityLevel(currentCard.ScentName, currentCard.ChannelIndex, level);
        RefreshControls();
    }

    private void HandlePlayPressed()
    {
        if (currentCard != null)
        {
            // Linear on a 0 to 255 scale: level 1 gives 63.75, 2 gives 127.5, 3 gives 191.25 and 4
            // gives 255.
            currentCard.PlayPreviewWithIntensity(255f * currentLevel / LevelCount);
        }
    }

    private void RefreshControls()
    {
        bool scentEnabled = currentCard != null && ScentLabScentCardController.IsScentEnabled(currentCard.ScentName);
        for (int i = 0; i < LevelCount; i++)
        {
            if (levelButtons[i] != null)
            {
                // The current level's button is disabled to mark it selected, and all four are
                // disabled while the scent is off. With level 3, index 2 is the disabled one.
                levelButtons[i].interactable = scentEnabled && i + 1 != currentLevel;
            }
        }

        if (playButton != null)
        {
            playButton.interactable = scentEnabled;
        }
    }

    private void EnsureModal()
    {
        if (modalRoot != null)
        {
            return;
        }

        // A full-stretch white panel whose children carry the same names the lookup uses, so
        // BindParts finds them. The children keep default rects and no layout.
        modalRoot = CreateRect(ModalRootName, transform).gameObject;
        Stretch(modalRoot.GetComponent<RectTransform>());
        modalRoot.AddComponent<Image>().color = Color.white;
        CreateRect(TitleName, modalRoot.transform).gameObject.AddComponent<TextMeshProUGUI>();
        CreateRect(ImageName, modalRoot.transform).gameObject.AddComponent<Image>().preserveAspect = true;
        CreateRect(EnabledToggleName, modalRoot.transform).gameObject.AddComponent<Toggle>();
        for (int i = 1; i <= LevelCount; i++)
        {
            CreateButton(LevelButtonNamePrefix + i, modalRoot.transform, "Level " + i);
        }
        CreateButton(PlayButtonName, modalRoot.transform, "Play");
        CreateButton(CloseButtonName, modalRoot.transform, "Close");
        // Deactivated before showing, so OpenForCard sees it hidden and raises the event.
        modalRoot.SetActive(false);
        BindParts();
    }

    private void BindParts()
    {
        titleText = FindDeep(modalRoot.transform, TitleName)?.GetComponent<TMP_Text>();
        scentImage = FindDeep(modalRoot.transform, ImageName)?.GetComponent<Image>();
        enabledToggle = FindDeep(modalRoot.transform, EnabledToggleName)?.GetComponent<Toggle>();
        playButton = FindDeep(modalRoot.transform, PlayButtonName)?.GetComponent<Button>();
        closeButton = FindDeep(modalRoot.transform, CloseButtonName)?.GetComponent<Button>();

        // Listeners are added on each bind; Awake and EnsureModal never both bind, since
        // EnsureModal returns early when a root exists.
        enabledToggle?.onValueChanged.AddListener(HandleEnabledChanged);
        playButton?.onClick.AddListener(HandlePlayPressed);
        closeButton?.onClick.AddListener(Close);
        for (int i = 0; i < LevelCount; i++)
        {
            // A fresh local per pass, so each lambda captures its own level rather than the shared
            // loop variable.
            int level = i + 1;
            levelButtons[i] = FindDeep(modalRoot.transform, LevelButtonNamePrefix + level)?.GetComponent<Button>();
            levelButtons[i]?.onClick.AddListener(() => HandleLevelSelected(level));
        }
    }

    private static RectTransform CreateRect(string name, Transform parent)
    {
        GameObject created = new GameObject(name, typeof(RectTransform));
        created.transform.SetParent(parent, false);
        return created.GetComponent<RectTransform>();
    }

    private static void CreateButton(string name, Transform parent, string label)
    {
        RectTransform rect = CreateRect(name, parent);
        rect.gameObject.AddComponent<Image>();
        rect.gameObject.AddComponent<Button>();
        CreateRect("Text " + label, rect).gameObject.AddComponent<TextMeshProUGUI>().text = label;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Returns the first match in GetComponentsInChildren order, including inactive objects but
    /// never the root itself.
    /// </summary>
    private static Transform FindDeep(Transform root, string childName)
    {
        if (root == null)
        {
            return null;
        }

        foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
        {
            if (child != root && child.name == childName)
            {
                return child;
            }
        }
        return null;
    }
}
