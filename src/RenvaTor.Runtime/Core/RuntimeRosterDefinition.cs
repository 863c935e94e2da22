/*
 * Holds one loaded roster: whether the inventory and consists artifacts were found, their parsed
 * entries, the DiscardedZeroGuidConsistReferences count and diagnostics. Init-only
 * learned-assignment, materialization, decoder-catalog and macro-body data default to empty or
 * absent.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record RuntimeRosterDefinition(
    bool HasInventoryArtifact,
    bool HasConsistsArtifact,
    ImmutableArray<RuntimeRollingStock> Inventory,
    ImmutableArray<RuntimePackageConsist> Consists,
    int DiscardedZeroGuidConsistReferences,
    ImmutableArray<string> Diagnostics)
{
    /// <summary>
    /// Both flags are false, every array is empty and the count is zero, and the init properties
    /// keep their absent defaults.
    /// </summary>
    internal static RuntimeRosterDefinition Absent { get; } = new(
        false,
        false,
        ImmutableArray<RuntimeRollingStock>.Empty,
        ImmutableArray<RuntimePackageConsist>.Empty,
        0,
        ImmutableArray<string>.Empty);
    internal bool LearnedAssignmentsRead { get; init; }
    internal bool LearnedMaterializationTablePresent { get; init; }
    internal ImmutableArray<HardwareLearnMaterialization> Materializations { get; init; } =
        ImmutableArray<HardwareLearnMaterialization>.Empty;
    internal RuntimeDecoderCatalog DecoderCatalog { get; init; } = RuntimeDecoderCatalog.Absent;
    internal RuntimeRosterMacroBodies MacroBodies { get; init; } = RuntimeRosterMacroBodies.Absent;
}
