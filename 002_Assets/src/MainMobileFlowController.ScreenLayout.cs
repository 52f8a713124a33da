using DG.Tweening;
using SimpleFileBrowser;
using MPUIKit;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

#if UNITY_ANDROID || UNITY_IOS
using NativeFilePickerNamespace;
#endif

public partial class MainMobileFlowController : MonoBehaviour
{
    private static float PixelsToLocalUnitsY(RectTransform targetRect, float pixels)
    {
        if (targetRect == null)
        {
            return pixels;
        }

        Canvas canvas = targetRect.GetComponentInParent<Canvas>();
        if (canvas != null && canvas.rootCanvas != null)
        {
            float rootScaleFactor = Mathf.Max(0.0001f, canvas.rootCanvas.scaleFactor);
            return pixels / rootScaleFactor;
        }

        float parentScaleY = Mathf.Max(0.0001f, targetRect.lossyScale.y);
        return pixels / parentScaleY;
    }

    private void ApplyTopNavigationContentFit()
    {
        if (topNavigationRect == null || topNavigationContentRect == null)
        {
            return;
        }

        if (topNavigationHostLayout != null && topNavigationHostLayout.enabled)
        {
            topNavigationHostLayout.enabled = false;
        }

        if (topNavigationHostFitter != null && topNavigationHostFitter.enabled)
        {
            topNavigationHostFitter.enabled = false;
        }

        topNavigationContentRect.anchorMin = Vector2.zero;
        topNavigationContentRect.anchorMax = Vector2.one;
        topNavigationContentRect.pivot = new Vector2(0.5f, 0.5f);
        topNavigationContentRect.anchoredPosition = Vector2.zero;
        topNavigationContentRect.offsetMin = new Vector2(topNavigationContentInset, 0f);
        topNavigationContentRect.offsetMax = new Vector2(-topNavigationContentInset, 0f);

        if (topNavigationContentLayout == null || topNavigationLeftButtonRect == null || topNavigationRightButtonRect == null)
        {
            return;
        }

        float leftButtonWidth = Mathf.Max(topNavigationLeftButtonRect.rect.width, LayoutUtility.GetPreferredWidth(topNavigationLeftButtonRect));
        float rightButtonWidth = Mathf.Max(topNavigationRightButtonRect.rect.width, LayoutUtility.GetPreferredWidth(topNavigationRightButtonRect));

        float horizontalPadding = topNavigationContentLayout.padding.left + topNavigationContentLayout.padding.right;
        float availableContentWidth = Mathf.Max(0f, topNavigationContentRect.rect.width - horizontalPadding);
        float targetSpacing = Mathf.Max(0f, availableContentWidth - leftButtonWidth - rightButtonWidth);
        topNavigationContentLayout.spacing = targetSpacing;
        RefreshMobileTopNavigationNotificationButtonLayout();
    }

    private void FixRectInversionsInHomeScreen()
    {
        if (homeRoot == null)
        {
            return;
        }

        RectTransform[] rects = homeRoot.GetComponentsInChildren<RectTransform>(true);
        for (int i = 0; i < rects.Length; i++)
        {
            RectTransform rect = rects[i];
            if (rect == null)
            {
                continue;
            }

            Vector2 size = rect.sizeDelta;
            bool mutated = false;

            // Only normalize negatives when axis is fixed and offset semantics are invalid.
            if (Mathf.Approximately(rect.anchorMin.x, rect.anchorMax.x) && size.x < 0f)
            {
                size.x = Mathf.Abs(size.x);
                mutated = true;
            }

            if (Mathf.Approximately(rect.anchorMin.y, rect.anchorMax.y) && size.y < 0f)
            {
                size.y = Mathf.Abs(size.y);
                mutated = true;
            }

            if (mutated)
            {
                rect.sizeDelta = size;
            }
        }
    }

