/*
 * Builds the read-only record that rule expressions are evaluated against, from a snapshot of
 * simulated layout facts, trains and each train's current block. TryCreate wraps Create and turns
 * an InvalidDataException into a block reason. The train-snapshot Create sorts trains by id and
 * converts each to a record, then passes them to the second Create. That overload assembles one
 * root record keyed by collection name, and sorts every list except trains by element key so the
 * output does not depend on dictionary order. The per-element helpers build case-insensitive field
 * dictionaries and add many fields only when the underlying fact is known, so an expression can
 * tell "unknown" apart from false.
 */
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal static class NativeAutomationExpressionContext
{
    /// <summary>
    /// Reason string that TryCreate returns in place of a context when building the context throws
    /// InvalidDataException.
    /// </summary>
    internal const string ContextLimitReason = "rule_expression_context_invalid";

    /// <summary>
    /// Returns either a context with a null reason, or a null context with ContextLimitReason. Only
    /// InvalidDataException is caught, so ArgumentNullException from Create's guards and any other
    /// exception still reach the caller.
    /// </summary>
    internal static (NativeRuleExpressionContext? Context, string? BlockReason) TryCreate(
        OrganizationSimulationAutomationFacts facts,
        NativeSimulationTrainSnapshot trains,
        IReadOnlyDictionary<Guid, Guid> currentBlocks,
        DateTimeOffset operatingTimeUtc,
        NativeAutomationTableCatalog tables)
    {
        try
        {
            return (Create(facts, trains, currentBlocks, operatingTimeUtc, tables), null);
        }
        catch (InvalidDataException)
        {
            return (null, ContextLimitReason);
        }
    }

    /// <summary>
    /// Trains are ordered by TrainId so the trains list is stable whatever the snapshot order. Each
    /// train's TryGetValue result is passed as currentMapped, and the out value is passed as the
    /// block. When a train has no entry, the block is Guid.Empty but is ignored because
    /// currentMapped is false. Entries in currentBlocks for trains not in the snapshot are never
    /// looked at.
    /// </summary>
    internal static NativeRuleExpressionContext Create(
        OrganizationSimulationAutomationFacts facts,
        NativeSimulationTrainSnapshot trains,
        IReadOnlyDictionary<Guid, Guid> currentBlocks,
        DateTimeOffset operatingTimeUtc,
        NativeAutomationTableCatalog tables)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(trains);
        ArgumentNullException.ThrowIfNull(currentBlocks);
        ArgumentNullException.ThrowIfNull(tables);
        return Create(
            facts,
            trains.Trains
                .OrderBy(static train => train.TrainId)
                .Select(train => Train(
                    train,
                    currentBlocks.TryGetValue(train.TrainId, out var block),
                    block)),
            operatingTimeUtc,
            tables);
    }

    /// <summary>
    /// Unlike the snapshot overload, this one checks no arguments and takes trainRecords in the
    /// order given.
    /// </summary>
    internal static NativeRuleExpressionContext Create(
        OrganizationSimulationAutomationFacts facts,
        IEnumerable<NativeRuleExpressionValue> trainRecords,
        DateTimeOffset operatingTimeUtc,
        NativeAutomationTableCatalog tables)
    {
        // Root keys are case-insensitive, so "Sensors" and "sensors" name the same list. Blocks
        // are the union of detector keys and block-fact keys, so a block known to only one source
        // still appears, with the other source passed as null. For example, a detector on A and
        // facts on B give two records. Schedules are likewise the union of the running map and the
        // active-outward set, and one only in the set gets running false. Controls are split by
        // kind, so each control lands in exactly one of switches or pushbuttons.
        var root = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["sensors"] = NativeRuleExpressionValue.List(facts.Sensors
                .OrderBy(static pair => pair.Key)
                .Select(pair => Sensor(pair.Key, pair.Value))),
            ["blocks"] = NativeRuleExpressionValue.List(facts.Blocks.Keys
                .Union(facts.BlockFacts.Keys)
                .Order()
                .Select(id => Block(
                    id,
                    facts.Blocks.TryGetValue(id, out var detector) ? detector : null,
                    facts.BlockFacts.GetValueOrDefault(id)))),
            ["turnouts"] = NativeRuleExpressionValue.List(facts.Turnouts
                .OrderBy(static pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => Turnout(pair.Key, pair.Value.Known, pair.Value.Reverse))),
            ["signals"] = NativeRuleExpressionValue.List(facts.Signals
                .OrderBy(static pair => pair.Key)
                .Select(pair => Signal(
                    pair.Key,
                    pair.Value,
                    facts.SignalAspectNames.GetValueOrDefault(pair.Key),
                    facts.SignalMeta.GetValueOrDefault(pair.Key),
                    facts.SignalIndications.TryGetValue(pair.Key, out var indication) ? indication.Item1 : null))),
            ["routes"] = NativeRuleExpressionValue.List(facts.Routes
                .OrderBy(static pair => pair.Key)
                .Select(pair => Route(pair.Key, pair.Value))),
            ["turnoutSets"] = NativeRuleExpressionValue.List(facts.TurnoutSets
                .OrderBy(static pair => pair.Key)
                .Select(pair => TurnoutSet(pair.Key, pair.Value))),
            ["schedules"] = NativeRuleExpressionValue.List(facts.Schedules.Keys
                .Union(facts.SchedulesActiveOutward)
                .Order()
                .Select(id => Schedule(
                    id,
                    facts.Schedules.GetValueOrDefault(id),
                    facts.SchedulesActiveOutward.Contains(id)))),
            ["counters"] = NativeRuleExpressionValue.List(facts.Counters
                .OrderBy(static pair => pair.Key)
                .Select(pair => Counter(pair.Key, pair.Value.Value, pair.Value.On))),
            ["flagmen"] = NativeRuleExpressionValue.List(facts.Flagmen
                .OrderBy(static pair => pair.Key)
                .Select(pair => Flagman(pair.Key, pair.Value))),
            ["switches"] = NativeRuleExpressionValue.List(facts.Controls
                .Where(static pair => pair.Value.Kind != AutomationDefinitions.ControlKind.PushButton)
                .OrderBy(static pair => pair.Key)
                .Select(pair => Control(pair.Key, pair.Value))),
            ["pushbuttons"] = NativeRuleExpressionValue.List(facts.Controls
                .Where(static pair => pair.Value.Kind == AutomationDefinitions.ControlKind.PushButton)
                .OrderBy(static pair => pair.Key)
                .Select(pair => Control(pair.Key, pair.Value))),
            ["trains"] = NativeRuleExpressionValue.List(trainRecords),
        };

        // Turntables and virtual contacts are added only when some exist, unlike the lists above,
        // which are always present even when empty. On a layout without them, the key is missing
        // rather than an empty list.
        if (facts.Turntables.Count > 0)
        {
            root["turntables"] = NativeRuleExpressionValue.List(facts.Turntables
                .OrderBy(static pair => pair.Key)
                .Select(pair => Turntable(pair.Key, pair.Value)));
        }

        if (facts.VirtualContacts.Count > 0)
        {
            root["virtualContacts"] = NativeRuleExpressionValue.List(facts.VirtualContacts
                .OrderBy(static pair => pair.Key)
                .Select(pair => VirtualContact(pair.Key, pair.Value)));
        }

        // The root record, the operating time and the table catalog together form the evaluation
        // context.
        return NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record(root),
            operatingTimeUtc).WithTables(tables);
    }

    /// <summary>
    /// The nullable flag gives three states. Null yields known false, state "Unknown" and no active
    /// field. True yields known true, state "Active" and active true.
    /// </summary>
    private static NativeRuleExpressionValue Sensor(Guid id, bool? active)
    {
        var fields = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = Id(id),
            ["elementId"] = Id(id),
            ["known"] = NativeRuleExpressionValue.Boolean(active.HasValue),
            ["state"] = NativeRuleExpressionValue.String(active is null ? "Unknown" : active.Value ? "Active" : "Inactive"),
        };
        if (active.HasValue)
        {
            fields["active"] = NativeRuleExpressionValue.Boolean(active.Value);
        }

        return NativeRuleExpressionValue.Record(fields);
    }

    /// <summary>
    /// occupancyKnown is true only when a detector exists and reports Known. Without facts, the
    /// record carries only the detector fields.
    /// </summary>
    private static NativeRuleExpressionValue Block(
        Guid id,
        (bool Known, bool Occupied)? detector,
        OrganizationSimulationAutomationBlockFact? facts)
    {
        var fields = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = Id(id),
            ["elementId"] = Id(id),
            ["occupancyKnown"] = NativeRuleExpressionValue.Boolean(detector?.Known == true),
        };
        // occupied and clear are always complements and are omitted entirely when occupancy is
        // unknown, rather than defaulting to false.
        if (detector is { Known: true, Occupied: var occupied })
        {
            fields["occupied"] = NativeRuleExpressionValue.Boolean(occupied);
            fields["clear"] = NativeRuleExpressionValue.Boolean(!occupied);
        }

        if (facts is null)
        {
            return NativeRuleExpressionValue.Record(fields);
        }

        fields["trainIds"] = NativeRuleExpressionValue.List(facts.Trains.Select(Id));
        fields["trainsKnown"] = NativeRuleExpressionValue.Boolean(facts.TrainsKnown);
        // hasTrain is omitted when no trains are listed and the list is not known to be complete.
        // No trains with TrainsKnown true gives hasTrain false. One train with TrainsKnown false
        // still gives hasTrain true.
        if (!facts.Trains.IsEmpty || facts.TrainsKnown)
        {
            fields["hasTrain"] = NativeRuleExpressionValue.Boolean(!facts.Trains.IsEmpty);
        }

        // reserved is derived from whether ReservedBy has any entry. The id list follows it so
        // expressions can test either one.
        fields["reserved"] = NativeRuleExpressionValue.Boolean(!facts.ReservedBy.IsEmpty);
        fields["reservedBy"] = NativeRuleExpressionValue.List(facts.ReservedBy.Select(Id));
        fields["reservedToward"] = Words(facts.TravelToward);
        fields["reservedAway"] = Words(facts.TravelAway);
        fields["reservedFacing"] = Words(facts.FacingToward);
        fields["reservedFacingAway"] = Words(facts.FacingAway);
        // The direction, facing and inSchedule fields appear only when the fact has a value, so
        // their absence means not reported.
        if (facts.TrainDirection is not null)
        {
            fields["trainDirection"] = NativeRuleExpressionValue.String(facts.TrainDirection);
        }

        if (facts.TrainFacing is not null)
        {
            fields["trainFacing"] = NativeRuleExpressionValue.String(facts.TrainFacing);
        }

        if (facts.InSchedule is { } inSchedule)
        {
            fields["inSchedule"] = NativeRuleExpressionValue.Boolean(inSchedule);
        }

        // locked is true when any lock kind is present. The kinds themselves follow as words.
        fields["locked"] = NativeRuleExpressionValue.Boolean(!facts.Locks.IsEmpty);
        fields["lockKinds"] = Words(facts.Locks);
        fields["endWords"] = Words(facts.EndWords);
        fields["entryLocked"] = Words(facts.EntryLockedWords);
        fields["exitLocked"] = Words(facts.ExitLockedWords);
        fields["descriptionsMatched"] = NativeRuleExpressionValue.List(facts.DescriptionsMatched.Select(Id));
        fields["descriptionsUnknown"] = NativeRuleExpressionValue.List(facts.DescriptionsUnknown.Select(Id));
        return NativeRuleExpressionValue.Record(fields);
    }

    /// <summary>
    /// Converts each string to a string value, keeping the input order.
    /// </summary>
    private static NativeRuleExpressionValue Words(IEnumerable<string> words)
        => NativeRuleExpressionValue.List(words.Select(NativeRuleExpressionValue.String));

    /// <summary>
    /// known and moving are always present. track appears only when the bridge reports a track
    /// number.
    /// </summary>
    private static NativeRuleExpressionValue Turntable(Guid id, (bool Known, bool Moving, int? TrackNumber) bridge)
    {
        var fields = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = Id(id), ["elementId"] = Id(id), ["known"] = NativeRuleExpressionValue.Boolean(bridge.Known),
            ["moving"] = NativeRuleExpressionValue.Boolean(bridge.Moving),
        };
        if (bridge.TrackNumber is { } track)
        {
            fields["track"] = NativeRuleExpressionValue.Number(track);
        }

        return NativeRuleExpressionValue.Record(fields);
    }

    /// <summary>
    /// Turnout keys are strings rather than Guids, so the id is emitted as given instead of through
    /// Id. reverse is added only for a confirmed turnout, so an unconfirmed one has no reverse
    /// field at all.
    /// </summary>
    private static NativeRuleExpressionValue Turnout(string id, bool confirmed, bool reverse)
    {
        var fields = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = NativeRuleExpressionValue.String(id),
            ["elementId"] = NativeRuleExpressionValue.String(id),
            ["confirmed"] = NativeRuleExpressionValue.Boolean(confirmed),
        };
        if (confirmed)
        {
            fields["reverse"] = NativeRuleExpressionValue.Boolean(reverse);
        }

        return NativeRuleExpressionValue.Record(fields);
    }

    /// <summary>
    /// aspect is added only when non-empty, and aspectName only when both aspect and name are
    /// non-empty. A name without an aspect is therefore dropped. With an identity, nodeId is always
    /// added and mastId when present. A calculated identity also adds its literal colours, and a
    /// colour mapped from the coarse indication when an aspect exists and the mapping yields a
    /// value.
    /// </summary>
    private static NativeRuleExpressionValue Signal(
        Guid id,
        string? aspect,
        string? aspectName,
        SignalRuleIdentity? identity,
        string? coarse)
    {
        var fields = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = Id(id),
            ["elementId"] = Id(id),
        };
        if (!string.IsNullOrEmpty(aspect))
        {
            fields["aspect"] = NativeRuleExpressionValue.String(aspect);
        }
        if (!string.IsNullOrEmpty(aspect) && !string.IsNullOrEmpty(aspectName))
        {
            fields["aspectName"] = NativeRuleExpressionValue.String(aspectName);
        }

        if (identity is not null)
        {
            if (identity.MastId is { } mastId)
            {
                fields["mastId"] = Id(mastId);
            }

            fields["nodeId"] = Id(identity.NodeId);
            if (identity.Calculated)
            {
                fields["literalColours"] = Words(identity.LiteralColours);
                if (!string.IsNullOrEmpty(aspect) && SignalRuleIdentities.Colour(coarse) is { } colour)
                {
                    fields["colour"] = NativeRuleExpressionValue.String(colour);
                }
            }
        }

        return NativeRuleExpressionValue.Record(fields);
    }

    /// <summary>
    /// Unlike most records here, trainId, automationClaimKey and automationRuleId are always
    /// present and hold an explicit Null when absent. An empty claim key is also treated as absent.
    /// </summary>
    private static NativeRuleExpressionValue Route(Guid id, OrganizationSimulationAutomationRouteFact route)
    {
        var fields = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = Id(id),
            ["elementId"] = Id(id),
            ["locked"] = NativeRuleExpressionValue.Boolean(route.Locked),
            ["phase"] = NativeRuleExpressionValue.String(route.Phase),
            ["automationReleasePending"] = NativeRuleExpressionValue.Boolean(route.AutomationReleasePending),
            ["automationSuspended"] = NativeRuleExpressionValue.Boolean(route.AutomationSuspended),
        };
        fields["trainId"] = route.TrainId is { } train ? Id(train) : NativeRuleExpressionValue.Null;
        fields["automationClaimKey"] = string.IsNullOrEmpty(route.AutomationClaimKey)
            ? NativeRuleExpressionValue.Null
            : NativeRuleExpressionValue.String(route.AutomationClaimKey);
        fields["automationRuleId"] = route.AutomationRuleId is { } rule ? Id(rule) : NativeRuleExpressionValue.Null;
        return NativeRuleExpressionValue.Record(fields);
    }

    /// <summary>
    /// Carries only identity and the set flag.
    /// </summary>
    private static NativeRuleExpressionValue TurnoutSet(Guid id, bool set)
        => NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = Id(id), ["elementId"] = Id(id),
            ["set"] = NativeRuleExpressionValue.Boolean(set),
        });

    /// <summary>
    /// running comes from the schedule map and defaults to false for schedules known only through
    /// the active-outward set.
    /// </summary>
    private static NativeRuleExpressionValue Schedule(Guid id, bool running, bool activeOutward)
        => NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = Id(id), ["elementId"] = Id(id),
            ["running"] = NativeRuleExpressionValue.Boolean(running),
            ["activeOutward"] = NativeRuleExpressionValue.Boolean(activeOutward),
        });

    /// <summary>
    /// value and on are copied directly from the counter fact.
    /// </summary>
    private static NativeRuleExpressionValue Counter(Guid id, int value, bool on)
        => NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = Id(id), ["elementId"] = Id(id),
            ["value"] = NativeRuleExpressionValue.Number(value),
            ["on"] = NativeRuleExpressionValue.Boolean(on),
        });

    /// <summary>
    /// Mirrors Sensor. known reflects whether the flag has a value, and on is added only when it
    /// does.
    /// </summary>
    private static NativeRuleExpressionValue VirtualContact(Guid id, bool? on)
    {
        var fields = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = Id(id),
            ["elementId"] = Id(id),
            ["known"] = NativeRuleExpressionValue.Boolean(on.HasValue),
        };
        if (on is { } contactOn)
        {
            fields["on"] = NativeRuleExpressionValue.Boolean(contactOn);
        }

        return NativeRuleExpressionValue.Record(fields);
    }

    /// <summary>
    /// Carries only identity and the on flag.
    /// </summary>
    private static NativeRuleExpressionValue Flagman(Guid id, bool on)
        => NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = Id(id), ["elementId"] = Id(id),
            ["on"] = NativeRuleExpressionValue.Boolean(on),
        });

    /// <summary>
    /// on, off and state are all derived from IsOn, so they always agree. Push buttons also get
    /// pressed with the same value. lamp is always present and holds an explicit Null when the
    /// control has none.
    /// </summary>
    private static NativeRuleExpressionValue Control(Guid id, OrganizationSimulationAutomationControlFact control)
    {
        var fields = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = Id(id),
            ["elementId"] = Id(id),
            ["name"] = NativeRuleExpressionValue.String(control.Name),
            ["kind"] = NativeRuleExpressionValue.String(NativeAutomationControlOccurrence.KindWord(control.Kind)),
            ["on"] = NativeRuleExpressionValue.Boolean(control.IsOn),
            ["off"] = NativeRuleExpressionValue.Boolean(!control.IsOn),
            ["state"] = NativeRuleExpressionValue.String(control.IsOn ? "On" : "Off"),
        };
        if (control.Kind == AutomationDefinitions.ControlKind.PushButton)
        {
            fields["pressed"] = NativeRuleExpressionValue.Boolean(control.IsOn);
        }

        fields["lamp"] = control.Lamp is null ? NativeRuleExpressionValue.Null : NativeRuleExpressionValue.String(control.Lamp);
        return NativeRuleExpressionValue.Record(fields);
    }

    /// <summary>
    /// currentMapped is whether the block map had an entry for this train. With no entry, no
    /// current-block fields are added. An entry of Guid.Empty on an unplaced train sets both fields
    /// to Null, while an entry of Guid.Empty on a placed train adds nothing. Any other block sets
    /// both fields to that block's id.
    /// </summary>
    private static NativeRuleExpressionValue Train(NativeSimulationTrain train, bool currentMapped, Guid currentBlock)
    {
        var fields = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = Id(train.TrainId),
            ["elementId"] = Id(train.TrainId),
            ["placed"] = NativeRuleExpressionValue.Boolean(train.IsPlaced),
            ["requestedStep"] = NativeRuleExpressionValue.Number(train.RequestedStep),
        };
        if (currentMapped)
        {
            if (currentBlock == Guid.Empty)
            {
                if (!train.IsPlaced)
                {
                    fields["current_block_id"] = NativeRuleExpressionValue.Null;
                    fields["currentBlock"] = NativeRuleExpressionValue.Null;
                }
            }
            else
            {
                var value = Id(currentBlock);
                fields["current_block_id"] = value;
                fields["currentBlock"] = value;
            }
        }

        return NativeRuleExpressionValue.Record(fields);
    }

    /// <summary>
    /// Formats as lowercase hyphenated hex groups (8-4-4-4-12), so every Guid in the context
    /// compares as that one string form.
    /// </summary>
    private static NativeRuleExpressionValue Id(Guid id) => NativeRuleExpressionValue.String(id.ToString("D"));
}
