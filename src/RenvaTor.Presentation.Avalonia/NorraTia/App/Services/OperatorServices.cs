/*
 * Contracts for a conductor-facing catalog: read-only async queries for layouts, trains, procedure
 * steps, switchlists, train summaries and car details, plus switch-request listing and
 * attestation. The two switch members have default bodies that report nothing pending and refuse
 * attestation. The records carry car details, a layout's session lock state and the result of
 * ending a session.
 */
using System.Collections.Generic;

namespace NorraTia.App.Services;

/// <summary>
/// Most car fields are nullable, so any of them may be absent; HasSound and InspectionNotes always
/// carry a value.
/// </summary>
public sealed record ConductorCarDetail(System.Guid CardId, string? CarReportingMark, string? CarType, string? Commodity, string? BillOfLadingNumber, double? LengthFeet, double? EmptyTons, double? LoadTons, string? BrakeType, string? AarMechanical, string? DccAddress, bool HasSound, IReadOnlyList<string> InspectionNotes);

/// <summary>
/// Implementers must supply the six query methods; the switch members work without an override.
/// </summary>
public interface IConductorCatalog
{
    System.Threading.Tasks.Task<IReadOnlyList<OperatorLayout>> ListLayoutsAsync(System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Trains are fetched for one layout id, while the procedure, switchlist, summary and
    /// car-detail queries take train or rolling-stock ids.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<OperatorTrain>> ListTrainsAsync(System.Guid layoutId, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<IReadOnlyList<ConductorProcedureStep>> GetProcedureStackAsync(System.Guid trainId, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<IReadOnlyList<ConductorSwitchlistCard>> GetSwitchlistAsync(System.Guid trainId, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable result lets an implementation return null, so callers must handle a missing
    /// summary.
    /// </summary>
    System.Threading.Tasks.Task<ConductorTrainSummary?> GetTrainSummaryAsync(System.Guid trainId, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// As with the summary, the result may be null.
    /// </summary>
    System.Threading.Tasks.Task<ConductorCarDetail?> GetCarDetailAsync(System.Guid rollingStockId, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Pending switch-thrower requests across every layout. Default is
    /// empty (for implementations that do not serve switch attestation).
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<SwitchRequestItem>> GetSwitchRequestsAsync(System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult<IReadOnlyList<SwitchRequestItem>>(
            System.Array.Empty<SwitchRequestItem>());

    /// <summary>
    /// Record that the conductor has thrown the switch device
    /// <paramref name="nodeGuid"/> to <paramref name="position"/>.
    /// Default returns NotAccepted.
    /// </summary>
    System.Threading.Tasks.Task<SwitchAttestResult> AttestSwitchAsync(
        string nodeGuid,
        string position,
        System.Guid requestId,
        System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult<SwitchAttestResult>(
            SwitchAttestResult.NotAccepted("switch_attestation_unavailable"));
}

/// <summary>
/// The nullable session fields only make sense when a session exists, so Unlocked leaves them null.
/// </summary>
public sealed record LayoutSessionLockState(System.Guid LayoutId, bool IsLocked, string? Sentence, bool CanEnd, bool IsThisComputer, System.Guid? SessionId, string? SessionName)
{
    /// <summary>
    /// Unlocked(id) yields IsLocked, CanEnd and IsThisComputer all false, with Sentence, SessionId
    /// and SessionName null.
    /// </summary>
    public static LayoutSessionLockState Unlocked(System.Guid layoutId) => new(layoutId, false, null, false, false, null, null);
}

/// <summary>
/// Notice defaults to null, so a two-argument construction leaves it unset.
/// </summary>
public sealed record LayoutSessionEndOutcome(bool Success, string? Error, string? Notice = null);
