/*
 * Tracks which dispatcher leases from this issuer are still good, keeping all of its state under
 * one lock. Withdraw bumps Revision at most once per lease, and Retire bumps it at most once in
 * total, so comparing revisions shows whether anything changed. IsCurrent answers from that state.
 * Publish pairs the check with the caller's work under the same lock, so a lease cannot be
 * withdrawn between the check and the work.
 */
namespace RenvaTor.Runtime.Core;

/// <summary>
/// Issues dispatcher assignments for one runtime epoch of one mounted layout. Every change to the
/// assignments (a withdrawal, retirement) advances Revision under the issuer's gate; Observe runs
/// work under that same gate, so no assignment changes while it runs.
/// </summary>
internal sealed class DispatcherAssignmentIssuer
{
    private readonly object gate = new();
    /// <summary>
    /// Holds the leases withdrawn from this issuer. The set only grows, so a withdrawn lease never
    /// becomes current again.
    /// </summary>
    private readonly HashSet<DispatcherAssignmentLease> withdrawn = [];
    /// <summary>
    /// Once this is set, Retire returns early and every lease reads as not current.
    /// </summary>
    private bool retired;
    private long revision;

    internal DispatcherAssignmentIssuer(
        LayoutRuntimeDefinition definition,
        Guid runtimeEpoch,
        SimulationExecutionScope scope,
        Guid organizationId,
        Guid mountId,
        long definitionRevision)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(scope);
        LayoutId = definition.LayoutId;
        RuntimeEpoch = runtimeEpoch;
        Scope = scope;
        OrganizationId = organizationId;
        MountId = mountId;
        DefinitionRevision = definitionRevision;
    }

    internal Guid LayoutId { get; }
    internal Guid RuntimeEpoch { get; }
    internal SimulationExecutionScope Scope { get; }
    internal Guid OrganizationId { get; }
    internal Guid MountId { get; }
    internal long DefinitionRevision { get; }

    internal long Revision { get { lock (gate) return revision; } }

    internal T Observe<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        // The lock is a Monitor, which is reentrant, so work may call Withdraw or IsCurrent on
        // this issuer from the same thread without deadlocking.
        lock (gate) return work();
    }

    internal void Observe(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        lock (gate) work();
    }

    internal void Withdraw(DispatcherAssignmentLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        lock (gate)
            if (ReferenceEquals(lease.Issuer, this) && withdrawn.Add(lease)) revision++;
    }

    internal void Retire()
    {
        lock (gate)
        {
            if (retired) return;
            retired = true;
            revision++;
        }
    }

    internal bool IsCurrent(DispatcherAssignmentLease lease)
    {
        lock (gate) return !retired && ReferenceEquals(lease.Issuer, this) && !withdrawn.Contains(lease);
    }

    internal T Publish<T>(DispatcherAssignmentLease lease, Func<T> work, Func<T> changed)
    {
        // IsCurrent takes the same lock again, which is allowed because it is reentrant. The
        // changed callback runs instead of work when the lease was withdrawn, belongs to another
        // issuer or the issuer has retired.
        lock (gate) return IsCurrent(lease) ? work() : changed();
    }
}
