/*
 * Builds the app's scrollable library lists and keeps them in step with their data: media
 * previews, the user's scenes, explore scenes, bookmarks, and built-in and user scent formulas. It
 * reads lists from MediaManager, SavedDataManager and PresetLibraryManager and instantiates one
 * preview prefab per entry under a container. Start fills every list once; the Reinitialize
 * methods destroy a container's children and rebuild it, while the Add and Update methods patch a
 * single child. Those patch methods find a child by sibling index, so each container's child order
 * must match the order of its source list. The remaining methods toggle modals, the top menu, the
 * footer, the timeline buttons and the background colour.
 */
using DG.Tweening;
using SELDEREX;
using SELDEREX.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

public class UIManager : Singleton<UIManager>
{
	/// <summary>
	/// Image whose colour SetBackgroundTheme tweens between the two theme colours below.
	/// </summary>
	[SerializeField] private Image dynamicBackground;
	[SerializeField] private Color lightModeColor;
	[SerializeField] private Color darkModeColor;

	/// <summary>
	/// Containers that previews are parented under; their child order is what the index-based
	/// Update and Remove methods rely on.
	/// </summary>
	[SerializeField] private GameObject VideoLibraryUI;
	[SerializeField] private GameObject AudioLibraryUI;
	[SerializeField] private GameObject MySceneLibraryUI;
	[SerializeField] private GameObject UserScentLibraryUI;

	/// <summary>
	/// Shown until at least one user scene is listed; this class hides it but never shows it again.
	/// </summary>
	[SerializeField] private GameObject noScenesWarning;

	/// <summary>
	/// Prefabs instantiated once per list entry; myScenePreviewElement is reused for user scenes,
	/// explore scenes and bookmarks alike.
	/// </summary>
	[SerializeField] private GameObject videoPreviewElement;
	[SerializeField] private GameObject audioPreviewElement;
	[SerializeField] private GameObject userScentPreviewElement;
	[SerializeField] private GameObject myScenePreviewElement;
	[SerializeField] private GameObject newScentElement;

	[Space]
	[Header("My Scent Panel")]
	[SerializeField] private GameObject MyScentRoot;
	[SerializeField] private GameObject MyScentPreview;
	public GameObject MyScents;

	[Space]
	[Header("My Scent Editor Panel")]
	[SerializeField] public GameObject ScentEditorDelete;
	[SerializeField] public GameObject ScentEditorSpacer;

	[Space]
	[Header("Timeline Header Buttons")]
	[SerializeField] private TimelineSaveButton timelineSaveButton;
	[SerializeField] private TimelineCancelButton timelineCancelButton;

	[Header("Timeline Buttons")]
	[SerializeField] private GameObject mediaTimelineOutline;
	[SerializeField] private GameObject scentTimelineOutline;
	[SerializeField] private Button timelineAddMediaButton;
	[SerializeField] private Button timelineAddScentButton;
	[SerializeField] private Button timelineAddScentBackgroundButton;

	[Space]
	[Header("Explore")]
	[SerializeField] private GameObject exploreScenesRoot;
	[SerializeField] private GameObject brandedScenePrefab;
	[SerializeField] private GameObject userPublishedPrefab;
	[Space]
	[Header("Scents Library")]
	[SerializeField] private GameObject selderexLibraryScentsRoot;
	[SerializeField] private GameObject selderexLibraryScentElement;
	[Space]
	[Header("Bookmarks")]
	[SerializeField] private GameObject bookmarkRoot;
	[Space]
	[Header("Unsorted")]
	[SerializeField] private GameObject savePopUp;
	[SerializeField] private GameObject deleteSceneModal;
	[Space]
	[Header("Modals")]
	[SerializeField] private GameObject resetDataPopUp;
	[SerializeField] private GameObject overWritePopUp;
	[SerializeField] private GameObject discardPopUp;
	[SerializeField] private GameObject loadingPopUp;
	[SerializeField] private GameObject discardScentPopUp;

	[SerializeField] private TMP_InputField sceneNameInput;
	[SerializeField] private TMP_Dropdown categoryDropdown;

	[SerializeField] private GameObject topMenu;
	[SerializeField] private FullscreenMediaPlayback fullscreenScentPreview;

