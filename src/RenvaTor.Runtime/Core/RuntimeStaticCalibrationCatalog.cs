/*
 * Holds the outcome of reading a retained calibration artifact, which is present, absent or
 * unavailable, and turns it plus a roster into a SpeedController. CreateSpeedController takes one
 * of three paths. If the catalog is unavailable, every locomotive gets a profile flagged true with
 * no curves. If it is absent, the call defers to SpeedController.FromRoster. If it is present,
 * each record must match one roster locomotive, and that locomotive gets its forward and reverse
 * curves.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>Retained read models; ordinal order and curves are immutable and complete.</summary>
internal sealed record RuntimeStaticCalibrationCatalog(
    bool IsPresent,
    ImmutableArray<RuntimeStaticCalibrationRecord> Records,
    ImmutableArray<byte> Source,
    string SourceSha256,
    string? UnavailableReason)
{
    /// <summary>
    /// Has no reason set, so IsUnavailable is false and CreateSpeedController takes the roster-only
    /// path.
    /// </summary>
    internal static RuntimeStaticCalibrationCatalog Absent { get; } = new(
        false, ImmutableArray<RuntimeStaticCalibrationRecord>.Empty, ImmutableArray<byte>.Empty, "", null);

    /// <summary>
    /// Has the same empty payload but a non-null reason, so IsUnavailable becomes true.
    /// </summary>
    internal static RuntimeStaticCalibrationCatalog RetainedSourceRequired { get; } =
        Absent with { UnavailableReason = "calibration_retained_source_required" };

    internal bool IsUnavailable => UnavailableReason is not null;

    /// <summary>Passively measures the retained roster; an unavailable artifact fails closed.</summary>
    internal SpeedController CreateSpeedController(RuntimeRosterDefinition roster)
    {
        ArgumentNullException.ThrowIfNull(roster);

        // Runs before any path is chosen, so even an absent catalog rejects a default inventory or
        // one with more than 65536 rows.
        if (roster.Inventory.IsDefault || roster.Inventory.Length > 65536)
        {
            throw new InvalidDataException("speed_roster_invalid");
        }

        // Checked before IsPresent, so a set reason wins even if records were supplied.
        if (IsUnavailable)
        {
            return new SpeedController(roster.Inventory
                .Where(row => row.IsLocomotive)
                .Select(row => new LocomotiveSpeedProfile(row.Id, row.ScaleRatio, true, null, null))
                .ToArray(), null, null, null);
        }

        if (!IsPresent)
        {
            return SpeedController.FromRoster(roster);
        }

        var locomotives = new Dictionary<Guid, RuntimeRollingStock>();
        foreach (var row in roster.Inventory)
        {
            // Only locomotive rows are keyed, so a record naming a non-locomotive row fails the
            // unmatched check below.
            if (row.IsLocomotive && !locomotives.TryAdd(row.Id, row))
            {
                throw new InvalidDataException("speed_locomotive_identity_ambiguous");
            }
        }

        var calibrations = new Dictionary<Guid, RuntimeStaticCalibrationRecord>();
        foreach (var calibration in Records)
        {
            // Every record must name a roster locomotive; a single stray record fails the whole
            // build rather than being ignored.
            if (!locomotives.ContainsKey(calibration.LocomotiveId))
            {
                throw new InvalidDataException("calibration_identity_unmatched");
            }

            if (!calibrations.TryAdd(calibration.LocomotiveId, calibration))
            {
                throw new InvalidDataException("calibration_identity_ambiguous");
            }
        }

        // Duplicate locomotive ids have already thrown, so the dictionary count equals the number
        // of locomotive rows and the array fills exactly, in roster order.
        var profiles = new LocomotiveSpeedProfile[locomotives.Count];
        var index = 0;
        foreach (var row in roster.Inventory)
        {
            if (row.IsLocomotive)
            {
                // A locomotive with a record gets flag true and its curves. One without a record
                // gets flag false and no curves.
                profiles[index++] = calibrations.TryGetValue(row.Id, out var calibration)
                    ? new LocomotiveSpeedProfile(row.Id, row.ScaleRatio, true, calibration.Forward, calibration.Reverse)
                    : new LocomotiveSpeedProfile(row.Id, row.ScaleRatio, false, null, null);
            }
        }

        return new SpeedController(profiles, null, null, null);
    }
}
