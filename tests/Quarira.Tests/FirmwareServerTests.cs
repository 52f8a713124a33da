/*
 * Tests the upload manager's release check and download directly, without a host session: the
 * manager is added to a new GameObject and its coroutines are run to the end by Run.
 * QUARIRA_HTTP_MAP is pointed at the local release server for each test and restored afterwards.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using Quarira.Stubs.Device;
using Quarira.Stubs.Servers;
using UnityEngine;
using Xunit;

namespace Quarira.Tests
{
    // IONUploadManager's firmware update check and download against the local release server, and without a network.
    public class FirmwareServerTests
    {
        [Fact]
        public void NewerReleaseIsFoundAndDownloaded()
        {
            TestWorld.Start();
            string savedMap = Environment.GetEnvironmentVariable("QUARIRA_HTTP_MAP");
            // The using block disposes of the server after the test.
            using (FirmwareReleaseServer server = FirmwareReleaseServer.Start(null))
            {
                try
                {
                    Environment.SetEnvironmentVariable("QUARIRA_HTTP_MAP", server.MapEntry);
                    // DeviceStatus is given the installed device's firmware version, the version
                    // the check compares the release against.
                    new GameObject("DeviceStatus").AddComponent<DeviceStatus>().firmwareVersion = SimulatedIonDevice.Install().FirmwareVersion;
                    IONUploadManager manager = new GameObject("IONUploadManager").AddComponent<IONUploadManager>();
                    bool? hasUpdate = null;
                    string error = null;
                    IONUploadManager.FirmwareReleaseMetadata release = null;
                    Run(manager, manager.CheckLatestFirmwareUpdate(update => hasUpdate = update, e => error = e, r => release = r));
                    Assert.Null(error);
                    Assert.True(hasUpdate);
                    Assert.Equal("v" + FirmwareReleaseServer.DefaultVersion, release.version);

                    byte[] image = null;
                    // The callbacks this test does not use are passed as null.
                    Run(manager, manager.DownloadLatestFirmwareBytes(bytes => image = bytes, null, e => error = e, null));
                    Assert.Null(error);
                    // The downloaded bytes must parse as a simulated firmware image carrying the
                    // served version.
                    Assert.True(SimulatedFirmwareImage.TryRead(image, out string version, out _));
                    Assert.Equal(FirmwareReleaseServer.DefaultVersion, version);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("QUARIRA_HTTP_MAP", savedMap);
                }
            }
        }

        [Fact]
        public void WithoutTheServerTheCheckReportsTheFailure()
        {
            TestWorld.Start();
            string savedMap = Environment.GetEnvironmentVariable("QUARIRA_HTTP_MAP");
            FirmwareReleaseServer server = FirmwareReleaseServer.Start(null);
            // The server is stopped at once so its map entry points at an address where nothing
            // answers.
            server.Stop();
            try
            {
                Environment.SetEnvironmentVariable("QUARIRA_HTTP_MAP", server.MapEntry);
                IONUploadManager manager = new GameObject("IONUploadManager").AddComponent<IONUploadManager>();
                bool? hasUpdate = null;
                string error = null;
                Run(manager, manager.CheckLatestFirmwareUpdate(update => hasUpdate = update, e => error = e));
                Assert.Null(hasUpdate);
                // The whole error message is compared, including the connection failure text.
                Assert.Equal("Failed to fetch latest release info: Cannot connect to destination host", error);
            }
            finally
            {
                Environment.SetEnvironmentVariable("QUARIRA_HTTP_MAP", savedMap);
            }
        }

        // Runs the coroutine on the loop until it ends (the HTTP answers arrive on the real clock).
        private static void Run(MonoBehaviour owner, IEnumerator routine)
        {
            bool done = false;
            // Then wraps the routine so a flag is set after it finishes, including any nested
            // routines it yields.
            owner.StartCoroutine(Then(routine, () => done = true));
            Stopwatch clock = Stopwatch.StartNew();
            // Frames are stepped for at most 20 s of real time, with short sleeps so the HTTP
            // replies can arrive.
            while (!done && clock.Elapsed.TotalSeconds < 20)
            {
                UnityHost.Step();
                Thread.Sleep(2);
            }

            Assert.True(done, "the coroutine did not end");
        }

        private static IEnumerator Then(IEnumerator routine, Action end)
        {
            // Yielding the routine runs it to completion before end is called.
            yield return routine;
            end();
        }
    }
}
