/*
 * Represents one tube row: Init shows that tube's name and frequency from DeviceStatus, and
 * SetValue overwrites the editable text.
 */
using SELDEREX;
using TMPro;
using UnityEngine;

public class MfgFrequency_UI : MonoBehaviour
{
    public TextMeshProUGUI scentName;
    public TMP_InputField valueTF;
    int tube;

    public void Init(int i)
    {
        scentName.text = DeviceStatus.instance.tubeData[i].name;
        valueTF.text = DeviceStatus.instance.tubeData[i].frequency.ToString();
        tube = i;
    }

    public void SetValue(string value)
    {
        valueTF.text = value;
    }

}
