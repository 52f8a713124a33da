using System;
using UnityEngine;

// One line of a cutscene, how long it shows, and the scent profile (if any) played with it.
[Serializable]
public class TaltelioCutsceneBeat
{
    [SerializeField, TextArea(2, 4)] private string text;
    [SerializeField, Min(0f)] private float seconds = 2f;
    [SerializeField] private string scentProfileId;
    [SerializeField, Range(0f, 1f)] private float scentIntensity = 1f;

    public string Text { get { return text; } }
    public float Seconds { get { return seconds; } }
    public string ScentProfileId { get { return scentProfileId; } }
    public float ScentIntensity { get { return scentIntensity; } }
}
