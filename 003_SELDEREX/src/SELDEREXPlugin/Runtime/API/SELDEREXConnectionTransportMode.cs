namespace SELDEREX.API
{
    /// <summary>The transport that currently carries the device traffic.</summary>
    public enum SELDEREXConnectionTransportMode
    {
        None = 0,

        // The desktop Companion app's WebSocket bridge.
        CompanionWebSocket = 1,
        WebSocket = CompanionWebSocket,
        COMPANION_BRIDGE_WEBSOCKET = CompanionWebSocket,

        // Native BLE GATT.
        NativeBle = 2,
        Ble = NativeBle,
        BluetoothLE = NativeBle,
        Bluetooth = NativeBle,
        LeGatt = NativeBle,
        HidPreferredWithBleFallback = NativeBle,

        // USB serial.
        Serial = 3,
    }
}
