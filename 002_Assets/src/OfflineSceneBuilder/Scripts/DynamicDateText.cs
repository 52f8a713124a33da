/*
 * Writes the current local date into the TMP_Text on this object once in Awake, as weekday name,
 * abbreviated month and day number.
 */
using TMPro;
using UnityEngine;

public class DynamicDateText : MonoBehaviour
{
    private TMP_Text _text;
    
    void Awake()
    {
        _text = GetComponent<TMP_Text>();
        var dateString = System.DateTime.Now.ToString("dddd, MMM d");
        _text.text = dateString;
    }
}
