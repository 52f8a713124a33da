/*
 * Builds the small visual pieces of the desktop preferences screen in code: icons, outlines,
 * checkmarks, spinners, dividers, cards, notice banners and buttons, each as a new child
 * RectTransform made through CreateRect. Icon sprites are loaded from Resources by a name picked
 * per enum value and cached per name. When no sprite comes back, the action, refresh and
 * check-circle icons are drawn instead from thin Image bars or MPUIKIT shapes. MPUIKIT shapes go
 * through AddRoundedRectImage or AddCircleImage first, and callers then change outline or falloff
 * after those defaults are set. The checkmarks, spinner and check-circle icon are returned
 * inactive, so callers must show them.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class DesktopPreferencesController : MonoBehaviour
{
    /// <summary>
    /// Draws the icon for an action row, preferring a sprite and falling back to strokes placed on
    /// a 24x24 grid.
    /// </summary>
    private void AddActionIcon(RectTransform row, ActionRowIconKind iconKind, Color color)
    {
        string resourceName = GetActionIconResourceName(iconKind);
        // The fallback runs both when the enum has no resource name and when Resources finds no
        // sprite under that name.
        if (!string.IsNullOrEmpty(resourceName) &&
            AddPreferencesIconSprite(row, "Action Icon", resourceName, new Vector2(24f, 24f), new Vector2(17f, RowSwitchTrackHeight), color) != null)
        {
            // The sprite already sits in the row, so returning here keeps a second drawn copy from
            // stacking on top of it.
            return;
        }

        // Fallback root uses the same size and position as the sprite path, so rows line up
        // whichever path runs.
        RectTransform iconRoot = CreateRect("Action Icon", row, new Vector2(24f, 24f), new Vector2(17f, RowSwitchTrackHeight));
        // An enum value with no case here leaves an empty 24x24 root and draws nothing.
        switch (iconKind)
        {
            case ActionRowIconKind.Restart:
                // The restart glyph is built from three edges of a box plus two short bars that
                // form an arrow head at its lower left.
                AddIconStroke(iconRoot, "Restart Top", color, new Vector2(7f, 6f), new Vector2(10f, 2f));
                AddIconStroke(iconRoot, "Restart Right", color, new Vector2(16f, 6f), new Vector2(2f, 9f));
                AddIconStroke(iconRoot, "Restart Bottom", color, new Vector2(8f, 15f), new Vector2(10f, 2f));
                AddIconStroke(iconRoot, "Restart Arrow Head Horizontal", color, new Vector2(5f, 16f), new Vector2(5f, 2f));
                AddIconStroke(iconRoot, "Restart Arrow Head Vertical", color, new Vector2(5f, 13f), new Vector2(2f, 5f));
                break;
            case ActionRowIconKind.Pair:
                // Two crossing bars centered on the grid form a plus sign: the horizontal one
                // spans x 6 to 18 and the vertical one spans y 6 to 18.
                AddIconStroke(iconRoot, "Pair Horizontal", color, new Vector2(6f, 11f), new Vector2(12f, 2f));
                AddIconStroke(iconRoot, "Pair Vertical", color, new Vector2(11f, 6f), new Vector2(2f, 12f));
                break;
            case ActionRowIconKind.Reset:
                AddIconStroke(iconRoot, "Reset Line", color, new Vector2(11f, 5f), new Vector2(2f, 11f));
                // The dot is an MPUIKIT circle rather than a bar, so it keeps round edges at 4x4.
                AddCircleImage(CreateRect("Reset Dot", iconRoot, new Vector2(4f, 4f), new Vector2(10f, RowSwitchKnobSize)).gameObject, color, false);
                break;
        }
    }

    /// <summary>
    /// Axis-aligned bar whose position goes straight to CreateRect. It is not a raycast target, so
    /// it never blocks clicks on the controls beneath.
    /// </summary>
    private Image AddIconStroke(RectTransform parent, string name, Color color, Vector2 position, Vector2 size)
    {
        Image stroke = CreateRect(name, parent, size, position).gameObject.AddComponent<Image>();
        stroke.color = color;
        stroke.raycastTarget = false;
        return stroke;
    }

    /// <summary>
    /// Variant placed by its center point and rotated, used for diagonal strokes such as check
    /// marks and circle segments.
    /// </summary>
    private Image AddIconStrokeCentered(RectTransform parent, string name, Color color, Vector2 center, Vector2 size, float angle = 0f)
    {
        // Created at zero and then moved through SetCenteredTopLeft, so the center, not the
        // corner, decides where the bar lands.
        RectTransform rect = CreateRect(name, parent, size, Vector2.zero);
        SetCenteredTopLeft(rect, size.x, size.y, center.x, center.y);
        Image stroke = rect.gameObject.AddComponent<Image>();
        stroke.color = color;
        stroke.raycastTarget = false;
        // Rotation is applied after placement and only about z, in degrees, so a value of 45 tilts
        // the bar without moving its set center.
        rect.localEulerAngles = new Vector3(0f, 0f, angle);
        return stroke;
    }

    /// <summary>
    /// The fill alpha is zero, so only the outline, in the given color and width, shows; corner
    /// radius is fixed at 1.
    /// </summary>
    private MPUIKIT.MPImageBasic AddOutlineRect(RectTransform parent, string name, Vector2 size, Vector2 position, Color color, float outlineWidth = 1f)
    {
        MPUIKIT.MPImageBasic image = AddRoundedRectImage(
            CreateRect(name, parent, size, position).gameObject,
            new Color(1f, 1f, 1f, 0f),
            1f,
            false);
        image.OutlineWidth = outlineWidth;
        image.OutlineColor = color;
        return image;
    }

    /// <summary>
    /// Checkbox frame with a fixed light fill and a 1.5 wide outline; corner radius 2.
    /// </summary>
    private MPUIKIT.MPImageBasic AddCheckboxOutline(RectTransform parent, string name, Vector2 size, Vector2 position, Color color)
    {
        MPUIKIT.MPImageBasic image = AddRoundedRectImage(
            CreateRect(name, parent, size, position).gameObject,
            new Color32(239, 234, 255, 255),
            2f,
            false);
        image.OutlineWidth = 1.5f;
        image.OutlineColor = color;
        // Set after AddRoundedRectImage so it replaces that helper's 0.5 falloff; reversing the
        // order would lose it.
        image.FallOffDistance = 0.35f;
        return image;
    }

    /// <summary>
    /// Circle with a see-through fill, so it shows as a ring whose stroke is outlineWidth.
    /// </summary>
    private MPUIKIT.MPImageBasic AddCircleOutline(RectTransform parent, string name, Vector2 size, Vector2 position, Color color, float outlineWidth)
    {
        MPUIKIT.MPImageBasic image = AddCircleImage(
            CreateRect(name, parent, size, position).gameObject,
            new Color(1f, 1f, 1f, 0f),
            false);
        image.OutlineWidth = outlineWidth;
        image.OutlineColor = color;
        return image;
    }

    /// <summary>
    /// Draws an ellipse outline as a ring of short rotated bars, one per segment, each centered on
    /// the ellipse.
    /// </summary>
    private void AddSegmentedCircleOutline(RectTransform parent, string name, Vector2 size, Vector2 position, Color color, float thickness, int segmentCount)
    {
        // At least eight segments are drawn, whatever count is passed.
        int count = Mathf.Max(8, segmentCount);
        // Radii are pulled in by half the thickness so each bar stays inside the given box, and
        // never drop below 1.
        float radiusX = Mathf.Max(1f, size.x * 0.5f - thickness * 0.5f);
        float radiusY = Mathf.Max(1f, size.y * 0.5f - thickness * 0.5f);
        float centerX = position.x + size.x * 0.5f;
        float centerY = position.y + size.y * 0.5f;
        // Bar length is 70 percent of the spacing between segments on a circle with the smaller
        // side as diameter, at least 2. For an 18x18 box with 12 segments: 18*π/12*0.7 ≈ 3.3, with
        // radius 9-0.8 = 8.2 at thickness 1.6.
        float segmentLength = Mathf.Max(2f, Mathf.Min(size.x, size.y) * Mathf.PI / count * 0.7f);

        for (int i = 0; i < count; i++)
        {
            // Angles start at 0 (rightmost point) and step evenly by 2π/count.
            float angle = Mathf.PI * 2f * i / count;
            float angleDegrees = angle * Mathf.Rad2Deg;
            Vector2 point = new Vector2(centerX + Mathf.Cos(angle) * radiusX, centerY + Mathf.Sin(angle) * radiusY);
            // Adding 90 degrees turns each bar to run along the tangent; at angle 0 the bar stands
            // vertical at the right edge.
            AddIconStrokeCentered(parent, name + " Segment " + (i + 1), color, point, new Vector2(segmentLength, thickness), angleDegrees + 90f);
        }
    }

    /// <summary>
    /// Lays out a card with a title, a details line and a right-aligned value, and hands back the
    /// value text so the caller can update it later.
    /// </summary>
    private void CreateCardTextPair(RectTransform parent, string title, string details, string valueLabel, out TMP_Text valueText)
    {
        SetTopLeft(CreateText("Card Title", parent, title, 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium).rectTransform, 340f, 20f, 17f, 13f);
        SetTopLeft(CreateText("Card Details", parent, details, 12f, InfoIconColor, FontStyles.Normal, DesktopTypographyWeight.Regular).rectTransform, 440f, RowSwitchKnobSize, 17f, 38f);
        // valueLabel names the GameObject only; the shown text starts as "-" until the caller sets
        // it.
        valueText = CreateText(valueLabel, parent, "-", 14f, TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        SetTopLeft(valueText.rectTransform, 220f, 20f, 506f, RowSwitchTrackHeight);
        // Right alignment in a 220 wide box starting at x 506 makes the value end at x 726, the
        // card content edge.
        valueText.alignment = TextAlignmentOptions.Right;
    }

    /// <summary>
    /// Inset divider: 726 wide starting at x 17, matching the card text margin.
    /// </summary>
    private void AddDivider(RectTransform parent, float y)
    {
        // Raycast is off so the line never takes clicks meant for rows around it.
        Graphic divider = CreateRect("Horizontal Divider", parent, new Vector2(726f, 1f), new Vector2(17f, y)).gameObject.AddComponent<Image>();
        divider.color = BorderColor;
        divider.raycastTarget = false;
    }

    /// <summary>
    /// Same line but spanning ContentWidth from x 0, with a caller-chosen name.
    /// </summary>
    private void AddFullWidthDivider(RectTransform parent, string name, float y)
    {
        Graphic divider = CreateRect(name, parent, new Vector2(ContentWidth, 1f), new Vector2(0f, y)).gameObject.AddComponent<Image>();
        divider.color = BorderColor;
        divider.raycastTarget = false;
    }

    /// <summary>
    /// Flat white card with a Unity Outline effect; the (1,-1) distance draws the border color
    /// offset one unit right and down.
    /// </summary>
    private RectTransform CreateCard(RectTransform parent, string name, float y, float height)
    {
        RectTransform root = CreateRect(name, parent, new Vector2(ContentWidth, height), new Vector2(0f, y));
        Graphic image = root.gameObject.AddComponent<Image>();
        image.color = Color.white;
        image.raycastTarget = false;
        Outline outline = root.gameObject.AddComponent<Outline>();
        outline.effectColor = BorderColor;
        outline.effectDistance = new Vector2(1f, -1f);
        return root;
    }

    /// <summary>
    /// Rounded card variant: MPUIKIT fill with a 1 wide outline in the border color, corner radius
    /// as given.
    /// </summary>
    private RectTransform CreateRoundedCard(RectTransform parent, string name, float y, float height, float radius, Color fill, Color border)
    {
        RectTransform root = CreateRect(name, parent, new Vector2(ContentWidth, height), new Vector2(0f, y));
        MPUIKIT.MPImageBasic image = AddRoundedRectImage(root.gameObject, fill, radius, false);
        image.OutlineWidth = 1f;
        image.OutlineColor = border;
        return root;
    }

    /// <summary>
    /// Shared factory for MPUIKIT rectangles; callers that need other falloff or outlines change
    /// them after this returns.
    /// </summary>
    private static MPUIKIT.MPImageBasic AddRoundedRectImage(GameObject target, Color color, float radius, bool raycastTarget = false)
    {
        MPUIKIT.MPImageBasic image = target.AddComponent<MPUIKIT.MPImageBasic>();
        image.Shape = MPUIKIT.DrawShape.Rectangle;
        // The same radius is written to all four corners.
        image.RectangleCornerRadius = new Vector4(radius, radius, radius, radius);
        image.FallOffDistance = 0.5f;
        image.color = color;
        image.raycastTarget = raycastTarget;
        return image;
    }

    /// <summary>
    /// Shared factory for MPUIKIT circles; CircleFitToRect makes the circle take its size from the
    /// rect.
    /// </summary>
    private static MPUIKIT.MPImageBasic AddCircleImage(GameObject target, Color color, bool raycast = false)
    {
        MPUIKIT.MPImageBasic image = target.AddComponent<MPUIKIT.MPImageBasic>();
        image.Shape = MPUIKIT.DrawShape.Circle;
        image.CircleFitToRect = true;
        image.FallOffDistance = 0.5f;
        image.color = color;
        image.raycastTarget = raycast;
        return image;
    }

    /// <summary>
    /// Returns null, and creates nothing, when no sprite loads; callers use that null to choose a
    /// drawn fallback.
    /// </summary>
    private Image AddPreferencesIconSprite(RectTransform parent, string name, string resourceName, Vector2 size, Vector2 position, Color color)
    {
        Sprite sprite = LoadPreferencesIconSprite(resourceName);
        if (sprite == null)
        {
            return null;
        }

        Image icon = CreateRect(name, parent, size, position).gameObject.AddComponent<Image>();
        icon.sprite = sprite;
        icon.color = color;
        // preserveAspect keeps non-square sprites from being stretched to the box.
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        return icon;
    }

    /// <summary>
    /// Same as AddPreferencesIconSprite but placed by center point through SetCenteredTopLeft.
    /// </summary>
    private Image AddPreferencesIconSpriteCentered(RectTransform parent, string name, string resourceName, Vector2 size, Vector2 center, Color color)
    {
        Sprite sprite = LoadPreferencesIconSprite(resourceName);
        if (sprite == null)
        {
            return null;
        }

        RectTransform rect = CreateRect(name, parent, size, Vector2.zero);
        SetCenteredTopLeft(rect, size.x, size.y, center.x, center.y);
        Image icon = rect.gameObject.AddComponent<Image>();
        icon.sprite = sprite;
        icon.color = color;
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        return icon;
    }

    /// <summary>
    /// Loads a sprite from Resources under PreferencesIconResourcePrefix plus the name, caching the
    /// result per name.
    /// </summary>
    private static Sprite LoadPreferencesIconSprite(string resourceName)
    {
        // Null, empty or whitespace names return null without a lookup or cache entry.
        if (string.IsNullOrWhiteSpace(resourceName))
        {
            return null;
        }

        // A cached entry may itself be null, so a name that failed once returns null again without
        // another Resources.Load call.
        if (PreferencesIconSpriteCache.TryGetValue(resourceName, out Sprite cachedSprite))
        {
            return cachedSprite;
        }

        // Resources.Load returns null when no sprite exists at that path, and that null is cached
        // too.
        Sprite sprite = Resources.Load<Sprite>(PreferencesIconResourcePrefix + resourceName);
        PreferencesIconSpriteCache[resourceName] = sprite;
        return sprite;
    }

    /// <summary>
    /// Maps each info row kind to its resource name; kinds not listed return null, which makes the
    /// loader return null.
    /// </summary>
    private static string GetInfoIconResourceName(InfoRowIconKind iconKind)
    {
        switch (iconKind)
        {
            case InfoRowIconKind.DeviceName:
                return "device_name";
            case InfoRowIconKind.Model:
                return "device_model";
            case InfoRowIconKind.SerialNumber:
                return "device_serial";
            case InfoRowIconKind.FirmwareVersion:
                return "firmware_version";
            case InfoRowIconKind.Manufactured:
                return "manufactured";
            case InfoRowIconKind.LastConnected:
                return "last_connected";
            case InfoRowIconKind.Regulatory:
                return "regulatory";
            default:
                return null;
        }
    }

    /// <summary>
    /// Action row kinds map to names; any other value yields null and sends AddActionIcon to its
    /// drawn fallback.
    /// </summary>
    private static string GetActionIconResourceName(ActionRowIconKind iconKind)
    {
        switch (iconKind)
        {
            case ActionRowIconKind.Restart:
                return "restart_device";
            case ActionRowIconKind.Pair:
                return "pair_new_device";
            case ActionRowIconKind.Reset:
                return "factory_reset";
            default:
                return null;
        }
    }

    /// <summary>
    /// LED choice kinds map to names; other values return null.
    /// </summary>
    private static string GetLedChoiceIconResourceName(LedChoiceIconKind iconKind)
    {
        switch (iconKind)
        {
            case LedChoiceIconKind.Off:
                return "led_off";
            case LedChoiceIconKind.Dim:
                return "led_dim";
            case LedChoiceIconKind.On:
                return "led_on";
            default:
                return null;
        }
    }

    /// <summary>
    /// App preference kinds map to names; other values return null so no sprite is loaded.
    /// </summary>
    private static string GetAppPreferenceIconResourceName(AppPreferenceIconKind iconKind)
    {
        switch (iconKind)
        {
            case AppPreferenceIconKind.Bell:
                return "notification_bell_smooth_raster";
            case AppPreferenceIconKind.Package:
                return "app_update_package";
            case AppPreferenceIconKind.Sparkles:
                return "app_content_experiences";
            case AppPreferenceIconKind.Megaphone:
                return "app_news_promotions";
            case AppPreferenceIconKind.Globe:
                return "app_website";
            case AppPreferenceIconKind.Share:
                return "app_share";
            case AppPreferenceIconKind.Document:
                return "app_terms";
            case AppPreferenceIconKind.Analytics:
                return "app_usage_analytics";
            case AppPreferenceIconKind.Crash:
                return "app_crash_reporting";
            case AppPreferenceIconKind.Info:
                return "app_privacy_info";
            default:
                return null;
        }
    }

    /// <summary>
    /// Feedback types map to icon names; other types return null.
    /// </summary>
    private static string GetFeedbackTypeIconResourceName(AppFeedbackType feedbackType)
    {
        switch (feedbackType)
        {
            case AppFeedbackType.BugReport:
                return "feedback_bug";
            case AppFeedbackType.FeatureRequest:
                return "feedback_feature";
            case AppFeedbackType.GeneralFeedback:
                return "feedback_general";
            case AppFeedbackType.Compliment:
                return "feedback_compliment";
            default:
                return null;
        }
    }

    /// <summary>
    /// Builds a two-bar check mark scaled to size and returns it inactive for the toggle to show
    /// when on.
    /// </summary>
    private GameObject CreateSwitchCheckmark(RectTransform parent, float size, Color color)
    {
        RectTransform rect = CreateRect("Toggle Checkmark", parent, new Vector2(size, size), Vector2.zero);
        rect.gameObject.SetActive(false);

        // Stroke thickness is 10 percent of size but never under 1.5. At size 20: thickness 2,
        // short bar 5.6, long bar 9.6.
        float thickness = Mathf.Max(1.5f, size * 0.1f);
        float shortLength = size * 0.28f;
        float longLength = size * 0.48f;

        RectTransform shortStroke = CreateRect("Check Short Stroke", rect, new Vector2(shortLength, thickness), Vector2.zero);
        // At size 20 the short bar centers at (7.8, 11.6) and the long bar at (11.6, 9.6), so the
        // two bars meet to form the tick.
        SetCenteredTopLeft(shortStroke, shortLength, thickness, size * 0.39f, size * 0.58f);
        Graphic shortImage = shortStroke.gameObject.AddComponent<Image>();
        shortImage.color = color;
        shortImage.raycastTarget = false;
        // Opposite 45-degree turns give the two arms of the tick.
        shortStroke.localEulerAngles = new Vector3(0f, 0f, -45f);

        RectTransform longStroke = CreateRect("Check Long Stroke", rect, new Vector2(longLength, thickness), Vector2.zero);
        SetCenteredTopLeft(longStroke, longLength, thickness, size * 0.58f, size * 0.48f);
        Graphic longImage = longStroke.gameObject.AddComponent<Image>();
        longImage.color = color;
        longImage.raycastTarget = false;
        longStroke.localEulerAngles = new Vector3(0f, 0f, 45f);

        return rect.gameObject;
    }

    /// <summary>
    /// Heavier check for checkboxes: thickness is 14 percent of size, at least 1.75, with longer
    /// arms than the switch check.
    /// </summary>
    private GameObject CreateCheckboxCheckmark(RectTransform parent, float size, Color color)
    {
        RectTransform rect = CreateRect("Checkbox Checkmark", parent, new Vector2(size, size), Vector2.zero);
        rect.gameObject.SetActive(false);

        float thickness = Mathf.Max(1.75f, size * 0.14f);
        float shortLength = size * 0.40f;
        float longLength = size * 0.70f;

        RectTransform shortStroke = CreateRect("Checkbox Check Short Stroke", rect, new Vector2(shortLength, thickness), Vector2.zero);
        SetCenteredTopLeft(shortStroke, shortLength, thickness, size * 0.38f, size * 0.57f);
        // Corner radius of half the thickness rounds the bar ends into pills. At size 14:
        // thickness 1.96, radius 0.98, short bar 5.6, long bar 9.8.
        AddRoundedRectImage(shortStroke.gameObject, color, thickness * 0.5f, false);
        shortStroke.localEulerAngles = new Vector3(0f, 0f, -45f);

        RectTransform longStroke = CreateRect("Checkbox Check Long Stroke", rect, new Vector2(longLength, thickness), Vector2.zero);
        SetCenteredTopLeft(longStroke, longLength, thickness, size * 0.64f, size * 0.45f);
        AddRoundedRectImage(longStroke.gameObject, color, thickness * 0.5f, false);
        longStroke.localEulerAngles = new Vector3(0f, 0f, 45f);

        return rect.gameObject;
    }

    /// <summary>
    /// Eight dots on a radius-8 ring inside a 24x24 box, fading from faint to full; returned
    /// inactive.
    /// </summary>
    private RectTransform CreateSpinnerIcon(RectTransform parent, string name, Vector2 position, Color color)
    {
        RectTransform root = CreateRect(name, parent, new Vector2(24f, 24f), position);
        int dotCount = 8;
        for (int i = 0; i < dotCount; i++)
        {
            float angle = i * Mathf.PI * 2f / dotCount;
            // Opacity rises with the index: dot 1 gets 0.25+0.75*(1/8) ≈ 0.34 and dot 8 gets 1,
            // which gives the trailing fade.
            float opacity = Mathf.Lerp(0.25f, 1f, (i + 1f) / dotCount);
            // The alpha of the passed color is replaced by the computed opacity; only its RGB is
            // kept.
            Color dotColor = new Color(color.r, color.g, color.b, opacity);
            RectTransform dot = CreateRect("Spinner Dot " + (i + 1), root, new Vector2(3f, 3f), Vector2.zero);
            SetCenteredTopLeft(dot, 3f, 3f, 12f + Mathf.Cos(angle) * 8f, 12f + Mathf.Sin(angle) * 8f);
            AddCircleImage(dot.gameObject, dotColor, false);
        }
        root.gameObject.SetActive(false);
        return root;
    }

    /// <summary>
    /// Check-in-circle icon, from the sprite if present, otherwise drawn; either way it is returned
    /// inactive.
    /// </summary>
    private RectTransform CreateCheckCircleIcon(RectTransform parent, string name, Vector2 position, Color color)
    {
        Image icon = AddPreferencesIconSprite(parent, name, "check_circle", new Vector2(24f, 24f), position, color);
        if (icon != null)
        {
            // The sprite path must hide its image too, so callers get the same hidden starting
            // state from both paths.
            icon.gameObject.SetActive(false);
            return icon.rectTransform;
        }

        RectTransform root = CreateRect(name, parent, new Vector2(24f, 24f), position);
        // Fallback ring uses 12 bars of thickness 1.6 inset 3 from the corner, with the two check
        // strokes placed inside it.
        AddSegmentedCircleOutline(root, "Check Circle", new Vector2(RowSwitchKnobSize, RowSwitchKnobSize), new Vector2(3f, 3f), color, 1.6f, 12);
        AddIconStrokeCentered(root, "Check Short Stroke", color, new Vector2(10f, 13f), new Vector2(2f, 7f), -45f);
        AddIconStrokeCentered(root, "Check Long Stroke", color, new Vector2(14f, 11f), new Vector2(2f, 10f), 45f);
        root.gameObject.SetActive(false);
        return root;
    }

    /// <summary>
    /// Refresh icon at (24,12), 16x16, from sprite or, when none loads, from four bars and a
    /// two-stroke arrow tip.
    /// </summary>
    private void AddRefreshIcon(RectTransform parent, Color color)
    {
        if (AddPreferencesIconSprite(parent, "Check Updates Refresh Icon", "refresh", new Vector2(16f, 16f), new Vector2(24f, 12f), color) != null)
        {
            return;
        }

        RectTransform icon = CreateRect("Check Updates Refresh Icon", parent, new Vector2(16f, 16f), new Vector2(24f, 12f));
        // The four bars are offset from one another so they suggest an open loop rather than a
        // closed box.
        AddIconStrokeCentered(icon, "Refresh Arc Top", color, new Vector2(8.25f, 3.5f), new Vector2(6.5f, 1.4f), 0f);
        AddIconStrokeCentered(icon, "Refresh Arc Right", color, new Vector2(12.5f, 7.3f), new Vector2(1.4f, 5.8f), 0f);
        AddIconStrokeCentered(icon, "Refresh Arc Bottom", color, new Vector2(7.75f, 12.5f), new Vector2(6.5f, 1.4f), 0f);
        AddIconStrokeCentered(icon, "Refresh Arc Left", color, new Vector2(3.5f, 8.7f), new Vector2(1.4f, 5.8f), 0f);
        AddIconStrokeCentered(icon, "Refresh Arrow Tip A", color, new Vector2(12.25f, 4.3f), new Vector2(1.4f, 4.2f), -45f);
        AddIconStrokeCentered(icon, "Refresh Arrow Tip B", color, new Vector2(13.35f, 5.75f), new Vector2(1.4f, 4.2f), 45f);
    }

    /// <summary>
    /// Rounded info card with radius 4, using the action row surface and border colors.
    /// </summary>
    private RectTransform CreateInfoCard(RectTransform parent, string name, float y, float height)
    {
        RectTransform root = CreateRect(name, parent, new Vector2(ContentWidth, height), new Vector2(0f, y));
        MPUIKIT.MPImageBasic image = AddRoundedRectImage(root.gameObject, ActionRowSurface, 4f, false);
        image.OutlineWidth = 1f;
        image.OutlineColor = ActionRowBorder;
        return root;
    }

    /// <summary>
    /// White card recolored to a tint that matches the accent, with a round status dot in the
    /// accent color.
    /// </summary>
    private RectTransform CreateNoticeCard(RectTransform parent, string name, float y, float height, Color accent)
    {
        RectTransform root = CreateCard(parent, name, y, height);
        // The Image comes from CreateCard; the null check skips recoloring if none is found.
        Image cardImage = root.GetComponent<Image>();
        if (cardImage != null)
        {
            cardImage.color = GetNoticeSurfaceColor(accent);
        }
        // The dot is centered vertically: for a card 54 high it sits at y (54-10)/2 = 22.
        RectTransform dot = CreateRect("Notice Status Dot", root, new Vector2(10f, 10f), new Vector2(RowSwitchTrackHeight, (height - 10f) * 0.5f));
        AddCircleImage(dot.gameObject, accent, false);
        return root;
    }

    /// <summary>
    /// Fixed 54-high notice; success picks green tones and a check icon, otherwise warm tones and a
    /// warning icon.
    /// </summary>
    private RectTransform CreateIconNoticeCard(RectTransform parent, string name, float y, bool success)
    {
        RectTransform root = CreateRect(name, parent, new Vector2(ContentWidth, 54f), new Vector2(0f, y));
        Color surface = success
            ? new Color32(234, 246, 240, 255)
            : new Color32(255, 244, 229, 255);
        Color border = success
            ? new Color32(207, 235, 221, 255)
            : new Color32(255, 227, 191, 255);
        Color accent = success ? SuccessColor : WarningColor;
        MPUIKIT.MPImageBasic image = AddRoundedRectImage(root.gameObject, surface, 4f, false);
        image.OutlineWidth = 1f;
        image.OutlineColor = border;
        if (success)
        {
            AddCalibrationCheckIcon(root, accent, new Vector2(17f, 17f));
        }
        else
        {
            AddWarningInfoIcon(root, accent, new Vector2(17f, 17f));
        }
        return root;
    }

    /// <summary>
    /// Picks a pale surface for the accent; the first matching check wins and any other accent
    /// gives white.
    /// </summary>
    private static Color GetNoticeSurfaceColor(Color accent)
    {
        if (ColorsApproximatelyMatch(accent, SuccessColor))
        {
            return new Color32(239, 252, 246, 255);
        }

        if (ColorsApproximatelyMatch(accent, WarningColor))
        {
            return new Color32(255, 248, 232, 255);
        }

        if (ColorsApproximatelyMatch(accent, DangerColor))
        {
            return DangerSurface;
        }

        return Color.white;
    }

    /// <summary>
    /// Compares only RGB, each within 0.01 (about 2.5 of 255), so alpha differences never block a
    /// match.
    /// </summary>
    private static bool ColorsApproximatelyMatch(Color a, Color b)
    {
        return Mathf.Abs(a.r - b.r) < 0.01f &&
            Mathf.Abs(a.g - b.g) < 0.01f &&
            Mathf.Abs(a.b - b.b) < 0.01f;
    }

    /// <summary>
    /// Flat button with color-tint states; primary uses SelectedColor with white text, otherwise
    /// MutedSurface with TextPrimary text.
    /// </summary>
    private Button CreateSmallButton(RectTransform parent, string name, string label, Vector2 position, Vector2 size, bool primary)
    {
        RectTransform root = CreateRect(name, parent, size, position);
        Image image = root.gameObject.AddComponent<Image>();
        image.color = primary ? SelectedColor : MutedSurface;
        image.raycastTarget = true;

        Button button = root.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.transition = Selectable.Transition.ColorTint;
        // ColorBlock is a struct, so the edited copy must be assigned back to button.colors to
        // take effect.
        ColorBlock colors = button.colors;
        // normalColor copies the fill just set, so the resting state uses the same color as the
        // image.
        colors.normalColor = image.color;
        colors.highlightedColor = primary ? new Color32(42, 45, 66, 255) : new Color32(235, 237, 244, 255);
        colors.pressedColor = primary ? new Color32(20, 22, 34, 255) : new Color32(222, 225, 235, 255);
        button.colors = colors;

        TMP_Text text = CreateText("Button Label", root, label, 13f, primary ? Color.white : TextPrimary, FontStyles.Normal, DesktopTypographyWeight.Medium);
        // The label fills the whole button and is centered on both axes.
        SetTopLeft(text.rectTransform, size.x, size.y, 0f, 0f);
        text.alignment = TextAlignmentOptions.Center;
        return button;
    }

    /// <summary>
    /// Square 32x32 icon button with a rounded outline; it has no label, so callers add the icon.
    /// </summary>
    private Button CreateSocialButton(RectTransform parent, string name, Vector2 position)
    {
        RectTransform root = CreateRect(name, parent, new Vector2(32f, 32f), position);
        MPUIKIT.MPImageBasic image = AddRoundedRectImage(root.gameObject, DesktopPreferencesRootBackground, 4f, true);
        image.OutlineWidth = 1f;
        image.OutlineColor = ActionRowBorder;
        image.raycastTarget = true;

        Button button = root.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.transition = Selectable.Transition.ColorTint;
        // The edited ColorBlock copy is written back below, as for the small button.
        ColorBlock colors = button.colors;
        colors.normalColor = DesktopPreferencesRootBackground;
        colors.highlightedColor = MutedSurface;
        colors.pressedColor = BorderColor;
        // Selected uses the hover color, so after a click the button keeps the hover look until
        // focus moves.
        colors.selectedColor = MutedSurface;
        button.colors = colors;
        return button;
    }
}
