/*
 * Immutable segment: one edge, its millimetre span, and optional end node.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalManualPathSegment(
    Guid EdgeId,
    double FromMm,
    double ToMm,
    Guid? EndNodeId);
