/// <summary>
/// Why a serial-only desktop connect attempt failed (selects the failure copy).
/// </summary>
public enum SerialOnlyFailureKind
{
    None = 0,
    NoPortsDetected = 1,
    ConnectionFailed = 2
}
