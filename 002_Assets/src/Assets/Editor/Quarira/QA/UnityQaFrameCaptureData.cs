using System;
using System.Collections.Generic;

namespace Quarira.QA
{
    /// <summary>
    /// A frame-sequence capture: where it is written, what was clicked and cropped, the limits asked for and the frames
    /// taken. Written as the capture folder's manifest.json.
    /// </summary>
    [Serializable]
    public sealed class UnityQaFrameCaptureData
    {
        public string captureId;
        public string folderPath;
        public string manifestPath;
        public string startedAtUtc;
        public string completedAtUtc;
        public string clickTargetPath;
        public string cropTargetPath;
        public string clickMessage;
        public string completionReason;
        public bool clickRequested;
        public bool clickSucceeded;
        public bool cropped;
        public bool deleted;
        public int screenWidth;
        public int screenHeight;
        public UnityQaScreenRect captureRect;
        public float requestedDurationSeconds;
        public int requestedPreRollFrames;
        public int maxFrames;
        public int maxMegabytes;
        public int capturedFrames;
        public long totalBytes;
        public float measuredFramesPerSecond;
        public List<UnityQaFrameCaptureFrame> frames = new List<UnityQaFrameCaptureFrame>();
    }
}
