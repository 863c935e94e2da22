using System.Text.Json;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

// Values at the running host's boundary with Designer
// One loaded designer board. IsPresent is the positive half: false is the absence of a board file, never a failure
// No sounds is an answer, not an absence: a board without sounds holds an empty index
internal sealed record RuntimeLayoutSounds(bool IsPresent, ImmutableDictionary<Guid, RuntimeLayoutSound> Sounds)
{
    /// <summary>
    /// The shared absent value has IsPresent false and an empty index, so a board with no sounds
    /// can only be told from a missing board by IsPresent, never by the count.
    /// </summary>
    internal static RuntimeLayoutSounds Absent { get; } = new(false, ImmutableDictionary<Guid, RuntimeLayoutSound>.Empty);
}

// One designer sound: its persisted bytes, or the held fault that stands in for them
internal sealed record RuntimeLayoutSound(Guid Id, string Name, string ContentType, ImmutableArray<byte> Audio, string Held, string HeldWords)
{
    // True when the sound holds no fault and carries audio bytes
    internal bool HasAudio => Held is null && !Audio.IsDefaultOrEmpty;
}

internal sealed record RuntimeMicroNode(Guid Id, Guid LayoutId, SensorInputKey Input, bool IsEnabled, JsonElement Data);

// One persisted consist as the host needs it: its identity, its members and data, and the composition and settings
// loaded alongside them; DesktopRevision is the revision derived from the persisted bytes at load
internal sealed record RuntimePackageConsist(Guid Id, string Name, int ConsistAddress, string ConsistType, bool IsActive, Guid LeadLocomotiveId, Guid TrainId, ImmutableArray<RuntimeConsistMember> Members, JsonElement Data)
{
    /// <summary>
    /// An empty array rather than a default one, so callers can enumerate the composition without
    /// checking IsDefault.
    /// </summary>
    internal ImmutableArray<RuntimeCompositionMember> Composition { get; init; } = [];
    /// <summary>
    /// Nullable, so null stays a separate state from false.
    /// </summary>
    internal bool? MayReverse { get; init; }
    internal bool ForwardFunctions { get; init; }
    internal TrainNameOrigin NameOrigin { get; init; }
    internal Guid? LeftBy { get; init; }
    internal bool IsSet { get; init; }
    internal RuntimeTrainPlacement Placement { get; init; }
    internal long DesktopRevision { get; init; }
}
