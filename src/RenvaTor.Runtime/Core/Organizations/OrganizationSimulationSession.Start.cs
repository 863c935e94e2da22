/*
 * Validates a start request, builds a simulation session from a layout capture's saved state, and
 * starts it. Start checks the arguments and the recovery choice against what the capture offers,
 * and that choice decides whether the constructor restores the saved state or starts fresh. The
 * constructor parses the stored operational data into one JSON object and reads each retained
 * section from it. It decodes the runtime record, dispatch, schedules, operating-session and
 * movement state, each checked against the layout id, and hands the engine its sections. It then
 * derives placement edges, loads lap counters from the engine's trains and creates the scheduler
 * with this session as its tick program.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationSession
{
    /// <summary>
    /// The operational-data members this session restores from and writes back on save.
    /// </summary>
    private static readonly string[] SessionDataKeys =
    [
        "nativeSimulationMovement", "nativeSimulationDispatch", "nativeSimulationSchedules", "nativeOperatingSession",
        "nativeFormation", "nativeFreight", "nativeIndustry", "nativeInspection", "nativeMechanic", "nativeTrackWork",
        "nativeUsage", NativeCompositionState.SimulationKey, "nativeLapCounters",
    ];

    /// <summary>
    /// Builds and starts a simulation session on the mounted files' layout capture. The saved state
    /// is restored when it still fits the current definition; when it does not, the caller must
    /// name the recovery choice the capture offers, and the session then starts fresh, without the
    /// earlier session's state.
    /// </summary>
    internal static OrganizationSimulationSession Start(
        OrganizationRuntimeLayoutCapture input,
        OrganizationFileOwner files,
        SessionAuthority authority,
        Guid operatorId,
        string profile,
        OrganizationSimulationRecoveryChoice? recoveryChoice,
        Func<bool> scopeCurrent,
        Func<DesktopTrainSyncCapture, CancellationToken, Task> saveDesktopTrains,
        TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(scopeCurrent);
        ArgumentNullException.ThrowIfNull(saveDesktopTrains);
        // Profile names must match exactly, including case, and an empty operator id is refused.
        if (operatorId == Guid.Empty || profile is not ("Arcade" or "OperatingSession"))
            throw new InvalidDataException("simulation_start_request_invalid");
        var offered = OrganizationSimulationRecovery.Inspect(input);
        // A choice is accepted only when it equals the offered one. If nothing is offered, any
        // choice compares unequal and throws "simulation_recovery_changed", so a fresh start
        // always follows an actual offer.
        if (offered is not null && recoveryChoice is null)
            throw new InvalidDataException("simulation_recovery_required");
        if (recoveryChoice is not null && recoveryChoice != offered)
            throw new InvalidDataException("simulation_recovery_changed");
        var session = new OrganizationSimulationSession(input, files, authority, operatorId, profile,
            recoveryChoice is not null, scopeCurrent, saveDesktopTrains, time ?? TimeProvider.System);
        // Construction and starting are separate steps, so the session is returned already
        // started.
        session.Start();
        return session;
    }

    private OrganizationSimulationSession(
        OrganizationRuntimeLayoutCapture input,
        OrganizationFileOwner files,
        SessionAuthority authority,
        Guid operatorId,
        string profile,
        bool fresh,
        Func<bool> scopeCurrent,
        Func<DesktopTrainSyncCapture, CancellationToken, Task> saveDesktopTrains,
        TimeProvider time)
    {
        var layoutId = input.Definition.LayoutId;
        this.input = input;
        this.files = files;
        this.authority = authority;
        this.operatorId = operatorId;
        this.profile = profile;
        this.scopeCurrent = scopeCurrent;
        this.saveDesktopTrains = saveDesktopTrains;
        this.time = time;
        // The null-forgiving operator only silences the compiler; a null trace still reaches the
        // next line and yields owner 0.
        diagnostic = RuntimeBoundaryTrace.Current!;
        diagnosticOwner = diagnostic?.NewOwner() ?? 0;
        lifecycle = new SemaphoreSlim(1, 1);
        sessionId = Guid.NewGuid();
        requestId = Guid.NewGuid();
        gameplayId = Guid.NewGuid();
        createdAt = Now();
        // Without saved state the revision starts at 0 and the data starts as an empty object.
        savedRevision = input.State?.Revision ?? 0;
        // JSON that parses to anything but an object, such as an array or a literal null, throws
        // "simulation_state_invalid".
        operationalData = JsonNode.Parse(input.State?.OperationalDataJson ?? "{}") as JsonObject
            ?? throw new InvalidDataException("simulation_state_invalid");
        // A fresh start keeps the layout's other operational data (the episode among it) but none
        // of the earlier session's own state.
        if (fresh)
            foreach (var key in SessionDataKeys)
                operationalData.Remove(key);
        // This is null on a fresh start or when no runtime record was saved.
        historicalState = fresh || input.State?.RuntimeState is not { } record
            ? null
            : SavedOperationalStateCodec.DecodeRecord(record, layoutId);
        // With no historical state there are no carried locks.
        carriedBlockEndLocks = historicalState?.BlockEndLocks ?? [];
        // On a fresh start these sections were removed above, so dispatch, schedules and
        // operations all read as absent.
        historicalDispatch = Section("nativeSimulationDispatch") is { } dispatchJson
            ? OrganizationSimulationDispatchRuntime.ReadRetainedState(dispatchJson, input.Definition)
            : null;
        historicalSchedules = Section("nativeSimulationSchedules") is { } schedulesJson
            ? OrganizationSimulationScheduleStateReader.Read(schedulesJson, layoutId)
            : null;
        // Operating-session state is read only under the OperatingSession profile; under Arcade it
        // is ignored even if stored.
        historicalOperations = profile == "OperatingSession" && Section("nativeOperatingSession") is { } operationsJson
            ? OrganizationOperatingSessionStateReader.Read(operationsJson, layoutId)
            : null;
        NativeSimulationMovementCheckpoint? movement = null;
        if (Section("nativeSimulationMovement") is { } movementJson)
        {
            // A JSON error, a null result and a layout mismatch all raise the same message.
            try { movement = JsonSerializer.Deserialize<NativeSimulationMovementCheckpoint>(movementJson, AccountProtocol.Json); }
            catch (JsonException) { throw new InvalidDataException("simulation_movement_state_invalid"); }
            if (movement is null || movement.LayoutId != layoutId)
                throw new InvalidDataException("simulation_movement_state_invalid");
        }
        // The engine reads the operating time from the session clock once it runs; before that,
        // the saved fast-clock time stands in.
        engine = new OrganizationSimulationTrainEngine(
            input.Definition,
            historicalState,
            movement,
            null,
            Section("nativeFormation") is { } formation ? NativeSimulationFormationState.Read(formation, layoutId) : null,
            Section("nativeFreight") is { } freight ? NativeSimulationFreightState.Read(freight, layoutId) : null,
            Section("nativeIndustry") is { } industry ? NativeSimulationIndustryState.Read(industry, layoutId) : null,
            Section("nativeInspection") is { } inspection ? NativeSimulationInspectionState.Read(inspection, layoutId) : null,
            Section("nativeMechanic") is { } mechanic ? NativeSimulationMechanicState.Read(mechanic, layoutId) : null,
            Section("nativeUsage") is { } usage ? NativeSimulationUsageState.Read(usage, layoutId) : null,
            Section("nativeTrackWork") is { } trackWork ? NativeSimulationTrackWorkState.Read(trackWork, layoutId) : null,
            input,
            () => clock?.Capture(false).Time ?? historicalState?.FastClockTime ?? createdAt,
            time,
            NativeCompositionState.ReadField(operationalData, NativeCompositionState.SimulationKey, layoutId));
        // Only measured edges are kept. They are sorted by id so the list order is stable, and
        // each is labelled as in "Yard to Main".
        placementEdges = [.. input.Definition.Edges
            .Where(edge => edge.IsMeasured)
            .OrderBy(edge => edge.Id)
            .Select(edge => new SimulationPlacementEdge(edge.Id, EdgeLabel(NodeName(edge.SourceNodeId) + " to " + NodeName(edge.TargetNodeId)),
                edge.LengthMm, edge.IsBidirectional))];
        // This must follow the engine's creation, because ReadLaps takes the known trains from an
        // engine capture.
        laps = ReadLaps();
        scheduler = new FixedStepSimulationScheduler(this, 10, 0, 2048, time, diagnostic);

        // A member stored as JSON null counts as absent. A present one is returned as JSON text
        // written with AccountProtocol.Json.
        string? Section(string key) =>
            operationalData.TryGetPropertyValue(key, out var node) && node is not null
                ? node.ToJsonString(AccountProtocol.Json)
                : null;
        // An id with no matching node is shown as its Guid in "D" format. Where ids repeat, the
        // first node's name is used.
        string NodeName(Guid id) => input.Definition.Nodes.FirstOrDefault(node => node.Id == id)?.Name ?? id.ToString("D");
    }
}
