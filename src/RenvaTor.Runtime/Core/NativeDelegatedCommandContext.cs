/*
 * Holds the identity, grant and source-tenure proofs behind a command delegated from a phone, and
 * checks them in a fixed order before the command may act. ForPhone is the only factory here: it
 * always sets PhoneOrigin to true and requires an authorization callback. Protect returns a
 * refusal code for the first proof that is missing or invalid. Only when all five proofs pass does
 * its result come from the hardware fence's manual-authorization read of the stored callback.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeDelegatedCommandContext
{
    /// <summary>
    /// Stores each argument unchanged and validates nothing, so Protect is the place where missing
    /// or stale proofs are caught.
    /// </summary>
    private NativeDelegatedCommandContext(
        bool phoneOrigin,
        Guid deviceId,
        Guid delegatingActor,
        NativePhoneTrainGrant grant,
        SourceTenureProof? workProof,
        SourceTenureProof? deviceProof,
        SourceTenureProof? connectionProof,
        SourceTenureProof? inputProof,
        SourceTenureProof? clientProof,
        Func<string>? authorization)
    {
        PhoneOrigin = phoneOrigin;
        DeviceId = deviceId;
        DelegatingActor = delegatingActor;
        Grant = grant;
        WorkProof = workProof;
        DeviceProof = deviceProof;
        ConnectionProof = connectionProof;
        InputProof = inputProof;
        ClientProof = clientProof;
        Authorization = authorization;
    }

    internal bool PhoneOrigin { get; }
    internal Guid DeviceId { get; }
    internal Guid DelegatingActor { get; }
    internal NativePhoneTrainGrant Grant { get; }
    internal SourceTenureProof? WorkProof { get; }
    internal SourceTenureProof? DeviceProof { get; }
    internal SourceTenureProof? ConnectionProof { get; }
    internal SourceTenureProof? InputProof { get; }
    internal SourceTenureProof? ClientProof { get; }
    /// <summary>
    /// The property type allows null, but ForPhone takes a non-nullable callback, which Protect
    /// passes to the fence unchanged.
    /// </summary>
    internal Func<string>? Authorization { get; }

    internal static NativeDelegatedCommandContext ForPhone(
        Guid deviceId, Guid delegatingActor,
        NativePhoneTrainGrant grant, SourceTenureProof? workProof,
        SourceTenureProof? deviceProof,
        SourceTenureProof? connectionProof,
        SourceTenureProof? inputProof,
        SourceTenureProof? clientProof,
        Func<string> authorization) =>
        new(true, deviceId, delegatingActor, grant, workProof,
            deviceProof, connectionProof, inputProof, clientProof, authorization);

    internal string? Protect()
    {
        // Work and device proof failures return the same code, so a caller cannot tell which of
        // the two failed.
        if (WorkProof is null || !WorkProof.IsValid)
        {
            return "native_physical_authority_changed";
        }
        if (DeviceProof is null || !DeviceProof.IsValid)
        {
            return "native_physical_authority_changed";
        }
        // Connection and input proofs are checked as a pair and share the hosted-cab source code.
        // They are checked only after work and device proofs pass.
        if (ConnectionProof is null || !ConnectionProof.IsValid ||
            InputProof is null || !InputProof.IsValid)
        {
            return "hosted_cab_source_proof_invalid";
        }
        if (ClientProof is null || !ClientProof.IsValid)
        {
            return "hosted_cab_client_proof_invalid";
        }
        // Reached only when all five proofs are present and valid, so the callback never reaches
        // the fence for an already refused context.
        return HardwareCommandFence.ReadNativeManualAuthorization(
            Authorization);
    }
}
