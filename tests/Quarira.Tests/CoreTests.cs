/*
 * These tests drive the app's shared building blocks inside the test host's simulated Unity world.
 * Each test first calls TestWorld.Start to reset that world, then builds the GameObjects it needs
 * and checks what users or other code would see. That includes printed "open url" lines, log
 * lines, text and active state. The helpers let a test build a UI piece and fill a private
 * serialized field the way a loaded scene would.
 */
using System.Collections.Generic;
using System.Reflection;
using Quarira.Host;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Quarira.Tests
{
    // core: error catalog, external links, version, FPS display, shared widgets, Singleton.
    public class CoreTests
    {
        /// <summary>
        /// Creates a GameObject that already has a RectTransform, parents it without keeping world
        /// position, and returns the requested component. When T is RectTransform, GetComponent
        /// finds the one made with the object and returns it, so no second one is added.
        /// </summary>
        private static T AddUi<T>(string name, Transform parent) where T : Component
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            if (parent != null)
            {
                gameObject.transform.SetParent(parent, false);
            }

            // Looks the component up before adding it, because some types, such as RectTransform,
            // already exist on the new object.
            T existing = gameObject.GetComponent<T>();
            return existing != null ? existing : gameObject.AddComponent<T>();
        }

        // What the scene file holds in a private [SerializeField].
        private static void SetSerialized(object component, string field, object value)
        {
            // Only instance non-public fields are searched, so the name must match the declared
            // private field exactly. An unknown name gives null from GetField, and the chained
            // SetValue then throws.
            component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, value);
        }

        [Fact]
        public void ErrorCatalogAnswersKnownUnknownAndSleepCodes()
        {
            // Known codes come back with their description and LED pattern. An unknown code comes
            // back with a fixed fallback text, and looking it up must not log an error.
            TestWorld.Start();

            Assert.Equal("Cartridge not inserted", ErrorLookup.GetErrorDescription(1));
            Assert.Equal("Fast blinking green", ErrorLookup.GetLedState(1));
            Assert.Equal("Unknown error code.", ErrorLookup.GetErrorDescription(9999));
            Assert.DoesNotContain(UnityHost.Log, line => line.StartsWith("[Error]"));

            // Code 205 is an entry that carries a depleted channel number, 5. An unknown code is
            // not in the catalog but still counts as reportable. Code 0 and the light-sleep code
            // are the only ones here that are not reportable.
            Assert.True(QuariraDeviceErrorCatalog.TryGet(205, out QuariraDeviceErrorDefinition depleted));
            Assert.Equal(5, depleted.DepletedChannelNumber);
            Assert.False(QuariraDeviceErrorCatalog.TryGet(9999, out _));
            Assert.False(QuariraDeviceErrorCatalog.IsReportable(QuariraDeviceErrorCatalog.LightSleepCode));
            Assert.True(QuariraDeviceErrorCatalog.IsReportable(1));
            Assert.True(QuariraDeviceErrorCatalog.IsReportable(9999));
            Assert.False(QuariraDeviceErrorCatalog.IsReportable(0));

            // The suffix after the prefix is read as hex: C9 is 12×16+9 = 201. A name with a
            // different prefix is not parsed.
            Assert.True(QuariraDeviceErrorCatalog.TryParseNotificationErrorCode("local_device_error_C9", out int code));
            Assert.Equal(201, code);
            Assert.False(QuariraDeviceErrorCatalog.TryParseNotificationErrorCode("firmware_update_1", out _));
        }

        [Fact]
        public void ExternalLinksOpenThroughApplicationAndRefuseAnEmptyUrl()
        {
            // The host prints each URL that would open. Only the privacy policy line is expected,
            // so the whitespace-only URL must be refused without printing anything.
            TestWorld.Start();

            Assert.True(QuariraExternalLinks.TryOpenUrl(QuariraExternalLinks.PrivacyPolicyUrl));
            Assert.False(QuariraExternalLinks.TryOpenUrl("   "));
            Assert.Equal(new[] { "open url: https://scentmaker.example/pages/privacy-policy" }, TestWorld.Printed);

            // Six social platforms are listed and YouTube is not among them. Each one must have an
            // https URL and a label of its own, not the generic fallback label.
            QuariraSocialPlatform[] platforms = QuariraExternalLinks.GetSocialPlatforms();
            Assert.Equal(6, platforms.Length);
            Assert.DoesNotContain(QuariraSocialPlatform.YouTube, platforms);
            foreach (QuariraSocialPlatform platform in platforms)
            {
                Assert.StartsWith("https://", QuariraExternalLinks.GetSocialUrl(platform));
                Assert.NotEqual("Social link", QuariraExternalLinks.GetSocialLabel(platform));
            }
        }

        [Fact]
        public void VersionAndWhatsNewFallBackWhenNoAssetShips()
        {
            // The test runs as an iPhone build with no version or release-notes asset. Both caches
            // are cleared so that values computed by an earlier test on another platform are not
            // reused.
            TestWorld.Start(RuntimePlatform.IPhonePlayer);
            QuariraBuildVersion.ClearCache();
            QuariraAppReleaseInfoProvider.ClearCache();

            Assert.Equal(Application.version + " (iOS development build)", QuariraBuildVersion.DisplayVersion);
            Assert.StartsWith("ios-0", QuariraBuildVersion.DiagnosticBuildIdentity);
            Assert.Equal("Quarira Scent Studio v" + Application.version, QuariraAppReleaseInfoProvider.BuildDisplayVersionLine());

            QuariraAppReleaseInfo.AppReleaseEntry release = QuariraAppReleaseInfoProvider.LatestRelease;
            Assert.Equal(Application.version, release.Version);
            // With no release notes shipped, the latest release is built from Application.version
            // and gets a single placeholder line. A line limit of 0 gives an empty list.
            Assert.Equal(new List<string> { "App release notes have not been added yet." },
                QuariraAppReleaseInfoProvider.BuildChangeLogLines(release, 3));
            Assert.Empty(QuariraAppReleaseInfoProvider.BuildChangeLogLines(release, 0));

            // Normalizing trims spaces, drops the leading "v" and strips leading zeros from each
            // part, so " v2.03.1 " becomes "2.3.1". A version with only two parts is refused.
            // Incrementing part 1 raises the minor number and resets the patch number: 2.3.1
            // becomes 2.4.0.
            Assert.True(QuariraReleaseVersionConfig.TryNormalizeMarketingVersion(" v2.03.1 ", out string normalized));
            Assert.Equal("2.3.1", normalized);
            Assert.False(QuariraReleaseVersionConfig.TryNormalizeMarketingVersion("2.3", out _));
            Assert.Equal("2.4.0", QuariraReleaseVersionConfig.IncrementMarketingVersion("2.3.1", 1));
        }

        [Fact]
        public void FpsDisplayShowsTheFrameRateAndItsButtonTogglesIt()
        {
            TestWorld.Start();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            var button = AddUi<Button>("FPS Button", canvas.transform);
            var text = AddUi<TextMeshProUGUI>("FPS Text", button.transform);
            var display = canvas.AddComponent<FPSDisplay>();
            // FPSDisplay's text field is private and serialized, so it is filled through
            // reflection the way the scene would fill it.
            SetSerialized(display, "fpsText", text);
            button.gameObject.AddComponent<FPSDisplayButton>();

            // One second of the host's frames is expected to give a reading of exactly 60.
            UnityHost.RunFor(1f);
            Assert.Equal("60 fps", text.text);

            // Each click goes through the EventSystem made above, and each click flips the text
            // object's active state.
            var session = new HostSession();
            session.Run("click FPS Button");
            Assert.False(text.gameObject.activeSelf);
            session.Run("click FPS Button");
            Assert.True(text.gameObject.activeSelf);
        }

        [Fact]
        public void LoopingProgressBarMovesWhileStartedLoopsBackAndStops()
        {
            TestWorld.Start();
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            // The track is 400 wide and the fill is 100 wide, anchored and pivoted at the left
            // centre, so anchoredPosition.x is how far the fill's left edge has moved along the
            // track.
            var track = AddUi<RectTransform>("Track", canvas.transform);
            track.sizeDelta = new Vector2(400f, 20f);
            var fill = AddUi<RectTransform>("Loading Fill", track);
            fill.anchorMin = fill.anchorMax = fill.pivot = new Vector2(0f, 0.5f);
            fill.sizeDelta = new Vector2(100f, 20f);
            var bar = track.gameObject.AddComponent<LoopingProgressBar>();

            // After one second of running, the fill's left edge is expected near x = 100.
            UnityHost.RunFor(1f);
            Assert.InRange(fill.anchoredPosition.x, 90f, 110f);

            // StopLoop freezes the fill where it is, so another second of frames must not move it.
            bar.StopLoop();
            float stoppedAt = fill.anchoredPosition.x;
            UnityHost.RunFor(1f);
            Assert.Equal(stoppedAt, fill.anchoredPosition.x);

            // After a restart and three seconds the fill has looped back, so it sits near the
            // start of the track and IsNearEnd is false.
            bar.StartLoop();
            UnityHost.RunFor(3f);
            Assert.InRange(fill.anchoredPosition.x, 0f, 40f);
            Assert.False(bar.IsNearEnd());

            // Hidden while shrinking and shown again, it keeps its full width.
            Assert.True(TestWorld.RunUntil(() => fill.localScale.x < 0.9f, 5f));
            // The bar is deactivated and reactivated while its scale is below 0.9; half a second
            // later its x scale must be back to 1 within three decimal places.
            track.gameObject.SetActive(false);
            track.gameObject.SetActive(true);
            UnityHost.RunFor(0.5f);
            Assert.Equal(1f, fill.localScale.x, 3);
        }

        [Fact]
        public void OpenExternalUrlOnClickOpensItsUrlOnAClick()
        {
            TestWorld.Start();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            // With no parent and no Configure call, the component's own default URL is the one
            // opened on click.
            var link = AddUi<OpenExternalUrlOnClick>("About Link", null);

            new HostSession().Run("click About Link");
            Assert.Contains("open url: https://www.scentlab.example/about", TestWorld.Printed);

            // Reconfiguring with a whitespace-only URL makes a later click open nothing. Printed
            // is cleared first so that only output from that click is checked.
            link.Configure("   ", ensureButton: true);
            TestWorld.Printed.Clear();
            new HostSession().Run("click About Link");
            Assert.Empty(TestWorld.Printed);
        }

        [Fact]
        public void LeftEdgeSwipeIsReportedAsABackSwipe()
        {
            // The screen is 1080×2340 on Android. The touch starts at x = 20, which counts as the
            // left edge, and moves 460 pixels right while its height changes by only 20.
            TestWorld.Start(RuntimePlatform.Android, 1080, 2340);
            var gestures = new GameObject("Gestures").AddComponent<MobileSwipeGestureController>();
            var swipes = new List<MobileSwipeGestureController.SwipeEvent>();
            gestures.SwipeDetected += swipes.Add;

            UnityHost.SetTouches(new Touch { fingerId = 0, position = new Vector2(20f, 1200f), phase = TouchPhase.Began });
            UnityHost.Step();
            UnityHost.SetTouches(new Touch { fingerId = 0, position = new Vector2(250f, 1210f), phase = TouchPhase.Moved });
            UnityHost.Step();
            UnityHost.SetTouches(new Touch { fingerId = 0, position = new Vector2(480f, 1220f), phase = TouchPhase.Ended });
            UnityHost.Step();
            // An empty touch list followed by a step ends the gesture before the counts are
            // checked.
            UnityHost.SetTouches();
            UnityHost.Step();

            MobileSwipeGestureController.SwipeEvent swipe = Assert.Single(swipes);
            Assert.Equal(MobileSwipeGestureController.SwipeDirection.Right, swipe.Direction);
            Assert.True(swipe.StartedOnLeftEdge);

            // A short drag is no swipe.
            UnityHost.SetTouches(new Touch { fingerId = 1, position = new Vector2(500f, 1200f), phase = TouchPhase.Began });
            UnityHost.Step();
            UnityHost.SetTouches(new Touch { fingerId = 1, position = new Vector2(520f, 1200f), phase = TouchPhase.Ended });
            UnityHost.Step();
            Assert.Single(swipes);
        }

        [Fact]
        public void ScrollRectWheelRelayPassesTheScrollToItsScrollRect()
        {
            TestWorld.Start();
            var eventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            var scroll = AddUi<ScrollRect>("List", canvas.transform);
            scroll.GetComponent<RectTransform>().sizeDelta = new Vector2(400f, 300f);
            // The ScrollRect is its own viewport, 300 tall, over 1200 of content, and starts at
            // the top (1). A wheel delta of -1 sent to the relay must move it down.
            scroll.viewport = scroll.GetComponent<RectTransform>();
            scroll.content = AddUi<RectTransform>("Content", scroll.transform);
            scroll.content.sizeDelta = new Vector2(400f, 1200f);
            scroll.verticalNormalizedPosition = 1f;
            var relay = AddUi<ScrollRectWheelRelay>("Card", null);
            relay.Configure(scroll);

            var wheel = new PointerEventData(eventSystem) { scrollDelta = new Vector2(0f, -1f) };
            ExecuteEvents.Execute(relay.gameObject, wheel, ExecuteEvents.scrollHandler);

            Assert.True(scroll.verticalNormalizedPosition < 1f);
        }

        [Fact]
        public void AutomationCoordinatorDefersUntilTheOwnerIsDestroyed()
        {
            TestWorld.Start();
            var owner = new GameObject("Scan Page");
            var failing = new GameObject("Broken Page");
            // The first owner's callback throws. The coordinator must log a warning naming that
            // owner and still go on to the second owner, whose name comes back trimmed.
            QuariraConnectionAutomationCoordinator.RegisterAutoReconnectOwner(failing, "Broken", () => throw new System.InvalidOperationException("boom"));
            QuariraConnectionAutomationCoordinator.RegisterAutoReconnectOwner(owner, " Scan page ", () => true);

            Assert.True(QuariraConnectionAutomationCoordinator.ShouldDeferSharedAutoReconnect(out string ownerName));
            Assert.Equal("Scan page", ownerName);

            // Destroy only takes effect at the end of the frame, so a step runs before the check.
            // The destroyed owner then no longer defers, and the name comes back empty.
            Object.Destroy(owner);
            UnityHost.Step();
            Assert.False(QuariraConnectionAutomationCoordinator.ShouldDeferSharedAutoReconnect(out ownerName));
            Assert.Equal(string.Empty, ownerName);
            Assert.Single(UnityHost.Log, line => line.StartsWith("[Warning]") && line.Contains("'Broken'"));
            // Registrations are static, so the still-living failing owner is removed so that it
            // does not leak into other tests.
            QuariraConnectionAutomationCoordinator.UnregisterAutoReconnectOwner(failing);
        }

        [Fact]
        public void SingletonFindsTheSceneInstanceElseCreatesOneAndForgetsItWhenDestroyed()
        {
            TestWorld.Start();
            var placed = new GameObject("Placed").AddComponent<FPSDisplay>();
            // Instance returns the component already placed in the scene and does not create one.
            Assert.Same(placed, Singleton<FPSDisplay>.Instance);

            // After the placed object is destroyed and a frame has run, Instance creates a fresh
            // object named after the type and returns that same object on later calls.
            Object.Destroy(placed.gameObject);
            UnityHost.Step();
            FPSDisplay created = Singleton<FPSDisplay>.Instance;
            Assert.NotSame(placed, created);
            Assert.Equal("FPSDisplay (Singleton)", created.name);
            Assert.Same(created, Singleton<FPSDisplay>.Instance);
        }
    }
}
