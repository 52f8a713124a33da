/*
 * Fills a scrollable strip with one dot per media second, plus seven invisible padding dots on
 * each side. Every seventh dot inside the media range is swapped for a numeric label, and the
 * final media second is labelled with the clip length. Initialize destroys the old dots and
 * rebuilds them for the current clip.
 */
using UnityEngine;
using UnityEngine.UI;

public class TimelineDotGenerator : MonoBehaviour
{
	[SerializeField]
	private TimelineSlider timelineSlider;

	[SerializeField]
	private ScrollRect dotScrollRect;

	[SerializeField]
	private Transform contentParent;

	[SerializeField]
	private RectTransform contentWidthTransform;

	[SerializeField]
	private TimelineDot dotPrefab;

	private int mediaClipDurationInSeconds;

	private float dotWidth = 60f;

	private int blankNumberOfDots = 7;

	private int totalNumberOfDots;

	private void Start()
	{
		dotScrollRect.horizontalScrollbar.value = 0f;
		dotScrollRect.onValueChanged.AddListener(OnValueChanged);
	}

	public void ChangeScroll(float x)
	{
		dotScrollRect.horizontalNormalizedPosition = x;
	}

	private void OnValueChanged(Vector2 newValue)
	{
	}

	public void Initialize()
	{
		DestroyDots();
		_ = contentWidthTransform.sizeDelta;
		mediaClipDurationInSeconds = Mathf.FloorToInt((float)Singleton<MediaPlaybackManager>.Instance.GetMediaClipDuration());
		// For example, a 20 s clip gives 20 + 7 + 7 = 34 dots, with visible indices 7 through 26.
		totalNumberOfDots = mediaClipDurationInSeconds + blankNumberOfDots + blankNumberOfDots;
		CreateDots();
		dotScrollRect.horizontalScrollbar.value = 0f;
	}

	private void CreateDots()
	{
		bool isVisible = false;
		for (int i = 0; i < totalNumberOfDots; i++)
		{
			TimelineDot timelineDot = Object.Instantiate(dotPrefab, contentParent);
			if (i < blankNumberOfDots || i > totalNumberOfDots - blankNumberOfDots - 1)
			{
				isVisible = false;
			}
			else
			{
				isVisible = true;
			}
			timelineDot.DisplayImage(isVisible);
			// Labels indices 7, 14, 21 and so on inside the media range; the label is the media
			// second plus 1, except at second 0, so index 14 shows 8.
			if (i % blankNumberOfDots == 0 && i > blankNumberOfDots - 1 && i < totalNumberOfDots - blankNumberOfDots)
			{
				timelineDot.DisplayImage(isVisible: false);
				int second = i - blankNumberOfDots;
				float timestamp = 0f;
				if (second != 0)
				{
					timestamp = second + 1;
				}
				timelineDot.ShowTimestamp(timestamp);
			}
			// The last media dot, index 26 for a 20 s clip, shows the clip length, which is 20.
			if (i == mediaClipDurationInSeconds + blankNumberOfDots - 1)
			{
				timelineDot.DisplayImage(isVisible: false);
				timelineDot.ShowTimestamp(i - blankNumberOfDots + 1);
			}
		}
	}

	private void DestroyDots()
	{
		TimelineDot[] componentsInChildren = GetComponentsInChildren<TimelineDot>();
		// Destroys child dots found in this component's own hierarchy.
		for (int i = componentsInChildren.Length - 1; i >= 0; i--)
		{
			Object.Destroy(componentsInChildren[i].gameObject);
		}
	}
}
