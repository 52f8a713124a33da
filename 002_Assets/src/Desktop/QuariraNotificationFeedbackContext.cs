/// <summary>
/// Hands a device-error notification over to the feedback form: the inbox
/// offers the notification, and the mobile or desktop preferences take the
/// prefill once (TryConsume) when the feedback section opens.
/// </summary>
public static class QuariraNotificationFeedbackContext
{
    private static QuariraNotificationFeedbackPrefill pending;

    public static bool HasPending
    {
        get { return pending != null; }
    }

    /// <summary>Offers the feedback prefill for a device-error notification; false for other notifications.</summary>
    public static bool TryOfferFromNotification(QuariraNotificationInboxItem item)
    {
        int code;
        if (item == null || !QuariraDeviceErrorCatalog.TryParseNotificationErrorCode(item.Id, out code))
        {
            return false;
        }

        QuariraDeviceErrorDefinition definition = QuariraDeviceErrorCatalog.GetOrCreateUnknown(code);
        pending = new QuariraNotificationFeedbackPrefill(
            code,
            item.Id,
            "Quarira reported " + definition.BuildNotificationTitle() + ". ");
        return true;
    }

    public static bool TryConsume(out QuariraNotificationFeedbackPrefill prefill)
    {
        prefill = pending;
        pending = null;
        return prefill != null;
    }
}
