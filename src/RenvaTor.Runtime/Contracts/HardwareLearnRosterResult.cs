using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>The hardware-learn roster rows of the mounted catalog, or the refusal reason.</summary>
public sealed record HardwareLearnRosterResult(
    bool Success,
    ImmutableArray<HardwareLearnRosterItem> Roster,
    string? ErrorMessage);
