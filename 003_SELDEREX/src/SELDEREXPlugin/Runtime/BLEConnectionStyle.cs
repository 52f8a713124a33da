namespace SELDEREX
{
    /// <summary>How ConnectionManager.Init finds BLE devices.</summary>
    public enum BLEConnectionStyle
    {
        // Scan for advertising ION devices (filtered by the ION service).
        SCAN = 0,
        /// <summary>
        /// These aliases equal SCAN, so a switch may list only one of them, and ToString may print
        /// any alias.
        /// </summary>
        CoreBluetooth = SCAN,
        Styled = SCAN,
        SpatialBroadcast = SCAN,
        ScanningForFirstAvailable = SCAN,
        Auto = SCAN,

        // List devices already paired with the operating system.
        OS = 1,
        /// <summary>
        /// This alias equals OS. A switch cannot have cases for both.
        /// </summary>
        bleplugin = OS,

        // The app drives the connection itself (no scan).
        InApp = 2,
    }
}