    private static void ApplyRectFullWidthToSafeArea(RectTransform rect, Rect safeAreaPixels)
    {
        if (rect == null)
        {
            return;
        }

        Transform parent = rect.parent;
        float parentScaleX = parent != null ? Mathf.Max(0.0001f, parent.lossyScale.x) : 1f;
        float targetWidthLocal = Mathf.Max(1f, safeAreaPixels.width) / parentScaleX;

        Vector2 anchorMin = rect.anchorMin;
        Vector2 anchorMax = rect.anchorMax;
        Vector2 pivot = rect.pivot;

        anchorMin.x = 0.5f;
        anchorMax.x = 0.5f;
        pivot.x = 0.5f;

        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;

        Vector2 anchoredPosition = rect.anchoredPosition;
        anchoredPosition.x = 0f;
        rect.anchoredPosition = anchoredPosition;

        Vector2 size = rect.sizeDelta;
        size.x = targetWidthLocal;
        if (size.y <= 0f)
        {
            float currentHeight = rect.rect.height;
            size.y = currentHeight > 0f ? currentHeight : CalibrationTopNavigationHeight;
        }

        rect.sizeDelta = size;
    }

    private void ApplyHomeContentInsets(Rect safeAreaPixels)
    {
        float totalInset = Mathf.Max(0f, homeContentSideInset) * 2f;
        float cardLaneWidth = ResolveHomeContentLaneWidth(safeAreaPixels, totalInset);

        ApplyRectWidth(heroSectionRect, cardLaneWidth);
        ApplyRectWidth(homeCardsSectionRect, cardLaneWidth);

        if (showHomeScentIntensitySelector)
        {
            ApplyRectWidthToParent(scentIntensityCardRect, 0f);
        }
        ApplyRectWidthToParent(cassetteStatusGreenRect, 0f);
        ApplyRectWidthToParent(cassetteStatusYellowRect, 0f);
        ApplyRectWidthToParent(cassetteStatusRedRect, 0f);
        ApplyRectWidthToParent(topScentsCardRect, 0f);

        float heroLayoutHorizontalPadding = GetHorizontalLayoutPadding(heroSectionRect);
        ApplyRectWidthToParent(heroImageRect, heroLayoutHorizontalPadding);
        if (showHomeScentIntensitySelector)
        {
            float intensityLayoutHorizontalPadding = GetHorizontalLayoutPadding(scentIntensityCardRect);
            ApplyRectWidthToParent(scentIntensityContentRect, intensityLayoutHorizontalPadding);
        }
    }

    private void ApplyHomeScentIntensitySelectorVisibility()
    {
        if (scentIntensityCardRect == null)
        {
            return;
        }

        GameObject targetObject = scentIntensityCardRect.gameObject;
        if (targetObject.activeSelf != showHomeScentIntensitySelector)
        {
            targetObject.SetActive(showHomeScentIntensitySelector);
        }
    }

    private float ResolveHomeContentLaneWidth(Rect safeAreaPixels, float horizontalInset)
    {
        RectTransform laneSource = homeCardsSectionRect != null
            ? homeCardsSectionRect
            : heroSectionRect;

        if (laneSource == null)
        {
            return Mathf.Max(1f, homeContentMaxWidth);
        }

        Transform parent = laneSource.parent;
        float parentScaleX = parent != null ? Mathf.Max(0.0001f, parent.lossyScale.x) : 1f;
        float safeAreaWidthLocal = Mathf.Max(1f, safeAreaPixels.width) / parentScaleX;
        float availableLaneWidth = Mathf.Max(1f, safeAreaWidthLocal - Mathf.Max(0f, horizontalInset));

        return Mathf.Min(availableLaneWidth, Mathf.Max(1f, homeContentMaxWidth));
    }

    private static float GetHorizontalLayoutPadding(RectTransform parentRect)
    {
        if (parentRect == null)
        {
            return 0f;
        }

        HorizontalOrVerticalLayoutGroup layout = parentRect.GetComponent<HorizontalOrVerticalLayoutGroup>();
        if (layout == null)
        {
            return 0f;
        }

        return Mathf.Max(0f, layout.padding.left + layout.padding.right);
    }

