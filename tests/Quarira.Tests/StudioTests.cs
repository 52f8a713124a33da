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
        private static readonly List<string> Printed = new List<string>();

        private static string NewDataPath()
        {
            return Path.Combine(Path.GetTempPath(), "quarira-tests", Path.GetRandomFileName());
        }

        // Starts the scene and waits until the simulated device is connected and has named its channels.
        private static HostSession StartStudio(string dataPath)
        {
            ClearStaticListeners();
            UnityHost.Quiet = true;
            Printed.Clear();
            UnityHost.Print = Printed.Add;
            HostSession session = HostSession.Start(new HostOptions { Scene = "Studio", DataPath = dataPath }, virtualClock: true);
            Assert.True(RunUntil(() => Singleton<ScentPlaybackManager>.Instance.coreOdorAssets.All(asset => asset != null), 10f));
            return session;
        }

        // The studio's components add listeners to the SDK's static events and some never take them off (a scene
        // reload in Unity keeps them too); each test ends and starts with none, so that no other test sees them.
        private static void ClearStaticListeners()
        {
            UnityHost.Reset();
            MessageQueueManager.OnHandleResponse.RemoveAllListeners();
            SELDEREX.API.SELDEREXMessage.OnScentNameReceived.RemoveAllListeners();
            SELDEREX.API.SELDEREXMessage.OnCartridgeNameReceived.RemoveAllListeners();
        }

        private static void Stop(HostSession session)
        {
            session.Stop();
            ClearStaticListeners();
        }

        // Steps frames at about the real frame rate (the device answers on its own threads) until the condition holds.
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

        private static void Run(HostSession session, params string[] commands)
        {
            foreach (string command in commands)
            {
                session.Run(command);
            }
        }

        private static string[] Played()
        {
            lock (Printed)
            {
                return Printed.Where(line => line.StartsWith("device: play")).ToArray();
            }
        }

        private static void NoProblems()
        {
            lock (UnityHost.Log)
            {
                string[] problems = UnityHost.Log.Where(line => line.StartsWith("[Exception]") || line.StartsWith("[Error]")).ToArray();
                Assert.True(problems.Length == 0, string.Join("\n", problems));
            }
        }

        // Loads the first video and puts the preset "Garden" (Rose 255, Lavender 153) on the timeline at 2 s for 3 s.
        private static void AddGardenBlockAtTwoSeconds(HostSession session)
        {
            Run(session, "click Add Video", "wait 3", "type \"Time Slider\" 2", "click Add Preset", "click Add Scent", "wait 0.5", "click Create", "wait 0.5");
        }

        [Fact]
        public void MediaLibraryPlaysSeeksAndGoesFullscreen()
        {
            HostSession session = StartStudio(NewDataPath());
            try
            {
                Run(session, "click Add Video", "wait 3");
                Assert.False(HostSession.FindActive("Empty Screen"));
                Assert.Equal(30, HostSession.FindActive("Time Slider").GetComponent<Slider>().maxValue);

                Run(session, "click Play", "wait 1.5");
                Assert.True(Singleton<MediaPlaybackManager>.Instance.isMediaPlaying());
                Run(session, "click Play");
                Assert.False(Singleton<MediaPlaybackManager>.Instance.isMediaPlaying());

                // Seek: seconds floor, the rest in 1/120 s ("ss:jj"), and "mm:ss" rounded.
                Run(session, "type \"Time Slider\" 3.6");
                string screen = HostSession.Screen();
                Assert.Contains("Time Stamp: \"03:72\"", screen);
                Assert.Contains("Time Stamp 227: \"00:04\"", screen);
                Assert.Equal(3.6, Singleton<MediaPlaybackManager>.Instance.GetVideoPlayer().time, 3);

                Run(session, "click Fullscreen");
                Assert.Equal("CES Global Parent", HostSession.FindActive("Media Screen").transform.parent.name);
                Assert.True(HostSession.FindActive("Exit Fullscreen"));
                Run(session, "click Exit Fullscreen");
                Assert.Equal("Timeline", HostSession.FindActive("Media Screen").transform.parent.name);
                Assert.False(HostSession.FindActive("Exit Fullscreen"));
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
            HostSession session = StartStudio(NewDataPath());
            try
            {
                AddGardenBlockAtTwoSeconds(session);
                ScentBlock block = Singleton<ScentPlaybackManager>.Instance.scentTimeline.GetScentBlocks().Single();
                Assert.Equal(("Garden", 2f, 3f, 5f), (block.timedOdor.odorName, block.GetTimeStamp(), block.GetDuration(), block.GetIntensity()));
                Assert.Contains("Name: \"Garden\"", HostSession.Screen());

                // Edit the block under the playhead: longer and stronger.
                Run(session, "type Duration 5", "type Intensity 8");
                Assert.Equal((5f, 8f), (block.GetDuration(), block.GetIntensity()));

                // Playing from 0: nothing before 2 s, then the block's formula each burst while the playhead is inside it.
                Run(session, "type \"Time Slider\" 0", "click Play", "wait 1.5");
                Assert.Empty(Played());
                Run(session, "wait 3");
                Assert.Contains("device: play channel 2 intensity 255", Played());
                Assert.Contains("device: play channel 0 intensity 153", Played());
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
            string dataPath = NewDataPath();
            HostSession session = StartStudio(dataPath);
            try
            {
                AddGardenBlockAtTwoSeconds(session);
                Run(session, "click Canvas/Timeline/Header/Save", "type \"Scene Name\" ", "click Save New");
                Assert.Empty(Singleton<SavedDataManager>.Instance.MyScenes);
                Run(session, "type \"Scene Name\" My Walk", "click Save New");
                Run(session, "click Canvas/Timeline/Header/Save", "type \"Scene Name\" My Walk", "click Save New");
                Assert.Single(Singleton<SavedDataManager>.Instance.MyScenes);
                Assert.Contains("Title: \"My Walk\"", HostSession.Screen());

                // Edit it on the timeline, add a second block and overwrite the saved scene.
                Run(session, "click Edit Scene", "wait 3", "type \"Time Slider\" 10", "click Add Preset", "click Add Scent", "wait 0.5", "click Create");
                Run(session, "click Canvas/Timeline/Header/Save", "click Overwrite", "click Confirm Overwrite");
                Assert.Equal(2, Singleton<SavedDataManager>.Instance.MyScenes.Single().TimedOdors.Count);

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
    }
}
