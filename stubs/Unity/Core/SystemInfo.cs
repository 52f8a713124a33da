// Stand-in for UnityEngine's SystemInfo (Unity does not run here): the machine this runs on; the device id is stable per data folder.
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier =>
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Application.persistentDataPath))).ToLowerInvariant();

        public static string deviceModel => RuntimeInformation.OSArchitecture + " " + Environment.MachineName;

        public static string deviceName => Environment.MachineName;

        public static string operatingSystem => RuntimeInformation.OSDescription;
    }
}
