/*
 * Decides train-speed limits from three rule families (enforce, require and clamp), each built
 * from the same organization layout capture, and combines their decisions with
 * NativeTrainSpeedLimitDecision.Intersect. Each Family classifies the capture once when it is
 * built. A refused capture keeps a refusal reason, while native-origin or absent captures evaluate
 * to no match. An imported catalog is compiled into parameter records, rulebook date windows and
 * per-layout binding windows. At evaluation a family checks scope and source digest, selects
 * rulebooks in force and bound on the operating date, asks the operating-rule evaluator for
 * matching effects, and turns each true evidence row into an action. One budget is charged
 * throughout, and running out gives an unresolved decision instead of a partial one.
 */
using System.Collections;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Evaluates guarded, typed train-speed limit families: exact-match
/// enforcement, mandatory requirements, and conservative downward clamps.
/// Decimal MPH are authored truth; kilometre parameters are converted exactly.
/// </summary>
internal sealed class NativeTrainSpeedLimitRules
{
    /// <summary>
    /// 64 * 1024 = 65,536 characters; longer parameter text is rejected before any parsing.
    /// </summary>
    private const int MaximumParameterLength = 64 * 1024;

    /// <summary>
    /// Refusal reasons from this hook start with "train_speed_limit_enforce_rule_", and the same
    /// pattern holds for the require and clamp hooks below.
    /// </summary>
    internal static NativeOperatingRuleHook EnforceHook { get; } = MakeHook("Enforce", "SpeedLimit", "enforce");

    internal static NativeOperatingRuleHook RequireHook { get; } = MakeHook("Require", "SpeedLimit", "require");

    internal static NativeOperatingRuleHook ClampHook { get; } = MakeHook("Clamp", "MaxSpeedStep", "clamp");

    /// <summary>
    /// Fixed order: enforce, require, clamp. Provenance reads index 0, and EvaluateWithoutWorld
    /// reports the first refusal found in this order.
    /// </summary>
    private readonly Family[] families;

    /// <summary>Front-end-neutral source identity for complete train-movement provenance.</summary>
    internal NativeTrainMovementSourceProvenance Provenance => families[0].Provenance;

    /// <summary>
    /// A null capture is passed on to every family, and each family classifies it on its own.
    /// </summary>
    internal NativeTrainSpeedLimitRules(OrganizationRuntimeLayoutCapture? capture)
    {
        families = new Family[]
        {
            new(capture, EnforceHook, "EnforceSpeedLimit"),
            new(capture, RequireHook, "RequireSpeedLimit"),
            new(capture, ClampHook, "ClampMaxSpeedStep")
        };
    }

    /// <summary>
    /// All three families draw on one shared budget, so work spent by an earlier family leaves less
    /// for the later ones; their decisions are then folded pairwise with Intersect.
    /// </summary>
    internal NativeTrainSpeedLimitDecision Evaluate(
        NativeTrainMovementFacts facts,
        DateTimeOffset at,
        NativeRuleScope? scope = null,
        NativeRuleEvaluationBudget? budget = null)
    {
        // A default of 1,000,000 work units applies when the caller gives no budget.
        budget ??= new(1_000_000);
        return families
            .Select(family => family.Evaluate(facts, at, scope, budget))
            .Aggregate(NativeTrainSpeedLimitDecision.Intersect);
    }

    /// <summary>
    /// Same flow as Evaluate, but for simulation facts, and a scope is required here.
    /// </summary>
    internal NativeTrainSpeedLimitDecision EvaluateSimulation(
        NativeSimulationTrainMovementFacts facts,
        DateTimeOffset at,
        NativeRuleScope scope,
        NativeRuleEvaluationBudget? budget = null)
    {
        budget ??= new(1_000_000);
        return families
            .Select(family => family.EvaluateSimulation(facts, at, scope, budget))
            .Aggregate(NativeTrainSpeedLimitDecision.Intersect);
    }

