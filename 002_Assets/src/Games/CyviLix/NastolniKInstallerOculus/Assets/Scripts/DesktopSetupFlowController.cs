/*
 * Builds, configures and resets the runtime uGUI for an assembly-guide view in a desktop setup
 * flow. The pieces are a controls root holding an exit button and two circular pagination buttons,
 * a recommendations block of subtitle, heading and bulleted rows placed right after the main
 * title, and a video player under the secondary content rect. EnsureAssemblyGuideRuntimeUi is the
 * entry point: it strips any legacy back button and, when the guide is enabled, creates or reuses
 * each piece, then switches every root off. Most builders reuse a cached field or a child found by
 * name before creating anything, but recommendation rows are rebuilt on every call.
 * ConfigureAssemblyGuideMainTextLayout switches the main text group between guide and normal
 * sizing, and RestoreAssemblyTextLayoutOriginals writes back the layout values held in the
 * assemblyTextOriginal fields.
 */
using MPUIKIT;
using UnityEngine;
using UnityEngine.UI;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    /// <summary>
    /// Does nothing unless the capture flag is set, so the saved fields are never applied before
    /// they hold captured values. The RectTransform values are written first, then the fitter and
    /// vertical group settings, each only if that component exists on the group.
    /// </summary>
    private void RestoreAssemblyTextLayoutOriginals()
    {
        if (!assemblyTextLayoutOriginalCaptured || mainTextsGroupRect == null)
        {
            return;
        }

        mainTextsGroupRect.anchorMin = assemblyTextOriginalAnchorMin;
        mainTextsGroupRect.anchorMax = assemblyTextOriginalAnchorMax;
        mainTextsGroupRect.pivot = assemblyTextOriginalPivot;
        mainTextsGroupRect.anchoredPosition = assemblyTextOriginalAnchoredPosition;
        mainTextsGroupRect.sizeDelta = assemblyTextOriginalSizeDelta;

        ContentSizeFitter fitter = mainTextsGroupRect.GetComponent<ContentSizeFitter>();
        if (fitter != null)
        {
            fitter.horizontalFit = assemblyTextOriginalHorizontalFit;
            fitter.verticalFit = assemblyTextOriginalVerticalFit;
            fitter.enabled = assemblyTextOriginalFitterEnabled;
        }

        VerticalLayoutGroup layoutGroup = mainTextsGroupRect.GetComponent<VerticalLayoutGroup>();
        if (layoutGroup != null)
        {
            layoutGroup.enabled = assemblyTextOriginalLayoutEnabled;
            // A null saved padding becomes an empty RectOffset with all sides zero, so the layout
            // group is never handed null.
            layoutGroup.padding = assemblyTextOriginalLayoutPadding ?? new RectOffset();
            layoutGroup.spacing = assemblyTextOriginalLayoutSpacing;
            layoutGroup.childAlignment = assemblyTextOriginalLayoutAlignment;
            layoutGroup.childControlWidth = assemblyTextOriginalChildControlWidth;
            layoutGroup.childControlHeight = assemblyTextOriginalChildControlHeight;
            layoutGroup.childForceExpandWidth = assemblyTextOriginalChildForceExpandWidth;
            layoutGroup.childForceExpandHeight = assemblyTextOriginalChildForceExpandHeight;
        }
    }

    /// <summary>
    /// Unlike the restore path, this leaves the group's padding and enabled state untouched and
    /// sets only spacing, alignment and child control. Text elements are then sized for guide mode,
    /// or have their guide constraints cleared when showAssemblyGuide is false.
    /// </summary>
    private void ConfigureAssemblyGuideMainTextLayout(bool showAssemblyGuide)
    {
        if (mainTextsGroupRect == null)
        {
            return;
        }

        VerticalLayoutGroup layoutGroup = mainTextsGroupRect.GetComponent<VerticalLayoutGroup>();
        if (layoutGroup != null)
        {
            layoutGroup.spacing = 8f;
            layoutGroup.childAlignment = TextAnchor.UpperLeft;
            layoutGroup.childControlWidth = true;
            // The group drives child heights only in guide mode, where it takes them from the
            // LayoutElement preferred heights set below. In normal mode the texts keep their own
            // heights.
            layoutGroup.childControlHeight = showAssemblyGuide;
            layoutGroup.childForceExpandWidth = true;
            layoutGroup.childForceExpandHeight = false;
        }

        // The title always gets the fixed title height constant in guide mode, whatever its text
        // is.
        ConfigureAssemblyGuideTextElement(
            mainTitleText,
            showAssemblyGuide,
            AssemblyGuideTitlePreferredHeight);
        // -1 tells LayoutElement that there is no preferred height. It stays -1 when the guide is
        // off, or when the description is null, inactive or empty. Example: a preferredHeight of
        // 37.2 ceils to 38 and is kept; 10.5 ceils to 11 and is raised to the 24 minimum.
        float descriptionPreferredHeight = -1f;
        if (showAssemblyGuide &&
            mainDescriptionText != null &&
            mainDescriptionText.gameObject.activeSelf &&
            !string.IsNullOrEmpty(mainDescriptionText.text))
        {
            // Give the parent layout the exact current text height.
            descriptionPreferredHeight = Mathf.Max(
                24f,
                Mathf.Ceil(mainDescriptionText.preferredHeight));
        }

        ConfigureAssemblyGuideTextElement(
            mainDescriptionText,
            showAssemblyGuide,
            descriptionPreferredHeight);

        // Force a rebuild so the layout reflects the final text height immediately.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(mainTextsGroupRect);
    }

    /// <summary>
    /// After any call the text carries a LayoutElement, because one is added when missing even when
    /// the guide is being turned off.
    /// </summary>
    private static void ConfigureAssemblyGuideTextElement(
        Text text,
        bool showAssemblyGuide,
        float preferredHeight)
    {
        if (text == null)
        {
            return;
        }

        LayoutElement layoutElement = text.GetComponent<LayoutElement>();
        if (layoutElement == null)
        {
            layoutElement = text.gameObject.AddComponent<LayoutElement>();
        }

        // Only the three size fields return to -1 here. The alignment and wrap settings applied in
        // guide mode stay on the text.
        if (!showAssemblyGuide)
        {
            // Clear assembly-only size constraints.
            layoutElement.preferredWidth = -1f;
            layoutElement.preferredHeight = -1f;
            layoutElement.flexibleWidth = -1f;
            return;
        }

        text.alignment = TextAnchor.UpperLeft;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        // The preferred width is a baseline; flexibleWidth 1 lets the element take any extra width
        // the parent group offers.
        layoutElement.preferredWidth = AssemblyGuideRecommendationsWidth;
        layoutElement.preferredHeight = preferredHeight;
        layoutElement.flexibleWidth = 1f;
    }

    /// <summary>
    /// Legacy-button removal runs before the enabled check, so it happens even when the guide is
    /// disabled. The builders then run in a fixed order, and the final block switches each root
    /// off, so building the UI never makes it visible by itself.
    /// </summary>
    private void EnsureAssemblyGuideRuntimeUi()
    {
        RemoveLegacyAssemblyGuideBackButton();

        if (!assemblyGuideEnabled)
        {
            return;
        }

        // The controls root is created once and stretched to fill contentPrimaryRect with zero
        // offsets. If contentPrimaryRect is null, the exit and pagination steps are skipped, but
        // the recommendations and video steps below still run on their own checks.
        if (contentPrimaryRect != null && assemblyRuntimeControlsRoot == null)
        {
            assemblyRuntimeControlsRoot = new GameObject(
                "Assembly Guide Runtime Controls",
                typeof(RectTransform));
            RectTransform rootRect = assemblyRuntimeControlsRoot.GetComponent<RectTransform>();
            rootRect.SetParent(contentPrimaryRect, false);
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;
            rootRect.pivot = new Vector2(0.5f, 0.5f);
        }

        if (assemblyRuntimeControlsRoot != null)
        {
            RectTransform rootRect = assemblyRuntimeControlsRoot.GetComponent<RectTransform>();
            // The current exit button field is passed as the last argument and overwritten by the
            // result on each call.
            assemblyExitButton = CreateAssemblyGuideButton(
                "Assembly Guide Exit",
                rootRect,
                "<  Exit",
                new Vector2(46f, -20f),
                new Vector2(92f, 40f),
                assemblyExitButton);
            EnsureAssemblyPaginationControls(rootRect);
        }
        // These two run whether or not the controls root exists, because they hang off
        // mainTextsGroupRect and contentSecondaryRect instead.
        EnsureAssemblyRecommendationsTextRoot();
        EnsureAssemblyVideoPlayer();

        if (assemblyRuntimeControlsRoot != null)
        {
            assemblyRuntimeControlsRoot.SetActive(false);
        }
        if (assemblyPlayOverlayRoot != null)
        {
            assemblyPlayOverlayRoot.SetActive(false);
        }
        if (assemblyPaginationButtonsRoot != null)
        {
            assemblyPaginationButtonsRoot.SetActive(false);
        }
        if (assemblyRecommendationsTextRoot != null)
        {
            assemblyRecommendationsTextRoot.SetActive(false);
        }
    }

    /// <summary>
    /// The cached player is kept only if it sits on contentSecondaryRect or below it. Otherwise the
    /// children are searched, including inactive ones, and as a last resort a player is added to
    /// contentSecondaryRect itself.
    /// </summary>
    private void EnsureAssemblyVideoPlayer()
    {
        if (!assemblyGuideEnabled || contentSecondaryRect == null)
        {
            return;
        }

        if (assemblyVideoPlayer == null ||
            assemblyVideoPlayer.transform == null ||
            (assemblyVideoPlayer.transform != contentSecondaryRect &&
             !assemblyVideoPlayer.transform.IsChildOf(contentSecondaryRect)))
        {
            assemblyVideoPlayer = contentSecondaryRect.GetComponentInChildren<AssemblyGuideVideoPlayer>(true);
        }

        if (assemblyVideoPlayer == null)
        {
            assemblyVideoPlayer = contentSecondaryRect.gameObject.AddComponent<AssemblyGuideVideoPlayer>();
        }

        // EnsureUi runs before Configure, and the overlay and play button are read from the player
        // only after both calls.
        assemblyVideoPlayer.EnsureUi(contentSecondaryRect);
        assemblyVideoPlayer.Configure(
            AssemblyGuideVideoPlayer.VideoSourceMode.VideoClip,
            null,
            null,
            null,
            true,
            true,
            0f,
            assemblyPlayIconSprite,
            assemblyVideoStopWhenHidden,
            true);

        // These fields are refreshed from the player on every call, so they follow whatever
        // objects the player exposes after EnsureUi.
        assemblyPlayOverlayRoot = assemblyVideoPlayer.PlayOverlayRoot;
        assemblyPlayButton = assemblyVideoPlayer.PlayButton;
        // The play handler is attached through RebindButton each time this method runs, not only
        // when the player is first found.
        RebindButton(assemblyPlayButton, HandleAssemblyPlayClicked);
        ApplyRuntimeButtonFeedback(assemblyPlayButton);
    }

    private void RemoveLegacyAssemblyGuideBackButton()
    {
        // Remove the legacy back button instead of merely hiding it.
        if (contentPrimaryRect != null)
        {
            // When the controls root was created by this class, it is a child of
            // contentPrimaryRect, so the second search repeats part of this one. The second search
            // matters when contentPrimaryRect is null or the root sits elsewhere.
            RemoveLegacyAssemblyGuideBackButton(contentPrimaryRect);
        }
        if (assemblyRuntimeControlsRoot != null)
        {
            RemoveLegacyAssemblyGuideBackButton(assemblyRuntimeControlsRoot.transform);
        }
    }

    /// <summary>
    /// Depth-first search that destroys every descendant named LegacyAssemblyGuideBackButtonName. A
    /// matching child is destroyed without its own subtree being searched.
    /// </summary>
    private static void RemoveLegacyAssemblyGuideBackButton(Transform root)
    {
        if (root == null)
        {
            return;
        }

        // Walking from the last child down keeps the remaining indices valid, even though
        // DestroyImmediate outside play mode removes a child from the hierarchy at once.
        for (int i = root.childCount - 1; i >= 0; i--)
        {
            Transform child = root.GetChild(i);
            if (child.name == LegacyAssemblyGuideBackButtonName)
            {
                DestroyUiObject(child.gameObject);
                continue;
            }

            RemoveLegacyAssemblyGuideBackButton(child);
        }
    }

    /// <summary>
    /// In play mode, Destroy removes the object at the end of the frame. Outside play mode Unity
    /// does not allow Destroy, so DestroyImmediate is used there.
    /// </summary>
    private static void DestroyUiObject(GameObject gameObject)
    {
        if (gameObject == null)
        {
            return;
        }

        if (Application.isPlaying)
        {
            Destroy(gameObject);
        }
        else
        {
            DestroyImmediate(gameObject);
        }
    }

    private void EnsureAssemblyRecommendationsTextRoot()
    {
        if (mainTextsGroupRect == null)
        {
            return;
        }

        // A root that has been moved under another parent is thrown away along with every cached
        // reference into it, including the body text list. That way nothing below points at
        // destroyed objects, and the whole block is rebuilt under the current group.
        if (assemblyRecommendationsTextRoot != null &&
            assemblyRecommendationsTextRoot.transform.parent != mainTextsGroupRect)
        {
            DestroyUiObject(assemblyRecommendationsTextRoot);
            assemblyRecommendationsTextRoot = null;
            assemblyRecommendationsSubtitleText = null;
            assemblyRecommendationsHeadingText = null;
            assemblyRecommendationsListRoot = null;
            assemblyRecommendationBodyTexts.Clear();
        }

        if (assemblyRecommendationsTextRoot == null)
        {
            // Anchored to the top edge, stretched across the full width with a top-left pivot, so
            // the parent's vertical layout and the fitter decide its height.
            assemblyRecommendationsTextRoot = new GameObject(
                "Assembly Guide Recommendations",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter),
                typeof(LayoutElement));
            RectTransform rootRect = assemblyRecommendationsTextRoot.GetComponent<RectTransform>();
            rootRect.SetParent(mainTextsGroupRect, false);
            rootRect.anchorMin = new Vector2(0f, 1f);
            rootRect.anchorMax = new Vector2(1f, 1f);
            rootRect.pivot = new Vector2(0f, 1f);
            rootRect.sizeDelta = new Vector2(0f, 0f);
        }

        if (mainTitleText != null)
        {
            // Keeps the block directly below the title on every call. Example: a title at sibling
            // index 2 puts the block at index 3.
            assemblyRecommendationsTextRoot.transform.SetSiblingIndex(mainTitleText.transform.GetSiblingIndex() + 1);
        }

        // 24 units separate the subtitle from the body block beneath it.
        ConfigureVerticalGroup(assemblyRecommendationsTextRoot.GetComponent<VerticalLayoutGroup>(), 24f, TextAnchor.UpperLeft);
        ConfigureContentSizeFitter(assemblyRecommendationsTextRoot.GetComponent<ContentSizeFitter>());
        ConfigureLayoutElement(
            assemblyRecommendationsTextRoot.GetComponent<LayoutElement>(),
            AssemblyGuideRecommendationsWidth,
            -1f,
            1f);

        // The subtitle is created before the body, so it becomes the first child. Rows are rebuilt
        // last because they need the list root that the body step finds or creates.
        EnsureAssemblyRecommendationsSubtitle();
        EnsureAssemblyRecommendationsBody();
        RebuildAssemblyRecommendationRows();
    }

    /// <summary>
    /// The cached field is tried first, then a child named "Text Subtitle", and only then is a new
    /// one created. Repeated calls therefore never add a second subtitle.
    /// </summary>
    private void EnsureAssemblyRecommendationsSubtitle()
    {
        if (assemblyRecommendationsTextRoot == null)
        {
            return;
        }

        if (assemblyRecommendationsSubtitleText == null)
        {
            Transform existing = assemblyRecommendationsTextRoot.transform.Find("Text Subtitle");
            assemblyRecommendationsSubtitleText = existing != null ? existing.GetComponent<Text>() : null;
        }

        if (assemblyRecommendationsSubtitleText == null)
        {
            GameObject child = new GameObject(
                "Text Subtitle",
                typeof(RectTransform),
                typeof(Text),
                typeof(LayoutElement));
            child.transform.SetParent(assemblyRecommendationsTextRoot.transform, false);
            assemblyRecommendationsSubtitleText = child.GetComponent<Text>();
        }

        // Runs on every call, so a changed subtitle string is picked up. A null or empty subtitle
        // leaves the object inactive.
        ConfigureAssemblyRecommendationText(
            assemblyRecommendationsSubtitleText,
            assemblyRecommendationsSubtitle,
            FontStyle.Bold,
            AssemblyGuideButtonTextColor,
            AssemblyGuideRecommendationsWidth,
            1f);
    }

    private void EnsureAssemblyRecommendationsBody()
    {
        if (assemblyRecommendationsTextRoot == null)
        {
            return;
        }

        // The body has no cached field and is found by name on each call; its rect and layout
        // settings are re-applied every time.
        Transform bodyTransform = assemblyRecommendationsTextRoot.transform.Find("Recommendations Body");
        if (bodyTransform == null)
        {
            GameObject body = new GameObject(
                "Recommendations Body",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter),
                typeof(LayoutElement));
            bodyTransform = body.transform;
            bodyTransform.SetParent(assemblyRecommendationsTextRoot.transform, false);
        }

        RectTransform bodyRect = bodyTransform.GetComponent<RectTransform>();
        bodyRect.anchorMin = new Vector2(0f, 1f);
        bodyRect.anchorMax = new Vector2(1f, 1f);
        bodyRect.pivot = new Vector2(0f, 1f);
        bodyRect.sizeDelta = Vector2.zero;

        ConfigureVerticalGroup(
            bodyTransform.GetComponent<VerticalLayoutGroup>(),
            AssemblyGuideRecommendationsHeadingGap,
            TextAnchor.UpperLeft);
        ConfigureContentSizeFitter(bodyTransform.GetComponent<ContentSizeFitter>());
        ConfigureLayoutElement(
            bodyTransform.GetComponent<LayoutElement>(),
            AssemblyGuideRecommendationsWidth,
            -1f,
            1f);

        // The heading and the list follow the same order: cached field, then a child found by
        // name, then a new object parented under the body.
        if (assemblyRecommendationsHeadingText == null)
        {
            Transform existing = bodyTransform.Find("Text Heading");
            assemblyRecommendationsHeadingText = existing != null ? existing.GetComponent<Text>() : null;
        }
        if (assemblyRecommendationsHeadingText == null)
        {
            GameObject child = new GameObject(
                "Text Heading",
                typeof(RectTransform),
                typeof(Text),
                typeof(LayoutElement));
            child.transform.SetParent(bodyTransform, false);
            assemblyRecommendationsHeadingText = child.GetComponent<Text>();
        }

        ConfigureAssemblyRecommendationText(
            assemblyRecommendationsHeadingText,
            assemblyRecommendationsHeading,
            FontStyle.Bold,
            AssemblyGuideRecommendationsBodyColor,
            AssemblyGuideRecommendationsWidth,
            1f);

        if (assemblyRecommendationsListRoot == null)
        {
            Transform existing = bodyTransform.Find("Recommendations List");
            assemblyRecommendationsListRoot = existing != null ? existing.GetComponent<RectTransform>() : null;
        }
        if (assemblyRecommendationsListRoot == null)
        {
            GameObject listObject = new GameObject(
                "Recommendations List",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter),
                typeof(LayoutElement));
            listObject.transform.SetParent(bodyTransform, false);
            assemblyRecommendationsListRoot = listObject.GetComponent<RectTransform>();
        }

        // The list rect is re-anchored on every call, so the top-anchored, full-width setup holds
        // even for a list found by name.
        assemblyRecommendationsListRoot.anchorMin = new Vector2(0f, 1f);
        assemblyRecommendationsListRoot.anchorMax = new Vector2(1f, 1f);
        assemblyRecommendationsListRoot.pivot = new Vector2(0f, 1f);
        assemblyRecommendationsListRoot.sizeDelta = Vector2.zero;

        // 8 units of spacing separate one bullet row from the next.
        ConfigureVerticalGroup(
            assemblyRecommendationsListRoot.GetComponent<VerticalLayoutGroup>(),
            8f,
            TextAnchor.UpperLeft);
        ConfigureContentSizeFitter(assemblyRecommendationsListRoot.GetComponent<ContentSizeFitter>());
        ConfigureLayoutElement(
            assemblyRecommendationsListRoot.GetComponent<LayoutElement>(),
            AssemblyGuideRecommendationsWidth,
            -1f,
            1f);
    }

    /// <summary>
    /// Padding is reset to zero on every call. Children get controlled width and height, expand to
    /// full width, but are never stretched vertically.
    /// </summary>
    private static void ConfigureVerticalGroup(
        VerticalLayoutGroup layoutGroup,
        float spacing,
        TextAnchor alignment)
    {
        if (layoutGroup == null)
        {
            return;
        }

        layoutGroup.padding = new RectOffset();
        layoutGroup.spacing = spacing;
        layoutGroup.childAlignment = alignment;
        layoutGroup.childControlWidth = true;
        layoutGroup.childControlHeight = true;
        layoutGroup.childForceExpandWidth = true;
        layoutGroup.childForceExpandHeight = false;
    }

    /// <summary>
    /// Only the height follows content; the width is left to the parent layout.
    /// </summary>
    private static void ConfigureContentSizeFitter(ContentSizeFitter fitter)
    {
        if (fitter == null)
        {
            return;
        }

        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    }

    /// <summary>
    /// Pass -1 for any size the caller wants left unset.
    /// </summary>
    private static void ConfigureLayoutElement(
        LayoutElement layoutElement,
        float preferredWidth,
        float preferredHeight,
        float flexibleWidth)
    {
        if (layoutElement == null)
        {
            return;
        }

        layoutElement.preferredWidth = preferredWidth;
        layoutElement.preferredHeight = preferredHeight;
        layoutElement.flexibleWidth = flexibleWidth;
    }

    /// <summary>
    /// Applies one shared text style for subtitle, heading, bullets and row text, then hides the
    /// object when its final text is empty.
    /// </summary>
    private void ConfigureAssemblyRecommendationText(
        Text text,
        string value,
        FontStyle fontStyle,
        Color color,
        float preferredWidth,
        float flexibleWidth)
    {
        if (text == null)
        {
            return;
        }

        // A null value becomes an empty string, and that hides the object at the activation line
        // below.
        text.text = value ?? string.Empty;
        text.font = ResolveAssemblyGuideFont();
        text.fontSize = 16;
        text.fontStyle = fontStyle;
        text.lineSpacing = 1.45f;
        text.alignment = TextAnchor.UpperLeft;
        text.color = color;
        text.raycastTarget = false;
        // With rich text off, markup in a recommendation string shows as literal characters.
        text.supportRichText = false;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        text.gameObject.SetActive(!string.IsNullOrEmpty(text.text));

        RectTransform textRect = text.rectTransform;
        textRect.anchorMin = new Vector2(0f, 1f);
        textRect.anchorMax = new Vector2(1f, 1f);
        textRect.pivot = new Vector2(0f, 1f);
        textRect.sizeDelta = new Vector2(0f, 0f);

        // Preferred height is always left at -1, so height comes from the text itself under the
        // parent's child height control.
        ConfigureLayoutElement(text.GetComponent<LayoutElement>(), preferredWidth, -1f, flexibleWidth);
    }

    private void RebuildAssemblyRecommendationRows()
    {
        if (assemblyRecommendationsListRoot == null)
        {
            return;
        }

        // Rows are regenerated from the recommendation items; remove all
        // existing rows, active or not, first.
        for (int i = assemblyRecommendationsListRoot.childCount - 1; i >= 0; i--)
        {
            Component child = assemblyRecommendationsListRoot.GetChild(i);
            // Destroy in play mode waits until the end of the frame. Deactivating first takes the
            // row out of layout right away, so the new rows are not laid out beside the old ones.
            child.gameObject.SetActive(false);
            DestroyUiObject(child.gameObject);
        }

        // Kept in step with the rows: after this line the list holds only body texts of rows
        // created in this pass.
        assemblyRecommendationBodyTexts.Clear();
        if (assemblyRecommendationItems == null)
        {
            return;
        }

        // Whitespace-only entries are skipped, but the array index still names each row. Example:
        // items "A", " ", "B" produce "Recommendation Item 1" and "Recommendation Item 3".
        for (int i = 0; i < assemblyRecommendationItems.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(assemblyRecommendationItems[i]))
            {
                continue;
            }

            CreateAssemblyRecommendationRow(assemblyRecommendationItems[i].Trim(), i);
        }
    }

    /// <summary>
    /// Each row is a horizontal group holding a bullet text and then the item text. Only the item
    /// text is recorded in assemblyRecommendationBodyTexts.
    /// </summary>
    private void CreateAssemblyRecommendationRow(string item, int index)
    {
        GameObject row = new GameObject(
            string.Format("Recommendation Item {0}", index + 1),
            typeof(RectTransform),
            typeof(HorizontalLayoutGroup),
            typeof(ContentSizeFitter),
            typeof(LayoutElement));
        row.transform.SetParent(assemblyRecommendationsListRoot, false);

        RectTransform rowRect = row.GetComponent<RectTransform>();
        rowRect.anchorMin = new Vector2(0f, 1f);
        rowRect.anchorMax = new Vector2(1f, 1f);
        rowRect.pivot = new Vector2(0f, 1f);
        rowRect.sizeDelta = Vector2.zero;

        HorizontalLayoutGroup rowLayout = row.GetComponent<HorizontalLayoutGroup>();
        rowLayout.padding = new RectOffset();
        rowLayout.spacing = 8f;
        rowLayout.childAlignment = TextAnchor.UpperLeft;
        rowLayout.childControlWidth = true;
        rowLayout.childControlHeight = true;
        // With no forced expansion, widths come from each LayoutElement. The bullet has
        // flexibleWidth 0 and stays at its preferred width, while the item text has flexibleWidth
        // 1 and takes the remaining space.
        rowLayout.childForceExpandWidth = false;
        rowLayout.childForceExpandHeight = false;
        ConfigureContentSizeFitter(row.GetComponent<ContentSizeFitter>());
        ConfigureLayoutElement(
            row.GetComponent<LayoutElement>(),
            AssemblyGuideRecommendationsWidth,
            -1f,
            1f);

        Text bullet = CreateAssemblyRecommendationRowText("Bullet", row.transform);
        ConfigureAssemblyRecommendationText(
            bullet,
            "•",
            FontStyle.Normal,
            AssemblyGuideRecommendationsBodyColor,
            AssemblyGuideRecommendationBulletWidth,
            0f);

        Text body = CreateAssemblyRecommendationRowText("Text", row.transform);
        ConfigureAssemblyRecommendationText(
            body,
            item,
            FontStyle.Normal,
            AssemblyGuideRecommendationsBodyColor,
            452f,
            1f);
        assemblyRecommendationBodyTexts.Add(body);
    }

    /// <summary>
    /// Returns a bare Text with an unconfigured LayoutElement; the caller applies style and sizes
    /// straight after.
    /// </summary>
    private static Text CreateAssemblyRecommendationRowText(string name, Transform parent)
    {
        GameObject child = new GameObject(
            name,
            typeof(RectTransform),
            typeof(Text),
            typeof(LayoutElement));
        child.transform.SetParent(parent, false);
        return child.GetComponent<Text>();
    }

    /// <summary>
    /// Creates a circular button anchored at the parent's bottom-left corner. The chevron direction
    /// comes from forward, and primary picks the icon color and is passed on to the chrome step.
    /// </summary>
    private Button CreateAssemblyPaginationButton(
        string name,
        Transform parent,
        bool forward,
        bool primary)
    {
        GameObject buttonObject = new GameObject(
            name,
            typeof(RectTransform),
            typeof(MPImageBasic),
            typeof(Button));
        RectTransform rect = buttonObject.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.zero;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = AssemblyGuidePaginationButtonSize;

        MPImageBasic image = buttonObject.GetComponent<MPImageBasic>();
        image.Shape = DrawShape.Circle;
        image.CircleFitToRect = true;
        image.FallOffDistance = 0.5f;

        Button button = buttonObject.GetComponent<Button>();
        button.targetGraphic = image;
        button.transition = Selectable.Transition.ColorTint;
        // Navigation mode None keeps keyboard and controller focus from moving onto these buttons.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        AddAssemblyPaginationChevron(
            rect,
            forward,
            primary
                ? AssemblyGuideButtonTextColor
                : AssemblyGuidePaginationSecondaryIconColor);
        ApplyAssemblyPaginationButtonChrome(button, primary);
        return button;
    }

    private void EnsureAssemblyPaginationControls(Transform root)
    {
        if (root == null)
        {
            return;
        }

        // The direction root is created once and anchored with its pivot at the bottom-left
        // corner. It is not re-parented on later calls if root differs.
        if (assemblyPaginationButtonsRoot == null)
        {
            assemblyPaginationButtonsRoot = new GameObject(
                "Assembly Guide Pagination Direction",
                typeof(RectTransform));
            RectTransform directionRect = assemblyPaginationButtonsRoot.GetComponent<RectTransform>();
            directionRect.SetParent(root, false);
            directionRect.anchorMin = Vector2.zero;
            directionRect.anchorMax = Vector2.zero;
            directionRect.pivot = Vector2.zero;
            directionRect.anchoredPosition = Vector2.zero;
            // Wide enough for two buttons with an 8-unit gap. Example: 40 by 40 buttons give a 88
            // by 40 root.
            directionRect.sizeDelta = new Vector2(
                AssemblyGuidePaginationButtonSize.x * 2f + 8f,
                AssemblyGuidePaginationButtonSize.y);
        }

        RectTransform paginationRect = assemblyPaginationButtonsRoot.GetComponent<RectTransform>();
        // Each button is created only while its field is null. Back uses the secondary icon color
        // and forward the primary one.
        if (assemblyPaginationBackButton == null)
        {
            assemblyPaginationBackButton = CreateAssemblyPaginationButton(
                "Assembly Guide Pagination Back",
                paginationRect,
                false,
                false);
        }

        if (assemblyPaginationForwardButton == null)
        {
            assemblyPaginationForwardButton = CreateAssemblyPaginationButton(
                "Assembly Guide Pagination Forward",
                paginationRect,
                true,
                true);
        }
    }
}
