/*
 * Builds parts of the desktop preferences screen at runtime from bare GameObjects: underlined link
 * buttons, inline action buttons with a drawn chevron, a three-option color scheme dropdown with
 * its own popup template, single-line input fields and vertical scroll viewports. Fonts come from
 * the typography helpers, which act only when applyFigmaTypographyToRuntimeText is on and which
 * walk null-coalescing chains over the assigned font assets, so when no asset is assigned the
 * label keeps its current font. The color scheme dropdown writes the chosen scheme to
 * preferencesService and then calls Refresh, while RefreshAppColorSchemeDropdown pulls the stored
 * scheme back into the control without firing its listener. Tab selection shows one of two scroll
 * panels and restyles the tab labels, icons and underlines; the scroll helpers turn a section
 * offset into a normalized scroll position; RefreshSwitches redraws every switch binding from its
 * getter.
 */
using System;
using MPUIKIT;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

public partial class DesktopPreferencesController : MonoBehaviour
{
    /// <summary>
    /// Makes a clickable text link whose only drawn part is the underlined label; the Button gets a
    /// transparent Image as its target graphic, so the whole rect still has something that receives
    /// clicks.
    /// </summary>
    private Button CreateLinkButton(RectTransform parent, string name, string label, Vector2 position, Vector2 size, Action handler, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
    {
        RectTransform rect = CreateRect(name, parent, size, position);

        Button button = rect.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.ColorTint;

        Image tapImage = rect.gameObject.AddComponent<Image>();
        // Alpha 0 keeps the image invisible, while raycastTarget true still lets it catch pointer
        // events for the button.
        tapImage.color = new Color(1f, 1f, 1f, 0f);
        tapImage.raycastTarget = true;
        button.targetGraphic = tapImage;

        // The label is wrapped in TMP u tags to underline it; richText is set true below so the
        // tags are parsed rather than shown as text.
        TMP_Text text = CreateText("Link Label", rect, $"<u>{label}</u>", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        // CreateText has already set a font through ApplyRuntimeTypography; this call overrides it
        // with the app-preferences chain, which tries figmaMontserratMediumFont first for Medium
        // and resets fontStyle to Normal.
        ApplyAppPreferencesTypography(text, DesktopTypographyWeight.Medium);
        // The label gets the same size as the button rect, offset 0 and 1, so its alignment works
        // across the full button area.
        SetTopLeft(text.rectTransform, size.x, size.y, 0f, 1f);
        text.richText = true;
        text.alignment = alignment;

        // A null handler leaves the button with no listener; otherwise the lambda calls the
        // handler captured when the button was built.
        if (handler != null)
        {
            button.onClick.AddListener(() => handler());
        }

        return button;
    }

    /// <summary>
    /// Uses the same transparent hit-area button as CreateLinkButton, but with a centered
    /// AccentColor label and a chevron icon at the right edge instead of an underline.
    /// </summary>
    private Button CreateInlineActionButton(RectTransform parent, string name, string label, Vector2 position, Vector2 size, Action handler)
    {
        RectTransform rect = CreateRect(name, parent, size, position);

        Button button = rect.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.ColorTint;

        Image tapImage = rect.gameObject.AddComponent<Image>();
        tapImage.color = new Color(1f, 1f, 1f, 0f);
        tapImage.raycastTarget = true;
        button.targetGraphic = tapImage;

        TMP_Text labelText = CreateText("Button Label", rect, label, 12f, AccentColor, FontStyles.Normal, DesktopTypographyWeight.Regular);
        // The label is size.x minus 28 wide but never under 30, starting 12 in; for a 120-wide
        // button it spans 12 to 104, and the 14-wide chevron placed at size.x - 14 fills 106 to
        // 120.
        SetTopLeft(labelText.rectTransform, Mathf.Max(30f, size.x - 28f), 16f, 12f, 6f);
        labelText.alignment = TextAlignmentOptions.Center;

        AddInlineChevronRightIcon(rect, AccentColor, new Vector2(size.x - 14f, 7f));

        if (handler != null)
        {
            button.onClick.AddListener(() => handler());
        }

        return button;
    }

    /// <summary>
    /// Draws the chevron from two 1.2 by 5 strokes inside a 14 by 14 box, both centered at x 7, one
    /// at y 5 turned -45 degrees and one at y 9 turned 45 degrees.
    /// </summary>
    private void AddInlineChevronRightIcon(RectTransform parent, Color color, Vector2 position)
    {
        RectTransform iconRoot = CreateRect("Button Icon", parent, new Vector2(14f, 14f), position);
        AddIconStrokeCentered(iconRoot, "Chevron Upper", color, new Vector2(7f, 5f), new Vector2(1.2f, 5f), -45f);
        AddIconStrokeCentered(iconRoot, "Chevron Lower", color, new Vector2(7f, 9f), new Vector2(1.2f, 5f), 45f);
    }

    /// <summary>
    /// Assembles a TMP_Dropdown by hand: an outlined rounded background as target graphic, a
    /// caption label, a separate arrow box and a hidden template from CreateDropdownTemplate, then
    /// fills the three options and links them to preferencesService.
    /// </summary>
    private TMP_Dropdown CreateAppColorSchemeDropdown(RectTransform parent, Vector2 position, Vector2 size)
    {
        RectTransform rootRect = CreateRect("App Color Scheme Dropdown", parent, size, position);
        MPImageBasic background = AddRoundedRectImage(rootRect.gameObject, Color.white, 4f, true);
        background.OutlineWidth = 1f;
        background.OutlineColor = new Color(0.69f, 0.55f, 1f, 0.5f);

        TMP_Dropdown dropdown = rootRect.gameObject.AddComponent<TMP_Dropdown>();
        dropdown.targetGraphic = background;
        dropdown.transition = Selectable.Transition.ColorTint;

        // The caption starts 16 in and is size.x - 56 wide, leaving room for the 32-wide arrow box
        // at size.x - 40; for a 240-wide control the caption spans 16 to 200 and the arrow 200 to
        // 232. It is also stored in appColorSchemeValueText so RefreshAppColorSchemeDropdown can
        // rewrite it.
        TextMeshProUGUI captionText = CreateDropdownText("Label", rootRect, preferencesService.BuildAppColorSchemeSummary(), new Vector2(size.x - 56f, size.y), new Vector2(16f, 0f));
        captionText.alignment = TextAlignmentOptions.MidlineLeft;
        appColorSchemeValueText = captionText;

        RectTransform arrowRect = CreateRect("Dropdown Arrow Button", rootRect, new Vector2(32f, 32f), new Vector2(size.x - 40f, 8f));
        MPImageBasic arrowBackground = AddRoundedRectImage(arrowRect.gameObject, new Color32(244, 237, 255, 255), 2f, false);
        arrowBackground.OutlineWidth = 1f;
        arrowBackground.OutlineColor = AccentColor;
        CreateDropdownArrowIcon(arrowRect);

        RectTransform template = CreateDropdownTemplate(rootRect, size);
        dropdown.template = template;
        dropdown.captionText = captionText;
        // includeInactive is true because CreateDropdownTemplate returns the template already
        // deactivated; the first TMP_Text found under it is the Item Label.
        dropdown.itemText = template.GetComponentInChildren<TMP_Text>(true);

        // Option order has to match AppColorSchemeToDropdownIndex and
        // DropdownIndexToAppColorScheme: index 0 Match system, 1 Light, 2 Dark.
        dropdown.options.Clear();
        dropdown.options.Add(new TMP_Dropdown.OptionData("Match system"));
        dropdown.options.Add(new TMP_Dropdown.OptionData("Light"));
        dropdown.options.Add(new TMP_Dropdown.OptionData("Dark"));
        // The stored scheme is applied without notification, and RefreshShownValue then makes the
        // caption show that option's text.
        dropdown.SetValueWithoutNotify(AppColorSchemeToDropdownIndex(preferencesService.AppColorScheme));
        dropdown.RefreshShownValue();

        // A user choice turns the index back into a scheme, saves it through preferencesService
        // and calls Refresh so the rest of the screen follows.
        dropdown.onValueChanged.AddListener(value =>
        {
            preferencesService.SetAppColorScheme(DropdownIndexToAppColorScheme(value));
            Refresh();
        });

        return dropdown;
    }

    /// <summary>
    /// Two 7 by 2 strokes at x 7.5 and 12.5, turned -45 and 45 degrees, form the arrow inside a 24
    /// by 24 box placed 4 in from the corner of the 32 by 32 arrow button.
    /// </summary>
    private void CreateDropdownArrowIcon(RectTransform parent)
    {
        RectTransform iconRect = CreateRect("Dropdown Arrow Icon", parent, new Vector2(24f, 24f), new Vector2(4f, 4f));
        Image left = AddIconStroke(iconRect, "Chevron Left", TextPrimary, new Vector2(7.5f, 11.5f), new Vector2(7f, 2f));
        left.rectTransform.localEulerAngles = new Vector3(0f, 0f, -45f);
        Image right = AddIconStroke(iconRect, "Chevron Right", TextPrimary, new Vector2(12.5f, 11.5f), new Vector2(7f, 2f));
        right.rectTransform.localEulerAngles = new Vector3(0f, 0f, 45f);
    }

    /// <summary>
    /// Builds the popup tree TMP_Dropdown uses when it opens: Template (ScrollRect, white Image,
    /// Outline), then Viewport (near-transparent Image with RectMask2D), then Content, then one
    /// Item (Toggle, background, checkmark, label). It is placed controlSize.y + 4 from the
    /// control's origin and is 104 high, room for three 34-high items (102).
    /// </summary>
    private RectTransform CreateDropdownTemplate(RectTransform parent, Vector2 controlSize)
    {
        RectTransform templateRect = CreateRect("Template", parent, new Vector2(controlSize.x, 104f), new Vector2(0f, controlSize.y + 4f));
        CanvasGroup templateGroup = templateRect.gameObject.AddComponent<CanvasGroup>();
        templateGroup.alpha = 1f;
        templateGroup.interactable = true;
        templateGroup.blocksRaycasts = true;

        Image templateImage = templateRect.gameObject.AddComponent<Image>();
        templateImage.color = Color.white;
        templateImage.raycastTarget = true;

        Outline templateOutline = templateRect.gameObject.AddComponent<Outline>();
        templateOutline.effectColor = BorderColor;
        templateOutline.effectDistance = new Vector2(1f, -1f);

        ScrollRect scrollRect = templateRect.gameObject.AddComponent<ScrollRect>();
        scrollRect.horizontal = false;
        scrollRect.movementType = ScrollRect.MovementType.Clamped;

        RectTransform viewport = CreateRect("Viewport", templateRect, new Vector2(controlSize.x, 104f), Vector2.zero);
        Image viewportImage = viewport.gameObject.AddComponent<Image>();
        // The almost invisible image keeps the viewport a raycast target for scroll input, and
        // RectMask2D clips items to the 104-high viewport.
        viewportImage.color = new Color(1f, 1f, 1f, 0.001f);
        viewportImage.raycastTarget = true;
        viewport.gameObject.AddComponent<RectMask2D>();

        RectTransform content = CreateRect("Content", viewport, new Vector2(controlSize.x, 34f), Vector2.zero);

        RectTransform item = CreateRect("Item", content, new Vector2(controlSize.x, 34f), Vector2.zero);
        Toggle itemToggle = item.gameObject.AddComponent<Toggle>();
        itemToggle.transition = Selectable.Transition.ColorTint;
        Image itemBackground = item.gameObject.AddComponent<Image>();
        itemBackground.color = Color.white;
        itemBackground.raycastTarget = true;
        itemToggle.targetGraphic = itemBackground;

        RectTransform checkmarkRect = CreateRect("Item Checkmark", item, new Vector2(8f, 8f), new Vector2(14f, 13f));
        Image checkmarkImage = checkmarkRect.gameObject.AddComponent<Image>();
        checkmarkImage.color = AccentColor;
        checkmarkImage.raycastTarget = false;
        // The checkmark is the Toggle's graphic, so the item for the current value is the one that
        // shows it.
        itemToggle.graphic = checkmarkImage;

        // The label starts at x 34, past the checkmark at x 14, and is controlSize.x - 40 wide,
        // leaving 6 units at the right edge.
        TextMeshProUGUI itemLabel = CreateDropdownText("Item Label", item, "Option", new Vector2(controlSize.x - 40f, 34f), new Vector2(34f, 0f));
        itemLabel.alignment = TextAlignmentOptions.MidlineLeft;

        scrollRect.viewport = viewport;
        scrollRect.content = content;

        // The template has to start inactive; only the copies TMP_Dropdown makes from it are
        // shown.
        templateRect.gameObject.SetActive(false);
        return templateRect;
    }

    private TextMeshProUGUI CreateDropdownText(string name, Transform parent, string text, Vector2 size, Vector2 position)
    {
        RectTransform rect = CreateRect(name, parent, size, position);
        TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = 14f;
        label.color = TextPrimary;
        label.fontStyle = FontStyles.Normal;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.raycastTarget = false;
        ApplyRuntimeTypography(label, FontStyles.Normal, DesktopTypographyWeight.Medium);
        return label;
    }

    /// <summary>
    /// Syncs the caption and selection with preferencesService.AppColorScheme. When there is no
    /// dropdown it still rewrites appColorSchemeValueText from the service summary.
    /// </summary>
    private void RefreshAppColorSchemeDropdown()
    {
        if (appColorSchemeDropdown == null)
        {
            SetText(appColorSchemeValueText, preferencesService.BuildAppColorSchemeSummary());
            return;
        }

        int desiredIndex = AppColorSchemeToDropdownIndex(preferencesService.AppColorScheme);
        // The value is set only when it differs and without notify, so syncing never reenters the
        // onValueChanged listener that would call SetAppColorScheme and Refresh again.
        if (appColorSchemeDropdown.value != desiredIndex)
        {
            appColorSchemeDropdown.SetValueWithoutNotify(desiredIndex);
        }

        SetText(appColorSchemeValueText, preferencesService.BuildAppColorSchemeSummary());
        appColorSchemeDropdown.RefreshShownValue();
    }

    /// <summary>
    /// MatchSystem and any scheme not listed map to index 0.
    /// </summary>
    private static int AppColorSchemeToDropdownIndex(QuariraAppColorScheme scheme)
    {
        switch (scheme)
        {
            case QuariraAppColorScheme.Light:
                return 1;
            case QuariraAppColorScheme.Dark:
                return 2;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Any index other than 1 or 2, including -1 or an out-of-range value, maps to MatchSystem.
    /// </summary>
    private static QuariraAppColorScheme DropdownIndexToAppColorScheme(int index)
    {
        switch (index)
        {
            case 1:
                return QuariraAppColorScheme.Light;
            case 2:
                return QuariraAppColorScheme.Dark;
            default:
                return QuariraAppColorScheme.MatchSystem;
        }
    }

    /// <summary>
    /// Builds a single-line TMP_InputField over a MutedSurface background; the value text and the
    /// placeholder share one rect inset 10 from the left and size.x - 20 wide, so they overlap
    /// exactly.
    /// </summary>
    private TMP_InputField CreateInputField(RectTransform parent, string name, string placeholder, Vector2 position, Vector2 size, int characterLimit)
    {
        RectTransform rootRect = CreateRect(name, parent, size, position);

        Image background = rootRect.gameObject.AddComponent<Image>();
        background.color = MutedSurface;
        background.raycastTarget = true;

        TMP_InputField input = rootRect.gameObject.AddComponent<TMP_InputField>();
        input.targetGraphic = background;
        // characterLimit is forced to at least 1, so 0 or a negative argument yields a
        // one-character limit rather than the unlimited meaning TMP gives to 0.
        input.characterLimit = Mathf.Max(1, characterLimit);
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.transition = Selectable.Transition.ColorTint;

        RectTransform textRect = CreateRect("Text", rootRect, new Vector2(size.x - 20f, size.y), new Vector2(10f, 0f));
        TextMeshProUGUI value = textRect.gameObject.AddComponent<TextMeshProUGUI>();
        value.fontSize = 13f;
        value.color = TextPrimary;
        value.alignment = TextAlignmentOptions.MidlineLeft;
        value.raycastTarget = false;
        value.textWrappingMode = TextWrappingModes.NoWrap;
        value.overflowMode = TextOverflowModes.Ellipsis;
        ApplyRuntimeTypography(value, FontStyles.Normal, DesktopTypographyWeight.Regular);

        RectTransform placeholderRect = CreateRect("Placeholder", rootRect, new Vector2(size.x - 20f, size.y), new Vector2(10f, 0f));
        TextMeshProUGUI placeholderText = placeholderRect.gameObject.AddComponent<TextMeshProUGUI>();
        placeholderText.text = placeholder;
        placeholderText.fontSize = 13f;
        placeholderText.color = TextSecondary;
        placeholderText.alignment = TextAlignmentOptions.MidlineLeft;
        placeholderText.raycastTarget = false;
        placeholderText.textWrappingMode = TextWrappingModes.NoWrap;
        placeholderText.overflowMode = TextOverflowModes.Ellipsis;
        ApplyRuntimeTypography(placeholderText, FontStyles.Normal, DesktopTypographyWeight.Regular);

        input.textComponent = value;
        input.placeholder = placeholderText;

        // ColorBlock is a struct, so it is copied, edited and assigned back; editing input.colors
        // in place would not change the field.
        ColorBlock colors = input.colors;
        colors.normalColor = MutedSurface;
        colors.highlightedColor = Color.white;
        colors.selectedColor = Color.white;
        colors.pressedColor = Color.white;
        input.colors = colors;

        return input;
    }

    /// <summary>
    /// Creates ScrollRoot (vertical only, clamped, with DesktopPreferencesScrollSensitivity), then
    /// a masked near-transparent viewport, then a content rect. The content comes back through the
    /// out parameter, and the return value is the viewport, not the root.
    /// </summary>
    private RectTransform CreateScrollViewport(string name, RectTransform parent, Vector2 size, Vector2 position, out RectTransform content)
    {
        RectTransform root = CreateRect(name + " ScrollRoot", parent, size, position);

        ScrollRect scrollRect = root.gameObject.AddComponent<ScrollRect>();
        scrollRect.horizontal = false;
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.scrollSensitivity = DesktopPreferencesScrollSensitivity;

        RectTransform viewport = CreateRect(name, root, size, Vector2.zero);
        Image background = viewport.gameObject.AddComponent<Image>();
        background.color = new Color(1f, 1f, 1f, 0.001f);
        background.raycastTarget = true;
        viewport.gameObject.AddComponent<RectMask2D>();

        scrollRect.viewport = viewport;

        // Content starts ContentWidth by 1200 and is anchored and pivoted at its top-left corner,
        // so changing its height keeps the top edge in place.
        content = CreateRect(name + " Content", viewport, new Vector2(ContentWidth, 1200f), Vector2.zero);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(0f, 1f);
        content.pivot = new Vector2(0f, 1f);

        return viewport;
    }

    /// <summary>
    /// Every other builder starts here: a new GameObject with a RectTransform, parented with
    /// worldPositionStays false so it keeps local values, then sized and placed through SetTopLeft
    /// from width, height, x and y.
    /// </summary>
    private RectTransform CreateRect(string name, Transform parent, Vector2 size, Vector2 position)
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform));
        gameObject.transform.SetParent(parent, false);

        RectTransform rect = gameObject.GetComponent<RectTransform>();
        SetTopLeft(rect, size.x, size.y, position.x, position.y);
        return rect;
    }

    /// <summary>
    /// Unlike CreateDropdownText this label wraps and accepts any size, color and style; it is not
    /// built through CreateRect, so callers must position it, as CreateLinkButton does with
    /// SetTopLeft.
    /// </summary>
    private TMP_Text CreateText(string name, Transform parent, string text, float size, Color color, FontStyles style = FontStyles.Normal, DesktopTypographyWeight weight = DesktopTypographyWeight.Regular)
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform));
        gameObject.transform.SetParent(parent, false);

        TextMeshProUGUI label = gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = size;
        label.color = color;
        label.fontStyle = style;
        label.textWrappingMode = TextWrappingModes.Normal;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.raycastTarget = false;
        label.alignment = TextAlignmentOptions.Left;
        ApplyRuntimeTypography(label, style, weight);
        return label;
    }

    /// <summary>
    /// Returns without change when applyFigmaTypographyToRuntimeText is off, the label is null or
    /// no font resolves. Once a font is set, the Bold flag is removed and other flags kept, so Bold
    /// with Italic becomes Italic and the weight rests on the font asset.
    /// </summary>
    private void ApplyRuntimeTypography(TMP_Text label, FontStyles style, DesktopTypographyWeight weight = DesktopTypographyWeight.Regular)
    {
        if (!applyFigmaTypographyToRuntimeText || label == null)
        {
            return;
        }

        TMP_FontAsset runtimeTypographyFont = ResolveRuntimeTypographyFont(style, weight);
        if (runtimeTypographyFont == null)
        {
            return;
        }

        label.font = runtimeTypographyFont;
        if ((style & FontStyles.Bold) != 0)
        {
            label.fontStyle = style & ~FontStyles.Bold;
        }
    }

    private void ApplySectionHeaderTypography(TMP_Text label)
    {
        if (!applyFigmaTypographyToRuntimeText || label == null)
        {
            return;
        }

        // Header fonts fall through from figmaMontserratSemiBoldFont to the Inter semibold, medium
        // and regular assets; fontStyle is reset only when one of them is assigned.
        TMP_FontAsset headerFont = figmaMontserratSemiBoldFont ??
                                   figmaInterSemiBoldFont ??
                                   figmaInterMediumFont ??
                                   figmaInterRegularFont;
        if (headerFont != null)
        {
            label.font = headerFont;
            label.fontStyle = FontStyles.Normal;
        }
    }

    private void ApplyAppPreferencesTypography(TMP_Text label, DesktopTypographyWeight weight)
    {
        if (!applyFigmaTypographyToRuntimeText || label == null)
        {
            return;
        }

        // Each weight has its own chain, and every one of them tries Montserrat assets before
        // Inter. Bold and SemiBold differ only in their second choice, and the default (Regular)
        // chain never reaches a semibold or bold asset.
        TMP_FontAsset appPreferencesFont;
        switch (weight)
        {
            case DesktopTypographyWeight.Bold:
                appPreferencesFont = figmaMontserratSemiBoldFont ??
                                     figmaInterBoldFont ??
                                     figmaInterSemiBoldFont ??
                                     figmaMontserratMediumFont ??
                                     figmaInterMediumFont ??
                                     figmaInterRegularFont;
                break;
            case DesktopTypographyWeight.SemiBold:
                appPreferencesFont = figmaMontserratSemiBoldFont ??
                                     figmaMontserratMediumFont ??
                                     figmaInterSemiBoldFont ??
                                     figmaInterMediumFont ??
                                     figmaInterRegularFont;
                break;
            case DesktopTypographyWeight.Medium:
                appPreferencesFont = figmaMontserratMediumFont ??
                                     figmaMontserratSemiBoldFont ??
                                     figmaInterMediumFont ??
                                     figmaInterRegularFont;
                break;
            default:
                appPreferencesFont = figmaInterRegularFont ??
                                     figmaMontserratMediumFont ??
                                     figmaInterMediumFont;
                break;
        }

        if (appPreferencesFont == null)
        {
            return;
        }

        // Unlike ApplyRuntimeTypography, this always resets fontStyle to Normal when a font is
        // chosen, dropping italic and other flags too.
        label.font = appPreferencesFont;
        label.fontStyle = FontStyles.Normal;
    }

    /// <summary>
    /// A Bold style with Regular weight is raised to Bold weight: CreateText with FontStyles.Bold
    /// and the default weight resolves figmaInterBoldFont first. Chains step down to lighter Inter
    /// assets, Regular falls back to Medium, and null comes back when none of the chain is
    /// assigned.
    /// </summary>
    private TMP_FontAsset ResolveRuntimeTypographyFont(FontStyles style, DesktopTypographyWeight weight)
    {
        if ((style & FontStyles.Bold) != 0 && weight == DesktopTypographyWeight.Regular)
        {
            weight = DesktopTypographyWeight.Bold;
        }

        switch (weight)
        {
            case DesktopTypographyWeight.Bold:
                return figmaInterBoldFont ??
                       figmaInterSemiBoldFont ??
                       figmaInterMediumFont ??
                       figmaInterRegularFont;
            case DesktopTypographyWeight.SemiBold:
                return figmaInterSemiBoldFont ??
                       figmaInterMediumFont ??
                       figmaInterRegularFont;
            case DesktopTypographyWeight.Medium:
                return figmaInterMediumFont ?? figmaInterRegularFont;
            default:
                return figmaInterRegularFont ?? figmaInterMediumFont;
        }
    }

    private Image CreateDot(RectTransform parent, Vector2 position, Color color)
    {
        RectTransform rect = CreateRect("Status Dot", parent, new Vector2(8f, 8f), position);
        return AddCircleImage(rect.gameObject, color, false);
    }

    /// <summary>
    /// The selection is stored before the visuals are applied, because ApplySelectedTabVisuals
    /// reads selectedTab.
    /// </summary>
    private void SetSelectedTab(PreferencesTab tab)
    {
        selectedTab = tab;
        ApplySelectedTabVisuals();
    }

    private void ApplySelectedTabVisuals()
    {
        bool deviceSelected = selectedTab == PreferencesTab.DeviceSettings;

        if (deviceSettingsRoot != null)
        {
            // Goes two parents up from each root and toggles that object, so exactly one panel is
            // active unless a root is missing.
            deviceSettingsRoot.parent.parent.gameObject.SetActive(deviceSelected);
        }

        if (appPreferencesRoot != null)
        {
            appPreferencesRoot.parent.parent.gameObject.SetActive(!deviceSelected);
        }

        ApplyTabVisual(deviceSettingsTabText, deviceSettingsTabUnderline, deviceSettingsTabIconImages, deviceSelected);
        ApplyTabVisual(appPreferencesTabText, appPreferencesTabUnderline, appPreferencesTabIconImages, !deviceSelected);
    }

    private void ApplyTabVisual(TMP_Text text, Image underline, Image[] iconImages, bool selected)
    {
        if (text != null)
        {
            text.color = selected ? TextPrimary : TextSecondary;
            text.fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
            // A selected tab gets Bold and then SemiBold weight; since the weight is not Regular,
            // the SemiBold chain applies and Bold is stripped once a font resolves. With the flag
            // off or no font assigned, the label stays Bold.
            ApplyRuntimeTypography(text, text.fontStyle, selected ? DesktopTypographyWeight.SemiBold : DesktopTypographyWeight.Medium);
        }

        if (iconImages != null)
        {
            Color color = selected ? AccentColor : TextSecondary;
            for (int i = 0; i < iconImages.Length; i++)
            {
                if (iconImages[i] != null)
                {
                    iconImages[i].color = color;
                }
            }
        }

        if (underline != null)
        {
            // The underline is hidden rather than recolored on the unselected tab.
            underline.gameObject.SetActive(selected);
        }
    }

    private static void SetImageColors(Image[] images, Color color)
    {
        if (images == null)
        {
            return;
        }

        for (int i = 0; i < images.Length; i++)
        {
            if (images[i] != null)
            {
                images[i].color = color;
            }
        }
    }

    private static void SetImagesActive(Image[] images, bool active)
    {
        if (images == null)
        {
            return;
        }

        for (int i = 0; i < images.Length; i++)
        {
            if (images[i] != null)
            {
                images[i].gameObject.SetActive(active);
            }
        }
    }

    /// <summary>
    /// sectionY is read as a distance from the top of deviceSettingsRoot, with 12 units left above
    /// the section. ForceUpdateCanvases makes both heights reflect the current layout first.
    /// </summary>
    private void ScrollDeviceSettingsTo(float sectionY)
    {
        if (deviceSettingsScrollRect == null || deviceSettingsRoot == null || deviceSettingsScrollRect.viewport == null)
        {
            return;
        }

        Canvas.ForceUpdateCanvases();

        float contentHeight = deviceSettingsRoot.rect.height;
        float viewportHeight = deviceSettingsScrollRect.viewport.rect.height;
        // Example: content 1000 and viewport 400 give maxScroll 600; sectionY 312 gives a target
        // of 300 and a normalized position of 1 - 0.5 = 0.5. If the content fits, the floor of 1
        // avoids dividing by zero.
        float maxScroll = Mathf.Max(1f, contentHeight - viewportHeight);
        float targetScroll = Mathf.Clamp(sectionY - 12f, 0f, maxScroll);
        deviceSettingsScrollRect.verticalNormalizedPosition = 1f - Mathf.Clamp01(targetScroll / maxScroll);
    }

    /// <summary>
    /// Normalized position 1 is the top of a vertical ScrollRect; the canvases are updated first so
    /// the jump uses the current content size.
    /// </summary>
    private void ScrollAppPreferencesToTop()
    {
        if (appPreferencesScrollRect == null || appPreferencesRoot == null || appPreferencesScrollRect.viewport == null)
        {
            return;
        }

        Canvas.ForceUpdateCanvases();
        appPreferencesScrollRect.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Same math as ScrollDeviceSettingsTo, applied to the app preferences panel.
    /// </summary>
    private void ScrollAppPreferencesTo(float sectionY)
    {
        if (appPreferencesScrollRect == null || appPreferencesRoot == null || appPreferencesScrollRect.viewport == null)
        {
            return;
        }

        Canvas.ForceUpdateCanvases();

        float contentHeight = appPreferencesRoot.rect.height;
        float viewportHeight = appPreferencesScrollRect.viewport.rect.height;
        float maxScroll = Mathf.Max(1f, contentHeight - viewportHeight);
        float targetScroll = Mathf.Clamp(sectionY - 12f, 0f, maxScroll);
        appPreferencesScrollRect.verticalNormalizedPosition = 1f - Mathf.Clamp01(targetScroll / maxScroll);
    }

    /// <summary>
    /// Redraws every switch from its getter, a null getter counting as off. The track takes
    /// AccentColor when on and SwitchOffColor when off.
    /// </summary>
    private void RefreshSwitches()
    {
        for (int i = 0; i < switchBindings.Count; i++)
        {
            SwitchBinding binding = switchBindings[i];
            bool value = binding.Getter != null && binding.Getter();

            if (binding.Track != null)
            {
                binding.Track.color = value ? AccentColor : SwitchOffColor;
            }

            if (binding.Knob != null)
            {
                // Without a track, the width and height fall back to RowSwitchTrackWidth and
                // RowSwitchTrackHeight.
                var trackWidth = binding.Track != null ? binding.Track.rectTransform.sizeDelta.x : RowSwitchTrackWidth;
                var trackHeight = binding.Track != null ? binding.Track.rectTransform.sizeDelta.y : RowSwitchTrackHeight;
                // A knob with zero width is sized to track height minus 4. Example: a 36 by 20
                // track gives a 16 knob and inset 2, so on puts it at x 36 - 16 - 2 = 18 and off
                // at x 2, both at y -2.
                var knobSize = binding.Knob.sizeDelta.x > 0f ? binding.Knob.sizeDelta.x : Mathf.Max(0f, trackHeight - 4f);
                var verticalInset = Mathf.Max(0f, (trackHeight - knobSize) * 0.5f);

                binding.Knob.anchoredPosition = value
                    ? new Vector2(trackWidth - knobSize - verticalInset, -verticalInset)
                    : new Vector2(verticalInset, -verticalInset);
            }

            if (binding.Checkmark != null)
            {
                // The checkmark object is active exactly when the value is on.
                binding.Checkmark.SetActive(value);
            }
        }
    }

}
