namespace RenvaTor.Runtime.Core;

/// <summary>
/// The participant who joined a local operating session, as the session ledger stores it: their id,
/// display name, participant type, authority level and when they joined.
/// </summary>
internal sealed record LocalPackageParticipant(
    string Id,
    string DisplayName,
    string Type,
    string AuthorityLevel,
    DateTimeOffset JoinedAtUtc);
