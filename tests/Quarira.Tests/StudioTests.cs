/*
 * These tests load the Studio scene the way the host loads it, with a virtual clock and its own
 * data folder, and drive it with text commands such as "click", "type", "wait" and "file". Lines
 * the host prints go into the shared Printed list, where device play and rename lines are read.
 * Screen text, singletons and the data folder's files show the rest of the state. Each test starts
 * through StartStudio and ends with Stop in a finally block, and both clear the SDK's static
 * listeners, so no test sees another's handlers. Tests that restart on the same data folder check
 * what was saved in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Quarira.Host;
using Quarira.Stubs.Device;
using SELDEREX;
using SimpleFileBrowser;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Quarira.Tests
{
    // host: scene Studio (the scent timeline studio) loaded as the host loads it, driven with the host's commands.
    public class StudioTests
    {
        /// <summary>
        /// Static and shared by every test in the class; StartStudio clears it and points the
        /// host's Print at it.
        /// </summary>
        private static readonly List<string> Printed = new List<string>();

        // Starts the scene and waits until the simulated device is connected and has named its channels.
        private static HostSession StartStudio(string dataPath)
        {
            ClearStaticListeners();
            // Quiet is set and printing is redirected before the session starts, so lines printed
            // during scene load also go into Printed.
            UnityHost.Quiet = true;
            Printed.Clear();
            UnityHost.Print = Printed.Add;
            HostSession session = HostSession.Start(new HostOptions { Scene = "Studio", DataPath = dataPath }, virtualClock: true);
            // Startup counts as done only when all the core odor assets have been filled in,
            // waiting up to 10 seconds.
            Assert.True(TestWorld.RunUntil(() => Singleton<ScentPlaybackManager>.Instance.coreOdorAssets.All(asset => asset != null), 10f));
            return session;
        }

        // The studio's components add listeners to the SDK's static events and some never take them off (a scene
        // reload in Unity keeps them too); each test ends and starts with none, so that no other test sees them.
        private static void ClearStaticListeners()
        {
            // The host is reset before the static SDK events are emptied, and this runs both
            // before a session starts and after it stops.
            UnityHost.Reset();
            MessageQueueManager.OnHandleResponse.RemoveAllListeners();
            SELDEREX.API.SELDEREXMessage.OnScentNameReceived.RemoveAllListeners();
            SELDEREX.API.SELDEREXMessage.OnCartridgeNameReceived.RemoveAllListeners();
        }

        private static void Stop(HostSession session)
        {
            // The session is stopped before the listeners are cleared, so nothing it still runs
            // adds handlers after the clearing.
            session.Stop();
            ClearStaticListeners();
        }

        private static void Run(HostSession session, params string[] commands)
        {
            // Commands run one after another in the given order, so a "wait" delays only the
            // commands after it.
            foreach (string command in commands)
            {
                session.Run(command);
            }
        }

        private static string[] Played()
        {
            // Reads the list under a lock on it and copies the "device: play" lines, in the order
            // they were printed, into an array.
            lock (Printed)
            {
                return Printed.Where(line => line.StartsWith("device: play")).ToArray();
            }
        }

        private static void NoProblems()
        {
            lock (UnityHost.Log)
            {
                // Any "[Exception]" or "[Error]" log line fails the test, and all such lines are
                // shown in the failure message.
                string[] problems = UnityHost.Log.Where(line => line.StartsWith("[Exception]") || line.StartsWith("[Error]")).ToArray();
                Assert.True(problems.Length == 0, string.Join("\n", problems));
            }
        }

        // Loads the first video and puts the preset "Garden" (Rose 255, Lavender 153) on the timeline at 2 s for 3 s.
        private static void AddGardenBlockAtTwoSeconds(HostSession session)
        {
            // The clip loads during "wait 3", then the playhead is set to 2 and the block is
            // created; the half-second waits let the preset and scent panels settle before each
            // click.
            Run(session, "click Add Video", "wait 3", "type \"Time Slider\" 2", "click Add Preset", "click Add Scent", "wait 0.5", "click Create", "wait 0.5");
        }

        [Fact]
        public void MediaLibraryPlaysSeeksAndGoesFullscreen()
        {
            HostSession session = StartStudio(TestWorld.NewDataPath());
            try
            {
                Run(session, "click Add Video", "wait 3");
                Assert.False(HostSession.FindActive("Empty Screen"));
                // The first video is 30 seconds long, so the time slider's maximum becomes 30 and
                // the empty-screen placeholder is hidden.
                Assert.Equal(30, HostSession.FindActive("Time Slider").GetComponent<Slider>().maxValue);

                // Play toggles: the first click starts the media and the second pauses it.
                Run(session, "click Play", "wait 1.5");
                Assert.True(Singleton<MediaPlaybackManager>.Instance.isMediaPlaying());
                Run(session, "click Play");
                Assert.False(Singleton<MediaPlaybackManager>.Instance.isMediaPlaying());

                // Seek: seconds floor, the rest in 1/120 s ("ss:jj"), and "mm:ss" rounded.
                Run(session, "type \"Time Slider\" 3.6");
                string screen = HostSession.Screen();
                // At 3.6 s the first stamp shows whole seconds and then the fraction in 1/120 s:
                // 0.6×120 = 72, giving "03:72". The minute:second stamp rounds 3.6 up to "00:04".
                Assert.Contains("Time Stamp: \"03:72\"", screen);
                Assert.Contains("Time Stamp 227: \"00:04\"", screen);
                Assert.Equal(3.6, Singleton<MediaPlaybackManager>.Instance.GetVideoPlayer().time, 3);

                Run(session, "click Fullscreen");
                // Fullscreen moves the media screen under the global parent and shows the exit
                // button; exiting moves it back under Timeline.
                Assert.Equal("CES Global Parent", HostSession.FindActive("Media Screen").transform.parent.name);
                Assert.True(HostSession.FindActive("Exit Fullscreen"));
                Run(session, "click Exit Fullscreen");
                Assert.Equal("Timeline", HostSession.FindActive("Media Screen").transform.parent.name);
                Assert.False(HostSession.FindActive("Exit Fullscreen"));

                // An audio clip plays the same way.
                Run(session, "click Add Audio", "click Play", "wait 1");
                // The audio clip replaces the video, so the media type, the time stamp after one
                // second and a 25-second slider range all come from the clip.
                Assert.Equal(MediaPlaybackManager.MediaType.Audio, Singleton<MediaPlaybackManager>.Instance.CurrentMediaType);
                Assert.InRange(Singleton<MediaPlaybackManager>.Instance.GetTimeStamp(), 0.9f, 1.1f);
                Assert.Equal(25, HostSession.FindActive("Time Slider").GetComponent<Slider>().maxValue);
                NoProblems();
            }
            finally
            {
                Stop(session);
            }
        }

        [Fact]
        public void ScentBlocksAreAddedEditedRemovedAndPlayedAtTheirTime()
        {
            HostSession session = StartStudio(TestWorld.NewDataPath());
            try
            {
                AddGardenBlockAtTwoSeconds(session);
                ScentBlock block = Singleton<ScentPlaybackManager>.Instance.scentTimeline.GetScentBlocks().Single();
                // The block holds the preset's name, starts at the 2 s playhead, lasts 3 s and has
                // intensity 5.
                Assert.Equal(("Garden", 2f, 3f, 5f), (block.timedOdor.odorName, block.GetTimeStamp(), block.GetDuration(), block.GetIntensity()));
                Assert.Contains("Name: \"Garden\"", HostSession.Screen());

                // Edit the block under the playhead: longer and stronger.
                Run(session, "type Duration 5", "type Intensity 8");
                Assert.Equal((5f, 8f), (block.GetDuration(), block.GetIntensity()));

                // Playing from 0: nothing before 2 s, then the block's formula each burst while the playhead is inside it.
                Run(session, "type \"Time Slider\" 0", "click Play", "wait 1.5");
                // From 0 s, nothing may be played in the first 1.5 s. After three more seconds the
                // playhead is inside the block, and each of its entries must have been played:
                // Rose as channel index 2 at 255 and Lavender as channel index 0 at 153.
                Assert.Empty(Played());
                Run(session, "wait 3");
                Assert.True(TestWorld.RunUntil(() => Played().Contains("device: play channel 2 intensity 255") && Played().Contains("device: play channel 0 intensity 153"), 5f));
                Run(session, "click Play");

                // Remove it: the track is empty again.
                Run(session, "type \"Time Slider\" 3", "click Remove", "wait 0.5");
                Assert.Empty(Singleton<ScentPlaybackManager>.Instance.scentTimeline.GetScentBlocks());
                NoProblems();
            }
            finally
            {
                Stop(session);
            }
        }

        [Fact]
        public void ScenesAreSavedBrowsedBookmarkedPublishedAndDeletedAcrossRestarts()
        {
            string dataPath = TestWorld.NewDataPath();
            HostSession session = StartStudio(dataPath);
            try
            {
                AddGardenBlockAtTwoSeconds(session);
                // An empty name is refused, so nothing is saved. Saving again under "My Walk" with
                // Save New still leaves a single scene.
                Run(session, "click Canvas/Timeline/Header/Save", "type \"Scene Name\" ", "click Save New");
                Assert.Empty(Singleton<SavedDataManager>.Instance.MyScenes);
                Run(session, "type \"Scene Name\" My Walk", "click Save New");
                Run(session, "click Canvas/Timeline/Header/Save", "type \"Scene Name\" My Walk", "click Save New");
                Assert.Equal(CategoryType.MemoryBoosting, Singleton<SavedDataManager>.Instance.MyScenes.Single().CategoryType);
                Assert.Contains("Title: \"My Walk\"", HostSession.Screen());

                // Edit it on the timeline, add a second block and overwrite the saved scene.
                Run(session, "click Edit Scene", "wait 3", "type \"Time Slider\" 10", "click Add Preset", "click Add Scent", "wait 0.5", "click Create");
                Run(session, "click Canvas/Timeline/Header/Save", "click Overwrite", "click Confirm Overwrite");
                Assert.Equal(2, Singleton<SavedDataManager>.Instance.MyScenes.Single().TimedOdors.Count);

                // Bookmark and Publish act on the scene card in My Scenes. Afterwards the card
                // shows "PUBLISHED", Explore holds two entries and Bookmarks holds one.
                Run(session, "click Canvas/My Scenes/List/Scene Card(Clone)/Bookmark", "click Canvas/My Scenes/List/Scene Card(Clone)/User Actions/Publish", "wait 0.5");
                string screen = HostSession.Screen();
                Assert.Contains("Text: \"PUBLISHED\"", screen);
                Assert.Equal(2, HostSession.FindActive("Canvas/Explore/List").transform.childCount);
                Assert.Equal(1, HostSession.FindActive("Canvas/Bookmarks/List").transform.childCount);
            }
            finally
            {
                Stop(session);
            }

            // After a restart the lists come back from UserScenes.dat; deleting asks first.
            session = StartStudio(dataPath);
            try
            {
                Assert.True(Singleton<SavedDataManager>.Instance.MyScenes.Single().IsPublished);
                Assert.Equal("My Walk", HostSession.FindActive("Canvas/Bookmarks/List/Scene Card(Clone)/Title").GetComponent<TMPro.TMP_Text>().text);
                // Delete asks for confirmation first; Cancel keeps the scene. Only Confirm removes
                // it, and the saved file then holds an empty scene list.
                Run(session, "click Delete Scene");
                Assert.Contains("Delete this scene?", HostSession.Screen());
                Run(session, "click Cancel Delete");
                Assert.Single(Singleton<SavedDataManager>.Instance.MyScenes);
                Run(session, "click Delete Scene", "click Confirm Delete", "wait 0.5");
                Assert.Empty(Singleton<SavedDataManager>.Instance.MyScenes);
                Assert.Contains("\"UserScenes\":[]", File.ReadAllText(Path.Combine(dataPath, "UserScenes.dat")));
                NoProblems();
            }
            finally
            {
                Stop(session);
            }
        }

        [Fact]
        public void ScentEditorKeepsThreeChannelsPreviewsAndSavesNewAndOverwrites()
        {
            string dataPath = TestWorld.NewDataPath();
            HostSession session = StartStudio(dataPath);
            try
            {
                // Channel 3's tube shows Rose, the scent name the simulated device gives that
                // channel.
                Assert.Equal("Rose", HostSession.FindActive("Canvas/Scent Editor/Channels/Channel 3/Channel 3 Slider/Tube Name Text").GetComponent<TMPro.TMP_Text>().text);
                Run(session, "type \"Channel 1 Intensity\" 30");
                Assert.Equal((30f, "30%"), (HostSession.FindActive("Channel 1 Slider").GetComponent<Slider>().value, HostSession.FindActive("Canvas/Scent Editor/Channels/Channel 1/Channel 1 Slider/Percent").GetComponent<TMPro.TMP_Text>().text));
                // Three channels now have values. Channel 1's typed 47 is expected to read 50.
                // Channel 2, still at 0, becomes non-interactive, while channel 5, which has a
                // value, stays usable.
                Run(session, "type \"Channel 1 Slider\" 47", "type \"Channel 3 Slider\" 30", "type \"Channel 5 Slider\" 20");
                Assert.Equal(50, HostSession.FindActive("Channel 1 Slider").GetComponent<Slider>().value);
                Assert.False(HostSession.FindActive("Channel 2 Slider").GetComponent<Slider>().interactable);
                Assert.True(HostSession.FindActive("Channel 5 Slider").GetComponent<Slider>().interactable);

                Run(session, "click Canvas/Scent Editor/Preview");
                Assert.True(TestWorld.RunUntil(() => Played().Length >= 3, 5f));
                // Preview plays each set channel once, in order, with its percentage scaled to
                // 0–255 and truncated: 50% gives 127 (from 127.5), 30% gives 76 (from 76.5), 20%
                // gives 51.
                Assert.Equal(new[] { "device: play channel 0 intensity 127", "device: play channel 2 intensity 76", "device: play channel 4 intensity 51" }, Played());

                // Saving a new scent stores the 0–255 intensity and the note per channel, then
                // clears the sliders.
                Run(session, "type \"Channel 1 Note\" fresh", "type \"Canvas/Scent Editor/Scent Name\" Calm", "click Canvas/Scent Editor/Save", "wait 0.5");
                SELDEREX.Data.SavedFormula calm = Singleton<SavedDataManager>.Instance.UserScents.Single();
                Assert.Equal(("Calm", 127f, "fresh"), (calm.name, calm.formulaDataList[0].intensity, calm.formulaDataList[0].notes));
                Assert.Equal(0, HostSession.FindActive("Channel 1 Slider").GetComponent<Slider>().value);

                // Reopen it from My Scents, move one channel, save: the same entry is overwritten.
                Run(session, "click Open Scent");
                Assert.Equal(30, HostSession.FindActive("Channel 3 Slider").GetComponent<Slider>().value);
                Run(session, "type \"Channel 3 Slider\" 100", "click Canvas/Scent Editor/Save", "wait 0.5");
                Assert.Equal(255f, Singleton<SavedDataManager>.Instance.UserScents.Single().formulaDataList[2].intensity);
                Assert.Contains("\"odor\":\"Rose\",\"intensity\":255.0", File.ReadAllText(Path.Combine(dataPath, "UserScenes.dat")));

                // Zero clears every slider; back leaves the editor empty and in "new scent" mode.
                Run(session, "click Open Scent", "click Zero");
                Assert.All(Singleton<EditableScentManager>.Instance.GetSliders(), slider => Assert.Equal(0, slider.value));
                Run(session, "click Back");
                Assert.False(Singleton<EditableScentManager>.Instance.isEditingExistingScent);
                Assert.Equal(string.Empty, HostSession.FindActive("Canvas/Scent Editor/Scent Name").GetComponent<TMPro.TMP_InputField>().text);
                NoProblems();
            }
            finally
            {
                Stop(session);
            }
        }

        [Fact]
        public void ScentEditorFourthChannelRefusesAValueFromTheHost()
        {
            HostSession session = StartStudio(TestWorld.NewDataPath());
            try
            {
                // Once three channels hold a value, the fourth slider is disabled and the typed 40
                // is not taken. Preview therefore plays only the first three channels, each at
                // 50%, which is 127.
                Run(session, "type \"Channel 1 Slider\" 50", "type \"Channel 2 Slider\" 50", "type \"Channel 3 Slider\" 50", "type \"Channel 4 Slider\" 40");
                Assert.Contains("Channel 4 Slider: [slider 0, disabled]", HostSession.Screen());
                Run(session, "click Canvas/Scent Editor/Preview");
                Assert.True(TestWorld.RunUntil(() => Played().Length >= 3, 5f));
                Assert.Equal(new[] { "device: play channel 0 intensity 127", "device: play channel 1 intensity 127", "device: play channel 2 intensity 127" }, Played());
                NoProblems();
            }
            finally
            {
                Stop(session);
            }
        }

        [Fact]
        public void ScentRowsPreviewAddEditDeleteAndShare()
        {
            string dataPath = TestWorld.NewDataPath();
            HostSession session = StartStudio(dataPath);
            try
            {
                // Channel 6 at 100% is saved as "Breeze", which adds a row to the user scent
                // library; preview plays it as channel index 5 at 255.
                Run(session, "type \"Channel 6 Slider\" 100", "type \"Canvas/Scent Editor/Scent Name\" Breeze", "click Canvas/Scent Editor/Save", "wait 0.5");
                const string row = "Canvas/Scent Library/User Scents/User Scent Row(Clone)";

                Run(session, "click " + row + "/Preview User Scent");
                Assert.True(TestWorld.RunUntil(() => Played().Length > 0, 5f));
                Assert.Equal(new[] { "device: play channel 5 intensity 255" }, Played());

                // Use needs media on the timeline, so a video is loaded first. The creator then
                // shows the scent's name and allows Create.
                Run(session, "click Add Video", "wait 3", "click " + row + "/Use User Scent");
                Assert.Equal("Breeze", HostSession.FindActive("Canvas/Scent Creator/Scent Name/Text").GetComponent<TMPro.TMP_Text>().text);
                Assert.True(HostSession.FindActive("Canvas/Scent Creator/Create").GetComponent<Button>().interactable);

                Run(session, "click " + row + "/Edit User Scent");
                Assert.Equal("Breeze", HostSession.FindActive("Canvas/Scent Editor/Scent Name").GetComponent<TMPro.TMP_InputField>().text);
                Assert.Equal(100, HostSession.FindActive("Channel 6 Slider").GetComponent<Slider>().value);

                // Share writes the formula in the format of the chosen file's extension.
                string csv = Path.Combine(dataPath, "breeze.csv");
                Run(session, "file " + csv, "click Share Scent", "wait 0.2");
                Assert.Equal("Breeze, Lavender, 0, Citrus, 0, Rose, 0, Vanilla, 0, Pine, 0, Ocean, 255", File.ReadAllText(csv).Split(", Coffee")[0]);

                // Delete asks first.
                Run(session, "click " + row + "/Delete User Scent");
                Assert.Contains("Delete this scent?", HostSession.Screen());
                Run(session, "click Confirm Delete Scent", "wait 0.5");
                Assert.Empty(Singleton<SavedDataManager>.Instance.UserScents);
                Assert.False(HostSession.FindActive(row));
                NoProblems();
            }
            finally
            {
                // The dialog's answer is static, so it is cleared to keep other tests from picking
                // it up.
                FileBrowser.AnswerPath = null;
                Stop(session);
            }
        }

        [Fact]
        public void ScentFilesAreImportedAndScenesExported()
        {
            string dataPath = TestWorld.NewDataPath();
            Directory.CreateDirectory(dataPath);
            string odor = Path.Combine(dataPath, "meadow.odor");
            // Formats written here: .odor has a pack-name line, a count line, the scent name, then
            // "odor, intensity, " pairs. .csv is "name, odor, intensity…". .csvi adds a note after
            // each intensity, with the send rate and burst count on the next two lines. .json
            // holds the formula object.
            File.WriteAllText(odor, "Nature Pack\n2\nMeadow\nRose, 200, Pine Needle, 100, \n");
            File.WriteAllText(Path.Combine(dataPath, "zest.csv"), "Zest, Citrus, 180, Mint, 60");
            File.WriteAllText(Path.Combine(dataPath, "cozy.csvi"), "Cozy, Vanilla, 150, warm, Cinnamon, 90, spicy\n0.5\n4");
            File.WriteAllText(Path.Combine(dataPath, "sea.json"), "{\"name\":\"Sea\",\"formulaDataList\":[{\"odor\":\"Ocean\",\"intensity\":255}]}");
            HostSession session = StartStudio(dataPath);
            try
            {
                foreach (string file in new[] { "meadow.odor", "zest.csv", "sea.json", "cozy.csvi" })
                {
                    // Each import uses the dialog answer set just before it, so the four files are
                    // imported in this order.
                    Run(session, "file " + Path.Combine(dataPath, file), "click Import Scent", "wait 0.2");
                }

                // Each import is its own formula (newest first), none rewritten by the next.
                var scents = Singleton<SavedDataManager>.Instance.UserScents;
                // Newest first, so the list is the reverse of the import order. The first scent's
                // note keeps the leading space it had in the .csvi file.
                Assert.Equal(new[] { "Cozy", "Sea", "Zest", "Meadow" }, scents.Select(scent => scent.name));
                Assert.Equal(new[] { "Rose", "Pine Needle" }, scents[3].formulaDataList.Select(entry => entry.odor));
                Assert.Equal((90f, " spicy", 0.5f, 4f), (scents[0].formulaDataList[1].intensity, scents[0].formulaDataList[1].notes, scents[0].SendRateInternal, scents[0].BurstCountInternal));
                Assert.Equal(60f, scents[2].formulaDataList[1].intensity);
                Assert.Equal(255f, scents[1].formulaDataList[0].intensity);

                // A .odor export of a scent with notes reads back as the same odors, intensities and notes.
                Run(session, "file " + odor, "click Share Scent", "wait 0.2", "click Import Scent", "wait 0.2");
                Assert.Equal(new[] { "Vanilla", "Cinnamon" }, scents[0].formulaDataList.Select(entry => entry.odor));
                Assert.Equal(new[] { (150f, "warm"), (90f, "spicy") }, scents[0].formulaDataList.Select(entry => (entry.intensity, entry.notes)));

                // A saved scene exports as OMD JSON into the data folder.
                AddGardenBlockAtTwoSeconds(session);
                // Export Scene writes the saved scene as JSON to "OMD Exports" under the scene's
                // name, without a file dialog.
                Run(session, "click Canvas/Timeline/Header/Save", "type \"Scene Name\" Walk", "click Save New", "click Export Scene");
                string omd = File.ReadAllText(Path.Combine(dataPath, "OMD Exports", "Walk.omd"));
                Assert.Contains("\"OMDSceneName\":\"Walk\"", omd);
                Assert.Contains("\"odorName\":\"Garden\"", omd);
                NoProblems();
            }
            finally
            {
                FileBrowser.AnswerPath = null;
                Stop(session);
            }
        }

        [Fact]
        public void CsvWithAMissingIntensityIsRefusedAndImportsNothing()
        {
            string dataPath = TestWorld.NewDataPath();
            Directory.CreateDirectory(dataPath);
            // Cedar has no intensity after it, so the whole file is refused and no scent is added,
            // not even the complete Pine entry.
            File.WriteAllText(Path.Combine(dataPath, "forest.csv"), "Forest,Pine,200,Cedar");
            HostSession session = StartStudio(dataPath);
            try
            {
                Run(session, "file " + Path.Combine(dataPath, "forest.csv"), "click Import Scent", "wait 0.2");
                Assert.Empty(Singleton<SavedDataManager>.Instance.UserScents);
                NoProblems();
            }
            finally
            {
                FileBrowser.AnswerPath = null;
                Stop(session);
            }
        }

        private static string TextOf(string path)
        {
            GameObject found = HostSession.FindActive(path);
            // Gives null when the path is not active, which lets tests check that something is
            // hidden.
            return found != null ? found.GetComponent<TMPro.TMP_Text>().text : null;
        }

        [Fact]
        public void SettingsPageShowsStatusErrorsCartridgeDevModeRenamesAndPlaysChannels()
        {
            HostSession session = StartStudio(TestWorld.NewDataPath());
            try
            {
                Run(session, "click Open Settings");
                Assert.Equal("Device Status: OK", TextOf("Canvas/Settings/Device Status/Text"));
                // With no device errors, opening the status shows no error list.
                Run(session, "click Device Status");
                Assert.Null(HostSession.FindActive("Canvas/Settings/Errors"));

                // A device error: reopened, the page shows it and lists it with its description.
                SimulatedIonDevice.Current.ErrorStatus = new byte[] { 101 };
                Assert.True(TestWorld.RunUntil(() => Singleton<AppManager>.Instance.errorData.Length == 1, 5f));
                Run(session, "click Close Settings", "click Open Settings", "click Device Status");
                Assert.Equal("Device Status: Error", TextOf("Canvas/Settings/Device Status/Text"));
                Assert.StartsWith("101 - Pressure Sensor Read Error", TextOf("Canvas/Settings/Errors/List"));

                // A zero byte beside an error code does not hide it.
                SimulatedIonDevice.Current.ErrorStatus = new byte[] { 101, 0 };
                Assert.True(TestWorld.RunUntil(() => Singleton<AppManager>.Instance.errorData.Length == 2, 5f));
                Run(session, "click Close Settings", "click Open Settings");
                Assert.Equal("Device Status: Error", TextOf("Canvas/Settings/Device Status/Text"));

                // Enabling developer mode is saved as 1 in PlayerPrefs by the time settings close;
                // closing developer mode turns it off again.
                Run(session, "click Developer Mode", "click Enable Developer Mode");
                Assert.Equal("Developer Mode: Enabled", TextOf("Canvas/Settings/Developer Mode/Text"));
                Run(session, "click Close Settings");
                Assert.Equal(1, PlayerPrefs.GetInt("isDevModeEnabled"));
                Run(session, "click Open Settings", "click Developer Mode", "click Close Developer Mode");
                Assert.Equal("Developer Mode: Disabled", TextOf("Canvas/Settings/Developer Mode/Text"));

                // Cartridge: name, SKU, fill date, best-by three months after first use, one gauge per channel.
                Run(session, "click Cartridge Info");
                Assert.True(TestWorld.RunUntil(() => TextOf("Canvas/Settings/Cartridge Popup/Best By") != string.Empty, 5f));
                Assert.Equal("Name: Nature Pack", TextOf("Canvas/Settings/Cartridge Popup/Name"));
                Assert.Equal("SKU: " + SimulatedIonDevice.Current.CartridgeSerial, TextOf("Canvas/Settings/Cartridge Popup/SKU"));
                Assert.Equal("Fill Date: 2025-11-03", TextOf("Canvas/Settings/Cartridge Popup/Fill Date"));
                Assert.Equal("Best By: " + new DateTime(2026, 4, 20).ToString("d"), TextOf("Canvas/Settings/Cartridge Popup/Best By"));
                Assert.Equal(16, HostSession.FindActive("Canvas/Settings/Channel Gauges").transform.childCount);

                // Renaming sends the new name to the device, and the host prints the device's "set
                // name" line.
                Run(session, "click Rename Device", "type DeviceNameInput Studio", "click SubmitButton");
                Assert.True(TestWorld.RunUntil(() => Printed.Contains("device: set name = Studio"), 5f));

                // Scent tile 3 plays channel index 2 at full intensity 255.
                Run(session, "click Scent Debug", "wait 0.5", "click Canvas/Settings/Scent Debug Panel/Grid/Scent Tile 3/Button");
                Assert.True(TestWorld.RunUntil(() => Played().Length > 0, 5f));
                Assert.Equal(new[] { "device: play channel 2 intensity 255" }, Played());
                NoProblems();
            }
            finally
            {
                Stop(session);
            }
        }

        [Fact]
        public void DeviceStatusIsJoinedToTheConnectionForGaugesAndSavedScents()
        {
            HostSession session = StartStudio(TestWorld.NewDataPath());
            try
            {
                // Each gauge shows its channel's level and colour as the device reports them.
                Assert.True(TestWorld.RunUntil(() => DeviceStatus.instance.initDataLoaded, 10f));
                Run(session, "click Open Settings", "click Cartridge Info");
                Assert.True(TestWorld.RunUntil(() => TextOf("Canvas/Settings/Cartridge Popup/Best By") != string.Empty, 5f));
                Run(session, "wait 0.1");
                Image gauge = HostSession.FindActive("Canvas/Settings/Channel Gauges").transform.GetChild(5).GetComponentInChildren<Image>();
                IonChannel channel = SimulatedIonDevice.Current.Channels[5];
                // Fill is 1 − burst count ÷ 6000, so 1500 bursts give 0.75. The colour is the
                // channel's RGB bytes divided by 255.
                Assert.Equal(1f - channel.BurstCount / 6000f, gauge.fillAmount, 4);
                Assert.Equal(new Color(channel.Red / 255f, channel.Green / 255f, channel.Blue / 255f), gauge.color);

                // A scent saved in the editor carries the cartridge's name.
                Run(session, "click Close Settings", "type \"Channel 2 Slider\" 40", "type \"Canvas/Scent Editor/Scent Name\" Bright", "click Canvas/Scent Editor/Save", "wait 0.5");
                Assert.Equal("Nature Pack", Singleton<SavedDataManager>.Instance.UserScents.Single().cartridgeName);
                NoProblems();
            }
            finally
            {
                Stop(session);
            }
        }

        [Fact]
        public void AccountSignUpValidatesSavesTheProfileAndSignInChecksThePassword()
        {
            string dataPath = TestWorld.NewDataPath();
            // Authentication state is not reset by the host, so the test signs out before it
            // starts and again in finally.
            Unity.Services.Authentication.AuthenticationService.Instance.SignOut(true);
            HostSession session = StartStudio(dataPath);
            try
            {
                Run(session, "wait 0.5", "click Create Account", "type UsernameField maria_k", "type FirstNameField Maria", "type LastNameField Kovacs",
                    "type DateOfBirthField 04151990", "type EmailField maria.example.com", "type PhoneField 5551234567",
                    "type PasswordField Scent2026", "type ConfirmPasswordField Scent2026", "click SignUpButton", "wait 0.5");
                // Eight typed digits are shown as MM/DD/YYYY. The first attempt fails because the
                // email has no "@"; the second fails on a short all-lowercase password.
                Assert.Equal("04/15/1990", HostSession.FindActive("DateOfBirthField").GetComponent<TMPro.TMP_InputField>().text);
                Assert.Equal("Invalid email format.", TextOf("SignUpFeedbackText"));
                Run(session, "type EmailField maria@example.com", "type PasswordField scent", "type ConfirmPasswordField scent", "click SignUpButton", "wait 0.5");
                Assert.Equal("Password needs uppercase, lowercase, number, min 8 chars.", TextOf("SignUpFeedbackText"));
                Run(session, "type PasswordField Scent2026", "type ConfirmPasswordField Scent2026", "click SignUpButton", "wait 0.5");
                Assert.Equal("Account created & signed in!", TextOf("SignUpFeedbackText"));
                // Every file under UnityServices in the data folder is read, and together they
                // must contain the email, so the profile is stored locally.
                string saved = string.Join("\n", Directory.GetFiles(Path.Combine(dataPath, "UnityServices"), "*", SearchOption.AllDirectories).Select(File.ReadAllText));
                Assert.Contains("maria@example.com", saved);
                Unity.Services.Authentication.AuthenticationService.Instance.SignOut(true);

                // After a sign-out, a wrong password must not sign in. The correct one shows the
                // player id of the new session.
                Run(session, "click BackButton", "type Username maria_k", "type Password wrong-Pass1", "click Sign In", "wait 0.5");
                Assert.DoesNotContain("Signed in as", TextOf("Feedback"));
                Assert.False(Unity.Services.Authentication.AuthenticationService.Instance.IsSignedIn);
                Run(session, "type Password Scent2026", "click Sign In", "wait 0.5");
                Assert.Equal("Signed in as: " + Unity.Services.Authentication.AuthenticationService.Instance.PlayerId, TextOf("Feedback"));
                NoProblems();
            }
            finally
            {
                Unity.Services.Authentication.AuthenticationService.Instance.SignOut(true);
                Stop(session);
            }
        }

        [Fact]
        public void ASignedUpUsersSceneShowsTheirUserName()
        {
            Unity.Services.Authentication.AuthenticationService.Instance.SignOut(true);
            HostSession session = StartStudio(TestWorld.NewDataPath());
            try
            {
                Run(session, "wait 0.5", "click Create Account", "type UsernameField maria_k", "type FirstNameField Maria", "type LastNameField Kovacs",
                    "type DateOfBirthField 04151990", "type EmailField maria@example.com", "type PhoneField 5551234567",
                    "type PasswordField Scent2026", "type ConfirmPasswordField Scent2026", "click SignUpButton", "wait 0.5");
                // A scene saved while signed in shows the signed-up username on its card.
                Run(session, "click Add Video", "wait 3", "click Canvas/Timeline/Header/Save", "type \"Scene Name\" My Walk", "click Save New");
                Assert.Equal("maria_k", TextOf("Canvas/My Scenes/List/Scene Card(Clone)/User"));
                NoProblems();
            }
            finally
            {
                Unity.Services.Authentication.AuthenticationService.Instance.SignOut(true);
                Stop(session);
            }
        }

        [Fact]
        public void SendDataNeedsThePasscodeThenWipesTheUserData()
        {
            string dataPath = TestWorld.NewDataPath();
            HostSession session = StartStudio(dataPath);
            try
            {
                // With no user data, the correct passcode only reports that there is nothing to
                // send.
                Run(session, "click Send Data And Reset", "type Passcode 6878", "click Send Data");
                Assert.Equal("Nothing to send", TextOf("No Content"));

                // A user scent alone is content to send.
                Run(session, "click Close Reset", "type \"Channel 2 Slider\" 40", "type \"Canvas/Scent Editor/Scent Name\" Bright", "click Canvas/Scent Editor/Save", "wait 0.5");
                // A wrong passcode is refused and the saved scent stays.
                Run(session, "click Send Data And Reset", "type Passcode 1234", "click Send Data");
                Assert.Equal("Wrong passcode", TextOf("Wrong Pin"));
                Assert.Single(Singleton<SavedDataManager>.Instance.UserScents);

                // The correct passcode logs the data being sent, including the scent, then clears
                // user scents from memory, from UserScenes.dat and from the My Scents list.
                Run(session, "type Passcode 6878", "click Send Data", "wait 0.5");
                lock (UnityHost.Log)
                {
                    Assert.Contains(UnityHost.Log, line => line.StartsWith("[Log] sending") && line.Contains("\"name\": \"Bright\""));
                }

                Assert.Empty(Singleton<SavedDataManager>.Instance.UserScents);
                Assert.Contains("\"UserScents\":[]", File.ReadAllText(Path.Combine(dataPath, "UserScenes.dat")));
                Assert.Null(HostSession.FindActive("Canvas/My Scents/List/My Scent Row(Clone)"));
                NoProblems();
            }
            finally
            {
                Stop(session);
            }
        }

        [Fact]
        public void IntroPagesShowOnceThenAreSkipped()
        {
            string dataPath = TestWorld.NewDataPath();
            HostSession session = StartStudio(dataPath);
            try
            {
                // The first page has no Previous button. After Next, Previous, Next, Next the
                // third page shows, and one more Next closes the intro.
                Assert.Equal("Welcome to Quarira Studio", TextOf("Canvas/Intro/Page 1/Text"));
                Assert.Null(HostSession.FindActive("Canvas/Intro/Previous"));
                Run(session, "click Next", "click Previous", "click Next", "click Next");
                Assert.Equal("Save and share your scenes", TextOf("Canvas/Intro/Page 3/Text"));
                Run(session, "click Next");
                Assert.Null(HostSession.FindActive("Canvas/Intro"));
            }
            finally
            {
                Stop(session);
            }

            // The second start uses the same data folder, and the intro must no longer be there.
            session = StartStudio(dataPath);
            try
            {
                Run(session, "wait 0.5");
                Assert.Null(HostSession.FindActive("Canvas/Intro"));
            }
            finally
            {
                Stop(session);
            }
        }

        [Fact]
        public void ScentBlocksDoNotOverlapOrRunPastTheMedia()
        {
            HostSession session = StartStudio(TestWorld.NewDataPath());
            try
            {
                AddGardenBlockAtTwoSeconds(session);

                // At 0 s a 3-second block would run into the one at 2 s: the creator offers no "add" and creating is refused.
                Run(session, "type \"Time Slider\" 0");
                Assert.False(HostSession.FindActive("Add Scent Instruction").GetComponent<Button>().interactable);
                Assert.Equal(3, HostSession.FindActive("Canvas/Scent Creator/Duration").GetComponent<Slider>().maxValue);
                Run(session, "click Add Preset", "click Add Scent", "wait 0.5", "click Create");
                Assert.Single(Singleton<ScentPlaybackManager>.Instance.scentTimeline.GetScentBlocks());

                // After the block there is room: up to 10 s.
                Run(session, "type \"Time Slider\" 6");
                Assert.True(HostSession.FindActive("Add Scent Instruction").GetComponent<Button>().interactable);
                Assert.Equal(10, HostSession.FindActive("Canvas/Scent Creator/Duration").GetComponent<Slider>().maxValue);

                // A block that would run past the end of the 30 s clip is refused.
                Run(session, "type \"Time Slider\" 28", "click Add Preset", "click Add Scent", "wait 0.5", "click Create");
                Assert.Single(Singleton<ScentPlaybackManager>.Instance.scentTimeline.GetScentBlocks());
                Run(session, "type \"Time Slider\" 27", "click Add Preset", "click Add Scent", "wait 0.5", "click Create");
                Assert.Equal(2, Singleton<ScentPlaybackManager>.Instance.scentTimeline.GetScentBlocks().Count);
                NoProblems();
            }
            finally
            {
                Stop(session);
            }
        }
    }
}
