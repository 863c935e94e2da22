/*
 * Defines the freight request and result records and checks whether a request is well formed for
 * one of the four freight paths. ValidRequest first checks the startup scope and train id. A read
 * request must carry no position and no change. Setout, pickup and begin-coupling all need the
 * same base fields: a positive control revision, an edge position within range, and a confirmed
 * change with positive car and formation revisions and a cut id. After that, each path checks its
 * own fields, and any other path string returns false.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
namespace RenvaTor.Runtime.Contracts;
/// <summary>The current loaded-train position for planning setouts.</summary>
public sealed record PhysicalFreightPosition(
    Guid EdgeId,
    double OffsetMm,
    bool ForwardAlongEdge);
/// <summary>A freight change proposed against the current train aggregate.</summary>
public sealed record PhysicalFreightRequest(
    PhysicalStartupRequest Startup,
    Guid TrainId,
    long ExpectedControlRevision = 0,
    PhysicalFreightPosition? Position = null,
    SimulationFreightRequest? Change = null);
/// <summary>The current freight value or a rejection message.</summary>
public sealed record PhysicalFreightResult(
    bool Success,
    PhysicalFreightSnapshot? Freight,
    string? ErrorMessage);
public static class PhysicalFreightProtocol
{
    public const string ReadPath = "/api/v1/organization-files/physical-freight/read";
    public const string SetoutPath = "/api/v1/organization-files/physical-freight/setout";
    public const string PickupPath = "/api/v1/organization-files/physical-freight/pickup";
    public const string BeginCouplingPath = "/api/v1/organization-files/physical-freight/begin-coupling";
    public const int MaximumRequestBytes = 32 * 1024;
    public const int MaximumResponseBytes = 256 * 1024;
    public static bool ValidRequest(PhysicalFreightRequest? request, string path)
    {
        // The startup must name an expected session and pass the startup protocol's check for its
        // read path, whichever freight path is being validated.
        if (request?.Startup is not { ExpectedSessionId: not null } startup
            || !PhysicalStartupProtocol.ValidRequest(startup, "/api/v1/organization-files/physical-startup/read")
            || request.TrainId == Guid.Empty)
            return false;
        if (path == ReadPath)
            return request.Position is null && request.Change is null;
        var revision = request.ExpectedControlRevision;
        // Each revision must fall between 1 and long.MaxValue minus 1. The offset must be finite
        // and between 0 and 1,000,000 mm inclusive.
        if (revision is <= 0 or >= long.MaxValue
            || request.Position is not { EdgeId: var edge } position
            || edge == Guid.Empty
            || !double.IsFinite(position.OffsetMm)
            || position.OffsetMm is < 0 or > 1_000_000
            || request.Change is not { ExpectedRevision: var carRevision, ExpectedFormationRevision: var formationRevision,
                CutId: { } cut }
            || carRevision is <= 0 or >= long.MaxValue
            || formationRevision is <= 0 or >= long.MaxValue
            || cut == Guid.Empty
            || !request.Change.Confirmed)
            return false;
        if (path == SetoutPath)
        {
            // A setout takes no pickup ids, 1 to 512 tail cars, and a finite cut length in the
            // range (0, 1,000,000].
            return request.Change is {
                PickupCarIds: null,
                TailCarCount: > 0 and <= 512,
                CutLengthMm: { } firstLength
            }
            && double.IsFinite(firstLength) && firstLength is > 0 and <= 1_000_000;
        }
        if (path == PickupPath)
        {
            if (request.Change.TailCarCount is not null)
                return false;
            // For a pickup the cut length is optional, but if it is given it must be in the same
            // range as for a setout.
            if (request.Change.CutLengthMm is { } cutLength
                && (!double.IsFinite(cutLength) || cutLength is <= 0 or > 1_000_000))
                return false;
            // Leaving out the id list is accepted. A list that is given must be non-default, hold
            // 1 to 512 ids, contain no empty Guid, and have no duplicates; for example, [a, b, a]
            // gives a Distinct count of 2 against a length of 3, so it is rejected.
            if (request.Change.PickupCarIds is not { } ids)
                return true;
            return !ids.IsDefault && ids.Length is > 0 and <= 512
                && ids.All(id => id != Guid.Empty) && ids.Distinct().Count() == ids.Length;
        }
        // Begin-coupling must leave all three path-specific change fields null.
        return path == BeginCouplingPath
            && request.Change is { TailCarCount: null, CutLengthMm: null, PickupCarIds: null };
    }
}
