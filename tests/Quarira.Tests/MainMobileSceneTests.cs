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
        internal static readonly List<string> Printed = new List<string>();

        private static string NewDataPath()
        {
            return Path.Combine(Path.GetTempPath(), "quarira-tests", Path.GetRandomFileName());
        }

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

        internal static string[] Problems()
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
            string dataPath = NewDataPath();

            // First start: onboarding as a user goes through it, skipping the optional steps.
            HostSession session = StartScene(dataPath);
            string name = SimulatedIonDevice.Current.Name;
            try
            {
                Click(session, "btn - Welcome Proceed");
                Click(session, "btn - Button Connect Quarira");
                Click(session, "btn - Connect");
                Click(session, "btn - Onwards");
                Click(session, "btn - Grant Permissions");
                Click(session, "btn - Update Available Maybe Later");
                Click(session, "btn - Almost There Skip");
                Click(session, "btn - All Done Lets Go");
                Assert.True(RunUntil(() => HostSession.Screen().Contains("Button Text Devi: \"" + name + "\""), 30f), HostSession.Screen());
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
                bool home = RunUntil(
                    () => ConnectionManager.instance != null && ConnectionManager.instance.isConnected
                          && HostSession.Screen().Contains("Button Text Devi: \"" + name + "\""),
                    30f);
                string screen = HostSession.Screen();
                Assert.True(home, "Home with the connected device was not reached; screen:\n" + screen);
                Assert.Contains("Text Body Battery: \"87%\"", screen);
                Assert.DoesNotContain("Welcome to Quarira!", screen);
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }

        // Waits for the button to show, then clicks it as the host's click command does.
        internal static void Click(HostSession session, string button)
        {
            Assert.True(RunUntil(() => HostSession.FindActive(button) != null, 30f), button + " did not show:\n" + HostSession.Screen());
            session.Run("click " + button);
        }
    }
}
