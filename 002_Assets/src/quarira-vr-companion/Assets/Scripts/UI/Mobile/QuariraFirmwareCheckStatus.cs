/// <summary>
/// Outcome of a firmware update check (QuariraFirmwareCheckResult.Status).
/// The consumers switch on NoConnectedDevice (no live connection) and
/// DeviceFirmwareUnavailable (connected, firmware version unreadable).
/// QuariraPreferencesService reports those two states as DeviceOffline
/// (no live connection) and DeviceNotConnected (live connection, no version),
/// and the desktop preferences read "not connected" as DeviceUnavailable, so
/// those names are the same values and every consumer's branch runs.
/// </summary>
public enum QuariraFirmwareCheckStatus
{
    UpToDate = 0,
    UpdateAvailable = 1,
    NoConnectedDevice = 2,
    DeviceOffline = NoConnectedDevice,
    DeviceUnavailable = NoConnectedDevice,
    DeviceFirmwareUnavailable = 3,
    DeviceNotConnected = DeviceFirmwareUnavailable,
    ServiceUnavailable = 4,
    Failed = 5
}
