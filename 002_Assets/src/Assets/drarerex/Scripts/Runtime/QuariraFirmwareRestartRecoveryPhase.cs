/// <summary>
/// Phase of a QuariraFirmwareRestartRecoverySession. Idle must stay 0: the
/// session's Phase starts at its default and IsActive means "not Idle".
/// </summary>
public enum QuariraFirmwareRestartRecoveryPhase
{
    Idle = 0,
    Reconnecting = 1,
    Validating = 2,
    ReadyForHandoff = 3
}
