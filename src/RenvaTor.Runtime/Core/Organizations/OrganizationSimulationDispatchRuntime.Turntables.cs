using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationDispatchRuntime
{
	/// <summary>
	/// Writes one saved row per authored turntable, in node-id order, over the rows already in the
	/// state. Inherited rows for other node ids are kept ahead of the new ones.
	/// </summary>
	internal SavedOperationalState ApplyTurntables(SavedOperationalState state, DateTimeOffset now)
	{
		ArgumentNullException.ThrowIfNull(state);
		lock (gate)
		{
			var rows = Turntables().Values.OrderBy(row => row.NodeId).Select(row =>
			{
				// While moving, the target is saved unconfirmed; at rest the target or, failing it, the position.
				var moving = row.MovingAt(now);
				// A moving row saves its target only, and saves nothing if that target has no wire
				// value. A row at rest with neither target nor position is dropped.
				var wire = (moving ? row.Target : row.Target ?? row.Position) is { } track ? row.Wire(track) : null;
				// Confirmed is always the opposite of moving, so a restore can tell a rest
				// position from a mid-rotation target.
				return wire is not { } angle ? null : new SavedMovableDeviceState(row.NodeId.ToString("D"), angle, moving, !moving);
			}).OfType<SavedMovableDeviceState>().ToImmutableArray();
			// A default (uninitialised) array would throw on enumeration, so it is read as empty.
			var inherited = state.MovableDevices.IsDefault ? ImmutableArray<SavedMovableDeviceState>.Empty : state.MovableDevices;
			var merged = inherited.Where(row => !rows.Any(own => own.NodeId == row.NodeId));
			// This return happens before any copy is made, so when nothing is authored the caller
			// gets the very same instance back.
			if (rows.IsEmpty) return state; // Nothing authored: a byte-identical payload.
			var list = new List<SavedMovableDeviceState>();
			list.AddRange(merged);
			foreach (var row in rows) list.Add(row);
			// The array wraps the fresh copy without copying it again. Nothing else keeps a
			// reference to it.
			return state with { MovableDevices = ImmutableCollectionsMarshal.AsImmutableArray(list.ToArray()) };
		}
	}

	internal TurntableMoveOutcome MoveTurntable(Guid nodeId, int exit, DateTimeOffset now)
		=> MoveTurntable(nodeId, exit, track: null, now);

	/// <summary>
	/// Rotates the turntable to a named track or to the track aligned with an exit, from where
	/// it stands, taking real rotation time.
	/// </summary>
	internal TurntableMoveOutcome MoveTurntable(Guid nodeId, int? exit, int? track, DateTimeOffset now)
	{
		lock (gate)
		{
			if (retired) return TurntableMoveOutcome.Refused("simulation_dispatch_retired");
			Turntables();
			// A cell id is named; the simulated turntable is the object. Accepting both keeps
			// the player action and the automation rule on one state machine.
			if (turntableCells.TryGetValue(nodeId, out var owned)) nodeId = owned;
			// Unknown means the id was never declared. Unresolved means it was declared but has no
			// usable authored or exported map.
			if (!turntables!.TryGetValue(nodeId, out var turntable))
				return TurntableMoveOutcome.Refused(unresolvedTurntables.Contains(nodeId) ? TurntableUnresolved : TurntableUnknown);
			if (turntable.Position is not { } from) return TurntableMoveOutcome.Refused(TurntablePositionUnknown);
			int landing;
			if (track is { } named)
			{
				// Named tracks are zero-based and must be below Count.
				if (named < 0 || named >= turntable.Count) return TurntableMoveOutcome.Refused("turntable_track_outside");
				landing = named;
			}
			else
			{
				if (turntable.ExitMap is not { } map) return TurntableMoveOutcome.Refused(TurntableExitMapMissing);
				var alignment = map.FirstOrDefault(row => row.Exit == exit);
				if (alignment is null) return TurntableMoveOutcome.Refused(TurntableExitUnknown);
				// A negative track marks an exit that is listed but aligned with no track.
				if (alignment.Track < 0) return TurntableMoveOutcome.Refused(TurntableExitUnmapped);
				landing = alignment.Track;
			}

			// Turning to the spur already lined does nothing and books nothing.
			if (!turntable.MovingAt(now) && (turntable.Target ?? turntable.Position) == landing)
				return TurntableMoveOutcome.Stands(landing);

			// Planning starts from the current interpolated position, so a move that interrupts a
			// rotation continues from where the table is now.
			var turns = turntable.PositionAt(now);
			var plan = NativeTurntableMovementRules.Plan(turntable.Descriptor, turns, landing);
			if (plan.Refusal is { } turnRefusal) return TurntableMoveOutcome.Refused(turnRefusal);
			// The bookkeeping is capped so moves that are never forgotten cannot grow it without
			// limit. At the cap, further moves are refused.
			if (turntableMoves.Count >= 4096) return TurntableMoveOutcome.Refused("turntable_moves_capacity");
			turntable.Start(turns, landing, plan, now);
			var move = Guid.NewGuid();
			turntableMoves[move] = (nodeId, now);
			dirty = true;
			return new TurntableMoveOutcome(null, move, landing, plan.DurationMs);
		}
	}

	/// <summary>
	/// One rule step for a movable object, tick by tick: the first tick starts the rotation to the
	/// exit's or the named track and reports "running"; later ticks stay "running" while the move is
	/// live and report "committed" once it has landed.
	/// </summary>
	internal NativeAutomationRuleActionOutcome MoveTurntableStep(NativeAutomationRuleAction action, DateTimeOffset now)
	{
		if (action.RunningCorrelation is { } move)
		{
			var waiting = TurntableMoveWaiting(move, now);
			return waiting.Refusal is { } halted
				? new NativeAutomationRuleActionOutcome("refused", halted, null)
				: new NativeAutomationRuleActionOutcome(waiting.Running ? "running" : "committed", null, move);
		}
		// Exactly one of exit and track must be given. Both given or neither given is refused.
		if ((action.TurntableExit is null) == (action.TurntableTrack is null))
			return new NativeAutomationRuleActionOutcome("refused", TurntableExitMissing, null);
		var outcome = MoveTurntable(action.TargetId, action.TurntableExit, action.TurntableTrack, now);
		// An outcome with neither a refusal nor a move id means the table already stands at that
		// track.
		return outcome?.Refusal is { } refused ? new NativeAutomationRuleActionOutcome("refused", refused, null)
			: outcome?.MoveId is { } started ? new NativeAutomationRuleActionOutcome("running", null, started)
			: new NativeAutomationRuleActionOutcome("no-change", null, null);
	}

	/// <summary>
	/// MoveId-indexed bookkeeping the runner removes once a turntable move lands, so it cannot grow without bound
	/// over a long session. Unlike a train move it has no vehicle set to prune, so it needs this explicit hook.
	/// </summary>
	internal void ForgetTurntableMove(Guid moveId)
	{
		lock (gate) turntableMoves.Remove(moveId);
	}

	/// <summary>
	/// What a live turntable move must do this tick: keep yielding to the runner (still turning, or still
	/// inside the landing's reach window, which lags the mechanism), or resolve with the reason it was
	/// overtaken. Resolving forgets the move so the bookkeeping stays bounded.
	/// </summary>
	internal (bool Running, string? Refusal) TurntableMoveWaiting(Guid moveId, DateTimeOffset now)
	{
		lock (gate)
		{
			// An id that is missing, or was already resolved and removed, reports unknown, never
			// running.
			if (!turntableMoves.TryGetValue(moveId, out var move) || !Turntables().TryGetValue(move.Turntable, out var turntable)) return (false, TurntableMoveUnknown);
			if (turntable.MovingAt(now)) return (true, null);
			// Stopped, but the runner's reach window still names the turntable a mover until the list is ready.
			if (now < NativeTurntableMovementRules.ListReadyAt(move.StartedAt, turntable.StoppedAt)) return (true, null);
			turntableMoves.Remove(moveId);
			return (false, null);
		}
	}

	/// <summary>
	/// One row per authored simulated turntable, in node-id order: its position, its target and
	/// whether it is moving.
	/// </summary>
	internal ImmutableArray<SimulatedTurntableObservation> CaptureTurntables(DateTimeOffset now)
	{
		lock (gate)
			return Turntables().Values.OrderBy(row => row.NodeId).Select(row => new SimulatedTurntableObservation(
				row.NodeId,
				row.Position is null ? null : row.PositionAt(now),
				row.Target,
				row.MovingAt(now))).ToArray().ToImmutableArray();
	}

	/// <summary>
	/// The turntable facts rules read, one per authored turntable in node-id order: whether a
	/// position is known, whether the bridge stands at rest on a track, and that track.
	/// </summary>
	internal ImmutableArray<(Guid TurntableId, bool HasPosition, bool WithinTolerance, int? SlotIndex)> CaptureTurntableFacts(DateTimeOffset now)
	{
		lock (gate)
			return [.. Turntables().Values.OrderBy(row => row.NodeId).Select(row =>
			{
				var atRest = row.Position is not null && !row.MovingAt(now);
				return (row.NodeId, row.Position is not null, atRest, atRest ? row.Position : null);
			})];
	}

	void AdvanceTurntables(DateTimeOffset now)
	{
		// Before the lazy load has run there is nothing to snap, and this method does not force
		// the load.
		if (turntables is null) return;
		// Snap every finished rotation to its exact position.
		foreach (var arriving in turntables.Values.Where(row => row.Target is not null && !row.MovingAt(now))) { arriving.Arrive(); dirty = true; }
	}

	Dictionary<Guid, SimulatedTurntable> Turntables()
	{
		// The catalog is built once. Later changes to the definition or the restored rows have no
		// effect until the cache is cleared.
		if (turntables is not null) return turntables;
		var catalog = CurrentMovableCatalog.Compose(definition);
		var rows = new Dictionary<Guid, SimulatedTurntable>();
		unresolvedTurntables.Clear();
		turntableCells.Clear();
		foreach (var (id, device) in catalog.Devices)
		{
			// A cell is mapped even when its device is unresolved, so a cell id still resolves to
			// the device's id and gets the unresolved refusal.
			if (device.AuthorCellId is { } cell) turntableCells[cell] = id;
			if (device.Authored is not { } authored || device.Exported is null)
			{
				// A declared device with no usable authored map is not a park at all.
				unresolvedTurntables.Add(id);
				continue;
			}
			var descriptor = authored.Descriptor;
			// Inverts ModelToWire. If two tracks share a wire value, ToDictionary throws.
			var wireToModel = authored.ModelToWire.ToDictionary(row => row.Value, row => row.Key);
			// Resume from wherever the last save left the park.
			var restored = restoredTurntables.FirstOrDefault(row => row.NodeId == id.ToString("D"));
			// With no saved row, the descriptor's authored current index is used.
			var index = restored?.PositionIndex ?? descriptor.CurrentPositionIndex;
			// A park saved mid-rotation restores no track, and neither does an index that maps to no track in range.
			// The exported exit map replaces the descriptor's.
			rows.Add(id, new SimulatedTurntable(id, descriptor with { ExitMap = device.Exported.Device.ExitMap }, authored.ModelToWire, restored is not null && !restored.Confirmed || !wireToModel.TryGetValue(index, out var track) || track < 0 || track >= descriptor.Positions.Length ? null : track));
		}
		return turntables = rows;
	}

}
