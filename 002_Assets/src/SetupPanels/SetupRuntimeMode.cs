/// <summary>
/// Why the desktop setup flow runs: the first-run onboarding or the reconnect
/// fallback. The parts of DesktopSetupFlowController name the onboarding mode
/// InitialOnboarding, Onboarding, DesktopOnboarding and FirstRun (set when the
/// flow returns to the onboarding connect start after a firmware update), so
/// those names are one value and each part's onboarding branch runs.
/// </summary>
public enum SetupRuntimeMode
{
    InitialOnboarding = 0,
    Onboarding = InitialOnboarding,
    DesktopOnboarding = InitialOnboarding,
    FirstRun = InitialOnboarding,
    ReconnectFallback = 1
}