	[SerializeField] private StaticFooterTransitioner _staticFooter;

	// Start is called before the first frame update
	void Start()
	{
		PrepareMediaLibraryVisuals();
		InitializeBrandedLibrary();
		InitializeUserPublishedLibrary();
		InitializeSELDEREXLibraryFormulas();
		InitializeUserSceneLibrary();
		InitializeMyScentPreviews();
		InitializeUserFormulas();
		InitializeBookmarksLibrary();
	}

	/// <summary>
	/// The top menu stays hidden for as long as this component is enabled and is shown again when
	/// it is disabled.
	/// </summary>
	private void OnEnable()
	{
		TurnOffTopMenu();
	}

	void OnDisable()
	{
		TurnOnTopMenu();
	}

	/// <summary>
	/// Only published media get a preview; video items go to the video container and every other
	/// media type goes to the audio container.
	/// </summary>
	void PrepareMediaLibraryVisuals()
	{
		SELDEREXMedia tempMedia = new();

		List<SELDEREXMedia> mediaList = Singleton<MediaManager>.Instance.mediaLibrary; 

		for (int i = 0; i < mediaList.Count; ++i)
		{
			if (mediaList[i].IsPublished())
			{
				if (mediaList[i].CurrentMediaType == MediaType.Video)
				{
					tempMedia = mediaList[i];
					AddVideoPreviewElement(tempMedia);
				}
				else
				{
					tempMedia = mediaList[i];
					AddAudioPreviewElement(tempMedia);
				}
			}
		}
	}

	public void AddVideoPreviewElement(SELDEREXMedia tempMedia)
	{
		MediaLibraryVideoPreview newPreview = Instantiate(videoPreviewElement, VideoLibraryUI.transform).GetComponent<MediaLibraryVideoPreview>();

		// Floors the duration, divides by 60 and turns the result into a TimeSpan, treating the
		// value as seconds; for example, 120 gives 2.0 minutes and "2m 0s". Only the minutes and
		// seconds components are shown, each 0 to 59.
		TimeSpan ts = TimeSpan.Parse(TimeSpan.FromMinutes(Mathf.FloorToInt(tempMedia.GetDuration()) / 60f).ToString());
		var timeText = String.Format("{0}m {1}s", ts.Minutes, ts.Seconds);

		newPreview.SetupPreview(tempMedia.GetThumbnail(), tempMedia.GetTitle(), timeText);
	}

	public void AddAudioPreviewElement(SELDEREXMedia tempMedia)
	{
		MediaLibraryAudioPreview newPreview = Instantiate(audioPreviewElement, AudioLibraryUI.transform).GetComponent<MediaLibraryAudioPreview>();

		TimeSpan ts = TimeSpan.Parse(TimeSpan.FromMinutes(Mathf.FloorToInt(tempMedia.GetDuration()) / 60f).ToString());
		var timeText = String.Format("{0}m {1}s", ts.Minutes, ts.Seconds);

		newPreview.SetupPreview( tempMedia.GetTitle(), timeText);
	}

	/// <summary>
	/// Builds one preview per saved user scene, in MyScenes order.
	/// </summary>
	private void InitializeUserSceneLibrary() // this function initialies scenes from the user scenes list
	{
		List<OMD> userScenes = Singleton<SavedDataManager>.Instance.MyScenes;
		int sceneCount = userScenes.Count;

		if(sceneCount > 0)
		{
			noScenesWarning.gameObject.SetActive(false);
		}

		for (int i = 0; i < sceneCount; ++i)
		{
			// The preview is created before the media lookup, so a scene whose media file is not
			// found still gets a child, left without visuals; this keeps child indices in step
			// with MyScenes for UpdateEditedScene.
			ScenePreview newScene = Instantiate(myScenePreviewElement,MySceneLibraryUI.transform).GetComponent<ScenePreview>();

			SELDEREXMedia tempMedia = Singleton<MediaManager>.Instance.GetMediaByName(userScenes[i].MediaFileName);

			if (tempMedia != null)
			{
				Sprite thumbNail = tempMedia.GetThumbnail();

				TimeSpan ts = TimeSpan.Parse(TimeSpan.FromMinutes(Mathf.FloorToInt(tempMedia.GetDuration()) / 60f).ToString());
				var timeText = String.Format("{0}m {1}s", ts.Minutes, ts.Seconds);

				string category = userScenes[i].CategoryType.ToString();


                // The username ends up as the scene's own value unless it is null or empty, in
                // which case AppManager's fallback user is used.
                string username = string.Empty;

				if (userScenes[i].username != null || userScenes[i].username != string.Empty)
				{
					username = userScenes[i].username;
                }

				if (userScenes[i].username == "" || userScenes[i].username == string.Empty || userScenes[i].username == null)
				{
					username = Singleton<AppManager>.Instance.GetFallbackUser();
                }

               

                // A missing avatar is replaced by AppManager's fallback icon; the last argument
                // true marks these as the user's own scenes.
                Sprite icon;

				if(userScenes[i].userAvatar != null)
				{
					icon = userScenes[i].userAvatar;
                }
				else
				{
					icon = Singleton<AppManager>.Instance.GetFallbackIcon();
                }
               

                
                newScene.SetupVisuals(userScenes[i], userScenes[i].OMDSceneName, category, timeText, userScenes[i].DateCreated, thumbNail, icon ,username ,true);
            }
		}
    }

