using System;
using UnityEngine;

namespace SELDEREX
{
    /// <summary>Tells whether the native Windows BLE runtime (BleWinrtDll, WinRT on Windows 10+) can run on this host.</summary>
    public static class WindowsBleRuntimeGuard
    {
        public static string DetectionWarning { get; private set; }

        public static bool IsUnsupportedHost(out string reason)
        {
            DetectionWarning = null;
            if (OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(10))
            {
                reason = "Windows BLE requires Windows 10 or later (" + Environment.OSVersion.VersionString + ").";
                return true;
            }

            try
            {
                // The plug-in answers only where its native library loads.
                BleApi.IsBLESupported();
            }
            catch (Exception error) when (error is DllNotFoundException || error is EntryPointNotFoundException || error is BadImageFormatException)
            {
                reason = "Windows BLE runtime is not available (platform=" + Application.platform + "): " + error.Message;
                return true;
            }

            reason = null;
            return false;
        }
    }
}
