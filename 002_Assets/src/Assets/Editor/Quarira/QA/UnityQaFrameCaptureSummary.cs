namespace Quarira.QA
{
    /// <summary>
    /// A frame capture's state without its frame list, as operation_status reports it.
    /// </summary>
    public sealed class UnityQaFrameCaptureSummary
    {
        public string captureId;
        public string folderPath;
        public string manifestPath;
        public string completionReason;
        public string clickMessage;
        public bool clickRequested;
        public bool clickSucceeded;
        public bool cropped;
        public bool deleted;
        public int capturedFrames;
        public long totalBytes;
        public float measuredFramesPerSecond;
    }
}
