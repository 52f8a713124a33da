/*
 * Plain holder for a device's name, id, optional signal strength and untyped native object.
 */
namespace SELDEREX {
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true)] 
    public class CrossPlatformDevice {
        public string deviceName;
        public string deviceId;
        /// <summary>
        /// Nullable, so a device without a strength value can hold null.
        /// </summary>
        public int? signalStrength;
        public object nativeDeviceRef;
    }
}
