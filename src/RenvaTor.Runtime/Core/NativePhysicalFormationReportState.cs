/*
 * Reads the stored history of consisted-train reports from a JSON root and checks it against the
 * current formation state before returning it. A missing field gives an empty schema-1 history for
 * the current layout. Otherwise strict deserialization is followed by layout, count and per-report
 * checks, and any failure raises the same InvalidDataException.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Retains the exact consisted-train authority at each operator's registration revision.
/// The current train state can describe only the latest layout revision and therefore
/// cannot prove an older throw or occupancy decision after a later registration.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativePhysicalFormationReportState(
    int SchemaVersion,
    Guid LayoutId,
    ImmutableArray<NativePhysicalFormationReport> Reports)
{
    internal const string Field = "nativePhysicalFormationReports";
    internal const int MaximumReports = 256;

    internal static NativePhysicalFormationReportState Read(
        JsonElement root,
        NativeSimulationFormationState formation)
    {
        // A missing field is not an error; the history starts empty and bound to the current
        // layout.
        if (!root.TryGetProperty(Field, out var value))
        {
            return new(1, formation.LayoutId, []);
        }

        // Unknown members and missing constructor parameters both fail deserialization instead of
        // defaulting silently.
        var options = new JsonSerializerOptions(AccountProtocol.Json)
        {
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters = true,
        };
        var state = JsonSerializer.Deserialize<NativePhysicalFormationReportState>(value, options)
            ?? throw new InvalidDataException("native_physical_formation_history_invalid");
        if (state.SchemaVersion != 1 || state.LayoutId != formation.LayoutId
            || state.Reports.IsDefault || state.Reports.Length > MaximumReports)
        {
            throw new InvalidDataException("native_physical_formation_history_invalid");
        }

        var identifiers = new HashSet<Guid>();
        // Starting at 1 with a `<=` check means revisions must strictly increase and the first
        // must be at least 2. For example, revisions 2, 5, 5 fail on the third report.
        var previousRevision = 1L;
        foreach (var report in state.Reports)
        {
            if (report is null
                || report.ReportId == Guid.Empty
                || !identifiers.Add(report.ReportId)
                || report.TrainId == Guid.Empty
                || report.OperatorId == Guid.Empty
                || report.FormationRevision <= previousRevision
                || report.FormationRevision > formation.Revision
                || report.RecordedAtUtc == default
                || report.RecordedAtUtc.Offset != TimeSpan.Zero
                || report.CarIds.IsDefault || report.CarIds.Length > 512
                || report.CarIds.Any(id => id == Guid.Empty)
                || report.CarIds.Distinct().Count() != report.CarIds.Length
                || !double.IsFinite(report.LengthMm) || report.LengthMm <= 0
                || report.LengthMm > 1_000_000)
            {
                throw new InvalidDataException("native_physical_formation_history_invalid");
            }

            previousRevision = report.FormationRevision;
            // Only reports at the current revision can be checked against the live trains, since
            // older layouts are no longer held.
            if (report.FormationRevision == formation.Revision)
            {
                var current = formation.Trains.SingleOrDefault(row => row.TrainId == report.TrainId);
                // The length must match exactly as a double and the car order must be identical,
                // not just the same set of cars.
                if (current is null || current.LengthMm != report.LengthMm
                    || !current.CarIds.SequenceEqual(report.CarIds))
                {
                    throw new InvalidDataException("native_physical_formation_history_invalid");
                }
            }
        }

        return state;
    }
}
