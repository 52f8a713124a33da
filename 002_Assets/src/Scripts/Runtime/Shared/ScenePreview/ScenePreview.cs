/*
 * Fills one scene card from an OMD and its display values, and hooks its five buttons only while
 * the card is enabled. Bookmark state is never stored on the card: it is worked out from
 * SavedDataManager's bookmark list by scene name, both at setup and on each bookmark press. Edit
 * hands the scene's media and scents to the playback and timeline managers. Preview opens the
 * fullscreen popup with the clip. Export and delete go through SavedDataManager, and delete only
 * parks the scene for a modal.
 */
using SELDEREX;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// A scene card (My Scenes, Explore, Bookmarks): its texts and pictures, and its actions: preview, edit on the
// timeline, bookmark, export and delete (asks first).
public class ScenePreview : MonoBehaviour
{
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text categoryText;
    [SerializeField] private TMP_Text durationText;
    [SerializeField] private TMP_Text dateText;
    [SerializeField] private TMP_Text usernameText;
    [SerializeField] private Image thumbnailImage;
    [SerializeField] private Image userIconImage;
    [SerializeField] private Button previewButton;
    [SerializeField] private Button editButton;
    [SerializeField] private Button bookmarkButton;
    [SerializeField] private Button exportButton;
    [SerializeField] private Button deleteButton;
    [SerializeField] private BrandedBookmarkButton bookmarkIcon;
    [SerializeField] private GameObject userSceneActions;

    /// <summary>
    /// Set only by SetupVisuals, and every button handler reads it.
    /// </summary>
    public OMD SceneOmd { get; private set; }

    private void OnEnable()
    {
        // Pairs with OnDisable, so a card that is disabled and enabled again holds each listener
        // only once.
        previewButton.onClick.AddListener(PlayPreview);
        editButton.onClick.AddListener(EditScene);
        bookmarkButton.onClick.AddListener(ToggleBookmark);
        exportButton.onClick.AddListener(ExportScene);
        deleteButton.onClick.AddListener(DeleteScene);
    }

    private void OnDisable()
    {
        previewButton.onClick.RemoveListener(PlayPreview);
        editButton.onClick.RemoveListener(EditScene);
        bookmarkButton.onClick.RemoveListener(ToggleBookmark);
        exportButton.onClick.RemoveListener(ExportScene);
        deleteButton.onClick.RemoveListener(DeleteScene);
    }

    public void SetupVisuals(OMD omd, string title, string category, string duration, string date, Sprite thumbnail, Sprite userIcon, string username, bool isUserScene)
    {
        SceneOmd = omd;
        titleText.text = title;
        categoryText.text = category;
        durationText.text = duration;
        dateText.text = date;
        usernameText.text = username;
        thumbnailImage.sprite = thumbnail;
        userIconImage.sprite = userIcon;
        // The action group is shown only for the user's own scenes.
        userSceneActions.SetActive(isUserScene);
        if (BookmarkIndex() >= 0)
        {
            bookmarkIcon.SetBookmarked();
        }
        else
        {
            bookmarkIcon.RemoveBookmark();
        }
    }

    private int BookmarkIndex()
    {
        // Matching is by OMDSceneName alone, so scenes sharing a name share bookmark state; the
        // result is -1 when none matches.
        return Singleton<SavedDataManager>.Instance.BookmarkedScenes.FindIndex(x => x.OMDSceneName == SceneOmd.OMDSceneName);
    }

    private void PlayPreview()
    {
        SELDEREXMedia media = Singleton<MediaManager>.Instance.GetMediaByName(SceneOmd.MediaFileName);
        Singleton<UIManager>.Instance.SetFullscreenMediaPopUpActive(true);
        // Any media type other than Video is treated as audio.
        if (SceneOmd.MediaType == MediaType.Video)
        {
            Singleton<UIManager>.Instance.ShowFullscreenVideoScentPreview(media.GetVideoClip(), SceneOmd);
        }
        else
        {
            Singleton<UIManager>.Instance.ShowFullscreenVideoScentPreview(media.GetAudioClip(), SceneOmd);
        }
    }

    // Loads the scene's media and scents into the timeline; saving then overwrites it.
    private void EditScene()
    {
        OMD omd = SceneOmd;
        TimelineManager timelineManager = Singleton<TimelineManager>.Instance;
        timelineManager.isEditingScene = true;
        // The index is looked up by scene name in the saved scenes, the same key used for
        // bookmarks.
        timelineManager.indexToEdit = Singleton<SavedDataManager>.Instance.GetOMDIndexByName(omd.OMDSceneName);
        SELDEREXMedia media = Singleton<MediaManager>.Instance.GetMediaByName(omd.MediaFileName);
        if (omd.MediaType == MediaType.Video)
        {
            // For video, the scents are loaded in the callback handed to SetVideoClip. For audio,
            // they are loaded directly after SetAudioClip.
            Singleton<MediaPlaybackManager>.Instance.SetVideoClip(media, null, () => Singleton<ScentPlaybackManager>.Instance.scentTimeline.LoadScents(omd));
        }
        else
        {
            Singleton<MediaPlaybackManager>.Instance.SetAudioClip(media, null);
            Singleton<ScentPlaybackManager>.Instance.scentTimeline.LoadScents(omd);
        }
    }

    private void ToggleBookmark()
    {
        SavedDataManager savedData = Singleton<SavedDataManager>.Instance;
        // The same index is passed to both SavedDataManager and UIManager for removal.
        int index = BookmarkIndex();
        if (index >= 0)
        {
            savedData.RemoveBookmarkFromList(index);
            Singleton<UIManager>.Instance.RemoveBookmarkAtIndex(index);
            bookmarkIcon.RemoveBookmark();
        }
        else
        {
            savedData.SaveBookmark(SceneOmd);
            Singleton<UIManager>.Instance.AddNewBookmark();
            bookmarkIcon.SetBookmarked();
        }

        // Written after either branch, so both adding and removing a bookmark persist.
        savedData.SaveJsonData();
    }

    private void ExportScene()
    {
        Singleton<SavedDataManager>.Instance.ExportOmdByName(SceneOmd.OMDSceneName);
    }

    private void DeleteScene()
    {
        // The scene is only recorded as pending here; the deletion itself is left to the modal.
        Singleton<SavedDataManager>.Instance.SetPendingSceneToDelete(SceneOmd);
        Singleton<UIManager>.Instance.SetDeleteSceneModalActive(true);
    }
}
