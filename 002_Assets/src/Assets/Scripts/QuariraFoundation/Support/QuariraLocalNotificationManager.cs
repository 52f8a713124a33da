using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Notifications the app raises itself, put into the shared notification inbox:
/// device errors reported by the firmware and the result of firmware update
/// checks (QuariraLocalNotificationManager.FirmwareCheck.cs). A device error's
/// item id is QuariraDeviceErrorCatalog.NotificationEventIdPrefix followed by the
/// code in hexadecimal, the form TryParseNotificationErrorCode reads back when
/// the user asks for support from that notification.
/// </summary>
public static partial class QuariraLocalNotificationManager
{
    private const string NotificationsEnabledKey = "quarira_preferences_notifications_enabled";
    private const string ScentEmptyOrExpiredNotificationsEnabledKey = "quarira_preferences_scent_empty_or_expired_notifications_enabled";

    public static string BuildDeviceErrorNotificationId(int code)
    {
        return QuariraDeviceErrorCatalog.NotificationEventIdPrefix + code.ToString("X", CultureInfo.InvariantCulture);
    }

    /// <summary>Puts a device error into the inbox; codes that are not errors (light sleep) are ignored.</summary>
    public static QuariraNotificationInboxItem ReportDeviceError(int code, string surface = "")
    {
        if (!QuariraDeviceErrorCatalog.IsReportable(code))
        {
            return null;
        }

        QuariraNotificationInboxService inbox = QuariraNotificationInboxService.EnsureInstance();
        if (inbox == null)
        {
            return null;
        }

        QuariraDeviceErrorDefinition definition = QuariraDeviceErrorCatalog.GetOrCreateUnknown(code);
        bool alertsEnabled = IsPreferenceEnabled(definition.IsDepletedChannel
            ? ScentEmptyOrExpiredNotificationsEnabledKey
            : NotificationsEnabledKey);
        QuariraNotificationInboxItem item = new QuariraNotificationInboxItem
        {
            Id = BuildDeviceErrorNotificationId(code),
            Title = definition.BuildNotificationTitle(),
            Body = definition.BuildNotificationBody(),
            LinkText = definition.ActionLabel,
            Category = definition.IsDepletedChannel ? "scent_empty_or_expired" : "device_error",
            Severity = definition.Severity,
            Surface = surface ?? string.Empty,
            DeepLink = definition.DeepLink,
            Source = QuariraNotificationInboxService.LocalSource,
            CreatedUtcTicks = DateTime.UtcNow.Ticks,
            NativeAlertEligible = alertsEnabled,
            ToastEligible = alertsEnabled && definition.ToastEligible
        };

        QuariraNotificationInboxItem existing = inbox.Find(item.Id);
        if (existing != null && !existing.IsDismissed)
        {
            // Still listed from an earlier report: keep its time so a repeated status does not re-raise it.
            item.CreatedUtcTicks = existing.CreatedUtcTicks;
        }
        else if (existing != null)
        {
            inbox.Remove(existing.Id);
        }

        inbox.AddOrUpdate(item);
        return item;
    }

    /// <summary>Removes a device error's item once the device no longer reports it.</summary>
    public static bool ClearDeviceError(int code)
    {
        QuariraNotificationInboxService inbox = QuariraNotificationInboxService.Instance;
        return inbox != null && inbox.Remove(BuildDeviceErrorNotificationId(code));
    }

    /// <summary>A new error status from the device (one code a byte): each code raised, each code gone cleared.</summary>
    public static void ReportDeviceErrorStatus(byte[] previous, byte[] current)
    {
        foreach (byte code in previous ?? Array.Empty<byte>())
        {
            if (Array.IndexOf(current ?? Array.Empty<byte>(), code) < 0)
            {
                ClearDeviceError(code);
            }
        }

        foreach (byte code in current ?? Array.Empty<byte>())
        {
            ReportDeviceError(code);
        }
    }

    private static bool IsPreferenceEnabled(string key)
    {
        return PlayerPrefs.GetInt(key, 1) == 1;
    }
}
