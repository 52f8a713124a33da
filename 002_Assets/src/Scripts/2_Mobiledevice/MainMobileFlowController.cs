/*
 * Builds parts of the mobile onboarding and calibration screens in code and controls when the
 * calibration positioning videos play. Poster images go behind each video host; sprites made from
 * Resources textures are cached by resource name until the release step destroys them. Playback
 * follows a page-active flag and the scroll position: each scroll change measures every bound
 * video against the scroll viewport and starts or stops it. The release step unhooks the scroll
 * listener, frees the players and clears the bindings and poster cache, so no later refresh
 * touches old objects. Other builders assemble the intensity cards, the pairing start screen and
 * the assembly guide body from the shared layout helpers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MPUIKIT;

public partial class MainMobileFlowController : MonoBehaviour
{

    /// <summary>
    /// Adds a full-size, non-clickable poster image behind the parent's other children. Nothing is
    /// added when the parent is null or the poster can't be resolved.
    /// </summary>
    private void AddCalibrationPositioningPoster(RectTransform parent, string videoResource)
    {
        Sprite posterSprite = ResolveCalibrationPositioningPosterSprite(videoResource);
        if (parent == null || posterSprite == null)
        {
            return;
        }

        RectTransform poster = CreateUiRect("Video Poster", parent);
        StretchToFill(poster);
        // UGUI draws siblings in order, so moving the poster first keeps it under the video and
        // any overlays.
        poster.SetAsFirstSibling();
        Image posterImage = poster.gameObject.AddComponent<Image>();
        posterImage.sprite = posterSprite;
        posterImage.color = Color.white;
        posterImage.preserveAspect = false;
        posterImage.raycastTarget = false;
    }

    /// <summary>
    /// Setting the page flag first matters: once it is false, scroll callbacks make
    /// RefreshCalibrationPositioningVisibleVideos return early, so stopped videos stay stopped.
    /// </summary>
    private void SetCalibrationPositioningVideoPlayback(bool shouldPlay)
    {
        calibrationPositioningVideoPageActive = shouldPlay;
        if (shouldPlay)
        {
            // Layout must be current before bounds are measured, or newly shown hosts could report
            // stale or zero sizes and be judged hidden.
            Canvas.ForceUpdateCanvases();
            // A forced refresh applies the state to every binding, even where its playing flag
            // already matches.
            RefreshCalibrationPositioningVisibleVideos(true);
            return;
        }

        // Stopping ignores visibility and sends false to every binding.
        for (int i = 0; i < calibrationPositioningVideoBindings.Count; i++)
        {
            SetCalibrationPositioningVideoBindingPlayback(calibrationPositioningVideoBindings[i], false);
        }
    }

    /// <summary>
    /// Scroll listener. The scroll position is unused; each change re-measures all bindings.
    /// </summary>
    private void HandleCalibrationPositioningScrollChanged(Vector2 _)
    {
        RefreshCalibrationPositioningVisibleVideos(false);
    }

    /// <summary>
    /// Does nothing while the page flag is off. Without force, only bindings whose visibility
    /// differs from their playing flag are updated, so a scroll that changes nothing makes no
    /// player calls.
    /// </summary>
    private void RefreshCalibrationPositioningVisibleVideos(bool force)
    {
        if (!calibrationPositioningVideoPageActive)
        {
            return;
        }

        for (int i = 0; i < calibrationPositioningVideoBindings.Count; i++)
        {
            CalibrationPositioningVideoBinding binding = calibrationPositioningVideoBindings[i];
            bool visible = IsCalibrationPositioningVideoVisible(binding);
            if (force || visible != binding.playing)
            {
                SetCalibrationPositioningVideoBindingPlayback(binding, visible);
            }
        }
    }

    /// <summary>
    /// Bindings with no player are skipped, and their playing flag is left unchanged.
    /// </summary>
    private void SetCalibrationPositioningVideoBindingPlayback(CalibrationPositioningVideoBinding binding, bool shouldPlay)
    {
        if (binding == null || binding.player == null)
        {
            return;
        }

        // The same value is passed as the first and third arguments; the stop path and the
        // assembly guide setup pass false.
        binding.player.ApplyFlowState(shouldPlay, false, shouldPlay);
        binding.playing = shouldPlay;
    }

    /// <summary>
    /// A binding counts as visible only when its host is active in the hierarchy and enough of its
    /// height lies inside the scroll viewport. Missing references count as hidden.
    /// </summary>
    private bool IsCalibrationPositioningVideoVisible(CalibrationPositioningVideoBinding binding)
    {
        if (binding == null ||
            binding.hostRect == null ||
            calibrationPositioningScrollRect == null ||
            calibrationPositioningScrollRect.viewport == null ||
            !binding.hostRect.gameObject.activeInHierarchy)
        {
            return false;
        }

        // Bounds are taken in the viewport's local space, so they can be compared directly with
        // the viewport rect.
        Bounds hostBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
            calibrationPositioningScrollRect.viewport,
            binding.hostRect);
        Rect viewportRect = calibrationPositioningScrollRect.viewport.rect;
        // Overlap is the lower of the two tops minus the higher of the two bottoms; a negative
        // result means no overlap. Example: viewport y from -400 to 0, host y from -500 to -300,
        // so overlap is -300 - (-400) = 100.
        float visibleHeight = Mathf.Min(hostBounds.max.y, viewportRect.yMax) - Mathf.Max(hostBounds.min.y, viewportRect.yMin);
        float visibleWidth = Mathf.Min(hostBounds.max.x, viewportRect.xMax) - Mathf.Max(hostBounds.min.x, viewportRect.xMin);
        // The zero-height check also guards the division below.
        if (visibleHeight <= 0f || visibleWidth <= 0f || hostBounds.size.y <= 0f)
        {
            return false;
        }

        // Only the vertical fraction is tested; width only needs to be positive. In the example,
        // 100 / 200 = 0.5, which plays when the threshold is at most 0.5.
        return visibleHeight / hostBounds.size.y >= CalibrationPositioningVideoVisibleHeightThreshold;
    }

    /// <summary>
    /// Teardown for the positioning page. The listener is removed first so no scroll event can run
    /// against bindings that are being cleared.
    /// </summary>
    private void ReleaseCalibrationPositioningVideoResources()
    {
        if (calibrationPositioningScrollRect != null)
        {
            calibrationPositioningScrollRect.onValueChanged.RemoveListener(HandleCalibrationPositioningScrollChanged);
        }

        // Each player is told to release its playback resources before its binding is dropped from
        // the list.
        for (int i = 0; i < calibrationPositioningVideoBindings.Count; i++)
        {
            AssemblyGuideVideoPlayer player = calibrationPositioningVideoBindings[i].player;
            if (player != null)
            {
                player.ReleasePlaybackResources(true);
            }
        }

        calibrationPositioningVideoPageActive = false;
        calibrationPositioningScrollRect = null;
        calibrationPositioningVideoBindings.Clear();
        // Destroys the cached poster sprites too, so the next build loads fresh ones.
        ClearCalibrationPositioningPosterSpriteCache();
    }

    /// <summary>
    /// Returns null for blank names and for missing textures. A cached entry that is null, or a
    /// destroyed Unity object that compares equal to null, falls through and is loaded again.
    /// </summary>
    private Sprite ResolveCalibrationPositioningPosterSprite(string resourceName)
    {
        if (string.IsNullOrWhiteSpace(resourceName))
        {
            return null;
        }

        Sprite cached;
        if (calibrationPositioningPosterSpriteCache.TryGetValue(resourceName, out cached) && cached != null)
        {
            return cached;
        }

        Texture2D texture = Resources.Load<Texture2D>(CalibrationPositioningPosterResourcePrefix + resourceName);
        if (texture == null)
        {
            Debug.LogWarning("[MainMobileFlowController] Missing calibration video poster resource: MobileCalibrationVideoPosters/" + resourceName);
            return null;
        }

        // The sprite covers the whole texture, is pivoted at its centre and uses the intensity
        // image height as its pixels-per-unit.
        Sprite sprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            CalibrationIntensityImageHeight);
        sprite.name = resourceName + "_poster";
        // Indexer assignment replaces any dead cached entry for the same name.
        calibrationPositioningPosterSpriteCache[resourceName] = sprite;
        return sprite;
    }

    /// <summary>
    /// Sprites made with Sprite.Create belong to this cache, so they are destroyed here. The
    /// textures they were made from are not destroyed here.
    /// </summary>
    private void ClearCalibrationPositioningPosterSpriteCache()
    {
        foreach (Sprite sprite in calibrationPositioningPosterSpriteCache.Values)
        {
            if (sprite != null)
            {
                DestroyUnityObject(sprite);
            }
        }

        calibrationPositioningPosterSpriteCache.Clear();
    }

    /// <summary>
    /// Draws a dashed line as a row of separate 7x2 dash images inside a 6-high strip, starting a
    /// new dash every 12 units, which leaves 5-unit gaps.
    /// </summary>
    private void BuildDashedDistanceLine(Transform parent, float x, float y, float width)
    {
        RectTransform line = CreateUiRect("Distance Line", parent);
        PositionTopLeft(line, x, y, width, 6f);
        float cursor = 0f;
        int index = 0;
        // A dash is added only if it ends within the width; the 0.01 tolerance lets a dash that
        // ends exactly at the edge survive rounding. Width 40 gives dashes at 0, 12 and 24; the
        // next would end at 43 and is dropped. Width 31 keeps the dash at 24.
        while (cursor + 7f <= width + 0.01f)
        {
            RectTransform dash = CreateUiRect("Dash " + index, line);
            PositionTopLeft(dash, cursor, 2f, 7f, 2f);
            Graphic dashGraphic = dash.gameObject.AddComponent<Image>();
            dashGraphic.color = ConnectedProgressFillColor;
            dashGraphic.raycastTarget = false;
            cursor += 12f;
            index++;
        }
    }

    /// <summary>
    /// Builds one tappable intensity card: an image area with a play overlay on top of a pip
    /// selector and label, plus a border that shows only for the selected level. No click handler
    /// is attached here.
    /// </summary>
    private void CreateCalibrationIntensityCard(Transform parent, int level)
    {
        RectTransform card = CreateUiRect("Calibration Level " + level + " Card", parent);
        AddPreferredSize(card, CalibrationIntensityCardWidth, CalibrationIntensityCardHeight);
        MPImageBasic cardImage = AddRoundedRectImage(card.gameObject, ConnectedInnerCardColor, 12f, true);
        cardImage.OutlineWidth = 0f;
        cardImage.OutlineColor = ConnectedInnerCardColor;
        Button cardButton = card.gameObject.AddComponent<Button>();
        cardButton.targetGraphic = cardImage;
        cardButton.transition = Selectable.Transition.ColorTint;
        cardButton.navigation = new Navigation { mode = Navigation.Mode.None };
        // Renames the card to the button prefix plus the level, replacing the descriptive name
        // given at creation.
        card.gameObject.name = CalibrationIntensityLevelButtonPrefix + level;

        RectTransform visual = CreateUiRect("Visual / ScentTriggerIcon", card);
        PositionTopLeft(visual, 0f, 0f, CalibrationIntensityCardWidth, CalibrationIntensityImageHeight);
        AddRoundedRectImage(visual.gameObject, new Color32(0xE5, 0xBE, 0xBA, 0xFF), 9f, false);
        BuildCalibrationCenteredOdorImage(visual, CalibrationScentIntensityKey, new Vector2(84f, 84f), 1f);
        AddCalibrationPlayOverlay(visual, MobileTopNavigationNotificationButtonSize);

        RectTransform container = CreateUiRect("IntensityLevelContainer", card);
        // The selector area starts directly below the image area and is 120 high.
        PositionTopLeft(container, 0f, CalibrationIntensityImageHeight, CalibrationIntensityCardWidth, 120f);
        RectTransform selector = CreateUiRect("Selector / IntensityLevel", container);
        PositionTopLeft(selector, 16f, 16f, 135.5f, 88f);
        MPImageBasic selectorImage = AddRoundedRectImage(selector.gameObject, Color.white, 2f, false);
        selectorImage.OutlineWidth = 1f;
        selectorImage.OutlineColor = ConnectedBorderColor;
        // Layout settings go through ConfigureVerticalLayout; the component is then fetched back
        // to centre its children.
        ConfigureVerticalLayout(selector, 12f, 16, 16, 20, 20, false);
        VerticalLayoutGroup selectorLayout = selector.GetComponent<VerticalLayoutGroup>();
        if (selectorLayout != null)
        {
            selectorLayout.childAlignment = TextAnchor.MiddleCenter;
        }

        BuildCalibrationIntensityPips(selector, level);
        TextMeshProUGUI levelText = CreateTmpText("Text Level", selector, "Level " + level, 14f, ConnectedTextPrimaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        levelText.alignment = TextAlignmentOptions.Center;
        AddPreferredHeight(levelText.rectTransform, MobileTopNavigationNotificationIconSize);

        RectTransform selectedBorder = CreateUiRect("Selected Border", card);
        StretchToFill(selectedBorder);
        MPImageBasic selectedImage = AddRoundedRectImage(selectedBorder.gameObject, PermissionAccentColor, 12f, false);
        selectedImage.StrokeWidth = 2f;
        selectedImage.OutlineWidth = 0f;
        // The border is shown only when this card's level equals the current selectedIntensity,
        // and is moved last so it draws over everything else on the card.
        selectedBorder.gameObject.SetActive(level == selectedIntensity);
        selectedBorder.SetAsLastSibling();
    }


    /// <summary>
    /// Always makes four pips. Pips up to the level are opaque and the rest are fully transparent,
    /// so they keep their layout space. Level 2 shows pips 1 and 2; level 0 shows none.
    /// </summary>
    private void BuildCalibrationIntensityPips(Transform parent, int level)
    {
        RectTransform pips = CreateUiRect("Selector / IntensityLevelGraphic", parent);
        AddPreferredSize(pips, 41.2f, 16f);
        // The -2 spacing overlaps adjacent pips: 4 x 11.8 - 3 x 2 = 41.2, the group's preferred
        // width.
        ConfigureHorizontalLayout(pips, -2f, 0, 0, 0, 0);
        HorizontalLayoutGroup pipsLayout = pips.GetComponent<HorizontalLayoutGroup>();
        if (pipsLayout != null)
        {
            pipsLayout.childAlignment = TextAnchor.MiddleCenter;
        }

        for (int i = 1; i <= 4; i++)
        {
            RectTransform pip = CreateUiRect("Pip " + i, pips);
            AddPreferredSize(pip, 11.8f, 16f);
            bool active = i <= level;
            Image image = pip.gameObject.AddComponent<Image>();
            image.sprite = ResolveIntensityBarSprite();
            image.color = active ? Color.white : new Color(1f, 1f, 1f, 0f);
            image.preserveAspect = true;
            image.raycastTarget = false;
        }
    }


    private void BuildCalibrationCenteredOdorImage(RectTransform parent, string odorKey, Vector2 size, float alpha)
    {
        BuildCalibrationCenteredImage(parent, ResolveCalibrationOdorImage(odorKey), size, alpha, "img - " + odorKey);
    }

    /// <summary>
    /// Places a fixed-size image at the parent's centre. If there is no sprite, the image renders
    /// as a solid block in the accent colour and the alpha argument has no effect.
    /// </summary>
    private void BuildCalibrationCenteredImage(RectTransform parent, Sprite sprite, Vector2 size, float alpha, string name)
    {
        RectTransform imageRect = CreateUiRect(name, parent);
        imageRect.anchorMin = new Vector2(0.5f, 0.5f);
        imageRect.anchorMax = new Vector2(0.5f, 0.5f);
        imageRect.pivot = new Vector2(0.5f, 0.5f);
        imageRect.sizeDelta = size;
        imageRect.anchoredPosition = Vector2.zero;
        Image image = imageRect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.color = image.sprite != null ? new Color(1f, 1f, 1f, alpha) : PermissionAccentColor;
        image.preserveAspect = true;
        image.raycastTarget = false;
    }


    /// <summary>
    /// Lays a dimmed, rounded overlay over the parent with a centred play icon of the given size.
    /// If the play sprite is missing, a drawn circle with a "&gt;" label is used instead.
    /// </summary>
    private void AddCalibrationPlayOverlay(RectTransform parent, float iconSize)
    {
        RectTransform overlay = CreateUiRect("Play Overlay", parent);
        StretchToFill(overlay);
        AddRoundedRectImage(overlay.gameObject, new Color(0f, 0f, 0f, 0.30f), 12f, false);

        Sprite playSprite = ResolvePlayCircleSprite();
        RectTransform playRect = CreateUiRect("Icon customomara_play_circle", overlay);
        playRect.anchorMin = new Vector2(0.5f, 0.5f);
        playRect.anchorMax = new Vector2(0.5f, 0.5f);
        playRect.pivot = new Vector2(0.5f, 0.5f);
        playRect.sizeDelta = new Vector2(iconSize, iconSize);
        playRect.anchoredPosition = Vector2.zero;
        if (playSprite != null)
        {
            Image playImage = playRect.gameObject.AddComponent<Image>();
            playImage.sprite = playSprite;
            playImage.color = Color.white;
            playImage.preserveAspect = true;
            playImage.raycastTarget = false;
            return;
        }

        MPImageBasic fallbackPlay = AddCircleImage(playRect.gameObject, new Color(1f, 1f, 1f, 0.78f), false);
        fallbackPlay.OutlineWidth = 2f;
        fallbackPlay.OutlineColor = Color.white;
        // The fallback glyph is sized to 52% of the icon size.
        TextMeshProUGUI playText = CreateTmpText("Icon play", playRect, ">", iconSize * 0.52f, ConnectedTextPrimaryColor, FontStyles.Bold, MobileTypographyWeight.Bold);
        playText.alignment = TextAlignmentOptions.Center;
        playText.raycastTarget = false;
        playText.rectTransform.anchoredPosition = new Vector2(2f, -1f);
        StretchToFill(playText.rectTransform);
    }

    /// <summary>
    /// Makes a full-size invisible button over the parent with no colour transition and no keyboard
    /// or controller navigation. The near-zero alpha keeps the image effectively invisible while it
    /// serves as the button's target graphic and raycast target.
    /// </summary>
    private Button CreateTransparentButton(RectTransform parent, string name)
    {
        RectTransform buttonRect = CreateUiRect(name, parent);
        StretchToFill(buttonRect);
        Image target = buttonRect.gameObject.AddComponent<Image>();
        target.color = new Color(1f, 1f, 1f, 0.001f);
        target.raycastTarget = true;
        Button button = buttonRect.gameObject.AddComponent<Button>();
        button.targetGraphic = target;
        button.transition = Selectable.Transition.None;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        return button;
    }

    /// <summary>
    /// Looks for a local calibration sprite first, then the first OdorCatalogDatabase in the scene.
    /// Inactive objects are included in the search, and it runs on every call. Returns null when
    /// neither source has a sprite.
    /// </summary>
    private Sprite ResolveCalibrationOdorImage(string odorKey)
    {
        Sprite localSprite = ResolveCalibrationLocalOdorSprite(odorKey);
        if (localSprite != null)
        {
            return localSprite;
        }

        OdorCatalogDatabase catalog = FindObjectOfType<OdorCatalogDatabase>(true);
        Sprite sprite;
        if (catalog != null && catalog.TryGetImageAsset(odorKey, out sprite) && sprite != null)
        {
            return sprite;
        }

        return null;
    }

    /// <summary>
    /// Only the flower and intensity keys have local sprites, and they are matched ignoring case;
    /// any other key returns null.
    /// </summary>
    private Sprite ResolveCalibrationLocalOdorSprite(string odorKey)
    {
        if (string.IsNullOrWhiteSpace(odorKey))
        {
            return null;
        }

        if (string.Equals(odorKey, CalibrationScentFlowerKey, StringComparison.OrdinalIgnoreCase))
        {
            return ResolveCalibrationResourceSprite("calibration_flower");
        }

        if (string.Equals(odorKey, CalibrationScentIntensityKey, StringComparison.OrdinalIgnoreCase))
        {
            // For the intensity key, the play variant is preferred, with the plain sprite as the
            // fallback.
            return ResolveCalibrationResourceSprite("calibration_sweet_play")
                ?? ResolveCalibrationResourceSprite("calibration_sweet");
        }

        return null;
    }
    /// <summary>
    /// Creates an onboarding page root that is sized to the reference resolution, has a
    /// square-cornered background and starts inactive. Returns null for a null parent.
    /// </summary>
    private RectTransform CreateOnboardingPageRoot(string name, Transform parent)
    {
        if (parent == null)
        {
            return null;
        }

        RectTransform root = CreateUiRect(name, parent);
        NormalizeRectTransform(root, referenceResolution);
        AddRoundedRectImage(root.gameObject, ConnectedPageBackgroundColor, 0f, true).Shape = DrawShape.Rectangle;
        root.gameObject.SetActive(false);
        return root;
    }

    /// <summary>
    /// Stretches the content over the root with 16-unit side insets and top and bottom insets of at
    /// least 58 and 34. The pairing screen passes a bottom of 168, which keeps content clear of its
    /// 52-high button group.
    /// </summary>
    private RectTransform CreateOnboardingMainContent(Transform root, float top, float bottom)
    {
        RectTransform content = CreateUiRect(CalibrationIntensityContentName, root);
        StretchToFill(content);
        float topOffset = Mathf.Max(58f, top);
        float bottomOffset = Mathf.Max(34f, bottom);
        content.offsetMin = new Vector2(16f, bottomOffset);
        content.offsetMax = new Vector2(-16f, -topOffset);
        return content;
    }

    /// <summary>
    /// Anchors a full-width strip to the root's bottom edge, inset 16 at each side and raised 34. A
    /// height of 52 makes it span from 34 to 86; a negative height is clamped to zero.
    /// </summary>
    private RectTransform CreateBottomButtonGroup(Transform root, float height)
    {
        RectTransform group = CreateUiRect("Button Group", root);
        group.anchorMin = new Vector2(0f, 0f);
        group.anchorMax = new Vector2(1f, 0f);
        group.pivot = new Vector2(0.5f, 0f);
        group.offsetMin = new Vector2(16f, 34f);
        group.offsetMax = new Vector2(-16f, 34f + Mathf.Max(0f, height));
        return group;
    }

    private RectTransform CreateBottomButtonStack(Transform root, float height)
    {
        RectTransform group = CreateBottomButtonGroup(root, height);
        ConfigureVerticalLayout(group, 12f, 0, 0, 0, 0, true);
        return group;
    }

    /// <summary>
    /// Makes sure the page shows exactly one pairing start screen and returns its connect button.
    /// An existing direct child with the exact root name is reused; otherwise one is built, so
    /// repeated calls don't add duplicates. Returns the fallback button if the page is null, no
    /// screen results, or the button isn't found.
    /// </summary>
    private Button NormalizePairingStartScreen(Transform pageRoot, Button fallbackButton)
    {
        if (pageRoot == null)
        {
            return fallbackButton;
        }

        RectTransform pairingScreen = null;
        for (int i = 0; i < pageRoot.childCount; i++)
        {
            Transform child = pageRoot.GetChild(i);
            if (string.Equals(child.name, RuntimePairingStartRootName, StringComparison.Ordinal))
            {
                pairingScreen = child as RectTransform;
                break;
            }
        }

        if (pairingScreen == null)
        {
            pairingScreen = BuildRuntimePairingStartScreen(pageRoot);
        }

        if (pairingScreen == null)
        {
            return fallbackButton;
        }

        // Activates the pairing screen and deactivates every other direct child of the page.
        for (int i = 0; i < pageRoot.childCount; i++)
        {
            Transform child = pageRoot.GetChild(i);
            child.gameObject.SetActive(child == pairingScreen);
        }

        // The button name must match the one given in BuildRuntimePairingStartScreen, or the
        // fallback is returned.
        Button pairButton = FindFirstButton(pairingScreen, "btn - Button Connect Quarira");
        return pairButton != null ? pairButton : fallbackButton;
    }

    /// <summary>
    /// Builds the pairing start screen: a progress bar, a text group with the pairing checklist and
    /// a device image, and a bottom connect button. The bottom offset of 152 + 16 for the content
    /// keeps it above the button group.
    /// </summary>
    private RectTransform BuildRuntimePairingStartScreen(Transform parent)
    {
        RectTransform root = CreateUiRect(RuntimePairingStartRootName, parent);
        StretchToFill(root);

        RectTransform content = CreateOnboardingMainContent(root, 58f, 152f + 16f);
        ConfigureVerticalLayout(content, 32f, 0, 0, 0, 0, true);
        BuildOnboardingProgressBar(content, 86f, ConnectedProgressFillColor);

        RectTransform step = CreateUiRect("Step 2 Content / Mobile", content);
        ConfigureVerticalLayout(step, 24f, 0, 0, 0, 0, true);

        RectTransform textGroup = CreateUiRect("Content / Text Group", step);
        ConfigureVerticalLayout(textGroup, 16f, 0, 0, 0, 0, true);
        TextMeshProUGUI header = CreateTmpText("Text Header", textGroup, "Let's get you paired", MobileTopNavigationNotificationIconSize, ConnectedTextPrimaryColor, FontStyles.Normal, MobileTypographyWeight.Medium);
        header.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(header.rectTransform, OnboardingWelcomeTitleHeight);

        TextMeshProUGUI bodyIntro = CreateTmpText("Text Body Intro", textGroup, "For smooth pairing, please ensure:", 16f, ConnectedTextTertiaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        bodyIntro.lineSpacing = 0f;
        bodyIntro.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(bodyIntro.rectTransform, 24f);

        TextMeshProUGUI checklist = CreateTmpText(
            "Text Body Pairing Checklist",
            textGroup,
            "1. Quarira is turned on.\n2. Allow nearby device permissions.\n3. Bluetooth is enabled.",
            16f,
            ConnectedTextSecondaryColor,
            FontStyles.Normal,
            MobileTypographyWeight.Regular);
        checklist.lineSpacing = 0f;
        checklist.overflowMode = TextOverflowModes.Overflow;
        AddPreferredHeight(checklist.rectTransform, CalibrationTopNavigationHeight);

        BuildOnboardingDeviceImage(step, "img - Quarira Device", new Vector2(210f, 116f));

        RectTransform buttonGroup = CreateBottomButtonGroup(root, 52f);
        Button pairButton = CreateOnboardingButton(buttonGroup, "btn - Button Connect Quarira", "Connect Quarira", true);
        AddTrailingButtonIcon(pairButton, ResolveChevronForwardSprite(), "chevron_forward", 66f);
        return root;
    }


    /// <summary>
    /// Builds the assembly guide media card and stores the card, the frame, its image and the video
    /// player in fields that other members use. The card's RectMask2D clips the centred frame to
    /// the card.
    /// </summary>
    private void BuildAssemblyGuideImage(Transform parent)
    {
        RectTransform image = CreateUiRect("Image", parent);
        assemblyGuideMediaCardRect = image;
        AddPreferredHeight(image, AssemblyGuideMediaHeight);
        AddRoundedRectImage(image.gameObject, ConnectedInnerCardColor, 8f, false);
        RectMask2D imageMask = image.gameObject.AddComponent<RectMask2D>();
        imageMask.padding = Vector4.zero;

        RectTransform frame = CreateUiRect("img - Assembly Guide Frame", image);
        assemblyGuideMediaImageRect = frame;
        frame.anchorMin = new Vector2(0.5f, 0.5f);
        frame.anchorMax = new Vector2(0.5f, 0.5f);
        frame.pivot = new Vector2(0.5f, 0.5f);
        frame.sizeDelta = AssemblyGuideDefaultImageSize;
        frame.anchoredPosition = AssemblyGuideDefaultImageOffset;
        Image imageGraphic = frame.gameObject.AddComponent<Image>();
        imageGraphic.color = Color.white;
        imageGraphic.preserveAspect = true;
        imageGraphic.raycastTarget = false;
        assemblyGuideMediaImage = imageGraphic;

        assemblyGuideVideoPlayer = frame.gameObject.AddComponent<AssemblyGuideVideoPlayer>();
        // The player builds its UI on the frame and then starts with all flow flags false.
        assemblyGuideVideoPlayer.EnsureUi(frame);
        assemblyGuideVideoPlayer.ApplyFlowState(false, false, false);
    }

    /// <summary>
    /// Builds the intro text followed by a numbered list. The list's preferred height is 24 per
    /// item, so three items ask for 72.
    /// </summary>
    private RectTransform BuildAssemblyGuideOrderedBody(Transform parent)
    {
        RectTransform body = CreateUiRect("Text Body Ordered List", parent);
        ConfigureVerticalLayout(body, 14f, 0, 0, 0, 0, true);
        AddPreferredHeight(body, 110f);

        TextMeshProUGUI lead = CreateAssemblyGuideBodyText("Text Body Lead", body, AssemblyGuideIntroBody, MobileTypographyWeight.Regular);
        AddPreferredHeight(lead.rectTransform, OnboardingWelcomeParagraphHeight);

        RectTransform list = CreateUiRect("Ordered List", body);
        ConfigureVerticalLayout(list, 0f, 0, 0, 0, 0, true);
        // Numbers start at 1 and each row gets a 24-wide marker with no indent.
        AddPreferredHeight(list, 24f * AssemblyGuideIntroItems.Length);
        for (int i = 0; i < AssemblyGuideIntroItems.Length; i++)
        {
            BuildAssemblyGuideMarkerRow(list, (i + 1) + ".", AssemblyGuideIntroItems[i], 24f, 24f, 0f);
        }

        return body;
    }

    /// <summary>
    /// Builds a heading above a bulleted list with fixed preferred heights.
    /// </summary>
    private RectTransform BuildAssemblyGuideRecommendationsBody(Transform parent)
    {
        RectTransform body = CreateUiRect("Text Body Recommendations", parent);
        ConfigureVerticalLayout(body, 14f, 0, 0, 0, 0, true);
        AddPreferredHeight(body, 246f);

        TextMeshProUGUI heading = CreateAssemblyGuideBodyText("Text Body Heading", body, AssemblyGuideRecommendationsHeading, MobileTypographyWeight.Medium);
        AddPreferredHeight(heading.rectTransform, 24f);

        RectTransform list = CreateUiRect("Recommendations List", body);
        ConfigureVerticalLayout(list, 8f, 0, 0, 0, 0, true);
        AddPreferredHeight(list, 208f);
        // Row heights are taken by index, and any items past the third reuse the last height.
        float[] rowHeights = { CalibrationTopNavigationHeight, OnboardingWelcomeParagraphHeight, CalibrationTopNavigationHeight };
        for (int i = 0; i < AssemblyGuideRecommendationItems.Length; i++)
        {
            BuildAssemblyGuideMarkerRow(
                list,
                "•",
                AssemblyGuideRecommendationItems[i],
                rowHeights[Mathf.Min(i, rowHeights.Length - 1)],
                16f,
                8f);
        }

        return body;
    }

    /// <summary>
    /// Shared style for guide lead text, headings, markers and item text: 16 pt secondary colour,
    /// top-left aligned, with overflow allowed.
    /// </summary>
    private TextMeshProUGUI CreateAssemblyGuideBodyText(string name, Transform parent, string text, MobileTypographyWeight weight)
    {
        TextMeshProUGUI label = CreateTmpText(name, parent, text, 16f, ConnectedTextSecondaryColor, FontStyles.Normal, weight);
        label.lineSpacing = 29f;
        label.overflowMode = TextOverflowModes.Overflow;
        label.alignment = TextAlignmentOptions.TopLeft;
        return label;
    }

    /// <summary>
    /// Builds one list row from a marker label and a text label. The indent becomes the row's left
    /// padding, rounded to a whole unit. The text gets the remainder of a 343-unit row: numbered
    /// rows 343 - 0 - 24 = 319, bullet rows 343 - 8 - 16 = 319; widths never go below zero.
    /// </summary>
    private void BuildAssemblyGuideMarkerRow(Transform parent, string marker, string text, float rowHeight, float markerWidth, float markerIndent)
    {
        RectTransform row = CreateUiRect("List Item", parent);
        ConfigureHorizontalLayout(row, 0f, Mathf.RoundToInt(markerIndent), 0, 0, 0);
        HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
        if (layout != null)
        {
            layout.childAlignment = TextAnchor.UpperLeft;
        }

        AddPreferredHeight(row, rowHeight);
        TextMeshProUGUI markerLabel = CreateAssemblyGuideBodyText("Marker", row, marker, MobileTypographyWeight.Regular);
        // The marker is kept on one line so a number such as "10." can't wrap inside its narrow
        // column.
        markerLabel.textWrappingMode = TextWrappingModes.NoWrap;
        AddPreferredSize(markerLabel.rectTransform, markerWidth, rowHeight);
        float textWidth = Mathf.Max(0f, 343f - markerIndent - markerWidth);
        TextMeshProUGUI body = CreateAssemblyGuideBodyText("Text", row, text, MobileTypographyWeight.Regular);
        AddPreferredSize(body.rectTransform, textWidth, rowHeight);
    }

}
