namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// Native physical train control: claim, distinct restricted prompt, bounded battery/link
/// observation, throttle/direction drive, function,
/// stop, and driver end. Driving requires a claim owned by this native user over the
/// foreground observation; stop and end act on the session's own published claims. Every
/// command opens behind the driver's explicit outcome - the express terminal bypass
/// superseded ADR-0227's emergency 5 s safe-stop.
/// </summary>
public interface IPhysicalControlClient
{
    /// <summary>
    /// Driving requires a claim owned by this native user over the foreground observation.
    /// </summary>
    PhysicalControlSnapshot CurrentPhysicalControl { get; }

    Task<PhysicalControlResult> ReadPhysicalControlAsync(
        PhysicalControlRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalControlResult> ClaimPhysicalTrainAsync(
        PhysicalControlRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalControlResult> ReportPhysicalRestrictedAsync(
        PhysicalControlRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fails without this user's own claim on the train.
    /// </summary>
    Task<PhysicalControlResult> DrivePhysicalTrainAsync(
        PhysicalControlRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalControlResult> SetPhysicalTrainFunctionAsync(
        PhysicalControlRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stop and end act only on the session's own published claims.
    /// </summary>
    Task<PhysicalControlResult> StopPhysicalTrainAsync(
        PhysicalControlRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Like single stop, this acts only on claims this session published.
    /// </summary>
    Task<PhysicalControlResult> StopAllPhysicalTrainsAsync(
        PhysicalControlRequest request,
        CancellationToken cancellationToken = default);

    Task<PhysicalControlResult> EndPhysicalControlAsync(
        PhysicalControlRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The path selects the lap-counting route; the request carries the same claim context as the
    /// other commands.
    /// </summary>
    Task<PhysicalControlResult> CountPhysicalLapsAsync(
        string path,
        PhysicalControlRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Awaits in-flight control commands to their outcome.
    /// </summary>
    Task DrainPhysicalControlAsync();
}
