// Stand-in for Unity Gaming Services' AuthenticationException and AuthenticationErrorCodes (Unity.Services.Authentication).
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(int errorCode, string message)
            : base(errorCode, message)
        {
        }
    }

    public static class AuthenticationErrorCodes
    {
        public const int ClientInvalidUserState = 10000;
        public const int InvalidParameters = 10001;
        public const int WrongUsernameOrPassword = 10002;
        public const int UsernameTaken = 10003;
    }
}