	/// <summary>
	/// Expects the newest scene at index 0 of MyScenes and its media to be found; the new child is
	/// moved to sibling index 0 so the child order still matches the list.
	/// </summary>
	public void AddNewSceneToSceneLibrary()
	{
		if (noScenesWarning.gameObject.activeInHierarchy == true)
		{
			noScenesWarning.gameObject.SetActive(false);
        }

		List<OMD> userScenes = Singleton<SavedDataManager>.Instance.MyScenes;

		GameObject newSceneObject = Instantiate(myScenePreviewElement, MySceneLibraryUI.transform);
		ScenePreview newScene = newSceneObject.GetComponent<ScenePreview>();

		string newScentMediaFileName = userScenes[0].MediaFileName;
		SELDEREXMedia tempMedia = Singleton<MediaManager>.Instance.GetMediaByName(newScentMediaFileName);

		TimeSpan ts = TimeSpan.Parse(TimeSpan.FromMinutes(Mathf.FloorToInt(tempMedia.GetDuration()) / 60f).ToString());
		var timeText = String.Format("{0}m {1}s", ts.Minutes, ts.Seconds);

		newSceneObject.transform.SetSiblingIndex(0);

		newScene.SetupVisuals(userScenes[0], userScenes[0].OMDSceneName, userScenes[0].CategoryType.ToString(), timeText, userScenes[0].DateCreated, tempMedia.GetThumbnail(),userScenes[0].userAvatar, userScenes[0].username,true);

		// Resets the container's anchored position so the list scrolls back to the top, where the
		// new scene now sits.
		MySceneLibraryUI.GetComponent<RectTransform>().anchoredPosition = new Vector2(0,0);
    }

	/// <summary>
	/// Adds branded preset scenes to the explore container; InitializeUserPublishedLibrary appends
	/// after them, so branded scenes come first.
	/// </summary>
	public void InitializeBrandedLibrary()
	{
		List<OMD> brandedLibrary = Singleton<PresetLibraryManager>.Instance.GetBrandedLibrary();
		int brandedLibraryCount = brandedLibrary.Count;

		for (int i = 0; i < brandedLibraryCount; ++i)
		{
			ScenePreview newScene = Instantiate(myScenePreviewElement, exploreScenesRoot.transform).GetComponent<ScenePreview>();

			SELDEREXMedia tempMedia = Singleton<MediaManager>.Instance.GetMediaByName(brandedLibrary[i].MediaFileName);

			if (tempMedia != null)
			{
				Sprite thumbNail = tempMedia.GetThumbnail();

				TimeSpan ts = TimeSpan.Parse(TimeSpan.FromMinutes(Mathf.FloorToInt(tempMedia.GetDuration()) / 60f).ToString());
				var timeText = String.Format("{0}m {1}s", ts.Minutes, ts.Seconds);

				string category = brandedLibrary[i].CategoryType.ToString();

				// The date shown is today's date in month/day/year form, not a stored creation
				// date.
				DateTime dateTime = DateTime.Now;
				string dateText = dateTime.ToString("MM/dd/yyyy");


                string username = string.Empty;

                if (brandedLibrary[i].username != null || brandedLibrary[i].username != string.Empty)
                {
                    username = brandedLibrary[i].username;

                }

                if (brandedLibrary[i].username == "" || brandedLibrary[i].username == string.Empty || brandedLibrary[i].username == null)
                {
                    username = Singleton<AppManager>.Instance.GetFallbackUser();
                }

                Sprite icon;

                if (brandedLibrary[i].userAvatar != null)
                {
                    icon = brandedLibrary[i].userAvatar;
                }
                else
                {
                    icon = Singleton<AppManager>.Instance.GetFallbackIcon();
                }

                newScene.SetupVisuals(brandedLibrary[i], brandedLibrary[i].OMDSceneName, category, timeText, dateText, thumbNail, icon, username, false);
            }
		}



	}

