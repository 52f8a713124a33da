/*
 * Supplies shared building blocks for the mobile flow controller: a palette and layout helpers for
 * the nested preferences view, text resolvers that turn device and preference state into display
 * strings, two procedurally drawn UI icons, an immutable assembly-guide slide record, and the
 * enums that name pages and options. Layout helpers place rectangles created under a parent in
 * top-left coordinates, measured downward, inside a lane whose width comes from the canvas or
 * screen. Device strings fall back from live status to the connection manager to saved
 * preferences. Each icon rebuilds its mesh from an 18-unit design grid scaled to its own rect.
 */
using System;
using System.Collections.Generic;
using SELDEREX;
using SELDEREX.API;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public partial class MainMobileFlowController : MonoBehaviour
{
    private sealed partial class MobilePreferencesRuntimeView
    {
        /// <summary>
        /// Being static readonly, this flag stays false for the life of the process; only editing
        /// the value here changes it.
        /// </summary>
        private static readonly bool AppUpdatesUiEnabled = false;
        /// <summary>
        /// Colors are written as 0–255 Color32 bytes and converted implicitly to Color, so each
        /// channel becomes byte/255.
        /// </summary>
        private static readonly Color SurfaceColor = Color.white;
        private static readonly Color TextPrimaryColor = new Color32(30, 32, 48, 255);
        private static readonly Color TextSecondaryColor = new Color32(111, 118, 140, 255);
        private static readonly Color TextTertiaryColor = new Color32(152, 159, 182, 255);
        private static readonly Color SocialIconColor = new Color32(154, 161, 184, 255);
        private static readonly Color BorderColor = new Color32(226, 229, 238, 255);
        private static readonly Color ControlBorderColor = new Color32(210, 214, 228, 255);
        private static readonly Color AccentColor = new Color32(155, 124, 255, 255);
        private static readonly Color AccentSoftColor = new Color32(238, 232, 255, 255);
        private static readonly Color SeveritySelectedColor = new Color32(182, 156, 255, 255);
        private static readonly Color SystemInfoBorderColor = new Color32(224, 214, 255, 255);
        private static readonly Color SuccessFillColor = new Color32(232, 246, 239, 255);
        private static readonly Color SuccessBorderColor = new Color32(207, 235, 221, 255);
        private static readonly Color SuccessTextColor = new Color32(49, 151, 103, 255);
        private static readonly Color FirmwareUpdateBadgeFillColor = new Color32(255, 244, 229, 255);
        private static readonly Color FirmwareUpdateBadgeTextColor = new Color32(255, 159, 28, 255);
        private static readonly Color FirmwareErrorBadgeFillColor = new Color32(253, 236, 236, 255);
        private static readonly Color FirmwareErrorBadgeTextColor = new Color32(225, 45, 45, 255);
        private static readonly Color FirmwareUpdateBorderColor = new Color32(255, 227, 191, 255);
        private static readonly Color FirmwareUpdateButtonColor = new Color32(155, 124, 255, 255);
        private static readonly Color InfoSoftColor = new Color32(238, 243, 255, 255);
        private static readonly Color WarningSoftColor = new Color32(255, 247, 229, 255);
        private static readonly Color DangerSoftColor = new Color32(253, 236, 236, 255);
        private static readonly Color DangerTextColor = new Color32(203, 54, 54, 255);
        private static readonly Color NotificationSoftColor = new Color32(253, 236, 236, 255);
        private static readonly Color NotificationIconColor = new Color32(239, 68, 68, 255);
        private static readonly Color PrivacySoftColor = new Color32(232, 246, 239, 255);
        private static readonly Color PrivacyIconColor = new Color32(47, 163, 107, 255);
        private static readonly Color NeutralSoftColor = new Color32(242, 243, 247, 255);
        /// <summary>
        /// Keyed by the bare resource name, without the prefix. Null results are stored too, so a
        /// missing sprite hits Resources.Load only once. The cache is static, shared by every view
        /// instance, and is never cleared here.
        /// </summary>
        private static readonly Dictionary<string, Sprite> PreferencesIconSpriteCache = new Dictionary<string, Sprite>();
        private enum MobileFeedbackSeverity
        {
            Low,
            Medium,
            High,
            Critical
        }

        private enum MobileFeedbackType
        {
            Bug,
            Feature,
            Feedback,
            Compliment
        }

        /// <summary>
        /// Groups the references to the three labels that make up one firmware history row.
        /// </summary>
        private sealed class FirmwareHistoryRowBinding
        {
            public TMP_Text versionText;
            public TMP_Text detailText;
            public TMP_Text dateText;
        }

        /// <summary>
        /// Does nothing when the rect is null or has no MPImageBasic; it never adds that component.
        /// </summary>
        private static void SetOutline(RectTransform rect, Color color, float width = 1f)
        {
            var shape = rect != null ? rect.GetComponent<MPUIKIT.MPImageBasic>() : null;
            if (shape == null)
            {
                return;
            }

            shape.OutlineColor = color;
            shape.OutlineWidth = width;
        }

        /// <summary>
        /// Reuses an existing Button or adds one, and makes sure something on the object can
        /// receive taps. Calling it again replaces the click handler instead of stacking a second
        /// one. The rect must not be null, because its gameObject is dereferenced immediately.
        /// </summary>
        private static Button AddButton(RectTransform rect, UnityAction action)
        {
            var button = rect.gameObject.GetComponent<Button>();
            if (button == null)
            {
                button = rect.gameObject.AddComponent<Button>();
            }

            var raycastTarget = rect.GetComponent<Graphic>();
            if (raycastTarget == null)
            {
                var image = rect.gameObject.AddComponent<Image>();
                // Alpha 0 keeps the hit area invisible while it still catches raycasts, so a bare
                // container can act as a button.
                image.color = new Color(1f, 1f, 1f, 0f);
                image.raycastTarget = true;
                raycastTarget = image;
            }
            else
            {
                raycastTarget.raycastTarget = true;
            }

            // With transition None the button never tints its target graphic, so the card keeps
            // the colors it was drawn with.
            button.transition = Selectable.Transition.None;
            button.targetGraphic = raycastTarget;
            // RemoveAllListeners clears only listeners added from code; persistent inspector
            // listeners remain.
            button.onClick.RemoveAllListeners();
            if (action != null)
            {
                button.onClick.AddListener(action);
            }

            return button;
        }

        /// <summary>
        /// The object name is derived from the label text, and the label is a fixed 16 units tall
        /// across the full content width. Text that is too long is cut with an ellipsis rather than
        /// wrapped.
        /// </summary>
        private void AddSectionLabel(Transform parent, float x, float y, string text)
        {
            var rect = CreateUiRect(text + " Label", parent);
            SetTopLeft(rect, x, y, contentWidth, 16f);
            var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = 11f;
            label.fontStyle = FontStyles.Bold;
            label.color = TextTertiaryColor;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.raycastTarget = false;
        }

        /// <summary>
        /// Starts 52 units in from the left and sets the width to contentWidth minus 52, floored at
        /// 1, so a narrow lane such as 40 gives a 1-unit line instead of a negative width.
        /// </summary>
        private void AddDivider(Transform parent, float y)
        {
            var rect = CreateUiRect("Divider", parent);
            SetTopLeft(rect, 52f, y, Mathf.Max(1f, contentWidth - 52f), 1f);
            var image = rect.gameObject.AddComponent<Image>();
            image.color = BorderColor;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Spans the whole content width, with a literal color that matches ControlBorderColor's
        /// components.
        /// </summary>
        private void AddFullWidthDivider(Transform parent, float y)
        {
            var rect = CreateUiRect("Divider", parent);
            SetTopLeft(rect, 0f, y, contentWidth, 1f);
            var image = rect.gameObject.AddComponent<Image>();
            image.color = new Color32(210, 214, 228, 255);
            image.raycastTarget = false;
        }

        /// <summary>
        /// Returns null when the sprite is used and the TMP label only in the text fallback, so
        /// callers must null-check before styling the result.
        /// </summary>
        private TMP_Text AddChevron(Transform parent, float x, float y, Color color)
        {
            var chevronSprite = owner.ResolveChevronForwardSprite();
            if (chevronSprite != null)
            {
                var imageRect = CreateUiRect("Chevron", parent);
                SetTopLeft(imageRect, x, y, 16f, 16f);
                var image = imageRect.gameObject.AddComponent<Image>();
                image.sprite = chevronSprite;
                image.preserveAspect = true;
                image.color = color;
                image.raycastTarget = false;
                return null;
            }

            var text = AddText(parent, "Chevron", ">", x, y, 16f, FirmwareBulletMinHeight, 16f, color, MobileTypographyWeight.SemiBold);
            text.alignment = TextAlignmentOptions.Center;
            return text;
        }

        /// <summary>
        /// Uses the same sprite as the forward chevron, rotated: +90° on z (counter-clockwise) when
        /// expanded and -90° when collapsed, matching the ^ / v text fallback.
        /// </summary>
        private void AddDisclosureChevron(Transform parent, float x, float y, Color color, bool expanded)
        {
            var chevronSprite = owner.ResolveChevronForwardSprite();
            if (chevronSprite != null)
            {
                var imageRect = CreateUiRect("Disclosure Chevron", parent);
                SetTopLeft(imageRect, x, y, 16f, 16f);
                // SetTopLeft leaves a top-left pivot, so the pivot is moved to the center and the
                // anchored position is shifted by half the 16-unit box. The rotation then turns
                // the icon in place; for example x=300, y=20 gives a center at (308, -28).
                imageRect.pivot = new Vector2(0.5f, 0.5f);
                imageRect.anchoredPosition = new Vector2(x + 8f, -(y + 8f));
                imageRect.localEulerAngles = new Vector3(0f, 0f, expanded ? 90f : -90f);
                var image = imageRect.gameObject.AddComponent<Image>();
                image.sprite = chevronSprite;
                image.preserveAspect = true;
                image.color = color;
                image.raycastTarget = false;
                return;
            }

            var text = AddText(parent, "Disclosure Chevron", expanded ? "^" : "v", x, y, 16f, FirmwareBulletMinHeight, 14f, color, MobileTypographyWeight.SemiBold);
            text.alignment = TextAlignmentOptions.Center;
        }

        /// <summary>
        /// Walks the children backwards so the indexes still to be visited stay valid.
        /// </summary>
        private static void ClearChildren(Transform parent)
        {
            if (parent == null)
            {
                return;
            }

            for (var i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i).gameObject;
                // Destroy is deferred to the end of the frame, so each child is deactivated first
                // to hide it at once. Until then the parent still counts it in childCount.
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        /// <summary>
        /// Blank names return null without touching the cache. Any other name is loaded once from
        /// Resources under the shared prefix, and the result is remembered whether or not a sprite
        /// was found.
        /// </summary>
        private static Sprite LoadPreferencesIconSprite(string resourceName)
        {
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                return null;
            }

            if (PreferencesIconSpriteCache.TryGetValue(resourceName, out var cachedSprite))
            {
                return cachedSprite;
            }

            var sprite = Resources.Load<Sprite>(PreferencesIconResourcePrefix + resourceName);
            PreferencesIconSpriteCache[resourceName] = sprite;
            return sprite;
        }

        private static void StretchToFill(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.localScale = Vector3.one;
        }

        /// <summary>
        /// Pins the anchors and pivot to the parent's top-left corner. y is a downward distance, so
        /// it is negated for Unity's upward axis; for example x=16, y=40 gives anchoredPosition
        /// (16, -40).
        /// </summary>
        private static void SetTopLeft(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Tries, in order: the rect's own laid-out width, its parent's width, then the screen
        /// width divided by the canvas scale factor. A width of 1 or less is treated as not yet
        /// laid out. The result is never smaller than PageWidth; for example a 1170-pixel screen at
        /// scale 3 yields max(PageWidth, 390).
        /// </summary>
        private static float ResolveFullScreenLocalWidth(RectTransform rect)
        {
            if (rect != null && rect.rect.width > 1f)
            {
                return Mathf.Max(PageWidth, rect.rect.width);
            }

            if (rect != null && rect.parent is RectTransform parentRect && parentRect.rect.width > 1f)
            {
                return Mathf.Max(PageWidth, parentRect.rect.width);
            }

            var canvas = rect != null ? rect.GetComponentInParent<Canvas>() : null;
            // A missing canvas or a zero scale factor would make the division meaningless, so the
            // design width is returned instead.
            if (canvas == null || canvas.scaleFactor <= Mathf.Epsilon)
            {
                return PageWidth;
            }

            return Mathf.Max(PageWidth, Screen.width / canvas.scaleFactor);
        }

        /// <summary>
        /// Scales the 16-unit side margin and the 343-unit design content width in proportion to
        /// the page, clamping the margin to 12–24. It keeps whichever is narrower, the scaled
        /// design width or the page minus both margins. At a page width equal to PageWidth, the
        /// margin is 16 and the lane is min(343, PageWidth - 32), held between 300 and the page
        /// width.
        /// </summary>
        private static float ResolveContentLaneWidth(float localPageWidth)
        {
            var resolvedPageWidth = Mathf.Max(PageWidth, localPageWidth);
            var horizontalMargin = Mathf.Clamp(resolvedPageWidth * 16f / PageWidth, 12f, 24f);
            var figmaContentWidth = resolvedPageWidth * 343f / PageWidth;
            var availableContentWidth = resolvedPageWidth - horizontalMargin * 2f;
            return Mathf.Clamp(Mathf.Min(figmaContentWidth, availableContentWidth), 300f, resolvedPageWidth);
        }

        /// <summary>
        /// Unlike the width resolver, this one never reads the rect's own layout. It uses only the
        /// screen height over the canvas scale, and never returns less than the design frame
        /// height.
        /// </summary>
        private static float ResolveFullScreenLocalHeight(RectTransform rect)
        {
            var canvas = rect != null ? rect.GetComponentInParent<Canvas>() : null;
            if (canvas == null || canvas.scaleFactor <= Mathf.Epsilon)
            {
                return FigmaPreferencesFrameHeight;
            }

            return Mathf.Max(FigmaPreferencesFrameHeight, Screen.height / canvas.scaleFactor);
        }

        /// <summary>
        /// A null label is ignored and a null string becomes empty, so callers can pass unchecked
        /// status fields.
        /// </summary>
        private static void SetText(TMP_Text label, string text)
        {
            if (label != null)
            {
                label.text = text ?? string.Empty;
            }
        }

        /// <summary>
        /// Priority order: the live status name, then the connection manager's name, then the saved
        /// connection's display name, then the fallback constant. A source counts only if
        /// IsMeaningful accepts it, so "ERROR" or "--" falls through to the next one. The winner is
        /// trimmed.
        /// </summary>
        private static string ResolveDeviceName(QuariraPreferencesService preferences, ConnectionManager manager, DeviceStatus status)
        {
            if (status != null && IsMeaningful(status.deviceName))
            {
                return status.deviceName.Trim();
            }

            if (manager != null && IsMeaningful(manager.GetDeviceName()))
            {
                return manager.GetDeviceName().Trim();
            }

            var savedName = preferences != null ? preferences.BuildSavedConnectionDisplayName() : string.Empty;
            if (!IsMeaningful(savedName))
            {
                return EmptyDeviceNameFallback;
            }

            return savedName.Trim();
        }

        /// <summary>
        /// Every connected state other than Serial is labelled "Bluetooth 5.0"; there is no
        /// separate label for other transports.
        /// </summary>
        private static string ResolveTransportText(ConnectionManager manager)
        {
            if (manager == null || !manager.isConnected)
            {
                return "Not connected";
            }

            return manager.deviceState == DeviceState.Serial ? "Serial" : "Bluetooth 5.0";
        }

        /// <summary>
        /// Falls back to "--", which FormatFirmwareVersion and IsMeaningful both treat as "no
        /// value".
        /// </summary>
        private static string ResolveFirmwareText(DeviceStatus status)
        {
            return status != null && IsValidFirmwareVersion(status.firmwareVersion)
                ? status.firmwareVersion.Trim()
                : "--";
        }

        /// <summary>
        /// Adds a "v" prefix only when one is missing, compared case-insensitively: "1.2.3" becomes
        /// "v1.2.3", while "V1.2" is left as it is.
        /// </summary>
        private static string FormatFirmwareVersion(string firmware)
        {
            if (!IsMeaningful(firmware) || firmware == "--")
            {
                return "--";
            }

            var normalized = firmware.Trim();
            return normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? normalized : "v" + normalized;
        }

        /// <summary>
        /// Shows "Not reported" whenever the device is disconnected, even if the status object
        /// still holds an older version string.
        /// </summary>
        private static string ResolveDeviceVersionText(DeviceStatus status, bool connected)
        {
            if (!connected || status == null || !IsMeaningful(status.deviceVersion))
            {
                return "Not reported";
            }

            return status.deviceVersion.Trim();
        }

        /// <summary>
        /// Follows the same rule as the version: the serial is hidden when disconnected and is
        /// trimmed when it is shown.
        /// </summary>
        private static string ResolveSerialText(DeviceStatus status, bool connected)
        {
            if (!connected || status == null || !IsMeaningful(status.deviceSerial))
            {
                return "Not reported";
            }

            return status.deviceSerial.Trim();
        }

        /// <summary>
        /// Chooses between no saved connection, a saved connection with a usable name, and a saved
        /// connection whose name fails IsMeaningful.
        /// </summary>
        private static string BuildDisconnectedDetail(QuariraPreferencesService preferences)
        {
            if (preferences == null || !preferences.HasSavedConnection())
            {
                return "No Quarira connected";
            }

            var savedName = preferences.BuildSavedConnectionDisplayName();
            return IsMeaningful(savedName)
                ? "Last connection: " + savedName
                : "Saved Quarira available";
        }

        /// <summary>
        /// Separates three cases: preferences missing, auto-reconnect off, and auto-reconnect on.
        /// Only the last case reads the preferred-device summary, falling back to generic text when
        /// the summary is not meaningful.
        /// </summary>
        private static string BuildAutoReconnectDetail(QuariraPreferencesService preferences)
        {
            if (preferences == null)
            {
                return "Reconnect setting unavailable";
            }

            if (!preferences.AutoReconnectEnabled)
            {
                return "Manual reconnect";
            }

            var preferredDevice = preferences.BuildPreferredConnectionSummary();
            return IsMeaningful(preferredDevice)
                ? "Reconnects to " + preferredDevice
                : "Reconnects to saved Quarira";
        }

        /// <summary>
        /// The timeout wording comes from the preferences service; a missing service reads the same
        /// as a disabled timer.
        /// </summary>
        private static string BuildSleepHelperText(QuariraPreferencesService preferences)
        {
            return preferences != null && preferences.SleepTimerEnabled
                ? "Device will sleep after " + preferences.BuildSleepTimeoutSummary() + " of inactivity and wake on Bluetooth activity."
                : "Auto Sleep is off. Turn it on to put the device to sleep when idle.";
        }

        /// <summary>
        /// Rejects the placeholder strings that the resolvers above produce, such as "Not
        /// reported", so resolved text can be tested for real data. Also rejects everything
        /// IsMeaningful rejects.
        /// </summary>
        private static bool IsReportedDeviceInfo(string value)
        {
            if (!IsMeaningful(value))
            {
                return false;
            }

            var normalized = value.Trim();
            return !string.Equals(normalized, "Not reported", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized, "Not recorded", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized, "Unknown", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims and compares case-insensitively, so " error " and "--" both count as empty
        /// alongside null or whitespace.
        /// </summary>
        private static bool IsMeaningful(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var normalized = value.Trim();
            return !string.Equals(normalized, "ERROR", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized, "--", StringComparison.OrdinalIgnoreCase);
        }
    }

    private enum PhoneSettingIconKind
    {
        BluetoothOff,
        LocationOff
    }

    /// <summary>
    /// Draws a slashed Bluetooth or location glyph as mesh quads, in an 18-unit design grid scaled
    /// to the rect's shorter side. Kind is a plain field, so assigning it does not mark the mesh
    /// dirty by itself.
    /// </summary>
    private sealed class PhoneSettingIconGraphic : MaskableGraphic
    {
        public PhoneSettingIconKind Kind;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            var rect = GetPixelAdjustedRect();
            // For example, a 36×24 rect gives a scale of 24/18 ≈ 1.33, so the glyph stays square
            // and centered.
            var scale = Mathf.Min(rect.width, rect.height) / 18f;
            if (scale <= 0f)
            {
                return;
            }

            var center = rect.center;
            var vertexColor = (Color32)color;
            // Stroke width grows with the scale but never drops below 1 unit, so small icons keep
            // visible lines.
            var stroke = Mathf.Max(1f, 1.6f * scale);

            if (Kind == PhoneSettingIconKind.BluetoothOff)
            {
                // Traces the stem from bottom to top, then the two right-hand loops, ending back
                // at the bottom point.
                AddPolyline(
                    vh,
                    center,
                    scale,
                    stroke,
                    vertexColor,
                    new Vector2(0f, -7f),
                    new Vector2(0f, 7f),
                    new Vector2(5f, 2f),
                    new Vector2(0f, 0f),
                    new Vector2(5f, -2f),
                    new Vector2(0f, -7f));
            }
            else
            {
                // Outlines a pin shape with its tip at the bottom; the filled dot sits 2 units
                // above center.
                AddPolyline(
                    vh,
                    center,
                    scale,
                    stroke,
                    vertexColor,
                    new Vector2(0f, -7f),
                    new Vector2(-4.5f, -1.5f),
                    new Vector2(-4.8f, 3f),
                    new Vector2(-2.5f, 6f),
                    new Vector2(0f, 7.2f),
                    new Vector2(2.5f, 6f),
                    new Vector2(4.8f, 3f),
                    new Vector2(4.5f, -1.5f),
                    new Vector2(0f, -7f));
                AddCircle(vh, center + new Vector2(0f, 2f) * scale, 1.8f * scale, vertexColor);
            }

            // The diagonal slash from upper-left to lower-right is drawn for both kinds, on top of
            // the glyph.
            AddLine(vh, center + new Vector2(-6.5f, 6.5f) * scale, center + new Vector2(6.5f, -6.5f) * scale, stroke, vertexColor);
        }

        /// <summary>
        /// N points give N-1 segments, each a separate quad, so joints overlap instead of being
        /// mitred. Fewer than two points draws nothing.
        /// </summary>
        private static void AddPolyline(VertexHelper vh, Vector2 center, float scale, float thickness, Color32 color, params Vector2[] points)
        {
            if (points == null || points.Length < 2)
            {
                return;
            }

            for (var i = 0; i < points.Length - 1; i++)
            {
                AddLine(vh, center + points[i] * scale, center + points[i + 1] * scale, thickness, color);
            }
        }

        /// <summary>
        /// Builds a triangle fan from a center vertex plus segments+1 rim vertices. The last rim
        /// vertex repeats the first angle to close the circle, so 14 segments add 16 vertices and
        /// 14 triangles.
        /// </summary>
        private static void AddCircle(VertexHelper vh, Vector2 center, float radius, Color32 color)
        {
            const int segments = 14;
            var startIndex = vh.currentVertCount;
            vh.AddVert(center, color, Vector2.zero);
            for (var i = 0; i <= segments; i++)
            {
                var angle = Mathf.PI * 2f * i / segments;
                var point = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                vh.AddVert(point, color, Vector2.zero);
                if (i > 0)
                {
                    vh.AddTriangle(startIndex, startIndex + i, startIndex + i + 1);
                }
            }
        }

        /// <summary>
        /// Offsets both endpoints by half the thickness along the perpendicular and joins them as
        /// two triangles. Segments with a squared length of 0.0001 or less are skipped, because
        /// normalizing them would give a meaningless direction.
        /// </summary>
        private static void AddLine(VertexHelper vh, Vector2 start, Vector2 end, float thickness, Color32 color)
        {
            var direction = end - start;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            direction.Normalize();
            var normal = new Vector2(-direction.y, direction.x) * (thickness * 0.5f);
            var startIndex = vh.currentVertCount;
            vh.AddVert(start - normal, color, Vector2.zero);
            vh.AddVert(start + normal, color, Vector2.zero);
            vh.AddVert(end + normal, color, Vector2.zero);
            vh.AddVert(end - normal, color, Vector2.zero);
            vh.AddTriangle(startIndex, startIndex + 1, startIndex + 2);
            vh.AddTriangle(startIndex + 2, startIndex + 3, startIndex);
        }
    }

    /// <summary>
    /// Draws the bell in the same 18-unit grid as the phone-setting icon, using its own copies of
    /// the polyline and line helpers and a slightly thinner stroke.
    /// </summary>
    private sealed class BellIconGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            var rect = GetPixelAdjustedRect();
            var scale = Mathf.Min(rect.width, rect.height) / 18f;
            if (scale <= 0f)
            {
                return;
            }

            var center = rect.center;
            var vertexColor = (Color32)color;
            var stroke = Mathf.Max(1f, 1.5f * scale);

            // In order: the short top stem, the dome, the flared lower body, then the clapper line
            // below it.
            AddPolyline(vh, center, scale, stroke, vertexColor,
                new Vector2(0f, 8f), new Vector2(0f, 10f));
            AddPolyline(vh, center, scale, stroke, vertexColor,
                new Vector2(-4.5f, 1.5f), new Vector2(-4.5f, 5f), new Vector2(-2.5f, 7.5f),
                new Vector2(0f, 8.5f), new Vector2(2.5f, 7.5f), new Vector2(4.5f, 5f), new Vector2(4.5f, 1.5f));
            AddPolyline(vh, center, scale, stroke, vertexColor,
                new Vector2(-4.5f, 1.5f), new Vector2(-6.5f, -4.5f), new Vector2(6.5f, -4.5f), new Vector2(4.5f, 1.5f));
            AddPolyline(vh, center, scale, stroke, vertexColor,
                new Vector2(-2f, -6.5f), new Vector2(2f, -6.5f));
        }

        private static void AddPolyline(VertexHelper vh, Vector2 center, float scale, float thickness, Color32 color, params Vector2[] points)
        {
            if (points == null || points.Length < 2)
            {
                return;
            }

            for (var i = 0; i < points.Length - 1; i++)
            {
                AddLine(vh, center + points[i] * scale, center + points[i + 1] * scale, thickness, color);
            }
        }

        private static void AddLine(VertexHelper vh, Vector2 start, Vector2 end, float thickness, Color32 color)
        {
            var direction = end - start;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            direction.Normalize();
            var normal = new Vector2(-direction.y, direction.x) * (thickness * 0.5f);
            var startIndex = vh.currentVertCount;
            vh.AddVert(start - normal, color, Vector2.zero);
            vh.AddVert(start + normal, color, Vector2.zero);
            vh.AddVert(end + normal, color, Vector2.zero);
            vh.AddVert(end - normal, color, Vector2.zero);
            vh.AddTriangle(startIndex, startIndex + 1, startIndex + 2);
            vh.AddTriangle(startIndex + 2, startIndex + 3, startIndex);
        }
    }

    /// <summary>
    /// Immutable description of one guide page; every value is fixed at construction.
    /// </summary>
    private sealed class MobileAssemblyGuideSlide
    {
        public readonly string title;
        public readonly string subtitle;
        public readonly string imageResource;
        public readonly string body;
        public readonly float bodyHeight;
        public readonly int dotIndex;
        public readonly bool showSwipeTip;
        public readonly bool mediaVisible;
        public readonly Vector2 imageSize;
        public readonly Vector2 imageOffset;
        public readonly MobileAssemblyGuideBodyLayout bodyLayout;
        public readonly string videoResource;

        public MobileAssemblyGuideSlide(
            string title,
            string subtitle,
            string imageResource,
            string body,
            float bodyHeight,
            int dotIndex,
            bool showSwipeTip,
            bool mediaVisible,
            Vector2 imageSize,
            Vector2 imageOffset,
            MobileAssemblyGuideBodyLayout bodyLayout = MobileAssemblyGuideBodyLayout.StandardText,
            string videoResource = null)
        {
            this.title = title;
            this.subtitle = subtitle;
            this.imageResource = imageResource;
            this.body = body;
            this.bodyHeight = bodyHeight;
            this.dotIndex = dotIndex;
            this.showSwipeTip = showSwipeTip;
            this.mediaVisible = mediaVisible;
            this.imageSize = imageSize;
            this.imageOffset = imageOffset;
            this.bodyLayout = bodyLayout;
            // A blank video resource falls back to the image resource, so the two names agree
            // unless a separate video is given.
            this.videoResource = string.IsNullOrWhiteSpace(videoResource) ? imageResource : videoResource;
        }
    }

    private enum MobileTypographyWeight
    {
        Regular,
        Medium,
        SemiBold,
        Bold
    }

    private enum MobileAssemblyGuideBodyLayout
    {
        StandardText,
        OrderedList,
        RecommendationList
    }

    private enum MobileAppPreferencesAnchor
    {
        AppUpdates,
        General,
        Notifications,
        PrivacyData,
        SendFeedback
    }

    /// <summary>
    /// Values follow declaration order, so inserting or reordering members changes the integer
    /// behind each page.
    /// </summary>
    private enum Page
    {
        Home,
        ScentLab,
        Preferences,
        DeviceSettings,
        AppPreferences,
        LogoStart,
        LogoEnd,
        Welcome,
        AssemblyGuide,
        PairingStart,
        PermissionsCheck,
        PermissionsPrompt,
        PermissionsCheckError,
        BluetoothOff,
        LocationOff,
        PairingFailed,
        Scanning,
        Pairing,
        DeviceSelect,
        Connected,
        NotificationPermission,
        NotificationsPrompt,
        PhoneChecksUpdates,
        MobileUpdateAvailable,
        MobileUpdateDownloading,
        MobileUpdateUpdating,
        MobileUpdateComplete,
        MobileFirmwareRestarting,
        MobileNoInternet,
        MobileUpdateFailed,
        AlmostThere,
        CalibrationPositioning,
        CalibrationFlowerCheck,
        CalibrationIntensity,
        AllDone,
        Headset,
        Searching,
        MobileUpToDate,
        PermissionsCheckQuestionOne
    }
}
