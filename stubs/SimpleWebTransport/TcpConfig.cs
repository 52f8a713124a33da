// Stand-in for SimpleWebTransport's TcpConfig (JamesFrowen.SimpleWeb; the Unity package is not on any registry).
namespace JamesFrowen.SimpleWeb
{
    /// <summary>Socket settings: Nagle off, send timeout, and the time a client has to finish its handshake (ms).</summary>
    public struct TcpConfig
    {
        public readonly bool noDelay;
        public readonly int sendTimeout;
        public readonly int receiveTimeout;

        public TcpConfig(bool noDelay, int sendTimeout, int receiveTimeout)
        {
            this.noDelay = noDelay;
            this.sendTimeout = sendTimeout;
            this.receiveTimeout = receiveTimeout;
        }
    }
}
