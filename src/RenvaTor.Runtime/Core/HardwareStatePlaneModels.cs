/*
 * Immutable records hold signal-head data: one addressed output command, a head's calculated
 * aspect and output outcome, and a head's binding to a connection, driver family and raw JSON
 * data.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// IsSteadyDanger defaults to false, so callers may leave it out.
/// </summary>
internal sealed record NativeSignalOutputCommand(
    Guid ConnectionId,
    int Address,
    bool Thrown,
    bool IsSteadyDanger = false);
internal sealed record NativeSignalHeadOutput(
    Guid SignalNodeId,
    Guid MastId,
    int Ordinal,
    Guid? ConnectionId,
    int? HeadBaseAddress,
    string CalculatedAspectCode,
    string OutputAppearance,
    bool? Accepted,
    bool EffectUncertain,
    string Reason,
    long? LastAcceptedTickSequence);
internal sealed record NativeSignalHeadBinding(
    Guid HeadId,
    Guid MastId,
    Guid SignalNodeId,
    int Ordinal,
    Guid? ConnectionId,
    string DriverFamily,
    int? HeadBaseAddress,
    string Reason,
    JsonElement Data);
