using System.Diagnostics.CodeAnalysis;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// What one step button does when the cabin taps it. <see cref="Done"/> when the step
/// ran; otherwise <see cref="Message"/> says what happened instead,
/// for the cabin to say in its own voice.
/// </summary>
/// <param name="Performed">True when the cabin fired the step.</param>
/// <param name="Message">What to say when the cabin did NOT fire it.</param>
public sealed record TrainMovementStepOutcome(bool Performed, string? Message)
{
    /// <summary>The step ran.</summary>
    public static TrainMovementStepOutcome Done { get; } = new(true, null);
}

/// <summary>
/// Runs a train's movement steps for the cabin: diagnoses the open train, reads
/// health, and performs one step at a time.
/// </summary>
public interface ITrainMovementControl
{
    /// <summary>True only when the control can be used; the panel says so when false.</summary>
    bool IsAvailable { get; }

    /// <summary>The step-by-step plan a Yard movement panel reads for the open train.</summary>
    Task<TrainMovementResult> DiagnoseAsync(Guid trainId, CancellationToken cancellationToken = default);

    /// <summary>One read for redraws without replacing the Yard movement state.</summary>
    Task<TrainMovementResult> ReadHealthAsync(CancellationToken cancellationToken = default);

    /// <summary>True only when the step can be performed now (the panel disables the button otherwise).</summary>
    bool CanPerform(TrainMovementNextStep step);

    /// <summary>
    /// Performs the said step once and reports what actually happened.
    /// </summary>
    Task<TrainMovementStepOutcome> PerformAsync(TrainMovementNextStep step,
                                                CancellationToken cancellationToken = default);

    /// <summary>
    /// Cuts the consist of the given train according to the check. By default the
    /// step is not available and nothing is performed.
    /// </summary>
    Task<TrainMovementStepOutcome> UnlinkConsistAsync(Guid trainId, TrainMovementCheck check,
                                                      CancellationToken cancellationToken = default)
        => Task.FromResult(new TrainMovementStepOutcome(false, "This step is not available on this screen."));
}

/// <summary>
/// Holds the one button's navigation delegate until it is wired, so the panel reads
/// the delegate at click time instead of capturing it at build time.
/// </summary>
public sealed class TrainMovementNavigator
{
    /// <summary>
    /// Switch to an open screen by name; returns true when it switched.
    /// The cabin wires this once its navigation exists.
    /// </summary>
    public Func<string, bool>? Navigate { get; set; }
}
