// Stand-in for UnityEngine's Screen (Unity does not run here): the size the host configures; the safe area is the full screen.
namespace UnityEngine
{
    public static class Screen
    {
        private static ScreenOrientation s_Orientation = ScreenOrientation.Unknown;

        public static int width { get; internal set; } = 1920;

        public static int height { get; internal set; } = 1080;

        public static Rect safeArea => new Rect(0f, 0f, width, height);

        public static float dpi => Application.isMobilePlatform ? 326f : 96f;

        public static bool fullScreen { get; set; } = true;

        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        // Follows the screen's shape unless the code sets it.
        public static ScreenOrientation orientation
        {
            get => s_Orientation != ScreenOrientation.Unknown ? s_Orientation
                : width > height ? ScreenOrientation.LandscapeLeft : ScreenOrientation.Portrait;
            set => s_Orientation = value;
        }
    }
}
