/*
 * Drives the host's "Desktop" scene end to end through HostSession. Each test starts a session on
 * a data folder and sends it text commands such as click, type, wait, bluetooth off, device off/on
 * and file. It then checks the screen dump, active objects, saved PlayerPrefs and the simulated
 * device's state. Tests that need Home first call SetUp, which runs the whole setup flow in its
 * own session and stops it; StartHome then starts a second session on the same folder, so what
 * setup saved takes effect. WaitFor paces the virtual clock against real time, and the static
 * Printed list is cleared at each start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Quarira.Host;
using UnityEngine;
using Xunit;

namespace Quarira.Tests
{
    // Scene "Desktop" loaded as the host loads it: the setup flow's connect page on a fresh data folder, and Home with
    // the simulated device connected once setup is done.
    public class DesktopSceneTests
    {
        /// <summary>
        /// Collects every line the host prints (opened URLs, clipboard text, device messages). It
        /// is static and shared by all tests, so StartDesktop clears it; after SetUp plus StartHome
        /// it holds only the second session's lines.
        /// </summary>
        private static readonly List<string> Printed = new List<string>();

        /// <summary>
        /// Silences the host, routes its printed output into Printed and starts the Desktop scene
        /// with the virtual clock that WaitFor keeps in step with real time. noDevice is passed on
        /// as HostOptions.NoDevice; only the USB failure test sets it.
        /// </summary>
        private static HostSession StartDesktop(string dataPath, bool noDevice = false)
        {
            UnityHost.Quiet = true;
            // Clearing here stops lines printed by an earlier session, such as SetUp's, from
            // satisfying a later session's assertions.
            Printed.Clear();
            UnityHost.Print = Printed.Add;

            return HostSession.Start(new HostOptions { Scene = "Desktop", DataPath = dataPath, NoDevice = noDevice }, virtualClock: true);
        }

        /// <summary>
        /// A new random path under the temp folder's quarira-tests subfolder, so the first session
        /// on it finds no saved onboarding state. SetUp and StartHome are given the same path so
        /// that state carries from one session to the next.
        /// </summary>
        private static string FreshDataPath()
        {
            return Path.Combine(Path.GetTempPath(), "quarira-tests", Path.GetRandomFileName());
        }

        // Runs frames until the condition holds. The device links and local servers answer in real time, so the loop's
        // clock is kept from running ahead of the real one (the code's own timeouts would pass before they answer).
        private static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch clock = Stopwatch.StartNew();
            double start = Time.realtimeSinceStartupAsDouble;
            // The 30-second budget is wall time from the Stopwatch, not the game clock.
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                // A frame is stepped only while the game clock is less than 0.1 s ahead of real
                // time. After 2.0 s of real time, frames run until the game clock reaches 2.1 s
                // past start, then the loop sleeps 2 ms at a time until real time catches up.
                if (Time.realtimeSinceStartupAsDouble - start < clock.Elapsed.TotalSeconds + 0.1)
                {
                    UnityHost.Step();
                }
                else
                {
                    Thread.Sleep(2);
                }
            }

            // The condition is checked again after the loop, so it passes if it became true on the
            // last step. On a timeout the message carries the whole screen dump.
            Assert.True(condition(), "timed out waiting for " + what + "\n" + HostSession.Screen());
        }

        /// <summary>
        /// A plain substring match on the screen dump, whose lines read like Text Title: "..."; the
        /// expected text is quoted in the failure message.
        /// </summary>
        private static void WaitForScreen(string text)
        {
            WaitFor(() => HostSession.Screen().Contains(text), "\"" + text + "\" on screen");
        }

        /// <summary>
        /// Waits until HostSession.FindActive returns an object for that name.
        /// </summary>
        private static void WaitForActive(string name)
        {
            WaitFor(() => HostSession.FindActive(name) != null, name);
        }

        /// <summary>
        /// Fails if any UnityHost.Log line starts with [Exception] or [Error] (ordinal comparison);
        /// other lines such as warnings pass. Tests call it last, so it covers everything logged up
        /// to that point.
        /// </summary>
        private static void AssertNoErrorsLogged()
        {
            Assert.DoesNotContain(UnityHost.Log, line => line.StartsWith("[Exception]", StringComparison.Ordinal) || line.StartsWith("[Error]", StringComparison.Ordinal));
        }

        [Fact]
        public void FreshStartShowsTheConnectPage()
        {
            HostSession session = StartDesktop(FreshDataPath());
            try
            {
                // The scene gets three seconds to settle before the connect page is read.
                session.Run("wait 3");
                string screen = HostSession.Screen();
                Assert.Contains("Text Title: \"Connect Quarira\"", screen);
                Assert.Contains("Text Description: \"Turn on your Quarira", screen);
                Assert.Contains("Text: \"Connect Quarira\"", screen);
                Assert.Contains("Text Link: \"Assembly Guide\"", screen);
                // Home's root not being active shows a fresh folder does not skip the setup flow.
                Assert.Null(HostSession.FindActive("Desktop Screen Home Screen - Uni"));
                AssertNoErrorsLogged();
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void SecondStartAfterSetupOpensHomeWithTheDeviceConnected()
        {
            string dataPath = FreshDataPath();
            SetUp(dataPath, "USB Serial");
            // Read right after the setup session has stopped, so it shows that completing setup
            // was saved.
            Assert.Equal(1, PlayerPrefs.GetInt("quarira_desktop_onboarding_complete_v1", 0));

            // Second start on the same data: straight to Home, connected again without any click.
            HostSession session = StartHome(dataPath);
            try
            {
                string screen = HostSession.Screen();
                Assert.Contains("Button Text Devi: \"" + SimulatedIonDeviceName() + "\"", screen);
                Assert.Contains("Text Battery Per: \"87%\"", screen);
                // The USB image follows from SetUp having used the USB Serial row.
                Assert.Contains("Icon bluetooth_connected: [image usb_connected]", screen);
                Assert.Null(HostSession.FindActive("Desktop Screen Set Up"));
                // The serial link is open on this second start, although no connect button was
                // clicked.
                Assert.True(Device.IsSerialOpen);
                AssertNoErrorsLogged();
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void ConnectPageListsTheDevicesAndConnectsOverBluetooth()
        {
            HostSession session = StartDesktop(FreshDataPath());
            try
            {
                session.Run("wait 1");
                session.Run("click btn - Primary Connect Quarira");
                // The page lists the simulated device's BLE name and a separate USB Serial row;
                // both must appear.
                WaitForScreen("Text Device Name: \"" + SimulatedIonDeviceName() + "\"");
                Assert.Contains("Text Device Name: \"USB Serial\"", HostSession.Screen());
                session.Run("click " + SimulatedIonDeviceName());
                // Reaching Personalize with the name field prefilled shows the connection
                // finished.
                WaitForScreen("fld - Name Device: [input] \"" + SimulatedIonDeviceName() + "\"");
                Assert.True(Device.IsBleConnected);
                // Picking the BLE row connects over BLE only and leaves the serial port closed.
                Assert.False(Device.IsSerialOpen);
                AssertNoErrorsLogged();
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void WithoutBluetoothOrADeviceTheUsbFallbackEndsOnTheFailurePage()
        {
            HostSession session = StartDesktop(FreshDataPath(), noDevice: true);
            try
            {
                session.Run("wait 1");
                // Bluetooth is turned off before the click, so the connect attempt goes to the USB
                // fallback; with noDevice set it has nothing to find.
                session.Run("bluetooth off");
                session.Run("click btn - Primary Connect Quarira");

                // No USB port at all, or ports without a Quarira: the code's two serial failure copies.
                WaitFor(() => HostSession.Screen().Contains("Text Title: \"No USB connection found\"") ||
                              HostSession.Screen().Contains("Text Title: \"We couldn't connect over USB\""), "the failure page");
                // The failure page offers Retry, and Home is not reached.
                Assert.NotNull(HostSession.FindActive("btn - Primary Retry"));
                Assert.Null(HostSession.FindActive("Desktop Screen Home Screen - Uni"));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void AddDeviceWithBluetoothOffPromptsAndFallsBackToUsb()
        {
            string dataPath = FreshDataPath();
            SetUp(dataPath, "USB Serial");
            HostSession session = StartHome(dataPath);
            try
            {
                session.Run("bluetooth off");
                // Opens the device selector on Home, whose Add button starts adding a device.
                session.Run("click btn - Button Current Device");
                ClickWhenActive(session, "btn - Button Add new Quarira devic");
                WaitForScreen("Text: \"Connect with USB\"");
                // With Bluetooth off, the prompt offers turning BLE on alongside the USB path.
                Assert.NotNull(HostSession.FindActive("Button Primary Turn BLE On"));
                // Choosing USB connects over the serial port, shown by the Connected text and the
                // USB icon.
                session.Run("click Connect with USB");
                WaitForScreen("Text Connection : \"Connected\"");
                Assert.Contains("Icon bluetooth_connected: [image usb_connected]", HostSession.Screen());
                Assert.True(Device.IsSerialOpen);
                AssertNoErrorsLogged();
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void PersonalizeKeepsSixCharactersAndWritesTheNameToTheDevice()
        {
            HostSession session = StartDesktop(FreshDataPath());
            try
            {
                ReachPersonalize(session, "USB Serial");
                session.Run("type \"fld - Name Device\" Lavender");
                // The name field keeps at most six characters: "Lavender" (8) is cut to "Lavend"
                // as it is typed.
                Assert.Contains("fld - Name Device: [input] \"Lavend\"", HostSession.Screen());
                session.Run("click btn - Onwards");
                // "Stay in the loop" is text on the step after Personalize, so the flow has moved
                // on.
                WaitForScreen("Stay in the loop");
                // The name reaches the device asynchronously, so the test waits for it rather than
                // asserting at once.
                WaitFor(() => Device.Name == "Lavend", "the name on the device");
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void NotificationStepGrantsNotificationsThenChecksFirmware()
        {
            HostSession session = StartDesktop(FreshDataPath());
            try
            {
                ReachPersonalize(session, "USB Serial");
                ClickWhenActive(session, "btn - Onwards");
                // On the step after Personalize, Grant Permission opens the prompt whose Allow
                // button grants notifications.
                ClickWhenActive(session, "btn - Primary Grant Permission (");
                ClickWhenActive(session, "btn - Primary Allow Notification");
                // The firmware step's Maybe Later button appearing shows the flow moved past
                // notifications.
                WaitForActive("btn - Button Secondary Maybe Lat");
                Assert.Equal(1, PlayerPrefs.GetInt("quarira_notifications_permission_granted", 0));
                // The Allow button is gone once permission is granted.
                Assert.Null(HostSession.FindActive("btn - Primary Allow Notification"));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void UploadToolsSendEachCsvFileInTurn()
        {
            // The files the code names ("C:\\MyNewScent0.csv" ...), read as a path relative to the working folder here.
            string[] files = Enumerable.Range(0, 3).Select(i => Path.GetFullPath("C:\\MyNewScent" + i + ".csv")).ToArray();
            HostSession session = StartDesktop(FreshDataPath());
            try
            {
                // Each file gets one row; for i = 1 that is "Blend1,Lavender,101,Citrus,50".
                for (int i = 0; i < files.Length; i++)
                {
                    File.WriteAllText(files[i], "Blend" + i + ",Lavender," + (100 + i) + ",Citrus,50");
                }

                ReachPersonalize(session, "USB Serial");
                // The upload tool is reached from Personalize, once a device is connected.
                session.Run("click CSV Multi Upload");
                WaitFor(() => Device.SavedCsvFiles.Count == 3, "the three CSV files on the device");
                // The device keeps the files in the order they were sent, so the sequence is
                // compared, not just the set.
                Assert.Equal(new[] { "Blend0,Lavender,100,Citrus,50", "Blend1,Lavender,101,Citrus,50", "Blend2,Lavender,102,Citrus,50" }, Device.SavedCsvFiles);
                AssertNoErrorsLogged();
            }
            finally
            {
                session.Stop();
                // The session is stopped first, then the files written into the working folder are
                // deleted even when an assertion failed.
                Array.ForEach(files, File.Delete);
            }
        }

        [Fact]
        public void CalibrationPreviewsFloralThenSweetAndStoresTheLevel()
        {
            HostSession session = StartDesktop(FreshDataPath());
            try
            {
                ReachPersonalize(session, "USB Serial");
                ClickWhenActive(session, "btn - Onwards");
                // Skips the notification step, declines the firmware offer, then chooses Calibrate
                // on the calibration step.
                ClickWhenActive(session, "btn - Secondary Skip");
                ClickWhenActive(session, "btn - Button Secondary Maybe Lat");
                ClickWhenActive(session, "btn - Button Calibrate");
                // Proceed stays disabled until a preview has been played.
                WaitForScreen("btn - Proceed: [button, disabled]");
                // Drops the odors recorded so far, so the next assertion only sees what the Flower
                // preview played.
                Device.ClearRecords();
                session.Run("click btn - Play Flower");
                WaitForScreen("btn - Proceed: [button]");
                // The Flower preview plays at least one odor at full intensity 255.
                Assert.Contains(Device.PlayedOdors, odor => odor.Intensity == 255);
                session.Run("click btn - Proceed");
                // Cleared again so the maximum below reflects only the level 2 preview.
                Device.ClearRecords();
                ClickWhenActive(session, "Intensity Level 2");
                WaitFor(() => Device.PlayedOdors.Count > 0, "the Sweet preview");
                // Choosing level 2 plays the Sweet preview with a peak intensity of 128.
                Assert.Equal(128, Device.PlayedOdors.Max(odor => odor.Intensity));
                session.Run("click btn - Save");
                // Save ends setup on Home, and level 2 is stored in PlayerPrefs.
                WaitForScreen("Text Connection : \"Connected\"");
                Assert.Equal(2, PlayerPrefs.GetInt("quarira_scent_intensity_level", 0));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void HomeOpensTheDeviceSelectorCassetteAndScentModalsAndLinks()
        {
            string dataPath = FreshDataPath();
            SetUp(dataPath, "USB Serial");
            HostSession session = StartHome(dataPath);
            try
            {
                session.Run("click btn - Button Current Device");
                Assert.NotNull(HostSession.FindActive("btn - Button Add new Quarira devic"));
                // Clicking the dismiss layer behind the selector closes it.
                session.Run("click Device Selection Dismiss Layer Runtime");
                Assert.Null(HostSession.FindActive("btn - Button Add new Quarira devic"));

                session.Run("click btn - Button See Cassette Detail");
                WaitForScreen("Text Body Scent: \"Lavender\"");
                Assert.Contains("Text Body Casset: \"Nature Pack\"", HostSession.Screen());
                // Clicking the overlay behind the cassette modal closes it; the scent category
                // modal closes through its close icon.
                session.Run("click Desktop Overlay");
                Assert.Null(HostSession.FindActive("Modal Actions Cassette Gauge Inf"));
                session.Run("click btn - Button Scent Category Info");
                Assert.NotNull(HostSession.FindActive("Modal Actions Scent Category Inf"));
                session.Run("click Button Icon Close");
                Assert.Null(HostSession.FindActive("Modal Actions Scent Category Inf"));

                // Each link prints an "open url:" line into Printed instead of opening a browser;
                // the support address is checked by prefix only.
                session.Run("click Link Learn More about Scent Scie");
                session.Run("click AOS");
                session.Run("click btn - Button Contact Support");
                Assert.Contains("open url: https://vendor.example/blogs/news", Printed);
                Assert.Contains("open url: https://vendor.example/pages/aos", Printed);
                Assert.Contains(Printed, line => line.StartsWith("open url: mailto:support@vendor.example", StringComparison.Ordinal));
                AssertNoErrorsLogged();
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void HomeReconnectsWhenTheDeviceComesBack()
        {
            string dataPath = FreshDataPath();
            // A null row makes SetUp pick the simulated device's BLE row, so Home starts over BLE.
            SetUp(dataPath, null);
            HostSession session = StartHome(dataPath);
            try
            {
                Assert.Contains("Icon bluetooth_connected: [image bluetooth_connected]", HostSession.Screen());
                session.Run("device off");
                // Turning the device off sends Home back to the device selection text.
                WaitForScreen("Select your Quarira");
                session.Run("device on");
                // Once the device is back, Home reconnects over BLE with no click.
                WaitForScreen("Text Connection : \"Connected\"");
                Assert.True(Device.IsBleConnected);
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void UploadToolsUpdateThePickedFirmwareThenFindItUpToDate()
        {
            string dataPath = FreshDataPath();
            SetUp(dataPath, null);
            HostSession session = StartHome(dataPath);
            try
            {
                // Downloads the latest release from the stub release server and flashes it; the
                // test waits for the download to reach 100%.
                session.Run("click Debug Firmware Upload");
                WaitForScreen("Progress Text: \"Downloading Firmware: 100.0%\"");
                // The flash only counts once the new version is read back into DeviceStatus.
                WaitFor(() => DeviceStatus.instance.firmwareVersion == Quarira.Stubs.Servers.FirmwareReleaseServer.DefaultVersion, "the new version read back");
                Assert.Contains(Printed, line => line.StartsWith("device: received firmware " + Quarira.Stubs.Servers.FirmwareReleaseServer.DefaultVersion, StringComparison.Ordinal));

                // Upload FW Updates flashes the .bin picked in its dialog, not the latest release.
                string picked = Path.Combine(dataPath, "ION-picked.bin");
                File.WriteAllBytes(picked, Quarira.Stubs.Device.SimulatedFirmwareImage.Build("3.6.0"));
                // Gives the host the path that Upload FW Updates' file dialog returns.
                session.Run("file " + picked);
                session.Run("click Upload FW Updates");
                // The device now reports the picked 3.6.0 image, not the latest release.
                WaitFor(() => DeviceStatus.instance.firmwareVersion == "3.6.0", "the picked version read back");
                Assert.Contains(Printed, line => line.StartsWith("device: received firmware 3.6.0", StringComparison.Ordinal));

                session.Run("click Debug Firmware Upload");
                // Running the latest-release check again reports that no update is needed.
                WaitForScreen("Progress Text: \"Firmware is already up to date\"");
                AssertNoErrorsLogged();
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void MainMenuTabsSwitchTheContent()
        {
            string dataPath = FreshDataPath();
            SetUp(dataPath, "USB Serial");
            HostSession session = StartHome(dataPath);
            try
            {
                // Scent Lab replaces the Home menu items; Browse Games brings them back.
                session.Run("click btn - Button Scent Lab");
                Assert.NotNull(HostSession.FindActive("Container Scent Lab Screen Cards"));
                Assert.Null(HostSession.FindActive("Container Home Screen Menu Item "));
                session.Run("click btn - Button Browse Games");
                Assert.NotNull(HostSession.FindActive("Container Home Screen Menu Item "));
                Assert.Null(HostSession.FindActive("Container Scent Lab Screen Cards"));
                session.Run("click btn - Button Scent Lab");
                session.Run("click btn - Button Preferences");
                // Preferences replaces the Scent Lab cards, and My Device returns to the Home menu
                // and hides the Preferences screen.
                WaitForScreen("Desktop Header Preferences: \"Preferences\"");
                Assert.Null(HostSession.FindActive("Container Scent Lab Screen Cards"));
                session.Run("click btn - Button My Device");
                Assert.NotNull(HostSession.FindActive("Container Home Screen Menu Item "));
                Assert.Null(HostSession.FindActive("Desktop Preferences Screen Runtime"));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void DeviceSettingsRenameLedSleepAndCalibrationReachTheDevice()
        {
            string dataPath = FreshDataPath();
            SetUp(dataPath, "USB Serial");
            HostSession session = StartHome(dataPath);
            try
            {
                session.Run("click btn - Button Preferences");
                ClickWhenActive(session, "Rename Edit Button");
                session.Run("type \"Device Name Rename Input\" Rosemary");
                session.Run("click Rename Save Button");
                // Renaming keeps six characters here too: "Rosemary" becomes "Rosema" on the
                // device.
                WaitFor(() => Device.Name == "Rosema", "the new name on the device");
                session.Run("click Off Choice");
                session.Run("click 30 min Sleep Timeout Choice");
                // Both settings reach the device asynchronously; the Off choice shows up as
                // LedMode 1.
                WaitFor(() => Device.LedMode == 1 && Device.SleepTimeoutMinutes == 30, "the LED and sleep settings on the device");
                session.Run("click Calibrate Button");
                // Calibrate opens the same calibration step that setup uses, with its Play Flower
                // preview.
                WaitForActive("btn - Play Flower");
                AssertNoErrorsLogged();
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void DeviceSettingsConnectivityDisconnectsAndReconnects()
        {
            string dataPath = FreshDataPath();
            SetUp(dataPath, "USB Serial");
            HostSession session = StartHome(dataPath);
            try
            {
                session.Run("click btn - Button Preferences");
                // The game-link bridge's state (offline, listening or live: whether a client is connected) is shown.
                WaitForScreen("Bridge Connection: \"Game Link · ");

                // Pairing a new device is refused while one is connected.
                session.Run("click ActionRow Pair a New Device");
                // The refusal is shown as this message while a device is connected.
                WaitForScreen("Connection manager may be unavailable, connected, or already connecting.");
                // The Reconnect button toggles: the first click disconnects, showing Offline,
                // closing the port and relabelling the button Reconnect; the second click connects
                // again.
                session.Run("click Reconnect Button");
                WaitForScreen("Text Connection : \"Offline\"");
                WaitForScreen("Button Label: \"Reconnect\"");
                Assert.False(Device.IsSerialOpen);
                session.Run("click Reconnect Button");
                WaitForScreen("Text Connection : \"Connected\"");
                Assert.True(Device.IsSerialOpen);

                // Both toggles are read before clicking and expected to flip (1 - x turns 0 into 1
                // and 1 into 0), so the test passes whatever the saved starting values.
                int autoReconnect = PlayerPrefs.GetInt("quarira_preferences_auto_reconnect", 0);
                int bluetooth = PlayerPrefs.GetInt("quarira_preferences_bluetooth_enabled", 0);
                session.Run("click ToggleRow Auto-Reconnect");
                session.Run("click ToggleRow Bluetooth");
                Assert.Equal(1 - autoReconnect, PlayerPrefs.GetInt("quarira_preferences_auto_reconnect", 0));
                Assert.Equal(1 - bluetooth, PlayerPrefs.GetInt("quarira_preferences_bluetooth_enabled", 0));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void DeviceSettingsPairANewDeviceListsTheIonsInReachAndPairsOverUsb()
        {
            string dataPath = FreshDataPath();
            SetUp(dataPath, null);
            HostSession session = StartHome(dataPath);
            try
            {
                session.Run("click btn - Button Preferences");
                // Disconnects first, because pairing is refused while a device is connected.
                ClickWhenActive(session, "Reconnect Button");
                WaitForScreen("Text Connection : \"Offline\"");
                // Brings a second simulated device into reach, so the pairing list shows both
                // names.
                session.Run("device second");
                string second = Quarira.Stubs.Device.SimulatedIonDevice.Second.Name;
                session.Run("click ActionRow Pair a New Device");
                WaitForScreen("Text Device Name: \"" + second + "\"");
                Assert.Contains("Text Device Name: \"" + SimulatedIonDeviceName() + "\"", HostSession.Screen());
                session.Run("click " + second);
                WaitForScreen("Text Connection : \"Connected\"");
                // After pairing, Home's device button shows the second device's name.
                Assert.Contains("Button Text Devi: \"" + second + "\"", HostSession.Screen());

                // With Bluetooth off the pairing takes the USB port, and Home shows it connected.
                session.Run("click Reconnect Button");
                WaitForScreen("Text Connection : \"Offline\"");
                // Flips the saved Bluetooth preference, then turns the radio off, before pairing
                // again.
                session.Run("click ToggleRow Bluetooth");
                session.Run("bluetooth off");
                session.Run("click ActionRow Pair a New Device");
                WaitForScreen("Text Connection : \"Connected\"");
                Assert.True(Device.IsSerialOpen);
                AssertNoErrorsLogged();
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void AppPreferencesRefuseAnEmptyFeedbackFormAndSendAFilledOne()
        {
            string dataPath = FreshDataPath();
            SetUp(dataPath, "USB Serial");
            HostSession session = StartHome(dataPath);
            try
            {
                session.Run("click btn - Button Preferences");
                ClickWhenActive(session, "App Preferences Tab");
                // Send stays disabled while the required fields are empty.
                WaitForScreen("Send Feedback Button: [button, disabled]");
                session.Run("click Send Feedback Button");
                session.Run("wait 1");
                // Clicking the disabled button and waiting a second sends nothing to the stub
                // feedback server.
                Assert.Empty(session.Feedback.Received);

                session.Run("type \"What happened? * Input\" The scent did not play");
                session.Run("type \"What did you expect to happen? * Input\" A scent");
                session.Run("click Send Feedback Button");
                WaitForScreen("Status Title: \"Feedback sent\"");
                // Exactly one submission arrives once both required fields are filled, and it
                // carries the first field's text.
                Assert.Contains("The scent did not play", Assert.Single(session.Feedback.Received));

                session.Run("click Support ID Row");
                string shown = HostSession.Screen();
                // Substring(11) strips the 11-character "clipboard: " prefix; what remains must
                // equal the Support ID value shown on screen.
                Assert.Contains(Printed, line => line.StartsWith("clipboard: ", StringComparison.Ordinal) && shown.Contains("Support ID Value: \"" + line.Substring(11) + "\""));
                session.Run("click App ToggleRow Enable Notifications");
                session.Run("click App ToggleRow Usage Analytics");
                // The default of 1 means a missing key fails, so the toggles must have stored 0.
                Assert.Equal(0, PlayerPrefs.GetInt("quarira_preferences_notifications_enabled", 1));
                Assert.Equal(0, PlayerPrefs.GetInt("quarira_preferences_analytics_enabled", 1));
                session.Run("click App ActionRow Terms of Service");
                Assert.Contains("open url: https://vendor.example/pages/terms-service", Printed);
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void NotificationsBellListsTheFirmwareUpdateAndItsLinkOpensDeviceSettings()
        {
            string dataPath = FreshDataPath();
            SetUp(dataPath, "USB Serial");
            HostSession session = StartHome(dataPath);
            try
            {
                session.Run("click btn - Button Preferences");
                ClickWhenActive(session, "Check Updates");
                // Checking for updates in Preferences finds the firmware update and marks the bell
                // as unread.
                WaitForActive("Unread Notification Indicator");
                session.Run("click btn - Button My Device");
                session.Run("click btn - Button Notifications");
                WaitForScreen("Text Notification Title: \"Firmware update available\"");
                // Opening the inbox clears the unread indicator.
                Assert.Null(HostSession.FindActive("Unread Notification Indicator"));
                session.Run("click Update firmware");
                // The link closes the inbox and opens the Firmware Updates page in device
                // settings, in place of the Home menu.
                Assert.Null(HostSession.FindActive("Notification Inbox Overlay"));
                WaitForScreen("Firmware Updates Header: \"Firmware Updates\"");
                Assert.Null(HostSession.FindActive("Container Home Screen Menu Item "));
            }
            finally
            {
                session.Stop();
            }
        }

        // First start on that data folder: set up over the detected-device row of that name (null: the device over BLE),
        // skip the optional steps, reach Home.
        private static void SetUp(string dataPath, string row)
        {
            HostSession session = StartDesktop(dataPath);
            try
            {
                ReachPersonalize(session, row);
                // Passes Personalize, skips notifications, declines the firmware offer and skips
                // calibration, in the order the other tests walk those steps.
                ClickWhenActive(session, "btn - Onwards");
                ClickWhenActive(session, "btn - Secondary Skip");
                ClickWhenActive(session, "btn - Button Secondary Maybe Lat");
                ClickWhenActive(session, "btn - Button Skip");
                // Home is reached when the connection text reads Connected.
                WaitForScreen("Text Connection : \"Connected\"");
                AssertNoErrorsLogged();
            }
            finally
            {
                // Stopping here lets the next session start on the data this one saved.
                session.Stop();
            }
        }

        // A later start on set-up data: Home with the saved device connected.
        private static HostSession StartHome(string dataPath)
        {
            HostSession session = StartDesktop(dataPath);
            // Returns only once the saved device is connected on Home.
            WaitForScreen("Text Connection : \"Connected\"");
            return session;
        }

        private static void ReachPersonalize(HostSession session, string row)
        {
            // With no row, the simulated device's BLE name is clicked.
            row = row ?? SimulatedIonDeviceName();
            session.Run("wait 1");
            session.Run("click btn - Primary Connect Quarira");
            WaitForScreen("Text Device Name: \"" + row + "\"");
            session.Run("click " + row);
            // Waits until the Personalize name field is prefilled with a name starting "ION-".
            WaitForScreen("fld - Name Device: [input] \"ION-");
        }

        private static void ClickWhenActive(HostSession session, string name)
        {
            // The target appears only after the previous step's transition, so the click is not
            // sent until it is active.
            WaitForActive(name);
            session.Run("click " + name);
        }

        /// <summary>
        /// A property rather than a field, so each use reads SimulatedIonDevice.Current at that
        /// moment.
        /// </summary>
        private static Quarira.Stubs.Device.SimulatedIonDevice Device => Quarira.Stubs.Device.SimulatedIonDevice.Current;

        private static string SimulatedIonDeviceName()
        {
            return Quarira.Stubs.Device.SimulatedIonDevice.Current.Name;
        }
    }
}
