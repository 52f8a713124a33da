// Outcome of QuariraFeedbackService.SubmitAsync (QuariraFeedbackSubmitResult.Status).
public enum QuariraFeedbackSubmitStatus {
    Submitted = 0,
    Invalid = 1,
    NotConfigured = 2,
    Failed = 3
}
