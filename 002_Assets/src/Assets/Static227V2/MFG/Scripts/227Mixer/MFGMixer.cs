/*
 * Drives the mixer's loading sequence and layout. Init starts a coroutine that shows the loading
 * overlay, asks the device for the data of 16 channels 0.04 s apart, then the scent pack name, and
 * finally queues a two-byte message. LoadComplete later fills each mixer row with the matching
 * tube name and removes the overlay.
 */
using SELDEREX;
using System.Collections;
using UnityEngine;

public class MFGMixer : MonoBehaviour
{
    public static MFGMixer instance;

    [SerializeField] private GameObject portrait;
    [SerializeField] private GameObject landscape;

    [SerializeField] private GameObject[] scentRowArray;

    void Awake()
    {
        instance = this;
    }

    public void Init()
    {
        // Although MixerLoop is static, it runs on this component, so disabling this object stops
        // the sequence.
        StartCoroutine(MixerLoop());
    }

    internal static IEnumerator MixerLoop()
    {
        LoadingLogo.instance.ShowBG();
        LoadingLogo.instance.ShowText();
        LoadingLogo.instance.PlayFlashTriWhiteLoop();
        LoadingLogo.instance.UpdateText("Get Scent Data");

        for (int i = 0; i < 16; i++)
        {
            DeviceStatus.instance.GetChannelData(i);
            yield return new WaitForSeconds(0.04f);
        }

        LoadingLogo.instance.UpdateText("Get Scent Pack Name");

        DeviceStatus.instance.GetScentPackName();
        yield return new WaitForSeconds(0.04f);

        LoadingLogo.instance.UpdateText("Loading Complete");
        yield return new WaitForSeconds(0.12f);

        byte[] message = {100,10};
        MessageQueueManager.Add(message);
    }

    public void LoadComplete()
    {
        for (var i = 0; i < scentRowArray.Length; i++) //total row  
        {
            // Rows map to tubeData by index, so tubeData needs at least as many entries as
            // scentRowArray.
            scentRowArray[i].GetComponent<MixerRow>().Init(DeviceStatus.instance.tubeData[i].name);
        }

        LoadingLogo.instance.HideBg();
        LoadingLogo.instance.KillLoading();
    }

    public void ChangeOrientation()
    {
        if (Orientation.instance.isPortrait)
        {
            landscape.SetActive(false);
            portrait.SetActive(true);
        }
        else
        {
            landscape.SetActive(true);
            portrait.SetActive(false);
        }
    }
}
