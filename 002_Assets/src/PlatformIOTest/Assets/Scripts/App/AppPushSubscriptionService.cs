/*
 * Declares the JSON payload for a push-notification subscription (enabled flag, platform, push
 * token, categories, app version, development-build flag, support id) and static sync flags that
 * hold the latest push token.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

public static class QuariraPushSubscriptionService
{
    private const string Endpoint = "https://app-backend.example/api/notifications/subscription";
    private const int RequestTimeoutSeconds = 15;

    [Serializable]
    private sealed class SubscriptionPayload
    {
        public bool enabled;
        public string platform;
        public string pushToken;
        public string[] categories;
        public string appVersion;
        public bool developmentBuild;
        public string supportId;
    }

    private static bool syncRequested;
    private static bool syncInFlight;
    private static string latestPushToken = string.Empty;

    public static void RequestSync(string pushToken)
    {
    }
}
