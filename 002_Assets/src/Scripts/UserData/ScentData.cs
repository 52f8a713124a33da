/*
 * Editor-creatable asset storing a named scent's SavedFormula with its intensity, duration and
 * timestamp.
 */
using SELDEREX.Data;
using UnityEngine;

[CreateAssetMenu(fileName = "ScentData", menuName = "ScriptableObjects/ScentData", order = 1)]
public class ScentData : ScriptableObject
{
    public string ScentName;
    public SavedFormula SavedFormula;
    public float Intensity;
    public float Duration;
    public float Timestamp;
}
