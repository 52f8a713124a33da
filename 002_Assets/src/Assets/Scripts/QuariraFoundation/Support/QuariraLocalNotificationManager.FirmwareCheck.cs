/*
 * Turns a firmware check result into inbox changes; only the UpdateAvailable and UpToDate statuses
 * touch the inbox. It first removes every item whose id has the firmware prefix, except the one
 * for the latest release version. When an update exists, it then adds or refreshes that item with
 * text built from the release and device versions. Alert flags follow a stored preference that
 * counts as on until it is set otherwise.
 */
using System;
using UnityEngine;

/// <summary>
/// Firmware update notifications: an available update becomes one inbox item
/// per release version; an up-to-date result removes them. Failed checks raise
/// nothing (a check that could not run is not news for the inbox).
/// </summary>
public static partial class QuariraLocalNotificationManager
{
    /// <summary>
    /// Item ids are this prefix plus the trimmed release version. The prefix is how older firmware
    /// items are found for removal.
    /// </summary>
    public const string FirmwareUpdateNotificationIdPrefix = "local_firmware_update_";
    private const string UpdateAvailableNotificationsEnabledKey = "quarira_preferences_update_available_notifications_enabled";

    public static void ReportFirmwareCheckResult(QuariraFirmwareCheckResult result, string surface)
    {
        if (result == null)
        {
            return;
        }

        // Other statuses are only logged, so items left by an earlier successful check stay in the
        // inbox.
        if (result.Status != QuariraFirmwareCheckStatus.UpdateAvailable &&
            result.Status != QuariraFirmwareCheckStatus.UpToDate)
        {
            Debug.Log("[QuariraLocalNotificationManager] Firmware check from " + (surface ?? "unknown") +
                      " ended with " + result.Status + "; no notification.");
            return;
        }

        QuariraNotificationInboxService inbox = QuariraNotificationInboxService.EnsureInstance();
        if (inbox == null)
        {
            return;
        }

        string latestVersion = result.LatestRelease != null && !string.IsNullOrWhiteSpace(result.LatestRelease.version)
            ? result.LatestRelease.version.Trim()
            : string.Empty;
        // A null keepId matches no id, so an up-to-date result removes every firmware item.
        string keepId = result.HasUpdate ? FirmwareUpdateNotificationIdPrefix + latestVersion : null;
        // Walks backwards because Remove shrinks Items while the loop runs. Example: items for 1.2
        // and 1.3 with an update to 1.3 keep only "local_firmware_update_1.3".
        for (int i = inbox.Items.Count - 1; i >= 0; i--)
        {
            string id = inbox.Items[i].Id;
            if (id.StartsWith(FirmwareUpdateNotificationIdPrefix, StringComparison.Ordinal) && id != keepId)
            {
                inbox.Remove(id);
            }
        }

        if (!result.HasUpdate)
        {
            return;
        }

        // IsPreferenceEnabled defaults to 1, so alerts are on until the user stores 0.
        bool alertsEnabled = IsPreferenceEnabled(UpdateAvailableNotificationsEnabledKey);
        // With no release version, keepId is the bare prefix and the text says "New firmware".
        string versionText = latestVersion.Length > 0 ? "Firmware " + latestVersion : "New firmware";
        string deviceText = string.IsNullOrWhiteSpace(result.DeviceFirmwareVersion)
            ? string.Empty
            : " Your Quarira has " + result.DeviceFirmwareVersion.Trim() + ".";
        // Reusing the earlier item's creation time stops a repeated check from presenting the same
        // update as new.
        QuariraNotificationInboxItem existing = inbox.Find(keepId);
        inbox.AddOrUpdate(new QuariraNotificationInboxItem
        {
            Id = keepId,
            Title = "Firmware update available",
            Body = versionText + " is ready to install." + deviceText +
                   " Keep Quarira connected and powered while it updates.",
            LinkText = "Update firmware",
            Category = "update_available",
            Severity = "info",
            Surface = string.Empty,
            DeepLink = QuariraDeviceErrorCatalog.DeviceSettingsRoute,
            Source = QuariraNotificationInboxService.LocalSource,
            CreatedUtcTicks = existing != null ? existing.CreatedUtcTicks : DateTime.UtcNow.Ticks,
            PushEligible = alertsEnabled,
            NativeAlertEligible = alertsEnabled,
            ToastEligible = alertsEnabled
        });
    }
}
