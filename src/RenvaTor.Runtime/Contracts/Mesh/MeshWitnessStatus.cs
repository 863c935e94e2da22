using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// One wire endpoint a witness acquisition attempted, with the typed outcome of that
/// attempt (design §14.8.1 v11). The client receives this list and must stop at
/// MaximumEndpoints without trying endpoints outside the holder's witness subnets.
/// </summary>
public sealed record MeshWitnessEndpointAttempt(
    string Address,
    int Port,
    string SubnetPrefix,
    string Kind,
    string Outcome,
    string Detail);

/// <summary>
/// The worker | holder | joiner role's live witness status — the operator surface's one
/// honest answer for "is my mesh holding together, and through whom".
/// Distinguishes a PRIMARY-BUSY holder from a genuine witness outage: a lease held by
/// another home is .Holder with the holder's identity and lease times; only an
/// unreachable store is .Offline. On a joiner, NextAttemptUtc counts DOWN whenever a
/// known holder lease exists (design §14.3.1 v13) — an operator reading a joiner can
/// tell "renewing at ~5 s" from "frozen for up to 45 s". Time fields carry
/// DateTimeOffsets. LocalSubnets annotates that addresses differ by SEGMENT, never by
/// OS (WSL is the living proof).
/// </summary>
public sealed record MeshWitnessStatus(
    string Role,
    string Reason,
    Guid? HolderNodeId,
    string? HolderMachineName,
    long Generation,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset? NextAttemptUtc,
    ImmutableArray<MeshWitnessEndpointAttempt> Attempts,
    ImmutableArray<string> LocalSubnets,
    ImmutableArray<string> HolderSubnets,
    long Acquires)
{
    /// <summary>Role: this daemon holds an unexpired lease, renewed on its cadence.</summary>
    public const string Holder = "holder";

    /// <summary>Role: the store was never reached this session (or era).</summary>
    public const string Joiner = "joiner";

    /// <summary>Reason: no store is configured in any local control file (single-node operation).</summary>
    public const string OfflineRole = "offline";
}
