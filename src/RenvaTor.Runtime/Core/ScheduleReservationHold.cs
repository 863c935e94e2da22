namespace RenvaTor.Runtime.Core;

// The one spelling of the cross-run hold on a whole-run block reservation's
// identity.  A transaction-scoped reservation uses the transaction id as its
// reservation id, so the hold id flips fixed bits of the run id to keep the
// two namespaces apart.
internal static class ScheduleReservationHold
{
    internal static Guid BlockHoldId(Guid runId)
    {
        byte[] bytes = runId.ToByteArray();
        // The masks are fixed and nonzero, so each run always maps to the same hold id and the
        // hold id never equals the run id.
        bytes[0] ^= 0xB1;
        bytes[7] ^= 0x34;
        bytes[15] ^= 0x5C;
        return new Guid(bytes);
    }
}
