/*
 * Records a block identifier with a gate, reason and optional message number.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record BlockReservationNote(
    Guid BlockId, string Gate, string Reason, int? TcMessage = null);
