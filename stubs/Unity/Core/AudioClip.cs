// Stand-in for UnityEngine's AudioClip (Unity does not run here): a named clip of a given length, without samples.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; set; }
    }
}
