namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// Observation, lifecycle, production, consist-study, natural client/opaque UUID retry, candidate-only diagram, route
/// lifecycle and buffered-episode read crossings for presentation. Authority envelope and
/// host-held lab/user credentials remain outside presentation. Same-layout resume receives only
/// the visible organization sample and client id. Disconnected or pre-effect outcomes retain the
/// client id and sample. A transport loss with unknown acceptance retains the local client id/sample
/// for only the explicit post-authority outcome read; a post-acceptance network tail seals its id.
/// </summary>
public interface ISimulationSessionClient
{
    /// <summary>
    /// The authority envelope and host-held credentials never appear here.
    /// </summary>
    NativeSimulationContext SimulationContext { get; }
    UserAccountObservation AccountObservation { get; }
    event EventHandler Changed;
    /// <summary>
    /// Same-layout resume receives only the visible organization sample and client id.
    /// </summary>
    Task<SimulationSessionResult> GetSimulationSessionAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Disconnected or pre-effect outcomes keep the client id and sample for a retry.
    /// </summary>
    Task<SimulationSessionResult> StartSimulationSessionAsync(StartSimulationSessionRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// After a transport loss with unknown acceptance, the id is kept only for the explicit
    /// post-authority outcome read; a post-acceptance network tail seals it.
    /// </summary>
    Task<SimulationSessionResult> SendSimulationCommandAsync(SimulationSessionCommand command, CancellationToken cancellationToken = default);
    Task<SimulationSessionResult> SendSimulationDispatchAsync(SimulationDispatchCommand command, CancellationToken cancellationToken = default);
    Task<SimulationSessionResult> SendSimulationClockAsync(SimulationClockCommand command, CancellationToken cancellationToken = default);
    Task<SimulationSessionResult> SendSimulationScheduleAsync(SimulationScheduleCommand command, CancellationToken cancellationToken = default);
    Task<SimulationSessionResult> SendSimulationOperationsAsync(SimulationOperationsCommand command, CancellationToken cancellationToken = default);
    Task<SimulationSessionResult> SendSimulationIndustryAsync(SimulationIndustryCommand command, CancellationToken cancellationToken = default);
    Task<SimulationSessionResult> SendSimulationInspectionAsync(SimulationInspectionCommand command, CancellationToken cancellationToken = default);
    Task<SimulationSessionResult> SendSimulationUsageAsync(SimulationUsageCommand command, CancellationToken cancellationToken = default);
    Task<SimulationSessionResult> SendSimulationMechanicAsync(SimulationMechanicCommand command, CancellationToken cancellationToken = default);
    /// <summary>
    /// Extract a consist from composition and leave it at a typed lead-axle candidate.
    /// This creates no command, reservation or authority. Confirmation is presentation-owned.
    /// </summary>
    Task<SimulationSessionResult> GetSimulationDiagramAsync(SimulationDiagramRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// When includeRead is false, pending reads are not awaited.
    /// </summary>
    Task DrainSimulationAsync(bool includeRead = true);
}
