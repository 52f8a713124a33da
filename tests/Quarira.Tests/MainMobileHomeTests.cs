/*
 * Runs the MainMobile scene from Home after onboarding has already happened. The first StartAtHome
 * onboards once into a data folder, and every later session starts on a fresh copy of it, so each
 * test begins at Home with the simulated device connected. AtHome wraps a test's steps between
 * that start and Stop. Scene start, onboarding, clicks and the shared Printed and log helpers come
 * from MainMobileSceneTests through the static import. The tests act through buttons, the device
 * model and host commands, then check the stored preferences, the device's state and what the
 * screen shows.
 */
using System;
using System.IO;
using System.Linq;
using Quarira.Host;
using Quarira.Stubs.Device;
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static Quarira.Tests.MainMobileSceneTests;

namespace Quarira.Tests
{
    // host: scene MainMobile after onboarding (the second start), driven from Home as a user does.
    public class MainMobileHomeTests
    {
        // A data folder after one onboarding; each test starts on its own copy, so the next start goes to Home.
        private static string onboardedData;

        /// <summary>
        /// Without a dataPath, the session starts on a new copy of the onboarded folder; with one,
        /// it reopens that folder as it is, so data stored by an earlier session on it is kept.
        /// </summary>
        private static HostSession StartAtHome(string dataPath = null)
        {
            // Onboarding runs only on the first call in the test run, and the folder it leaves is
            // reused from then on.
            if (onboardedData == null)
            {
                string first = NewDataPath();
                HostSession onboarding = StartScene(first);
                try
                {
                    Onboard(onboarding);
                    // The Play Demo button marks Home, so onboarding is complete once it shows.
                    Assert.True(RunUntil(() => HostSession.FindActive("btn - Play Demo") != null, 30f), HostSession.Screen());
                }
                finally
                {
                    onboarding.Stop();
                }

                // Set only after onboarding has succeeded, so a failed onboarding is tried again
                // on the next call.
                onboardedData = first;
            }

            if (dataPath == null)
            {
                dataPath = NewDataPath();
                // The copy takes the files directly in the onboarded folder.
                Directory.CreateDirectory(dataPath);
                foreach (string file in Directory.GetFiles(onboardedData))
                {
                    File.Copy(file, Path.Combine(dataPath, Path.GetFileName(file)));
                }
            }

            // Home counts as ready only once the device is connected and the home button shows its
            // name; a test that starts earlier would see placeholders.
            HostSession session = StartScene(dataPath);
            string name = SimulatedIonDevice.Current.Name;
            Assert.True(
                RunUntil(() => ConnectionManager.instance != null && ConnectionManager.instance.isConnected
                               && HostSession.Screen().Contains("Button Text Devi: \"" + name + "\""), 30f),
                HostSession.Screen());
            return session;
        }

        // Runs the test's steps on a session started at Home, and stops the session after them.
        private static void AtHome(Action<HostSession> steps)
        {
            HostSession session = StartAtHome();
            try
            {
                // The session is stopped even when a step fails, so the next test does not start
                // on top of a running one.
                steps(session);
            }
            finally
            {
                session.Stop();
            }
        }

        /// <summary>
        /// Returns null when no active object has the name, so tests can assert that something has
        /// gone with Assert.Null or compare against an expected text.
        /// </summary>
        private static string Text(string name)
        {
            GameObject found = HostSession.FindActive(name);
            return found != null ? found.GetComponent<TMP_Text>().text : null;
        }

