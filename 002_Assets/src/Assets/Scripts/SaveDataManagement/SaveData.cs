/*
 * Holds the user's scene and scent lists and converts the whole object to and from JSON with
 * Unity's JsonUtility.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using SELDEREX;
using SELDEREX.Data;

public class SaveData
{
    public List<OMD> UserScenes = new List<OMD>();
    
    public List<SavedFormula> UserScents = new List<SavedFormula>();

    public List<OMD> BookmarkedScenes = new List<OMD>();
    public List<OMD> PublishedScenes = new List<OMD>();
    
    public string ToJson()
    {
        return UnityEngine.JsonUtility.ToJson(this);
    }
    
    public void LoadFromJson(string JsonString)
    {
        // FromJsonOverwrite fills this existing instance, so any list missing from the JSON keeps
        // its current contents.
        UnityEngine.JsonUtility.FromJsonOverwrite(JsonString, this);
    }
}
