/// <summary>
/// Which device setting a parsed QuariraAppDeviceSettingResponse carries.
/// </summary>
public enum QuariraAppDeviceSettingKind
{
    None = 0,
    LegacyMasterVolume = 1,
    ChannelVolume = 2,
    ChannelMuting = 3,
    LedMode = 4,
    LedBrightness = 5,
    SleepTimeout = 6
}
