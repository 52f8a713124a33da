/*
 * Static platform helper with a one-time initialisation flag and a lookup of the Android API
 * level.
 */
using UnityEngine;

public static class Vibration
{
    private static bool initialized = false;

    public static void Init()
    {
        // Repeated calls return early, so only the first call sets the flag.
        if (initialized)
            return;

        initialized = true;
    }

    // Android
    public static void VibratePop()
    {
        if (Application.isMobilePlatform)
            return;
    }

    public static void VibratePeek()
    {
        if (Application.isMobilePlatform)
            return;
    }

    public static void VibrateNope()
    {
        if (Application.isMobilePlatform)
            return;
    }

    public static void Vibrate(long milliseconds)
    {
        if (Application.isMobilePlatform)
            return;
    }

    public static void Vibrate(long[] pattern, int repeat)
    {
        if (Application.isMobilePlatform)
            return;
    }

    public static void Cancel()
    {
        if (Application.isMobilePlatform)
            return;
    }

    public static bool HasVibrator()
    {
        if (Application.isMobilePlatform)
            return false;

        return false;
    }

    public static void Vibrate()
    {
    }

    public static int AndroidVersion
    {
        get
        {
            var version = 0;

            if (Application.platform == RuntimePlatform.Android)
            {
                var osInfo = SystemInfo.operatingSystem;
                var apiIndex = osInfo.IndexOf("API-");
                // Reads the two characters after "API-" in the operating system string, so a
                // string containing API-33 gives 33; other platforms get 0.
                version = int.Parse(osInfo.Substring(apiIndex + 4, 2));
            }

            return version;
        }
    }
}
