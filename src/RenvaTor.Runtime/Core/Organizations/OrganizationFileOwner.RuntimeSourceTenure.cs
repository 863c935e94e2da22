/*
 * Decides which runtime layout capture holds the one live source admission. ReadRuntimeLayoutAsync
 * mints a binding carrying this owner's epoch and remembers it as currentSourceIdentity while it
 * matches the selected snapshot. CaptureRuntimeSourceTenure turns a capture matching that identity
 * into the shared RuntimeSourceAdmission. A non-neutral change retires the admission and waits for
 * its drain, then issues a fresh one from the reconciled identity. Every member here reads or
 * writes shared state under `gate`.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileOwner
{
    /// <summary>
    /// Throws while stopping or during a change. Any other mismatch returns null. Example: a
    /// capture minted before a catalog revision bump fails MatchesSelectedSnapshot after the
    /// republish.
    /// </summary>
    internal RuntimeSourceAdmission? CaptureRuntimeSourceTenure(
        OrganizationRuntimeLayoutCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        lock (gate)
        {
            RequireRunning();
            if (change is not null)
            {
                throw new InvalidOperationException("organization_files_changing");
            }
            RuntimeSourceBinding? bound = capture.SourceBinding;
            // A same-labelled binding retained from a prior owner/capture is
            // not an admission.  Require this owner, this exact capture, and
            // its still-selected catalog/definition/source row.
            if (bound is null || !BindingMatchesCapture(bound, capture)
                || !MatchesSelectedSnapshot(bound)
                || currentSourceIdentity is not { } identity || !identity.SameSource(bound))
            {
                return null;
            }
            // Created on first demand and reused, so all matching captures receive the same
            // admission object until it is retired.
            sourceAdmission ??= new RuntimeSourceAdmission(identity);
            // An existing admission may have been issued for a different identity; it is handed
            // out only if it covers this same source.
            return sourceAdmission.Identity.SameSource(bound) ? sourceAdmission : null;
        }
    }

    /// <summary>
    /// Same as CaptureRuntimeSourceTenure, except that it returns null instead of throwing while
    /// stopping or changing. The nested lock is taken by the same thread, which Monitor allows.
    /// </summary>
    internal RuntimeSourceAdmission? CaptureRuntimeSourceTenureForStopObservation(
        OrganizationRuntimeLayoutCapture capture)
    {
        lock (gate)
        {
            if (stopping || change is not null)
            {
                return null;
            }
            return CaptureRuntimeSourceTenure(capture);
        }
    }

    /// <summary>
    /// True only when the owner is idle and running, and the given admission is the live one. The
    /// proof must be valid and belong to that admission, and re-capturing under this same gate must
    /// return that exact admission.
    /// </summary>
    internal bool IsCurrentRuntimeSourceTenure(
        OrganizationRuntimeLayoutCapture capture, RuntimeSourceAdmission? source,
        SourceTenureProof? proof)
    {
        lock (gate)
        {
            if (stopping || change is not null || source is null
                || !ReferenceEquals(sourceAdmission, source) || proof is null
                || !proof.IsValid || !ReferenceEquals(source.Proof, proof))
            {
                return false;
            }
            // Recheck while holding the same gate as swap/settings.
            return ReferenceEquals(CaptureRuntimeSourceTenure(capture), source);
        }
    }

    /// <summary>
    /// When the capture has no rulebook scope, the rulebook catalog revision falls back to the
    /// design catalog revision, and the other rulebook fields stay null.
    /// </summary>
    private RuntimeSourceBinding MintBinding(
        OrganizationRuntimeLayoutCapture capture, long catalogRevision)
    {
        NativeOperatingRuleCaptureValidation rulebook =
            NativeOperatingRuleCaptureValidation.Classify(capture, "source_tenure_");
        OrganizationRulebookScope? scope = capture.Rulebooks?.Scope;
        return new RuntimeSourceBinding(
            sourceOwnerEpoch, capture.MountId, capture.OrganizationId,
            capture.Definition.LayoutId, catalogRevision, capture.DefinitionRevision,
            scope?.CatalogRevision ?? catalogRevision,
            scope?.ImportedDefinitionRevision, scope?.SourceSha256, rulebook.Kind,
            scope?.TransportSha256);
    }

    /// <summary>
    /// Compares every binding field with this owner's epoch and the capture itself. The catalog
    /// revision is checked separately by MatchesSelectedSnapshot against the snapshot.
    /// </summary>
    private bool BindingMatchesCapture(
        RuntimeSourceBinding binding, OrganizationRuntimeLayoutCapture capture)
    {
        NativeOperatingRuleCaptureValidation rulebook =
            NativeOperatingRuleCaptureValidation.Classify(capture, "source_tenure_");
        OrganizationRulebookScope? scope = capture.Rulebooks?.Scope;
        return binding.OwnerEpoch == sourceOwnerEpoch
            && binding.MountId == capture.MountId
            && binding.OrganizationId == capture.OrganizationId
            && binding.LayoutId == capture.Definition.LayoutId
            && binding.DefinitionRevision == capture.DefinitionRevision
            && binding.RulebookCatalogRevision == (scope?.CatalogRevision ?? binding.CatalogRevision)
            && binding.ImportedDefinitionRevision == scope?.ImportedDefinitionRevision
            && binding.SourceSha256 == scope?.SourceSha256
            && binding.Kind == rulebook.Kind
            && binding.TransportSha256 == scope?.TransportSha256;
    }

    /// <summary>
    /// The binding must match the snapshot's mount, organization, selected layout and catalog
    /// revision, and the definition revision of that layout's summary row.
    /// </summary>
    private bool MatchesSelectedSnapshot(RuntimeSourceBinding binding)
    {
        return snapshot.MountId == binding.MountId
            && snapshot.OrganizationId == binding.OrganizationId
            && snapshot.SelectedLayoutId == binding.LayoutId
            && snapshot.CatalogRevision == binding.CatalogRevision
            && snapshot.Layouts.FirstOrDefault(row => row.LayoutId == binding.LayoutId)?
                .DefinitionRevision == binding.DefinitionRevision;
    }

    private void RememberSource(RuntimeSourceBinding binding)
    {
        if (!MatchesSelectedSnapshot(binding))
        {
            return;
        }
        currentSourceIdentity = binding;
    }

    /// <summary>
    /// Called after every publish. The identity is dropped as soon as the new snapshot has a
    /// different mount, selection or revision.
    /// </summary>
    private void ReconcileSourceIdentity()
    {
        RuntimeSourceBinding? identity = currentSourceIdentity;
        if (identity is null || !MatchesSelectedSnapshot(identity))
        {
            currentSourceIdentity = null;
        }
    }

    /// <summary>
    /// The admission is cleared at once. The returned drain, if any, is awaited by the change or by
    /// disposal before it proceeds.
    /// </summary>
    private HardwareWriteDrain? RetireSourceAdmission()
    {
        HardwareWriteDrain? drain = sourceAdmission?.Retire();
        sourceAdmission = null;
        return drain;
    }

    /// <summary>
    /// After a change, a new admission exists only if the remembered identity still matches the
    /// published snapshot.
    /// </summary>
    private void IssueFreshSourceAdmission()
    {
        ReconcileSourceIdentity();
        sourceAdmission = currentSourceIdentity is null
            ? null : new RuntimeSourceAdmission(currentSourceIdentity);
    }

}
