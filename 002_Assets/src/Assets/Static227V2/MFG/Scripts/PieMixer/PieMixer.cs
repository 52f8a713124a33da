/*
 * Pie-chart scent mixer: it collects the pie's slice objects, lets the user select one or several,
 * and fills, clears, recolors or scales them. Bulk actions touch the selected slices in
 * multi-select mode and every slice otherwise. A coroutine started by Init sends one burst per
 * BurstUpdateInterval while PlayMixer has turned testing on, turning each tube's sMaxT into a
 * command intensity. Scaling is two-step: InitScale captures the non-empty slices' percents, then
 * each Scale call rescales from that capture.
 */
using SELDEREX;
using SELDEREX.API;
using SELDEREX.Components;
using SELDEREX.Data;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using System;

public class PieMixer : Odorant
{
    public static PieMixer instance;

    [SerializeField] private Image ionButtonImage;
    [SerializeField] private List<GameObject> activeSlices;
    [SerializeField] private List<GameObject> slices;
    [SerializeField] private bool selectMultiple;
    [SerializeField] private GameObject x;

    public List<SlicePercent> slicePercents;

    public OdorantCommand[] odorantCommands;
    [FormerlySerializedAs("odorantConfigs")]
    public OdorAsset[] odorAssets;
    public float BurstUpdateInterval = 0.05f;
    private bool isTesting;
    private bool shouldStop;
    private ushort maxTValue = 25000;
    private int maxValue = 200;
    private float maxTPercent = 0.5f;

    void Start()
    {
        activeSlices = new List<GameObject>();

        // Clicks on the ion button only register where its image alpha is at least 0.5.
        ionButtonImage.alphaHitTestMinimumThreshold = 0.5f;
        instance = this;

        //Load all Slices and Store them in a List
        Transform parentTransform = transform.Find("Slices");
        Debug.Log(parentTransform.childCount);
        for (var i = 0; i < parentTransform.childCount; i++)
        {
            Debug.Log(parentTransform.GetChild(i).name);
            // A child whose name splits on '_' with the number N as its third part contributes its
            // own child named Slice_N.
            var names = parentTransform.GetChild(i).name.Split('_');
            var num = int.Parse(names[2]);
            slices.Add(parentTransform.GetChild(i).Find("Slice_" + num).gameObject);
        }

        Init();
    }

    private void OnEnable()
    {
        Init();
    }

    private void OnDisable()
    {
        StopAllCoroutines();
    }


    public void Init()
    {
        // OnEnable runs before Start, so Init runs twice on first activation; stopping coroutines
        // first keeps only one SmellLoop alive.
        StopAllCoroutines();
        StartCoroutine(SmellLoop());
        odorantCommands = new OdorantCommand[DeviceStatus.instance.tubeData.Length];

        for (int i = 0; i < DeviceStatus.instance.tubeData.Length; i++)
        {
            // One command per tube, built with the constant algorithm and the inherited Intensity;
            // odorAssets is read by the same index as tubeData.
            OdorantCommand = new OdorantCommand(odorAssets[i], OdorantAlgorithm.Constant, Intensity);
            odorantCommands[i] = OdorantCommand;
        }
    }

    public void ToggleSelectMultiple()
    {
        if (selectMultiple)
        {
            selectMultiple = false;
            x.SetActive(false); 
            DeselctAllActiveSlices();
        }
        else if (selectMultiple == false)
        {
            selectMultiple = true;
            x.SetActive(true);
        }
        
    }

    public void FillAll()
    {
        if (selectMultiple)
        {
            foreach (var slice in activeSlices)
            {
                slice.GetComponent<Slice>().Fill();
            }
        }
        else
        {
            foreach (var slice in slices)
            {
                slice.GetComponent<Slice>().Fill();
            }
        }
    }

    public void ClearAll()
    {
        if (selectMultiple)
        {
            foreach (var slice in activeSlices)
            {
                slice.GetComponent<Slice>().Clear();
            }
        }
        else
        {
            foreach (var slice in slices)
            {
                slice.GetComponent<Slice>().Clear();
            }
        }
    }

    public void InitScale()
    {
        slicePercents = new List<SlicePercent>();

        if (selectMultiple)
        {
            foreach (var slice in activeSlices)
            {
                // Only slices above zero are captured, so empty slices stay empty when scaled and
                // the divisions in Scale never see a zero percent.
                if (slice.GetComponent<Slice>().currentPercent > 0)
                {
                    slicePercents.Add(new SlicePercent(slice, slice.GetComponent<Slice>().currentPercent));
                }
            }
        }
        else
        {
            foreach (var slice in slices)
            {
                if (slice.GetComponent<Slice>().currentPercent > 0)
                {
                    slicePercents.Add(new SlicePercent(slice, slice.GetComponent<Slice>().currentPercent));
                }
            }
        }

        Debug.Log("slicePercents: " + slicePercents.Count);
    }

