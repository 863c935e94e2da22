using System;
using System.Text.Json;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// ONE authored schedule. Condition is the predicate gate; Legs are the
/// ordered between-chains. The two optional operations ids name the
/// start and finish operations; the reservation and release flags shape
/// how the schedule holds and frees its path.
/// </summary>
internal sealed record AuthoredScheduleDefinition(
    Guid Id,
    string Name,
    string Type,
    int RepeatCount,
    int TryAgainSeconds,
    string ConditionJson,
    string StartOperationsId,
    string FinishOperationsId,
    ImmutableArray<AuthoredScheduleMember> Members,
    ImmutableArray<AuthoredScheduleLeg> Legs,
    int LookAheadLegs,
    bool ReserveDestinationAtStart,
    bool ReserveCompletePath,
    string ReleaseVariant,
    bool KeepPreviouslyActiveRoutes,
    bool NoEnforcedReleaseOnTermination,
    bool ReleaseDestinationBlock,
    bool ReleaseLastBlock,
    JsonElement Data,
    string UnsupportedReason)
{
    /// <summary>The no-train behaviour that refuses the train.</summary>
    internal const string RefuseWhenNoTrain = "refuse";

    /// <summary>The auto-train template value.</summary>
    internal const string AutoTrainTemplate = "autoTrain";

    /// <summary>The spontaneous-run template value.</summary>
    internal const string SpontaneousRunTemplate = "spontaneousRun";

    /// <summary>The template presence property.</summary>
    internal const string IsTemplate = "schedule_is_template";

    /// <summary>The reason given for an unsupported template.</summary>
    internal const string TemplateUnsupported = "schedule_template_unsupported";

    /// <summary>The authored template
    /// (<see cref="AutoTrainTemplate"/> or <see cref="SpontaneousRunTemplate"/>),
    /// or null for a plain schedule.</summary>
    internal string? Template { get; init; }

    /// <summary>The no-train behaviour that queues until a train is available.</summary>
    internal const string QueueWhenNoTrain = "queue";

    /// <summary>The authored no-train behaviour; defaults to
    /// <see cref="RefuseWhenNoTrain"/>.</summary>
    internal string NoTrainAvailable { get; init; } = RefuseWhenNoTrain;

    /// <summary>The number of legs held ahead under Smart look ahead
    /// (the default, LookAheadLegs &lt;= 0).</summary>
    internal const int SmartLookAheadLegs = 1;

    /// <summary>
    /// Zero and any negative count both mean Smart. For example, 0 or -2 gives a window of 1, and 3
    /// gives a window of 3.
    /// </summary>
    internal bool SmartLookAhead => LookAheadLegs <= 0;

    /// <summary>The effective cap on legs reserved ahead: Smart look ahead
    /// -> 1; otherwise the authored explicit count.</summary>
    internal int LookAheadWindow => SmartLookAhead ? SmartLookAheadLegs : LookAheadLegs;

    /// <summary>The schedule's own authored policy: the explicit look
    /// ahead, the start reservation and the release, each only when it
    /// carries real work.</summary>
    internal ImmutableArray<NativeSchedulePolicyParameters> StatedPolicy
    {
        get
        {
            // A new builder is made on each get, so every read returns a freshly built array in
            // the order look ahead, start reservation, release.
            var builder = ImmutableArray.CreateBuilder<NativeSchedulePolicyParameters>();
            // Only an explicit count of 1 or more is stated. Smart look ahead (0 or below) adds
            // nothing, although an explicit 1 and Smart both give a window of 1.
            if (LookAheadLegs >= SmartLookAheadLegs)
                builder.Add(new NativeScheduleLookAheadParameters(LookAheadLegs, null));
            // When both flags are set, "completePath" is stated and the destination-only form is
            // dropped.
            if (ReserveCompletePath || ReserveDestinationAtStart)
                builder.Add(new NativeScheduleStartReservationParameters(
                    ReserveCompletePath ? "completePath" : "destination", null));
            // The release is always built so it can be tested. It is listed only when it does more
            // than release at the stop marker.
            var release = new NativeScheduleReleaseParameters(
                ReleaseVariant, KeepPreviouslyActiveRoutes, NoEnforcedReleaseOnTermination,
                ReleaseDestinationBlock, ReleaseLastBlock, null);
            if (!release.AtStopMarkerOnly)
                builder.Add(release);
            // If no flag carries work and the release is stop-marker only, the result is an empty
            // array, never a default one.
            return builder.ToImmutable();
        }
    }

    /// <summary>A copy whose behaviour-shaping fields carry the resolved
    /// policy; when nothing differs this schedule is returned
    /// unchanged.</summary>
    internal AuthoredScheduleDefinition WithPolicy(NativeSchedulePolicyResolution policy)
    {
        // A null policy throws before any of its parts are read, so a partial copy is never built.
        ArgumentNullException.ThrowIfNull(policy);
        var look = policy.LookAhead;
        var start = policy.StartReservation;
        var release = policy.Release;
        // Every field that the resolved policy shapes is compared. When all of them match, the
        // same instance is returned and no copy is made.
        if (LookAheadLegs == look.LookAheadLegs
            && ReserveDestinationAtStart == start.ReserveDestinationAtStart
            && ReserveCompletePath == start.ReserveCompletePath
            && ReleaseVariant == release.Variant
            && KeepPreviouslyActiveRoutes == release.KeepPreviouslyActiveRoutes
            && NoEnforcedReleaseOnTermination == release.NoEnforcedReleaseOnTermination
            && ReleaseDestinationBlock == release.ReleaseDestinationBlock
            && ReleaseLastBlock == release.ReleaseLastBlock)
            return this;
        // The with-copy keeps every other field unchanged, including the init-only properties such
        // as Template, Condition, StartConditions and FoundLegs. The resolved LookAheadLegs may be
        // 0 or below, which turns Smart look ahead back on.
        return this with
        {
            LookAheadLegs = look.LookAheadLegs,
            ReserveDestinationAtStart = start.ReserveDestinationAtStart,
            ReserveCompletePath = start.ReserveCompletePath,
            ReleaseVariant = release.Variant,
            KeepPreviouslyActiveRoutes = release.KeepPreviouslyActiveRoutes,
            NoEnforcedReleaseOnTermination = release.NoEnforcedReleaseOnTermination,
            ReleaseDestinationBlock = release.ReleaseDestinationBlock,
            ReleaseLastBlock = release.ReleaseLastBlock,
        };
    }

    /// <summary>The direct single-state selector path (null when the
    /// schedule has none).</summary>
    internal RunToPath? DirectPath { get; init; }

    /// <summary>The direct single-state selector's stop point, or null.</summary>
    internal RunToStopPoint? DirectStopPoint { get; init; }

    /// <summary>The ordered leg paths of the schedule.</summary>
    internal ImmutableArray<RunToPath> FoundLegs { get; init; } =
        ImmutableArray<RunToPath>.Empty;

    /// <summary>The authored successor arcs between found legs. Empty =
    /// leg i is followed by leg i+1 in authored order.</summary>
    internal ImmutableArray<AuthoredScheduleSuccessor> Successors { get; init; } =
        ImmutableArray<AuthoredScheduleSuccessor>.Empty;

    /// <summary>The first arc's selection, or "ordered" when there are no
    /// successor arcs.</summary>
    internal string SuccessorSelection =>
        Successors.IsDefaultOrEmpty ? "ordered" : Successors[0].Selection;

    /// <summary>The ordered, authored selector links. Empty for a schedule
    /// without links.</summary>
    internal ImmutableArray<AuthoredScheduleLink> Links { get; init; } =
        ImmutableArray<AuthoredScheduleLink>.Empty;

    /// <summary>Whether the schedule belongs to the path-graph family.</summary>
    internal bool PathGraph { get; init; }

    /// <summary>The train described by its metadata, when the schedule
    /// selects a train that way.</summary>
    internal AuthoredTrainDescription TrainDescription { get; init; } = null!;

    /// <summary>The bounded predicate with its time and alias mappings.</summary>
    internal RuleConditionTree Condition { get; init; } = null!;

    /// <summary>One bounded trigger tree per authored start-condition slot
    /// (in slot order; empty when the schedule authors none).</summary>
    internal ImmutableArray<RuleConditionTree> StartConditions { get; init; } =
        ImmutableArray<RuleConditionTree>.Empty;

    /// <summary>The slot's start-trigger tree, or null out of range.</summary>
    internal RuleConditionTree? StartCondition(int slot)
        => slot >= 0 && slot < StartConditions.Length ? StartConditions[slot] : null;

    /// <summary>The "run" member direction.</summary>
    internal const string RunDirections = "run";

    /// <summary>The "blockEnds" member direction.</summary>
    internal const string BlockEnds = "blockEnds";

    /// <summary>The schedule-level member-direction default.</summary>
    internal string MemberDirections { get; init; } = RunDirections;
}
