using UnityEngine;

// The media screen above the timeline: empty, audio picture or video, and the controls shown in fullscreen.
public class MediaScreenHolder : MonoBehaviour
{
    public bool bUsingForFullScreen;
    public GameObject emptyScreen;

    [SerializeField] private GameObject audioScreen;
    [SerializeField] private GameObject videoScreen;
    [SerializeField] private GameObject fullScreenMediaControls;

    public void ShowEmptyScreen()
    {
        emptyScreen.SetActive(true);
        audioScreen.SetActive(false);
        videoScreen.SetActive(false);
    }

    public void ShowAudioScreen()
    {
        emptyScreen.SetActive(false);
        audioScreen.SetActive(true);
        videoScreen.SetActive(false);
    }

    public void ShowVideoScreen()
    {
        emptyScreen.SetActive(false);
        audioScreen.SetActive(false);
        videoScreen.SetActive(true);
    }

    public void ShowFullScreenMediaControls()
    {
        fullScreenMediaControls.SetActive(true);
    }

    public void HideFullScreenMediaControls()
    {
        fullScreenMediaControls.SetActive(false);
    }

    // Fullscreen button: the loaded video clip, found in the media library, fills the screen.
    public void OpenFullScreen()
    {
        UnityEngine.Video.VideoClip clip = Singleton<MediaPlaybackManager>.Instance.GetVideoPlayer().clip;
        SELDEREXMedia media = clip != null ? Singleton<MediaManager>.Instance.GetMediaByName(clip.name) : null;
        if (media != null)
        {
            Singleton<MediaPlaybackManager>.Instance.FullScreenVideoPlayer(media);
        }
    }
}