    public void Scale(float percent)
    {
        var scalePercent = percent;
        if (slicePercents == null || slicePercents.Count == 0)
        {
            return;
        }
        // After sorting, the code treats the first entry as the smallest percent and the last as
        // the largest.
        slicePercents.Sort();

        Debug.Log(slicePercents[0].percent);
        Debug.Log(slicePercents[slicePercents.Count - 1].percent);

        if (percent > 0)
        {
            // Growth is capped so the largest slice reaches at most full: percent 0.5 with a
            // largest of 0.6 scales by 1.5 to 0.9, but with 0.8 the factor becomes 1 / 0.8 = 1.25,
            // so it lands at exactly 1.
            if (slicePercents[slicePercents.Count - 1].percent * (percent + 1) > 1)
            {
                scalePercent = 1 / slicePercents[slicePercents.Count - 1].percent;
            }
            else
            {
                scalePercent += 1f;
            }
        }
        else if (percent < 0)
        {
            // Shrinking is capped so the smallest slice keeps 0.1: percent -0.5 gives a factor of
            // 0.5, but a smallest of 0.15 would drop to 0.075, so the factor becomes 0.1 / 0.15,
            // about 0.67.
            percent = 1 + percent;
            if (slicePercents[0].percent * Mathf.Abs(percent) < 0.1f)
            {
                scalePercent = 0.1f / slicePercents[0].percent;
            }
            else
            {
                scalePercent = Mathf.Abs(percent);
            }
        }
        else
        {
            return;
        }

        foreach (var slicePercent in slicePercents)
        {
            // Each scale starts from the captured percent, not the current fill, so repeated Scale
            // calls with the same value give the same result instead of compounding.
            float scale = slicePercent.percent * scalePercent;
            slicePercent.slice.GetComponent<Slice>().Fill(scale);
        }
    }

    public void CreateRandomColor()
    {
        Debug.Log("CreateRandomColor()");
        if (selectMultiple)
        {
            foreach (var slice in activeSlices)
            {
                slice.GetComponent<Slice>().SetRandomColor();
            }
        }
        else
        {
            foreach (var slice in slices)
            {
                slice.GetComponent<Slice>().SetRandomColor();
            }
        }
    }

    public void SetActiveSlice(GameObject slice)
    {
        if (selectMultiple)
        {
            if (!activeSlices.Contains(slice))
            {
                activeSlices.Add(slice);
                slice.GetComponent<Slice>().Select();
            }
        }
        else
        {
            // In single-select mode a new pick replaces the previous selection.
            DeselctAllActiveSlices();
            activeSlices.Add(slice);
            slice.GetComponent<Slice>().Select();
        }
    }

    public void DeselctAllActiveSlices()
    {
        foreach (var activeSlice in activeSlices)
        {
            activeSlice.GetComponent<Slice>().Deselect();
        }

        activeSlices.Clear();
    }

    public void DeselectActiveSlice(GameObject slice)
    {
        activeSlices.Remove(slice);
        slice.GetComponent<Slice>().Deselect();
    }

    public void Clear()
    {
        Debug.Log("Clear()");
    }

    public void PlayMixer()
    {
        Debug.Log("PlayMixer()");
        isTesting = true;
    }

    public void StopMixer()
    {
        Debug.Log("StopMixer()");
        isTesting = false;
    }

    public IEnumerator SmellLoop()
    {
        while (!shouldStop)
        {
            // The loop keeps running while testing is off; it just sends nothing.
            if (isTesting)
            {
                PlayScent();
            }

            yield return new WaitForSeconds(BurstUpdateInterval);
        }
    }

    public void PlayScent()
    {
        for (int i = 0; i < DeviceStatus.instance.tubeData.Length; i++)
        {
            float timestamp = DeviceStatus.instance.tubeData[i].sMaxT;
            // sMaxT over 200 gives a fraction that becomes the 0..255 intensity: 100 gives 0.5,
            // then 127.5, which Convert.ToByte rounds to 128.
            maxTPercent = timestamp/maxValue;
            odorantCommands[i].Intensity = Convert.ToByte(maxTPercent * 255f);
            OdorantManager.instance.AddCommand(odorantCommands[i]);
        }

        ConnectionManager.instance.SendData(SELDEREX.API.MessageTypes.UpdateScents);
        // Clearing after sending makes the next burst start from an empty command list.
        OdorantManager.instance.ClearCommands();
    }
}
