/*
 * Builds the mobile onboarding screens in code: permission and notification pages, Android
 * permission prompts, the connected page with its name field, update and firmware-progress cards,
 * calibration and all-done visuals, and modal dialogs. Each builder makes children with
 * CreateUiRect, gives them preferred heights and stacks them with vertical or horizontal layouts,
 * so a group's declared height is the sum of its children and gaps. Labels come from
 * CreateTmpText; where a sprite cannot be resolved, a plain colour block or a check mark drawn
 * from bars takes its place. Buttons and the name field are created under the name constants
 * passed in.
 */
using MPUIKIT;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// The progress fill is clamped to this width, so a fill of 86 shows about a quarter of the bar
    /// and 172 about half.
    /// </summary>
    private const float OnboardingContentWidth = 343f;
    private const float OnboardingButtonHeight = 52f;
    private const float OnboardingDialogWidth = 311f;
    /// <summary>
    /// Dialog width 311 less 24 of padding on each side; it is the wrap width used to estimate
    /// dialog body height.
    /// </summary>
    private const float OnboardingDialogInnerWidth = 263f;
    /// <summary>
    /// Floor height for device image cards, and the fixed height of the notification and all-done
    /// visuals.
    /// </summary>
    private const float OnboardingDeviceImageHeight = 180f;

    private TextMeshProUGUI AddOnboardingText(
        Transform parent,
        string name,
        string text,
        float size,
        Color color,
        MobileTypographyWeight weight,
        float preferredHeight)
    {
        TextMeshProUGUI label = CreateTmpText(name, parent, text, size, color, FontStyles.Normal, weight);
        // Line spacing starts at zero so the given preferred height is the only sizing; callers
        // wanting taller lines set lineSpacing afterwards, as the welcome block does.
        label.lineSpacing = 0f;
        AddPreferredHeight(label.rectTransform, preferredHeight);
        return label;
    }

    /// <summary>
    /// A rough line count, not a measurement: glyphs are taken as half the font size wide, each
    /// newline starts a paragraph of at least one line, and the result is lines times lineHeight.
    /// For 120 plain characters at size 16 in width 263, a line holds floor(263 / 8) = 32
    /// characters, so 4 lines of 24 give 96.
    /// </summary>
    private static float EstimateOnboardingTextHeight(string text, float fontSize, float width, float lineHeight)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null or empty text still reserves one line.
            return lineHeight;
        }

        // Rich-text tags such as <b> are stripped so they do not count as characters.
        string plain = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", string.Empty);
        // At least 8 characters per line; the Max(1f, …) keeps a zero font size from dividing by
        // zero.
        int charsPerLine = Mathf.Max(8, Mathf.FloorToInt(width / Mathf.Max(1f, fontSize * 0.5f)));
        string[] paragraphs = plain.Split('\n');
        int lines = 0;
        for (int i = 0; i < paragraphs.Length; i++)
        {
            lines += Mathf.Max(1, Mathf.CeilToInt(paragraphs[i].Length / (float)charsPerLine));
        }

        return lines * lineHeight;
    }

    private void BuildOnboardingProgressBar(RectTransform parent, float fillWidth, Color fillColor)
    {
        RectTransform track = CreateUiRect("Onboarding Progress Bar", parent);
        AddPreferredHeight(track, 8f);
        AddRoundedRectImage(track.gameObject, ConnectedProgressTrackColor, 4f, false);

        RectTransform fill = CreateUiRect("Progress Fill", track);
        // Anchored to the left edge and stretched vertically, so with a y size of zero the fill
        // takes the track's full 8 height and grows rightwards with its width.
        fill.anchorMin = Vector2.zero;
        fill.anchorMax = new Vector2(0f, 1f);
        fill.pivot = new Vector2(0f, 0.5f);
        fill.anchoredPosition = Vector2.zero;
        // Negative widths become 0 and anything over 343 stops at the content width.
        fill.sizeDelta = new Vector2(Mathf.Clamp(fillWidth, 0f, OnboardingContentWidth), 0f);
        AddRoundedRectImage(fill.gameObject, fillColor, 4f, false);
    }

    private void BuildOnboardingTextBlock(RectTransform parent, string title, string body, float titleHeight, float bodyHeight)
    {
        RectTransform group = CreateUiRect("Text Group", parent);
        ConfigureVerticalLayout(group, 16f);
        // Declared height is title, the 16 spacing and body, matching the layout's spacing so the
        // group neither clips nor leaves a gap.
        AddPreferredHeight(group, titleHeight + 16f + bodyHeight);
        AddOnboardingText(group, "Text Header", title, MobileTopNavigationNotificationIconSize, ConnectedTextPrimaryColor, MobileTypographyWeight.Medium, titleHeight);
        AddOnboardingText(group, "Text Body", body, OnboardingBodyFontSize, ConnectedTextSecondaryColor, MobileTypographyWeight.Regular, bodyHeight);
    }

    private void BuildWelcomeOnboardingTextBlock(RectTransform parent)
    {
        RectTransform group = CreateUiRect("Text Group", parent);
        ConfigureVerticalLayout(group, 16f);
        // Three children share two 16 gaps: title + 16 + two paragraphs + 16.
        AddPreferredHeight(group, OnboardingWelcomeTitleHeight + 16f + OnboardingWelcomeParagraphHeight * 2f + 16f);
        AddOnboardingText(group, "Text Header", "Welcome to Quarira!", MobileTopNavigationNotificationIconSize, ConnectedTextPrimaryColor, MobileTypographyWeight.Medium, OnboardingWelcomeTitleHeight);
        TextMeshProUGUI body = AddOnboardingText(
            group,
            "Text Body",
            "Let’s get your Quarira set up. It only takes a few minutes.",
            OnboardingBodyFontSize,
            ConnectedTextSecondaryColor,
            MobileTypographyWeight.Regular,
            OnboardingWelcomeParagraphHeight);
        // The target line height minus the font size goes into lineSpacing, which
        // AddOnboardingText had reset to zero.
        body.lineSpacing = OnboardingBodyLineSpacing - OnboardingBodyFontSize;
        TextMeshProUGUI emphasis = AddOnboardingText(
            group,
            "Text Body Emphasis",
            "New to Quarira? Open the <b>Assembly Guide</b> before you pair.",
            OnboardingWelcomeEmphasisFontSize,
            ConnectedTextPrimaryColor,
            MobileTypographyWeight.Medium,
            OnboardingWelcomeParagraphHeight);
        emphasis.lineSpacing = OnboardingWelcomeEmphasisLineSpacing - OnboardingWelcomeEmphasisFontSize;
    }

    private void BuildOnboardingDeviceImage(RectTransform parent, string name, Vector2 size)
    {
        BuildDeviceImageCard(parent, name, size, DeviceBackdropNeutralColor);
    }

    private void BuildDeviceImageCard(RectTransform parent, string name, Vector2 size, Color backdropColor)
    {
        RectTransform holder = CreateUiRect(name, parent);
        // Height is 180 or the image plus 32, whichever is larger: the usual 116-high image gives
        // max(180, 148) = 180.
        AddPreferredHeight(holder, Mathf.Max(OnboardingDeviceImageHeight, size.y + 32f));
        AddRoundedRectImage(holder.gameObject, backdropColor, 8f, false);

        RectTransform visual = CreateUiRect("Device Visual", holder);
        visual.anchorMin = new Vector2(0.5f, 0.5f);
        visual.anchorMax = new Vector2(0.5f, 0.5f);
        visual.pivot = new Vector2(0.5f, 0.5f);
        visual.sizeDelta = size;
        visual.anchoredPosition = Vector2.zero;
        Image image = visual.gameObject.AddComponent<Image>();
        image.sprite = ResolveClosedDeviceSprite();
        // Without a sprite the Image draws a plain purple block of the given size in its place.
        image.color = image.sprite != null ? Color.white : DeviceBackdropPurpleColor;
        image.preserveAspect = true;
        image.raycastTarget = false;
    }

    private void BuildOnboardingErrorCard(RectTransform parent, string title, string body, float height)
    {
        RectTransform card = CreateUiRect("Card Error", parent);
        AddPreferredHeight(card, height);
        MPImageBasic cardImage = AddRoundedRectImage(card.gameObject, ErrorCardColor, 8f, false);
        cardImage.OutlineWidth = 1f;
        cardImage.OutlineColor = ErrorBorderColor;
        ConfigureVerticalLayout(card, 12f, 16, 16, 16, 16, true);
        AddOnboardingText(card, "Text Header", title, MobileTopNavigationNotificationIconSize, ErrorTextColor, MobileTypographyWeight.Medium, 50f);
        // The body takes what the 50-high header and the card's spacing and padding leave, with 94
        // set aside: a 180 card gives the body 86, and no card gives it less than 24.
        AddOnboardingText(card, "Text Body", body, OnboardingBodyFontSize, ErrorTextColor, MobileTypographyWeight.Regular, Mathf.Max(24f, height - 94f));
    }

    private void BuildPermissionsContent(RectTransform page)
    {
        RectTransform content = CreateOnboardingMainContent(page, 58f, 112f);
        // Children stack 32 apart: progress bar, then a card holding the text block and device
        // image 24 apart.
        ConfigureVerticalLayout(content, 32f);
        // 86 wide; the notification page uses 172 and the connected page 129.
        BuildOnboardingProgressBar(content, 86f, ConnectedProgressFillColor);
        RectTransform card = CreateUiRect("Content", content);
        ConfigureVerticalLayout(card, 24f);
        BuildOnboardingTextBlock(card, "Allow nearby devices", "Quarira uses Bluetooth to find and connect to your device. Please allow access to nearby devices when your phone asks.", 28f, 96f);
        BuildOnboardingDeviceImage(card, "Image", new Vector2(210f, 116f));
    }

    private void BuildNotificationPermissionContent(RectTransform page)
    {
        RectTransform content = CreateOnboardingMainContent(page, 58f, 112f);
        ConfigureVerticalLayout(content, 32f);
        BuildOnboardingProgressBar(content, 172f, ConnectedProgressFillColor);
        RectTransform card = CreateUiRect("Content", content);
        ConfigureVerticalLayout(card, 24f);
        BuildOnboardingTextBlock(card, "Stay in the loop", "Allow notifications so Quarira can tell you about firmware updates and device alerts.", 28f, 72f);

        // Instead of a device image, this page shows a 48 bell drawn by BellIconGraphic on a white
        // 96 circle, inside a card of the same 180 height.
        RectTransform visual = CreateUiRect("Notification Visual", card);
        AddPreferredHeight(visual, OnboardingDeviceImageHeight);
        AddRoundedRectImage(visual.gameObject, DeviceBackdropNeutralColor, 8f, false);
        RectTransform circle = CreateUiRect("Bell Circle", visual);
        circle.anchorMin = new Vector2(0.5f, 0.5f);
        circle.anchorMax = new Vector2(0.5f, 0.5f);
        circle.pivot = new Vector2(0.5f, 0.5f);
        circle.sizeDelta = new Vector2(96f, 96f);
        AddCircleImage(circle.gameObject, Color.white);
        RectTransform bell = CreateUiRect("Icon Bell", circle);
        bell.anchorMin = new Vector2(0.5f, 0.5f);
        bell.anchorMax = new Vector2(0.5f, 0.5f);
        bell.sizeDelta = new Vector2(48f, 48f);
        BellIconGraphic bellGraphic = bell.gameObject.AddComponent<BellIconGraphic>();
        bellGraphic.color = PermissionAccentColor;
        bellGraphic.raycastTarget = false;
    }

    private void BuildNearbyDevicesPrompt(RectTransform overlay)
    {
        // Built from ordinary UI objects in the overlay; the buttons carry the name constants
        // passed here.
        BuildAndroidPermissionPrompt(
            overlay,
            "Nearby Devices Prompt",
            "Allow <b>Quarira</b> to find, connect to, and determine the relative position of nearby devices?",
            PermissionsAllowButtonName,
            PermissionsDontAllowButtonName);
    }

    private void BuildAndroidNotificationPrompt(RectTransform overlay)
    {
        BuildAndroidPermissionPrompt(
            overlay,
            "Notification Prompt",
            "Allow <b>Quarira</b> to send you notifications?",
            NotificationAllowButtonName,
            NotificationDontAllowButtonName);
    }

    private void BuildAndroidPermissionPrompt(RectTransform overlay, string name, string message, string allowButtonName, string denyButtonName)
    {
        RectTransform prompt = CreateUiRect(name, overlay);
        prompt.anchorMin = new Vector2(0.5f, 0.5f);
        prompt.anchorMax = new Vector2(0.5f, 0.5f);
        prompt.pivot = new Vector2(0.5f, 0.5f);
        // Fixed at 236 high and 311 wide, centred in the overlay; there is no size fitter, so the
        // text's 108 and the two 49-high action rows must fit in it.
        prompt.sizeDelta = new Vector2(OnboardingDialogWidth, 236f);
        AddRoundedRectImage(prompt.gameObject, Color.white, 28f, true);
        ConfigureVerticalLayout(prompt, 0f, 24, 24, 24, 8, true);

        TextMeshProUGUI text = AddOnboardingText(prompt, "Text Body", message, 18f, AndroidPromptTextColor, MobileTypographyWeight.Regular, 108f);
        // Centre alignment is set after AddOnboardingText, which creates the label top-left.
        text.alignment = TextAlignmentOptions.Center;
        BuildAndroidPromptAction(prompt, allowButtonName, "Allow");
        BuildAndroidPromptAction(prompt, denyButtonName, "Don't allow");
    }

    private void BuildAndroidPromptAction(RectTransform prompt, string buttonName, string label)
    {
        // Each action is a 1-high divider followed by a 48-high tappable row.
        RectTransform divider = CreateUiRect("Divider", prompt);
        AddPreferredHeight(divider, 1f);
        Image dividerImage = divider.gameObject.AddComponent<Image>();
        dividerImage.color = AndroidPromptStrokeColor;
        dividerImage.raycastTarget = false;

        RectTransform action = CreateUiRect(buttonName, prompt);
        AddPreferredHeight(action, 48f);
        Image hit = action.gameObject.AddComponent<Image>();
        // Alpha 0.001 is practically invisible yet gives the row a raycast target and a graphic
        // for the Button.
        hit.color = new Color(1f, 1f, 1f, 0.001f);
        hit.raycastTarget = true;
        Button button = action.gameObject.AddComponent<Button>();
        button.targetGraphic = hit;
        // Navigation is off so keyboard or controller focus does not move between these buttons.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        TextMeshProUGUI text = CreateTmpText("Text", action, label, 16f, AndroidPromptActionColor, FontStyles.Normal, MobileTypographyWeight.Medium);
        text.alignment = TextAlignmentOptions.Center;
        StretchToFill(text.rectTransform);
    }

    private void AddOnboardingScrim(RectTransform page)
    {
        RectTransform scrim = CreateUiRect("Scrim", page);
        // Covers the whole page and blocks raycasts, so controls under the dialog cannot be
        // tapped.
        StretchToFill(scrim);
        Image scrimImage = scrim.gameObject.AddComponent<Image>();
        scrimImage.color = NotificationScrimColor;
        scrimImage.raycastTarget = true;
        // Moved last so it draws above the page's existing content; the dialog created after it is
        // moved last again and sits above the scrim.
        scrim.SetAsLastSibling();
    }

    private void BuildConnectedProgressBar(RectTransform parent)
    {
        BuildOnboardingProgressBar(parent, 129f, ConnectedSuccessFillColor);
    }

    private void BuildConnectedCard(RectTransform parent)
    {
        RectTransform card = CreateUiRect("Card Connected", parent);
        AddPreferredHeight(card, 72f);
        MPImageBasic cardImage = AddRoundedRectImage(card.gameObject, ConnectedCardColor, 8f, false);
        cardImage.OutlineWidth = 1f;
        cardImage.OutlineColor = ConnectedBorderColor;

        RectTransform check = CreateUiRect("Icon Connected", card);
        // The 32 icon sits 16 from the left; the texts start at 60, leaving a 12 gap after it.
        PositionTopLeft(check, 16f, 20f, 32f, 32f);
        AddCircleImage(check.gameObject, ConnectedSuccessColor);
        Sprite checkSprite = ResolveConnectedCheckSprite();
        if (checkSprite != null)
        {
            RectTransform icon = CreateUiRect("Icon", check);
            StretchToFill(icon);
            Image iconImage = icon.gameObject.AddComponent<Image>();
            iconImage.sprite = checkSprite;
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
        }
        else
        {
            // With no check sprite the tick is drawn from two rotated bars in white at size 16.
            BuildCheckMark(check, Color.white, 16f);
        }

        // The card has no layout group, so both texts are placed by absolute offsets.
        TextMeshProUGUI title = CreateTmpText("Text Header", card, "Connected", 16f, ConnectedTextPrimaryColor, FontStyles.Normal, MobileTypographyWeight.SemiBold);
        PositionTopLeft(title.rectTransform, 60f, 14f, 260f, 22f);
        TextMeshProUGUI detail = CreateTmpText("Text Body", card, "Your Quarira is paired with this phone.", 14f, ConnectedTextTertiaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        PositionTopLeft(detail.rectTransform, 60f, 38f, 260f, 20f);
    }

    private void BuildConnectedDeviceImage(RectTransform parent)
    {
        BuildDeviceImageCard(parent, "img - Quarira Device", new Vector2(210f, 116f), DeviceBackdropPurpleColor);
    }

    private void BuildConnectedNameSection(RectTransform parent)
    {
        RectTransform section = CreateUiRect("Name Section", parent);
        ConfigureVerticalLayout(section, 8f);
        // 20 label + 8 + 48 field + 8 + 18 hint = 102, the sum of the three children and two 8
        // gaps.
        AddPreferredHeight(section, 20f + 8f + 48f + 8f + 18f);
        AddOnboardingText(section, "Text Label", "Name your Quarira", 14f, ConnectedTextPrimaryColor, MobileTypographyWeight.Medium, 20f);

        RectTransform field = CreateUiRect(ConnectedDeviceNameInputName, section);
        AddPreferredHeight(field, 48f);
        MPImageBasic fieldImage = AddRoundedRectImage(field.gameObject, ConnectedPageBackgroundColor, 4f, true);
        fieldImage.OutlineWidth = 1f;
        fieldImage.OutlineColor = ConnectedBorderColor;
        TMP_InputField input = field.gameObject.AddComponent<TMP_InputField>();
        input.targetGraphic = fieldImage;
        // No transition: the field's outline image keeps its colours on focus and press.
        input.transition = Selectable.Transition.None;
        input.lineType = TMP_InputField.LineType.SingleLine;

        RectTransform viewport = CreateUiRect("Text Area", field);
        StretchToFill(viewport);
        // Insets of 16 left and right and 8 top and bottom; the RectMask2D clips text that runs
        // past them.
        viewport.offsetMin = new Vector2(16f, 8f);
        viewport.offsetMax = new Vector2(-16f, -8f);
        viewport.gameObject.AddComponent<RectMask2D>();

        TextMeshProUGUI text = CreateTmpText("Text", viewport, string.Empty, 16f, ConnectedTextPrimaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        StretchToFill(text.rectTransform);
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // The placeholder shows EmptyDeviceNameFallback while the field is empty.
        TextMeshProUGUI placeholder = CreateTmpText("Placeholder", viewport, EmptyDeviceNameFallback, 16f, ConnectedTextTertiaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        StretchToFill(placeholder.rectTransform);
        placeholder.alignment = TextAlignmentOptions.MidlineLeft;
        placeholder.textWrappingMode = TextWrappingModes.NoWrap;

        // The input field is wired only after the viewport, text and placeholder exist.
        input.textViewport = viewport;
        input.textComponent = text;
        input.placeholder = placeholder;

        AddOnboardingText(section, "Text Hint", "You can rename it later in Preferences.", 12f, ConnectedTextTertiaryColor, MobileTypographyWeight.Regular, 18f);
    }

    private Button CreateConnectedButton(RectTransform parent)
    {
        Button onwards = CreateOnboardingButton(parent, ConnectedOnwardsButtonName, "Onwards", true);
        // The chevron sits 44 right of the button centre and takes the label's colour; when no
        // sprite is resolved, no icon is added.
        AddTrailingButtonIcon(onwards, ResolveChevronForwardSprite(), "chevron_forward", 44f);
        return onwards;
    }

    private void BuildUpdateCheckCard(RectTransform parent)
    {
        BuildOnboardingTextBlock(
            parent,
            "Checking for updates...",
            "Your phone is checking whether your Quarira runs the latest firmware. Keep it nearby.",
            28f,
            72f);
    }

    private void BuildUpdatingCard(RectTransform parent)
    {
        // The fill and label handles are discarded; the card shows the fixed 30% text with the bar
        // at its starting width.
        BuildFirmwareProgressCard(
            parent,
            "Updating...",
            "<b>DO NOT</b> turn off your Quarira.\n\nNo, seriously.",
            "30%",
            206f,
            out _,
            out _);
    }

    private void BuildAlmostThereSpeechBubble(RectTransform parent)
    {
        RectTransform bubble = CreateUiRect("Speech Bubble", parent);
        AddPreferredHeight(bubble, 96f);
        MPImageBasic bubbleImage = AddRoundedRectImage(bubble.gameObject, ConnectedCardColor, 8f, false);
        bubbleImage.OutlineWidth = 1f;
        bubbleImage.OutlineColor = ConnectedBorderColor;
        TextMeshProUGUI text = CreateTmpText(
            "Text Body",
            bubble,
            "Let’s calibrate your Quarira so every scent lands just right. It only takes a minute!",
            OnboardingBodyFontSize,
            ConnectedTextPrimaryColor,
            FontStyles.Normal,
            MobileTypographyWeight.Regular);
        StretchToFill(text.rectTransform);
        // The text fills the 96 bubble, and the margins keep it 16 from each edge.
        text.margin = new Vector4(16f, 16f, 16f, 16f);
    }

    private void BuildTaltelioFigure(RectTransform parent)
    {
        RectTransform figure = CreateUiRect("img - Taltelio", parent);
        AddPreferredHeight(figure, 160f);
        Image image = figure.gameObject.AddComponent<Image>();
        image.sprite = ResolveTaltelioSprite();
        // Without a sprite the figure shows a plain block in the success fill colour.
        image.color = image.sprite != null ? Color.white : ConnectedSuccessFillColor;
        image.preserveAspect = true;
        image.raycastTarget = false;
    }

    private void BuildAllDoneTipCard(RectTransform parent)
    {
        RectTransform card = CreateUiRect("Card Tip", parent);
        AddPreferredHeight(card, 88f);
        MPImageBasic cardImage = AddRoundedRectImage(card.gameObject, ConnectedCardColor, 8f, false);
        cardImage.OutlineWidth = 1f;
        cardImage.OutlineColor = ConnectedBorderColor;
        ConfigureVerticalLayout(card, 4f, 16, 16, 16, 16, true);
        AddOnboardingText(card, "Text Header", "Tip", 14f, ConnectedTextPrimaryColor, MobileTypographyWeight.SemiBold, 20f);
        AddOnboardingText(card, "Text Body", "You can recalibrate any time in Preferences › Device Settings.", 14f, ConnectedTextSecondaryColor, MobileTypographyWeight.Regular, 36f);
    }

    private void BuildAllDoneCheckVisual(RectTransform parent)
    {
        RectTransform holder = CreateUiRect("All Done Visual", parent);
        AddPreferredHeight(holder, OnboardingDeviceImageHeight);
        RectTransform circle = CreateUiRect("Check Circle", holder);
        circle.anchorMin = new Vector2(0.5f, 0.5f);
        circle.anchorMax = new Vector2(0.5f, 0.5f);
        circle.pivot = new Vector2(0.5f, 0.5f);
        circle.sizeDelta = new Vector2(160f, 160f);
        AddCircleImage(circle.gameObject, AllDoneCircleColor);
        // Check mark at 72 inside a 160 circle, centred in a 180 holder.
        BuildCheckMark(circle, AllDoneCheckColor, 72f);
    }

    private static void BuildCheckMark(RectTransform parent, Color color, float size)
    {
        // Stroke thickness is 12% of size, at least 2, and the ends are rounded with half the
        // stroke as radius. At size 72 the stroke is 8.64, the short arm is 30.24 long at (-14.4,
        // -3.6) and the long arm is 56.16 long at (7.2, 3.6).
        float stroke = Mathf.Max(2f, size * 0.12f);
        RectTransform shortStroke = CreateUiRect("Check Short", parent);
        shortStroke.anchorMin = new Vector2(0.5f, 0.5f);
        shortStroke.anchorMax = new Vector2(0.5f, 0.5f);
        shortStroke.pivot = new Vector2(0.5f, 0.5f);
        shortStroke.sizeDelta = new Vector2(size * 0.42f, stroke);
        shortStroke.anchoredPosition = new Vector2(-size * 0.2f, -size * 0.05f);
        // Opposite 45° turns of the two bars meet near the centre to form the tick, with the short
        // arm on the left.
        shortStroke.localRotation = Quaternion.Euler(0f, 0f, -45f);
        AddRoundedRectImage(shortStroke.gameObject, color, stroke * 0.5f, false);

        RectTransform longStroke = CreateUiRect("Check Long", parent);
        longStroke.anchorMin = new Vector2(0.5f, 0.5f);
        longStroke.anchorMax = new Vector2(0.5f, 0.5f);
        longStroke.pivot = new Vector2(0.5f, 0.5f);
        longStroke.sizeDelta = new Vector2(size * 0.78f, stroke);
        longStroke.anchoredPosition = new Vector2(size * 0.1f, size * 0.05f);
        longStroke.localRotation = Quaternion.Euler(0f, 0f, 45f);
        AddRoundedRectImage(longStroke.gameObject, color, stroke * 0.5f, false);
    }

    private RectTransform CreateOnboardingDialog(RectTransform page, string name)
    {
        // The scrim is added first so the dialog, moved last after it, draws on top.
        AddOnboardingScrim(page);
        return CreateOnboardingDialogPanel(page, name);
    }

    private RectTransform CreateOnboardingDialogPanel(RectTransform page, string name)
    {
        RectTransform dialog = CreateUiRect(name, page);
        dialog.anchorMin = new Vector2(0.5f, 0.5f);
        dialog.anchorMax = new Vector2(0.5f, 0.5f);
        dialog.pivot = new Vector2(0.5f, 0.5f);
        // Width stays 311; the 220 height is a starting value, replaced by the fitter with the
        // layout's preferred height.
        dialog.sizeDelta = new Vector2(OnboardingDialogWidth, 220f);
        dialog.anchoredPosition = Vector2.zero;
        AddRoundedRectImage(dialog.gameObject, Color.white, 8f, true);
        ConfigureVerticalLayout(dialog, 16f, 24, 24, 24, 24, true);
        ContentSizeFitter fitter = dialog.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        dialog.SetAsLastSibling();
        return dialog;
    }

    private void BuildDialogText(RectTransform dialog, string title, string body)
    {
        AddOnboardingText(dialog, "Text Header", title, MobileTopNavigationNotificationIconSize, ConnectedTextPrimaryColor, MobileTypographyWeight.Medium, OnboardingWelcomeTitleHeight);
        // The body height is estimated at the inner width of 263 with 24-high lines, since the
        // dialog's size fitter needs a preferred height from each child.
        AddOnboardingText(
            dialog,
            "Text Body",
            body,
            OnboardingBodyFontSize,
            ConnectedTextSecondaryColor,
            MobileTypographyWeight.Regular,
            EstimateOnboardingTextHeight(body, OnboardingBodyFontSize, OnboardingDialogInnerWidth, 24f));
    }

    private RectTransform CreateDialogButtonRow(RectTransform dialog)
    {
        RectTransform row = CreateUiRect("Button Group", dialog);
        AddPreferredHeight(row, OnboardingButtonHeight);
        // Buttons in the row have flexible width 1, so two of them split the width left after the
        // 8 gap evenly.
        ConfigureHorizontalLayout(row, 8f);
        return row;
    }

    // The firmware pages start from the phone-checks-updates layout under their own name.
    private RectTransform CreateFirmwareCheckBasePage(string name, Transform parent)
    {
        // The 'as' cast yields null when the page is not a RectTransform; the name is then left
        // alone and null is returned.
        var page = CreatePhoneChecksUpdatesPage(parent) as RectTransform;
        if (page != null)
        {
            page.name = name;
        }

        return page;
    }

    private Button CreateOnboardingButton(RectTransform parent, string name, string label, bool primary)
    {
        RectTransform rect = CreateUiRect(name, parent);
        // StretchToFill is followed by layout sizes; inside a layout group the group sets the
        // final rect from the 52 height and flexible width.
        StretchToFill(rect);
        AddPreferredHeight(rect, OnboardingButtonHeight);
        EnsureLayoutElement(rect).flexibleWidth = 1f;

        // Primary buttons are filled with the accent colour and get white text; others get the
        // button colour, a 1 border and the primary text colour.
        MPImageBasic background = AddRoundedRectImage(rect.gameObject, primary ? PermissionAccentColor : ConnectedButtonColor, 4f, true);
        if (!primary)
        {
            background.OutlineWidth = 1f;
            background.OutlineColor = ConnectedButtonBorderColor;
        }

        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        button.transition = Selectable.Transition.ColorTint;
        button.navigation = new Navigation { mode = Navigation.Mode.None };

        TextMeshProUGUI text = CreateTmpText("Text", rect, label, OnboardingBodyFontSize, primary ? Color.white : ConnectedTextPrimaryColor, FontStyles.Normal, MobileTypographyWeight.SemiBold);
        StretchToFill(text.rectTransform);
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        return button;
    }

    private static void StyleOutlineButton(Button button, Color color)
    {
        if (button == null)
        {
            return;
        }

        MPImageBasic background = button.GetComponent<MPImageBasic>();
        if (background != null)
        {
            // The fill becomes the page background, leaving the coloured outline and label as the
            // button's only colour.
            background.color = ConnectedPageBackgroundColor;
            background.OutlineWidth = 1f;
            background.OutlineColor = color;
        }

        TMP_Text label = ResolveButtonLabel(button);
        if (label != null)
        {
            label.color = color;
        }
    }

    /// <summary>
    /// x is the offset from the button centre; the icon is a square of the navigation icon size.
    /// </summary>
    private static void AddTrailingButtonIcon(Button button, Sprite sprite, string name, float x)
    {
        if (button == null || sprite == null)
        {
            return;
        }

        RectTransform icon = CreateUiRect(name, button.transform);
        icon.anchorMin = new Vector2(0.5f, 0.5f);
        icon.anchorMax = new Vector2(0.5f, 0.5f);
        icon.pivot = new Vector2(0.5f, 0.5f);
        icon.sizeDelta = new Vector2(MobileTopNavigationNotificationIconSize, MobileTopNavigationNotificationIconSize);
        icon.anchoredPosition = new Vector2(x, 0f);
        Image image = icon.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        image.raycastTarget = false;
        TMP_Text label = ResolveButtonLabel(button);
        // The label's colour is copied once, so call this after the label is styled, for example
        // after StyleOutlineButton.
        image.color = label != null ? label.color : Color.white;
    }

    private Button BuildPhoneSettingDialog(RectTransform page, string title, string message, string buttonText, string buttonName, bool bluetooth)
    {
        // Uses the dialog panel without AddOnboardingScrim, so this dialog adds no scrim of its
        // own.
        RectTransform dialog = CreateOnboardingDialogPanel(page, bluetooth ? "Dialog Bluetooth Off" : "Dialog Location Off");

        RectTransform iconHolder = CreateUiRect("Icon Holder", dialog);
        AddPreferredHeight(iconHolder, 48f);
        RectTransform circle = CreateUiRect("Icon Circle", iconHolder);
        // The 48 circle is pinned to the left of its holder rather than centred.
        circle.anchorMin = new Vector2(0f, 0.5f);
        circle.anchorMax = new Vector2(0f, 0.5f);
        circle.pivot = new Vector2(0f, 0.5f);
        circle.sizeDelta = new Vector2(48f, 48f);
        circle.anchoredPosition = Vector2.zero;
        AddCircleImage(circle.gameObject, ConnectedButtonColor);
        RectTransform icon = CreateUiRect(bluetooth ? "Icon bluetooth_disabled" : "Icon location_off", circle);
        icon.anchorMin = new Vector2(0.5f, 0.5f);
        icon.anchorMax = new Vector2(0.5f, 0.5f);
        icon.sizeDelta = new Vector2(24f, 24f);
        PhoneSettingIconGraphic iconGraphic = icon.gameObject.AddComponent<PhoneSettingIconGraphic>();
        iconGraphic.Kind = bluetooth ? PhoneSettingIconKind.BluetoothOff : PhoneSettingIconKind.LocationOff;
        iconGraphic.color = PermissionAccentColor;
        iconGraphic.raycastTarget = false;

        BuildDialogText(dialog, title, message);
        RectTransform actions = CreateDialogButtonRow(dialog);
        // Returns the dialog's only button so the caller can attach its action.
        return CreateOnboardingButton(actions, buttonName, buttonText, true);
    }

    private void BuildFirmwareProgressCard(
        RectTransform parent,
        string title,
        string body,
        string progressText,
        float height,
        out RectTransform fill,
        out TMP_Text label)
    {
        RectTransform card = CreateUiRect("Card Firmware Progress", parent);
        AddPreferredHeight(card, height);
        ConfigureVerticalLayout(card, 16f);
        AddOnboardingText(card, "Text Header", title, MobileTopNavigationNotificationIconSize, ConnectedTextPrimaryColor, MobileTypographyWeight.Medium, OnboardingWelcomeTitleHeight);
        // The body gets the card height minus 97, at least 24: the 206 updating card gives it 109.
        AddOnboardingText(card, "Text Body", body, OnboardingBodyFontSize, ConnectedTextSecondaryColor, MobileTypographyWeight.Regular, Mathf.Max(24f, height - 97f));

        RectTransform bar = CreateUiRect("Loading Bar", card);
        AddPreferredHeight(bar, 12f);
        RectTransform track = CreateUiRect("Loading Track", bar);
        StretchToFill(track);
        AddRoundedRectImage(track.gameObject, UpdateProgressTrackColor, 6f, false);
        // RectMask2D clips the rounded fill to the track while it widens.
        track.gameObject.AddComponent<RectMask2D>();

        fill = CreateUiRect("Loading Fill", track);
        fill.anchorMin = Vector2.zero;
        fill.anchorMax = new Vector2(0f, 1f);
        fill.pivot = new Vector2(0f, 0.5f);
        fill.anchoredPosition = Vector2.zero;
        // The fill starts at zero width; it is returned with the progress label so the card's
        // progress can be changed after building.
        fill.sizeDelta = Vector2.zero;
        AddRoundedRectImage(fill.gameObject, PermissionAccentColor, 6f, false);

        TextMeshProUGUI progress = AddOnboardingText(card, "Text Progress", progressText, 14f, ConnectedTextTertiaryColor, MobileTypographyWeight.Regular, 20f);
        label = progress;
    }
}