	/// <summary>
	/// Picks only the user's scenes with IsPublished set and appends them to the explore container.
	/// </summary>
	public void InitializeUserPublishedLibrary()
	{
		List<OMD> userPublished = Singleton<SavedDataManager>.Instance.MyScenes.Where(x => x.IsPublished == true).ToList();
		int userPublishedCount = userPublished.Count;



		for (int i = 0; i < userPublishedCount; ++i)
		{
			GameObject newObj = Instantiate(myScenePreviewElement, exploreScenesRoot.transform);
			newObj.name = "spawn";
			ScenePreview newScene = newObj.GetComponent<ScenePreview>();

			SELDEREXMedia tempMedia = Singleton<MediaManager>.Instance.GetMediaByName(userPublished[i].MediaFileName);

			if (tempMedia != null)
			{
				Sprite thumbNail = tempMedia.GetThumbnail();

				TimeSpan ts = TimeSpan.Parse(TimeSpan.FromMinutes(Mathf.FloorToInt(tempMedia.GetDuration()) / 60f).ToString());
				var timeText = String.Format("{0}m {1}s", ts.Minutes, ts.Seconds);

				string category = userPublished[i].CategoryType.ToString();

				DateTime dateTime = DateTime.Now;
				string dateText = dateTime.ToString("MM/dd/yyyy");

				// Username and avatar are passed straight through here, with no fallback
				// substitution.
				newScene.SetupVisuals(userPublished[i], userPublished[i].OMDSceneName, category, timeText, dateText, thumbNail, userPublished[i].userAvatar, userPublished[i].username, false);
			}
		}




	}

	/// <summary>
	/// Destroy takes effect after the current frame's update, so the old children still count in
	/// childCount until then, alongside the rebuilt ones.
	/// </summary>
	public void ReinitalizeExplore()
	{
		foreach (Transform item in exploreScenesRoot.transform)
		{
			Destroy(item.gameObject);
		}

		InitializeBrandedLibrary();
		InitializeUserPublishedLibrary();
    }

    public void ReinitalizeBookmarks()
    {
        foreach (Transform item in bookmarkRoot.transform)
        {
            Destroy(item.gameObject);
        }

        InitializeBookmarksLibrary();
    }

    /// <summary>
    /// Builds bookmark previews in BookmarkedScenes order, which RemoveBookmarkAtIndex depends on.
    /// </summary>
    public void InitializeBookmarksLibrary()
	{
		List<OMD> bookmarkLibrary = Singleton<SavedDataManager>.Instance.BookmarkedScenes;
		int bookmarkLibraryCount = bookmarkLibrary.Count;

		for (int i = 0; i < bookmarkLibraryCount; ++i)
		{
			ScenePreview newScene = Instantiate(myScenePreviewElement, bookmarkRoot.transform).GetComponent<ScenePreview>();

			SELDEREXMedia tempMedia = Singleton<MediaManager>.Instance.GetMediaByName(bookmarkLibrary[i].MediaFileName);

			if (tempMedia != null)
			{
				Sprite thumbNail = tempMedia.GetThumbnail();

				TimeSpan ts = TimeSpan.Parse(TimeSpan.FromMinutes(Mathf.FloorToInt(tempMedia.GetDuration()) / 60f).ToString());
				var timeText = String.Format("{0}m {1}s", ts.Minutes, ts.Seconds);

				string category = bookmarkLibrary[i].CategoryType.ToString();

				string username = string.Empty;

				if (bookmarkLibrary[i].username != null || bookmarkLibrary[i].username != string.Empty)
				{
					username = bookmarkLibrary[i].username;

				}

				if (bookmarkLibrary[i].username == "" || bookmarkLibrary[i].username == string.Empty || bookmarkLibrary[i].username == null)
				{
					username = Singleton<AppManager>.Instance.GetFallbackUser();
				}

				Sprite icon;

				if (bookmarkLibrary[i].userAvatar != null)
				{
					icon = bookmarkLibrary[i].userAvatar;
				}
				else
				{
					icon = Singleton<AppManager>.Instance.GetFallbackIcon();
				}



				newScene.SetupVisuals(bookmarkLibrary[i], bookmarkLibrary[i].OMDSceneName, category, timeText, bookmarkLibrary[i].DateCreated, thumbNail, icon, username ,false);
			}
		}



	}

