/*
 * Turns a feedback submission into a JSON POST and reports each checked outcome as a
 * QuariraFeedbackSubmitResult. SubmitAsync runs Validate first, then checks the static Endpoint,
 * then fetches the analytics support id before building the body with BuildPayload and Clean. It
 * then waits on a UnityWebRequest and maps its result to Submitted or Failed. Endpoint is shared
 * static state, so changing it affects every later submission.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Sends the feedback form of the mobile and desktop preferences. A submission
/// is checked first (what happened is required; a report that is not a
/// compliment also needs the expected behaviour or the steps), then posted as
/// JSON to the app backend's feedback endpoint, on the backend that also serves
/// the notification subscription. With no endpoint set nothing is sent and the
/// result is NotConfigured.
/// </summary>
public static class QuariraFeedbackService
{
    public const string DefaultEndpoint = "https://app-backend.example/api/feedback";
    /// <summary>
    /// Passed to UnityWebRequest.timeout, which is measured in seconds.
    /// </summary>
    private const int RequestTimeoutSeconds = 15;

    /// <summary>Where reports are posted; empty or null means feedback is not configured.</summary>
    public static string Endpoint { get; set; } = DefaultEndpoint;

    public static async Task<QuariraFeedbackSubmitResult> SubmitAsync(QuariraFeedbackSubmission submission)
    {
        // Validation comes before the endpoint check, so an incomplete form reports Invalid even
        // when feedback is not configured.
        string problem = Validate(submission);
        if (problem != null)
        {
            return QuariraFeedbackSubmitResult.Invalid(problem);
        }

        string endpoint = Endpoint;
        Uri uri;
        // The trimmed endpoint must parse as an absolute URI. A relative path or a blank value
        // gives NotConfigured and sends nothing.
        if (string.IsNullOrWhiteSpace(endpoint) || !Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out uri))
        {
            return QuariraFeedbackSubmitResult.NotConfigured();
        }

        // The support id is awaited before the body is built, because the payload carries it; a
        // null id is sent as "".
        string supportId = await QuariraAnalyticsService.GetSupportIdAsync();
        byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(BuildPayload(submission, supportId)));
        using (UnityWebRequest request = new UnityWebRequest(uri.AbsoluteUri, "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(body) { contentType = "application/json" };
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.timeout = RequestTimeoutSeconds;
            UnityWebRequestAsyncOperation operation = request.SendWebRequest();
            // Polls completion by yielding back to the caller's context until Unity marks the
            // request done, so the awaiting caller is not blocked.
            while (!operation.isDone)
            {
                await Task.Yield();
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                return QuariraFeedbackSubmitResult.Submitted();
            }

            // ProtocolError means the server answered with an HTTP error status. For example, a
            // 503 gives "The feedback service answered 503. Try again later."
            if (request.result == UnityWebRequest.Result.ProtocolError)
            {
                return QuariraFeedbackSubmitResult.Failed(
                    "The feedback service answered " + request.responseCode.ToString(CultureInfo.InvariantCulture) +
                    ". Try again later.");
            }

            // Any other result, such as a connection or data-processing error, reports Unity's
            // error text instead of a status code.
            return QuariraFeedbackSubmitResult.Failed("The feedback service could not be reached (" + request.error + "). Try again later.");
        }
    }

    private static string Validate(QuariraFeedbackSubmission submission)
    {
        // A null submission is never a compliment, so it gets the general message.
        if (submission == null || string.IsNullOrWhiteSpace(submission.WhatHappened))
        {
            return IsCompliment(submission)
                ? "Tell us what you enjoyed before sending your compliment."
                : "Add what happened and what you expected before sending feedback.";
        }

        // Compliments need only WhatHappened. Other types need WhatHappened plus at least one of
        // ExpectedBehavior or StepsToReproduce.
        if (!IsCompliment(submission) &&
            string.IsNullOrWhiteSpace(submission.ExpectedBehavior) &&
            string.IsNullOrWhiteSpace(submission.StepsToReproduce))
        {
            return "Add what you expected or the steps to reproduce before sending feedback.";
        }

        return null;
    }

    private static bool IsCompliment(QuariraFeedbackSubmission submission)
    {
        // Trimmed and case-insensitive, so " compliment " counts. A null type counts as not a
        // compliment.
        return submission != null &&
               string.Equals((submission.FeedbackType ?? string.Empty).Trim(), "Compliment", StringComparison.OrdinalIgnoreCase);
    }

    private static Dictionary<string, object> BuildPayload(QuariraFeedbackSubmission submission, string supportId)
    {
        // Every text field goes through Clean, so the JSON always has each key as a string, ""
        // when blank. submittedUtc uses the round-trip "o" format.
        Dictionary<string, object> payload = new Dictionary<string, object>
        {
            { "feedbackType", Clean(submission.FeedbackType) },
            { "severity", Clean(submission.Severity) },
            { "topic", Clean(submission.Topic) },
            { "whatHappened", Clean(submission.WhatHappened) },
            { "expectedBehavior", Clean(submission.ExpectedBehavior) },
            { "stepsToReproduce", Clean(submission.StepsToReproduce) },
            { "surface", Clean(submission.Surface) },
            { "includeSystemInfo", submission.IncludeSystemInfo },
            { "supportId", supportId ?? string.Empty },
            { "appVersion", QuariraBuildVersion.DisplayVersion },
            { "submittedUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
        };

        // The systemInfo object is only added when the user opted in. Without it the key is absent
        // from the payload.
        if (submission.IncludeSystemInfo)
        {
            payload["systemInfo"] = new Dictionary<string, object>
            {
                { "platform", Application.platform.ToString() },
                { "build", QuariraBuildVersion.DiagnosticBuildIdentity },
                { "operatingSystem", Environment.OSVersion.ToString() },
                { "screen", Screen.width.ToString(CultureInfo.InvariantCulture) + "x" + Screen.height.ToString(CultureInfo.InvariantCulture) }
            };
        }

        return payload;
    }

    private static string Clean(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
