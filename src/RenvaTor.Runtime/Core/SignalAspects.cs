namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;

/// <summary>A signal aspect reference-data record. The compound model moves shared indication and exit
/// truth onto <see cref="SignalIndicationDefinition"/> + exit references; the optional fields keep the
/// legacy simple aspect row a valid degenerate compound indication so old saves and admins still load.</summary>
internal sealed record SignalAspectDefinition(
    string Code,
    string Name,
    int? MaxSpeedMph,
    string RuleNumber,
    int Restrictiveness)
{
    /// <summary>The canonical exit words: <c>stop</c> (red), <c>approach</c> (restrictive family),
    /// <c>clear</c> (proceed family) &#8212; the M1.4 behavior_class contract names exactly these three.</summary>
    internal static IReadOnlyList<string> ExitWords { get; } = ["stop", "approach", "clear"];

    /// <summary>Shared indication formation. Null only for legacy fabricated records; active compound
    /// assignments and saved reference data always carry the shared model explicitly.</summary>
    internal SignalIndicationDefinition? Indication { get; private init; }

    /// <summary>Bounded exit behavior word: stop | approach | clear.</summary>
    internal string Exit { get; private init; }

    /// <summary>True when this aspect asserts an absolute fixed-signal stop.</summary>
    internal bool IsAbsolute { get; private init; }

    /// <summary>Concrete physical head lamps exactly as drawn by this aspect.</summary>
    internal ImmutableArray<SignalHeadLamp> Heads { get; private init; } = ImmutableArray<SignalHeadLamp>.Empty;

    /// <summary>True when any lamp in the indication blinks.</summary>
    internal bool IsFlashing => Heads.Any(lamp => lamp.Flashing);

    /// <summary>
    /// Indication-backed aspects give a limit per train type; legacy records with no Indication
    /// fall back to the single MaxSpeedMph for every type.
    /// </summary>
    internal int? MaxSpeedMphFor(NativeTrainType type)
        => Indication is { } indication ? indication.MaxSpeedMph(type) : MaxSpeedMph;

    /// <summary>Fabricate a compound aspect from an indication formation + exit; the simple fields are
    /// derived so the retained legacy reference-data schema stays meaningful.</summary>
    internal static SignalAspectDefinition FromIndication(
        string code,
        string name,
        SignalIndicationDefinition indication,
        string exit,
        string ruleNumber,
        int restrictiveness,
        bool isAbsolute,
        IEnumerable<SignalHeadLamp> heads)
    {
        // These checks run before any member of indication or heads is used, so a null fails with
        // ArgumentNullException naming the parameter. Code, name and ruleNumber are passed through
        // unchecked.
        ArgumentNullException.ThrowIfNull(indication);
        ArgumentNullException.ThrowIfNull(exit);
        ArgumentNullException.ThrowIfNull(heads);
        // The positional MaxSpeedMph is filled with the indication's limit for
        // NativeTrainType.Unknown, so the legacy column holds a type-neutral value. The
        // with-expression then sets the private-init members, which only this record can assign.
        return new SignalAspectDefinition(
            code, name, indication.MaxSpeedMph(NativeTrainType.Unknown),
            ruleNumber, restrictiveness) with
        {
            Indication = indication,
            Exit = exit,
            IsAbsolute = isAbsolute,
            Heads = heads.ToImmutableArray(),
        };
    }
}

/// <summary>One temporary aspect assertion: the operator/dispatcher/rule hold on a signal's displayed
/// aspect. Catalogue authority (M1.5), deliberately not persisted (M1.2 "in-memory first"): the record's
/// home is the runtime's <c>Assets.SignalFunctions</c>, mirroring the existing operational-state
/// records.</summary>
internal sealed record SignalAspectInput(
    Guid SignalNodeId,
    SignalAspectAuthority Source,
    string AspectCode,
    string AspectName,
    Guid? RuleId = null,
    string? RuleName = null,
    Guid? OperatorId = null);

