/*
 * Builds the calibration part of the mobile onboarding entirely in code: the "Almost there" and
 * "All done" pages, a scrolling positioning page with looping videos, a flower-check popup and an
 * intensity page with four selectable cards. Each page builder asks CreateOnboardingPageRoot for a
 * root, returns null when none comes back, then nests layout groups, text and images under it and
 * stores the buttons it makes in fields of this partial class. The positioning page shares two
 * pieces of state with the rest of the class: calibrationPositioningScrollRect, which it hooks to
 * HandleCalibrationPositioningScrollChanged, and calibrationPositioningVideoBindings, which
 * AddCalibrationPositioningLoopVideo fills. The intensity page is scaled to the screen by
 * ApplyCalibrationIntensityResponsiveFit, which finds its viewport and content by name under
 * calibrationIntensityPage.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Video;
using MPUIKIT;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Builds the page shown before calibration: progress bar, title text, a speech bubble with the
    /// figure, and a footer with Calibrate (primary) and Skip (secondary) buttons. Returns null
    /// without building anything when no page root could be created, so callers must handle a null
    /// page.
    /// </summary>
    private Transform CreateAlmostTherePage(Transform parent)
    {
        RectTransform root = CreateOnboardingPageRoot(AlmostTherePageName, parent);
        if (root == null)
        {
            return null;
        }

        RectTransform content = CreateOnboardingMainContent(root, 58f, 168f);
        ConfigureVerticalLayout(content, 32f, 0, 0, 0, 0, true);
        // The second argument differs between pages (301 here, 343 on the All Done page), so each
        // page's progress bar is built with its own value.
        BuildOnboardingProgressBar(content, 301f, ConnectedProgressFillColor);

        RectTransform textGroup = CreateUiRect("Content", content);
        ConfigureVerticalLayout(textGroup, 24f, 0, 0, 0, 0, true);
        BuildOnboardingTextBlock(
            textGroup,
            "Almost there",
            "Whew, finally.",
            OnboardingWelcomeTitleHeight,
            24f);

        // The bubble and figure share one vertical group so they stack under the text block with
        // the same spacing.
        RectTransform bubbleHolder = CreateUiRect("Taltelio Calibration Texts", textGroup);
        ConfigureVerticalLayout(bubbleHolder, MobileTopNavigationNotificationIconSize, 0, 0, 0, 0, true);
        BuildAlmostThereSpeechBubble(bubbleHolder);
        BuildTaltelioFigure(bubbleHolder);

        RectTransform footer = CreateBottomButtonStack(root, 116f);
        // Both buttons are kept in fields so they can be given click handlers after the page
        // exists; building the page again replaces them.
        almostThereCalibrateBtn = CreateOnboardingButton(
            footer,
            AlmostThereCalibrateButtonName,
            "Calibrate",
            true);
        almostThereSkipBtn = CreateOnboardingButton(
            footer,
            AlmostThereSkipButtonName,
            "Skip",
            false);

        return root;
    }
    /// <summary>
    /// Builds the closing page with a tip card and check visual, and a single primary "Let's go!"
    /// button.
    /// </summary>
    private Transform CreateAllDonePage(Transform parent)
    {
        RectTransform root = CreateOnboardingPageRoot(AllDonePageName, parent);
        if (root == null)
        {
            return null;
        }

        RectTransform content = CreateOnboardingMainContent(root, 58f, 187f);
        ConfigureVerticalLayout(content, 32f, 0, 0, 0, 0, true);
        BuildOnboardingProgressBar(content, 343f, ConnectedProgressFillColor);

        RectTransform textGroup = CreateUiRect("You're all set Information", content);
        ConfigureVerticalLayout(textGroup, 24f, 0, 0, 0, 0, true);
        BuildOnboardingTextBlock(
            textGroup,
            "You're all set!",
            "Thanks for taking the time to set up your Quarira. Exciting things are in store!",
            OnboardingWelcomeTitleHeight,
            OnboardingWelcomeParagraphHeight);
        BuildAllDoneTipCard(textGroup);
        BuildAllDoneCheckVisual(content);

        RectTransform footer = CreateBottomButtonStack(root, 52f);
        allDoneCalibrateBtn = CreateOnboardingButton(
            footer,
            AllDoneCalibrateButtonName,
            "Let's go!",
            true);
        // This page has no skip button, so the field is cleared and no button from an earlier
        // build stays in it.
        allDoneSkipBtn = null;

        return root;
    }
    /// <summary>
    /// Builds the first calibration step as a vertical scroll view of three numbered cards under a
    /// fixed top navigation bar. Cards 0 and 1 can add looping videos, and card 2 holds the flower
    /// play button.
    /// </summary>
    private Transform CreateCalibrationPositioningPage(Transform parent)
    {
        RectTransform root = CreateOnboardingPageRoot(CalibrationPositioningPageName, parent);
        if (root == null)
        {
            return null;
        }

        calibrationPositionCloseBtn = BuildCalibrationTopNavigation(
            root,
            "Calibration 1/2: Positioning",
            CalibrationPositionCloseButtonName);

        // Starts an empty binding list for this build, because each video added by the cards below
        // is appended to it; without the clear, entries for hosts from an earlier build would
        // remain.
        calibrationPositioningVideoBindings.Clear();
        calibrationPositioningScrollRect = null;
        RectTransform scrollContent = CreateCalibrationScrollContent(
            root,
            "scroll - Calibration Positioning",
            24f,
            OnboardingWelcomeParagraphHeight,
            24);
        // The ScrollRect sits on the viewport, which CreateCalibrationScrollContent makes the
        // parent of the returned content, so the component is read from the parent; a missing
        // content or parent leaves the field null.
        calibrationPositioningScrollRect =
            scrollContent != null && scrollContent.parent != null
                ? scrollContent.parent.GetComponent<ScrollRect>()
                : null;
        if (calibrationPositioningScrollRect != null)
        {
            // Removing before adding keeps exactly one subscription of the handler even if this
            // page is built again on the same ScrollRect.
            calibrationPositioningScrollRect.onValueChanged.RemoveListener(HandleCalibrationPositioningScrollChanged);
            calibrationPositioningScrollRect.onValueChanged.AddListener(HandleCalibrationPositioningScrollChanged);
        }

        BuildCalibrationTaltelioBubble(
            scrollContent,
            "Let's get you all set up!",
            44f,
            false);
        // The last argument selects the visual built inside the card: 0 distance, 1 height, and
        // any other value the flower sample.
        BuildCalibrationPositioningCard(
            scrollContent,
            "1. Adjust distance",
            "The Quarira device should be placed <font-weight=500>approximately 8-10 inches</font-weight> away from your face...",
            CalibrationTopNavigationHeight,
            0);
        BuildCalibrationPositioningCard(
            scrollContent,
            "2. Adjust height",
            "...and a little below your nose and angled up.",
            24f,
            1);
        BuildCalibrationPositioningCard(
            scrollContent,
            "3. Try smelling!",
            "Now let's check if you can <font-weight=500>smell the flower</font-weight>.\nIf you can't, <font-weight=500>readjust</font-weight> your setup and try again.",
            CalibrationTopNavigationHeight,
            2);

        return root;
    }
    /// <summary>
    /// Builds the "Can you smell the flower?" popup as a full-screen overlay that starts hidden. It
    /// has a dimming scrim, a centred white card, and retry and confirm buttons stored in fields; a
    /// null parent yields null.
    /// </summary>
    private Transform CreateCalibrationFlowerCheckOverlay(Transform parent)
    {
        if (parent == null)
        {
            return null;
        }

        RectTransform overlay = CreateUiRect(CalibrationFlowerCheckOverlayName, parent);
        NormalizeRectTransform(overlay, referenceResolution);
        // Hidden at creation; it is shown later by whatever activates it.
        overlay.gameObject.SetActive(false);

        RectTransform scrim = CreateUiRect("Scrim", overlay);
        StretchToFill(scrim);
        Graphic scrimGraphic = scrim.gameObject.AddComponent<Image>();
        // A 12% black scrim dims the page, and because it takes raycasts, taps outside the popup
        // do not reach controls underneath.
        scrimGraphic.color = new Color(0f, 0f, 0f, 0.12f);
        scrimGraphic.raycastTarget = true;

        RectTransform popup = CreateUiRect("Pop-up", overlay);
        popup.anchorMin = new Vector2(0.5f, 0.5f);
        popup.anchorMax = new Vector2(0.5f, 0.5f);
        popup.pivot = new Vector2(0.5f, 0.5f);
        // Fixed 343 by 594 card centred on the overlay; its vertical layout provides 32 spacing
        // and padding around header, image, body and buttons.
        popup.sizeDelta = new Vector2(343f, 594f);
        popup.anchoredPosition = new Vector2(0f, 0.5f);
        AddRoundedRectImage(popup.gameObject, Color.white, 8f, true);
        ConfigureVerticalLayout(popup, 32f, 16, 16, 32, 32, true);

        TextMeshProUGUI header = CreateTmpText(
            "Text Header",
            popup,
            "Wait!\nCan you smell the flower?",
            MobileTopNavigationNotificationIconSize,
            ConnectedTextPrimaryColor,
            FontStyles.Normal,
            MobileTypographyWeight.Medium);
        header.alignment = TextAlignmentOptions.Center;
        header.lineSpacing = 0f;
        AddPreferredHeight(header.rectTransform, 50f);

        RectTransform image = CreateUiRect("CalibrationImage", popup);
        AddPreferredHeight(image, CalibrationIntensityCardHeight);
        AddRoundedRectImage(image.gameObject, ConnectedPageBackgroundColor, 8f, false);
        // Shows the flower odor image centred in the 170 by 130 box so the user sees which scent
        // to look for.
        BuildCalibrationCenteredOdorImage(
            image,
            CalibrationScentFlowerKey,
            new Vector2(170f, 130f),
            1f);

        TextMeshProUGUI body = CreateTmpText(
            "Text Body",
            popup,
            "This is what you'll be looking for, so we need to know you can actually smell it.\n\nIf not, take a moment to adjust your setup.",
            16f,
            ConnectedTextSecondaryColor,
            FontStyles.Normal,
            MobileTypographyWeight.Regular);
        body.alignment = TextAlignmentOptions.TopLeft;
        body.lineSpacing = 0f;
        // Overflow mode lets the two-paragraph body draw past its preferred height of 112 instead
        // of being cut off.
        body.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(body.rectTransform, 112f);

        RectTransform buttonGroup = CreateUiRect("Button Group", popup);
        AddPreferredHeight(buttonGroup, 52f);
        // The two buttons sit side by side with 8 spacing; retry is built as secondary and confirm
        // as primary.
        ConfigureHorizontalLayout(buttonGroup, 8f, 0, 0, 0, 0);

        calibrationFlowerRetryBtn = CreateOnboardingButton(
            buttonGroup,
            CalibrationFlowerRetryButtonName,
            "Wait, what flower?",
            false);
        calibrationFlowerConfirmBtn = CreateOnboardingButton(
            buttonGroup,
            CalibrationFlowerConfirmButtonName,
            "Smells great!",
            true);

        return overlay;
    }
    /// <summary>
    /// Builds the second calibration step: a top bar, a fixed-design content block with an
    /// explanatory bubble, a 2 by 2 grid of intensity cards numbered 1 to 4, and a Proceed button.
    /// The content keeps its design size and is scaled down to fit the available area.
    /// </summary>
    private Transform CreateCalibrationIntensityPage(Transform parent)
    {
        RectTransform root = CreateOnboardingPageRoot(CalibrationIntensityPageName, parent);
        if (root == null)
        {
            return null;
        }

        Vector2 pageSize = ResolveCalibrationPageSize();
        // Sizes the root to the mobile page size, falling back per axis to the reference
        // resolution when a dimension is not positive.
        NormalizeRectTransform(root, pageSize);
        calibrationIntensityCloseBtn = BuildCalibrationTopNavigation(
            root,
            "Calibration 2/2: Intensity",
            CalibrationIntensityCloseButtonName);

        RectTransform viewport = CreateUiRect(CalibrationIntensityContentViewportName, root);
        // The viewport starts below the navigation area and takes the remaining height minus a 12
        // margin, never less than 1 so a very short page cannot produce a zero or negative height.
        PositionTopLeft(
            viewport,
            0f,
            CalibrationNavigationTotalHeight,
            pageSize.x,
            Mathf.Max(1f, pageSize.y - CalibrationNavigationTotalHeight - 12f));

        RectTransform content = CreateUiRect(CalibrationIntensityContentName, viewport);
        // The content is anchored and pivoted at top centre, so when it is scaled it shrinks
        // towards the top of the viewport and stays horizontally centred.
        content.anchorMin = new Vector2(0.5f, 1f);
        content.anchorMax = new Vector2(0.5f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.sizeDelta = new Vector2(referenceResolution.x, CalibrationIntensityContentDesignHeight);
        content.anchoredPosition = Vector2.zero;
        ConfigureVerticalLayout(content, MobileTopNavigationNotificationIconSize, 16, 16, 24, 12, true);

        BuildCalibrationTaltelioBubble(
            content,
            "Quarira can emit scents at one of four levels of intensity. We wouldn't want to overload your senses, so here's an opportunity to adjust that. Smell those four delicious cookies, and select one that works best for you!",
            164f,
            true);

        RectTransform cardGrid = CreateUiRect("IntensityCards", content);
        // Grid height 448 is two rows of CalibrationIntensityCardHeight plus the 8 spacing between
        // them, as long as that constant stays consistent with it.
        AddPreferredHeight(cardGrid, 448f);
        ConfigureVerticalLayout(cardGrid, 8f, 0, 0, 0, 0, true);

        RectTransform firstRow = CreateUiRect("FirstRow", cardGrid);
        AddPreferredHeight(firstRow, CalibrationIntensityCardHeight);
        ConfigureHorizontalLayout(firstRow, 8f, 0, 0, 0, 0);
        // Card numbers 1 to 4 are passed in reading order: the first row holds 1 and 2, the second
        // row 3 and 4.
        CreateCalibrationIntensityCard(firstRow, 1);
        CreateCalibrationIntensityCard(firstRow, 2);

        RectTransform secondRow = CreateUiRect("SecondRow", cardGrid);
        AddPreferredHeight(secondRow, CalibrationIntensityCardHeight);
        ConfigureHorizontalLayout(secondRow, 8f, 0, 0, 0, 0);
        CreateCalibrationIntensityCard(secondRow, 3);
        CreateCalibrationIntensityCard(secondRow, 4);

        calibrationIntensityProceedBtn = CreateOnboardingButton(
            content,
            CalibrationIntensityProceedButtonName,
            "Proceed  >",
            true);
        // The fit reads the page through the calibrationIntensityPage field and finds the viewport
        // and content by their exact names, so those names must stay unique under the page root.
        ApplyCalibrationIntensityResponsiveFit();

        return root;
    }
    /// <summary>
    /// Picks the page size one axis at a time: a positive mobilePageSize component wins, otherwise
    /// the matching referenceResolution component is used. For example, mobilePageSize (0, 700)
    /// with a reference of (375, 812) gives (375, 700).
    /// </summary>
    private Vector2 ResolveCalibrationPageSize()
    {
        float width = mobilePageSize.x > 0f ? mobilePageSize.x : referenceResolution.x;
        float height = mobilePageSize.y > 0f ? mobilePageSize.y : referenceResolution.y;
        return new Vector2(width, height);
    }
    /// <summary>
    /// Rescales the intensity content so its fixed design block fits the current page. It does
    /// nothing when the page is not a RectTransform or its viewport or content cannot be found.
    /// When the page rect reads as zero or negative in either dimension, the resolved page size is
    /// used instead.
    /// </summary>
    private void ApplyCalibrationIntensityResponsiveFit()
    {
        RectTransform root = calibrationIntensityPage as RectTransform;
        if (root == null)
        {
            return;
        }

        Vector2 pageSize = ReadRectSize(root);
        if (pageSize.x <= 0f || pageSize.y <= 0f)
        {
            pageSize = ResolveCalibrationPageSize();
        }

        RectTransform viewport = FindDeepExact(root, CalibrationIntensityContentViewportName) as RectTransform;
        RectTransform content = viewport != null
            ? FindDeepExact(viewport, CalibrationIntensityContentName) as RectTransform
            : null;
        if (viewport == null || content == null)
        {
            return;
        }

        // Same visible height formula as at build time, so the viewport is repositioned
        // consistently whenever the page size changes.
        float visibleHeight = Mathf.Max(1f, pageSize.y - CalibrationNavigationTotalHeight - 12f);
        PositionTopLeft(
            viewport,
            0f,
            CalibrationNavigationTotalHeight,
            pageSize.x,
            visibleHeight);

        // The scale is the smallest of 1, the width ratio and the height ratio, so content never
        // grows beyond its design size. For example, with a 320 by 600 page, a 375 reference
        // width, a navigation height of 100 and a design height of 800: visible height is 488,
        // ratios are 0.853 and 0.61, and the scale is 0.61. The Max(1, ...) terms avoid dividing
        // by zero.
        float contentScale = Mathf.Min(
            1f,
            pageSize.x / Mathf.Max(1f, referenceResolution.x),
            visibleHeight / Mathf.Max(1f, CalibrationIntensityContentDesignHeight));
        content.localScale = new Vector3(contentScale, contentScale, 1f);
        // Position and size are reset to the design values on every call, so repeated fits do not
        // accumulate drift; only the scale changes.
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = new Vector2(referenceResolution.x, CalibrationIntensityContentDesignHeight);
    }

    /// <summary>
    /// Builds the calibration top bar: a rounded light panel 34 below the top with a left-aligned
    /// single-line title and a bordered square close button 56 in from the right edge. Returns that
    /// button so the caller can store and wire it.
    /// </summary>
    private Button BuildCalibrationTopNavigation(
        RectTransform root,
        string titleText,
        string closeButtonName)
    {
        RectTransform navigation = CreateUiRect("Navigation / TopNavigationMobile", root);
        PositionTopLeft(
            navigation,
            0f,
            34f,
            referenceResolution.x,
            CalibrationTopNavigationHeight);
        AddRoundedRectImage(navigation.gameObject, new Color32(250, 251, 253, 255), 4f, false);

        TextMeshProUGUI title = CreateTmpText(
            "Text Header",
            navigation,
            titleText,
            16f,
            ConnectedTextPrimaryColor,
            FontStyles.Normal,
            MobileTypographyWeight.SemiBold);
        title.alignment = TextAlignmentOptions.MidlineLeft;
        // No wrapping keeps the step title on one line, and overflow mode lets a long title run
        // past its 270 width rather than being truncated.
        title.textWrappingMode = TextWrappingModes.NoWrap;
        title.overflowMode = TextOverflowModes.Overflow;
        PositionTopLeft(
            title.rectTransform,
            16f,
            16f,
            270f,
            MobileTopNavigationNotificationButtonSize);

        RectTransform closeButton = CreateUiRect(closeButtonName, navigation);
        PositionTopLeft(
            closeButton,
            referenceResolution.x - 56f,
            16f,
            MobileTopNavigationNotificationButtonSize,
            MobileTopNavigationNotificationButtonSize);
        MPImageBasic closeImage = AddRoundedRectImage(
            closeButton.gameObject,
            Color.white,
            4f,
            true);
        closeImage.OutlineWidth = 1f;
        closeImage.OutlineColor = ConnectedButtonBorderColor;
        Button close = closeButton.gameObject.AddComponent<Button>();
        // The rounded image is the button's target graphic, so ColorTint feedback shows on it.
        close.targetGraphic = closeImage;
        close.transition = Selectable.Transition.ColorTint;
        // Mode None keeps keyboard or controller navigation from moving selection onto this
        // button.
        close.navigation = new Navigation { mode = Navigation.Mode.None };

        RectTransform icon = CreateUiRect("Icon close", closeButton);
        icon.anchorMin = new Vector2(0.5f, 0.5f);
        icon.anchorMax = new Vector2(0.5f, 0.5f);
        icon.pivot = new Vector2(0.5f, 0.5f);
        icon.sizeDelta = new Vector2(
            MobileTopNavigationNotificationIconSize,
            MobileTopNavigationNotificationIconSize);
        icon.anchoredPosition = Vector2.zero;
        BuildSimpleCloseIcon(icon, ConnectedTextPrimaryColor);

        return close;
    }
    /// <summary>
    /// Draws an X as two 16 by 2 bars centred in the parent and rotated +45 and -45 degrees. The
    /// bars ignore raycasts so taps fall through to the button behind them.
    /// </summary>
    private void BuildSimpleCloseIcon(RectTransform parent, Color color)
    {
        for (int index = 0; index < 2; index++)
        {
            RectTransform stroke = CreateUiRect("Stroke " + (index + 1), parent);
            stroke.anchorMin = new Vector2(0.5f, 0.5f);
            stroke.anchorMax = new Vector2(0.5f, 0.5f);
            stroke.pivot = new Vector2(0.5f, 0.5f);
            stroke.sizeDelta = new Vector2(16f, 2f);
            stroke.anchoredPosition = Vector2.zero;
            stroke.localRotation = Quaternion.Euler(0f, 0f, index == 0 ? 45f : -45f);
            Graphic graphic = stroke.gameObject.AddComponent<Image>();
            graphic.color = color;
            graphic.raycastTarget = false;
        }
    }
    /// <summary>
    /// Same X shape as BuildSimpleCloseIcon but with slightly thicker 16.5 by 3 rounded bars in the
    /// accent colour; a null parent draws nothing.
    /// </summary>
    private void BuildAssemblyGuideCloseIcon(RectTransform parent)
    {
        if (parent == null)
        {
            return;
        }

        for (int index = 0; index < 2; index++)
        {
            RectTransform stroke = CreateUiRect("Stroke " + (index + 1), parent);
            stroke.anchorMin = new Vector2(0.5f, 0.5f);
            stroke.anchorMax = new Vector2(0.5f, 0.5f);
            stroke.pivot = new Vector2(0.5f, 0.5f);
            stroke.sizeDelta = new Vector2(16.5f, 3f);
            stroke.anchoredPosition = Vector2.zero;
            stroke.localRotation = Quaternion.Euler(0f, 0f, index == 0 ? 45f : -45f);
            AddRoundedRectImage(
                stroke.gameObject,
                PermissionAccentColor,
                1.5f,
                false);
        }
    }
    /// <summary>
    /// Creates a vertical-only scroll view that fills the root except for its top 106 units, and
    /// returns the content rect that children should be added to. The viewport carries the
    /// ScrollRect, so callers can reach it through the content's parent.
    /// </summary>
    private RectTransform CreateCalibrationScrollContent(
        RectTransform root,
        string name,
        float topPadding,
        float bottomPadding,
        int spacing)
    {
        RectTransform viewport = CreateUiRect(name, root);
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = Vector2.zero;
        viewport.offsetMax = new Vector2(0f, -106f);
        Graphic viewportGraphic = viewport.gameObject.AddComponent<Image>();
        // An almost invisible image still takes raycasts, so drags over empty space start
        // scrolling, while RectMask2D clips children to the viewport.
        viewportGraphic.color = new Color(1f, 1f, 1f, 0.001f);
        viewportGraphic.raycastTarget = true;
        viewport.gameObject.AddComponent<RectMask2D>();

        ScrollRect scrollRect = viewport.gameObject.AddComponent<ScrollRect>();
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        // Clamped movement stops the content at its ends with no elastic overshoot, while inertia
        // still lets a flick keep scrolling.
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.inertia = true;
        scrollRect.scrollSensitivity = 24f;
        scrollRect.viewport = viewport;

        RectTransform content = CreateUiRect("Content", viewport);
        // Stretched across the top with a top pivot, the content keeps the viewport's width and
        // grows downward as children are added.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.offsetMin = Vector2.zero;
        content.offsetMax = Vector2.zero;
        // The side padding is fixed at 16, and the float paddings are rounded because the layout
        // takes whole numbers; for example, a bottom padding of 24.6 becomes 25.
        ConfigureVerticalLayout(
            content,
            spacing,
            Mathf.RoundToInt(16f),
            Mathf.RoundToInt(16f),
            Mathf.RoundToInt(topPadding),
            Mathf.RoundToInt(bottomPadding),
            true);
        ContentSizeFitter fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        // The preferred-size vertical fit sets the content height from its children's layout,
        // which gives the ScrollRect its scroll range; without it the content would have no height
        // to scroll through.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scrollRect.content = content;

        return content;
    }
    /// <summary>
    /// Builds a row with the figure image at top-left and a rounded speech bubble beside it, with
    /// the text inset 12 on every side. The long form widens the bubble from 177 to 269, and both
    /// forms start it at x 74, right of the 53.736-wide image.
    /// </summary>
    private void BuildCalibrationTaltelioBubble(
        Transform parent,
        string text,
        float height,
        bool longForm)
    {
        RectTransform block = CreateUiRect("TaltelioBubble", parent);
        AddPreferredHeight(block, height);

        RectTransform taltelioHolder = CreateUiRect("img - Taltelio", block);
        PositionTopLeft(taltelioHolder, 0f, 0f, 53.736f, 32f);
        Image taltelioImage = taltelioHolder.gameObject.AddComponent<Image>();
        taltelioImage.sprite = ResolveTaltelioSprite();
        // When no sprite resolves, the image is tinted with the success fill colour so a visible
        // block still marks the figure's place.
        taltelioImage.color = taltelioImage.sprite != null ? Color.white : ConnectedSuccessFillColor;
        taltelioImage.preserveAspect = true;
        taltelioImage.raycastTarget = false;

        RectTransform bubble = CreateUiRect("Bubble", block);
        PositionTopLeft(
            bubble,
            longForm ? 74f : 74f,
            0f,
            longForm ? 269f : 177f,
            height);
        AddRoundedRectImage(bubble.gameObject, ConnectedInnerCardColor, 8f, false);
        TextMeshProUGUI body = CreateTmpText(
            "Text Body",
            bubble,
            text,
            14f,
            ConnectedTextPrimaryColor,
            FontStyles.Normal,
            MobileTypographyWeight.Regular);
        body.alignment = TextAlignmentOptions.TopLeft;
        body.lineSpacing = 0f;
        body.overflowMode = TextOverflowModes.Overflow;
        body.margin = new Vector4(12f, 12f, 12f, 12f);
        StretchToFill(body.rectTransform);
    }
    /// <summary>
    /// Builds one numbered positioning card: a header strip with the title and a bottom section
    /// holding a 423-high visual and the body text. The card's height grows with the body height:
    /// 523 + bodyHeight + 16, so a body height of 24 gives 563.
    /// </summary>
    private void BuildCalibrationPositioningCard(
        Transform parent,
        string titleText,
        string bodyText,
        float bodyHeight,
        int visualKind)
    {
        float cardHeight = 523f + bodyHeight + 16f;
        // The name suffix is visualKind + 1, so the three cards are named CalibrationCard 1 to 3.
        RectTransform card = CreateUiRect("CalibrationCard " + (visualKind + 1), parent);
        AddPreferredHeight(card, cardHeight);
        AddRoundedRectImage(card.gameObject, Color.white, 12f, false);
        ConfigureVerticalLayout(card, 0f, 0, 0, 0, 0, true);

        RectTransform top = CreateUiRect("Top_Content", card);
        // The header strip takes AssemblyGuideSwipeThresholdPixels as its height, and the bottom
        // section gets the rest of cardHeight, so the two always add up to the card height.
        AddPreferredHeight(top, AssemblyGuideSwipeThresholdPixels);
        TextMeshProUGUI title = CreateTmpText(
            "Text Header",
            top,
            titleText,
            18f,
            ConnectedTextSecondaryColor,
            FontStyles.Normal,
            MobileTypographyWeight.SemiBold);
        ApplyMontserratSemiBold(title);
        title.alignment = TextAlignmentOptions.MidlineLeft;
        title.overflowMode = TextOverflowModes.Overflow;
        title.margin = new Vector4(MobileTopNavigationNotificationIconSize, 0f, MobileTopNavigationNotificationIconSize, 0f);
        StretchToFill(title.rectTransform);

        RectTransform bottom = CreateUiRect("Bottom_Content", card);
        AddPreferredHeight(bottom, cardHeight - AssemblyGuideSwipeThresholdPixels);
        ConfigureVerticalLayout(bottom, 24f, 20, 20, 16, 16, true);

        RectTransform visual = CreateUiRect("CalibrationImage", bottom);
        AddPreferredHeight(visual, 423f);
        AddRoundedRectImage(visual.gameObject, ConnectedPageBackgroundColor, 8f, false);
        BuildCalibrationPositioningVisual(visual, visualKind);

        TextMeshProUGUI body = CreateTmpText(
            "Text Body",
            bottom,
            bodyText,
            16f,
            ConnectedTextSecondaryColor,
            FontStyles.Normal,
            MobileTypographyWeight.Regular);
        // Rich text is on so the font-weight tags in the card texts are applied.
        body.richText = true;
        body.lineSpacing = 0f;
        body.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(body.rectTransform, bodyHeight);
    }
    /// <summary>
    /// Fills a card visual by kind. Kind 0 builds the distance scene (face, device, 8-10 inches
    /// label, dashed line and optional video). Kind 1 builds the height scene (person image and
    /// optional video). Any other value builds the flower sample with a play overlay and button.
    /// Kinds 0 and 1 add a RectMask2D because their images extend past the card.
    /// </summary>
    private void BuildCalibrationPositioningVisual(RectTransform parent, int visualKind)
    {
        if (visualKind == 0)
        {
            parent.gameObject.AddComponent<RectMask2D>();

            RectTransform face = CreateUiRect("Visual Face Placeholder", parent);
            // The face image is 634 wide and starts at x -273, so only its middle part shows
            // through the 423-high masked frame.
            PositionTopLeft(face, -273f, 0f, 634f, 423f);
            Image faceImage = face.gameObject.AddComponent<Image>();
            faceImage.sprite = ResolveCalibrationResourceSprite("calibration_position_face");
            faceImage.color = faceImage.sprite != null
                ? Color.white
                : new Color32(231, 224, 224, 255);
            faceImage.preserveAspect = false;
            faceImage.raycastTarget = false;

            RectTransform device = CreateUiRect("img - Quarira Device", parent);
            PositionTopLeft(device, 129f, 141f, 269f, 141f);
            Image deviceImage = device.gameObject.AddComponent<Image>();
            // Falls back to the closed device sprite when the dedicated positioning sprite is
            // missing, and to a flat border-coloured block when neither resolves.
            deviceImage.sprite = ResolveCalibrationResourceSprite("calibration_position_device")
                ?? ResolveClosedDeviceSprite();
            deviceImage.color = deviceImage.sprite != null ? Color.white : ConnectedButtonBorderColor;
            deviceImage.preserveAspect = true;
            deviceImage.raycastTarget = false;

            TextMeshProUGUI distanceLabel = CreateTmpText(
                "Text Distance",
                parent,
                "8-10 inches",
                12f,
                ConnectedTextSecondaryColor,
                FontStyles.Normal,
                MobileTypographyWeight.SemiBold);
            distanceLabel.alignment = TextAlignmentOptions.Center;
            PositionTopLeft(distanceLabel.rectTransform, 130f, 167f, 80f, 18f);

            // The dashed line sits 31 below the label's top at the same x and width, so it
            // underlines the distance text.
            BuildDashedDistanceLine(parent, 130f, 198f, 80f);
            AddCalibrationPositioningLoopVideo(
                parent,
                CalibrationPositioningDistanceVideoResource,
                "Video - Adjust Distance");
            return;
        }

        if (visualKind == 1)
        {
            parent.gameObject.AddComponent<RectMask2D>();

            RectTransform person = CreateUiRect("img - Quarira Height", parent);
            PositionTopLeft(person, -23f, -15f, 349f, 453f);
            Image personImage = person.gameObject.AddComponent<Image>();
            personImage.sprite = ResolveCalibrationResourceSprite("calibration_height_person");
            personImage.color = personImage.sprite != null ? Color.white : ConnectedButtonBorderColor;
            personImage.preserveAspect = false;
            personImage.raycastTarget = false;
            AddCalibrationPositioningLoopVideo(
                parent,
                CalibrationPositioningHeightVideoResource,
                "Video - Adjust Height");
            return;
        }

        // Tints the card's background with pink if an Image component is found on the visual.
        Image scentBackground = parent.GetComponent<Image>();
        if (scentBackground != null)
        {
            scentBackground.color = new Color32(239, 201, 210, 255);
        }
        // Tries three sprite sources in turn (the flower play sprite, the plain flower sprite,
        // then the odor image for the flower key), and uses the first that is not null.
        BuildCalibrationCenteredImage(
            parent,
            ResolveCalibrationResourceSprite("calibration_flower_play")
            ?? ResolveCalibrationResourceSprite("calibration_flower")
            ?? ResolveCalibrationOdorImage(CalibrationScentFlowerKey),
            new Vector2(238f, 159f),
            1f,
            "img - Floral");
        AddCalibrationPlayOverlay(parent, 64f);
        // A transparent button over the whole sample makes the entire image tappable, and it is
        // stored so it can be wired to play the scent.
        calibrationFlowerPlayBtn = CreateTransparentButton(
            parent,
            CalibrationFlowerPlayButtonName);
    }
    /// <summary>
    /// Adds a looping video over a positioning visual when the resource name is not blank and a
    /// clip resolves; otherwise it adds nothing and the static images stay the only visual. Each
    /// video host is recorded in calibrationPositioningVideoBindings with playing set to false.
    /// </summary>
    private void AddCalibrationPositioningLoopVideo(
        RectTransform parent,
        string videoResource,
        string name)
    {
        if (parent == null || string.IsNullOrWhiteSpace(videoResource))
        {
            return;
        }

        VideoClip clip = ResolveAssemblyGuideVideoClip(videoResource);
        if (clip == null)
        {
            return;
        }

        RectTransform videoHost = CreateUiRect(name, parent);
        videoHost.anchorMin = new Vector2(0.5f, 0.5f);
        videoHost.anchorMax = new Vector2(0.5f, 0.5f);
        videoHost.pivot = new Vector2(0.5f, 0.5f);
        // The host size comes from CalculateAssemblyGuideVideoCoverSize for the clip in a 303 by
        // 423 box, and the host is centred in the visual.
        videoHost.sizeDelta = CalculateAssemblyGuideVideoCoverSize(
            clip,
            new Vector2(303f, 423f));
        videoHost.anchoredPosition = Vector2.zero;
        // Moved last among its siblings so the video draws above the images, label and dashed line
        // built earlier.
        videoHost.SetAsLastSibling();
        // The poster goes onto the host before the player is added, so it is in place under the
        // host from the start.
        AddCalibrationPositioningPoster(videoHost, videoResource);

        AssemblyGuideVideoPlayer player = videoHost.gameObject.AddComponent<AssemblyGuideVideoPlayer>();
        // The player builds its UI on the host before Configure and ApplyFlowState are called on
        // it.
        player.EnsureUi(videoHost);
        player.Configure(
            AssemblyGuideVideoPlayer.VideoSourceMode.VideoClip,
            clip,
            null,
            null,
            true,
            true,
            0f,
            null,
            true,
            false);
        player.ApplyFlowState(false, false, false);
        // The binding keeps the host rect and player together so other code in the class can find
        // and control each video later; the list is cleared at the start of each positioning page
        // build.
        calibrationPositioningVideoBindings.Add(
            new CalibrationPositioningVideoBinding
            {
                hostRect = videoHost,
                player = player,
                playing = false
            });
    }
}
