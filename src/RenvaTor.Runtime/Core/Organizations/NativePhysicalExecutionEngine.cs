/*
 * Declares immutable records: per-pass timing stamps keyed by a fixed, ordered list of stage
 * names, a startup snapshot of a session and its world, and a flat per-train record for tests.
 */
using System;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativePhysicalPassTiming(long TickSequence, long[] Stamps)
{
    /// <summary>
    /// The order of stage names is fixed, and there are ten of them, so StampCount below evaluates
    /// to 11.
    /// </summary>
    internal static readonly System.Collections.Immutable.ImmutableArray<string> Stages = ["prelude", "route-sweep", "signals", "correlation", "estimate", "correlation-after-advance", "schedules", "captures", "retained", "dispatch"];
    /// <summary>
    /// One more stamp than stages, which leaves room for a boundary before the first stage and
    /// after each stage.
    /// </summary>
    internal static int StampCount => Stages.Length + 1;
}

internal sealed record NativePhysicalStartupSnapshot(NativeSessionScope Scope, Guid SessionId, long Revision, string Phase, bool OwnsRuntime, NativePhysicalWorldSnapshot World, NativePhysicalDeviceResetProgress ResetProgress, string Reason)
{
    /// <summary>
    /// Marked required, so any object initializer that omits Definition fails to compile.
    /// </summary>
    internal required LayoutRuntimeDefinition Definition { get; init; }
    /// <summary>
    /// Defaults to true, so a snapshot that doesn't set it reports movement as held.
    /// </summary>
    internal bool MovementHeld { get; init; } = true;
    internal bool ManualControlActive { get; init; }
    internal NativePhysicalPowerAdmission PowerAdmission { get; init; }
    internal NativePhysicalPowerConfirmation PowerConfirmation { get; init; }
    internal RenvaTor.Runtime.Contracts.PhysicalSessionEndReport EndReport { get; init; }
    internal RenvaTor.Runtime.Contracts.TrainStartingPositionReport ImportedPlacements { get; init; }
}

/// <summary>
/// As a positional record, two instances with the same values compare equal.
/// </summary>
internal sealed record NativePhysicalTrainForTests(Guid TrainId, int Applied, Guid EdgeId, double OffsetMm, bool AwaitingBlockEntry, Guid? HeldBlockId, Guid? CurrentBlockId, string Status, string Reason);
