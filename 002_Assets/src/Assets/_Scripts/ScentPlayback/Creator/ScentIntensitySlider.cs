using UnityEngine;
using UnityEngine.UI;

// The scent creator's intensity slider: sets the new block's intensity, or the intensity of the block being edited.
public class ScentIntensitySlider : MonoBehaviour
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
        tempScentData.Intensity = slider.value;
    }

    private void OnValueChanged(float value)
    {
        tempScentData.Intensity = value;
        ScentBlock scentBlock = Singleton<ScentPlaybackManager>.Instance.GetScentBlock(tempScentData.Timestamp);
        if (scentBlock != null)
        {
            scentBlock.timedOdor.intensity = value;
        }
    }
}
