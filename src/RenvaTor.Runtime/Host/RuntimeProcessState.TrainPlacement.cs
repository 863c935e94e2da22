/*
 * Serves train placement, train movement diagnosis and track-measurement listings by choosing, per
 * request, between the physical startup running the requested layout and the simulation session.
 * Reads copy the current runtime reference under accountGate and call it outside the lock. The
 * physical owner wins whenever its layout matches and the host is not stopping. Changing calls
 * first require a locally operating, authorized account whose snapshot still equals the caller's
 * expected one, then run inside owner.RunOrganizationOperationAsync, where the runtime and
 * organization are checked again. Expected failures come back as refusal results whose reason
 * strings pass through the protocol Reason mappers.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    private static readonly TimeSpan DriverUsageFlushEvery = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan DriverUsageSendEvery = TimeSpan.FromHours(1);
    /// <summary>
    /// Builds one page of a capture's block measurements. The totals count all blocks, blocks whose
    /// LengthMm is zero, and blocks matching the filter. The page holds at most 128 matched rows
    /// after skipping offset, so 300 blocks with 150 matches and offset 128 return 22 rows. The
    /// drain's pending, uploaded, reason and message are copied unchanged.
    /// </summary>
    private static TrackMeasurementsSnapshot ProjectTrackMeasurements(
        OrganizationTrackMeasurementCapture capture, int offset,
        string? filter, MeasurementDrain drain)
    {
        var source = capture.Measurements;
        // A null or empty filter matches every block; otherwise the case-insensitive substring can
        // hit the name or the id's text form, so a partial id also matches.
        bool Match(OrganizationTrackMeasurement row) =>
            string.IsNullOrEmpty(filter) ||
            row.BlockName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
            row.BlockId.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase);
        // Materialized once so the match count and the page come from the same sequence.
        var matched = source.Blocks.Where(Match).ToImmutableArray();
        return new TrackMeasurementsSnapshot(
            capture.MountId, source.OrganizationId, source.LayoutId,
            capture.CatalogRevision, source.DefinitionRevision, capture.LayoutName, source.Blocks.Length,
            source.Blocks.Count(row => row.LengthMm == 0), matched.Length, offset, filter,
            matched.Skip(offset).Take(128).Select(row => new TrackMeasurement(
                row.BlockId, row.BlockCellId, row.BlockName, row.LengthMm, row.Origin,
                row.AuthoredLengthMm, row.MeasuredAtUtc, row.MeasuredBy,
                row.MeasuredDevice, row.PendingLengthMm, row.PendingReason)).ToImmutableArray(),
            drain.Pending, drain.Uploaded, drain.Reason, drain.Message);
    }

    /// <summary>
    /// The listed measurement codes are returned as they are, and any other exception is reduced
    /// through FileFailure.
    /// </summary>
    private static string MeasurementFailure(Exception error) =>
        error.Message is "organization_layout_selection_changed" or "organization_definition_revision_conflict" or
            "organization_measurement_block_unknown" or "organization_measurement_batch_limit" or
            "organization_measurement_queue_limit" or "organization_measurement_inventory_limit" or "organization_measurement_design_invalid" or
            "organization_measurement_upload_invalid" ? error.Message : FileFailure(error);

    /// <summary>
    /// Unlinks a consist through the physical startup, then answers with a fresh movement diagnosis
    /// of the same train and layout instead of the raw unlink outcome.
    /// </summary>
    internal async Task<TrainMovementResult> UnlinkConsistAsync(OperatorAccountOwner owner,
        TrainMovementUnlinkRequest request, UserAccountSnapshot expected,
        CancellationToken cancellation)
    {
        var account = owner.Snapshot;
        // Requires local operation, an authorized organization and a non-empty user id, which
        // later becomes the acting identity.
        if (!UserAccountOperating.OperatesLocally(account) || account.AuthorizedOrganizationId is not { } organization ||
            account.UserId is not { } actor || actor == Guid.Empty) return MovementRefused("auth_required");
        // Refuses when the live account snapshot no longer equals the one the caller validated
        // against.
        if (account != expected) return MovementRefused("auth_account_changed");
        // The callback returns a reason string when it fails, and its outcome is read back from
        // operation.Success and operation.ErrorMessage.
        var operation = await owner.RunOrganizationOperationAsync(organization, async currentAccount =>
        {
            try
            {
                // Resolved again inside the operation, because the physical startup may have
                // stopped or switched layouts since the request arrived.
                var physical = FindPlacementOwner(request.LayoutId);
                if (physical is null) return "train_movement_runtime_unavailable";
                if (physical.Scope.OrganizationId != organization) return "organization_mount_changed";
                // The callback passed in lets the physical owner re-check the account during the
                // unlink: it yields null while the snapshot is still the operation's account, and
                // auth_account_changed otherwise.
                return await physical.UnlinkConsistAsync(request, actor, () => owner.Snapshot == currentAccount ? null : "auth_account_changed",
                    cancellation).ConfigureAwait(false);
            }
            catch (Exception error) when (IsFileFailure(error) || error is ArgumentException)
            { return PhysicalStartupReason(error.Message); }
        }, cancellation, account).ConfigureAwait(false);
        // With no message from the operation, train_movement_unavailable is the reason.
        if (!operation.Success) return MovementRefused(operation.ErrorMessage ?? "train_movement_unavailable");
        // The actor is passed as viewer, so the diagnosis is shaped for the user who made the
        // change.
        return DiagnoseTrainMovement(new TrainMovementRequest(request.LayoutId) { TrainId = request.TrainId }, actor);
    }
    /// <summary>
    /// Copies hardwareRuntime under the lock and reads it outside. A missing or already disposed
    /// owner gives an empty connection list instead of an error.
    /// </summary>
    private ImmutableArray<HardwareRuntimeConnection> MovementConnections()
    {
        NativeHardwareConnectionOwner? owner; lock (accountGate) owner = hardwareRuntime;
        if (owner is null) return [];
        try { return owner.Snapshot().Connections; } catch (ObjectDisposedException) { return []; }
    }
    /// <summary>
    /// Same pattern as MovementConnections, for the hardware's slot notices.
    /// </summary>
    private ImmutableArray<LayoutSlotNotice> MovementSlots()
    {
        NativeHardwareConnectionOwner? owner; lock (accountGate) owner = hardwareRuntime;
        if (owner is null) return [];
        try { return owner.CaptureSlotNotices(); } catch (ObjectDisposedException) { return []; }
    }
    /// <summary>
    /// Reasons are normalized by TrainMovementProtocol.Reason, and when that yields null the
    /// refusal says train_movement_unavailable.
    /// </summary>
    private static TrainMovementResult MovementRefused(string reason) => new(false, null, null, TrainMovementProtocol.Reason(reason) ?? "train_movement_unavailable");

    /// <summary>
    /// One train's movement diagnosis: from the physical startup of the requested layout when one
    /// runs, otherwise from the simulation session. Reading never commands anything.
    /// </summary>
    internal TrainMovementResult DiagnoseTrainMovement(TrainMovementRequest request, Guid? viewer)
    {
        try
        {
            // A request without TrainId is passed on as Guid.Empty; how that is treated is left to
            // the runtime's MovementInputs.
            var trainId = request.TrainId ?? Guid.Empty;
            var physical = FindPlacementOwner(request.LayoutId);
            string? failure;
            TrainMovementInputs? inputs;
            // The physical startup takes precedence; the simulation session is consulted only when
            // no physical owner runs this layout.
            if (physical is not null)
            {
                (failure, inputs) = physical.MovementInputs(trainId, viewer, MovementConnections());
            }
            else
            {
                OrganizationSimulationSession? session;
                lock (accountGate) session = simulation;
                if (session is null) return MovementRefused("train_movement_runtime_unavailable");
                (failure, inputs) = session.MovementInputs(request.LayoutId, trainId, viewer);
            }
            // Success needs both a null failure and non-null inputs, so a runtime returning
            // neither still refuses.
            if (failure is not null || inputs is null) return MovementRefused(failure ?? "train_movement_unavailable");
            return new TrainMovementResult(true, TrainMovementDiagnostician.Diagnose(inputs), null, null);
        }
        catch (Exception error) when (IsFileFailure(error) || error is ArgumentException or ObjectDisposedException)
        {
            // The exception message is offered as the reason and normalized like any other reason.
            return MovementRefused(error.Message);
        }
    }

    /// <summary>
    /// The layout's movement health: every train's diagnosis, with the hardware's slot notices and
    /// the roster of whichever runtime (physical first, then simulation) runs the layout.
    /// </summary>
    internal TrainMovementResult ObserveLayoutMovementHealth(TrainMovementRequest request, Guid? viewer)
    {
        try
        {
            var physical = FindPlacementOwner(request.LayoutId);
            if (physical is not null)
            {
                // The physical path has no failure result of its own, while the simulation path
                // below can refuse.
                var inputs = physical.MovementHealthInputs(viewer, MovementConnections());
                // The health view is stamped with the current UTC time and tagged with its runtime
                // kind. Slot notices always come from the hardware runtime, including on the
                // simulation path.
                return new TrainMovementResult(true, null, TrainMovementDiagnostician.Health(
                    "physical", request.LayoutId, DateTimeOffset.UtcNow, inputs, MovementSlots(),
                    physical.MovementRoster), null);
            }
            OrganizationSimulationSession? session;
            lock (accountGate) session = simulation;
            if (session is null) return MovementRefused("train_movement_runtime_unavailable");
            var (failure, simulated) = session.MovementHealthInputs(request.LayoutId, viewer);
            if (failure is not null) return MovementRefused(failure);
            return new TrainMovementResult(true, null, TrainMovementDiagnostician.Health(
                "simulation", request.LayoutId, DateTimeOffset.UtcNow, simulated, MovementSlots(),
                session.MovementRoster), null);
        }
        catch (Exception error) when (IsFileFailure(error) || error is ArgumentException or ObjectDisposedException)
        {
            return MovementRefused(error.Message);
        }
    }

    /// <summary>
    /// Read-only placement board for one block. It performs no account check, unlike
    /// ChangeTrainPlacementAsync.
    /// </summary>
    internal TrainPlacementResult ObserveTrainPlacement(TrainPlacementRequest request)
    {
        try
        {
            var physical = FindPlacementOwner(request.LayoutId);
            if (physical is not null) return PhysicalBoard(physical, request.BlockNodeId);
            OrganizationSimulationSession? session;
            lock (accountGate) session = simulation;
            if (session is null) return Refused(PlacementRuntimeUnavailable);
            var (reason, board) = session.PlacementBoard(request.LayoutId, request.BlockNodeId);
            // A board is reported only when the session gives no reason and a non-null board.
            return reason is null && board is not null ? new(true, board, null) : Refused(reason);
        }
        catch (Exception error) when (IsFileFailure(error) || error is ArgumentException)
        {
            return Refused(error.Message);
        }
    }

    /// <summary>
    /// The path chooses the action: assign places the train, turn re-places it facing the other
    /// way, and any other path removes it. The detailed result is kept outside the callback so a
    /// refusal subject survives the operation wrapper, which carries only a message.
    /// </summary>
    internal async Task<TrainPlacementResult> ChangeTrainPlacementAsync(
        OperatorAccountOwner owner, TrainPlacementRequest request, string path,
        UserAccountSnapshot expected, CancellationToken cancellation)
    {
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account) || account.AuthorizedOrganizationId is not { } organization ||
            account.UserId is not { } actor || actor == Guid.Empty) return Refused("auth_required");
        if (account != expected) return Refused("auth_account_changed");
        TrainPlacementResult? result = null;
        var operation = await owner.RunOrganizationOperationAsync(
            organization,
            async currentAccount =>
            {
                try
                {
                    var physical = FindPlacementOwner(request.LayoutId);
                    if (physical is not null)
                    {
                        // A physical startup for another organization refuses instead of falling
                        // through to the simulation session.
                        if (physical.Scope.OrganizationId != organization) return "organization_mount_changed";
                        result = await ChangePhysicalPlacementAsync(physical, request, path, actor, cancellation)
                            .ConfigureAwait(false);
                        return result.ErrorMessage;
                    }
                    OrganizationSimulationSession? session;
                    lock (accountGate)
                    {
                        session = simulation;
                        // The session check and the account comparison run under the same lock, so
                        // a session started for a different account snapshot is refused.
                        if (session is not null && currentAccount != simulationAccount) return "simulation_session_changed";
                    }
                    if (session is null)
                    {
                        result = Refused(PlacementRuntimeUnavailable);
                        return result.ErrorMessage;
                    }
                    // TrainId is dereferenced with no null check, so callers must supply it for
                    // every path.
                    var (otherReason, otherBoard) = path switch
                    {
                        "/api/v1/operate/train-placement/assign" => await session.PlaceOnBlockAsync(
                            request.LayoutId, request.BlockNodeId, request.TrainId!.Value, request.FacingTowardBlockEnd,
                            false, request.FacingEdgeId).ConfigureAwait(false),
                        "/api/v1/operate/train-placement/turn" => await session.PlaceOnBlockAsync(
                            request.LayoutId, request.BlockNodeId, request.TrainId!.Value, request.FacingTowardBlockEnd,
                            true, request.FacingEdgeId).ConfigureAwait(false),
                        _ => session.RemoveFromBlock(request.LayoutId, request.BlockNodeId, request.TrainId!.Value)
                    };
                    result = otherReason is null && otherBoard is not null ? new(true, otherBoard, null) : Refused(otherReason);
                    return result.ErrorMessage;
                }
                catch (TrainPlacementRefusedException refused)
                {
                    // The refusal subject is sanitized by Subject before it is returned.
                    result = Refused(refused.Refusal.Reason) with { RefusalSubject = Subject(refused.Refusal.Subject) };
                    return result.ErrorMessage;
                }
                catch (Exception error) when (IsFileFailure(error) || error is ArgumentException)
                { return TrainPlacementProtocol.Reason(error.Message); }
            }, cancellation, account).ConfigureAwait(false);
        // When the operation failed with exactly this result's message, the stored result is
        // returned so its RefusalSubject is kept. A callback that returned from its exception
        // handler leaves result null, and the fallback below builds a plain refusal.
        if (!operation.Success && result is not null && !result.Success && operation.ErrorMessage == result.ErrorMessage) return result;
        // Success needs both a successful operation and a stored result; otherwise the reason is
        // the operation's message, then the result's, then train_placement_unavailable.
        return operation.Success && result is not null
            ? result
            : Refused(operation.ErrorMessage ?? result?.ErrorMessage ?? "train_placement_unavailable");
    }

    /// <summary>
    /// Checks the block, then requires the train to already occupy it for every path except assign.
    /// It then removes the train, or places it with a computed head block and occupied set, and
    /// returns the refreshed board.
    /// </summary>
    private async Task<TrainPlacementResult> ChangePhysicalPlacementAsync(
        NativePhysicalStartupOwner owner, TrainPlacementRequest request, string path,
        Guid actor, CancellationToken cancellation)
    {
        var snapshot = owner.Snapshot();
        var blockRefusal = PlacementBlockRefusal(snapshot.Definition, request.BlockNodeId);
        if (blockRefusal is not null) return Refused(blockRefusal);
        var trainId = request.TrainId!.Value;
        var placement = snapshot.World.Trains.GetValueOrDefault(trainId)?.Placement;
        // A train without any placement also fails this check, so only assign can put an unplaced
        // train on the layout.
        if (path != "/api/v1/operate/train-placement/assign" &&
            placement?.OccupiedBlockIds.Contains(request.BlockNodeId) != true) return Refused("train_not_in_block");
        try
        {
            if (path == "/api/v1/operate/train-placement/remove")
                await owner.RemoveTrainPlacementAsync(trainId, request.BlockNodeId, actor, cancellation)
                    .ConfigureAwait(false);
            else
            {
                // Turn keeps the head at the train's current block, while assign moves the head to
                // the requested block.
                var headBlock = path == "/api/v1/operate/train-placement/turn"
                    ? placement!.CurrentBlockId : request.BlockNodeId;
                // A facing edge is accepted only when the head block is the requested block, so a
                // turn requested from a tail block with FacingEdgeId is refused.
                if (request.FacingEdgeId is not null && headBlock != request.BlockNodeId)
                    return Refused("placement_facing_edge_not_head_block");
                var facingRefusal = BlockEndDirections.FacingRefusal(
                    snapshot.Definition, headBlock, request.FacingEdgeId, request.FacingTowardBlockEnd);
                if (facingRefusal is not null) return Refused(facingRefusal);
                // Turn keeps the occupied blocks. Assign with ReleasePreviousBlocks occupies only
                // the requested block; otherwise it adds it, so A,B plus C gives A,B,C, and B
                // again stays A,B after Distinct.
                var occupied = path == "/api/v1/operate/train-placement/turn"
                    ? placement!.OccupiedBlockIds
                    : request.ReleasePreviousBlocks
                        ? ImmutableArray.Create(request.BlockNodeId)
                        : (placement?.OccupiedBlockIds ?? []).Add(request.BlockNodeId).Distinct().ToImmutableArray();
                var block = path == "/api/v1/operate/train-placement/turn" ? placement!.CurrentBlockId : request.BlockNodeId;
                // Keeps the head block inside the occupied set in every case.
                if (!occupied.Contains(block)) occupied = occupied.Add(block);
                // Turn keeps the previous ForwardCommanded flag; assign always sets it to true.
                await owner.PlaceTrainAsync(trainId, block, occupied,
                    request.FacingTowardBlockEnd ? TrainFacingOrientation.TowardBlockEnd
                        : TrainFacingOrientation.TowardBlockStart,
                    path == "/api/v1/operate/train-placement/turn" ? placement!.ForwardCommanded : true, actor,
                    cancellation).ConfigureAwait(false);
            }
        }
        catch (TrainPlacementRefusedException refused)
        { return Refused(refused.Refusal.Reason) with { RefusalSubject = Subject(refused.Refusal.Subject) }; }
        catch (Exception error) when (IsFileFailure(error) || error is ArgumentException)
        { return Refused(error.Message); }
        // Only reached after a successful remove or place, and returns the board as it is after
        // the change.
        return PhysicalBoard(owner, request.BlockNodeId);
    }

    /// <summary>
    /// Builds the physical board for one block from a single owner snapshot. It lists up to 500
    /// consists sorted case-insensitively by name and then by id, each with its head block,
    /// occupied blocks, facing, and whether the train is not moving.
    /// </summary>
    private static TrainPlacementResult PhysicalBoard(NativePhysicalStartupOwner owner, Guid blockNodeId)
    {
        var snapshot = owner.Snapshot();
        var definition = snapshot.Definition;
        var blockRefusal = PlacementBlockRefusal(definition, blockNodeId);
        if (blockRefusal is not null) return Refused(blockRefusal);
        // Names are looked up by node id; unknown ids and names clipped to null show as Block.
        var names = definition.Nodes.ToDictionary(row => row.Id, row => row.Name);
        var trains = snapshot.World.Consists.Values.OrderBy(row => row.Binding.Definition.Name,
                StringComparer.OrdinalIgnoreCase).ThenBy(row => row.Binding.Definition.TrainId).Take(500)
            .Select(row =>
            {
                // An unplaced train reports an empty head name, no occupied blocks and a facing
                // toward the block end.
                var train = row.Binding.Definition;
                var placement = snapshot.World.Trains.GetValueOrDefault(train.TrainId)?.Placement;
                var occupied = placement?.OccupiedBlockIds ?? ImmutableArray<Guid>.Empty;
                return new TrainPlacementTrainRow(
                    train.TrainId, ClipPhysicalName(train.Name) ?? "Train",
                    placement?.CurrentBlockId,
                    placement is null ? "" : ClipPhysicalName(names.GetValueOrDefault(placement.CurrentBlockId)) ?? "Block",
                    [.. occupied.Select(id => new TrainPlacementBlockRow(
                        id, ClipPhysicalName(names.GetValueOrDefault(id)) ?? "Block"))],
                    placement is null || placement.Facing == TrainFacingOrientation.TowardBlockEnd,
                    !owner.PlacementFacts(train.TrainId).Moving);
            }).ToImmutableArray();
        // Grouped by train id so that several consists bound to one train give a single name,
        // taken from the first.
        var adopted = snapshot.World.Consists.Values.Select(row => row.Binding.Definition).GroupBy(train => train.TrainId)
            .ToDictionary(group => group.Key, group => ClipPhysicalName(group.First().Name) ?? "Train");
        // BlockDetectorReadsClear is null unless the block has an occupancy entry whose state is
        // known.
        return new TrainPlacementResult(true, new TrainPlacementBoardSnapshot(
            snapshot.Scope.LayoutId, "physical", blockNodeId,
            ClipPhysicalName(names.GetValueOrDefault(blockNodeId)) ?? "Block",
            trains) { BlockEnds = BlockEndDirections.Project(definition, blockNodeId),
            StartingPositions = TrainStartingPositionResolver.ForBlock(definition, blockNodeId, "physical", candidate => adopted.GetValueOrDefault(candidate) ?? "Train"),
            BlockDetectorReadsClear = snapshot.World.Blocks.TryGetValue(blockNodeId, out var occupancy) && occupancy.Known ? occupancy.DetectorReadsClear : null }, null);
    }

    /// <summary>
    /// Checks run in order: empty id, then not a layout node, then a node that is not a block.
    /// </summary>
    private static string? PlacementBlockRefusal(LayoutRuntimeDefinition definition, Guid blockNodeId)
    {
        if (blockNodeId == Guid.Empty) return "block_node_id_required";
        if (definition.Nodes.All(row => row.Id != blockNodeId)) return "block_not_found";
        return definition.Blocks.Any(row => row.BlockId == blockNodeId) ? null : "node_is_not_block";
    }

    /// <summary>
    /// Returns the physical owner only when one exists, the host is not stopping and it runs
    /// exactly this layout; otherwise callers fall back to simulation.
    /// </summary>
    private NativePhysicalStartupOwner? FindPlacementOwner(Guid layoutId)
    {
        NativePhysicalStartupOwner? owner;
        lock (accountGate) owner = physicalStartup;
        return owner is not null && !stopping && owner.Scope.LayoutId == layoutId ? owner : null;
    }

    /// <summary>
    /// Keeps at most 240 characters and turns anything other than letters, digits, space,
    /// underscore and hyphen into an underscore, so Train #7/A becomes Train _7_A.
    /// </summary>
    private static string? Subject(string? subject) =>
        subject is null ? null : new string(subject.Take(240).Select(ch =>
            char.IsLetterOrDigit(ch) || ch is ' ' or '_' or '-' ? ch : '_').ToArray());

    /// <summary>
    /// Unknown or null reasons become train_placement_unavailable.
    /// </summary>
    private static TrainPlacementResult Refused(string? reason) =>
        new(false, null, TrainPlacementProtocol.Reason(reason) ?? "train_placement_unavailable");

    /// <summary>
    /// A read that throws before returning its task gives a faulted task, so callers see
    /// synchronous and asynchronous failures the same way.
    /// </summary>
    internal static Task RunRead(Func<Task> read)
    {
        try { return read(); }
        catch (Exception error) { return Task.FromException(error); }
    }

    /// <summary>
    /// A null reason means recording is active, a cloud that is not configured means unavailable,
    /// and any other reason means failed.
    /// </summary>
    internal static string RecordingState(string? reason) => reason switch
    {
        null => "recording",
        "account_cloud_not_configured" => "recording_unavailable",
        _ => "recording_failed"
    };

    /// <summary>
    /// Blanks the mode, port, baud rate and connection string while keeping every other field.
    /// </summary>
    internal static HardwareConnectionSettings RedactConnectionSettings(HardwareConnectionSettings row) =>
        row with { Mode = "", Port = "", BaudRate = 0, ConnectionString = "" };

    /// <summary>
    /// Cuts values longer than 128 characters down to their first 128.
    /// </summary>
    internal static string ClipText(string value) =>
        value.Length > 128 ? value.Substring(0, 128) : value;

    internal static InterlockingRouteDefinitionResult RouteDefinitionRefused(string reason) =>
        new(false, null, reason);

    /// <summary>
    /// Replaces the whole report under capabilityGate; without a new time, the previous report's
    /// timestamp is kept.
    /// </summary>
    private void RecordNodeCapabilityOutcome(string state, string? reason, DateTimeOffset? reported = null)
    {
        lock (capabilityGate)
            capabilityReport = new NodeCapabilityReportState(state, reason, reported ?? capabilityReport.ReportedAtUtc);
    }

    /// <summary>
    /// Mutable holder for a braking capture and its speed profiles; both start as null.
    /// </summary>
    private sealed class BrakingCaptureOutput
    {
        internal BrakingCaptureSnapshot? Capture;
        internal LocomotiveSpeedProfilesSnapshot? Profiles;
    }

    internal sealed partial record MeasurementDrain(
        int Uploaded, int Refused, int Pending, string? Reason, string? Message, bool AccountChanged = false);
}
