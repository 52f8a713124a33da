/*
 * Builds and styles the runtime buttons for the assembly guide and the desktop calibration
 * screens, moves the page into and out of the assembly guide, and shows, hides and persists the
 * calibration steps. Generated buttons get their hover and press tints from their own fill color
 * through a shared luminance-based contrast helper, so styling must run after the fill is set.
 * Entering the guide stops connection-related routines and saves a return page, which leaving
 * restores. Calibration visibility follows currentPageState, so the page state must be updated
 * before ApplyDesktopCalibrationVisibility runs. The chosen intensity is read from and written to
 * PlayerPrefs and a preferences service, always clamped to 1–4.
 */
using System;
using System.Linq;
using DG.Tweening;
using FenmeFen.FCU;
using FenmeFen.SVGMeshUnity;
using MPUIKIT;
using SimpleFileBrowser;
using Unity.Services.Analytics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Networking;
using SELDEREX;
using TMPro;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    // MARK: Assembly guide helpers
    private static void AddAssemblyPaginationChevron(RectTransform parent, bool forward, Color color)
    {
        // Draws the chevron as a bold ">" or "<" character in a centered 24x24 Text using the
        // built-in LegacyRuntime font, so no sprite or scene font is needed; raycastTarget is off
        // so clicks reach the parent button.
        var icon = new GameObject(forward ? "Icon / chevron_right" : "Icon / chevron_left", typeof(RectTransform), typeof(Text));
        var iconRect = icon.GetComponent<RectTransform>();
        iconRect.SetParent(parent, false);
        iconRect.anchorMin = new Vector2(0.5f, 0.5f);
        iconRect.anchorMax = new Vector2(0.5f, 0.5f);
        iconRect.pivot = new Vector2(0.5f, 0.5f);
        iconRect.anchoredPosition = Vector2.zero;
        iconRect.sizeDelta = new Vector2(24f, 24f);

        var chevron = icon.GetComponent<Text>();
        chevron.text = forward ? ">" : "<";
        chevron.alignment = TextAnchor.MiddleCenter;
        chevron.fontSize = 20;
        chevron.fontStyle = FontStyle.Bold;
        chevron.color = color;
        chevron.raycastTarget = false;
        chevron.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
    }

    /// <summary>
    /// When existingButton is given it is returned untouched, with no restyling and no new label.
    /// Otherwise the new button is anchored to the parent's top-left corner, so anchoredPosition is
    /// an offset from that corner to the button's center.
    /// </summary>
    private Button CreateAssemblyGuideButton(
        string name,
        Transform parent,
        string label,
        Vector2 anchoredPosition,
        Vector2 size,
        Button existingButton = null)
    {
        if (existingButton != null)
        {
            return existingButton;
        }

        var buttonObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        var rect = buttonObject.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;

        var background = buttonObject.GetComponent<Image>();
        background.color = AssemblyGuideButtonFillColor;
        var buttonComponent = buttonObject.GetComponent<Button>();
        buttonComponent.targetGraphic = background;
        buttonComponent.transition = Selectable.Transition.ColorTint;
        // With navigation mode None, keyboard or gamepad focus never moves onto these generated
        // buttons.
        buttonComponent.navigation = new Navigation { mode = Navigation.Mode.None };

        // The label is added before ApplyRuntimeButtonFeedback, which reads the Image color
        // assigned above as the base for its hover, press and disabled tints.
        AddAssemblyGuideButtonLabel(rect, label, 18, AssemblyGuideButtonTextColor, size);
        ApplyRuntimeButtonFeedback(buttonComponent);
        return buttonComponent;
    }

    /// <summary>
    /// The label is centered and fills the whole button size; raycastTarget is off so the text does
    /// not take clicks meant for the button.
    /// </summary>
    private void AddAssemblyGuideButtonLabel(
        RectTransform parent,
        string label,
        int fontSize,
        Color color,
        Vector2 size)
    {
        var textObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
        var rect = textObject.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = size;

        var text = textObject.GetComponent<Text>();
        text.text = label;
        text.alignment = TextAnchor.MiddleCenter;
        text.fontSize = fontSize;
        text.color = color;
        text.raycastTarget = false;
        text.font = ResolveAssemblyGuideFont();
    }

    /// <summary>
    /// Uses the main description text's font when both that text and its font are assigned, so
    /// generated labels match the page; otherwise it falls back to the built-in LegacyRuntime font.
    /// </summary>
    private Font ResolveAssemblyGuideFont()
    {
        return mainDescriptionText != null && mainDescriptionText.font != null
            ? mainDescriptionText.font
            : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
    }

    /// <summary>
    /// Null or whitespace values leave the label as it is. A TMP_Text child, even an inactive one,
    /// wins over a legacy Text child, and the legacy Text is only looked up when no TMP_Text
    /// exists. Text is written only when it differs ordinally.
    /// </summary>
    private static void SetButtonText(Button button, string value)
    {
        if (button == null || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var tmpText = button.GetComponentInChildren<TMP_Text>(true);
        if (tmpText != null)
        {
            if (!string.Equals(tmpText.text, value, StringComparison.Ordinal))
            {
                tmpText.text = value;
            }
            return;
        }

        var legacyText = button.GetComponentInChildren<Text>(true);
        if (legacyText != null && !string.Equals(legacyText.text, value, StringComparison.Ordinal))
        {
            legacyText.text = value;
        }
    }

    /// <summary>
    /// Removing the same delegate before adding it means repeated wiring with the same handler
    /// leaves a single listener instead of stacking calls. Null buttons or actions are skipped
    /// silently.
    /// </summary>
    private static void RebindButton(Button button, UnityEngine.Events.UnityAction action)
    {
        if (button == null || action == null)
        {
            return;
        }

        button.onClick.RemoveListener(action);
        button.onClick.AddListener(action);
    }

    /// <summary>
    /// Points the color tint at the button's own Graphic, or else at its existing target, and
    /// returns unchanged when neither exists. Highlight moves the current fill 5% toward a contrast
    /// color, and press moves it 14%. The disabled tint keeps any positive existing disabled alpha
    /// and otherwise uses 0.5. The fade is capped at 0.08 s, and a non-positive fade becomes 0.08:
    /// 0.2 becomes 0.08, 0.05 stays 0.05.
    /// </summary>
    private static void ApplyRuntimeButtonFeedback(Button button)
    {
        if (button == null)
        {
            return;
        }

        var feedbackGraphic = ResolveButtonFeedbackGraphic(button);
        if (feedbackGraphic == null)
        {
            return;
        }

        if (button.transition != Selectable.Transition.ColorTint)
        {
            button.transition = Selectable.Transition.ColorTint;
        }

        button.targetGraphic = feedbackGraphic;

        var baseColor = feedbackGraphic.color;
        var colors = button.colors;
        colors.normalColor = baseColor;
        colors.highlightedColor = CreateButtonStateColor(baseColor, 0.05f);
        colors.pressedColor = CreateButtonStateColor(baseColor, 0.14f);
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = CreateDisabledButtonColor(baseColor, colors.disabledColor.a > 0f ? colors.disabledColor.a : 0.5f);
        colors.colorMultiplier = 1f;
        colors.fadeDuration = Mathf.Min(colors.fadeDuration > 0f ? colors.fadeDuration : 0.08f, 0.08f);
        button.colors = colors;
    }

    /// <summary>
    /// A Graphic on the button's own GameObject takes priority, so a targetGraphic on a child is
    /// replaced when the button itself has one.
    /// </summary>
    private static Graphic ResolveButtonFeedbackGraphic(Button button)
    {
        var ownGraphic = button.GetComponent<Graphic>();
        if (ownGraphic != null)
        {
            return ownGraphic;
        }

        return button.targetGraphic;
    }

    /// <summary>
    /// Unlike the derived styles, the secondary style uses fixed fill constants. It adds an Outline
    /// only when none exists, giving a one-unit border whose alpha does not follow the fill alpha.
    /// The disabled tint is the normal fill at alpha 0.01, which leaves a disabled secondary button
    /// nearly invisible.
    /// </summary>
    private static void ApplySecondaryButtonChrome(Button button)
    {
        if (button == null)
        {
            return;
        }

        var primaryGraphic = button.GetComponent<Graphic>();
        if (primaryGraphic == null)
        {
            return;
        }

        if (button.transition != Selectable.Transition.ColorTint)
        {
            button.transition = Selectable.Transition.ColorTint;
        }

        button.targetGraphic = primaryGraphic;
        primaryGraphic.color = SecondaryButtonNormalFillColor;

        var outline = button.GetComponent<Outline>();
        if (outline == null)
        {
            outline = button.gameObject.AddComponent<Outline>();
        }

        outline.effectColor = SecondaryButtonBorderColor;
        outline.effectDistance = new Vector2(1f, 1f);
        outline.useGraphicAlpha = false;

        var colors = button.colors;
        colors.normalColor = SecondaryButtonNormalFillColor;
        colors.highlightedColor = SecondaryButtonHighlightedFillColor;
        colors.pressedColor = SecondaryButtonPressedFillColor;
        colors.selectedColor = SecondaryButtonHighlightedFillColor;
        colors.disabledColor = new Color(
            SecondaryButtonNormalFillColor.r,
            SecondaryButtonNormalFillColor.g,
            SecondaryButtonNormalFillColor.b,
            0.01f);
        colors.colorMultiplier = 1f;
        colors.fadeDuration = Mathf.Min(colors.fadeDuration > 0f ? colors.fadeDuration : 0.08f, 0.08f);
        button.colors = colors;
    }

    /// <summary>
    /// The entry-button style uses a fixed 0.08 s fade with no cap logic, and its disabled color
    /// equals its normal fill, so disabling does not change its fill. It does nothing when the
    /// button has no Graphic.
    /// </summary>
    private static void ApplyAssemblyGuideEntryButtonChrome(Button button)
    {
        if (button == null)
        {
            return;
        }

        var graphic = button.GetComponent<Graphic>();
        if (graphic == null)
        {
            return;
        }

        button.targetGraphic = graphic;

        button.transition = Selectable.Transition.ColorTint;
        graphic.color = AssemblyGuideEntryButtonNormalFillColor;

        var colors = button.colors;
        colors.normalColor = AssemblyGuideEntryButtonNormalFillColor;
        colors.highlightedColor = AssemblyGuideEntryButtonHighlightedFillColor;
        colors.pressedColor = AssemblyGuideEntryButtonPressedFillColor;
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = AssemblyGuideEntryButtonNormalFillColor;
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.08f;
        button.colors = colors;
    }

    /// <summary>
    /// Works only on buttons that have an MPImageBasic and returns otherwise. The shape becomes a
    /// circle fitted to the rect. Primary buttons have no outline and secondary ones get a one-unit
    /// border. Highlight is 6% toward the contrast color, press is 16%, and the disabled alpha
    /// defaults to 0.45 when the current one is not positive.
    /// </summary>
    private static void ApplyAssemblyPaginationButtonChrome(Button button, bool primary)
    {
        if (button == null)
        {
            return;
        }

        var shape = button.GetComponent<MPImageBasic>();
        if (shape == null)
        {
            return;
        }

        var fillColor = primary ? AssemblyGuidePaginationPrimaryFillColor : AssemblyGuidePaginationSecondaryFillColor;
        shape.Shape = DrawShape.Circle;
        shape.CircleFitToRect = true;
        shape.FallOffDistance = 0.5f;
        shape.color = fillColor;
        shape.OutlineWidth = primary ? 0f : 1f;
        shape.OutlineColor = AssemblyGuidePaginationSecondaryBorderColor;
        button.targetGraphic = shape;
        button.transition = Selectable.Transition.ColorTint;

        var colors = button.colors;
        colors.normalColor = fillColor;
        colors.highlightedColor = CreateButtonStateColor(fillColor, 0.06f);
        colors.pressedColor = CreateButtonStateColor(fillColor, 0.16f);
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = CreateDisabledButtonColor(fillColor, colors.disabledColor.a > 0f ? colors.disabledColor.a : 0.45f);
        colors.colorMultiplier = 1f;
        colors.fadeDuration = Mathf.Min(colors.fadeDuration > 0f ? colors.fadeDuration : 0.08f, 0.08f);
        button.colors = colors;
    }

    /// <summary>
    /// Lerps each RGB channel toward white or black and keeps alpha. Example: base gray 0.2 has
    /// luma 0.2, which is below 0.38, so the target is white; with amount 0.14 each channel becomes
    /// 0.2 + 0.8 × 0.14 = 0.312.
    /// </summary>
    private static Color CreateButtonStateColor(Color baseColor, float amount)
    {
        var tweenTarget = GetContrastTweenTarget(baseColor);
        return new Color(
            Mathf.Lerp(baseColor.r, tweenTarget.r, amount),
            Mathf.Lerp(baseColor.g, tweenTarget.g, amount),
            Mathf.Lerp(baseColor.b, tweenTarget.b, amount),
            baseColor.a);
    }

    /// <summary>
    /// Lightens each channel 18% toward white and clamps alpha to 0–1. Example: a channel of 0.5
    /// becomes 0.5 + 0.5 × 0.18 = 0.59, and an alpha of 1.3 becomes 1.
    /// </summary>
    private static Color CreateDisabledButtonColor(Color baseColor, float alpha)
    {
        return new Color(
            Mathf.Lerp(baseColor.r, 1f, 0.18f),
            Mathf.Lerp(baseColor.g, 1f, 0.18f),
            Mathf.Lerp(baseColor.b, 1f, 0.18f),
            Mathf.Clamp01(alpha));
    }

    /// <summary>
    /// Luma uses the Rec. 709 weights; below 0.38 the color counts as dark and tints toward white,
    /// otherwise toward black. Example: pure green has luma 0.7152, so it tints toward black, while
    /// pure blue has luma 0.0722, so it tints toward white.
    /// </summary>
    private static Color GetContrastTweenTarget(Color color)
    {
        var luma = (color.r * 0.2126f) + (color.g * 0.7152f) + (color.b * 0.0722f);
        return luma < 0.38f ? Color.white : Color.black;
    }

    /// <summary>
    /// Acts as a toggle and does nothing while the guide is disabled. From any assembly guide state
    /// it exits to the saved page. From any other page it starts the guide with Base as the return
    /// page, whatever page was showing.
    /// </summary>
    private void HandleAssemblyGuideClicked()
    {
        if (!assemblyGuideEnabled)
        {
            return;
        }

        if (IsAssemblyGuideState(currentPageState))
        {
            ExitAssemblyGuide();
            return;
        }

        StartAssemblyGuide(DesktopSetupState.Base);
    }

    /// <summary>
    /// Connection checks, timeouts and attempts are stopped first so none of them keep running
    /// while the guide is open. The slide index resets to 0 on every entry. Both state changes are
    /// forced, clearing any modal before the page switches.
    /// </summary>
    private void StartAssemblyGuide(DesktopSetupState returnState)
    {
        StopFirmwareCheckRoutine();
        StopConnectTimeout();
        StopDeferredConnectStart();
        StopConnectionAttempts();
        assemblyGuideSlideIndex = 0;
        assemblyGuideReturnState = returnState;
        SetModalState(DesktopSetupModal.None, force: true);
        SetPageState(DesktopSetupState.AssemblyVideoTutorial, force: true);
    }

    /// <summary>
    /// The guide video is turned off, with no playback, overlay or video shown, before leaving. The
    /// return page is read and then reset to Base, so a later exit without a fresh start lands on
    /// Base.
    /// </summary>
    private void ExitAssemblyGuide()
    {
        if (assemblyVideoPlayer != null)
        {
            assemblyVideoPlayer.ApplyFlowState(shouldPlay: false, showPressPlayOverlay: false, showVideo: false);
        }

        var returnState = assemblyGuideReturnState;
        assemblyGuideReturnState = DesktopSetupState.Base;
        SetModalState(DesktopSetupModal.None, force: true);
        SetPageState(returnState, force: true);
    }

    /// <summary>
    /// Ignored outside the assembly guide states; otherwise steps one slide forward.
    /// </summary>
    private void HandleAssemblyForwardClicked()
    {
        if (!IsAssemblyGuideState(currentPageState))
        {
            return;
        }

        MoveAssemblyGuideSlide(1);
    }

    /// <summary>
    /// Ignored outside the assembly guide states; otherwise steps one slide back.
    /// </summary>
    private void HandleAssemblyBackClicked()
    {
        if (!IsAssemblyGuideState(currentPageState))
        {
            return;
        }

        MoveAssemblyGuideSlide(-1);
    }

    /// <summary>
    /// Starts the video only while a guide state is showing and a player is assigned.
    /// </summary>
    private void HandleAssemblyPlayClicked()
    {
        if (IsAssemblyGuideState(currentPageState) && assemblyVideoPlayer != null)
        {
            assemblyVideoPlayer.Play();
        }
    }

    // MARK: Desktop calibration
    private void WireDesktopCalibrationButtons()
    {
        // All calibration wiring is skipped when calibration is disabled. A missing root only logs
        // an error, and wiring still goes ahead because RebindButton ignores null buttons.
        if (!desktopCalibrationEnabled)
        {
            return;
        }

        EnsureDesktopCalibrationRuntimeUi();

        RebindButton(desktopCalibrationPositioningExitButton, HandleDesktopCalibrationExitClicked);
        RebindButton(desktopCalibrationPositioningProceedButton, HandleDesktopCalibrationPositioningProceedClicked);
        RebindButton(desktopCalibrationFlowerPlayButton, HandleDesktopCalibrationFlowerPlayClicked);
        RebindButton(desktopCalibrationAssemblyGuideLinkButton, HandleDesktopCalibrationAssemblyGuideClicked);
        RebindButton(desktopCalibrationIntensityExitButton, HandleDesktopCalibrationExitClicked);
        RebindButton(desktopCalibrationIntensityProceedButton, HandleDesktopCalibrationIntensityProceedClicked);

        for (var index = 0; index < desktopCalibrationIntensityCards.Count; index++)
        {
            var card = desktopCalibrationIntensityCards[index];
            if (card == null || card.button == null)
            {
                continue;
            }

            // The level is copied at wiring time, so each card's handler receives the value it had
            // when the buttons were bound.
            var level = card.level;
            RebindButton(card.button, () => HandleDesktopCalibrationIntensityLevelClicked(level));
        }
    }

    /// <summary>
    /// Resizes the calibrate button to 122x40 with its current top-left corner fixed, then puts a
    /// 139x40 skip button 8 units to its right on the same top edge. Example: pivot (0.5, 0.5),
    /// position (100, -50), size (200, 60) gives left 0 and top -20, so calibrate moves to (61,
    /// -40) and skip to (199.5, -40). The skip position uses the calibrate button's coordinates, so
    /// both buttons need a shared parent and anchors.
    /// </summary>
    private void ApplyDesktopCalibrationFinalActionLayout()
    {
        var calibrateRect = finalCalibrateButton != null ? finalCalibrateButton.GetComponent<RectTransform>() : null;
        var skipRect = finalSkipButton != null ? finalSkipButton.GetComponent<RectTransform>() : null;
        if (calibrateRect == null || skipRect == null)
        {
            return;
        }

        var anchorLeft = calibrateRect.anchoredPosition.x - (calibrateRect.sizeDelta.x * calibrateRect.pivot.x);
        var anchorTop = calibrateRect.anchoredPosition.y + (calibrateRect.sizeDelta.y * (1f - calibrateRect.pivot.y));
        var calibrateSize = new Vector2(122f, 40f);
        var skipSize = new Vector2(139f, 40f);

        calibrateRect.sizeDelta = calibrateSize;
        calibrateRect.anchoredPosition = new Vector2(
            anchorLeft + (calibrateSize.x * calibrateRect.pivot.x),
            anchorTop - (calibrateSize.y * (1f - calibrateRect.pivot.y)));

        var skipLeft = anchorLeft + calibrateSize.x + 8f;
        skipRect.sizeDelta = skipSize;
        skipRect.anchoredPosition = new Vector2(
            skipLeft + (skipSize.x * skipRect.pivot.x),
            anchorTop - (skipSize.y * (1f - skipRect.pivot.y)));
    }

    /// <summary>
    /// The feature flag overrides the request. When shown, the root becomes the last sibling so it
    /// draws above its siblings. At most one sub-panel is active, chosen by currentPageState.
    /// Hiding stops the positioning videos and deactivates the root before returning early. On the
    /// positioning page the visuals are refreshed and both videos play; on any other page they are
    /// stopped.
    /// </summary>
    private void ApplyDesktopCalibrationVisibility(bool showDesktopCalibration)
    {
        if (!desktopCalibrationEnabled)
        {
            showDesktopCalibration = false;
        }

        if (showDesktopCalibration)
        {
            EnsureDesktopCalibrationRuntimeUi();
            if (desktopCalibrationRoot != null)
            {
                desktopCalibrationRoot.transform.SetAsLastSibling();
                desktopCalibrationRoot.SetActive(true);
            }
        }

        var showPositioning = showDesktopCalibration && currentPageState == DesktopSetupState.CalibrationPositioning;
        var showIntensity = showDesktopCalibration && currentPageState == DesktopSetupState.CalibrationIntensity;

        if (desktopCalibrationPositioningRoot != null)
        {
            desktopCalibrationPositioningRoot.SetActive(showPositioning);
        }

        if (desktopCalibrationIntensityRoot != null)
        {
            desktopCalibrationIntensityRoot.SetActive(showIntensity);
        }

        if (!showDesktopCalibration)
        {
            StopDesktopCalibrationVideos();
            if (desktopCalibrationRoot != null)
            {
                desktopCalibrationRoot.SetActive(false);
            }
            return;
        }

        if (showPositioning)
        {
            UpdateDesktopCalibrationPositioningVisualState();
            ApplyDesktopCalibrationPositioningVideos(shouldPlay: true);
        }
        else
        {
            ApplyDesktopCalibrationPositioningVideos(false);
        }

        if (showIntensity)
        {
            UpdateDesktopCalibrationIntensitySelectionVisuals();
        }
    }

    /// <summary>
    /// Only logs; it builds nothing, so callers keep going and rely on their own null checks.
    /// </summary>
    private void EnsureDesktopCalibrationRuntimeUi()
    {
        // The calibration UI is wired in the scene; report an error when it is missing.
        if (desktopCalibrationRoot == null)
        {
            Debug.LogError("[DesktopSetupFlowController] Desktop Calibration UI is not wired. Ensure the 'Desktop Calibration Flow' object exists under the Canvas in the scene and its references are assigned on this component.", this);
        }
    }

    /// <summary>
    /// The fill is white while interactable and neutral 300 while not, and the border switches
    /// between primary 500 and neutral. MPImageBasic is preferred and gets a rounded rectangle with
    /// radius 2 and a one-unit outline. A plain Image gets an Outline component instead. The style
    /// reads button.interactable, so it must be reapplied after interactability changes.
    /// </summary>
    private void ApplyDesktopCalibrationButtonChrome(Button button, bool primary)
    {
        if (button == null)
        {
            return;
        }

        var graphic = ResolveButtonFeedbackGraphic(button);
        var mpShape = button.GetComponent<MPImageBasic>();
        var imageGraphic = graphic as Image;
        var isDisabled = !button.interactable;
        var fillColor = isDisabled ? DesktopCalibrationNeutral300Color : Color.white;
        var borderColor = isDisabled ? DesktopCalibrationNeutral300Color : DesktopCalibrationPrimary500Color;

        if (mpShape != null)
        {
            mpShape.Shape = DrawShape.Rectangle;
            mpShape.RectangleCornerRadius = new Vector4(2f, 2f, 2f, 2f);
            mpShape.FallOffDistance = 0.5f;
            mpShape.color = fillColor;
            mpShape.OutlineWidth = 1f;
            mpShape.OutlineColor = borderColor;
            button.targetGraphic = mpShape;
            graphic = mpShape;
        }
        else if (imageGraphic != null)
        {
            imageGraphic.color = fillColor;
            button.targetGraphic = imageGraphic;

            var outline = button.GetComponent<Outline>();
            if (outline == null)
            {
                outline = button.gameObject.AddComponent<Outline>();
            }

            outline.effectColor = borderColor;
            outline.effectDistance = new Vector2(1f, 1f);
            outline.useGraphicAlpha = false;
            graphic = imageGraphic;
        }

        button.transition = Selectable.Transition.ColorTint;
        var colors = button.colors;
        colors.normalColor = fillColor;
        colors.highlightedColor = CreateButtonStateColor(fillColor, 0.06f);
        colors.pressedColor = CreateButtonStateColor(fillColor, 0.16f);
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = DesktopCalibrationNeutral300Color;
        colors.colorMultiplier = 1f;
        colors.fadeDuration = Mathf.Min(colors.fadeDuration > 0f ? colors.fadeDuration : 0.08f, 0.08f);
        button.colors = colors;

        if (graphic != null)
        {
            graphic.color = fillColor;
        }

        SetButtonTextColor(
            button,
            isDisabled ? DesktopCalibrationTextDisabledColor : DesktopCalibrationTextPrimaryColor);
    }

    /// <summary>
    /// Results are cached by name, including null results, so a missing sprite is loaded and warned
    /// about only once per name. Null or whitespace names return null without caching.
    /// </summary>
    private Sprite ResolveDesktopCalibrationSprite(string resourceName)
    {
        if (string.IsNullOrWhiteSpace(resourceName))
        {
            return null;
        }

        if (desktopCalibrationSpriteCache.TryGetValue(resourceName, out var cachedSprite))
        {
            return cachedSprite;
        }

        var sprite = Resources.Load<Sprite>(DesktopCalibrationSpriteResourcePrefix + resourceName);
        if (sprite == null)
        {
            Debug.LogWarning($"[DesktopSetupFlowController] Missing desktop calibration sprite resource: MobileCalibration/{resourceName}");
        }

        desktopCalibrationSpriteCache[resourceName] = sprite;
        return sprite;
    }

    private void ApplyDesktopCalibrationPositioningVideos(bool shouldPlay)
    {
        ApplyDesktopCalibrationVideoPlayer(desktopCalibrationDistanceVideoPlayer, shouldPlay);
        ApplyDesktopCalibrationVideoPlayer(desktopCalibrationHeightVideoPlayer, shouldPlay);
    }

    /// <summary>
    /// showVideo follows shouldPlay, so stopping also hides the video; the press-play overlay is
    /// never shown here.
    /// </summary>
    private static void ApplyDesktopCalibrationVideoPlayer(AssemblyGuideVideoPlayer player, bool shouldPlay)
    {
        if (player == null)
        {
            return;
        }

        player.ApplyFlowState(
            shouldPlay: shouldPlay,
            showPressPlayOverlay: false,
            showVideo: shouldPlay);
    }

    /// <summary>
    /// Covers only the distance and height videos used on the positioning page.
    /// </summary>
    private void StopDesktopCalibrationVideos()
    {
        ApplyDesktopCalibrationPositioningVideos(false);
    }

    /// <summary>
    /// The preview-active flag is cleared even when no coroutine was running, which re-enables the
    /// flower play state on the next visual refresh.
    /// </summary>
    private void StopDesktopCalibrationProceedEnableRoutine()
    {
        if (desktopCalibrationProceedEnableRoutine != null)
        {
            StopCoroutine(desktopCalibrationProceedEnableRoutine);
            desktopCalibrationProceedEnableRoutine = null;
        }

        desktopCalibrationPositioningPreviewActive = false;
    }

    /// <summary>
    /// The starting level is clamped to 1–4, so a stored 7 becomes 4 and a stored 0 becomes 1,
    /// before the selection visuals refresh.
    /// </summary>
    private void LoadDesktopCalibrationIntensityFromPrefs()
    {
        desktopCalibrationSelectedIntensityLevel = Mathf.Clamp(
            ResolveDesktopCalibrationStartingIntensityLevel(),
            1,
            4);

        UpdateDesktopCalibrationIntensitySelectionVisuals();
    }

    /// <summary>
    /// Writes the same clamped level to both the shared and the mobile PlayerPrefs keys and calls
    /// Save to flush them to storage, then updates the preferences service. Completion is recorded
    /// only when recordCalibrationCompletion is true and the service exists.
    /// </summary>
    private void SaveDesktopCalibrationIntensityToPrefs(bool recordCalibrationCompletion = false)
    {
        var level = Mathf.Clamp(
            desktopCalibrationSelectedIntensityLevel,
            1,
            4);

        PlayerPrefs.SetInt(DesktopCalibrationSharedIntensityPrefKey, level);
        PlayerPrefs.SetInt(DesktopCalibrationMobileIntensityPrefKey, level);
        PlayerPrefs.Save();

        var preferencesService = QuariraPreferencesService.EnsureInstance();
        if (preferencesService != null)
        {
            preferencesService.SetCalibrationIntensityLevel(level);
            if (recordCalibrationCompletion)
            {
                preferencesService.RecordCalibrationCompleted();
            }
        }
    }

    /// <summary>
    /// When returning to preferences, the service's level wins; otherwise the shared PlayerPrefs
    /// key is used, with a default of 4 when it is absent. The value is not clamped here; the
    /// caller clamps it.
    /// </summary>
    private int ResolveDesktopCalibrationStartingIntensityLevel()
    {
        if (returnToPreferencesAfterDesktopCalibration)
        {
            var preferencesService = QuariraPreferencesService.EnsureInstance();
            if (preferencesService != null)
            {
                return preferencesService.CalibrationIntensityLevel;
            }
        }

        return PlayerPrefs.GetInt(DesktopCalibrationSharedIntensityPrefKey, 4);
    }

    /// <summary>
    /// Proceed becomes available only after the positioning preview has finished and no proceed
    /// delay is running. The chrome is reapplied after interactable changes so the colors match the
    /// new state.
    /// </summary>
    private void UpdateDesktopCalibrationPositioningVisualState()
    {
        var isWaitingForProceedDelay = desktopCalibrationPositioningPreviewActive;
        var awaitingPositioningPreview = desktopCalibrationPositioningPreviewComplete && !isWaitingForProceedDelay;

        if (desktopCalibrationPositioningProceedButton != null)
        {
            desktopCalibrationPositioningProceedButton.interactable = awaitingPositioningPreview;
            ApplyDesktopCalibrationButtonChrome(desktopCalibrationPositioningProceedButton, primary: true);
            SetButtonTextColor(
                desktopCalibrationPositioningProceedButton,
                awaitingPositioningPreview ? DesktopCalibrationTextPrimaryColor : DesktopCalibrationTextDisabledColor);
        }

        if (desktopCalibrationFlowerImage != null)
        {
            // The plain flower sprite shows during the delay and the play variant otherwise,
            // matching whether the play overlay is visible.
            desktopCalibrationFlowerImage.sprite = ResolveDesktopCalibrationSprite(
                isWaitingForProceedDelay ? "calibration_flower" : "calibration_flower_play");
        }

        if (desktopCalibrationFlowerPlayOverlay != null)
        {
            desktopCalibrationFlowerPlayOverlay.SetActive(!isWaitingForProceedDelay);
        }

        if (desktopCalibrationFlowerPlayButton != null)
        {
            var connectionManager = ConnectionManager.instance;
            // Play needs a ConnectionManager instance that is connected and ready for the next
            // odor command. This is checked only when this method runs, so a later connection
            // change does not update the button by itself.
            desktopCalibrationFlowerPlayButton.interactable =
                !isWaitingForProceedDelay &&
                connectionManager != null &&
                connectionManager.isConnected &&
                connectionManager.CanAcceptNextOdorCommand;
        }
    }
}
