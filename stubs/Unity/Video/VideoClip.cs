// Stand-in for UnityEngine.Video's VideoClip: the length, size and tracks of a clip (no pictures here).
// An asset file (Resources) writes a clip inline as {"clipName": ..., "m_Length": seconds}.
using System.Runtime.Serialization;

namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
        private string clipName;
        private double m_Length = 10.0;

        public double length
        {
            get => m_Length;
            set => m_Length = value;
        }

        public double frameRate { get; set; } = 30.0;

        public uint width { get; set; } = 1280;

        public uint height { get; set; } = 720;

        public ushort audioTrackCount { get; set; }

        public string originalPath { get; set; } = string.Empty;

        public ulong frameCount => (ulong)(length * frameRate);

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
