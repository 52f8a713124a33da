/*
 * Shared constants and helpers for failed foreground BLE connection attempts: a 30-second floor
 * for the failsafe timeout, the failure dialog text, and reason normalization.
 */
using UnityEngine;

public static class QuariraBleConnectionFailurePolicy
{
    public const float ForegroundAttemptFailsafeSeconds = 30.0f;

    public const string FailureTitle = "We couldn't connect to your Quarira";

    public const string FailureMessage =
        "Make sure your Quarira is turned on and nearby, and that Bluetooth is working. Then try again.";

    public static float ResolveForegroundFailsafeSeconds(float configuredSeconds)
    {
        // Raises shorter configured values to the floor, e.g. 10 gives 30 while 45 stays 45.
        return Mathf.Max(configuredSeconds, ForegroundAttemptFailsafeSeconds);
    }

    public static string NormalizeReason(string reason)
    {
        // Null or whitespace reasons become one fixed placeholder; others are trimmed.
        return string.IsNullOrWhiteSpace(reason)
            ? "UnknownBleConnectionFailure"
            : reason.Trim();
    }
}
