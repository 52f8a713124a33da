/*
 * Shows the values DeviceStatus holds for the connected device in five labels, with a dash in
 * place of any missing value. Init asks DeviceStatus for a fresh read only when the connection
 * manager reports a connection. Init then fills the labels at once from whatever DeviceStatus
 * already has. FadeAwayRefresh fills them again and fades out the refresh overlay.
 * ChangeOrientation switches between the portrait and landscape layouts using the shared
 * Orientation flag.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;

// The device status screen: shows what DeviceStatus read from the device.
public class MyScreen_Device_Status : MyScreen
{
    [SerializeField] private TextMeshProUGUI deviceNameText;
    [SerializeField] private TextMeshProUGUI firmwareVersionText;
    [SerializeField] private TextMeshProUGUI batteryText;
    [SerializeField] private TextMeshProUGUI scentPackText;
    [SerializeField] private TextMeshProUGUI cartridgeSerialText;
    [SerializeField] private CanvasGroup refreshOverlay;
    [SerializeField] private GameObject portrait;
    [SerializeField] private GameObject landscape;

    /// <summary>
    /// Set in Awake, so the last screen to wake is the one reached through this field.
    /// </summary>
    public static MyScreen_Device_Status instance;

    private void Awake()
    {
        instance = this;
    }

    // Opening the screen reads the connected device afresh (DeviceStatus ends its read with FadeAwayRefresh).
    public override void Init()
    {
        if (SELDEREX.ConnectionManager.instance != null && SELDEREX.ConnectionManager.instance.isConnected)
        {
            DeviceStatus.instance.Init();
        }

        // Runs whether or not a read was started. Until the fresh read reaches FadeAwayRefresh,
        // the labels show the values from before.
        UpdateData();
    }

    public void UpdateData()
    {
        DeviceStatus status = DeviceStatus.instance;
        // Without a DeviceStatus every label falls back to "-".
        if (status == null)
        {
            ClearAllData();
            return;
        }

        SetText(deviceNameText, status.deviceName);
        SetText(firmwareVersionText, status.firmwareVersion);
        // The level is treated as a fraction of 1: 0.734 becomes RoundToInt(73.4) = 73, shown as
        // "73%". When the level is unknown, null is passed and SetText shows "-".
        SetText(batteryText, status.batteryLevelKnown ? Mathf.RoundToInt(status.batteryLevel * 100f) + "%" : null);
        SetText(scentPackText, status.scentPackName);
        SetText(cartridgeSerialText, status.cartridgeSerial);
    }

    public void ClearAllData()
    {
        SetText(deviceNameText, null);
        SetText(firmwareVersionText, null);
        SetText(batteryText, null);
        SetText(scentPackText, null);
        SetText(cartridgeSerialText, null);
    }

    public void FadeAwayRefresh()
    {
        UpdateData();
        if (refreshOverlay == null)
        {
            return;
        }

        // Fades the overlay's alpha to 0 over 0.25 seconds and deactivates it only when the fade
        // completes.
        DOTweenModuleUI.DOFade(refreshOverlay, 0f, 0.25f).OnComplete(() => refreshOverlay.gameObject.SetActive(false));
    }

    public void ChangeOrientation()
    {
        bool isPortrait = Orientation.instance.isPortrait;
        // Both layouts must be assigned; if only one is, neither is switched.
        if (portrait != null && landscape != null)
        {
            portrait.SetActive(isPortrait);
            landscape.SetActive(!isPortrait);
        }
    }

    private static void SetText(TextMeshProUGUI label, string value)
    {
        if (label != null)
        {
            // Null, empty and whitespace-only values all show as "-".
            label.text = string.IsNullOrWhiteSpace(value) ? "-" : value;
        }
    }
}
