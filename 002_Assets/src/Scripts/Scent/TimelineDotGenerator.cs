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
			if (i % blankNumberOfDots == 0 && i > blankNumberOfDots - 1 && i < totalNumberOfDots - blankNumberOfDots)
			{
				timelineDot.DisplayImage(isVisible: false);
				int num = i - blankNumberOfDots;
				float num2 = 0f;
				if (num != 0)
				{
					num2 = num + 1;
				}
				timelineDot.ShowTimestamp(num2);
			}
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
		for (int num = componentsInChildren.Length - 1; num >= 0; num--)
		{
			Object.Destroy(componentsInChildren[num].gameObject);
		}
	}
}
