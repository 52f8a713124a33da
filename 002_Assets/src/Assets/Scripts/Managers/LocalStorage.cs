using UnityEngine;

/// <summary>
/// Small persisted values of the ION apps, kept in PlayerPrefs: the name of the
/// last connected ION (auto-connect and the "last ION" pop-up) and the Wi-Fi
/// credentials the user entered for the device.
/// </summary>
public static class LocalStorage
{
    private const string LastIonKey = "quarira_last_ion";
    private const string WifiSsidKey = "quarira_wifi_ssid";
    private const string WifiPasswordKey = "quarira_wifi_pw";

    public static void SaveLastIon(string deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return;
        }

        PlayerPrefs.SetString(LastIonKey, deviceName.Trim());
        PlayerPrefs.Save();
    }

    public static string GetLastIon()
    {
        return PlayerPrefs.GetString(LastIonKey, string.Empty);
    }

    public static void SaveWifi(string ssid, string pw)
    {
        PlayerPrefs.SetString(WifiSsidKey, ssid ?? string.Empty);
        PlayerPrefs.SetString(WifiPasswordKey, pw ?? string.Empty);
        PlayerPrefs.Save();
    }

    public static WifiInfo GetWifi()
    {
        return new WifiInfo
        {
            ssid = PlayerPrefs.GetString(WifiSsidKey, string.Empty),
            pw = PlayerPrefs.GetString(WifiPasswordKey, string.Empty)
        };
    }
}
