/*
 * Fills a media-library row with a thumbnail, title and length. While the row is enabled, its add
 * button looks the video up by title and loads it into the media player along with the thumbnail's
 * texture.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Video row of the media library: thumbnail, title, length; "add" loads the clip into the timeline.
public class MediaLibraryVideoPreview : MonoBehaviour
{
    [SerializeField] private Image thumbnailImage;
    [SerializeField] private TMP_Text videoTitle;
    [SerializeField] private TMP_Text videoDuration;
    [SerializeField] private Button addToSceneButton;

    public void SetupPreview(Sprite thumbnail, string title, string duration)
    {
        thumbnailImage.sprite = thumbnail;
        videoTitle.text = title;
        videoDuration.text = duration;
    }

    private void OnEnable()
    {
        addToSceneButton.onClick.AddListener(SendVideoToTimeline);
    }

    private void OnDisable()
    {
        addToSceneButton.onClick.RemoveListener(SendVideoToTimeline);
    }

    private void SendVideoToTimeline()
    {
        // The lookup uses the text in the title label, so the title passed to SetupPreview must
        // match the media's name.
        SELDEREXMedia media = Singleton<MediaManager>.Instance.GetMediaByNameAndType(SELDEREX.MediaType.Video, videoTitle.text);
        Sprite thumbnail = media.GetThumbnail();
        // A missing thumbnail sends a null texture, and no completion callback is passed.
        Singleton<MediaPlaybackManager>.Instance.SetVideoClip(media, thumbnail != null ? thumbnail.texture : null, null);
    }
}
