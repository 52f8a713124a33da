/*
 * Turns pointer input on one pie slice into a fill level from 0 to 1. The slice finds its MixerRow
 * from the number in its own name. Each level change scales the fill image and stores
 * currentPercent, and every path except a direct SetScalePercent call also pushes the value to
 * that row. A press registers the slice as active with PieMixer and snaps to one of ten distance
 * steps. Dragging sets the level continuously from the pointer's distance to the slice's pivot.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class Slice : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    /// <summary>
    /// Distances are in the slice's local units: radii at or below innerCircle map to empty, and
    /// maxDist maps to full.
    /// </summary>
    private float innerCircle = 50;
    private float maxDist = 347;
    private int steps = 10;
    private float[] sliceSteps;
    private Image slice;
    [SerializeField]
    Image fill;
    [SerializeField]
    private GameObject selected;
    [SerializeField]
    private GameObject grayed;

    private float timeCount = 0;

    int sliceNum;

    MixerRow mixerRow;

    public bool isActive;

    public Color color;

    public float currentPercent;

    private void Awake()
    {
        // The name must hold an integer after its first underscore, so for example Slice_3 pairs
        // with the object named Mixer_Row_3. Int32.Parse throws otherwise.
        string[] nameSplit = this.name.Split('_');
        sliceNum = Int32.Parse(nameSplit[1]);
        mixerRow = GameObject.Find("Mixer_Row_" + sliceNum).GetComponent<MixerRow>();
        color = fill.color;
    }

    // Start is called before the first frame update
    void Start()
    {

        slice = GetComponent<Image>();

        // Only pixels with an alpha of at least 0.5 take hits, so clicks on the transparent
        // corners of the wedge's rectangle fall through.
        slice.alphaHitTestMinimumThreshold = 0.5f;
        // Each band is (347 - 50) / 10 = 29.7 wide, which gives step limits of 79.7, 109.4 and so
        // on up to 347.
        float breakLength = (maxDist - innerCircle) / steps;
        sliceSteps = new float[steps];

        for (int i = 0; i < steps; i++)
        {
            sliceSteps[i] = ((i + 1) * breakLength) + innerCircle;
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
    }

    public void Select()
    {
        selected.SetActive(true);
        grayed.SetActive(false);
        isActive = true;
    }

    public void Deselect()
    {
        selected.SetActive(false);
        grayed.SetActive(true);
        isActive = false;
    }

    public void DeselecActiveSlice()
    {
        PieMixer.instance.DeselectActiveSlice(this.gameObject);   
    }

    public void Fill()
    {
        float percent = 1;
        fill.GetComponent<RectTransform>().localScale = new Vector2(percent, percent);
        mixerRow.UpdateFromSlice(percent);
        currentPercent = 1;
    }
    public void Fill(float percent)
    {
        SetScalePercent(percent);
        mixerRow.UpdateFromSlice(percent);
        currentPercent = percent;
    }

    /// <summary>
    /// Scales the fill to 0, whereas SetScalePercent(0) would leave it at the 0.15 minimum.
    /// </summary>
    public void Clear()
    {
        float percent = 0;
        fill.GetComponent<RectTransform>().localScale = new Vector2(percent, percent);
        mixerRow.UpdateFromSlice(percent);
        currentPercent = 0;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (eventData.dragging)
        {
            // Recomputes only once more than 0.02 seconds of frame time has built up. OnEndDrag
            // applies the final position, so the last movement is not lost.
            timeCount += Time.deltaTime;
            if (timeCount > 0.02f)
            {
                float distance = PointerDataToRelativePos(eventData);
                SetScaleFine(distance);
                timeCount = 0;
            }
        }
    }
    public void OnEndDrag(PointerEventData eventData)
    {
        float distance = PointerDataToRelativePos(eventData);
        SetScaleFine(distance);
    }
    public void OnPointerDown(PointerEventData eventData)
    {
        PieMixer.instance.SetActiveSlice(this.gameObject);

        float distance = PointerDataToRelativePos(eventData);
        SetScale(distance);
    }

    /// <summary>
    /// Picks the first step limit above the distance and uses its index. For example, distance 100
    /// misses 79.7 but falls under 109.4, giving percent 0.2 and scale 0.32. A distance under 70 in
    /// the first band gives 0, and at 347 or beyond nothing changes.
    /// </summary>
    private void SetScale(float distance)
    {
        float percent = 0;
        float scale = 0;

        for (int i = 0; i < sliceSteps.Length; i++)
        {
            if (distance < sliceSteps[i])
            {
                if (i == 0 && distance < 70)
                {
                    percent = 0f;
                    scale = 0;
                }
                else
                {
                    percent = (i+1) / (float)steps;
                    scale = 0.85f * percent + 0.15f;
                }
                fill.GetComponent<RectTransform>().localScale = new Vector2(scale, scale);
                mixerRow.UpdateFromSlice(percent);
                currentPercent = percent;
                return;
            }
        }
    }

    private void SetScaleFine(float distance)
    {
        float percent = 0;
        // Linear from innerCircle to maxDist: a distance of 198.5 gives 0.5 and a scale of 0.575.
        percent = Mathf.Clamp01((distance - innerCircle) / (maxDist - innerCircle));

        float scale = percent * 0.85f + 0.15f;
        fill.GetComponent<RectTransform>().localScale = new Vector2(scale, scale);
        Debug.Log("Percent:" + percent);
        mixerRow.UpdateFromSlice(percent);
        currentPercent = percent;
    }

    public void SetRandomColor()
    {
        Debug.Log("Slice: SetRandomColor()");
        // The integer Random.Range excludes its top value, so results run from 0 to 99. A result
        // of 0 stays 0, and anything else is raised to at least 0.1.
        int percent = UnityEngine.Random.Range(0, 100);
        float per = 0;
        if (percent != 0)
        {
            per = (float)percent / 100;
            if (per < 0.1f)
            {
                per = 0.1f;
            }
        }
        SetScalePercent(per);
        mixerRow.UpdateFromSlice(per);
    }

    public void SetScalePercent(float percent)
    {
        float scale = 0.85f * percent + 0.15f;
        fill.GetComponent<RectTransform>().localScale = new Vector2(scale, scale);
        currentPercent = percent;
    }

    private float PointerDataToRelativePos(PointerEventData eventData)
    {
        Vector2 localpos;
        Vector2 screenVector = eventData.position;
        // A null camera suits a Screen Space Overlay canvas. The result is the pointer's distance
        // from the slice's pivot in local units.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(GetComponent<RectTransform>(), screenVector, null, out localpos);

        return Vector2.Distance(new Vector2(0, 0), localpos);
    }
}

public class SlicePercent : IComparable<SlicePercent>
{
    public GameObject slice;
    public float percent;

    public SlicePercent(GameObject newSlice, float newPercent)
    {
        slice = newSlice;
        percent = newPercent;
    }

    /// <summary>
    /// Orders by percent ascending, with any instance sorting after null.
    /// </summary>
    public int CompareTo(SlicePercent other)
    {
        if (other == null)
        {
            return 1;
        }

        // Compare the attributes here and return -1, 0, 1.
        if (this.percent > other.percent)
            return 1;
        else if (this.percent == other.percent)
            return 0;
        else
            return -1;
    }
}
