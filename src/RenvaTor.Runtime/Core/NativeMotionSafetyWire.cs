using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The closed, versioned selector replacing ADR-0109's open reset grammar.
/// Any prose form or an engine older than this selector is typed incompatibility, never a silent reset.
/// </summary>
internal sealed record NativeMarkerResetMode(
    string Name,
    NativeMarkerResetParameter Parameter,
    NativeMarkerResetTrigger ResetsOn,
    bool ForcedLiftsVeto)
{
    /// <summary>
    /// When <see cref="Parameter"/> is <see cref="NativeMarkerResetParameter.DurationMs"/>, the
    /// open duration in milliseconds; absent otherwise.
    /// </summary>
    public int? PollMs { get; init; }

    /// <summary>The reviewed edge that starts the marker's life.</summary>
    public NativeMarkerActivation OnActivation { get; init; }

    /// <summary>The reviewed edge that returns proceed to zero.</summary>
    public NativeMarkerInputOff OnInputOff { get; init; }

    /// <summary>Availability refinement: didn't vs couldn't</summary>
    public bool Applied =>
        ResetsOn != NativeMarkerResetTrigger.Unestablished &&
        OnInputOff != NativeMarkerInputOff.Unestablished;
}

/// <summary>One immutable distance sample of the selected, authenticated consist.</summary>
internal sealed record NativeMeasuredBrakingRow(
    Guid LocomotiveId,
    int SpeedStep,
    bool DecoderForward,
    string FormationHash,
    string Grade,
    string BaselineIdentity,
    double DistanceMillimetres,
    DateTimeOffset CompletedAtUtc)
{
    /// <summary>Bounds repeated exact-library-groups without making planning unbounded.</summary>
    internal const int MaximumRows = 4096;

    /// <summary>Every durable censored sample for the currently selected variant.</summary>
    internal static ImmutableArray<NativeMeasuredBrakingRow> FromLibrary(
        NativeLocomotiveSpeedLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);
        if (library.SelectedVariantId is not { } selectedVariantId ||
            library.BrakingObservations.IsDefaultOrEmpty)
        {
            // An empty array, never a default one, is returned when no variant is selected.
            return [];
        }

        ImmutableArray<NativeMeasuredBrakingRow>.Builder rows =
            ImmutableArray.CreateBuilder<NativeMeasuredBrakingRow>();
        foreach (NativeLocomotiveBrakingObservation? observation in library.BrakingObservations)
        {
            // The cap is checked before each observation, so at most 4096 accepted rows are kept;
            // anything later in library order is dropped, even if it would qualify.
            if (rows.Count >= MaximumRows)
            {
                break;
            }
            // Only observations with exactly one running receipt are used; zero or several
            // receipts leave no single speed step and direction to attribute the distance to.
            if (observation is null || observation.SourceVariantId != selectedVariantId ||
                observation.RunningReceipts.IsDefaultOrEmpty ||
                observation.RunningReceipts.Length != 1)
            {
                continue;
            }

            NativeManualUnitCommand runningCommand = observation.RunningReceipts[0].Command;
            // Speed steps outside 2 to 128 inclusive, or a command with no direction, are skipped
            // rather than clamped.
            if (runningCommand.SpeedStep is not { } speedStep ||
                speedStep < 2 || speedStep > 128 ||
                runningCommand.Forward is not { } decoderForward)
            {
                continue;
            }

            double distance = observation.Rest.DistanceFromReferenceMm;
            // NaN, infinite, zero or negative distances are rejected, as are rows missing a
            // formation hash, grade or baseline identity.
            if (!double.IsFinite(distance) || distance <= 0d ||
                string.IsNullOrEmpty(observation.OriginalFormation.Hash) ||
                string.IsNullOrEmpty(observation.Reference.Grade) ||
                string.IsNullOrEmpty(observation.BaselineIdentity))
            {
                continue;
            }

            rows.Add(new NativeMeasuredBrakingRow(
                observation.OriginalBinding.LocomotiveId,
                speedStep,
                decoderForward,
                observation.OriginalFormation.Hash,
                observation.Reference.Grade,
                observation.BaselineIdentity,
                distance,
                observation.CompletedAtUtc));
        }
        return rows.ToImmutable();
    }
}

/// <summary>Pure provenance carried only by a newer candidate.</summary>
internal sealed record NativeMeasuredBrakingCandidate(
    bool SpeedStepMatches,
    bool DirectionMatches,
    bool FormationMatches,
    bool GradeMatches,
    bool SourceCalibrationMatches,
    DateTimeOffset CompletedAtUtc);

/// <summary>Sparse public ratchet snapshot; named after the corpus fact it represents.</summary>
internal static class NativeMovementSpeedCapability
{
    internal const int EngineVersion = 13;

    /// <summary>
    /// Both names must match exactly, case included.
    /// </summary>
    internal static bool Hook(string trigger, string action) =>
        trigger == "BeforeTrainMovement" && action == "movement.limitSpeedMph";

    /// <summary>
    /// A null expression compiles as an empty string. A null compiled expression counts as not
    /// using train facts, so the result is 0, not EngineVersion.
    /// </summary>
    internal static int Minimum(string trigger, string action, string expression) =>
        !Hook(trigger, action) || NativeRuleExpression.Compile(expression ?? "").
            Expression?.UsesMovementTrainFacts != true
            ? 0
            : EngineVersion;
}
