/*
 * Drives one scene card in the explore list. InitializeExploreSceneVisuals has to run before
 * Start, because Start reads SceneOmd to rename the legacy Boost category, show or hide the
 * category element, and destroy the card when the scene name is null. While enabled, the options
 * button opens the scene modal. The preview button opens the fullscreen popup with the clip that
 * MediaManager finds by the scene's media file name. Bookmark state is applied to the card's
 * button and the modal's button together.
 */
using DG.Tweening;
using JetBrains.Annotations;
using SELDEREX;
using SELDEREX.Data;
using UnityEngine;
using UnityEngine.UI;

using UnityEngine.Events;
using TMPro;
using MPUIKIT;
using Object = UnityEngine.Object;
using SELDEREX.OpenVR;

public class ExploreScenePreview : MonoBehaviour
{
    [SerializeField] private TMP_Text categoryText;
    [SerializeField] private TMP_Text dateText;
    [SerializeField] private TMP_Text durationText;
    [SerializeField] private TMP_Text title;
    [SerializeField] private MPImageBasic previewImage;
    [SerializeField] private UnityEngine.UI.Button previewMediaButton;
    [SerializeField] private UnityEngine.UI.Button additionalOptionsButton;
    [SerializeField] private GameObject sceneOptionsModal;
    [SerializeField] private GameObject categoryElement;
    [SerializeField] private BrandedBookmarkButton bookmarkButton;
    [SerializeField] private BrandedBookmarkButton modalBookmarkButton;
    [SerializeField] private UnityEngine.UI.Image userIcon;
    [SerializeField] private TMPro.TMP_Text username;
    [SerializeField] private Sprite selderexUserAvatar;
    
    
    /// <summary>
    /// Only InitializeExploreSceneVisuals sets this, and Start and the click handlers all read it.
    /// </summary>
    public OMD SceneOmd { get; private set; }
    private bool isBranded = false;
    private bool isBookmarked = false;
    
    private void Start()
    {
        // Runs before the null-name check, so the category text is adjusted even on a card that is
        // about to be destroyed.
        FixMemoryBoosting();
        DisableCategoryPreview();
        if (SceneOmd.OMDSceneName == null)
        {
        
            // A card initialized without a scene name removes itself.
            Destroy(gameObject);
        }
    }


    private void OnEnable()
    {
        // The matching removal in OnDisable keeps a re-enabled card from running each handler
        // twice per click.
        additionalOptionsButton.onClick.AddListener(OpenModal);
        previewMediaButton.onClick.AddListener(PlayPreview);
    }

    private void OnDisable()
    {
        additionalOptionsButton.onClick.RemoveListener(OpenModal);
        previewMediaButton.onClick.RemoveListener(PlayPreview);
    }

    public void InitializeExploreSceneVisuals(OMD omd, string sceneTitle, string category, string duration, string creationDate, Sprite mediaThumbnail)
    {
        SceneOmd = omd;
        categoryText.text = category;
        dateText.text = creationDate;
        title.text = sceneTitle;
        
        previewImage.sprite = mediaThumbnail;
        durationText.text = duration;
    }

    /// <summary>
    /// Opens the fullscreen media popup and previews the scene's video or audio clip together with its scent data.
    /// </summary>
    private void PlayPreview()
    {
        
        // The popup is activated before the clip lookup, and both branches pass the same OMD to
        // the same UIManager method with a different clip type.
        Singleton<UIManager>.Instance.SetFullscreenMediaPopUpActive(true);
        // Any media type other than Video takes the audio branch.
        if (SceneOmd.MediaType == MediaType.Video)
        {
           var video= Singleton<MediaManager>.Instance.GetMediaByName(SceneOmd.MediaFileName);
          
            Singleton<UIManager>.Instance.ShowFullscreenVideoScentPreview(video.GetVideoClip(),SceneOmd);
        }
        else
        {
            var audio= Singleton<MediaManager>.Instance.GetMediaByName(SceneOmd.MediaFileName);
       
            Singleton<UIManager>.Instance.ShowFullscreenVideoScentPreview(audio.GetAudioClip(),SceneOmd);
        }
    }

    public void DisableCategoryPreview()
    {
        // Only Unknown hides the category element; every other category shows it.
        if (SceneOmd.CategoryType == CategoryType.Unknown )
        {
            categoryElement.SetActive(false);
        }
        else
        {
            categoryElement.SetActive(true);
        }
    }

    //LEGACY CODE FIX
    //Some users have saved data that references the old name, instead of renaming all the files
    //this just checks the current category type (which is still Boost) and renames it to match it's actual
    //name
    public void FixMemoryBoosting()
    {
        if(SceneOmd.CategoryType == CategoryType.Boost)
        {
            // Because Start runs after initialization, this overwrites the passed category string:
            // a Boost scene shows "Memory Boosting" whatever text it was given.
            categoryText.text = "Memory Boosting";
        }
    }

    private void OpenModal()
    {
        sceneOptionsModal.SetActive(true);
    }

    public void SetBookMarkActive()
    {
        // Both buttons are set together so the card and its options modal always show the same
        // bookmark state.
        modalBookmarkButton.SetBookmarked();
        bookmarkButton.SetBookmarked();
        isBookmarked = true;
        
    }

    public void SetBookmarkInactive()
    {
        modalBookmarkButton.RemoveBookmark();
        bookmarkButton.RemoveBookmark();
        isBookmarked = false;
    }

    public void SwapAssetsForUser()
    {
        // Swaps in the serialized avatar sprite and a fixed display name; no other part of the
        // card changes.
        userIcon.sprite = selderexUserAvatar;
        username.text =$"PriviLia";
       
    }
}
