/*
 * Fills a horizontal scroll area with one thumbnail per whole second of the current media clip,
 * placing them 157 units apart. Initialize clears the old thumbnails, sizes the content to fit,
 * creates the new ones and scrolls back to the start. Background clicks are passed to the scent
 * timeline's fill, and enabling the object during media selection clears any thumbnails.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MediaThumbnailGenerator : MonoBehaviour
{
    [SerializeField] private ScrollRect dotScrollRect;
    [SerializeField] private Transform contentParent;
    [SerializeField] private RectTransform contentWidthTransform;
    [SerializeField] private MediaThumbnail thumbnailPrefab;
    [SerializeField] private Shapes.Rectangle outlineDashedRender;
    [SerializeField] private Button button;

    private int mediaClipDurationInSeconds;
    private int totalNumberOfThumbnails;
    /// <summary>
    /// Width given to each second of media, and so to each thumbnail.
    /// </summary>
    private float thumbnailWidth = 157f;

    void Start(){
        button.onClick.AddListener(ClickedBackground);
    }

    private void OnEnable()
    {
        if (Singleton<TimelineManager>.Instance.CurrentTimelineState == TimelineManager.TimelineState.SelectMedia)
        {
            DestroyThumbnails();
        }
    }
    public void Initialize()
    {
        DestroyThumbnails();
        Vector2 contentDimensions = contentWidthTransform.sizeDelta;
        // The duration is floored to whole seconds. For example, 12.7 s becomes 12, giving a width
        // of 1884 and a count of 12. A clip shorter than one second yields no thumbnails.
        mediaClipDurationInSeconds = Mathf.FloorToInt((float) Singleton<MediaPlaybackManager>.Instance.GetMediaClipDuration());
        contentDimensions.x = thumbnailWidth * mediaClipDurationInSeconds;
        contentWidthTransform.sizeDelta = contentDimensions;
        totalNumberOfThumbnails = (int)(contentWidthTransform.sizeDelta.x / thumbnailWidth);
        CreateThumbnails();
        // Resets the view to the start of the clip.
        dotScrollRect.horizontalScrollbar.value = 0f;
    }

    private void CreateThumbnails()
    {
       
        Vector3 thumbnailPosition = new Vector3();

        MediaPlaybackManager.MediaType mediaType = Singleton<MediaPlaybackManager>.Instance.CurrentMediaType;

        for(int i = 0; i < totalNumberOfThumbnails; i++)
        {
            MediaThumbnail thumbnail = Instantiate(thumbnailPrefab, contentParent);

            // The media type is set before DisplayStatus so each thumbnail shows according to the
            // current mode.
            thumbnail.CurrentMediaType = mediaType;
            thumbnail.DisplayStatus();
            
            RectTransform thumbnailRectTransform = thumbnail.GetComponent<RectTransform>();
            // Thumbnails are laid side by side. For example, index 3 sits at x = 471.
            thumbnailPosition.x = thumbnailWidth * i;
            thumbnailRectTransform.anchoredPosition3D = thumbnailPosition;
        }
    }

    public void DestroyThumbnails()
    {
        // Destroy takes effect at the end of the frame. Thumbnails removed during Initialize
        // therefore still exist while the new ones are created.
        MediaThumbnail[] thumbnails = GetComponentsInChildren<MediaThumbnail>();

        for(int i = thumbnails.Length - 1; i >= 0; i--)
        {
            Destroy(thumbnails[i].gameObject);
        }
    }

    public void ClickedBackground()
    {
        Singleton<ScentPlaybackManager>.Instance.scentTimeline.FillBackground();
    }
}
