/*
 * Turns an organization's captured layout into safety decisions: stops, notices, braking capture
 * and use, control leases and direction changes. The constructor classifies the capture, binds the
 * house and catalog rule sources, indexes every safety rule row, and builds one evaluator per
 * hook; the private constructor does the same from house defaults alone. Each decision method
 * funnels through TryMatch, which checks the shared refusal, the UTC operating time and the
 * rulebook, then evaluates, picks the first rule that evaluated true and reads that rule's
 * parameters. When evaluation or parameter reading fails, each method returns its own fixed
 * fallback outcome. All state is set once at construction and only read afterwards.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Product safety writers resolved before the writer's external effect.
///
/// Server code depends on named behaviours (emergency stop, loss of position, caution), not
/// legal numbers. Rulebooks choose those behaviours; operator widgets can supply safety facts,
/// but they cannot invent stopping distances or duty semantics.
/// </summary>
internal sealed class NativeSafetyRules
{
    /// <summary>
    /// One evaluator per hook, all over the same bound sources. A refused capture returns from the
    /// constructor before these are assigned, so they stay null; TryMatch checks the refusal before
    /// it would use them.
    /// </summary>
    private readonly NativeOperatingRuleEvaluator stops;
    private readonly NativeOperatingRuleEvaluator notices;
    private readonly NativeOperatingRuleEvaluator captures;
    private readonly NativeOperatingRuleEvaluator uses;
    private readonly NativeOperatingRuleEvaluator leases;
    private readonly NativeOperatingRuleEvaluator directions;
    private readonly NativeProductRuleSources productSources;
    /// <summary>
    /// Keyed by source id and rule id so that identical rule ids from different sources stay apart.
    /// Holds only rules whose action type starts with "safety.".
    /// </summary>
    private readonly FrozenDictionary<(string SourceId, Guid RuleId), Row> rows;
    private readonly OperatingTerritoryCatalog? territories;
    /// <summary>
    /// Maps a graph node to its single panel cell, or to null when the node has no usable cell or
    /// more than one distinct cell.
    /// </summary>
    private readonly FrozenDictionary<Guid, Guid?> cellIds = FrozenDictionary<Guid, Guid?>.Empty;
    private readonly Guid organizationId;
    private readonly Guid layoutId;
    private readonly string signalingSystemCode = "";
    /// <summary>
    /// When set, every evaluation stops at once and reports this reason, and ProvenanceAt returns
    /// the constructor's provenance unchanged.
    /// </summary>
    private readonly string? refusal;

    internal const string ImportedId = "imported";

    internal NativeSafetyRuleProvenance Provenance { get; }

    internal NativeSafetyRules(OrganizationRuntimeLayoutCapture? capture)
    {
        // Classification yields a kind, an optional reason, a catalog and a revision, with reasons
        // prefixed "safety_rule_".
        var loaded = NativeOperatingRuleCaptureValidation.Classify(capture, "safety_rule_");
        organizationId = capture?.OrganizationId ?? Guid.Empty;
        layoutId = capture?.Definition.LayoutId ?? Guid.Empty;
        rows = FrozenDictionary<(string, Guid), Row>.Empty;
        // A null capture, a refused classification, or a missing organization or layout all
        // refuse. Neither evaluators nor sources are built on this path.
        if (loaded.Kind == "refused" || organizationId == Guid.Empty || layoutId == Guid.Empty)
        {
            // A null capture may come back without a reason, so a fixed reason guarantees the
            // refusal is never null.
            refusal = loaded.Reason ?? "safety_rule_capture_required";
            Provenance = new NativeSafetyRuleProvenance(
                "refused",
                NativeSafetyRuleDefaults.Version,
                NativeSafetyRuleDefaults.TemplateSha256,
                null,
                null,
                loaded.CatalogRevision,
                0);
            return;
        }
        var definition = capture!.Definition;
        territories = definition.OperatingTerritories;
        signalingSystemCode = definition.DefaultSignalingSystemCode;
        // Example: node N appears in cells A, A and B. Distinct gives A and B, Take(2) keeps both,
        // and the length of 2 maps N to null. A node found only in cell A maps to A.
        cellIds = definition.PanelDocument.TopologyPanels
            .SelectMany(panel => panel.Cells)
            .Where(cell => cell.GraphNodeId is { } node && node != Guid.Empty)
            .GroupBy(cell => cell.GraphNodeId!.Value)
            .ToFrozenDictionary(
                group => group.Key,
                group =>
                {
                    // Two distinct ids are enough to tell one cell from many, so the scan stops
                    // there.
                    var cells = group.Select(cell => cell.CellId)
                        .Distinct()
                        .Where(id => id != Guid.Empty)
                        .Take(2)
                        .ToArray();
                    return cells.Length == 1 ? cells[0] : (Guid?)null;
                });
        var house = NativeSafetyRuleDefaults.Compile(organizationId, layoutId);
        // Only catalog overrides naming a rule that the house template compiled are kept. A
        // missing catalog yields an empty set.
        var selectedAdditions = loaded.Catalog?.Overrides
                .Where(row => house.Rules.Any(rule => rule.Id == row.RuleId))
                .ToArray()
            ?? [];
        var houseSource = NativeSafetyRuleDefaults.Source(house, selectedAdditions);
        // Binding merges the catalog with the house source. A binding refusal still records the
        // house and catalog hashes in provenance, unlike the early refusal above.
        productSources = NativeProductRuleSources.Bind(loaded.Catalog, houseSource);
        if (productSources.Refusal is { } sourceRefusal)
        {
            refusal = sourceRefusal;
            Provenance = new NativeSafetyRuleProvenance(
                "refused",
                NativeSafetyRuleDefaults.Version,
                NativeSafetyRuleDefaults.TemplateSha256,
                house.SourceSha256,
                loaded.Catalog?.SourceSha256,
                loaded.CatalogRevision,
                selectedAdditions.Length);
            return;
        }
        // Within one source a repeated rule id overwrites the earlier row. The source id in the
        // key keeps different sources from colliding.
        var values = new Dictionary<(string, Guid), Row>();
        foreach (var source in productSources.Sources)
        {
            foreach (var rule in source.Catalog.DeclaredRules)
            {
                // Non-safety rules get no row, so if one evaluates true, TryMatch reports
                // parameters_unsupported instead of acting on it.
                if (!rule.ActionType.StartsWith("safety.", StringComparison.Ordinal)) continue;
                values[(source.Id, rule.Id)] = new Row(
                    rule.RuleNumber,
                    rule.Name,
                    rule.ActionParamsJson);
            }
        }
        rows = values.ToFrozenDictionary();
        // All six evaluators share the same sources and differ only in the hook, which supplies
        // the trigger type.
        stops = new NativeOperatingRuleEvaluator(NativeSafetyRuleDefaults.StopHook, productSources.Sources);
        notices = new NativeOperatingRuleEvaluator(NativeSafetyRuleDefaults.NoticeHook, productSources.Sources);
        captures = new NativeOperatingRuleEvaluator(NativeSafetyRuleDefaults.BrakingCaptureHook, productSources.Sources);
        uses = new NativeOperatingRuleEvaluator(NativeSafetyRuleDefaults.BrakingUseHook, productSources.Sources);
        leases = new NativeOperatingRuleEvaluator(NativeSafetyRuleDefaults.LeaseHook, productSources.Sources);
        directions = new NativeOperatingRuleEvaluator(NativeSafetyRuleDefaults.DirectionHook, productSources.Sources);
        // Records the classification kind, the template version and hash, the house and catalog
        // hashes, the revision and how many overrides were kept.
        Provenance = new NativeSafetyRuleProvenance(
            loaded.Kind,
            NativeSafetyRuleDefaults.Version,
            NativeSafetyRuleDefaults.TemplateSha256,
            house.SourceSha256,
            loaded.Catalog?.SourceSha256,
            loaded.CatalogRevision,
            selectedAdditions.Length);
    }

    /// <summary>
    /// Builds house-only rules under the fixed system organization, with no catalog and no refusal.
    /// </summary>
    private NativeSafetyRules(Guid layoutId)
    {
        organizationId = SystemOrganization;
        this.layoutId = layoutId;
        rows = FrozenDictionary<(string, Guid), Row>.Empty;
        var house = NativeSafetyRuleDefaults.Compile(organizationId, layoutId);
        productSources = NativeProductRuleSources.Bind(null, NativeSafetyRuleDefaults.Source(house, null));
        // Rows are keyed under source id "default", so TryMatch finds them only if evidence
        // reports that same id for the house source.
        rows = house.DeclaredRules
            .Where(rule => rule.ActionType.StartsWith("safety.", StringComparison.Ordinal))
            .ToFrozenDictionary(
                rule => ((string)"default", rule.Id),
                rule => new Row(rule.RuleNumber, rule.Name, rule.ActionParamsJson));
        stops = new NativeOperatingRuleEvaluator(NativeSafetyRuleDefaults.StopHook, productSources.Sources);
        notices = new NativeOperatingRuleEvaluator(NativeSafetyRuleDefaults.NoticeHook, productSources.Sources);
        captures = new NativeOperatingRuleEvaluator(NativeSafetyRuleDefaults.BrakingCaptureHook, productSources.Sources);
        uses = new NativeOperatingRuleEvaluator(NativeSafetyRuleDefaults.BrakingUseHook, productSources.Sources);
        leases = new NativeOperatingRuleEvaluator(NativeSafetyRuleDefaults.LeaseHook, productSources.Sources);
        directions = new NativeOperatingRuleEvaluator(NativeSafetyRuleDefaults.DirectionHook, productSources.Sources);
        // Kind "absent" with revision 0 and zero additions marks that no capture was used.
        Provenance = new NativeSafetyRuleProvenance(
            "absent",
            NativeSafetyRuleDefaults.Version,
            NativeSafetyRuleDefaults.TemplateSha256,
            house.SourceSha256,
            null,
            0L,
            0);
    }

    /// <summary>
    /// The throw expression inside the conditional rejects an empty layout before the private
    /// constructor runs.
    /// </summary>
    internal static NativeSafetyRules ProductDefaults(Guid layoutId)
    {
        return new NativeSafetyRules(layoutId == Guid.Empty
            ? throw new ArgumentException("A layout is required.", nameof(layoutId))
            : layoutId);
    }

    internal NativeSafetyStopDecision ClassifyStop(
        NativeSafetyStopFacts facts,
        DateTimeOffset operatingTimeUtc,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // Declared before the local function so that Decision reads whatever evidence TryMatch
        // writes through its out parameter.
        var evidence = ImmutableArray<NativeOperatingRuleEvidence>.Empty;
        var provenance = ProvenanceAt(operatingTimeUtc);
        // Every stop decision passes through here, so an emergency request can override whatever
        // the rules chose.
        NativeSafetyStopDecision Decision(
            NativeSafetyStopKind kind,
            bool lostPosition,
            string? reason,
            string? number,
            string? unresolved)
        {
            // Example: a rule yields service with lostPosition true while facts request an
            // emergency. The result is Emergency, lostPosition false and the override flag true,
            // with the rule's reason and number kept.
            if (facts.EmergencyRequested && kind != NativeSafetyStopKind.Emergency)
            {
                return new NativeSafetyStopDecision(
                    NativeSafetyStopKind.Emergency,
                    false,
                    reason,
                    number,
                    unresolved,
                    true,
                    provenance) { Evidence = evidence };
            }
            return new NativeSafetyStopDecision(kind, lostPosition, reason, number, unresolved, false, provenance) { Evidence = evidence };
        }
        // The current block locates the train, so the scope can carry its division, subdivision
        // and cell.
        if (!TryMatch(
                stops,
                NativeSafetyRuleDefaults.StopHook,
                "classify",
                facts.TrainId,
                facts.CurrentBlockId,
                () => facts.ToContext(operatingTimeUtc),
                operatingTimeUtc,
                budget,
                out var matched,
                out var unresolved,
                out evidence))
        {
            // Unresolved evaluation falls back to an emergency stop that carries the unresolved
            // reason.
            return Decision(NativeSafetyStopKind.Emergency, false, null, null, unresolved);
        }
        // No matching rule, or parameters that cannot be read, also fall back to an emergency
        // stop, with the rule number kept when one matched.
        if (matched is null || !NativeSafetyRuleDefaults.TryReadStopParameters(matched.Parameters, out var kindValue, out var lostPosition, out var reason))
        {
            return Decision(
                NativeSafetyStopKind.Emergency,
                false,
                null,
                matched?.RuleNumber,
                NativeSafetyRuleDefaults.StopHook.Reason(matched is null ? "no_rule_matched" : "parameters_unsupported"));
        }
        // Only the kind value "service" yields a service stop. Any other value read from the
        // parameters becomes an emergency stop.
        return Decision(
            kindValue == "service" ? NativeSafetyStopKind.Service : NativeSafetyStopKind.Emergency,
            lostPosition,
            reason,
            matched.RuleNumber,
            null);
    }

    internal NativeSafetyNoticeDecision Announce(
        NativeSafetyNoticeFacts facts,
        DateTimeOffset operatingTimeUtc,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // The last known block is the location used for the scope.
        if (!TryMatch(
                notices,
                NativeSafetyRuleDefaults.NoticeHook,
                "announce",
                facts.TrainId,
                facts.LastBlockId,
                () => facts.ToContext(operatingTimeUtc),
                operatingTimeUtc,
                budget,
                out var matched,
                out var unresolved,
                out var evidence))
        {
            // Unresolved evaluation returns refused, with sound, using the "alert" accent.
            return new NativeSafetyNoticeDecision(true, true, "alert", null, unresolved)
            {
                Evidence = evidence,
                Provenance = ProvenanceAt(operatingTimeUtc),
            };
        }
        // Unlike stops, no matching rule means no refusal and no sound, with the "notice" accent
        // and no reason.
        if (matched is null) return new NativeSafetyNoticeDecision(false, false, "notice", null, null)
        {
            Evidence = evidence,
            Provenance = ProvenanceAt(operatingTimeUtc),
        };
        // Unreadable parameters get the same alert outcome as unresolved evaluation, plus the rule
        // number.
        if (!NativeSafetyRuleDefaults.TryReadNoticeParameters(matched.Parameters, out var refused, out var sound, out var accent))
        {
            return new NativeSafetyNoticeDecision(
                true,
                true,
                "alert",
                matched.RuleNumber,
                NativeSafetyRuleDefaults.NoticeHook.Reason("parameters_unsupported"))
            {
                Evidence = evidence,
                Provenance = ProvenanceAt(operatingTimeUtc),
            };
        }
        return new NativeSafetyNoticeDecision(refused, sound, accent, matched.RuleNumber, null)
        {
            Evidence = evidence,
            Provenance = ProvenanceAt(operatingTimeUtc),
        };
    }

    /// <summary>
    /// The train is the target and its current block is the location. Braking parameters are read
    /// under the "capture" root.
    /// </summary>
    internal NativeSafetyBrakingDecision RequireCapture(
        NativeBrakingCaptureFacts facts,
        DateTimeOffset operatingTimeUtc,
        Guid trainId,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        return Refusal(
            captures,
            NativeSafetyRuleDefaults.BrakingCaptureHook,
            "require",
            trainId,
            facts.CurrentBlockId,
            () => facts.ToContext(operatingTimeUtc),
            operatingTimeUtc,
            "capture",
            budget);
    }

    /// <summary>
    /// No location is passed, so the scope has no division, subdivision or cell. Parameters are
    /// read under the "braking" root.
    /// </summary>
    internal NativeSafetyBrakingDecision AllowMeasuredBraking(
        NativeMeasuredBrakingFacts facts,
        DateTimeOffset operatingTimeUtc,
        Guid targetId,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        return Refusal(
            uses,
            NativeSafetyRuleDefaults.BrakingUseHook,
            "use",
            targetId,
            null,
            () => facts.ToContext(operatingTimeUtc),
            operatingTimeUtc,
            "braking",
            budget);
    }

    /// <summary>
    /// Repeats TryMatch's early guards because it must ask whether the dated product source carries
    /// the lease trigger before evaluating.
    /// </summary>
    internal NativeControlLeaseTerms DecideLeaseTerms(
        NativeControlLeaseFacts facts,
        DateTimeOffset operatingTimeUtc,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var hook = NativeSafetyRuleDefaults.LeaseHook;
        // The refusal path attaches the constructor's provenance; the two guard refusals below
        // return without provenance.
        if (refusal is not null) return NativeControlLeaseTerms.Refused(refusal, null) with { Provenance = Provenance };
        if (operatingTimeUtc.Offset != TimeSpan.Zero || operatingTimeUtc == DateTimeOffset.MinValue)
        {
            return NativeControlLeaseTerms.Refused(hook.Reason("scope_changed"), null);
        }
        if (productSources is null) return NativeControlLeaseTerms.Refused(hook.Reason("rulebook_unavailable"), null);
        var provenance = ProvenanceAt(operatingTimeUtc);
        // The date is the UTC calendar date of the operating time.
        if (!productSources.ProductCarries(DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime), hook.TriggerType))
        {
            // A product source that lacks the lease hook means no lease applies, which differs
            // from a refusal.
            return NativeControlLeaseTerms.NoLeaseHook() with { Provenance = provenance };
        }
        if (!TryMatch(
                leases,
                hook,
                "terms",
                facts.TrainId ?? Guid.Empty,
                null,
                () => facts.ToContext(operatingTimeUtc),
                operatingTimeUtc,
                budget,
                out var matched,
                out var unresolved,
                out var evidence))
        {
            return NativeControlLeaseTerms.Refused(unresolved ?? "safety_lease_rule_unresolved", null) with
            {
                Provenance = provenance,
                Evidence = evidence,
            };
        }
        if (matched is null) return NativeControlLeaseTerms.Refused("safety_lease_rule_unresolved", null) with
        {
            Provenance = provenance,
            Evidence = evidence,
        };
        // Lease parameters come back as an object, and null means they could not be read.
        var parameters = NativeSafetyRuleDefaults.TryReadLeaseParameters(matched.Parameters);
        if (parameters is null) return NativeControlLeaseTerms.Refused("safety_lease_rule_parameters_invalid", matched.RuleNumber) with
        {
            Provenance = provenance,
            Evidence = evidence,
        };
        // A lease that stops on lapse needs a train to stop, so a layout-wide lease of that kind
        // is refused.
        if (parameters.OnLapse == "stop" && facts.TrainId is null)
        {
            return NativeControlLeaseTerms.Refused("safety_lease_stop_needs_a_train", matched.RuleNumber) with
            {
                Provenance = provenance,
                Evidence = evidence,
            };
        }
        return NativeControlLeaseTerms.Terms(parameters, matched.RuleNumber) with
        {
            Provenance = provenance,
            Evidence = evidence,
        };
    }

    internal NativeDirectionChangeDecision DecideDirectionChange(
        NativeDirectionChangeFacts facts,
        DateTimeOffset operatingTimeUtc,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var hook = NativeSafetyRuleDefaults.DirectionHook;
        // No location is passed, so the scope holds only organization, layout, date and target.
        if (!TryMatch(
                directions,
                hook,
                "allow",
                facts.TrainId,
                null,
                () => facts.ToContext(operatingTimeUtc),
                operatingTimeUtc,
                budget,
                out var matched,
                out var unresolved,
                out var evidence))
        {
            // On unresolved evaluation, a missing rule or unreadable parameters, the first
            // argument is false and a reason is always set, falling back to a fixed direction
            // reason.
            return new NativeDirectionChangeDecision(false, null, null, unresolved ?? "safety_direction_rule_unresolved")
            {
                Evidence = evidence,
                Provenance = ProvenanceAt(operatingTimeUtc),
            };
        }
        if (matched is null) return new NativeDirectionChangeDecision(false, null, null, "safety_direction_rule_unresolved")
        {
            Evidence = evidence,
            Provenance = ProvenanceAt(operatingTimeUtc),
        };
        if (!NativeSafetyRuleDefaults.TryReadDirectionParameters(
                matched.Parameters,
                out var stopFirst,
                out var procedure))
        {
            return new NativeDirectionChangeDecision(false, null, matched.RuleNumber, hook.Reason("parameters_unsupported"))
            {
                Evidence = evidence,
                Provenance = ProvenanceAt(operatingTimeUtc),
            };
        }
        // Success carries the rule's stop-first flag and procedure with no reason.
        return new NativeDirectionChangeDecision(stopFirst, procedure, matched.RuleNumber, null)
        {
            Evidence = evidence,
            Provenance = ProvenanceAt(operatingTimeUtc),
        };
    }

    /// <summary>
    /// Shared by both braking methods, which differ only in evaluator, hook, action, target,
    /// location and parameter root.
    /// </summary>
    private NativeSafetyBrakingDecision Refusal(
        NativeOperatingRuleEvaluator evaluator,
        NativeOperatingRuleHook hook,
        string action,
        Guid targetId,
        Guid? locatedNode,
        Func<NativeRuleExpressionContext> context,
        DateTimeOffset operatingTimeUtc,
        string root,
        NativeRuleEvaluationBudget? budget)
    {
        if (!TryMatch(
                evaluator,
                hook,
                action,
                targetId,
                locatedNode,
                context,
                operatingTimeUtc,
                budget,
                out var matched,
                out var unresolved,
                out var evidence))
        {
            // The decision's reason is the hook's generic "unresolved", while the third argument
            // keeps the specific cause.
            return new NativeSafetyBrakingDecision(hook.Reason("unresolved"), null, unresolved)
            {
                Evidence = evidence,
                Provenance = ProvenanceAt(operatingTimeUtc),
            };
        }
        // No matching rule yields no refusal, no rule number and no reason.
        if (matched is null) return new NativeSafetyBrakingDecision(null, null, null)
        {
            Evidence = evidence,
            Provenance = ProvenanceAt(operatingTimeUtc),
        };
        if (!NativeSafetyRuleDefaults.TryReadBrakingParameters(
                matched.Parameters,
                root,
                out var refusalReason,
                out var factors))
        {
            // Unreadable parameters set both the refusal reason and the unresolved reason to
            // parameters_unsupported.
            return new NativeSafetyBrakingDecision(hook.Reason("parameters_unsupported"), matched.RuleNumber, hook.Reason("parameters_unsupported"))
            {
                Evidence = evidence,
                Provenance = ProvenanceAt(operatingTimeUtc),
            };
        }
        return new NativeSafetyBrakingDecision(refusalReason, matched.RuleNumber, null)
        {
            Evidence = evidence,
            Provenance = ProvenanceAt(operatingTimeUtc),
        };
    }

    /// <summary>
    /// Returns false with a reason when evaluation cannot run or finish. Returns true with a row
    /// when a rule matched, and true with a null row when none evaluated true.
    /// </summary>
    private bool TryMatch(
        NativeOperatingRuleEvaluator evaluator,
        NativeOperatingRuleHook hook,
        string action,
        Guid targetId,
        Guid? locatedNode,
        Func<NativeRuleExpressionContext> context,
        DateTimeOffset operatingTimeUtc,
        NativeRuleEvaluationBudget? budget,
        out Row? matched,
        out string? unresolved,
        out ImmutableArray<NativeOperatingRuleEvidence> evidence)
    {
        matched = null;
        unresolved = null;
        evidence = ImmutableArray<NativeOperatingRuleEvidence>.Empty;
        // The constructor's refusal comes before every other check, which also covers its
        // unassigned evaluators and sources.
        if (refusal is not null)
        {
            unresolved = refusal;
            return false;
        }
        // Only a UTC offset is accepted, and MinValue counts as no time. Either failure is
        // reported as scope_changed.
        if (operatingTimeUtc.Offset != TimeSpan.Zero || operatingTimeUtc == DateTimeOffset.MinValue)
        {
            unresolved = hook.Reason("scope_changed");
            return false;
        }
        if (evaluator is null || productSources is null)
        {
            unresolved = hook.Reason("rulebook_unavailable");
            return false;
        }
        var date = DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime);
        var selections = ImmutableArray.CreateBuilder<NativeOperatingRuleSourceSelection>();
        // Any additional source for the date is listed before the product source chosen for this
        // hook's trigger.
        if (productSources.SelectAdditional(date, null) is { } addition) selections.Add(addition);
        selections.Add(productSources.SelectProduct(date, hook.TriggerType));
        // An empty target falls back to the layout id, so layout-wide decisions still have a
        // target.
        var target = targetId == Guid.Empty ? this.layoutId : targetId;
        NativeRuleScope scope;
        NativeOperatingRuleTarget value;
        // The context factory runs only once the guards pass. An InvalidDataException from it or
        // from Scope becomes context_invalid.
        try
        {
            scope = Scope(target, locatedNode, DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime));
            value = new NativeOperatingRuleTarget(target, scope, context(), selections, null);
        }
        catch (InvalidDataException)
        {
            unresolved = hook.Reason("context_invalid");
            return false;
        }
        var decision = evaluator.EvaluateEffects(
            new NativeOperatingRuleInvocation(
                hook.TriggerType,
                action,
                operatingTimeUtc,
                [value]),
            budget ?? new NativeRuleEvaluationBudget(1000000));
        evidence = decision.Evidence;
        // An evaluator result with no match counts as unresolved, using the evaluator's reason
        // when it gives one.
        if (decision.Matched is null)
        {
            unresolved = decision.Reason ?? hook.Reason("expression_invalid");
            return false;
        }
        // Evidence is scanned in order, and the first row whose value is exactly true decides.
        // False or null values are skipped.
        foreach (var row in decision.Evidence)
        {
            if (row.Value != true) continue;
            // A true rule without an indexed row, such as a non-safety action, cannot supply
            // parameters.
            if (!rows.TryGetValue((row.SourceId, row.RuleId), out var resolved))
            {
                unresolved = hook.Reason("parameters_unsupported");
                return false;
            }
            matched = resolved;
            return true;
        }
        // Evaluation completed but no rule evaluated true, so the caller applies its own no-match
        // outcome.
        return true;
    }

    /// <summary>
    /// Adds to the stored provenance the product source selected for the date and whether the
    /// canonical product is adopted on that date.
    /// </summary>
    private NativeSafetyRuleProvenance ProvenanceAt(DateTimeOffset at)
    {
        // Under a refusal, a missing rulebook or an invalid time, the constructor's provenance is
        // returned as it stands.
        if (refusal is not null || productSources is null || at == DateTimeOffset.MinValue || at.Offset != TimeSpan.Zero)
        {
            return Provenance;
        }
        var date = DateOnly.FromDateTime(at.UtcDateTime);
        return Provenance with
        {
            SelectedProductSourceId = productSources.SelectProduct(date).SourceId,
            CanonicalProductAdopted = productSources.CanonicalAdopted(date),
        };
    }

    /// <summary>
    /// Division and subdivision come from the territory catalog only when a real node is given and
    /// resolves without a refusal. Both known flags are then set together.
    /// </summary>
    private NativeRuleScope Scope(Guid targetId, Guid? locatedNode, DateOnly date)
    {
        Guid? division = null;
        Guid? subdivision = null;
        Guid? cell = null;
        var locationKnown = false;
        var divisionKnown = false;
        if (locatedNode is { } node && node != Guid.Empty && territories is not null)
        {
            var selected = territories.Resolve(node, signalingSystemCode);
            if (selected.RefusalReason is null)
            {
                division = selected.DivisionId;
                subdivision = selected.SubdivisionId;
                locationKnown = true;
                divisionKnown = true;
                // The cell is null when the node maps to no single cell or is absent from the
                // index.
                cell = cellIds.GetValueOrDefault(node);
            }
        }
        return new NativeRuleScope(
            organizationId,
            layoutId,
            date,
            division,
            subdivision,
            null,
            cell,
            targetId,
            divisionKnown: divisionKnown,
            subdivisionKnown: locationKnown);
    }

    /// <summary>
    /// Fixed organization id used only by the product-defaults constructor.
    /// </summary>
    private static readonly Guid SystemOrganization = new(
        "00000000-0000-0000-0000-000000000001");

    /// <summary>
    /// Parameters holds the rule's raw action-parameter JSON, which the TryRead helpers parse for
    /// each hook.
    /// </summary>
    private sealed record Row(string RuleNumber, string Name, string Parameters);
}
