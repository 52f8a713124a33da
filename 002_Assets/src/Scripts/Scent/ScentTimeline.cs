/*
 * Lays out scent blocks on a horizontal timeline where each whole second of media has a fixed
 * pixel width. A bool per second in hasOverlapArray records which seconds are taken. Blocks are
 * added from the shared tempScentData, and LoadScents replays saved odors through that same path,
 * so the overlap and placeholder checks apply to loaded data too. Adding or removing blocks moves
 * the UI between timeline states and switches the background colour between its empty and filled
 * tints.
 */
using System.Collections.Generic;
using SELDEREX;
using SELDEREX.Data;
using UnityEngine;
using UnityEngine.UI;

public class ScentTimeline : MonoBehaviour
{
	[SerializeField]
	private Transform contentRoot;

	[SerializeField]
	private RectTransform contentWidthObject;

	[SerializeField]
	private Image contentBackgroundImage;

	[SerializeField]
	private ScentBlock scentBlockPrefab;

	[SerializeField]
	private ScentData tempScentData;

	private List<ScentBlock> scentBlocks;

	[SerializeField]
	private bool[] hasOverlapArray;

	[SerializeField]
	private Button selectScentButton;

	[SerializeField]
	private Button altSelectScentButton;

	/// <summary>
	/// Pixels per second of media; block x positions are seconds times this, plus X_OFFSET.
	/// </summary>
	private const float ONE_SECOND_BLOCK_WIDTH = 228.89f;

	private const float ONE_SECOND_BLOCK_HEIGHT = 115f;

	private const float X_OFFSET = 460f;

	private int mediaClipDurationInSeconds;

	private bool isScaling;

	private Vector3 lastMousePosition;

	private Color emptyBackgroundColor = new Color(0.1882353f, 0.1921569f, 0.2039216f);

	private Color filledBackgroundColor = new Color(0.3137255f, 0.3294118f, 0.4235294f);

	private void OnEnable()
	{
		// Clears blocks and scrolls back to the start only when the timeline is in its Default
		// state.
		if (Singleton<TimelineManager>.Instance.CurrentTimelineState == TimelineManager.TimelineState.Default)
		{
			ClearScentTimeline();
			GetComponentInChildren<ScrollRect>().horizontalNormalizedPosition = 0f;
		}
	}

	public void Initialize()
	{
		ClearScentTimeline();
		scentBlocks = new List<ScentBlock>();
		Vector2 sizeDelta = contentWidthObject.sizeDelta;
		mediaClipDurationInSeconds = Mathf.FloorToInt((float)Singleton<MediaPlaybackManager>.Instance.GetMediaClipDuration());
		// Adds 920 pixels, twice X_OFFSET, as padding; for example, a 10 s clip gives 2288.9 + 920
		// = 3208.9 pixels.
		sizeDelta.x = ONE_SECOND_BLOCK_WIDTH * mediaClipDurationInSeconds + 920f;
		sizeDelta.y = ONE_SECOND_BLOCK_HEIGHT;
		contentWidthObject.sizeDelta = sizeDelta;
		contentRoot.localPosition = Vector3.zero;
		// One slot per whole second; any fractional part of the clip length is dropped.
		hasOverlapArray = new bool[mediaClipDurationInSeconds];
		selectScentButton.interactable = true;
		altSelectScentButton.gameObject.SetActive(value: true);
		Vibration.Init();
	}

	public List<ScentBlock> GetScentBlocks()
	{
		return scentBlocks;
	}

	/// <summary>
	/// Returns true if any second of the span is taken or falls past the clip end. Only on a false
	/// result does it mark the whole span as taken, so a rejected span leaves no marks. For
	/// example, with a 10 s clip, start 8 and duration 3 reaches second 10, which is past index 9,
	/// so the result is overlap.
	/// </summary>
	private bool CheckOverlap(ScentData scentData)
	{
		int startTime = Mathf.RoundToInt(scentData.Timestamp);
		int duration = Mathf.RoundToInt(scentData.Duration);
		for (int i = startTime; i < startTime + duration; i++)
		{
			if (i > mediaClipDurationInSeconds - 1 || hasOverlapArray[i])
			{
				return true;
			}
		}
		for (int j = startTime; j < startTime + duration; j++)
		{
			hasOverlapArray[j] = true;
		}
		return false;
	}

