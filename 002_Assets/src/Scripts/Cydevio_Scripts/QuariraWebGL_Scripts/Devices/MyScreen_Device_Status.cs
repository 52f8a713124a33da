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

    public static MyScreen_Device_Status instance;

    private void Awake()
    {
        instance = this;
    }

    public void UpdateData()
    {
        DeviceStatus status = DeviceStatus.instance;
        if (status == null)
        {
            ClearAllData();
            return;
        }

        SetText(deviceNameText, status.deviceName);
        SetText(firmwareVersionText, status.firmwareVersion);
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

        DOTweenModuleUI.DOFade(refreshOverlay, 0f, 0.25f).OnComplete(() => refreshOverlay.gameObject.SetActive(false));
    }

    private static void SetText(TextMeshProUGUI label, string value)
    {
        if (label != null)
        {
            label.text = string.IsNullOrWhiteSpace(value) ? "-" : value;
        }
    }
}
