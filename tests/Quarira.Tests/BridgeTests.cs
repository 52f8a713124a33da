/*
 * Tests the Desktop scene's WebSocket game-link bridge, the Companion transport of
 * ConnectionManager and the donation scene, against the simulated ION device. Scenes start on a
 * virtual clock, with PlayerPrefs or relay config written into their data folder first. The
 * bridge's port is passed through an environment variable that is set only while the scene starts.
 * GameClient uses a real ClientWebSocket with a background receive loop. Its Exchange sends a
 * message and then steps frames until a matching reply is queued. One test runs the bridge in a
 * separate dotnet host process and reaches its device over the WebSocket; another checks the
 * fallback to native BLE when no bridge listens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quarira.Host;
using Quarira.Stubs.Device;
using Quarira.Stubs.Servers;
using SELDEREX;
using SELDEREX.API;
using SELDEREX.Data;
using UnityEngine;
using Xunit;

namespace Quarira.Tests
{
    // bridges: the Desktop scene's game-link bridge (QuariraWebSocketBridge) on a free local port with the simulated ION
    // device connected through the setup flow, real WebSocket game clients, the Companion transport of ConnectionManager,
    // and the Tiltify scene with the local donation relay.
    public class BridgeTests
    {
        /// <summary>
        /// The typed protocol's gatt messages name these characteristics: writes go to the first,
        /// and ready notifications come from the subscribed second.
        /// </summary>
        private const string WriteCharacteristic = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";
        private const string ReadyCharacteristic = "6e400005-b5a3-f393-e0a9-e50e24dcca9e";
        /// <summary>
        /// Set only while a scene starts, and in the child host's environment; the bridge listens
        /// on the port it names.
        /// </summary>
        private const string BridgePortVariable = "QUARIRA_BRIDGE_PORT";

        private static int FreePort()
        {
            // Port 0 lets the OS choose an unused loopback port. The probe is stopped so the
            // bridge can bind that port, or, in the fallback test, so that nothing listens on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Steps frames (virtual clock) until the condition holds or that much real time has passed.
        private static bool RunUntil(Func<bool> condition, double realSeconds = 15)
        {
            // The limit is wall-clock time, not virtual time. The 2 ms sleep gives socket and
            // child-process threads real time to deliver, and the final check catches a condition
            // that became true during the last step.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < realSeconds)
            {
                if (condition())
                {
                    return true;
                }

                UnityHost.Step();
                Thread.Sleep(2);
            }

            return condition();
        }

        private static HostSession StartScene(string scene, string dataPath, int bridgePort = 0)
        {
            // A port of 0 clears the variable. The finally clears it even when Start throws, so
            // later scenes never inherit it.
            Environment.SetEnvironmentVariable(BridgePortVariable, bridgePort > 0 ? bridgePort.ToString() : null);
            try
            {
                return HostSession.Start(new HostOptions { Scene = scene, DataPath = dataPath }, virtualClock: true);
            }
            finally
            {
                Environment.SetEnvironmentVariable(BridgePortVariable, null);
            }
        }

        // The Desktop scene after setup: the user picks the ION device (BLE) on the connection page.
        private static HostSession StartDesktopConnected(out QuariraWebSocketBridge bridge)
        {
            string dataPath = TestWorld.Start(RuntimePlatform.WindowsPlayer);
            // Marking onboarding as complete makes the Desktop scene open straight on its
            // connection page.
            File.WriteAllText(Path.Combine(dataPath, "PlayerPrefs.json"), "{\"quarira_desktop_onboarding_complete_v1\":1}");
            HostSession session = StartScene("Desktop", dataPath, FreePort());
            string deviceName = SimulatedIonDevice.Current.Name;
            // The device row is found in the screen dump by its name, then clicked by that same
            // name.
            Assert.True(RunUntil(() => HostSession.Screen().Contains("Text Device Name: \"" + deviceName + "\"")), "the device row did not appear\n" + HostSession.Screen());
            session.Run("click " + deviceName);
            // Ready means it can accept an odor command and the page shows Connected, so tests can
            // send odors at once.
            Assert.True(RunUntil(() => ConnectionManager.instance.CanAcceptNextOdorCommand && HostSession.Screen().Contains("Text Connection : \"Connected\"")),
                "the device did not connect\n" + HostSession.Screen());
            bridge = UnityEngine.Object.FindObjectOfType<QuariraWebSocketBridge>();
            Assert.True(bridge.IsServerRunning);
            return session;
        }

        // A game client: every message the bridge sends lands in Received.
        private sealed class GameClient : IDisposable
        {
            /// <summary>
            /// Both fields are used by the test thread and by the receive loop; the concurrent
            /// queue lets the loop add messages while the test reads them.
            /// </summary>
            public readonly ClientWebSocket Socket = new ClientWebSocket();
            public readonly ConcurrentQueue<JObject> Received = new ConcurrentQueue<JObject>();

            public GameClient(int port)
            {
                // Frames keep stepping while the connect completes; the receive loop is then
                // started without being awaited.
                Task connect = Socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None);
                Assert.True(RunUntil(() => connect.IsCompleted), "the game client did not connect");
                _ = ReceiveLoopAsync();
            }

            // Sends the text (in several frames when given several parts), then steps the loop until a reply of that count arrived.
            public JObject Exchange(params string[] parts)
            {
                // Only messages queued after this count can be the reply. For example, with 3
                // already received, the reply is the first non-notify message from the fourth on.
                int before = Received.Count;
                for (int i = 0; i < parts.Length; i++)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(parts[i]);
                    // endOfMessage is true only for the last part, so several parts reach the
                    // bridge as one text message.
                    Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, i == parts.Length - 1, CancellationToken.None).Wait();
                }

                // The reply: the first message after those, other than a pushed notification.
                Func<JObject> reply = () => Received.Skip(before).FirstOrDefault(m => m.Value<string>("type") != "gatt.notify");
                Assert.True(RunUntil(() => reply() != null), "no reply from the bridge");
                return reply();
            }

            public void Dispose()
            {
                Socket.Dispose();
            }

            private async Task ReceiveLoopAsync()
            {
                // A message longer than 8192 bytes arrives over several receives and is joined in
                // text. It is parsed only at the end of the message, and a close frame is never
                // queued.
                byte[] buffer = new byte[8192];
                var text = new StringBuilder();
                while (Socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result;
                    try
                    {
                        result = await Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
                    {
                        // Disposing the socket ends the loop through these exceptions instead of
                        // faulting the task.
                        return;
                    }

                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (result.EndOfMessage && result.MessageType != WebSocketMessageType.Close)
                    {
                        Received.Enqueue(JObject.Parse(text.ToString()));
                        text.Clear();
                    }
                }
            }
        }

        [Fact]
        public void GameClientLegacyOdorJsonPlaysOnTheDeviceAndUnknownOdorsAreRefused()
        {
            HostSession session = StartDesktopConnected(out QuariraWebSocketBridge bridge);
            try
            {
                using var client = new GameClient(bridge.Port);
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                device.ClearRecords();

                // The message arrives in two WebSocket frames; the bridge sees it whole.
                JObject reply = client.Exchange("{\"odor\":\"Sweet\",", "\"intensity\":0.5}");
                Assert.True(reply.Value<bool>("ok"), reply.ToString());
                Assert.Equal("Sweet", reply.Value<string>("odor"));
                // An intensity of 0.5 scales the Sweet odor's three channels from 255, 180 and 90
                // to 128, 90 and 45.
                Assert.Equal(128, reply.Value<int>("deviceIntensity"));
                Assert.True(RunUntil(() => device.PlayedOdors.Count >= 3));
                Assert.Equal(new[] { (3, 128), (15, 90), (7, 45) }, device.PlayedOdors.Take(3));
                Assert.Contains("device: play channel 3 intensity 128", TestWorld.Printed);

                JObject unknown = client.Exchange("{\"odor\":\"No Such Scent\"}");
                Assert.False(unknown.Value<bool>("ok"));
                Assert.Equal("Unknown odor 'No Such Scent'.", unknown.Value<string>("error"));
                // The unknown odor is refused, and the play count stays at the 3 from the first
                // message.
                Assert.Equal(3, device.PlayedOdors.Count);
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void MalformedRequestsGetErrorReplies()
        {
            HostSession session = StartDesktopConnected(out QuariraWebSocketBridge bridge);
            try
            {
                using var client = new GameClient(bridge.Port);
                // The truncated legacy message gets ok false and an "Invalid JSON" error.
                JObject legacy = client.Exchange("{\"odor\": \"Rose\", ");
                Assert.False(legacy.Value<bool>("ok"));
                Assert.StartsWith("Invalid JSON", legacy.Value<string>("error"));

                // The truncated message with a type gets a typed error that still echoes id 7.
                JObject typed = client.Exchange("{\"type\":\"gatt.write\",\"id\":7,");
                Assert.Equal("error", typed.Value<string>("type"));
                Assert.Equal(7, typed.Value<int>("id"));
                Assert.StartsWith("Invalid typed JSON", typed.Value<string>("error"));

                // "%%" is not base64, so nothing is played. After all three errors the client is
                // still connected.
                JObject badBytes = client.Exchange("{\"type\":\"gatt.write\",\"id\":8,\"characteristic\":\"" + WriteCharacteristic + "\",\"bytes\":\"%%\"}");
                Assert.Equal("Field 'bytes' must be valid base64.", badBytes.Value<string>("error"));
                Assert.Empty(SimulatedIonDevice.Current.PlayedOdors);
                Assert.True(bridge.HasConnectedGameClient);
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void TypedProtocolProxiesGattToTheDeviceAndTheGameLinkLabelFollowsTheClient()
        {
            HostSession session = StartDesktopConnected(out QuariraWebSocketBridge bridge);
            try
            {
                // The label reads "Game Link" before the hello, and "Game Link Live" once the
                // hello is accepted.
                Assert.Contains("Text Game Link Status: \"Game Link\"", HostSession.Screen());
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                var client = new GameClient(bridge.Port);
                Assert.True(RunUntil(() => bridge.HasConnectedGameClient));

                JObject hello = client.Exchange("{\"type\":\"hello\",\"id\":1,\"role\":\"game\",\"protocol\":1}");
                Assert.Equal("hello.ok", hello.Value<string>("type"));
                Assert.True(RunUntil(() => HostSession.Screen().Contains("Text Game Link Status: \"Game Link Live\"")));

                JObject status = client.Exchange("{\"type\":\"device.status\",\"id\":2}");
                Assert.True(status.Value<bool>("deviceConnected"));
                Assert.Equal(device.Name, status.Value<string>("deviceName"));

                JObject subscribed = client.Exchange("{\"type\":\"gatt.subscribe\",\"id\":3,\"characteristic\":\"" + ReadyCharacteristic + "\"}");
                Assert.True(subscribed.Value<bool>("ok"), subscribed.ToString());

                // Channel 5 at 180 in the SDK's odor frame; the device plays it and its ready pulses come back as notifications.
                device.ClearRecords();
                // The entry is channel 5, intensity 180, the tube's scent name in UTF-8 and a 0x0A
                // terminator. It is framed as an odorant command and sent base64-encoded in the
                // bytes field.
                byte[] entry = new byte[] { 5, 180 }.Concat(Encoding.UTF8.GetBytes(device.Channels[5].ScentName)).Concat(new byte[] { 0x0A }).ToArray();
                string bytes = Convert.ToBase64String(SELDEREXMessage.CreateMessage(MessageTypes.ODORANT_COMMANDS, -1, entry));
                JObject written = client.Exchange("{\"type\":\"gatt.write\",\"id\":4,\"characteristic\":\"" + WriteCharacteristic + "\",\"bytes\":\"" + bytes + "\"}");
                Assert.True(written.Value<bool>("ok"), written.ToString());
                Assert.True(RunUntil(() => client.Received.Count(m => m.Value<string>("type") == "gatt.notify") >= 2), "no notifications");
                // The write plays exactly one odor, channel 5 at 180, and the notifications arrive
                // on the ready characteristic.
                Assert.Equal((5, 180), device.PlayedOdors.Single());
                JObject notify = client.Received.First(m => m.Value<string>("type") == "gatt.notify");
                Assert.Equal(ReadyCharacteristic, notify.Value<string>("characteristic"));

                JObject read = client.Exchange("{\"type\":\"gatt.read\",\"id\":5,\"characteristic\":\"" + ReadyCharacteristic + "\"}");
                Assert.False(read.Value<bool>("ok"));
                // GATT reads are refused with this fixed error message.
                Assert.Equal("GATT read is not supported by this Companion app build.", read.Value<string>("error"));

                // Disposing the client lets the bridge see it leave, and the label drops back to
                // "Game Link".
                client.Dispose();
                Assert.True(RunUntil(() => !bridge.HasConnectedGameClient), "the bridge did not see the client leave");
                Assert.True(RunUntil(() => HostSession.Screen().Contains("Text Game Link Status: \"Game Link\"")));
            }
            finally
            {
                session.Stop();
            }
        }

        // The bridge runs in a host process of its own (the Desktop scene, reconnecting the saved ION device over BLE);
        // this process has no device and reaches it through ConnectionManager's Companion transport.
        [Fact]
        public void CompanionTransportReachesTheDeviceThroughARunningBridge()
        {
            // The device is installed only to learn its name and BLE id for the child host's
            // PlayerPrefs, then removed, so this process has no device of its own.
            TestWorld.Start(RuntimePlatform.WindowsPlayer, 1440, 900);
            SimulatedIonDevice unit = SimulatedIonDevice.Install();
            string deviceName = unit.Name;
            var savedDevice = new JObject
            {
                ["quarira_desktop_onboarding_complete_v1"] = 1,
                ["quarira_preferences_last_transport"] = 1,
                ["quarira_preferences_last_ble_device_id"] = unit.BleDeviceId,
                ["quarira_preferences_last_ble_device_name"] = deviceName,
            };
            SimulatedIonDevice.Remove();
            int port = FreePort();
            string bridgeData = Path.Combine(Path.GetTempPath(), "quarira-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(bridgeData);
            File.WriteAllText(Path.Combine(bridgeData, "PlayerPrefs.json"), savedDevice.ToString());
            // Starts a second host with the Desktop scene on its own data folder. The environment
            // variable tells it which port its bridge should use.
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Quarira.Host.dll") + "\" Desktop --data \"" + bridgeData + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.Environment[BridgePortVariable] = port.ToString();
            var output = new ConcurrentQueue<string>();
            Process host = Process.Start(start);
            host.OutputDataReceived += (_, line) => output.Enqueue(line.Data ?? string.Empty);
            host.BeginOutputReadLine();
            try
            {
                // Ten rounds of "wait 2" then "screen" print the page repeatedly, so the Connected
                // label can show up in the output. The final "wait 60" keeps the child host alive
                // for the rest of the test.
                host.StandardInput.Write(string.Concat(Enumerable.Repeat("wait 2\nscreen\n", 10)) + "wait 60\n");
                host.StandardInput.Flush();
                Assert.True(SpinWait.SpinUntil(() => output.Any(l => l.Contains("Text Connection : \"Connected\"")), 30000), "the bridge host did not connect its device");

                // Fresh components are created in this process; one step runs their startup before
                // the Companion connect begins.
                var manager = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
                var catalog = new GameObject("OdorCatalogDatabase").AddComponent<OdorCatalogDatabase>();
                manager.CompanionBridgeUrl = "ws://127.0.0.1:" + port;
                UnityHost.Step();
                manager.ConnectCompanionBridge();
                Assert.True(RunUntil(() => manager.isConnected && manager.GetDeviceName() == deviceName), "no Companion connection");
                Assert.Equal(SELDEREXConnectionTransportMode.CompanionWebSocket, manager.GetActiveTransportMode());

                Assert.True(catalog.TryGetOdorAsset("Sweet", out OdorAsset sweet));
                Assert.True(RunUntil(() => manager.CanAcceptNextOdorCommand), "the device never reported ready through the bridge");
                // Sweet at 255 plays channel 3 at 255 on the child host's device, which prints
                // that line to its output.
                Assert.True(manager.PlayOdor(sweet, 255f));
                Assert.True(RunUntil(() => output.Contains("device: play channel 3 intensity 255")), "the bridge host's device did not play");
            }
            finally
            {
                // The child host is killed even when an assertion fails, then given up to 5
                // seconds to exit.
                host.Kill();
                host.WaitForExit(5000);
                host.Dispose();
            }
        }

        [Fact]
        public void WithoutABridgeTheCompanionAttemptFallsBackToNativeBle()
        {
            TestWorld.Start(RuntimePlatform.WindowsPlayer, 1440, 900);
            SimulatedIonDevice device = SimulatedIonDevice.Install();
            var manager = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
            // Nothing listens on this fresh port, so the Companion attempt fails.
            manager.CompanionBridgeUrl = "ws://127.0.0.1:" + FreePort();
            bool fellBack = false;
            var found = new List<CrossPlatformDevice>();
            manager.OnCompanionBridgeFallbackToNative.AddListener(() => fellBack = true);
            manager.OnNewDeviceFound.AddListener(found.Add);
            UnityHost.Step();

            // A BLE scan first tries the Companion bridge. When that fails, the fallback event
            // fires and the native scan finds the device.
            manager.Init(DeviceState.BLE_STATE, BLEConnectionStyle.SCAN);
            Assert.True(RunUntil(() => fellBack && found.Any(d => d.deviceName == device.Name)), "no fallback to the native scan");
            Assert.NotEqual(SELDEREXConnectionTransportMode.CompanionWebSocket, manager.GetActiveTransportMode());
            // Connecting through the found device's native reference makes NativeBle the active
            // transport.
            manager.ConnectToDevice(found.First(d => d.deviceName == device.Name).nativeDeviceRef);
            Assert.True(RunUntil(() => manager.CanAcceptNextOdorCommand), "BLE connect did not finish");
            Assert.Equal(SELDEREXConnectionTransportMode.NativeBle, manager.GetActiveTransportMode());
            Assert.True(device.IsBleConnected);
        }

        // The Tiltify scene with its relay config in the data folder (the host points its URL at the local relay).
        private static HostSession StartTiltify(JObject config)
        {
            string dataPath = TestWorld.Start(RuntimePlatform.WindowsPlayer);
            // The relay config is written into the data folder before the scene starts, then the
            // test waits until the device accepts odor commands.
            File.WriteAllText(Path.Combine(dataPath, "quarira-relay-config.json"), config.ToString());
            HostSession session = StartScene("Tiltify", dataPath);
            Assert.True(RunUntil(() => ConnectionManager.instance != null && ConnectionManager.instance.CanAcceptNextOdorCommand), "the device did not connect");
            return session;
        }

        [Fact]
        public void DonationsOfFiveDollarsFireTheCookieOdorPacedTwoSecondsApart()
        {
            HostSession session = StartTiltify(new JObject { ["relayToken"] = DonationRelayServer.DefaultToken, ["campaignIds"] = "campaign-7" });
            try
            {
                var manager = UnityEngine.Object.FindObjectOfType<TiltifyCookieDonationManager>();
                // Connected means the manager joined the relay and the relay counts exactly one
                // client.
                Assert.True(RunUntil(() => manager.IsConnected && HostSession.DonationRelay.ClientCount == 1), "the manager did not join the relay");
                SimulatedIonDevice device = SimulatedIonDevice.Current;
                device.ClearRecords();

                // Under the $5 minimum: ignored.
                session.Run("donate 3 Bob");
                Assert.True(RunUntil(() => UnityHost.Log.Any(l => l.Contains("is below minimum 5 USD"))));
                session.Run("wait 1");
                Assert.Empty(device.PlayedOdors);

                // $5 fires the cookie odor ("Sweet": three channels at 255, 180, 90); a second one at once waits its turn.
                session.Run("donate 5 Alice");
                session.Run("donate 12.50 Carol");
                // A donation counts as fired once the log has a "Fired Cookie" line naming that
                // donor.
                Func<string, bool> firedFor = donor => UnityHost.Log.Any(l => l.Contains("Fired Cookie") && l.Contains("donor='" + donor + "'"));
                Assert.True(RunUntil(() => firedFor("Alice")), "the first donation did not fire");
                float first = Time.realtimeSinceStartup;
                Assert.True(RunUntil(() => UnityHost.Log.Any(l => l.Contains("Queued Cookie for Tiltify donation") && l.Contains("paced behind earlier donation"))));
                Assert.True(RunUntil(() => firedFor("Carol")), "the queued donation did not fire");
                // Time runs on the virtual clock here, so the interval between the two fires must
                // be almost exactly the two-second pacing.
                Assert.InRange(Time.realtimeSinceStartup - first, 1.98f, 2.05f);
                Assert.True(RunUntil(() => device.PlayedOdors.Count >= 6));
                // Each donation plays the full Sweet sequence once: channels 3, 15 and 7 at 255,
                // 180 and 90.
                Assert.Equal(new[] { (3, 255), (15, 180), (7, 90), (3, 255), (15, 180), (7, 90) }, device.PlayedOdors);
            }
            finally
            {
                session.Stop();
            }
        }

        [Fact]
        public void ARelayWithoutATokenIsNotConnected()
        {
            // With no relayToken in the config, the manager never joins the relay, logs that the
            // token is empty and ignores donations.
            HostSession session = StartTiltify(new JObject { ["campaignIds"] = "campaign-7" });
            try
            {
                var manager = UnityEngine.Object.FindObjectOfType<TiltifyCookieDonationManager>();
                session.Run("wait 2");
                Assert.False(manager.IsConnected);
                Assert.Equal(0, HostSession.DonationRelay.ClientCount);
                Assert.Contains(UnityHost.Log, l => l.Contains("Tiltify relay token is empty."));
                session.Run("donate 20 Alice");
                session.Run("wait 1");
                Assert.Empty(SimulatedIonDevice.Current.PlayedOdors);
            }
            finally
            {
                session.Stop();
            }
        }
    }
}
