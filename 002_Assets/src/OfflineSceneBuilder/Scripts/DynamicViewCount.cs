/*
 * Shows a random view count between the serialized bounds in the TMP_Text on this object once in
 * Awake, and abbreviates values of 1000 or more to thousands with one decimal, so 1500 becomes
 * "1.5K".
 */
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;

public class DynamicViewCount : MonoBehaviour
{
    [SerializeField]
    private int maxCount;
    [SerializeField]
    private int minCount;
    private TMP_Text _text;
    private float _viewCount;
    
    void Awake()
    {
        _text = GetComponent<TMP_Text>();
        // The int overload of Random.Range leaves out maxCount, so the result lies in [minCount,
        // maxCount).
        _viewCount = Random.Range(minCount, maxCount);
        string displayCount = _viewCount.ToString();

        if (_viewCount >= 1000)
        {
            _viewCount *= 0.001f;
            string displayString = _viewCount.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            _text.text = $"{displayString}K";
            return;
        }
        
        _text.text = _viewCount.ToString();
    }
}
