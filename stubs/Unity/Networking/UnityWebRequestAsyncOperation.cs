// Stand-in for UnityEngine.Networking's UnityWebRequestAsyncOperation: the yieldable operation of a sent request.
namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }
    }
}