/// <summary>An immutable signal_aspect_input_snapshot effective as of its revision: the manual-override
/// rows M1.1/M1.2/M1.3 left explicitly deferred. Owned by
/// the <see cref="SimulationCatalogue"/>; a topology save or undo rebuilds the catalogue and discards this
/// value, tying the override's lifetime to the topology version it was placed against (M1.2 rule). A
/// catalogue <c>reset_to_seed</c> or <c>load_scenario</c> leaves the network topology version unchanged,
/// so every input-bearing lever drops the whole snapshot explicitly too (M1.3).</summary>
internal sealed record SignalAspectInputSnapshot(
    long Revision,
    ImmutableDictionary<Guid, SignalAspectInput> Overrides,
    ImmutableDictionary<Guid, SignalAspectInput> Manual)
{
    /// <summary>
    /// Revision 0 with no rows. Record equality compares the dictionaries by reference, so a
    /// separately built empty snapshot does not equal this one; use IsEmpty to test for no rows.
    /// </summary>
    internal static SignalAspectInputSnapshot Empty { get; } =
        new(0, ImmutableDictionary<Guid, SignalAspectInput>.Empty,
            ImmutableDictionary<Guid, SignalAspectInput>.Empty);

    /// <summary>
    /// Revision is ignored here, so a snapshot at revision 5 with no rows still counts as empty.
    /// </summary>
    internal bool IsEmpty => Overrides.IsEmpty && Manual.IsEmpty;
}

/// <summary>Bounds, lifecycle diagnostic codes and source tokens for temporary signal aspect inputs.</summary>
internal static class SignalAspectInputs
{
    /// <summary>
    /// Upper bound on held aspect inputs; a refusal past it is reported with the Capacity code.
    /// </summary>
    internal const int MaximumInputs = 4096;

    // Durable lifecycle diagnostic codes.
    internal const string SignalUnknown = "signal_aspect_signal_unknown"; // hold: the target id never was (404-shaped).
    internal const string SignalAmbiguous = "signal_aspect_signal_ambiguous"; // hold: >1 runtime claims the identity. Retained bounded: v1 signs no mid-session path into it.
    internal const string AspectUnknown = "signal_aspect_unknown";         // hold: the caller's code is absent from the catalogue.
    internal const string AspectInvalid = "signal_aspect_invalid";         // hold: the catalogued code is absent or the resolver rejected the indication (400-shaped).
    internal const string SystemUnbound = "signal_aspect_system_unbound";  // hold: no active control system (409-shaped).
    internal const string RuleControlled = "signal_manual_rule_controlled";      // lever: release/reset_to_seed rather than rule-bound input changes.
    internal const string RouteControlled = "signal_manual_route_controlled";    // lever: a route/dispatcher operation owns this signal now.
    internal const string Held = "signal_manual_held";                          // reset_to_seed/load_scenario while a hold already displays.
    internal const string Capacity = "signal_aspect_input_capacity";            // bounded state machine refused another identity.
    /// <summary>
    /// Neither reason token starts with a prefix or equals a value listed in IsSafetyReason, so
    /// both count as non-safety reasons there.
    /// </summary>
    internal const string RuleReason = "signal_aspect_rule_override";
    internal const string ManualReason = "signal_aspect_manual";

    /// <summary>The two source tokens accepted at wire and envelope sites (stable, "snake" family rule).</summary>
    internal const string RuleSource = "rule";
    internal const string OperatorSource = "operator";

    /// <summary>True when <paramref name="reason"/> comes from a safety source.
    /// Quality and lamp-fault sources are not safety sources; overriding a lamp fault would mask it.</summary>
    internal static bool IsSafetyReason(string reason)
        => reason.StartsWith("signal_freight_", StringComparison.Ordinal)
        || reason.StartsWith("signal_track_work_", StringComparison.Ordinal)
        || reason.StartsWith("signal_startup_hold", StringComparison.Ordinal)
        || reason.StartsWith("signal_block_occupied", StringComparison.Ordinal)
        || reason is "signal_dispatcher_hold" or "dispatcher_assignment_changed"
            or "route_operating_rule_restricted" or "signal_mutual_mast_conflict"
            or "signal_native_direction_restricted" or "signal_block_end_locked";
}

/// <summary>One ordered physical lamp in the configurable vertical cluster. Ordinal zero is top.</summary>
internal sealed record SignalHeadLegDefinition(int Ordinal, string Leg, string Side);