        [Fact]
        public void HomeShowsBatteryNameConnectionAndTheDeviceSelector()
        {
            AtHome(session =>
            {
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                TMP_Text battery = HostSession.FindActive("Text Body Battery").GetComponent<TMP_Text>();
                // 87% is the simulated device's battery level when the session starts.
                Assert.Equal("87%", battery.text);
                Assert.Equal(device.Name, Text("Button Text Omar"));
                device.BatteryPercent = 41;
                // A battery change on the device reaches the home label without any action in the
                // app.
                Assert.True(RunUntil(() => battery.text == "41%", 10f), HostSession.Screen());
                Image connectionIcon = HostSession.FindActive("Icon bluetooth_connected").GetComponent<Image>();
                // The connected colour is kept for comparison after disconnecting and
                // reconnecting.
                Color connectedColor = connectionIcon.color;

                // The selector overlay shows the current device; selecting it closes the overlay.
                Click(session, "btn - Button Device Selector");
                Assert.Equal(device.Name, Text("Button Text Curr"));
                Click(session, "btn - Button Select Device");
                // Selecting the current device closes the overlay, so its label is no longer
                // active.
                Assert.Null(HostSession.FindActive("Button Text Curr"));

                // The device goes away: the battery is no longer known and the connection icon changes colour.
                session.Run("device off");
                // The "device off" host command takes the device out of reach; the connection
                // drops.
                Assert.True(RunUntil(() => !ConnectionManager.instance.isConnected, 15f));
                session.Run("wait 1");
                // A second lets the home screen react to the lost connection.
                Assert.NotEqual(connectedColor, connectionIcon.color);
                Assert.Equal("--%", battery.text);

                // It comes back in reach: the app reconnects it on its own (auto-reconnect) and shows it again.
                session.Run("device on");
                // Reconnection happens by itself; the battery returning to 87% shows that fresh
                // data has been read.
                Assert.True(RunUntil(() => ConnectionManager.instance.isConnected && battery.text == "87%", 30f), HostSession.Screen());
                Assert.Equal(connectedColor, connectionIcon.color);

                // "Add new Quarira device" leaves Home for the scan (the connected device is not listed again).
                Click(session, "btn - Button Device Selector");
                Click(session, "btn - Button Add new Quarira devic");
                // The scan screen has replaced Home when Play Demo is gone and the
                // detected-devices heading shows.
                Assert.True(RunUntil(() => HostSession.FindActive("btn - Play Demo") == null && Text("Text Detected Devices") == "Detected Devices", 15f), HostSession.Screen());
                Assert.Empty(Problems());
            });
        }

        [Fact]
        public void HomeIntensityLevelIsStoredAndAppliedOnTheNextStart()
        {
            string dataPath = null;
            AtHome(session =>
            {
                // The folder is kept so the next start can reopen it.
                dataPath = session.Options.DataPath;
                Click(session, "btn - Button Level 2 Scent Inten");
                // The level is stored under two keys, and both must hold it.
                Assert.Equal(2, PlayerPrefs.GetInt("quarira_mobile_scent_intensity_level"));
                Assert.Equal(2, PlayerPrefs.GetInt("quarira_scent_intensity_level"));
                // The scalar is the level divided by four: level 2 gives 0.5, level 4 gives 1.
                Assert.Equal(0.5f, MainMobileFlowController.GlobalIntensityScalar);
                Click(session, "btn - Button Level 4 Scent Inten");
                Assert.Equal(1f, MainMobileFlowController.GlobalIntensityScalar);
                // Leaves level 1 stored for the restart.
                Click(session, "btn - Button Level 1 Scent Inten");
            });

            // The next start on the same data applies the stored level.
            StartAtHome(dataPath).Stop();
            // The restart reads level 1 back, and 1 divided by 4 is 0.25.
            Assert.Equal(0.25f, MainMobileFlowController.GlobalIntensityScalar);
        }

        [Fact]
        public void PlayDemoLoadsTheMinigamesSceneOrSaysItIsNotAvailable()
        {
            AtHome(session =>
            {
                // Whether the scene is in the build decides which result the test expects.
                bool registered = Application.CanStreamedLevelBeLoaded("Minigames");
                Click(session, "btn - Play Demo");
                session.Run("wait 1");
                if (registered)
                {
                    Assert.Equal("Minigames", SceneManager.GetActiveScene().name);
                }
                else
                {
                    // An unavailable scene is logged as an error and Home stays.
                    Assert.Contains(Problems(), line => line.Contains("Scene 'Minigames' is not available"));
                    Assert.NotNull(HostSession.FindActive("btn - Play Demo"));
                }
            });
        }

