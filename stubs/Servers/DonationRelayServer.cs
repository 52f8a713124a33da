// Stand-in for the Quarira donation relay (a WebSocket service that forwards Tiltify donation events), which cannot be had here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Quarira.Stubs.Servers
{
    // A local WebSocket relay on ws://127.0.0.1:PORT/ws. A client joins with ?token=TOKEN&campaignIds=A,B&machineId=M (or
    // ?deviceToken=TOKEN...); another token is refused (401). It greets each client with a "connected" message listing its
    // subscriptions, and Donate pushes one donation event to every client, on the first campaign it follows.
    public sealed class DonationRelayServer : LocalHttpServer
    {
        public const string DefaultToken = "local-relay-token";
        public const string DefaultCampaignId = "local-campaign";
        public const string RelayPath = "/ws";

        private readonly List<(WebSocket Socket, string CampaignId)> clients = new List<(WebSocket, string)>();
        private int donationCount;

        private DonationRelayServer(string token)
        {
            Token = token;
        }

        public string Token { get; }

        public string Url => "ws" + BaseUrl.Substring("http".Length) + RelayPath;

        public int ClientCount
        {
            get
            {
                lock (clients)
                {
                    return clients.Count;
                }
            }
        }

        public static DonationRelayServer Start(string token = DefaultToken)
        {
            return new DonationRelayServer(token);
        }

        // Pushes one donation to every connected client; returns how many got it.
        public int Donate(decimal amount, string displayName)
        {
            int number = Interlocked.Increment(ref donationCount);
            var sent = new List<Task>();
            lock (clients)
            {
                foreach ((WebSocket socket, string campaignId) in clients)
                {
                    var message = new JObject
                    {
                        ["version"] = 1,
                        ["source"] = "tiltify",
                        ["eventType"] = "donation.updated",
                        ["campaignId"] = campaignId,
                        ["eventId"] = "relay:" + Port + ":" + number,
                        ["donation"] = new JObject
                        {
                            ["id"] = "relay-donation-" + Port + "-" + number,
                            ["amount"] = amount,
                            ["currency"] = "USD",
                            ["displayName"] = displayName,
                        },
                        ["receivedAt"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    };
                    sent.Add(SendAsync(socket, message));
                }
            }

            Task.WaitAll(sent.ToArray(), TimeSpan.FromSeconds(5));
            return sent.Count;
        }

        protected override void Answer(HttpListenerContext context)
        {
            var query = System.Web.HttpUtility.ParseQueryString(context.Request.Url.Query);
            string token = query["token"] ?? query["deviceToken"];
            if (context.Request.Url.AbsolutePath != RelayPath || !context.Request.IsWebSocketRequest)
            {
                ReplyJson(context, 404, "{\"error\":\"not found\"}");
                return;
            }

            if (token != Token)
            {
                ReplyJson(context, 401, "{\"error\":\"unknown relay token\"}");
                return;
            }

            var campaigns = new JArray();
            foreach (string id in (query["campaignIds"] ?? DefaultCampaignId).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                campaigns.Add(new JObject { ["provider"] = "tiltify", ["campaignId"] = id.Trim() });
            }

            _ = ServeClientAsync(context, campaigns, query["token"] != null ? "token" : "deviceToken");
        }

        private async Task ServeClientAsync(HttpListenerContext context, JArray campaigns, string authMode)
        {
            WebSocket socket = (await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
            string campaignId = campaigns.Count > 0 ? (string)campaigns[0]["campaignId"] : DefaultCampaignId;
            await SendAsync(socket, new JObject { ["type"] = "connected", ["authMode"] = authMode, ["subscriptions"] = campaigns }).ConfigureAwait(false);
            lock (clients)
            {
                clients.Add((socket, campaignId));
            }

            try
            {
                var buffer = new byte[1024];
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is HttpListenerException)
            {
                // The client or the server went away.
            }
            finally
            {
                lock (clients)
                {
                    clients.RemoveAll(client => client.Socket == socket);
                }
            }
        }

        private static Task SendAsync(WebSocket socket, JObject message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
            return socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }
}
