/*
 * Drives one intensity slider with a linked text field. Slider moves are snapped to steps of ten
 * and echoed into the field, and typed numbers are clamped and written back to the slider, which
 * sends them through the same snapping. The preview button is enabled once the snapped value is
 * above zero. Awake must find a Slider and a ScentPercentagePreview on the same GameObject,
 * because the handlers use both.
 */
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScentSliderElement : MonoBehaviour
{
    [SerializeField] private Button playPreviewButton;
    private ScentPercentagePreview _scentPercentagePreview;
    private Slider _slider;

    public TMP_InputField IntensityInput;
    public TMP_InputField ChannelNoteInput;
    
    public int OrderIndex;
    
    private void Awake() {
        _slider = GetComponent<Slider>();
        _scentPercentagePreview = GetComponent<ScentPercentagePreview>();
        
        IntensityInput.placeholder.GetComponent<TextMeshProUGUI>().text = $"{_slider.value.ToString()}";
        ChannelNoteInput.placeholder.GetComponent<TextMeshProUGUI>().text = "No Note";
    }

    private void CheckValueThreshold(float value) {
        if (value > 0.005f) {
            playPreviewButton.interactable = true;
        }else
            playPreviewButton.interactable = false;                
    }
    
    private void CheckInitialValue() {
        if (EditableScentManager.Instance.isEditingExistingScent && _slider.value != 0) {
            playPreviewButton.interactable = true;
            
            _scentPercentagePreview.UpdatePercentage(_slider.value);
        }else
            playPreviewButton.interactable = true;

    }

    private void UpdateSliderOnInputChanged(string input) {
        float value = 0;
        // Typed text is clamped to 0 to 100 and floored, so "57.8" becomes 57. If that write
        // changes the slider's value, the slider's change event runs SnapAndHandleValueChanged,
        // which moves it to 60 and rewrites the field. Text that does not parse clears the field.
        if (float.TryParse(input, out value)) {
            if (value > 100)
                value = 100;
            if (value < 0)
                value = 0;
                
            IntensityInput.text = Mathf.FloorToInt(value).ToString();
            _slider.value = Mathf.FloorToInt(value);
        }else {
            IntensityInput.text = "";
        }
    }
    
    private void UpdateInputField(float value) {
        IntensityInput.text = value.ToString();
    }

    private void OnEnable() {
        CheckInitialValue();
        _slider.onValueChanged.AddListener(SnapAndHandleValueChanged);
        
        if (IntensityInput != null)
            IntensityInput.onValueChanged.AddListener(UpdateSliderOnInputChanged);
    }

    private void OnDisable() {
        _slider.onValueChanged.RemoveListener(SnapAndHandleValueChanged);
    }

    
    
    /// <summary>
    /// Mathf.Round sends halves to the even integer, so 34 snaps to 30, 35 to 40 and 25 to 20.
    /// SetValueWithoutNotify keeps the snapped write from re-entering this handler.
    /// </summary>
    private void SnapAndHandleValueChanged(float rawValue) {
        // Calculate the nearest multiple of 10
        float snappedValue = Mathf.Round(rawValue / 10) * 10;

        // Set the slider value to the snapped value
        _slider.SetValueWithoutNotify(snappedValue);

        // Process the snapped value
        CheckValueThreshold(snappedValue);
        UpdateInputField(snappedValue);
    }

    public void UpdateOrderIndex() {
        OrderIndex = transform.parent.GetSiblingIndex();
    }
}
