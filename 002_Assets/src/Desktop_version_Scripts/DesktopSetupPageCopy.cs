using System;

/// <summary>
/// Title and description shown for one desktop setup page (DesktopSetupFlowController.copyByState).
/// </summary>
[Serializable]
public class DesktopSetupPageCopy
{
    public DesktopSetupState state;
    public string mainTitle;
    public string mainDescription;
}
