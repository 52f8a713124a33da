using System.Collections.Generic;
using UnityEngine;

// A cutscene: lines shown one after another, each for a time, each optionally with a scent cue.
public class TaltelioCutsceneData : ScriptableObject
{
    [SerializeField] private List<TaltelioCutsceneBeat> beats = new List<TaltelioCutsceneBeat>();

    public IReadOnlyList<TaltelioCutsceneBeat> Beats { get { return beats; } }
    public bool HasBeats { get { return beats != null && beats.Count > 0; } }
}
