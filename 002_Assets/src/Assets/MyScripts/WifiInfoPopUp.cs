/*
 * Loads the stored Wi-Fi name and password into two input fields on Init and writes the fields
 * back to LocalStorage on SaveWifi.
 */
using UnityEngine;
using TMPro;

public class WifiInfoPopUp : MonoBehaviour
{
    [SerializeField] TMP_InputField ssidText;
    [SerializeField] TMP_InputField pwText;

    public void Init()
    {
        WifiInfo info = LocalStorage.GetWifi();
        ssidText.text = info.ssid;
        pwText.text = info.pw;
    }

    public void SaveWifi()
    {
        LocalStorage.SaveWifi(ssidText.text, pwText.text);
    }
}
