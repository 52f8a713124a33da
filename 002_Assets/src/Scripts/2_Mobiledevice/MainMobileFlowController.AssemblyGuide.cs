/*
 * Runs a swipeable sequence of guide slides. A swipe moves assemblyGuideSlideIndex within bounds,
 * RefreshAssemblyGuideSlide redraws the header, media, body and dots from that slide, and a
 * coroutine then preloads video clips for nearby slides. Sprites and clips come from two caches
 * keyed by resource name. The caches store null when Resources.Load finds nothing, so a missing
 * resource is looked up only once. The video cache is trimmed to the preload window and cleared on
 * release; the sprite cache is only ever added to.
 */
using System.Collections;
using System.Collections.Generic;
using MPUIKIT;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Target box for sizing video: a clip is scaled until it covers this whole area.
    /// </summary>
    private static readonly Vector2 AssemblyGuideMediaCardSize = new Vector2(AssemblyGuideBodyWidth, AssemblyGuideMediaHeight);

    /// <summary>
    /// Does nothing when there are no slides or no title label, so the rest of the method can
    /// assume both exist.
    /// </summary>
    private void RefreshAssemblyGuideSlide()
    {
        if (AssemblyGuideSlides.Length == 0 || assemblyGuideTitleText == null)
        {
            return;
        }

        // Keeps a stale index in range before reading the slide; for example, index 7 with 5
        // slides becomes 4.
        assemblyGuideSlideIndex = Mathf.Clamp(assemblyGuideSlideIndex, 0, AssemblyGuideSlides.Length - 1);
        MobileAssemblyGuideSlide slide = AssemblyGuideSlides[assemblyGuideSlideIndex];
        // Only the last slide gets the taller header and the continue button.
        bool finalSlide = assemblyGuideSlideIndex == AssemblyGuideSlides.Length - 1;

        assemblyGuideTitleText.text = slide.title ?? string.Empty;
        if (assemblyGuideSubtitleText != null)
        {
            assemblyGuideSubtitleText.text = slide.subtitle ?? string.Empty;
        }

        float headerHeight = finalSlide ? AssemblyGuideFinalHeaderHeight : AssemblyGuideHeaderHeight;
        AddPreferredHeight(assemblyGuideHeaderRect, headerHeight);
        if (assemblyGuideSubtitleText != null)
        {
            // Moves the subtitle's bottom edge down by the header height, so it lines up with the
            // header sized just above.
            assemblyGuideSubtitleText.rectTransform.offsetMin = new Vector2(0f, -headerHeight);
        }

        RefreshAssemblyGuideMedia(slide);
        RefreshAssemblyGuideBody(slide);

        // Lights the dot whose position equals slide.dotIndex, not the slide index itself; a
        // dotIndex outside the list leaves every dot in the base colour.
        for (int i = 0; i < assemblyGuideDotImages.Count; i++)
        {
            MPImageBasic dot = assemblyGuideDotImages[i];
            if (dot != null)
            {
                dot.color = i == slide.dotIndex ? PermissionAccentColor : ConnectedProgressFillColor;
            }
        }

        SetActive(assemblyGuideSwipeTipRect, slide.showSwipeTip);
        if (assemblyGuideContinueBtn != null)
        {
            SetActive(assemblyGuideContinueBtn.transform, finalSlide);
        }
    }

    /// <summary>
    /// Shows either the slide's clip or its still image in the media card. When the card is hidden,
    /// the video player is switched off as well.
    /// </summary>
    private void RefreshAssemblyGuideMedia(MobileAssemblyGuideSlide slide)
    {
        SetActive(assemblyGuideMediaCardRect, slide.mediaVisible);
        if (!slide.mediaVisible)
        {
            if (assemblyGuideVideoPlayer != null)
            {
                assemblyGuideVideoPlayer.ApplyFlowState(false, false, false);
            }

            return;
        }

        // Must be read before the resolve calls below fill the cache, so the warning fires only on
        // the first lookup of an image name.
        bool firstLookup = !string.IsNullOrWhiteSpace(slide.imageResource)
            && !assemblyGuideSpriteCache.ContainsKey(slide.imageResource);
        VideoClip clip = ResolveAssemblyGuideVideoClip(slide.videoResource);
        Sprite sprite = ResolveAssemblyGuideSprite(slide.imageResource);
        // Warns only when both the clip and the sprite are missing; either one alone is enough to
        // show.
        if (firstLookup && clip == null && sprite == null)
        {
            Debug.LogWarning("[MainMobileFlowController] Missing Assembly Guide media resource: " + AssemblyGuideResourcePrefix + slide.imageResource);
        }

        if (assemblyGuideMediaImageRect != null)
        {
            // A clip is centred and scaled to cover the card, while an image uses the size and
            // offset set on the slide.
            assemblyGuideMediaImageRect.sizeDelta = clip != null
                ? CalculateAssemblyGuideVideoCoverSize(clip, AssemblyGuideMediaCardSize)
                : slide.imageSize;
            assemblyGuideMediaImageRect.anchoredPosition = clip != null ? Vector2.zero : slide.imageOffset;
        }

        if (assemblyGuideMediaImage != null)
        {
            assemblyGuideMediaImage.sprite = sprite;
            // The sprite is assigned even while a clip plays, but it is drawn only when there is
            // no clip.
            assemblyGuideMediaImage.enabled = clip == null && sprite != null;
        }

        if (assemblyGuideVideoPlayer == null)
        {
            return;
        }

        if (clip == null)
        {
            assemblyGuideVideoPlayer.ApplyFlowState(false, false, false);
            return;
        }

        // The player's UI must exist inside the media rect before it is configured with the clip.
        assemblyGuideVideoPlayer.EnsureUi(assemblyGuideMediaImageRect);
        assemblyGuideVideoPlayer.Configure(
            AssemblyGuideVideoPlayer.VideoSourceMode.VideoClip,
            clip,
            null,
            null,
            true,
            true,
            0f,
            null,
            true,
            true);
        // Passes as the last flag whether the guide page is the one showing, so a refresh made
        // from another page hands false.
        assemblyGuideVideoPlayer.ApplyFlowState(true, false, currentPage == Page.AssemblyGuide);
    }

    /// <summary>
    /// Turns on exactly one of the three body variants for the known layouts. Plain text is cleared
    /// whenever the list layouts are used.
    /// </summary>
    private void RefreshAssemblyGuideBody(MobileAssemblyGuideSlide slide)
    {
        bool standard = slide.bodyLayout == MobileAssemblyGuideBodyLayout.StandardText;
        if (assemblyGuideBodyText != null)
        {
            SetActive(assemblyGuideBodyText.rectTransform, standard);
            assemblyGuideBodyText.text = standard ? slide.body ?? string.Empty : string.Empty;
            if (standard)
            {
                AddPreferredHeight(assemblyGuideBodyText.rectTransform, slide.bodyHeight);
            }
        }

        SetActive(assemblyGuideOrderedBodyRoot, slide.bodyLayout == MobileAssemblyGuideBodyLayout.OrderedList);
        SetActive(assemblyGuideRecommendationsBodyRoot, slide.bodyLayout == MobileAssemblyGuideBodyLayout.RecommendationList);
    }

    /// <summary>
    /// Blank names return null without touching the cache. Any other name is loaded once, and the
    /// result is kept even when it is null.
    /// </summary>
    private Sprite ResolveAssemblyGuideSprite(string resourceName)
    {
        if (string.IsNullOrWhiteSpace(resourceName))
        {
            return null;
        }

        if (assemblyGuideSpriteCache.TryGetValue(resourceName, out Sprite cached))
        {
            return cached;
        }

        Sprite sprite = Resources.Load<Sprite>(AssemblyGuideResourcePrefix + resourceName);
        assemblyGuideSpriteCache[resourceName] = sprite;
        return sprite;
    }

    /// <summary>
    /// Same lookup rules as the sprite resolver, but for the video cache, which the preload routine
    /// trims.
    /// </summary>
    private VideoClip ResolveAssemblyGuideVideoClip(string resourceName)
    {
        if (string.IsNullOrWhiteSpace(resourceName))
        {
            return null;
        }

        if (assemblyGuideVideoCache.TryGetValue(resourceName, out VideoClip cached))
        {
            return cached;
        }

        // Slides without a clip show their still image instead, so a missing clip is expected.
        VideoClip clip = Resources.Load<VideoClip>(AssemblyGuideVideoResourcePrefix + resourceName);
        assemblyGuideVideoCache[resourceName] = clip;
        return clip;
    }

    /// <summary>
    /// Returns a cover size that fills the target on both axes and overflows on one. For a
    /// 1920x1080 clip and a 300x400 target, the scales are 0.156 and 0.370; the larger one gives
    /// about 711x400. Zero or missing sizes return the target unchanged.
    /// </summary>
    private static Vector2 CalculateAssemblyGuideVideoCoverSize(VideoClip clip, Vector2 targetSize)
    {
        if (clip == null || clip.width == 0 || clip.height == 0 || targetSize.x <= 0f || targetSize.y <= 0f)
        {
            return targetSize;
        }

        float width = clip.width;
        float height = clip.height;
        float scale = Mathf.Max(targetSize.x / width, targetSize.y / height);
        return new Vector2(width * scale, height * scale);
    }

    /// <summary>
    /// Restarts preloading for the current index and stops any earlier run first, so only one
    /// routine works the cache at a time. Unity does not start coroutines on an inactive object, so
    /// this returns early in that case.
    /// </summary>
    private void StartAssemblyGuideVideoPreload()
    {
        if (assemblyGuideVideoPreloadRoutine != null)
        {
            StopCoroutine(assemblyGuideVideoPreloadRoutine);
            assemblyGuideVideoPreloadRoutine = null;
        }

        if (!isActiveAndEnabled || !gameObject.activeInHierarchy)
        {
            return;
        }

        assemblyGuideVideoPreloadRoutine = StartCoroutine(PreloadAssemblyGuideVideosAroundCurrentSlide());
    }

    /// <summary>
    /// Window bounds are clamped to the slide array. For example, index 0 with one slide behind and
    /// two ahead would cover slides 0 to 2.
    /// </summary>
    private IEnumerator PreloadAssemblyGuideVideosAroundCurrentSlide()
    {
        int first = Mathf.Max(0, assemblyGuideSlideIndex - AssemblyGuideVideoPreloadBehindCount);
        int last = Mathf.Min(AssemblyGuideSlides.Length - 1, assemblyGuideSlideIndex + AssemblyGuideVideoPreloadAheadCount);

        // Keep only the clips of the slides around the current one.
        HashSet<string> keep = new HashSet<string>();
        for (int i = first; i <= last; i++)
        {
            if (!string.IsNullOrWhiteSpace(AssemblyGuideSlides[i].videoResource))
            {
                keep.Add(AssemblyGuideSlides[i].videoResource);
            }
        }

        // Stale keys are gathered first because a dictionary cannot be changed while it is being
        // enumerated.
        List<string> stale = new List<string>();
        foreach (string key in assemblyGuideVideoCache.Keys)
        {
            if (!keep.Contains(key))
            {
                stale.Add(key);
            }
        }

        for (int i = 0; i < stale.Count; i++)
        {
            assemblyGuideVideoCache.Remove(stale[i]);
        }

        // Loads at most one clip per frame to spread the work. The loop stops as soon as the user
        // leaves the guide page.
        for (int i = first; i <= last; i++)
        {
            if (currentPage != Page.AssemblyGuide)
            {
                break;
            }

            ResolveAssemblyGuideVideoClip(AssemblyGuideSlides[i].videoResource);
            yield return null;
        }

        // Clears the handle whether the loop finished or broke, so the next start does not stop a
        // coroutine that has already ended.
        assemblyGuideVideoPreloadRoutine = null;
    }

    /// <summary>
    /// Stops preloading, frees the player's playback resources and drops every cached clip. Cached
    /// sprites are kept.
    /// </summary>
    private void ReleaseAssemblyGuideActiveVideoResources()
    {
        if (assemblyGuideVideoPreloadRoutine != null)
        {
            StopCoroutine(assemblyGuideVideoPreloadRoutine);
            assemblyGuideVideoPreloadRoutine = null;
        }

        if (assemblyGuideVideoPlayer != null)
        {
            assemblyGuideVideoPlayer.ReleasePlaybackResources(true);
        }

        assemblyGuideVideoCache.Clear();
    }

    /// <summary>
    /// Adds a transparent, full-page hit surface as the first child, so it sits behind the page's
    /// other elements and catches swipes on empty areas. Before a new controller is added, the
    /// handler is detached from the previous one, so a rebuild does not leave the old controller
    /// driving slides.
    /// </summary>
    private void AddAssemblyGuideSwipeSurface(RectTransform page)
    {
        if (page == null)
        {
            return;
        }

        RectTransform surface = CreateUiRect("Assembly Guide Swipe Surface", page);
        StretchToFill(surface);
        surface.SetAsFirstSibling();
        EnsureGraphicRaycastSurface(surface.gameObject);

        if (assemblyGuideSwipeController != null)
        {
            assemblyGuideSwipeController.SwipeDetected -= HandleAssemblyGuideSwipeDetected;
        }

        assemblyGuideSwipeController = page.gameObject.AddComponent<MobileSwipeGestureController>();
        assemblyGuideSwipeController.Configure(
            true,
            false,
            true,
            true,
            AssemblyGuideSwipeThresholdPixels,
            0f,
            220f,
            1f,
            0.65f,
            48f,
            0.08f,
            96f,
            true,
            false,
            false,
            true);
        assemblyGuideSwipeController.SwipeDetected += HandleAssemblyGuideSwipeDetected;
    }

    /// <summary>
    /// Anchors the hint at the bottom centre, raised by the nav button size plus one body line.
    /// </summary>
    private void BuildAssemblyGuideSwipeTip(RectTransform page)
    {
        RectTransform tip = CreateUiRect("Swipe Tip", page);
        tip.anchorMin = new Vector2(0.5f, 0f);
        tip.anchorMax = new Vector2(0.5f, 0f);
        tip.pivot = new Vector2(0.5f, 0.5f);
        tip.sizeDelta = new Vector2(AssemblyGuideBodyWidth, AssemblyGuideBodyLineHeight);
        tip.anchoredPosition = new Vector2(0f, MobileTopNavigationNotificationButtonSize + AssemblyGuideBodyLineHeight);
        TextMeshProUGUI text = CreateTmpText("Text Swipe Tip", tip, "Swipe left to see the next step  ›", 14f, ConnectedTextTertiaryColor, FontStyles.Normal, MobileTypographyWeight.Regular);
        StretchToFill(text.rectTransform);
        text.alignment = TextAlignmentOptions.Center;
        assemblyGuideSwipeTipRect = tip;
    }

    /// <summary>
    /// A left swipe moves forward, a right swipe moves back, and any other direction is ignored. At
    /// either end the index clamps and does not wrap: a left swipe on the last of 6 slides (index
    /// 5) clamps back to 5, so nothing is redrawn or preloaded.
    /// </summary>
    private void HandleAssemblyGuideSwipeDetected(MobileSwipeGestureController.SwipeEvent swipe)
    {
        if (currentPage != Page.AssemblyGuide || AssemblyGuideSlides.Length == 0)
        {
            return;
        }

        int step = swipe.Direction == MobileSwipeGestureController.SwipeDirection.Left ? 1
            : swipe.Direction == MobileSwipeGestureController.SwipeDirection.Right ? -1
            : 0;
        int nextIndex = Mathf.Clamp(assemblyGuideSlideIndex + step, 0, AssemblyGuideSlides.Length - 1);
        if (step == 0 || nextIndex == assemblyGuideSlideIndex)
        {
            return;
        }

        assemblyGuideSlideIndex = nextIndex;
        RefreshAssemblyGuideSlide();
        StartAssemblyGuideVideoPreload();
    }
}
