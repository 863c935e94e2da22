namespace RenvaTor.Runtime.Core;

/// <summary>
/// One accumulator: its identity and scope coordinates, its current value and the simulated time
/// of its last change, and its optional history document. Address is the key the row is held
/// under.
/// </summary>
internal sealed record NativeAccumulatorRow(
    Guid Id,
    Guid? OrganizationId,
    string Key,
    string Scope,
    Guid? EntityId,
    string? EntityType,
    Guid? LayoutId,
    Guid? CarrierId,
    decimal Value,
    DateTimeOffset LastUpdatedSimTime,
    string? HistoryJson)
{
    internal NativeAccumulatorKey Address { get; } =
        new(Scope, Key, EntityType, EntityId, LayoutId, CarrierId);
}
