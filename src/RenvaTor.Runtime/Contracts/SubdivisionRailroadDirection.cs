namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// A subdivision and the direction it is driven, read by subdivision name out of
/// a layout.
/// </summary>
public sealed record SubdivisionRailroadDirection(
    Guid SubdivisionId,
    Guid DivisionId,
    string Name,
    RailroadDirection Direction);
