/*
 * On each enable, shows the connected device's name. When no device is connected, the text keeps
 * whatever it last showed.
 */
using SELDEREX;
using TMPro;
using UnityEngine;

public class UpdateIONName : MonoBehaviour
{
    private TMP_Text _tmpText;
    private void Awake() {
        _tmpText = GetComponent<TMP_Text>();
    }

    private void OnEnable() {
        if (ConnectionManager.instance.isConnected)
            _tmpText.text = "Connected to " + ConnectionManager.instance.activeDeviceName;
    }
}
