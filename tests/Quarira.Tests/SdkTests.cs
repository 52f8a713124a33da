/*
 * These tests connect the SDK's ConnectionManager to a simulated ION device on a simulated Windows
 * desktop, over BLE and over USB serial. StartSdk installs or removes the device and creates the
 * manager with the companion bridge turned off. ScanForIon and ConnectBle build on it to reach a
 * connected, ready manager. The device runs on real-time threads, so RunUntil steps frames against
 * the real clock until a condition holds. The device's records of received frames, played odors
 * and saved CSV files are then checked against what the manager reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Quarira.Stubs.Device;
using SELDEREX;
using SELDEREX.API;
using SELDEREX.Data;
using UnityEngine;
using Xunit;

namespace Quarira.Tests
{
    // sdk: ConnectionManager over the simulated ION device (BLE through BleApi, USB serial through SerialNative).
    public class SdkTests
    {
        // A Windows desktop with (or without) the simulated device and a ConnectionManager as a scene holds it.
        private static ConnectionManager StartSdk(bool withDevice = true)
        {
            TestWorld.Start(RuntimePlatform.WindowsPlayer, 1440, 900);
            if (withDevice)
            {
                SimulatedIonDevice.Install();
            }
            else
            {
                SimulatedIonDevice.Remove();
            }

            var manager = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
            // The companion bridge is switched off so that connections go straight to native BLE
            // or serial.
            manager.AutoPreferCompanionBridge = false;
            // One step lets the new component's start-up code run before the test uses the
            // manager.
            UnityHost.Step();
            return manager;
        }

        // Steps frames until the condition holds; realPace keeps the virtual clock in step with the device's real-time threads.
        private static bool RunUntil(Func<bool> condition, float seconds = 10f, bool realPace = false)
        {
            // The deadline is in real seconds, not frames. Each pass checks, steps one frame and
            // sleeps 16 ms when realPace is set (about one frame at 60 fps), otherwise 2 ms. The
            // condition is checked once more at the deadline, so a late success still counts.
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end)
            {
                if (condition())
                {
                    return true;
                }

                UnityHost.Step();
                Thread.Sleep(realPace ? 16 : 2);
            }

            return condition();
        }

        private static CrossPlatformDevice ScanForIon(ConnectionManager manager, List<CrossPlatformDevice> found = null)
        {
            found ??= new List<CrossPlatformDevice>();
            // The listener stays on the manager, so each newly found device also goes into the
            // caller's list, which lets a test inspect everything the scan found.
            manager.OnNewDeviceFound.AddListener(found.Add);
            manager.Init(DeviceState.BLE_STATE, BLEConnectionStyle.SCAN);
            string name = SimulatedIonDevice.Current.Name;
            // The ION device is recognised by name, because its id is only known once it has been
            // found.
            Assert.True(RunUntil(() => found.Any(d => d.deviceName == name)), "the ION device was not found");
            return found.First(d => d.deviceName == name);
        }

        private static ConnectionManager ConnectBle()
        {
            ConnectionManager manager = StartSdk();
            // Connecting counts as finished only when the manager both reports a connection and
            // can accept an odor command, so the tests that use it can send at once.
            manager.ConnectToDevice(ScanForIon(manager).nativeDeviceRef);
            Assert.True(RunUntil(() => manager.isConnected && manager.CanAcceptNextOdorCommand), "BLE connect did not finish");
            return manager;
        }

        private static OdorAsset Odor(string name, params (string Odor, int Intensity)[] formula)
        {
            var asset = new OdorAsset();
            asset.odorName = name;
            asset.formulasData = formula.Select(f => new FormulaData(f.Odor, f.Intensity)).ToList();
            return asset;
        }

        [Fact]
        public void BleScanListsTheIonDeviceOnly()
        {
            ConnectionManager manager = StartSdk();
            var found = new List<CrossPlatformDevice>();
            ScanForIon(manager, found);
            // The scan runs two more seconds, so a device reported twice would show up as a second
            // entry.
            RunUntil(() => false, 2f);

            Assert.All(found, d => Assert.True(ConnectionManager.IsSupportedBleDeviceName(d.deviceName), d.deviceName));
            // Every result has a supported BLE name and all of them share one id. Its native
            // reference is the Windows BLE type.
            Assert.Single(found.Select(d => d.deviceId).Distinct());
            Assert.IsType<WindowsBleDevice>(found[0].nativeDeviceRef);
        }

        [Fact]
        public void BleConnectReportsConnectedAndReady()
        {
            ConnectionManager manager = StartSdk();
            bool connected = false;
            manager.OnBLEConnected.AddListener(() => connected = true);
            manager.ConnectToDevice(ScanForIon(manager).nativeDeviceRef);

            Assert.True(RunUntil(() => connected && manager.bIsDeviceReady));
            Assert.True(manager.IsBleConnected);
            Assert.Equal(SELDEREXConnectionTransportMode.NativeBle, manager.GetActiveTransportMode());
            Assert.True(SimulatedIonDevice.Current.IsBleConnected);
        }

        [Fact]
        public void BleConnectToSilentDeviceTimesOut()
        {
            ConnectionManager manager = StartSdk();
            CrossPlatformDevice device = ScanForIon(manager);
            // The device stops answering after the scan, so the connection attempt can only end
            // through the manager's timeout, reported as "ConnectAttemptTimeout". The wait allows
            // up to 40 seconds.
            SimulatedIonDevice.Current.Responsive = false;
            string failure = null;
            manager.OnBLEConnectionAttemptFailed.AddListener(reason => failure = reason);
            manager.ConnectToDevice(device.nativeDeviceRef);

            Assert.True(RunUntil(() => failure != null, 40f));
            Assert.Equal("ConnectAttemptTimeout", failure);
            Assert.False(manager.isConnected);
        }

        [Fact]
        public void BleReconnectsToSavedDeviceById()
        {
            ConnectionManager manager = StartSdk();
            SimulatedIonDevice device = SimulatedIonDevice.Current;

            // Auto-connect is given a stale name, so it has to match by device id, and the active
            // id must be that id.
            Assert.True(manager.BeginBleAutoConnectToDevice(device.BleDeviceId, "saved name that no longer matches"));
            Assert.True(RunUntil(() => manager.isConnected && manager.bIsDeviceReady));
            Assert.Equal(device.BleDeviceId, manager.GetActiveDeviceId());
        }

        [Fact]
        public void SerialAutoConnectFindsSim0AndReportsReadyAndBattery()
        {
            ConnectionManager manager = StartSdk();
            manager.GlobalAutoConnect(allowBleFallback: false);

            // Serial waits at real pace because the simulated port answers on real-time threads.
            // The battery reading may differ from the device's value by at most 1.
            Assert.True(RunUntil(() => manager.IsSerialConnected && manager.bIsDeviceReady && manager.HasBatteryPercent, 15f, realPace: true));
            Assert.Equal("SIM0", manager.GetActiveDeviceId());
            Assert.Equal(SELDEREXConnectionTransportMode.Serial, manager.GetActiveTransportMode());
            Assert.InRange(manager.LastBatteryPercent, SimulatedIonDevice.Current.BatteryPercent - 1, SimulatedIonDevice.Current.BatteryPercent + 1);
            // Frame layout as read here: index 1 holds the message type and index 4 the first
            // payload byte. The device must have received a set-state frame with state 0x02 during
            // connection.
            Assert.Contains(SimulatedIonDevice.Current.ReceivedFrames, f => f[1] == (byte)MessageTypes.DEVICE_SET_STATE && f[4] == 0x02);
        }

        [Fact]
        public void SerialAutoConnectWithoutDeviceFails()
        {
            ConnectionManager manager = StartSdk(withDevice: false);
            string failure = null;
            manager.OnSerialAutoConnectFailed.AddListener(reason => failure = reason);
            manager.GlobalAutoConnect(allowBleFallback: false);

            Assert.True(RunUntil(() => failure != null, 15f, realPace: true));
            // Only supported adapters are probed by default, so any real ports of this machine (none of them CP210x) are passed over.
            Assert.Contains(ConnectionManager.SerialFailureNoSupportedAdapter, failure);
            Assert.False(manager.isConnected);
        }

        [Fact]
        public void PlayOdorReachesTheDeviceAndIsRefusedWhileNotReady()
        {
            ConnectionManager manager = StartSdk();
            SimulatedIonDevice device = SimulatedIonDevice.Current;
            // The odor uses the scent name of channel index 3 at intensity 255; playing it with
            // 200 is expected to reach the device as channel 3 at 200.
            OdorAsset odor = Odor("Test", (device.Channels[3].ScentName, 255));
            // Before any connection, PlayOdor returns false.
            Assert.False(manager.PlayOdor(odor, 200f));

            manager.ConnectToDevice(ScanForIon(manager).nativeDeviceRef);
            Assert.True(RunUntil(() => manager.isConnected && manager.CanAcceptNextOdorCommand));
            Assert.True(manager.PlayOdor(odor, 200f));
            // A second call right after a successful one is refused, because the manager cannot
            // take the next odor command until the first one has been handled. Acceptance
            // returning later is checked at the end.
            Assert.False(manager.PlayOdor(odor, 200f));

            Assert.True(RunUntil(() => device.PlayedOdors.Count > 0));
            Assert.Equal((3, 200), device.PlayedOdors[0]);
            Assert.True(RunUntil(() => manager.CanAcceptNextOdorCommand));
        }

        [Fact]
        public void RequestsAreAnsweredThroughTheQueueOrTimeOut()
        {
            ConnectionManager manager = ConnectBle();
            SimulatedIonDevice device = SimulatedIonDevice.Current;
            byte[] answer = null;
            byte[] timedOut = null;
            // Both listeners are static queue events and are not removed here.
            MessageQueueManager.OnRequestCompleted.AddListener((request, response) => answer = response);
            MessageQueueManager.OnRequestTimedOut.AddListener(request => timedOut = request);

            manager.SendData(MessageTypes.DEVICE_SERIAL_NUMBER_REQUEST);
            Assert.True(RunUntil(() => answer != null));
            Assert.Equal((byte)MessageTypes.DeviceSerialNumber, answer[1]);
            // The response payload starts at index 4 and its length is in byte 2, so those bytes
            // decoded as UTF-8 must equal the device's serial number.
            Assert.Equal(device.SerialNumber, Encoding.UTF8.GetString(answer, 4, answer[2]));

            // With the device silent, the firmware request must end through OnRequestTimedOut
            // within five seconds, and the timed-out request frame carries its own type at index
            // 1.
            device.Responsive = false;
            manager.SendData(MessageTypes.FIRMWARE_VERSION_REQUEST);
            Assert.True(RunUntil(() => timedOut != null, 5f));
            Assert.Equal((byte)MessageTypes.FIRMWARE_VERSION_REQUEST, timedOut[1]);
        }

        [Fact]
        public void DisconnectSendsStateResetAndReportsDisconnected()
        {
            ConnectionManager manager = ConnectBle();
            SimulatedIonDevice device = SimulatedIonDevice.Current;
            bool disconnected = false;
            manager.OnBLEDisconnected.AddListener(() => disconnected = true);
            // Clearing the device's records first means only frames sent by this Disconnect are
            // checked.
            device.ClearRecords();

            manager.Disconnect();

            // The disconnected event and the isConnected flag are checked without waiting, so both
            // must change within the Disconnect call. The reset frame, with state 0x00 at index 4,
            // may arrive later.
            Assert.True(disconnected);
            Assert.False(manager.isConnected);
            Assert.True(RunUntil(() => device.ReceivedFrames.Any(f => f[1] == (byte)MessageTypes.DEVICE_SET_STATE && f[4] == 0x00)));
        }

        [Fact]
        public void CsvUploadSendsOneFilePerAssetAfterEachAcknowledgement()
        {
            ConnectionManager manager = ConnectBle();
            SimulatedIonDevice device = SimulatedIonDevice.Current;
            int acknowledgements = 0;
            SELDEREXMessage.OnCSVCanUpload.AddListener(() => acknowledgements++);

            // Each asset becomes one file of the form "name,odor,intensity,…". Two files and two
            // upload acknowledgements must be seen, and the files must be in asset order.
            manager.CSVMultiUploadStart(new List<OdorAsset>
            {
                Odor("Forest", ("Pine", 200), ("Cedar", 55)),
                Odor("Morning", ("Coffee", 255)),
            });

            Assert.True(RunUntil(() => device.SavedCsvFiles.Count == 2 && acknowledgements == 2));
            Assert.Equal(new[] { "Forest,Pine,200,Cedar,55", "Morning,Coffee,255" }, device.SavedCsvFiles);
        }
    }
}
