/*
 * One mixer row ties a value field, a draggable handle and a pie slice together. Its row number
 * comes from the third underscore-separated part of the object's name and selects the scene object
 * named Slice_N, whose color tints the bar and handle. Typing a value, or any code that sets the
 * field's text, goes through UpdateSliceAndHandle, which also writes the device's sMaxT for this
 * row.
 */
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MixerRow : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI scentNameTF;
    [SerializeField]
    private TMP_InputField scentValueIF;
    [SerializeField]
    private MixerHandle mixerHandle;
    [SerializeField]
    private Image bar;
    [SerializeField]
    private Image handle;
    
    private Slice slice;
    private int rowNum;

    [SerializeField]
    private Color color;
    void Start()
    {
        scentValueIF.onValueChanged.AddListener(UpdateSliceAndHandle);
        var names = name.Split('_');
        rowNum = int.Parse(names[2]);
        slice = GameObject.Find("Slice_"+(rowNum)).GetComponent<Slice>();
        color = slice.color;
        bar.color = color;
        handle.color = color;
    }

    public void Init(string scentName)
    {
        scentNameTF.text = scentName;
        UpdateHandle(1);
        UpdateInput(100);
        UpdateSlice(1);
    }

    public void UpdateFromSlice(float percent)
    {
        if (percent < 0)
        {
            percent = 0;
        }
        
        UpdateHandle(Mathf.Clamp(percent, 0, 1));
        UpdateInput(Mathf.Clamp(percent * 100, 0, 100));
    }

    public void UpdateHandle(float percent)
    {
        mixerHandle.UpdatePosition(percent);
    }
    
    public void UpdateInput(float value)
    {
        scentValueIF.text = value.ToString("F2");
    }

    public void UpdateSlice(float value)
    {
        Debug.Log("UpdateSlice from MixerRow");
        slice.SetScalePercent(value);
    }

    public void UpdateSliceAndHandle(string value)
    {
        if (!float.TryParse(value, out var parsedValue))
        {
            return;
        }
        // Input is clamped to 0..100 and scaled against 200: "37.5" gives 0.375 and an sMaxT of
        // 75, "150" gives 1 and 200; non-numeric text returns before any change.
        var percent = Mathf.Clamp(parsedValue, 0, 100) / 100;
        var MAX_T = 200;
        DeviceStatus.instance.SetSMaxT((rowNum), (Mathf.RoundToInt(MAX_T*percent)));
        
        UpdateSlice(percent);
        UpdateHandle(percent);
    }
}
