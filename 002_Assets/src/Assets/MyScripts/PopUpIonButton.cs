/*
 * Labels a button with one trimmed device name and, on Connect, hands that name to the
 * IntroAnimation on the Screen_Intro object.
 */
using UnityEngine;
using TMPro;

public class PopUpIonButton : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI text;

    private string deviceName;

    public void Init(string str)
    {
        deviceName = str.Trim();
        text.text = deviceName;
    }

    public void Connect()
    {
        GameObject.Find("Screen_Intro").GetComponent<IntroAnimation>().HandleMultipleIonButton(deviceName);
    }
}
