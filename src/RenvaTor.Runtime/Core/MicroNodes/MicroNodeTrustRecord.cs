namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>
/// One committed micro-node enrollment with its pinned credential certificate
/// and fingerprint.
/// </summary>
internal sealed record MicroNodeTrustRecord(
    string NodeId,
    string CertificatePem,
    string Fingerprint,
    DateTimeOffset EnrolledAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string ActivationTranscriptId,
    Guid OrganizationId,
    Guid LayoutId,
    bool Revoked);
