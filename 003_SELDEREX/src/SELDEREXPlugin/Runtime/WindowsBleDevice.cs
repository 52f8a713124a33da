namespace SELDEREX
{
    /// <summary>A BLE device found by the Windows BLE scan (the native reference of a CrossPlatformDevice).</summary>
    public class WindowsBleDevice
    {
        public string deviceId;
        public string deviceName;
        /// <summary>
        /// A 48-bit Bluetooth MAC, held in the low bits of a ulong.
        /// </summary>
        public ulong macAddress;
    }
}
