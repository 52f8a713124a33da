using UnityEngine;

// A scent the case names by id, played through the scent catalog's odor with that key.
public class TaltelioScentProfileData : ScriptableObject
{
    [SerializeField] private string scentProfileId;
    [SerializeField] private string odorKey;
    [SerializeField, Range(0f, 1f)] private float defaultIntensity = 1f;

    public string ScentProfileId { get { return scentProfileId; } }
    public string OdorKey { get { return odorKey; } }
    public float DefaultIntensity { get { return defaultIntensity; } }
}
