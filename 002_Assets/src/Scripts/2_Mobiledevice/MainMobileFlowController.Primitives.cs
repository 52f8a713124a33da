/*
 * Static helpers that build and lay out uGUI elements from code: rect creation and anchoring,
 * layout sizing, MPUIKit shapes, layout groups, activation, scrolling, hit surfaces, fades and
 * progress fills. Most of them return quietly on a null target and reuse a component already
 * present rather than adding a second one.
 */
using System;
using MPUIKIT;
using UnityEngine;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Parents with worldPositionStays false so local values are kept. The new object takes the
    /// parent's layer and starts at unit scale with no rotation.
    /// </summary>
    private static RectTransform CreateUiRect(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rect = go.GetComponent<RectTransform>();
        if (parent != null)
        {
            rect.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
        }

        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
        return rect;
    }

    /// <summary>
    /// Anchors to all four parent edges with zero offsets, so the rect always matches its parent's
    /// size.
    /// </summary>
    private static void StretchToFill(RectTransform rect)
    {
        if (rect == null)
        {
            return;
        }

        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.localScale = Vector3.one;
    }

    /// <summary>
    /// y counts downward from the parent's top edge, hence the negation; x 16, y 40 gives an
    /// anchored position of (16, -40).
    /// </summary>
    private static void PositionTopLeft(RectTransform rect, float x, float y, float width, float height)
    {
        if (rect == null)
        {
            return;
        }

        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }

    private static LayoutElement EnsureLayoutElement(RectTransform rect)
    {
        LayoutElement layout = rect.GetComponent<LayoutElement>();
        return layout != null ? layout : rect.gameObject.AddComponent<LayoutElement>();
    }

    /// <summary>
    /// Equal minimum and preferred heights with zero flexible height stop a layout group from
    /// shrinking or stretching the element. The height is also written to sizeDelta for when no
    /// group controls it.
    /// </summary>
    private static void AddPreferredHeight(RectTransform rect, float height)
    {
        if (rect == null)
        {
            return;
        }

        LayoutElement layout = EnsureLayoutElement(rect);
        layout.minHeight = height;
        layout.preferredHeight = height;
        layout.flexibleHeight = 0f;
        rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
    }

    /// <summary>
    /// Same as AddPreferredHeight, applied to both width and height.
    /// </summary>
    private static void AddPreferredSize(RectTransform rect, float width, float height)
    {
        if (rect == null)
        {
            return;
        }

        LayoutElement layout = EnsureLayoutElement(rect);
        layout.minWidth = width;
        layout.preferredWidth = width;
        layout.flexibleWidth = 0f;
        layout.minHeight = height;
        layout.preferredHeight = height;
        layout.flexibleHeight = 0f;
        rect.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// Applies the same radius to all four corners.
    /// </summary>
    private static MPImageBasic AddRoundedRectImage(GameObject target, Color color, float radius, bool raycastTarget)
    {
        MPImageBasic image = EnsureShapeImage(target);
        image.Shape = DrawShape.Rectangle;
        image.RectangleCornerRadius = new Vector4(radius, radius, radius, radius);
        image.color = color;
        image.raycastTarget = raycastTarget;
        return image;
    }

    private static MPImageBasic AddCircleImage(GameObject target, Color color, bool raycastTarget = false)
    {
        MPImageBasic image = EnsureShapeImage(target);
        image.Shape = DrawShape.Circle;
        image.CircleFitToRect = true;
        image.color = color;
        image.raycastTarget = raycastTarget;
        return image;
    }

    /// <summary>
    /// Reuses an existing shape image but always zeroes its outline and stroke, which clears any
    /// border set earlier.
    /// </summary>
    private static MPImageBasic EnsureShapeImage(GameObject target)
    {
        MPImageBasic image = target.GetComponent<MPImageBasic>();
        if (image == null)
        {
            image = target.AddComponent<MPImageBasic>();
        }

        image.OutlineWidth = 0f;
        image.StrokeWidth = 0f;
        return image;
    }

    /// <summary>
    /// Stacks children from the top left at full width without stretching them taller. Child
    /// heights are driven only when controlChildHeight is true.
    /// </summary>
    private static void ConfigureVerticalLayout(
        RectTransform rect,
        float spacing,
        int left = 0,
        int right = 0,
        int top = 0,
        int bottom = 0,
        bool controlChildHeight = true)
    {
        if (rect == null)
        {
            return;
        }

        VerticalLayoutGroup layout = rect.GetComponent<VerticalLayoutGroup>();
        if (layout == null)
        {
            layout = rect.gameObject.AddComponent<VerticalLayoutGroup>();
        }

        layout.spacing = spacing;
        layout.padding = new RectOffset(left, right, top, bottom);
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = controlChildHeight;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
    }

    /// <summary>
    /// Centres children at their own preferred sizes, with no forced expansion on either axis.
    /// </summary>
    private static void ConfigureHorizontalLayout(
        RectTransform rect,
        float spacing,
        int left = 0,
        int right = 0,
        int top = 0,
        int bottom = 0)
    {
        if (rect == null)
        {
            return;
        }

        HorizontalLayoutGroup layout = rect.GetComponent<HorizontalLayoutGroup>();
        if (layout == null)
        {
            layout = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
        }

        layout.spacing = spacing;
        layout.padding = new RectOffset(left, right, top, bottom);
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
    }

    /// <summary>
    /// Skips the call when the object is already in the requested state.
    /// </summary>
    private static void SetActive(Component target, bool active)
    {
        if (target == null)
        {
            return;
        }

        if (target.gameObject.activeSelf != active)
        {
            target.gameObject.SetActive(active);
        }
    }

    /// <summary>
    /// Stops momentum before jumping, so leftover velocity cannot pull the view away from the top;
    /// 1 is the top position.
    /// </summary>
    private static void ResetScrollRectToTop(ScrollRect scrollRect)
    {
        if (scrollRect == null)
        {
            return;
        }

        scrollRect.StopMovement();
        scrollRect.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Adds a fully transparent Image when no Graphic exists, so the object receives pointer events
    /// without drawing anything. An existing Graphic is kept and only made a raycast target.
    /// </summary>
    private static void EnsureGraphicRaycastSurface(GameObject target)
    {
        if (target == null)
        {
            return;
        }

        Graphic graphic = target.GetComponent<Graphic>();
        if (graphic == null)
        {
            Image surface = target.AddComponent<Image>();
            surface.color = new Color(1f, 1f, 1f, 0f);
            graphic = surface;
        }

        graphic.raycastTarget = true;
    }

    /// <summary>
    /// Only InvalidOperationException is caught; any other exception still propagates.
    /// </summary>
    private static void TrySetAlphaHitThresholdZero(Image image)
    {
        if (image == null)
        {
            return;
        }

        try
        {
            image.alphaHitTestMinimumThreshold = 0f;
        }
        catch (InvalidOperationException)
        {
            // Unreadable sprite textures reject hit-test thresholds; zero is the default anyway.
        }
    }

    private static CanvasGroup EnsureCanvasGroup(Transform target)
    {
        if (target == null)
        {
            return null;
        }

        CanvasGroup group = target.GetComponent<CanvasGroup>();
        return group != null ? group : target.gameObject.AddComponent<CanvasGroup>();
    }

    private static void SetCanvasGroupAlpha(CanvasGroup group, float alpha)
    {
        if (group == null)
        {
            return;
        }

        group.alpha = Mathf.Clamp01(alpha);
    }

    /// <summary>
    /// Stretches the fill from the track's left edge to the progress fraction; 0.25 fills a quarter
    /// of the width. Values outside 0 to 1 are clamped, and null text gives an empty label.
    /// </summary>
    private static void SetManualProgress(RectTransform fill, TMPro.TMP_Text label, float progress01, string text)
    {
        float progress = Mathf.Clamp01(progress01);
        if (fill != null)
        {
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = new Vector2(progress, 1f);
            fill.offsetMin = Vector2.zero;
            fill.offsetMax = Vector2.zero;
        }

        if (label != null)
        {
            label.text = text ?? string.Empty;
        }
    }

    /// <summary>
    /// Adds at most one looping bar per track.
    /// </summary>
    private static void AttachLoopingProgressBar(RectTransform track)
    {
        if (track == null || track.GetComponent<LoopingProgressBar>() != null)
        {
            return;
        }

        track.gameObject.AddComponent<LoopingProgressBar>();
    }
}
