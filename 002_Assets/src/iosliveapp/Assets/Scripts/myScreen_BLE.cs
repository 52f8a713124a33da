using UnityEngine;
using SELDEREX;
using SELDEREX.API;

public class MyScreen_Ble : MyScreen
{
    /// <summary>
    /// Only the parameterless overload is replaced; Init(string) and Init(bool) keep the base
    /// logging.
    /// </summary>
    override public void Init()
    {
        ConnectionManager.instance.CleanIonButtons();
        // Initialize with Styled BLE (new state machine)
        ConnectionManager.instance.Init(DeviceState.PRODUCT_FAMILY, BLEConnectionStyle.Styled);
    }

}
