namespace SELDEREX
{
    /// <summary>Whether BLE can be used on this host.</summary>
    public enum SELDEREXBleAvailabilityState
    {
        Unknown,
        Available,
    }
}
