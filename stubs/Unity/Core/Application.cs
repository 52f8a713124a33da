// Stand-in for UnityEngine's Application (Unity does not run here): platform and paths from the host, OpenURL prints, Quit asks the host to stop.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public delegate void LowMemoryCallback();

        private static string s_PersistentDataPath;

        public static event LogCallback logMessageReceived;

        public static event LogCallback logMessageReceivedThreaded;

        public static event LowMemoryCallback lowMemory;

        public static event Action<bool> focusChanged;

        public static event Action quitting;

        public static RuntimePlatform platform { get; internal set; } =
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        public static bool isPlaying => UnityHost.Playing;

        public static bool isEditor => false;

        public static bool isFocused => true;

        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;

        public static string productName => "Quarira";

        public static string companyName => "Quarira";

        public static string identifier => "com." + companyName + "." + productName;

        // The app's version; the host may set it (Unity reads it from the player settings).
        public static string version { get; set; } = "1.0.0";

        public static string unityVersion => "6000.0.0f1";

        // Identifies this build of the program: the entry assembly's module version id.
        public static string buildGUID => (Assembly.GetEntryAssembly() ?? typeof(Application).Assembly).ManifestModule.ModuleVersionId.ToString("N");

        public static string persistentDataPath
        {
            get
            {
                s_PersistentDataPath = s_PersistentDataPath
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyName, productName);
                Directory.CreateDirectory(s_PersistentDataPath);
                return s_PersistentDataPath;
            }

            internal set => s_PersistentDataPath = value;
        }

        public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), productName);

        public static NetworkReachability internetReachability { get; internal set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        public static int targetFrameRate { get; set; } = -1;

        public static bool runInBackground { get; set; } = true;

        public static void OpenURL(string url) => UnityHost.Print("open url: " + url);

        public static void Quit() => UnityHost.QuitRequested = true;

        public static void Quit(int exitCode) => Quit();

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManager.IndexOf(levelName) >= 0;

        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0 && levelIndex < SceneManager.sceneCountInBuildSettings;

        // logMessageReceived only hears the loop thread's messages, as in Unity; the threaded event hears all.
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            try
            {
                logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
                if (PlayerLoop.Context.IsLoopThread)
                {
                    logMessageReceived?.Invoke(condition, stackTrace, type);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Log handler failed: " + e);
            }
        }

        internal static void RaiseQuitting() => quitting?.Invoke();
    }
}
