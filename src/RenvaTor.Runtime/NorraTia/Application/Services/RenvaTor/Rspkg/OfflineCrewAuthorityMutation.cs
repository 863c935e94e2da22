using System;

namespace NorraTia.Application.Services.RenvaTor.Rspkg;

/// <summary>
/// A signed, portable authority mutation emitted between pulls — a
/// crew roster or hardware assignment change that happened while the
/// server was unreachable.
///
/// Carries the operation, the authorizing identity, the BEFORE and
/// AFTER authority deltas of the edit and, for session operations,
/// the session snapshot.
///
/// Operation identity vocabulary: <see cref="Assign"/>,
/// <see cref="LinkThrottle"/>, <see cref="BindThrottle"/>,
/// <see cref="Release"/>, <see cref="Reassign"/>, plus
/// <see cref="CompleteSession"/>.
/// </summary>
public sealed record OfflineCrewAuthorityMutation(
    int SchemaVersion,
    Guid MutationId,
    Guid OrganizationId,
    Guid LayoutId,
    string Operation,
    DateTime MutatedAtUtc,
    OfflineCrewMutationAuthorizer Authorizer,
    OfflineCrewAuthorityDelta Before,
    OfflineCrewAuthorityDelta After,
    OfflineCrewSessionSnapshot? Session = null)
{
    /// <summary>
    /// The schema version this writer emits and this verifier
    /// accepts.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>Operation vocabulary.</summary>
    public const string Assign = "assign";

    /// <summary>
    /// The remaining operation names. IsKnownOperation matches each value exactly, so editing one
    /// of these strings changes which operation names count as known.
    /// </summary>
    public const string LinkThrottle = "link_throttle";
    public const string BindThrottle = "bind_throttle";
    public const string Release = "release";
    public const string Reassign = "reassign";

    /// <summary>
    /// Session-terminal operation: a session-initiated termination.
    /// </summary>
    public const string CompleteSession = "complete_session";

    /// <summary>True for the mutation vocabulary known to this
    /// writer/verifier (the five operations above plus
    /// <c>complete_session</c>).</summary>
    public static bool IsKnownOperation(string? operation)
    {
        // The match is ordinal and case-sensitive, so null, empty or differently cased names such
        // as "Assign" return false. A new operation constant must be added here too, or it is
        // reported as unknown.
        return operation == Assign
            || operation == LinkThrottle
            || operation == BindThrottle
            || operation == Release
            || operation == Reassign
            || operation == CompleteSession;
    }
}
