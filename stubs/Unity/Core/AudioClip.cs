// Stand-in for UnityEngine's AudioClip (Unity does not run here): a named clip with a length; it holds no samples.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; set; }
    }
}
