/*
 * Plays a video from a clip, a URL or a file path under the project folder into a runtime
 * RenderTexture that a RawImage shows, with a placeholder image and a press-play overlay stacked
 * above it. EnsurePlayerComponents finds or adds the VideoPlayer and AudioSource and binds the
 * texture, and EnsureUi builds any UI objects not already assigned. ApplyFlowState is the entry
 * point: it maps show, overlay and play flags onto Play, PrepareForPreview, Pause or StopPlayback.
 * The source reaches the player lazily through ApplySourceIfNeeded, guarded by a flag that
 * Configure and ReleasePlaybackResources clear. After Play, the surface stays transparent until a
 * coroutine sees a decoded frame or four seconds pass, and only then becomes opaque.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// Plays Assembly Guide videos into a UI RawImage.
/// </summary>
[DisallowMultipleComponent]
public sealed class AssemblyGuideVideoPlayer : MonoBehaviour
{
    /// <summary>
    /// Used whenever a project-relative path is null or whitespace, both in Configure and when the
    /// file URL is resolved.
    /// </summary>
    public const string DefaultSampleProjectRelativePath =
        "Assets/StreamingAssets Old/AVProVideoSamples/BigBuckBunny-360p30-H264.mp4";

    /// <summary>
    /// Chooses how ApplySourceIfNeeded feeds the player: VideoClip uses the clip field, while Url
    /// and ProjectRelativeFile both use the player's URL source, the latter after resolving the
    /// path to a file URI.
    /// </summary>
    public enum VideoSourceMode
    {
        VideoClip,
        Url,
        ProjectRelativeFile
    }

    [Header("Video Source")]
    [SerializeField] private VideoSourceMode sourceMode = VideoSourceMode.ProjectRelativeFile;
    [SerializeField] private VideoClip videoClip;
    [SerializeField] private string videoUrl;
    [SerializeField] private string projectRelativeFilePath = DefaultSampleProjectRelativePath;

    [Header("Playback")]
    [SerializeField] private bool loop;
    [SerializeField] private bool muted;
    [SerializeField, Range(0f, 1f)] private float volume = 1f;
    /// <summary>
    /// When true, ApplyFlowState prepares the video while it is shown but not playing, so a still
    /// frame can appear; when false it only pauses.
    /// </summary>
    [SerializeField] private bool prepareOnPreview = true;
    /// <summary>
    /// Read by OnDisable and by ApplyFlowState when the video is hidden: true stops and rewinds
    /// playback, false only pauses it.
    /// </summary>
    [SerializeField] private bool stopWhenHidden = true;

    [Header("UI")]
    [SerializeField] private RawImage videoImage;
    [SerializeField] private Image placeholderImage;
    [SerializeField] private GameObject playOverlayRoot;
    [SerializeField] private Button playButton;
    [SerializeField] private Sprite playIconSprite;
    [SerializeField] private Color placeholderColor = new Color32(248, 249, 252, 255);
    [SerializeField] private Color pressPlayTint = new Color(0.85f, 0.85f, 0.85f, 0.5f);
    /// <summary>
    /// When true, ApplyVideoSurfaceFit scales the surface to cover its parent at the media's aspect
    /// ratio, overflowing on one axis; when false the surface stretches to fill.
    /// </summary>
    [SerializeField] private bool coverParent;
    [SerializeField] private Vector2 playIconSize = new Vector2(218f, 218f);

    [Header("Render Texture")]
    [SerializeField, Min(16)] private int renderTextureWidth = 1280;
    [SerializeField, Min(16)] private int renderTextureHeight = 720;

    private VideoPlayer videoPlayer;
    private AudioSource audioSource;
    private RenderTexture runtimeRenderTexture;
    /// <summary>
    /// Handle of the running first-frame wait, kept so that a new Play or a stop can cancel it.
    /// </summary>
    private Coroutine displayFrameRoutine;
    /// <summary>
    /// False until the current source settings have been pushed into the VideoPlayer; cleared
    /// whenever those settings change or are released.
    /// </summary>
    private bool sourceApplied;
    /// <summary>
    /// Set by EnsureUi so that ApplyFlowState builds the UI on demand only once.
    /// </summary>
    private bool uiReady;
    /// <summary>
    /// Set when a non-looping video reaches its end, so the next Play stops and restarts it.
    /// </summary>
    private bool playbackCompleted;
    /// <summary>
    /// True from Play until the surface is shown or playback stops; the coroutine and the
    /// frameReady handler act only while it is set.
    /// </summary>
    private bool waitingForFirstFrame;
    /// <summary>
    /// Set by the frameReady event during the wait and read by the coroutine.
    /// </summary>
    private bool firstFrameReady;

    public Button PlayButton => playButton;
    public GameObject PlayOverlayRoot => playOverlayRoot;
    public RawImage VideoImage => videoImage;

    /// <summary>
    /// Components are ensured first so the render texture exists when EnsureUi assigns it; UI is
    /// built only when this object has a RectTransform.
    /// </summary>
    private void Awake()
    {
        EnsurePlayerComponents();
        if (transform is RectTransform host)
        {
            EnsureUi(host);
        }
    }

    private void OnDisable()
    {
        if (stopWhenHidden)
        {
            StopPlayback();
        }
        else
        {
            Pause();
        }
    }

    /// <summary>
    /// Unhooks the four handlers that EnsurePlayerComponents attached and frees the texture this
    /// component created.
    /// </summary>
    private void OnDestroy()
    {
        if (videoPlayer != null)
        {
            videoPlayer.prepareCompleted -= HandlePrepared;
            videoPlayer.frameReady -= HandleFrameReady;
            videoPlayer.errorReceived -= HandleErrorReceived;
            videoPlayer.loopPointReached -= HandleLoopPointReached;
        }

        ReleaseRuntimeTexture();
    }

    /// <summary>
    /// Stores the new settings and applies the playback, icon and fit parts at once, but only marks
    /// the source for re-application, so a new video reaches the player on the next Play or
    /// PrepareForPreview. Volume is clamped to 0..1, so 1.4 becomes 1.
    /// </summary>
    public void Configure(
        VideoSourceMode source,
        VideoClip clip,
        string url,
        string projectRelativePath,
        bool shouldLoop,
        bool shouldMute,
        float audioVolume,
        Sprite iconSprite,
        bool shouldStopWhenHidden,
        bool shouldCoverParent = false)
    {
        // Compared before the fields are overwritten; strings compare ordinally, so a change in
        // letter case alone in a URL or path counts as a change.
        bool sourceChanged = sourceMode != source ||
                             videoClip != clip ||
                             !string.Equals(videoUrl, url, StringComparison.Ordinal) ||
                             !string.Equals(projectRelativeFilePath, projectRelativePath, StringComparison.Ordinal);

        sourceMode = source;
        videoClip = clip;
        videoUrl = url;
        projectRelativeFilePath = string.IsNullOrWhiteSpace(projectRelativePath)
            ? DefaultSampleProjectRelativePath
            : projectRelativePath;
        loop = shouldLoop;
        muted = shouldMute;
        volume = Mathf.Clamp01(audioVolume);
        playIconSprite = iconSprite;
        stopWhenHidden = shouldStopWhenHidden;
        coverParent = shouldCoverParent;

        if (sourceChanged)
        {
            sourceApplied = false;
        }

        EnsurePlayerComponents();
        ConfigurePlaybackOptions();
        ApplyPlayIconSprite();
        ApplyVideoSurfaceFit();
    }

    /// <summary>
    /// Creates only the pieces not already assigned, so serialized references are reused. Each
    /// object created here goes last among the host's children, so the overlay draws over the
    /// placeholder and the placeholder over the video. A null host leaves everything untouched and
    /// uiReady false.
    /// </summary>
    public void EnsureUi(RectTransform host)
    {
        if (host == null)
        {
            return;
        }

        EnsurePlayerComponents();

        if (videoImage == null)
        {
            var surface = new GameObject(
                "Assembly Guide Video Surface",
                typeof(RectTransform),
                typeof(RawImage));
            var surfaceRect = surface.GetComponent<RectTransform>();
            surfaceRect.SetParent(host, false);
            StretchToParent(surfaceRect);
            surface.transform.SetAsLastSibling();
            videoImage = surface.GetComponent<RawImage>();
            videoImage.color = Color.white;
            videoImage.raycastTarget = false;
        }

        EnsureRenderTexture();
        // Rebinds on every call, since EnsureRenderTexture may have replaced the texture.
        videoImage.texture = runtimeRenderTexture;

        if (placeholderImage == null)
        {
            var placeholder = new GameObject(
                "Assembly Guide Video Placeholder",
                typeof(RectTransform),
                typeof(Image));
            var placeholderRect = placeholder.GetComponent<RectTransform>();
            placeholderRect.SetParent(host, false);
            StretchToParent(placeholderRect);
            placeholder.transform.SetAsLastSibling();
            placeholderImage = placeholder.GetComponent<Image>();
            placeholderImage.raycastTarget = false;
        }

        placeholderImage.color = placeholderColor;

        if (playOverlayRoot == null)
        {
            var overlay = new GameObject(
                "Assembly Guide Play Overlay",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button));
            var overlayRect = overlay.GetComponent<RectTransform>();
            overlayRect.SetParent(host, false);
            StretchToParent(overlayRect);
            overlay.transform.SetAsLastSibling();
            var overlayImage = overlay.GetComponent<Image>();
            overlayImage.color = pressPlayTint;
            playButton = overlay.GetComponent<Button>();
            playButton.targetGraphic = overlayImage;
            playButton.transition = Selectable.Transition.ColorTint;
            playButton.navigation = new Navigation { mode = Navigation.Mode.None };
            playOverlayRoot = overlay;
            CreatePlayIcon(overlayRect);
        }
        else if (playButton == null)
        {
            // An existing overlay with no assigned button supplies its own Button component, if it
            // has one.
            playButton = playOverlayRoot.GetComponent<Button>();
        }

        ApplyPlayIconSprite();
        ApplyVideoSurfaceFit();
        uiReady = true;
    }

    /// <summary>
    /// Worked cases: (true, false, false) shows the placeholder, reveals the surface only if the
    /// player is already prepared, then prepares or pauses. (true, true, true) hides the
    /// placeholder and surface and calls Play, which hides the overlay once a source is playable.
    /// Any call with showVideo false hides the surface and stops or pauses according to
    /// stopWhenHidden.
    /// </summary>
    public void ApplyFlowState(bool showVideo, bool showPressPlayOverlay, bool shouldPlay)
    {
        if (!uiReady && transform is RectTransform host)
        {
            EnsureUi(host);
        }

        if (videoImage != null)
        {
            // While playing, the surface stays hidden here and Play's first-frame wait reveals it.
            SetVideoSurfaceVisible(showVideo && !shouldPlay && videoPlayer != null && videoPlayer.isPrepared);
        }

        if (placeholderImage != null)
        {
            placeholderImage.gameObject.SetActive(showVideo && !shouldPlay);
        }

        if (playOverlayRoot != null)
        {
            playOverlayRoot.SetActive(showVideo && showPressPlayOverlay);
        }

        if (!showVideo)
        {
            SetVideoSurfaceVisible(false);
            if (stopWhenHidden)
            {
                StopPlayback();
            }
            else
            {
                Pause();
            }

            return;
        }

        if (shouldPlay)
        {
            Play();
        }
        else if (prepareOnPreview)
        {
            PrepareForPreview();
        }
        else
        {
            Pause();
        }
    }

    /// <summary>
    /// Returns with nothing changed when there is no playable source; for example, a project file
    /// that doesn't exist resolves to an empty URL. The wait starts before videoPlayer.Play so that
    /// frame events are already on. If a frame already exists, the surface is shown at once and the
    /// coroutine stopped.
    /// </summary>
    public void Play()
    {
        EnsurePlayerComponents();
        if (!ApplySourceIfNeeded())
        {
            return;
        }

        if (playOverlayRoot != null)
        {
            playOverlayRoot.SetActive(false);
        }

        ConfigurePlaybackOptions();

        if (playbackCompleted)
        {
            // Stop rewinds the finished video, so Play replays it from the start instead of
            // staying on the last frame.
            videoPlayer.Stop();
            playbackCompleted = false;
        }

        if (placeholderImage != null)
        {
            placeholderImage.gameObject.SetActive(false);
        }

        BeginWaitingForFirstFrame();
        videoPlayer.Play();
        if (videoPlayer.isPrepared && videoPlayer.frame >= 0)
        {
            ShowVideoSurface();
        }
    }

    /// <summary>
    /// Acts only on a player that is playing; a stopped or preparing player is left alone.
    /// </summary>
    public void Pause()
    {
        if (videoPlayer != null && videoPlayer.isPlaying)
        {
            videoPlayer.Pause();
        }
    }

    /// <summary>
    /// Cancels any first-frame wait before stopping, then hides the surface by alpha; the
    /// placeholder's state is left as it is.
    /// </summary>
    public void StopPlayback()
    {
        StopDisplayFrameWait();

        if (videoPlayer != null)
        {
            videoPlayer.Stop();
        }

        SetVideoSurfaceVisible(false);
        playbackCompleted = false;
    }

    /// <summary>
    /// Clears the player's clip and URL and forgets the clip and URL fields, so Clip and Url modes
    /// need a new Configure before they can play again; the project path is kept. With
    /// releaseRenderTexture set, the texture is detached and destroyed, and a later
    /// EnsurePlayerComponents call recreates it.
    /// </summary>
    public void ReleasePlaybackResources(bool releaseRenderTexture)
    {
        StopPlayback();

        if (videoPlayer != null)
        {
            videoPlayer.clip = null;
            videoPlayer.url = string.Empty;
            if (releaseRenderTexture)
            {
                videoPlayer.targetTexture = null;
            }
        }

        videoClip = null;
        videoUrl = null;
        sourceApplied = false;
        SetVideoSurfaceVisible(false);

        if (releaseRenderTexture)
        {
            if (videoImage != null)
            {
                videoImage.texture = null;
            }

            ReleaseRuntimeTexture();
        }
    }

    /// <summary>
    /// Runs the same source check as Play but only asks the player to prepare; HandlePrepared then
    /// steps one frame so a still image can show without playing.
    /// </summary>
    public void PrepareForPreview()
    {
        EnsurePlayerComponents();
        if (!ApplySourceIfNeeded())
        {
            return;
        }

        ConfigurePlaybackOptions();
        if (!videoPlayer.isPrepared)
        {
            videoPlayer.Prepare();
        }
    }

    /// <summary>
    /// Reuses components already on the GameObject or adds them. Setup and event wiring run only
    /// when the player field is first filled, and removing each handler before adding it keeps
    /// exactly one subscription. The texture binding and playback options are reapplied on every
    /// call.
    /// </summary>
    private void EnsurePlayerComponents()
    {
        if (videoPlayer == null)
        {
            videoPlayer = GetComponent<VideoPlayer>();
            if (videoPlayer == null)
            {
                videoPlayer = gameObject.AddComponent<VideoPlayer>();
            }

            videoPlayer.playOnAwake = false;
            videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
            videoPlayer.skipOnDrop = true;
            videoPlayer.prepareCompleted -= HandlePrepared;
            videoPlayer.frameReady -= HandleFrameReady;
            videoPlayer.errorReceived -= HandleErrorReceived;
            videoPlayer.loopPointReached -= HandleLoopPointReached;
            videoPlayer.prepareCompleted += HandlePrepared;
            videoPlayer.frameReady += HandleFrameReady;
            videoPlayer.errorReceived += HandleErrorReceived;
            videoPlayer.loopPointReached += HandleLoopPointReached;
        }

        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
            if (audioSource == null)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
            }

            audioSource.playOnAwake = false;
        }

        EnsureRenderTexture();
        videoPlayer.targetTexture = runtimeRenderTexture;
        ConfigurePlaybackOptions();
    }

    /// <summary>
    /// Keeps the texture when its size matches the fields; otherwise destroys it, builds a new
    /// ARGB32 texture with no depth buffer, and rebinds it to whichever of the image and player
    /// exist.
    /// </summary>
    private void EnsureRenderTexture()
    {
        if (runtimeRenderTexture != null &&
            runtimeRenderTexture.width == renderTextureWidth &&
            runtimeRenderTexture.height == renderTextureHeight)
        {
            return;
        }

        ReleaseRuntimeTexture();
        runtimeRenderTexture = new RenderTexture(renderTextureWidth, renderTextureHeight, 0, RenderTextureFormat.ARGB32)
        {
            name = "AssemblyGuideVideoRenderTexture"
        };
        runtimeRenderTexture.Create();

        if (videoImage != null)
        {
            videoImage.texture = runtimeRenderTexture;
        }

        if (videoPlayer != null)
        {
            videoPlayer.targetTexture = runtimeRenderTexture;
        }
    }

    /// <summary>
    /// Release frees the GPU memory and Destroy removes the object; nulling the field lets
    /// EnsureRenderTexture rebuild it.
    /// </summary>
    private void ReleaseRuntimeTexture()
    {
        if (runtimeRenderTexture == null)
        {
            return;
        }

        runtimeRenderTexture.Release();
        Destroy(runtimeRenderTexture);
        runtimeRenderTexture = null;
    }

    /// <summary>
    /// When the source is already applied, this only rechecks it. Otherwise it stops the player and
    /// clears the completed flag before switching sources, so the old video doesn't keep running.
    /// The flag is set even when the result is false, so an unplayable source is not reapplied
    /// until the settings change.
    /// </summary>
    private bool ApplySourceIfNeeded()
    {
        if (sourceApplied)
        {
            return HasPlayableSource();
        }

        videoPlayer.Stop();
        playbackCompleted = false;
        switch (sourceMode)
        {
            case VideoSourceMode.VideoClip:
                videoPlayer.source = VideoSource.VideoClip;
                videoPlayer.clip = videoClip;
                break;
            case VideoSourceMode.Url:
                videoPlayer.source = VideoSource.Url;
                videoPlayer.url = videoUrl;
                videoPlayer.clip = null;
                break;
            case VideoSourceMode.ProjectRelativeFile:
                videoPlayer.source = VideoSource.Url;
                videoPlayer.url = ResolveProjectRelativeUrl(projectRelativeFilePath);
                videoPlayer.clip = null;
                break;
        }

        sourceApplied = true;
        return HasPlayableSource();
    }

    /// <summary>
    /// Clip mode checks the field, while the URL modes check the value actually assigned to the
    /// player, so an empty resolved file URL counts as unplayable.
    /// </summary>
    private bool HasPlayableSource()
    {
        if (sourceMode == VideoSourceMode.VideoClip)
        {
            return videoClip != null;
        }

        return !string.IsNullOrWhiteSpace(videoPlayer != null ? videoPlayer.url : null);
    }

    /// <summary>
    /// Audio goes through the AudioSource on track 0 only when the video is not muted and a track
    /// is expected. URL and file sources are always treated as having audio. A clip with
    /// audioTrackCount 0 gets output mode None and zero controlled tracks.
    /// </summary>
    private void ConfigurePlaybackOptions()
    {
        if (videoPlayer == null)
        {
            return;
        }

        videoPlayer.isLooping = loop;
        bool hasAudioTrack = sourceMode != VideoSourceMode.VideoClip ||
                             (videoClip != null && videoClip.audioTrackCount > 0);
        bool enableAudio = !muted && hasAudioTrack;
        videoPlayer.audioOutputMode = enableAudio ? VideoAudioOutputMode.AudioSource : VideoAudioOutputMode.None;
        videoPlayer.controlledAudioTrackCount = (ushort)(enableAudio ? 1 : 0);
        if (enableAudio)
        {
            videoPlayer.EnableAudioTrack(0, true);
            if (audioSource != null)
            {
                videoPlayer.SetTargetAudioSource(0, audioSource);
            }
        }

        if (audioSource != null)
        {
            audioSource.mute = muted;
            audioSource.volume = volume;
        }
    }

    private string ResolveProjectRelativeUrl(string relativePath)
    {
        string normalized = string.IsNullOrWhiteSpace(relativePath)
            ? DefaultSampleProjectRelativePath
            : relativePath.Replace('\\', '/');
        if (Path.IsPathRooted(normalized))
        {
            return new Uri(normalized).AbsoluteUri;
        }

        string projectRoot = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
        string absolutePath = Path.GetFullPath(Path.Combine(projectRoot, normalized));
        if (!File.Exists(absolutePath))
        {
            return string.Empty;
        }

        return new Uri(absolutePath).AbsoluteUri;
    }

    /// <summary>
    /// If preparation finished during Play, the placeholder is hidden. If it finished from a
    /// preview, stepping one frame forward decodes a still frame into the texture.
    /// </summary>
    private void HandlePrepared(VideoPlayer player)
    {
        if (placeholderImage != null && player.isPlaying)
        {
            placeholderImage.gameObject.SetActive(false);
        }

        if (!player.isPlaying)
        {
            player.StepForward();
        }
    }

    /// <summary>
    /// Only records that a frame arrived; the coroutine reacts on its next check.
    /// </summary>
    private void HandleFrameReady(VideoPlayer player, long frameIdx)
    {
        if (player == videoPlayer && waitingForFirstFrame)
        {
            firstFrameReady = true;
        }
    }

    private void HandleErrorReceived(VideoPlayer player, string message)
    {
        Debug.LogWarning("[AssemblyGuideVideoPlayer] Video playback error: " + message);
        if (placeholderImage != null)
        {
            placeholderImage.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// A looping video ignores its end. Otherwise the overlay comes back so the user can press play
    /// again, and the completed flag makes Play restart the video.
    /// </summary>
    private void HandleLoopPointReached(VideoPlayer player)
    {
        if (loop)
        {
            return;
        }

        playbackCompleted = true;
        if (playOverlayRoot != null)
        {
            playOverlayRoot.SetActive(true);
        }
    }

    /// <summary>
    /// Hides the surface and turns on frame events for the wait; any previous wait coroutine is
    /// stopped so that only one runs.
    /// </summary>
    private void BeginWaitingForFirstFrame()
    {
        waitingForFirstFrame = true;
        firstFrameReady = false;
        SetVideoSurfaceVisible(false);

        if (videoPlayer != null)
        {
            videoPlayer.sendFrameReadyEvents = true;
        }

        if (displayFrameRoutine != null)
        {
            StopCoroutine(displayFrameRoutine);
        }

        displayFrameRoutine = StartCoroutine(ShowVideoSurfaceWhenFrameAvailable());
    }

    /// <summary>
    /// Polls once per frame, using unscaled time so a zero time scale does not stall it, for up to
    /// four seconds. A frame counts as available when frameReady fired, or when the player reports
    /// a frame index of zero or more while prepared or playing. On timeout the surface is shown
    /// anyway, unless a stop cleared the wait.
    /// </summary>
    private IEnumerator ShowVideoSurfaceWhenFrameAvailable()
    {
        float timeoutAt = Time.unscaledTime + 4f;
        while (waitingForFirstFrame && videoPlayer != null && Time.unscaledTime < timeoutAt)
        {
            if (firstFrameReady || ((videoPlayer.isPrepared || videoPlayer.isPlaying) && videoPlayer.frame >= 0))
            {
                // Give the decoded frame one update to reach the RenderTexture before exposing it.
                yield return null;
                // Passing false stops ShowVideoSurface from stopping this coroutine itself; the
                // handle is cleared on the next line instead.
                ShowVideoSurface(false);
                displayFrameRoutine = null;
                yield break;
            }

            yield return null;
        }

        if (waitingForFirstFrame)
        {
            ShowVideoSurface(false);
        }
        displayFrameRoutine = null;
    }

    /// <summary>
    /// Ends the wait, refits the surface now that the media size may be known, and forces a canvas
    /// update so the layout applies before the surface turns opaque. It then hides the placeholder.
    /// </summary>
    private void ShowVideoSurface(bool stopRoutine = true)
    {
        waitingForFirstFrame = false;
        firstFrameReady = false;
        if (videoPlayer != null)
        {
            videoPlayer.sendFrameReadyEvents = false;
        }

        if (videoImage != null && videoImage.rectTransform != null)
        {
            ApplyVideoSurfaceFit();
            Canvas.ForceUpdateCanvases();
        }

        SetVideoSurfaceVisible(true);
        if (placeholderImage != null)
        {
            placeholderImage.gameObject.SetActive(false);
        }

        if (stopRoutine && displayFrameRoutine != null)
        {
            StopCoroutine(displayFrameRoutine);
            displayFrameRoutine = null;
        }
    }

    private void StopDisplayFrameWait()
    {
        waitingForFirstFrame = false;
        firstFrameReady = false;
        if (videoPlayer != null)
        {
            videoPlayer.sendFrameReadyEvents = false;
        }

        if (displayFrameRoutine != null)
        {
            StopCoroutine(displayFrameRoutine);
            displayFrameRoutine = null;
        }
    }

    /// <summary>
    /// Hides by alpha rather than by deactivation, and reactivates the object if it was turned off,
    /// so the image stays active in both states.
    /// </summary>
    private void SetVideoSurfaceVisible(bool visible)
    {
        if (videoImage != null)
        {
            if (!videoImage.gameObject.activeSelf)
            {
                videoImage.gameObject.SetActive(true);
            }

            Color color = videoImage.color;
            color.a = visible ? 1f : 0f;
            videoImage.color = color;
        }
    }

    /// <summary>
    /// Cover mode centres the surface and scales the media by the larger of the two ratios. With a
    /// parent of 800x600 and media of 1280x720, the ratios are 0.625 and 0.833, so the scale is
    /// 0.833 and the size about 1067x600, overflowing sideways. Zero sizes, a missing RectTransform
    /// parent or coverParent false fall back to stretching.
    /// </summary>
    private void ApplyVideoSurfaceFit()
    {
        if (videoImage == null || videoImage.rectTransform == null)
        {
            return;
        }

        var surface = videoImage.rectTransform;
        var parent = surface.parent as RectTransform;
        if (!coverParent || parent == null)
        {
            StretchToParent(surface);
            return;
        }

        Vector2 container = parent.rect.size;
        Vector2 media = ResolveMediaSize();
        if (container.x <= 0f || container.y <= 0f || media.x <= 0f || media.y <= 0f)
        {
            StretchToParent(surface);
            return;
        }

        float scale = Mathf.Max(container.x / media.x, container.y / media.y);
        surface.anchorMin = new Vector2(0.5f, 0.5f);
        surface.anchorMax = new Vector2(0.5f, 0.5f);
        surface.pivot = new Vector2(0.5f, 0.5f);
        surface.anchoredPosition = Vector2.zero;
        surface.sizeDelta = media * scale;
    }

    /// <summary>
    /// Prefers the clip's own size, then the player's reported size once known, then the render
    /// texture size.
    /// </summary>
    private Vector2 ResolveMediaSize()
    {
        if (sourceMode == VideoSourceMode.VideoClip && videoClip != null &&
            videoClip.width > 0 && videoClip.height > 0)
        {
            return new Vector2(videoClip.width, videoClip.height);
        }

        if (videoPlayer != null && videoPlayer.width > 0 && videoPlayer.height > 0)
        {
            return new Vector2(videoPlayer.width, videoPlayer.height);
        }

        return new Vector2(renderTextureWidth, renderTextureHeight);
    }

    /// <summary>
    /// Builds a centred, fixed-size black glyph child; its name is what ApplyPlayIconSprite looks
    /// up later.
    /// </summary>
    private void CreatePlayIcon(RectTransform parent)
    {
        var icon = new GameObject(
            "Icon belmetec_play_circle",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(AssemblyGuidePlayGlyph));
        var rect = icon.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = playIconSize;

        var glyph = icon.GetComponent<AssemblyGuidePlayGlyph>();
        glyph.color = Color.black;
        glyph.raycastTarget = false;
    }

    /// <summary>
    /// Switches the icon child between the glyph, when no sprite is set, and an Image showing the
    /// sprite. The other graphic is removed with DestroyImmediate, so it is gone before the new
    /// component is added in the same call. Does nothing if the overlay has no child with that
    /// exact name.
    /// </summary>
    private void ApplyPlayIconSprite()
    {
        if (playOverlayRoot == null)
        {
            return;
        }

        Transform iconTransform = playOverlayRoot.transform.Find("Icon belmetec_play_circle");
        if (iconTransform == null)
        {
            return;
        }

        EnsureCanvasRenderer(iconTransform.gameObject);
        var glyph = iconTransform.GetComponent<AssemblyGuidePlayGlyph>();
        var image = iconTransform.GetComponent<Image>();
        if (playIconSprite == null)
        {
            if (image != null)
            {
                DestroyImmediate(image);
            }

            if (glyph == null)
            {
                glyph = iconTransform.gameObject.AddComponent<AssemblyGuidePlayGlyph>();
            }

            glyph.raycastTarget = false;
            glyph.color = Color.black;
            return;
        }

        if (glyph != null)
        {
            DestroyImmediate(glyph);
        }

        if (image == null)
        {
            image = iconTransform.gameObject.AddComponent<Image>();
        }

        image.sprite = playIconSprite;
        image.color = Color.white;
        image.preserveAspect = true;
        image.raycastTarget = false;
    }

    private static void EnsureCanvasRenderer(GameObject target)
    {
        if (target != null && target.GetComponent<CanvasRenderer>() == null)
        {
            target.AddComponent<CanvasRenderer>();
        }
    }

    /// <summary>
    /// Full anchors with zero offsets make the rect fill its parent exactly.
    /// </summary>
    private static void StretchToParent(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }
}
