// Stand-in for UnityEngine's AudioClip (Unity does not run here): a named clip with a length and the samples set on it; nothing is heard.
// An asset file (Resources) writes a clip inline as {"clipName": ..., "m_Length": seconds}.
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private string clipName;
        private float m_Length = 10f;
        private float[] m_Data = new float[0];

        public float length
        {
            get => m_Length;
            set => m_Length = value;
        }

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                length = frequency > 0 ? lengthSamples / (float)frequency : 0f,
                m_Data = new float[lengthSamples * channels],
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, m_Data, offsetSamples * channels, System.Math.Min(data.Length, m_Data.Length - (offsetSamples * channels)));
            return true;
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
