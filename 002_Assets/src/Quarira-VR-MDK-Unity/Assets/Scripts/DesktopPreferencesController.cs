/*
 * Builds parts of the desktop preferences screen: icons, toggle rows, the sleep-timer controls and
 * the calibration header and button. Each icon helper first asks AddPreferencesIconSprite for a
 * named sprite, and draws a fallback from strokes, circles and outlines only when that call
 * returns null. Interactive rows add a SwitchBinding or ChoiceBinding to the shared switchBindings
 * and choiceBindings lists, keeping the visuals and the getter or selector together. Their click
 * handlers change the preference and then call Refresh. The sleep summary row also stores its
 * value label in sleepTimerValueText so it can be updated later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using MPUIKIT;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public partial class DesktopPreferencesController : MonoBehaviour
{
    /// <summary>
    /// Puts centred text over the whole parent. Wrapping is off and overflow is allowed, so a long
    /// label stays on one line and can spill past the parent's edges instead of being cut off or
    /// broken.
    /// </summary>
    private void AddSocialIconText(RectTransform parent, string text, Color color, float fontSize, DesktopTypographyWeight weight)
    {
        var label = CreateText("Social Icon Text", parent, text, fontSize, color, FontStyles.Normal, weight);
        // The parent's current sizeDelta sets the label's size, so the parent must already have
        // its final size when this is called.
        SetTopLeft(label.rectTransform, parent.sizeDelta.x, parent.sizeDelta.y, 0f, 0f);
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Overflow;
    }

    /// <summary>
    /// Draws a 16x16 external-link glyph at the given position inside the parent, using the sprite
    /// when one is available.
    /// </summary>
    private void AddExternalLinkIcon(RectTransform parent, Vector2 position, Color color)
    {
        if (AddPreferencesIconSprite(parent, "External Link Icon Asset", "external_link", new Vector2(16f, 16f), position, color) != null)
            return;
        var icon = CreateRect("External Link Icon", parent, new Vector2(16f, 16f), position);
        // Fallback drawing: a 9x9 outline box sits down and to the left. A shaft rotated -45
        // degrees runs from it toward the upper-right corner. Two straight strokes centred at
        // (12,4) form the arrow head.
        AddOutlineRect(icon, "External Link Box", new Vector2(9f, 9f), new Vector2(2f, 5f), color, 1f);
        AddIconStrokeCentered(icon, "External Link Arrow Shaft", color, new Vector2(10f, 6f), new Vector2(7f, 1.2f), -45f);
        AddIconStrokeCentered(icon, "External Link Arrow Head X", color, new Vector2(12f, 4f), new Vector2(5f, 1.2f), 0f);
        AddIconStrokeCentered(icon, "External Link Arrow Head Y", color, new Vector2(12f, 4f), new Vector2(1.2f, 5f), 0f);
    }

    /// <summary>
    /// Draws a 20x20 icon for the given kind. The kind picks the sprite resource name, and the kind
    /// name prefixes the created object names, so Bell gives "Bell Icon Asset".
    /// </summary>
    private void AddAppPreferenceIcon(RectTransform parent, AppPreferenceIconKind kind, Vector2 position, Color color)
    {
        var iconName = GetAppPreferenceIconResourceName(kind);
        if (AddPreferencesIconSprite(parent, kind + " Icon Asset", iconName, new Vector2(20f, 20f), position, color) != null)
            return;
        var icon = CreateRect(kind + " Icon", parent, new Vector2(20f, 20f), position);

        // The switch has no default case. A kind not listed below leaves an empty 20x20 rect
        // whenever the sprite lookup fails.
        switch (kind)
        {
            case AppPreferenceIconKind.Bell:
                AddCircleOutline(icon, "Bell Dome", new Vector2(11f, 9f), new Vector2(4.5f, 4f), color, 1.2f);
                AddIconStrokeCentered(icon, "Bell Base", color, new Vector2(10f, 14f), new Vector2(12f, 1.2f), 0f);
                AddCircleImage(CreateRect("Bell Dot", icon, new Vector2(3f, 3f), new Vector2(8.5f, 16f)).gameObject, color);
                break;
            case AppPreferenceIconKind.Package:
                AddOutlineRect(icon, "Package Box", new Vector2(14f, 12f), new Vector2(3f, 5f), color, 1.2f);
                AddIconStrokeCentered(icon, "Package Lid", color, new Vector2(10f, 8f), new Vector2(13f, 1.2f), 0f);
                break;
            case AppPreferenceIconKind.Sparkles:
                AddIconStrokeCentered(icon, "Sparkle Vertical", color, new Vector2(10f, 10f), new Vector2(1.3f, 14f), 0f);
                AddIconStrokeCentered(icon, "Sparkle Horizontal", color, new Vector2(10f, 10f), new Vector2(14f, 1.3f), 0f);
                AddCircleImage(CreateRect("Sparkle Small", icon, new Vector2(3f, 3f), new Vector2(15f, 3f)).gameObject, color);
                break;
            case AppPreferenceIconKind.Megaphone:
                AddIconStrokeCentered(icon, "Megaphone Cone", color, new Vector2(10f, 8f), new Vector2(12f, 1.5f), -18f);
                AddIconStrokeCentered(icon, "Megaphone Handle", color, new Vector2(7f, 14f), new Vector2(1.5f, 7f), -15f);
                AddCircleImage(CreateRect("Megaphone Mouth", icon, new Vector2(4f, 4f), new Vector2(14f, 6f)).gameObject, color);
                break;
            case AppPreferenceIconKind.Globe:
                AddCircleOutline(icon, "Globe Circle", new Vector2(16f, 16f), new Vector2(2f, 2f), color, 1.2f);
                AddIconStrokeCentered(icon, "Globe Horizontal", color, new Vector2(10f, 10f), new Vector2(14f, 1.1f), 0f);
                AddIconStrokeCentered(icon, "Globe Vertical", color, new Vector2(10f, 10f), new Vector2(1.1f, 14f), 0f);
                break;
            case AppPreferenceIconKind.Share:
                AddCircleImage(CreateRect("Share Dot A", icon, new Vector2(4f, 4f), new Vector2(3f, 8f)).gameObject, color);
                AddCircleImage(CreateRect("Share Dot B", icon, new Vector2(4f, 4f), new Vector2(13f, 4f)).gameObject, color);
                AddCircleImage(CreateRect("Share Dot C", icon, new Vector2(4f, 4f), new Vector2(13f, 13f)).gameObject, color);
                AddIconStrokeCentered(icon, "Share Stroke A", color, new Vector2(10f, 8f), new Vector2(9f, 1.2f), -22f);
                AddIconStrokeCentered(icon, "Share Stroke B", color, new Vector2(10f, 13f), new Vector2(9f, 1.2f), 24f);
                break;
            case AppPreferenceIconKind.Document:
                AddOutlineRect(icon, "Document Box", new Vector2(13f, 16f), new Vector2(4f, 2f), color, 1.2f);
                AddIconStrokeCentered(icon, "Document Line A", color, new Vector2(10.5f, 8f), new Vector2(7f, 1f), 0f);
                AddIconStrokeCentered(icon, "Document Line B", color, new Vector2(10.5f, 12f), new Vector2(7f, 1f), 0f);
                break;
            case AppPreferenceIconKind.Analytics:
                AddIconStrokeCentered(icon, "Analytics Bar A", color, new Vector2(5f, 13f), new Vector2(3f, 9f), 0f);
                AddIconStrokeCentered(icon, "Analytics Bar B", color, new Vector2(10f, 11f), new Vector2(3f, 13f), 0f);
                AddIconStrokeCentered(icon, "Analytics Bar C", color, new Vector2(15f, 9f), new Vector2(3f, 17f), 0f);
                break;
            case AppPreferenceIconKind.Crash:
                // Crash ignores the color argument and draws the warning icon in WarningColor at
                // the icon's origin.
                AddWarningInfoIcon(icon, WarningColor, Vector2.zero);
                break;
            case AppPreferenceIconKind.Info:
                AddCircleOutline(icon, "Info Circle", new Vector2(16f, 16f), new Vector2(2f, 2f), color, 1.2f);
                AddIconStrokeCentered(icon, "Info Stem", color, new Vector2(10f, 11f), new Vector2(1.2f, 6f), 0f);
                AddCircleImage(CreateRect("Info Dot", icon, new Vector2(2.5f, 2.5f), new Vector2(8.75f, 5f)).gameObject, color);
                break;
        }
    }

    /// <summary>
    /// Builds a 66-pixel-high, full-width row with an icon, a title, a detail line and an on/off
    /// switch bound to getter and setter. Clicking anywhere on the row flips the value.
    /// </summary>
    private void AddToggleRow(RectTransform parent, float y, string title, string details, Func<bool> getter, Action<bool> setter, ToggleRowIconKind iconKind = ToggleRowIconKind.None)
    {
        var rowRect = CreateRect("ToggleRow " + title, parent, new Vector2(ContentWidth, 66f), new Vector2(0f, y));
        // Transition None means the row shows no hover or press tint. The only feedback is the
        // switch changing state after Refresh.
        var rowButton = rowRect.gameObject.AddComponent<Button>();
        rowButton.transition = Selectable.Transition.None;
        var rowImage = rowRect.gameObject.AddComponent<Image>();
        // The image is fully transparent but still a raycast target, so the whole row catches
        // clicks without drawing anything.
        rowImage.color = new Color(1f, 1f, 1f, 0f);
        rowImage.raycastTarget = true;
        rowButton.targetGraphic = rowImage;

        AddToggleRowIcon(rowRect, iconKind);
        var titleLabel = CreateText("Toggle Text", rowRect, title, 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        SetTopLeft(titleLabel.rectTransform, 360f, 20f, 32f, 14f);
        var detailLabel = CreateText("Toggle Details", rowRect, details, 12f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        // Overflow lets a detail line longer than 650 pixels run on instead of being truncated.
        detailLabel.overflowMode = TextOverflowModes.Overflow;
        SetTopLeft(detailLabel.rectTransform, 650f, 18f, 32f, 39f);

        // The 40x22 track sits at x 720. The 18x18 knob starts 2 pixels in from the track's
        // corner, which is its off position. The checkmark is made as a child of the knob.
        var switchRect = CreateRect("Toggle Switch", rowRect, new Vector2(40f, 22f), new Vector2(720f, 22f));
        var track = AddRoundedRectImage(switchRect.gameObject, SwitchOffColor, 11f);
        var knob = CreateRect("Toggle Knob", switchRect, new Vector2(18f, 18f), new Vector2(2f, 2f));
        AddCircleImage(knob.gameObject, Color.white);
        var check = CreateSwitchCheckmark(knob, 18f, AccentColor);

        // Nothing here moves the knob or recolours the track. This binding is the only link from
        // the switch visuals to the getter and setter, so it must stay in switchBindings for the
        // switch to reflect the value.
        var binding = new SwitchBinding { Track = track, Knob = knob, Checkmark = check, Getter = getter, Setter = setter };
        switchBindings.Add(binding);
        rowButton.onClick.AddListener(() =>
        {
            // Reads the current value and writes its negation, so a true value becomes false. Both
            // delegates must be non-null or the click throws.
            setter(!getter());
            Refresh();
        });
    }

    /// <summary>
    /// Adds a 24x24 icon at (0,16) on the left of a toggle row. None adds nothing.
    /// </summary>
    private void AddToggleRowIcon(RectTransform row, ToggleRowIconKind iconKind)
    {
        if (iconKind == ToggleRowIconKind.None)
            return;

        // Only Bluetooth maps to "bluetooth". Every other kind, including any added later, asks
        // for "auto_reconnect".
        var iconName = iconKind == ToggleRowIconKind.Bluetooth ? "bluetooth" : "auto_reconnect";
        if (AddPreferencesIconSprite(row, "Toggle Icon", iconName, new Vector2(24f, 24f), new Vector2(0f, 16f), InfoIconColor) != null)
            return;
        var icon = CreateRect("Toggle Icon", row, new Vector2(24f, 24f), new Vector2(0f, 16f));

        switch (iconKind)
        {
            case ToggleRowIconKind.Bluetooth:
                // The fallback Bluetooth rune is a 17-pixel vertical stem with two pairs of 8- and
                // 7-pixel strokes at plus and minus 45 degrees, forming the two chevrons.
                AddIconStrokeCentered(icon, "Bluetooth Stem", InfoIconColor, new Vector2(10.5f, 12f), new Vector2(1.5f, 17f));
                AddIconStrokeCentered(icon, "Bluetooth Upper Right", InfoIconColor, new Vector2(13f, 8.5f), new Vector2(1.5f, 8f), -45f);
                AddIconStrokeCentered(icon, "Bluetooth Lower Right", InfoIconColor, new Vector2(13f, 15.5f), new Vector2(1.5f, 8f), 45f);
                AddIconStrokeCentered(icon, "Bluetooth Upper Left", InfoIconColor, new Vector2(8f, 9.5f), new Vector2(1.5f, 7f), 45f);
                AddIconStrokeCentered(icon, "Bluetooth Lower Left", InfoIconColor, new Vector2(8f, 14.5f), new Vector2(1.5f, 7f), -45f);
                break;
            case ToggleRowIconKind.AutoReconnect:
                // The fallback reconnect glyph is a square loop of four unrotated strokes. Each
                // pair of crossed diagonals at (16.5,6.5) and (6.5,16.5) forms an arrow tip at
                // opposite corners.
                AddIconStroke(icon, "Reconnect Top", InfoIconColor, new Vector2(7f, 6f), new Vector2(9f, 1.5f));
                AddIconStroke(icon, "Reconnect Right", InfoIconColor, new Vector2(15f, 6f), new Vector2(1.5f, 8f));
                AddIconStroke(icon, "Reconnect Bottom", InfoIconColor, new Vector2(8f, 16f), new Vector2(9f, 1.5f));
                AddIconStroke(icon, "Reconnect Left", InfoIconColor, new Vector2(7f, 10f), new Vector2(1.5f, 8f));
                AddIconStrokeCentered(icon, "Reconnect Top Arrow A", InfoIconColor, new Vector2(16.5f, 6.5f), new Vector2(1.5f, 5f), -45f);
                AddIconStrokeCentered(icon, "Reconnect Top Arrow B", InfoIconColor, new Vector2(16.5f, 6.5f), new Vector2(1.5f, 5f), 45f);
                AddIconStrokeCentered(icon, "Reconnect Bottom Arrow A", InfoIconColor, new Vector2(6.5f, 16.5f), new Vector2(1.5f, 5f), -45f);
                AddIconStrokeCentered(icon, "Reconnect Bottom Arrow B", InfoIconColor, new Vector2(6.5f, 16.5f), new Vector2(1.5f, 5f), 45f);
                break;
        }
    }

    /// <summary>
    /// Same layout as AddToggleRow, but fixed to the sleep timer. It is 71 pixels high and 760
    /// wide, has a moon icon, shifts the text right to x 52 and moves the switch to (698,24).
    /// </summary>
    private void AddSleepTimerToggleRow(RectTransform parent)
    {
        var rowRect = CreateRect("ToggleRow Enable Sleep Timer", parent, new Vector2(760f, 71f), new Vector2(0f, 0f));
        var rowButton = rowRect.gameObject.AddComponent<Button>();
        rowButton.transition = Selectable.Transition.None;
        var rowImage = rowRect.gameObject.AddComponent<Image>();
        rowImage.color = new Color(1f, 1f, 1f, 0f);
        rowImage.raycastTarget = true;
        rowButton.targetGraphic = rowImage;

        // The moon fallback uses PageBackground as its cutout colour, so the crescent only reads
        // correctly on that background.
        AddSleepMoonIcon(rowRect, "Sleep Timer Icon", new Vector2(20f, 16f), AccentColor, PageBackground);
        var titleLabel = CreateText("Toggle Text", rowRect, "Enable Sleep Timer", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        SetTopLeft(titleLabel.rectTransform, 308f, 20f, 52f, 17f);
        var detailLabel = CreateText("Toggle Details", rowRect, "Device sleeps when no scent activity is detected", 12f, InfoIconColor, FontStyles.Normal, DesktopTypographyWeight.Regular);
        detailLabel.overflowMode = TextOverflowModes.Overflow;
        SetTopLeft(detailLabel.rectTransform, 420f, 18f, 52f, 39f);

        var switchRect = CreateRect("Toggle Switch", rowRect, new Vector2(40f, 22f), new Vector2(698f, 24f));
        var track = AddRoundedRectImage(switchRect.gameObject, SwitchOffColor, 11f);
        var knob = CreateRect("Toggle Knob", switchRect, new Vector2(18f, 18f), new Vector2(2f, 2f));
        AddCircleImage(knob.gameObject, Color.white);
        var check = CreateSwitchCheckmark(knob, 18f, AccentColor);
        // The binding reads SleepTimerEnabled and writes through SetSleepTimer(value, true),
        // matching what the click handler below does directly.
        switchBindings.Add(new SwitchBinding
        {
            Track = track,
            Knob = knob,
            Checkmark = check,
            Getter = () => preferencesService.SleepTimerEnabled,
            Setter = value => preferencesService.SetSleepTimer(value, true)
        });
        rowButton.onClick.AddListener(() =>
        {
            // The handler calls the service directly instead of the binding's delegates, so
            // changing how the value is read or written means editing both places.
            preferencesService.SetSleepTimer(!preferencesService.SleepTimerEnabled, true);
            Refresh();
        });
    }

    /// <summary>
    /// Adds the summary line at (20,89): a clock icon, a fixed label and a pill badge at x 188
    /// holding the current timeout text.
    /// </summary>
    private void AddSleepTimeoutSummaryRow(RectTransform parent)
    {
        var summaryRect = CreateRect("Sleep Timeout Summary Row", parent, new Vector2(718f, 21f), new Vector2(20f, 89f));
        AddSleepClockIcon(summaryRect, "Sleep Timeout Summary Icon", new Vector2(0f, 2f), InfoIconColor);
        var label = CreateText("Sleep Timeout Label", summaryRect, "Sleep after inactivity of", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        SetTopLeft(label.rectTransform, 160f, 20f, 24f, 0f);
        var badgeRect = CreateRect("Sleep Timeout Value Badge", summaryRect, new Vector2(72f, 20f), new Vector2(188f, 0f));
        AddRoundedRectImage(badgeRect.gameObject, new Color32(239, 234, 255, 255), 10f);
        // The badge label is kept in the sleepTimerValueText field. It starts with
        // BuildSleepTimeoutSummary's text at build time, and a second call to this method replaces
        // the stored reference with the new label.
        sleepTimerValueText = CreateText("Sleep Timeout Value", badgeRect, preferencesService.BuildSleepTimeoutSummary(), 12f, AccentColor, FontStyles.Normal, DesktopTypographyWeight.SemiBold);
        SetTopLeft(sleepTimerValueText.rectTransform, 72f, 18f, 0f, 2f);
        sleepTimerValueText.alignment = TextAlignmentOptions.Center;
    }

    /// <summary>
    /// Creates one selectable timeout tile with a clock icon and a centred label, registers how it
    /// looks when selected and unselected, and returns its button.
    /// </summary>
    private Button AddSleepTimeoutChoiceTile(RectTransform parent, string label, Vector2 position, Vector2 size, Func<bool> isSelected, Action select)
    {
        var tileRect = CreateRect(label + " Sleep Timeout Choice", parent, size, position);
        // The tile starts in its unselected grey, and the border uses ActionRowBorder. The
        // selected colours are only recorded in the ChoiceBinding below, not applied here.
        var tileImage = AddRoundedRectImage(tileRect.gameObject, new Color32(242, 243, 247, 255), 4f, true);
        tileImage.OutlineWidth = 1f;
        tileImage.OutlineColor = ActionRowBorder;
        var button = tileRect.gameObject.AddComponent<Button>();
        button.targetGraphic = tileImage;
        button.transition = Selectable.Transition.None;
        // Centres the 16-pixel clock horizontally: for a 120-wide tile, x = (120 - 16) * 0.5 = 52.
        var iconImages = AddSleepClockIcon(tileRect, "Sleep Timeout Choice Icon", new Vector2((size.x - 16f) * 0.5f, 14f), InfoIconColor);
        var labelText = CreateText("Button Label", tileRect, label, 12f, InfoIconColor, FontStyles.Normal, DesktopTypographyWeight.Regular);
        SetTopLeft(labelText.rectTransform, size.x, 18f, 0f, 39f);
        labelText.alignment = TextAlignmentOptions.Center;
        choiceBindings.Add(new ChoiceBinding
        {
            Background = tileImage,
            Label = labelText,
            IconImages = iconImages,
            SelectedBackgroundColor = new Color32(239, 234, 255, 255),
            UnselectedBackgroundColor = new Color32(242, 243, 247, 255),
            SelectedBorderColor = AccentColor,
            UnselectedBorderColor = ActionRowBorder,
            SelectedLabelColor = AccentColor,
            UnselectedLabelColor = InfoIconColor,
            SelectedIconColor = AccentColor,
            UnselectedIconColor = InfoIconColor,
            UseRegularUnselectedLabel = true,
            IsSelected = isSelected,
            Select = select
        });
        button.onClick.AddListener(() =>
        {
            // Clicking an already selected tile does nothing and skips Refresh. With a null
            // isSelected, every click calls select, which must then be non-null.
            if (isSelected != null && isSelected())
                return;
            select();
            Refresh();
        });
        return button;
    }

    /// <summary>
    /// Draws a 20x20 moon. The fallback is two equal 14-pixel circles, with the second offset 5
    /// right and 3 up.
    /// </summary>
    private void AddSleepMoonIcon(RectTransform parent, string name, Vector2 position, Color color, Color cutoutColor)
    {
        if (AddPreferencesIconSprite(parent, name, "sleep_timer", new Vector2(20f, 20f), position, color) != null)
            return;
        var icon = CreateRect(name, parent, new Vector2(20f, 20f), position);
        AddCircleImage(CreateRect("Moon Body", icon, new Vector2(14f, 14f), new Vector2(2f, 3f)).gameObject, color);
        // The cutout is created after the body, so as a later sibling it draws over the body and
        // leaves a crescent.
        AddCircleImage(CreateRect("Moon Cutout", icon, new Vector2(14f, 14f), new Vector2(7f, 0f)).gameObject, cutoutColor);
    }

    /// <summary>
    /// Returns the images that make up the clock so callers can recolour them: one image when the
    /// sprite loads, otherwise the circle outline plus the hour and minute strokes.
    /// </summary>
    private Image[] AddSleepClockIcon(RectTransform parent, string name, Vector2 position, Color color)
    {
        var sprite = AddPreferencesIconSprite(parent, name, "sleep_timeout", new Vector2(16f, 16f), position, color);
        if (sprite != null)
            return new[] { sprite };
        var icon = CreateRect(name, parent, new Vector2(16f, 16f), position);
        return new List<Image>
        {
            AddCircleOutline(icon, "Clock Body", new Vector2(12f, 12f), new Vector2(2f, 2f), color, 1.2f),
            AddIconStroke(icon, "Clock Hour", color, new Vector2(7.4f, 4.6f), new Vector2(1.2f, 4.3f)),
            AddIconStroke(icon, "Clock Minute", color, new Vector2(7.4f, 8.1f), new Vector2(4.2f, 1.2f))
        }.ToArray();
    }

    /// <summary>
    /// Draws a 36x36 grey rounded tile at (20,18) with an 18x18 gauge icon centred inside it at
    /// (9,9).
    /// </summary>
    private void AddCalibrationHeaderIcon(RectTransform parent)
    {
        var headerIconRect = CreateRect("Calibration Header Icon Tile", parent, new Vector2(36f, 36f), new Vector2(20f, 18f));
        AddRoundedRectImage(headerIconRect.gameObject, new Color32(242, 243, 247, 255), 4f);
        var iconRect = CreateRect("Calibration Header Icon", headerIconRect, new Vector2(18f, 18f), new Vector2(9f, 9f));
        if (AddPreferencesIconSprite(iconRect, "Calibration Header Icon Asset", "calibration_gauge", new Vector2(18f, 18f), Vector2.zero, InfoIconColor) != null)
            return;
        AddCircleOutline(iconRect, "Calibration Gauge Body", new Vector2(14f, 14f), new Vector2(2f, 2f), InfoIconColor, 1.3f);
        var mask = CreateRect("Calibration Gauge Mask", iconRect, new Vector2(18f, 9f), new Vector2(0f, 9f));
        var maskImage = mask.gameObject.AddComponent<Image>();
        maskImage.color = new Color32(242, 243, 247, 255);
        maskImage.raycastTarget = false;
        // The needle is added after the mask so it draws on top of it, pointing -45 degrees from
        // the gauge centre.
        AddIconStrokeCentered(iconRect, "Calibration Gauge Needle", InfoIconColor, new Vector2(9f, 9f), new Vector2(1.3f, 7f), -45f);
    }

    /// <summary>
    /// Builds the outlined "Calibrate" button at x 643.5 with width 95.5, so its right edge is at
    /// 739. It returns the button unwired, leaving the caller to add the click handler.
    /// </summary>
    private Button CreateCalibrationButton(RectTransform parent)
    {
        var buttonRect = CreateRect("Calibrate Button", parent, new Vector2(95.5f, 30f), new Vector2(643.5f, 21f));
        // The fill is fully transparent, so only the 1-pixel accent outline and the content show.
        // The image is still the button's target graphic.
        var buttonImage = AddRoundedRectImage(buttonRect.gameObject, new Color(1f, 1f, 1f, 0f), 4f, true);
        buttonImage.OutlineWidth = 1f;
        buttonImage.OutlineColor = AccentColor;
        var button = buttonRect.gameObject.AddComponent<Button>();
        button.targetGraphic = buttonImage;
        // This button uses ColorTint, unlike the rows and tiles above, which set Transition None,
        // so it tints its target graphic on hover and press.
        button.transition = Selectable.Transition.ColorTint;
        AddCalibrationButtonIcon(buttonRect, AccentColor);
        var label = CreateText("Button Label", buttonRect, "Calibrate", 12f, AccentColor, FontStyles.Normal, DesktopTypographyWeight.Medium);
        // The label starts at x 24, to the right of the 12-pixel icon at x 12.
        SetTopLeft(label.rectTransform, 64f, 16f, 24f, 6f);
        label.alignment = TextAlignmentOptions.Center;
        return button;
    }

    /// <summary>
    /// Draws a 12x12 flask icon at (12,8) in the given colour. The fallback is a neck and lip at
    /// the top, two sides tilted plus and minus 22 degrees, and a base stroke at y 10.
    /// </summary>
    private void AddCalibrationButtonIcon(RectTransform parent, Color color)
    {
        if (AddPreferencesIconSprite(parent, "Calibrate Button Icon", "calibration_action", new Vector2(12f, 12f), new Vector2(12f, 8f), color) != null)
            return;
        var icon = CreateRect("Calibrate Button Icon", parent, new Vector2(12f, 12f), new Vector2(12f, 8f));
        AddIconStroke(icon, "Flask Neck", color, new Vector2(5f, 1f), new Vector2(2f, 4f));
        AddIconStroke(icon, "Flask Lip", color, new Vector2(3.5f, 1f), new Vector2(5f, 1.2f));
        AddIconStrokeCentered(icon, "Flask Left", color, new Vector2(4.5f, 7f), new Vector2(1.2f, 8f), 22f);
        AddIconStrokeCentered(icon, "Flask Right", color, new Vector2(7.5f, 7f), new Vector2(1.2f, 8f), -22f);
        AddIconStroke(icon, "Flask Base", color, new Vector2(3f, 10f), new Vector2(6f, 1.2f));
    }
}