    private static void ApplyRectWidthToParent(RectTransform rect, float horizontalInset)
    {
        if (rect == null)
        {
            return;
        }

        RectTransform parentRect = rect.parent as RectTransform;
        if (parentRect == null)
        {
            return;
        }

        float parentWidthLocal = parentRect.rect.width;
        if (parentWidthLocal <= 0f)
        {
            return;
        }

        // Inset already accounts for the safe-area canvas scale and parent local width.
        // Don't divide by parent lossyScale here: HorizontalLayoutGroup / VerticalLayoutGroup
        // children live in the parent's local space, so dividing again collapses width to safe/scale^2.
        float targetWidthLocal = Mathf.Max(1f, parentWidthLocal - Mathf.Max(0f, horizontalInset));
        ApplyRectWidth(rect, targetWidthLocal);
    }

    private static void ApplyRectWidth(RectTransform rect, float targetWidth)
    {
        Vector2 anchorMin = rect.anchorMin;
        Vector2 anchorMax = rect.anchorMax;
        Vector2 pivot = rect.pivot;

        anchorMin.x = 0.5f;
        anchorMax.x = 0.5f;
        pivot.x = 0.5f;

        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;

        Vector2 anchoredPosition = rect.anchoredPosition;
        anchoredPosition.x = 0f;
        rect.anchoredPosition = anchoredPosition;

        Vector2 size = rect.sizeDelta;
        size.x = targetWidth;
        if (Mathf.Approximately(rect.anchorMin.y, rect.anchorMax.y) && size.y < 0f)
        {
            size.y = Mathf.Abs(size.y);
        }

        rect.sizeDelta = size;
    }

    private Rect ResolveTargetSafeArea()
    {
        Rect fullScreen = new Rect(0f, 0f, Screen.width, Screen.height);
        if (!fitToSafeArea)
        {
            return fullScreen;
        }

        Rect safeArea = Screen.safeArea;
        if (safeArea.width <= 0f || safeArea.height <= 0f)
        {
            return fullScreen;
        }

        return safeArea;
    }

    private static void ApplyRootFit(RectTransform rect, Vector2 designSize, Rect safeAreaPixels)
    {
        if (rect == null)
        {
            return;
        }

        // Figma scale-to-fit: design size maps to safe-area (or full screen), uniform scale, no cropping.
        float safeWidth = Mathf.Max(1f, safeAreaPixels.width);
        float safeHeight = Mathf.Max(1f, safeAreaPixels.height);
        float designWidth = Mathf.Max(1f, designSize.x);
        float designHeight = Mathf.Max(1f, designSize.y);

        Transform parent = rect.parent;
        float parentScaleX = parent != null ? Mathf.Max(0.0001f, parent.lossyScale.x) : 1f;
        float parentScaleY = parent != null ? Mathf.Max(0.0001f, parent.lossyScale.y) : 1f;

        float fitScale = Mathf.Min(safeWidth / (designWidth * parentScaleX), safeHeight / (designHeight * parentScaleY));

        Vector2 screenCenter = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        Vector2 safeCenter = new Vector2(
            safeAreaPixels.x + safeWidth * 0.5f,
            safeAreaPixels.y + safeHeight * 0.5f);

        Vector2 centerOffsetPixels = safeCenter - screenCenter;
        Vector2 anchoredPosition = new Vector2(
            centerOffsetPixels.x / parentScaleX,
            centerOffsetPixels.y / parentScaleY);

        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = designSize;
        rect.anchoredPosition3D = new Vector3(anchoredPosition.x, anchoredPosition.y, 0f);
        rect.localRotation = Quaternion.identity;
        rect.localScale = new Vector3(fitScale, fitScale, 1f);
    }

    private static bool RectApproximatelyEqual(Rect a, Rect b)
    {
        return Mathf.Approximately(a.x, b.x)
            && Mathf.Approximately(a.y, b.y)
            && Mathf.Approximately(a.width, b.width)
            && Mathf.Approximately(a.height, b.height);
    }

