/*
 * Defines the request, cut and result records for the hosted yard industry endpoint, and checks
 * requests before they are handled. ValidRequest first requires a startup carrier with an expected
 * session that passes the startup read check. It then branches on the path: the read path forbids
 * a command, while the command path requires a non-read command bound to that same session that
 * also passes ValidCommand. ValidCommand applies field rules that differ by action and rejects any
 * action it does not recognise.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Accepted physical startup carrier dedicated to runtime-hosted yard industry.</summary>
public sealed record PhysicalIndustryRequest(
    PhysicalStartupRequest Startup,
    SimulationIndustryCommand? Command = null);

/// <summary>One cut of cars with its total length.</summary>
public sealed record PhysicalIndustryCut(
    Guid CutId,
    ImmutableArray<SimulationConductorEquipment> Cars,
    double LengthMm);

/// <summary>Hosted-rail industry result with either an industry snapshot or an error message.</summary>
public sealed record PhysicalIndustryResult(
    bool Success,
    PhysicalIndustrySnapshot? Industry,
    string? ErrorMessage);

/// <summary>Fixed fail-closed wire surface and bounds for authenticated physical industry.</summary>
public static class PhysicalIndustryProtocol
{
    public const string ReadPath = "/api/v1/organization-files/physical-industry/read";

    public const string CommandPath = "/api/v1/organization-files/physical-industry/command";

    public const int MaximumRequestBytes = 64 * 1024;

    public const int MaximumResponseBytes = 4 * 1024 * 1024;

    /// <summary>
    /// The startup carrier is always checked against the startup read path, whichever industry path
    /// is given, and any path other than ReadPath or CommandPath yields false.
    /// </summary>
    public static bool ValidRequest(PhysicalIndustryRequest? request, string path) =>
        request?.Startup is { ExpectedSessionId: not null } startup &&
        PhysicalStartupProtocol.ValidRequest(startup, "/api/v1/organization-files/physical-startup/read") &&
        (path == ReadPath ? request.Command is null :
        path == CommandPath && request.Command is { } command &&
            command.SessionId == startup.ExpectedSessionId && command.Action != "read" &&
            ValidCommand(command));

    /// <summary>Checks browser- and protocol-supplied industry lifecycle fields.</summary>
    public static bool ValidCommand(SimulationIndustryCommand? command)
    {
        if (command is null || command.SessionId == Guid.Empty)
        {
            return false;
        }

        // A read has no expected revision to compare against, so ExpectedRevision must be exactly
        // zero and no other field may be set.
        if (command.Action == "read")
        {
            return command.ExpectedRevision == 0 && command.Service is null &&
                command.WorkId is null && !command.Confirmed;
        }

        // Every mutating action needs a revision from 1 to long.MaxValue minus one plus explicit
        // confirmation, so revision 5 with Confirmed false is rejected here.
        if (command.ExpectedRevision <= 0 || command.ExpectedRevision >= long.MaxValue ||
            !command.Confirmed)
        {
            return false;
        }

        if (command.Action is "complete" or "cancel")
        {
            return command.Service is null && command.WorkId is { } workId &&
                workId != Guid.Empty;
        }

        if (command.Action == "advance")
        {
            return command.Service is null && command.WorkId is null;
        }

        // Unknown action strings end up here and are rejected, and a start must carry a service
        // with no work id at the top level.
        if (command.Action != "start" || command.WorkId is not null ||
            command.Service is not { } service)
        {
            return false;
        }

        // Cars must be 1 to 1024 distinct non-empty ids, and the span needs 0 <= FromMm < ToMm <=
        // 1,000,000, so 0 to 1000 passes while 500 to 500 fails. Commodity must be 1 to 128
        // characters with no surrounding whitespace or control characters, and cycles need 0 <=
        // minimum <= maximum <= 365.
        if (service.WorkId == Guid.Empty || service.IndustryNodeId == Guid.Empty ||
            service.CutId == Guid.Empty || service.EdgeId == Guid.Empty ||
            service.SpotId == Guid.Empty ||
            service.CarIds.IsDefaultOrEmpty || service.CarIds.Length > 1024 ||
            service.CarIds.Any(id => id == Guid.Empty) ||
            service.CarIds.Distinct().Count() != service.CarIds.Length ||
            !double.IsFinite(service.FromMm) || !double.IsFinite(service.ToMm) ||
            service.FromMm < 0 || service.ToMm <= service.FromMm ||
            service.ToMm > 1_000_000 ||
            service.Operation is not ("load" or "unload") ||
            string.IsNullOrWhiteSpace(service.Commodity) ||
            service.Commodity.Length > 128 ||
            service.Commodity != service.Commodity.Trim() ||
            service.Commodity.Any(char.IsControl) || service.MinimumCycles < 0 ||
            service.MaximumCycles < service.MinimumCycles || service.MaximumCycles > 365)
        {
            return false;
        }

        return true;
    }
}
