/*
 * Positional record for one edge; its two optional endpoint names can only be set through object
 * initializers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationPlacementEdge(
    Guid EdgeId,
    string Name,
    double LengthMm,
    bool Bidirectional)
{
    public string? SourceName { get; init; }

    public string? TargetName { get; init; }
}
