namespace Quarira.QA
{
    /// <summary>
    /// The answer to one QA command: whether it succeeded, a message for the automation client, the element it acted on
    /// and any extra data (an operation status, a capture summary, an earlier result).
    /// </summary>
    public sealed class UnityQaActionResult
    {
        public bool success;
        public string message;
        public UnityQaElement element;
        public object data;

        public static UnityQaActionResult Ok(string message, UnityQaElement element, object data)
        {
            return new UnityQaActionResult { success = true, message = message, element = element, data = data };
        }

        public static UnityQaActionResult Fail(string message, UnityQaElement element, object data)
        {
            return new UnityQaActionResult { success = false, message = message, element = element, data = data };
        }
    }
}
