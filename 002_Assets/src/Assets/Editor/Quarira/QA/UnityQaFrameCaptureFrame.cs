using System;

namespace Quarira.QA
{
    /// <summary>
    /// One captured PNG frame as the manifest lists it.
    /// </summary>
    [Serializable]
    public sealed class UnityQaFrameCaptureFrame
    {
        public int sequence;
        public int unityFrame;
        public int elapsedMilliseconds;
        public string fileName;
        public int byteCount;
    }
}
