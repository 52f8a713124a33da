/*
 * Drives one clickable navigation zone. In gameplay it shows an arrow icon, or the arrow glyph as
 * text when there is no icon; in debug mode it shows a text label instead. Its opacity depends on
 * whether the zone is available and hovered. Configure supplies the images, texts, callbacks and
 * drag threshold, and it must run before the zone accepts clicks, since until then the zone counts
 * as unavailable. A press that stays within the threshold and is released with the same button
 * becomes one click callback, while enter, exit and disable report hover changes.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

internal sealed class TaltelioTrailNavigationZoneVisual : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    private Image background;
    private Image icon;
    private TMP_Text label;
    private string gameplayGlyph;
    private string debugLabel;
    private bool debugMode;
    private bool available;
    private bool hovering;
    private bool pointerDown;
    private bool pointerDragged;
    private float dragThresholdPixels;
    private PointerEventData.InputButton pointerDownButton;
    private Vector2 pointerDownPosition;
    private Action<bool> hoverChanged;
    private Action<PointerEventData.InputButton> clicked;

    public void Configure(
        Image backgroundImage,
        Image iconImage,
        TMP_Text labelText,
        string gameplayArrow,
        string debugText,
        bool showDebug,
        bool isAvailable,
        float clickDragThresholdPixels,
        Action<bool> hoverHandler,
        Action<PointerEventData.InputButton> clickHandler)
    {
        background = backgroundImage;
        icon = iconImage;
        label = labelText;
        gameplayGlyph = gameplayArrow;
        debugLabel = debugText;
        debugMode = showDebug;
        available = isAvailable;
        // Kept at 1 pixel or more, so a zero or negative setting does not turn any tiny movement
        // into a drag.
        dragThresholdPixels = Mathf.Max(1f, clickDragThresholdPixels);
        hoverChanged = hoverHandler;
        clicked = clickHandler;
        UpdateVisual();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovering = true;
        hoverChanged?.Invoke(true);
        UpdateVisual();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovering = false;
        hoverChanged?.Invoke(false);
        UpdateVisual();
    }

    /// <summary>
    /// Reports the end of hover when the zone is disabled mid-hover, so the listener is not left in
    /// a hovered state. Visuals are not refreshed here.
    /// </summary>
    private void OnDisable()
    {
        if (!hovering)
        {
            return;
        }

        hovering = false;
        hoverChanged?.Invoke(false);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (!available)
        {
            return;
        }

        pointerDown = true;
        pointerDragged = false;
        pointerDownButton = eventData.button;
        pointerDownPosition = eventData.position;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!pointerDown)
        {
            return;
        }

        // Example: with an 8 pixel threshold, moving from (100, 100) to (106, 106) covers about
        // 8.49 pixels and marks a drag. The flag then stays set until release, even if the pointer
        // comes back.
        if ((eventData.position - pointerDownPosition).magnitude > dragThresholdPixels)
        {
            pointerDragged = true;
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // A click needs the press to have started here while available, no drag, and the same
        // button as the press.
        if (pointerDown
            && !pointerDragged
            && eventData.button == pointerDownButton
            && available)
        {
            clicked?.Invoke(eventData.button);
        }

        pointerDown = false;
        pointerDragged = false;
    }

    private void UpdateVisual()
    {
        float labelAlpha;
        float iconAlpha;
        float backgroundAlpha;

        if (debugMode)
        {
            labelAlpha = available ? (hovering ? 1f : 0.82f) : 0.34f;
            iconAlpha = 0f;
            backgroundAlpha = available ? (hovering ? 0.26f : 0.16f) : 0.08f;
        }
        else
        {
            iconAlpha = available ? (hovering ? 0.86f : 0.28f) : 0.08f;
            labelAlpha = icon != null ? 0f : iconAlpha;
            backgroundAlpha = available && hovering ? 0.08f : 0f;
        }

        if (background != null)
        {
            background.color = new Color(1f, 1f, 1f, backgroundAlpha);
            // The background stays a raycast target even at alpha 0, so the invisible zone still
            // catches pointer events. The icon and label are excluded so they never block it.
            background.raycastTarget = true;
        }

        if (icon != null)
        {
            icon.enabled = !debugMode;
            icon.color = new Color(1f, 1f, 1f, iconAlpha);
            icon.raycastTarget = false;
            icon.preserveAspect = true;
        }

        if (label != null)
        {
            label.text = debugMode ? debugLabel : gameplayGlyph;
            label.fontSize = debugMode ? 24f : 56f;
            label.alignment = TextAlignmentOptions.Center;
            label.color = new Color(1f, 1f, 1f, labelAlpha);
            label.raycastTarget = false;
        }
    }
}
