/*
 * Drives the Admin scene end to end and checks both what the screen shows and what the simulated
 * ION device recorded. Each test starts a HostSession with a virtual clock, sends it host commands
 * such as click, type, drag and hold, and polls with Until, which steps frames until a condition
 * holds. Text reads a visible field. ConnectAndRead waits for the intro to connect and load the
 * device status, then returns to the main menu. OpenMfgTab opens a manufacturing tab and waits
 * until its first value arrives from the device. Every test stops its session in a finally block,
 * so a failed assertion still ends the scene.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Quarira.Host;
using Quarira.Stubs.Device;
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Quarira.Tests
{
    // host: scene Admin (the older ION admin app) driven with the host's commands against the simulated device.
    public class AdminTests
    {
        /// <summary>
        /// TestWorld.Start runs before the options are built, so a fresh data folder is made in the
        /// new world when dataPath is null. A screen such as "800x1280" is split on 'x' into width
        /// 800 and height 1280; a string without an 'x' or a number makes int.Parse throw. Passing
        /// the same dataPath to two calls lets the second session read what the first one stored.
        /// </summary>
        private static HostSession Start(string screen = null, string dataPath = null, bool noDevice = false)
        {
            TestWorld.Start();
            var options = new HostOptions { Scene = "Admin", NoDevice = noDevice, DataPath = dataPath ?? TestWorld.NewDataPath() };
            if (screen != null)
            {
                options.ScreenWidth = int.Parse(screen.Split('x')[0]);
                options.ScreenHeight = int.Parse(screen.Split('x')[1]);
            }

            HostSession session = HostSession.Start(options, virtualClock: true);
            // Half a second of virtual time lets the scene run its first frames before any test
            // inspects it.
            session.Run("wait 0.5");
            return session;
        }

        private static bool Until(Func<bool> condition)
        {
            // Returns false rather than throwing when the limit passes, so callers wrap it in
            // Assert.True and pass the screen dump as the failure message.
            return TestWorld.RunUntil(condition, 30f);
        }

        // The text or input shown by the active object of that name ("Name/Child" for a child of it).
        private static string Text(string name)
        {
            // A count of 2 keeps everything after the first '/' as one child path, so
            // "Scent_15/Bursts" looks up the active "Scent_15" and then its child "Bursts".
            string[] parts = name.Split('/', 2);
            GameObject found = HostSession.FindActive(parts[0]);
            if (found != null && parts.Length > 1)
            {
                found = found.transform.Find(parts[1])?.gameObject;
            }

            // An input field's text wins over a TMP_Text on the same object; a missing object,
            // child or text component yields null.
            TMP_InputField input = found != null ? found.GetComponent<TMP_InputField>() : null;
            return input != null ? input.text : found?.GetComponent<TMP_Text>()?.text;
        }

        // The intro connects the ION it finds (skipped when it already did), then the device status screen reads it.
        private static void ConnectAndRead(HostSession session)
        {
            // Both conditions are needed: being connected alone does not mean the intro has
            // reached its demo screen.
            Assert.True(Until(() => ConnectionManager.instance.isConnected && HostSession.FindActive("Screen_CESDemo") != null), HostSession.Screen());
            session.Run("click Main Menu");
            session.Run("click Device_Status");
            // initDataLoaded turns true only once the status screen has read the device, so later
            // steps can rely on that data.
            Assert.True(Until(() => DeviceStatus.instance.initDataLoaded), HostSession.Screen());
            session.Run("click Main Menu");
        }

        private static void OpenMfgTab(HostSession session, string tab, string readValue)
        {
            session.Run("click MFG");
            session.Run("click " + tab);
            // The field shows "..." or empty text until the device answers, so only a real value
            // ends the wait.
            Assert.True(Until(() => Text(readValue) != null && Text(readValue) != "..." && Text(readValue) != ""), HostSession.Screen());
        }

        /// <summary>
        /// Read fresh on each use, so it follows whichever device SimulatedIonDevice.Current points
        /// at when the line runs.
        /// </summary>
        private static SimulatedIonDevice Device => SimulatedIonDevice.Current;

        [Fact]
        public void IntroConnectsTheIonItFindsAndKnowsItAgainNextTime()
        {
            // The same data folder is given to both sessions, so the second intro can find the
            // last ION that the first one saved.
            string dataPath = TestWorld.NewDataPath();
            HostSession session = Start(dataPath: dataPath);
            try
            {
                // No last ION is stored yet, so the intro reports this one as new.
                Assert.True(Until(() => Text("Loading_Text") == "NEW ION Device found..."), HostSession.Screen());
                Assert.True(Until(() => ConnectionManager.instance.isConnected && HostSession.FindActive("Screen_CESDemo") != null));
                Assert.Equal(Device.Name, LocalStorage.GetLastIon());
            }
            finally
            {
                session.Stop();
            }

            // The second start reuses the folder, so the intro now names the device as the last
            // one connected.
            session = Start(dataPath: dataPath);
            try
            {
                Assert.True(Until(() => Text("Loading_Text") == "Last Connected ION Device found..."), HostSession.Screen());
                Assert.True(Until(() => ConnectionManager.instance.isConnected));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void IntroWithoutAnIonWorksOfflineAndSkipGoesToConnect()
        {
            // With no device, the intro reports that none was found and still reaches the demo
            // screen, offline.
            HostSession session = Start(noDevice: true);
            try
            {
                Assert.True(Until(() => Text("Loading_Text") == "Unable to find device."));
                Assert.True(Until(() => HostSession.FindActive("Screen_CESDemo") != null));
                Assert.False(ConnectionManager.instance.isConnected);

                // UPDATE followed by Skip leads to the connect screen rather than a scan.
                session.Run("click UPDATE");
                session.Run("click Skip");
                Assert.NotNull(HostSession.FindActive("Screen_Connect"));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void FirmwareCheckAgainstTheOtaJsonPromptsForTheStoredWifi()
        {
            HostSession session = Start();
            try
            {
                ConnectAndRead(session);
                session.Run("click UPDATE");
                session.Run("click Check_Firmware");
                Assert.True(Until(() => HostSession.FindActive("PopUp_Wifi") != null), HostSession.Screen());
                // No Wi-Fi is stored yet, so the pop-up opens with an empty SSID.
                Assert.Equal("", Text("SSID"));
                session.Run("type SSID MyNet");
                session.Run("type Password secret");
                session.Run("click Save_Wifi");
                Assert.Equal("MyNet", LocalStorage.GetWifi().ssid);
                // "other" is typed but never saved; the next check refills the pop-up from
                // storage, so it shows MyNet and secret again.
                session.Run("type SSID other");
                session.Run("click Check_Firmware");
                Assert.True(Until(() => Text("SSID") == "MyNet" && Text("Password") == "secret"));

                // The release repository (not internal builds) names the device's own version: up to date, the device settings show.
                DeviceStatus.instance.internalApp = false;
                // The release file names version 3.4.0, which is the firmware the simulated device
                // reports in the MFG General test, so the check finds nothing newer.
                File.WriteAllText(Path.Combine(Application.persistentDataPath, "ota-updates", "example-ota", "updates", "OTAupdate.json"), "{\"Version\":\"3.4.0\"}");
                session.Run("click UPDATE");
                session.Run("click Check_Firmware");
                Assert.True(Until(() => HostSession.FindActive("Screen_Device_Status") != null), HostSession.Screen());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void SeveralIonsWithTheLastOneOfferItThenListThemAllAndThePickedOneConnects()
        {
            HostSession session = Start();
            try
            {
                // Adds a second simulated ION. Saving the first one's name as the last ION makes
                // the intro offer to auto-connect to it.
                session.Run("device second");
                LocalStorage.SaveLastIon(Device.Name);
                Assert.True(Until(() => Text("Message") != null), HostSession.Screen());
                Assert.EndsWith("Auto connecting to last known device: " + Device.Name, Text("Message"));
                // Cancelling the offer closes the pop-up and lists every found ION, with the
                // current device first and the second after it.
                session.Run("click Cancel_Last");
                Assert.Null(HostSession.FindActive("PopUp_Last_Ion"));
                string second = SimulatedIonDevice.Second.Name;
                Assert.Equal(new[] { Device.Name, second }, HostSession.FindActive("Ions").GetComponentsInChildren<PopUpIonButton>().Select(row => row.GetComponentInChildren<TMP_Text>().text));

                // Each row is clicked by its device name. Connecting to the second device also
                // makes it the stored last ION.
                session.Run("click " + second);
                Assert.True(Until(() => ConnectionManager.instance.isConnected && HostSession.FindActive("Screen_CESDemo") != null), HostSession.Screen());
                Assert.Equal(second, LocalStorage.GetLastIon());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void AnIonWithoutACartridgeGetsTheNoCartridgePopUpAndRefreshReloadsTheDeviceStatus()
        {
            HostSession session = Start();
            try
            {
                ConnectAndRead(session);
                // The host command puts the device into error state 1, which this screen answers
                // with the no-cartridge pop-up.
                session.Run("device-error 1");
                Assert.True(Until(() => HostSession.FindActive("PopUp_No_Cartridge") != null), HostSession.Screen());
                // Refresh closes the pop-up and lands on the device status screen.
                session.Run("click Refresh_Cartridge");
                Assert.Null(HostSession.FindActive("PopUp_No_Cartridge"));
                Assert.NotNull(HostSession.FindActive("Screen_Device_Status"));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void MainMenuNavigatesRelabelsConnectAndOpensThePrivacyPolicy()
        {
            HostSession session = Start();
            try
            {
                ConnectAndRead(session);
                // Once connected and read, the MFG button takes the colour (1, 0.4, 0.7).
                Assert.Equal(new Color(1f, 0.4f, 0.7f), HostSession.FindActive("MFG").GetComponent<Image>().color);

                session.Run("click Privacy_Policy");
                // Opening the policy is only printed by the host, so the test looks in
                // TestWorld.Printed for the page's path.
                Assert.Contains(TestWorld.Printed, line => line.Contains("privacy-policy-ion-admin-app"));

                session.Run("click Device_Status");
                Assert.True(Until(() => Text("deviceNameText") == Device.Name), HostSession.Screen());
                // The hamburger menu's BACK button returns from device status to the main menu.
                session.Run("click Hamburger_Button");
                session.Run("click BACK");
                Assert.NotNull(HostSession.FindActive("Screen_Main_Menu"));

                // Connected, Connect disconnects; then it opens the connect screen, whose BLE scan connects again.
                session.Run("click Connect");
                // The first Connect disconnects; its label then reads CONNECT, and Device_Status
                // is shown disabled in the screen dump.
                Assert.True(Until(() => Text("Connect/Text") == "CONNECT"));
                Assert.Contains("Device_Status: [button, disabled]", HostSession.Screen());
                session.Run("click Connect");
                session.Run("click BLE");
                Assert.True(Until(() => ConnectionManager.instance.isConnected));
                session.Run("click Main Menu");
                // After reconnecting, the label reads DISCONNECT again and MFG is interactable
                // once more.
                Assert.True(Until(() => Text("Connect/Text") == "DISCONNECT"));
                Assert.True(HostSession.FindActive("MFG").GetComponent<Button>().interactable);
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void OutsideInternalBuildsTheInternalScreensAreHiddenAndPortraitSwapsTheLayout()
        {
            // An 800x1280 screen is taller than it is wide, so the portrait background shows and
            // the landscape one does not.
            HostSession session = Start("800x1280", noDevice: true);
            try
            {
                Assert.NotNull(HostSession.FindActive("portraitBG"));
                Assert.Null(HostSession.FindActive("landscapeBG"));

                // The build flag is the DeviceStatus inspector value; the menu buttons read it when they first show.
                DeviceStatus.instance.internalApp = false;
                session.Run("click Main Menu");
                Assert.NotNull(HostSession.FindActive("Portrait"));
                Assert.Null(HostSession.FindActive("Landscape"));
                // With internalApp false, MFG is hidden while Calibrate still shows.
                Assert.Null(HostSession.FindActive("MFG"));
                Assert.NotNull(HostSession.FindActive("Calibrate"));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void MfgOpenedStraightAfterTheIntroAndAReconnectReadsAndWritesTheDevice()
        {
            HostSession session = Start();
            try
            {
                // Waits out the intro, then disconnects and reconnects through the connect screen.
                // The virtual waits give the disconnect and the BLE scan time to finish.
                Assert.True(Until(() => ConnectionManager.instance.isConnected && HostSession.FindActive("Screen_CESDemo") != null), HostSession.Screen());
                session.Run("click Main Menu");
                session.Run("click Connect");
                session.Run("wait 2");
                session.Run("click Connect");
                session.Run("wait 0.5");
                session.Run("click BLE");
                session.Run("wait 9");
                Assert.True(Until(() => ConnectionManager.instance.isConnected), HostSession.Screen());
                // The hamburger leads back to the main menu, and MFG is opened from there without
                // first visiting device status.
                session.Run("click Hamburger_Button");
                session.Run("click Main Menu");
                OpenMfgTab(session, "General", "Firmware_Version");
                // The device name is built as "ION2-", the hardware version, "-" and the serial,
                // e.g. "ION2-2.1-" plus the serial here.
                Assert.Equal("ION2-2.1-" + Device.SerialNumber, Text("Device_Name"));
                Assert.Equal(Device.SerialNumber, Text("ionSerialTF"));
                session.Run("type ionSerialTF ION2SER777");
                session.Run("click Submit");
                // Submit writes the serial typed into the field to the device.
                Assert.True(Until(() => Device.SerialNumber == "ION2SER777"));

                OpenMfgTab(session, "Scents", "Scent_15/Bursts");
                // The Scents tab also reads after a reconnect: tube 15 reports 225 bursts.
                Assert.Equal("225", Text("Scent_15/Bursts"));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void OfflineThenTheIonSwitchedOnUpdateScansAgainAndConnects()
        {
            HostSession session = Start(noDevice: true);
            try
            {
                Assert.True(Until(() => HostSession.FindActive("Screen_CESDemo") != null));
                // Switches the simulated device on while the intro sits offline. The 1.5 s real
                // pause and half a virtual second come before UPDATE scans again.
                session.Run("device on");
                Thread.Sleep(1500);
                session.Run("wait 0.5");
                session.Run("click UPDATE");
                Assert.True(Until(() => ConnectionManager.instance.isConnected && HostSession.FindActive("Screen_CESDemo") != null), HostSession.Screen());
                session.Run("click Main Menu");
                session.Run("click Device_Status");
                Assert.True(Until(() => Text("deviceNameText") == Device.Name), HostSession.Screen());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void WithBluetoothOffTheIntroAsksToTurnItOnThenFindsAndConnectsTheIon()
        {
            HostSession session = Start();
            try
            {
                // With Bluetooth off, the intro shows the OK_Ble prompt and neither connects nor
                // reaches the demo screen within 8.
                session.Run("bluetooth off");
                Assert.True(Until(() => HostSession.FindActive("OK_Ble") != null), HostSession.Screen());
                Assert.False(TestWorld.RunUntil(() => ConnectionManager.instance.isConnected || HostSession.FindActive("Screen_CESDemo") != null, 8f));
                // Bluetooth is back on before OK is clicked, so the retried scan finds the ION and
                // connects.
                session.Run("bluetooth on");
                session.Run("click OK_Ble");
                Assert.True(Until(() => ConnectionManager.instance.isConnected && HostSession.FindActive("Screen_CESDemo") != null), HostSession.Screen());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void MfgGeneralReadsTheDeviceWritesChangesAndSetsDefaults()
        {
            HostSession session = Start();
            try
            {
                ConnectAndRead(session);
                OpenMfgTab(session, "General", "Firmware_Version");
                // Each field mirrors the simulated device's stored values.
                Assert.Equal("3.4.0", Text("Firmware_Version"));
                Assert.Equal(Device.SerialNumber, Text("ionSerialTF"));
                Assert.Equal("QC-2511-0042", Text("cartridgeSerialTF"));
                Assert.Equal("2025-11-03", Text("catridgeFillDateTF"));
                Assert.Equal("ION2-2.1-" + Device.SerialNumber, Text("Device_Name"));

                // With version 7 and serial ION2SER999, the name becomes "ION2-7-ION2SER999" once
                // Submit has written both.
                session.Run("type ionSerialTF ION2SER999");
                session.Run("type deviceVersionTF 7");
                session.Run("click Submit");
                Assert.True(Until(() => Device.SerialNumber == "ION2SER999" && Device.HardwareVersion == "7"));
                Assert.True(Until(() => Text("Device_Name") == "ION2-7-ION2SER999"));

                // Nine virtual seconds let the defaults reach every tube. Afterwards tube 15 is
                // named "Scent 16", its SMaxT is 100, the pack is "Default" and every burst count
                // is 0.
                session.Run("click Set_Defaults");
                session.Run("wait 9");
                Assert.True(Until(() => Device.Channels[15].ScentName == "Scent 16" && Device.Channels[15].SMaxT == 100));
                Assert.Equal("Default", Device.ScentPackName);
                Assert.All(Device.Channels, channel => Assert.Equal(0, channel.BurstCount));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void MfgScentsFrequencyAndMaxTReadAndWriteTheTubes()
        {
            HostSession session = Start();
            try
            {
                ConnectAndRead(session);
                OpenMfgTab(session, "Scents", "Scent_15/Bursts");
                Assert.Equal("225", Text("Scent_15/Bursts"));
                Assert.Equal("Nature Pack", Text("Scent_Pack/Text"));
                // There is one name field per channel, 0 to 15, each showing that channel's scent.
                Assert.All(Enumerable.Range(0, 16), i => Assert.Equal(Device.Channels[i].ScentName, Text("Scent_Name_" + i)));

                // Clicking the pack sets it to Default, Tulip renames tube 2 and Reset_Bursts
                // zeroes the counts. Submit then writes all of this, plus today's date in short
                // "d" format as the fill date.
                session.Run("click Scent_Pack");
                session.Run("type Scent_Name_2 Tulip");
                session.Run("click Reset_Bursts");
                session.Run("click Submit");
                Assert.True(Until(() => Device.FillDate == DateTime.Today.ToString("d") && Device.Channels[15].BurstCount == 0));
                Assert.Equal("Default", Device.ScentPackName);
                Assert.Equal("Tulip", Device.Channels[2].ScentName);
                Assert.Equal("Scent 16", Device.Channels[15].ScentName);

                // The Frequency tab lists tube 0 at 110 and shows tube 2's new name beside its
                // row.
                session.Run("click Frequency");
                Assert.True(Until(() => Text("Frequency_Value_0") == "110"));
                Assert.Equal("Tulip", Text("Frequency_2/Scent"));
                // Only tube 1 changes on the device; tube 0 keeps 110.
                session.Run("type Frequency_Value_1 300000");
                session.Run("click Submit");
                Assert.True(Until(() => Device.Channels[1].Frequency == 300000));
                Assert.Equal(110, Device.Channels[0].Frequency);
                Assert.Equal("256000", Text("Frequency_Value_0"));

                session.Run("click MaxT");
                // The MaxT tab reads tube 0 at 250, and a typed 4321 is written to its TMaxT.
                Assert.True(Until(() => Text("MaxT_Value_0") == "250"));
                session.Run("type MaxT_Value_0 4321");
                session.Run("click Submit");
                Assert.True(Until(() => Device.Channels[0].TMaxT == 4321));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void MixerRowsSetSMaxTAndPlaySendsTheWholeMixUntilStopped()
        {
            HostSession session = Start();
            try
            {
                ConnectAndRead(session);
                OpenMfgTab(session, "Mixer", "Mixer_Value_15");
                // A tube's SMaxT is twice its mixer value: opening the tab gives tube 15 an SMaxT
                // of 200, and typing 50 into row 3 gives an SMaxT of 100.
                Assert.True(Until(() => Device.Channels[15].SMaxT == 200));
                session.Run("type Mixer_Value_3 50");
                Assert.True(Until(() => Device.Channels[3].SMaxT == 100));

                // Clearing the records first means any plays seen next come only from Play.
                Device.ClearRecords();
                session.Run("click Play");
                Assert.True(Until(() => Device.PlayedOdors.Any(odor => odor.Channel == 15)));
                Assert.Contains((3, 128), Device.PlayedOdors);
                // The virtual wait and the real sleep let sends already under way land before the
                // records are cleared. The next half second must then add no plays.
                session.Run("click Stop");
                session.Run("wait 0.2");
                Thread.Sleep(200);
                Device.ClearRecords();
                session.Run("wait 0.5");
                Assert.Empty(Device.PlayedOdors);

                // Dragging a row's handle halfway, or a slice out from the pie's centre, sets the tube's share.
                session.Run("drag Handle -200 0");
                Assert.True(Until(() => Device.Channels[0].SMaxT == 100));
                // The drag sets row 7 to 50.51, which becomes SMaxT 101 (50.51 × 2 = 101.02,
                // rounded).
                session.Run("drag Slice_7 0 200");
                Assert.Equal("50.51", Text("Mixer_Value_7"));
                Assert.True(Until(() => Device.Channels[7].SMaxT == 101));

                // The pie's Clear All empties every slice, and its row sets the tube's sMaxT to 0.
                session.Run("click Clear_All");
                Assert.True(Until(() => Device.Channels.All(channel => channel.SMaxT == 0)));
                // Cleared rows show "0.00", and every SMaxT is written as 0.
                Assert.Equal("0.00", Text("Mixer_Value_15"));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void CalibrationScrollbarSetsSMaxTAndHoldingTestBurstsTheTube()
        {
            HostSession session = Start();
            try
            {
                ConnectAndRead(session);
                session.Run("click Calibrate");
                session.Run("click Tube_2");
                // Tube_2's label starts with its number, "2-".
                Assert.StartsWith("2-", Text("Scent"));
                // Setting the scrollbar to 0.25 shows "25%" and writes SMaxT 50, a quarter of 200.
                session.Run("type Scrollbar 0.25");
                session.Run("click Scrollbar");
                Assert.Equal("25%", Text("Percent"));
                Assert.True(Until(() => Device.Channels[2].SMaxT == 50));

                Device.ClearRecords();
                // Holding Test for 0.3 seconds bursts the chosen tube repeatedly, so at least two
                // plays are recorded, all of them on channel 2.
                session.Run("hold Test 0.3");
                Assert.True(Until(() => Device.PlayedOdors.Count >= 2));
                Assert.All(Device.PlayedOdors, odor => Assert.Equal(2, odor.Channel));
            }
            finally
            {
                session.Stop();
            }
        }
    }
}
