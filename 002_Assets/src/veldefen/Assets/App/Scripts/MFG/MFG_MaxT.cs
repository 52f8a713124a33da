/*
 * Drives the screen that loads, edits and sends a per-tube tMaxT value. Init runs
 * LoadDataCoroutine, which clears the rows, shows the loading overlay, requests channel data and
 * then tMaxT for 16 channels, and finally enqueues the message {100, 4}. LoadComplete fills each
 * row from DeviceStatus tube data and hides the overlay. Submit shows the overlay and runs
 * UpdateCoroutine, which sends every parsable row value and enqueues {100, 8}. OnSubmit hides the
 * overlay again.
 */
using System.Collections;
using System.Collections.Generic;
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MfgMaxT : MonoBehaviour
{
    private bool isDefault = false;

    [SerializeField] GameObject block;
    [SerializeField] private GameObject scents;
    [SerializeField] private List<GameObject> tMaxTList;

    [SerializeField] private TMP_InputField defaultValue;

    public static MfgMaxT instance;

    private void Awake()
    {
        instance = this;
    }

    public void Init()
    {
        StartCoroutine(LoadDataCoroutine());
    }

    public void LoadComplete()
    {
        // The row index doubles as the tube index, so tMaxTList must be ordered by tube and must
        // not be longer than DeviceStatus.instance.tubeData.
        for (int i = 0; i < tMaxTList.Count; i++)
        {
            tMaxTList[i].GetComponent<MfgMaxT_UI>().Init(i);
        }

        LoadingLogo.instance.HideBg();
        LoadingLogo.instance.KillLoading();
    }

    void ClearData()
    {
        for (int i = 0; i < tMaxTList.Count; i++)
        {
            // Rows show an empty value and a "..." name while the data is being requested.
            tMaxTList[i].GetComponent<MfgMaxT_UI>().valueTF.text = "";
            tMaxTList[i].GetComponent<MfgMaxT_UI>().scentName.text = "...";
        }
    }

    public void SetDefault()
    {
        Debug.Log("SetDefault()");
        for (int i = 0; i < tMaxTList.Count; i++)
        {
            // The default text is copied unparsed into every row. A non-numeric default is only
            // dropped later, when UpdateCoroutine fails to parse it.
            tMaxTList[i].GetComponent<MfgMaxT_UI>().SetValue(defaultValue.text);
        }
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
        LoadingLogo.instance.UpdateText("Updating TMaxT...");

        StartCoroutine(UpdateCoroutine());
    }


    IEnumerator LoadDataCoroutine()
    {
        ClearData();
        LoadingLogo.instance.ShowBG();
        LoadingLogo.instance.ShowText();
        LoadingLogo.instance.PlayFlashTriWhiteLoop();
        LoadingLogo.instance.UpdateText("Get tMaxT Data");

        // Both request loops are fixed at 16 channels, whatever tMaxTList.Count is.
        for (int i = 0; i < 16; i++)
        {
            DeviceStatus.instance.GetChannelData(i);
            // There is one request every 0.04 s, so 32 requests plus the final 0.12 s wait take
            // about 1.4 s before the message is enqueued.
            yield return new WaitForSeconds(0.04f);
        }

        for (int i = 0; i < 16; i++)
        {
            DeviceStatus.instance.GetTMaxT(i);
            yield return new WaitForSeconds(0.04f);
        }

        LoadingLogo.instance.UpdateText("Loading Complete");
        yield return new WaitForSeconds(0.12f);
        
        MessageQueueManager.Add(new byte[] {100, 4});
    }

    IEnumerator UpdateCoroutine()
    {
        yield return new WaitForSeconds(0.5f);

        for (int i = 0; i < tMaxTList.Count; i++)
        {
            MfgMaxT_UI mfgMaxT_UI = tMaxTList[i].GetComponent<MfgMaxT_UI>();
            
            // Empty rows are skipped. Text such as "12a" fails TryParse and is skipped silently,
            // so that tube keeps its current device value.
            if (mfgMaxT_UI.valueTF.text != "")
            {
                if (int.TryParse(mfgMaxT_UI.valueTF.text, out int value))
                    DeviceStatus.instance.SetTMaxT(i, value);
            }
        }

        MessageQueueManager.Add(new byte[] {100, 8});
    }
}
