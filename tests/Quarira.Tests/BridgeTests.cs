using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quarira.Stubs.Device;
using SELDEREX;
using SELDEREX.API;
using UnityEngine;
using Xunit;

namespace Quarira.Tests
{
    // bridges: QuariraWebSocketBridge on a free local port, ConnectionManager on the simulated ION device over BLE,
    // and real WebSocket clients in the same process (the SDK's Companion client, a plain game client).
    public class BridgeTests : IDisposable
    {
        private const string WriteCharacteristic = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";
        private const string ReadyCharacteristic = "6e400005-b5a3-f393-e0a9-e50e24dcca9e";

        private QuariraWebSocketBridge bridge;
        private SimulatedIonDevice device;

        public void Dispose()
        {
            if (bridge != null)
            {
                bridge.StopWebSocketServer();
            }
        }

        // A desktop scene: ConnectionManager connected to the device over BLE, the scent catalog, and the bridge.
        private void StartScene()
        {
            TestWorld.Start(RuntimePlatform.WindowsPlayer, 1440, 900);
            device = SimulatedIonDevice.Install();
            var manager = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
            manager.AutoPreferCompanionBridge = false;
            new GameObject("Odor Catalog").AddComponent<OdorCatalogDatabase>();
            UnityHost.Step();

            var found = new List<CrossPlatformDevice>();
            manager.OnNewDeviceFound.AddListener(found.Add);
            manager.Init(DeviceState.BLE_STATE, BLEConnectionStyle.SCAN);
            Assert.True(RunUntil(() => found.Any(d => d.deviceName == device.Name), 10), "the ION device was not found");
            manager.ConnectToDevice(found.First(d => d.deviceName == device.Name).nativeDeviceRef);
            Assert.True(RunUntil(() => manager.isConnected && manager.CanAcceptNextOdorCommand, 10), "BLE connect did not finish");

            var bridgeObject = new GameObject("Game Link Bridge");
            bridgeObject.SetActive(false);
            bridge = bridgeObject.AddComponent<QuariraWebSocketBridge>();
            bridge.SetPort(FreePort());
            bridgeObject.SetActive(true);
            Assert.True(bridge.IsServerRunning);
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Steps frames (virtual clock) until the condition holds or that much real time has passed.
        private static bool RunUntil(Func<bool> condition, double realSeconds = 5)
        {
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

        private ClientWebSocket ConnectGameClient()
        {
            var socket = new ClientWebSocket();
            Task connect = socket.ConnectAsync(new Uri("ws://127.0.0.1:" + bridge.Port + "/"), CancellationToken.None);
            Assert.True(RunUntil(() => connect.IsCompleted && bridge.HasConnectedGameClient));
            Assert.Equal(WebSocketState.Open, socket.State);
            return socket;
        }

        // Sends the text (in several frames when given several parts) and steps the loop until the bridge replies.
        private static JObject Exchange(ClientWebSocket socket, params string[] parts)
        {
            Task<string> reply = SendAndReceiveAsync(socket, parts);
            Assert.True(RunUntil(() => reply.IsCompleted), "no reply from the bridge");
            return JObject.Parse(reply.Result);
        }

        private static async Task<string> SendAndReceiveAsync(ClientWebSocket socket, string[] parts)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(parts[i]);
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, i == parts.Length - 1, CancellationToken.None).ConfigureAwait(false);
            }

            byte[] buffer = new byte[8192];
            var text = new StringBuilder();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            }
            while (!result.EndOfMessage);
            return text.ToString();
        }

        [Fact]
        public void CompanionClientGetsStatusWritesToTheDeviceAndReceivesNotifications()
        {
            StartScene();
            var client = new SELDEREXCompanionWebSocketBridgeClient();
            bool connected = false;
            var writeResults = new List<(int Id, bool Ok, string Error)>();
            var notifications = new List<(string Characteristic, byte[] Bytes)>();
            client.Connected += () => connected = true;
            client.WriteResultReceived += (id, ok, error) => writeResults.Add((id, ok, error));
            client.NotificationReceived += (characteristic, bytes) => notifications.Add((characteristic, bytes));

            client.Connect("ws://127.0.0.1:" + bridge.Port, null, 5f);
            Assert.True(RunUntil(() => connected && client.DeviceName != null), "the Companion client did not get the device status");
            Assert.Equal(device.Name, client.DeviceName);
            Assert.Equal(device.BleDeviceId, client.DeviceId);
            Assert.Equal(1, bridge.ConnectedGameClientCount);

            // An odor command written through the bridge: channel 5 at 180, then the device's ready pulse comes back.
            device.ClearRecords();
            byte[] entry = new byte[] { 5, 180 }.Concat(Encoding.UTF8.GetBytes(device.Channels[5].ScentName)).Concat(new byte[] { 0x0A }).ToArray();
            Assert.True(client.SendGattSubscribe(ReadyCharacteristic, false));
            Assert.True(client.SendGattWrite(WriteCharacteristic, SELDEREXMessage.CreateMessage(MessageTypes.ODORANT_COMMANDS, -1, entry)));

            Assert.True(RunUntil(() => writeResults.Count == 1 && notifications.Count >= 2), "no write result or notifications");
            Assert.True(writeResults[0].Ok, writeResults[0].Error);
            Assert.Equal((5, 180), device.PlayedOdors.Single());
            Assert.All(notifications, n => Assert.Equal(ReadyCharacteristic, n.Characteristic));
            Assert.Equal(new byte[] { 0, 1 }, notifications.Take(2).Select(n => n.Bytes.Single()));

            client.Dispose();
            Assert.True(RunUntil(() => bridge.ConnectedGameClientCount == 0), "the bridge did not see the client leave");
        }

        [Fact]
        public void GameClientLegacyOdorJsonPlaysOnTheDevice()
        {
            StartScene();
            using ClientWebSocket socket = ConnectGameClient();
            string odor = device.Channels[6].ScentName;

            // The message arrives in two WebSocket frames; the bridge sees it whole.
            JObject reply = Exchange(socket, "{\"odor\":\"" + odor + "\",", "\"intensity\":0.5}");

            Assert.True(reply.Value<bool>("ok"), reply.ToString());
            Assert.Equal(odor, reply.Value<string>("odor"));
            Assert.Equal(128, reply.Value<int>("deviceIntensity"));
            Assert.True(RunUntil(() => device.PlayedOdors.Count > 0));
            Assert.Equal((6, 128), device.PlayedOdors[0]);
            Assert.Contains("device: play channel 6 intensity 128", TestWorld.Printed);
        }

        [Fact]
        public void MalformedOrUnknownRequestsGetErrorReplies()
        {
            StartScene();
            using ClientWebSocket socket = ConnectGameClient();

            JObject legacy = Exchange(socket, "{\"odor\": \"Rose\", ");
            Assert.False(legacy.Value<bool>("ok"));
            Assert.StartsWith("Invalid JSON", legacy.Value<string>("error"));

            JObject typed = Exchange(socket, "{\"type\":\"gatt.write\",\"id\":7,");
            Assert.Equal("error", typed.Value<string>("type"));
            Assert.False(typed.Value<bool>("ok"));
            Assert.Equal(7, typed.Value<int>("id"));
            Assert.StartsWith("Invalid typed JSON", typed.Value<string>("error"));

            JObject unknown = Exchange(socket, "{\"odor\":\"No Such Scent\"}");
            Assert.Equal("Unknown odor 'No Such Scent'.", unknown.Value<string>("error"));

            Assert.Empty(device.PlayedOdors);
            Assert.True(bridge.HasConnectedGameClient);
        }
    }
}
