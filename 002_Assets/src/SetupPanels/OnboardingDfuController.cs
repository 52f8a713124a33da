/*
 * Runs one firmware update at a time. BeginFirmwareUpdate picks the simulated or the real
 * coroutine. The real one downloads the image, records the download outcome to analytics, then
 * hands the bytes to MCUBootDFU. Between BeginDfu and EndDfu the component listens to MCUBootDFU's
 * static events, whose handlers fill the dfu result fields that the coroutine reads once
 * PerformDFU returns.
 */
using System.Collections;
using SELDEREX;
using UnityEngine;

// The desktop onboarding's firmware step for DesktopSetupFlowController: downloads the latest release through
// IONUploadManager, uploads it to the connected device with MCUBootDFU and reports back through the flow's
// firmware callbacks. With the firmware-flow simulation switched on it only plays the phases out.
[DisallowMultipleComponent]
public class OnboardingDfuController : MonoBehaviour
{
    private const string Surface = "desktop_onboarding";

    /// <summary>
    /// Doubles as the busy flag. It is cleared before each callback into the flow, so a callback
    /// that starts another update is not refused as already running.
    /// </summary>
    private Coroutine updateRoutine;
    private DesktopSetupFlowController activeFlow;
    private bool dfuFinished;
    private bool dfuSucceeded;
    private string dfuError;

    public void BeginFirmwareUpdate(DesktopSetupFlowController flow)
    {
        if (flow == null)
        {
            return;
        }

        // A second request while one runs is dropped with only a warning, and the flow passed in
        // gets no callback.
        if (updateRoutine != null)
        {
            Debug.LogWarning("[OnboardingDfuController] A firmware update is already running.");
            return;
        }

        activeFlow = flow;
        // The simulation switch is read once here; changing it mid-run does not switch paths.
        updateRoutine = StartCoroutine(QuariraAppDebugSettings.IsFirmwareUpdateFlowSimulationEnabled
            ? SimulatedUpdateRoutine(flow)
            : FirmwareUpdateRoutine(flow));
    }

    /// <summary>
    /// Stopping mid-run unhooks the DFU events and clears the OTA flag, but the flow is told
    /// nothing about the aborted update.
    /// </summary>
    private void OnDisable()
    {
        if (updateRoutine != null)
        {
            StopCoroutine(updateRoutine);
            updateRoutine = null;
            EndDfu();
        }
    }

    private IEnumerator SimulatedUpdateRoutine(DesktopSetupFlowController flow)
    {
        QuariraAppDebugSettings.LogSimulation(Surface, "download");
        yield return StartCoroutine(QuariraAppDebugSettings.RunProgress(QuariraAppDebugSettings.DownloadDurationSeconds, progress => { }));
        flow.SetState(DesktopSetupState.FirmwareUpdating);
        QuariraAppDebugSettings.LogSimulation(Surface, "install");
        yield return StartCoroutine(QuariraAppDebugSettings.RunProgress(QuariraAppDebugSettings.InstallDurationSeconds, progress => { }));
        updateRoutine = null;
        flow.ShowSimulatedFirmwareUpdateComplete();
    }

