// Stand-in data: the GATT layout of the simulated ION device (UUIDs written as WinBLEManager formats them: lower case, in braces).
namespace Quarira.Stubs.Device
{
    public static class IonGatt
    {
        public const string IonService = "{6e400001-b5a3-f393-e0a9-e50e24dcca9e}";
        public const string WriteCharacteristic = "{6e400002-b5a3-f393-e0a9-e50e24dcca9e}";
        public const string DataCharacteristic = "{6e400003-b5a3-f393-e0a9-e50e24dcca9e}";
        public const string ReadyCharacteristic = "{6e400005-b5a3-f393-e0a9-e50e24dcca9e}";
        public const string ErrorCharacteristic = "{6e400006-b5a3-f393-e0a9-e50e24dcca9e}";
        public const string BatteryService = "{0000180f-0000-1000-8000-00805f9b34fb}";
        public const string BatteryLevelCharacteristic = "{00002a19-0000-1000-8000-00805f9b34fb}";
        public const string SmpService = "{8d53dc1d-1db7-4cd3-868b-8a527460aa84}";
        public const string SmpCharacteristic = "{da2e7828-fbce-4e01-ae9e-261174997c48}";

        /// <summary>Lower case with braces, so "6E400001-..." and "{6e400001-...}" compare equal.</summary>
        public static string Normalize(string uuid)
        {
            if (string.IsNullOrWhiteSpace(uuid))
            {
                return string.Empty;
            }

            string trimmed = uuid.Trim().Trim('{', '}').ToLowerInvariant();
            return "{" + trimmed + "}";
        }
    }
}
