/*
 * Runs the mini-game scenes (the demo path from MainMobile into Minigames, the standalone
 * ScentMatch scene and the Taltelio case game) inside the test host, drives them with click, key
 * and wait commands, and checks the screen text, UI classes and the odors the simulated device
 * records. Each test starts a fresh session with its own data folder and stops it in a finally
 * block. RunUntil steps frames against a wall-clock deadline because the simulated device answers
 * on its own threads. Flip, Sniff and Played capture the device's play count before acting, so a
 * test only accepts plays made after its own command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Quarira.Host;
using Quarira.Stubs.Device;
using SELDEREX;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

namespace Quarira.Tests
{
    // games: scenes Minigames, ScentMatch and Taltelio loaded as the host loads them and driven with its commands.
    public class GamesTests
    {
        /// <summary>
        /// Every session prints into TestWorld.Printed, which is cleared first so a test sees only
        /// its own output.
        /// </summary>
        private static HostSession Start(string scene)
        {
            UnityHost.Quiet = true;
            TestWorld.Printed.Clear();
            UnityHost.Print = TestWorld.Printed.Add;
            // A random folder under the temp path gives each session empty stored data, so no
            // preference or best score carries over from another test.
            string dataPath = Path.Combine(Path.GetTempPath(), "quarira-tests", Path.GetRandomFileName());
            // With the virtual clock on, "wait" commands move game time, while RunUntil also
            // advances frames in real time for the device threads.
            return HostSession.Start(new HostOptions { Scene = scene, DataPath = dataPath }, virtualClock: true);
        }

        /// <summary>
        /// Runs the commands in order, each finishing before the next starts, so a "wait" placed
        /// between clicks separates them in game time.
        /// </summary>
        private static void Run(HostSession session, params string[] commands)
        {
            foreach (string command in commands)
            {
                session.Run(command);
            }
        }

        // Steps frames at about the real frame rate (the simulated device answers on its own threads) until the condition holds.
        private static bool RunUntil(Func<bool> condition, float seconds = 20f, int frameMilliseconds = 16)
        {
            // The deadline is real time, not game time, because the device threads keep real time;
            // with a slow machine fewer frames fit into the same seconds.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                UnityHost.Step();
                Thread.Sleep(frameMilliseconds);
            }

            // Checks once more after the loop, so a condition that became true on the last frame
            // still counts and a timeout returns false instead of throwing.
            return condition();
        }

        /// <summary>
        /// Plain substring search over the host's text dump of the current screen.
        /// </summary>
        private static bool Shows(string text) => HostSession.Screen().Contains(text);

        /// <summary>
        /// Throws if the element is missing or is not a text element; callers use it only where the
        /// element must exist.
        /// </summary>
        private static string Text(string name) => ((TextElement)UiToolkitView.Find(name)).text;

        /// <summary>
        /// Returns the element's USS classes joined by spaces, so Contains checks work on class
        /// names such as card--face-up.
        /// </summary>
        private static string Classes(string path) => string.Join(" ", UiToolkitView.Find(path).GetClasses());

        // The card indexes in the grid, two by two, grouped by the scent each card holds (its name label, hidden or not).
        private static List<int[]> Pairs()
        {
            // Each card's second child is its name label; cards are numbered by their position in
            // the grid, which is the index that the "card-grid/#n" paths use. GroupBy keeps the
            // order of first appearance, so pairs[0] holds the scent of the first card. With
            // sixteen cards and eight scents, every group has two indexes.
            return UiToolkitView.Find("card-grid").Children()
                .Select((card, index) => (Key: ((Label)card.Children().ElementAt(1)).text, Index: index))
                .GroupBy(card => card.Key)
                .Select(pair => pair.Select(card => card.Index).ToArray())
                .ToList();
        }

        // Flips a card and waits (loop time running fast) until the cooldown is over and the card shows the class, or the game is over.
        private static void Flip(HostSession session, int card, string expectedClass)
        {
            // Clicks one card, then waits for that card's state to settle.
            session.Run("click card-grid/#" + card);
            // A missing card-grid means the results screen replaced the board after the last
            // match. The 2 ms frame step makes game time run fast, so the cooldown clears quickly.
            // An empty cooldown-label together with the expected class means the flip has settled
            // and the next click is accepted.
            Assert.True(RunUntil(() => UiToolkitView.Find("card-grid") == null || (Classes("card-grid/#" + card).Contains(expectedClass) && Text("cooldown-label") == string.Empty), 20f, 2), HostSession.Screen());
        }

        // Scan from the Taltelio menu and connect the simulated device from its row.
        private static void ConnectFromTaltelioMenu(HostSession session)
        {
            session.Run("click Scan Button");
            // The row appears only after the scan finds the simulated device, so this waits
            // instead of assuming the scan is instant.
            Assert.True(RunUntil(() => HostSession.FindActive("Device Row 1") != null), HostSession.Screen());
            // The row must show the name the device advertises, not some other entry.
            Assert.True(Shows("Label: \"" + SimulatedIonDevice.Current.AdvertisedName), HostSession.Screen());
            session.Run("click Device Row 1");
            // The status line changes only after the connection completes, so the caller can press
            // Play at once.
            Assert.True(RunUntil(() => Shows("Menu Status Text: \"Connected to ")), HostSession.Screen());
        }

        // Once the device is ready, sniffs with the Space key and waits until the device plays the odor at the intensity (0-255).
        private static void Sniff(HostSession session, string odor, int intensity)
        {
            // A key press while the device is still busy could be refused, so the test waits for
            // readiness before sniffing.
            Assert.True(RunUntil(() => ConnectionManager.instance.CanAcceptNextOdorCommand), "the device stayed busy");
            // Counting before the key press means a play of the same odor and intensity from
            // earlier in the test cannot satisfy the check.
            int from = SimulatedIonDevice.Current.PlayedOdors.Count;
            session.Run("key Space");
            Assert.True(Played(from, odor, intensity), odor + " did not play:\n" + HostSession.Screen());
        }

        private static bool Played(int from, string odor, int intensity)
        {
            // Maps the scent name to its channel index; an unknown name gives -1, which no
            // recorded play can match, so Played then times out false.
            int channel = Array.FindIndex(SimulatedIonDevice.Current.Channels, c => c.ScentName == odor);
            // Compares (channel, intensity) pairs among the plays recorded after index from.
            return RunUntil(() => SimulatedIonDevice.Current.PlayedOdors.Skip(from).Contains((channel, intensity)));
        }

        private static string[] Problems()
        {
            // The log is locked because device threads can append to it while the test reads.
            lock (UnityHost.Log)
            {
                // Only lines marked as exceptions or errors count; warnings and other output are
                // ignored.
                return UnityHost.Log.Where(line => line.StartsWith("[Exception]") || line.StartsWith("[Error]")).ToArray();
            }
        }

        [Fact]
        public void PlayDemoOpensTheMinigamesMenuAndScentMatchPlaysFlippedCardsOnTheDevice()
        {
            // Starts from the mobile main scene so the demo is reached the way a user reaches it.
            HostSession session = Start("MainMobile");
            try
            {
                // The onboarding buttons in the order they appear; each is waited for before it is
                // clicked, because each screen shows only after the one before it closes.
                string[] onboarding =
                {
                    "btn - Welcome Proceed", "btn - Button Connect Quarira", "btn - Connect", "btn - Onwards", "btn - Grant Permissions",
                    "btn - Update Available Maybe Later", "btn - Almost There Skip", "btn - All Done Lets Go", "btn - Play Demo",
                };
                foreach (string button in onboarding)
                {
                    Assert.True(RunUntil(() => HostSession.FindActive(button) != null), button + " did not show:\n" + HostSession.Screen());
                    session.Run("click " + button);
                }

                // Reaching the Minigames menu is not enough; the status label must also report the
                // simulated device as connected.
                Assert.True(RunUntil(() => Shows("device-status-label: \"Device connected\"")), HostSession.Screen());
                Assert.True(Shows("device-status-dot (device-connected)"));
                Assert.Equal("Minigames", SceneManager.GetActiveScene().name);
                // The Minigames scene turns the screen to landscape when it loads.
                Assert.Equal(ScreenOrientation.LandscapeLeft, Screen.orientation);

                // Opens Scent Match and picks Master mode; the short waits let each screen build
                // its elements before the next click.
                Run(session, "click btn-play-match", "wait 0.2", "click btn-master", "wait 0.1");
                Assert.Equal("Scent active", Text("device-indicator"));
                Run(session, "click card-grid/#0");
                // The first card's odor must reach the device at intensity 200, the level the card
                // plays at in these tests.
                Assert.True(RunUntil(() => SimulatedIonDevice.Current.PlayedOdors.Any(odor => odor.Intensity == 200)), "the card's odor did not reach the device");
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void ScentMatchScreenFlipsPairsWithACooldownAndScoresTheCluedMode()
        {
            // Loads Minigames directly, skipping onboarding.
            HostSession session = Start("Minigames");
            try
            {
                Run(session, "wait 0.2", "click btn-play-match", "wait 0.2", "click btn-explorer", "wait 0.1");
                List<int[]> pairs = Pairs();
                // Eight pairs of two means sixteen cards, with each scent on exactly two of them.
                Assert.Equal(8, pairs.Count);
                Assert.All(pairs, pair => Assert.Equal(2, pair.Length));

                // A wrong pair: the cooldown locks the face-down cards, then both turn back after 1.5 s.
                Run(session, $"click card-grid/#{pairs[0][0]}", "wait 1");
                // One second into the first flip the cooldown is still counting down.
                Assert.StartsWith("Sniffing... ", Text("cooldown-label"));
                // During the cooldown a face-down card of another scent is locked.
                Assert.Contains("card--disabled", Classes($"card-grid/#{pairs[1][0]}"));
                // After the cooldown this clicks a card of a different scent, making a wrong pair
                // that counts as one move.
                Run(session, "wait 1.2", $"click card-grid/#{pairs[1][0]}", "wait 2.2");
                Assert.Contains("card--face-up", Classes($"card-grid/#{pairs[1][0]}"));
                // Waiting past 1.5 s lets the mismatched cards turn back.
                Run(session, "wait 1.6");
                Assert.Contains("card--face-down", Classes($"card-grid/#{pairs[0][0]}"));
                Assert.Equal("Moves: 1", Text("moves"));

                // Matches every pair; the 2.1 s waits clear the cooldown after each flip.
                foreach (int[] pair in pairs)
                {
                    Run(session, $"click card-grid/#{pair[0]}", "wait 2.1", $"click card-grid/#{pair[1]}", "wait 2.1");
                }

                // Nine moves: the one wrong pair plus eight matches.
                Assert.Equal("Moves: 9", Text("results-moves"));
                Assert.StartsWith("Score: 200 pts  (Explorer mode", Text("results-score"));
                // Eight correct moves out of nine is about 88.9 percent, shown rounded as 89.
                Assert.Contains("89", Text("results-accuracy"));
                Run(session, "click btn-back", "wait 0.2");
                Assert.True(Shows("btn-play-match: [button]"), HostSession.Screen());
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void ScentDebugOverlayListsTheGameOdorCommandsAndFadesThem()
        {
            HostSession session = Start("Minigames");
            try
            {
                // Flips one card in Discovery mode and waits for its cooldown, so the debug
                // overlay holds both the play and the stop command.
                Run(session, "wait 0.2", "click btn-play-match", "wait 0.2", "click btn-discovery", "click card-grid/#0", "wait 2.1");
                // The card's hidden name label gives the scent the overlay must list.
                string key = ((Label)UiToolkitView.Find("card-grid/#0").Children().ElementAt(1)).text;
                string screen = HostSession.Screen();
                Assert.Contains("\"PLAY\"", screen);
                Assert.Contains("\"" + key + "\"", screen);
                Assert.Contains("\"int:200/255\"", screen);
                Assert.Contains("\"STOP\"", screen);
                Assert.Contains("\"All channels\"", screen);

                // After three more seconds the overlay lines have started to fade, so an opacity
                // below 1 shows in the dump.
                Run(session, "wait 3");
                Assert.Contains("[opacity 0.", HostSession.Screen());
                // After another three seconds the lines are gone.
                Run(session, "wait 3");
                Assert.DoesNotContain("\"PLAY\"", HostSession.Screen());
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void ScentMatchAppWaitsForTheDeviceLimitsResmellsAndKeepsTheBestScore()
        {
            HostSession session = Start("ScentMatch");
            try
            {
                // The device connection the app made before this scene.
                ConnectionManager manager = ConnectionManager.instance;
                manager.OnNewDeviceFound.AddListener(device => manager.ConnectToDevice(device.nativeDeviceRef));
                manager.Init(SELDEREX.API.DeviceState.UnRegistered, BLEConnectionStyle.Auto);
                // Waits until the device is both connected and ready, so the first card play is
                // not held up.
                Assert.True(RunUntil(() => manager.isConnected && manager.CanAcceptNextOdorCommand), "the device did not connect");

                Run(session, "click card-master", "click btn-play", "wait 0.1");
                List<int[]> pairs = Pairs();

                // A device that stays busy after the play holds the card until it reports ready.
                SimulatedIonDevice.Current.ReadyPulseMs = 1500;
                // With a 1.5 s ready pulse, the device is still busy when the card asks to play.
                session.Run("click card-grid/#" + pairs[0][0]);
                // The card waits for the device, not for a timer, so the label says so.
                Assert.True(RunUntil(() => Text("cooldown-label") == "Waiting for device...", 20f, 2), HostSession.Screen());
                // While waiting, the card stays in its reveal state instead of turning fully up.
                Assert.Contains("card--reveal", Classes("card-grid/#" + pairs[0][0]));
                // A short pulse lets the device report ready soon, and the held card then
                // completes its flip.
                SimulatedIonDevice.Current.ReadyPulseMs = 80;
                Assert.True(RunUntil(() => Classes("card-grid/#" + pairs[0][0]).Contains("card--up")), HostSession.Screen());
                Flip(session, pairs[0][1], "card--matched");
                // One match in Master mode scores 50.
                Assert.Equal("Score: 50", Text("score"));

                // Three re-smells at 5 points each; a fourth is ignored.
                Flip(session, pairs[1][0], "card--resmellable");
                // Four extra flips of a face-up, unmatched card; only three count as re-smells.
                for (int i = 0; i < 4; i++)
                {
                    Flip(session, pairs[1][0], "card--up");
                }

                // 50 minus three re-smells at 5 points each gives 35.
                Assert.Equal("Score: 35", Text("score"));
                // After three re-smells the card can no longer be re-smelled.
                Assert.DoesNotContain("card--resmellable", Classes("card-grid/#" + pairs[1][0]));
                Flip(session, pairs[1][1], "card--matched");
                // Matches the other six pairs. Traced score: 35 plus the second pair's 50 gives
                // 85, and six more pairs at 50 give 385.
                foreach (int[] pair in pairs.Skip(2))
                {
                    Flip(session, pair[0], "card--up");
                    Flip(session, pair[1], "card--matched");
                }

                // The reward: the catalog's Sweet at 180 (its first odor at full share).
                Assert.Contains(SimulatedIonDevice.Current.PlayedOdors, odor => odor.Intensity == 180);
                // The best score was empty before, so 385 is a new best.
                Assert.Equal("New Best!", Text("results-title"));
                Assert.Equal("385 pts", Text("results-score"));
                Assert.Equal("Accuracy: 100%  •  Master mode  •  3 re-smells", Text("results-accuracy"));
                // The best score is stored per mode under the Master key.
                Assert.Equal(385, PlayerPrefs.GetInt("ScentMatch_Best_Master"));
                Assert.Contains("\"Sweet\"", HostSession.Screen());

                // Playing again returns to the mode menu, where the stored best shows.
                Run(session, "click btn-again", "wait 0.1");
                Assert.Equal("Best: 385 pts", Text("best-master"));
                Assert.Equal("High Score: 385 pts", Text("highscore"));
                // ScentMatch sets LandscapeRight, unlike Minigames' LandscapeLeft.
                Assert.Equal(ScreenOrientation.LandscapeRight, Screen.orientation);
                Run(session, "click btn-exit", "wait 0.5");
                // Exit goes back to MainMobile, which restores portrait.
                Assert.Equal("MainMobile", SceneManager.GetActiveScene().name);
                Assert.Equal(ScreenOrientation.Portrait, Screen.orientation);
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void StandaloneScentMatchConnectsTheDeviceOnItsOwnAndTheResmellReplaysTheCard()
        {
            HostSession session = Start("ScentMatch");
            try
            {
                // With no setup from the test, the scene must find and connect the device by
                // itself.
                Assert.True(RunUntil(() => ConnectionManager.instance.CanAcceptNextOdorCommand), "the device did not connect");
                Run(session, "click card-master", "click btn-play", "wait 0.1");
                string odor = ((Label)UiToolkitView.Find("card-grid/#0").Children().ElementAt(1)).text;
                // The first flip makes the card re-smellable and the second flip of the same card
                // replays it; each flip must play the card's odor at 200.
                foreach (string state in new[] { "card--resmellable", "card--up" })
                {
                    int from = SimulatedIonDevice.Current.PlayedOdors.Count;
                    Flip(session, 0, state);
                    Assert.True(Played(from, odor, 200), odor + " did not play");
                }
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void TaltelioMenuBlocksPlayUntilTheScannedDeviceIsConnected()
        {
            HostSession session = Start("Taltelio");
            try
            {
                // Play is pressed before any device is connected.
                Run(session, "wait 0.2", "click Play Button");
                Assert.True(Shows("Menu Status Text: \"Connect an Quarira Device.\""));
                // The menu stays open while no device is connected.
                Assert.NotNull(HostSession.FindActive("Main Menu"));

                ConnectFromTaltelioMenu(session);
                session.Run("click Play Button");
                // With a device connected, Play closes the menu and starts the intro cutscene.
                Assert.Null(HostSession.FindActive("Main Menu"));
                Assert.True(Shows("Cutscene Line: \"Last night the crown vanished"), HostSession.Screen());
                // The gate room shows once the cutscene ends.
                Assert.True(RunUntil(() => Shows("Gate House")), HostSession.Screen());
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void TaltelioCasePlaysRoomScentsCountsWrongPathsAndEndsSolvedOrLost()
        {
            HostSession session = Start("Taltelio");
            try
            {
                ConnectFromTaltelioMenu(session);
                // Plays recorded before Play are excluded, so only the gate's scent counts.
                int plays = SimulatedIonDevice.Current.PlayedOdors.Count;
                session.Run("click Play Button");
                Assert.True(Played(plays, "Pine", 153), "the gate's ambient scent did not play");

                // Right to the kitchen: a path must be sniffed first; following a wrong one fills the escape meter.
                session.Run("click Right Zone");
                // Following a path before sniffing it is refused with a status message.
                Assert.True(Shows("Status Text: \"Sniff before following.\""));
                Sniff(session, "Coffee", 163);
                session.Run("click Right Zone");
                // One wrong path fills the escape meter halfway, with two mistakes as the limit.
                Assert.True(Shows("Kitchen") && Shows("Fill: [image fill 0.5]"), HostSession.Screen());

                // Back is known, then the arch and the stair (under the nose on entry) follow the crown's trail to the vault.
                Run(session, "click Back Zone", "wait 0.2");
                Assert.True(Shows("Gate House"), HostSession.Screen());
                // Each room's forward path carries Vanilla at full intensity; Return follows the
                // path that was just sniffed.
                foreach (string room in new[] { "Great Hall", "Tower Vault" })
                {
                    Sniff(session, "Vanilla", 255);
                    Run(session, "key Return", "wait 0.2");
                    Assert.True(Shows(room), HostSession.Screen());
                }

                Assert.True(Shows("Terminal Title: \"Case Solved\""));
                // Three sniffs (Coffee and two Vanilla) and the one kitchen mistake of two
                // allowed.
                Assert.True(Shows("Terminal Body: \"Crown recovered. Prototype case complete.\n\nSniffs: 3/Unlimited\nMistakes: 1/2\""), HostSession.Screen());

                // Again: the kitchen and the cellar are two wrong paths, the case's limit.
                session.Run("click Terminal Restart Button");
                // Restart rebuilds the gate room; the test waits until the zones can be clicked.
                Assert.True(RunUntil(() => Shows("Gate House") && HostSession.FindActive("Right Zone") != null), HostSession.Screen());
                // Each zone is clicked, then sniffed, then clicked again to follow it; the first
                // click only asks for a sniff.
                foreach (string zone in new[] { "Right Zone", "Left Zone" })
                {
                    session.Run("click " + zone);
                    Sniff(session, zone == "Right Zone" ? "Coffee" : "Smoke", 163);
                    Run(session, "click " + zone, "wait 0.2");
                }

                Assert.True(Shows("Terminal Title: \"Game Over\""), HostSession.Screen());
                // Two wrong paths reach the limit and the case is lost, with two sniffs counted.
                Assert.True(Shows("Too many wrong paths. Miasma escaped.\n\nSniffs: 2/Unlimited\nMistakes: 2/2"), HostSession.Screen());
                Assert.Empty(Problems());
            }
            finally
            {
                session.Stop();
            }
        }
    }
}
