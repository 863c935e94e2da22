/*
 * Accepts or rejects a whole cloud dispatch-plane report, with Valid checking identity, sequence,
 * schema, source and freshness, then the optional clock, then the seven state maps, then the
 * switch requests. Private helpers each test one shape of entry and short-circuit, so a single bad
 * entry rejects the report. Maps go through Bounded, which caps size and bans empty Guid keys.
 */
namespace RenvaTor.Runtime.Contracts;

public static class CloudDispatchPlaneValidation
{
	public static bool Valid(CloudDispatchPlaneReport? report)
	{
		if (report is null || report.SessionId == Guid.Empty ||
			report.LayoutId == Guid.Empty || report.StateSequence <= 0 ||
			report.SchemaVersion < 1 ||
			!CloudDispatchPlaneProtocol.IsSource(report.Source) ||
			report.FreshnessDeadlineUtc <= report.CreatedAtUtc)
		{
			return false;
		}

		// The clock time must be a UTC offset on a whole millisecond, so 10,001 ticks fails since
		// 10,001 % 10,000 = 1. The ratio must be finite, so NaN fails, and lie within 0 to 60
		// inclusive.
		if (report.Clock is { } clock && (clock.Time == DateTimeOffset.MinValue ||
			clock.Time.Offset != TimeSpan.Zero ||
			clock.Time.UtcTicks % TimeSpan.TicksPerMillisecond != 0 ||
			!float.IsFinite(clock.Ratio) || clock.Ratio is <0 or >60))
		{
			return false;
		}

		// All seven maps must be present; an unavailable physical report must keep every one empty.
		if (report.SignalAspects is null || report.TurnoutPositions is null ||
			report.TurnoutControlTypes is null || report.TurnoutPendingRequests is null ||
			report.BlockStates is null || report.SwitchRequests is null ||
			report.SensorStates is null ||
			(report.Source == CloudDispatchPlaneProtocol.SourcePhysicalUnavailable &&
			report.SignalAspects.Count + report.TurnoutPositions.Count +
			report.TurnoutControlTypes.Count + report.TurnoutPendingRequests.Count +
			report.BlockStates.Count + report.SwitchRequests.Count +
			report.SensorStates.Count != 0) ||
			!Words(report.SignalAspects) || !Words(report.TurnoutPositions) ||
			!Words(report.TurnoutControlTypes) ||
			!Bounded(report.TurnoutPendingRequests, value => value != Guid.Empty) ||
			!Bounded(report.BlockStates, Block) ||
			!Bounded(report.SensorStates,
				value => value is not null && (value.Known || !value.Active)))
			return false;
		return report.SwitchRequests.Count <= 1024 &&
			report.SwitchRequests.All(Request);
	}

	/// <summary>
	/// A block may not be both of unknown occupancy and occupied, and its occupying train Guid must
	/// be non-empty even when no name is given.
	/// </summary>
	private static bool Block(CloudDispatchBlockState block) =>
		block is not null && (block.OccupyingTrainName is null ||
			block.OccupyingTrainName.Length <= 200) &&
		block.OccupyingTrainId != Guid.Empty &&
		(!block.OccupancyUnknown || !block.IsOccupied) &&
		(block.TrainTag is null || Tag(block.TrainTag));

	/// <summary>
	/// Every field that is present must be a recognised value, and at least one must be present, so
	/// a tag with all four null fails.
	/// </summary>
	private static bool Tag(CloudDispatchTrainTag tag) =>
		(tag.TravelEnd is null || CloudDispatchPlaneProtocol.IsEnd(tag.TravelEnd)) &&
		(tag.FrontEnd is null || CloudDispatchPlaneProtocol.IsEnd(tag.FrontEnd)) &&
		(tag.Motion is null || TrainTagProtocol.IsMotion(tag.Motion)) &&
		(tag.Engines is null || TrainTagProtocol.IsEngines(tag.Engines)) &&
		(tag.TravelEnd ?? tag.FrontEnd ?? tag.Motion ?? tag.Engines) is not null;

	/// <summary>
	/// Unlike the other texts, RouteId may be empty but not null or over 64 characters.
	/// </summary>
	private static bool Request(CloudDispatchSwitchRequest request) =>
		request is not null && request.RequestId != Guid.Empty &&
		Text(request.NodeGuid) && Text(request.TargetPosition) && Text(request.State) &&
		Text(request.RequestedByRole) && request.RouteId is { Length: <=64 };

	private static bool Words(IReadOnlyDictionary<Guid, string> rows) =>
		Bounded(rows, Text);

	private static bool Text(string? value) =>
		value is { Length: >0 and <=64 };

	/// <summary>
	/// The size check runs before the per-entry scan, and an empty map passes.
	/// </summary>
	private static bool Bounded<TValue>(IReadOnlyDictionary<Guid, TValue> rows,
		Func<TValue, bool> valid) =>
		rows.Count <= 4096 &&
		rows.All(row => row.Key != Guid.Empty && valid(row.Value));
}
