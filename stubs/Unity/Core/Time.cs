// Stand-in for UnityEngine's Time (Unity does not run here): advanced once per frame by the player loop, on the real or the virtual clock.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static double s_ClockStart;
        private static double s_VirtualNow;
        private static double s_LastFrame;
        private static double s_Time;
        private static double s_UnscaledTime;
        private static double s_FixedTime;
        private static double s_LevelLoad;
        private static float s_DeltaTime;
        private static float s_UnscaledDeltaTime;
        private static float s_SmoothDeltaTime;
        private static float s_TimeScale = 1f;

        public static float time => (float)s_Time;

        public static double timeAsDouble => s_Time;

        public static float unscaledTime => (float)s_UnscaledTime;

        public static double unscaledTimeAsDouble => s_UnscaledTime;

        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        /// <summary>
        /// With UnityHost.VirtualClock set, this returns the virtual clock, which moves only when
        /// Advance adds UnityHost.FixedDeltaTime each frame. Unity's realtimeSinceStartup always
        /// follows the real clock; here Reset also restarts the real clock from zero.
        /// </summary>
        public static double realtimeSinceStartupAsDouble => UnityHost.VirtualClock ? s_VirtualNow : s_Clock.Elapsed.TotalSeconds - s_ClockStart;

        public static float deltaTime => s_DeltaTime;

        public static float unscaledDeltaTime => s_UnscaledDeltaTime;

        public static float smoothDeltaTime => s_SmoothDeltaTime;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float fixedTime => (float)s_FixedTime;

        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = Math.Max(0f, value);
        }

        public static int frameCount { get; private set; }

        public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoad);

        internal static void Advance()
        {
            double now;
            if (UnityHost.VirtualClock)
            {
                s_VirtualNow += UnityHost.FixedDeltaTime;
                now = s_VirtualNow;
            }
            else
            {
                now = realtimeSinceStartupAsDouble;
            }

            double delta = frameCount == 0 ? UnityHost.FixedDeltaTime : now - s_LastFrame;
            s_LastFrame = now;
            frameCount++;
            s_UnscaledDeltaTime = (float)delta;
            s_UnscaledTime += delta;
            s_DeltaTime = (float)Math.Min(delta, maximumDeltaTime) * s_TimeScale;
            s_Time += s_DeltaTime;
            s_SmoothDeltaTime = frameCount == 1 ? s_DeltaTime : s_SmoothDeltaTime + (s_DeltaTime - s_SmoothDeltaTime) * 0.2f;
        }

        // One FixedUpdate step is due while fixed time lags behind time.
        internal static bool TakeFixedStep()
        {
            if (fixedDeltaTime <= 0f || s_FixedTime + fixedDeltaTime > s_Time)
            {
                return false;
            }

            s_FixedTime += fixedDeltaTime;
            return true;
        }

        internal static void MarkLevelLoad() => s_LevelLoad = s_Time;

        internal static void Reset()
        {
            s_ClockStart = s_Clock.Elapsed.TotalSeconds;
            s_VirtualNow = s_LastFrame = s_Time = s_UnscaledTime = s_FixedTime = s_LevelLoad = 0;
            s_DeltaTime = s_UnscaledDeltaTime = s_SmoothDeltaTime = 0f;
            s_TimeScale = 1f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
        }
    }
}
