/*
 * Holds a serializable notification record whose tick timestamps are exposed as UTC DateTime
 * values, plus an immutable outcome record for an inbox refresh. The outcome is built only through
 * three factory methods that fix its success flag and source label, and only the cloud path
 * reports success.
 */
using System;

[Serializable]
public sealed class QuariraNotificationInboxItem
{
    public string Id;
    public string Title;
    public string Body;
    public string LinkText;
    public string Category;
    public string Severity;
    public string Surface;
    public string DeepLink;
    public string Source;
    public long CreatedUtcTicks;
    public long StartsUtcTicks;
    public long ExpiresUtcTicks;
    public bool PushEligible;
    public bool NativeAlertEligible;
    public bool ToastEligible;
    public bool IsRead;
    public bool IsDismissed;
    public string[] Platforms = Array.Empty<string>();

    public DateTime CreatedUtc => TicksToUtc(CreatedUtcTicks);
    public DateTime StartsUtc => TicksToUtc(StartsUtcTicks);
    public DateTime ExpiresUtc => TicksToUtc(ExpiresUtcTicks);

    /// <summary>
    /// Zero or negative ticks map to DateTime.MinValue, and so do ticks beyond DateTime's range,
    /// where the constructor throws, so the three date properties never throw.
    /// </summary>
    private static DateTime TicksToUtc(long ticks)
    {
        if (ticks <= 0L)
            return DateTime.MinValue;

        try
        {
            return new DateTime(ticks, DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException)
        {
            return DateTime.MinValue;
        }
    }
}

public sealed class QuariraNotificationInboxRefreshResult
{
    private QuariraNotificationInboxRefreshResult(bool success, string source, string details, int itemCount)
    {
        Success = success;
        // Null source or details become empty strings, so readers need no null checks.
        Source = source ?? string.Empty;
        Details = details ?? string.Empty;
        ItemCount = itemCount;
    }

    public bool Success { get; private set; }
    public string Source { get; private set; }
    public string Details { get; private set; }
    public int ItemCount { get; private set; }

    public static QuariraNotificationInboxRefreshResult FromCloud(int itemCount)
    {
        return new QuariraNotificationInboxRefreshResult(true, "cloud_save_custom", string.Empty, itemCount);
    }

    public static QuariraNotificationInboxRefreshResult FromCache(int itemCount, string details)
    {
        // A cache result reports failure even when it holds items: FromCache(5, "offline") gives
        // Success false and ItemCount 5.
        return new QuariraNotificationInboxRefreshResult(false, "local_cache", details, itemCount);
    }

    public static QuariraNotificationInboxRefreshResult EmptyNoop(string details)
    {
        return new QuariraNotificationInboxRefreshResult(false, "noop", details, 0);
    }
}
