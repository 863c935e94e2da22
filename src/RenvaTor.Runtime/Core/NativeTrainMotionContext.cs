/*
 * Builds and rebinds an immutable per-train motion context from dynamic calibration profiles, the
 * formation, an optional zone and, when both are supplied, the live consist and speed controller.
 * From filters profiles into speed-ratio anchors and can refuse the whole context through Invalid.
 * Bind runs From and also keeps the usable anchors across all zones together with the zone list.
 * AtEdge then narrows that set to the zone of the occupied edge. CompatibleFanout checks a later
 * dispatch plan against the units or commands fixed at build time.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One sealed train-motion identity. The speed-bearing fields are init-only and sealed at
/// construction from accepted evidence; target zones/anchors travel by value so the cache pin is live
/// but the model is immutable within a dispatch. Two machines that share a formation but differ in
/// guarantor therefore cannot share a motion decision — every field the estimate depends on is an
/// explicit member of the matching contract. No same-engine identifier spelled in source: locomotive
/// identity arrives through the command plan and the source tenure, never from a literal here.
/// </summary>
internal sealed record NativeTrainMotionContext(Guid TrainId, string FormationHash, long FormationRevision,
	string Provenance, string ZoneKey, string Grade, long StaticGeneration, string StaticDigest, string MatchingIdentity,
	ImmutableArray<NativeManualUnitCommand> Commands, bool Forward, ImmutableArray<NativeTrainMotionAnchor> Anchors,
	SourceTenureProof Proof, long ContextGeneration, ImmutableArray<Guid> ZoneEdgeIds = default, string? Refusal = null,
	ImmutableArray<NativeTrainMotionUnitShape> Units = default, Guid LeadLocomotiveId = default,
	ImmutableArray<NativeDynamicCalibrationZone> AllZones = default, ImmutableArray<NativeTrainMotionAnchor> AllAnchors = default,
	string? BaselineIdentity = null)
{
	/// <summary>
	/// False for any refused context, even one that carries anchors, because Invalid always sets
	/// Refusal.
	/// </summary>
	internal bool HasLearnedAnchors => Refusal is null && !Anchors.IsDefaultOrEmpty;
	internal string? LegacyGrade { get; init; }

	/// <summary>Plausibility is adoption: a profile anchored past the speed ceiling of a machine that
	/// cannot be that fast is poisoned evidence and never enters the ring.</summary>
	internal static bool Plausible(NativeDynamicCalibrationProfile profile, double ceilingMmPerSecond) =>
		profile.FloorMmPerSec <= ceilingMmPerSecond && profile.EwmaMmPerSec <= ceilingMmPerSecond;

	/// <summary>
	/// Without both a consist and a speed controller the ceiling is infinite, so Plausible passes
	/// any finite profile.
	/// </summary>
	internal static double Ceiling(SoftwareConsistDefinition? consist, SpeedController? speeds)
		=> consist is not null && speeds is not null
			? NativePhysicalSpeedPlausibility.CeilingMmPerSecond(speeds, consist)
			: double.PositiveInfinity;

	internal double CeilingMmPerSecond { get; init; } = double.PositiveInfinity;

	/// <summary>
	/// Refusal receives the reason, so HasLearnedAnchors is false, and the anchor and command
	/// arrays are empty rather than default.
	/// </summary>
	internal static NativeTrainMotionContext Invalid(Guid trainId, SourceTenureProof proof, string reason, long generation)
		=> new(trainId, "", 0, "invalid", null, "unknown", 0, null, "", ImmutableArray<NativeManualUnitCommand>.Empty, false,
			ImmutableArray<NativeTrainMotionAnchor>.Empty, proof, generation, ImmutableArray<Guid>.Empty, reason);

	/// <summary>
	/// Keeps the profiles that match the formation and, where given, the zone, direction and
	/// baseline identity, then sorts them ordinally by command hash and then by lead step. Each row
	/// becomes "hash:step:floor:baseline:count", and the rows are joined with ";". G17 prints the
	/// doubles so they round-trip exactly. For example, rows B/5 and A/3 come out as "A:3:…;B:5:…".
	/// No match gives "". Plausibility is not checked here.
	/// </summary>
	internal static string BuildMatchingIdentity(ImmutableArray<NativeDynamicCalibrationProfile> profiles, string formationHash,
		string? zoneKey = null, bool? forward = null, string? baselineIdentity = null)
		=> string.Join(";", profiles.Where(row => row.FormationHash == formationHash && (zoneKey is null || row.ZoneKey == zoneKey)
				&& (forward is null || row.Forward == forward)
				&& NativeCalibrationBaselineIdentity.Matches(baselineIdentity, row.BaselineIdentity))
			.OrderBy(row => row.CommandHash, StringComparer.Ordinal).ThenBy(row => row.ActualLeadStep)
			.Select(row => row.CommandHash + ":" + row.ActualLeadStep.ToString() + ":" + row.FloorMmPerSec.ToString("G17")
				+ ":" + row.BaselineMmPerSec.ToString("G17") + ":" + row.Count.ToString()));

	internal static NativeTrainMotionContext From(Guid trainId, NativeDynamicCalibrationFormation formation,
		NativeDynamicCalibrationZone? zone, long staticGeneration, string? staticDigest, bool evaluatedForward,
		NativeDynamicCalibrationCommand? command, ImmutableArray<NativeDynamicCalibrationProfile> profiles, SourceTenureProof proof,
		long generation, SoftwareConsistDefinition? consist = null, SpeedController? speeds = null,
		string? baselineIdentity = null)
	{
		// A baseline bound on the command wins over the caller's, which wins over one derived from
		// the consist.
		var identity = ResolveBaseline(command, consist, speeds, baselineIdentity);
		var ceiling = Ceiling(consist, speeds);
		var zoneKey = zone?.Key;
		// A null zone leaves the matching identity spanning every zone's rows, while the loop
		// below admits none of them.
		var matching = BuildMatchingIdentity(profiles, formation.Hash, zoneKey, evaluatedForward, identity);
		var builder = ImmutableArray.CreateBuilder<NativeTrainMotionAnchor>();
		foreach (var row in profiles)
		{
			if (row.FormationHash != formation.Hash || zoneKey is null || row.ZoneKey != zoneKey || row.Forward != evaluatedForward
				|| !NativeCalibrationBaselineIdentity.Matches(identity, row.BaselineIdentity))
			{
				continue;
			}
			// A broken speed in any matching row refuses the whole context instead of skipping
			// that row.
			if (!double.IsFinite(row.FloorMmPerSec) || row.FloorMmPerSec <= 0 || !double.IsFinite(row.BaselineMmPerSec) || row.BaselineMmPerSec <= 0)
			{
				return Invalid(trainId, proof, "dynamic_calibration_motion_unresolved", generation);
			}
			// An implausible row is only skipped and does not cause a refusal.
			if (!Plausible(row, ceiling))
			{
				continue;
			}
			// Gate adoption on agreement with a fresh independent physical estimate. A profile whose
			// command hash cannot be rebuilt, or whose baseline speed no longer matches the top-speed
			// model, is unverifiable evidence: never adoption. Absent the live controls the anchor is
			// admitted without this check.
			if (consist is not null && speeds is not null && !VerifyAnchor(row, consist, speeds, evaluatedForward))
				return Invalid(trainId, proof, "dynamic_calibration_motion_unresolved", generation);
			// The anchor stores the ratio of floor to baseline speed. For example, a floor of 120
			// mm/s over a baseline of 150 mm/s gives 0.8.
			builder.Add(new NativeTrainMotionAnchor(row.ActualLeadStep, row.Forward, row.FloorMmPerSec / row.BaselineMmPerSec, row.BaselineMmPerSec,
				row.CommandHash, row.BaselineSource, row.Commands, row.ZoneKey, row.BaselineIdentity));
		}
		var units = ExpectedUnits(consist, evaluatedForward);
		// Units flagged WithoutConnection are left out here, exactly as ExpectedUnits leaves them
		// out.
		var connected = consist?.PowerUnits.Where(row => !row.WithoutConnection).ToArray() ?? Array.Empty<ConsistPowerUnit>();
		// The lead is the connected unit at position 0, otherwise the first connected unit,
		// otherwise Guid.Empty.
		var lead = (connected.FirstOrDefault(row => row.Position == 0) ?? connected.FirstOrDefault())?.LocoId ?? Guid.Empty;
		return new NativeTrainMotionContext(trainId, formation.Hash, formation.Revision, formation.Provenance, zoneKey, zone?.Grade ?? "unknown",
			staticGeneration, staticDigest, matching, command?.Commands ?? ImmutableArray<NativeManualUnitCommand>.Empty, evaluatedForward,
			builder.ToImmutable(), proof, generation, zone?.EdgeIds ?? ImmutableArray<Guid>.Empty, Units: units, LeadLocomotiveId: lead,
			BaselineIdentity: identity) { CeilingMmPerSecond = ceiling, LegacyGrade = zone?.LegacyGrade };
	}

	/// <summary>Carry runtime selection on the sealed identity so the adaptive tick resolves the occupied
	/// zone's own anchors directly, for readiness and its matching identity as well as the final estimate.
	/// Education of a live runtime's null zone only, never a live-to-native predicate.</summary>
	internal static NativeTrainMotionContext Bind(NativeTrainMotionModel model, NativeDynamicCalibrationZone? zone, bool evaluatedForward,
		SoftwareConsistDefinition? consist, SpeedController? speeds = null)
	{
		// Passing no command to From means the baseline comes from the model's own identity or,
		// failing that, from the consist.
		var identity = ResolveBaseline(null, consist, speeds, model.BaselineIdentity);
		var bound = From(model.TrainId, model.Formation, zone, model.StaticGeneration, model.StaticDigest, evaluatedForward, null,
			model.Profiles, model.Proof, model.Generation, consist, speeds, identity);
		var builder = ImmutableArray.CreateBuilder<NativeTrainMotionAnchor>();
		// This pass gathers anchors for every zone, with no zone filter, so that AtEdge can pick
		// among them later. Unlike From, a bad or unverifiable row is skipped here instead of
		// refusing the context.
		foreach (var row in model.Profiles)
		{
			if (row.FormationHash != model.Formation.Hash || row.Forward != evaluatedForward
				|| !NativeCalibrationBaselineIdentity.Matches(identity, row.BaselineIdentity)
				|| !double.IsFinite(row.FloorMmPerSec) || row.FloorMmPerSec <= 0
				|| !double.IsFinite(row.BaselineMmPerSec) || row.BaselineMmPerSec <= 0
				|| !Plausible(row, bound.CeilingMmPerSecond))
			{
				continue;
			}
			if (consist is not null && speeds is not null && !VerifyAnchor(row, consist, speeds, evaluatedForward))
				continue;
			builder.Add(new NativeTrainMotionAnchor(row.ActualLeadStep, row.Forward, row.FloorMmPerSec / row.BaselineMmPerSec, row.BaselineMmPerSec,
				row.CommandHash, row.BaselineSource, row.Commands, row.ZoneKey, row.BaselineIdentity));
		}

		// The with expression keeps any Refusal that From set on bound.
		return bound with { AllZones = model.Zones, AllAnchors = builder.ToImmutable(), BaselineIdentity = identity };
	}

	/// <summary>Rebind the edge-independent context to the occupied edge, grade and anchors.</summary>
	internal static NativeTrainMotionContext AtEdge(NativeTrainMotionContext source, Guid edgeId, bool along,
		LayoutRuntimeDefinition layout)
	{
		// A context built by From alone has no zone list, so it is returned unchanged.
		if (source.AllZones.IsDefaultOrEmpty)
			return source;
		var zone = NativeTrainMotion.SelectZone(source.AllZones, edgeId, along, layout);
		// Falls back to the zone-bound anchors when no all-zone set was carried.
		var anchorSet = source.AllAnchors.IsDefaultOrEmpty ? source.Anchors : source.AllAnchors;
		// Anchors are narrowed to the selected zone's key and the context's baseline. With no
		// zone, the anchors are empty and the grade becomes "unknown". Refusal and the other
		// fields carry over unchanged.
		return source with { ZoneKey = zone?.Key, Grade = zone?.Grade ?? "unknown", ZoneEdgeIds = zone?.EdgeIds ?? ImmutableArray<Guid>.Empty,
			Anchors = zone is null || anchorSet.IsDefaultOrEmpty
				? ImmutableArray<NativeTrainMotionAnchor>.Empty
				: anchorSet.Where(row => row.ZoneKey == zone.Key && NativeCalibrationBaselineIdentity.Matches(source.BaselineIdentity, row.BaselineIdentity)).ToImmutableArray(),
			LegacyGrade = zone?.LegacyGrade };
	}

	private static string? ResolveBaseline(NativeDynamicCalibrationCommand? command, SoftwareConsistDefinition? consist,
		SpeedController? speeds, string? baselineIdentity)
	{
		if (NativeCalibrationBaselineIdentity.IsBound(command?.BaselineIdentity))
			return command!.BaselineIdentity;
		if (NativeCalibrationBaselineIdentity.IsBound(baselineIdentity))
			return baselineIdentity;
		// Returns null when there is no bound identity and no consist and speed controller to
		// derive one from.
		return speeds is null || consist is null
			? null
			: NativeCalibrationBaselineIdentity.FromConsist(speeds, consist);
	}

	/// <summary>
	/// A unit without its own connection uses the consist's output connection. The decoder
	/// direction comes from the unit's orientation in the consist relative to the evaluated
	/// direction.
	/// </summary>
	internal static ImmutableArray<NativeTrainMotionUnitShape> ExpectedUnits(SoftwareConsistDefinition? consist, bool evaluatedForward)
		=> consist is null
			? ImmutableArray<NativeTrainMotionUnitShape>.Empty
			: consist.PowerUnits.Where(row => !row.WithoutConnection).Select(row => new NativeTrainMotionUnitShape(row.LocoId, row.ConnectionId == Guid.Empty ? consist.OutputConnectionId : row.ConnectionId, row.RealDccAddress, NativeManualSpeedPlanner.UnitForward(consist, row.LocoId, evaluatedForward))).ToImmutableArray();

	/// <summary>
	/// The comparison is positional and order-sensitive. A default array never matches, not even
	/// another default, while two empty arrays do match.
	/// </summary>
	internal static bool SameCommands(ImmutableArray<NativeManualUnitCommand> left, ImmutableArray<NativeManualUnitCommand> right)
		=> !left.IsDefault && !right.IsDefault && left.Length == right.Length && left.Zip(right).All(pair => pair.First.LocomotiveId == pair.Second.LocomotiveId
			&& pair.First.ConnectionId == pair.Second.ConnectionId && pair.First.Address == pair.Second.Address
			&& pair.First.SpeedStep == pair.Second.SpeedStep && pair.First.Forward == pair.Second.Forward);

	private static bool VerifyAnchor(NativeDynamicCalibrationProfile profile, SoftwareConsistDefinition consist, SpeedController speeds, bool evaluatedForward)
	{
		// Replans the profile's requested lead step against the live consist and controller and
		// requires the same dispatch commands, element by element.
		var plan = NativeManualSpeedPlanner.Plan(consist, profile.RequestedLeadStep, evaluatedForward, speeds);
		if (!plan.CanDispatch || !SameCommands(plan.Commands, profile.Commands))
			return false;
		var lead = NativeTrainMotion.LeadUnit(plan);
		// The replanned lead step must equal the step that was recorded, its speed must agree with
		// the stored baseline, and its speed source name must equal the stored string.
		return lead?.Command.SpeedStep == profile.ActualLeadStep
			&& NativeTrainMotion.Agree(lead.Speed.MillimetresPerSecond, profile.BaselineMmPerSec)
			&& lead.Speed.Source.ToString() == profile.BaselineSource;
	}

	internal bool CompatibleFanout(NativeManualSpeedPlan plan)
	{
		// A plan going the other way can never reuse this context.
		if (plan.RequestedForward != Forward)
			return false;
		// Train ids are compared only when both are set.
		if (TrainId != Guid.Empty && plan.TrainId != Guid.Empty && TrainId != plan.TrainId)
			return false;
		// Once this context has a lead, a plan with a different or empty lead is rejected.
		if (LeadLocomotiveId != Guid.Empty && plan.LeadLocomotiveId != LeadLocomotiveId)
			return false;
		// Checks identity, connection, address and decoder direction for each unit in order, but
		// not the speed step, because speeds change between ticks.
		if (!Units.IsDefaultOrEmpty)
			return !plan.Commands.IsDefaultOrEmpty && plan.Commands.Length == Units.Length
				&& plan.Commands.Zip(Units).All(pair => pair.First.LocomotiveId == pair.Second.LocomotiveId
					&& pair.First.ConnectionId == pair.Second.ConnectionId && pair.First.Address == pair.Second.Address
					&& pair.First.Forward == pair.Second.DecoderForward);
		// With neither units nor commands recorded there is nothing to compare, so any plan going
		// the same way is accepted.
		if (Commands.IsDefaultOrEmpty)
			return true;
		// The fallback compares only identity, connection and address, and ignores both speed step
		// and direction.
		return !plan.Commands.IsDefaultOrEmpty && plan.Commands.Length == Commands.Length
			&& plan.Commands.Zip(Commands).All(pair => pair.First.LocomotiveId == pair.Second.LocomotiveId
				&& pair.First.ConnectionId == pair.Second.ConnectionId && pair.First.Address == pair.Second.Address);
	}
}
