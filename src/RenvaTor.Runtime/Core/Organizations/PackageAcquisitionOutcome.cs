namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// How a package-acquisition attempt ended, with the operator words and reason codes already
/// chosen.
///
/// <para>The <see cref="Ending"/> values are contract-1.0 audit and metric tokens —
/// <c>PackageDelivery.Tally</c> counts by them, so an existing one must never change meaning.
/// The operator-facing words beside them speak of effort, not components, and are the ONE place
/// the ruling's plain language lives; the audit token and the words a person reads are
/// deliberately different things.</para>
/// </summary>
internal sealed record PackageAcquisitionOutcome(
    PackageAcquisitionEnding Ending,
    string? ReasonCode = null,
    string? OperatorMessage = null,
    bool Admitted = false);