    private IEnumerator FirmwareUpdateRoutine(DesktopSetupFlowController flow)
    {
        IONUploadManager uploader = Singleton<IONUploadManager>.Instance;
        byte[] firmware = null;
        string downloadError = null;
        bool alreadyUpToDate = false;
        yield return StartCoroutine(uploader.DownloadLatestFirmwareBytes(
            bytes => firmware = bytes,
            null,
            error => downloadError = error,
            upToDate => alreadyUpToDate = upToDate));

        // Checked before the error, so an up-to-date answer ends the run as complete even when an
        // error string was also reported. It passes false here, whereas a finished DFU passes
        // true.
        if (alreadyUpToDate)
        {
            QuariraAnalyticsService.RecordFirmwareDownloadResult(Surface, "skipped", "already_up_to_date");
            updateRoutine = null;
            flow.ShowFirmwareUpdateComplete(false);
            yield break;
        }

        if (!string.IsNullOrEmpty(downloadError) || firmware == null || firmware.Length == 0)
        {
            Debug.LogWarning("[OnboardingDfuController] Firmware download failed: " + (downloadError ?? "no firmware bytes"));
            // With no error text, an empty or missing payload records empty_payload; any error
            // text records network_or_api_error.
            QuariraAnalyticsService.RecordFirmwareDownloadResult(Surface, "failed", string.IsNullOrEmpty(downloadError) ? "empty_payload" : "network_or_api_error");
            updateRoutine = null;
            flow.ShowFirmwareUpdateFailed();
            yield break;
        }

        QuariraAnalyticsService.RecordFirmwareDownloadResult(Surface, "success", null);
        flow.SetState(DesktopSetupState.FirmwareUpdating);

        // Lookup order is the static Instance, then any MCUBootDFU in the scene, then a new one
        // added to this GameObject, whose Awake claims Instance if it is free.
        MCUBootDFU dfu = MCUBootDFU.Instance != null ? MCUBootDFU.Instance : FindObjectOfType<MCUBootDFU>();
        if (dfu == null)
        {
            dfu = gameObject.AddComponent<MCUBootDFU>();
        }

        // Subscribing before PerformDFU starts means no event raised during the upload is missed.
        BeginDfu();
        yield return StartCoroutine(dfu.PerformDFU(firmware));
        EndDfu();
        updateRoutine = null;

        // Success needs both flags. MCUBootDFU's failure path raises OnDfuFailed and then
        // OnDfuFinished(false), and a run that raises neither leaves dfuFinished false.
        if (dfuFinished && dfuSucceeded)
        {
            flow.ShowFirmwareUpdateComplete(true);
            yield break;
        }

        Debug.LogWarning("[OnboardingDfuController] Firmware update failed: " + (dfuError ?? "DFU did not report completion."));
        // Only this path resets isFirmwareUpdating; EndDfu leaves it as it is.
        if (DeviceStatus.instance != null)
        {
            DeviceStatus.instance.isFirmwareUpdating = false;
        }
        flow.ShowFirmwareUpdateFailed();
    }

    private void BeginDfu()
    {
        // Reset on every run so the previous run's outcome cannot carry into this one.
        dfuFinished = false;
        dfuSucceeded = false;
        dfuError = null;
        MCUBootDFU.OnDfuFinished += HandleDfuFinished;
        MCUBootDFU.OnDfuFailed += HandleDfuFailed;
        MCUBootDFU.OnDfuRestartRequested += HandleDfuRestartRequested;
        if (DeviceStatus.instance != null)
        {
            DeviceStatus.instance.isFirmwareUpdating = true;
        }
        if (ConnectionManager.instance != null)
        {
            ConnectionManager.instance.SetIsDoingOTA(true);
        }
    }

    private void EndDfu()
    {
        MCUBootDFU.OnDfuFinished -= HandleDfuFinished;
        MCUBootDFU.OnDfuFailed -= HandleDfuFailed;
        MCUBootDFU.OnDfuRestartRequested -= HandleDfuRestartRequested;
        if (ConnectionManager.instance != null)
        {
            ConnectionManager.instance.SetIsDoingOTA(false);
        }
    }

    private void HandleDfuFinished(bool success)
    {
        dfuFinished = true;
        dfuSucceeded = success;
    }

    private void HandleDfuFailed(string error)
    {
        dfuError = error;
        dfuSucceeded = false;
    }

    /// <summary>
    /// MCUBootDFU raises this after the new image is confirmed and before the reset command is
    /// sent.
    /// </summary>
    private void HandleDfuRestartRequested()
    {
        if (activeFlow != null)
        {
            activeFlow.NotifyFirmwareRestartExpected();
        }
    }
}
