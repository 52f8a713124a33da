/*
 * Filters SDK log messages by a maximum level and a set of category flags, then writes each one to
 * Unity's console at the matching severity with a category prefix. Until Configure is called,
 * warnings and errors of every category pass.
 */
using System;
using UnityEngine;

namespace SELDEREX
{
    /// <summary>The SDK's log: filters by level and category, then writes through Debug.</summary>
    public static class SELDEREXLog
    {
        private static SELDEREXLogLevel level = SELDEREXLogLevel.Warning;
        private static SELDEREXLogCategory categories = SELDEREXLogCategory.All;

        public static void Configure(SELDEREXLogLevel maxLevel, SELDEREXLogCategory enabledCategories)
        {
            level = maxLevel;
            categories = enabledCategories;
        }

        private static bool Allows(SELDEREXLogLevel messageLevel, SELDEREXLogCategory category)
        {
            // With the level at Warning, Error and Warning pass but Info and Verbose are dropped;
            // Off blocks everything. A message passes when any of its category bits is enabled, so
            // None blocks all.
            return messageLevel <= level && (categories & category) != 0;
        }

        private static string Format(SELDEREXLogCategory category, string message)
        {
            // For example, BLE gives "[SELDEREX:BLE] text"; a combined flag value prints as its
            // names joined with commas.
            return "[SELDEREX:" + category + "] " + message;
        }

        public static void Verbose(SELDEREXLogCategory category, string message, UnityEngine.Object context = null)
        {
            if (Allows(SELDEREXLogLevel.Verbose, category))
            {
                Debug.Log(Format(category, message), context);
            }
        }

        public static void Info(SELDEREXLogCategory category, string message, UnityEngine.Object context = null)
        {
            if (Allows(SELDEREXLogLevel.Info, category))
            {
                Debug.Log(Format(category, message), context);
            }
        }

        public static void Warning(SELDEREXLogCategory category, string message, UnityEngine.Object context = null)
        {
            if (Allows(SELDEREXLogLevel.Warning, category))
            {
                Debug.LogWarning(Format(category, message), context);
            }
        }

        public static void Error(SELDEREXLogCategory category, string message, UnityEngine.Object context = null)
        {
            if (Allows(SELDEREXLogLevel.Error, category))
            {
                Debug.LogError(Format(category, message), context);
            }
        }

        public static void Exception(SELDEREXLogCategory category, Exception exception, UnityEngine.Object context = null)
        {
            if (Allows(SELDEREXLogLevel.Error, category))
            {
                // Filtered at Error level, and written without the category prefix.
                Debug.LogException(exception, context);
            }
        }
    }
}