	/// <summary>
	/// Expects the new bookmark to be the last entry of BookmarkedScenes; its preview is appended
	/// at the end of bookmarkRoot so positions still match. The list must be non-empty and its
	/// media must be found.
	/// </summary>
	public void AddNewBookmark()
	{
		List<OMD> bookmarkLibrary = Singleton<SavedDataManager>.Instance.BookmarkedScenes;

		int bookmarkLibraryCount = bookmarkLibrary.Count;
        ScenePreview newScene = Instantiate(myScenePreviewElement, bookmarkRoot.transform).GetComponent<ScenePreview>();

        SELDEREXMedia tempMedia = Singleton<MediaManager>.Instance.GetMediaByName(bookmarkLibrary[bookmarkLibraryCount - 1].MediaFileName); 
        Sprite thumbNail = tempMedia.GetThumbnail();

        TimeSpan ts = TimeSpan.Parse(TimeSpan.FromMinutes(Mathf.FloorToInt(tempMedia.GetDuration()) / 60f).ToString());
        var timeText = String.Format("{0}m {1}s", ts.Minutes, ts.Seconds);

        string category = bookmarkLibrary[bookmarkLibraryCount - 1].CategoryType.ToString();

		string username = string.Empty;

	

		


		if (bookmarkLibrary[bookmarkLibraryCount - 1].username != null || bookmarkLibrary[bookmarkLibraryCount - 1].username != string.Empty)
		{
			username = bookmarkLibrary[bookmarkLibraryCount - 1].username;
		}

		if (bookmarkLibrary[bookmarkLibraryCount - 1].username == "" || bookmarkLibrary[bookmarkLibraryCount - 1].username == string.Empty || bookmarkLibrary[bookmarkLibraryCount - 1].username == null)
		{
			username = Singleton<AppManager>.Instance.GetFallbackUser();
		}

		Sprite icon;

		if (bookmarkLibrary[bookmarkLibraryCount -1].userAvatar != null)
		{
			icon = bookmarkLibrary[bookmarkLibraryCount - 1].userAvatar;
		}
		else
		{
			icon = Singleton<AppManager>.Instance.GetFallbackIcon();
		}

		


		newScene.SetupVisuals(bookmarkLibrary[bookmarkLibraryCount - 1], bookmarkLibrary[bookmarkLibraryCount - 1].OMDSceneName, category, timeText, bookmarkLibrary[bookmarkLibraryCount - 1].DateCreated, thumbNail, icon ,username , false);
    }

    /// <summary>
    /// The only check is that some child exists; index must still be a valid child index, matching
    /// the bookmark's position in BookmarkedScenes.
    /// </summary>
    public void RemoveBookmarkAtIndex(int index)
	{
		if ((bookmarkRoot.transform.childCount) > 0)
		{
            Destroy(bookmarkRoot.transform.GetChild(index).gameObject);
        }
	
			
    }

