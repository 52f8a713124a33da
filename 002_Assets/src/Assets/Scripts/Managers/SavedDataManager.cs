/*
 * Holds the user's scenes, saved scent formulas, bookmarks and published scenes in memory and
 * persists them as one JSON data file. Awake fills the lists from that file and OnDestroy writes
 * them back. SaveJsonData and LoadJsonData pass the data through a SaveData object, which
 * PopulateSaveData and LoadFromSaveData map onto the four lists. Other managers look entries up by
 * name and insert, replace or delete them; a deletion first records a pending item and removes it
 * in a later call. Single scenes and scents can also be exported as JSON files.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SavedDataManager : Singleton<SavedDataManager>, ISaveable 
{
    public List<SELDEREX.Data.OMD> MyScenes = new List<SELDEREX.Data.OMD>();
    public List<SELDEREX.Data.SavedFormula> UserScents = new List<SELDEREX.Data.SavedFormula>();
    public List<SELDEREX.Data.OMD> BookmarkedScenes = new List<SELDEREX.Data.OMD>();
    public List<SELDEREX.Data.OMD> UserPublishedScenes = new List<SELDEREX.Data.OMD>();

    private const string DataFileExtension = ".dat";
    private const string DataFileName = "UserScenes" + DataFileExtension;
    private SELDEREX.Data.SavedFormula _pendingFormulaDelete;
    private SELDEREX.Data.OMD _pendingSceneDelete;

    /// <summary>
    /// Loading in Awake fills the lists before any Start method can read them; when no file loads,
    /// the lists keep their empty initial values.
    /// </summary>
    private void Awake()
    {
        LoadJsonData();
    }

    /// <summary>
    /// Writing on destroy stores any in-memory changes that no explicit SaveJsonData call has
    /// already written.
    /// </summary>
    private void OnDestroy()
    {
        SaveJsonData();
    }

    /// <summary>
    /// Returns the first scene whose name matches exactly, or the type's default value when none
    /// does.
    /// </summary>
    public SELDEREX.Data.OMD GetOMDByName(string sceneName)
    {
        SELDEREX.Data.OMD savedScene = MyScenes.FirstOrDefault(x => x.OMDSceneName == sceneName);
        return savedScene;
    }

    /// <summary>
    /// Returns -1 when no scene has that name, and the first matching index when several share it.
    /// </summary>
    public int GetOMDIndexByName(string sceneName)
    {
        return MyScenes.FindIndex(x => x.OMDSceneName == sceneName);
    }

    public int GetScentIndexByName(string formulaName)
    {
        return UserScents.FindIndex(x => x.name == formulaName);
    }

    /// <summary>
    /// New scenes go to index 0, so index 0 holds the latest addition; no duplicate check happens
    /// here, so SaveNewScene checks names before calling this.
    /// </summary>
    public void SaveOMDToLibrary(SELDEREX.Data.OMD tempOMD)
    {
        MyScenes.Insert(0, tempOMD);
    }

    public void SaveScentToUserLibrary(SELDEREX.Data.SavedFormula savedFormula)
    {
        UserScents.Insert(0, savedFormula);
    }

    /// <summary>
    /// Bookmarks are appended at the end, while new scenes and scents are inserted at the front.
    /// </summary>
    public void SaveBookmark(SELDEREX.Data.OMD tempOMD)
    {
        BookmarkedScenes.Add(tempOMD);
    }

    /// <summary>
    /// The index must lie within 0 to Count-1 of BookmarkedScenes.
    /// </summary>
    public void RemoveBookmarkFromList(int index)
    {
        BookmarkedScenes.Remove(BookmarkedScenes[index]);
    }

    public void ReplaceOdorAtIndex(SELDEREX.Data.SavedFormula newScent, int index)
    {
        Debug.Log("Trying to replace but not breaking");
        UserScents[index] = newScent;
    }

    public void ReplaceOMDAtIndex(SELDEREX.Data.OMD newOMD, int index)
    {
        MyScenes[index] = newOMD;
    }

    /// <summary>
    /// The scene must already be in MyScenes under the same name. The entry is read, flagged and
    /// written back to the same index, so the change is stored whether reading it yields a copy or
    /// a reference.
    /// </summary>
    public void SetScenePublished(SELDEREX.Data.OMD omd)
    {
        int index = MyScenes.FindIndex(x => x.OMDSceneName == omd.OMDSceneName);
        SELDEREX.Data.OMD editScene = MyScenes[index];
        editScene.IsPublished = true;
        MyScenes[index] = editScene;
    }

    public SELDEREX.Data.OMD GetPendingSceneToDelete()
    {
        return _pendingSceneDelete;
    }

    /// <summary>
    /// Success is only logged; a failed write leaves the in-memory lists as they are and raises
    /// nothing here.
    /// </summary>
    public void SaveJsonData()
    {
        SaveData sd = new SaveData();
        PopulateSaveData(sd);

        if (FileManager.WriteToFile(DataFileName, sd.ToJson()))
        {
            Debug.Log("Save Successful");
        }
    }

    public void PopulateSaveData(SaveData saveData)
    {
        saveData.UserScenes = MyScenes;
        saveData.UserScents = UserScents;
        saveData.BookmarkedScenes = BookmarkedScenes;
        saveData.PublishedScenes = UserPublishedScenes;
    }

    /// <summary>
    /// When the file cannot be read, the current lists are left untouched.
    /// </summary>
    public void LoadJsonData()
    {
        if (FileManager.LoadFromFile(DataFileName, out var json))
        {
            SaveData sd = new SaveData();
            sd.LoadFromJson(json);

            LoadFromSaveData(sd);
            Debug.Log("Loading finished");
        }
    }

    /// <summary>
    /// Each list is replaced by what the SaveData holds rather than merged with it.
    /// </summary>
    public void LoadFromSaveData(SaveData saveData)
    {
        MyScenes = saveData.UserScenes;
        UserScents = saveData.UserScents;
        BookmarkedScenes = saveData.BookmarkedScenes;
        UserPublishedScenes = saveData.PublishedScenes;
    }

    /// <summary>
    /// The export file is the scene name plus .omd; for example, a scene named Forest becomes
    /// Forest.omd and holds JsonUtility's serialization of that scene.
    /// </summary>
    public void ExportOmdByName(string sceneName)
    {
        // Find scene by name, convert to json, then export and save locally
        SELDEREX.Data.OMD omd = MyScenes.FirstOrDefault(i => i.OMDSceneName == sceneName);
        string _sceneName = omd.OMDSceneName + ".omd";
        string _omdString = JsonUtility.ToJson(omd);

        FileManager.ExportOMDFile(_sceneName, _omdString);

        Debug.Log(_omdString);
    }

    public void ExportScentByName(string sceneName)
    {
        // Find scent by name, convert to json, then export and save locally
        SELDEREX.Data.SavedFormula savedFormula = UserScents.FirstOrDefault(i => i.name == sceneName);
        string _sceneName = savedFormula.name + ".scent";
        string _scentString = JsonUtility.ToJson(savedFormula);

        FileManager.ExportOMDFile(_sceneName, _scentString);

        Debug.Log(_scentString);
    }

    /// <summary>
    /// The comparison is an exact, case-sensitive string match, so Forest and forest count as
    /// different names.
    /// </summary>
    public bool CheckForExistingSceneName(string sceneName)
    {
        for (int i = 0; i < MyScenes.Count; i++)
        {
            if (MyScenes[i].OMDSceneName == sceneName)
            {
                return true;
            }
        }
        return false;
    }

    public bool CheckForExistingScentName(string scentName)
    {
        for (int i = 0; i < UserScents.Count; i++)
        {
            if (UserScents[i].name == scentName)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The formula stays in UserScents until RemovePendingScent runs; the pending field is not
    /// cleared afterwards.
    /// </summary>
    public void SetPendingScentToDelete(SELDEREX.Data.SavedFormula savedFormula)
    {
        _pendingFormulaDelete = savedFormula;
    }

    public void RemovePendingScent()
    {
        UserScents.Remove(_pendingFormulaDelete);
    }

    public void SetPendingSceneToDelete(SELDEREX.Data.OMD omd)
    {
        _pendingSceneDelete = omd;
    }

    /// <summary>
    /// Matches by name, so the pending scene must still be in MyScenes. A published entry with the
    /// same name is removed as well when one exists.
    /// </summary>
    public void RemovePendingScene()
    {
        int scene = MyScenes.FindIndex(x => x.OMDSceneName == _pendingSceneDelete.OMDSceneName);
        int publishedScene = UserPublishedScenes.FindIndex(x => x.OMDSceneName == _pendingSceneDelete.OMDSceneName);
        MyScenes.Remove(MyScenes[scene]);

        if (publishedScene != -1)
        {
            UserPublishedScenes.Remove(UserPublishedScenes[publishedScene]);
        }
        
    }

    /// <summary>
    /// Saves right away so that the emptied lists also overwrite the data file.
    /// </summary>
    public void ClearUserData()
    {
        MyScenes.Clear();
        UserScents.Clear();
        BookmarkedScenes.Clear();
        SaveJsonData();
    }

    /// <summary>
    /// Removes the formula that EditableScentManager currently holds, saves, then rebuilds the
    /// scent previews so the UI shows the removal.
    /// </summary>
    public void RemoveUserScent()
    {
        UserScents.Remove(EditableScentManager.Instance._savedFormula);
        SaveJsonData();
        UIManager.Instance.InitializeMyScentPreviews();
    }

}
