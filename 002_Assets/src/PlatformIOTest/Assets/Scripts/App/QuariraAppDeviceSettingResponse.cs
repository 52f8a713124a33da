/// <summary>
/// One device-setting response parsed by QuariraAppDeviceSettingsProtocol.TryParseResponse.
/// A struct: the parser starts from default and fills the fields that its kind uses.
/// </summary>
public struct QuariraAppDeviceSettingResponse
{
    public QuariraAppDeviceSettingKind Kind;
    public int IntValue;
    public int ChannelIndex;
    public bool BoolValue;
    public bool[] ChannelMuting;
}
