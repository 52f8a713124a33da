// Stand-in for Unity Gaming Services' RequestFailedException (Unity.Services.Core): a failed service call with its error code.
using System;

namespace Unity.Services.Core
{
    public class RequestFailedException : Exception
    {
        public RequestFailedException(int errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
