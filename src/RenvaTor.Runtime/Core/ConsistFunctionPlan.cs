using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The decoder commands one function change sends across a consist, or why none can be sent.
/// </summary>
internal sealed record ConsistFunctionPlan(ImmutableArray<ConsistFunctionCommand> Commands, string? Reason)
{
    internal static ConsistFunctionPlan Refuse(string reason) =>
        new(ImmutableArray<ConsistFunctionCommand>.Empty, reason);
}