    private void ConfigureCameraBackground()
    {
        if (sceneCamera == null)
        {
            sceneCamera = Camera.main;
            if (sceneCamera == null)
            {
                GameObject namedCamera = GameObject.Find("Camera");
                if (namedCamera != null)
                {
                    sceneCamera = namedCamera.GetComponent<Camera>();
                }
            }
        }

        if (sceneCamera == null)
        {
            return;
        }

        // Keep scene camera lightweight and match Figma app shell background.
        sceneCamera.clearFlags = CameraClearFlags.SolidColor;
        sceneCamera.backgroundColor = cameraBackgroundColor;
    }

    private void EnsureGlobalLoadingBlocker(Transform canvasRoot)
    {
        if (canvasRoot == null)
        {
            return;
        }

        AppLoadingBlocker[] existingBlockers = FindObjectsOfType<AppLoadingBlocker>(true);
        if (existingBlockers != null && existingBlockers.Length > 0)
        {
            ConfigureGlobalLoadingBlocker(existingBlockers[0].gameObject, canvasRoot, false);
            return;
        }

        Transform existingTransform = FindDeepExact(canvasRoot, GlobalLoadingBlockerName);
        GameObject overlayObject = existingTransform != null
            ? existingTransform.gameObject
            : new GameObject(
                GlobalLoadingBlockerName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(CanvasGroup),
                typeof(AppLoadingBlocker));
        ConfigureGlobalLoadingBlocker(overlayObject, canvasRoot, true);
    }

