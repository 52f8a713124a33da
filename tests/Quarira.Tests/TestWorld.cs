using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Quarira.Tests
{
    // Starts each test on a fresh Unity stand-in with a virtual clock, a new data folder and the printed lines captured.
    public static class TestWorld
    {
        public static readonly List<string> Printed = new List<string>();

        public static string Start(RuntimePlatform platform = RuntimePlatform.Android, int width = 1080, int height = 2340)
        {
            UnityHost.Reset();
            UnityHost.VirtualClock = true;
            UnityHost.Quiet = true;
            Printed.Clear();
            UnityHost.Print = Printed.Add;
            // A random folder per call keeps one test's data out of the next.
            string dataPath = Path.Combine(Path.GetTempPath(), "quarira-tests", Path.GetRandomFileName());
            UnityHost.Configure(platform, dataPath, width, height);
            return dataPath;
        }

        public static string NewDataPath()
        {
            return Path.Combine(Path.GetTempPath(), "quarira-tests", Path.GetRandomFileName());
        }

        // Steps frames at about the real frame rate (the simulated device answers on its own threads) until the condition holds.
        public static bool RunUntil(System.Func<bool> condition, float seconds)
        {
            // The deadline uses the wall clock, not the virtual one, because the device threads
            // run in real time.
            System.DateTime end = System.DateTime.UtcNow.AddSeconds(seconds);
            while (System.DateTime.UtcNow < end)
            {
                if (condition())
                {
                    return true;
                }

                UnityHost.Step();
                System.Threading.Thread.Sleep(16);
            }

            // One last check after the deadline, so a condition met by the final step still
            // counts.
            return condition();
        }
    }
}
