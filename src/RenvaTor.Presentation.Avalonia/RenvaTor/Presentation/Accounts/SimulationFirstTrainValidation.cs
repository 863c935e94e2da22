/*
 * Decides whether a first-train placement report is self-consistent and, when it names a placed
 * train, whether that train is among the observed trains. A null report counts as valid. The
 * status decides the shape: the two placed statuses need a train, and every other status must name
 * no train or block.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class SimulationFirstTrainValidation
{
    public static bool Valid(SimulationFirstTrainReport? report, ImmutableArray<SimulationTrainObservation> trains)
    {
        if (report is null)
        {
            return true;
        }
        // BlockNodeId may be null but never Guid.Empty, and a BlockName requires a BlockNodeId.
        if (!SimulationFirstTrainProtocol.IsStatus(report.Status) || !Sentence(report.Message) ||
            !OptionalName(report.TrainName) || !OptionalName(report.BlockName) ||
            report.BlockNodeId == Guid.Empty || report.BlockName is not null && report.BlockNodeId is null)
        {
            return false;
        }
        if (report.Status is "placed" or "already_placed")
        {
            // A default trains array skips the membership check. Only "placed" also needs both
            // block fields.
            return report.TrainId is { } train && train != Guid.Empty && report.TrainName is not null &&
                report.Reason is null && (trains.IsDefault || trains.Any(row => row.TrainId == train)) &&
                (report.Status == "already_placed" || report.BlockNodeId is not null && report.BlockName is not null);
        }
        // Because of the check above, a null BlockNodeId here also forces BlockName to be null.
        return report.TrainId is null && report.TrainName is null && report.BlockNodeId is null &&
            (report.Status == "no_fit"
                ? TrainStartingPositionProtocol.IsToken(report.Reason)
                : report.Reason is null);
    }

    /// <summary>
    /// Rejects U+2014 as well as control characters.
    /// </summary>
    private static bool Sentence(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 600 &&
        !value.Any(char.IsControl) && !value.Contains('\u2014');

    private static bool OptionalName(string? value) => value is null ||
        (!string.IsNullOrWhiteSpace(value) && value.Length <= 240 && !value.Any(char.IsControl));
}
