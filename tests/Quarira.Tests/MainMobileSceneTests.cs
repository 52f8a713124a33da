/*
 * Drives the MainMobile scene through the test host as an Android phone, checking onboarding,
 * pairing, naming, calibration and reconnection against a simulated device. Each test starts a
 * session on a new or reused data folder, runs host commands such as click, swipe, type, wait and
 * device on/off, and asserts on the rendered screen text, on PlayerPrefs and on the simulated
 * device's records. Click and Onboard wait for a control with RunUntil before clicking it. Tests
 * that restart on the same data path check what survives a host restart. Problems gathers logged
 * exceptions and errors so a test can require a clean run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Quarira.Host;
using Quarira.Stubs.Device;
using SELDEREX;
using UnityEngine;
using Xunit;

namespace Quarira.Tests
{
    // host: scene MainMobile loaded as the host loads it (Android phone, fresh or onboarded data folder).
    public class MainMobileSceneTests
    {
        /// <summary>
        /// Collects what the host prints during a session. StartScene clears it on every start, so
        /// it only holds output since the latest start.
        /// </summary>
        internal static readonly List<string> Printed = new List<string>();

        /// <summary>
        /// Builds a unique folder path under the system temp directory from a random file name. The
        /// folder is not created here, so a test passing this path starts on a fresh data folder.
        /// </summary>
        internal static string NewDataPath()
        {
            return Path.Combine(Path.GetTempPath(), "quarira-tests", Path.GetRandomFileName());
        }

        /// <summary>
        /// Silences the host, routes its print output into Printed, and starts MainMobile on the
        /// given data path with the virtual clock on. Passing a path used by an earlier session
        /// resumes that session's stored data.
        /// </summary>
        internal static HostSession StartScene(string dataPath)
        {
            UnityHost.Quiet = true;
            Printed.Clear();
            UnityHost.Print = Printed.Add;
            return HostSession.Start(new HostOptions { Scene = "MainMobile", DataPath = dataPath }, virtualClock: true);
        }

        // Steps frames at about the real frame rate (the simulated device answers on its own threads) until the condition holds.
        internal static bool RunUntil(Func<bool> condition, float seconds)
        {
            // The deadline is measured in wall-clock time, not virtual time, because the simulated
            // device replies on its own threads in real time.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                // The condition is checked before each step, so a condition that already holds
                // returns at once without advancing a frame.
                if (condition())
                {
                    return true;
                }

                // One host frame, then about 16 ms of real time (roughly 60 frames a second) for
                // the device threads to catch up.
                UnityHost.Step();
                Thread.Sleep(16);
            }

            // One last check after the deadline. A false result is not an error here; callers pass
            // it to Assert.True with the current screen as the message.
            return condition();
        }

        internal static string[] Problems()
        {
            // The log list itself is the lock. ToArray copies the matching lines while the lock is
            // held, so the caller gets a fixed snapshot.
            lock (UnityHost.Log)
            {
                return UnityHost.Log.Where(line => line.StartsWith("[Exception]") || line.StartsWith("[Error]")).ToArray();
            }
        }

        [Fact]
        public void FreshStartShowsTheWelcomePage()
        {
            // A new data path has no onboarding flag, so the scene opens on the welcome page;
            // three seconds of waiting let it settle before the screen is read.
            HostSession session = StartScene(NewDataPath());
            session.Run("wait 3");
            string screen = HostSession.Screen();
            session.Stop();

            // Screen text puts labels in double quotes, which is why the expected strings include
            // escaped quotes.
            Assert.Contains("\"Welcome to Quarira!\"", screen);
            Assert.Contains("\"Proceed\"", screen);
            Assert.Contains("\"Assembly Guide\"", screen);
            Assert.Empty(Problems());
        }

        [Fact]
        public void SecondStartAfterOnboardingConnectsTheSavedDeviceAndShowsHome()
        {
            string dataPath = NewDataPath();

            // First start: onboarding as a user goes through it, skipping the optional steps.
            HostSession session = StartScene(dataPath);
            // Read before onboarding so the Home page can later be checked for this exact device
            // name.
            string name = SimulatedIonDevice.Current.Name;
            try
            {
                Onboard(session);
                // Home is recognised by the device button showing the paired device's name; allow
                // up to 30 seconds for the connection to come up.
                Assert.True(RunUntil(() => HostSession.Screen().Contains("Button Text Devi: \"" + name + "\""), 30f), HostSession.Screen());

                // Let's go stored the flag and the transport that onboarding ended on (BLE).
                Assert.Equal(1, PlayerPrefs.GetInt("quarira_mobile_onboarding_complete_v1"));
                Assert.Equal((int)QuariraPreferredTransport.BLE, PlayerPrefs.GetInt("quarira_preferences_preferred_transport"));
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }

            // Second start on the same data: scanning finds the saved device, connects and shows Home without a click.
            session = StartScene(dataPath);
            try
            {
                // Requires both a live connection in ConnectionManager and the name on the Home
                // button, so a Home page reached without connecting does not pass.
                bool home = RunUntil(
                    () => ConnectionManager.instance != null && ConnectionManager.instance.isConnected
                          && HostSession.Screen().Contains("Button Text Devi: \"" + name + "\""),
                    30f);
                string screen = HostSession.Screen();
                Assert.True(home, "Home with the connected device was not reached; screen:\n" + screen);
                // The battery text comes from the simulated device's reply, which shows that data
                // was really read over the restored connection.
                Assert.Contains("Text Body Battery: \"87%\"", screen);
                Assert.DoesNotContain("Welcome to Quarira!", screen);
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void ReturningToTheSceneWithTheDeviceConnectedOpensHomeAtOnce()
        {
            HostSession session = StartScene(NewDataPath());
            string name = SimulatedIonDevice.Current.Name;
            try
            {
                Onboard(session);
                Assert.True(RunUntil(() => HostSession.Screen().Contains("Button Text Devi: \"" + name + "\""), 30f), HostSession.Screen());

                // The scene loads again (as when the app comes back from a game) while the device stays connected.
                UnityHost.LoadScene("MainMobile");
                // Its result is not asserted; the assertions below then check the name, and check
                // that neither the welcome page nor the device list appeared.
                RunUntil(() => HostSession.Screen().Contains("Button Text Devi"), 20f);
                string screen = HostSession.Screen();
                Assert.Contains("Button Text Devi: \"" + name + "\"", screen);
                Assert.DoesNotContain("Welcome to Quarira!", screen);
                Assert.DoesNotContain("Detected Devices", screen);
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void AssemblyGuideSwipesThroughItsFifteenSlidesAndExitsToWelcome()
        {
            HostSession session = StartScene(NewDataPath());
            try
            {
                Click(session, "btn - Welcome Assembly Guide");
                var pictures = new List<string>();
                // Fifteen slides with five dots: the lit dot cycles, e.g. slide 7 lights dot 7 % 5
                // = 2. Continue exists only on slide 14, the last one.
                for (int slide = 0; slide < 15; slide++)
                {
                    Assert.Equal(slide % 5, LitDot());
                    Assert.Equal(slide == 14, HostSession.FindActive("btn - Assembly Guide Continue") != null);
                    // Stores the sprite name of the frame image, or null when the slide has no
                    // frame image or no sprite.
                    pictures.Add(HostSession.FindActive("img - Assembly Guide Frame")?.GetComponent<UnityEngine.UI.Image>().sprite?.name);
                    // The fifteenth left swipe is made on the last slide; the check after the
                    // right swipe below shows it did not move past it.
                    session.Run("swipe left");
                }

                // Only the first eight slides' pictures are checked by name; slide 14 has none.
                Assert.Equal(new[] { "stand", "legs", "arms", "knobs", "adjustments", "device", "open_close_drawer", "sticker" }, pictures.Take(8));
                Assert.Null(pictures[14]);
                Assert.Contains("\"Whew!\"", HostSession.Screen());

                // A swipe to the right goes back one slide; the close button leaves the guide.
                session.Run("swipe right");
                // One right swipe from slide 14 lands on slide 13, and 13 % 5 = 3.
                Assert.Equal(3, LitDot());
                Assert.Contains("Step 8.", HostSession.Screen());
                session.Run("click btn - Assembly Guide Close");
                Assert.Contains("\"Welcome to Quarira!\"", HostSession.Screen());

                // Opened again it starts over; Exit on the last slide returns to Welcome as well.
                Click(session, "btn - Welcome Assembly Guide");
                // Reopening starts again at slide 0, so the guide's position is not kept from the
                // previous visit.
                Assert.Equal(0, LitDot());
                // Fourteen left swipes move from slide 0 to slide 14, where Continue is shown.
                for (int slide = 0; slide < 14; slide++)
                {
                    session.Run("swipe left");
                }

                session.Run("click btn - Assembly Guide Continue");
                Assert.Contains("\"Welcome to Quarira!\"", HostSession.Screen());
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void PairingWithADeviceThatDoesNotAnswerShowsPairingFailedWithRetryAndBack()
        {
            HostSession session = StartScene(NewDataPath());
            try
            {
                // Take(2) stops after "Connect Quarira", leaving the device list open and nothing
                // yet chosen.
                Onboard(session, OnboardingButtons.Take(2));
                Assert.True(RunUntil(() => HostSession.FindActive("btn - Connect") != null, 30f), HostSession.Screen());

                // The device is listed, then switched off: the tap connects to nothing.
                session.Run("device off");
                session.Run("click btn - Connect");
                // The failure page must not appear within 5 seconds but must appear by 9 (5 + 4),
                // which pins the timeout between those two.
                session.Run("wait 5");
                Assert.DoesNotContain("We couldn't connect to your Quarira", HostSession.Screen());
                session.Run("wait 4");
                Assert.Contains("We couldn't connect to your Quarira", HostSession.Screen());

                // Retry scans again and lists the device once it is back on.
                session.Run("device on");
                session.Run("click btn - Pairing Failed Retry");
                Assert.Contains("\"Detected Devices\"", HostSession.Screen());
                Assert.True(RunUntil(() => HostSession.FindActive("btn - Connect") != null, 30f), HostSession.Screen());

                // Back returns to the pairing start.
                session.Run("device off");
                session.Run("click btn - Connect");
                // Nine seconds covers the window measured above, so the failure page is shown when
                // Back is clicked.
                session.Run("wait 9");
                session.Run("click btn - Pairing Failed Back");
                Assert.NotNull(HostSession.FindActive("btn - Button Connect Quarira"));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void PairingConnectsTheSecondListedDevice()
        {
            HostSession session = StartScene(NewDataPath());
            try
            {
                // Take(1) only passes the welcome page; the second device is added before the scan
                // starts.
                Onboard(session, OnboardingButtons.Take(1));
                session.Run("device second");
                Click(session, "btn - Button Connect Quarira");
                // A "#1" suffix names the second row, so this waits until two devices are listed.
                Assert.True(RunUntil(() => HostSession.FindActive("btn - Connect#1") != null, 30f), HostSession.Screen());

                // The second row's Connect pairs the device that row names.
                string second = HostSession.FindActive("Text Device Name#1").GetComponent<TMPro.TMP_Text>().text;
                session.Run("click btn - Connect#1");
                Assert.True(RunUntil(() => HostSession.Screen().Contains("[input] \"" + second + "\""), 30f), HostSession.Screen());
                // Also ties the second row to SimulatedIonDevice.Second rather than to whichever
                // device came first.
                Assert.Equal(SimulatedIonDevice.Second.Name, second);
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void NamingCutsALongNameToWhatTheDeviceKeepsAndWritesIt()
        {
            HostSession session = StartScene(NewDataPath());
            try
            {
                // Take(3) ends on the Connect click, so the naming page opens with the device's
                // current name in the input.
                Onboard(session, OnboardingButtons.Take(3));
                string factoryName = SimulatedIonDevice.Current.Name;
                Assert.True(RunUntil(() => HostSession.Screen().Contains("[input] \"" + factoryName + "\""), 30f), HostSession.Screen());

                session.Run("type \"fld - Mobile Name Device\" Kitchen Quarira");
                session.Run("click btn - Onwards");
                // "Kitchen Quarira" is cut to its first six characters, "Kitche", and both the
                // device's stored name and the host's print line must show that value.
                Assert.True(RunUntil(() => SimulatedIonDevice.Current.Name == "Kitche", 10f), SimulatedIonDevice.Current.Name);
                Assert.Contains("device: set name = Kitche", Printed);
                Assert.Contains("\"Stay in the loop\"", HostSession.Screen());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void GrantingNotificationsStoresTheChoiceAndGoesOnToTheUpdateCheck()
        {
            HostSession session = StartScene(NewDataPath());
            try
            {
                // Take(5) ends with Grant Permissions; the next page must be the update check.
                Onboard(session, OnboardingButtons.Take(5));
                Assert.True(RunUntil(() => HostSession.FindActive("btn - Update Available Maybe Later") != null, 30f), HostSession.Screen());
                // A default of -1 tells a missing key apart from a stored 0, so the test requires
                // that the choice was actually written.
                Assert.Equal(1, PlayerPrefs.GetInt("quarira_notifications_permission_granted", -1));
                Assert.Equal(1, PlayerPrefs.GetInt("quarira_preferences_notifications_enabled", -1));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void CalibrationPlaysFloralThenSweetAtEachLevelAndStoresTheChosenLevel()
        {
            HostSession session = StartScene(NewDataPath());
            try
            {
                // Take(6) ends at Maybe Later, so the Almost There page is showing and Calibrate
                // is clicked in place of Skip.
                Onboard(session, OnboardingButtons.Take(6));
                Click(session, "btn - Almost There Calibrate");
                SimulatedIonDevice device = SimulatedIonDevice.Current;

                // Floral at full strength (level 4); "Wait, what flower?" goes back to positioning.
                device.ClearRecords();
                Click(session, "btn - Calibration Flower Play");
                Assert.True(RunUntil(() => device.PlayedOdors.Count >= 3, 10f));
                // The first odor is channel 2 at 255, the full level 4.
                Assert.Equal((2, 255), device.PlayedOdors[0]);
                session.Run("click btn - Calibration Flower Wait");
                Click(session, "btn - Calibration Flower Play");
                Click(session, "btn - Calibration Flower Smells Great");

                // Sweet's strongest channel (3) at 1/4 .. 4/4 of 255.
                var sweet = new List<int>();
                // Level 3 is chosen again last, so the stored level is the last one picked rather
                // than the strongest one tried.
                foreach (int level in new[] { 1, 2, 3, 4, 3 })
                {
                    device.ClearRecords();
                    Click(session, "btn - Calibration Level " + level);
                    Assert.True(RunUntil(() => device.PlayedOdors.Count >= 3, 10f));
                    sweet.Add(device.PlayedOdors.First(odor => odor.Channel == 3).Intensity);
                }

                // Level/4 of 255 rounded: 63.75 → 64, 127.5 → 128, 191.25 → 191, 255 → 255.
                Assert.Equal(new[] { 64, 128, 191, 255, 191 }, sweet);
                Click(session, "btn - Calibration Intensity Proceed");
                Assert.True(RunUntil(() => HostSession.FindActive("btn - All Done Lets Go") != null, 10f), HostSession.Screen());
                Assert.Equal(3, PlayerPrefs.GetInt("quarira_preferences_calibration_intensity_level"));
                Assert.True(PlayerPrefs.HasKey("quarira_preferences_last_calibration_utc_ticks"));
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void CalibrationFromDeviceSettingsReturnsToDeviceSettingsWithTheNewLevel()
        {
            HostSession session = StartScene(NewDataPath());
            try
            {
                // Full onboarding first, because device settings are reached from the app's main
                // pages.
                Onboard(session);
                Click(session, "btn - Button Navigate to App Pre");
                Click(session, "Current Quarira Card");
                Click(session, "Calibrate Button");
                Click(session, "btn - Calibration Flower Play");
                Click(session, "btn - Calibration Flower Smells Great");
                Click(session, "btn - Calibration Level 1");
                Click(session, "btn - Calibration Intensity Proceed");
                // Returning from calibration shows the new default level in the settings text,
                // here Level 1.
                Assert.True(RunUntil(() => HostSession.Screen().Contains("\"Default intensity level is Level 1.\""), 10f), HostSession.Screen());
                Assert.Contains("\"Device Settings\"", HostSession.Screen());
                Assert.Equal(1, PlayerPrefs.GetInt("quarira_preferences_calibration_intensity_level"));

                // The close button of a second run also returns there.
                Click(session, "Calibrate Button");
                Click(session, "btn - Calibration Positioning Close");
                Assert.Contains("\"Device Settings\"", HostSession.Screen());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void TheDeviceKeepsItsNameLedAndSleepSettingsAcrossHostStarts()
        {
            string dataPath = NewDataPath();
            string stored;
            HostSession session = StartScene(dataPath);
            try
            {
                // Take(3) opens the naming page; the name is typed, then Skip(3) goes through the
                // rest of onboarding, and "Onwards" writes "Den" to the device.
                Onboard(session, OnboardingButtons.Take(3));
                Assert.True(RunUntil(() => HostSession.Screen().Contains("[input] \"ION-"), 30f), HostSession.Screen());
                session.Run("type \"fld - Mobile Name Device\" Den");
                Onboard(session, OnboardingButtons.Skip(3));
                Click(session, "btn - Button Navigate to App Pre");
                Click(session, "Current Quarira Card");
                Click(session, "LED Dim");
                Click(session, "Sleep 30 min");
                // The sleep change is sent to the device asynchronously, so the test waits until
                // the device itself reports 30 minutes.
                Assert.True(RunUntil(() => SimulatedIonDevice.Current.SleepTimeoutMinutes == 30, 30f), HostSession.Screen());
                stored = DeviceSettings(SimulatedIonDevice.Current);
                // Compares against the settings of the device that SimulatedIonDevice.Install()
                // returns, so the test fails if nothing changed from those.
                Assert.NotEqual(stored, DeviceSettings(SimulatedIonDevice.Install()));
            }
            finally
            {
                session.Stop();
            }

            // The next start attaches the device afresh: it answers with what it stored.
            session = StartScene(dataPath);
            try
            {
                // Read straight after the restart, before any frame runs, so the values come from
                // what the simulated device stored, not from anything the app sends again.
                Assert.Equal(stored, DeviceSettings(SimulatedIonDevice.Current));
                // Name is the first joined field, so "Den," means the name survived.
                Assert.StartsWith("Den,", stored);
                Assert.True(RunUntil(() => HostSession.Screen().Contains("Button Text Devi: \"Den\""), 30f), HostSession.Screen());
            }
            finally
            {
                session.Stop();
            }
        }

        private static string DeviceSettings(SimulatedIonDevice device)
        {
            // Joins name, LED mode, LED brightness and sleep timeout with commas, in that order.
            return string.Join(",", device.Name, device.LedMode, device.LedBrightness, device.SleepTimeoutMinutes);
        }

        // The index of the highlighted assembly-guide dot.
        private static int LitDot()
        {
            // Returns the index of the first dot whose colour exactly equals the lit colour, or -1
            // when no dot matches.
            Transform dots = HostSession.FindActive("Pagination Dots").transform;
            Color lit = new Color32(155, 124, 255, 255);
            for (int i = 0; i < dots.childCount; i++)
            {
                if (dots.GetChild(i).GetComponent<MPUIKIT.MPImageBasic>().color == lit)
                {
                    return i;
                }
            }

            return -1;
        }

        // Onboarding as a user goes through it, skipping the optional steps.
        private static readonly string[] OnboardingButtons =
        {
            "btn - Welcome Proceed", "btn - Button Connect Quarira", "btn - Connect", "btn - Onwards", "btn - Grant Permissions",
            "btn - Update Available Maybe Later", "btn - Almost There Skip", "btn - All Done Lets Go",
        };

        internal static void Onboard(HostSession session, IEnumerable<string> buttons = null)
        {
            // Null means the full sequence.
            foreach (string button in buttons ?? OnboardingButtons)
            {
                Click(session, button);
            }
        }

        // Waits for the button to show and take clicks, then clicks it as the host's click command does.
        internal static void Click(HostSession session, string button)
        {
            // When the object has a Button component, its interactable flag decides; otherwise the
            // object only has to be found, because ?? binds more loosely than !=.
            Assert.True(
                RunUntil(() => HostSession.FindActive(button)?.GetComponent<UnityEngine.UI.Button>()?.interactable ?? HostSession.FindActive(button) != null, 30f),
                button + " did not show:\n" + HostSession.Screen());
            session.Run("click " + button);
        }
    }
}
