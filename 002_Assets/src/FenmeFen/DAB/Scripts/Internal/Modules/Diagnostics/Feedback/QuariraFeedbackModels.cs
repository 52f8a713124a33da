/// <summary>
/// Holds the fields of a user feedback form and the outcome of sending it. The outcome can only be
/// built through its factory methods, which give each status a fixed title and fall back to default
/// text when no details are passed.
/// </summary>
public sealed class QuariraFeedbackSubmission {
    public string FeedbackType { get; set; }
    public string Severity { get; set; }
    public string Topic { get; set; }
    public string WhatHappened { get; set; }
    public string ExpectedBehavior { get; set; }
    public string StepsToReproduce { get; set; }
    public string Surface { get; set; }
    public bool IncludeSystemInfo { get; set; }
}

public sealed class QuariraFeedbackSubmitResult {
    /// <summary>
    /// The constructor is private, so results are created only through the factories below. A null
    /// title or detail becomes an empty string.
    /// </summary>
    private QuariraFeedbackSubmitResult(QuariraFeedbackSubmitStatus status, string title, string details) {
        Status = status;
        Title = title ?? string.Empty;
        Details = details ?? string.Empty;
    }

    public QuariraFeedbackSubmitStatus Status { get; private set; }
    public string Title { get; private set; }
    public string Details { get; private set; }
    /// <summary>
    /// Only Submitted counts as success; Invalid, NotConfigured and Failed all report false.
    /// </summary>
    public bool Success => Status == QuariraFeedbackSubmitStatus.Submitted;

    /// <summary>
    /// Blank or whitespace-only details are replaced with the default message, so Details is never
    /// empty here.
    /// </summary>
    public static QuariraFeedbackSubmitResult Submitted(string details = null) {
        return new QuariraFeedbackSubmitResult(
            QuariraFeedbackSubmitStatus.Submitted,
            "Feedback sent",
            string.IsNullOrWhiteSpace(details) ? "Your feedback was submitted." : details
        );
    }

    public static QuariraFeedbackSubmitResult Invalid(string details) {
        return new QuariraFeedbackSubmitResult(
            QuariraFeedbackSubmitStatus.Invalid,
            "Feedback needs more detail",
            string.IsNullOrWhiteSpace(details) ? "Add what happened and what you expected before sending feedback." : details
        );
    }

    /// <summary>
    /// Takes no details, so every NotConfigured result carries the same fixed text.
    /// </summary>
    public static QuariraFeedbackSubmitResult NotConfigured() {
        return new QuariraFeedbackSubmitResult(
            QuariraFeedbackSubmitStatus.NotConfigured,
            "Feedback reporting is not configured",
            "No feedback backend or Unity User Reporting destination is configured for this build. The form data was not sent."
        );
    }

    /// <summary>
    /// As with Invalid, whitespace-only details fall back to the generic retry message.
    /// </summary>
    public static QuariraFeedbackSubmitResult Failed(string details) {
        return new QuariraFeedbackSubmitResult(
            QuariraFeedbackSubmitStatus.Failed,
            "Feedback failed to send",
            string.IsNullOrWhiteSpace(details) ? "The report could not be submitted. Try again later." : details
        );
    }
}
