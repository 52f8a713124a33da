// Stand-in for SimpleWebTransport's SslConfig (JamesFrowen.SimpleWeb; the Unity package is not on any registry).
using System.Security.Authentication;

namespace JamesFrowen.SimpleWeb
{
    /// <summary>TLS settings; the stand-in serves plain ws:// only and refuses to start with TLS enabled.</summary>
    public struct SslConfig
    {
        public readonly bool enabled;
        public readonly string certPath;
        public readonly string certPassword;
        public readonly SslProtocols sslProtocols;

        public SslConfig(bool enabled, string certPath, string certPassword, SslProtocols sslProtocols)
        {
            this.enabled = enabled;
            this.certPath = certPath;
            this.certPassword = certPassword;
            this.sslProtocols = sslProtocols;
        }
    }
}
