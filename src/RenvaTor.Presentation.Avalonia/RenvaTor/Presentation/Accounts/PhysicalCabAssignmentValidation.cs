/*
 * Checks cab assignment requests, snapshots and server results before the client accepts them.
 * ValidSnapshot requires non-empty identifiers, positive revisions, bounded row counts, in-range
 * addresses, known state strings and unique keys. Matches builds on it: it checks the request and
 * the success/error pairing, then that the snapshot echoes the request's startup expectations. For
 * a successful change it then checks the last command and the path's effect on the rows. Passing a
 * previous snapshot enables revision-ordering checks and is required for associate to succeed.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class PhysicalCabAssignmentValidation
{
    /// <summary>
    /// Forwards to the protocol so callers and Matches share one request rule; Matches rejects any
    /// result whose request fails it.
    /// </summary>
    public static bool ValidRequest(
        PhysicalCabAssignmentRequest? request,
        string? path) => PhysicalCabAssignmentProtocol.ValidRequest(request, path);

    /// <summary>
    /// A null reason counts as valid here, whereas Matches checks a failure's ErrorMessage with
    /// ValidReason directly, without this null allowance.
    /// </summary>
    private static bool Reason(string? value) =>
        value is null || PhysicalStartupValidation.ValidReason(value);

    /// <summary>
    /// Default immutable arrays are refused before Length or Any would throw. Consists needs no
    /// IsDefault check: the contract replaces a default Consists with Empty. Each
    /// list holds at most 500 rows.
    /// </summary>
    public static bool ValidSnapshot(
        PhysicalCabAssignmentSnapshot? value) =>
        value is not null &&
        value.MountId != Guid.Empty &&
        value.OrganizationId != Guid.Empty &&
        value.LayoutId != Guid.Empty &&
        value.RuntimeId != Guid.Empty &&
        value.SessionId != Guid.Empty &&
        value.CatalogRevision > 0L &&
        value.DefinitionRevision > 0L &&
        value.Revision > 0L &&
        value.AssignmentRevision > 0L &&
        Reason(value.Reason) &&
        !value.Assignments.IsDefault &&
        !value.Observations.IsDefault &&
        !value.Contested.IsDefault &&
        value.Assignments.Length <= 500 &&
        value.Observations.Length <= 500 &&
        value.Contested.Length <= 500 &&
        value.Consists.Length <= 500 &&
        !value.Assignments.Any(static row =>
            row is null ||
            row.TrainId == Guid.Empty ||
            row.SourceConnectionId == Guid.Empty ||
            row.VirtualAddress is < 1 or > 9_983 ||
            row.RegistrationId == Guid.Empty ||
            !PhysicalCabAssignmentProtocol.ValidCabId(row.CabId) ||
            !PhysicalCabAssignmentProtocol.ValidName(row.TrainName) ||
            !PhysicalCabAssignmentProtocol.ValidName(
                row.SourceConnectionName) ||
            row.LeadDccAddress is < 1 or > 10_239 ||
            row.State is not "active" and not "awaiting-confirmation" ||
            !Reason(row.AuthorityReason) ||
            !Reason(row.CommandReason) ||
            row.CommandStatus is not null and not "accepted" and not "none"
                and not "refused" and not "uncertain") &&
        !value.Observations.Any(static row =>
            row is null ||
            row.ObservationId == Guid.Empty ||
            row.ConnectionId == Guid.Empty ||
            row.VirtualAddress is < 1 or > 9_983 ||
            !PhysicalCabAssignmentProtocol.ValidCabId(row.CabId) ||
            !PhysicalCabAssignmentProtocol.ValidName(row.ConnectionName) ||
            row.ObservedAtUtc == default ||
            row.MatchingTrainId == Guid.Empty) &&
        !value.Contested.Any(static row =>
            row is null ||
            row.ConnectionId == Guid.Empty ||
            row.RealDccAddress is < 1 or > 9_983 ||
            row.TrainId == Guid.Empty ||
            !Reason(row.Reason) ||
            row.CabId is not null &&
                !PhysicalCabAssignmentProtocol.ValidCabId(row.CabId)) &&
        !value.Consists.Any(static row =>
            row is null ||
            row.TrainId == Guid.Empty ||
            row.ConsistId == Guid.Empty ||
            row.VirtualAddress is < 1 or > 9_983 ||
            !PhysicalCabAssignmentProtocol.ValidName(row.TrainName)) &&
        value.Assignments.Select(static row => row.TrainId).Distinct()
            .Count() == value.Assignments.Length &&
        value.Observations.Select(static row => row.ObservationId).Distinct()
            .Count() == value.Observations.Length &&
        value.Consists.Select(static row => row.TrainId).Distinct()
            .Count() == value.Consists.Length &&
        value.Consists.Select(static row => row.VirtualAddress).Distinct()
            .Count() == value.Consists.Length &&
        (value.LastCommand is not { } last ||
            last.CommandId != Guid.Empty &&
            last.OperatorId != Guid.Empty &&
            last.Action is "associate" or "release" or "takeover" &&
            last.Status is "accepted" or "refused" &&
            Reason(last.Reason) &&
            last.TrainId != Guid.Empty);

    /// <summary>
    /// operatorId and previous are optional; each one adds checks only when it is supplied.
    /// </summary>
    public static bool Matches(
        PhysicalCabAssignmentResult? result,
        PhysicalCabAssignmentRequest request,
        string path,
        Guid? operatorId = null,
        PhysicalCabAssignmentSnapshot? previous = null)
    {
        // A success must carry no error message, and a failure must carry a message that
        // ValidReason accepts.
        if (!ValidRequest(request, path) || result is null ||
            result.Success && result.ErrorMessage is not null ||
            !result.Success && !PhysicalStartupValidation.ValidReason(
                result.ErrorMessage))
            return false;
        var value = result.Assignments;
        // With no snapshot, a failure is accepted, but a success passes only on the read path
        // because changes must return their new state.
        if (value is null)
            return !result.Success ||
                path == "/api/v1/organization-files/physical-cabs/read";
        var derivation = request.Startup;
        // Even a failed result's snapshot must be well-formed and echo the mount, layout, runtime,
        // session and both revisions the request expected.
        if (!ValidSnapshot(value) ||
            value.MountId != derivation.MountId ||
            value.LayoutId != derivation.LayoutId ||
            value.RuntimeId != derivation.ExpectedRuntimeId ||
            value.SessionId != derivation.ExpectedSessionId ||
            value.CatalogRevision != derivation.ExpectedCatalogRevision ||
            value.DefinitionRevision != derivation.ExpectedDefinitionRevision)
            return false;
        // Failures and reads end here; only successful changes go on to the command checks below.
        if (!result.Success ||
            path == "/api/v1/organization-files/physical-cabs/read")
            return true;
        var command = value.LastCommand;
        // A null LastCommand makes Status null, which is not "accepted", so it is rejected before
        // any member is read. The previous snapshot, when given, must share the session and
        // organization, have a lower AssignmentRevision and a different CommandId, so a replayed
        // result is refused.
        if (command?.Status != "accepted" ||
            command.Action != PhysicalCabAssignmentProtocol.Action(path) ||
            command.TrainId != request.TrainId ||
            operatorId is { } id && command.OperatorId != id ||
            previous is not null &&
                (previous.SessionId != value.SessionId ||
                    previous.OrganizationId != value.OrganizationId ||
                    value.AssignmentRevision <=
                        previous.AssignmentRevision ||
                    command.CommandId ==
                        previous.LastCommand?.CommandId))
            return false;
        // Takeover succeeds only if no contested row remains for this train, connection and
        // address. A null RealDccAddress compares as 0, which no valid contested row can hold
        // because their range starts at 1.
        if (path == "/api/v1/organization-files/physical-cabs/takeover")
            return value.Contested.All(row =>
                row.TrainId != request.TrainId ||
                row.ConnectionId != request.ConnectionId ||
                row.RealDccAddress !=
                    request.RealDccAddress.GetValueOrDefault());
        // Release requires the train to be gone from Assignments; a request with no TrainId lets
        // every row pass.
        if (path == "/api/v1/organization-files/physical-cabs/release")
            return value.Assignments.All(row =>
                request.TrainId is not { } train ||
                row.TrainId != train);
        // Any other path is accepted once the command checks pass.
        if (path != "/api/v1/organization-files/physical-cabs/associate")
            return true;
        // The observation is looked up in the previous snapshot by the request's ObservationId; a
        // missing previous or ObservationId yields null, so associate then fails.
        var observed = previous?.Observations.FirstOrDefault(row =>
            request.ObservationId is { } identity &&
            row.ObservationId == identity);
        // The new row must copy the observation's connection, cab and address. For example, an
        // observation at virtual address 42 needs an assignment for the requested train at address
        // 42 on that same connection.
        return observed is not null &&
            value.Assignments.Any(row =>
                request.TrainId is { } train && row.TrainId == train &&
                row.SourceConnectionId == observed.ConnectionId &&
                row.CabId == observed.CabId &&
                row.VirtualAddress == observed.VirtualAddress);
    }
}
