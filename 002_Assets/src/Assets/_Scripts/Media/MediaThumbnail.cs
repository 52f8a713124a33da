using UnityEngine;
using UnityEngine.UI;

// One frame of the media track's thumbnail strip: a video frame or the audio waveform picture.
public class MediaThumbnail : MonoBehaviour
{
    public MediaPlaybackManager.MediaType CurrentMediaType;

    [SerializeField] private GameObject videoImage;
    [SerializeField] private GameObject audioImage;

    public void DisplayStatus()
    {
        videoImage.SetActive(CurrentMediaType == MediaPlaybackManager.MediaType.Video);
        audioImage.SetActive(CurrentMediaType == MediaPlaybackManager.MediaType.Audio);
    }
}
