/*
 * Learns each physical train's measured speed in mm/s between pairs of detector hits and keeps the
 * results as profiles plus a sample history. ObserveDetector drives learning: a train's first hit
 * opens a pending interval, and a later hit on a different block closes it over the single zone
 * joining the two blocks. The closed interval is screened for plausibility and anomaly, then
 * folded into an EWMA profile and checked against a candidate state before the live fields change.
 * Restore rebuilds the learner from saved state and migrates old zone keys on the way. Capture and
 * AcknowledgeSaved pair up through the revision counter to track unsaved accepted samples.
 */
using System.Diagnostics;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Pure, runtime-owned learner for measured physical-train progress. A sample is measured between two distinct
/// detector blocks joined by one unique calibration zone. The model stores mm/s, never mm/tick.
/// </summary>
internal sealed class NativeDynamicCalibrationLearner
{
    /// <summary>
    /// Open interval per train: the start block, tick timestamp and command identity that a later
    /// detection must still match.
    /// </summary>
    private readonly Dictionary<Guid, NativeDynamicCalibrationPending> pending = [];
    /// <summary>
    /// Profiles are addressed by formation, zone key, command, direction and baseline identity. A
    /// null baseline is stored as an empty string, matching how Key renders it.
    /// </summary>
    private readonly Dictionary<(string, string, string, bool, string), NativeDynamicCalibrationProfile> profiles = [];
    /// <summary>
    /// The latest accepted observation per train. Rejections and invalidations only rewrite its
    /// Reason, so its count and speed survive.
    /// </summary>
    private readonly Dictionary<Guid, PhysicalDynamicCalibrationObservation> observations = [];
    /// <summary>
    /// Consecutive ceiling breaches per train. The entry is removed when a sample is accepted.
    /// </summary>
    private readonly Dictionary<Guid, int> implausibleStreak = [];
    private readonly NativeDynamicCalibrationSettings settings;
    private readonly Guid layoutId;
    private readonly Guid runtimeId;
    // Settled on the third consecutive ceiling breach: a train that measures at the ceiling three
    // times cannot be measured, so the breach reports the stays-implausible reason instead of
    // retrying forever and the converged baseline stands.
    internal const int StaysImplausibleCount = 3;
    /// <summary>
    /// Accepted samples in order of acceptance. A sample is appended only after the candidate state
    /// passes validation.
    /// </summary>
    private ImmutableArray<NativeDynamicCalibrationSample> history;
    /// <summary>
    /// Incremented once per accepted sample. AcknowledgeSaved compares against it.
    /// </summary>
    private long revision;
    /// <summary>
    /// Reason for the most recent rejection. An accepted sample resets it to null.
    /// </summary>
    private string? diagnostic;
    private NativeDynamicCalibrationLearner(NativeDynamicCalibrationSettings settings, Guid runtimeId,
        NativeDynamicCalibrationState state)
    {
        this.settings = settings; layoutId = state.LayoutId; this.runtimeId = runtimeId;
        revision = state.Revision; diagnostic = state.Diagnostic; history = state.History;
        foreach (var profile in state.Profiles)
            profiles[(profile.FormationHash, profile.ZoneKey, profile.CommandHash, profile.Forward, profile.BaselineIdentity ?? "")] = profile;
    }
    /// <summary>
    /// Set by each accepted sample and cleared only by AcknowledgeSaved.
    /// </summary>
    internal bool HasUnsavedAccepted { get; private set; }
    internal static NativeDynamicCalibrationLearner Restore(NativeDynamicCalibrationState state,
        Guid runtimeId, ImmutableArray<NativeDynamicCalibrationZone> zones = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Pending intervals and profiles are stamped with this id, so an empty id is refused
        // before any state is built.
        if (runtimeId == Guid.Empty) throw new InvalidDataException("dynamic_calibration_runtime_invalid");
        state.Settings.Validate();
        // With default or empty zones, MigrateToBlockKeys hands the state back unchanged.
        return new(state.Settings, runtimeId, MigrateToBlockKeys(state, zones));
    }

