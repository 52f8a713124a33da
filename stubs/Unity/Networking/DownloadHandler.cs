// Stand-in for UnityEngine.Networking's DownloadHandler and DownloadHandlerBuffer: keep the received body.
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler
    {
        private byte[] received;

        public byte[] data => received;

        /// <summary>
        /// Always decodes as UTF-8, where Unity takes the charset from the Content-Type header.
        /// </summary>
        public string text => received == null ? null : Encoding.UTF8.GetString(received);

        public bool isDone { get; private set; }

        internal void Receive(byte[] body)
        {
            received = body;
            isDone = true;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
