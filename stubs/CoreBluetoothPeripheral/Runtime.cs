// Stand-in for the CoreBluetoothPeripheral plug-in's Runtime class (iOS BLE peripheral): imported with "using static"; nothing in it is used.
namespace CoreBluetoothPeripheral
{
    public static class Runtime
    {
    }
}
