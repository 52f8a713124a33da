using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
        private static readonly List<string> Printed = new List<string>();

        private static HostSession StartDesktop(string dataPath)
        {
            UnityHost.Quiet = true;
            Printed.Clear();
            UnityHost.Print = Printed.Add;
            return HostSession.Start(new HostOptions { Scene = "Desktop", DataPath = dataPath }, virtualClock: true);
        }

        private static string FreshDataPath()
        {
            return Path.Combine(Path.GetTempPath(), "quarira-tests", Path.GetRandomFileName());
        }

        // Runs frames until the condition holds; short real pauses let the device links and local servers answer.
        private static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                UnityHost.Step();
                Thread.Sleep(2);
            }

            Assert.True(condition(), "timed out waiting for " + what + "\n" + HostSession.Screen());
        }

        private static void WaitForScreen(string text)
        {
            WaitFor(() => HostSession.Screen().Contains(text), "\"" + text + "\" on screen");
        }

        private static void WaitForActive(string name)
        {
            WaitFor(() => HostSession.FindActive(name) != null, name);
        }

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
                session.Run("wait 3");
                string screen = HostSession.Screen();
                Assert.Contains("Text Title: \"Connect Quarira\"", screen);
                Assert.Contains("Text Description: \"Turn on your Quarira", screen);
                Assert.Contains("Text: \"Connect Quarira\"", screen);
                Assert.Contains("Text Link: \"Assembly Guide\"", screen);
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

            // First start: set up over the USB row of the connect page, skip the optional steps, reach Home.
            HostSession session = StartDesktop(dataPath);
            try
            {
                session.Run("wait 1");
                session.Run("click btn - Primary Connect Quarira");
                WaitForActive("Container Desktop Detected Device");
                Assert.Contains("Text Device Name: \"USB Serial\"", HostSession.Screen());
                session.Run("click Container Desktop Detected Device");
                WaitForScreen("fld - Name Device: [input] \"ION-");
                session.Run("click btn - Onwards");
                WaitForScreen("Stay in the loop");
                session.Run("click btn - Secondary Skip");
                WaitForActive("btn - Button Secondary Maybe Lat");
                session.Run("click btn - Button Secondary Maybe Lat");
                WaitForActive("btn - Button Skip");
                session.Run("click btn - Button Skip");
                WaitForScreen("Text Connection : \"Connected\"");
                Assert.Equal(1, PlayerPrefs.GetInt("quarira_desktop_onboarding_complete_v1", 0));
                AssertNoErrorsLogged();
            }
            finally
            {
                session.Stop();
            }

            // Second start on the same data: straight to Home, connected again without any click.
            session = StartDesktop(dataPath);
            try
            {
                WaitForScreen("Text Connection : \"Connected\"");
                string screen = HostSession.Screen();
                Assert.Contains("Button Text Devi: \"" + SimulatedIonDeviceName() + "\"", screen);
                Assert.Contains("Text Battery Per: \"87%\"", screen);
                Assert.NotNull(HostSession.FindActive("Desktop Screen Home Screen - Uni"));
                Assert.Null(HostSession.FindActive("Desktop Screen Set Up"));
                Assert.True(Quarira.Stubs.Device.SimulatedIonDevice.Current.IsSerialOpen);
                AssertNoErrorsLogged();
            }
            finally
            {
                session.Stop();
            }
        }

        private static string SimulatedIonDeviceName()
        {
            return Quarira.Stubs.Device.SimulatedIonDevice.Current.Name;
        }
    }
}
