using TMPro;
using UnityEngine;
using UnityEngine.UI;

// One step of the timeline's time ruler: a dot, or a time label every few seconds.
public class TimelineDot : MonoBehaviour
{
    [SerializeField] private Image dotImage;
    [SerializeField] private TMP_Text timestampText;

    public void DisplayImage(bool isVisible)
    {
        dotImage.enabled = isVisible;
    }

    public void ShowTimestamp(float seconds)
    {
        timestampText.text = System.TimeSpan.FromSeconds(seconds).ToString(@"m\:ss");
    }
}
