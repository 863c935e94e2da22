namespace RenvaTor.Runtime.Core;

/// <summary>Runtime locomotive consist membership.</summary>
/// <param name="RollingStockId">Member rolling stock UUID.</param>
/// <param name="DccAddress">Member DCC address.</param>
/// <param name="Position">Catalog position.</param>
/// <param name="FacingForward">Member facing in the consist.</param>
/// <param name="OutputConnectionId">Effective non-zero booster output assignment, or zero.</param>
/// <param name="WithoutConnection">Whether this member intentionally lacks output power.</param>
/// <param name="Data">Catalog data; operator names are display metadata only.</param>
internal sealed record RuntimeConsistMember(
    Guid RollingStockId,
    int DccAddress,
    int Position,
    bool FacingForward,
    Guid OutputConnectionId,
    bool WithoutConnection,
    System.Text.Json.JsonElement Data)
{
    /// <summary>Consist role reported for this member.</summary>
    internal RuntimeConsistRole Role => RuntimeConsistRole.Lead;
}

/// <summary>Runtime consist composition member.</summary>
/// <param name="RollingStockId">Member rolling stock UUID.</param>
/// <param name="Position">Catalog position incorporated by identity and timestamp.</param>
/// <param name="FacingForward">Catalog facing incorporated by identity and timestamp.</param>
/// <param name="LengthMm">Representative length incorporated by identity and
/// timestamp.</param>
/// <param name="Data">Complete catalog membership data.</param>
internal sealed record RuntimeCompositionMember(
    Guid RollingStockId,
    int Position,
    bool FacingForward,
    double LengthMm,
    System.Text.Json.JsonElement Data);

/// <summary>Immutable decoder operations indexed by rolling stock.</summary>
/// <param name="IsPresent">Whether a startup/runtime decoder operation existed.</param>
/// <param name="ByRollingStockId">Latest checked operation for each rolling stock.</param>
/// <param name="Configurations">Checked retained copies of the latest operation
/// per rolling stock.</param>
/// <param name="Source">Exact checked runtime document retained for snapshot
/// carry-forward; empty when absent or unavailable.</param>
/// <param name="SourceSha256">SHA-256 of Source when present.</param>
/// <param name="UnavailableReason">Explicit reason when runtime no longer holds
/// the checked source needed to carry decoder operations forward.</param>
internal sealed record RuntimeDecoderCatalog(
    bool IsPresent,
    System.Collections.Immutable.ImmutableDictionary<Guid, RuntimeDecoderConfiguration>
        ByRollingStockId,
    System.Collections.Immutable.ImmutableArray<RuntimeDecoderConfiguration>
        Configurations,
    System.Collections.Immutable.ImmutableArray<byte> Source,
    string SourceSha256,
    string UnavailableReason)
{
    /// <summary>Catalog that does not include decoders.</summary>
    internal static RuntimeDecoderCatalog Absent { get; } =
        new(
            false,
            System.Collections.Immutable.ImmutableDictionary<Guid, RuntimeDecoderConfiguration>.Empty,
            System.Collections.Immutable.ImmutableArray<RuntimeDecoderConfiguration>.Empty,
            System.Collections.Immutable.ImmutableArray<byte>.Empty,
            "",
            null);

    /// <summary>Replay state exists but the checked retained decoder source is gone.</summary>
    internal static RuntimeDecoderCatalog RetainedSourceRequired { get; } =
        Absent with { UnavailableReason = "decoder_retained_source_required" };

    /// <summary>Whether retained decoder bytes could not be carried forward.</summary>
    internal bool IsUnavailable => UnavailableReason is not null;

    /// <summary>Tries to find decoder data for the supplied rolling stock.</summary>
    internal bool TryGet(
        Guid rollingStockId,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)]
        out RuntimeDecoderConfiguration? configuration)
    {
        // Both flags are checked because a catalog marked unavailable must never serve decoder
        // data, even if its dictionary had entries. For example, RetainedSourceRequired keeps
        // IsPresent false and sets a reason, so either check alone rejects it. A catalog built
        // with IsPresent true and a reason would still be rejected here.
        if (!IsPresent || IsUnavailable)
        {
            // The out value must be assigned on every path. Null here matches the
            // NotNullWhen(true) contract, which only promises a non-null configuration when the
            // method returns true.
            configuration = null;
            // Absent, unavailable and unknown rolling stock all return false. Callers that must
            // tell "source gone" apart from "no decoder" have to read IsUnavailable or
            // UnavailableReason themselves.
            return false;
        }
        // The dictionary is immutable, so this lookup needs no lock. An id with no entry returns
        // false with a null configuration.
        return ByRollingStockId.TryGetValue(rollingStockId, out configuration);
    }
}

/// <summary>Runtime-only capacity evidence.</summary>
/// <param name="Capacity">Terminal capacity.</param>
/// <param name="Sequence">Monotonic accepted-record sequence.</param>
/// <param name="Dropped">Dropped terminal records.</param>
/// <param name="Records">Recent terminal records in sequence order.</param>
/// <param name="ActiveCapacity">Active non-terminal capacity.</param>
/// <param name="DroppedActive">Dropped active records.</param>
/// <param name="Active">Recent active records in sequence order.</param>
/// <param name="SkippedSlots">Terminal slots skipped by a racing bounded producer.</param>
/// <param name="SkippedActiveSlots">Active slots skipped by a racing bounded producer.</param>
internal sealed record RuntimeBoundarySnapshot(
    int Capacity,
    long Sequence,
    long Dropped,
    RuntimeBoundaryRecord[] Records,
    int ActiveCapacity,
    long DroppedActive,
    RuntimeBoundaryRecord[] Active,
    int SkippedSlots,
    int SkippedActiveSlots);
