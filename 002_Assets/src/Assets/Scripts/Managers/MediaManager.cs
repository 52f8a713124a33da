/*
 * Reads media entries from the assigned MediaLibrary; without one, an empty list is used. Lookups
 * return the first entry that matches, or null when none does.
 */
using System.Collections.Generic;
using UnityEngine;

// The media (video and audio clips) the studio offers, from the MediaLibrary asset.
public class MediaManager : Singleton<MediaManager>
{
    [SerializeField] private MediaLibrary library;

    public List<SELDEREXMedia> mediaLibrary => library != null ? library.selderexMedia : new List<SELDEREXMedia>();

    public SELDEREXMedia GetMediaByName(string mediaFileName)
    {
        return mediaLibrary.Find(media => media.GetMediaName() == mediaFileName);
    }

    public SELDEREXMedia GetMediaByNameAndType(SELDEREX.MediaType mediaType, string title)
    {
        return mediaLibrary.Find(media => media.CurrentMediaType == mediaType && media.GetTitle() == title);
    }
}
