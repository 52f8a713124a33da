/*
 * Is one row of the tMaxT screen: Init fills the name and value from DeviceStatus tube data at
 * index i, and SetValue replaces only the value text.
 */
using TMPro;
using UnityEngine;

public class MfgMaxT_UI : MonoBehaviour
{
    public TextMeshProUGUI scentName;
    public TMP_InputField valueTF;
    private int tube;

    public void Init(int i)
    {
        scentName.text = DeviceStatus.instance.tubeData[i].name;
        valueTF.text = DeviceStatus.instance.tubeData[i].tMaxT.ToString();

        tube = i;
    }

    public void SetValue(string value)
    {
        valueTF.text = value;
    }
}
