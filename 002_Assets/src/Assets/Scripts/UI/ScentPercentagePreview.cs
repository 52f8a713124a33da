/*
 * Shows the Slider on the same GameObject as a whole-number percentage. The text is set once in
 * Awake and refreshed on each value change while the component is enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScentPercentagePreview : MonoBehaviour
{
    [SerializeField] private TMP_Text percentText;
    private Slider _slider;

    private void Awake() {
        _slider = GetComponent<Slider>();
        UpdatePercentage(_slider.value);
    }

    private void OnEnable() {
        _slider.onValueChanged.AddListener(UpdatePercentage);
    }

    private void OnDisable() {
        _slider.onValueChanged.RemoveListener(UpdatePercentage);
    }

    #region Public Methods

    /// <summary>
    /// The "0" format rounds, so 34.6 displays as "35%".
    /// </summary>
    public void UpdatePercentage(float value) {
        percentText.text = $"{value:0}%";
    }

    #endregion
}
