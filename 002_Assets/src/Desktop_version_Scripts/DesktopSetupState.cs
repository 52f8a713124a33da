/// <summary>
/// Pages of the desktop setup flow (DesktopSetupFlowController). Serialized in
/// scenes (initialState, stateAfterUpToDate, nextStateAfterUpdateCheck, copyByState).
/// ConnectPrompt and LatestFirmwareCheck are only compared, never set: they are the
/// names some parts use for the Base connect page and the CheckingForUpdates page.
/// </summary>
public enum DesktopSetupState
{
    Base = 0,
    ConnectPrompt = Base,
    Connecting = 1,
    Connected = 2,
    Personalize = 3,
    Permissions = 4,
    Failure = 5,
    NoNetwork = 6,
    CheckingForUpdates = 7,
    LatestFirmwareCheck = CheckingForUpdates,
    FirmwareUpdateAvailable = 8,
    FirmwareUpdateAvailableSerial = 9,
    FirmwareDownloading = 10,
    FirmwareUpdating = 11,
    FirmwareUpdateFailed = 12,
    FirmwareUpdateComplete = 13,
    FirmwareRestarting = 14,
    QuariraConnected = 15,
    AssemblyVideoTutorial = 16,
    AssemblyVideoPressPlay = 17,
    AssemblyVideoPlaying = 18,
    AssemblyRecommendations = 19,
    CalibrationIntro = 20,
    CalibrationPositioning = 21,
    CalibrationIntensity = 22
}
