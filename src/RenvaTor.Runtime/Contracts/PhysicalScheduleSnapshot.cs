using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Parsed digital schedule catalogue, document revision and bounded run state for documentation routes.</summary>
public sealed record PhysicalScheduleSnapshot(
    PhysicalControlSnapshot Control,
    long Revision,
    long SavedStateRevision,
    bool CatalogPresent,
    ImmutableArray<PhysicalScheduleDefinition> Schedules,
    ImmutableArray<PhysicalScheduleRun> Runs,
    PhysicalScheduleReceipt LastCommand,
    string Reason)
{
    /// <summary>
    /// Outside the constructor, so it stays null unless set by an initializer; it still counts in
    /// record equality.
    /// </summary>
    public string? CatalogReason { get; init; }
}