        [Fact]
        public void CassetteDetailsListTheSixteenChannelsOfTheCartridge()
        {
            AtHome(session =>
            {
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                // The details open only once all sixteen channel names show.
                string screen = ClickUntilAllScentsShow(session, "btn - Button See Cassette Detail");
                // One percent line per channel, sixteen in all.
                Assert.Equal(16, CountLines(screen, "Text Body Percent: "));
                Assert.Contains("Text Mobile Body: \"" + device.ScentPackName + " • Best by: 04/2026\"", screen);
                Click(session, "btn - Button Exit Modal");
                // Exiting the modal removes every percent line.
                Assert.DoesNotContain("Text Body Percent", HostSession.Screen());
                Assert.Empty(Problems());
            });
        }

        [Fact]
        public void HomeScentPreviewPlaysTheMostUsedScentAndTheSharedCooldownBlocksASecondPress()
        {
            AtHome(session =>
            {
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                // The preview shows the device's most used scent before its buttons are used.
                Assert.True(RunUntil(() => HostSession.Screen().Contains("Text Body Scent: \"Peach\""), 10f), HostSession.Screen());
                // Earlier plays are cleared so the counts below start at zero.
                device.ClearRecords();
                // Ordering by hierarchy path gives the three buttons a fixed order to click in.
                string[] buttons = UnityEngine.Object.FindObjectsOfType<ScentPreviewCardController>()
                    .Select(card => PathOf(card.transform.Find("btn - Button Play Scent"))).OrderBy(path => path).ToArray();
                Assert.Equal(3, buttons.Length);
                // The buttons are enabled only once the device can take a command.
                Assert.True(RunUntil(() => GameObject.Find(buttons[0]).GetComponent<Button>().interactable, 10f));

                // Two cards pressed one frame apart: only the first plays; after the cooldown a press plays again.
                session.Run("click " + buttons[0]);
                // This second press comes one frame after the first, while the shared cooldown is
                // active.
                session.Run("click " + buttons[1]);
                Assert.True(RunUntil(() => device.PlayedOdors.Count > 0, 5f));
                session.Run("wait 0.5");
                // Half a second later there is still only one play, so the second press was
                // dropped.
                Assert.Single(device.PlayedOdors);
                // The first card plays channel 15 at full intensity 255.
                Assert.Equal((15, 255), device.PlayedOdors[0]);
                // The cooldown ends and the second card's button becomes enabled again.
                Assert.True(RunUntil(() => GameObject.Find(buttons[1]).GetComponent<Button>().interactable, 5f));
                session.Run("click " + buttons[1]);
                Assert.True(RunUntil(() => device.PlayedOdors.Count == 2, 5f));
            });
        }

        [Fact]
        public void ScentLabNamesSixteenCardsPlaysOneAndMutesAScentOnTheDevice()
        {
            AtHome(session =>
            {
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                string screen = ClickUntilAllScentsShow(session, "btn - Button Navigate to Scent L");
                // Each of the sixteen scent cards has its own info button.
                Assert.Equal(16, CountLines(screen, "btn - Button Scent Category Info"));

                // Preview: the first card plays its channel on the device.
                device.ClearRecords();
                // Clicks the first Play Scent button found by that name.
                Click(session, "btn - Button Play Scent");
                Assert.True(RunUntil(() => device.PlayedOdors.Count == 1, 5f));
                // The channel that was played identifies the card's scent for the info modal.
                int channel = device.PlayedOdors[0].Channel;

                // Info modal of that card: its name; switching the scent off mutes that channel on the device.
                Click(session, "btn - Button Scent Category Info");
                string scent = device.Channels[channel].ScentName;
                Assert.Equal(scent, Text("Text Scent Name"));
                Click(session, "Toggle Scent Enabled");
                // Either a zero volume or a muted flag counts as off on the device.
                Assert.True(RunUntil(() => device.Channels[channel].Volume == 0 || device.Channels[channel].Muted, 5f), string.Join("\n", Printed));
                // The default of 1 means a missing key fails the check; only a stored 0 passes.
                Assert.Equal(0, PlayerPrefs.GetInt("quarira_scent_enabled_" + scent.ToLowerInvariant(), 1));
                // With the scent off, its intensity buttons are disabled.
                Assert.False(HostSession.FindActive("btn - Button Intensity Level 1").GetComponent<Button>().interactable);
                Assert.Empty(Problems());
            });
        }

