using System.Collections.ObjectModel;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// Sanitized per-Throttle state as projected by a host REST response.
/// </summary>
/// <remarks>
/// <see cref="EmergencyStopKnown"/> and <see cref="SpeedDirectionKnown"/> express
/// whether those values are known rather than hard-coded clear or forward sentinels.
/// </remarks>
public sealed record ThrottleStateView(
    string ThrottleId,
    string CabName,
    int SpeedStep,
    int MaxSpeedStep,
    bool DirectionForward,
    EOperatingMode? Mode,
    bool EmergencyStopActive,
    IReadOnlyDictionary<int, bool> FunctionStates,
    bool SpeedDirectionKnown,
    bool EmergencyStopKnown = true,
    Guid? SourceConnectionId = null,
    Guid? ConnectionEpoch = null,
    Guid? InputEpoch = null,
    long? ObservationSequence = null)
{
    /// <summary>
    /// One shared empty map that the convenience constructor passes as FunctionStates, so that
    /// member is never null even when no functions were read. Sharing it across every instance is
    /// possible because the inner Dictionary is reachable only through this read-only wrapper and
    /// so never changes. Record equality compares FunctionStates by reference, so views built
    /// through that constructor match on this member, while an equally empty map from elsewhere
    /// does not.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, bool> EmptyFunctionStates =
        new ReadOnlyDictionary<int, bool>(new Dictionary<int, bool>());

    /// <summary>
    /// Convenience constructor for callers that already resolved a concrete
    /// <see cref="EOperatingMode"/> and read the state complete rather than partial.
    /// </summary>
    public ThrottleStateView(
        string throttleId,
        string cabName,
        int speedStep,
        int maxSpeedStep,
        bool directionForward,
        EOperatingMode mode,
        bool emergencyStopActive)
        : this(
            throttleId,
            cabName,
            speedStep,
            maxSpeedStep,
            directionForward,
            mode,
            emergencyStopActive,
            EmptyFunctionStates,
            true,
            true)
    {
    }

    /// <summary>
    /// <c>true</c> when the host resolved a concrete operating mode for this
    /// Throttle.
    /// </summary>
    public bool ModeKnown =>
        Mode is not null;

    /// <summary>
    /// Display string for the operating mode; an unresolved mode renders as
    /// <c>"unknown"</c>.
    /// </summary>
    public string ModeText =>
        Mode?.ToString() ?? "unknown";

    /// <summary>Source connection identifier.</summary>
    public Guid? SourceConnectionId { get; init; } = SourceConnectionId;

    /// <summary>Epoch of the connection generation for this observation.</summary>
    public Guid? ConnectionEpoch { get; init; } = ConnectionEpoch;

    /// <summary>Identity of the input which produced a command.</summary>
    public Guid? InputEpoch { get; init; } = InputEpoch;

    /// <summary>Ordering number within <see cref="ConnectionEpoch"/>.</summary>
    public long? ObservationSequence { get; init; } = ObservationSequence;
}
