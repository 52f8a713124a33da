/*
 * Stores a timed odor and its saved formula when InitializeScent is called, and logs each formula
 * entry's intensity to the console.
 */
using MPUIKIT;
using SELDEREX.Data;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Serialization;

public class ScentEditor : MonoBehaviour
{
    [SerializeField] private TMP_Text _scentNameText;
    [SerializeField] private Slider[] _sliders;
    [SerializeField] private Button _previewScentButton;
    [SerializeField] private Button _saveScentButton;

    private string _scentName;
    private TimedOdor _timedOdor;
    private SavedFormula _savedFormula;
    void Awake()
    {
    }

    // Takes the formula of a timed odor and logs its intensities
    public void InitializeScent(TimedOdor timedOdor)
    {
        _timedOdor = timedOdor;
        // The formula comes from the timed odor, and the loop below needs both the formula and its
        // formulaDataList to be non-null.
        _savedFormula = _timedOdor.formula;
        foreach (var tempScent in _savedFormula.formulaDataList)
        {
            Debug.Log(tempScent.intensity);
        }
    }

    void OnEnable()
    {
    }

    void OnDisable()
    {
    }
}
