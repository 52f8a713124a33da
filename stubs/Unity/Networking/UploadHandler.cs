// Stand-in for UnityEngine.Networking's UploadHandler and UploadHandlerRaw: the body sent with a request.
namespace UnityEngine.Networking
{
    public abstract class UploadHandler
    {
        public byte[] data { get; protected set; }

        public string contentType { get; set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
            contentType = "application/octet-stream";
        }
    }
}