    /// <summary>
    /// Resolves ZoneKey bytes from the rail graph: rows stored under a superseded derivation
    /// migrate to their zone's current block-anchored key, provably zone-preserving rows only.
    /// </summary>
    internal static NativeDynamicCalibrationState MigrateToBlockKeys(
        NativeDynamicCalibrationState state, ImmutableArray<NativeDynamicCalibrationZone> zones)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (zones.IsDefaultOrEmpty || state.Profiles.IsDefaultOrEmpty) return state;
        // An arrangement legacy to two zones shares one bookkeeping key across both directions;
        // its distance and path cannot be proven zone-derived, so it stays keyed as stored.
        var zoneByKey = zones.Where(zone => zone.Diagnostic is null && zone.LegacyKey is not null
            && zone.LegacyKey != zone.Key).GroupBy(zone => zone.LegacyKey!, StringComparer.Ordinal)
            .Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single(),
                StringComparer.Ordinal)!;
        if (zoneByKey.Count == 0) return state;
        // Distinct containing-zone paths can collapse onto one super-zone key; two profiles may
        // never share a (formation, zone, command, direction, baseline) address, so a migration
        // that would create such a collision keeps the key as stored and lets the capacity bound
        // or the next measurement settle the overlap.
        var occupied = state.Profiles.Select(row => Key(row, row.ZoneKey)).ToHashSet(StringComparer.Ordinal);
        var rows = ImmutableArray.CreateBuilder<NativeDynamicCalibrationProfile>(state.Profiles.Length);
        var migrated = false;
        foreach (var row in state.Profiles)
        {
            // A row migrates only when its stored key maps to a zone, its edge and node sequences
            // match that zone exactly, and the new address is unclaimed. HashSet.Add both tests
            // and claims the address, so the second row aiming at the same address keeps its old
            // key.
            if (zoneByKey.TryGetValue(row.ZoneKey, out var zone) && row.ZoneEdgeIds.SequenceEqual(zone.EdgeIds)
                && row.ZoneNodeIds.SequenceEqual(zone.NodeIds) && occupied.Add(Key(row, zone.Key)))
            {
                // The grade is refreshed from the current zone together with the key.
                rows.Add(row with { ZoneKey = zone.Key, Grade = zone.Grade });
                migrated = true;
            }
            else rows.Add(row);
        }
        if (!migrated) return state;
        var reissued = state with { Profiles = rows.MoveToImmutable() };
        // The whole migrated state is revalidated, and any validation failure returns the original
        // state. Migration therefore applies to all rows or to none.
        try { NativeDynamicCalibrationState.Validate(reissued, state.LayoutId); return reissued; }
        catch (InvalidDataException) { return state; }
    }
    /// <summary>
    /// Snapshots the profiles in ordinal order of formation, zone, command and baseline, with the
    /// current revision, sample history and diagnostic.
    /// </summary>
    internal NativeDynamicCalibrationState Capture(Guid layoutId, long worldRevision) => new(
        2, layoutId, revision, worldRevision, settings,
        [.. profiles.Values.OrderBy(row => row.FormationHash, StringComparer.Ordinal)
          .ThenBy(row => row.ZoneKey, StringComparer.Ordinal)
          .ThenBy(row => row.CommandHash, StringComparer.Ordinal)
          .ThenBy(row => row.BaselineIdentity ?? "", StringComparer.Ordinal)], history, diagnostic);
    /// <summary>
    /// If a sample was accepted after the capture, the revision has moved on and the flag stays
    /// set, so the newer data is still seen as unsaved.
    /// </summary>
    internal void AcknowledgeSaved(long capturedRevision) { if (revision == capturedRevision) HasUnsavedAccepted = false; }
    internal PhysicalDynamicCalibrationObservation? Observation(Guid trainId) => observations.GetValueOrDefault(trainId);
    /// <summary>
    /// Drops the open interval so the train's next detection starts a new one. The observation
    /// keeps its values and only takes the new reason.
    /// </summary>
    internal void InvalidatePending(Guid trainId, string reason) { pending.Remove(trainId); diagnostic = reason;
        if (observations.TryGetValue(trainId, out var observed))
            observations[trainId] = observed with { Reason = reason }; }
    internal bool ObserveDetector(Guid trainId, Guid blockId, long timestamp, DateTimeOffset utc, NativeDynamicCalibrationFormation formation,
        NativeDynamicCalibrationCommand command, ImmutableArray<NativeDynamicCalibrationZone> zones,
        double ceilingMmPerSecond = double.PositiveInfinity)
    {
        // Non-UTC times throw instead of returning false.
        if (utc.Offset != TimeSpan.Zero) throw new InvalidDataException("dynamic_calibration_time_invalid");
        // Ignored without setting a diagnostic and without touching the pending interval.
        if (timestamp <= 0 || blockId == Guid.Empty) return false;
        // Only the live baseline identity in force for the train's command asserts a baseline.
        // An entry bound to an older identity contributes no profile sample.
        if (!NativeCalibrationBaselineIdentity.IsBound(command.BaselineIdentity))
        {
            diagnostic = "dynamic_calibration_baseline_unbound";
            return false;
        }
        // The first detection only records the start. Nothing is measured yet, so the method
        // returns false.
        if (!pending.TryGetValue(trainId, out var start)) { pending[trainId] = new(trainId, runtimeId,
            formation.Hash, formation.Revision, command.Hash, command.Generation, command.Forward, blockId, timestamp, utc, command.BaselineIdentity); return false; }
        // Any change of runtime, formation, command, direction or baseline, or a repeat of the
        // start block, discards the interval. The current detection does not become a new start,
        // so the next detection opens one.
        if (start.RuntimeId != runtimeId || start.FormationHash != formation.Hash || start.FormationRevision != formation.Revision
            || start.CommandHash != command.Hash || start.CommandGeneration != command.Generation || start.Forward != command.Forward
            || start.BaselineIdentity != command.BaselineIdentity
            || start.StartBlockId == blockId) { pending.Remove(trainId);
            diagnostic = "dynamic_calibration_interval_invalid"; return false; }
        // A timestamp that does not increase is rejected, but the interval is kept, so a later
        // detection can still close it.
        if (timestamp <= start.StartTimestamp)
        {
            diagnostic = "dynamic_calibration_interval_invalid";
            return false;
        }
        // The diagnostic separates a block pair whose zone carries a diagnostic (ambiguous path)
        // from a pair with no zone at all.
        var zone = NativeDynamicCalibrationZones.Unique(zones, start.StartBlockId, blockId);
        if (zone is null) { pending.Remove(trainId); diagnostic = zones.Any(row => row.FromBlockId == start.StartBlockId && row.ToBlockId == blockId && row.Diagnostic is not null) ? "dynamic_calibration_path_ambiguous" : "dynamic_calibration_zone_unknown"; return false; }
        // Stopwatch ticks are converted to seconds. For example, 3,000,000 ticks at a frequency of
        // 10,000,000 give 0.3 s, and a 600 mm zone then gives 2000 mm/s.
        var elapsed = (double)(timestamp - start.StartTimestamp) / Stopwatch.Frequency;
        // On these rejections the start stays in place, so the next detection is measured from the
        // same start block.
        if (!double.IsFinite(elapsed) || elapsed <= 0 || !double.IsFinite(zone.DistanceMm) || zone.DistanceMm < settings.MinimumDistanceMm)
        {
            diagnostic = "dynamic_calibration_measurement_invalid";
            return false;
        }
        var speed = zone.DistanceMm / elapsed;
        if (!double.IsFinite(speed) || speed <= 0)
        {
            diagnostic = "dynamic_calibration_measurement_invalid";
            return false;
        }
        // A non-null result is the rejection reason.
        var implausibility = NativePhysicalSpeedPlausibility.SampleRejection(elapsed, speed, ceilingMmPerSecond);
        if (implausibility is not null)
        {
            // Re-anchor the start at the detection, so the next measurement spans exactly the link
            // after this reached detector rather than compounding a carried entry speed.
            RejectImplausible(trainId, implausibility, start, blockId, zone, elapsed, speed, ceilingMmPerSecond);
            pending[trainId] = start with { StartBlockId = blockId, StartTimestamp = timestamp, StartUtc = utc };
            return false;
        }
        var key = (formation.Hash, zone.Key, command.Hash, command.Forward, command.BaselineIdentity);
        profiles.TryGetValue(key, out var existing);
        // Anomaly screening starts only once the profile holds two samples. With an EWMA of 2000
        // mm/s over 600 mm, the predicted time is 0.3 s; an elapsed time of 0.6 s gives a ratio of
        // 2, which is rejected if above AnomalyMaxRatio. The start is then re-anchored here.
        if (existing is not null && existing.Count >= 2)
        {
            var predicted = zone.DistanceMm / existing.EwmaMmPerSec;
            var ratio = elapsed / predicted;
            if (!double.IsFinite(ratio) || ratio < settings.AnomalyMinRatio || ratio > settings.AnomalyMaxRatio)
            {
                diagnostic = "dynamic_calibration_anomaly";
                pending[trainId] = start with { StartBlockId = blockId, StartTimestamp = timestamp, StartUtc = utc };
                return false;
            }
        }
        // At capacity the interval is neither re-anchored nor cleared. Updating an existing
        // profile is still allowed while the profile count is full.
        if (history.Length >= settings.MaximumHistory || existing is null && profiles.Count >= settings.MaximumProfiles) { diagnostic = "dynamic_calibration_learning_capacity"; return false; }
        double ewma; ImmutableArray<double> recent;
        if (existing is null) { ewma = speed; recent = [speed]; }
        else
        {
            // Example: with alpha 0.25, a new speed of 2400 and a prior EWMA of 2000, the result
            // is 0.25·2400 + 0.75·2000 = 2100.
            ewma = settings.Alpha * speed + (1 - settings.Alpha) * existing.EwmaMmPerSec;
            recent = existing.RecentMmPerSec.Add(speed);
            // A sliding window: once it exceeds RecentCount, the oldest speed is dropped.
            if (recent.Length > settings.RecentCount) recent = recent.RemoveAt(0);
        }
        // Never below the EWMA. For example, with a floor of 0.9 and a recent maximum of 2400,
        // 2160 beats 2100 and is kept.
        var conservative = Math.Max(ewma, settings.ConservativeFloor * recent.Max());
        var count = (existing?.Count ?? 0) + 1;
        var updated = new NativeDynamicCalibrationProfile(
            formation.Hash, zone.Key, command.Hash, command.Forward, ewma, conservative, count,
            recent, formation.PoweredLocomotiveIds, formation.Members,
            command.Commands, command.RequestedLeadStep,
            command.ActualLeadStep, command.BaselineMmPerSec, command.BaselineSource,
            zone.EdgeIds, zone.NodeIds, zone.DistanceMm, zone.Grade, start.StartUtc, utc, elapsed, runtimeId, command.Generation,
            utc, command.BaselineIdentity);
        var sample = new NativeDynamicCalibrationSample(
            formation.Hash, zone.Key, command.Hash, start.StartBlockId, blockId, zone.DistanceMm,
            elapsed, speed, start.StartUtc, utc, formation.PoweredLocomotiveIds,
            formation.Members, command.Commands, command.RequestedLeadStep,
            command.ActualLeadStep, command.BaselineMmPerSec, command.BaselineSource,
            zone.EdgeIds, zone.NodeIds, zone.Grade, runtimeId, command.Generation,
            command.BaselineIdentity);
        // The candidate is built from copies, so a failed validation leaves the live profiles,
        // history and revision untouched.
        var nextProfiles = new Dictionary<(string, string, string, bool, string), NativeDynamicCalibrationProfile>(profiles) { [key] = updated };
        var nextState = new NativeDynamicCalibrationState(
            2, layoutId, revision + 1, 0, settings,
            [.. nextProfiles.Values.OrderBy(row => row.FormationHash, StringComparer.Ordinal)
                .ThenBy(row => row.ZoneKey, StringComparer.Ordinal)
              .ThenBy(row => row.CommandHash, StringComparer.Ordinal)
              .ThenBy(row => row.BaselineIdentity ?? "", StringComparer.Ordinal)], history.Add(sample), null);
        // Capacity is a hard safety limit. Reject an append or summary that would exceed it
        // without creating the event or summary that an immediate restart would evict.
        try { NativeDynamicCalibrationState.Validate(nextState, layoutId); }
        catch (InvalidDataException exception) when (exception.Message == "dynamic_calibration_learning_capacity")
        {
            diagnostic = "dynamic_calibration_learning_capacity";
            return false;
        }
        // Commit point: the live fields change only after the candidate has passed validation.
        profiles[key] = updated; history = nextState.History;
        // This detection becomes the next start, so successive detector hits chain into
        // back-to-back measurements.
        pending[trainId] = new(trainId, runtimeId, formation.Hash, formation.Revision, command.Hash, command.Generation, command.Forward, blockId, timestamp, utc, command.BaselineIdentity);
        diagnostic = null; revision = nextState.Revision; HasUnsavedAccepted = true;
        implausibleStreak.Remove(trainId);
        // The observation carries the new sample count and the conservative speed.
        observations[trainId] = new(count, "dynamic-measurement", conservative, null);
        return true;
    }

    /// <summary>
    /// Logs one rejected detector-to-detector measurement with everything the verdict rests on.
    /// </summary>
    private void RejectImplausible(Guid trainId, string rejection, NativeDynamicCalibrationPending start,
        Guid endBlockId, NativeDynamicCalibrationZone zone, double elapsed, double speed, double ceiling)
    {
        // Increments and stores the streak in one step. For example, the third consecutive breach
        // yields 3.
        var streak = implausibleStreak[trainId] = implausibleStreak.GetValueOrDefault(trainId) + 1;
        // From the third breach onward the reason becomes the stays-implausible verdict, and the
        // streak keeps counting past that.
        var reason = streak < StaysImplausibleCount ? rejection : "dynamic_calibration_speed_stays_implausible";
        diagnostic = reason;
        if (observations.TryGetValue(trainId, out var observed))
            observations[trainId] = observed with { Reason = reason };
        // Invariant culture keeps decimal separators fixed in the trace whatever the host locale.
        RuntimeTrace.Write(string.Create(CultureInfo.InvariantCulture,
            $"dynamic calibration rejected {rejection} train={trainId:N} from={start.StartBlockId:N} to={endBlockId:N} "
            + $"distanceMm={zone.DistanceMm:0.#} elapsedS={elapsed:0.###} speedMmPerSec={speed:0.#} "
            + $"ceilingMmPerSec={ceiling:0.#} streak={streak}"));
        // The extra verdict line is written only when the streak equals the limit, not on later
        // breaches.
        if (streak == StaysImplausibleCount)
            RuntimeTrace.Write($"dynamic calibration {reason} train={trainId:N} rejected={streak}");
    }

    /// <summary>
    /// Reclassifies an accepted profile proven outside [floor, ceiling].
    /// The measurement stays persisted; the observation reason names the verdict.
    /// </summary>
    internal void NoteImplausibleProfile(Guid trainId, double floorMmPerSecond, double ceilingMmPerSecond)
    {
        // Only the diagnostic, the observation reason and the trace are touched. Profiles, history
        // and revision are left as they are.
        diagnostic = "dynamic_calibration_speed_implausible";
        if (observations.TryGetValue(trainId, out var observed))
            observations[trainId] = observed with { Reason = "dynamic_calibration_speed_implausible" };
        RuntimeTrace.Write(string.Create(CultureInfo.InvariantCulture,
            $"dynamic calibration profile ignored {"dynamic_calibration_speed_implausible"} train={trainId:N} "
            + $"floorMmPerSec={floorMmPerSecond:0.#} ceilingMmPerSec={ceilingMmPerSecond:0.#}"));
    }

    /// <summary>
    /// A null baseline renders as an empty string here, the same as the empty string used for
    /// profile dictionary keys.
    /// </summary>
    internal static string Key(NativeDynamicCalibrationProfile row, string zoneKey) => $"{row.FormationHash}|{zoneKey}|{row.CommandHash}|{(row.Forward ? "F" : "R")}|{row.BaselineIdentity}";
}
