using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>The learned objects not yet placed on the layout, or the refusal reason.</summary>
public sealed record HardwareLearnUnplacedResult(
    bool Success,
    ImmutableArray<HardwareLearnUnplacedObject> Objects,
    string? ErrorMessage);
