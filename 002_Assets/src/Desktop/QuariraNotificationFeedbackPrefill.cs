/// <summary>
/// What the feedback form starts with when the user asks for support from a
/// device-error notification: the error code and a first line for "what happened".
/// </summary>
public sealed class QuariraNotificationFeedbackPrefill
{
    public QuariraNotificationFeedbackPrefill(int errorCode, string notificationId, string prompt)
    {
        ErrorCode = errorCode;
        NotificationId = notificationId ?? string.Empty;
        Prompt = prompt ?? string.Empty;
    }

    public int ErrorCode { get; private set; }
    public string NotificationId { get; private set; }
    public string Prompt { get; private set; }
}
