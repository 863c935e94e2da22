/*
 * Immutable records describing signal topology: grid-placed nodes with optional crossing routes
 * and the block ids they cover, and signal masts attached to a node, with optional block-end
 * attachment details.
 */
using System.Collections.Immutable;
using System.Text.Json;
using NorraTia.Application.Services.RenvaTor.Rspkg;

namespace RenvaTor.Runtime.Core;

internal sealed record SignalTopologyNode(string Id, RuntimeGraphNodeKind Kind, int GridX = 0, int GridY = 0, IReadOnlyList<SignalCrossingConstraint>? CrossingRoutes = null)
{
    internal IReadOnlyList<string> CoveredBlockIds { get; init; } = [];
}

internal sealed record SignalTopologyMast(string Id, string NodeId, string FacingPort = "", string Role = "", bool IsAdvance = false, int HeadCount = 1)
{
    internal string AttachmentRole { get; init; } = "";
    internal string AttachmentBlock { get; init; } = "";
    internal string AttachmentEnd { get; init; } = "";
    /// <summary>
    /// True only when both the attachment role and block are non-empty. AttachmentEnd is not
    /// checked, so a mast with an end but no block does not count.
    /// </summary>
    internal bool IsBlockEndSignal => AttachmentRole.Length > 0 && AttachmentBlock.Length > 0;
}
