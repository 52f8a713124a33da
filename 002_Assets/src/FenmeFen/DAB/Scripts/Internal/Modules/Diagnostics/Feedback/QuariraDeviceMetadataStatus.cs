// Outcome of a critical-metadata read (QuariraDeviceMetadataResult.Status).
// Ready is the name some flows compare against for the same state the resolver reports as Success.
public enum QuariraDeviceMetadataStatus {
    Success = 0,
    Ready = Success,
    Timeout = 1,
    Disconnected = 2,
    Unavailable = 3
}
