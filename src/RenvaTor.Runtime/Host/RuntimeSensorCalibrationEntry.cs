using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// Complete sensor calibration relation carried across the operation gate.
/// The account is the public payload already minted for the request; the owner
/// is the internal tamper handle used to begin the shared account transaction.
/// </summary>
internal sealed record RuntimeSensorCalibrationEntry(
    OperatorAccountOwner Owner,
    UserAccountSnapshot Account,
    NativeSensorCalibrationRecording Recording,
    bool Retained,
    bool Saved);
