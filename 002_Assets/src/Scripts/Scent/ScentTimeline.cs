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
		sizeDelta.x = 228.89f * (float)mediaClipDurationInSeconds + 920f;
		sizeDelta.y = 115f;
		contentWidthObject.sizeDelta = sizeDelta;
		contentRoot.localPosition = Vector3.zero;
		hasOverlapArray = new bool[mediaClipDurationInSeconds];
		selectScentButton.interactable = true;
		altSelectScentButton.gameObject.SetActive(value: true);
		Vibration.Init();
	}

	public List<ScentBlock> GetScentBlocks()
	{
		return scentBlocks;
	}

	private bool CheckOverlap(ScentData scentData)
	{
		int num = Mathf.RoundToInt(scentData.Timestamp);
		int num2 = Mathf.RoundToInt(scentData.Duration);
		for (int i = num; i < num + num2; i++)
		{
			if (i > mediaClipDurationInSeconds - 1 || hasOverlapArray[i])
			{
				return true;
			}
		}
		for (int j = num; j < num + num2; j++)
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

	public int FindMaxDuration(int startTime, int startDuration)
	{
		int num = startTime + startDuration;
		for (int i = num; i < num + 10; i++)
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
		int num = Mathf.RoundToInt(timeStamp);
		foreach (ScentBlock scentBlock in scentBlocks)
		{
			int num2 = Mathf.RoundToInt(scentBlock.GetTimeStamp());
			int num3 = Mathf.RoundToInt(scentBlock.GetDuration());
			for (int i = num2; i < num2 + num3; i++)
			{
				if (num == i)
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
		if (!(tempScentData.ScentName == "SELECT SCENT") && !CheckOverlap(tempScentData))
		{
			ScentBlock scentBlock = Object.Instantiate(scentBlockPrefab, contentRoot);
			scentBlock.CreatedOdor(tempScentData.ScentName, tempScentData.SavedFormula, tempScentData.Intensity, tempScentData.Duration, tempScentData.Timestamp);
			int num = Mathf.RoundToInt(tempScentData.Timestamp);
			int num2 = Mathf.RoundToInt(tempScentData.Duration);
			float x = (float)num * 228.89f + 460f;
			float w = (float)num2 * 228.89f;
			scentBlock.SetPositionAndWidth(x, w);
			scentBlocks.Add(scentBlock);
			string scentName = tempScentData.ScentName;
			scentBlock.SetName(scentName);
			Singleton<ScentPlaybackManager>.Instance.DisplayEditMode();
			Singleton<MediaPlaybackManager>.Instance.SeekToTimestampWithoutNotification(num);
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
			int num = Mathf.RoundToInt(scentBlock.GetTimeStamp());
			int num2 = Mathf.RoundToInt(scentBlock.GetDuration());
			ClearOverlap(num, num2);
			if (!CheckOverlap(num, newDuration))
			{
				float x = (float)num * 228.89f + 460f;
				float w = (float)newDuration * 228.89f;
				scentBlock.SetPositionAndWidth(x, w);
				scentBlock.SetDuration(newDuration);
			}
			else
			{
				AddOverlap(num, num2);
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
		OMD oMD = default(OMD);
		if (oMD.TimedOdors == null)
		{
			return;
		}
		foreach (TimedOdor timedOdor in oMD.TimedOdors)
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
		ClearOverlap(0, mediaClipDurationInSeconds);
		if (scentBlocks != null)
		{
			for (int num = scentBlocks.Count - 1; num >= 0; num--)
			{
				ScentBlock scentBlock = scentBlocks[num];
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
