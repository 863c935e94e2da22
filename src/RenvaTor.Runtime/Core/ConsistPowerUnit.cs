/*
 * Describes one locomotive in a consist by address, connection, facing, position and flags.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record ConsistPowerUnit(
    Guid LocoId,
    int RealDccAddress,
    Guid ConnectionId,
    bool FacingForward,
    int Position,
    bool IsDpu,
    bool WithoutConnection);
