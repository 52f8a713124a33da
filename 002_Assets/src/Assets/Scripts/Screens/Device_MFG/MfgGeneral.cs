/*
 * Reads and writes device-level details on a manufacturing screen and can reset every tube to
 * defaults. Init runs Loading, which blanks the fields, shows the loading overlay and requests
 * five device values 0.04 s apart, then queues a message. LoadComplete copies the results from
 * DeviceStatus into the fields and clears the overlay. Submit waits, sends only the fields that
 * differ from DeviceStatus, rebuilds the shown device name and queues a message, while OnSubmit
 * clears the overlay. SetDefaults writes a pack name and per-tube values for all 16 tubes.
 */
using SELDEREX;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MfgGeneral : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI deviceNameTF;
    [SerializeField] TextMeshProUGUI firmwareVersionTF;
    [SerializeField] TMP_InputField ionSerialTF;
    [SerializeField] TMP_InputField deviceVersionTF;
    [SerializeField] TMP_InputField cartridgeSerialTF;
    [SerializeField] TMP_InputField catridgeFillDateTF;

    /// <summary>
    /// SetDefaults makes 81 device calls (the pack name plus five per tube) and waits 82 times at
    /// this delay, about 8.2 s in all.
    /// </summary>
    float messageDelay = 0.1f;
    /// <summary>
    /// Sent as three bytes, the same encoding MfgFrequency uses for submitted values.
    /// </summary>
    int defaultFrequency = 256000;
    int defaultMaxT = 10000;

    public static MfgGeneral instance;

    void Awake()
    {
        instance = this;
    }

    public void Init()
    {
        StartCoroutine(Loading());
    }

    public void SetDefaults()
    {
        LoadingLogo.instance.ShowBG();
        LoadingLogo.instance.ShowText();
        LoadingLogo.instance.PlayFlashTriWhiteLoop();
        LoadingLogo.instance.UpdateText("Set Defaults...");
        StartCoroutine(Set_Defaults_Loop());
    }

    IEnumerator Set_Defaults_Loop()
    {
        yield return new WaitForSeconds(messageDelay);

        //pack name
        string newPackName = "Default";
        // The pack name is sent with index -1, outside the tube range 0 to 15 used below.
        ConnectionManager.instance.SendData(API.MessageTypes.SetPackName, -1, newPackName, false);
        LoadingLogo.instance.UpdateText("Set Sent Pack Name: " + newPackName);
        yield return new WaitForSeconds(messageDelay);
        // Tubes 0 to 15 get the names "Scent 1" to "Scent 16", so each shown number is one above
        // the tube index.
        for (int i = 0; i < 16; i++)
        {
            //tube name
            string newName = "Scent " + (i + 1);
            ConnectionManager.instance.SendData(API.MessageTypes.SetTubeName, i, newName, false);
            LoadingLogo.instance.UpdateText("Tube " + i.ToString() + " scent name: " + newName);
            yield return new WaitForSeconds(messageDelay);

            //frequency
            ConnectionManager.instance.SendData(API.MessageTypes.SetTubeFreq, i, ByteHelper.ConvertIntTo3Bytes(defaultFrequency), false);
            LoadingLogo.instance.UpdateText("Tube " + i.ToString() + " frequency: " + defaultFrequency.ToString());
            yield return new WaitForSeconds(messageDelay);

            //maxT
            DeviceStatus.instance.SetTMaxT(i, defaultMaxT);
            LoadingLogo.instance.UpdateText("Tube " + i.ToString() + " maxT: " + defaultMaxT.ToString());
            yield return new WaitForSeconds(messageDelay);

            //burst
            DeviceStatus.instance.SetBurstCount(i, 0);
            LoadingLogo.instance.UpdateText("Tube " + i.ToString() + " burstCount: " + 0.ToString());
            yield return new WaitForSeconds(messageDelay);

            //calibrate
            DeviceStatus.instance.SetSMaxT(i, 100);
            LoadingLogo.instance.UpdateText("Tube " + i.ToString() + " calibrate: " + 0.ToString());
            yield return new WaitForSeconds(messageDelay);
        }
        // The same two-byte message that ends Loading is queued when the defaults finish.
        MessageQueueManager.Add(new byte[] { 100, 1 });

    }

    void ClearData()
    {
        deviceNameTF.text = "...";
        firmwareVersionTF.text = "...";
        ionSerialTF.text = "...";
        cartridgeSerialTF.text = "...";
        catridgeFillDateTF.text = "...";
        deviceVersionTF.text = "...";
    }

    IEnumerator Loading()
    {
        // Blanking first means values left from an earlier visit show as "..." until LoadComplete
        // refills them.
        ClearData();

        LoadingLogo.instance.ShowBG();
        LoadingLogo.instance.ShowText();
        LoadingLogo.instance.PlayFlashTriWhiteLoop();
        LoadingLogo.instance.UpdateText("Get Firmware Versiom");

        //get the firmware version
        DeviceStatus.instance.GetFirmwareVersion();
        yield return new WaitForSeconds(0.04f);

        LoadingLogo.instance.UpdateText("Get Device Serial Number");

        //get the serial number
        DeviceStatus.instance.GetDeviceSerial();
        yield return new WaitForSeconds(0.04f);

        LoadingLogo.instance.UpdateText("Get Device Versiom");

        //get the device version
        DeviceStatus.instance.GetDeviceVersion();
        yield return new WaitForSeconds(0.04f);

        LoadingLogo.instance.UpdateText("Get Cartridge Serial Number");

        //get the cartridge serial
        DeviceStatus.instance.GetCartridgeSerial();
        yield return new WaitForSeconds(0.04f);

        LoadingLogo.instance.UpdateText("Get Cartridge Fill Date");

        //get the cartridge fill date
        DeviceStatus.instance.GetCartridgeFillDate();
        yield return new WaitForSeconds(0.04f);

        LoadingLogo.instance.UpdateText("Loading Complete");
        yield return new WaitForSeconds(0.12f);

        MessageQueueManager.Add(new byte[] { 100, 1 });

    }

    public void LoadComplete()
    {
        // The shown name is a fixed prefix plus version and serial, so version "3" and serial
        // "1001" give the prefix followed by "-3-1001".
        deviceNameTF.text = "ION2-" + DeviceStatus.instance.deviceVersion + "-" + DeviceStatus.instance.deviceSerial;
        firmwareVersionTF.text = DeviceStatus.instance.firmwareVersion;
        ionSerialTF.text = DeviceStatus.instance.deviceSerial;
        cartridgeSerialTF.text = DeviceStatus.instance.cartridgeSerial;
        catridgeFillDateTF.text = DeviceStatus.instance.cartridgeFillDate;
        deviceVersionTF.text = DeviceStatus.instance.deviceVersion;
        LoadingLogo.instance.HideBg();
        LoadingLogo.instance.KillLoading();
    }

    public void OnSubmit()
    {
        LoadingLogo.instance.HideBg();
        LoadingLogo.instance.KillLoading();
    }

    public void Submit()
    {
        LoadingLogo.instance.ShowBG();
        LoadingLogo.instance.ShowText();
        LoadingLogo.instance.PlayFlashTriWhiteLoop();
        LoadingLogo.instance.UpdateText("Updating General...");
        StartCoroutine(SubmitTrhead());
    }

    IEnumerator SubmitTrhead()
    {
        yield return new WaitForSeconds(0.5f);

        bool update = false;

        // Each field is compared with the value DeviceStatus last held and is sent only if it
        // differs; unchanged fields send nothing.
        if (ionSerialTF.text != DeviceStatus.instance.deviceSerial)
        {
            update = true;
            DeviceStatus.instance.SetDeviceSerial(ionSerialTF.text);
        }
        if (cartridgeSerialTF.text != DeviceStatus.instance.cartridgeSerial)
        {
            update = true;
            DeviceStatus.instance.SetCartridgeSerial(cartridgeSerialTF.text);
        }
        if (catridgeFillDateTF.text != DeviceStatus.instance.cartridgeFillDate)
        {
            update = true;
            DeviceStatus.instance.SetCartridgeFillDate(catridgeFillDateTF.text);
        }

        if (deviceVersionTF.text != DeviceStatus.instance.deviceVersion)
        {
            update = true;
            DeviceStatus.instance.SetDeviceVersion(deviceVersionTF.text);
        }

        // With nothing changed, this message stays on screen for half a second before the closing
        // message is queued as usual.
        if (!update)
        {
            LoadingLogo.instance.UpdateText("There are no updates!");
            yield return new WaitForSeconds(0.5f);
        }

        // The name is built from the field text rather than from DeviceStatus, so it matches what
        // was just submitted.
        deviceNameTF.text = "ION2-" + deviceVersionTF.text + "-" + ionSerialTF.text;
        MessageQueueManager.Add(new byte[] { 100, 5 });

    }
}
