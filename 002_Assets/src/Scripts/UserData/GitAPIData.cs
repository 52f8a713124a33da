/*
 * Holds serializable classes shaped like the JSON of a GitHub release and its assets, with field
 * names matching the JSON keys; the component itself does nothing in Start or Update.
 */
using System;
using UnityEngine;

public class GitAPIData : MonoBehaviour
{
    [Serializable]
    public class ReleaseAsset
    {
        public string name;
        public string browser_download_url;
        public int    size;
        public string digest;
    }

    [Serializable]
    public class ReleaseInfo
    {
        public string          tag_name;
        public string          name;
        public string          body;
        public string          published_at;
        public string          html_url;
        public bool            draft;
        public bool            prerelease;
        public ReleaseAsset[]  assets;
    }

    void Start()
    {
        
    }

    void Update()
    {
        
    }
}
