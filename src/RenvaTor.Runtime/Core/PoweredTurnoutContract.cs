/*
 * Immutable records carry powered turnout data: a binding of a definition to a feedback address,
 * one command, a batch that pairs each command with a transport fence, and a reported position.
 * The batch item and the batch return fixed ToString text, so their contents stay out of string
 * output.
 */
using NorraTia.Domain.Enums.RenvaTor;
namespace RenvaTor.Runtime.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed record PoweredTurnoutBinding(
    RuntimeTurnoutDefinition Definition,
    TurnoutFeedbackAddress Address,
    string? Reason);

/// <summary>
/// Route and Direct default to null, so callers may build a command without either.
/// </summary>
internal sealed record PoweredTurnoutCommand(
    PoweredTurnoutRuntime Source,
    long Version,
    TurnoutIdentity Id,
    TurnoutFeedbackAddress Address,
    TurnoutPosition Position,
    RouteAlignment? Route = null,
    NativeDirectTurnoutAdmission? Direct = null);

internal sealed record PoweredTurnoutBatchItem(
    PoweredTurnoutCommand Device,
    LocoNetTurnoutFence Transport)
{
    /// <summary>
    /// This replaces the default record ToString, which would print every member, including the
    /// command and the fence.
    /// </summary>
    public override string ToString() => "PoweredTurnoutBatchItem(redacted)";
}

internal sealed record PoweredTurnoutBatch(
    PoweredTurnoutRuntime Source,
    HardwareCommandFence Authority,
    long DeviceVersion,
    IReadOnlyList<PoweredTurnoutBatchItem> Items,
    IReadOnlyList<KeyValuePair<TurnoutIdentity, TurnoutPosition>> Targets,
    IReadOnlyDictionary<TurnoutIdentity, TurnoutPosition> Unbound)
{
    public override string ToString() => "PoweredTurnoutBatch(redacted)";
}

/// <summary>
/// Address and InputEpoch are nullable, so a position can be reported without either.
/// </summary>
internal sealed record PoweredTurnoutPosition(
    TurnoutIdentity Id,
    TurnoutPosition Position,
    bool Confirmed,
    TurnoutFeedbackAddress? Address,
    Guid? InputEpoch,
    long ObservationVersion,
    string? Reason);
