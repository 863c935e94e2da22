namespace RenvaTor.Runtime.Contracts;

/// <summary>Authenticated member request to end the signed-on account's cloud sessions.</summary>
public sealed record CloudSessionEndRequest(Guid SessionId);

/// <summary>Presentation-ready result from the scoped ops drain and server-side claim release.</summary>
public sealed record CloudSessionEnd(
    Guid? SessionId,
    Guid? OpsSessionId,
    string Reason,
    bool HostLeaseRevoked,
    bool ParticipantsNotified,
    Guid? PriorHolderUserId,
    string? Error = null);

/// <summary>Typed wire response for sign-out cleanup without parsing human error text in callers.</summary>
public sealed record CloudSessionEndResult(
        bool Success,
        UserAccountSnapshot Account,
        CloudSessionEnd End,
        string? ErrorMessage = null,
        string? OperatorMessage = null,
        string? Detail = null)
    : ICatalogRefusalDetail<CloudSessionEndResult>
{
    /// <summary>
    /// Returns a copy that differs only in Detail, so the original result stays unchanged and one
    /// shared result can carry different detail text for different callers.
    /// </summary>
    public CloudSessionEndResult WithDetail(string detail) => this with { Detail = detail };
}
