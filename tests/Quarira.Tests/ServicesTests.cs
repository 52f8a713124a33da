/*
 * Tests app services that work apart from the device link: the loading overlay's token counting
 * and timeouts, the analytics event log and support id, feedback validation and posting, local
 * storage, and the path from a device error to an inbox item and a feedback prefill. Each test
 * starts from TestWorld.Start. Persistence is checked with RestartOnSameData, which resets the
 * Unity host and configures it again on the same data folder, so anything that survives must have
 * been stored under that folder. Async service calls go through RunUntilDone, which steps frames
 * because their continuations run on the Unity loop.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quarira.Stubs.Servers;
using TMPro;
using UnityEngine;
using Xunit;

namespace Quarira.Tests
{
    // services: loading blocker, analytics, feedback, local storage, local notifications into the inbox.
    public class ServicesTests
    {
        // Runs frames until the task ends (its continuations run on the loop, as in Unity).
        private static T RunUntilDone<T>(Task<T> task)
        {
            // The 20-second cap is measured with a Stopwatch, which is wall time, so it does not
            // depend on the host's virtual clock.
            Stopwatch clock = Stopwatch.StartNew();
            while (!task.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                UnityHost.Step();
                Thread.Sleep(2);
            }

            // Completion is asserted before Result is read, so a task that hangs fails with a
            // message instead of blocking the test thread on Result.
            Assert.True(task.IsCompleted, "task did not finish");
            return task.Result;
        }

        private static void RestartOnSameData(string dataPath)
        {
            // Acts as an app restart: the host's in-memory state is reset, then the virtual clock
            // and an Android player at 1080 by 2340 are set up again on the same dataPath. Only
            // what the services stored there carries over.
            UnityHost.Reset();
            UnityHost.VirtualClock = true;
            UnityHost.Configure(RuntimePlatform.Android, dataPath, 1080, 2340);
        }

        [Fact]
        public void LoadingBlockerCountsTokensAndReleasesTimedOutHolds()
        {
            TestWorld.Start();
            // The overlay and its label are built by hand and the overlay starts inactive, so it
            // is visible that Show activates it and updates the label's text.
            var overlay = new GameObject("Global Loading Blocker", typeof(RectTransform), typeof(AppLoadingBlocker));
            var label = new GameObject("Loading Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(overlay.transform, false);
            overlay.SetActive(false);

            AppLoadingBlocker.Show("test_cartridge", "Loading", 5f);
            // Two distinct tokens are now held, and the label shows the text from the latest Show.
            AppLoadingBlocker.Show("test_device_init", "Loading Data", 0f);
            Assert.Equal(2, AppLoadingBlocker.ActiveTokenCount);
            Assert.True(overlay.activeSelf);
            Assert.Equal("Loading Data", label.GetComponent<TextMeshProUGUI>().text);

            // Showing a token that is already held does not add a second hold, so the count stays
            // at 2. Its new text replaces the old one and becomes the label once the other token
            // is hidden.
            AppLoadingBlocker.Show("test_cartridge", "Loading cassette data", 5f);
            Assert.Equal(2, AppLoadingBlocker.ActiveTokenCount);
            AppLoadingBlocker.Hide("test_device_init");
            Assert.Equal(1, AppLoadingBlocker.ActiveTokenCount);
            Assert.True(overlay.activeSelf);
            Assert.Equal("Loading cassette data", label.GetComponent<TextMeshProUGUI>().text);

            // After 4 s of its 5 s timeout the hold remains. Another 1.5 s takes it past 5 s,
            // which releases it, hides the overlay and logs a warning that names the token.
            UnityHost.RunFor(4f);
            Assert.True(AppLoadingBlocker.IsHeld("test_cartridge"));
            UnityHost.RunFor(1.5f);
            Assert.False(AppLoadingBlocker.IsVisible);
            Assert.False(overlay.activeSelf);
            Assert.Contains(UnityHost.Log, line => line.StartsWith("[Warning]") && line.Contains("'test_cartridge' timed out"));

            // Hiding a token that has already timed out throws nothing and leaves the count at 0.
            AppLoadingBlocker.Hide("test_cartridge");
            Assert.Equal(0, AppLoadingBlocker.ActiveTokenCount);
        }

        [Fact]
        public void AnalyticsKeepsAReadableLogAndAStableSupportId()
        {
            string dataPath = TestWorld.Start();
            // Events are read back in the order they were recorded. Property values are strings:
            // booleans as "true" or "false" and floats such as "127.5". An argument that is not
            // supplied leaves its key out, as the missing device_version shows.
            QuariraAnalyticsService.RecordFirmwareCheckResult("mobile_onboarding", "failed", updateAvailable: false, errorReason: "network_or_api_error");
            QuariraAnalyticsService.RecordScentPreview("home", "Lavender", -1, 127.5f, true, null);

            var events = QuariraAnalyticsService.ReadEventLog();
            Assert.Equal(2, events.Count);
            Assert.Equal("oss_firmware_check_result", events[0].Name);
            Assert.Equal("mobile_onboarding", events[0].Surface);
            Assert.Equal("failed", events[0].Properties["result"]);
            Assert.Equal("false", events[0].Properties["update_available"]);
            Assert.Equal("network_or_api_error", events[0].Properties["reason"]);
            Assert.False(events[0].Properties.ContainsKey("device_version"));
            Assert.Equal("oss_scent_preview", events[1].Name);
            Assert.Equal("127.5", events[1].Properties["intensity"]);
            Assert.Equal("true", events[1].Properties["dispatched"]);

            // The support id is 32 lowercase hex characters, stays the same across calls, and is
            // already stamped on events recorded before it was first requested.
            string supportId = RunUntilDone(QuariraAnalyticsService.GetSupportIdAsync());
            Assert.Matches("^[0-9a-f]{32}$", supportId);
            Assert.Equal(supportId, RunUntilDone(QuariraAnalyticsService.GetSupportIdAsync()));
            Assert.Equal(supportId, events[0].SupportId);

            // Both the id and the event log survive a restart on the same data folder.
            RestartOnSameData(dataPath);
            Assert.Equal(supportId, RunUntilDone(QuariraAnalyticsService.GetSupportIdAsync()));
            Assert.Equal(2, QuariraAnalyticsService.ReadEventLog().Count);

            // The user turned analytics off in the preferences: nothing more is recorded.
            PlayerPrefs.SetInt("quarira_preferences_analytics_enabled", 0);
            // The preference is read when an event is recorded, after the restart here, so
            // switching it off takes effect without another restart.
            QuariraAnalyticsService.RecordFirmwareUpdateChoice("mobile_onboarding", "update");
            Assert.Equal(2, QuariraAnalyticsService.ReadEventLog().Count);

            // A fresh world yields a different support id, so the id comes from stored data rather
            // than from anything kept for the whole process.
            TestWorld.Start();
            Assert.NotEqual(supportId, RunUntilDone(QuariraAnalyticsService.GetSupportIdAsync()));
        }

        [Fact]
        public void FeedbackIsValidatedAndNotSentWithoutAnEndpoint()
        {
            TestWorld.Start();
            // A bug report that has WhatHappened but no StepsToReproduce is rejected as Invalid.
            var bug = new QuariraFeedbackSubmission { FeedbackType = "Bug Report", WhatHappened = "Scent did not play." };
            QuariraFeedbackSubmitResult missingSteps = RunUntilDone(QuariraFeedbackService.SubmitAsync(bug));
            Assert.Equal(QuariraFeedbackSubmitStatus.Invalid, missingSteps.Status);

            // Whitespace-only text counts as empty, and a compliment gets its own message in
            // Details.
            QuariraFeedbackSubmitResult empty = RunUntilDone(QuariraFeedbackService.SubmitAsync(new QuariraFeedbackSubmission { FeedbackType = "Compliment", WhatHappened = "  " }));
            Assert.Equal(QuariraFeedbackSubmitStatus.Invalid, empty.Status);
            Assert.Equal("Tell us what you enjoyed before sending your compliment.", empty.Details);

            // Endpoint is static, so it is saved here and restored in finally; otherwise later
            // tests would see it null.
            string saved = QuariraFeedbackService.Endpoint;
            try
            {
                // This submission passes validation, so the NotConfigured status, with Success
                // false, can only come from the missing endpoint.
                QuariraFeedbackService.Endpoint = null;
                var compliment = new QuariraFeedbackSubmission { FeedbackType = "Compliment", WhatHappened = "Lovely scents." };
                QuariraFeedbackSubmitResult result = RunUntilDone(QuariraFeedbackService.SubmitAsync(compliment));
                Assert.Equal(QuariraFeedbackSubmitStatus.NotConfigured, result.Status);
                Assert.False(result.Success);
            }
            finally
            {
                QuariraFeedbackService.Endpoint = saved;
            }
        }

        [Fact]
        public void FeedbackIsPostedAsJsonToTheBackend()
        {
            TestWorld.Start();
            // The environment variable is process-wide; its earlier value is kept and restored in
            // finally, which runs before the using block disposes the server.
            string savedMap = Environment.GetEnvironmentVariable("QUARIRA_HTTP_MAP");
            using (FeedbackServer server = FeedbackServer.Start())
            {
                try
                {
                    // Setting the variable to the server's MapEntry is what routes the submission
                    // to this local stub, which then holds exactly one request body in Received.
                    Environment.SetEnvironmentVariable("QUARIRA_HTTP_MAP", server.MapEntry);
                    var submission = new QuariraFeedbackSubmission
                    {
                        FeedbackType = "Bug Report",
                        Severity = "High",
                        Topic = "Bluetooth",
                        WhatHappened = "The device dropped.",
                        StepsToReproduce = "Connect, wait a minute.",
                        Surface = "mobile_app_preferences",
                        IncludeSystemInfo = true
                    };

                    QuariraFeedbackSubmitResult result = RunUntilDone(QuariraFeedbackService.SubmitAsync(submission));
                    Assert.Equal(QuariraFeedbackSubmitStatus.Submitted, result.Status);
                    Assert.Single(server.Received);
                    // The body is JSON with camelCase keys. Its supportId equals the one the
                    // analytics service returns, and IncludeSystemInfo adds a systemInfo object
                    // whose platform is the configured player.
                    JObject posted = JObject.Parse(server.Received[0]);
                    Assert.Equal("The device dropped.", (string)posted["whatHappened"]);
                    Assert.Equal("High", (string)posted["severity"]);
                    Assert.Equal(RunUntilDone(QuariraAnalyticsService.GetSupportIdAsync()), (string)posted["supportId"]);
                    Assert.Equal("Android", (string)posted["systemInfo"]["platform"]);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("QUARIRA_HTTP_MAP", savedMap);
                }
            }
        }

        [Fact]
        public void LocalStorageKeepsLastIonAndWifiAcrossRestarts()
        {
            string dataPath = TestWorld.Start();
            // With nothing saved, GetLastIon returns the empty string, not null.
            Assert.Equal(string.Empty, LocalStorage.GetLastIon());
            LocalStorage.SaveLastIon("ION-4F21");
            // Saving an empty name afterwards does not replace the stored one; after the restart
            // the earlier name is still read back.
            LocalStorage.SaveLastIon(string.Empty);
            // The Wi-Fi name and password are stored together and read back as the ssid and pw
            // fields of one WifiInfo.
            LocalStorage.SaveWifi("Studio", "s3cret-pass");

            RestartOnSameData(dataPath);
            Assert.Equal("ION-4F21", LocalStorage.GetLastIon());
            WifiInfo wifi = LocalStorage.GetWifi();
            Assert.Equal("Studio", wifi.ssid);
            Assert.Equal("s3cret-pass", wifi.pw);
        }

        [Fact]
        public void DeviceErrorBecomesAnInboxItemThatLeadsToFeedback()
        {
            string dataPath = TestWorld.Start();
            // The light-sleep code produces no inbox item, and ReportDeviceError returns null for
            // it.
            Assert.Null(QuariraLocalNotificationManager.ReportDeviceError(QuariraDeviceErrorCatalog.LightSleepCode));

            // Reporting code 205 yields an item whose id ends in CD, which is 205 in hexadecimal;
            // TryParseNotificationErrorCode turns that id back into 205, and the title carries the
            // code in readable form.
            QuariraNotificationInboxItem item = QuariraLocalNotificationManager.ReportDeviceError(205);
            QuariraNotificationInboxService inbox = QuariraNotificationInboxService.Instance;
            Assert.NotNull(inbox);
            Assert.Equal("local_device_error_CD", item.Id);
            Assert.True(QuariraDeviceErrorCatalog.TryParseNotificationErrorCode(item.Id, out int code));
            Assert.Equal(205, code);
            Assert.Contains("(Error 205)", item.Title);
            // The new item adds one to AttentionCount, and Find returns the same object that the
            // report returned.
            Assert.Equal(1, inbox.AttentionCount);
            Assert.Same(item, inbox.Find(item.Id));

            // The inbox cache brings the item back after a restart on the same data folder.
            RestartOnSameData(dataPath);
            // After the host reset the inbox is reached through EnsureInstance and comes back from
            // its cache with the item still unread.
            inbox = QuariraNotificationInboxService.EnsureInstance();
            Assert.Equal(1, inbox.AttentionCount);
            QuariraNotificationInboxItem cached = inbox.Find("local_device_error_CD");
            Assert.NotNull(cached);

            // Offering a notification stores one prefill. TryConsume hands it out once and returns
            // false afterwards, so a prefill reaches at most one feedback form.
            Assert.True(QuariraNotificationFeedbackContext.TryOfferFromNotification(cached));
            Assert.True(QuariraNotificationFeedbackContext.TryConsume(out QuariraNotificationFeedbackPrefill prefill));
            Assert.Equal(205, prefill.ErrorCode);
            Assert.Contains("(Error 205)", prefill.Prompt);
            Assert.False(QuariraNotificationFeedbackContext.TryConsume(out _));

            // The bell opens the inbox under the page: listing the item marks it read; support hands it to feedback.
            var page = new GameObject("Home", typeof(RectTransform));
            // Show builds the overlay under the given page transform, so the row is found by a
            // path below the page; the row and button names end in the item id.
            QuariraNotificationInboxOverlay.Show("mobile_home_top_nav", page.transform);
            Transform row = page.transform.Find("Notification Inbox Overlay/Notification Inbox Panel/Notification Inbox List/Notification local_device_error_CD");
            Assert.NotNull(row);
            // Listing the item is the only thing that happened to it, and it brings the attention
            // count to 0.
            Assert.Equal(0, inbox.AttentionCount);
            // Calling onClick directly acts as a tap on the row's support button and leaves a new
            // prefill for the same code.
            row.Find("Button Contact Support local_device_error_CD").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.True(QuariraNotificationFeedbackContext.TryConsume(out QuariraNotificationFeedbackPrefill fromInbox));
            Assert.Equal(205, fromInbox.ErrorCode);
            // ClearDeviceError returns true when it removed the item, after which Find returns
            // null.
            Assert.True(QuariraLocalNotificationManager.ClearDeviceError(205));
            Assert.Null(inbox.Find("local_device_error_CD"));
        }
    }
}
