/*
 * Defines the kinds of lifecycle change the runtime can prepare. LifecycleIntent identifies a
 * prepared change so it can be matched and validated. PendingOperation pairs the caller's handle
 * with the state before and after commit.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>Pending exact lifecycle operation and its immutable candidate.</summary>
internal sealed partial class SignalHoldRuntime
{
    private enum LifecycleKind
    {
        OpenOwner,
        Release,
        WithdrawOwner,
        Transfer,
        Retire,
        RetiredRelease
    }

    private sealed record LifecycleIntent(
        LifecycleKind Kind,
        SignalHoldOwnerLease? Owner = null,
        SignalHoldOwnerLease? Successor = null,
        Guid OperationId = default,
        SignalHoldOwnerBinding? Binding = null,
        ImmutableArray<SignalHoldToken> Tokens = default);

    private sealed record PendingOperation(
        object Handle,
        State Before,
        State After,
        LifecycleIntent? Intent = null);
}
