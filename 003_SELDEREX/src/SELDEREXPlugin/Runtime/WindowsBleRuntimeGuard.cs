using System;
using UnityEngine;

namespace SELDEREX
{
    /// <summary>Tells whether the native Windows BLE runtime (WinRT, Windows 10+) can run on this host.</summary>
    public static class WindowsBleRuntimeGuard
    {
        public static string DetectionWarning { get; private set; }

        public static bool IsUnsupportedHost(out string reason)
        {
            DetectionWarning = null;
            RuntimePlatform platform = Application.platform;
            if (platform != RuntimePlatform.WindowsPlayer && platform != RuntimePlatform.WindowsEditor)
            {
                reason = "Windows BLE is only available on Windows (platform=" + platform + ").";
                return true;
            }

            if (OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(10))
            {
                reason = "Windows BLE requires Windows 10 or later (" + Environment.OSVersion.VersionString + ").";
                return true;
            }

            reason = null;
            return false;
        }
    }
}
