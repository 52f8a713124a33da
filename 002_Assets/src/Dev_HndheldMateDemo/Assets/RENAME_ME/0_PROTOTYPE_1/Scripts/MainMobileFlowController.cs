/*
 * Finds sprites and manages the connected-device name field and the mobile screen layout. A sprite
 * is taken from its configured field first, then from a Resources path, then from an Image under
 * the home, scent-lab or BLE roots matched by exact or partial object name. The device-name fetch
 * disables the name input and onward button, polls DeviceStatus each frame in a timeout coroutine,
 * and then fills the input either from the device or with a hint. Layout methods fit pages to a
 * resolved page size and to the screen safe area. Each layout pass caches the screen size and safe
 * area it used and skips the next call when neither has changed.
 */
using System;
using System.Collections;
using System.Linq;


using UnityEngine;

using UnityEngine.Networking;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

using Component = UnityEngine.Component;
using Random = UnityEngine.Random;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Tries three sources in order: the serialized sprite, the Resources asset, and then an exact
    /// scene search under both capitalizations of the object name.
    /// </summary>
    private Sprite ResolveTaltelioSprite()
    {
        if (IsUsableSprite(mobileTaltelioSprite))
            return mobileTaltelioSprite;

        var resourcesSprite = Resources.Load<Sprite>("Mobile/img - taltelio");
        if (IsUsableSprite(resourcesSprite))
            return resourcesSprite;

        return ResolveSceneSpriteExact("img - taltelio", "img - Taltelio");
    }

    /// <summary>
    /// Falls back to a substring search by object name only when the configured sprite is null or
    /// is the excluded missing-image texture.
    /// </summary>
    private Sprite ResolveConfiguredOrSceneSprite(Sprite configuredSprite, params string[] partialNames)
    {
        return IsUsableSprite(configuredSprite)
            ? configuredSprite
            : ResolveSceneSprite(partialNames);
    }

    private Sprite ResolveConfiguredOrSceneSpriteExact(Sprite configuredSprite, params string[] exactNames)
    {
        return IsUsableSprite(configuredSprite)
            ? configuredSprite
            : ResolveSceneSpriteExact(exactNames);
    }

    /// <summary>
    /// Searches root by root (home, scent lab, BLE) and tries every name inside each root before
    /// moving on. The first Image with a usable sprite wins, so a match under homeRoot beats an
    /// earlier-listed name that only exists under bleRoot. Null roots are skipped, and a null name
    /// array gives null.
    /// </summary>
    private Sprite ResolveSceneSpriteExact(params string[] exactNames)
    {
        if (exactNames == null)
            return null;

        var candidateRoots = new[] { homeRoot, scentLabRoot, bleRoot };
        foreach (var root in candidateRoots)
        {
            if (root == null)
                continue;

            for (int nameIndex = 0; nameIndex < exactNames.Length; nameIndex++)
            {
                var target = FindDeepExact(root, exactNames[nameIndex]);
                var image = target != null ? target.GetComponent<Image>() : null;
                if (image != null && IsUsableSprite(image.sprite))
                    return image.sprite;
            }
        }

        return null;
    }

    /// <summary>
    /// Follows the same root-major order as the exact search, but matches names with
    /// FindDeepContains. A short fragment can therefore hit an unrelated object that appears
    /// earlier in the hierarchy.
    /// </summary>
    private Sprite ResolveSceneSprite(params string[] partialNames)
    {
        if (partialNames == null)
            return null;

        var candidateRoots = new[] { homeRoot, scentLabRoot, bleRoot };
        foreach (var root in candidateRoots)
        {
            if (root == null)
                continue;

            for (int nameIndex = 0; nameIndex < partialNames.Length; nameIndex++)
            {
                var target = FindDeepContains(root, partialNames[nameIndex]);
                var image = target != null ? target.GetComponent<Image>() : null;
                if (image != null && IsUsableSprite(image.sprite))
                    return image.sprite;
            }
        }

        return null;
    }

    /// <summary>
    /// Rejects null sprites and any sprite named after the missing-image texture, compared
    /// case-insensitively, so that texture is never returned as a found sprite.
    /// </summary>
    private static bool IsUsableSprite(Sprite sprite)
    {
        return sprite != null &&
               !string.Equals(sprite.name, "missing_image_texture_128px", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Starts a fetch of the device name. If DeviceStatus already holds a valid name, it re-enables
    /// the controls, shows that name and warm-loads without requiring a name. Otherwise it locks
    /// the input and button, shows the fetching text, and runs a timeout coroutine.
    /// </summary>
    private void BeginConnectedDeviceNameFetch()
    {
        if (connectedDeviceNameInput == null)
            return;

        BeginCriticalMetadataBootstrap("mobile_connected_metadata");

        // Clamp(6, 1, 64) always yields 6, so the input never accepts more than 6 characters.
        var safeCharacterLimit = Mathf.Clamp(6, 1, 64);
        if (connectedDeviceNameInput.characterLimit != safeCharacterLimit)
            connectedDeviceNameInput.characterLimit = safeCharacterLimit;

        if (HasValidDeviceName(DeviceStatus.instance != null ? DeviceStatus.instance.deviceName : null))
        {
            StopConnectedDeviceNameFetch(enableControls: true);
            SyncConnectedDeviceNameInputFromDevice(force: true);
            StartSilentHomeDeviceWarmLoad(requireDeviceName: false);
            return;
        }

        // Stops any earlier fetch coroutine so two timeouts never run at once, and leaves the
        // controls disabled for the new fetch.
        StopConnectedDeviceNameFetch(enableControls: false);

        connectedDeviceNameFetching = true;
        // Clears the edited flag so the later sync from the device is not blocked by an earlier
        // user edit.
        connectedDeviceNameInputEdited = false;
        connectedDeviceNameInput.SetTextWithoutNotify(ConnectedDeviceNameFetchingText);
        SetConnectedDeviceNameFetchUi(fetching: true);

        // When metadata cannot be resolved, the fetch ends at once as a failure, which shows the
        // hint text and unlocks the controls.
        if (!CanResolveConnectedDeviceMetadata())
        {
            CompleteConnectedDeviceNameFetch(receivedDeviceName: false, stopRoutine: true);
            return;
        }

        StartSilentHomeDeviceWarmLoad(requireDeviceName: true);

        // Coroutines cannot start on an inactive object, so in that case the fetch is completed
        // immediately as a failure instead of leaving the controls locked.
        if (isActiveAndEnabled && gameObject.activeInHierarchy)
        {
            connectedDeviceNameFetchRoutine = StartCoroutine(ConnectedDeviceNameFetchTimeoutRoutine());
        }
        else
        {
            CompleteConnectedDeviceNameFetch(receivedDeviceName: false, stopRoutine: true);
        }
    }

    /// <summary>
    /// Polls DeviceStatus every frame until a valid name appears or the budget runs out. The budget
    /// is at least 0.5 s, so a configured 0 or a negative value still polls briefly. Unscaled time
    /// keeps the countdown running while timeScale is 0.
    /// </summary>
    private IEnumerator ConnectedDeviceNameFetchTimeoutRoutine()
    {
        var remaining = Mathf.Max(0.5f, connectedDeviceNameFetchTimeoutSeconds);
        var startTime = Time.unscaledTime;
        var nearbyHintShown = false;
        while (remaining > 0f)
        {
            if (HasValidDeviceName(DeviceStatus.instance != null ? DeviceStatus.instance.deviceName : null))
            {
                // Clears the handle before completing and passes stopRoutine false, because the
                // coroutine is finishing itself and must not be stopped from inside.
                connectedDeviceNameFetchRoutine = null;
                CompleteConnectedDeviceNameFetch(receivedDeviceName: true, stopRoutine: false);
                yield break;
            }

            // Shows the nearby hint once, 8 unscaled seconds into the fetch. With a 5 s timeout
            // this never fires, because the loop ends first.
            if (!nearbyHintShown && Time.unscaledTime - startTime >= 8f)
            {
                nearbyHintShown = true;
                if (connectedDeviceNameInput != null)
                {
                    connectedDeviceNameInput.SetTextWithoutNotify(ConnectedDeviceNameNearbyHintText);
                    connectedDeviceNameInputEdited = false;
                }
            }

            remaining -= Time.unscaledDeltaTime;
            yield return null;
        }

        connectedDeviceNameFetchRoutine = null;
        CompleteConnectedDeviceNameFetch(receivedDeviceName: false, stopRoutine: false);
    }

    /// <summary>
    /// Ends a fetch on either path. It stops the coroutine only when asked, unlocks the UI, fills
    /// the input from the device on success or shows the hint on failure, and then starts the warm
    /// load with requireDeviceName set to the success flag.
    /// </summary>
    private void CompleteConnectedDeviceNameFetch(bool receivedDeviceName, bool stopRoutine = true)
    {
        if (stopRoutine && connectedDeviceNameFetchRoutine != null)
        {
            StopCoroutine(connectedDeviceNameFetchRoutine);
            connectedDeviceNameFetchRoutine = null;
        }

        connectedDeviceNameFetching = false;
        SetConnectedDeviceNameFetchUi(fetching: false);

        if (receivedDeviceName)
        {
            SyncConnectedDeviceNameInputFromDevice(force: true);
        }
        else
        {
            SetConnectedDeviceNameTimeoutHint();
        }

        if (!receivedDeviceName)
        {
            Debug.LogWarning("[MainMobileFlowController] Timed out fetching device name for mobile onboarding; leaving nearby hint until device name arrives.");
        }

        StartSilentHomeDeviceWarmLoad(receivedDeviceName);
    }

    /// <summary>
    /// Toggles interactivity on both the name input and the onward button, and tints the input's
    /// target graphic with the disabled color while fetching.
    /// </summary>
    private void SetConnectedDeviceNameFetchUi(bool fetching)
    {
        if (connectedDeviceNameInput != null)
        {
            connectedDeviceNameInput.interactable = !fetching;
            if (connectedDeviceNameInput.targetGraphic != null)
                connectedDeviceNameInput.targetGraphic.color = fetching
                    ? ConnectedInputDisabledColor
                    : ConnectedPageBackgroundColor;
        }

        if (connectedOnwardsBtn != null)
            connectedOnwardsBtn.interactable = !fetching;
    }

    /// <summary>
    /// A name counts as valid only if it is not blank, is not "ERROR" (case-insensitive), and is
    /// not one of the two placeholder texts this class writes into the input.
    /// </summary>
    private static bool HasValidDeviceName(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
               && !string.Equals(value, "ERROR", StringComparison.OrdinalIgnoreCase)
               && !IsConnectedDeviceNamePlaceholder(value);
    }

    private static bool IsConnectedDeviceNamePlaceholder(string value)
    {
        return string.Equals(value, ConnectedDeviceNameFetchingText, StringComparison.OrdinalIgnoreCase)
               || string.Equals(value, ConnectedDeviceNameNearbyHintText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the device one more time before showing the hint, because the name may have arrived
    /// between the last poll and the timeout.
    /// </summary>
    private void SetConnectedDeviceNameTimeoutHint()
    {
        if (connectedDeviceNameInput == null)
            return;

        if (HasValidDeviceName(DeviceStatus.instance != null ? DeviceStatus.instance.deviceName : null))
        {
            SyncConnectedDeviceNameInputFromDevice(force: true);
            return;
        }

        connectedDeviceNameInput.SetTextWithoutNotify(ConnectedDeviceNameNearbyHintText);
        connectedDeviceNameInputEdited = false;
    }

    /// <summary>
    /// Writes the resolved name into the input without firing change events. Unless force is set,
    /// it leaves text the user has edited alone. The value is trimmed and cut to 6 characters, for
    /// example " ABCDEFGH " becomes "ABCDEF".
    /// </summary>
    private void SyncConnectedDeviceNameInputFromDevice(bool force = false)
    {
        if (connectedDeviceNameInput == null)
            return;

        if (!force && connectedDeviceNameInputEdited)
            return;

        var resolvedName = ResolveConnectedDeviceNameInputValue();
        // A blank resolved name leaves the current text, such as the hint, in place.
        if (string.IsNullOrWhiteSpace(resolvedName))
            return;

        var safeCharacterLimit = Mathf.Clamp(6, 1, 64);
        if (connectedDeviceNameInput.characterLimit != safeCharacterLimit)
            connectedDeviceNameInput.characterLimit = safeCharacterLimit;

        var safeValue = resolvedName.Trim();
        if (safeValue.Length > safeCharacterLimit)
            safeValue = safeValue.Substring(0, safeCharacterLimit);

        connectedDeviceNameInput.SetTextWithoutNotify(safeValue);
        connectedDeviceNameInputEdited = false;
    }

    /// <summary>
    /// Picks the display value in priority order: the DeviceStatus name of any length unless it is
    /// "ERROR", then the selected device's display name, then the manager's name, then the
    /// configured fallback. The last two names are used only if they are 6 characters or fewer
    /// after trimming; "Kitchen1" is skipped. A fallback over 6 characters is replaced by
    /// EmptyDeviceNameFallback.
    /// </summary>
    private string ResolveConnectedDeviceNameInputValue()
    {
        var safeCharacterLimit = Mathf.Clamp(6, 1, 64);

        if (DeviceStatus.instance != null)
        {
            var deviceName = DeviceStatus.instance.deviceName;
            // The DeviceStatus name is not length-checked here, because the caller truncates it to
            // the character limit.
            if (!string.IsNullOrWhiteSpace(deviceName)
                && !string.Equals(deviceName, "ERROR", StringComparison.OrdinalIgnoreCase))
                return deviceName.Trim();
        }

        var selectedDeviceName = SelectedDeviceDisplayName();
        if (!string.IsNullOrWhiteSpace(selectedDeviceName)
            && selectedDeviceName.Trim().Length <= safeCharacterLimit)
            return selectedDeviceName.Trim();

        var manager = GetManager();

        if (manager != null)
        {
            var managerDeviceName = manager.GetDeviceName();
            if (!string.IsNullOrWhiteSpace(managerDeviceName) && managerDeviceName.Trim().Length <= safeCharacterLimit)
                return managerDeviceName.Trim();
        }

        var fallback = string.IsNullOrWhiteSpace(connectedDeviceNameFallback)
            ? EmptyDeviceNameFallback
            : connectedDeviceNameFallback.Trim();

        return fallback.Length > safeCharacterLimit ? EmptyDeviceNameFallback : fallback;
    }

    /// <summary>
    /// Commits the typed name. Blank input restores the device name, and placeholder text is
    /// ignored. The value is trimmed and truncated to 6 characters, then pushed to DeviceStatus
    /// only while the connection manager reports a connection and the value differs.
    /// </summary>
    private void ApplyConnectedDeviceNameFromInput()
    {
        if (connectedDeviceNameInput == null)
            return;

        var value = connectedDeviceNameInput.text;
        if (string.IsNullOrWhiteSpace(value))
        {
            SyncConnectedDeviceNameInputFromDevice(force: true);
            return;
        }

        var safeCharacterLimit = Mathf.Clamp(6, 1, 64);
        var safeValue = value.Trim();
        // This check stops the fetching or hint text from being saved as the device name when the
        // field loses focus.
        if (IsConnectedDeviceNamePlaceholder(safeValue))
            return;

        if (safeValue.Length > safeCharacterLimit)
            safeValue = safeValue.Substring(0, safeCharacterLimit);

        connectedDeviceNameInput.SetTextWithoutNotify(safeValue);
        connectedDeviceNameInputEdited = false;

        if (DeviceStatus.instance == null
            || SELDEREX.ConnectionManager.instance == null
            || !SELDEREX.ConnectionManager.instance.isConnected)
            return;

        var existingDeviceName = DeviceStatus.instance.deviceName;
        // The comparison is ordinal, so a case-only change such as "abc" to "ABC" still counts as
        // a rename and is pushed to DeviceStatus.
        if (string.Equals(safeValue, existingDeviceName, StringComparison.Ordinal))
            return;

        // After renaming, it refreshes the labels and rows so the new name shows outside the input
        // as well.
        DeviceStatus.instance.SetDeviceName(safeValue);
        RefreshConnectedLabels();
        RefreshRows(false);
    }
    
    /// <summary>
    /// Clears the cached controller first so that a missing card leaves a null reference rather
    /// than a stale one. It then reuses or adds a TopScentsController on the card and refreshes it
    /// at once.
    /// </summary>
    private void EnsureTopScentsController()
    {
        topScentsController = null;
        if (topScentsCardRect == null)
            return;

        topScentsController = topScentsCardRect.GetComponent<TopScentsController>();
        if (topScentsController == null)
        {
            topScentsController = topScentsCardRect.gameObject.AddComponent<TopScentsController>();
        }

        // Refresh immediately
        topScentsController.RefreshTopScents();
    }

    /// <summary>
    /// Returns without changes if no listed path leads to an object with a Canvas. Otherwise the
    /// loading blocker is set up and a CanvasScaler is always found or added, even when its
    /// settings are not overridden.
    /// </summary>
    private void ConfigureCanvas()
    {
        var canvasTransform = FindFirstByPath(CanvasRootPaths);
        if (canvasTransform == null || canvasTransform.GetComponent<Canvas>() == null)
            return;
        EnsureGlobalLoadingBlocker(canvasTransform);

        canvasScaler = canvasTransform.GetComponent<CanvasScaler>();
        if (canvasScaler == null)
        {
            canvasScaler = canvasTransform.gameObject.AddComponent<CanvasScaler>();
        }

        // Scene-owned scaler is the source of truth in prefab mode. Keep this opt-in only.
        if (!overrideCanvasScalerAtRuntime)
            return;

        canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        canvasScaler.referenceResolution = referenceResolution;
        canvasScaler.screenMatchMode = screenMatchMode;
        canvasScaler.matchWidthOrHeight = matchWidthOrHeight;
    }

    /// <summary>
    /// Resolves the page size once and applies it to every root and page. The calibration-intensity
    /// page gets its own size and is then given its responsive fit.
    /// </summary>
    private void NormalizeMobileLayout()
    {
        mobilePageSize = ResolveMobilePageSize();

        NormalizeRectTransform(homeRoot as RectTransform, mobilePageSize);
        NormalizeRectTransform(scentLabRoot as RectTransform, mobilePageSize);
        NormalizeRectTransform(bleRoot as RectTransform, mobilePageSize);
        NormalizeRectTransform(welcomePage as RectTransform, mobilePageSize);
        NormalizeRectTransform(assemblyGuidePage as RectTransform, mobilePageSize);
        NormalizeRectTransform(pairingStartPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(permissionsCheckPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(permissionsPromptPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(permissionsCheckErrorPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(permissionPromptOverlay, mobilePageSize);
        NormalizeRectTransform(bluetoothOffPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(locationOffPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(pairingFailedPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(scanningPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(pairingPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(selectPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(connectedPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(notificationPermissionPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(notificationsPromptPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(phoneChecksUpdatesPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(mobileUpdateAvailablePage as RectTransform, mobilePageSize);
        NormalizeRectTransform(mobileUpdateDownloadingPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(mobileUpdateUpdatingPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(mobileUpdateCompletePage as RectTransform, mobilePageSize);
        NormalizeRectTransform(mobileNoInternetPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(mobileUpdateFailedPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(almostTherePage as RectTransform, mobilePageSize);
        NormalizeRectTransform(calibrationIntensityPage as RectTransform, ResolveCalibrationPageSize());
        NormalizeRectTransform(allDonePage as RectTransform, mobilePageSize);
        NormalizeRectTransform(logoStartPage as RectTransform, mobilePageSize);
        NormalizeRectTransform(logoEndPage as RectTransform, mobilePageSize);
        ApplyCalibrationIntensityResponsiveFit();
    }

    /// <summary>
    /// Reapplies the root fits, the calibration fit, the home width pinning and the camera
    /// background only when forced or when the screen size or safe area has changed.
    /// </summary>
    private void ApplyResponsiveLayoutIfNeeded(bool force = false)
    {
        var safeArea = ResolveTargetSafeArea();
        var currentScreenSize = new Vector2Int(Screen.width, Screen.height);
        if (!force && currentScreenSize == lastScreenSize && RectApproximatelyEqual(safeArea, lastSafeArea))
            return;

        ApplyRootFit(homeRoot as RectTransform, mobilePageSize, safeArea);
        ApplyRootFit(bleRoot as RectTransform, mobilePageSize, safeArea);
        ApplyCalibrationIntensityResponsiveFit();
        ApplyHomeScreenPhoneWidthAdjustments(safeArea);
        ConfigureCameraBackground();

        // These cache fields are shared with ApplyHomeLayoutIfNeeded. After either method runs,
        // the other skips the same screen state unless it is forced.
        lastScreenSize = currentScreenSize;
        lastSafeArea = safeArea;
        RefreshDeviceOverlayPresentation();
    }

    /// <summary>
    /// Runs only the home width pinning, gated by the same cache as the full responsive pass.
    /// </summary>
    private void ApplyHomeLayoutIfNeeded(bool force = false)
    {
        var safeArea = ResolveTargetSafeArea();
        var currentScreenSize = new Vector2Int(Screen.width, Screen.height);
        if (!force && currentScreenSize == lastScreenSize && RectApproximatelyEqual(safeArea, lastSafeArea))
            return;

        ApplyHomeScreenPhoneWidthAdjustments(safeArea);
        lastScreenSize = currentScreenSize;
        lastSafeArea = safeArea;
        RefreshDeviceOverlayPresentation();
    }

    /// <summary>
    /// Repairs inverted rects before pinning widths, so widths are pinned on corrected anchors. The
    /// top navigation content fit runs after its bar is pinned, and the scroll layout refresh runs
    /// last so it sees the final sizes.
    /// </summary>
    private void ApplyHomeScreenPhoneWidthAdjustments(Rect safeAreaPixels)
    {
        FixRectInversionsInHomeScreen();
        // Keep Home's native sandwich layout except for width pinning to
        // prevent side padding on Samsung A15.
        ApplyRectFullWidthToSafeArea(topNavigationRect, safeAreaPixels);
        ApplyTopNavigationContentFit();
        ApplyRectFullWidthToSafeArea(homeScrollRect, safeAreaPixels);
        ApplyRectFullWidthToSafeArea(bottomNavigationRect, safeAreaPixels);
        ApplyHomeContentInsets(safeAreaPixels);
        RefreshHomeScrollLayout();
    }

    /// <summary>
    /// Records the scene's original padding and offsets. The top safe-area methods compute from
    /// these base values, so repeating them sets the same result instead of adding the inset again.
    /// This must run before them.
    /// </summary>
    private void CaptureTopSafeAreaBaseLayout()
    {
        if (homeContainerLayout != null)
            baseHomeContainerTopPadding = homeContainerLayout.padding.top;

        if (homeScrollRect != null)
        {
            homeScrollBaseOffsetMin = homeScrollRect.offsetMin;
            homeScrollBaseOffsetMax = homeScrollRect.offsetMax;
        }

        var homeContentLayout = homeScrollContentRootRect != null
            ? homeScrollContentRootRect.GetComponent<VerticalLayoutGroup>()
            : null;
        if (homeContentLayout != null)
            baseHomeContentBottomPadding = homeContentLayout.padding.bottom;

        if (scentLabScrollRect != null)
        {
            scentLabScrollBaseOffsetMin = scentLabScrollRect.offsetMin;
            scentLabScrollBaseOffsetMax = scentLabScrollRect.offsetMax;
        }

        if (scentLabContentRootRect != null)
        {
            scentLabContentBaseOffsetMin = scentLabContentRootRect.offsetMin;
            scentLabContentBaseOffsetMax = scentLabContentRootRect.offsetMax;
        }
    }

    /// <summary>
    /// Uses its own size and safe-area cache, separate from the responsive-layout cache, so both
    /// passes track changes independently.
    /// </summary>
    private void ApplyTopSafeAreaIfNeeded(bool force = false)
    {
        var safeArea = ResolveTargetSafeArea();
        var currentScreenSize = new Vector2Int(Screen.width, Screen.height);
        if (!force && currentScreenSize == lastTopInsetScreenSize && RectApproximatelyEqual(safeArea, lastTopInsetSafeArea))
            return;

        ApplyHomeTopSafeArea(safeArea);
        ApplyScentLabTopSafeArea(safeArea);

        lastTopInsetScreenSize = currentScreenSize;
        lastTopInsetSafeArea = safeArea;
        RefreshDeviceOverlayPresentation();
    }

    /// <summary>
    /// Measures the top inset in pixels as the screen height minus the safe area's top edge, for
    /// example 2400 − 2300 = 100 px. It converts that to local units and subtracts the gap already
    /// provided by the padding and the navigation bar. Only the remainder is added to the top
    /// padding.
    /// </summary>
    private void ApplyHomeTopSafeArea(Rect safeAreaPixels)
    {
        if (homeContainerLayout == null || homeContainerRect == null)
            return;

        var topInsetPixels = Mathf.Max(0f, Screen.height - safeAreaPixels.yMax);
        var baseVisualTopGap = ResolveTopNavigationContentTopGapLocalUnits(
            topNavigationRect,
            topNavigationLeftButtonRect,
            topNavigationRightButtonRect);
        var additionalTopGap = ResolveAdditionalTopGapLocalUnits(
            homeContainerRect,
            topInsetPixels,
            baseHomeContainerTopPadding + baseVisualTopGap);
        // With base padding 10 and an extra gap of 17.6 units, the result is 10 + 18 = 28. The Max
        // keeps the padding from ever dropping below its base value.
        var targetTopPadding = Mathf.Max(
            baseHomeContainerTopPadding,
            baseHomeContainerTopPadding + Mathf.RoundToInt(additionalTopGap));

        var padding = homeContainerLayout.padding;
        // Marks the layout for rebuild only when the padding actually changes, which avoids a
        // rebuild on every forced pass.
        if (padding.top != targetTopPadding)
        {
            padding.top = targetTopPadding;
            homeContainerLayout.padding = padding;
            LayoutRebuilder.MarkLayoutForRebuild(homeContainerRect);
        }

        ApplyTopSafeAreaFill(
            homeRoot as RectTransform,
            homeContainerRect,
            topNavigationRect,
            ref homeTopSafeAreaFillRect,
            additionalTopGap);

        ApplyAdditionalTopGapToStretchRect(
            homeScrollRect,
            homeScrollBaseOffsetMin,
            homeScrollBaseOffsetMax,
            additionalTopGap);

        // Shifts the scent-lab scroll rect here only if it is not inside the scent-lab content
        // root. That root is shifted separately, and shifting both would double the gap.
        if (scentLabScrollRect != null
            && (scentLabContentRootRect == null || !scentLabScrollRect.IsChildOf(scentLabContentRootRect)))
        {
            ApplyAdditionalTopGapToStretchRect(
                scentLabScrollRect,
                scentLabScrollBaseOffsetMin,
                scentLabScrollBaseOffsetMax,
                additionalTopGap);
        }

        RefreshHomeScrollLayout();
    }

    /// <summary>
    /// Counts the content root's own top offset and the centring gap of the scent-lab navigation
    /// buttons as space that already exists. It converts the inset using the content root's parent,
    /// which is the space its offsets are measured in.
    /// </summary>
    private void ApplyScentLabTopSafeArea(Rect safeAreaPixels)
    {
        if (scentLabContentRootRect == null)
            return;

        var topInsetPixels = Mathf.Max(0f, Screen.height - safeAreaPixels.yMax);
        var baseTopVisualGap = Mathf.Max(0f, -scentLabContentBaseOffsetMax.y);
        var baseVisualTopGap = ResolveTopNavigationContentTopGapLocalUnits(
            scentLabTopNavigationRect,
            scentLabTopNavigationLeftButtonRect,
            scentLabTopNavigationRightButtonRect);
        var additionalTopGap = ResolveAdditionalTopGapLocalUnits(
            scentLabContentRootRect.parent as RectTransform,
            topInsetPixels,
            baseTopVisualGap + baseVisualTopGap);

        ApplyTopSafeAreaFill(
            scentLabRoot as RectTransform,
            scentLabContentRootRect,
            scentLabTopNavigationRect,
            ref scentLabTopSafeAreaFillRect,
            additionalTopGap);

        ApplyAdditionalTopGapToStretchRect(
            scentLabContentRootRect,
            scentLabContentBaseOffsetMin,
            scentLabContentBaseOffsetMax,
            additionalTopGap);
    }

    /// <summary>
    /// Shows a colored strip across the top of the screen root only when the extra gap exceeds 0.5
    /// local units. The strip is top-anchored and stretched to full width, its height is the gap,
    /// and it takes the navigation bar's color.
    /// </summary>
    private void ApplyTopSafeAreaFill(
        RectTransform screenRootRect,
        RectTransform contentRootRect,
        RectTransform navigationRect,
        ref RectTransform fillRect,
        float fillHeightLocalUnits)
    {
        if (screenRootRect == null || contentRootRect == null || navigationRect == null)
            return;

        fillRect = EnsureTopSafeAreaFill(screenRootRect, contentRootRect, fillRect);
        if (fillRect == null)
            return;

        var shouldShow = fillHeightLocalUnits > 0.5f;
        if (fillRect.gameObject.activeSelf != shouldShow)
            fillRect.gameObject.SetActive(shouldShow);

        if (!shouldShow)
            return;

        var fillImage = fillRect.GetComponent<Image>();
        if (fillImage != null)
            fillImage.color = ResolveTopSafeAreaFillColor(navigationRect);

        fillRect.anchorMin = new Vector2(0f, 1f);
        fillRect.anchorMax = new Vector2(1f, 1f);
        fillRect.pivot = new Vector2(0.5f, 1f);
        fillRect.anchoredPosition = Vector2.zero;
        fillRect.offsetMin = new Vector2(0f, -fillHeightLocalUnits);
        fillRect.offsetMax = Vector2.zero;
        fillRect.localScale = Vector3.one;
        fillRect.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Reuses the cached fill, then a child found by the fill name, and only creates a new one when
    /// neither exists. This keeps repeated calls from adding duplicates.
    /// </summary>
    private static RectTransform EnsureTopSafeAreaFill(
        RectTransform screenRootRect,
        RectTransform contentRootRect,
        RectTransform existingFillRect)
    {
        if (screenRootRect == null || contentRootRect == null)
            return null;

        var fillRect = existingFillRect;
        if (fillRect == null)
            fillRect = FindDeepExact(screenRootRect, TopSafeAreaFillName) as RectTransform;

        if (fillRect == null)
        {
            var fillObject = new GameObject(
                TopSafeAreaFillName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(LayoutElement));
            fillRect = fillObject.transform as RectTransform;
        }

        if (fillRect == null)
            return null;

        if (fillRect.parent != screenRootRect)
            fillRect.SetParent(screenRootRect, false);

        // Moves the fill to the sibling index the content root currently holds, which sets its
        // draw order relative to that content.
        fillRect.SetSiblingIndex(Mathf.Max(0, contentRootRect.GetSiblingIndex()));
        fillRect.gameObject.layer = screenRootRect.gameObject.layer;

        var fillImage = fillRect.GetComponent<Image>();
        if (fillImage == null)
            fillImage = fillRect.gameObject.AddComponent<Image>();
        // The fill does not take raycasts, so it never blocks taps on content beneath it.
        // ignoreLayout keeps parent layout groups from moving or sizing it.
        fillImage.raycastTarget = false;

        var layoutElement = fillRect.GetComponent<LayoutElement>();
        if (layoutElement == null)
            layoutElement = fillRect.gameObject.AddComponent<LayoutElement>();
        layoutElement.ignoreLayout = true;

        return fillRect;
    }

    /// <summary>
    /// Copies the navigation bar's Image color so the strip blends with the bar, and falls back to
    /// a fixed color when there is no Image.
    /// </summary>
    private static Color ResolveTopSafeAreaFillColor(RectTransform navigationRect)
    {
        var navigationImage = navigationRect != null ? navigationRect.GetComponent<Image>() : null;
        return navigationImage != null ? navigationImage.color : TopSafeAreaFillFallbackColor;
    }

    /// <summary>
    /// Always starts from the captured base offsets, so calling this again with the same gap gives
    /// the same rect. A base top offset of −20 with a gap of 18 gives offsetMax.y = −38. A positive
    /// base top offset counts as no gap, and a negative gap is ignored.
    /// </summary>
    private static void ApplyAdditionalTopGapToStretchRect(
        RectTransform rect,
        Vector2 baseOffsetMin,
        Vector2 baseOffsetMax,
        float additionalTopGapLocalUnits)
    {
        if (rect == null)
            return;

        var currentTopVisualGap = Mathf.Max(0f, -baseOffsetMax.y);
        var baseTopVisualGap = currentTopVisualGap + Mathf.Max(0f, additionalTopGapLocalUnits);

        rect.offsetMin = baseOffsetMin;
        rect.offsetMax = new Vector2(baseOffsetMax.x, -baseTopVisualGap);
        LayoutRebuilder.MarkLayoutForRebuild(rect);
    }

    /// <summary>
    /// Converts the pixel inset to the reference rect's local units and subtracts the existing
    /// visual gap, never returning less than 0. An inset of 40 units against a 22-unit gap adds 18.
    /// </summary>
    private static float ResolveAdditionalTopGapLocalUnits(
        RectTransform referenceRect,
        float topInsetPixels,
        float baseVisualTopGapLocalUnits)
    {
        var topInsetLocalUnits = PixelsToLocalUnitsY(referenceRect, topInsetPixels);
        return Mathf.Max(0f, topInsetLocalUnits - Mathf.Max(0f, baseVisualTopGapLocalUnits));
    }

    /// <summary>
    /// Returns the space above the buttons when they are centred vertically in the bar, which is
    /// half the leftover height. A 56-unit bar with 32-unit buttons gives (56 − 32) × 0.5 = 12.
    /// Missing buttons are treated as 32 units tall, or as the bar's own height if that is smaller.
    /// </summary>
    private static float ResolveTopNavigationContentTopGapLocalUnits(
        RectTransform navigationRect,
        RectTransform leftButtonRect,
        RectTransform rightButtonRect)
    {
        var navigationHeight = ResolveRectHeight(navigationRect);
        if (navigationHeight <= 0f)
            return 0f;

        var buttonHeight = Mathf.Max(ResolveRectHeight(leftButtonRect), ResolveRectHeight(rightButtonRect));
        if (buttonHeight <= 0f)
            buttonHeight = Mathf.Min(navigationHeight, 32f);

        var verticalOffset = Mathf.Max(0f, (navigationHeight - buttonHeight) * 0.5f);
        return verticalOffset;
    }

    /// <summary>
    /// Uses the laid-out rect height, and falls back to the absolute sizeDelta height when the rect
    /// has no positive height yet, for example before layout has run.
    /// </summary>
    private static float ResolveRectHeight(RectTransform rect)
    {
        if (rect == null)
            return 0f;

        var height = rect.rect.height;
        return height > 0f ? height : Mathf.Abs(rect.sizeDelta.y);
    }
}
