using System;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Clock;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// Starts, for the CTC dispatcher, the piece of the layout that puts trains
/// on the railroad: a simulation session whose actuators drive the model, or
/// control of the railroad's physical actuators.
/// </summary>
public interface ICtcDriveStarter
{
    /// <summary>
    /// Refusals come back as a CtcDriveStart built by CtcDriveStart.Refused, carrying the reason
    /// and the step to take next.
    /// </summary>
    Task<CtcDriveStart> StartAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The power state the layout's command station connections currently
    /// assert.
    /// </summary>
    Task<CtcTrackPower> ReadTrackPowerAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Commands that power state on the layout's command stations.
    /// </summary>
    Task<CtcTrackPowerChange> SetTrackPowerAsync(Guid layoutId, bool on, CancellationToken cancellationToken = default);

    /// <summary>
    /// The layout's simulation clock, when one is running, with every Guid a
    /// clock command needs. Null when no clock is available.
    /// </summary>
    Task<CtcModelClock> ReadModelClockAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<CtcModelClock>(null);

    /// <summary>
    /// Commands the running clock against the dispatcher's last snapshot.
    /// <paramref name="action"/> names the command; <paramref name="time"/>
    /// and <paramref name="ratio"/> carry its values where it needs them.
    /// </summary>
    Task<CtcModelClockChange> CommandModelClockAsync(
        CtcModelClock basis,
        string action,
        DateTimeOffset? time,
        float? ratio,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new CtcModelClockChange(
            false, ModelClockText.Refusal("model_clock_unavailable")));
}

/// <param name="LayoutId">
/// The layout the snapshot was read against.
/// </param>
/// <param name="Physical">
/// The native railroad controls the clock.
/// </param>
/// <param name="Clock">
/// What the layout's run is doing now.
/// </param>
public sealed record CtcModelClock(
    Guid LayoutId,
    Guid SessionId,
    bool Physical,
    SimulationClockSnapshot Clock);

/// <summary>
/// What a clock command answered, in words the dispatcher's status line can
/// carry unchanged.
/// </summary>
public sealed record CtcModelClockChange(
    bool Sent,
    string Message);

/// <summary>What a command station connection asserts about track power.</summary>
public sealed record CtcTrackPower(
    Guid ConnectionId,
    string Label,
    bool? On);

/// <summary>The answer to a track power change.</summary>
public sealed record CtcTrackPowerChange(
    bool Sent,
    string Message);

/// <summary>
/// Started false always pairs with Kind None when built through Refused. Reason stays null on a
/// success, and NextStep defaults to None.
/// </summary>
public sealed record CtcDriveStart(
    bool Started,
    CtcDriveKind Kind,
    string Message,
    CtcDriveNextStep NextStep = CtcDriveNextStep.None,
    string? Reason = null)
{
    /// <summary>
    /// Session is set by init rather than through the constructor, so Refused never fills it; the
    /// session can be supplied only when a start is built another way.
    /// </summary>
    public CtcDriveSession? Session { get; init; }

    /// <summary>
    /// The argument order is reason, message, next step, but the constructor takes message before
    /// reason. Swapping the two strings compiles without an error and shows the machine code as the
    /// message.
    /// </summary>
    public static CtcDriveStart Refused(string reason, string message, CtcDriveNextStep next) =>
        new(false, CtcDriveKind.None, message, next, reason);
}
