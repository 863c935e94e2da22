namespace NorraTia.App.Navigation;

/// <summary>
/// Why a native catalog request did not yield what was asked of it.
///
/// A service that answers with a reason, an unreadable answer, and no answer at all are three
/// different conditions, and each is named rather than folded into one <c>null</c>.
/// </summary>
public sealed class NativeCatalogUnavailableException : Exception
{
    public NativeCatalogUnavailableException(string operation, string reason, string? detail = null)
        : base(NativeCatalogFailure.Describe(operation, reason))
    {
        Operation = operation;
        // The fallback only applies to Reason; the message above was already built from the raw
        // reason, where null also maps to the "could not be reached" sentence.
        Reason = reason ?? "catalog_unavailable";
        Detail = detail;
    }

    public string Operation { get; }

    public string Reason { get; }

    /// <summary>
    /// The underlying failure. Never shown; carried so the diagnostic store gets a cause and not
    /// just a name.
    /// </summary>
    public string? Detail { get; }

    /// <summary>True when it is not known whether the request took effect.</summary>
    public bool Unsettled =>
        Reason is NativeCatalogFailure.Reason.OutcomeUncertain or
            NativeCatalogFailure.Reason.AccountOutcomeUncertain or
            NativeCatalogFailure.Reason.AccountCleanupFailed;
}

/// <summary>
/// The account authenticated, but the write itself was refused.
///
/// Distinct from <see cref="NativeCatalogUnavailableException"/> on purpose: "nothing answered" is
/// not the same as a refusal.
/// </summary>
public sealed class NativeCatalogRefusedException : Exception
{
    public NativeCatalogRefusedException(string operation, string reason, string? operatorMessage)
        : base(operatorMessage ?? NativeCatalogFailure.Describe(operation, reason))
    {
        Operation = operation;
        Reason = reason;
        OperatorMessage = operatorMessage;
    }

    public string Operation { get; }

    public string Reason { get; }

    /// <summary>The service's own sentence, readable as given; null when it sent none.</summary>
    public string? OperatorMessage { get; }
}

/// <summary>
/// Names a catalog failure in sentences a person can act on.
/// </summary>
public static class NativeCatalogFailure
{
    /// <summary>The closed native fault kinds this surface recognizes.</summary>
    internal static class Reason
    {
        public const string AuthRequired = "auth_required";
        public const string AccountChanged = "auth_account_changed";
        public const string AccessRejected = "auth_access_rejected";
        public const string RateLimited = "auth_rate_limited";
        public const string NotPermitted = "catalog_not_permitted";
        public const string RequestInvalid = "catalog_request_invalid";
        public const string RequestRejected = "catalog_request_rejected";
        public const string CrewSessionRequired = "crew_session_required";
        public const string Rejected = "catalog_rejected";
        public const string Unsupported = "catalog_unsupported";
        public const string InvalidResponse = "catalog_invalid_response";
        public const string OutcomeUncertain = "catalog_outcome_uncertain";
        public const string NotConfigured = "account_cloud_not_configured";
        public const string Stopping = "account_stopping";
        public const string StorageUnavailable = "account_storage_unavailable";
        public const string PayloadRejected = "account_payload_invalid";
        public const string AccountOutcomeUncertain = "account_outcome_uncertain";
        public const string AccountCleanupFailed = "account_cleanup_failed";
        public const string Disconnected = "account_disconnected";
        public const string Unpaired = "account_unpaired";
    }

    public static string Describe(string operation, string? reason)
    {
        // Several reasons share one sentence, so the user-facing text alone cannot tell them
        // apart; Reason on the exception keeps the exact kind.
        var sentence = reason switch
        {
            Reason.AuthRequired => "Sign in to read this from your railroad.",
            Reason.AccountChanged => "Your account or organization changed while that was loading. Try again.",
            Reason.AccessRejected => "Your sign-in was refused. Sign in again.",
            Reason.RateLimited => "The service is busy. Try again shortly.",

            Reason.NotPermitted => "Your account is not permitted to do that in this organization.",
            Reason.RequestInvalid or Reason.RequestRejected =>
                "That request was incomplete.",
            Reason.CrewSessionRequired =>
                "Start or join an operating session before assigning crew.",
            Reason.Rejected => "The service refused that change.",
            Reason.Unsupported => "This service does not offer that yet.",
            Reason.InvalidResponse => "The service answered with something this version cannot read.",

            Reason.OutcomeUncertain or Reason.AccountOutcomeUncertain or
                Reason.AccountCleanupFailed =>
                "It is not known whether that took effect. Reload before trying again.",

            Reason.NotConfigured => "This installation has no cloud service configured.",
            Reason.Disconnected or Reason.Unpaired => "The layout engine is not connected.",
            Reason.Stopping => "RenvaTor is shutting down.",
            Reason.StorageUnavailable => "Local storage is unavailable.",
            Reason.PayloadRejected => "The layout engine answered with something this version cannot read.",

            null or "" or "account_json_required" or "catalog_unavailable" =>
                "The layout engine could not be reached.",

            _ => "The service refused that: " + reason + "."
        };

        // The operation is always appended in parentheses, e.g. Describe("load",
        // "auth_rate_limited") gives "The service is busy. Try again shortly. (load)".
        return sentence + " (" + operation + ")";
    }

    /// <summary>True when the reason means the request cannot happen until somebody signs in.</summary>
    public static bool SignedOut(string? reason) => reason == Reason.AuthRequired;
}
