// Stand-in for UnityEngine.Video's VideoClip: the length, size and tracks of a clip (no pictures here).
namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
        public double length { get; set; } = 10.0;

        public double frameRate { get; set; } = 30.0;

        public uint width { get; set; } = 1280;

        public uint height { get; set; } = 720;

        public ushort audioTrackCount { get; set; }

        public string originalPath { get; set; } = string.Empty;

        public ulong frameCount => (ulong)(length * frameRate);
    }
}
