using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// A hardware device reachable from one node.
public sealed record MeshHardwareConnection(string ConnectionId, string System, bool Reachable)
{
    /// <summary>
    /// Excluded from serialization, so the check is recomputed on each read and never travels on
    /// the wire.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed
        => ConnectionId is { Length: >= 1 and <= 128 } connectionId
           && connectionId.All(character => !char.IsControl(character))
           && this.System is { Length: >= 1 and <= 64 } system
           && system.All(character => !char.IsControl(character));
}

/// The capability one node claims for placement planning. Every figure is this
/// node's own declaration. An unmeasured figure is
/// <see langword="null"/> / absent / unknown.
public sealed partial record MeshNodeCapability(
    double? CpuScore,
    double? GpuScore,
    int? MemoryMb,
    double? NetworkLatencyMs,
    bool HasHardware,
    bool? CanReachCloud,
    ImmutableArray<NodeCapabilityProbeResult> Probes,
    ImmutableArray<MeshHardwareConnection> Hardware)
{
    public const int MaximumEntries = 64;

    [JsonIgnore]
    public bool IsWellFormed
    {
        get
        {
            // Every scalar is finite and non-negative — a NaN or negative figure
            // from a buggy provider must not be encodable as if it were a valid
            // claim.
            if (!Finite(CpuScore) || !Finite(GpuScore) || MemoryMb is < 0 || !Finite(NetworkLatencyMs))
            {
                return false;
            }

            // Probes must be initialized and hold at most MaximumEntries items, and every probe is
            // checked. A default (uninitialized) array fails here rather than throwing later
            // during enumeration.
            if (Probes.IsDefault || Probes.Length > MaximumEntries
                || !Probes.All(probe => probe is not null
                    && IsProbeName(probe.Name)
                    && MeshProtocol.IsToken(probe.Outcome)
                    && (probe.Reason is null || MeshProtocol.IsToken(probe.Reason))
                    && Finite(probe.Value)
                    && probe.Unit is not null and { Length: >= 0 and <= 32 }))
            {
                return false;
            }

            // The hardware list follows the same rules as probes: it must be initialized, hold at
            // most 64 entries, and contain no null connection.
            return !Hardware.IsDefault && Hardware.Length <= MaximumEntries
                && Hardware.All(connection => connection is not null && connection.IsWellFormed);
        }
    }

    /// <summary>
    /// A null figure counts as valid because it means unmeasured. A present value must be finite
    /// and at least zero, so infinity, NaN and -0.5 all fail.
    /// </summary>
    private static bool Finite(double? value) => value is null || (double.IsFinite(value.Value) && value.Value >= 0.0);

    /// <summary>
    /// The name length cap reuses MaximumEntries, so it is 64 characters. Only lowercase ASCII
    /// letters, digits, '_' and '-' are accepted, which means "cpu_bench-1" passes and "Cpu" fails.
    /// </summary>
    private static bool IsProbeName(string? name)
        => name is { Length: >= 1 and <= MaximumEntries }
           && name.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-');

    /// Builds a capability from a local capability snapshot, adding the declared
    /// hardware inventory.
    public static MeshNodeCapability FromSnapshot(
        NodeCapabilitySnapshot snapshot,
        bool? canReachCloud = null,
        ImmutableArray<MeshHardwareConnection> hardware = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return new MeshNodeCapability(
            snapshot.CpuScore,
            snapshot.GpuScore,
            snapshot.MemoryMb,
            snapshot.NetworkLatencyMs,
            snapshot.HasHardware,
            canReachCloud,
            snapshot.Probes.IsDefault ? [] : snapshot.Probes,
            hardware.IsDefault ? [] : hardware);
    }
}

/// Announces a node's declared capability. <paramref name="Revision"/>
/// starts from 1.
public sealed record MeshCapabilityAdvertisement(long Revision, MeshNodeCapability Capability)
    : IMeshMessage
{
    public static string Kind => "capability";

    [JsonIgnore]
    public bool IsWellFormed => Revision >= 1 && Capability is not null && Capability.IsWellFormed;
}

/// The decode outcome: an accepted envelope, or a reason.
public sealed record MeshDecodeResult(MeshEnvelope? Envelope, string? Reason)
{
    /// <summary>
    /// A result with an envelope counts as accepted whatever Reason holds.
    /// </summary>
    [JsonIgnore]
    public bool Accepted => Envelope is not null;
}
