/*
 * Describes a place of some kind, with optional block, spot and capacity.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record RuntimePlaceDefinition(
    Guid Id,
    RuntimePlaceKind Kind,
    string Name,
    Guid? BlockId,
    Guid? IndustrySpotId,
    double? CapacityMm);
