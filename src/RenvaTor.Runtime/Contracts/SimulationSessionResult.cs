/*
 * Carries the outcome of one simulation launch: a success flag, account and session snapshots, an
 * optional error message, and optional per-area snapshots that are filled in with object
 * initializers or with-expressions.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Aggregate result of one user-simulation launch.</summary>
public sealed record SimulationSessionResult(
    bool Success,
    UserAccountSnapshot Account,
    SimulationSessionSnapshot Session,
    string ErrorMessage = null)
{
    /// <summary>
    /// A null snapshot is left out of the JSON output instead of being written as null, so the
    /// payload holds only the areas that were set; each optional property below follows the same
    /// rule.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationFormationSnapshot Formation { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationFreightSnapshot Freight { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationIndustrySnapshot Industry { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationInspectionSnapshot Inspection { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationMechanicSnapshot Mechanic { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationUsageSnapshot Usage { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationDiagramSnapshot Diagram { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationTrackWorkSnapshot TrackWork { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TrainCompositionSnapshot Composition { get; init; }
}
