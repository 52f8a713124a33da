// Stand-in for UnityEngine's AudioClip (Unity does not run here): a named clip with a length; no samples.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; set; } = 10f;
    }
}
