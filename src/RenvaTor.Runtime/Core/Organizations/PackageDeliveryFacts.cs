namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// One observation, reduced to what the decision reads. The fields are filled from the
/// service's own answer rather than reaching into it.
/// </summary>
internal sealed record PackageDeliveryFacts
{
    internal bool AttemptedContact { get; init; }
    internal bool ServerAnswered { get; init; }
    internal bool JobRequested { get; init; }
    // Zero is a legal ANSWER under connectivity outage: the pull can fail before its first
    // request finishes, and "nothing has been asked yet" must read as such.
    internal int JobRequestCount { get; init; }
    /// <summary>
    /// Left unset, this reads as Guid.Empty, the same as an observation that carried no job.
    /// </summary>
    internal System.Guid JobId { get; init; }
    internal int ConsecutiveUnansweredContacts { get; init; }
    internal string State { get; init; } = "";
    internal string Sha256 { get; init; } = "";
    internal string ArtifactUrl { get; init; } = "";
    /// <summary>
    /// A long, so artifacts past int.MaxValue bytes still fit. Zero is also what an unset field
    /// reads as.
    /// </summary>
    internal long SizeBytes { get; init; }
    /// <summary>
    /// Nullable, unlike the string fields above, so "none given" stays distinct from their
    /// empty-string default.
    /// </summary>
    internal string? ReasonCode { get; init; }
    internal string? OperatorMessage { get; init; }
    /// <summary>
    /// Zero reads the same whether it was set to zero or never set.
    /// </summary>
    internal int RetryAfterSeconds { get; init; }
    // Every read refreshes it (PackageDeliveryStatus.ExpiresAt), so under an outage it can never
    // measure how long a failure has lasted — only how long since a person could still reach the
    // device. Read it as an OPERATOR-SEEN age. What bounds the overall effort is
    // PackageDeliveryController.OverallDeadline, which the joiner feeds the FIRST time it
    // observes the drive as declared and retains thereafter.
    internal System.TimeSpan SinceStatusChanged { get; init; }
    // The thing the device already believes in. The file at install path is NOT that thing once a
    // failed verification has removed it — reading the placement probe here made a successful
    // Verify look like a lost file, and the controller transferred the SAME digest again forever.
    internal bool FileHashed { get; init; }
    internal bool DigestMatches { get; init; }
    internal int ConsecutiveFailedVerifications { get; init; }
    internal bool HaveVerifiedLocalPackage { get; init; }
    internal string LocalPackageSha256 { get; init; } = "";
    // The operator's cancel, as the verb symmetric to every receipt herein. The FIRST observation
    // that sees it stops the controller — including one taken INSIDE a pass, between the page
    // walk and the cleanup it stops.
    internal bool Cancelled { get; init; }
}
