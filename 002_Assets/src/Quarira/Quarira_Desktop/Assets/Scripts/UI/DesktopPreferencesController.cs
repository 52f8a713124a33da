/*
 * Builds the rows and controls of a desktop preferences screen: a connection-defaults card,
 * section headers with dividers, toggle and action rows, Support ID, version and social rows, and
 * the feedback form's pills, severity cards and text areas. Layout methods take a parent rect and
 * a vertical offset, and the section builders return the next offset so callers can stack sections
 * top to bottom. Interactive controls register a SwitchBinding or ChoiceBinding that holds getter
 * or selection delegates, and their click handlers change state and then call Refresh. Feedback
 * state is shared across these methods through appFeedbackType, appFeedbackTopics and
 * appFeedbackSeverity.
 */
using System;
using System.Collections.Generic;
using MPUIKIT;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class DesktopPreferencesController : MonoBehaviour
{
    /// <summary>
    /// Returns the offset below the section. The header adds 61, and the card starts 16 further
    /// down and is 110 high. For example, y = 0 puts the divider near 60.5 and the card top at 77,
    /// and the method returns 187.
    /// </summary>
    private float AddPreferredConnectionSection(RectTransform parent, float y)
    {
        y = AddSectionHeader(
            parent,
            y,
            "Connection Defaults",
            "Choose how Quarira should reconnect when the app starts.");

        RectTransform card = CreateCard(parent, "Preferred Connection Container", y + 16f, 110f);
        TMP_Text title = CreateText("Preferred Connection Title", card, "Preferred connection", 15f, TextPrimary, FontStyles.Bold, DesktopTypographyWeight.Regular);
        SetTopLeft(title.rectTransform, 240f, 20f, 17f, 14f);
        preferredConnectionValueText = CreateText("Preferred Connection Value", card, "Last connected device", 13f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        SetTopLeft(preferredConnectionValueText.rectTransform, 350f, RowSwitchKnobSize, 17f, 39f);
        // The selection lambdas read preferencesService.PreferredTransport each time they are
        // evaluated, so a button reflects the current setting rather than its value at build time.
        AddChoiceButton(card, "Last", new Vector2(392f, 23f), new Vector2(72f, 32f), () => preferencesService.PreferredTransport == QuariraPreferredTransport.LastUsed, () => preferencesService.SetPreferredTransport(QuariraPreferredTransport.LastUsed), LedChoiceIconKind.None);
        AddChoiceButton(card, "BLE", new Vector2(476f, 23f), new Vector2(72f, 32f), () => preferencesService.PreferredTransport == QuariraPreferredTransport.BLE, () => preferencesService.SetPreferredTransport(QuariraPreferredTransport.BLE), LedChoiceIconKind.None);
        // Serial support is checked once, at build time. Each button sits 12 units after the
        // previous one: BLE spans 476–548 and Serial starts at 560.
        bool serialAvailable = preferencesService.IsSerialTransportSupported();
        if (serialAvailable)
        {
            AddChoiceButton(card, "Serial", new Vector2(560f, 23f), new Vector2(90f, 32f), () => preferencesService.PreferredTransport == QuariraPreferredTransport.Serial, () => preferencesService.SetPreferredTransport(QuariraPreferredTransport.Serial), LedChoiceIconKind.None);
        }
        // Without Serial, Manual moves into Serial's slot at 560. With Serial, it goes at 662,
        // which is Serial's end (560 + 90) plus the same 12-unit gap.
        AddChoiceButton(card, "Manual", new Vector2(serialAvailable ? 662f : 560f, 23f), new Vector2(78f, 32f), () => preferencesService.PreferredTransport == QuariraPreferredTransport.Manual, () => preferencesService.SetPreferredTransport(QuariraPreferredTransport.Manual), LedChoiceIconKind.None);
        // The button is kept in a field so other code can reach it after the build.
        forgetSavedConnectionButton = CreateSmallButton(card, "Forget Saved Connection Button", "Forget saved", new Vector2(618f, 64f), new Vector2(122f, 30f), false);
        forgetSavedConnectionButton.onClick.AddListener(HandleForgetSavedDeviceClicked);

        return y + 126f;
    }

    /// <summary>
    /// Stacks the title at y, the subtitle at y + 30 and a one-unit divider at y + 60.5, then
    /// returns y + 61 as the start of the content. Child object names are derived from the title
    /// text, such as "Connection Defaults Header".
    /// </summary>
    private float AddSectionHeader(RectTransform parent, float y, string title, string subtitle)
    {
        TMP_Text titleText = CreateText(title + " Header", parent, title, 16f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.SemiBold);
        ApplySectionHeaderTypography(titleText);
        SetTopLeft(titleText.rectTransform, ContentWidth, RowSwitchTrackHeight, 0f, y);
        TMP_Text subtitleText = CreateText(title + " Details", parent, subtitle, 12f, InfoIconColor, FontStyles.Normal, DesktopTypographyWeight.Regular);
        SetTopLeft(subtitleText.rectTransform, ContentWidth, RowSwitchKnobSize, 0f, y + 30f);
        AddSectionHeaderDivider(parent, y + 60.5f);
        return y + 61f;
    }

    /// <summary>
    /// The divider is decoration only; turning off raycastTarget keeps it from intercepting clicks
    /// meant for the controls around it.
    /// </summary>
    private void AddSectionHeaderDivider(RectTransform parent, float y)
    {
        RectTransform divider = CreateRect("Section Header Divider", parent, new Vector2(ContentWidth, 1f), new Vector2(0f, y));
        Image dividerImage = divider.gameObject.AddComponent<Image>();
        dividerImage.color = ActionRowBorder;
        dividerImage.raycastTarget = false;
    }

    /// <summary>
    /// The whole row acts as one button. A click flips the value through setter(!getter()) and then
    /// calls Refresh. The switch graphics are registered in switchBindings with the same getter and
    /// setter. When cardBackground is true, the row uses fixed card offsets; otherwise the text and
    /// switch are centred vertically in the given height.
    /// </summary>
    private void AddAppToggleRow(
        RectTransform parent,
        float y,
        float height,
        string title,
        string details,
        AppPreferenceIconKind iconKind,
        Func<bool> getter,
        Action<bool> setter,
        bool cardBackground = false)
    {
        RectTransform row = CreateRect("App ToggleRow " + title, parent, new Vector2(ContentWidth, height), new Vector2(0f, y));
        if (cardBackground)
        {
            MPImageBasic background = AddRoundedRectImage(row.gameObject, ActionRowSurface, 12f, false);
            background.OutlineWidth = 1f;
            background.OutlineColor = ActionRowBorder;
            background.raycastTarget = true;
        }
        Button button = row.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.None;
        // With a card background, the rounded image added above is an Image and becomes the
        // button's target. Without one, a fully transparent Image is added, because the row still
        // needs a raycast target to receive clicks.
        Image rowImage = row.GetComponent<Image>();
        if (rowImage == null)
        {
            rowImage = row.gameObject.AddComponent<Image>();
            rowImage.color = new Color(1f, 1f, 1f, 0f);
            rowImage.raycastTarget = true;
        }

        button.targetGraphic = rowImage;

        // Without a card, the title block (37.78125 high) is centred and clamped at zero. For
        // example, height 67 gives (67 − 37.78125) × 0.5 = 14.609375, and any height below
        // 37.78125 gives 0.
        float titleY = cardBackground ? 17f : Mathf.Max(0f, (height - 37.78125f) * 0.5f);
        float textX = cardBackground ? 20f : 0f;
        float iconSize = cardBackground ? 52f : 32f;
        float switchX = cardBackground ? 698f : 720f;
        float switchY = cardBackground ? 24f : (height - RowSwitchTrackHeight) * 0.5f;
        float titleWidth = cardBackground ? 276.32812f : 440f;
        float detailsWidth = cardBackground ? 276.32812f : 620f;
        // textX positions only the icon. The title and details below start at iconSize (52 with a
        // card, 32 without), which leaves room for the icon.
        AddAppPreferenceIcon(row, iconKind, new Vector2(textX, titleY + 8.890625f), InfoIconColor);
        TMP_Text toggleTitle = CreateText("Toggle Text", row, title, 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        SetTopLeft(toggleTitle.rectTransform, titleWidth, 20f, iconSize, titleY);
        TMP_Text toggleDetails = CreateText("Toggle Details", row, details, 12f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        toggleDetails.overflowMode = TextOverflowModes.Overflow;
        // The details line sits 21.59375 below the title. Overflow mode lets longer text extend
        // past the rect rather than being cut off.
        SetTopLeft(toggleDetails.rectTransform, detailsWidth, RowSwitchKnobSize, iconSize, titleY + 21.59375f);

        RectTransform trackRect = CreateRect("Toggle Switch", row, new Vector2(RowSwitchTrackWidth, RowSwitchTrackHeight), new Vector2(switchX, switchY));
        Image track = AddRoundedRectImage(trackRect.gameObject, SwitchOffColor, 11f, false);
        // The knob starts 2 units inside the track's corner.
        RectTransform knob = CreateRect("Toggle Knob", trackRect, new Vector2(RowSwitchKnobSize, RowSwitchKnobSize), new Vector2(2f, 2f));
        AddCircleImage(knob.gameObject, Color.white, raycast: false);
        GameObject checkmark = CreateSwitchCheckmark(knob, RowSwitchKnobSize, AccentColor);

        // The binding stores the track, knob and checkmark together with the row's getter and
        // setter.
        switchBindings.Add(new SwitchBinding
        {
            Track = track,
            Knob = knob,
            Checkmark = checkmark,
            Getter = getter,
            Setter = setter
        });

        button.onClick.AddListener(() =>
        {
            setter(!getter());
            Refresh();
        });
    }

    /// <summary>
    /// Builds a 67-high clickable row whose whole area invokes the action. A null action is
    /// tolerated through ?.Invoke. Navigation is disabled, so the row is reached by pointer only.
    /// </summary>
    private void AddAppActionRow(
        RectTransform parent,
        float y,
        string title,
        string details,
        string actionLabel,
        AppPreferenceIconKind iconKind,
        Action action)
    {
        RectTransform row = CreateRect("App ActionRow " + title, parent, new Vector2(ContentWidth, 67f), new Vector2(0f, y));
        Image rowImage = row.gameObject.AddComponent<Image>();
        // An almost invisible fill gives the row a raycast surface without a visible background.
        rowImage.color = new Color(1f, 1f, 1f, 0.001f);
        rowImage.raycastTarget = true;
        Button rowButton = row.gameObject.AddComponent<Button>();
        rowButton.targetGraphic = rowImage;
        rowButton.transition = Selectable.Transition.None;
        rowButton.navigation = new Navigation { mode = Navigation.Mode.None };
        rowButton.onClick.AddListener(() => action?.Invoke());
        AddAppPreferenceIcon(row, iconKind, new Vector2(0f, 23f), InfoIconColor);
        TMP_Text titleText = CreateText("Action Title", row, title, 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        SetTopLeft(titleText.rectTransform, 340f, 20f, 32f, 14f);
        TMP_Text detailsText = CreateText("Action Details", row, details, 12f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        SetTopLeft(detailsText.rectTransform, 430f, RowSwitchKnobSize, 32f, 36f);
        // The action label is right-aligned in a 122-wide box starting at 614, so it ends at 736,
        // just before the link icon at 744.
        TMP_Text actionText = CreateText(title + " Link", row, actionLabel, 12f, TextSecondary, FontStyles.Underline, DesktopTypographyWeight.Regular);
        actionText.alignment = TextAlignmentOptions.Right;
        SetTopLeft(actionText.rectTransform, 122f, 16f, 614f, 25f);
        AddExternalLinkIcon(row, new Vector2(744f, 25f), TextSecondary);
    }

    /// <summary>
    /// Clicking anywhere on the row calls HandleCopySupportIdClicked. The value text and the "Copy"
    /// label are stored in fields so they can be changed after the build.
    /// </summary>
    private void AddSupportIdRow(RectTransform parent, float y)
    {
        RectTransform row = CreateRect("Support ID Row", parent, new Vector2(ContentWidth, 67f), new Vector2(0f, y));
        Image rowImage = row.gameObject.AddComponent<Image>();
        rowImage.color = new Color(1f, 1f, 1f, 0.001f);
        rowImage.raycastTarget = true;
        Button rowButton = row.gameObject.AddComponent<Button>();
        rowButton.targetGraphic = rowImage;
        rowButton.transition = Selectable.Transition.None;
        rowButton.navigation = new Navigation { mode = Navigation.Mode.None };
        rowButton.onClick.AddListener(HandleCopySupportIdClicked);

        AddAppPreferenceIcon(row, AppPreferenceIconKind.Info, new Vector2(0f, 23f), InfoIconColor);

        TMP_Text titleText = CreateText("Support ID Title", row, "Support ID", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        SetTopLeft(titleText.rectTransform, 340f, 20f, 32f, 14f);

        // A null, empty or whitespace supportId shows a loading message instead of the ID.
        string displaySupportId = string.IsNullOrWhiteSpace(supportId)
            ? "Loading this app installation's Support ID..."
            : supportId;
        supportIdValueText = CreateText("Support ID Value", row, displaySupportId, 11f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        // Ellipsis with no wrapping keeps a long ID on a single line within the 570-unit width.
        supportIdValueText.overflowMode = TextOverflowModes.Ellipsis;
        supportIdValueText.textWrappingMode = TextWrappingModes.NoWrap;
        SetTopLeft(supportIdValueText.rectTransform, 570f, RowSwitchKnobSize, 32f, 36f);
        supportIdActionText = CreateText("Support ID Copy Action", row, "Copy", 12f, AccentColor, FontStyles.Underline, DesktopTypographyWeight.Medium);
        supportIdActionText.alignment = TextAlignmentOptions.Right;
        SetTopLeft(supportIdActionText.rectTransform, 78f, RowSwitchKnobSize, 664f, 25f);
    }

    /// <summary>
    /// Displays a read-only row. QuariraBuildVersion.DisplayVersion is read once, when the row is
    /// built.
    /// </summary>
    private void AddAppVersionRow(RectTransform parent, float y)
    {
        RectTransform row = CreateRect("App Version Row", parent, new Vector2(ContentWidth, 67f), new Vector2(0f, y));
        AddAppPreferenceIcon(row, AppPreferenceIconKind.Package, new Vector2(0f, 23f), InfoIconColor);
        TMP_Text titleText = CreateText("App Version Title", row, "App Version", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        SetTopLeft(titleText.rectTransform, 340f, 20f, 32f, 14f);
        TMP_Text detailsText = CreateText("App Version Value", row, QuariraBuildVersion.DisplayVersion, 12f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        SetTopLeft(detailsText.rectTransform, 650f, RowSwitchKnobSize, 32f, 36f);
    }

    /// <summary>
    /// Adds one 44-unit-spaced button per platform returned by QuariraExternalLinks, starting at x
    /// = 508. For example, the third platform (i = 2) lands at 508 + 88 = 596.
    /// </summary>
    private void AddSocialRow(RectTransform parent, float y)
    {
        RectTransform row = CreateRect("App Social Row", parent, new Vector2(ContentWidth, 67f), new Vector2(0f, y));
        AddAppPreferenceIcon(row, AppPreferenceIconKind.Share, new Vector2(0f, 23f), InfoIconColor);
        TMP_Text titleText = CreateText("Action Title", row, "Follow Us", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        SetTopLeft(titleText.rectTransform, 340f, 20f, 32f, 14f);
        TMP_Text detailsText = CreateText("Action Details", row, "Stay connected on social media", 12f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        SetTopLeft(detailsText.rectTransform, 430f, RowSwitchKnobSize, 32f, 36f);
        QuariraSocialPlatform[] platforms = QuariraExternalLinks.GetSocialPlatforms();
        for (int i = 0; i < platforms.Length; i++)
        {
            // Copying the element into a local declared inside the loop gives each click closure
            // its own platform. Capturing i directly would let every handler see the final value
            // of the loop variable.
            QuariraSocialPlatform platform = platforms[i];
            Button socialButton = CreateSocialButton(row, "Social Link " + QuariraExternalLinks.GetSocialLabel(platform), new Vector2(508f + 44f * i, 17f));
            AddSocialIcon(socialButton.GetComponent<RectTransform>(), platform, InfoIconColor);
            socialButton.onClick.AddListener(() => OpenExternalUrl(
                QuariraExternalLinks.GetSocialLabel(platform),
                QuariraExternalLinks.GetSocialUrl(platform)));
        }
    }

    /// <summary>
    /// A type pill counts as selected while appFeedbackType equals its type, and its selected label
    /// uses the semi-bold style (selectedLabelSemiBold is true).
    /// </summary>
    private void AddFeedbackTypePill(RectTransform parent, string label, AppFeedbackType type, Vector2 position, Vector2 size)
    {
        AddSelectablePill(
            parent,
            "Feedback Type " + label,
            label,
            position,
            size,
            () => appFeedbackType == type,
            () => SelectFeedbackType(type),
            GetFeedbackTypeIconResourceName(type),
            true);
    }

    /// <summary>
    /// Re-selecting the current type does nothing. Otherwise, the topic that does not apply to the
    /// new type is removed: switching to Compliment drops "Crashes / Freezes", and any other type
    /// drops "Device Experience". The layout is then rebuilt while keeping the scroll position,
    /// rather than only refreshed.
    /// </summary>
    private void SelectFeedbackType(AppFeedbackType type)
    {
        if (appFeedbackType == type)
        {
            return;
        }

        if (type == AppFeedbackType.Compliment)
        {
            appFeedbackTopics.Remove("Crashes / Freezes");
        }
        else
        {
            appFeedbackTopics.Remove("Device Experience");
        }

        appFeedbackType = type;
        RebuildLayoutPreservingScroll();
    }

    private void AddFeedbackTopicPill(RectTransform parent, string label, Vector2 position, Vector2 size)
    {
        AddSelectablePill(
            parent,
            "Feedback Topic " + label,
            label,
            position,
            size,
            () => appFeedbackTopics.Contains(label),
            () => ToggleFeedbackTopic(label));
    }

    /// <summary>
    /// Add returns false when the label is already present, so a second click on a selected topic
    /// removes it and a click on an unselected one adds it.
    /// </summary>
    private void ToggleFeedbackTopic(string label)
    {
        if (!appFeedbackTopics.Add(label))
        {
            appFeedbackTopics.Remove(label);
        }
    }

    /// <summary>
    /// Builds a rounded, outlined pill whose selected look comes from a ChoiceBinding evaluated
    /// through isSelected. A click runs select and then Refresh.
    /// </summary>
    private void AddSelectablePill(RectTransform parent, string name, string label, Vector2 position, Vector2 size, Func<bool> isSelected, Action select, string iconResourceName = null, bool selectedLabelSemiBold = false)
    {
        RectTransform pillRect = CreateRect(name, parent, size, position);
        // A corner radius of half the height gives fully round ends.
        MPImageBasic background = AddRoundedRectImage(pillRect.gameObject, Color.white, size.y * 0.5f, true);
        background.OutlineWidth = 1f;
        background.OutlineColor = BorderColor;
        background.raycastTarget = true;

        Button button = pillRect.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        button.transition = Selectable.Transition.ColorTint;

        List<Image> iconImages = null;
        float labelX = 0f;
        float labelWidth = size.x;
        TextAlignmentOptions labelAlignment = TextAlignmentOptions.Center;
        // The icon layout is used only when a resource name is given and the sprite is actually
        // created. For a 120 × 32 pill, the icon sits at (13, 9) and the label moves to x = 33
        // with width 75, left-aligned. Otherwise the label stays centred across the full width.
        if (!string.IsNullOrEmpty(iconResourceName))
        {
            Image icon = AddPreferencesIconSprite(pillRect, "Pill Icon", iconResourceName, new Vector2(14f, 14f), new Vector2(13f, (size.y - 14f) * 0.5f), TextSecondary);
            if (icon != null)
            {
                iconImages = new List<Image> { icon };
                labelX = 33f;
                labelWidth = Mathf.Max(0f, size.x - 45f);
                labelAlignment = TextAlignmentOptions.MidlineLeft;
            }
        }

        TMP_Text pillLabel = CreateText("Pill Label", pillRect, label, 11f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        SetTopLeft(pillLabel.rectTransform, labelWidth, size.y, labelX, 0f);
        pillLabel.alignment = labelAlignment;

        choiceBindings.Add(new ChoiceBinding
        {
            Background = background,
            Label = pillLabel,
            SelectedBackgroundColor = (Color)new Color32(245, 239, 255, 255),
            UnselectedBackgroundColor = Color.white,
            SelectedBorderColor = AccentColor,
            UnselectedBorderColor = BorderColor,
            SelectedLabelColor = AccentColor,
            UnselectedLabelColor = TextSecondary,
            SelectedIconColor = AccentColor,
            UnselectedIconColor = TextSecondary,
            IconImages = iconImages != null ? iconImages.ToArray() : null,
            IsSelected = isSelected,
            Select = select,
            UseRegularSelectedLabel = !selectedLabelSemiBold,
            UseRegularUnselectedLabel = true
        });

        button.onClick.AddListener(() =>
        {
            select();
            Refresh();
        });
    }

    /// <summary>
    /// Builds a 376 × 61.75 selectable card for one severity level, selected while
    /// appFeedbackSeverity equals that level. The binding's Select and the click handler set the
    /// same field, and the click also calls Refresh.
    /// </summary>
    private void AddFeedbackSeverityCard(RectTransform parent, string title, string details, AppFeedbackSeverity severity, Vector2 position)
    {
        RectTransform cardRect = CreateRect("Feedback Severity " + title, parent, new Vector2(376f, 61.75f), position);
        MPImageBasic background = AddRoundedRectImage(cardRect.gameObject, Color.white, 2f, true);
        background.OutlineWidth = 1f;
        background.OutlineColor = BorderColor;
        background.raycastTarget = true;
        Button button = cardRect.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        button.transition = Selectable.Transition.ColorTint;

        TMP_Text cardTitle = CreateText("Severity Title", cardRect, title, 12f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        SetTopLeft(cardTitle.rectTransform, 330f, 16f, 14f, 12f);
        TMP_Text cardDetails = CreateText("Severity Details", cardRect, details, 10f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        // Overflow mode lets the details text extend past its 28-unit box rather than being cut
        // off.
        cardDetails.overflowMode = TextOverflowModes.Overflow;
        SetTopLeft(cardDetails.rectTransform, 342f, 28f, 14f, 34f);

        choiceBindings.Add(new ChoiceBinding
        {
            Background = background,
            Label = cardTitle,
            SelectedBackgroundColor = (Color)new Color32(250, 247, 255, 255),
            UnselectedBackgroundColor = Color.white,
            SelectedBorderColor = AccentColor,
            UnselectedBorderColor = BorderColor,
            SelectedLabelColor = AccentColor,
            UnselectedLabelColor = TextPrimary,
            IsSelected = () => appFeedbackSeverity == severity,
            Select = () => appFeedbackSeverity = severity
        });

        button.onClick.AddListener(() =>
        {
            appFeedbackSeverity = severity;
            Refresh();
        });
    }

    /// <summary>
    /// Places the caption 24 units above the input box and returns the input created by
    /// CreateTextArea.
    /// </summary>
    private TMP_InputField AddFeedbackTextArea(RectTransform parent, string label, string placeholder, Vector2 position, Vector2 size)
    {
        TMP_Text feedbackLabel = CreateText(label + " Label", parent, label, 12f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        SetTopLeft(feedbackLabel.rectTransform, ContentWidth, 16f, position.x, position.y - 24f);
        return CreateTextArea(parent, label + " Input", placeholder, position, size);
    }

    /// <summary>
    /// Restores a saved draft into the input, then wires later edits so each change stores the text
    /// (null becomes empty) and calls RefreshFeedbackControls.
    /// </summary>
    private void ConfigureFeedbackInput(TMP_InputField input, string draft, Action<string> storeDraft)
    {
        if (input == null)
        {
            return;
        }

        // SetTextWithoutNotify keeps the restored draft from firing onValueChanged, so it is not
        // stored back or refreshed at load time.
        input.SetTextWithoutNotify(draft ?? string.Empty);
        input.onValueChanged.AddListener(value =>
        {
            storeDraft?.Invoke(value ?? string.Empty);
            RefreshFeedbackControls();
        });
        // An existing relay is reused rather than duplicated. It is pointed at
        // appPreferencesScrollRect.
        ScrollRectWheelRelay wheelRelay = input.gameObject.GetComponent<ScrollRectWheelRelay>();
        if (wheelRelay == null)
        {
            wheelRelay = input.gameObject.AddComponent<ScrollRectWheelRelay>();
        }
        wheelRelay.Configure(appPreferencesScrollRect);
    }

    /// <summary>
    /// Creates an outlined multi-line input that accepts newlines and uses its own root as the text
    /// viewport. The text and placeholder share the same inset: 12 from the left, 9 from the top,
    /// with size.x − 24 width.
    /// </summary>
    private TMP_InputField CreateTextArea(RectTransform parent, string name, string placeholder, Vector2 position, Vector2 size)
    {
        RectTransform root = CreateRect(name, parent, size, position);
        MPImageBasic background = AddRoundedRectImage(root.gameObject, Color.white, 2f, true);
        background.OutlineWidth = 1f;
        background.OutlineColor = BorderColor;
        background.raycastTarget = true;
        TMP_InputField input = root.gameObject.AddComponent<TMP_InputField>();
        input.lineType = TMP_InputField.LineType.MultiLineNewline;
        input.textViewport = root;
        input.targetGraphic = background;

        TextMeshProUGUI text = CreateRect("Text", root, new Vector2(size.x - 24f, size.y - RowSwitchKnobSize), new Vector2(12f, 9f)).gameObject.AddComponent<TextMeshProUGUI>();
        text.text = string.Empty;
        text.fontSize = 12f;
        text.color = TextPrimary;
        text.fontStyle = FontStyles.Normal;
        text.alignment = TextAlignmentOptions.TopLeft;
        // Turning off raycasts on the text and placeholder lets clicks fall through to the input's
        // background, which is its target graphic.
        text.raycastTarget = false;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Overflow;
        ApplyRuntimeTypography(text, FontStyles.Normal, DesktopTypographyWeight.Regular);
        input.textComponent = text;

        TextMeshProUGUI hint = CreateRect("Placeholder", root, new Vector2(size.x - 24f, size.y - RowSwitchKnobSize), new Vector2(12f, 9f)).gameObject.AddComponent<TextMeshProUGUI>();
        hint.text = placeholder;
        hint.fontSize = 12f;
        hint.color = InfoIconColor;
        hint.fontStyle = FontStyles.Normal;
        hint.alignment = TextAlignmentOptions.TopLeft;
        hint.raycastTarget = false;
        hint.textWrappingMode = TextWrappingModes.Normal;
        hint.overflowMode = TextOverflowModes.Overflow;
        ApplyRuntimeTypography(hint, FontStyles.Normal, DesktopTypographyWeight.Regular);
        input.placeholder = hint;
        return input;
    }

    /// <summary>
    /// Uses the platform's sprite asset when one can be loaded and returns early. Otherwise, it
    /// draws a 16 × 16 fallback from strokes, outlines or text.
    /// </summary>
    private void AddSocialIcon(RectTransform parent, QuariraSocialPlatform platform, Color color)
    {
        string iconResourceName = QuariraExternalLinks.GetSocialIconResourceName(platform);
        if (AddPreferencesIconSprite(
            parent,
            platform.ToString() + " Icon Asset",
            iconResourceName,
            new Vector2(16f, 16f),
            new Vector2(8f, 8f),
            color) != null)
        {
            return;
        }

        RectTransform icon = CreateRect(platform.ToString() + " Icon", parent, new Vector2(16f, 16f), new Vector2(8f, 8f));
        switch (platform)
        {
            // The X fallback is two 13-unit strokes crossed at +45° and −45° around the icon
            // centre (8, 8).
            case QuariraSocialPlatform.X:
                AddIconStrokeCentered(icon, "X Stroke A", color, new Vector2(8f, 8f), new Vector2(13f, 1.35f), 45f);
                AddIconStrokeCentered(icon, "X Stroke B", color, new Vector2(8f, 8f), new Vector2(13f, 1.35f), -45f);
                break;

            case QuariraSocialPlatform.LinkedIn:
                AddSocialIconText(icon, "in", color, 10f, DesktopTypographyWeight.Bold);
                break;

            case QuariraSocialPlatform.Instagram:
                AddOutlineRect(icon, "Instagram Body", new Vector2(13f, 13f), new Vector2(1.5f, 1.5f), color, 1.15f);
                AddCircleOutline(icon, "Instagram Lens", new Vector2(5.5f, 5.5f), new Vector2(5.25f, 5.25f), color, 1f);
                AddCircleImage(CreateRect("Instagram Dot", icon, new Vector2(2f, 2f), new Vector2(11.5f, 3f)).gameObject, color, raycast: false);
                break;

            case QuariraSocialPlatform.YouTube:
                AddOutlineRect(icon, "YouTube Body", new Vector2(15f, 10f), new Vector2(0.5f, 3f), color, 1.1f);
                AddSocialIconText(icon, "▶", color, 8f, DesktopTypographyWeight.Medium);
                break;

            case QuariraSocialPlatform.TikTok:
                AddSocialIconText(icon, "♪", color, 13f, DesktopTypographyWeight.Bold);
                break;

            // Both platforms take their fallback text from QuariraExternalLinks. Any platform not
            // listed in the switch is left with an empty icon rect.
            case QuariraSocialPlatform.Discord:
            case QuariraSocialPlatform.Bluesky:
                AddSocialIconText(icon, QuariraExternalLinks.GetSocialFallbackText(platform), color, 11f, DesktopTypographyWeight.Bold);
                break;
        }
    }
}
