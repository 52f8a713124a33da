/*
 * Edits each tube's scent name and the device's scent pack name, and can reset burst counts. Init
 * runs LoadDataCoroutine, which clears the rows, requests channel data and burst counts for 16
 * channels and then the pack name, and enqueues {100, 2}. LoadComplete fills the rows, builds the
 * pack dropdown from scentPackList and preselects the pack matching DeviceStatus.scentPackName. If
 * no pack matches, it puts that name in the custom field instead. Picking a pack copies its scent
 * names into the rows. Submit runs UpdateCoroutine, which sends the pack name, the changed names
 * and any burst resets, then enqueues {100, 6}.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FlashVT_DropDown;
using SELDEREX;
using TMPro;
using UnityEngine;

[Serializable]
public struct ScentPack
{
    /// <summary>
    /// This is the text listed in the dropdown and compared against the device's pack name.
    /// </summary>
    public string name;
    /// <summary>
    /// Indexed by row, so it needs at least scentList.Count entries, or OnScentPackChange throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public List<string> scents;

    public ScentPack(string name, List<string> scents)
    {
        this.name = name;
        this.scents = scents;
    }
}

public class MfgScentNames : MonoBehaviour
{
    [SerializeField] private List<ScentPack> scentPackList;
    [SerializeField] private List<GameObject> scentList;

    [SerializeField] private GameObject scentPackDropDown;
    [SerializeField] private GameObject scentPackSelectButton;
    [SerializeField] private TMP_InputField customScentPackInput;

    /// <summary>
    /// This is set only by a dropdown change, so it stays null until a pack is picked. It is the
    /// pack name sent when the custom field is empty.
    /// </summary>
    private string activeScentPack;

    /// <summary>
    /// Init does not reset this flag, so a toggled state carries over to the next load of the
    /// screen.
    /// </summary>
    private bool resetBurstCount = false;

    public static MfgScentNames instance;

    private void Awake()
    {
        instance = this;
    }

    public void Init()
    {
        StartCoroutine(LoadDataCoroutine());
    }

    void ClearData()
    {
        for (int i = 0; i < scentList.Count; i++)
        {
            scentList[i].GetComponent<MfgScentName_UI>().SetSentName("...");
        }

        // The custom field is cleared because UpdateCoroutine sends its text in preference to the
        // dropdown choice.
        customScentPackInput.text = "";
    }

    public void LoadComplete()
    {
        int activePackIndex = -1;

        for (int i = 0; i < scentList.Count; i++)
        {
            scentList[i].GetComponent<MfgScentName_UI>().Init(i);
        }

        scentPackSelectButton.GetComponent<DropDownSelection>().OnChange += OnScentPackChange;

        //Init Dropdown
        List<string> scentPacks = new List<string>();
        for (int i = 0; i < scentPackList.Count; i++)
        {
            scentPacks.Add(scentPackList[i].name);

            //Select active scentPack
            if (scentPackList[i].name == DeviceStatus.instance.scentPackName)
            {
                activePackIndex = i;
            }
        }

        if (activePackIndex >= 0)
        {
            scentPackSelectButton.GetComponent<DropDownSelection>().Init(scentPacks, activePackIndex);
        }
        else
        {
            // When no preset matches, the dropdown shows a placeholder. The device's current name
            // goes into the custom field, so submitting unchanged sends that same name back.
            scentPackSelectButton.GetComponent<DropDownSelection>().Init(scentPacks, "Select ScentPack");
            customScentPackInput.text = DeviceStatus.instance.scentPackName;
        }

        LoadingLogo.instance.HideBg();
        LoadingLogo.instance.KillLoading();
    }

    private void OnScentPackChange(string str)
    {
        activeScentPack = str;
        // Picking a preset clears the custom text, so the preset name is the one sent on submit.
        customScentPackInput.text = "";

        foreach (var scentPack in scentPackList)
        {
            if (scentPack.name == str)
            {
                for (var i = 0; i < scentList.Count; i++)
                {
                    scentList[i].GetComponent<MfgScentName_UI>().SetSentName(scentPack.scents[i]);
                }

                // Only the first pack with a matching name is applied.
                return;
            }
        }
    }

    public void ToggleBursts()
    {
        Debug.Log("Toggle Bursts");

        resetBurstCount = !resetBurstCount;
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
        
        StartCoroutine(UpdateCoroutine());
    }

    IEnumerator LoadDataCoroutine()
    {
        ClearData();
        LoadingLogo.instance.ShowBG();
        LoadingLogo.instance.ShowText();
        LoadingLogo.instance.PlayFlashTriWhiteLoop();
        LoadingLogo.instance.UpdateText("Get Scent Data");

        for (int i = 0; i < 16; i++)
        {
            DeviceStatus.instance.GetChannelData(i);

            yield return new WaitForSeconds(0.04f);
        }

        LoadingLogo.instance.UpdateText("Get Burst Counts");
        for (int i = 0; i < 16; i++)
        {
            DeviceStatus.instance.GetBurstCount(i);

            yield return new WaitForSeconds(0.04f);
        }

        LoadingLogo.instance.UpdateText("Get Scent Pack Name");
        DeviceStatus.instance.GetScentPackName();
        yield return new WaitForSeconds(0.04f);

        LoadingLogo.instance.UpdateText("Loading Complete");
        yield return new WaitForSeconds(0.12f);
        
        MessageQueueManager.Add(new byte[] {100, 2});
    }

    IEnumerator UpdateCoroutine()
    {
        yield return new WaitForSeconds(0.5f);

        //Update package type first
        if (customScentPackInput.text != "")
        {
            ConnectionManager.instance.SendData(SELDEREX.API.MessageTypes.Toggle_SetScentPackName, -1, customScentPackInput.text,
                false);
        }
        else
        {
            ConnectionManager.instance.SendData(SELDEREX.API.MessageTypes.Toggle_SetScentPackName, -1, activeScentPack, false);
        }


        for (int i = 0; i < scentList.Count; i++)
        {
            MfgScentName_UI scentName = scentList[i].GetComponent<MfgScentName_UI>();

            // Rows left empty get neither a rename nor a burst reset.
            if (scentName.scentNameTF.text != "")
            {
                // Only changed names are sent. The local tubeData is updated too, so the next
                // comparison sees the new name.
                if (scentName.scentNameTF.text != DeviceStatus.instance.tubeData[i].name)
                {
                    ConnectionManager.instance.SendData(SELDEREX.API.MessageTypes.Toggle_SetChannelName, i,
                        scentName.scentNameTF.text, false);
                    DeviceStatus.instance.tubeData[i].name = scentName.scentNameTF.text;
                }

                if (resetBurstCount)
                {
                    // The device count and the local copy are both zeroed, so the rows show 0
                    // without another request.
                    DeviceStatus.instance.SetBurstCount(i, 0);
                    DeviceStatus.instance.tubeData[i].burstCount = 0;
                }
            }
        }

        if (resetBurstCount)
        {
            DateTime today = DateTime.Today;
            // "d" is the short date pattern of the current culture, so the stored text varies with
            // the device locale.
            string date = today.ToString("d");

            DeviceStatus.instance.SetCartridgeFillDate(date);
        }

        MessageQueueManager.Add(new byte[] {100, 6});
    }
}
