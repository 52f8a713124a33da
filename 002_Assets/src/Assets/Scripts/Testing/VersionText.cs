/*
 * Writes the application version, followed by a fixed suffix, into this object's text at Awake.
 */
using TMPro;
using UnityEngine;

public class VersionText : MonoBehaviour
{
    private TMP_Text _text;
    private void Awake() {
        _text = GetComponent<TextMeshProUGUI>();
        _text.text = $"App version: {Application.version}(110)";
    }
}
