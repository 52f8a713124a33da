/*
 * Sets one input field's text from a given value.
 */
using TMPro;
using UnityEngine;

public class MfgGeneral_UI : MonoBehaviour
{
    [SerializeField] TMP_InputField valueTF;

    public void Init(string value)
    {
        valueTF.text = value;
    }
}
