using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// Why a join attempt did not start — actionable copy for OPS (layout era vs station era,
/// session not active, no accepted default locomotive, offline). Success is silent in OPS.
/// </summary>
public sealed record OpsSessionJoinResult(bool Success, string? Error)
{
    public static OpsSessionJoinResult Ok() => new(true, null);

    public static OpsSessionJoinResult Fail(string error) => new(false, error);
}

/// <summary>
/// CanEnd null and false are treated the same: OffersEnd is true only when the catalog explicitly
/// returned true.
/// </summary>
public sealed record OpsSessionSummary(
    Guid Id,
    string Name,
    string StatusLabel,
    Guid LayoutId,
    int ParticipantCount,
    SessionRichness? Richness = null,
    bool? CanEnd = null)
{
    /// <summary>True when this station can offer operator end authority for the row.</summary>
    public bool OffersEnd => CanEnd == true;
}

/// <summary>Shop-catalog participant — who is running this layout (Option 4).</summary>
public sealed record OpsParticipant(
    Guid Id,
    string DisplayName,
    string ParticipantType,
    string AuthorityLevel);

/// <summary>Why a dispatch command phase did not apply hardware state (Start/Pause/Resume/Complete).</summary>
public sealed record OpsSessionActionResult(
    bool Success,
    string? Error,
    Guid LayoutId = default,
    NorraTia.RenvaTor.Contracts.FunctionDispatchAggregate? FunctionDispatch = null,
    bool AuthorityFencePending = false)
{
    /// <summary>
    /// If layoutId is not supplied, LayoutId is Guid.Empty. Callers that need the layout must pass
    /// it.
    /// </summary>
    public static OpsSessionActionResult Ok(
        Guid layoutId = default,
        NorraTia.RenvaTor.Contracts.FunctionDispatchAggregate? functionDispatch = null,
        bool authorityFencePending = false) =>
        new(true, null, layoutId, functionDispatch, authorityFencePending);

    /// <summary>
    /// A failure keeps only the error and any dispatch aggregate. LayoutId stays Guid.Empty and
    /// AuthorityFencePending stays false. A failed phase can still render per-target counts through
    /// BuildCriticalWarning.
    /// </summary>
    public static OpsSessionActionResult Fail(
        string error,
        NorraTia.RenvaTor.Contracts.FunctionDispatchAggregate? functionDispatch = null) =>
        new(false, error, FunctionDispatch: functionDispatch);
}

public interface IOpsSessionCatalog
{
    Task<IReadOnlyList<OpsSessionSummary>> ListActiveAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OpsParticipant>> GetParticipantsAsync(Guid sessionId, CancellationToken cancellationToken = default);

    Task<OpsSessionCreateResult> CreateAsync(
        Guid layoutId,
        string? sessionName,
        RailroadEra? era,
        SessionRichness richness,
        CancellationToken cancellationToken = default);

    Task<OpsSessionJoinResult> JoinAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Broadcast PH6 state change to all participants; row returns Ready.</summary>
    Task<OpsSessionActionResult> StartAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Broadcast PH6 state change to all participants; row returns Ready.</summary>
    Task<OpsSessionActionResult> PauseAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Broadcast PH6 state change to all participants; row returns Ready.</summary>
    Task<OpsSessionActionResult> ResumeAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Broadcast completion to all participants; clears the operator's local running session
    /// but stays in the list at Ready so the operator can open another session
    /// (operator decision 2026-06-07: "NOT stop and go to a new screen").
    /// </summary>
    Task<OpsSessionActionResult> CompleteAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>End the owned session; target enters Closing (PH8) and hardware quiesce is attempted.</summary>
    Task<SessionEndResult> EndAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // A cancelled token throws here instead of producing a failure result.
        cancellationToken.ThrowIfCancellationRequested();
        // Catalogs that do not override EndAsync always report session_end_not_offered. The code
        // is kept in the message text so it stays visible to the operator.
        return Task.FromResult(SessionEndResult.Fail("session_end_not_offered", "This station cannot end sessions it does not hold (session_end_not_offered)."));
    }
}
