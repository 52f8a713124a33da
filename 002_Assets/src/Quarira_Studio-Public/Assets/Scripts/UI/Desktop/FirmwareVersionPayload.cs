using System;

/// <summary>
/// Firmware version JSON ({"Version": "..."}) read by DesktopSetupFlowController.ParseFirmwareVersion.
/// </summary>
[Serializable]
public class FirmwareVersionPayload
{
    public string Version;
}