        [Fact]
        public void ScentLabThirdCardPlaysAndOpensItsOwnScent()
        {
            AtHome(session =>
            {
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                ClickUntilAllScentsShow(session, "btn - Button Navigate to Scent L");
                device.ClearRecords();
                // The "#2" names address the card that the test name calls the third.
                Click(session, "btn - Button Play Scent#2");
                Assert.True(RunUntil(() => device.PlayedOdors.Count == 1, 5f));
                // The channel that played must hold the scent named on that card.
                Assert.Equal(Text("Text Body Scent#2"), device.Channels[device.PlayedOdors[0].Channel].ScentName);
                Click(session, "btn - Button Scent Category Info#2");
                // The info modal opened from that card shows the same scent.
                Assert.Equal(Text("Text Body Scent#2"), Text("Text Scent Name"));
            });
        }

        [Fact]
        public void DeviceSettingsShowTheDeviceAndWriteLedSleepAndIntensity()
        {
            AtHome(session =>
            {
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                Click(session, "btn - Button Navigate to App Pre");
                // The card opens the device settings page for the connected device.
                Click(session, "Current Quarira Card");
                Assert.Equal(device.Name, Text("Device Name Value"));
                Assert.Equal(device.SerialNumber, Text("Serial Number Value"));
                Assert.Equal("Default intensity level is Level 4.", Text("Scent Intensity Detail"));

                Click(session, "LED Dim");
                // The dim setting reaches the device, matches the stored percentage and is below
                // 80.
                Assert.True(RunUntil(() => device.LedBrightness == PlayerPrefs.GetInt("quarira_preferences_led_brightness_percent") && device.LedBrightness < 80, 5f), string.Join("\n", Printed));
                string dimSummary = Text("LED Summary");
                Click(session, "LED Off");
                // Off shows a different summary from Dim.
                Assert.NotEqual(dimSummary, Text("LED Summary"));

                // The service reads the LED setting back from the device after writing it: it matches.
                Assert.True(RunUntil(() => Logged("LED readback round-trip"), 10f), string.Join("\n", Printed));
                Assert.False(Logged("readback did not match"));
                // The device's LED mode after the Off click is 1.
                Assert.Equal(1, device.LedMode);

                Click(session, "Sleep 30 min");
                // The sleep timeout is written to the device in minutes.
                Assert.True(RunUntil(() => device.SleepTimeoutMinutes == 30, 5f), string.Join("\n", Printed));
                Assert.Contains("30 min", Text("Sleep Helper"));
                Click(session, "Level 2 Button");
                // The intensity level chosen here is stored under its own calibration key, apart
                // from the Home level.
                Assert.Equal(2, PlayerPrefs.GetInt("quarira_preferences_calibration_intensity_level"));
                Assert.Contains("Level 2", Text("Scent Intensity Detail"));


                // Auto-reconnect switch: stored off.
                session.Run("click " + PathOf(HostSession.FindActive("Connectivity Card").transform.Find("Switch")));
                // The switch is found under Connectivity Card by its hierarchy path; a click turns
                // auto-reconnect off and stores 0.
                Assert.Equal(0, PlayerPrefs.GetInt("quarira_preferences_auto_reconnect"));

                // Pair New Device opens the scan; Back returns to Device Settings.
                Click(session, "Pair New Device Row");
                // Pair New Device opens the scan screen.
                Assert.Equal("Detected Devices", Text("Text Detected Devices"));
                Click(session, "btn - Button Mobile Back");
                // Back returns to Device Settings rather than Home.
                Assert.True(RunUntil(() => Text("Device Settings Title") == "Device Settings", 5f), HostSession.Screen());
                Assert.Empty(Problems());
            });
        }

