/*
 * Shows one audio item in the media library and sends it to media playback when either button is
 * pressed. The displayed title is the key used to look the media up in MediaManager, so the title
 * and the stored name must match.
 */
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MediaLibraryAudioPreview : MonoBehaviour
{
	[SerializeField]
	private TMP_Text audioTitle;

	[SerializeField]
	private TMP_Text audioDuration;

	[SerializeField]
	private Button addToSceneButton;

	[SerializeField]
	private Button previewAudioButton;

	public void SetupPreview(string title, string duration)
	{
		audioTitle.text = title;
		audioDuration.text = duration;
	}

	private void OnEnable()
	{
		// Listeners are added on enable and removed on disable, so re-enabling the item does not
		// stack handlers.
		addToSceneButton.onClick.AddListener(SendAudioToTimeline);
		previewAudioButton.onClick.AddListener(PreviewAudio);
	}

	private void OnDisable()
	{
		addToSceneButton.onClick.RemoveListener(SendAudioToTimeline);
		previewAudioButton.onClick.RemoveListener(PreviewAudio);
	}

	private void SendAudioToTimeline()
	{
		SELDEREXMedia mediaByNameAndType = Singleton<MediaManager>.Instance.GetMediaByNameAndType(SELDEREX.MediaType.Audio, audioTitle.text);
		Singleton<MediaPlaybackManager>.Instance.SetAudioClip(mediaByNameAndType, mediaByNameAndType.GetThumbnail().texture);
	}

	private void PreviewAudio()
	{
		SELDEREXMedia mediaByNameAndType = Singleton<MediaManager>.Instance.GetMediaByNameAndType(SELDEREX.MediaType.Audio, audioTitle.text);
		// Builds a file URL under StreamingAssets and logs it, then assigns the clip in the same
		// way as SendAudioToTimeline.
		string text = Path.Combine(Application.streamingAssetsPath, mediaByNameAndType.FilePath);
		text = "file://" + text;
		Debug.Log(text);
		Singleton<MediaPlaybackManager>.Instance.SetAudioClip(mediaByNameAndType, mediaByNameAndType.GetThumbnail().texture);
	}
}
