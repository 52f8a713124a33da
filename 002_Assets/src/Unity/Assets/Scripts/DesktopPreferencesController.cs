using System;
using System.Collections.Generic;
using MPUIKIT;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class DesktopPreferencesController : MonoBehaviour {
    /// <summary>
    /// Adds a clickable tile for one calibration level, with a bar icon above a centered label. The
    /// level is clamped to 1..4 for the text, so level 0 reads "Level 1" and level 7 reads "Level
    /// 4". The icon is centered horizontally: a 100-wide tile puts the 42-wide icon at x = (100 -
    /// 42) * 0.5 = 29.
    /// </summary>
    private Button AddCalibrationLevelTile(RectTransform parent, int level, Vector2 position, Vector2 size, Func<bool> isSelected, Action select) {
        string levelText = "Level " + Mathf.Clamp(level, 1, 4).ToString();
        RectTransform tile = CreateRect(levelText + " Calibration Choice", parent, size, position);
        MPImageBasic background = AddRoundedRectImage(tile.gameObject, PageBackground, 4f, true);
        background.OutlineWidth = 1f;
        background.OutlineColor = ActionRowBorder;
        Button button = tile.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        // Tint transitions are turned off, so the tile's look changes only through the colors set
        // on the binding below.
        button.transition = Selectable.Transition.None;
        AddCalibrationLevelIcon(tile, level, new Vector2((size.x - 42f) * 0.5f, 13f));
        TMP_Text label = CreateText("Button Label", tile, levelText, 12f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        SetTopLeft(label.rectTransform, size.x, RowSwitchKnobSize, 0f, 39f);
        label.alignment = TextAlignmentOptions.Center;
        // The background and label colors match in both states, so selection shows only as the
        // border switching between AccentColor and ActionRowBorder.
        choiceBindings.Add(new ChoiceBinding {
            Background = background,
            Label = label,
            SelectedBackgroundColor = PageBackground,
            UnselectedBackgroundColor = PageBackground,
            SelectedBorderColor = AccentColor,
            UnselectedBorderColor = ActionRowBorder,
            SelectedLabelColor = TextPrimary,
            UnselectedLabelColor = TextPrimary,
            UseRegularSelectedLabel = true,
            UseRegularUnselectedLabel = true,
            IsSelected = isSelected,
            Select = select
        });
        // Unlike AddChoiceButton, clicking an already selected tile still calls select and Refresh
        // again.
        button.onClick.AddListener(() => {
            select();
            Refresh();
        });
        return button;
    }

    /// <summary>
    /// Draws four slanted bars, 10 units apart starting at x 3, each turned -10 degrees. The first
    /// filledBars bars are solid AccentColor and the rest are transparent with a 1-unit accent
    /// outline. For example, level 2 gives two filled bars and two outlined ones. The clamp matches
    /// the tile text, so level 0 still shows one filled bar and level 9 shows four.
    /// </summary>
    private void AddCalibrationLevelIcon(RectTransform parent, int level, Vector2 position) {
        RectTransform icon = CreateRect("Calibration Level Icon", parent, new Vector2(42f, 16f), position);
        int filledBars = Mathf.Clamp(level, 1, 4);
        for (int i = 0; i < 4; i++) {
            RectTransform bar = CreateRect("Calibration Level Bar " + (i + 1).ToString(), icon, new Vector2(6f, 16f), Vector2.zero);
            SetCenteredTopLeft(bar, 6f, 16f, 3f + i * 10f, 8f);
            bar.localEulerAngles = new Vector3(0f, 0f, -10f);
            if (i < filledBars) {
                AddRoundedRectImage(bar.gameObject, AccentColor, 3f, false);
            }
            else {
                MPImageBasic outline = AddRoundedRectImage(bar.gameObject, new Color(1f, 1f, 1f, 0f), 3f, false);
                outline.OutlineWidth = 1f;
                outline.OutlineColor = AccentColor;
            }
        }
    }

    /// <summary>
    /// Returns every image that makes up the connection icon, so a caller can recolor all of them.
    /// The result holds the single sprite when the "disconnect_bluetooth" resource is found.
    /// Otherwise it holds five drawn strokes: body, cable, two pins and a -45 degree slash.
    /// </summary>
    private Image[] AddConnectionActionIcon(RectTransform parent, Color color) {
        Image sprite = AddPreferencesIconSprite(parent, "Connection Action Icon", "disconnect_bluetooth", new Vector2(12f, 12f), new Vector2(12f, 8f), color);
        if (sprite != null) {
            return new Image[] { sprite };
        }
        RectTransform icon = CreateRect("Connection Action Icon", parent, new Vector2(12f, 12f), new Vector2(12f, 8f));
        return new List<Image> {
            AddIconStroke(icon, "Connection Plug Body", color, new Vector2(4f, 5f), new Vector2(5f, 1.2f)),
            AddIconStroke(icon, "Connection Plug Cable", color, new Vector2(8f, 7f), new Vector2(3f, 1.2f)),
            AddIconStroke(icon, "Connection Pin A", color, new Vector2(3f, 2f), new Vector2(1.2f, 3f)),
            AddIconStroke(icon, "Connection Pin B", color, new Vector2(6f, 2f), new Vector2(1.2f, 3f)),
            AddIconStrokeCentered(icon, "Connection Slash", color, new Vector2(6f, 6f), new Vector2(1.2f, 12f), -45f)
        }.ToArray();
    }

    private Image[] AddBridgeStatusIcon(RectTransform parent, Color color) {
        Image sprite = AddPreferencesIconSprite(parent, "Bridge Status Badge Icon", "game_link_live_raster", new Vector2(11f, 11f), new Vector2(10f, 6.5f), Color.white);
        if (sprite == null) {
            return Array.Empty<Image>();
        }
        return new Image[] { sprite };
    }

    /// <summary>
    /// Convenience overload that places the warning icon at (17, 17).
    /// </summary>
    private void AddWarningInfoIcon(RectTransform parent, Color color) {
        AddWarningInfoIcon(parent, color, new Vector2(17f, 17f));
    }

    /// <summary>
    /// Draws a warning mark when the "calibration_status_warning" sprite is missing: a 1.5-wide
    /// circle outline, a vertical stem and a small filled dot below it.
    /// </summary>
    private void AddWarningInfoIcon(RectTransform parent, Color color, Vector2 position) {
        if (AddPreferencesIconSprite(parent, "Connection Warning Icon", "calibration_status_warning", new Vector2(20f, 20f), position, color) != null) {
            return;
        }
        RectTransform icon = CreateRect("Connection Warning Icon", parent, new Vector2(20f, 20f), position);
        AddCircleOutline(icon, "Warning Circle", new Vector2(16f, 16f), new Vector2(2f, 2f), color, 1.5f);
        AddIconStroke(icon, "Warning Stem", color, new Vector2(9f, 8f), new Vector2(1.5f, 6f));
        AddCircleImage(CreateRect("Warning Dot", icon, new Vector2(3f, 3f), new Vector2(8.25f, 14.5f)).gameObject, color, false);
    }

    private void AddCalibrationCheckIcon(RectTransform parent, Color color, Vector2 position) {
        if (AddPreferencesIconSprite(parent, "Calibration Status Icon", "calibration_status_success", new Vector2(20f, 20f), position, color) != null) {
            return;
        }
        RectTransform icon = CreateRect("Calibration Status Icon", parent, new Vector2(20f, 20f), position);
        AddSegmentedCircleOutline(icon, "Check Circle", new Vector2(16f, 16f), new Vector2(2f, 2f), color, 1.5f, 12);
        AddIconStrokeCentered(icon, "Check Short Stroke", color, new Vector2(8.5f, 11f), new Vector2(1.5f, 5.5f), -45f);
        AddIconStrokeCentered(icon, "Check Long Stroke", color, new Vector2(12.5f, 9.5f), new Vector2(1.5f, 8f), 45f);
    }

    /// <summary>
    /// Returns the images of an LED brightness icon for a choice button. An empty or null resource
    /// name skips the sprite lookup and goes straight to drawing. The icon's x is half the parent's
    /// width minus 20.5, so a 120-wide button puts it at 39.5. This is what lets AddChoiceButton
    /// start its label at the center, just right of the icon.
    /// </summary>
    private Image[] AddLedChoiceIcon(RectTransform parent, LedChoiceIconKind iconKind, Color color) {
        string resourceName = GetLedChoiceIconResourceName(iconKind);
        if (!string.IsNullOrEmpty(resourceName)) {
            Image sprite = AddPreferencesIconSprite(parent, "LED Choice Icon", resourceName, new Vector2(14f, 14f), new Vector2(parent.sizeDelta.x * 0.5f - 20.5f, 12f), color);
            if (sprite != null) {
                return new Image[] { sprite };
            }
        }
        RectTransform icon = CreateRect("LED Choice Icon", parent, new Vector2(14f, 14f), new Vector2(parent.sizeDelta.x * 0.5f - 20.5f, 12f));
        List<Image> images = new List<Image>();
        // Off draws a bulb with a -45 degree slash, Dim draws an outlined bulb with three short
        // rays, and On fills the bulb with a dot. Any other kind leaves the rect empty and returns
        // an empty array.
        switch (iconKind) {
        case LedChoiceIconKind.Off:
            images.Add(AddIconStroke(icon, "Bulb Base", color, new Vector2(5f, 11f), new Vector2(4f, 1.2f)));
            images.Add(AddIconStroke(icon, "Bulb Neck", color, new Vector2(5f, 9f), new Vector2(4f, 1.2f)));
            // The circle outline result is cast to Image so it can join the list that callers
            // recolor.
            images.Add((Image)AddCircleOutline(icon, "Bulb Outline", new Vector2(8f, 8f), new Vector2(3f, 1f), color, 1.2f));
            images.Add(AddIconStrokeCentered(icon, "Bulb Slash", color, new Vector2(7f, 7f), new Vector2(1.2f, 14f), -45f));
            break;
        case LedChoiceIconKind.Dim:
            images.Add((Image)AddCircleOutline(icon, "Dim Bulb Outline", new Vector2(8f, 8f), new Vector2(3f, 2f), color, 1.2f));
            images.Add(AddIconStroke(icon, "Dim Base", color, new Vector2(5f, 11f), new Vector2(4f, 1.2f)));
            images.Add(AddIconStroke(icon, "Dim Ray Top", color, new Vector2(6.4f, 0f), new Vector2(1.2f, 2f)));
            images.Add(AddIconStroke(icon, "Dim Ray Left", color, new Vector2(0f, 6.5f), new Vector2(2f, 1.2f)));
            images.Add(AddIconStroke(icon, "Dim Ray Right", color, new Vector2(12f, 6.5f), new Vector2(2f, 1.2f)));
            break;
        case LedChoiceIconKind.On:
            images.Add((Image)AddCircleOutline(icon, "On Bulb Outline", new Vector2(8f, 8f), new Vector2(3f, 2f), color, 1.2f));
            images.Add(AddIconStroke(icon, "On Base", color, new Vector2(5f, 11f), new Vector2(4f, 1.2f)));
            images.Add((Image)AddCircleImage(CreateRect("On Bulb Fill", icon, new Vector2(4f, 4f), new Vector2(5f, 4f)).gameObject, color, false));
            break;
        }
        return images.ToArray();
    }

    /// <summary>
    /// Creates a small selectable button and registers its ChoiceBinding. With an LED icon kind,
    /// the label is narrowed to 64, starts at the button's horizontal center and is left-aligned at
    /// 14pt, so the icon sits to its left.
    /// </summary>
    private Button AddChoiceButton(RectTransform parent, string label, Vector2 position, Vector2 size, Func<bool> isSelected, Action select, LedChoiceIconKind ledIconKind = LedChoiceIconKind.None) {
        Button button = CreateSmallButton(parent, label + " Choice", label, position, size, false);
        TMP_Text labelText = button.GetComponentInChildren<TMP_Text>(true);
        Image background = button.GetComponent<Image>();
        Image[] iconImages = null;
        if (ledIconKind != LedChoiceIconKind.None) {
            iconImages = AddLedChoiceIcon(button.GetComponent<RectTransform>(), ledIconKind, TextSecondary);
            if (labelText != null) {
                SetTopLeft(labelText.rectTransform, 64f, size.y, size.x * 0.5f, 0f);
                labelText.alignment = TextAlignmentOptions.MidlineLeft;
                labelText.fontSize = 14f;
            }
        }
        // Reuses an Outline that CreateSmallButton may already have added, so the button never
        // carries two border effects.
        Outline border = button.gameObject.GetComponent<Outline>();
        if (border == null) {
            border = button.gameObject.AddComponent<Outline>();
        }
        border.effectColor = BorderColor;
        border.effectDistance = new Vector2(1f, -1f);
        ChoiceBinding binding = new ChoiceBinding { Background = background, Border = border, Label = labelText, IconImages = iconImages, IsSelected = isSelected, Select = select };
        // Only LED choices get explicit state colors. When selected they get a light grey fill, an
        // ActionRowBorder border and accent label and icon colors. When unselected they get a
        // transparent fill, no border and InfoIconColor text and icon.
        if (ledIconKind != LedChoiceIconKind.None) {
            binding.SelectedBackgroundColor = new Color32(242, 243, 247, 255);
            binding.UnselectedBackgroundColor = new Color(1f, 1f, 1f, 0f);
            binding.SelectedBorderColor = ActionRowBorder;
            binding.UnselectedBorderColor = Color.clear;
            binding.SelectedLabelColor = AccentColor;
            binding.UnselectedLabelColor = InfoIconColor;
            binding.SelectedIconColor = AccentColor;
            binding.UnselectedIconColor = InfoIconColor;
            binding.UseRegularSelectedLabel = true;
            binding.UseRegularUnselectedLabel = true;
        }
        choiceBindings.Add(binding);
        // A click on a choice that is already selected does nothing, so select and Refresh run
        // only on an actual change. A null isSelected counts as not selected.
        button.onClick.AddListener(() => {
            if (isSelected != null && isSelected()) {
                return;
            }
            select();
            Refresh();
        });
        return button;
    }

    /// <summary>
    /// Adds a 49-high read-only row at y, with the icon at the left and the label starting at x 53.
    /// The value text starts as "-" and is handed back through valueText, so it can be filled in
    /// later. It is right-aligned in a 360-wide box starting at x 366.
    /// </summary>
    private void AddInfoRow(RectTransform parent, float y, string label, InfoRowIconKind iconKind, out TMP_Text valueText) {
        RectTransform row = CreateRect("InfoRow " + label, parent, new Vector2(ContentWidth, 49f), new Vector2(0f, y));
        AddInfoIcon(row, iconKind);
        SetTopLeft(CreateText("Info Label", row, label, 14f, InfoIconColor, FontStyles.Normal, DesktopTypographyWeight.Regular).rectTransform, 260f, 20f, 53f, 14f);
        valueText = CreateText("Info Value", row, "-", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        SetTopLeft(valueText.rectTransform, 360f, 20f, 366f, 14f);
        valueText.alignment = TextAlignmentOptions.Right;
    }

    /// <summary>
    /// Same row layout as AddInfoRow, but with a right-aligned status text and an inline button.
    /// The button sits at x 668 and is 58 wide, so it ends at 726. The returned status text starts
    /// empty and is for the caller to fill.
    /// </summary>
    private TMP_Text AddInfoActionRow(RectTransform parent, float y, string label, InfoRowIconKind iconKind, string actionLabel, Action handler) {
        RectTransform row = CreateRect("InfoActionRow " + label, parent, new Vector2(ContentWidth, 49f), new Vector2(0f, y));
        AddInfoIcon(row, iconKind);
        SetTopLeft(CreateText("Info Label", row, label, 14f, InfoIconColor, FontStyles.Normal, DesktopTypographyWeight.Regular).rectTransform, 360f, 20f, 53f, 14f);
        TMP_Text status = CreateText("Info Action Status", row, string.Empty, 13f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        SetTopLeft(status.rectTransform, 250f, RowSwitchKnobSize, 405f, 15f);
        status.alignment = TextAlignmentOptions.Right;
        CreateInlineActionButton(row, actionLabel + " Button", actionLabel, new Vector2(668f, 10f), new Vector2(58f, 28f), handler);
        return status;
    }

    /// <summary>
    /// The regulatory row has two lines of text: the label is raised to top offset 5, and an 11pt
    /// status line sits at 27, cut off with an ellipsis if too long. The 72-wide Email button at x
    /// 654 ends at 726, the same right edge as the other action rows.
    /// </summary>
    private TMP_Text AddRegulatoryRequestRow(RectTransform parent, float y) {
        RectTransform row = CreateRect("InfoActionRow Regulatory & Certifications", parent, new Vector2(ContentWidth, 49f), new Vector2(0f, y));
        AddInfoIcon(row, InfoRowIconKind.Regulatory);
        SetTopLeft(CreateText("Info Label", row, "Regulatory & Certifications", 14f, InfoIconColor, FontStyles.Normal, DesktopTypographyWeight.Regular).rectTransform, 360f, RowSwitchKnobSize, 53f, 5f);
        TMP_Text status = CreateText("Info Action Status", row, "By request from regulatory@vendor.example", 11f, TextSecondary, FontStyles.Normal, DesktopTypographyWeight.Regular);
        SetTopLeft(status.rectTransform, 590f, 16f, 53f, 27f);
        status.overflowMode = TextOverflowModes.Ellipsis;
        CreateInlineActionButton(row, "Email Button", "Email", new Vector2(654f, 10f), new Vector2(72f, 28f), HandleRegulatoryCertificationsClicked);
        return status;
    }

    /// <summary>
    /// Adds the 24x24 row icon at (17, 12), using the sprite for the kind when it exists. Otherwise
    /// it draws a shape per kind: pencil, chip, hash, lightning, calendar, clock or info mark. A
    /// kind with no case hits default, which leaves an empty icon rect.
    /// </summary>
    private void AddInfoIcon(RectTransform row, InfoRowIconKind iconKind) {
        string resourceName = GetInfoIconResourceName(iconKind);
        if (!string.IsNullOrEmpty(resourceName) && AddPreferencesIconSprite(row, "Info Icon", resourceName, new Vector2(24f, 24f), new Vector2(17f, 12f), InfoIconColor) != null) {
            return;
        }
        RectTransform icon = CreateRect("Info Icon", row, new Vector2(24f, 24f), new Vector2(17f, 12f));
        switch (iconKind) {
        default:
            return;
        case InfoRowIconKind.DeviceName:
            AddIconStrokeCentered(icon, "Pencil Body", InfoIconColor, new Vector2(12f, 12f), new Vector2(2f, 16f), -135f);
            AddIconStrokeCentered(icon, "Pencil Tip", InfoIconColor, new Vector2(17f, 17f), new Vector2(2f, 5f), -135f);
            return;
        case InfoRowIconKind.Model:
            AddOutlineRect(icon, "Chip Body", new Vector2(14f, 14f), new Vector2(5f, 5f), InfoIconColor, 1.5f);
            AddIconStroke(icon, "Chip Center", InfoIconColor, new Vector2(9f, 9f), new Vector2(6f, 6f));
            // Three pins on each side of the chip, at y 7, 12 and 17, mirrored at x 2.5 and 18.5.
            for (int i = 0; i < 3; i++) {
                float pinY = 7f + i * 5f;
                AddIconStroke(icon, "Chip Left Pin " + i.ToString(), InfoIconColor, new Vector2(2.5f, pinY), new Vector2(3f, 1.5f));
                AddIconStroke(icon, "Chip Right Pin " + i.ToString(), InfoIconColor, new Vector2(18.5f, pinY), new Vector2(3f, 1.5f));
            }
            return;
        case InfoRowIconKind.SerialNumber:
            AddIconStrokeCentered(icon, "Hash Left", InfoIconColor, new Vector2(8f, 12f), new Vector2(1.5f, 16f), 10f);
            AddIconStrokeCentered(icon, "Hash Right", InfoIconColor, new Vector2(15f, 12f), new Vector2(1.5f, 16f), 10f);
            AddIconStroke(icon, "Hash Top", InfoIconColor, new Vector2(4f, 8f), new Vector2(16f, 1.5f));
            AddIconStroke(icon, "Hash Bottom", InfoIconColor, new Vector2(4f, 15f), new Vector2(16f, 1.5f));
            return;
        case InfoRowIconKind.FirmwareVersion:
            AddIconStrokeCentered(icon, "Lightning Top", InfoIconColor, new Vector2(12f, 7f), new Vector2(2f, 10f), 30f);
            AddIconStroke(icon, "Lightning Middle", InfoIconColor, new Vector2(9f, 11f), new Vector2(7f, 2f));
            AddIconStrokeCentered(icon, "Lightning Bottom", InfoIconColor, new Vector2(12f, 17f), new Vector2(2f, 10f), 30f);
            return;
        case InfoRowIconKind.Manufactured:
            AddOutlineRect(icon, "Calendar Body", new Vector2(16f, 16f), new Vector2(4f, 5f), InfoIconColor, 1.5f);
            AddIconStroke(icon, "Calendar Header", InfoIconColor, new Vector2(4f, 9f), new Vector2(16f, 1.5f));
            AddIconStroke(icon, "Calendar Ring Left", InfoIconColor, new Vector2(8f, 3f), new Vector2(1.5f, 4f));
            AddIconStroke(icon, "Calendar Ring Right", InfoIconColor, new Vector2(15f, 3f), new Vector2(1.5f, 4f));
            return;
        case InfoRowIconKind.LastConnected:
            AddCircleOutline(icon, "Clock Body", new Vector2(RowSwitchKnobSize, RowSwitchKnobSize), new Vector2(3f, 3f), InfoIconColor, 1.5f);
            AddIconStroke(icon, "Clock Hour", InfoIconColor, new Vector2(11f, 7f), new Vector2(1.5f, 6f));
            AddIconStrokeCentered(icon, "Clock Minute", InfoIconColor, new Vector2(14f, 14f), new Vector2(1.5f, 7f), -45f);
            return;
        case InfoRowIconKind.Regulatory:
            AddCircleOutline(icon, "Info Body", new Vector2(RowSwitchKnobSize, RowSwitchKnobSize), new Vector2(3f, 3f), InfoIconColor, 1.5f);
            AddCircleImage(CreateRect("Info Dot", icon, new Vector2(3f, 3f), new Vector2(10.5f, 7f)).gameObject, InfoIconColor, false);
            AddIconStroke(icon, "Info Stem", InfoIconColor, new Vector2(11f, 11f), new Vector2(2f, 7f));
            return;
        }
    }

    /// <summary>
    /// Builds two sibling roots at the same position and size: a display with the name text and a
    /// Rename button, and an editor with an input field and a Save button. The text or field width
    /// leaves room for the 68.4-wide button plus an 8 gap. For example, size.x 300 gives 300 - 68.4
    /// - 8 = 223.6, so the button starts at 231.6 and ends at 300.
    /// </summary>
    private void CreateRenameEditor(RectTransform parent, Vector2 position, Vector2 size) {
        float fieldWidth = size.x - 68.4f - 8f;
        renameDisplayRoot = CreateRect("Device Name Rename Display", parent, size, position);
        deviceNameDisplayText = CreateText("Device Name Display", renameDisplayRoot, "Device name", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        SetTopLeft(deviceNameDisplayText.rectTransform, fieldWidth, 20f, 0f, 3f);
        deviceNameDisplayText.overflowMode = TextOverflowModes.Ellipsis;
        renameEditButton = CreateSmallButton(renameDisplayRoot, "Rename Edit Button", "Rename", new Vector2(fieldWidth + 8f, 0f), new Vector2(68.4f, size.y), false);
        AddOutlineRect(renameEditButton.GetComponent<RectTransform>(), "Rename Edit Button Border", new Vector2(68.4f, size.y), Vector2.zero, AccentColor, 1f);
        TMP_Text editLabel = renameEditButton.GetComponentInChildren<TMP_Text>(true);
        if (editLabel != null) {
            editLabel.fontSize = 12f;
            editLabel.color = AccentColor;
            editLabel.fontStyle = FontStyles.Normal;
            ApplyRuntimeTypography(editLabel, FontStyles.Normal, DesktopTypographyWeight.Medium);
            SetTopLeft(editLabel.rectTransform, 68.4f, size.y, 0f, 0f);
        }
        renameEditButton.onClick.AddListener(HandleRenameEditClicked);
        renameEditorRoot = CreateRect("Device Name Rename Editor", parent, size, position);
        deviceNameInput = CreateInputField(renameEditorRoot, "Device Name Rename Input", "Device name", Vector2.zero, new Vector2(fieldWidth, size.y), 6);
        // Every edit to the input calls RefreshRenameControls, so the rename controls follow what
        // is typed.
        deviceNameInput.onValueChanged.AddListener(_ => RefreshRenameControls());
        renameSaveButton = CreateSmallButton(renameEditorRoot, "Rename Save Button", "Save", new Vector2(fieldWidth + 8f, 0f), new Vector2(68.4f, size.y), true);
        renameSaveButton.onClick.AddListener(HandleRenameSaveClicked);
        // The editor starts hidden, so at first only the display root shows. Because both roots
        // overlap, only one of them should be active at a time.
        renameEditorRoot.gameObject.SetActive(false);
    }

    /// <summary>
    /// The whole 68-high row is the button: its rounded background is the raycast target and tint
    /// graphic, so a click anywhere in the row runs handler. When danger is set, the surface,
    /// border, label and icon colors all switch to the danger set. The details text is returned so
    /// the caller can change it later.
    /// </summary>
    private TMP_Text AddActionRow(RectTransform parent, float y, string label, string details, Action handler, ActionRowIconKind iconKind, bool danger = false) {
        RectTransform row = CreateRect("ActionRow " + label, parent, new Vector2(ContentWidth, 68f), new Vector2(0f, y));
        Button button = row.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.ColorTint;
        MPImageBasic background = AddRoundedRectImage(row.gameObject, danger ? ActionRowDangerSurface : ActionRowSurface, 4f, true);
        background.OutlineWidth = 1f;
        background.OutlineColor = danger ? ActionRowDangerBorder : ActionRowBorder;
        background.raycastTarget = true;
        button.targetGraphic = background;
        button.onClick.AddListener(() => handler());
        Color labelColor = danger ? ActionRowDangerColor : TextPrimary;
        Color iconColor = danger ? ActionRowDangerColor : InfoIconColor;
        AddActionIcon(row, iconKind, iconColor);
        SetTopLeft(CreateText("Button Label", row, label, 14f, labelColor, FontStyles.Normal, DesktopTypographyWeight.Medium).rectTransform, 320f, 20f, 53f, 15f);
        TMP_Text detailsText = CreateText("Button Details", row, details, 12f, InfoIconColor, FontStyles.Normal, DesktopTypographyWeight.Regular);
        SetTopLeft(detailsText.rectTransform, 620f, RowSwitchKnobSize, 53f, RowSwitchTrackWidth);
        AddExpandMoreIcon(row, iconColor);
        return detailsText;
    }

    private void AddExpandMoreIcon(RectTransform row, Color color) {
        Vector2 position = new Vector2(725f, 25f);
        Image sprite = AddPreferencesIconSprite(row, "Expand More Icon", "chevron_down", new Vector2(RowSwitchKnobSize, RowSwitchKnobSize), position, color);
        if (sprite != null) {
            sprite.rectTransform.localEulerAngles = new Vector3(0f, 0f, -90f);
            return;
        }
        RectTransform icon = CreateRect("Expand More Icon", row, new Vector2(RowSwitchKnobSize, RowSwitchKnobSize), position);
        AddIconStrokeCentered(icon, "Chevron Upper", color, new Vector2(10.5f, 7.5f), new Vector2(1.5f, 7f), -45f);
        AddIconStrokeCentered(icon, "Chevron Lower", color, new Vector2(10.5f, 10.5f), new Vector2(1.5f, 7f), 45f);
    }
}
