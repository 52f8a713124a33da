/*
 * Describes one media item as either video or audio, with separate thumbnail and clip fields for
 * each kind. GetThumbnail and SetThumbnail choose the video or audio field by CurrentMediaType, so
 * changing the type changes which thumbnail is returned without touching either stored sprite.
 */
using System;
using SELDEREX;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Video;

[Serializable]
public class SELDEREXMedia
{
    [SerializeField] private string mediaTitle;
    public MediaType CurrentMediaType;
    public string FilePath;
    [SerializeField] private Sprite videoThumbnail;
    [SerializeField] private VideoClip videoClip;
    [SerializeField] private Sprite audioThumbnail;
    [SerializeField] private AudioClip audioClip;
    [SerializeField] private bool publishToLibrary;
    public float mediaDuration;

    public Sprite GetThumbnail() {
        if (CurrentMediaType == MediaType.Video)
            return videoThumbnail;
        return audioThumbnail;
    }

    /// <summary>
    /// Checks three sources in turn. It returns the video clip length when the type is Video and a
    /// clip is set. Otherwise it returns the length of any assigned audio clip, even for a Video
    /// item that has no video clip. Failing both, it returns the stored mediaDuration.
    /// </summary>
    public float GetDuration() {
        if (CurrentMediaType == MediaType.Video && videoClip != null) {
            return (float)videoClip.length;
        }

        if (audioClip != null) {
            return audioClip.length;            
        }
        
        return mediaDuration;
    }

    public string GetTitle() {
        if (CurrentMediaType == MediaType.Video)
            return mediaTitle;
        return mediaTitle;
    }
    
    public string GetMediaName() {
        if (CurrentMediaType == MediaType.Video)
            return videoClip.name;
        return audioClip.name;
    }

    public AudioClip GetAudioClip() {
        return audioClip;
    }

    public VideoClip GetVideoClip() {
        return videoClip;
    }

    public bool IsPublished() {
        return publishToLibrary;
    }

    public void SetMediaTitle(string title) {
        mediaTitle = title;
    }

    public void SetThumbnail(Sprite thumbnail) {
        if(CurrentMediaType == MediaType.Video)
            videoThumbnail = thumbnail;
        else
            audioThumbnail = thumbnail;
    }

    public void SetAudioClip(AudioClip clip) {
        audioClip = clip;
    }
    
    public void SetVideoClip(VideoClip clip) {
        videoClip = clip;
    }
}
