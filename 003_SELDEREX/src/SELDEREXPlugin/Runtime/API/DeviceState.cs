namespace SELDEREX.API
{
    /// <summary>
    /// Transport / mode the ConnectionManager works in. The byte value of BLE_STATE and SERIAL_STATE is the
    /// DEVICE_SET_STATE payload that puts the device in that mode (0x00 leaves it). Callers name the same
    /// transport differently; those names are aliases of one value.
    /// </summary>
    public enum DeviceState
    {
        // Native BLE (Windows BLE, or the companion bridge behind it).
        BLE_STATE = 0x01,
        BLE = BLE_STATE,
        BLEInit = BLE_STATE,
        ScanningBLE = BLE_STATE,
        BluetoothMode = BLE_STATE,
        NORMAL = BLE_STATE,
        AUTHENTICATED = BLE_STATE,
        PRODUCT_FAMILY = BLE_STATE,
        UnRegistered = BLE_STATE,
        Pairing = BLE_STATE,
        // DeviceStatus: "test" first sets the device state, then reads the device.
        test = BLE_STATE,

        // USB serial (0x02 is the serial handshake's set-state value).
        SERIAL_STATE = 0x02,
        SERIAL = SERIAL_STATE,
        Serial = SERIAL_STATE,
        SerialMode = SERIAL_STATE,
        UsbConnected = SERIAL_STATE,
        // DeviceStatus: "on" reads the device without setting the state (the serial handshake already did).
        on = SERIAL_STATE,

        // Classic Bluetooth and USB OTG (accepted by Init; no transport behind them here).
        BT_STATE = 0x03,
        OTG_State = 0x04,
    }
}
