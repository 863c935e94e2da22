using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// One configured endpoint and the state the dialler is in for it.
///
/// <para><paramref name="State"/> strings are stable contract values:</para>
/// <list type="bullet">
///   <item><c>"linked"</c> — the peer is currently linked.</item>
///   <item><c>"dialling"</c> — a connect attempt is in progress.</item>
///   <item><c>"backing_off"</c> — waiting until
///   <see cref="NextAttemptUtc"/> before the next connect attempt.</item>
///   <item><c>"refused"</c> — the endpoint has been refused;
///   <see cref="Reason"/> carries the reason.</item>
/// </list>
///
/// <para><see cref="Source"/> strings are stable contract values:
/// <c>"configured"</c>, <c>"operator"</c>, <c>"discovered"</c>,
/// <c>"witness"</c>. <see cref="Addresses"/> holds the resolved addresses
/// with their dial outcomes. <see cref="PinSupplied"/> reports whether a
/// pinned fingerprint was supplied for the endpoint.</para>
/// </summary>
public sealed record MeshEndpointStatus(
    string Host,
    int Port,
    string Source,
    Guid? NodeId,
    string State,
    string? Reason,
    ImmutableArray<MeshDialOutcome> Addresses,
    int ConsecutiveFailures,
    DateTimeOffset? NextAttemptUtc,
    bool PinSupplied)
{
    /// <summary>
    /// These constants are the State values listed above; consumers compare against the strings, so
    /// changing a value breaks the contract even if every reference here is updated.
    /// </summary>
    public const string Linked = "linked";
    public const string Dialling = "dialling";
    public const string BackingOff = "backing_off";
    public const string Refused = "refused";

    /// <summary>
    /// Source values share this record with the State constants, so the two groups are told apart
    /// only by name; keep each new value out of the other group's set.
    /// </summary>
    public const string Configured = "configured";
    public const string Operator = "operator";
    public const string Discovered = "discovered";
    public const string Witness = "witness";
}
