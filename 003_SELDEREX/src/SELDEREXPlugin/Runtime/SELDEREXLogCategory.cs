using System;

namespace SELDEREX
{
    /// <summary>Areas of the SDK whose messages SELDEREXLog can let through.</summary>
    [Flags]
    public enum SELDEREXLogCategory
    {
        None = 0,
        General = 1,
        Connection = 2,
        BLE = 4,
        Serial = 8,
        Messages = 16,
        All = General | Connection | BLE | Serial | Messages,
    }
}
