/*
 * Plays one media item at a time, either a video on the VideoPlayer or an audio clip on the
 * AudioSource, and keeps the timeline, thumbnails and scent playback in step with it.
 * CurrentMediaType decides which player handles every query and command: playing state, duration,
 * time, seek and pause. Loading goes through SetVideoClip and its VideoPrepComplete coroutine, or
 * through SetAudioClip. Both paths end in SwitchModeTo, which stops both players and reinitializes
 * the timeline slider, dots, thumbnails and scent timeline. Playback toggles start or stop scent
 * playback together with the media. Full screen moves the screen holder under a tagged global
 * parent, and exiting puts it back at its saved sibling index.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UnityEngine.Video;

public class MediaPlaybackManager : Singleton<MediaPlaybackManager>
{
    public TimelineSlider timelineSlider;
    [SerializeField] private TimelineDotGenerator timelineDotGenerator;
    [FormerlySerializedAs("videoThumbnailGenerator"), SerializeField] private MediaThumbnailGenerator mediaThumbnailGenerator;

    [SerializeField] private MediaScreenHolder mediaScreenHolder;

    public enum MediaType
    {
        Video,
        Audio
    }

    public MediaType CurrentMediaType;

    [SerializeField] private VideoPlayer videoPlayer;
    [SerializeField] private AudioSource audioSource;

    [SerializeField] ScentData tempScentData;

    private ScentPlaybackManager scentPlaybackManager;

    Texture currentMediaThumbnail;

    RectTransform PreFullScreenRect;
    Transform PreFullScreenTransform;
    /// <summary>
    /// Saved when entering full screen so that ExitFullScreenVideoPlayer can restore the holder's
    /// draw order among its siblings.
    /// </summary>
    int ScreenHolderOriginalSiblingIndex;

    /// <summary>
    /// A one-shot play request that Update polls. It is cleared before acting, so setting it once
    /// toggles playback exactly once.
    /// </summary>
    public bool bPlay = false;

    private void Start()
    {
        // Clearing first means the scene starts with no clips, the empty screen and no leftover
        // thumbnails.
        ClearSceneMedia();
        
        scentPlaybackManager = Singleton<ScentPlaybackManager>.Instance;
        // Lets the player drop frames to keep up with its clock, which with Freerun runs
        // independently of game time.
        videoPlayer.skipOnDrop = true;

        videoPlayer.timeReference = VideoTimeReference.Freerun;
        // The end-of-clip event is treated as a stop, so playback and scents halt instead of
        // looping on.
        videoPlayer.loopPointReached += VideoPlayerOnloopPointReached;
    }

    private void Update()
    {
        if (bPlay)
        {
            bPlay = false;

            // A full-screen holder is returned to its normal place before playback toggles.
            if (mediaScreenHolder.bUsingForFullScreen)
            {
                ExitFullScreenVideoPlayer();
            }

            TogglePlayback();
        }
    }
    
    public void ClearSceneMedia()
    {
        audioSource.clip = null;
        videoPlayer.clip = null;
        mediaScreenHolder.ShowEmptyScreen();
        mediaThumbnailGenerator.DestroyThumbnails();
    }

    public void ClearRenderTexture()
    {
        // Release frees the texture's GPU contents. The null check covers a player that has no
        // target texture.
        if (videoPlayer.targetTexture != null)
        {
            videoPlayer.targetTexture.Release();
        }
    }

    public void SwitchModeTo(MediaType mediaType)
    {
        // This must be set before the initializers below, because the thumbnail generator reads
        // GetMediaClipDuration, which branches on it.
        CurrentMediaType = mediaType;
        Singleton<UIManager>.Instance.SetTimelineSaveButtonActive(true);
        Singleton<UIManager>.Instance.NotifyTimelineHasPendingChanges(true);

        // Both players are stopped, whichever was active, so the old media cannot keep sounding
        // after the switch.
        videoPlayer.Stop();
        audioSource.Stop();

        // Ok so turns out the Video Player automatically gets ready on awake,
        // but the audio source doesn't, so the first time a user plays an audio file
        // we have to do this to make sure the audio is ready to play
        if (mediaType == MediaType.Audio)
        {
            mediaScreenHolder.ShowAudioScreen();
            audioSource.Play();
            audioSource.Pause();
        }

        else if (mediaType == MediaType.Video)
        {
            mediaScreenHolder.ShowVideoScreen();
        }

        // The timeline components are rebuilt in this order for the new mode's clip length.
        timelineSlider.Initialize();
        timelineDotGenerator.Initialize();
        mediaThumbnailGenerator.Initialize();
        scentPlaybackManager.scentTimeline.Initialize();
    }

    public void ToggleMediaTypeMode()
    {
        if (CurrentMediaType == MediaType.Video)
        {
            SwitchModeTo(MediaType.Audio);
        }

        else if (CurrentMediaType == MediaType.Audio)
        {
            SwitchModeTo(MediaType.Video);
        }
    }

    public bool isMediaPlaying()
    {
        // Only the player for the current mode is consulted. The other player's state is ignored.
        switch (CurrentMediaType)
        {
            case MediaType.Video:
                return videoPlayer.isPlaying;
            
            case MediaType.Audio:
                return audioSource.isPlaying;
        }

        return false;
    }

    public double GetMediaClipDuration()
    {
        switch (CurrentMediaType)
        {
            case MediaType.Video:
                // An assigned clip gives its own length. A URL-loaded video has no clip, so the
                // player's reported length is used instead.
                return videoPlayer.clip != null ? videoPlayer.clip.length : videoPlayer.length;
            
            case MediaType.Audio:
                return audioSource.clip.length;
        }

        return 0;
    }

    public bool IsMediaLoaded()
    {
        switch (CurrentMediaType)
        {
            case MediaType.Video:
                return videoPlayer.clip != null || videoPlayer.url.Contains("file://");
            
            case MediaType.Audio:
                return audioSource.clip != null;
        }

        return false;
    }

    public void FullScreenVideoPlayer(SELDEREXMedia mediaToPlay)
    {
        GameObject CESGlobalParentObject = GameObject.FindGameObjectWithTag("CESGlobalParent");

        // If no object carries the tag, the method does nothing and full-screen state stays
        // unchanged.
        if (CESGlobalParentObject != null)
        {
            PreFullScreenRect = videoPlayer.GetComponent<RectTransform>();
            ScreenHolderOriginalSiblingIndex = mediaScreenHolder.transform.GetSiblingIndex();
            mediaScreenHolder.bUsingForFullScreen = true;
            // The mask is disabled so the enlarged video is not clipped to the holder's bounds.
            mediaScreenHolder.GetComponent<Mask>().enabled = false;
            mediaScreenHolder.emptyScreen.SetActive(false);
            PreFullScreenTransform = videoPlayer.transform;
            mediaScreenHolder.transform.parent = CESGlobalParentObject.transform;

            RectTransform videoPlayerRectTransform = videoPlayer.GetComponent<RectTransform>();

            Vector2 videoPlayerSize = videoPlayerRectTransform.sizeDelta;

            VideoClip FullScreenVideo = mediaToPlay.GetVideoClip();

            // The pixel size comes from the clip if there is one, otherwise from the player. For
            // example, a 1920x1080 clip sets sizeDelta to (1920, 1080).
            float videoWidth = FullScreenVideo != null ? FullScreenVideo.width : videoPlayer.width;
            float videoHeight = FullScreenVideo != null ? FullScreenVideo.height : videoPlayer.height;

            videoPlayerSize.x = videoWidth;
            videoPlayerSize.y = videoHeight;

            videoPlayerRectTransform.sizeDelta = videoPlayerSize;

            videoPlayerRectTransform.anchoredPosition = new Vector2(1080f, -307f);

            mediaScreenHolder.ShowFullScreenMediaControls();

            videoPlayer.GetComponent<RawImage>().enabled = true;
        }
    }

    public void ExitFullScreenVideoPlayer()
    {
        mediaScreenHolder.HideFullScreenMediaControls();
        // The holder is put back under the timeline slider's parent, at the index saved on entry.
        mediaScreenHolder.transform.parent = timelineSlider.transform.parent;
        mediaScreenHolder.transform.SetSiblingIndex(ScreenHolderOriginalSiblingIndex);
        videoPlayer.GetComponent<RawImage>().enabled = false;
        mediaScreenHolder.bUsingForFullScreen = false;
        mediaScreenHolder.GetComponent<Mask>().enabled = true;
        mediaScreenHolder.emptyScreen.SetActive(true);

        RectTransform videoPlayerRectTransform = videoPlayer.GetComponent<RectTransform>();
        RectTransform PreFullScreenVPRT = PreFullScreenRect;


        videoPlayer.transform.localPosition = Vector3.zero;
    }

    public void TogglePlayback()
    {
        if (CurrentMediaType == MediaType.Video)
        {
            // Scent playback starts and stops together with the video so that scents follow the
            // media clock.
            if (videoPlayer.isPlaying)
            {
                videoPlayer.Pause();
                Singleton<ScentPlaybackManager>.Instance.StopSmellPlayback();
            }

            else
            {
                videoPlayer.Play();
                Singleton<ScentPlaybackManager>.Instance.StartSmellPlayback();
            }
            
        }

        else if (CurrentMediaType == MediaType.Audio)
        {
            if (audioSource.isPlaying)
            {
                audioSource.Pause();
                Singleton<ScentPlaybackManager>.Instance.StopSmellPlayback();
            }

            else
            {
                audioSource.Play();
                Singleton<ScentPlaybackManager>.Instance.StartSmellPlayback();
            }
        }
    }

    public float GetTimeStamp()
    {
        if (CurrentMediaType == MediaType.Video)
        {
            // VideoPlayer.time is a double and is narrowed to float for callers.
            return (float) videoPlayer.time;
        }

        else if (CurrentMediaType == MediaType.Audio)
        {
            return audioSource.time;
        }

        return 0.0f;
    }

    public void ChangeTimestamp(float newTimeStamp)
    {
        if (CurrentMediaType == MediaType.Video)
        {
            // The seek goes straight to the active player. The timeline slider is not touched
            // here.
            videoPlayer.time = newTimeStamp;
            
        }

        else if (CurrentMediaType == MediaType.Audio)
        {
            audioSource.time = newTimeStamp;
            audioSource.SetScheduledStartTime(newTimeStamp);
        }
    }
    
    /// <summary>
    /// Call this when we are trying to preview audio without having the sound on
    /// </summary>
    /// <param name="newTimeStamp"></param>
    public void SeekToTimestampWithoutNotification(float newTimeStamp)
    {
        // Seeking goes through the timeline slider, which drives the player.
        timelineSlider.AdjustTimeSlider(newTimeStamp);
    }

    /// <summary>
    /// Call this when we are trying to preview audio WITH having the sound on
    /// </summary>
    /// <param name="newTimeStamp"></param>
    public void SeekToTimestampWithNotification(float newTimeStamp)
    {
        Debug.Log("TIME STAMP : " + newTimeStamp.ToString());
        timelineSlider.AdjustTimeSliderWithNotification(newTimeStamp);
    }

    public VideoPlayer GetVideoPlayer(){
        return videoPlayer;
    }

     public AudioSource GetAudioSource(){
        return audioSource;
    }

    public void PauseMediaPlayer()
    {
        if (CurrentMediaType == MediaType.Video)
        {
            videoPlayer.Pause();
        }

        else if (CurrentMediaType == MediaType.Audio)
        {
            audioSource.Pause();
        }
    }

    public void StopVideoPlayback()
    {
        // Stops through the timeline slider and also stops scent playback.
        timelineSlider.StopPlaying();
        Singleton<ScentPlaybackManager>.Instance.StopSmellPlayback();
    }

    private void VideoPlayerOnloopPointReached(VideoPlayer source)
    {
        Debug.Log("End Point Reached");
        StopVideoPlayback();
    }

    public void SetVideoClip(SELDEREXMedia media, Texture videoThumbnail, UnityAction callback)
    {
        // Kept for VideoPrepComplete, which blits it after preparation.
        currentMediaThumbnail = videoThumbnail;

        if (media.GetVideoClip() != null)
        {
            videoPlayer.clip = media.GetVideoClip();
        }

        else
        {
            string externalFilePath = "file://" + media.FilePath;
            videoPlayer.url = externalFilePath;
        }

        // The loading popup is shown here and hidden by VideoPrepComplete once the video is
        // prepared.
        Singleton<UIManager>.Instance.SetLoadingPopUpActive(true);
        StartCoroutine(VideoPrepComplete(callback));
    }

    IEnumerator VideoPrepComplete(UnityAction callback)
    {
        // After a one-second wait, Prepare is called and isPrepared is polled once per frame until
        // the player is ready.
        yield return new WaitForSeconds(1f);
        videoPlayer.Prepare();

        while (!videoPlayer.isPrepared)
        {
            yield return null;
        }

        // The switch happens only after preparation, so the duration used for thumbnails and the
        // slider is known.
        SwitchModeTo(MediaType.Video);

        // hide the sound when we are running mute on the videoplayer since we aren't sure to start playing
        videoPlayer.SetDirectAudioMute(0, true);
        videoPlayer.SetDirectAudioMute(1, true);

        // have to play first before we can grab the image from the video player and then resetting the time slider back to the first frame
        videoPlayer.Play();

        // The video plays muted for half a second before it is paused and the slider is reset to
        // 0.
        yield return new WaitForSeconds(0.5f);
        
        RenderTexture updatedRenderTexture = new RenderTexture(videoPlayer.targetTexture);
        
        videoPlayer.Pause();
        timelineSlider.UpdateTimestamp(0f); 
        timelineSlider.Update227TimeStamp(0f);
        timelineSlider.AdjustTimeSlider(0f);

        Graphics.Blit(currentMediaThumbnail, updatedRenderTexture);
        
        Singleton<UIManager>.Instance.SetLoadingPopUpActive(false);
        // The timeline moves to AddedMedia only after the slider has been reset to the first
        // frame.
        Singleton<UIManager>.Instance.UpdateTimelineState(TimelineManager.TimelineState.AddedMedia);
        timelineSlider.AdjustTimeSliderWithNotification(0f);

        // The callback may be null. It runs before audio is unmuted.
        callback?.Invoke();
        
        // Unmutes the same two direct-audio tracks that were muted before the preview play.
        videoPlayer.SetDirectAudioMute(0, false);
        videoPlayer.SetDirectAudioMute(1, false);

    }

    public void SetAudioClip(SELDEREXMedia media, Texture audioThumbnail)
    {
        currentMediaThumbnail = audioThumbnail;

        audioSource.clip = media.GetAudioClip();
        // The audio thumbnail is drawn into the video player's target texture so that the screen
        // shows it while audio plays.
        Graphics.Blit(audioThumbnail, videoPlayer.targetTexture);

        // The FIRST TIME an audio file is played
        // the files lags behind by a fraction of a second
        // for some reason unless we do this
        audioSource.Play();
        audioSource.Pause();

        // The clip is assigned before the mode switch so that the duration read during
        // reinitialization matches the new clip.
        SwitchModeTo(MediaType.Audio);
        timelineSlider.Initialize();
        mediaThumbnailGenerator.Initialize();
        Singleton<ScentPlaybackManager>.Instance.scentTimeline.Initialize();
        Singleton<UIManager>.Instance.UpdateTimelineState(TimelineManager.TimelineState.AddedMedia);
    }
}
