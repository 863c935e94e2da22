/*
 * Immutable record keyed by node and incoming edge, with optional speed limit and held flag, plus
 * init-only authored speed, outgoing edge, attachment and block list.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.Collections.Immutable;

internal sealed record NativePhysicalManualSignal(
    Guid NodeId,
    Guid IncomingEdgeId,
    bool Known,
    int? MaxSpeedMph,
    bool Held)
{
    internal NativeSignalSpeedDecision AuthoredSpeed { get; init; }

    internal Guid? OutgoingEdgeId { get; init; }

    internal SignalAttachmentDefinition Attachment { get; init; }

    /// <summary>
    /// Starts empty rather than as a default ImmutableArray, so enumerating it works without an
    /// explicit initializer.
    /// </summary>
    internal ImmutableArray<Guid> CallOnBlocks { get; init; } =
        ImmutableArray<Guid>.Empty;
}