    /// <summary>
    /// Every world is evaluated through Evaluate against one shared budget and the results are
    /// intersected. A default or empty array falls back to EvaluateWithoutWorld.
    /// </summary>
    internal NativeTrainSpeedLimitDecision EvaluateWorlds(
        ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)> worlds,
        DateTimeOffset at,
        NativeRuleEvaluationBudget? budget = null)
    {
        budget ??= new(1_000_000);
        return worlds.IsDefaultOrEmpty
            ? EvaluateWithoutWorld(at, budget)
            : worlds
                .Select(world => Evaluate(world.Facts, at, world.Scope, budget))
                .Aggregate(NativeTrainSpeedLimitDecision.Intersect);
    }

    internal NativeTrainSpeedLimitDecision EvaluateWithoutWorld(
        DateTimeOffset at,
        NativeRuleEvaluationBudget budget)
    {
        // The budget's usage at entry, so the decision reports only the work done inside this
        // call.
        var start = budget.Used;
        // LINQ evaluates lazily, so once one family returns a refusal, the later families are not
        // asked and are not charged.
        var refusal = families
            .Select(family => family.WorldRefusal(at, budget))
            .FirstOrDefault(reason => reason is not null);
        // No refusal gives Matched false. Any refusal, including the world-required reason, gives
        // null, meaning unresolved.
        return new(
            Matched: refusal is null ? false : null,
            MaximumStep: null,
            MaximumSpeedMph: null,
            Reason: refusal,
            Provenance,
            null,
            at,
            [],
            [],
            [],
            budget.Used - start,
            null);
    }

    /// <summary>
    /// MaximumSpeedMph is already in MPH. UsesBlockSpeedLimit is set only by an accepted
    /// remediation value.
    /// </summary>
    internal readonly record struct Parameters(
        int? MaximumStep,
        decimal? MaximumSpeedMph,
        bool UsesBlockSpeedLimit,
        string? AuthoredReason);

    /// <summary>
    /// Strict reader: any unknown key, repeated key, wrong type or out-of-range value makes it
    /// return false. Example: {"maxSpeedKmh": 80} for EnforceSpeedLimit gives MaximumSpeedMph = 80
    /// / 1.609344 ≈ 49.7097.
    /// </summary>
    internal static bool TryReadParameters(string action, string json, out Parameters parameters)
    {
        parameters = default;
        if (action is not ("EnforceSpeedLimit" or "RequireSpeedLimit" or "ClampMaxSpeedStep") ||
            string.IsNullOrWhiteSpace(json) || json.Length > MaximumParameterLength)
        {
            return false;
        }

        try
        {
            // Nesting deeper than 8 levels throws JsonException, which the catch below turns into
            // false.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind is not JsonValueKind.Object)
            {
                return false;
            }
            // Names are compared ordinally, so an exact repeat fails, and a differently cased name
            // falls to the default case and fails there.
            HashSet<string> seen = new(StringComparer.Ordinal);
            decimal? maximumMph = null;
            int? maximumStep = null;
            bool usesBlockSpeedLimit = false;
            string? reason = null;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!seen.Add(property.Name))
                {
                    return false;
                }
                var value = property.Value;
                switch (property.Name)
                {
                    // Each unit key may appear once. Several different unit keys are allowed, and
                    // their converted values are all combined through Minimum. Zero is accepted;
                    // negative values and numbers that do not fit a decimal are rejected.
                    case "maxSpeedMph":
                    case "maxSpeedKmh":
                    case "maxSpeedKph":
                        // A step clamp must not be able to bypass its metadata
                        // with selectable source-unit literals.
                        if (action is "ClampMaxSpeedStep" || value.ValueKind is not JsonValueKind.Number ||
                            !value.TryGetDecimal(out var speed) || speed < 0)
                        {
                            return false;
                        }
                        // Kilometre keys, both Kmh and Kph, are divided by exactly 1.609344 so
                        // that the stored value is always in MPH.
                        maximumMph = NativeTrainSpeedLimitDecision.Minimum(
                            maximumMph,
                            property.Name == "maxSpeedMph" ? speed : speed / 1.609344M);
                        break;
                    // Only the clamp family accepts a step. It must be an integer of 0 or from 2
                    // to 128; 1 and 129 are both refused.
                    case "maxStep":
                        if (action is not "ClampMaxSpeedStep" || value.ValueKind is not JsonValueKind.Number ||
                            !value.TryGetInt32(out var step) || step is < 0 or > 128 or 1)
                        {
                            return false;
                        }
                        maximumStep = step;
                        break;
                    // Enforce accepts only "ReduceToTrackSpeed" and clamp only
                    // "ClampToBlockSpeedLimit". Require rejects any remediation, so its rows can
                    // only carry speed keys.
                    case "remediation":
                        if (value.ValueKind is not JsonValueKind.String ||
                            (action == "EnforceSpeedLimit" ? value.GetString() is not "ReduceToTrackSpeed" :
                             action == "ClampMaxSpeedStep" ? value.GetString() is not "ClampToBlockSpeedLimit" :
                             true))
                        {
                            return false;
                        }
                        usesBlockSpeedLimit = true;
                        break;
                    // A JSON null leaves the reason unset, while any other value must pass
                    // TryReadText.
                    case "reason":
                        if (value.ValueKind is not JsonValueKind.Null)
                        {
                            if (!TryReadText(value, out reason))
                            {
                                return false;
                            }
                        }
                        break;
                    // Accepted only for enforce. It is validated as text and then discarded.
                    case "crorRule":
                        if (action != "EnforceSpeedLimit" || !TryReadText(value, out _))
                        {
                            return false;
                        }
                        break;
                    default:
                        return false;
                }
            }

            // At least one limit must result. For example, {"reason":"x"} on its own fails here
            // even though each of its keys was valid.
            if (!maximumStep.HasValue && !maximumMph.HasValue && !usesBlockSpeedLimit)
            {
                return false;
            }

            // Parameters are published only after every key has passed; every failure path leaves
            // them at default.
            parameters = new(maximumStep, maximumMph, usesBlockSpeedLimit, reason);
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON, including JSON over the depth limit, gives false instead of an
            // exception.
            return false;
        }
    }

    /// <summary>
    /// Accepts only a JSON string of 1 to 128 characters with no leading or trailing whitespace and
    /// no control characters. On failure the result is "".
    /// </summary>
    private static bool TryReadText(JsonElement value, out string result)
    {
        result = "";
        if (value.ValueKind is not JsonValueKind.String)
        {
            return false;
        }
        var text = value.GetString();
        if (text is null || text.Length is < 1 or > 128 || text != text.Trim() ||
            text.Any(char.IsControl))
        {
            return false;
        }
        result = text;
        return true;
    }

    /// <summary>Fully classified, immutable family capture facts.</summary>
    private sealed class Family
    {
        private readonly NativeOperatingRuleHook Hook;
        private readonly string actionType;
        private readonly NativeOperatingRuleEvaluator? evaluator;
        private readonly NativeRulebookCatalog? imported;
        /// <summary>
        /// Keyed by rule id. It also holds rows whose parameters failed to read, so that evaluation
        /// can report parameters_unsupported instead of silently ignoring them.
        /// </summary>
        private readonly FrozenDictionary<Guid, CompiledEffect> compiledEffects;
        private readonly FrozenDictionary<Guid, NativeRulebook> books;
        /// <summary>
        /// Sorted by the id's "D" string with ordinal comparison, which fixes the order in which
        /// rulebooks are checked and charged.
        /// </summary>
        private readonly ImmutableArray<BookWindow> bookWindows;
        /// <summary>
        /// Holds only bindings for the captured layout, grouped by rulebook id.
        /// </summary>
        private readonly FrozenDictionary<Guid, ImmutableArray<BindingWindow>> bindingWindows;
        private readonly Guid organizationId;
        private readonly Guid layoutId;
        /// <summary>
        /// When set, it short-circuits every evaluation and world check of this family.
        /// </summary>
        private readonly string? refusal;

        internal NativeTrainMovementSourceProvenance Provenance { get; }

        internal Family(
            OrganizationRuntimeLayoutCapture? capture,
            NativeOperatingRuleHook hook,
            string actionType)
        {
            Hook = hook;
            this.actionType = actionType;
            var classified = NativeOperatingRuleCaptureValidation.Classify(
                capture,
                Hook.RefusalPrefix);
            // Guid.Empty when there is no capture; TryScope builds default scopes from these
            // values.
            organizationId = capture?.OrganizationId ?? Guid.Empty;
            layoutId = capture?.Definition.LayoutId ?? Guid.Empty;
            // Empty defaults mean every early return below leaves a family that evaluates to no
            // match.
            compiledEffects = FrozenDictionary<Guid, CompiledEffect>.Empty;
            books = FrozenDictionary<Guid, NativeRulebook>.Empty;
            bookWindows = [];
            bindingWindows = FrozenDictionary<Guid, ImmutableArray<BindingWindow>>.Empty;
            Provenance = new(classified.Kind, classified.CatalogRevision, null, null);
            if (classified.Kind is "refused")
            {
                // The classifier's own reason is preferred over the generic capture_required
                // reason.
                refusal = classified.Reason ?? Hook.Reason("capture_required");
                return;
            }
            // These kinds keep no refusal and no evaluator, so EvaluateContext returns None for
            // them.
            if (classified.Kind is "native-origin" or "absent")
            {
                return;
            }
            // Any other kind, or an imported kind without a catalog, is turned into a refusal, and
            // provenance is downgraded to "refused".
            if (classified.Kind is not "imported" || classified.Catalog is not { } catalog)
            {
                refusal = Hook.Reason("capture_required");
                Provenance = new("refused", classified.CatalogRevision, null, null);
                return;
            }

            imported = catalog;
            // Both digest fields hold the catalog's SourceSha256. Evaluate rejects facts that
            // carry a different selected digest.
            Provenance = new("imported", classified.CatalogRevision, catalog.SourceSha256, catalog.SourceSha256);
            // Only rows with this hook's trigger and exact action are kept. With none, the family
            // keeps no evaluator and WorldRefusal sees no compiled effects.
            var familyRows = catalog.DeclaredRules.Where(DeclaresFamily).ToArray();
            if (familyRows.Length == 0)
            {
                return;
            }
            // Rulebook ids named by family rows. Rows without a rulebook add nothing here.
            var familyBooks = BookIds(familyRows).ToHashSet();
            Dictionary<Guid, CompiledEffect> effects = [];
            foreach (var row in familyRows)
            {
                // Rows whose parameters fail to read are still compiled, with ParametersSupported
                // false.
                var supported = TryReadParameters(row.ActionType, row.ActionParamsJson, out var parameters);
                // The indexer assignment means that if two rows share an id, the later row
                // replaces the earlier one.
                effects[row.Id] = new(
                    row.Id,
                    row.SystemRulebookId,
                    row.RuleNumber,
                    row.Name,
                    row.ActionParamsJson,
                    supported,
                    parameters,
                    row.SourceCitation);
            }
            compiledEffects = effects.ToFrozenDictionary();
            // Used only to fill in citation, edition, era and jurisdiction for actions.
            books = catalog.Rulebooks
                .Where(book => familyBooks.Contains(book.Id))
                .ToFrozenDictionary(book => book.Id);
            bookWindows = catalog.Rulebooks
                .Where(book => familyBooks.Contains(book.Id))
                .OrderBy(book => book.Id.ToString("D"), StringComparer.Ordinal)
                .Select(book => new BookWindow(book.Id, book.EffectiveFrom, book.EffectiveTo))
                .ToImmutableArray();
            bindingWindows = catalog.Bindings
                .Where(row => row.LayoutId == layoutId && familyBooks.Contains(row.SystemRulebookId))
                .GroupBy(row => row.SystemRulebookId)
                .ToFrozenDictionary(
                    group => group.Key,
                    group => group
                        .Select(row => new BindingWindow(row.EffectiveFrom, row.EffectiveTo))
                        .ToImmutableArray());
            // The evaluator gets a single "imported" source backed by this catalog.
            evaluator = new(Hook, [new("imported", catalog, null, null)]);
        }

        /// <summary>
        /// Used when no movement facts exist. It returns this family's refusal, a work-limit
        /// reason, or a world-required reason when an active family rule is effective today and is
        /// either unbound to any rulebook or belongs to a selected rulebook; otherwise it returns
        /// null.
        /// </summary>
        internal string? WorldRefusal(DateTimeOffset at, NativeRuleEvaluationBudget budget)
        {
            if (refusal is not null)
            {
                return refusal;
            }
            if (imported is null || compiledEffects.Count == 0)
            {
                return null;
            }
            // The operating date is taken from the UTC calendar day.
            var date = DateOnly.FromDateTime(at.UtcDateTime);
            if (!TrySelectCurrentBooks(date, budget, out var books))
            {
                return Hook.Reason("work_limit");
            }
            // Every declared rule is scanned and charged, not only this family's rows, until the
            // first qualifying one is found.
            foreach (var row in imported.DeclaredRules)
            {
                if (!budget.Charge(1))
                {
                    return Hook.Reason("work_limit");
                }
                if (DeclaresFamily(row) &&
                    row.IsActive &&
                    NativeRuleScopeResolver.Effective(date, row.EffectiveFrom, row.EffectiveTo) &&
                    (!row.SystemRulebookId.HasValue || Array.Exists(books, id => id == row.SystemRulebookId.Value)))
                {
                    return "train_speed_limit_rule_world_required";
                }
            }
            return null;
        }

        /// <summary>
        /// Checks run in this order: UTC time, capture refusal, scope, carried digest, then rule
        /// evaluation. A non-zero offset or DateTimeOffset.MinValue throws instead of returning a
        /// decision.
        /// </summary>
        internal NativeTrainSpeedLimitDecision Evaluate(
            NativeTrainMovementFacts facts,
            DateTimeOffset operatingTimeUtc,
            NativeRuleScope? scope = null,
            NativeRuleEvaluationBudget? budget = null)
        {
            ArgumentNullException.ThrowIfNull(facts);
            if (operatingTimeUtc.Offset != TimeSpan.Zero ||
                operatingTimeUtc == DateTimeOffset.MinValue)
            {
                throw new ArgumentException(
                    "Operating time must be UTC.",
                    nameof(operatingTimeUtc));
            }
            // When called directly without a budget, this family gets its own 1,000,000-unit
            // budget.
            budget ??= new(1_000_000);
            var start = budget.Used;
            if (refusal is not null)
            {
                return Unresolved(refusal, facts, operatingTimeUtc, work: budget.Used - start);
            }
            var id = facts.BlockId;
            if (!TryScope(scope, operatingTimeUtc, id, out var used, out var scopeReason))
            {
                return Unresolved(scopeReason!, facts, operatingTimeUtc, work: budget.Used - start);
            }
            // The check applies only when the facts carry a digest; facts without one skip it.
            if (facts.SelectedRuleSourceDigest is { } carried &&
                carried != Provenance.SelectedCatalogDigest)
            {
                return Unresolved(
                    Hook.Reason("source_changed"),
                    facts,
                    operatingTimeUtc,
                    work: budget.Used - start);
            }
            NativeRuleExpressionContext context = facts.ToContext(operatingTimeUtc);
            return EvaluateContext(
                facts,
                context,
                facts.BlockSpeedLimitMph,
                operatingTimeUtc,
                used,
                id,
                budget,
                start);
        }

        /// <summary>
        /// The decision's facts field is null, and the simulation facts are attached at the end
        /// instead. Unlike Evaluate, no carried digest is compared, and refusal or scope failures
        /// report zero work.
        /// </summary>
        internal NativeTrainSpeedLimitDecision EvaluateSimulation(
            NativeSimulationTrainMovementFacts facts,
            DateTimeOffset operatingTimeUtc,
            NativeRuleScope scope,
            NativeRuleEvaluationBudget? budget = null)
        {
            ArgumentNullException.ThrowIfNull(facts);
            if (operatingTimeUtc.Offset != TimeSpan.Zero ||
                operatingTimeUtc == DateTimeOffset.MinValue)
            {
                throw new ArgumentException(
                    "Operating time must be UTC.",
                    nameof(operatingTimeUtc));
            }
            budget ??= new(1_000_000);
            var start = budget.Used;
            var decision = refusal is not null
                ? Unresolved(refusal, null, operatingTimeUtc)
                : !TryScope(scope, operatingTimeUtc, facts.BlockId, out var used, out var scopeReason)
                    ? Unresolved(scopeReason!, null, operatingTimeUtc)
                    : EvaluateContext(
                        null,
                        facts.ToContext(operatingTimeUtc),
                        facts.BlockSpeedLimitMph,
                        operatingTimeUtc,
                        used,
                        facts.BlockId,
                        budget,
                        start);
            return decision with { SimulationFacts = facts };
        }

        /// <summary>
        /// Shared tail of both evaluation paths. Facts is null for simulations.
        /// </summary>
        private NativeTrainSpeedLimitDecision EvaluateContext(
            NativeTrainMovementFacts? facts,
            NativeRuleExpressionContext context,
            decimal? blockSpeedMph,
            DateTimeOffset operatingTimeUtc,
            NativeRuleScope used,
            Guid id,
            NativeRuleEvaluationBudget budget,
            int start)
        {
            // None reports zero work even if budget was charged earlier in the call.
            if (evaluator is null || imported is null)
            {
                return None(facts, operatingTimeUtc);
            }
            if (!TrySelectCurrentBooks(used.OperatingDate, budget, out var selectedBooks))
            {
                return Unresolved(
                    Hook.Reason("work_limit"),
                    facts,
                    operatingTimeUtc,
                    work: budget.Used - start);
            }
            // With no bound rulebook in force and no layout rules, there is nothing to match, so
            // the evaluator is not called.
            if (selectedBooks.Length == 0 && imported.LayoutRules.IsEmpty)
            {
                return new(
                    Matched: false,
                    MaximumStep: null,
                    MaximumSpeedMph: null,
                    Reason: null,
                    Provenance,
                    facts,
                    operatingTimeUtc,
                    [],
                    [],
                    [],
                    budget.Used - start,
                    null);
            }
            // Builds one target: the block id, the checked scope and the expression context, with
            // the imported source limited to the selected rulebooks.
            var trigger = new NativeOperatingRuleInvocation(
                Hook.TriggerType,
                actionType == "ClampMaxSpeedStep"
                    ? "MaxSpeedStep"
                    : "SpeedLimit",
                operatingTimeUtc,
                [new(id, used, context, [new("imported", selectedBooks)], null)]);
            // The evaluator charges the same budget, so its work counts toward this decision's
            // total.
            var match = evaluator.EvaluateEffects(trigger, budget);
            // An unresolved match keeps its evidence and invocation so the caller can see why.
            if (match.Matched is null)
            {
                return Unresolved(
                    match.Reason ?? Hook.Reason("expression_invalid"),
                    facts,
                    operatingTimeUtc,
                    match,
                    budget.Used - start);
            }
            if (match.Matched is false)
            {
                return new(
                    Matched: false,
                    MaximumStep: null,
                    MaximumSpeedMph: null,
                    Reason: null,
                    Provenance,
                    facts,
                    operatingTimeUtc,
                    match.Evidence,
                    [],
                    [match.Invocation],
                    budget.Used - start,
                    null);
            }
            var builder = ImmutableArray.CreateBuilder<NativeTrainSpeedLimitAction>();
            foreach (var evidence in match.Evidence)
            {
                // Only evidence whose value is exactly true produces an action; false or null rows
                // are skipped.
                if (evidence.Value is not true)
                {
                    continue;
                }
                if (!budget.Charge(1))
                {
                    return Unresolved(
                        Hook.Reason("work_limit"),
                        facts,
                        operatingTimeUtc,
                        match,
                        budget.Used - start);
                }
                // Evidence for a rule that was not compiled for this family, or whose parameters
                // did not read, makes the whole decision unresolved rather than dropping that one
                // rule.
                if (!compiledEffects.TryGetValue(evidence.RuleId, out var rule) ||
                    !rule.ParametersSupported)
                {
                    return Unresolved(
                        Hook.Reason("parameters_unsupported"),
                        facts,
                        operatingTimeUtc,
                        match,
                        budget.Used - start);
                }
                // A rulebook outside this family's books, or no rulebook at all, leaves book null,
                // so the book fields below fall back to "".
                var book = evidence.RulebookId is { } rb
                    ? books.GetValueOrDefault(rb)
                    : null;
                var parameters = rule.Parameters;
                // Remediation rules depend on the block's own limit, so without it the limit
                // cannot be decided.
                if (parameters.UsesBlockSpeedLimit && blockSpeedMph is null)
                {
                    return Unresolved(
                        Hook.Reason("block_speed_required"),
                        facts,
                        operatingTimeUtc,
                        match,
                        budget.Used - start);
                }
                // The block speed is taken into account only for remediation rules; otherwise only
                // the authored MPH value counts.
                var maximum = NativeTrainSpeedLimitDecision.Minimum(
                    parameters.MaximumSpeedMph,
                    parameters.UsesBlockSpeedLimit ? blockSpeedMph : null);
                // Citation and jurisdiction prefer the rule's own source citation, then the
                // rulebook's, then "".
                builder.Add(new(
                    rule.RuleId,
                    evidence.RulebookId,
                    evidence.OverrideId,
                    rule.RuleNumber,
                    rule.Name,
                    actionType,
                    rule.SourceCitation?.Citation ?? book?.Citation ?? "",
                    book?.Edition ?? "",
                    book?.Era ?? "",
                    rule.SourceCitation?.Jurisdiction ?? book?.Jurisdiction ?? "",
                    rule.ActionParamsJson,
                    parameters.AuthoredReason,
                    parameters.MaximumStep,
                    maximum,
                    parameters.UsesBlockSpeedLimit,
                    evidence));
            }
            var actions = builder.ToImmutable();
            // LINQ Min over nullable values ignores nulls and returns null for an empty or
            // all-null set. For example, steps null, 4 and 6 give 4. A true match whose evidence
            // rows are all non-true gives Matched false.
            return new(
                Matched: actions.Length > 0,
                MaximumStep: actions.Min(row => row.MaximumStep),
                MaximumSpeedMph: actions.Min(row => row.MaximumSpeedMph),
                Reason: null,
                Provenance,
                facts,
                operatingTimeUtc,
                match.Evidence,
                actions,
                [match.Invocation],
                budget.Used - start,
                null);
        }

        /// <summary>
        /// No-match decision with zero work, used when the family has nothing to evaluate.
        /// </summary>
        private NativeTrainSpeedLimitDecision None(NativeTrainMovementFacts? facts, DateTimeOffset operatingTimeUtc)
            => new(
                Matched: false,
                MaximumStep: null,
                MaximumSpeedMph: null,
                Reason: null,
                Provenance,
                facts,
                operatingTimeUtc,
                [],
                [],
                [],
                0,
                null);

        /// <summary>
        /// Matched null marks an unresolved decision. Evidence and invocation are included only
        /// when a match is supplied.
        /// </summary>
        private NativeTrainSpeedLimitDecision Unresolved(
            string reason,
            NativeTrainMovementFacts? facts,
            DateTimeOffset operatingTimeUtc,
            NativeOperatingRuleMatchDecision? match = null,
            int work = 0)
            => new(
                Matched: null,
                MaximumStep: null,
                MaximumSpeedMph: null,
                Reason: reason,
                Provenance,
                facts,
                operatingTimeUtc,
                match?.Evidence ?? [],
                [],
                match is null ? [] : [match.Invocation],
                work,
                null);

        /// <summary>
        /// Without a scope, one is built from the family's organization, layout, UTC date and block
        /// id, and it always passes. A supplied scope must match every field. For example, an
        /// operating time at 23:30 UTC with a scope dated the following day fails. The element id
        /// is compared only when the scope carries one.
        /// </summary>
        private bool TryScope(
            NativeRuleScope? scope,
            DateTimeOffset operatingTimeUtc,
            Guid id,
            out NativeRuleScope used,
            out string? reason)
        {
            used = scope ?? new(
                organizationId,
                layoutId,
                DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime),
                elementInstanceId: id);
            if (used.OrganizationId != organizationId ||
                used.LayoutId != layoutId ||
                used.OperatingDate != DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime) ||
                used.ElementInstanceId is { } scoped && scoped != id)
            {
                reason = Hook.Reason("scope_changed");
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// A rulebook is selected only when it is in force on the date and at least one of its
        /// layout bindings is also in force; rulebooks without bindings are never selected. Each
        /// rulebook and each binding scanned costs one unit, and all bindings are charged even
        /// after one matches. When the budget runs out, the method returns an empty array and
        /// false.
        /// </summary>
        private bool TrySelectCurrentBooks(
            DateOnly date,
            NativeRuleEvaluationBudget budget,
            out Guid[] selected)
        {
            var result = new List<Guid>();
            foreach (var book in bookWindows)
            {
                if (!budget.Charge(1))
                {
                    selected = Array.Empty<Guid>();
                    return false;
                }
                if (!NativeRuleScopeResolver.Effective(
                        date,
                        book.EffectiveFrom,
                        book.EffectiveTo))
                {
                    continue;
                }
                var binding = false;
                if (bindingWindows.TryGetValue(book.Id, out var bindings))
                {
                    foreach (var currentBinding in bindings)
                    {
                        if (!budget.Charge(1))
                        {
                            selected = Array.Empty<Guid>();
                            return false;
                        }
                        if (NativeRuleScopeResolver.Effective(
                                date,
                                currentBinding.EffectiveFrom,
                                currentBinding.EffectiveTo))
                        {
                            binding = true;
                        }
                    }
                }
                if (binding)
                {
                    result.Add(book.Id);
                }
            }
            selected = result.ToArray();
            return true;
        }

        /// <summary>
        /// Drops rows without a rulebook, removes duplicate ids, and sorts the rest ordinally by
        /// "D" string.
        /// </summary>
        private static Guid[] BookIds(IEnumerable<NativeRule> rows)
            => rows.Select(row => row.SystemRulebookId)
                .OfType<Guid>()
                .Distinct()
                .OrderBy(id => id.ToString("D"), StringComparer.Ordinal)
                .ToArray();

        /// <summary>
        /// Requires both this hook's trigger type and an exact action match.
        /// </summary>
        private bool DeclaresFamily(NativeRule row)
            => row.TriggerType == Hook.TriggerType && Hook.DeclaresExactAction(row.ActionType);

        private sealed record CompiledEffect(
            Guid RuleId,
            Guid? RulebookId,
            string RuleNumber,
            string Name,
            string ActionParamsJson,
            bool ParametersSupported,
            Parameters Parameters,
            NativeRuleSourceCitation? SourceCitation);

        /// <summary>
        /// A rulebook's start date is required, while its end date may be open.
        /// </summary>
        private sealed record BookWindow(
            Guid Id,
            DateOnly EffectiveFrom,
            DateOnly? EffectiveTo);

        /// <summary>
        /// Both ends of a binding window may be open.
        /// </summary>
        private sealed record BindingWindow(
            DateOnly? EffectiveFrom,
            DateOnly? EffectiveTo);
    }

    /// <summary>
    /// Every hook uses the trigger "TrainSpeedChanged". Its parameter step refuses rows that have
    /// any AppliesToJson or unreadable parameters, and otherwise binds the expression context
    /// unchanged.
    /// </summary>
    private static NativeOperatingRuleHook MakeHook(string prefix, string suffix, string reason)
        => new(
            prefix,
            "TrainSpeedChanged",
            [suffix],
            $"train_speed_limit_{reason}_rule_",
            row => !string.IsNullOrEmpty(row.AppliesToJson) ||
                   !TryReadParameters(row.ActionType, row.ActionParamsJson, out _)
                ? NativeOperatingRuleParameterCompilation.Refuse(
                        $"train_speed_limit_{reason}_rule_parameters_unsupported")
                : NativeOperatingRuleParameterCompilation.Bound(
                        new NativeOperatingRuleParameterBinding(context => context)),
            true,
            false);
}
