using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Exact result of an idempotent remote resume or reset command.
/// </summary>
/// <param name="Request">Caller-owned request and nonce.</param>
/// <param name="AppliedAt">Stamp at which the command was applied.</param>
/// <param name="State">Immutable snapshot tied to the stamped stream.</param>
/// <param name="Edges">Edges produced by the command.</param>
/// <param name="Replayed">True when the result is a replay of an earlier command.</param>
internal sealed record AutomationCommandReceipt(
    AutomationRequestIdentity Request,
    AutomationStamp AppliedAt,
    AutomationStateRuntime.Snapshot State,
    ImmutableArray<AutomationStateRuntime.Edge> Edges,
    bool Replayed);
