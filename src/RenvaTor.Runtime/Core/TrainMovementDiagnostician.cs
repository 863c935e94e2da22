/*
 * Diagnoses why a train is or is not moving by running a fixed sequence of fourteen checks, each
 * ending in a verdict, an optional cause, display text and an optional next step. Diagnose takes a
 * TrainMovementInputs snapshot and classifies its hold and probe reasons through
 * TrainMovementCauseCatalog. Those classifications route each reason to the one check whose code
 * matches. The first blocked check supplies the headline, and a hash digest becomes the diagnosis
 * revision. Health runs Diagnose over every placed train, keeps the stalled ones and folds their
 * revisions with slot and roster notices into one layout revision. Shared helpers clip names,
 * bound text and hash strings.
 */
using System.Globalization;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal static class TrainMovementDiagnostician
{
    /// <summary>
    /// Default cap on display names copied into the copy facts; whole-train and block names in the
    /// result use 240 instead.
    /// </summary>
    private const int MaximumCopyName = 80;

    internal static TrainMovementDiagnosis Diagnose(TrainMovementInputs input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Any source other than the exact string "physical" is diagnosed as simulation, so the
        // hardware-only checks become not_applicable.
        var physical = input.Source == "physical";
        // holdCode and probeCode are check codes from the catalog; Automatic and Waiting compare
        // them with each check's code to decide which check owns the raw reason.
        var holdCode = input.HoldReason is null ? null : TrainMovementCauseCatalog.ClassifyTraced(input.HoldReason, input.Source);
        var probeCode = input.Probe?.Reason is null ? null : TrainMovementCauseCatalog.ClassifyTraced(input.Probe.Reason, input.Source);
        var output = OutputConnection(input);
        // The power connection is derived from the output connection, so OutputConnection must run
        // first.
        var power = PowerConnection(input, output);
        var headBlock = input.HeadBlockId is { } headBlockId ? Name(input, headBlockId) : null;
        // Builds one check. An explicit sentence overrides the verdict-based text. A passed
        // throttle_assignment that still carries a cause, such as train_driven_by_other_operator,
        // gets Blocked wording while its verdict stays passed. Each context field is filled only
        // for its own check code, and not_applicable always drops the cause.
        TrainMovementCheck Check(
            string code,
            string verdict,
            string? cause,
            TrainMovementCopyFacts shown,
            string? next = null,
            Guid? target = null,
            string? sentence = null)
        {
            var meaning = sentence ?? verdict switch
            {
                "blocked" => TrainMovementCopy.Blocked(code, cause, shown),
                "unknown" => TrainMovementCopy.Unknown(code, cause, shown),
                "not_applicable" => TrainMovementCopy.NotApplicable(code, shown),
                _ => cause is not null && code == "throttle_assignment"
                    ? TrainMovementCopy.Blocked(code, cause, shown)
                    : TrainMovementCopy.Passed(code, shown)
            };
            // The step target is kept only when the protocol says that step points at a
            // connection; otherwise the Guid is discarded even if one was passed.
            var step = next is null
                ? null
                : new TrainMovementNextStep(
                    TrainMovementProtocol.StepKind(next),
                    next,
                    TrainMovementProtocol.StepTargetsConnection(next) ? target : null,
                    TrainMovementCopy.StepText(next, shown));
            var result = new TrainMovementCheck(
                code,
                TrainMovementCopy.Title(code),
                verdict,
                verdict == "not_applicable" ? null : cause,
                Bound(meaning),
                step)
            {
                BlockId = code == "block_ahead" ? LookAheadBlock(input) : code == "session" ? input.HeadBlockId : null,
                BlockName = code == "block_ahead" ? shown.Block : code == "session" ? headBlock : null,
                SignalId = code == "signal_ahead" ? input.Probe?.SignalId : null,
                SignalName = code == "signal_ahead" ? shown.Signal : null,
                AspectName = code == "signal_ahead" ? shown.Aspect : null,
                LimitMph = code == "speed_limit" ? shown.LimitMph : null,
                RuleNumber = code == "rule_hold" ? input.ActiveRules.FirstOrDefault()?.Number : null,
                RuleName = code == "rule_hold" ? input.ActiveRules.FirstOrDefault()?.Name : null,
                VirtualAddress = code == "throttle_assignment" ? input.VirtualAddress : null,
                ConnectionName = code is "connection" or "track_power" ? shown.Connection : null
            };
            return result;
        }
        // Returns the raw reason this check should report. The hold reason is tried first, and a
        // probe reason counts only when the probe is immediate. Non-immediate probes are left to
        // Waiting.
        string? Automatic(string code)
        {
            if (holdCode == code)
            {
                return input.HoldReason;
            }

            // The null-forgiving operator is sound here because probeCode is non-null only when
            // Probe and its Reason were present.
            if (probeCode == code && input.Probe!.Immediate)
            {
                return input.Probe.Reason;
            }

            return null;
        }
        // A probe whose reason belongs to this check but is not immediate describes something
        // ahead that has not stopped the train yet.
        TrainMovementProbe? Waiting(string code)
            => probeCode == code && input.Probe is { Immediate: false } probe ? probe : null;
        // Without look-ahead data or placement the result is unknown. A waiting probe still yields
        // passed, but it carries the probe cause and the Ahead sentence so the text warns of what
        // is coming.
        TrainMovementCheck LookAhead(string code, TrainMovementCopyFacts shown)
        {
            if (!input.LookAheadAvailable || !input.Placed)
            {
                return Check(code, "unknown", "train_look_ahead_unavailable", shown);
            }

            var result = Waiting(code);
            return result is null
                ? Check(code, "passed", null, shown)
                : Check(code, "passed", result.Reason, shown, sentence: TrainMovementCopy.Ahead(code, shown));
        }
        // Base facts shared by most checks. Later checks copy them with `with` and change only the
        // fields they need. A coupling whose partner name is missing or blank is shown as "its
        // partner".
        var shared = new TrainMovementCopyFacts(Clip(input.TrainName) ?? "The train", physical)
        {
            Connection = Clip((output ?? power)?.Name),
            VirtualAddress = input.VirtualAddress,
            Schedule = Clip(input.ScheduleName),
            Description = Clip(input.TrainDescriptionName),
            Branches = Branches(input),
            ConditionBlock = Clip(input.ConditionBlockId is { } conditionBlockId ? Name(input, conditionBlockId) : null),
            Partner = input.Coupling is { } coupling
                ? Clip(input.TrainNames.TryGetValue(coupling.PartnerTrainId, out var partnerName)
                    ? partnerName
                    : null) ?? "its partner"
                : null,
            PartnerArmed = input.Coupling?.Armed ?? false,
            PartnerBlock = Clip(input.Coupling?.BlockId is { } affectedBlockId ? Name(input, affectedBlockId) : null),
            HoldConnection = Clip(input.SessionHoldConnection),
            ContestSender = Clip(PhysicalCabAssignmentProtocol.ThrottleName(input.DecoderContestCabId)),
            ContestConnection = Clip(input.DecoderContestConnectionId is { } contested
                ? input.Connections.FirstOrDefault(row => row.ConnectionId == contested)?.Name
                : null)
        };
        // Blocked checks that point the user at the running surface pick the run page or the
        // simulation depending on source.
        var actionSurface = physical ? "open_run_page" : "open_simulation";
        // MoveToImmutable throws unless Count equals Capacity, so exactly one check must be added
        // per code below, matching CheckCodes.Length.
        var checks = ImmutableArray.CreateBuilder<TrainMovementCheck>(TrainMovementProtocol.CheckCodes.Length);
        // The branch order sets priority: a missing output connection first, then a disconnected
        // one, then a hardware refusal, then an automatic connection cause.
        if (!physical)
        {
            checks.Add(Check("connection", "not_applicable", null, shared));
        }
        else if (output is null)
        {
            checks.Add(Check("connection", "blocked", "hardware_connection_missing", shared, "open_hardware_connections"));
        }
        else if (!Connected(output))
        {
            var reason = output.Reason;
            // The connection's own reason is reported only when it is a protocol token that
            // classifies as a connection cause; anything else becomes the generic not-connected
            // cause.
            var cause = reason is not null
                && TrainMovementProtocol.IsToken(reason)
                && TrainMovementCauseCatalog.Classify(reason) == "connection"
                ? reason
                : "hardware_connection_not_connected";
            checks.Add(Check("connection", "blocked", cause, shared, "open_hardware_connections"));
        }
        else if (input.HardwareRefusal is { } refusal
            && TrainMovementCauseCatalog.ClassifyTraced(refusal, input.Source) == "connection")
        {
            checks.Add(Check("connection", "blocked", refusal, shared, "open_hardware_connections"));
        }
        else if (Automatic("connection") is { } outputCause)
        {
            checks.Add(Check("connection", "blocked", outputCause, shared, "open_hardware_connections"));
        }
        else
        {
            checks.Add(Check("connection", "passed", null, shared));
        }
        // Track power text names the power connection, falling back to the output connection's
        // name when no power connection exists.
        var powerShown = shared with
        {
            Connection = Clip(power?.Name) ?? shared.Connection
        };
        // An automatic cause outranks connection state. Its next step is track_power_on only when
        // a power connection exists to target; otherwise the user is sent to hardware connections.
        if (!physical)
        {
            checks.Add(Check("track_power", "not_applicable", null, shared));
        }
        else if (Automatic("track_power") is { } powerCause)
        {
            checks.Add(Check("track_power", "blocked", powerCause, powerShown,
                power is null ? "open_hardware_connections" : "track_power_on",
                power?.ConnectionId));
        }
        else if (power is null || !Connected(power))
        {
            checks.Add(Check("track_power", "unknown", "hardware_track_power_unknown", powerShown, "open_hardware_connections"));
        }
        else if (power.TrackPowerOn == false)
        {
            checks.Add(Check("track_power", "blocked", power.Idle ? "hardware_track_power_idle" : "hardware_track_power_off",
                powerShown, "track_power_on", power.ConnectionId));
        }
        else if (power.TrackPowerOn is null)
        {
            checks.Add(Check("track_power", "unknown", "hardware_track_power_unknown", powerShown, "open_hardware_connections"));
        }
        else
        {
            checks.Add(Check("track_power", "passed", null, powerShown));
        }
        var sessionShown = shared with
        {
            Block = Clip(headBlock)
        };
        // An explicit session hold outranks missing placement, which outranks an automatic session
        // cause.
        if (input.SessionHold is { } session)
        {
            checks.Add(Check("session", "blocked", session, sessionShown, actionSurface));
        }
        else if (!input.Placed)
        {
            checks.Add(Check("session", "blocked",
                physical ? "native_physical_train_placement_required" : "simulation_placement_required",
                sessionShown, actionSurface));
        }
        else if (Automatic("session") is { } sessionCause)
        {
            checks.Add(Check("session", "blocked", sessionCause, sessionShown, actionSurface));
        }
        else
        {
            checks.Add(Check("session", "passed", null, sessionShown));
        }
        // An explicit crew hold wins over any automatic reason routed to crew_authority.
        var crew = input.CrewHold ?? Automatic("crew_authority");
        checks.Add(crew is null
            ? Check("crew_authority", "passed", null, shared)
            : Check("crew_authority", "blocked", crew, shared, "open_crew_management"));
        var throttle = input.ThrottleHold ?? Automatic("throttle_assignment");
        if (throttle is not null)
        {
            checks.Add(Check("throttle_assignment", "blocked", throttle, shared, actionSurface));
        }
        else if (physical
            && input.ControllerId is { } controller
            && input.ViewerId is { } viewer
            && controller != viewer)
        {
            checks.Add(Check("throttle_assignment", "passed", "train_driven_by_other_operator", shared));
        }
        else
        {
            checks.Add(Check("throttle_assignment", "passed", null, shared));
        }
        var safety = input.SafetyHold ?? Automatic("safety_stop");
        checks.Add(safety is null
            ? Check("safety_stop", "passed", null, shared)
            : Check("safety_stop", "blocked", safety, shared, actionSurface));
        // Decoder slot checks apply only to physical trains; an explicit decoder hold wins over an
        // automatic one.
        if (!physical)
        {
            checks.Add(Check("decoder_slot", "not_applicable", null, shared));
        }
        else if ((input.DecoderHold ?? Automatic("decoder_slot")) is { } decoderCause)
        {
            // The consist path is taken only when the cause came from DecoderHold itself. An
            // automatic decoder cause falls to the crew-management step even when a consist link
            // exists.
            if (input.ConsistLink is { } link && decoderCause == input.DecoderHold)
            {
                // With no top address, ConsistTop renders "slot N" from TopSlot and
                // ConsistTopIsSlot tells the copy to word it as a slot.
                var consistShown = shared with
                {
                    ConsistMember = link.MemberAddress,
                    ConsistTop = ConsistTop(link),
                    ConsistTopIsSlot = link.TopAddress is null
                };
                // The check is a record, so `with` adds the consist fields after Check has built
                // the common ones.
                checks.Add(Check("decoder_slot", "blocked", decoderCause, consistShown, "unlink_consist", link.ConnectionId) with
                {
                    ConsistMemberAddress = link.MemberAddress,
                    ConsistTopSlot = link.TopSlot,
                    ConsistTopAddress = link.TopAddress
                });
            }
            else
            {
                checks.Add(Check("decoder_slot", "blocked", decoderCause, shared, "open_crew_management"));
            }
        }
        else
        {
            checks.Add(Check("decoder_slot", "passed", null, shared));
        }
        var routeExit = input.RouteHold ?? Automatic("route_hold");
        if (routeExit is not null)
        {
            // Track-end and direction causes are fixed by moving the train from the running
            // surface; every other route cause sends the user to the CTC panel.
            var due = routeExit is "simulation_track_end" or "native_physical_manual_track_end"
                or "simulation_direction_not_allowed" or "native_physical_manual_track_direction";
            // A missing point report names the probed block in the text, when the probe has one,
            // instead of leaving the block empty.
            var end = routeExit == "native_physical_manual_point_report_missing" && input.Probe?.BlockId is { } route
                ? shared with { Block = Clip(Name(input, route)) }
                : shared;
            checks.Add(Check("route_hold", "blocked", routeExit, end, due ? actionSurface : "open_ctc_panel"));
        }
        else
        {
            checks.Add(LookAhead("route_hold", shared));
        }
        // Block facts use the probed block. The hold countdown is added only when that block has a
        // hold entry with seconds still remaining.
        var blockShown = shared with
        {
            Block = Clip(LookAheadBlock(input) is { } aheadBlockId ? Name(input, aheadBlockId) : null)
        };
        if (LookAheadBlock(input) is { } holdBlockId
            && input.HeldBlocks.TryGetValue(holdBlockId, out var blockUntil)
            && BlockOccupancyHold.RemainingSeconds(blockUntil, input.AtUtc) is var blockRemaining
            && blockRemaining > 0)
        {
            blockShown = blockShown with { HeldSeconds = blockRemaining };
        }
        blockShown = blockShown with
        {
            OtherTrain = Clip(input.Probe?.OtherTrainId is { } otherId
            && input.TrainNames.TryGetValue(otherId, out var otherName)
                ? otherName
                : null),
            BlockDetectorReadsClear = LookAheadBlock(input) is { } detectorBlockId
            && input.DetectorClearOccupiedBlocks.Contains(detectorBlockId)
        };
        var block = blockShown;
        if (Automatic("block_ahead") is { } blockCause)
        {
            // Unknown-block causes on physical layouts point at hardware connections; other block
            // causes have no next step.
            var unknown = blockCause is "native_physical_manual_block_unknown" or "simulation_track_work_block_unknown";
            checks.Add(Check("block_ahead", "blocked", blockCause, block, unknown && physical ? "open_hardware_connections" : null));
        }
        else
        {
            checks.Add(LookAhead("block_ahead", block));
        }
        var signalShown = shared with
        {
            Signal = Clip(input.Probe?.SignalId is { } signalId ? Name(input, signalId) : null),
            Aspect = Clip(input.Probe?.SignalId is { } aspectSignalId
                && input.SignalAspects.TryGetValue(aspectSignalId, out var aspect)
                    ? aspect
                    : null)
        };
        if (Automatic("signal_ahead") is { } signalCause)
        {
            // When the probed signal has a rule work-limit entry, that cause replaces the
            // classified signal cause and the rule details are shown.
            if (input.Probe?.SignalId is { } limitedSignalId
                && input.SignalRuleWorkLimits.TryGetValue(limitedSignalId, out var ruleLimit))
            {
                checks.Add(Check("signal_ahead", "blocked", "automation_rule_work_limit",
                    signalShown with
                    {
                        Rule = Clip(ruleLimit.RuleName),
                        RuleWork = ruleLimit.Work,
                        RuleWorldNodes = ruleLimit.WorldNodes
                    }, "open_ctc_panel"));
            }
            else
            {
                checks.Add(Check("signal_ahead", "blocked", signalCause, signalShown, "open_ctc_panel"));
            }
        }
        else if (input.Coupling is not null && input.LookAheadAvailable && input.Placed
            && input.Probe?.CallOnSignalId is { } callOnSignalId
            && Waiting("signal_ahead") is null)
        {
            var callOnShown = signalShown with
            {
                Signal = Clip(Name(input, callOnSignalId)),
                Aspect = null
            };
            checks.Add(Check("signal_ahead", "passed", null, callOnShown,
                sentence: TrainMovementCopy.CallOn(callOnShown)));
        }
        else
        {
            // Signal and aspect names are shown only when a waiting probe concerns the signal;
            // otherwise the passed text stays generic.
            checks.Add(LookAhead("signal_ahead",
                Waiting("signal_ahead") is not null
                    ? signalShown
                    : signalShown with { Signal = null, Aspect = null }));
        }
        var speedShown = shared with
        {
            LimitMph = input.LimitMph,
            Vehicle = input.LimitVehicle
        };
        if (Automatic("speed_limit") is { } limitCause)
        {
            checks.Add(Check("speed_limit", "blocked", limitCause, speedShown));
        }
        else if (input.LimitMph == 0m)
        {
            checks.Add(Check("speed_limit", "blocked", null, speedShown));
        }
        else
        {
            checks.Add(Check("speed_limit", "passed", null, speedShown));
        }
        // Only the first active rule is shown. Trim drops the separating space when the number or
        // name is empty, and if both are empty Clip turns the result into null.
        var activeRule = input.ActiveRules.FirstOrDefault();
        var ruleShown = shared with
        {
            Rule = activeRule is null ? null : Clip($"{activeRule.Number} {activeRule.Name}".Trim())
        };
        if (Automatic("rule_hold") is { } rule)
        {
            checks.Add(Check("rule_hold", "blocked", rule, ruleShown));
        }
        else if (input.RuleWorkLimits is { Length: > 0 } rules)
        {
            // Unfinished rule work makes the result unknown rather than blocked. Only the first
            // limit is named, and RuleCount reports how many there were.
            var first = rules[0];
            var ruleLimitShown = ruleShown with
            {
                Rule = Clip(first.RuleName),
                RuleWork = first.Work,
                RuleWorldNodes = first.WorldNodes,
                RuleCount = rules.Length
            };
            checks.Add(Check("rule_hold", "unknown", "automation_rules_work_limit", ruleLimitShown,
                sentence: TrainMovementCopy.RulesNotFinished(ruleLimitShown)));
        }
        else
        {
            checks.Add(Check("rule_hold", "passed", null, ruleShown));
        }
        var stopHold = input.StopHold ?? Automatic("stop_marker");
        checks.Add(stopHold is null ? Check("stop_marker", "passed", null, shared) : Check("stop_marker", "blocked", stopHold, shared, actionSurface));
        // A requested step above 1 or actual motion passes. Steps 0 and 1 with no motion count as
        // the throttle being at stop.
        checks.Add(input.RequestedStep > 1 || input.Moving
            ? Check("speed_zero", "passed", null, shared)
            : Check("speed_zero", "blocked", "train_throttle_at_stop", shared, actionSurface));
        var all = checks.MoveToImmutable();
        // The index of the first blocked check, in check order. A default tuple has a null Check,
        // which maps to no blocking index.
        var firstBlocking = all
            .Select(static (check, index) => (Check: check, Index: index))
            .FirstOrDefault(static row => row.Check.Verdict == "blocked");
        var blocking = firstBlocking.Check is null ? (int?)null : firstBlocking.Index;
        var unclassified = holdCode == "unclassified" && !input.Moving;
        // Headline priority: moving, then an unclassified hold on a stopped train, then the first
        // blocking check's text, then the clear message.
        var blocked = input.Moving
            ? TrainMovementCopy.Moving(shared)
            : unclassified
                ? TrainMovementCopy.Unclassified(input.HoldReason, shared)
                : blocking is { } cleared
                    ? all[cleared].Text
                    : TrainMovementCopy.Clear(shared);
        // The revision digests the final checks and the bounded headline, so any change to
        // verdicts, causes, texts or steps changes it.
        return new TrainMovementDiagnosis(
            input.LayoutId,
            input.TrainId,
            Clip(input.TrainName, 240) ?? "Train",
            input.Source,
            Digest(all, Bound(blocked), input.Moving),
            input.AtUtc,
            all,
            blocking,
            Bound(blocked),
            unclassified ? "unclassified" : null)
        {
            AskedToMove = input.RequestedStep > 1,
            Moving = input.Moving,
            BlockName = Clip(headBlock, 240)
        };
    }

    /// <summary>
    /// Builds the layout summary from the trains' diagnoses, capped slot notices and roster
    /// notices, with one revision covering all three.
    /// </summary>
    internal static LayoutMovementHealth Health(
        string source,
        Guid layoutId,
        DateTimeOffset at,
        IEnumerable<TrainMovementInputs> trains,
        ImmutableArray<LayoutSlotNotice> slots = default,
        RuntimeRosterDefinition? roster = null)
    {
        var rosterNotices = RosterNotices(roster);
        // A default slot array is treated as empty, and at most 500 notices are kept.
        var notices = slots.IsDefault
            ? ImmutableArray<LayoutSlotNotice>.Empty
            : slots.Take(500).ToImmutableArray();
        var ordered = trains
            .Where(static row => row.Placed)
            .ToArray();
        // Keeps stopped trains that were asked to move or are blocked by something other than
        // speed_zero. They are ordered asked-to-move first, then by earlier blocking check, with
        // no blocking check sorting last via CheckCodes.Length, then by name ignoring case, then
        // by id. At most 500 are kept.
        var diagnoses = ordered.Select(Diagnose)
            .Where(static row => !row.Moving && (row.AskedToMove || (row.FirstBlocking is { } first && row.Checks[first].Code != "speed_zero")))
            .OrderBy(static row => row.AskedToMove ? 0 : 1)
            .ThenBy(static row => row.FirstBlocking ?? TrainMovementProtocol.CheckCodes.Length)
            .ThenBy(static row => row.TrainName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static row => row.TrainId)
            .Take(500)
            .ToImmutableArray();
        // The summary compares the reported count with all placed trains, not with the capped list
        // alone.
        var blocked = TrainMovementCopy.HealthSummary(
            diagnoses.Length,
            ordered.Length,
            source == "physical");
        // Hash order follows the sorted diagnoses and then the notices, so reordering them changes
        // the revision.
        var revision = diagnoses.Aggregate(Fnv(blocked), static (hash, row) => Mix(hash, row.Revision));
        revision = notices.Aggregate(revision, static (hash, notice) =>
            Mix(hash, Fnv($"{notice.ConnectionId}|{notice.SlotNumber}|{notice.Kind}|{notice.Text}")));
        revision = rosterNotices.Aggregate(revision, static (hash, notice) =>
            Mix(hash, Fnv($"{notice.RollingStockId}|{notice.Kind}|{notice.Text}")));
        return new LayoutMovementHealth(layoutId, source, revision, at, diagnoses, ordered.Length, blocked, null!)
        {
            Slots = notices,
            Roster = rosterNotices
        };
    }

    /// <summary>
    /// Lists locomotives whose scale ratio is unknown, up to 500, with names clipped to 240. A null
    /// roster or default inventory gives an empty list.
    /// </summary>
    internal static ImmutableArray<LayoutRosterNotice> RosterNotices(RuntimeRosterDefinition? roster) =>
        roster?.Inventory.IsDefault == false
            ? roster.Inventory
                .Where(static item => item.IsLocomotive && !item.ScaleRatioKnown)
                .Take(500)
                .Select(item => (item.Id, Clip(item.Name, 240) ?? "Locomotive"))
                .Select(item => new LayoutRosterNotice(
                    item.Id,
                    item.Item2,
                    "scale_unknown",
                    Bound(TrainMovementCopy.ScaleUnknownNotice(item.Item2))))
                .ToImmutableArray()
            : ImmutableArray<LayoutRosterNotice>.Empty;

    /// <summary>
    /// Picks the connection used for output. An explicit id wins only if it matches a listed
    /// connection. Otherwise the order is a connected power-switching row, then any power-switching
    /// row, then the first row. With rows [A not power, B power and disconnected], the result is B.
    /// </summary>
    private static TrainMovementConnectionFact? OutputConnection(TrainMovementInputs input)
    {
        if (input.Connections.IsDefaultOrEmpty)
        {
            return null;
        }
        if (input.OutputConnectionId is { } output
            && input.Connections.FirstOrDefault(row => row.ConnectionId == output) is { } explicitOutput)
        {
            return explicitOutput;
        }
        return input.Connections.FirstOrDefault(row => row.CanSwitchTrackPower && Connected(row))
            ?? input.Connections.FirstOrDefault(row => row.CanSwitchTrackPower)
            ?? input.Connections[0];
    }

    /// <summary>
    /// Reuses the output connection when it can switch power. Otherwise it looks for a
    /// power-switching row, connected first, and returns null when none can switch even if
    /// connections exist.
    /// </summary>
    private static TrainMovementConnectionFact? PowerConnection(
        TrainMovementInputs input,
        TrainMovementConnectionFact? output)
        => output is { CanSwitchTrackPower: true }
            ? output
            : input.Connections.IsDefaultOrEmpty
                ? null
                : input.Connections.FirstOrDefault(row => row.CanSwitchTrackPower && Connected(row))
                    ?? input.Connections.FirstOrDefault(row => row.CanSwitchTrackPower);

    /// <summary>
    /// Only the phase text "Connected" counts, compared ignoring case; every other phase is treated
    /// as not connected.
    /// </summary>
    private static bool Connected(TrainMovementConnectionFact row)
        => string.Equals(row.Phase, "Connected", StringComparison.OrdinalIgnoreCase);

    private static Guid? LookAheadBlock(TrainMovementInputs input) => input.Probe?.BlockId;

    /// <summary>
    /// Joins up to four distinct branch names as a readable list. Names A, B and C become "A, B or
    /// C", clipped to 160 characters. Unnamed blocks are dropped before counting.
    /// </summary>
    private static string? Branches(TrainMovementInputs input)
    {
        if (input.BranchBlockIds.IsDefaultOrEmpty)
        {
            return null;
        }

        var names = input.BranchBlockIds
            .Select(id => Clip(Name(input, id)))
            .OfType<string>()
            .Distinct()
            .Take(4)
            .ToArray();
        return names.Length switch
        {
            0 => null,
            1 => names[0],
            _ => Clip(string.Join(", ", names[..^1]) + " or " + names[^1], 160)
        };
    }

    /// <summary>
    /// Returns the trimmed node name, or null when the id is unknown or its name is blank.
    /// </summary>
    private static string? Name(TrainMovementInputs input, Guid id)
        => input.NodeNames.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name)
            ? name.Trim()
            : null;

    /// <summary>
    /// Trims, replaces each control character with a space and cuts to the maximum, trimming
    /// trailing spaces after the cut. A 100-character name with maximum 80 keeps its first 80
    /// characters minus any trailing spaces.
    /// </summary>
    private static string? Clip(string? value, int maximum = MaximumCopyName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = new string(value.Trim()
            .Select(static character => char.IsControl(character) ? ' ' : character)
            .ToArray());
        return normalized.Length <= maximum ? normalized : normalized[..maximum].TrimEnd();
    }

    /// <summary>
    /// A hard cut at 480 characters with no trimming, applied to check text and headlines.
    /// </summary>
    private static string Bound(string text) => text.Length <= 480 ? text : text[..480];

    /// <summary>
    /// Folds the summary, the moving flag and every check's code, verdict, cause, text, step token
    /// and target hash into one value. A missing cause or step hashes as an empty string.
    /// </summary>
    private static long Digest(
        ImmutableArray<TrainMovementCheck> checks,
        string summary,
        bool moving)
    {
        long value = Fnv(summary);
        value = Mix(value, moving ? 1 : 0);
        foreach (var check in checks)
        {
            value = Mix(value, Fnv(check.Code));
            value = Mix(value, Fnv(check.Verdict));
            value = Mix(value, Fnv(check.Cause ?? ""));
            value = Mix(value, Fnv(check.Text));
            value = Mix(value, Fnv(check.Next?.Token ?? ""));
            value = Mix(value, check.Next?.TargetId?.GetHashCode() ?? 0);
        }

        // Clears the sign bit so the revision is never negative.
        return value & long.MaxValue;
    }

    /// <summary>
    /// FNV-1a over UTF-16 character values rather than bytes, starting from the 64-bit offset basis
    /// as a signed long. `unchecked` lets the multiply wrap.
    /// </summary>
    private static long Fnv(string text)
    {
        unchecked
        {
            long hash = -3750763034362895579L;
            foreach (var character in text)
            {
                hash = (hash ^ character) * 1099511628211L;
            }

            return hash;
        }
    }

    /// <summary>
    /// Applies one FNV-1a step to a whole 64-bit value, chaining hashes in order.
    /// </summary>
    private static long Mix(long hash, long value)
    {
        unchecked
        {
            return (hash ^ value) * 1099511628211L;
        }
    }

    /// <summary>
    /// Shows the top address when present, otherwise "slot N" from TopSlot, using invariant digits.
    /// </summary>
    private static string ConsistTop(LocoNetConsistLink link)
        => link.TopAddress?.ToString(CultureInfo.InvariantCulture) ?? "slot " + link.TopSlot.ToString(CultureInfo.InvariantCulture);
}