    private void ConfigureGlobalLoadingBlocker(GameObject blockerObject, Transform canvasRoot, bool applyDefaultVisuals)
    {
        if (blockerObject == null || canvasRoot == null)
        {
            return;
        }

        blockerObject.layer = LayerMask.NameToLayer("UI");

        if (blockerObject.transform.parent != canvasRoot)
        {
            blockerObject.transform.SetParent(canvasRoot, false);
        }

        RectTransform rootRect = blockerObject.transform as RectTransform;
        if (rootRect != null)
        {
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;
            rootRect.anchoredPosition = Vector2.zero;
            rootRect.localScale = Vector3.one;
            rootRect.localRotation = Quaternion.identity;
        }

        Image blockerImage = blockerObject.GetComponent<Image>();
        if (blockerImage == null)
        {
            blockerImage = blockerObject.AddComponent<Image>();
        }
        if (applyDefaultVisuals)
        {
            blockerImage.color = new Color(0.5f, 0.5f, 0.5f, 0.75f);
        }
        blockerImage.raycastTarget = true;

        CanvasGroup blockerGroup = blockerObject.GetComponent<CanvasGroup>();
        if (blockerGroup == null)
        {
            blockerGroup = blockerObject.AddComponent<CanvasGroup>();
        }
        blockerGroup.alpha = 1f;
        blockerGroup.blocksRaycasts = true;
        blockerGroup.interactable = true;

        if (blockerObject.GetComponent<AppLoadingBlocker>() == null)
        {
            blockerObject.AddComponent<AppLoadingBlocker>();
        }

        // Create inner centered "Loading Data" label.
        Transform textTransform = FindDeepExact(blockerObject.transform, GlobalLoadingBlockerTextName);
        GameObject textObject = textTransform != null
            ? textTransform.gameObject
            : new GameObject(GlobalLoadingBlockerTextName, typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.layer = LayerMask.NameToLayer("UI");
        textObject.transform.SetParent(blockerObject.transform, false);

        RectTransform textRect = textObject.transform as RectTransform;
        if (textRect != null)
        {
            textRect.anchorMin = new Vector2(0.5f, 0.5f);
            textRect.anchorMax = new Vector2(0.5f, 0.5f);
            textRect.sizeDelta = new Vector2(340f, 80f);
            textRect.anchoredPosition = Vector2.zero;
        }

        TextMeshProUGUI label = textObject.GetComponent<TextMeshProUGUI>();
        if (label == null)
        {
            label = textObject.AddComponent<TextMeshProUGUI>();
        }
        if (applyDefaultVisuals && string.IsNullOrWhiteSpace(label.text))
        {
            label.text = "Loading Data";
        }
        if (applyDefaultVisuals && label.fontSize <= 0f)
        {
            label.fontSize = 32f;
        }
        if (applyDefaultVisuals)
        {
            label.alignment = TextAlignmentOptions.Center;
            label.color = Color.white;
        }
        label.raycastTarget = false;
        ApplyMobileTextMeshProPerformanceSettings(label);

        if (applyDefaultVisuals)
        {
            blockerObject.SetActive(false);
        }
    }

    private Vector2 ResolveMobilePageSize()
    {
        Vector2 size = ReadRectSize(homeRoot);
        if (size.x > 0f && size.y > 0f)
        {
            return size;
        }

        size = ReadRectSize(pairingStartPage);
        if (size.x > 0f && size.y > 0f)
        {
            return size;
        }

        return DefaultMobilePageSize;
    }

    private static Vector2 ReadRectSize(Transform source)
    {
        RectTransform rect = source as RectTransform;
        if (rect == null)
        {
            return Vector2.zero;
        }

        Rect local = rect.rect;
        if (local.width <= 0f || local.height <= 0f)
        {
            return Vector2.zero;
        }

        return new Vector2(local.width, local.height);
    }

    private static void NormalizeRectTransform(RectTransform rect, Vector2 size)
    {
        if (rect == null)
        {
            return;
        }

        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        rect.anchoredPosition3D = Vector3.zero;
        rect.localRotation = Quaternion.identity;
        rect.localScale = Vector3.one;
    }

    private void NormalizeScentLabRootRect()
    {
        RectTransform rect = scentLabRoot as RectTransform;
        if (rect == null)
        {
            return;
        }

        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition3D = Vector3.zero;
        rect.sizeDelta = Vector2.zero;
        rect.localRotation = Quaternion.identity;
        rect.localScale = Vector3.one;
    }

    private void WireButtons()
    {
        Rebind(deviceSelectorBtn, HandleDeviceSelectorPressed);
        Rebind(deviceSettingsBtn, HandleMobileTopNavigationNotificationPressed);
        Rebind(
            scentLabTopNavigationRightButtonRect != null
                ? scentLabTopNavigationRightButtonRect.GetComponent<Button>()
                : null,
            HandleMobileTopNavigationNotificationPressed);
        Rebind(deviceOverlayDismissBtn, HandleDeviceOverlayDismissPressed);
        Rebind(overlaySelectBtn, HandleOverlaySelectPressed);
        Rebind(overlayAddBtn, HandleOverlayAddPressed);
        Rebind(cassetteExitBtn, HandleCassetteExitPressed);
        Rebind(homeBackdropBtn, HandleHomeBackdropPressed);
        Rebind(welcomeProceedBtn, HandleWelcomeProceedPressed);
        Rebind(welcomeAssemblyGuideBtn, HandleWelcomeAssemblyGuidePressed);
        Rebind(assemblyGuideCloseBtn, HandleAssemblyGuideClosePressed);
        Rebind(assemblyGuideContinueBtn, HandleAssemblyGuideClosePressed);
        Rebind(pairingStartConnectBtn, HandlePairingStartConnectPressed);
        Rebind(permissionsGrantBtn, HandlePermissionsGrantPressed);
        Rebind(permissionsAllowBtn, HandlePermissionsAllowPressed);
        Rebind(permissionsDontAllowBtn, HandlePermissionsDontAllowPressed);
        Rebind(permissionsOpenSettingsBtn, HandlePermissionsOpenSettingsPressed);
        Rebind(bluetoothOffTurnOnBtn, HandleBluetoothOffTurnOnPressed);
        Rebind(locationOffTurnOnBtn, HandleLocationOffTurnOnPressed);
        Rebind(pairingFailedRetryBtn, HandlePairingFailedRetryPressed);
        Rebind(pairingFailedBackBtn, HandlePairingFailedBackPressed);
        Rebind(scanningBackBtn, HandleScanningBackPressed);
        Rebind(pairingBackBtn, HandlePairingBackPressed);
        Rebind(connectedOnwardsBtn, HandleConnectedOnwardsPressed);
        Rebind(notificationGrantBtn, HandleNotificationGrantPressed);
        Rebind(notificationAllowBtn, HandleNotificationAllowPressed);
        Rebind(notificationDontAllowBtn, HandleNotificationDontAllowPressed);
        Rebind(mobileUpdateAvailableLaterBtn, HandleMobileFirmwareUpdateMaybeLaterPressed);
        Rebind(mobileUpdateAvailableUpdateBtn, HandleMobileFirmwareUpdatePressed);
        Rebind(mobileUpdateDownloadCancelBtn, HandleMobileFirmwareDownloadCancelPressed);
        Rebind(mobileUpdateCompleteGotItBtn, HandleMobileUpdateCompleteGotItPressed);
        Rebind(mobileNoInternetRetryBtn, HandleMobileNoInternetRetryPressed);
        Rebind(mobileNoInternetSkipBtn, HandleMobileFirmwareUpdateMaybeLaterPressed);
        Rebind(mobileUpdateFailedLaterBtn, HandleMobileFirmwareUpdateMaybeLaterPressed);
        Rebind(mobileUpdateFailedRetryBtn, HandleMobileUpdateFailedRetryPressed);
        Rebind(almostThereCalibrateBtn, HandleAlmostThereCalibratePressed);
        Rebind(almostThereSkipBtn, HandleAlmostThereSkipPressed);
        Rebind(calibrationPositionCloseBtn, HandleCalibrationClosePressed);
        Rebind(calibrationFlowerPlayBtn, HandleCalibrationFlowerPlayPressed);
        Rebind(calibrationFlowerRetryBtn, HandleCalibrationFlowerRetryPressed);
        Rebind(calibrationFlowerConfirmBtn, HandleCalibrationFlowerConfirmPressed);
        Rebind(calibrationIntensityCloseBtn, HandleCalibrationClosePressed);
        Rebind(calibrationIntensityProceedBtn, HandleCalibrationIntensityProceedPressed);
        Rebind(allDoneCalibrateBtn, HandleAllDoneCalibratePressed);
        Rebind(allDoneSkipBtn, HandleAllDoneSkipPressed);
        Rebind(homeHomeBtn, HandleScentLabHomePressed);
        Rebind(homeScentLabBtn, HandleHomeScentLabPressed);
        Rebind(playDemoBtn, HandlePlayDemoPressed);
        Rebind(homeAppPreferencesBtn, HandleMobilePreferencesPressed);
        Rebind(scentLabHomeBtn, HandleScentLabHomePressed);
        Rebind(scentLabAppPreferencesBtn, HandleMobilePreferencesPressed);
        RebindGeneratedOnboardingButtons();
        ApplyAlmostThereCalibrateAvailability();
        if (connectedDeviceNameInput != null)
        {
            connectedDeviceNameInput.onValueChanged.RemoveListener(HandleConnectedDeviceNameInputChanged);
            connectedDeviceNameInput.onValueChanged.AddListener(HandleConnectedDeviceNameInputChanged);
            connectedDeviceNameInput.onEndEdit.RemoveListener(HandleConnectedDeviceNameInputEndEdit);
            connectedDeviceNameInput.onEndEdit.AddListener(HandleConnectedDeviceNameInputEndEdit);
        }

        for (int i = 0; i < cassetteDetailButtons.Count; i++)
        {
            Rebind(cassetteDetailButtons[i], HandleCassetteDetailPressed);
        }

        for (int i = 0; i < intensityButtons.Count; i++)
        {
            Button button = intensityButtons[i];
            if (button == null)
            {
                continue;
            }

            int level = ParseIntensityLevel(button.name);
            if (level > 0)
            {
                int localLevel = level;
                Rebind(button, () => HandleIntensityPressed(localLevel));
            }
        }

        for (int i = 0; i < calibrationIntensityButtons.Count; i++)
        {
            Button button = calibrationIntensityButtons[i];
            if (button == null)
            {
                continue;
            }

            int level = ParseIntensityLevel(button.name);
            if (level > 0)
            {
                int localLevel = level;
                Rebind(button, () => HandleCalibrationIntensityLevelPressed(localLevel));
            }
        }
    }
}
