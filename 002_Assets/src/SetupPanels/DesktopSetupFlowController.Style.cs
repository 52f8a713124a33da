/*
 * Defines the fixed colors and the one size named for the assembly guide, secondary buttons,
 * calibration cards and detected-device list. They are static readonly rather than const because
 * Color and Vector2 are structs, which C# const cannot hold. Each Color32 literal converts to a
 * Color at type initialization, with every channel divided by 255.
 */
using UnityEngine;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    // Shared palette: text primary/secondary, neutral borders and the Quarira purple.
    private static readonly Color AssemblyGuideButtonFillColor = Color.white;
    private static readonly Color AssemblyGuideButtonTextColor = new Color32(30, 32, 48, 255);
    /// <summary>
    /// Alpha 0 makes this fully transparent whatever its white RGB channels say.
    /// </summary>
    private static readonly Color AssemblyGuideEntryButtonNormalFillColor = new Color(1f, 1f, 1f, 0f);
    private static readonly Color AssemblyGuideEntryButtonHighlightedFillColor = new Color32(246, 243, 255, 255);
    private static readonly Color AssemblyGuideEntryButtonPressedFillColor = new Color32(238, 232, 255, 255);
    private static readonly Color AssemblyGuidePaginationPrimaryFillColor = new Color32(194, 173, 255, 255);
    private static readonly Color AssemblyGuidePaginationSecondaryFillColor = Color.white;
    /// <summary>
    /// Same 210, 214, 228 as SecondaryButtonBorderColor and DesktopCalibrationNeutral300Color. The
    /// three are separate fields, so changing one leaves the others unchanged.
    /// </summary>
    private static readonly Color AssemblyGuidePaginationSecondaryBorderColor = new Color32(210, 214, 228, 255);
    /// <summary>
    /// Shares 111, 118, 140 with DetectedDevicesLabelColor.
    /// </summary>
    private static readonly Color AssemblyGuidePaginationSecondaryIconColor = new Color32(111, 118, 140, 255);
    private static readonly Color AssemblyGuideRecommendationsBodyColor = new Color32(63, 67, 84, 255);
    /// <summary>
    /// 40 by 40, the only non-color value in this part.
    /// </summary>
    private static readonly Vector2 AssemblyGuidePaginationButtonSize = new Vector2(40f, 40f);

    private static readonly Color SecondaryButtonNormalFillColor = Color.white;
    private static readonly Color SecondaryButtonHighlightedFillColor = new Color32(246, 247, 251, 255);
    private static readonly Color SecondaryButtonPressedFillColor = new Color32(235, 236, 244, 255);
    private static readonly Color SecondaryButtonBorderColor = new Color32(210, 214, 228, 255);

    private static readonly Color DesktopCalibrationNeutral300Color = new Color32(210, 214, 228, 255);
    private static readonly Color DesktopCalibrationPrimary500Color = new Color32(155, 124, 255, 255);
    private static readonly Color DesktopCalibrationPrimary700Color = new Color32(110, 80, 220, 255);
    private static readonly Color DesktopCalibrationSurfaceColor = Color.white;
    private static readonly Color DesktopCalibrationBlockedSurfaceColor = new Color32(245, 246, 250, 255);
    private static readonly Color DesktopCalibrationTextDisabledColor = new Color32(152, 159, 182, 255);
    /// <summary>
    /// Same value as AssemblyGuideButtonTextColor.
    /// </summary>
    private static readonly Color DesktopCalibrationTextPrimaryColor = new Color32(30, 32, 48, 255);

    private static readonly Color DetectedDevicesLabelColor = new Color32(111, 118, 140, 255);
    private static readonly Color DetectedDevicesViewportColor = new Color(1f, 1f, 1f, 0f);
}
