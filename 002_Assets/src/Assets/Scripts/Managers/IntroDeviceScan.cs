using System.Collections;
using System.Collections.Generic;
using SELDEREX;
using UnityEngine;

/// <summary>
/// Hands the intro's BLE scan on to IntroAnimation while Screen_Intro shows: the ION devices found in the scan window
/// go to ConnectToBle (one name, or the list when several answer), none to NoDevicesFound, and the window ends the scan;
/// every connection to DeviceStatus.Init, the intro's also to HandleConnected; a device that reports no cartridge to ShowNoCartidgePopUP.
/// While Bluetooth is off no window runs: the intro's own pop-up asks to turn it on, and its OK scans again.
/// </summary>
public class IntroDeviceScan : MonoBehaviour
{
    [SerializeField] private IntroAnimation intro;
    [SerializeField] private float scanSeconds = 3f;

    private readonly List<string> found = new List<string>();
    private Coroutine window;

    private void Start()
    {
        ConnectionManager.instance.OnBLEInit.AddListener(OnScanStarted);
        ConnectionManager.instance.OnNewDeviceFound.AddListener(device => found.Add(device.deviceName));
        ConnectionManager.instance.OnBLEConnected.AddListener(() =>
        {
            DeviceStatus.instance.Init();
            if (intro.isActiveAndEnabled)
            {
                intro.HandleConnected();
            }
        });
        QuariraAppManager.Instance.CartridgeRefreshEvent.AddListener(() =>
        {
            if (!QuariraAppManager.Instance.HasCartridgeInserted)
            {
                intro.ShowNoCartidgePopUP();
            }
        });
    }

    private void OnScanStarted()
    {
        if (!intro.isActiveAndEnabled || !ConnectionManager.instance.CheckForBle())
        {
            return;
        }

        if (window != null)
        {
            StopCoroutine(window);
        }

        found.Clear();
        window = StartCoroutine(ScanWindow());
    }

    private IEnumerator ScanWindow()
    {
        yield return new WaitForSeconds(scanSeconds);
        window = null;
        ConnectionManager.instance.StopScan();
        if (found.Count == 0)
        {
            intro.NoDevicesFound();
        }
        else if (found.Count == 1)
        {
            intro.ConnectToBle(found[0]);
        }
        else
        {
            intro.ConnectToBle(new List<string>(found));
        }
    }
}
