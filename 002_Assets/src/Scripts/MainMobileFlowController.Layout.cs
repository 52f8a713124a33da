/*
 * Sets up scrolling and layout for the mobile flow's Home page, the cassette and scent detail
 * pages, and the scanning, pairing and select device lists. ConfigureVerticalScrollRect is the
 * shared step: it allows only vertical, clamped scrolling and fills a missing viewport and content
 * from children named exactly "Viewport" and "Content". ConfigureDetectedDeviceListScrollRect
 * wraps a rows container in a masked viewport sized for a fixed number of rows.
 * RefreshDetectedDeviceListLayouts then allows scrolling only when more rows are active than fit.
 * Home content gets a preferred-height fitter and extra bottom padding, and loading bars on the
 * BLE pages are set looping.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Rows are counted only among direct children of the rows container that carry exactly this
    /// name.
    /// </summary>
    private const string DetectedDeviceRowName = "Container Mobile Detected Device";
    private const string DetectedDevicesViewportName = "Detected Devices Viewport";
    /// <summary>
    /// Height of one row, used to size the viewport so a whole number of rows fits.
    /// </summary>
    private const float DetectedDeviceRowHeight = 56f;

    private static void ConfigureVerticalScrollRect(ScrollRect scrollRect)
    {
        if (scrollRect == null)
        {
            return;
        }

        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.inertia = true;
        scrollRect.scrollSensitivity = 24f;
        if (scrollRect.viewport == null)
        {
            // The lookup is by exact name. Content is searched for only under a viewport that was
            // assigned or found.
            scrollRect.viewport = FindDeepExact(scrollRect.transform, "Viewport") as RectTransform;
        }

        if (scrollRect.content == null && scrollRect.viewport != null)
        {
            scrollRect.content = FindDeepExact(scrollRect.viewport, "Content") as RectTransform;
        }
    }

    private void ConfigureHomeScrollRect()
    {
        ConfigureVerticalScrollRect(homeContentScrollRect);
        if (homeContentScrollRect != null && homeContentScrollRect.content == null)
        {
            // Falls back to the serialized root when no "Content" child was found under the
            // viewport.
            homeContentScrollRect.content = homeScrollContentRootRect;
        }
    }

    private void ConfigureCassetteDetailsScrollRect()
    {
        ConfigureVerticalScrollRect(cassetteDetailsScrollRect);
    }

    private void ConfigureScentDetailsScrollRect()
    {
        ConfigureVerticalScrollRect(scentDetailsScrollRect);
    }

    private void EnsureHomeScrollRuntimeLayout()
    {
        if (homeContentScrollRect == null || homeScrollContentRootRect == null)
        {
            return;
        }

        if (homeContentScrollRect.content == null)
        {
            homeContentScrollRect.content = homeScrollContentRootRect;
        }

        ContentSizeFitter fitter = homeScrollContentRootRect.GetComponent<ContentSizeFitter>();
        if (fitter == null)
        {
            fitter = homeScrollContentRootRect.gameObject.AddComponent<ContentSizeFitter>();
        }

        // Preferred vertical size makes the content as tall as its layout, which is what gives the
        // ScrollRect a range to scroll. An existing fitter that already sizes vertically keeps its
        // horizontal mode.
        if (fitter.verticalFit != ContentSizeFitter.FitMode.PreferredSize)
        {
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }
    }

    private void RefreshHomeScrollLayout()
    {
        if (homeScrollContentRootRect == null)
        {
            return;
        }

        // Keep the last Home card clear of the bottom navigation.
        VerticalLayoutGroup contentLayout = homeScrollContentRootRect.GetComponent<VerticalLayoutGroup>();
        if (contentLayout != null)
        {
            // Example: base padding 120 and extra 35.6 give 120 + RoundToInt(35.6) = 156. The
            // padding is written only when it differs, and the rebuild below is requested either
            // way.
            int targetBottomPadding = baseHomeContentBottomPadding + Mathf.RoundToInt(homeContentBottomPaddingExtra);
            if (contentLayout.padding.bottom != targetBottomPadding)
            {
                RectOffset padding = contentLayout.padding;
                padding.bottom = targetBottomPadding;
                contentLayout.padding = padding;
            }
        }

        // Only marks the layout for rebuild, so the new padding and size apply at the next layout
        // pass rather than immediately.
        LayoutRebuilder.MarkLayoutForRebuild(homeScrollContentRootRect);
    }

    private ScrollRect ConfigureDetectedDeviceListScrollRect(Transform page, Transform rowsContainer)
    {
        RectTransform rows = rowsContainer as RectTransform;
        if (page == null || rows == null || rows.parent == null)
        {
            return null;
        }

        // An existing ScrollRect on or above the rows is reused only when it lies inside this
        // page; inactive ones count too. After a first wrap, the new viewport is such a parent, so
        // later calls reuse it instead of wrapping again.
        ScrollRect existing = rows.GetComponentInParent<ScrollRect>(true);
        if (existing != null && existing.transform.IsChildOf(page))
        {
            ConfigureVerticalScrollRect(existing);
            if (existing.content == null)
            {
                existing.content = rows;
            }

            return existing;
        }

        // Wrap the rows in a masked viewport that shows a few rows and scrolls the rest.
        RectTransform viewport = CreateUiRect(DetectedDevicesViewportName, rows.parent);
        // The viewport takes the rows' sibling slot, anchors, pivot and position, so it lands
        // exactly where the rows were.
        viewport.SetSiblingIndex(rows.GetSiblingIndex());
        // Example: with 3 visible rows, spacing 8 and bottom padding 12, the height is 3 × 56 + 2
        // × 8 + 12 = 196.
        float visibleHeight = DetectedDevicesVisibleRowCount * DetectedDeviceRowHeight
            + (DetectedDevicesVisibleRowCount - 1) * DetectedDeviceRowsSpacing
            + DetectedDeviceListBottomPadding;
        viewport.anchorMin = rows.anchorMin;
        viewport.anchorMax = rows.anchorMax;
        viewport.pivot = rows.pivot;
        viewport.anchoredPosition = rows.anchoredPosition;
        viewport.sizeDelta = new Vector2(rows.sizeDelta.x, visibleHeight);
        AddPreferredHeight(viewport, visibleHeight);
        EnsureGraphicRaycastSurface(viewport.gameObject);
        // RectMask2D clips the rows that extend outside the viewport rectangle.
        viewport.gameObject.AddComponent<RectMask2D>();

        // The rows keep their local values while being reparented. They are then pinned to the
        // viewport's top edge and stretched across its width (size x 0), keeping their height so
        // they grow downward.
        rows.SetParent(viewport, false);
        rows.anchorMin = new Vector2(0f, 1f);
        rows.anchorMax = new Vector2(1f, 1f);
        rows.pivot = new Vector2(0.5f, 1f);
        rows.anchoredPosition = Vector2.zero;
        rows.sizeDelta = new Vector2(0f, rows.sizeDelta.y);

        // A layout group is added only when none exists; an existing one keeps its own spacing and
        // padding.
        VerticalLayoutGroup rowsLayout = rows.GetComponent<VerticalLayoutGroup>();
        if (rowsLayout == null)
        {
            ConfigureVerticalLayout(rows, DetectedDeviceRowsSpacing, 0, 0, 0, Mathf.RoundToInt(DetectedDeviceListBottomPadding), true);
        }

        ContentSizeFitter fitter = rows.GetComponent<ContentSizeFitter>();
        if (fitter == null)
        {
            fitter = rows.gameObject.AddComponent<ContentSizeFitter>();
        }

        // Set unconditionally so the rows can grow taller than the viewport, which is what makes
        // the list scroll.
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Viewport and content are assigned before configuring, so the name lookups in
        // ConfigureVerticalScrollRect are skipped.
        ScrollRect scrollRect = viewport.gameObject.AddComponent<ScrollRect>();
        scrollRect.viewport = viewport;
        scrollRect.content = rows;
        ConfigureVerticalScrollRect(scrollRect);
        return scrollRect;
    }

    private void RefreshDetectedDeviceListLayouts(bool revealNewestDevice)
    {
        // Only the scanning list may jump to the newest device; the pairing and select lists keep
        // their scroll position.
        RefreshDetectedDeviceListLayout(scanningDevicesScrollRect, scanningRowsContainer, revealNewestDevice);
        RefreshDetectedDeviceListLayout(pairingDevicesScrollRect, pairingRowsContainer, false);
        RefreshDetectedDeviceListLayout(selectDevicesScrollRect, selectRowsContainer, false);
    }

    private static void RefreshDetectedDeviceListLayout(ScrollRect scrollRect, Transform rowsContainer, bool revealNewestDevice)
    {
        RectTransform rows = rowsContainer as RectTransform;
        if (rows == null)
        {
            return;
        }

        List<Transform> rowTransforms = new List<Transform>();
        GetDirectChildrenByExactName(rows, DetectedDeviceRowName, rowTransforms);
        int activeRows = 0;
        // Inactive rows stay in the hierarchy but do not count toward overflow.
        for (int i = 0; i < rowTransforms.Count; i++)
        {
            if (rowTransforms[i].gameObject.activeSelf)
            {
                activeRows++;
            }
        }

        LayoutRebuilder.MarkLayoutForRebuild(rows);
        if (scrollRect == null)
        {
            return;
        }

        // Example: with 3 visible rows, 4 active rows allow scrolling, while 3 or fewer turn it
        // off and return the list to the top.
        bool overflows = activeRows > DetectedDevicesVisibleRowCount;
        scrollRect.vertical = overflows;
        if (!overflows)
        {
            ResetScrollRectToTop(scrollRect);
        }
        else if (revealNewestDevice)
        {
            // Stops any inertia first so the jump to the bottom (normalized 0) is not carried away
            // by a running scroll.
            scrollRect.StopMovement();
            scrollRect.verticalNormalizedPosition = 0f;
        }
    }

    private static void ConfigureBleLoadingBars(Transform page)
    {
        if (page == null)
        {
            return;
        }

        // Indeterminate loading bars on the BLE pages loop while the page is shown.
        RectTransform[] rects = page.GetComponentsInChildren<RectTransform>(true);
        for (int i = 0; i < rects.Length; i++)
        {
            RectTransform rect = rects[i];
            // Every descendant, inactive ones included, is checked. A rect qualifies when its name
            // contains "Loading" in any case and it has a direct child with one of the bar names
            // below.
            if (rect == null
                || rect.name.IndexOf("Loading", StringComparison.OrdinalIgnoreCase) < 0
                || !HasLoopingBarChild(rect))
            {
                continue;
            }

            // The component is added once and reused on later calls, but StartLoop runs on each
            // call.
            LoopingProgressBar bar = rect.GetComponent<LoopingProgressBar>();
            if (bar == null)
            {
                bar = rect.gameObject.AddComponent<LoopingProgressBar>();
            }

            bar.StartLoop();
        }
    }

    private static bool HasLoopingBarChild(Transform rect)
    {
        return rect.Find("Rectangle 4") != null
            || rect.Find("Loading Fill") != null
            || rect.Find("Progress Fill") != null;
    }
}
