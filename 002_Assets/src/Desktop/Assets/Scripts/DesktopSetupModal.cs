/// <summary>
/// Modal shown over the desktop setup pages.
/// </summary>
public enum DesktopSetupModal
{
    None = 0,
    BluetoothPrompt = 1,
    NotificationsPrompt = 2
}