        [Fact]
        public void AppPreferencesStoreTogglesOpenLinksAndCopyTheSupportId()
        {
            AtHome(session =>
            {
                Click(session, "btn - Button Navigate to App Pre");
                Click(session, "Notifications Row");
                // Every row starts on; one click must store 0 under its own key.
                foreach ((string row, string key) in new[]
                {
                    ("News & Promotions Row", "quarira_preferences_product_news_notifications_enabled"),
                    ("Usage Analytics Row", "quarira_preferences_analytics_enabled"),
                    ("Crash Reporting Row", "quarira_preferences_crash_reports_enabled"),
                    ("Enable Notifications Row", "quarira_preferences_content_experiences_notifications_enabled"),
                })
                {
                    Click(session, row);
                    // A default of 1 makes a missing key fail.
                    Assert.True(PlayerPrefs.GetInt(key, 1) == 0, row);
                }

                // Cleared so the URL and clipboard lines checked below come only from these
                // clicks.
                Printed.Clear();
                Click(session, "Terms of Service Row");
                Click(session, "Social Discord");
                string supportId = Text("Support ID Value");
                Click(session, "Support ID Row");
                // The host prints clipboard writes; the copied text must be the support ID shown
                // on screen.
                Assert.True(RunUntil(() => Printed.Contains("clipboard: " + supportId), 5f), string.Join("\n", Printed));
                // The Terms row opens its page URL, which the host prints.
                Assert.Contains("open url: https://northwindaroma.example/pages/terms-service", Printed);
                Assert.Contains(Printed, line => line.StartsWith("open url: https://discord.gg/"));
                Assert.Empty(Problems());
            });
        }

        [Fact]
        public void FeedbackIsRefusedWithoutTextAndSentToTheFeedbackServerWithIt()
        {
            AtHome(session =>
            {
                Click(session, "btn - Button Navigate to App Pre");
                Click(session, "Send Feedback Row");
                // A description made only of spaces counts as empty.
                session.Type("What happened?* Input", "   ");
                session.Type("Steps to reproduce* Input", "1. Open the app");
                session.Run("click Send Feedback Button");
                session.Run("wait 1");
                // With no real description, the send button stays disabled and nothing is sent.
                Assert.False(HostSession.FindActive("Send Feedback Button").GetComponent<Button>().interactable);
                // Received lists the reports that reached the host's local feedback server.
                Assert.Empty(session.Feedback.Received);

                // Typing a real description enables the button.
                session.Type("What happened?* Input", "The scent did not play.");
                Click(session, "Severity High");
                Click(session, "Send Feedback Button");
                Assert.True(RunUntil(() => session.Feedback.Received.Count == 1, 10f), HostSession.Screen());
                Assert.Contains("The scent did not play.", session.Feedback.Received[0]);
                Assert.Contains("1. Open the app", session.Feedback.Received[0]);
                // Spaces are removed before matching, so the check does not depend on how the JSON
                // is spaced.
                Assert.Contains("\"severity\":\"High\"", session.Feedback.Received[0].Replace(" ", string.Empty));
                Assert.Empty(Problems());
            });
        }

        [Fact]
        public void DeviceErrorBecomesAnUnreadNotificationThatLeadsToTheFeedbackForm()
        {
            AtHome(session =>
            {
                // No unread notifications before the error.
                Assert.Null(HostSession.FindActive("Unread Notification Indicator"));
                // The device reports error code 217.
                SimulatedIonDevice.Current.ErrorStatus = new byte[] { 217 };
                // The unread indicator appears once the app has read the error from the device.
                Assert.True(RunUntil(() => HostSession.FindActive("Unread Notification Indicator") != null, 10f), HostSession.Screen());

                // The inbox lists the error and marks it read; its action opens the feedback form, prefilled.
                Click(session, "btn - Button Notifications");
                Assert.Equal("Battery sensor issue (Error 217)", Text("Text Notification Title"));
                // Opening the inbox marks the notification read.
                Assert.Null(HostSession.FindActive("Unread Notification Indicator"));
                // Each device error notification has its own contact button, named after the
                // notification ID built from the error code.
                Click(session, "Button Contact Support " + QuariraLocalNotificationManager.BuildDeviceErrorNotificationId(217));
                Assert.True(RunUntil(() => HostSession.FindActive("Send Feedback Button") != null, 5f), HostSession.Screen());
                // The form opens with the description filled in from the error.
                Assert.StartsWith("Quarira reported Battery sensor issue", HostSession.FindActive("What happened?* Input").GetComponentInChildren<TMP_InputField>().text);

                // The device clears the error: the notification goes.
                SimulatedIonDevice.Current.ErrorStatus = Array.Empty<byte>();
                // An empty error status clears the error, and its notification leaves the inbox.
                Assert.True(RunUntil(() => QuariraNotificationInboxService.Instance.Find(QuariraLocalNotificationManager.BuildDeviceErrorNotificationId(217)) == null, 10f));
                Assert.Empty(Problems());
            });
        }

