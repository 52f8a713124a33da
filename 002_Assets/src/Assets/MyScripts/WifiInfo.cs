using System;

/// <summary>
/// Wi-Fi credentials for the ION device, as LocalStorage keeps them.
/// </summary>
[Serializable]
public class WifiInfo
{
    public string ssid = string.Empty;
    public string pw = string.Empty;
}
