/*
 * Pairs a physical power admission with the operator confirmation behind it, holds two power
 * refusal reason codes and maps each admission kind to its record name.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalPowerConfirmation(
    Guid ConfirmationId,
    Guid OperatorId,
    DateTimeOffset ConfirmedAtUtc);

internal sealed record NativePhysicalPowerRecord(
    NativePhysicalPowerAdmission Admission,
    NativePhysicalPowerConfirmation Confirmation);

internal static class NativePhysicalPowerAdmissions
{
    internal const string ConfirmationRequired = "native_physical_power_off_confirmation_required";
    internal const string ReadbackUnsupported = "candidate_track_power_readback_unsupported";

    /// <summary>
    /// OperatorConfirmedOff and AsFound get their own names, and every other value, including
    /// undefined enum values, is recorded as observed-off.
    /// </summary>
    internal static string RecordName(NativePhysicalPowerAdmission admission) => admission switch
    {
        NativePhysicalPowerAdmission.OperatorConfirmedOff => "operator-confirmed-off",
        NativePhysicalPowerAdmission.AsFound => "as-found",
        _ => "observed-off"
    };
}