	private bool CheckOverlap(int startTime, int duration)
	{
		for (int i = startTime; i < startTime + duration; i++)
		{
			if (i > mediaClipDurationInSeconds - 1 || hasOverlapArray[i])
			{
				return true;
			}
		}
		for (int j = startTime; j < startTime + duration; j++)
		{
			hasOverlapArray[j] = true;
		}
		return false;
	}

	/// <summary>
	/// Same test as CheckOverlap, but it never marks seconds; used for probing.
	/// </summary>
	public bool CheckOverlapWithoutSettingArray(int startTime, int duration)
	{
		for (int i = startTime; i < startTime + duration; i++)
		{
			if (i > mediaClipDurationInSeconds - 1 || hasOverlapArray[i])
			{
				return true;
			}
		}
		return false;
	}

	private void AddOverlap(int startTime, int duration)
	{
		for (int i = startTime; i < startTime + duration; i++)
		{
			hasOverlapArray[i] = true;
		}
	}

	private void ClearOverlap(int startTime, int duration)
	{
		for (int i = startTime; i < startTime + duration; i++)
		{
			hasOverlapArray[i] = false;
		}
	}

	/// <summary>
	/// Probes up to 10 seconds past the block end and returns the distance from the start to the
	/// first blocked second, clamped to 3–10. For example, start 2, duration 3, and second 7 taken
	/// gives 5. With no blocked second, the result is 10.
	/// </summary>
	public int FindMaxDuration(int startTime, int startDuration)
	{
		int endTime = startTime + startDuration;
		for (int i = endTime; i < endTime + 10; i++)
		{
			if (CheckOverlapWithoutSettingArray(i, 1))
			{
				return Mathf.Clamp(i - startTime, 3, 10);
			}
		}
		return 10;
	}

	public ScentBlock GetCurrentScentBlock(float timeStamp)
	{
		if (scentBlocks == null)
		{
			return null;
		}
		// The timestamp is rounded, so 4.6 counts as second 5; the first block whose [start,
		// start+duration) holds that second is returned.
		int second = Mathf.RoundToInt(timeStamp);
		foreach (ScentBlock scentBlock in scentBlocks)
		{
			int blockStartTime = Mathf.RoundToInt(scentBlock.GetTimeStamp());
			int blockDuration = Mathf.RoundToInt(scentBlock.GetDuration());
			for (int i = blockStartTime; i < blockStartTime + blockDuration; i++)
			{
				if (second == i)
				{
					return scentBlock;
				}
			}
		}
		return null;
	}

	public int GetNumberofScentBlocks()
	{
		return scentBlocks.Count;
	}

	public void AddScentBlock()
	{
		Debug.Log(tempScentData.ScentName);
		// Rejects the placeholder name and any span that overlaps; a passing CheckOverlap has
		// already reserved the seconds.
		if (!(tempScentData.ScentName == "SELECT SCENT") && !CheckOverlap(tempScentData))
		{
			ScentBlock scentBlock = Object.Instantiate(scentBlockPrefab, contentRoot);
			scentBlock.CreatedOdor(tempScentData.ScentName, tempScentData.SavedFormula, tempScentData.Intensity, tempScentData.Duration, tempScentData.Timestamp);
			int startTime = Mathf.RoundToInt(tempScentData.Timestamp);
			int duration = Mathf.RoundToInt(tempScentData.Duration);
			// For example, start 2 and duration 3 give x = 917.78 and width 686.67.
			float x = startTime * ONE_SECOND_BLOCK_WIDTH + X_OFFSET;
			float w = duration * ONE_SECOND_BLOCK_WIDTH;
			scentBlock.SetPositionAndWidth(x, w);
			scentBlocks.Add(scentBlock);
			string scentName = tempScentData.ScentName;
			scentBlock.SetName(scentName);
			Singleton<ScentPlaybackManager>.Instance.DisplayEditMode();
			// Seeks the media to the new block's start without sending a notification.
			Singleton<MediaPlaybackManager>.Instance.SeekToTimestampWithoutNotification(startTime);
			Singleton<UIManager>.Instance.UpdateTimelineState(TimelineManager.TimelineState.AddedScents);
			FillBackground();
			Vibration.VibratePop();
		}
	}

	public Transform GetContentRoot()
	{
		return contentRoot;
	}