        [Fact]
        public void NotificationRoutesOpenTheirPages()
        {
            AtHome(session =>
            {
                // The routes are opened through the flow controller directly, as a tapped
                // notification would open them.
                MainMobileFlowController flow = UnityEngine.Object.FindObjectOfType<MainMobileFlowController>();
                foreach ((string route, string shown) in new[]
                {
                    ("scent_lab", "Link Learn More about Scent Scie"), ("preferences", "Preferences Title"),
                    ("preferences/device_settings", "Device Settings Title"), ("preferences/app_preferences", "App Preferences Title"),
                    ("Home", "btn - Play Demo"),
                })
                {
                    // Each known route is accepted; half a second lets the page build.
                    Assert.True(flow.TryOpenMobileNotificationRoute(route), route);
                    session.Run("wait 0.5");
                    // Each route's page shows a known element of that page.
                    Assert.True(HostSession.FindActive(shown) != null, route + ":\n" + HostSession.Screen());
                }

                // An unknown route is refused and Home stays.
                Assert.False(flow.TryOpenMobileNotificationRoute("store"));
                Assert.NotNull(HostSession.FindActive("btn - Play Demo"));
            });
        }

        [Fact]
        public void LowMemoryAndFocusChangesKeepHomeRunning()
        {
            AtHome(session =>
            {
                // Taking focus away and giving it back must not end the connection.
                session.Run("focus off");
                Assert.False(Application.isFocused);
                session.Run("wait 1");
                session.Run("focus on");
                // A low-memory signal must be logged and handled without an error.
                session.Run("lowmemory");
                session.Run("wait 1");
                Assert.True(Logged("OS low-memory warning received"));

                // The device is still connected and Home is still showing.
                Assert.True(ConnectionManager.instance.isConnected);
                Assert.NotNull(HostSession.FindActive("btn - Play Demo"));
                Assert.Empty(Problems());
            });
        }

        // Clicks the button, then waits until the screen names the scent of each of the device's 16 channels.
        private static string ClickUntilAllScentsShow(HostSession session, string button)
        {
            Click(session, button);
            // The labels to wait for are built from the device's own channels, so the check
            // follows whatever scents it holds.
            string[] names = SimulatedIonDevice.Current.Channels.Select(channel => "Text Body Scent: \"" + channel.ScentName + "\"").ToArray();
            // All sixteen names must show on the same screen dump.
            Assert.True(RunUntil(() => names.All(HostSession.Screen().Contains), 15f), HostSession.Screen());
            return HostSession.Screen();
        }

        private static bool Logged(string part)
        {
            // Locked because device threads may write to the log while it is read.
            lock (UnityHost.Log)
            {
                return UnityHost.Log.Any(line => line.Contains(part));
            }
        }

        private static string PathOf(Transform node)
        {
            // Builds the full slash-separated path from the root down, for example
            // "Canvas/Card/Button", usable by GameObject.Find and click commands.
            return node.parent == null ? node.name : PathOf(node.parent) + "/" + node.name;
        }

        private static int CountLines(string screen, string part)
        {
            // Counts the lines of the dump that contain the text, so each on-screen element counts
            // once.
            return screen.Split('\n').Count(line => line.Contains(part));
        }
    }
}
