using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// A scent placed on the scent timeline: its TimedOdor, its place and width on the track, and its label.
public class ScentBlock : MonoBehaviour
{
    public TimedOdor timedOdor;

    [SerializeField] private TMP_Text nameText;
    [SerializeField] private Image background;

    public void CreatedOdor(string odorName, SavedFormula formula, float intensity, float duration, float timeStamp)
    {
        timedOdor = new TimedOdor { odorName = odorName, formula = formula, intensity = intensity, duration = duration, timeStamp = timeStamp };
        ChangeHueBasedOnFormula();
    }

    public void SetPositionAndWidth(float x, float width)
    {
        RectTransform rectTransform = GetComponent<RectTransform>();
        rectTransform.anchoredPosition = new Vector2(x, rectTransform.anchoredPosition.y);
        rectTransform.sizeDelta = new Vector2(width, rectTransform.sizeDelta.y);
    }

    public void SetName(string odorName)
    {
        timedOdor.odorName = odorName;
        nameText.text = odorName;
    }

    public void SetDuration(int duration)
    {
        timedOdor.duration = duration;
    }

    public float GetTimeStamp()
    {
        return timedOdor.timeStamp;
    }

    public float GetDuration()
    {
        return timedOdor.duration;
    }

    public float GetIntensity()
    {
        return timedOdor.intensity;
    }

    // One hue per formula name, so blocks of the same scent share a colour.
    public void ChangeHueBasedOnFormula()
    {
        string formulaName = timedOdor.formula != null ? timedOdor.formula.name : timedOdor.odorName;
        int hash = 0;
        foreach (char c in formulaName ?? string.Empty)
        {
            hash = hash * 31 + c;
        }

        background.color = Color.HSVToRGB((hash & 0xFFFF) / 65535f, 0.5f, 0.9f);
    }

    // Sends one burst of the block's formula to the device.
    public void PlayScent()
    {
        ScentPlaybackManager manager = Singleton<ScentPlaybackManager>.Instance;
        manager.PlayScentPreview(timedOdor.formula, manager.BurstUpdateInterval);
    }
}
