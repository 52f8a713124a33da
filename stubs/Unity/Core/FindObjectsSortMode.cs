// Stand-in for UnityEngine's FindObjectsSortMode and FindObjectsInactive (Unity does not run here).
namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }
}
