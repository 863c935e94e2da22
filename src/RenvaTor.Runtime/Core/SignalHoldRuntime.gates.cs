/*
 * Runs dispatcher assignment work under the runtime's gate, after checking that the runtime is
 * active and that the lease gives no refusal for this epoch, layout, action and hyphenated signal
 * identity. The lease's Publish receives a callback that throws when invoked.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Dispatcher assignment publication under the owning runtime's state gate.
/// </summary>
internal sealed partial class SignalHoldRuntime
{
    internal T UseDispatcher<T>(
        DispatcherAssignmentLease lease, string action, Guid signalId, Func<T> work)
    {
        lock (gate)
        {
            RequireActive();
            var refusal = lease.Refusal(
                runtimeEpoch, scope.LayoutId,
                action, signalId.ToString("D"));
            if (refusal is not null) throw new InvalidOperationException(refusal);
            return lease.Publish(work,
                () => throw new InvalidOperationException(
                    "dispatcher_assignment_changed"));
        }
    }
}
