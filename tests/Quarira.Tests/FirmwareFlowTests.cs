/*
 * End-to-end tests of the firmware check, download and install flows on the mobile and desktop
 * scenes, and of the Preferences check service on its own, against a local release server and a
 * simulated device. Each host test starts a session with a fresh temporary data folder, drives the
 * UI by clicking named objects, and steps frames in WaitFor until the screen, the device or the
 * connection reaches the expected state. Results are read back from three places: text printed by
 * the stubs into the shared Printed list, the host's log lines, and the analytics events file.
 * Server and device faults are switched on and off with session commands such as "firmware-server
 * down" between steps, so the order of commands inside each test matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Quarira.Host;
using Quarira.Stubs.Device;
using Quarira.Stubs.Servers;
using SELDEREX;
using UnityEngine;
using Xunit;

namespace Quarira.Tests
{
    // firmware: check, download and update from the mobile onboarding, mobile Device Settings, the desktop setup flow
    // and desktop Preferences, driven through the host against the local release server and the simulated device.
    public class FirmwareFlowTests
    {
        /// <summary>
        /// The version the local release server offers by default; every test expects the simulated
        /// device to start below it.
        /// </summary>
        private const string NewVersion = FirmwareReleaseServer.DefaultVersion;

        /// <summary>
        /// The screen-dump line of the page that follows the firmware step in mobile onboarding,
        /// used as the end marker of the mobile update flows.
        /// </summary>
        private const string AlmostThere = "Text Header: \"Almost there\"";

        /// <summary>
        /// The mobile update pages in the order they appear; tests collect which of them were seen
        /// and do not require all of them.
        /// </summary>
        private static readonly string[] MobileUpdatePages = { "Downloading...", "Updating...", "Update complete", "Restarting your device..." };

        /// <summary>
        /// Lines printed by the stubs, shared by all tests in the class and emptied at each Start,
        /// so only the current session's output is checked.
        /// </summary>
        private static readonly List<string> Printed = new List<string>();

        private static string NewDataPath()
        {
            // A random name under the temp folder gives each session its own settings, downloads
            // and analytics, so one test's state never leaks into the next.
            return Path.Combine(Path.GetTempPath(), "quarira-tests", Path.GetRandomFileName());
        }

        private static HostSession Start(string scene, string dataPath)
        {
            UnityHost.Quiet = true;
            Printed.Clear();
            // Redirects host printing into Printed, where assertions look for lines such as
            // "device: restarted on firmware ...".
            UnityHost.Print = Printed.Add;
            // With the virtual clock, time only moves when WaitFor or a "wait" command steps
            // frames.
            return HostSession.Start(new HostOptions { Scene = scene, DataPath = dataPath }, virtualClock: true);
        }

        // Steps frames at about the real frame rate (the device and the server answer on their own threads); each frame's
        // screen is handed to onScreen, so pages that show only briefly are seen.
        private static void WaitFor(Func<bool> condition, string what, float seconds = 40f, Action<string> onScreen = null)
        {
            // The deadline uses the wall clock, not the host's virtual clock, so the 40 s default
            // bounds real test time however many frames are stepped.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                UnityHost.Step();
                onScreen?.Invoke(HostSession.Screen());
                Thread.Sleep(16);
            }

            // The condition is checked once more after the loop so one met at the deadline still
            // passes; on failure the message carries the current screen dump.
            Assert.True(condition(), "timed out waiting for " + what + "\n" + HostSession.Screen());
        }

        private static void WaitForScreen(string text, Action<string> onScreen = null)
        {
            // A plain substring match on the whole screen dump, so callers include the label and
            // quotes when the text alone could match elsewhere.
            WaitFor(() => HostSession.Screen().Contains(text), "\"" + text + "\" on screen", onScreen: onScreen);
        }

        private static void Click(HostSession session, string name)
        {
            // Waiting until the named object is active keeps a click from being sent while the
            // previous page is still leaving.
            WaitFor(() => HostSession.FindActive(name) != null, name);
            session.Run("click " + name);
        }

        // Waits for the end condition and returns which of the page titles showed on the way.
        private static HashSet<string> PagesShownUntil(Func<bool> end, string what, params string[] pages)
        {
            var seen = new HashSet<string>();
            // Titles are matched with surrounding quotes, as the screen dump prints label values,
            // so "Updating..." matches only a label whose whole text is that title.
            WaitFor(end, what, onScreen: screen => seen.UnionWith(pages.Where(page => screen.Contains("\"" + page + "\""))));
            return seen;
        }

        // A data folder whose release server offers a newer version that is not an image the device accepts.
        private static string DataPathWithRejectedRelease()
        {
            string dataPath = NewDataPath();
            // Writes 3000 zero bytes under a versioned file name; the name offers the release
            // while the content is not a simulated firmware image.
            Directory.CreateDirectory(Path.Combine(dataPath, "firmware-releases"));
            File.WriteAllBytes(Path.Combine(dataPath, "firmware-releases", "ION-3.6.0.bin"), new byte[3000]);
            return dataPath;
        }

        private static string[] Problems()
        {
            // The log is locked while it is filtered because the device and server threads may add
            // lines at the same time.
            lock (UnityHost.Log)
            {
                return UnityHost.Log.Where(line => line.StartsWith("[Exception]") || line.StartsWith("[Error]")).ToArray();
            }
        }

        // The analytics events the flows recorded, one JSON line each.
        private static string[] Events(string name)
        {
            // With no events file yet the result is empty, so assertions made before any event do
            // not throw; events are matched by their quoted name.
            string file = Path.Combine(Application.persistentDataPath, "analytics", "events.jsonl");
            return File.Exists(file) ? File.ReadAllLines(file).Where(line => line.Contains("\"" + name + "\"")).ToArray() : Array.Empty<string>();
        }

        /// <summary>
        /// Clicks through the mobile onboarding up to the page where the firmware check runs.
        /// </summary>
        private static void OnboardMobileToFirmwareCheck(HostSession session)
        {
            Click(session, "btn - Welcome Proceed");
            Click(session, "btn - Button Connect Quarira");
            Click(session, "btn - Connect");
            Click(session, "btn - Onwards");
            Click(session, "btn - Grant Permissions");
        }

        /// <summary>
        /// The row argument picks the device to set up: a device name for Bluetooth, or the USB
        /// detected-device container as in the Preferences test.
        /// </summary>
        private static void SetUpDesktopToFirmwareCheck(HostSession session, string row)
        {
            Click(session, "btn - Primary Connect Quarira");
            Click(session, row);
            // Waiting for the name field to show an "ION-" device name confirms the row was taken
            // before Onwards is pressed.
            WaitForScreen("fld - Name Device: [input] \"ION-");
            Click(session, "btn - Onwards");
            Click(session, "btn - Secondary Skip");
        }

        /// <summary>
        /// Checks the install from both sides: the simulated device runs and printed the new
        /// version, the app read it back, and it is connected again to the same Bluetooth id.
        /// </summary>
        private static void AssertReconnectedOnNewVersion(SimulatedIonDevice device)
        {
            Assert.Equal(NewVersion, device.FirmwareVersion);
            Assert.Contains("device: restarted on firmware " + NewVersion, Printed);
            // The read-back arrives after the reconnect, so this waits rather than asserting at
            // once.
            WaitFor(() => DeviceStatus.instance != null && DeviceStatus.instance.firmwareVersion == NewVersion, "the new version read back");
            Assert.True(ConnectionManager.instance.isConnected);
            Assert.Equal(device.BleDeviceId, ConnectionManager.instance.GetActiveDeviceId());
        }

        [Fact]
        public void MobileOnboardingUpdateInstallsTheReleaseAndReconnectsTheSameDevice()
        {
            HostSession session = Start("MainMobile", NewDataPath());
            try
            {
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                OnboardMobileToFirmwareCheck(session);
                WaitForScreen("Firmware update available");
                Click(session, "btn - Update Available Update");
                // Frames are stepped until the onboarding moves past the firmware step, collecting
                // the update pages shown on the way.
                HashSet<string> seen = PagesShownUntil(() => HostSession.Screen().Contains(AlmostThere), AlmostThere, MobileUpdatePages);

                // "Downloading..." is not required, so the test passes whether or not that page
                // stays up for a whole frame.
                Assert.Superset(new HashSet<string> { "Updating...", "Update complete", "Restarting your device..." }, seen);
                Assert.Contains(Printed, line => line.StartsWith("device: received firmware " + NewVersion));
                AssertReconnectedOnNewVersion(device);
                Assert.Contains(Events("oss_firmware_update_result"), e => e.Contains("\"result\":\"success\""));
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void MobileOnboardingWithoutNetworkRetriesCancelsAndSkips()
        {
            HostSession session = Start("MainMobile", NewDataPath());
            try
            {
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                // The server is down before onboarding begins, so the first automatic check
                // already fails.
                session.Run("firmware-server down");
                OnboardMobileToFirmwareCheck(session);
                Click(session, "btn - No Internet Retry");
                // The automatic check plus the first Retry give exactly two check results, both
                // network errors since the server is still down.
                WaitFor(() => Events("oss_firmware_check_result").Length == 2, "the second check");
                Assert.All(Events("oss_firmware_check_result"), e => Assert.Contains("network_or_api_error", e));

                // Back online: Retry finds the update; Cancel while downloading returns to the offer.
                session.Run("firmware-server up");
                Click(session, "btn - No Internet Retry");
                Click(session, "btn - Update Available Update");
                // Unlike Click, this sends the cancel without waiting for the button to be active.
                session.Run("click btn - Update Download Cancel");
                WaitForScreen("Firmware update available");
                Assert.Contains(Events("oss_firmware_update_choice"), e => e.Contains("\"cancel\""));

                // A corrupt download fails its SHA-256 check: the flow offers Retry / Skip as for no network.
                session.Run("firmware-server corrupt");
                Click(session, "btn - Update Available Update");
                WaitFor(() => HostSession.FindActive("btn - No Internet Skip") != null, "No Internet after the corrupt download");
                Assert.Contains(UnityHost.Log, line => line.Contains("SHA-256 digest does not match"));
                Click(session, "btn - No Internet Skip");
                WaitForScreen(AlmostThere);
                // After Skip nothing reached the device and its version is unchanged.
                Assert.Null(device.ReceivedFirmwareImage);
                Assert.Equal("3.4.0", device.FirmwareVersion);
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void MobileOnboardingImageTheDeviceRejectsShowsUpdateFailedAndRetriesWithTheSameBytes()
        {
            // The data folder holds only the zero-filled release, so every upload is refused by
            // the device.
            HostSession session = Start("MainMobile", DataPathWithRejectedRelease());
            try
            {
                OnboardMobileToFirmwareCheck(session);
                Click(session, "btn - Update Available Update");
                Click(session, "btn - Update Failed Retry");
                // Two update results mean the first upload and the retried one both ran.
                WaitFor(() => Events("oss_firmware_update_result").Length == 2, "the retried upload");
                WaitForScreen("Text Header: \"Update Failed\"");
                // A single download start shows the retry reused the downloaded bytes instead of
                // fetching them again.
                Assert.Single(Events("oss_firmware_download_result"), e => e.Contains("\"started\""));
                Assert.All(Events("oss_firmware_update_result"), e => Assert.Contains("dfu_failed", e));
                Click(session, "btn - Update Failed Maybe Later");
                WaitForScreen(AlmostThere);
                Assert.Equal("3.4.0", SimulatedIonDevice.Current.FirmwareVersion);
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void MobileDeviceSettingsShowsTheReleaseChecksOnceAndInstalls()
        {
            HostSession session = Start("MainMobile", NewDataPath());
            try
            {
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                OnboardMobileToFirmwareCheck(session);
                // Declines the offer and finishes onboarding, so the update is later installed
                // from Device Settings instead.
                Click(session, "btn - Update Available Maybe Later");
                Click(session, "btn - Almost There Skip");
                Click(session, "btn - All Done Lets Go");
                Click(session, "btn - Button Navigate to App Pre");
                Click(session, "Current Quarira Card");
                WaitForScreen("Firmware Update Header: \"Update available\"");
                string screen = HostSession.Screen();
                Assert.Contains("Firmware Update Version Badge: \"v" + NewVersion + "\"", screen);
                Assert.Contains("Firmware Update From Version: \"from v3.4.0\"", screen);
                Assert.Contains("Bullet Text: \"Firmware v" + NewVersion + " (ION-" + NewVersion + ".bin).\"", screen);

                // The automatic check runs once within its cooldown.
                Func<int> checks = () => UnityHost.Log.Count(line => line.Contains("source=preferences_firmware_check, active=1"));
                int checksBefore = checks();
                Click(session, "btn - Button Navigate to Home");
                Click(session, "btn - Button Navigate to App Pre");
                // One virtual second passes, giving any new check time to log before the count is
                // compared.
                session.Run("wait 1");
                Assert.Equal(checksBefore, checks());

                Click(session, "Current Quarira Card");
                // Offline, No network's Retry shows the check page again, then the offer, one page at a time; Maybe later
                // returns to Device Settings.
                session.Run("firmware-server down");
                Click(session, "Firmware Update Install Button");
                Click(session, "btn - No Internet Retry");
                string[] pages = { "Mobile Screen Phone Checks Updates", "Mobile Screen Update Available", "Mobile Screen No Internet" };
                var shown = new HashSet<string>();
                // On every frame at most one of the three pages may be active, and the check page
                // must appear at least once before the offer.
                WaitFor(() => HostSession.FindActive("Mobile Screen Update Available") != null, "the offer", onScreen: _ =>
                {
                    string[] active = pages.Where(page => HostSession.FindActive(page) != null).ToArray();
                    Assert.True(active.Length <= 1, string.Join(", ", active));
                    shown.UnionWith(active);
                });
                Assert.Contains("Mobile Screen Phone Checks Updates", shown);
                Click(session, "btn - Update Available Maybe Later");
                WaitFor(() => HostSession.FindActive("Device Settings Title") != null && HostSession.FindActive("btn - Button Navigate to Home") != null, "Device Settings");
                // The server is back up before Install, so the next run downloads and installs.
                session.Run("firmware-server up");

                // Install Update rebuilds the released onboarding firmware pages and returns to Device Settings.
                Click(session, "Firmware Update Install Button");
                // The flow ends only when the device runs the new version and Device Settings is
                // shown again.
                HashSet<string> seen = PagesShownUntil(
                    () => device.FirmwareVersion == NewVersion && HostSession.FindActive("Device Settings Title") != null, "Device Settings after the install", MobileUpdatePages);
                Assert.Superset(new HashSet<string> { "Updating...", "Update complete", "Restarting your device..." }, seen);
                AssertReconnectedOnNewVersion(device);

                // The device is read again: Device Settings shows the new version, offers no update, and has its Model and Serial rows.
                WaitForScreen("Firmware Banner Detail: \"v" + NewVersion + " - Installed on this Quarira\"");
                Assert.Contains("Serial Number Value: \"" + device.SerialNumber + "\"", HostSession.Screen());
                Assert.Contains("Model Value: \"" + device.HardwareVersion + "\"", HostSession.Screen());
                Assert.Null(HostSession.FindActive("Firmware Update Install Button"));
                Assert.Empty(Problems());

                // Switched off and on, the device still runs the new firmware.
                session.Run("device off");
                WaitFor(() => !ConnectionManager.instance.isConnected, "the device gone");
                session.Run("device on");
                WaitFor(() => ConnectionManager.instance.isConnected && DeviceStatus.instance.initDataLoaded, "the reconnect");
                Assert.Equal(NewVersion, DeviceStatus.instance.firmwareVersion);
            }
            finally
            {
                session.Stop();
            }
        }
        [Fact]
        public void MobileUpToDateDeviceSkipsTheOfferAndTheManualCheckSaysSo()
        {
            HostSession session = Start("MainMobile", NewDataPath());
            try
            {
                // Set before onboarding so the automatic check finds no newer release and the
                // update offer is skipped.
                SimulatedIonDevice.Current.FirmwareVersion = NewVersion;
                OnboardMobileToFirmwareCheck(session);
                Click(session, "btn - Almost There Skip");
                // The skip of the offer is backed by an up_to_date check event.
                Assert.Contains(Events("oss_firmware_check_result"), e => e.Contains("up_to_date"));
                Click(session, "btn - All Done Lets Go");
                Click(session, "btn - Button Navigate to App Pre");
                Click(session, "Current Quarira Card");
                WaitForScreen("Firmware Banner Title: \"Quarira is up to date\"");
                // Tapping the banner runs a manual check that confirms the device is up to date.
                Click(session, "Firmware Status Banner");
                WaitForScreen("Device Settings Status: \"Quarira firmware is up to date.\"");
                Assert.Null(HostSession.FindActive("Firmware Update Install Button"));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void DesktopSetupUpdatesOverBluetoothAndReconnects()
        {
            HostSession session = Start("Desktop", NewDataPath());
            try
            {
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                SetUpDesktopToFirmwareCheck(session, device.Name);
                Click(session, "btn - Button Primary Update");
                // The calibration step's Skip button marks the end of the update flow on the
                // desktop.
                HashSet<string> seen = PagesShownUntil(
                    () => HostSession.FindActive("btn - Button Skip") != null, "the calibration step", "Downloading firmware", "Updating firmware", "Restarting your device...");

                // "Downloading firmware" is not required, as the page may not last a frame.
                Assert.Superset(new HashSet<string> { "Updating firmware", "Restarting your device..." }, seen);
                AssertReconnectedOnNewVersion(device);

                // The device is read again: Skip then goes straight to Home, and Preferences show the new version.
                WaitFor(() => DeviceStatus.instance.initDataLoaded, "the device read again");
                Click(session, "btn - Button Skip");
                WaitForScreen("Text Connection : \"Connected\"");
                // The log is locked while it is searched, as other threads may append to it.
                lock (UnityHost.Log)
                {
                    Assert.DoesNotContain(UnityHost.Log, line => line.Contains("Blocked Home navigation"));
                }
                Click(session, "btn - Button Preferences");
                // The Preferences info row shows the new version read from the device.
                WaitForScreen("Info Value: \"" + NewVersion + "\"");
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void DesktopSetupOfflineThenRejectedImageRetriesAndMovesOn()
        {
            HostSession session = Start("Desktop", DataPathWithRejectedRelease());
            try
            {
                // The server is down before setup so the firmware step shows No internet first; it
                // comes back up before Retry.
                session.Run("firmware-server down");
                SetUpDesktopToFirmwareCheck(session, SimulatedIonDevice.Current.Name);
                WaitForScreen("Text Title: \"No internet connection\"");
                session.Run("firmware-server up");
                Click(session, "btn - Primary Retry");
                Click(session, "btn - Button Primary Update");
                Click(session, "btn - Button Retry Firmware Upda");
                // Two failure log lines mean the first upload and the retried one were both
                // refused.
                WaitFor(() => UnityHost.Log.Count(line => line.Contains("[OnboardingDfuController] Firmware update failed")) == 2, "the retried upload");
                WaitForScreen("Text Title: \"Firmware update failed\"");
                Click(session, "btn - Button Maybe Later");
                WaitFor(() => HostSession.FindActive("btn - Button Skip") != null, "the calibration step");
                // Maybe Later leaves the device on its old version and continues to calibration.
                Assert.Equal("3.4.0", SimulatedIonDevice.Current.FirmwareVersion);
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void DesktopPreferencesShowTheCheckResultForEachDeviceState()
        {
            HostSession session = Start("Desktop", NewDataPath());
            try
            {
                // Over USB the setup offers no update (Bluetooth only).
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                // Choosing the USB row: the step still reports the update but offers no Update
                // button.
                SetUpDesktopToFirmwareCheck(session, "Container Desktop Detected Device");
                WaitForScreen("Text Title: \"A firmware update is available\"");
                Assert.Null(HostSession.FindActive("btn - Button Primary Update"));
                Click(session, "btn - Button Secondary Maybe Lat");
                Click(session, "btn - Button Skip");
                WaitForScreen("Text Connection : \"Connected\"");

                Click(session, "btn - Button Preferences");
                Click(session, "Check Updates");
                WaitForScreen("Update Banner Title: \"Firmware update available\"");
                Assert.Contains("Update Banner Details: \"A newer firmware version is available: v" + NewVersion + ".\"", HostSession.Screen());

                // The same button disconnects while connected and connects while disconnected, as
                // the two waits after it show.
                Click(session, "Reconnect Button");
                WaitFor(() => !ConnectionManager.instance.isConnected, "the disconnect");
                Click(session, "Check Updates");
                // With no connection the check asks for the device instead of reaching the server.
                WaitForScreen("Update Banner Title: \"Connect Quarira to check updates\"");

                // Changed while disconnected, so the reconnect reads the new version and the next
                // check reports up to date.
                device.FirmwareVersion = NewVersion;
                Click(session, "Reconnect Button");
                WaitFor(() => ConnectionManager.instance.isConnected, "the reconnect");
                Click(session, "Check Updates");
                WaitForScreen("Update Banner Title: \"You're up to date\"");
            }
            finally
            {
                session.Stop();
            }
        }
        [Fact]
        public void PreferencesCheckReportsEachStatusAndAnUpdateBecomesANotification()
        {
            // Runs without a host session: the service, DeviceStatus and ConnectionManager are
            // created by hand and frames are stepped directly.
            TestWorld.Start();
            SimulatedIonDevice device = SimulatedIonDevice.Install();
            // The HTTP map is saved here and restored in finally, as the test points it at this
            // server.
            string savedMap = Environment.GetEnvironmentVariable("QUARIRA_HTTP_MAP");
            FirmwareReleaseServer server = FirmwareReleaseServer.Start(null);
            try
            {
                Environment.SetEnvironmentVariable("QUARIRA_HTTP_MAP", server.MapEntry);
                QuariraPreferencesService service = QuariraPreferencesService.EnsureInstance();
                new GameObject("DeviceStatus").AddComponent<DeviceStatus>();
                var manager = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
                manager.AutoPreferCompanionBridge = false;
                // A frame is stepped after the components are added and before any service is
                // used.
                UnityHost.Step();
                QuariraNotificationInboxService inbox = QuariraNotificationInboxService.EnsureInstance();
                // The inbox entry for an available update is keyed by this prefix, a "v" and the
                // version.
                string notificationId = QuariraLocalNotificationManager.FirmwareUpdateNotificationIdPrefix + "v" + NewVersion;

                // Before any connection the check stops with DeviceOffline.
                Assert.Equal(QuariraFirmwareCheckStatus.DeviceOffline, Check(service).Status);

                Connect(manager, device, "3.4.0");
                server.Mode = FirmwareReleaseServer.State.Down;
                QuariraFirmwareCheckResult failed = Check(service);
                Assert.Equal(QuariraFirmwareCheckStatus.Failed, failed.Status);
                // With the server down the check fails with a 503 in its message and posts no
                // notification.
                Assert.Contains("503", failed.ErrorMessage);
                Assert.Null(inbox.Find(notificationId));

                server.Mode = FirmwareReleaseServer.State.Up;
                QuariraFirmwareCheckResult available = Check(service);
                Assert.Equal(QuariraFirmwareCheckStatus.UpdateAvailable, available.Status);
                Assert.Equal("3.4.0", available.DeviceFirmwareVersion);
                // An available update adds an inbox notification naming both versions.
                Assert.Equal("Firmware update available", inbox.Find(notificationId).Title);
                Assert.Contains("Firmware v" + NewVersion + " is ready to install. Your Quarira has 3.4.0.", inbox.Find(notificationId).Body);

                Connect(manager, device, NewVersion);
                Assert.Equal(QuariraFirmwareCheckStatus.UpToDate, Check(service).Status);
                // Once the device reports the new version the same notification is removed again.
                Assert.Null(inbox.Find(notificationId));

                // A device reporting "ERROR" as its version is treated as not connected.
                Connect(manager, device, "ERROR");
                Assert.Equal(QuariraFirmwareCheckStatus.DeviceNotConnected, Check(service).Status);

                // Simulation mode answers with its own release, server or not.
                server.Mode = FirmwareReleaseServer.State.Down;
                QuariraAppDebugSettings.IsFirmwareUpdateFlowSimulationEnabled = true;
                QuariraFirmwareCheckResult simulated = Check(service);
                Assert.Equal(QuariraFirmwareCheckStatus.UpdateAvailable, simulated.Status);
                Assert.Equal(QuariraAppDebugSettings.SimulatedFirmwareVersion, simulated.LatestRelease.version);
            }
            finally
            {
                server.Stop();
                Environment.SetEnvironmentVariable("QUARIRA_HTTP_MAP", savedMap);
            }
        }

        // (Re)connects over BLE with the device reporting that firmware version.
        private static void Connect(ConnectionManager manager, SimulatedIonDevice device, string firmwareVersion)
        {
            // An existing connection is dropped first so the new connection reads the version set
            // below.
            if (manager.isConnected)
            {
                manager.Disconnect();
                WaitFor(() => !manager.isConnected, "the disconnect");
            }

            device.FirmwareVersion = firmwareVersion;
            Assert.True(manager.BeginBleAutoConnectToDevice(device.BleDeviceId, device.Name));
            // Waits for the connection and for it to accept commands before the test goes on.
            WaitFor(() => manager.isConnected && manager.CanAcceptNextOdorCommand, "the connect");
        }

        private static QuariraFirmwareCheckResult Check(QuariraPreferencesService service)
        {
            QuariraFirmwareCheckResult result = null;
            // The service's coroutine is given a 2 second timeout and its callback stores the
            // result that WaitFor polls.
            service.StartCoroutine(service.CheckFirmwareUpdateStatus(2f, r => result = r));
            WaitFor(() => result != null, "the check");
            return result;
        }

        [Fact]
        public void SimulationModeRunsTheMobileUpdatePagesWithoutServerOrUpload()
        {
            string dataPath = NewDataPath();
            Directory.CreateDirectory(dataPath);
            // The debug setting is written into PlayerPrefs before the session starts so the app
            // reads it at launch.
            File.WriteAllText(Path.Combine(dataPath, "PlayerPrefs.json"), "{\"quarira_debug_firmware_update_flow_simulation\": 1}");
            HostSession session = Start("MainMobile", dataPath);
            try
            {
                // The server is down, so the flow can only succeed through simulation.
                session.Run("firmware-server down");
                OnboardMobileToFirmwareCheck(session);
                Click(session, "btn - Update Available Update");
                HashSet<string> seen = PagesShownUntil(() => HostSession.Screen().Contains(AlmostThere), AlmostThere, MobileUpdatePages);

                // All four mobile update pages must show in simulation mode.
                Assert.Equal(4, seen.Count);
                // Nothing reached the device, its version is unchanged and no download was
                // recorded.
                Assert.Null(SimulatedIonDevice.Current.ReceivedFirmwareImage);
                Assert.Equal("3.4.0", SimulatedIonDevice.Current.FirmwareVersion);
                Assert.Empty(Events("oss_firmware_download_result"));
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }
    }
}
