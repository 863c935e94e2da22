namespace RenvaTor.Runtime.Contracts;

/// <summary>Session identity and persistence status without route content for clients or retry polling.</summary>
public sealed record PhysicalSessionSaveSnapshot(
    Guid SessionId,
    long StateRevision,
    string Status,
    string? RemoteRevision,
    string? Reason);