    /// <summary>
    /// Reuses the existing preview at sceneIndex and re-runs its setup from MyScenes[sceneIndex],
    /// so both must refer to the same scene.
    /// </summary>
    public void UpdateEditedScene(int sceneIndex)
	{
		List<OMD> userScenes = Singleton<SavedDataManager>.Instance.MyScenes;
		ScenePreview newScene = MySceneLibraryUI.transform.GetChild(sceneIndex).GetComponent<ScenePreview>();
		string newScentMediaFileName = userScenes[sceneIndex].MediaFileName;
		SELDEREXMedia tempMedia = Singleton<MediaManager>.Instance.GetMediaByName(newScentMediaFileName);

		TimeSpan ts = TimeSpan.Parse(TimeSpan.FromMinutes(Mathf.FloorToInt(tempMedia.GetDuration()) / 60f).ToString());
		var timeText = String.Format("{0}m {1}s", ts.Minutes, ts.Seconds);

		newScene.SetupVisuals(userScenes[sceneIndex], userScenes[sceneIndex].OMDSceneName, userScenes[sceneIndex].CategoryType.ToString(), timeText, userScenes[sceneIndex].DateCreated, tempMedia.GetThumbnail(), userScenes[sceneIndex].userAvatar, userScenes[sceneIndex].username, true);
    }

	/// <summary>
	/// Clears MyScentRoot first, then creates one preview per saved user scent, in UserScents
	/// order.
	/// </summary>
	public void InitializeMyScentPreviews()
	{
		if (MyScentRoot.transform.childCount > 0)
		{
			foreach (Transform child in MyScentRoot.transform)
			{
				Destroy(child.gameObject);  
			}
		}

		List<SavedFormula> myScents = Singleton<SavedDataManager>.Instance.UserScents;
		int myScentsCount = myScents.Count;

		for (int i = 0; i < myScentsCount; ++i)
		{
			MyScentPreview newScent = Instantiate(MyScentPreview, MyScentRoot.transform).GetComponent<MyScentPreview>();
			newScent.InitializeUserPreviewScent(myScents[i].name, myScents[i]);
		}
	}

	/// <summary>
	/// Appends a preview per user scent, then the new-scent tile, which stays last as long as
	/// additions are inserted at index 0.
	/// </summary>
	public void InitializeUserFormulas()
	{
		List<SavedFormula> allScents = Singleton<SavedDataManager>.Instance.UserScents;
		int allScentsCount = allScents.Count;

		for (int  i = 0;i < allScentsCount; ++i)
		{
			UserScentLibraryPreview newScent = Instantiate(userScentPreviewElement, UserScentLibraryUI.transform).GetComponent<UserScentLibraryPreview>();
			newScent.InitializeUserScentPreview(allScents[i].name, allScents[i]);
		}

		Instantiate(newScentElement, UserScentLibraryUI.transform);
	}

	/// <summary>
	/// Fills the built-in formula container from PresetLibraryManager; no other method in this
	/// class rebuilds it.
	/// </summary>
	public void InitializeSELDEREXLibraryFormulas()
	{
		List<SavedFormula> allScents = Singleton<PresetLibraryManager>.Instance.GetBuiltInScents();
		int allScentsCount = allScents.Count;

		for (int i = 0; i < allScentsCount; ++i)
		{
			Instantiate(selderexLibraryScentElement, selderexLibraryScentsRoot.transform).GetComponent<SelderexLibraryScentPreivew>().InitializeUserScentPreview(allScents[i].name, allScents[i]);
		}
	}

	/// <summary>
	/// Both user scent containers are emptied and rebuilt from UserScents, so the new-scent tile is
	/// recreated too.
	/// </summary>
	public void ReinitializeFormulas()
	{

		foreach (Transform child in UserScentLibraryUI.transform)
		{
			Destroy(child.gameObject);
		}

		foreach (Transform child in MyScentRoot.transform)
		{
			Destroy(child.gameObject);
		}

        InitializeUserFormulas();
		InitializeMyScentPreviews();
    }

	public void ReinitalizeUserScenes()
	{
		foreach (Transform child in MySceneLibraryUI.transform)
		{
			Destroy(child.gameObject);
		}

		InitializeUserSceneLibrary();
		

	}


