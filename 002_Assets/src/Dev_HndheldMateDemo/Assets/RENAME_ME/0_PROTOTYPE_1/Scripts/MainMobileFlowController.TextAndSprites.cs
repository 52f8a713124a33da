/*
 * Creates and styles TextMeshPro labels for the runtime-built mobile UI and resolves the sprites
 * it shows. Typography goes through ApplyRuntimeTypography, which prefers the Inter font asset for
 * a weight and otherwise keeps the label's font, faking heavier weights with bold.
 * OptimizeMobileTextMeshProRuntimeSettings walks the existing home, scent lab and BLE trees to
 * swap Montserrat fonts for Inter and drop kerning. Calibration sprites are loaded from Resources
 * once per name and cached, misses included.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class MainMobileFlowController : MonoBehaviour
{
    private const string CalibrationSpriteResourcePrefix = "MobileCalibration/";

    /// <summary>
    /// Keyed by resource name without the prefix; holds null for names that failed to load, so a
    /// miss is not retried.
    /// </summary>
    private readonly Dictionary<string, Sprite> calibrationResourceSpriteCache = new Dictionary<string, Sprite>();

    /// <summary>
    /// Text is top-left, wrapping, allowed to overflow its rect and not a raycast target, so labels
    /// never block taps on the controls beneath them.
    /// </summary>
    private TextMeshProUGUI CreateTmpText(
        string name,
        Transform parent,
        string text,
        float size,
        Color color,
        FontStyles style,
        MobileTypographyWeight weight)
    {
        RectTransform rect = CreateUiRect(name, parent);
        TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text ?? string.Empty;
        label.fontSize = size;
        label.color = color;
        label.richText = true;
        label.alignment = TextAlignmentOptions.TopLeft;
        label.textWrappingMode = TextWrappingModes.Normal;
        label.overflowMode = TextOverflowModes.Overflow;
        label.raycastTarget = false;
        ApplyRuntimeTypography(label, style, weight);
        ApplyMobileTextMeshProPerformanceSettings(label);
        return label;
    }

    private void ApplyRuntimeTypography(TextMeshProUGUI label, FontStyles style, MobileTypographyWeight weight)
    {
        if (label == null)
        {
            return;
        }

        // With the Figma toggle off no Inter font is looked up, and the label keeps whatever font
        // it was created with.
        TMP_FontAsset font = applyFigmaTypographyToRuntimeText ? ResolveFigmaInterFont(weight) : null;
        if (font != null)
        {
            label.font = font;
            label.fontStyle = style;
            return;
        }

        // Without the weighted Inter assets, the heavier weights fall back to the bold style.
        label.fontStyle = weight >= MobileTypographyWeight.SemiBold ? style | FontStyles.Bold : style;
    }

    private void ApplyMontserratSemiBold(TextMeshProUGUI label)
    {
        if (label == null)
        {
            return;
        }

        // The dedicated Montserrat SemiBold asset wins when available; otherwise the label goes
        // through the Inter or bold fallback at SemiBold.
        if (applyFigmaTypographyToRuntimeText && figmaMontserratSemiBoldFont != null)
        {
            label.font = figmaMontserratSemiBoldFont;
            label.fontStyle = FontStyles.Normal;
            return;
        }

        ApplyRuntimeTypography(label, FontStyles.Normal, MobileTypographyWeight.SemiBold);
    }

    private void ApplyMobileTextMeshProPerformanceSettings(TMP_Text label)
    {
        if (label == null || !optimizeMobileTextMeshProForRuntime)
        {
            return;
        }

        // Kerning is only touched when both toggles are on and the label has it enabled.
        if (disableMobileTmpKerning && label.enableKerning)
        {
            label.enableKerning = false;
        }
    }

    private void OptimizeMobileTextMeshProRuntimeSettings()
    {
        // Roots not assigned are skipped; inactive children are included, so hidden pages are
        // prepared too.
        Transform[] roots = { homeRoot, scentLabRoot, bleRoot };
        for (int rootIndex = 0; rootIndex < roots.Length; rootIndex++)
        {
            if (roots[rootIndex] == null)
            {
                continue;
            }

            TMP_Text[] labels = roots[rootIndex].GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < labels.Length; i++)
            {
                TMP_Text label = labels[i];
                if (label == null)
                {
                    continue;
                }

                ReplaceLegacyMontserratFont(label);
                ApplyMobileTextMeshProPerformanceSettings(label);
            }
        }
    }

    private void ReplaceLegacyMontserratFont(TMP_Text label)
    {
        // Labels already on the Montserrat SemiBold asset keep it; any other font whose name
        // contains Montserrat, in any letter case, is replaced.
        if (!replaceLegacyMontserratFontsWithInter
            || !applyFigmaTypographyToRuntimeText
            || label.font == null
            || label.font == figmaMontserratSemiBoldFont
            || label.font.name.IndexOf("Montserrat", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return;
        }

        // Bold style picks Inter SemiBold and is then cleared, so the weight comes from the font
        // and is not thickened again: a bold Montserrat label becomes normal-style Inter SemiBold.
        bool bold = (label.fontStyle & FontStyles.Bold) != 0;
        TMP_FontAsset inter = ResolveFigmaInterFont(bold ? MobileTypographyWeight.SemiBold : MobileTypographyWeight.Regular);
        // A missing Inter asset leaves the label untouched.
        if (inter == null)
        {
            return;
        }

        label.font = inter;
        if (bold)
        {
            label.fontStyle &= ~FontStyles.Bold;
        }
    }

    private TMP_FontAsset ResolveFigmaInterFont(MobileTypographyWeight weight)
    {
        switch (weight)
        {
            case MobileTypographyWeight.Medium:
                return figmaInterMediumFont;
            case MobileTypographyWeight.SemiBold:
                return figmaInterSemiBoldFont;
            case MobileTypographyWeight.Bold:
                return figmaInterBoldFont;
            // Regular and any weight not listed here map to the regular asset; a null return sends
            // callers to their fallback.
            default:
                return figmaInterRegularFont;
        }
    }

    private Sprite ResolveChevronForwardSprite()
    {
        return ResolveConfiguredOrSceneSprite(mobileChevronForwardSprite, "chevron_forward");
    }

    private Sprite ResolveAssemblyGuideIconSprite()
    {
        return ResolveConfiguredOrSceneSprite(mobileAssemblyGuideIconSprite, "Icon / Assemble", "assemble");
    }

    private Sprite ResolveClosedDeviceSprite()
    {
        return ResolveConfiguredOrSceneSprite(mobileClosedDeviceSprite, "img - Quarira Device", "img - Visual DeviceHero");
    }

    private Sprite ResolveIntensityBarSprite()
    {
        // These two have no inspector field and rely on scene sprite names alone.
        return ResolveSceneSprite("intensity_bar", "img - Level");
    }

    private Sprite ResolvePlayCircleSprite()
    {
        return ResolveSceneSprite("play_circle");
    }

    private Sprite ResolveConnectedCheckSprite()
    {
        return ResolveConfiguredOrSceneSprite(mobileConnectedCheckSprite, "check_circle");
    }

    private Sprite ResolveCalibrationResourceSprite(string resourceName)
    {
        // Blank names return null without touching the cache.
        if (string.IsNullOrWhiteSpace(resourceName))
        {
            return null;
        }

        if (calibrationResourceSpriteCache.TryGetValue(resourceName, out Sprite cached))
        {
            return cached;
        }

        // Callers chain fallbacks (…_play ?? plain ?? catalog image), so a missing sprite is not an error.
        Sprite sprite = Resources.Load<Sprite>(CalibrationSpriteResourcePrefix + resourceName);
        calibrationResourceSpriteCache[resourceName] = sprite;
        return sprite;
    }
}
