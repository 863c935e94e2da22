namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>
/// Named vocabulary the mirror emits alongside real products - never a fabricated envelope, snapshot half, receipt, or
/// command result (reasons: CONFIG-CC-SHADOW-CLOUD-02 "named, non-fabricated status edge"; FN-240 "no
/// fabricated products"). Presentation folds the status edge exactly like any other named new kind: an
/// unrecognized <c>kind</c> never changes operational authority.
/// </summary>
internal static class OpsMirrorVocabulary
{
    /// <summary>Stream channel carrying <see cref="StatusKind"/> edges (plus <see cref="UnmirroredKind"/>
    /// contract-check observations).</summary>
    internal const string ChannelOps = "ops";

    /// <summary>Stream channel carrying command-result reports, one per invocation, in arrival order within
    /// this stream name - its own channel constant rather than the wire's own realm strings ever crossing
    /// this vocabulary surface (reasons: CONFIG-CC-SHADOW-CLOUD-02 "result-carrying ... results are sent
    /// as named results over the same bounded connection...").</summary>
    internal const string ChannelInvoke = "invoke";

    /// <summary><c>ops/sequence 1</c>: the mirror edge itself.</summary>
    internal const string ChannelStatus = "status";

    /// <summary>
    /// The kind of a status edge on the ops channel; its verdict is one of the Verdict values.
    /// </summary>
    internal const string StatusKind = "mirror_status";

    /// <summary>A fixed contract-check observation (reasons: "contract check"), never a fallback behavior
    /// choice - an unmirrored hub method stays unmirrored, only its own presence surfaces as data.</summary>
    internal const string UnmirroredKind = "unmirrored_hub_method";

    /// <summary>
    /// Each verdict is the wire name of the matching OpsMirrorGate member, and the two must be kept
    /// in step.
    /// </summary>
    internal const string VerdictReady = "ready";
    internal const string VerdictAuthRequired = "auth_required";
    internal const string VerdictCloudUnreachable = "cloud_unreachable";
    internal const string VerdictCloudDisabledByPolicy = "cloud_disabled_by_policy";

    /// <summary>Remote invocation returned normally (reasons: "the result or error arrives by server push
    /// rather than ... the HTTP body alone").</summary>
    internal const string OutcomeCompleted = "completed";

    /// <summary>Remote invocation completed against an established connection but returned the hub's own
    /// error payload, verbatim.</summary>
    internal const string OutcomeHubError = "hub_error";

    /// <summary>No acknowledgement within the caller's own bounded wait; this report cannot prove whether
    /// the cloud side ever observed the invocation at all.</summary>
    internal const string OutcomeTimeout = "timeout";

    /// <summary>The invocation itself could not be sent over this machine's own connection (no active
    /// connection, or a transport fault interrupted it).</summary>
    internal const string OutcomeInvalidRequest = "invalid_request";

    /// <summary>
    /// Reasons for refusing an inbound request as invalid_request; the missing-parameter reason
    /// names the invocation_id field it lacks.
    /// </summary>
    internal const string ReasonMalformedBody = "malformed_body";
    internal const string ReasonUnknownOp = "unknown_op";
    internal const string ReasonBodyTooLarge = "body_too_large";
    internal const string ReasonNotAHubMethod = "not_a_hub_method";
    internal const string ReasonUnknownInvocationId = "unknown_invocation_id";
    internal const string ReasonMissingInvocationId = "missing_parameter:invocation_id";

    /// <summary>
    /// Reported when no presentation head is subscribed to answer, or when it does not answer in
    /// time.
    /// </summary>
    internal const string ErrorNoPresentationHead = "no_presentation_head_subscribed";
    internal const string ErrorResultTimeout = "presentation_head_result_timeout";

    /// <summary>The one inbound <c>body.op</c> this mirror ever accepts (reasons: FN-240 "accepted body
    /// action is an allowlisted command"); every other value is refused as invalid_request rather than
    /// guessed at.</summary>
    internal const string OpInvocationResult = "invocation_result";
}
