// Stand-in for UnityEngine's UnityException (Unity does not run here).
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException()
        {
        }

        public UnityException(string message)
            : base(message)
        {
        }

        public UnityException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
