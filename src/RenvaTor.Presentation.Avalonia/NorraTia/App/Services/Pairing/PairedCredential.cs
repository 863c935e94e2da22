using System;
using System.Runtime.CompilerServices;
using System.Text;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services.Pairing;

/// <summary>
/// Persisted association between a handset (by <see cref="Token"/>), the host
/// (<see cref="HostPort"/>), and the host certificate fingerprint pinned at
/// pairing time.
/// </summary>
public sealed record PairedCredential(
    string Token,
    string HostPort,
    DateTimeOffset ExpiresAt,
    string? CertSha256 = null,
    int ProtocolVersion = 5,
    int? MinimumProtocolVersion = 4,
    int? MaximumProtocolVersion = 5,
    string? ServerBuild = null,
    Guid? DeviceId = null,
    Guid? OpsSessionId = null,
    long? LeaseGeneration = null,
    Guid? TrainId = null,
    string? Role = null,
    CapabilitySet? Capabilities = null,
    bool CapabilitiesUnreadable = false)
{
    /// <summary>
    /// The host's declared capability set as a reconnect-comparable
    /// declaration. A host DECLARES possibly-empty; an absent/malformed
    /// `Capabilities` array is UNREADABLE.
    /// </summary>
    public PairedCapabilityDeclaration EngineCapabilities =>
        CapabilitiesUnreadable ? PairedCapabilityDeclaration.Unreadable
        : Capabilities is not null ? PairedCapabilityDeclaration.Declared(Capabilities)
        : PairedCapabilityDeclaration.Undeclared;

    /// <summary>
    /// Collapses a Pair response's declaration state into the two
    /// PairedCredential fields that store it, with the invariant enforced in
    /// ONE place: Unreadable ⇒ (null, unreadable); Undeclared ⇒ (null,
    /// readable); Declared ⇒ (tokens, readable).
    /// </summary>
    public static (CapabilitySet? Tokens, bool Unreadable) Persist(PairedCapabilityDeclaration declaration) =>
        declaration.State switch
        {
            PairedCapabilityDeclarationState.Declared => (declaration.Tokens, false),
            PairedCapabilityDeclarationState.Unreadable => (null, true),
            _ => (null, false),
        };

    /// <summary>
    /// Pure protocol-window validation for this persisted association.
    /// </summary>
    public bool IsProtocolCompatible =>
        PairingContract.IsPeerCompatible(ProtocolVersion, MinimumProtocolVersion, MaximumProtocolVersion);

    /// <summary>
    /// Complete board/session authority chain, or <see langword="null"/>
    /// when the record predates authority bootstrapping. Neither token nor
    /// endpoint alone is sufficient for later admitted board operations.
    /// </summary>
    public PairedSessionAuthority? SessionAuthority =>
        DeviceId is { } deviceId
        && OpsSessionId is { } opsSessionId
        && LeaseGeneration is { } leaseGeneration
        && TrainId is { } trainId
        && Role is { } role
            ? new(deviceId, opsSessionId, leaseGeneration, trainId, role)
            : null;

    /// <summary>
    /// The board-domain subset of <see cref="SessionAuthority"/>. This is
    /// the only shape later typed operate workflows may accept.
    /// </summary>
    public PairedOperateAuthority? OperateAuthority =>
        SessionAuthority?.OperateAuthority;

    /// <summary>
    /// Hand-written member list for the record's ToString, so the access token does not reach logs
    /// or debugger text. A new positional parameter is not printed unless it is also appended here.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Printing recurses into nested records, such as the capability set and authorities. Deep
        // nesting throws InsufficientExecutionStackException here instead of overflowing the
        // stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Token = ");
        // Any non-empty token prints as "***". A null or empty token prints as nothing, because
        // there is nothing to hide.
        builder.Append(string.IsNullOrEmpty(Token) ? Token : "***");
        builder.Append(", HostPort = ");
        builder.Append(HostPort);
        builder.Append(", ExpiresAt = ");
        builder.Append(ExpiresAt.ToString());
        builder.Append(", CertSha256 = ");
        builder.Append(CertSha256);
        builder.Append(", ProtocolVersion = ");
        builder.Append(ProtocolVersion.ToString());
        builder.Append(", MinimumProtocolVersion = ");
        builder.Append(MinimumProtocolVersion.ToString());
        builder.Append(", MaximumProtocolVersion = ");
        builder.Append(MaximumProtocolVersion.ToString());
        builder.Append(", ServerBuild = ");
        builder.Append(ServerBuild);
        builder.Append(", DeviceId = ");
        builder.Append(DeviceId.ToString());
        builder.Append(", OpsSessionId = ");
        builder.Append(OpsSessionId.ToString());
        builder.Append(", LeaseGeneration = ");
        builder.Append(LeaseGeneration.ToString());
        builder.Append(", TrainId = ");
        builder.Append(TrainId.ToString());
        builder.Append(", Role = ");
        builder.Append(Role);
        builder.Append(", Capabilities = ");
        // The object cast selects Append(object), which calls the value's own ToString and appends
        // nothing for null.
        builder.Append((object?)Capabilities);
        builder.Append(", CapabilitiesUnreadable = ");
        builder.Append(CapabilitiesUnreadable.ToString());
        builder.Append(", EngineCapabilities = ");
        // Derived members are printed too, so the text shows which declaration state the two
        // stored capability fields collapse to.
        builder.Append((object?)EngineCapabilities);
        builder.Append(", IsProtocolCompatible = ");
        builder.Append(IsProtocolCompatible.ToString());
        builder.Append(", SessionAuthority = ");
        // This is empty whenever any of the five authority fields is missing.
        builder.Append((object?)SessionAuthority);
        builder.Append(", OperateAuthority = ");
        builder.Append((object?)OperateAuthority);
        // Returning true tells the record's ToString that members were written, so it adds the
        // space before the closing brace.
        return true;
    }
}
