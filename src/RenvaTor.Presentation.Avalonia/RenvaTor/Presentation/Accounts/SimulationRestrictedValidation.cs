/*
 * Checks that a train observation is within bounds before use. It checks the optional visible
 * distance, then each restricted-movement row's identifiers, allowed vocabulary values, stop
 * consistency and text-list sizes, and returns false on the first failure.
 */
using System;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal static class SimulationRestrictedValidation
{
    internal static bool Valid(SimulationTrainObservation train)
    {
        // An absent distance passes. A present one must be finite and between 0 and 1,000,000
        // inclusive.
        if (train.SimulatedVisibleDistanceMm is { } visible &&
            (double.IsNaN(visible) ||
                double.IsInfinity(visible) ||
                visible is < 0 or > 1_000_000))
        {
            return false;
        }

        var rows = train.RestrictedMovements;
        // A default or empty array means there are no restricted movements, so the row checks are
        // skipped.
        if (rows.IsDefaultOrEmpty)
        {
            return true;
        }

        // The null check runs before the EncounterId projection, so Select never touches a null
        // row. Each EncounterId must be unique across at most 64 rows. StopCompleted must agree
        // with the evidence: false with "simulation-standstill" fails, and true with "none" fails.
        // Text entries must be non-empty, within their length limits and free of control
        // characters.
        if (rows.Length > 64 ||
            !rows.All(static row => row is not null) ||
            rows.Select(static row => row.EncounterId).Distinct().Count() != rows.Length ||
            !rows.All(static row =>
                row.EncounterId != Guid.Empty &&
                row.Generation > 0 &&
                row.TargetId != Guid.Empty &&
                row.TriggerType is "SignalAspectChanged" or "TrainSpeedChanged"
                    or "TrainEnteredBlock" or "TurnoutPositionChanged" &&
                row.Phase is "approach" or "passed" &&
                row.StopEvidenceKind is "none" or "simulation-standstill"
                    or "historical-simulation-stop" &&
                (row.StopCompleted ? row.StopEvidenceKind != "none" : row.StopEvidenceKind == "none") &&
                row.ReportingOperatorId != Guid.Empty &&
                (row.VisibleDistanceMm is not { } distance || double.IsFinite(distance) &&
                    distance is >= 0 and <= 1_000_000) &&
                !row.MissingObligations.IsDefault && row.MissingObligations.Length <= 64 &&
                row.MissingObligations.All(static text => text is { Length: > 0 and <= 128 } &&
                    !text.Any(char.IsControl)) && !row.Sources.IsDefault &&
                row.Sources.Length <= 1024 &&
                row.Sources.All(static text => text is { Length: > 0 and <= 2048 } &&
                    !text.Any(char.IsControl))))
        {
            return false;
        }
        return true;
    }
}
