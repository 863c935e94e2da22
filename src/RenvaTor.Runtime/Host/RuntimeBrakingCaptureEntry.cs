/*
 * Pairs a braking capture recording with its owner, account snapshot and retained and saved flags.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

internal sealed record RuntimeBrakingCaptureEntry(
    OperatorAccountOwner Owner,
    UserAccountSnapshot Account,
    NativeBrakingCaptureRecording Recording,
    bool Retained,
    bool Saved);
