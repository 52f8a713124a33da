// Stand-in for SimpleWebTransport's per-client connection (JamesFrowen.SimpleWeb; the Unity package is not on any registry).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace JamesFrowen.SimpleWeb
{
    /// <summary>
    /// One client, written from RFC 6455: the receive thread reads the HTTP upgrade request, answers 101 with
    /// Sec-WebSocket-Accept, then reads masked client frames (text, binary, continuation, close, ping, pong) and
    /// hands each whole message to the server; the send thread writes unmasked server frames in order.
    /// </summary>
    internal sealed class WebSocketConnection : IConnection
    {
        private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private const int CloseGraceMs = 2000;
        private const byte OpContinuation = 0x0, OpText = 0x1, OpBinary = 0x2, OpClose = 0x8, OpPing = 0x9, OpPong = 0xA;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly BufferedStream input;
        private readonly SimpleWebServer server;
        private readonly int handshakeTimeout;
        private readonly int maxMessageSize;
        private readonly int handshakeMaxSize;
        private readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
        private readonly ManualResetEventSlim receiveEnded = new ManualResetEventSlim();
        private readonly object sendGate = new object();
        private ushort failCode;

        public WebSocketConnection(int id, TcpClient client, SimpleWebServer server, TcpConfig tcp, int maxMessageSize, int handshakeMaxSize)
        {
            Id = id;
            this.client = client;
            this.server = server;
            this.maxMessageSize = maxMessageSize;
            this.handshakeMaxSize = handshakeMaxSize;
            handshakeTimeout = tcp.receiveTimeout;
            client.NoDelay = tcp.noDelay;
            client.SendTimeout = tcp.sendTimeout;
            stream = client.GetStream();
            input = new BufferedStream(stream);
        }

        public int Id { get; }

        public Request Request { get; private set; }

        public void Run()
        {
            new Thread(Receive) { IsBackground = true, Name = "SimpleWebServer receive " + Id }.Start();
        }

        public void SendMessage(ArraySegment<byte> message)
        {
            Enqueue(Frame(OpBinary, message.AsSpan()), last: false);
        }

        /// <summary>Sends a close frame with the status code, after what is already queued; false when already closing.</summary>
        public bool BeginClose(ushort code)
        {
            return Enqueue(Frame(OpClose, new[] { (byte)(code >> 8), (byte)code }), last: true);
        }

        public void Abort()
        {
            lock (sendGate)
            {
                outgoing.CompleteAdding();
            }

            client.Close();
        }

        private bool Enqueue(byte[] frame, bool last)
        {
            lock (sendGate)
            {
                if (outgoing.IsAddingCompleted)
                {
                    return false;
                }

                outgoing.Add(frame);
                if (last)
                {
                    outgoing.CompleteAdding();
                }

                return true;
            }
        }

        private void Receive()
        {
            bool opened = false;
            try
            {
                client.ReceiveTimeout = handshakeTimeout;
                Request = ReadHandshake();
                // The configured receive timeout covers only the handshake here. After the
                // handshake, a silent client is waited on without limit. The library instead
                // applies its receive timeout to the socket for the connection's whole life, so an
                // idle client there is dropped once the timeout passes.
                client.ReceiveTimeout = 0;
                opened = true;
                new Thread(SendLoop) { IsBackground = true, Name = "SimpleWebServer send " + Id }.Start();
                server.OnOpened(this);
                ReadFrames();
            }
            catch (InvalidDataException violation) when (opened)
            {
                server.OnError(this, violation);
                BeginClose(failCode);
            }
            catch (Exception)
            {
                // The socket closed or timed out: the connection simply ends.
            }
            finally
            {
                BeginClose(1000);
                receiveEnded.Set();
                if (!opened)
                {
                    client.Close();
                }

                server.OnClosed(this, opened);
            }
        }

        private Request ReadHandshake()
        {
            var text = new StringBuilder();
            while (text.Length < 4 || text[^1] != '\n' || !text.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = input.ReadByte();
                if (b < 0 || text.Length >= handshakeMaxSize)
                {
                    throw new InvalidDataException("handshake ended early or is too large");
                }

                text.Append((char)b);
            }

            var request = new Request(text.ToString(0, text.Length - 4));
            request.Headers.TryGetValue("Sec-WebSocket-Key", out string key);
            request.Headers.TryGetValue("Upgrade", out string upgrade);
            if (!request.RequestLine.StartsWith("GET ", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(key) ||
                upgrade == null || upgrade.IndexOf("websocket", StringComparison.OrdinalIgnoreCase) < 0)
            {
                WriteRaw("HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                throw new InvalidDataException("not a WebSocket upgrade request");
            }

            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key.Trim() + HandshakeGuid)));
            WriteRaw("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            return request;
        }

        private void ReadFrames()
        {
            var message = new MemoryStream();
            int messageOpcode = -1;
            while (true)
            {
                byte[] head = ReadExactly(2);
                bool fin = (head[0] & 0x80) != 0;
                int opcode = head[0] & 0x0F;
                long length = head[1] & 0x7F;
                if ((head[0] & 0x70) != 0 || (head[1] & 0x80) == 0)
                {
                    throw Violation(1002, "reserved bits set or an unmasked client frame");
                }

                if (length >= 126)
                {
                    length = 0;
                    foreach (byte b in ReadExactly((head[1] & 0x7F) == 126 ? 2 : 8))
                    {
                        length = (length << 8) | b;
                    }
                }

                if (opcode >= OpClose && (!fin || length > 125))
                {
                    throw Violation(1002, "control frames must be whole and at most 125 bytes");
                }

                if (opcode < OpClose && (length < 0 || length > maxMessageSize - message.Length))
                {
                    throw Violation(1009, "message larger than " + maxMessageSize + " bytes");
                }

                byte[] mask = ReadExactly(4);
                byte[] payload = ReadExactly((int)length);
                for (int i = 0; i < payload.Length; i++)
                {
                    payload[i] ^= mask[i % 4];
                }

                switch (opcode)
                {
                    case OpClose:
                        BeginClose(payload.Length >= 2 ? (ushort)((payload[0] << 8) | payload[1]) : (ushort)1000);
                        return;
                    case OpPing:
                        Enqueue(Frame(OpPong, payload), last: false);
                        continue;
                    case OpPong:
                        continue;
                    case OpContinuation when messageOpcode < 0:
                        throw Violation(1002, "continuation frame without a message");
                    case OpText or OpBinary when messageOpcode >= 0:
                        throw Violation(1002, "new message inside a fragmented one");
                    case OpText or OpBinary:
                        messageOpcode = opcode;
                        break;
                    case OpContinuation:
                        break;
                    default:
                        throw Violation(1002, "unknown opcode " + opcode);
                }

                message.Write(payload, 0, payload.Length);
                if (fin)
                {
                    server.OnMessage(this, message.ToArray());
                    message.SetLength(0);
                    messageOpcode = -1;
                }
            }
        }

        private void SendLoop()
        {
            try
            {
                foreach (byte[] frame in outgoing.GetConsumingEnumerable())
                {
                    stream.Write(frame, 0, frame.Length);
                }

                client.Client.Shutdown(SocketShutdown.Send);
                receiveEnded.Wait(CloseGraceMs);
            }
            catch (Exception)
            {
                // The client went away; closing below ends the receive thread too.
            }

            client.Close();
        }

        private InvalidDataException Violation(ushort closeCode, string reason)
        {
            failCode = closeCode;
            return new InvalidDataException(reason);
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            input.ReadExactly(buffer, 0, count);
            return buffer;
        }

        private void WriteRaw(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static byte[] Frame(byte opcode, ReadOnlySpan<byte> payload)
        {
            int extra = payload.Length < 126 ? 0 : payload.Length <= ushort.MaxValue ? 2 : 8;
            byte[] frame = new byte[2 + extra + payload.Length];
            frame[0] = (byte)(0x80 | opcode);
            frame[1] = (byte)(extra == 0 ? payload.Length : extra == 2 ? 126 : 127);
            for (int i = 0; i < extra; i++)
            {
                frame[2 + i] = (byte)((long)payload.Length >> (8 * (extra - 1 - i)));
            }

            payload.CopyTo(frame.AsSpan(2 + extra));
            return frame;
        }
    }
}
