/*
 * Shows one discovered device's name and asks ConnectionManager to connect to it when pressed.
 */
using UnityEngine;
using UnityEngine.UI;
using SELDEREX;
using UnityEngine.SceneManagement;
using TMPro;


public class DeviceButton : MonoBehaviour
{
    public TextMeshProUGUI text;

    private string deviceName;
    public bool isConnected;

    public void Init(string str)
    {
        // The trimmed name serves as the label, the GameObject name and the connection target.
        deviceName = str.Trim();
        text.text = deviceName;
        this.name = deviceName;

    }
    public void Connect()
    {
        // Firmware variables are reset before each connection attempt.
        IntroAnimation.instance.ResetFirmwareVariables();
        ConnectionManager.instance.Connect(deviceName);
    }
}
