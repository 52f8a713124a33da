// Stand-in for Unity Gaming Services' Analytics (Unity.Services.Analytics): events appended to a local file under Application.persistentDataPath once collection is started.
using System;
using System.IO;
using Unity.Services.Authentication;

namespace Unity.Services.Analytics
{
    public sealed class AnalyticsService
    {
        private bool collecting;

        private AnalyticsService()
        {
        }

        public static AnalyticsService Instance { get; } = new AnalyticsService();

        public void StartDataCollection()
        {
            collecting = true;
        }

        public void StopDataCollection()
        {
            collecting = false;
        }

        public void RecordEvent(string eventName)
        {
            if (!collecting || string.IsNullOrWhiteSpace(eventName))
            {
                return;
            }

            Directory.CreateDirectory(AuthenticationService.Folder);
            File.AppendAllText(
                Path.Combine(AuthenticationService.Folder, "analytics-events.log"),
                DateTime.UtcNow.ToString("o") + " " + eventName + Environment.NewLine);
        }
    }
}
