// Stand-in for UnityEngine's AudioClip (Unity does not run here): a named clip with a length; it holds no samples.
// An asset file (Resources) writes a clip inline as {"clipName": ..., "m_Length": seconds}.
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private string clipName;
        private float m_Length = 10f;

        public float length
        {
            get => m_Length;
            set => m_Length = value;
        }

        [OnDeserialized]
        private void OnAssetRead(StreamingContext context)
        {
            if (!string.IsNullOrEmpty(clipName))
            {
                name = clipName;
            }
        }
    }
}
