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
        private static readonly List<string> Printed = new List<string>();

        private static string NewDataPath()
        {
            return Path.Combine(Path.GetTempPath(), "quarira-tests", Path.GetRandomFileName());
        }

        private static HostSession StartScene(string dataPath)
        {
            UnityHost.Quiet = true;
            Printed.Clear();
            UnityHost.Print = Printed.Add;
            return HostSession.Start(new HostOptions { Scene = "MainMobile", DataPath = dataPath }, virtualClock: true);
        }

        // Steps frames at about the real frame rate (the simulated device answers on its own threads) until the condition holds.
        private static bool RunUntil(Func<bool> condition, float seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (condition())
                {
                    return true;
                }

                UnityHost.Step();
                Thread.Sleep(16);
            }

            return condition();
        }

        private static string[] Problems()
        {
            lock (UnityHost.Log)
            {
                return UnityHost.Log.Where(line => line.StartsWith("[Exception]") || line.StartsWith("[Error]")).ToArray();
            }
        }

        [Fact]
        public void FreshStartShowsTheWelcomePage()
        {
            HostSession session = StartScene(NewDataPath());
            session.Run("wait 3");
            string screen = HostSession.Screen();
            session.Stop();

            Assert.Contains("\"Welcome to Quarira!\"", screen);
            Assert.Contains("\"Proceed\"", screen);
            Assert.Contains("\"Assembly Guide\"", screen);
            Assert.Empty(Problems());
        }

        [Fact]
        public void SecondStartAfterOnboardingConnectsTheSavedDeviceAndShowsHome()
        {
            // What completing onboarding leaves behind: the mobile flow's flag and the preferences service's
            // onboarding record with BLE preferred and the connected device saved.
            string dataPath = NewDataPath();
            SimulatedIonDevice device = SimulatedIonDevice.Install();
            UnityHost.Reset();
            UnityHost.Configure(RuntimePlatform.Android, dataPath, 1080, 2340);
            PlayerPrefs.SetInt("quarira_mobile_onboarding_complete_v1", 1);
            PlayerPrefs.SetInt("quarira_preferences_onboarding_complete", 1);
            PlayerPrefs.SetInt("quarira_preferences_preferred_transport", (int)QuariraPreferredTransport.BLE);
            PlayerPrefs.SetInt("quarira_preferences_last_transport", (int)QuariraPreferredTransport.BLE);
            PlayerPrefs.SetString("quarira_preferences_last_ble_device_id", device.BleDeviceId);
            PlayerPrefs.SetString("quarira_preferences_last_ble_device_name", device.Name);
            PlayerPrefs.Save();

            HostSession session = StartScene(dataPath);
            string name = SimulatedIonDevice.Current.Name;
            bool home = RunUntil(
                () => ConnectionManager.instance != null && ConnectionManager.instance.isConnected
                      && HostSession.Screen().Contains("Button Text Devi: \"" + name + "\""),
                30f);
            string screen = HostSession.Screen();
            session.Stop();

            Assert.True(home, "Home with the connected device was not reached; screen:\n" + screen);
            Assert.Contains("Text Body Battery: \"", screen);
            Assert.DoesNotContain("Welcome to Quarira!", screen);
            Assert.Empty(Problems());
        }
    }
}
