// Stand-in for UnityEngine's SleepTimeout (Unity does not run here): the special values of Screen.sleepTimeout.
namespace UnityEngine
{
    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }
}
