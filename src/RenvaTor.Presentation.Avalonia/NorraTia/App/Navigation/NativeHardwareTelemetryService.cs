using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// The hardware telemetry the engineer cab reads, over what the backend already reports to the head: the
/// selected layout's hardware runtime (its connections, their phase and track power), the physical cab board
/// (which cab drives which train) and the physical control (the speed step and direction the command station
/// applied to each train).
/// </summary>
public sealed class NativeHardwareTelemetryService(
    IUserAccountClient account,
    ICurrentLayoutContext layout,
    IHardwareConnectionRuntime runtime,
    IThrottleService throttles) : IHardwareTelemetryService
{
    public async Task<HostHealthView> GetHealthAsync(CancellationToken cancellationToken = default)
    {
        var selected = layout.Current;
        if (selected is not null)
        {
            // The observation refreshes the runtime the account holds; its rows carry no names or power.
            await runtime.ObserveAsync(selected.LayoutId, cancellationToken).ConfigureAwait(false);
        }

        var held = (account as IHardwareRuntimeClient)?.CurrentHardwareRuntime;
        var connections = held is not null && held.LayoutId == selected?.LayoutId && !held.Connections.IsDefault
            ? held.Connections
            : [];
        var live = connections.Where(row => row.Phase is "Connected" or "Listening" && !row.TransportReleased).ToArray();
        var powered = connections.Where(row => row.TrackPowerOn is not null).ToArray();
        var station = live.FirstOrDefault() ?? connections.FirstOrDefault();
        return new HostHealthView(
            connections.IsEmpty ? HardwareLinkState.NoHardware
                : live.Length > 0 ? HardwareLinkState.Online : HardwareLinkState.Offline,
            station?.DisplayName ?? string.Empty,
            live.Length > 0,
            powered.Any(row => row.TrackPowerOn == true),
            // The runtime reports no slot pool of its own.
            BoundSlotCount: 0,
            SlotPoolSize: 0,
            DateTimeOffset.UtcNow,
            CommandStationState: station?.Phase,
            TrackPowerKnown: powered.Length > 0);
    }

    /// <summary>
    /// One row per cab assigned to a train, named by the train it drives (the cab matches its engine by name);
    /// speed and direction are known where the physical control reports that train.
    /// </summary>
    public async Task<IReadOnlyList<ThrottleStateView>> GetThrottlesAsync(CancellationToken cancellationToken = default)
    {
        ThrottleAssignmentBoardView board;
        try
        {
            board = await throttles.GetBoardAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (NativeCatalogUnavailableException unavailable)
        {
            throw new InvalidOperationException(unavailable.Message, unavailable);
        }

        var control = (account as IPhysicalControlClient)?.CurrentPhysicalControl;
        var trains = control is null || control.Trains.IsDefault ? [] : control.Trains;
        return board.Assignments.Select(row =>
        {
            var train = trains.FirstOrDefault(candidate => candidate.TrainId == row.TrainId);
            return new ThrottleStateView(
                row.VirtualAddress.ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.TrainName,
                train?.AppliedSpeedStep ?? 0,
                PhysicalControlProtocol.MaximumSpeedStep,
                train?.Forward ?? true,
                Mode: null,
                EmergencyStopActive: false,
                new Dictionary<int, bool>(),
                SpeedDirectionKnown: train is not null,
                EmergencyStopKnown: false,
                SourceConnectionId: row.SourceConnectionId);
        }).ToArray();
    }
}
