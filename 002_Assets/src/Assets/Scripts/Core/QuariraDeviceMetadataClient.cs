/*
 * Carries the outcome of a read-only metadata handshake and tracks nested critical metadata
 * phases. The result's Has flags treat a blank value, or the text "ERROR" in any case, as absent.
 * The coordinator keeps one static count of open phases. Each phase is a disposable scope that
 * increments the count when created and decrements it once when disposed; when the count returns
 * to zero, the end event fires with that scope's source.
 */
using UnityEngine;
using CoreBluetoothPeripheral;
using System.Runtime.InteropServices;
using System; // Needed for Action<...>
using System.Linq; // For Linq queries
using System.Text; // For ASCII encoding
using System.Diagnostics; // Needed for Stopwatch
using static CoreBluetoothPeripheral.Runtime;

/// <summary>
/// Represents the outcome of a read-only Quarira metadata handshake attempt.
/// Optional values are exposed separately from this status.
/// </summary>
public sealed class QuariraDeviceMetadataResult
{
    public QuariraDeviceMetadataStatus Status { get; set; }
    public string Reason { get; set; }
    public string FirmwareVersion { get; set; }
    public string DeviceName { get; set; }
    public string DeviceVersion { get; set; }

    public bool HasFirmwareVersion => IsValidValue(FirmwareVersion);
    public bool HasDeviceName => IsValidValue(DeviceName);
    public bool HasDeviceVersion => IsValidValue(DeviceVersion);

    /// <summary>
    /// For example null, "  " and "error" are invalid, while "1.0.3" is valid.
    /// </summary>
    public static bool IsValidValue(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               !string.Equals(value, "ERROR", StringComparison.OrdinalIgnoreCase);
    }
}

public static class QuariraDeviceBootstrapCoordinator
{
    private static int activeCriticalMetadataPhaseCount;

    public static bool CriticalMetadataInProgress => activeCriticalMetadataPhaseCount > 0;
    public static event Action<string> CriticalMetadataPhaseEnded;

    /// <summary>
    /// The phase stays open until the returned scope is disposed. A scope that is never disposed
    /// leaves CriticalMetadataInProgress true.
    /// </summary>
    public static IDisposable BeginCriticalMetadataPhase(string source)
    {
        return new CriticalMetadataScope(source);
    }

    private sealed class CriticalMetadataScope : IDisposable
    {
        private string source;
        private bool disposed;

        public CriticalMetadataScope(string source)
        {
            this.source = string.IsNullOrWhiteSpace(source) ? "unknown" : source.Trim();
            activeCriticalMetadataPhaseCount += 1;
            UnityEngine.Debug.Log($"[QuariraDeviceBootstrapCoordinator] Critical metadata phase started. source={this.source}, active={activeCriticalMetadataPhaseCount}");
        }

        public void Dispose()
        {
            // Repeated Dispose calls are ignored, so one scope cannot decrement the count twice.
            if (disposed)
                return;

            disposed = true;
            activeCriticalMetadataPhaseCount = Mathf.Max(0, activeCriticalMetadataPhaseCount - 1);
            UnityEngine.Debug.Log($"[QuariraDeviceBootstrapCoordinator] Critical metadata phase ended. source={source}, active={activeCriticalMetadataPhaseCount}");
            // With overlapping phases, only the last one to close raises the event.
            if (activeCriticalMetadataPhaseCount == 0)
                CriticalMetadataPhaseEnded?.Invoke(source);
        }
    }
}
