/*
 * Positional records that nest: a choice sits inside a recovery snapshot, and a result pairs that
 * snapshot with an account snapshot, a success flag and an optional error message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationRecoveryChoice(
    string Source,
    long DefinitionRevision,
    long StateRevision,
    Guid SavedStateId,
    string? TransportSha256 = null);

public sealed record SimulationRecoverySnapshot(
    Guid OrganizationId,
    Guid MountId,
    Guid LayoutId,
    long DefinitionRevision,
    string LayoutName,
    SimulationRecoveryChoice Choice);

public sealed record SimulationRecoveryResult(
    bool Success,
    UserAccountSnapshot Account,
    SimulationRecoverySnapshot Recovery,
    string? ErrorMessage = null);
