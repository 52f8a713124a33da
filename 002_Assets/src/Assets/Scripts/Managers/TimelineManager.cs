/*
 * Turns the current timeline into a saved scene record. It gathers each scent block's timed odor
 * from ScentPlaybackManager, takes the clip from MediaPlaybackManager and builds an OMD for video
 * or audio. SaveExistingScene overwrites the scene at indexToEdit and keeps its name, category,
 * publish state and owner. SaveNewScene validates the name typed in the UI and inserts a new
 * unpublished scene owned by the current user. Both close their UI pop-up and pass the result to
 * SavedDataManager and UIManager; indexToEdit must be set before an edit is saved, and
 * isEditingScene is cleared afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using SELDEREX;

public class TimelineManager : Singleton<TimelineManager>
{
    /// <summary>
    /// Default and SelectMedia are aliases for Clear and share its value, so a state set to either
    /// one compares equal to Clear.
    /// </summary>
    public enum TimelineState
    {
        Clear,
        AddedMedia,
        AddedScents,
        PREVIEW,
        Default = Clear,
        SelectMedia = Clear
    }

    public TimelineState CurrentTimelineState;

    /// <summary>
    /// SaveExistingScene reads indexToEdit as an index into SavedDataManager.MyScenes, so it must
    /// be valid when that method runs.
    /// </summary>
    public bool isEditingScene = false;
    public int indexToEdit;

   public void SaveExistingScene()
    {
        var _videoPlayer = MediaPlaybackManager.Instance.GetVideoPlayer();
        var _audioSource = MediaPlaybackManager.Instance.GetAudioSource();
        var savedScene = SavedDataManager.Instance.MyScenes[indexToEdit];
        string sceneName = savedScene.OMDSceneName;
        CategoryType category = savedScene.CategoryType;
        List<SELDEREX.Data.TimedOdor> timedOdors = new List<SELDEREX.Data.TimedOdor>();

        // The odors are stored in the order in which GetScentBlocks returns the blocks.
        foreach (ScentBlock scentblock in ScentPlaybackManager.Instance.scentTimeline.GetScentBlocks())
        {
            timedOdors.Add(scentblock.timedOdor);
        }

        // save scene
        UIManager.Instance.SetOverwritePopUpActive(false);

        // Only Video and Audio produce a record; with any other media type nothing is replaced,
        // but the pop-up is still closed and editing still ends.
        if (MediaPlaybackManager.Instance.CurrentMediaType == MediaPlaybackManager.MediaType.Video)
        {
            Debug.Log("Saving video");
            // The date is written as month/day/year with the current culture's date separator, and
            // it replaces the scene's earlier date.
            string date = System.DateTime.Now.ToString("MM/dd/yyyy");
            SELDEREX.Data.OMD tempOMD = new SELDEREX.Data.OMD(sceneName, timedOdors, MediaType.Video, category, date, _videoPlayer.clip.name,
            System.IO.Path.GetExtension(_videoPlayer.clip.originalPath), _videoPlayer.clip.originalPath,
            savedScene.IsPublished, savedScene.username, savedScene.userAvatar, true);

            SavedDataManager.Instance.ReplaceOMDAtIndex(tempOMD, indexToEdit);
            UIManager.Instance.UpdateEditedScene(indexToEdit);
            
        }

        if (MediaPlaybackManager.Instance.CurrentMediaType == MediaPlaybackManager.MediaType.Audio)
        {
            Debug.Log("Saving audio");
            string date = System.DateTime.Now.ToString("MM/dd/yyyy");
            // The audio branch passes fixed strings for the extension and path instead of values
            // taken from the clip.
            SELDEREX.Data.OMD tempOMD = new SELDEREX.Data.OMD(sceneName, timedOdors, MediaType.Audio, category, date, _audioSource.clip.name,
                ".extension", "Audio directory", savedScene.IsPublished, savedScene.username, savedScene.userAvatar, true);

            SavedDataManager.Instance.ReplaceOMDAtIndex(tempOMD, indexToEdit);
            UIManager.Instance.UpdateEditedScene(indexToEdit);
        }

        isEditingScene = false;
    }

    public void SaveNewScene()
    {
        var _videoPlayer = MediaPlaybackManager.Instance.GetVideoPlayer();
        var _audioSource = MediaPlaybackManager.Instance.GetAudioSource();
        string sceneName = UIManager.Instance.GetSavedSceneName();
        CategoryType category = UIManager.Instance.GetSavedSceneCategory();

        // Both checks return before the pop-up is closed, so an empty name or one already in use
        // leaves the dialog open.
        if (sceneName == "")
        {
            Debug.Log("Cannot save an empty scene");
            return;
        }

        if (SavedDataManager.Instance.CheckForExistingSceneName(sceneName))
        {
            Debug.Log("This scene already exists, denying");
            return;
        }

        List<SELDEREX.Data.TimedOdor> timedOdors = new List<SELDEREX.Data.TimedOdor>();

        foreach (ScentBlock scentblock in ScentPlaybackManager.Instance.scentTimeline.GetScentBlocks())
        {
            timedOdors.Add(scentblock.timedOdor);
        }

        // save scene
        UIManager.Instance.SetSaveScenePopUpActive(false);

        if (MediaPlaybackManager.Instance.CurrentMediaType == MediaPlaybackManager.MediaType.Video)
        {
            Debug.Log("Saving video");
            string date = System.DateTime.Now.ToString("MM/dd/yyyy");
            // A new scene starts unpublished and takes the current user's name and icon from
            // AppManager.
            SELDEREX.Data.OMD tempOMD = new SELDEREX.Data.OMD(sceneName, timedOdors, MediaType.Video, category, date, _videoPlayer.clip.name,
            System.IO.Path.GetExtension(_videoPlayer.clip.originalPath), _videoPlayer.clip.originalPath, false, AppManager.Instance.GetUsername(), AppManager.Instance.GetUserIcon(), true);

            // SaveOMDToLibrary puts the scene at index 0, and then the UI is told to add the new
            // scene to its library view.
            SavedDataManager.Instance.SaveOMDToLibrary(tempOMD);
            UIManager.Instance.AddNewSceneToSceneLibrary();
        }

        

        if (MediaPlaybackManager.Instance.CurrentMediaType == MediaPlaybackManager.MediaType.Audio)
        {
            Debug.Log("Saving audio");
            string date = System.DateTime.Now.ToString("MM/dd/yyyy");
            SELDEREX.Data.OMD tempOMD = new SELDEREX.Data.OMD(sceneName, timedOdors, MediaType.Audio, category, date, _audioSource.clip.name,
                ".extension", "Audio directory", false, AppManager.Instance.GetUsername(), AppManager.Instance.GetUserIcon(), true);

            SavedDataManager.Instance.SaveOMDToLibrary(tempOMD);
            UIManager.Instance.AddNewSceneToSceneLibrary();
        }
    }

    
}
