namespace RenvaTor.Runtime.Core;

/// <summary>
/// Native-minted authority for the isolated Core process. General-purpose Core deliberately cannot
/// construct either same-process token; revoking it closes future execution, while captured accepted
/// execution keeps both the proof and the private write use alive until every attempt drains.
/// </summary>
internal sealed class RuntimeSourceAdmission
{
    private readonly object gate = new();
    private readonly HardwareWriteLifetime writes = new();
    private readonly SourceTenureProof proof = new();

    internal RuntimeSourceAdmission(RuntimeSourceBinding identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // Only the negative revisions are refused; a revision of 0 passes.
        if (identity.OwnerEpoch == Guid.Empty || identity.MountId == Guid.Empty || identity.OrganizationId == Guid.Empty || identity.LayoutId == Guid.Empty || identity.CatalogRevision < 0 ||
            identity.DefinitionRevision < 0 || identity.RulebookCatalogRevision < 0 || string.IsNullOrEmpty(identity.Kind))
            throw new InvalidDataException("source_tenure_invalid");
        Identity = identity;
        // Each admission gets a new tenure id, even when the binding is identical.
        TenureId = Guid.NewGuid();
    }

    internal SourceTenureProof Proof => proof;
    internal RuntimeSourceBinding Identity { get; }
    internal Guid TenureId { get; }
    internal HardwareWriteUse? TryEnter(SourceTenureProof captured)
    { lock (gate) return ReferenceEquals(proof, captured) && proof.IsValid ? writes.TryEnter() : null; }
    /// <summary>
    /// The same lock guards retiring and entering, so no write can enter after retirement. The
    /// returned drain covers the writes already admitted.
    /// </summary>
    internal HardwareWriteDrain Retire() { lock (gate) { proof.Retire(); return writes.Capture(); } }
}