	/// <summary>
	/// Expects the newest formula at index 0 of UserScents; it is inserted at sibling index 0 in
	/// both scent containers so their order keeps matching the list.
	/// </summary>
	public void AddNewUserScent()
	{
		List<SavedFormula> userScents = Singleton<SavedDataManager>.Instance.UserScents;

		GameObject newlyAddedFormula = Instantiate(userScentPreviewElement, UserScentLibraryUI.transform);
		UserScentLibraryPreview tempScentItem = newlyAddedFormula.GetComponent<UserScentLibraryPreview>();

		tempScentItem.InitializeUserScentPreview(userScents[0].name, userScents[0]);
		newlyAddedFormula.transform.SetSiblingIndex(0);

		GameObject newlyAddedMyScentPreview = Instantiate(MyScentPreview, MyScentRoot.transform);
		MyScentPreview tempMyScentPreview = newlyAddedMyScentPreview.GetComponent<MyScentPreview>();
		newlyAddedMyScentPreview.transform.SetSiblingIndex(0);
		tempMyScentPreview.InitializeUserPreviewScent(userScents[0].name, userScents[0]);

		

        // Both containers are scrolled back to the top, where the new formula now appears.
        RectTransform scrollRoot = UserScentLibraryUI.GetComponent<RectTransform>();
        RectTransform myScentRoot = MyScentRoot.GetComponent<RectTransform>();

        scrollRoot.anchoredPosition = new Vector2(0, 0);
        myScentRoot.anchoredPosition = new Vector2(0, 0);
    }

	/// <summary>
	/// Uses the same index in UserScents and in both containers, relying on all three sharing one
	/// order.
	/// </summary>
	public void UpdateExistingScent(int index)
	{
        List<SavedFormula> userScents = Singleton<SavedDataManager>.Instance.UserScents;
		UserScentLibraryPreview preview = UserScentLibraryUI.transform.GetChild(index).GetComponent<UserScentLibraryPreview>();
		preview.InitializeUserScentPreview(userScents[index].name, userScents[index]);

		MyScentPreview myScentPreview = MyScentRoot.transform.GetChild(index).GetComponent<MyScentPreview>();
		myScentPreview.InitializeUserPreviewScent(userScents[index].name, userScents[index]);
	}

	public void SetSaveScenePopUpActive(bool condition)
	{
		savePopUp.SetActive(condition);
	}

	public void SetDiscardScenePopUpActive(bool condition)
	{
		discardPopUp.SetActive(condition);
	}

	public void SetOverwritePopUpActive(bool condition)
	{
		overWritePopUp.SetActive(condition);
	}

	public void SetLoadingPopUpActive(bool condition)
	{
		loadingPopUp.SetActive(condition);
	}

	public void SetDiscardScentActive(bool condition)
	{
		discardScentPopUp.SetActive(condition);
	}

	public void SetResetDataPopUp(bool condition)
	{
		resetDataPopUp.SetActive(condition);
	}
	

	public void SetFullscreenMediaPopUpActive(bool condition)
	{
		fullscreenScentPreview.gameObject.SetActive(condition);
	}

	/// <summary>
	/// Only loads the clip; the fullscreen panel itself is shown through
	/// SetFullscreenMediaPopUpActive.
	/// </summary>
	public void ShowFullscreenVideoScentPreview(UnityEngine.Video.VideoClip videoClip, OMD omd)
	{
		fullscreenScentPreview.SetupPlayingVideo(videoClip, omd);
	}

	/// <summary>
	/// Same name as the video overload, but an AudioClip argument routes to audio playback.
	/// </summary>
	public void ShowFullscreenVideoScentPreview(AudioClip videoClip, OMD omd)
	{
		fullscreenScentPreview.SetupPlayingAudio(videoClip, omd);
	}

	/// <summary>
	/// Tweens the colour over 0.33 seconds with DOTween; any state other than Dark or Light leaves
	/// it unchanged.
	/// </summary>
	public void SetBackgroundTheme(ThemeState themeState)
	{

		if (themeState == ThemeState.Dark)
		{
			dynamicBackground.DOColor(darkModeColor, 0.33f);
		}

		else if (themeState == ThemeState.Light)
		{
			dynamicBackground.DOColor(lightModeColor, 0.33f);
		}
	}

	public void TurnOnTopMenu()
	{
		topMenu.SetActive(true);
	}

	public void TurnOffTopMenu()
	{
		topMenu.SetActive(false);
	}


