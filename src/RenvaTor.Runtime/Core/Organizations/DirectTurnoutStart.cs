using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// One direct point command admitted under the owner gate: the command id and owner generation it
/// was issued under, the operating clock its policy is read with, the admission the write carries,
/// and the driver that sends it to the powered turnouts once the gate is left.
/// </summary>
internal sealed record DirectTurnoutStart(
    Guid CommandId,
    long Generation,
    Func<DateTimeOffset>? OperatingClock,
    NativeDirectTurnoutAdmission Admission,
    Func<CancellationToken, Task<LocoNetPulseDispatch>> Driver);
