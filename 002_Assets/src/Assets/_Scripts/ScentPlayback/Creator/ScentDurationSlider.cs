/*
 * Each user change writes the raw value into tempScentData and, when ScentPlaybackManager finds a
 * block at that timestamp, resizes it in whole seconds. Changes made from code only store the
 * value.
 */
using UnityEngine;
using UnityEngine.UI;

// The scent creator's duration slider (seconds): sets the new block's duration, or resizes the block being edited.
public class ScentDurationSlider : MonoBehaviour
{
    [SerializeField] private Slider slider;
    [SerializeField] private ScentData tempScentData;

    private void Start()
    {
        slider.onValueChanged.AddListener(OnValueChanged);
    }

    public void ValueChangedWithoutNotification(float value)
    {
        slider.SetValueWithoutNotify(value);
        // slider.value is read back after the set because the slider clamps: 12 with a max of 10
        // stores 10.
        tempScentData.Duration = slider.value;
    }

    public void UpdateMaxValue(int maxValue)
    {
        slider.maxValue = maxValue;
    }

    private void OnValueChanged(float value)
    {
        tempScentData.Duration = value;
        ScentPlaybackManager manager = Singleton<ScentPlaybackManager>.Instance;
        ScentBlock scentBlock = manager.GetScentBlock(tempScentData.Timestamp);
        if (scentBlock != null)
        {
            manager.AdjustScentBlockDuration(scentBlock, Mathf.RoundToInt(value));
        }
    }
}