	/// <summary>
	/// Fires onEndEdit with the current text so its listeners run before the name is returned.
	/// </summary>
	public string GetSavedSceneName()
	{
		string sceneName = sceneNameInput.text;

		sceneNameInput.onEndEdit.Invoke(sceneName);

		return sceneName;
	}

	/// <summary>
	/// Reads the label of the selected dropdown option and parses it as an enum name. "Memory
	/// Boosting" is not an enum name, so it is mapped explicitly, and any other label that fails to
	/// parse returns StomachSoother.
	/// </summary>
	public CategoryType GetSavedSceneCategory()
	{
		string categoryValue = categoryDropdown.options[categoryDropdown.value].text;

		if (Enum.TryParse(categoryValue, out CategoryType category))
		{
			return category;
		}
		else
		{
			if(categoryValue == "Memory Boosting")
			{
				return CategoryType.MemoryBoosting;
            }
			else
			{
                return CategoryType.StomachSoother;
            }
			
        }
	}

	public void SetFooterActive(bool condition)
	{
		if (condition)
		{
			_staticFooter.TransitionFooterEnter();
		}
		else
		{
			_staticFooter.TransitionFooterExit();
		}
	}

	public void SetTimelineSaveButtonActive(bool condition)
	{
		timelineSaveButton.SetSaveReady(condition);
	}

	public void NotifyTimelineHasPendingChanges(bool condition)
	{
		timelineCancelButton.SetPossibleDiscard(condition);
	}

	/// <summary>
	/// Stores the new state on TimelineManager first, then sets outlines and buttons. Clear shows
	/// both outlines and only the add-media button; AddedMedia hides the media outline and shows a
	/// clickable add-scent button; AddedScents also hides the scent outline. Any other state
	/// changes only the stored value.
	/// </summary>
	public void UpdateTimelineState(TimelineManager.TimelineState newState)
	{
		Singleton<TimelineManager>.Instance.CurrentTimelineState = newState;

		switch (newState)
		{
			case TimelineManager.TimelineState.Clear:
				Debug.Log("Clear");
				mediaTimelineOutline.gameObject.SetActive(true);
				scentTimelineOutline.gameObject.SetActive(true);
				timelineAddScentButton.gameObject.SetActive(false);
				timelineAddMediaButton.gameObject.SetActive(true);
				timelineAddScentButton.interactable = false;
				timelineAddScentBackgroundButton.interactable = false;
			   
				break;
			case TimelineManager.TimelineState.AddedMedia:
				mediaTimelineOutline.gameObject.SetActive(false);
				scentTimelineOutline.gameObject.SetActive(true);
				timelineAddScentButton.gameObject.SetActive(true);
				timelineAddMediaButton.gameObject.SetActive(false);
				timelineAddScentButton.interactable = true;
				timelineAddScentBackgroundButton.interactable = true;
				break;
			case TimelineManager.TimelineState.AddedScents:
				mediaTimelineOutline.gameObject.SetActive(false);
				scentTimelineOutline.gameObject.SetActive(false);
				timelineAddScentButton.gameObject.SetActive(true);
				timelineAddMediaButton.gameObject.SetActive(false);
				timelineAddScentButton.interactable = true;
				timelineAddScentBackgroundButton.interactable = true;
				break;
			default:
				break;
		}
	}

	public void SetDeleteSceneModalActive(bool condition)
	{
		deleteSceneModal.SetActive(condition);
	}

	/// <summary>
	/// Empties the four user-owned containers, including the new-scent tile; explore and built-in
	/// formula lists are left as they are.
	/// </summary>
	public void ClearUserContent()
	{
		foreach (Transform child in MySceneLibraryUI.transform)
		{
			Destroy(child.gameObject);
		}

		foreach (Transform child in UserScentLibraryUI.transform)
		{
			Destroy(child.gameObject);
		}

		foreach (Transform child in MyScentRoot.transform)
		{
			Destroy(child.gameObject);
		}

		foreach (Transform child in bookmarkRoot.transform)
		{
			Destroy(child.gameObject);
		}
	}

	/// <summary>
	/// Hides the scent editor's delete control and shows the spacer in its place.
	/// </summary>
	public void ScentEditorCancelDeleteReset()
	{
		ScentEditorDelete.SetActive(false);
		ScentEditorSpacer.SetActive(true);
	}
}
