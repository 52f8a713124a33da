/*
 * Drives the device scanning and detected-device lists, plus the device selector overlay on the
 * home screen. Entering the scan flow picks a page to go back to, shows the scanning page and
 * starts the scan. RefreshRows rebuilds the row objects and their listeners only when counts or
 * bindings change, then redraws them only when something shown has changed. The overlay has a
 * clear full-size dismiss button stacked just beneath it and is placed under its anchor button,
 * kept inside the home container. The other helpers enlarge hit areas with negative raycast
 * padding, resize close icons, make scroll areas catch drags and place scanning-screen elements.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Copies i into localIndex so each lambda captures its own row index; a for-loop variable is
    /// shared across iterations, so every closure would otherwise see the final count. The view's
    /// connect button is bound only when it is a different button from row.action, so one button
    /// never gets the handler twice.
    /// </summary>
    private void BindDynamicRowActions()
    {
        for (int i = 0; i < scanningRows.Count; i++) { Row row = scanningRows[i]; if (row != null && row.action != null) { int localIndex = i; Rebind(row.action, () => HandleScanningRowPressed(localIndex)); if (row.view != null && row.view.ConnectButton != null && row.view.ConnectButton != row.action) Rebind(row.view.ConnectButton, () => HandleScanningRowPressed(localIndex)); } }
    }
    /// <summary>
    /// The pairing readiness gate can stop the flow before any state changes. When it shows, the
    /// page, back target and scan stay as they were.
    /// </summary>
    private void EnterScanningFlow(Page returnPage, bool clear, bool useSavedPreferences = false)
    {
        if ((returnPage == Page.PairingStart || returnPage == Page.Pairing) && TryShowPairingReadinessGate(true)) return;
        // Set only when the scan starts from Home while the manager is already connected. Every
        // other entry clears it.
        homeAddDeviceScanStartedConnected = returnPage == Page.Home && IsManagerConnected();
        reconnectScanUsesSavedPreferences = useSavedPreferences;
        // A scan that uses saved preferences always returns to Home. Other entries go through the
        // fallback chain below.
        scanningBackTarget = useSavedPreferences ? Page.Home : ResolveValidScanningBackTarget(returnPage);
        // Switches to the scanning page before BeginScan, so scan results render on the visible
        // page.
        SetPage(Page.Scanning, true);
        BeginScan(clear, useSavedPreferences);
    }
    /// <summary>
    /// Maps a requested back page to one that exists in the scene. For example, Home with no ready
    /// device gives PairingStart if that page exists, then Pairing, and otherwise stays Home.
    /// Unlisted pages map to PairingStart without checking whether it exists.
    /// </summary>
    private Page ResolveValidScanningBackTarget(Page candidate)
    {
        switch (candidate)
        {
            case Page.DeviceSettings: return mobilePreferencesView != null ? Page.DeviceSettings : Page.Home;
            case Page.Preferences: return mobilePreferencesView != null ? Page.Preferences : Page.Home;
            case Page.Home: return IsConnectedDeviceReady() ? Page.Home : (pairingStartPage != null ? Page.PairingStart : (pairingPage != null ? Page.Pairing : Page.Home));
            case Page.Pairing: return pairingPage != null ? Page.Pairing : Page.PairingStart;
            case Page.PairingStart: return pairingStartPage != null ? Page.PairingStart : Page.Home;
            default: return Page.PairingStart;
        }
    }
    /// <summary>
    /// Has two levels of refresh. Structure (row objects and listeners) is rebuilt when counts or
    /// bindings drift, and visuals are redrawn when marked dirty or when the selection or
    /// connecting flag differs from the last render.
    /// </summary>
    private void RefreshRows(bool revealNewestDevice = false)
    {
        int deviceCount = discoveredDevices.Count; int selectedRowCount = SelectedDeviceRowCount();
        // The count is shown only past three devices: 4 devices gives "Heading (4)", while 3 gives
        // the bare heading.
        if (scanningDetectedDevicesHeadingText != null) scanningDetectedDevicesHeadingText.text = deviceCount > 3 ? string.Format("{0} ({1})", DetectedDevicesHeading, deviceCount) : DetectedDevicesHeading;
        // The pairing and select lists must hold exactly SelectedDeviceRowCount rows (0 or 1), and
        // the scanning list one row per discovered device. A structure rebuild always forces a
        // visual redraw.
        if (rowStructureDirty || lastRenderedDiscoveredCount != deviceCount || scanningRows.Count != deviceCount || pairingRows.Count != selectedRowCount || selectRows.Count != selectedRowCount || HasInvalidRowBindings(scanningRows, true) || HasInvalidRowBindings(pairingRows, false) || HasInvalidRowBindings(selectRows, false))
        { SyncDynamicRows(); BindDynamicRowActions(); rowStructureDirty = false; rowVisualsDirty = true; lastRenderedDiscoveredCount = deviceCount; }
        // Skips redrawing when nothing shown has changed since the last pass.
        if (!rowVisualsDirty && lastRenderedSelectedDeviceIndex == selectedDeviceIndex && lastRenderedConnectingSelected == connectingSelected) return;
        // Rows past the discovered count show the "Scanning..." placeholder and stay disabled.
        // While a connection is in progress every row is disabled and only the selected row shows
        // its spinner. The scanning list never shows a check.
        for (int i = 0; i < scanningRows.Count; i++) { Row row = scanningRows[i]; bool hasDevice = i < discoveredDevices.Count; bool showConnecting = hasDevice && connectingSelected && i == selectedDeviceIndex; bool actionEnabled = hasDevice && !connectingSelected; if (row.name != null) row.name.text = hasDevice ? DeviceDisplayName(discoveredDevices[i]) : "Scanning..."; if (row.view != null) row.view.SetActionInteractable(actionEnabled); else if (row.action != null) row.action.interactable = actionEnabled; if (row.view != null) row.view.SetConnectingVisual(showConnecting); else if (row.spinner != null) row.spinner.SetActive(showConnecting); if (row.check != null) row.check.SetActive(false); }
        // Pairing rows show a spinner until the device is ready and never show a check. Select
        // rows switch from spinner to check once the device is ready.
        bool deviceReady = IsConnectedDeviceReady(); RefreshSelectedDeviceRows(pairingRows, !deviceReady, false); RefreshSelectedDeviceRows(selectRows, !deviceReady, deviceReady);
        // Records what was rendered so the early-out above can compare next time.
        lastRenderedSelectedDeviceIndex = selectedDeviceIndex; lastRenderedConnectingSelected = connectingSelected; rowVisualsDirty = false; RefreshDetectedDeviceListLayouts(revealNewestDevice);
    }
    /// <summary>
    /// Returns 1 only for an in-range index. A selection of -1, or one left beyond a shrunken list,
    /// gives 0.
    /// </summary>
    private int SelectedDeviceRowCount() => selectedDeviceIndex >= 0 && selectedDeviceIndex < discoveredDevices.Count ? 1 : 0;
    /// <summary>
    /// With no valid selection, falls back to the connected label instead of a device name.
    /// </summary>
    private string SelectedDeviceDisplayName() => selectedDeviceIndex >= 0 && selectedDeviceIndex < discoveredDevices.Count ? DeviceDisplayName(discoveredDevices[selectedDeviceIndex]) : BuildConnectedLabel();
    /// <summary>
    /// Selected-device rows only show status and are never pressable. Rows with a view use its
    /// status visual; plain rows toggle the spinner and check directly.
    /// </summary>
    private void RefreshSelectedDeviceRows(List<Row> rows, bool showConnecting, bool showPaired)
    {
        if (rows == null || rows.Count == 0) return;
        string selectedName = SelectedDeviceDisplayName();
        for (int i = 0; i < rows.Count; i++)
        {
            Row row = rows[i]; if (row == null) continue;
            if (row.name != null) row.name.text = selectedName;
            if (row.view != null) { row.view.SetActionInteractable(false); row.view.SetStatusVisual(showConnecting, showPaired, false); }
            else { if (row.action != null) row.action.interactable = false; if (row.spinner != null) row.spinner.SetActive(showConnecting); if (row.check != null) row.check.SetActive(showPaired); }
        }
    }
    /// <summary>
    /// Rebuilds the list from direct children with the exact row name, so nested or renamed objects
    /// are skipped. A row view component is added when missing, and its bindings are resolved
    /// before use.
    /// </summary>
    private void ResolveRows(Transform listContainer, List<Row> rows, bool includeConnectButton, bool includeSpinner, bool includeCheck, bool makeSelectable)
    {
        rows.Clear(); if (listContainer == null) return;
        List<Transform> rowTransforms = new List<Transform>(); GetDirectChildrenByExactName(listContainer, "Container Mobile Detected Device", rowTransforms);
        for (int i = 0; i < rowTransforms.Count; i++)
        {
            GameObject row = rowTransforms[i].gameObject; MobileDetectedDeviceRowView view = row.GetComponent<MobileDetectedDeviceRowView>(); if (view == null) view = row.AddComponent<MobileDetectedDeviceRowView>(); view.ResolveBindings();
            Row resolved = new Row(); resolved.view = view; resolved.name = view.DeviceNameText;
            // Makes the name text ignore raycasts so taps on the label reach the row's button.
            if (resolved.name != null && resolved.name.raycastTarget) resolved.name.raycastTarget = false;
            if (includeConnectButton) resolved.action = view.EnsurePrimaryActionButton();
            if (includeSpinner) resolved.spinner = view.Spinner;
            // Only the check assignment depends on includeCheck. The two deactivations run for
            // every row and hide whatever spinner or check was assigned.
            if (includeCheck) resolved.check = view.CheckIcon; if (resolved.spinner != null) resolved.spinner.SetActive(false); if (resolved.check != null) resolved.check.SetActive(false);
            // When makeSelectable is set, the select button replaces any connect button assigned
            // above.
            if (makeSelectable) resolved.action = view.EnsureSelectButton();
            rows.Add(resolved);
        }
    }
    /// <summary>
    /// The home backdrop mirrors the cassette modal: shown exactly while the modal is active.
    /// </summary>
    private void RefreshHomeBackdrop() { if (homeBackdrop == null) return; bool shouldShow = cassetteModal != null && cassetteModal.activeSelf; if (homeBackdrop.activeSelf != shouldShow) homeBackdrop.SetActive(shouldShow); }
    /// <summary>
    /// With no overlay in the scene, the chevron is reset and any leftover dismiss layer is hidden.
    /// </summary>
    private void SetDeviceOverlayOpen(bool open) { if (deviceOverlay == null) { ApplyDeviceSelectorChevronVisual(false); if (deviceOverlayDismissLayer != null && deviceOverlayDismissLayer.activeSelf) deviceOverlayDismissLayer.SetActive(false); return; } if (deviceOverlay.activeSelf != open) deviceOverlay.SetActive(open); ApplyDeviceSelectorChevronVisual(open); RefreshDeviceOverlayPresentation(); }
    private void ApplyDeviceSelectorChevronVisual(bool open) { ApplyChevronRotation(deviceSelectorBtn, open); }
    /// <summary>
    /// Looks for a child whose name contains "keyboard_arrow", then "chevron", and turns it 180
    /// degrees when open.
    /// </summary>
    private static void ApplyChevronRotation(Button button, bool open)
    {
        if (button == null) return; Transform chevron = FindDeepContains(button.transform, "keyboard_arrow"); if (chevron == null) chevron = FindDeepContains(button.transform, "chevron"); if (chevron == null) return; chevron.localRotation = Quaternion.Euler(0f, 0f, open ? 180f : 0f);
    }
    /// <summary>
    /// The dismiss layer follows the overlay's active state. The overlay is repositioned only while
    /// it is shown.
    /// </summary>
    private void RefreshDeviceOverlayPresentation() { EnsureDeviceOverlayDismissLayer(); bool shouldShow = deviceOverlay != null && deviceOverlay.activeSelf; if (deviceOverlayDismissLayer != null && deviceOverlayDismissLayer.activeSelf != shouldShow) deviceOverlayDismissLayer.SetActive(shouldShow); if (shouldShow) PositionDeviceOverlay(); }
    /// <summary>
    /// Keeps one stretched, invisible button under the overlay to catch taps outside it. The layer
    /// is looked up by name before creating one, so repeated calls reuse the same object. Missing
    /// rects clear both cached references.
    /// </summary>
    private void EnsureDeviceOverlayDismissLayer()
    {
        if (homeContainerRect == null || deviceOverlayRect == null) { deviceOverlayDismissLayer = null; deviceOverlayDismissBtn = null; return; } ConfigureDeviceOverlayRect(); RectTransform layerRect = homeContainerRect.Find(DeviceOverlayDismissLayerName) as RectTransform;
        if (layerRect == null) { GameObject layer = new GameObject(DeviceOverlayDismissLayerName, typeof(RectTransform), typeof(LayoutElement), typeof(CanvasRenderer), typeof(Image), typeof(Button)); layerRect = layer.GetComponent<RectTransform>(); layerRect.SetParent(homeContainerRect, false); }
        // Stretches the layer over the whole home container, so any tap outside the overlay lands
        // on it.
        layerRect.anchorMin = Vector2.zero; layerRect.anchorMax = Vector2.one; layerRect.pivot = new Vector2(0.5f, 0.5f); layerRect.anchoredPosition = Vector2.zero; layerRect.sizeDelta = Vector2.zero; layerRect.offsetMin = Vector2.zero; layerRect.offsetMax = Vector2.zero; layerRect.localScale = Vector3.one;
        // The layer copies the overlay's render layer. ignoreLayout keeps layout groups from
        // resizing or moving it.
        GameObject dismissLayer = layerRect.gameObject; dismissLayer.layer = deviceOverlayRect.gameObject.layer; LayoutElement layoutElement = dismissLayer.GetComponent<LayoutElement>(); if (layoutElement == null) layoutElement = dismissLayer.AddComponent<LayoutElement>(); layoutElement.ignoreLayout = true;
        // A clear colour keeps the layer invisible while raycastTarget still lets it receive taps.
        Image dismissImage = dismissLayer.GetComponent<Image>(); if (dismissImage == null) dismissImage = dismissLayer.AddComponent<Image>(); dismissImage.color = Color.clear; dismissImage.raycastTarget = true;
        Button dismissButton = dismissLayer.GetComponent<Button>(); if (dismissButton == null) dismissButton = dismissLayer.AddComponent<Button>(); dismissButton.transition = Selectable.Transition.None; dismissButton.targetGraphic = dismissImage;
        // Places the layer one sibling below the overlay so it draws under the overlay and above
        // the other content. If the overlay is at index 0, the layer takes index 0 and the overlay
        // moves to 1.
        int siblingIndex = Mathf.Max(0, deviceOverlayRect.GetSiblingIndex() - 1); if (layerRect.GetSiblingIndex() != siblingIndex) layerRect.SetSiblingIndex(siblingIndex);
        bool shouldShow = deviceOverlay != null && deviceOverlay.activeSelf; if (dismissLayer.activeSelf != shouldShow) dismissLayer.SetActive(shouldShow);
        deviceOverlayDismissLayer = dismissLayer; deviceOverlayDismissBtn = dismissButton;
    }
    /// <summary>
    /// Top-left anchors and pivot let PositionDeviceOverlay set insets from the container's
    /// top-left corner. ignoreLayout stops layout groups from overriding that placement.
    /// </summary>
    private void ConfigureDeviceOverlayRect() { if (deviceOverlayRect == null) return; deviceOverlayRect.anchorMin = new Vector2(0f, 1f); deviceOverlayRect.anchorMax = new Vector2(0f, 1f); deviceOverlayRect.pivot = new Vector2(0f, 1f); deviceOverlayRect.localScale = Vector3.one; LayoutElement layoutElement = deviceOverlayRect.GetComponent<LayoutElement>(); if (layoutElement == null) layoutElement = deviceOverlayRect.gameObject.AddComponent<LayoutElement>(); layoutElement.ignoreLayout = true; }
    /// <summary>
    /// Anchors to the top navigation left button, or the device selector button when that rect is
    /// unset. Gives up when neither exists.
    /// </summary>
    private void PositionDeviceOverlay()
    {
        if (deviceOverlayRect == null || homeContainerRect == null) return; RectTransform anchorRect = topNavigationLeftButtonRect; if (anchorRect == null && deviceSelectorBtn != null) anchorRect = deviceSelectorBtn.transform as RectTransform; if (anchorRect == null) return;
        // Forces canvas and layout updates first, so the overlay and container sizes reflect
        // content that was just turned on.
        ConfigureDeviceOverlayRect(); Canvas.ForceUpdateCanvases(); LayoutRebuilder.ForceRebuildLayoutImmediate(homeContainerRect); LayoutRebuilder.ForceRebuildLayoutImmediate(deviceOverlayRect); Canvas.ForceUpdateCanvases();
        // Falls back to sizeDelta when the layout reports zero size. The method stops if either
        // size is still zero.
        float overlayWidth = deviceOverlayRect.rect.width; float overlayHeight = deviceOverlayRect.rect.height; if (overlayWidth <= 0f) overlayWidth = Mathf.Abs(deviceOverlayRect.sizeDelta.x); if (overlayHeight <= 0f) overlayHeight = Mathf.Abs(deviceOverlayRect.sizeDelta.y); if (overlayWidth <= 0f || overlayHeight <= 0f) return;
        // Unity returns corners as bottom-left, top-left, top-right, bottom-right, so index 1 is
        // top-left and 0 is bottom-left.
        Vector3[] anchorWorldCorners = new Vector3[4]; anchorRect.GetWorldCorners(anchorWorldCorners);
        Vector3 topLeftLocal = homeContainerRect.InverseTransformPoint(anchorWorldCorners[1]); Vector3 bottomLeftLocal = homeContainerRect.InverseTransformPoint(anchorWorldCorners[0]); Rect viewportRect = homeContainerRect.rect;
        // Max keeps maxLeft at least minLeft, so Clamp stays valid when the overlay is wider than
        // the container. For example, width 375, overlay 200 and padding 8 give maxLeft 167.
        float desiredLeft = topLeftLocal.x - viewportRect.xMin; float minLeft = deviceOverlayViewportPadding; float maxLeft = Mathf.Max(deviceOverlayViewportPadding, viewportRect.width - overlayWidth - deviceOverlayViewportPadding);
        // The top inset is the distance from the container's top down to the anchor's bottom edge
        // plus the gap. For example, yMax 400, anchor bottom at 330 and gap 4 give an inset of 74.
        float clampedLeft = Mathf.Clamp(desiredLeft, minLeft, maxLeft); float desiredTop = (viewportRect.yMax - bottomLeftLocal.y) + deviceOverlayTopGap; float minTop = deviceOverlayViewportPadding; float maxTop = Mathf.Max(deviceOverlayViewportPadding, viewportRect.height - overlayHeight - deviceOverlayViewportPadding);
        float clampedTop = Mathf.Clamp(desiredTop, minTop, maxTop);
        deviceOverlayRect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, clampedLeft, overlayWidth);
        deviceOverlayRect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, clampedTop, overlayHeight);
    }
    /// <summary>
    /// Matches the exact panel name first and falls back to a partial match. The gauge controller
    /// is added when missing and reset to mobile defaults on every call.
    /// </summary>
    private void ResolveMobileCassetteGaugePanel()
    {
        cassetteGaugePanel = null; if (cassetteModal == null) return; Transform panelTransform = FindDeepExact(cassetteModal.transform, "Content Mobile Details List of S"); if (panelTransform == null) panelTransform = FindDeepContains(cassetteModal.transform, "Content Mobile Details List of"); if (panelTransform == null) return;
        cassetteGaugePanel = panelTransform.GetComponent<CassetteGaugePanelController>(); if (cassetteGaugePanel == null) cassetteGaugePanel = panelTransform.gameObject.AddComponent<CassetteGaugePanelController>(); cassetteGaugePanel.ConfigureMobileRuntimeDefaults();
    }
    /// <summary>
    /// Turns the backdrop into a tappable button with no visual transition, using its image as the
    /// hit area when it has one.
    /// </summary>
    private Button ResolveBackdropButton(GameObject backdrop)
    {
        if (backdrop == null) return null; Image backdropImage = backdrop.GetComponent<Image>(); if (backdropImage != null) backdropImage.raycastTarget = true; Button button = backdrop.GetComponent<Button>(); if (button == null) button = backdrop.AddComponent<Button>(); if (backdropImage != null) button.targetGraphic = backdropImage; button.transition = Selectable.Transition.None; return button;
    }
    /// <summary>
    /// Each close button gets a fixed size, an enlarged hit area and a fixed icon size, with icons
    /// found by partial name.
    /// </summary>
    private void ApplyCloseTouchTargetPadding()
    {
        SetButtonVisualSize(assemblyGuideCloseBtn, AssemblyGuideCloseButtonVisualSize); ApplyButtonTouchTargetPadding(assemblyGuideCloseBtn, mobileBackHitPadding); SetButtonIconVisualSize(assemblyGuideCloseBtn, "Icon close", AssemblyGuideCloseIconVisualSize);
        SetButtonVisualSize(cassetteExitBtn, CassetteExitButtonVisualSize); ApplyButtonTouchTargetPadding(cassetteExitBtn, cassetteExitHitPadding); SetButtonIconVisualSize(cassetteExitBtn, "Icon Exit X", CassetteExitIconVisualSize);
    }
    private void ApplyDeviceSelectorTouchTargetPadding() { ApplyButtonTouchTargetPadding(deviceSelectorBtn, deviceSelectorHitPadding); }
    private void ApplyBackTouchTargetPadding() { ApplyButtonTouchTargetPadding(scanningBackBtn, mobileBackHitPadding); ApplyButtonTouchTargetPadding(pairingBackBtn, mobileBackHitPadding); }
    /// <summary>
    /// Negative settings are clamped to zero once here, before being shared across every navigation
    /// button.
    /// </summary>
    private void ApplyBottomNavigationTouchTargetPadding() { float padding = Mathf.Max(0f, bottomNavigationHitPadding); ApplyButtonTouchTargetPadding(homeHomeBtn, padding); ApplyButtonTouchTargetPadding(homeScentLabBtn, padding); ApplyButtonTouchTargetPadding(homeBrowseBtn, padding); ApplyButtonTouchTargetPadding(homeAppPreferencesBtn, padding); ApplyButtonTouchTargetPadding(scentLabHomeBtn, padding); ApplyButtonTouchTargetPadding(scentLabScentLabBtn, padding); ApplyButtonTouchTargetPadding(scentLabBrowseBtn, padding); ApplyButtonTouchTargetPadding(scentLabAppPreferencesBtn, padding); }
    /// <summary>
    /// In Unity, negative raycastPadding grows the hit area outward: a padding of 12 extends it 12
    /// units past each edge without changing the visuals.
    /// </summary>
    private static void ApplyButtonTouchTargetPadding(Button button, float padding)
    {
        if (button == null) return; Graphic hitGraphic = EnsureButtonHitGraphic(button); if (hitGraphic == null) return; float validPadding = Mathf.Max(0f, padding); hitGraphic.raycastPadding = new Vector4(-validPadding, -validPadding, -validPadding, -validPadding);
    }
    /// <summary>
    /// Centres the icon and fixes its size, never below 1 unit. The LayoutElement pins both min and
    /// preferred sizes so parent layout groups keep that size.
    /// </summary>
    private static void SetButtonIconVisualSize(Button button, string partialName, Vector2 size)
    {
        if (button == null) return; Transform icon = FindDeepContains(button.transform, partialName); if (icon == null) return; RectTransform iconRect = icon as RectTransform; if (iconRect == null) return; Vector2 visualSize = new Vector2(Mathf.Max(1f, size.x), Mathf.Max(1f, size.y));
        iconRect.anchorMin = new Vector2(0.5f, 0.5f); iconRect.anchorMax = new Vector2(0.5f, 0.5f); iconRect.pivot = new Vector2(0.5f, 0.5f); iconRect.anchoredPosition = Vector2.zero; iconRect.sizeDelta = visualSize;
        LayoutElement layoutElement = iconRect.GetComponent<LayoutElement>(); if (layoutElement == null) layoutElement = iconRect.gameObject.AddComponent<LayoutElement>(); layoutElement.minWidth = visualSize.x; layoutElement.minHeight = visualSize.y; layoutElement.preferredWidth = visualSize.x; layoutElement.preferredHeight = visualSize.y;
        LayoutRebuilder.MarkLayoutForRebuild(iconRect);
    }
    /// <summary>
    /// Resizes along current anchors, never below 1 unit, and marks the layout for rebuild.
    /// </summary>
    private static void SetButtonVisualSize(Button button, Vector2 size)
    {
        if (button == null) return; RectTransform rect = button.transform as RectTransform; if (rect == null) return; Vector2 visualSize = new Vector2(Mathf.Max(1f, size.x), Mathf.Max(1f, size.y)); rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, visualSize.x); rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, visualSize.y); LayoutRebuilder.MarkLayoutForRebuild(rect);
    }
    /// <summary>
    /// The hit graphic must sit on the button's own transform so padding applies to the button's
    /// rect.
    /// </summary>
    private static Graphic EnsureButtonHitGraphic(Button button)
    {
        if (button == null) return null; Graphic hitGraphic = button.targetGraphic;
        // When the target graphic is missing or on another object, a nearly transparent plain
        // image on the button becomes the target. The alpha threshold is set to zero so
        // transparency does not reject hits.
        if (hitGraphic == null || hitGraphic.transform != button.transform) { Image image = button.GetComponent<Image>(); if (image == null) image = button.gameObject.AddComponent<Image>(); image.sprite = null; image.type = Image.Type.Simple; image.color = new Color(1f, 1f, 1f, 0.001f); image.raycastTarget = true; TrySetAlphaHitThresholdZero(image); button.targetGraphic = image; hitGraphic = image; }
        hitGraphic.raycastTarget = true; Image targetImage = hitGraphic as Image; if (targetImage != null) TrySetAlphaHitThresholdZero(targetImage); return hitGraphic;
    }
    /// <summary>
    /// Gives the scroll rect, its viewport and its content raycast surfaces, so drags on empty
    /// areas still scroll. A missing viewport or content is found by exact name and assigned back
    /// to the ScrollRect.
    /// </summary>
    private static void EnsureScrollGestureSurface(RectTransform scrollRectTransform)
    {
        if (scrollRectTransform == null) return; ScrollRect scrollRect = scrollRectTransform.GetComponent<ScrollRect>(); if (scrollRect == null) return;
        // A lone content child also gets a surface, which covers setups where that child fills the
        // visible area.
        EnsureGraphicRaycastSurface(scrollRectTransform.gameObject); RectTransform viewport = scrollRect.viewport; if (viewport == null) { viewport = FindDeepExact(scrollRectTransform, "Viewport") as RectTransform; if (viewport != null) scrollRect.viewport = viewport; } if (viewport != null) EnsureGraphicRaycastSurface(viewport.gameObject); RectTransform content = scrollRect.content; if (content == null && viewport != null) { content = FindDeepExact(viewport, "Content") as RectTransform; if (content != null) scrollRect.content = content; } if (content != null) { EnsureGraphicRaycastSurface(content.gameObject); if (content.childCount == 1) EnsureGraphicRaycastSurface(content.GetChild(0).gameObject); }
    }
    /// <summary>
    /// Configures one scroll rect per list page and caches each result for later use.
    /// </summary>
    private void ConfigureDetectedDeviceListScrollRects() { scanningDevicesScrollRect = ConfigureDetectedDeviceListScrollRect(scanningPage, scanningRowsContainer); pairingDevicesScrollRect = ConfigureDetectedDeviceListScrollRect(pairingPage, pairingRowsContainer); selectDevicesScrollRect = ConfigureDetectedDeviceListScrollRect(selectPage, selectRowsContainer); }
    /// <summary>
    /// Applies the loading bar setup to each page that shows a scan or connection wait.
    /// </summary>
    private void ConfigureBleLoadingBars() { ConfigureBleLoadingBars(pairingStartPage); ConfigureBleLoadingBars(scanningPage); ConfigureBleLoadingBars(pairingPage); ConfigureBleLoadingBars(selectPage); }
    /// <summary>
    /// Places the back button and the scanning container at fixed top-left positions and sizes.
    /// </summary>
    private void NormalizeBleScanningScreen()
    {
        if (scanningPage == null) return;
        // Moving the back button to the last sibling draws it above the container, so it stays
        // tappable where the two overlap.
        PositionTopLeft(scanningBackBtn != null ? scanningBackBtn.transform as RectTransform : null, 9f, 42f, 35f, 35f); if (scanningBackBtn != null) scanningBackBtn.transform.SetAsLastSibling();
        // Uses an exact name match first and a partial match as a fallback.
        RectTransform scanningContainer = FindDeepExact(scanningPage, "Container Mobile BLE Scanning") as RectTransform; if (scanningContainer == null) scanningContainer = FindDeepContains(scanningPage, "Container Mobile BLE Scanning") as RectTransform;
        PositionTopLeft(scanningContainer, 27f, 172f, 321f, 590f);
    }
}