	public void EditScentBlockDuration(ScentBlock scentBlock, int newDuration)
	{
		if (!(scentBlock == null))
		{
			int startTime = Mathf.RoundToInt(scentBlock.GetTimeStamp());
			int duration = Mathf.RoundToInt(scentBlock.GetDuration());
			// The block's own seconds are freed first so it does not collide with itself.
			ClearOverlap(startTime, duration);
			if (!CheckOverlap(startTime, newDuration))
			{
				float x = startTime * ONE_SECOND_BLOCK_WIDTH + X_OFFSET;
				float w = newDuration * ONE_SECOND_BLOCK_WIDTH;
				scentBlock.SetPositionAndWidth(x, w);
				scentBlock.SetDuration(newDuration);
			}
			else
			{
				// The new length does not fit, so the original span is reserved again and the
				// block is left unchanged.
				AddOverlap(startTime, duration);
			}
		}
	}

	public void RemoveScentBlock(ScentBlock scentBlock)
	{
		if (scentBlock != null)
		{
			ClearOverlap(Mathf.RoundToInt(scentBlock.GetTimeStamp()), Mathf.RoundToInt(scentBlock.GetDuration()));
			scentBlocks.Remove(scentBlock);
			Object.Destroy(scentBlock.gameObject);
			Singleton<ScentPlaybackManager>.Instance.DisplayCreateMode();
			// When the last block is removed, the state goes back to AddedMedia and the empty
			// background is used.
			if (scentBlocks.Count == 0)
			{
				Singleton<UIManager>.Instance.UpdateTimelineState(TimelineManager.TimelineState.AddedMedia);
				EmptyBackground();
			}
			Singleton<ScentPlaybackManager>.Instance.HideModal();
			Singleton<ScentPlaybackManager>.Instance.scentCreatorTools.ResetCreatorPanel();
		}
	}

	public void Save()
	{
		List<TimedOdor> list = new List<TimedOdor>();
		foreach (ScentBlock scentBlock in scentBlocks)
		{
			list.Add(scentBlock.timedOdor);
		}
		Singleton<MediaPlaybackManager>.Instance.GetVideoPlayer();
		Singleton<UIManager>.Instance.GetSavedSceneName();
		Singleton<UIManager>.Instance.SetSaveScenePopUpActive(false);
	}

	/// <summary>
	/// Each odor goes through tempScentData and AddScentBlock, so an odor that overlaps is skipped,
	/// the media seeks to each block added, and tempScentData keeps the last odor's values.
	/// </summary>
	public void LoadScents(OMD omd)
	{
		ClearScentTimeline();
		Debug.Log("Loading scents");
		foreach (TimedOdor timedOdor in omd.TimedOdors)
		{
			tempScentData.ScentName = timedOdor.odorName;
			tempScentData.Duration = timedOdor.duration;
			tempScentData.Intensity = timedOdor.intensity;
			tempScentData.Timestamp = timedOdor.timeStamp;
			tempScentData.SavedFormula = timedOdor.formula;
			AddScentBlock();
		}
	}

	public void Load()
	{
		ClearScentTimeline();
		OMD omd = default(OMD);
		if (omd.TimedOdors == null)
		{
			return;
		}
		foreach (TimedOdor timedOdor in omd.TimedOdors)
		{
			tempScentData.ScentName = timedOdor.odorName;
			tempScentData.Duration = timedOdor.duration;
			tempScentData.Intensity = timedOdor.intensity;
			tempScentData.Timestamp = timedOdor.timeStamp;
			tempScentData.SavedFormula = timedOdor.formula;
			AddScentBlock();
		}
	}

	public void ClearScentTimeline()
	{
		// With a clip length of 0, before Initialize, this clears nothing.
		ClearOverlap(0, mediaClipDurationInSeconds);
		if (scentBlocks != null)
		{
			// Iterates backwards so removing entries does not shift the ones still to visit.
			for (int i = scentBlocks.Count - 1; i >= 0; i--)
			{
				ScentBlock scentBlock = scentBlocks[i];
				scentBlocks.Remove(scentBlock);
				Object.Destroy(scentBlock.gameObject);
			}
		}
		EmptyBackground();
	}

	public void EmptyBackground()
	{
		if (scentBlocks != null && scentBlocks.Count == 0)
		{
			contentBackgroundImage.color = emptyBackgroundColor;
		}
	}

	public void FillBackground()
	{
		if (scentBlocks != null && scentBlocks.Count > 0)
		{
			contentBackgroundImage.color = filledBackgroundColor;
		}
	}
}
