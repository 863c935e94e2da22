namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>
/// The ring copies this with a new Seq through a with expression, so the instance passed in is
/// never stored.
/// </summary>
internal sealed record OpsMirrorRecord
{
    /// <summary>Sequence number within the current ring epoch; assigned by the ring on append.</summary>
    internal ulong Seq { get; init; }

    /// <summary>Mirror channel name, e.g. <c>ops</c>, <c>run:&lt;id&gt;</c>, <c>flight:&lt;id&gt;</c>.</summary>
    internal string Channel { get; init; } = "ops";

    /// <summary>Wire kind, e.g. <c>invocation.accepted</c>, <c>flight.state</c>.</summary>
    internal string Kind { get; init; } = string.Empty;

    /// <summary>Already-serialized JSON object payload; embedded verbatim in SSE envelopes.</summary>
    internal string PayloadJson { get; init; } = string.Empty;

    /// <summary>Invocation this record belongs to, or empty for flight-wide records.</summary>
    internal string InvocationId { get; init; } = string.Empty;
}
