/*
 * Start request naming a rulebook, with layout, block cell and sensor index defaulting to null.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record CloudMelrarenStartRequest
(
    Guid RulebookId,
    Guid? LayoutId = null,
    Guid? BlockCellId = null,
    int? OwnedSensorIndex = null
);
