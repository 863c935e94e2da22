/*
 * Immutable records carry the outcomes of opening a hosted cab source, releasing it and projecting
 * its state, plus the handle for an opened source. Each Refuse factory builds a result with
 * Accepted false and a null or optional payload.
 */
using System;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

internal sealed record HostedCabSourceOpenResult(bool Accepted, HostedCabSourceHandle? Source, string Reason)
{
    /// <summary>
    /// A refused open never carries a source handle, only the reason.
    /// </summary>
    internal static HostedCabSourceOpenResult Refuse(string reason) =>
        new(false, null, reason);
}

internal sealed record HostedCabReleaseResult(
    bool Accepted,
    Guid? ObligationId,
    Guid? AttemptId,
    string Status,
    string Reason,
    NativeManualControlResult? Stop)
{
    /// <summary>
    /// Status defaults to "refused", while the optional ids and stop result let a refusal still
    /// report what it concerned.
    /// </summary>
    internal static HostedCabReleaseResult Refuse(
        string reason,
        Guid? obligationId = null,
        Guid? attemptId = null,
        string status = "refused",
        NativeManualControlResult? stop = null) =>
        new(false, obligationId, attemptId, status, reason, stop);
}

internal sealed record HostedCabProjection(
    Guid RegistrationId,
    Guid TrainId,
    int VirtualAddress,
    HostedCabAppliedMotion AppliedMotion,
    HostedCabConfirmedFunctions ConfirmedFunctions,
    HostedCabDecoderFunctions DecoderFunctions)
{
    /// <summary>
    /// This stays null unless an object initializer sets it; the null! only silences the nullable
    /// warning.
    /// </summary>
    internal NativeSafetyStopNotice SafetyNotice { get; init; } = null!;
}

internal sealed record HostedCabProjectionResult(
    bool Accepted,
    HostedCabProjection? Projection,
    string Reason);

/// <summary>
/// Pairs the connection and input epochs with a tenure proof for each.
/// </summary>
internal sealed record HostedCabSourceHandle(
    Guid Identity,
    Guid RuntimeId,
    Guid SessionId,
    Guid ConnectionId,
    Guid ConnectionEpoch,
    Guid InputEpoch,
    SourceTenureProof ConnectionProof,
    SourceTenureProof InputProof);
