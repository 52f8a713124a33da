/*
 * Loads, edits and writes the per-tube frequency values on a manufacturing screen. Init starts
 * Loading, which blanks every row and shows the loading overlay. It then requests channel data and
 * then frequency for tubes 0 to 15, 0.04 s apart, and finally queues a message. LoadComplete fills
 * each row from DeviceStatus and removes the overlay. Submit shows the overlay and SubmitTrhead
 * sends each non-empty, in-range value, while OnSubmit removes the overlay.
 */
using DG.Tweening.Plugins.Core.PathCore;
using SELDEREX;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MfgFrequency : MonoBehaviour
{
    /// <summary>
    /// Allowed range for a submitted value, inclusive at both ends; values outside it are not sent.
    /// </summary>
    float maxFrequency = 400000f;
    float minFrequency = 200000f;
    float defaultFrequency = 256000f;

    bool isDefault;
    [SerializeField] GameObject block;
    [SerializeField] GameObject scents;

    [SerializeField] List<GameObject> tMaxTList;
    [SerializeField] TMP_InputField defaultValue;
    public static MfgFrequency instance;

    void Awake()
    {
        instance = this;
    }

    public void Init()
    {
        StartCoroutine(Loading());
    }

    public void LoadComplete()
    {
        for (int i = 0; i < tMaxTList.Count; i++)
        {
            // Each row is given its list position, which becomes its tube index, so list order
            // must match tube order.
            tMaxTList[i].GetComponent<MfgFrequency_UI>().Init(i);
        }
        LoadingLogo.instance.HideBg();
        LoadingLogo.instance.KillLoading();
    }

    public void SetDefault()
    {
        for (int i = 0; i < tMaxTList.Count; i++)
        {
            tMaxTList[i].GetComponent<MfgFrequency_UI>().SetValue(defaultValue.text);
        }
    }

    public void ToggleDefault()
    {
        // isDefault starts false, so the first toggle shows block and hides scents.
        isDefault = !isDefault;
        block.SetActive(isDefault);
        scents.SetActive(!isDefault);
    }

    void ClearData()
    {
        for (int i = 0; i < tMaxTList.Count; i++)
        {
            tMaxTList[i].GetComponent<MfgFrequency_UI>().valueTF.text = "";
            tMaxTList[i].GetComponent<MfgFrequency_UI>().scentName.text = "...";
        }
    }

    IEnumerator Loading()
    {
        ClearData();

        LoadingLogo.instance.ShowBG();
        LoadingLogo.instance.ShowText();
        LoadingLogo.instance.PlayFlashTriWhiteLoop();
        LoadingLogo.instance.UpdateText("Get Frequency Data");

        //get the channel data
        for (int i = 0; i < 16; i++)
        {
            DeviceStatus.instance.GetChannelData(i);
            yield return new WaitForSeconds(0.04f);
        }

        for (int i = 0; i < 16; i++)
        {
            DeviceStatus.instance.GetFreq(i);
            yield return new WaitForSeconds(0.04f);
        }

        LoadingLogo.instance.UpdateText("Loading Complete");
        yield return new WaitForSeconds(0.12f);

        MessageQueueManager.Add(new byte[] { 100, 3 });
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
        LoadingLogo.instance.UpdateText("Updating Scents...");
        StartCoroutine(SubmitTrhead());
    }

    IEnumerator SubmitTrhead()
    {
        yield return new WaitForSeconds(0.5f);

        for (int i = 0; i < tMaxTList.Count; i++)
        {
            MfgFrequency_UI form = tMaxTList[i].GetComponent<MfgFrequency_UI>();
            if (form.valueTF.text != "")
            {
                int count;

                // For example, "256000" parses and lies in range, so it is sent as three bytes for
                // tube i. "500000" or "abc" is not sent, and the field is reset to 256000 on
                // screen only.
                if(int.TryParse(form.valueTF.text, out count) && count >= minFrequency && count <= maxFrequency)
                    ConnectionManager.instance.SendData(API.MessageTypes.SetTubeFreq, i, ByteHelper.ConvertIntTo3Bytes(count), false);
                else
                    form.valueTF.text = defaultFrequency.ToString();
            }
        }

        MessageQueueManager.Add(new byte[] { 100, 7 });
    }
}
