/*
 * A serializable record of one scene, read from JSON by OlfactoryMediaDataHandler through
 * JsonUtility. JsonUtility maps the public fields by name, so renaming a field stops it from
 * loading from existing files.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SELDEREX.Data
{
    /// <summary>Olfactory media data: a media file with the scents timed against it.</summary>
    [Serializable]
    public struct OMD
    {
        public string OMDSceneName;
        /// <summary>
        /// Each entry carries its own timeStamp and duration. Nothing here sorts the entries or
        /// checks them.
        /// </summary>
        public List<TimedOdor> TimedOdors;
        public MediaType MediaType;
        public CategoryType CategoryType;
        public string DateCreated;
        public string MediaFileName;
        public string MediaFileExtension;
        public string FilePath;
        public bool IsPublished;
        public string username;
        public Sprite userAvatar;
        public bool IsUserCreated;

        /// <summary>
        /// The constructor copies every argument unchanged, with no checks. timedOdors may be null.
        /// </summary>
        public OMD(string sceneName, List<TimedOdor> timedOdors, MediaType mediaType, CategoryType category,
            string dateCreated, string mediaFileName, string fileExtension, string filePath, bool isPublished,
            string username, Sprite userAvatar, bool isUserCreated)
        {
            OMDSceneName = sceneName;
            TimedOdors = timedOdors;
            MediaType = mediaType;
            CategoryType = category;
            DateCreated = dateCreated;
            MediaFileName = mediaFileName;
            MediaFileExtension = fileExtension;
            FilePath = filePath;
            IsPublished = isPublished;
            this.username = username;
            this.userAvatar = userAvatar;
            IsUserCreated = isUserCreated;
        }
    }
}
