namespace Quarira.QA
{
    /// <summary>
    /// The state of a running or finished QA operation, as operation_status reports it.
    /// </summary>
    public sealed class UnityQaOperationStatus
    {
        public string operationId;
        public string kind;
        public bool isDone;
        public bool success;
        public string message;
        public float timeoutSeconds;
        public float pollIntervalSeconds;
        public double elapsedSeconds;
        public object data;
        public UnityQaActionResult result;
        public UnityQaElement element;
    }
}
