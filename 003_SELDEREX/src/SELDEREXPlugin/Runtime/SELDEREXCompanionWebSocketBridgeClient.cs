/*
 * Runs a typed JSON exchange over one WebSocket and turns it into events. Connect starts a
 * background loop that opens the socket, sends hello and waits for an accepted hello.ok, all under
 * one timeout. It then marks the client connected, asks for device status and keeps reading until
 * the peer closes or Disconnect cancels. Each incoming message is parsed once, and its fields are
 * posted to the main thread as events. Outgoing requests get increasing ids and are chained so
 * that only one send runs on the socket at a time.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SELDEREX.Helper;

namespace SELDEREX
{
    /// <summary>
    /// Client of the desktop Companion app's WebSocket bridge (typed JSON protocol): hello -> hello.ok,
    /// device.status, gatt.write -> gatt.write.result, gatt.read -> gatt.read.result, gatt.subscribe /
    /// gatt.unsubscribe, pushed gatt.notify {characteristic, bytes (base64)} and error. Events are raised on
    /// the main thread through MainThreadDispatcher.
    /// </summary>
    public class SELDEREXCompanionWebSocketBridgeClient : IDisposable
    {
        /// <summary>
        /// Sent as the "protocol" field of the hello message that opens every connection.
        /// </summary>
        private const int ProtocolVersion = 1;

        public event Action Connected;
        public event Action<string> ConnectionFailed;
        public event Action<string> Closed;
        public event Action<string, byte[]> NotificationReceived;
        public event Action<int, bool, string> WriteResultReceived;
        /// <summary>
        /// Arguments are id, ok, characteristic, bytes and error; bytes is an empty array when the
        /// reply has none or holds invalid base64.
        /// </summary>
        public event Action<int, bool, string, byte[], string> ReadResultReceived;
        public event Action<int, string> ErrorReceived;

        private readonly object sendLock = new object();
        private ClientWebSocket socket;
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Tail of the send queue, guarded by sendLock: each send continues from it, so frames go
        /// out one after another in queue order.
        /// </summary>
        private Task sendChain = Task.CompletedTask;
        /// <summary>
        /// Last id handed out; it is incremented atomically, so the first request gets 1.
        /// </summary>
        private int nextId;
        /// <summary>
        /// Written by the background loop and read from other threads through IsConnected and
        /// IsConnecting, hence volatile.
        /// </summary>
        private volatile bool connected;
        private volatile bool connecting;

        public bool IsConnected => connected;
        public bool IsConnecting => connecting;
        public string DeviceName { get; private set; }
        public string DeviceId { get; private set; }

        public void Connect(string url, string bearerToken, float timeoutSec)
        {
            // A call while a connection exists or is being made does nothing, so it never replaces
            // a live socket.
            if (connected || connecting)
            {
                return;
            }

            connecting = true;
            // Clears the device info of any earlier connection; the device.status reply fills it
            // again.
            DeviceName = null;
            DeviceId = null;
            cancellation = new CancellationTokenSource();
            socket = new ClientWebSocket();
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                socket.Options.SetRequestHeader("Authorization", "Bearer " + bearerToken.Trim());
            }
            // Fire-and-forget, so failures surface only through ConnectionFailed. The timeout is
            // clamped to at least 0.1 s; for example, 0 becomes 100 ms.
            _ = RunAsync(socket, new Uri(url), TimeSpan.FromSeconds(Math.Max(0.1f, timeoutSec)), cancellation.Token);
        }

        private async Task RunAsync(ClientWebSocket ws, Uri uri, TimeSpan timeout, CancellationToken token)
        {
            try
            {
                using (CancellationTokenSource connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // One timeout covers both the socket connect and the whole hello exchange;
                    // with 5 s, hello.ok must arrive within 5 s of the start.
                    connectTimeout.CancelAfter(timeout);
                    await ws.ConnectAsync(uri, connectTimeout.Token).ConfigureAwait(false);
                    Send(new JObject { ["type"] = "hello", ["role"] = "unity_plugin", ["protocol"] = ProtocolVersion });
                    while (true)
                    {
                        string text = await ReceiveTextAsync(ws, connectTimeout.Token).ConfigureAwait(false);
                        JObject reply = text != null ? JObject.Parse(text) : null;
                        string type = reply != null ? (string)reply["type"] : null;
                        // A hello.ok with no "ok" field counts as accepted; only an explicit false
                        // refuses it.
                        if (type == "hello.ok" && reply.Value<bool?>("ok") != false)
                        {
                            break;
                        }
                        // A closed socket, a refused hello.ok or an error ends the attempt. Any
                        // other message that arrives before hello.ok is handled normally.
                        if (reply == null || type == "hello.ok" || type == "error")
                        {
                            throw new InvalidOperationException("bridge refused hello: " + (text ?? "closed"));
                        }
                        HandleMessage(text);
                    }
                }
            }
            catch (Exception e)
            {
                // The handshake failed or was cancelled: the socket is aborted, and
                // ConnectionFailed is raised only when Disconnect did not cancel the attempt.
                connecting = false;
                ws.Abort();
                if (!token.IsCancellationRequested)
                {
                    // Expiry of the linked timeout throws OperationCanceledException, which is
                    // reported as a timeout rather than with its message.
                    string reason = "Companion bridge unavailable: " + (e is OperationCanceledException ? "connect timed out" : e.Message);
                    Post(() => ConnectionFailed?.Invoke(reason));
                }
                return;
            }

            connecting = false;
            connected = true;
            // The status request follows the handshake at once; its reply sets DeviceName and
            // DeviceId.
            Send(new JObject { ["type"] = "device.status" });
            Post(() => Connected?.Invoke());

            string closeReason = "Companion bridge closed.";
            try
            {
                // Ends when the peer sends Close (null text), when the token is cancelled or when
                // a receive throws.
                while (!token.IsCancellationRequested)
                {
                    string text = await ReceiveTextAsync(ws, token).ConfigureAwait(false);
                    if (text == null)
                    {
                        break;
                    }
                    HandleMessage(text);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from Disconnect, so this is reported as a disconnect rather
                // than a lost connection.
                closeReason = "Companion bridge disconnected.";
            }
            catch (Exception e)
            {
                closeReason = "Companion bridge connection lost: " + e.Message;
            }

            // Closed is posted however the loop ended, including after Disconnect.
            connected = false;
            ws.Abort();
            Post(() => Closed?.Invoke(closeReason));
        }

        private static async Task<string> ReceiveTextAsync(ClientWebSocket ws, CancellationToken token)
        {
            // A message longer than the buffer arrives over several receives whose pieces are
            // appended until EndOfMessage.
            byte[] buffer = new byte[8192];
            StringBuilder text = new StringBuilder();
            while (true)
            {
                WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Null tells both callers that the peer closed the connection.
                    return null;
                }
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                if (result.EndOfMessage)
                {
                    return text.ToString();
                }
            }
        }

        private void HandleMessage(string text)
        {
            JObject message;
            try
            {
                message = JObject.Parse(text);
            }
            catch (Exception)
            {
                // Text that is not valid JSON is dropped without an event.
                return;
            }

            string type = (string)message["type"];
            // Every field is read up front with defaults: a missing id becomes -1 and a missing ok
            // becomes true, so a result without ok counts as a success.
            int id = message.Value<int?>("id") ?? -1;
            bool ok = message.Value<bool?>("ok") ?? true;
            string error = (string)message["error"];
            string characteristic = (string)message["characteristic"];
            byte[] bytes = DecodeBytes((string)message["bytes"]);

            // Types not listed here are ignored, including a hello.ok that arrives after the
            // handshake.
            switch (type)
            {
                case "device.status":
                    // A field missing from the status message keeps its earlier value.
                    DeviceName = (string)message["deviceName"] ?? DeviceName;
                    DeviceId = (string)message["deviceId"] ?? DeviceId;
                    break;
                case "gatt.notify":
                    Post(() => NotificationReceived?.Invoke(characteristic, bytes));
                    break;
                case "gatt.write.result":
                    Post(() => WriteResultReceived?.Invoke(id, ok, error));
                    break;
                case "gatt.read.result":
                    Post(() => ReadResultReceived?.Invoke(id, ok, characteristic, bytes, error));
                    break;
                case "gatt.subscribe":
                case "gatt.unsubscribe":
                    // Subscribe replies raise an event only when they report failure; a success is
                    // silent.
                    if (!ok)
                    {
                        Post(() => ErrorReceived?.Invoke(id, error));
                    }
                    break;
                case "error":
                    Post(() => ErrorReceived?.Invoke(id, error));
                    break;
            }
        }

        private static byte[] DecodeBytes(string base64)
        {
            if (string.IsNullOrEmpty(base64))
            {
                // Returns an empty array, never null, for missing or malformed data, so handlers
                // always get an array.
                return Array.Empty<byte>();
            }
            try
            {
                return Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                return Array.Empty<byte>();
            }
        }

        public bool SendGattWrite(string chrUuid, byte[] data)
        {
            // True only means the message was queued on an open socket, not that it was delivered
            // or that the write succeeded.
            return Send(new JObject
            {
                ["type"] = "gatt.write",
                ["characteristic"] = chrUuid,
                ["bytes"] = Convert.ToBase64String(data ?? Array.Empty<byte>())
            }) >= 0;
        }

        public bool SendGattRead(string chrUuid)
        {
            return Send(new JObject { ["type"] = "gatt.read", ["characteristic"] = chrUuid }) >= 0;
        }

        public bool SendGattSubscribe(string chrUuid, bool unsubscribe)
        {
            return Send(new JObject { ["type"] = unsubscribe ? "gatt.unsubscribe" : "gatt.subscribe", ["characteristic"] = chrUuid }) >= 0;
        }

        // Returns the request id, or -1 when there is no open socket.
        private int Send(JObject message)
        {
            // Reads the field once, so the check and the queued send use the same socket.
            ClientWebSocket ws = socket;
            if (ws == null || ws.State != WebSocketState.Open)
            {
                return -1;
            }

            int id = Interlocked.Increment(ref nextId);
            message["id"] = id;
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
            // Once Disconnect cancels this token, continuations that have not started yet are
            // cancelled instead of sent. Because the continuation runs whatever the previous
            // send's outcome, a faulted send does not stop later ones.
            CancellationToken token = cancellation.Token;
            lock (sendLock)
            {
                // Chain sends: a WebSocket allows one send at a time.
                sendChain = sendChain.ContinueWith(_ =>
                    ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token), token,
                    TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
            }
            return id;
        }

        private static void Post(Action action)
        {
            // Every event goes through here, so handlers run on the main thread and not on the
            // socket's thread.
            MainThreadDispatcher.ExecuteOnMainThread(action);
        }

        public void Disconnect()
        {
            CancellationTokenSource source = cancellation;
            ClientWebSocket ws = socket;
            if (source == null || ws == null)
            {
                return;
            }

            // A handshake in progress counts as no longer connecting from here on; cancelling its
            // token below also keeps it from raising ConnectionFailed.
            connecting = false;
            if (ws.State == WebSocketState.Open)
            {
                try
                {
                    // The close handshake is started without being awaited. Cancelling the token
                    // then ends the receive loop, which aborts the socket and posts Closed.
                    ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "client disconnect", CancellationToken.None);
                }
                catch (Exception)
                {
                }
            }
            source.Cancel();
        }

        public void Dispose()
        {
            Disconnect();
            // Clearing the field makes later Send calls find no socket, so the public send methods
            // return false.
            socket?.Dispose();
            socket = null;
        }
    }
}
