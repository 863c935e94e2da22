using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// The yardmaster's yard over the running simulation session's operations, as the yardmaster commands
/// (create, claim, plan, ready, release, accept) leave them: each yardmaster job's train stands on a track of
/// its own, holding the cars it has against the cars its target asks for. A session of another layout, or one
/// with no yardmaster job, names no yard.
/// </summary>
public sealed class NativeYardmasterCatalog(ISimulationSessionClient simulation) : IYardmasterCatalog
{
    private const string Operation = "simulation.yardmaster";

    public async Task<YardSnapshot> GetYardAsync(
        Guid layoutId,
        Guid? yardLocationId = null,
        CancellationToken cancellationToken = default)
    {
        if (await ReadAsync(layoutId, cancellationToken).ConfigureAwait(false) is not { } session)
        {
            return YardSnapshot.NoYard();
        }

        var jobs = session.Operations!.YardmasterJobs;
        var tracks = jobs.Select(job => Track(session, job)).ToArray();
        var capacity = tracks.Sum(track => track.Capacity);
        var current = tracks.Sum(track => track.CurrentCars);
        // A car the target asks for that the train does not have yet still has to be classified onto it.
        var toClassify = jobs.Sum(job => Cars(job.TargetEquipment)
            .Count(car => Cars(job.ActualEquipment).All(had => had.RollingStockId != car.RollingStockId)));
        var inbound = jobs.Where(job => !job.AtOrigin).Select(job => new YardTrain(TrainName(session, job))).ToArray();
        var outbound = jobs.Where(job => job.ReadyForHandoff).Select(job => new YardTrain(TrainName(session, job))).ToArray();
        return new YardSnapshot(
            new YardOverview(
                session.SessionId,
                session.LayoutName,
                "Yardmaster jobs",
                tracks.Length,
                Percent(current, capacity),
                current,
                capacity,
                tracks.Count(track => track.UtilizationPercent >= 90m),
                toClassify,
                inbound.Length,
                outbound.Length),
            tracks.Select(track => new YardTrackOccupancy(track.TrackId, track.TrackName)).ToArray(),
            tracks.SelectMany(track => track.Cars).ToArray(),
            jobs.Where(job => !job.TargetMatches).Select(job => new YardClassificationCut(TrainName(session, job))).ToArray(),
            new YardInboundOutbound(inbound, outbound));
    }

    public async Task<YardTrackDetail> GetTrackDetailAsync(
        Guid layoutId,
        Guid trackId,
        CancellationToken cancellationToken = default)
    {
        var session = await ReadAsync(layoutId, cancellationToken).ConfigureAwait(false);
        var job = session?.Operations!.YardmasterJobs.FirstOrDefault(row => row.YardmasterJobId == trackId)
            ?? throw new NativeCatalogUnavailableException(Operation, "yard_track_not_found");
        return Track(session!, job);
    }

    /// <summary>The running session of this layout with its yardmaster jobs, or null when it names no yard
    /// (no layout is open, or its session has no yardmaster job).</summary>
    private async Task<SimulationSessionSnapshot?> ReadAsync(Guid layoutId, CancellationToken cancellationToken)
    {
        if (layoutId == Guid.Empty)
        {
            return null;
        }

        var result = await simulation.GetSimulationSessionAsync(cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new NativeCatalogUnavailableException(Operation, result.ErrorMessage);
        }

        return result.Session is { Operations.YardmasterJobs.IsDefaultOrEmpty: false } session && session.LayoutId == layoutId
            ? session
            : null;
    }

    private static YardTrackDetail Track(SimulationSessionSnapshot session, SimulationYardmasterJobObservation job)
    {
        var name = TrainName(session, job);
        var capacity = Cars(job.TargetEquipment).Count();
        var cars = Cars(job.ActualEquipment).Select(_ => new YardCar(name)).ToArray();
        var accepted = job.Plan.Build?.Limits.AllowedCarTypes is { IsDefault: false } types ? types : [];
        return new YardTrackDetail(
            job.YardmasterJobId,
            name,
            job.Stage,
            capacity,
            cars.Length,
            Math.Max(0, capacity - cars.Length),
            Percent(cars.Length, capacity),
            job.ActualLengthMm > 0 ? Math.Round((decimal)job.ActualLengthMm / 304.8m, 1) : null,
            accepted,
            cars);
    }

    private static IEnumerable<SimulationConductorEquipment> Cars(System.Collections.Immutable.ImmutableArray<SimulationConductorEquipment> equipment) =>
        equipment.IsDefault ? [] : equipment.Where(row => !row.IsLocomotive);

    private static string TrainName(SimulationSessionSnapshot session, SimulationYardmasterJobObservation job) =>
        session.Trains.IsDefault ? "Train" : session.Trains.FirstOrDefault(train => train.TrainId == job.TrainId)?.Name ?? "Train";

    private static decimal Percent(int part, int whole) => whole == 0 ? 0m : Math.Round(100m * part / whole, 1);
}
