/*
 * Keeps a timeline slider, two scrollbars, a dot strip and two time labels in step with media
 * playback, in both directions. A user move of the slider goes through AdjustTimeSlider, which
 * pauses the media, seeks it and refreshes the scent tools. During playback, Update reads the
 * media time and pushes it into the controls with SetValueWithoutNotify, so the listener does not
 * fire and pause playback. Initialize sets the range and attaches the listener, so it must run
 * before the slider can seek.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;

public class TimelineSlider : MonoBehaviour
{
    [SerializeField]
    private Slider slider; 
    [SerializeField]
    private TimelineDotGenerator timelineDotGenerator;
    [SerializeField]
    private MediaPlaybackButton mediaPlaybackButton;
    [FormerlySerializedAs("videoThumbnailScrollbar")]
    [SerializeField] 
    private Scrollbar mediaThumbnailScrollbar; 
    [SerializeField] 
    private Scrollbar scentScrollbar; 

    [SerializeField]
    private TextMeshProUGUI timeStampField;
    [SerializeField]
    private TextMeshProUGUI timeStampField227;

    [SerializeField]
    private ScentData tempScentData;

    /// <summary>
    /// Last block passed to the scent tools during playback, so they are refreshed only when
    /// playback moves into a different block.
    /// </summary>
    private ScentBlock lastScentBlock;

    public float BurstUpdateInterval = 0.05f;
    private const int DOUBLE_JIFFY = 120;
    // Start is called before the first frame update
    void Start()
    {
        slider.value = 0;
        AdjustScrollbars(0);
    }

    private void OnEnable()
    {
        if (Singleton<TimelineManager>.Instance.CurrentTimelineState == TimelineManager.TimelineState.PREVIEW)
        {
            AdjustTimeSliderWithNotification(0);
        }
    }

    public void Initialize()
    {
        // Clearing first keeps repeated Initialize calls from attaching AdjustTimeSlider more than
        // once.
        slider.onValueChanged.RemoveAllListeners();
        slider.onValueChanged.AddListener(AdjustTimeSlider);
        // The cast drops the fractional second, so a 12.8 s clip gives a range of 0 to 12.
        slider.maxValue = (int)Singleton<MediaPlaybackManager>.Instance.GetMediaClipDuration();
        slider.value = 0;
    }

    public void AdjustTimeSliderWithNotification(float value)
    {
        slider.value = value;
    }
    public void AdjustTimeSlider(float value)
    {
        slider.SetValueWithoutNotify(value);
        Singleton<MediaPlaybackManager>.Instance.PauseMediaPlayer();
        mediaPlaybackButton.ShowPlayUI();

        AdjustScrollbars(value);
        UpdateTimestamp(value);
        Update227TimeStamp(value);
        Singleton<MediaPlaybackManager>.Instance.ChangeTimestamp(value);
        Singleton<ScentPlaybackManager>.Instance.UpdateScentCreatorTools(value);
    }

    private void AdjustScrollbars(float value)
    {
        // Normalised 0..1 position shared by both scrollbars and the dot strip; 6 on a range of 12
        // gives 0.5.
        float sliderValue = value / slider.maxValue;
        mediaThumbnailScrollbar.value = sliderValue;
        scentScrollbar.value = sliderValue;
        timelineDotGenerator.ChangeScroll(sliderValue);
    }

    public void UpdateTimestamp(float timestamp)
    {
        float seconds = Mathf.Floor(timestamp);
        string secondsString = seconds.ToString();
        if (seconds < 10)
        {
            secondsString = "0" + seconds.ToString();
        }

        // Fraction of a second in 120 steps: 7.25 gives seconds 07 and 30, shown as 07:30.
        float jiffy = Mathf.Round((Mathf.Abs(timestamp - seconds)) * DOUBLE_JIFFY);
        string jiffyString = jiffy.ToString();
        if (jiffy < 10)
        {
            jiffyString = "0" + jiffy.ToString();
        }

        timeStampField.text = secondsString + ":" + jiffyString;
        tempScentData.Timestamp = timestamp;
    }
    public void Update227TimeStamp(float timestamp)
    {
        // Rounded to whole seconds before formatting: 75.6 becomes 76 and shows as 01:16.
        System.TimeSpan time = System.TimeSpan.FromSeconds(Mathf.Round(timestamp));
        string str = time.ToString(@"mm\:ss");
        timeStampField227.text = str;
    }

    public void StopPlaying()
    {
        mediaPlaybackButton.ShowPlayUI();
    }

    void Update()
    {
        if (Singleton<MediaPlaybackManager>.Instance.isMediaPlaying())
        {
            float timestamp = Singleton<MediaPlaybackManager>.Instance.GetTimeStamp();
            Update227TimeStamp(timestamp);
            UpdateTimestamp(timestamp);
            slider.SetValueWithoutNotify(timestamp);
            AdjustScrollbars(timestamp);

            ScentBlock scentBlock = Singleton<ScentPlaybackManager>.Instance.GetScentBlock(timestamp);
            if (scentBlock != null && scentBlock != lastScentBlock)
            {
                lastScentBlock = scentBlock;
                Singleton<ScentPlaybackManager>.Instance.UpdateScentCreatorTools(timestamp, scentBlock);
            }
        }
    }
}
