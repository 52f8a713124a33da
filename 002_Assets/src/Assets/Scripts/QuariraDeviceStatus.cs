/// <summary>
/// Holds the outcome of a firmware check, built only through ForStatus because the constructor is
/// private. Version and error text default to empty strings, and null arguments are also turned
/// into empty strings, so readers of DeviceFirmwareVersion and ErrorMessage need no null check.
/// LatestRelease is stored as given and may be null. The struct below carries one preference change
/// under the same null-to-empty rule for all five of its strings.
/// </summary>
public sealed class QuariraFirmwareCheckResult
{
    private QuariraFirmwareCheckResult(
        QuariraFirmwareCheckStatus status,
        string deviceFirmwareVersion,
        string errorMessage,
        IONUploadManager.FirmwareReleaseMetadata latestRelease)
    {
        Status = status;
        DeviceFirmwareVersion = deviceFirmwareVersion ?? string.Empty;
        ErrorMessage = errorMessage ?? string.Empty;
        LatestRelease = latestRelease;
    }

    public QuariraFirmwareCheckStatus Status { get; private set; }
    public string DeviceFirmwareVersion { get; private set; }
    public string ErrorMessage { get; private set; }
    public IONUploadManager.FirmwareReleaseMetadata LatestRelease { get; private set; }
    /// <summary>
    /// True only for UpdateAvailable; LatestRelease is not checked here, so it may still be null
    /// when this is true.
    /// </summary>
    public bool HasUpdate { get { return Status == QuariraFirmwareCheckStatus.UpdateAvailable; } }

    public static QuariraFirmwareCheckResult ForStatus(
        QuariraFirmwareCheckStatus status,
        string deviceFirmwareVersion = "",
        string errorMessage = "",
        IONUploadManager.FirmwareReleaseMetadata latestRelease = null)
    {
        return new QuariraFirmwareCheckResult(status, deviceFirmwareVersion, errorMessage, latestRelease);
    }
}

public struct QuariraPreferenceChange
{
    public QuariraPreferenceChange(string key, string category, string oldValue, string newValue, string surface)
    {
        Key = key ?? string.Empty;
        Category = category ?? string.Empty;
        OldValue = oldValue ?? string.Empty;
        NewValue = newValue ?? string.Empty;
        Surface = surface ?? string.Empty;
    }

    public string Key { get; private set; }
    public string Category { get; private set; }
    public string OldValue { get; private set; }
    public string NewValue { get; private set; }
    public string Surface { get; private set; }
}
