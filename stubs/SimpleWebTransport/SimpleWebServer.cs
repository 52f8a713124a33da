// Stand-in for SimpleWebTransport's SimpleWebServer (JamesFrowen.SimpleWeb; the Unity package is not on any registry).
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace JamesFrowen.SimpleWeb
{
    /// <summary>
    /// A WebSocket server (RFC 6455, plain ws://) on 127.0.0.1. An accept thread takes clients; each client has a
    /// receive thread (handshake, then frames) and a send thread. Connects, messages, errors and disconnects wait in
    /// a queue until ProcessMessageQueue raises them on the calling (main) thread.
    /// </summary>
    public class SimpleWebServer
    {
        private enum EventKind
        {
            Connect,
            Data,
            Error,
            Disconnect
        }

        private readonly struct ServerEvent
        {
            public readonly EventKind Kind;
            public readonly IConnection Connection;
            public readonly ArraySegment<byte> Data;
            public readonly Exception Error;

            public ServerEvent(EventKind kind, IConnection connection, ArraySegment<byte> data, Exception error)
            {
                Kind = kind;
                Connection = connection;
                Data = data;
                Error = error;
            }
        }

        private readonly int maxMessagesPerTick;
        private readonly TcpConfig tcpConfig;
        private readonly int maxMessageSize;
        private readonly int handshakeMaxSize;
        private readonly SslConfig sslConfig;
        private readonly ConcurrentQueue<ServerEvent> events = new ConcurrentQueue<ServerEvent>();
        private readonly ConcurrentDictionary<int, WebSocketConnection> connections = new ConcurrentDictionary<int, WebSocketConnection>();
        private TcpListener listener;
        private int nextId;
        private volatile bool active;

        public event Action<IConnection> onConnect;
        public event Action<IConnection, ArraySegment<byte>> onData;
        public event Action<IConnection> onDisconnect;
        public event Action<IConnection, Exception> onError;

        public SimpleWebServer(int maxMessagesPerTick, TcpConfig tcpConfig, int maxMessageSize, int handshakeMaxSize, SslConfig sslConfig)
        {
            this.maxMessagesPerTick = maxMessagesPerTick;
            this.tcpConfig = tcpConfig;
            this.maxMessageSize = maxMessageSize;
            this.handshakeMaxSize = handshakeMaxSize;
            this.sslConfig = sslConfig;
        }

        public bool Active => active;

        public void Start(ushort port)
        {
            // With TLS enabled, the library wraps each client stream in TLS using the certificate
            // path and password in SslConfig; this class throws instead of starting.
            if (sslConfig.enabled)
            {
                throw new NotSupportedException("This SimpleWebServer serves plain ws:// only.");
            }

            // Only clients on this machine can connect here, because the listener binds the
            // loopback address, while the library's server listens on every interface.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            active = true;
            TcpListener acceptFrom = listener;
            new Thread(() => AcceptLoop(acceptFrom)) { IsBackground = true, Name = "SimpleWebServer accept" }.Start();
        }

        public void Stop()
        {
            active = false;
            listener?.Stop();
            listener = null;
            foreach (WebSocketConnection connection in connections.Values)
            {
                connection.Abort();
            }

            connections.Clear();
            events.Clear();
        }

        public void ProcessMessageQueue(Func<bool> keepProcessing)
        {
            int processed = 0;
            while (processed < maxMessagesPerTick && keepProcessing() && events.TryDequeue(out ServerEvent e))
            {
                processed++;
                switch (e.Kind)
                {
                    case EventKind.Connect:
                        onConnect?.Invoke(e.Connection);
                        break;
                    case EventKind.Data:
                        onData?.Invoke(e.Connection, e.Data);
                        break;
                    case EventKind.Error:
                        onError?.Invoke(e.Connection, e.Error);
                        break;
                    case EventKind.Disconnect:
                        onDisconnect?.Invoke(e.Connection);
                        break;
                }
            }
        }

        /// <summary>Queues one message (sent as a binary frame); dropped when the client is gone or closing.</summary>
        public void SendOne(IConnection connection, ArraySegment<byte> source)
        {
            if (connection != null && connections.TryGetValue(connection.Id, out WebSocketConnection target))
            {
                target.SendMessage(source);
            }
        }

        /// <summary>Starts a normal close (close frame, then the socket); false when the client is unknown or already closing.</summary>
        public bool KickClient(IConnection connection)
        {
            return connection != null && connections.TryGetValue(connection.Id, out WebSocketConnection target) && target.BeginClose(1000);
        }

        public Request GetClientRequest(IConnection connection)
        {
            return (connection as WebSocketConnection)?.Request;
        }

        internal void OnOpened(WebSocketConnection connection)
        {
            Post(new ServerEvent(EventKind.Connect, connection, default, null));
        }

        internal void OnMessage(WebSocketConnection connection, byte[] message)
        {
            Post(new ServerEvent(EventKind.Data, connection, new ArraySegment<byte>(message), null));
        }

        internal void OnError(WebSocketConnection connection, Exception error)
        {
            Post(new ServerEvent(EventKind.Error, connection, default, error));
        }

        internal void OnClosed(WebSocketConnection connection, bool wasOpen)
        {
            connections.TryRemove(connection.Id, out _);
            if (wasOpen)
            {
                Post(new ServerEvent(EventKind.Disconnect, connection, default, null));
            }
        }

        private void Post(ServerEvent e)
        {
            if (active)
            {
                events.Enqueue(e);
            }
        }

        private void AcceptLoop(TcpListener from)
        {
            while (active)
            {
                TcpClient client;
                try
                {
                    client = from.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }

                if (!active)
                {
                    client.Close();
                    return;
                }

                var connection = new WebSocketConnection(Interlocked.Increment(ref nextId), client, this, tcpConfig, maxMessageSize, handshakeMaxSize);
                connections[connection.Id] = connection;
                connection.Run();
            }
        }
    }
}
