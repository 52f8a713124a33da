/*
 * Times odor commands from the plugin's dispatch to the device reporting busy, using the unscaled
 * real-time clock. A caller takes the current id and marks dispatch with it; the matching busy
 * report stores the latency and advances the id.
 */
using UnityEngine;

namespace SELDEREX
{
    /// <summary>
    /// Measures, per odor command, the time from the plugin's dispatch to the device reporting busy (not ready).
    /// </summary>
    public static class OdorLatencyMetrics
    {
        private static int currentCommandId = 1;
        private static int dispatchedCommandId;
        private static float dispatchEndTime;

        public static float LastLatencySeconds { get; private set; } = -1f;

        public static int GetCurrentCommandId()
        {
            return currentCommandId;
        }

        public static void MarkPluginDispatchEnd(int commandId)
        {
            dispatchedCommandId = commandId;
            dispatchEndTime = Time.realtimeSinceStartup;
        }

        public static void MarkNotReadyReceived(int commandId)
        {
            // A busy report for any id other than the last one marked leaves both the latency and
            // the current id unchanged.
            if (commandId != dispatchedCommandId)
            {
                return;
            }

            LastLatencySeconds = Time.realtimeSinceStartup - dispatchEndTime;
            SELDEREXLog.Verbose(SELDEREXLogCategory.Messages,
                $"Odor command {commandId}: device busy {LastLatencySeconds * 1000f:0} ms after dispatch.");
            currentCommandId++;
        }
    }
}
