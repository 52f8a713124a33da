/*
 * Exercises the QA runtime operation runner against the Desktop scene's setup pages: waits,
 * clicks, combined click and wait steps, and frame capture with cleanup. Each test starts a
 * Desktop session on a test-world data folder and starts operations that return at once with an
 * operation id. WaitForDone then steps host frames and polls GetStatus until the operation reports
 * done. The frame capture test also checks the PNG files and manifest written under the capture
 * root, the limits on duration and frame count, and that cleanup removes only capture folders. The
 * last test checks that operations are refused when the host is not in play mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Quarira.Host;
using Quarira.QA;
using UnityEngine;
using Xunit;

namespace Quarira.Tests
{
    // qa: the QA runtime operation runner on the Desktop scene's setup flow (fresh data folder: the connect page).
    public class QaTests
    {
        private const string ConnectButton = "btn - Primary Connect Quarira";
        private const string DetectedDeviceRow = "Container Desktop Detected Device";

        private static HostSession StartDesktop()
        {
            // The test world is set up as a Windows player; the returned data path starts the
            // scene on the connect page.
            string dataPath = TestWorld.Start(RuntimePlatform.WindowsPlayer);
            HostSession session = HostSession.Start(new HostOptions { Scene = "Desktop", DataPath = dataPath }, virtualClock: true);
            session.Run("wait 1");
            return session;
        }

        private static UnityQaTargetSpec Target(string path)
        {
            return new UnityQaTargetSpec { path = path };
        }

        // Polls operation_status as the automation client does, stepping frames, until the operation is done.
        private static UnityQaOperationStatus WaitForDone(UnityQaActionResult started)
        {
            Assert.True(started.success, started.message);
            string id = ((UnityQaOperationStatus)started.data).operationId;
            Stopwatch watch = Stopwatch.StartNew();
            // Real time, up to 20 seconds, with each pass stepping one frame; the final status is
            // re-read after the loop so a timeout fails with the operation's last message.
            while (!UnityQaRuntimeOperationRunner.GetStatus(id).isDone && watch.Elapsed.TotalSeconds < 20)
            {
                UnityHost.Step();
                Thread.Sleep(2);
            }

            UnityQaOperationStatus status = UnityQaRuntimeOperationRunner.GetStatus(id);
            Assert.True(status.isDone, "operation " + id + " did not finish: " + status.message);
            return status;
        }

        [Fact]
        public void WaitUntilClickableSucceedsWhenTheElementAppearsAndWaitUntilVisibleTimesOut()
        {
            HostSession session = StartDesktop();
            try
            {
                // Started before the connect click, so the row does not exist yet and the
                // operation must still be running.
                UnityQaActionResult rowStarted = UnityQaRuntimeOperationRunner.StartWaitUntilClickable(Target(DetectedDeviceRow), false, 15f, 0.1f);
                Assert.False(((UnityQaOperationStatus)rowStarted.data).isDone);
                session.Run("click " + ConnectButton);
                UnityQaOperationStatus row = WaitForDone(rowStarted);
                Assert.True(row.success, row.message);
                // The element path ends with the row's name, which shows the found element is that
                // row.
                Assert.EndsWith("/" + DetectedDeviceRow, row.element.path);
                Assert.True(row.element.screenRect.width > 0f);

                // A 0.5-second timeout on an element that never exists; the finished status keeps
                // the last lookup result in its message.
                UnityQaOperationStatus missing = WaitForDone(UnityQaRuntimeOperationRunner.StartWaitUntilVisible(Target("No Such Element"), 0.5f, 0.1f));
                Assert.False(missing.success);
                Assert.Equal("wait_until_visible", missing.kind);
                Assert.Equal($"Operation '{missing.operationId}' timed out after 0.5 seconds. Last result: No UI element 'No Such Element' exists.", missing.message);
                // Ids are "qa-", fourteen digits, a dash, then a number.
                Assert.Matches(@"^qa-\d{14}-\d+$", missing.operationId);
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void ClickWhenReadyAndClickAndWaitVisibleMoveThroughTheSetupPages()
        {
            HostSession session = StartDesktop();
            try
            {
                UnityQaOperationStatus connect = WaitForDone(UnityQaRuntimeOperationRunner.StartClickWhenReady(Target(ConnectButton), false, 5f, 0.1f));
                Assert.True(connect.success, connect.message);
                Assert.Contains("Text Title: \"Select your Quarira\"", HostSession.Screen());

                // The first detected row is the USB port of the device; picking it leads to the naming page.
                UnityQaOperationStatus row = WaitForDone(UnityQaRuntimeOperationRunner.StartWaitUntilClickable(Target(DetectedDeviceRow), false, 15f, 0.1f));
                Assert.True(row.success, row.message);
                UnityQaOperationStatus named = WaitForDone(UnityQaRuntimeOperationRunner.StartClickAndWaitVisible(Target(DetectedDeviceRow), Target("fld - Name Device"), false, 15f, 0.1f));
                Assert.True(named.success, named.message);
                Assert.Contains("Text Title: \"Let’s personalize your Quarira\"", HostSession.Screen());

                // A disabled or missing click target fails at once with the driver's reason.
                UnityQaActionResult gone = UnityQaRuntimeOperationRunner.StartClickAndWaitVisible(Target("No Such Button"), Target("fld - Name Device"), false, 1f, 0.1f);
                Assert.False(gone.success);
                Assert.Equal("Click step failed.", gone.message);
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void FrameCaptureWritesPngFramesAndAManifestInsideTheCaptureRootAndCleanupRemovesOnlyThem()
        {
            HostSession session = StartDesktop();
            try
            {
                string outside = Path.Combine(Application.persistentDataPath, "keep.txt");
                // A file in the persistent data folder outside the capture root, used at the end
                // to show that cleanup leaves it alone.
                File.WriteAllText(outside, "not a capture");

                // Cropped to the connect button (100x100 here) with 4 px padding; the click comes after two frames.
                UnityQaActionResult started = UnityQaRuntimeOperationRunner.StartFrameCapture(Target(ConnectButton), Target(ConnectButton), false, 0.1f, 2, 5, 4, 1);
                var running = (UnityQaOperationStatus)started.data;
                Assert.False(running.isDone);
                // Deleting a capture that is still running is refused by name.
                UnityQaActionResult busy = UnityQaRuntimeOperationRunner.CleanupFrameCapture(running.operationId);
                Assert.Equal($"Frame capture '{running.operationId}' is still running and cannot be deleted.", busy.message);

                UnityQaOperationStatus status = WaitForDone(started);
                Assert.True(status.success, status.message);
                var summary = (UnityQaFrameCaptureSummary)status.data;
                Assert.True(summary.clickSucceeded);
                // Five frames were captured against a limit of 5, so the capture stopped on the
                // frame limit.
                Assert.Equal("frame_limit_reached", summary.completionReason);
                Assert.Equal(5, summary.capturedFrames);
                Assert.Contains("Text Title: \"Select your Quarira\"", HostSession.Screen());

                string folder = summary.folderPath;
                Assert.Equal(Path.Combine(UnityQaDriver.GetFrameCaptureRootPath(), running.operationId), folder);
                JObject manifest = JObject.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));
                // 100 px button plus 4 px padding on each side gives 108.
                Assert.Equal(108, manifest["captureRect"].Value<int>("width"));
                JArray frames = (JArray)manifest["frames"];
                Assert.Equal(5, frames.Count);
                long total = 0;
                foreach (JToken frame in frames)
                {
                    string fileName = frame.Value<string>("fileName");
                    Assert.Matches(@"^frame-\d{4}-unity-\d{6}-t\d{6}ms\.png$", fileName);
                    byte[] png = File.ReadAllBytes(Path.Combine(folder, fileName));
                    Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Take(4));
                    // PNG stores the image width as a big-endian 32-bit value in bytes 16 to 19,
                    // inside the IHDR chunk.
                    Assert.Equal(108, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
                    Assert.Equal(png.Length, frame.Value<int>("byteCount"));
                    total += png.Length;
                }

                // The manifest's total must equal the sum of the actual file sizes.
                Assert.Equal(total, manifest.Value<long>("totalBytes"));

                // Asked for more than the limits: clamped to 10 s and 600 frames.
                UnityQaActionResult longCapture = UnityQaRuntimeOperationRunner.StartFrameCapture(null, Target(ConnectButton), false, 60f, 0, 0, 0, 0);
                session.Run("wait 0.1");
                UnityQaOperationStatus progress = UnityQaRuntimeOperationRunner.GetStatus(((UnityQaOperationStatus)longCapture.data).operationId);
                Assert.False(progress.isDone);
                Assert.StartsWith("Captured ", progress.message);
                // After 0.1 seconds the capture is running and has between 1 and 10 frames, and
                // its status message reports progress.
                Assert.InRange(((UnityQaFrameCaptureSummary)progress.data).capturedFrames, 1, 10);
                UnityQaOperationStatus whole = WaitForDone(longCapture);
                JObject wholeManifest = JObject.Parse(File.ReadAllText(((UnityQaFrameCaptureSummary)whole.data).manifestPath));
                Assert.Equal(10f, wholeManifest.Value<float>("requestedDurationSeconds"));
                Assert.Equal(600, wholeManifest.Value<int>("maxFrames"));
                Assert.Equal(600, wholeManifest.Value<int>("capturedFrames"));

                UnityQaActionResult removed = UnityQaRuntimeOperationRunner.CleanupFrameCapture(running.operationId);
                Assert.True(removed.success, removed.message);
                Assert.False(Directory.Exists(folder));
                // The status survives deletion and marks the capture as deleted.
                Assert.True(((UnityQaFrameCaptureSummary)UnityQaRuntimeOperationRunner.GetStatus(running.operationId).data).deleted);
                UnityQaActionResult all = UnityQaRuntimeOperationRunner.CleanupAllFrameCaptures();
                // Only the long capture remains, so one folder is removed and the emptied root
                // goes too.
                Assert.Equal("Deleted 1 completed frame capture folder(s).", all.message);
                Assert.False(Directory.Exists(UnityQaDriver.GetFrameCaptureRootPath()));
                // The file outside the root is still there.
                Assert.True(File.Exists(outside));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void OutsidePlayModeTheRunnerRefuses()
        {
            HostSession session = StartDesktop();
            try
            {
                // Turns off play mode; the finally block turns it back on before stopping the
                // session.
                UnityHost.Playing = false;
                UnityQaActionResult wait = UnityQaRuntimeOperationRunner.StartWaitUntilVisible(Target(ConnectButton), 1f, 0.1f);
                Assert.False(wait.success);
                Assert.Equal("wait_until_visible requires Play Mode so Unity can advance frames while waiting.", wait.message);
                UnityQaActionResult capture = UnityQaRuntimeOperationRunner.StartFrameCapture(null, null, false, 1f, 0, 1, 0, 1);
                Assert.Equal("Frame capture requires Play Mode so Unity can advance rendered frames.", capture.message);
                // A refused capture does not create the capture root.
                Assert.False(Directory.Exists(UnityQaDriver.GetFrameCaptureRootPath()));
            }
            finally
            {
                UnityHost.Playing = true;
                session.Stop();
            }
        }
    }
}
