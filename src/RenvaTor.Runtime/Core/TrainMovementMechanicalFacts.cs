/*
 * Immutable records that carry facts about a train's movement: the connection and track power
 * state, a probe with a reason and optional block, signal, train and stopping details, rule
 * identities, rule work limits and coupling partners. TrainMovementRuleWorkLimitFact.From copies
 * each native rule work limit into a fact. It then maps each signal to the first limit that
 * targets either the signal or its parent.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record TrainMovementConnectionFact(
	Guid ConnectionId,
	string Name,
	string Phase,
	string Reason,
	bool? TrackPowerOn,
	bool CanSwitchTrackPower)
{
	internal bool Idle { get; init; }
}

internal sealed record TrainMovementProbe(string Reason)
{
	/// <summary>
	/// Defaults to true unless an initializer sets it.
	/// </summary>
	internal bool Immediate { get; init; } = true;
	internal Guid? BlockId { get; init; }
	internal Guid? SignalId { get; init; }
	internal Guid? OtherTrainId { get; init; }
	internal Guid? CallOnSignalId { get; init; }
	/// <summary>
	/// For a stop found ahead: the stopping distance the train needed, the clear distance up to
	/// the stop, and whether the stopping distance was known.
	/// </summary>
	internal double StoppingAllowanceMm { get; init; }
	internal double Distance { get; init; }
	internal bool StoppingKnown { get; init; }
}

internal sealed record TrainMovementRuleFact(string Number, string Name);

internal sealed record TrainMovementRuleWorkLimitFact(string RuleName, int Work, long? WorldNodes)
{
	internal static (ImmutableArray<TrainMovementRuleWorkLimitFact> Facts,
		IReadOnlyDictionary<Guid, TrainMovementRuleWorkLimitFact> BySignal)
		From(
			IEnumerable<NativeAutomationRuleWorkLimit> limits,
			IEnumerable<(Guid? Parent, Guid Child)> signals)
	{
		ArgumentNullException.ThrowIfNull(limits);
		ArgumentNullException.ThrowIfNull(signals);
		NativeAutomationRuleWorkLimit[] rows = limits.ToArray();
		// With no limits, the method returns at once and never enumerates the signals.
		if (rows.Length == 0)
		{
			return ([],
				ImmutableDictionary<Guid, TrainMovementRuleWorkLimitFact>.Empty);
		}
		ImmutableArray<TrainMovementRuleWorkLimitFact> facts =
			rows.Select(row => new TrainMovementRuleWorkLimitFact(
				row.RuleName,
				row.Work,
				row.WorldNodes)).ToImmutableArray();
		var bySignal = new Dictionary<Guid, TrainMovementRuleWorkLimitFact>();
		foreach ((Guid? parent, Guid child) in signals)
		{
			// Rows are checked in input order, so the first match wins. For example, with rows
			// [parent limit, signal limit], a signal maps to the parent limit. Signals that match
			// no row get no entry.
			for (int index = 0; index < rows.Length; index++)
			{
				// When the parent is null, only the signal's own id is compared.
				if (rows[index].TargetId != child &&
					(parent is not { } signalAncestor ||
					rows[index].TargetId != signalAncestor))
				{
					continue;
				}
				// If the same signal appears twice, TryAdd keeps its first mapping.
				bySignal.TryAdd(child, facts[index]);
				break;
			}
		}
		return (facts, bySignal);
	}
}

internal sealed record TrainMovementCouplingFact(
	Guid PartnerTrainId,
	bool Armed,
	Guid? BlockId);
