/*
 * Exercises the app core directly against the simulated device, without the Desktop scene.
 * ConnectBle starts a TestWorld, installs the simulated device, adds a ConnectionManager and runs
 * frames until BLE is connected and ready for odor commands. RunDfu drives MCUBootDFU.PerformDFU
 * as a coroutine and records its static progress, finish, failure and restart events. The catalog
 * test builds an OdorCatalogDatabase and plays a blended odor through the manager. RunUntil is the
 * shared frame loop: it steps frames until the condition holds or the time runs out.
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
using UnityEngine.Events;
using Xunit;

namespace Quarira.Tests
{
    // appcore 1/4: MCUboot firmware upload to the simulated device over BLE, and the scent catalog.
    public class FirmwareAndCatalogTests
    {
        /// <summary>
        /// Finished stays null until OnDfuFinished fires, so RunDfu's wait ends on HasValue; the
        /// other events fill in the failure text and the restart flag.
        /// </summary>
        private sealed class DfuRecord
        {
            public readonly List<float> Progress = new List<float>();
            public bool? Finished;
            public string Failure;
            public bool RestartRequested;
        }

        private static ConnectionManager ConnectBle()
        {
            TestWorld.Start(RuntimePlatform.WindowsPlayer, 1440, 900);
            SimulatedIonDevice device = SimulatedIonDevice.Install();
            var manager = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
            manager.AutoPreferCompanionBridge = false;
            UnityHost.Step();
            // Connects by the device's BLE id and name, then waits until the manager is connected
            // and will accept the next odor command.
            Assert.True(manager.BeginBleAutoConnectToDevice(device.BleDeviceId, device.Name));
            Assert.True(RunUntil(() => manager.isConnected && manager.CanAcceptNextOdorCommand), "BLE connect did not finish");
            return manager;
        }

        /// <summary>
        /// The deadline uses real time, 20 s by default. Each pass steps one frame and sleeps 2 ms,
        /// and the condition's final value is returned so the caller can assert on it.
        /// </summary>
        private static bool RunUntil(Func<bool> condition, float seconds = 20f)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end && !condition())
            {
                UnityHost.Step();
                Thread.Sleep(2);
            }

            return condition();
        }

        // Runs PerformDFU as a coroutine and records the static events until it reports the end.
        private static DfuRecord RunDfu(byte[] image)
        {
            var record = new DfuRecord();
            // The handlers are kept in locals so the same delegates can be removed in finally; the
            // events are static, so handlers left behind would write into a later test's record.
            Action<float> progress = record.Progress.Add;
            Action<bool> finished = ok => record.Finished = ok;
            Action<string> failed = error => record.Failure = error;
            Action restart = () => record.RestartRequested = true;
            MCUBootDFU.OnDfuProgress += progress;
            MCUBootDFU.OnDfuFinished += finished;
            MCUBootDFU.OnDfuFailed += failed;
            MCUBootDFU.OnDfuRestartRequested += restart;
            try
            {
                var dfu = new GameObject("MCUBootDFU").AddComponent<MCUBootDFU>();
                // The new component becomes MCUBootDFU.Instance.
                Assert.Same(dfu, MCUBootDFU.Instance);
                dfu.StartCoroutine(dfu.PerformDFU(image));
                // The upload may take up to 60 s before the test gives up.
                Assert.True(RunUntil(() => record.Finished.HasValue, 60f), "DFU did not finish");
            }
            finally
            {
                MCUBootDFU.OnDfuProgress -= progress;
                MCUBootDFU.OnDfuFinished -= finished;
                MCUBootDFU.OnDfuFailed -= failed;
                MCUBootDFU.OnDfuRestartRequested -= restart;
            }

            return record;
        }

        [Fact]
        public void FirmwareUploadOverBleRestartsDeviceOnNewVersion()
        {
            ConnectionManager manager = ConnectBle();
            SimulatedIonDevice device = SimulatedIonDevice.Current;
            Assert.Equal("3.4.0", device.FirmwareVersion);
            byte[] image = SimulatedFirmwareImage.Build("3.5.1", 20000);

            DfuRecord record = RunDfu(image);

            Assert.True(record.Finished, record.Failure);
            Assert.Null(record.Failure);
            Assert.True(record.RestartRequested);
            Assert.True(record.Progress.Count > 10, "progress was reported " + record.Progress.Count + " times");
            // Progress must never go down: the reported list must equal its own sorted copy, and
            // the last value is 1.
            Assert.Equal(record.Progress.OrderBy(p => p), record.Progress);
            Assert.Equal(1f, record.Progress.Last());
            Assert.Equal(image, device.ReceivedFirmwareImage);
            Assert.Contains("device: received firmware 3.5.1 (20072 bytes)", TestWorld.Printed);

            // After the restart request the device drops the link, and it comes back running the
            // new version.
            Assert.True(RunUntil(() => !manager.isConnected), "the device did not restart");
            Assert.Equal("3.5.1", device.FirmwareVersion);
            Assert.Contains("device: restarted on firmware 3.5.1", TestWorld.Printed);

            // It comes back and reports the new version.
            Assert.True(manager.BeginBleAutoConnectToDevice(device.BleDeviceId, device.Name));
            Assert.True(RunUntil(() => manager.isConnected && manager.CanAcceptNextOdorCommand), "no reconnect after the restart");
            byte[] answer = null;
            UnityAction<byte[], byte[]> completed = (request, response) =>
            {
                // A FirmwareVersion reply is recognised by its type at byte 1 and a length over 4.
                if (response != null && response.Length > 4 && response[1] == (byte)MessageTypes.FirmwareVersion)
                {
                    answer = response;
                }
            };
            MessageQueueManager.OnRequestCompleted.AddListener(completed);
            try
            {
                manager.SendData(MessageTypes.FIRMWARE_VERSION_REQUEST);
                Assert.True(RunUntil(() => answer != null));
                // The version text starts at byte 4, with its length at byte 2; for "3.5.1" that
                // byte must be 5.
                Assert.Equal("3.5.1", Encoding.UTF8.GetString(answer, 4, answer[2]));
            }
            finally
            {
                MessageQueueManager.OnRequestCompleted.RemoveListener(completed);
            }
        }

        [Fact]
        public void UploadOfAnImageTheDeviceRejectsFails()
        {
            ConnectionManager manager = ConnectBle();
            SimulatedIonDevice device = SimulatedIonDevice.Current;
            // 3000 bytes of 'x' are not a firmware image: the device rejects the upload with rc=3,
            // keeps the connection and does not restart.
            byte[] notAnImage = Encoding.ASCII.GetBytes(new string('x', 3000));

            DfuRecord record = RunDfu(notAnImage);

            Assert.False(record.Finished);
            Assert.Contains("rc=3", record.Failure);
            Assert.False(record.RestartRequested);
            Assert.Null(device.ReceivedFirmwareImage);
            Assert.Equal("3.4.0", device.FirmwareVersion);
            Assert.True(manager.isConnected);
            Assert.DoesNotContain(TestWorld.Printed, line => line.StartsWith("device: restarted"));
        }

        [Fact]
        public void CatalogResolvesScentNamesToEntriesAndOdors()
        {
            ConnectionManager manager = ConnectBle();
            SimulatedIonDevice device = SimulatedIonDevice.Current;
            var catalog = new GameObject("Odor Catalog").AddComponent<OdorCatalogDatabase>();

            // The lookup trims the name and ignores case: "  lavender " resolves to the Lavender
            // entry.
            Assert.True(catalog.TryGetEntry("  lavender ", out OdorCatalogDatabase.OdorCatalogEntry entry));
            Assert.Equal("Lavender", entry.OdorKey);
            Assert.Equal("Lavender", entry.OdorAsset.odorName);
            Assert.Equal("Lavender", entry.OdorAsset.formulasData.Single().odor);
            Assert.NotNull(entry.ImageAsset);
            Assert.True(entry.UiBaseColor.a > 0f);
            Assert.True(catalog.TryGetImageAsset("Lavender", out Sprite image) && image != null);
            // An unknown name and a null name both return false.
            Assert.False(catalog.TryGetEntry("Scent 3", out _));
            Assert.False(catalog.TryGetOdorAsset(null, out _));
            // Every scent loaded in the device's channels resolves to an odor asset.
            Assert.All(device.Channels, ch => Assert.True(catalog.TryGetOdorAsset(ch.ScentName, out _), ch.ScentName));
            Assert.True(catalog.Entries.Count(e => !string.IsNullOrWhiteSpace(e.UseInGames)) >= 8);

            // "Sweet" (the calibration and reward scent) is a blend of cartridge odors; the device plays each of them.
            Assert.True(catalog.TryGetOdorAsset("Sweet", out OdorAsset sweet));
            Assert.True(manager.PlayOdor(sweet, 255f));
            // The channel index of each blend component. The indices are compared after sorting,
            // so the order in which the device plays them does not matter.
            int[] expected = new[] { "Vanilla", "Peach", "Cinnamon" }.Select(n => Array.FindIndex(device.Channels, c => c.ScentName == n)).ToArray();
            Assert.True(RunUntil(() => device.PlayedOdors.Count >= expected.Length));
            Assert.Equal(expected.OrderBy(c => c), device.PlayedOdors.Select(p => p.Channel).OrderBy(c => c));
        }
    }
}
