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
        private static HostSession Start(string screen = null)
        {
            TestWorld.Start();
            var options = new HostOptions { Scene = "Admin", DataPath = Path.Combine(Path.GetTempPath(), "quarira-tests", Path.GetRandomFileName()) };
            if (screen != null)
            {
                options.ScreenWidth = int.Parse(screen.Split('x')[0]);
                options.ScreenHeight = int.Parse(screen.Split('x')[1]);
            }

            HostSession session = HostSession.Start(options, virtualClock: true);
            session.Run("wait 0.5");
            return session;
        }

        // Steps frames at about the real frame rate (the simulated device answers on its own threads) until the condition holds.
        private static bool Until(Func<bool> condition, float seconds = 15f)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                UnityHost.Step();
                Thread.Sleep(5);
            }

            return condition();
        }

        // The text or input shown by the active object of that name ("Name/Child" for a child of it).
        private static string Text(string name)
        {
            string[] parts = name.Split('/', 2);
            GameObject found = HostSession.FindActive(parts[0]);
            if (found != null && parts.Length > 1)
            {
                found = found.transform.Find(parts[1])?.gameObject;
            }

            TMP_InputField input = found != null ? found.GetComponent<TMP_InputField>() : null;
            return input != null ? input.text : found?.GetComponent<TMP_Text>()?.text;
        }

        // Connect screen, BLE scan (the found ION is connected), then the device status screen reads it.
        private static void ConnectAndRead(HostSession session)
        {
            session.Run("click Connect");
            session.Run("click BLE");
            Assert.True(Until(() => ConnectionManager.instance.isConnected), HostSession.Screen());
            session.Run("click Main Menu");
            session.Run("click Device_Status");
            Assert.True(Until(() => DeviceStatus.instance.initDataLoaded), HostSession.Screen());
            session.Run("click Main Menu");
        }

        private static void OpenMfgTab(HostSession session, string tab, string readValue)
        {
            session.Run("click MFG");
            session.Run("click " + tab);
            Assert.True(Until(() => Text(readValue) != null && Text(readValue) != "..." && Text(readValue) != ""), HostSession.Screen());
        }

        private static SimulatedIonDevice Device => SimulatedIonDevice.Current;

        [Fact]
        public void MainMenuNavigatesRelabelsConnectAndOpensThePrivacyPolicy()
        {
            HostSession session = Start();
            try
            {
                string screen = HostSession.Screen();
                Assert.Contains("Text: \"CONNECT\"", screen);
                Assert.Contains("Device_Status: [button, disabled]", screen);
                Assert.Equal(new Color(1f, 0.4f, 0.7f), HostSession.FindActive("MFG").GetComponent<Image>().color);

                session.Run("click Privacy_Policy");
                Assert.Contains(TestWorld.Printed, line => line.Contains("privacy-policy-ion-admin-app"));

                ConnectAndRead(session);
                Assert.Equal("DISCONNECT", Text("Connect/Text"));
                Assert.True(HostSession.FindActive("MFG").GetComponent<Button>().interactable);

                session.Run("click Device_Status");
                Assert.True(Until(() => Text("deviceNameText") == Device.Name), HostSession.Screen());
                session.Run("click Hamburger_Button");
                session.Run("click BACK");
                Assert.NotNull(HostSession.FindActive("Screen_Main_Menu"));

                session.Run("click Connect");
                Assert.True(Until(() => !ConnectionManager.instance.isConnected));
                Assert.True(Until(() => Text("Connect/Text") == "CONNECT"));
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void OutsideInternalBuildsTheInternalScreensAreHiddenAndPortraitSwapsTheLayout()
        {
            HostSession session = Start("800x1280");
            try
            {
                Assert.NotNull(HostSession.FindActive("Portrait"));
                Assert.Null(HostSession.FindActive("Landscape"));
            }
            finally
            {
                session.Stop();
            }

            // The build flag is the DeviceStatus inspector value; the buttons read it when they start.
            TestWorld.Start();
            session = HostSession.Start(new HostOptions { Scene = "Admin", DataPath = Path.Combine(Path.GetTempPath(), "quarira-tests", Path.GetRandomFileName()) }, virtualClock: true);
            try
            {
                DeviceStatus.instance.internalApp = false;
                UnityHost.Step();
                Assert.Null(HostSession.FindActive("MFG"));
                Assert.NotNull(HostSession.FindActive("Calibrate"));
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
                Assert.Equal("3.4.0", Text("Firmware_Version"));
                Assert.Equal(Device.SerialNumber, Text("ionSerialTF"));
                Assert.Equal("QC-2511-0042", Text("cartridgeSerialTF"));
                Assert.Equal("2025-11-03", Text("catridgeFillDateTF"));
                Assert.Equal("ION2-2.1-" + Device.SerialNumber, Text("Device_Name"));

                session.Run("type ionSerialTF ION2SER999");
                session.Run("type deviceVersionTF 7");
                session.Run("click Submit");
                Assert.True(Until(() => Device.SerialNumber == "ION2SER999" && Device.HardwareVersion == "7"));
                Assert.True(Until(() => Text("Device_Name") == "ION2-7-ION2SER999"));

                session.Run("click Set_Defaults");
                Assert.True(Until(() => Device.Channels[15].ScentName == "Scent 16" && Device.Channels[15].SMaxT == 100, 30f));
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
                OpenMfgTab(session, "Scents", "Scent_Name_15");
                Assert.Equal("Peach", Text("Scent_Name_15"));
                Assert.Equal("Nature Pack", Text("Scent_Pack/Text"));

                session.Run("click Scent_Pack");
                session.Run("type Scent_Name_2 Tulip");
                session.Run("click Reset_Bursts");
                session.Run("click Submit");
                Assert.True(Until(() => Device.FillDate == DateTime.Today.ToString("d") && Device.Channels[15].BurstCount == 0));
                Assert.Equal("Default", Device.ScentPackName);
                Assert.Equal("Tulip", Device.Channels[2].ScentName);
                Assert.Equal("Scent 16", Device.Channels[15].ScentName);

                session.Run("click Frequency");
                Assert.True(Until(() => Text("Frequency_Value_0") == "110"));
                session.Run("type Frequency_Value_1 300000");
                session.Run("click Submit");
                Assert.True(Until(() => Device.Channels[1].Frequency == 300000));
                Assert.Equal(110, Device.Channels[0].Frequency);
                Assert.Equal("256000", Text("Frequency_Value_0"));

                session.Run("click MaxT");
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
                Assert.True(Until(() => Device.Channels[15].SMaxT == 200));
                session.Run("type Mixer_Value_3 50");
                Assert.True(Until(() => Device.Channels[3].SMaxT == 100));

                Device.ClearRecords();
                session.Run("click Play");
                Assert.True(Until(() => Device.PlayedOdors.Any(odor => odor.Channel == 15)));
                Assert.Contains((3, 128), Device.PlayedOdors);
                session.Run("click Stop");
                session.Run("wait 0.2");
                Thread.Sleep(200);
                Device.ClearRecords();
                session.Run("wait 0.5");
                Assert.Empty(Device.PlayedOdors);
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
                Assert.Equal("2-Rose", Text("Scent"));
                session.Run("type Scrollbar 0.25");
                session.Run("click Scrollbar");
                Assert.Equal("25%", Text("Percent"));
                Assert.True(Until(() => Device.Channels[2].SMaxT == 50));

                Device.ClearRecords();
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
