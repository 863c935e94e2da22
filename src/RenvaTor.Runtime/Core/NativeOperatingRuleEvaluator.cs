/*
 * Turns compiled Rulebook catalogs into a permit, deny or reason result for one invocation of a
 * hook's trigger and action. The constructor compiles each source once into frozen lookups of
 * books, layout bindings, hook-relevant rules and ordered overrides, and later calls only read
 * them. Each public entry point funnels into EvaluateSelected. It walks targets, their source
 * selections and selected books, resolves the effective rules, and hands each applicable rule to
 * EvaluateRule. EvaluateRule picks the most specific matching overrides or the default expression
 * and evaluates them through EvaluateExpression. The mode flags decide whether the first problem
 * ends the call (Evaluate) or is remembered while other rules keep running (EvaluateMatches,
 * EvaluateEffects, EvaluateOutcomes).
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Pure adapter from immutable, independently validated Rulebook rows to one
/// existing action-specific Operating Rule decision shape. It does not read
/// application-id aliases, clocks, SQLite, UUIDv7 ids, or service policy.
/// </summary>
internal sealed class NativeOperatingRuleEvaluator
{
    /// <summary>
    /// Cap on evidence rows per call. Once the builder holds this many, Evidence adds nothing more
    /// and reports evidence_limit, which EvaluateSelected treats as fatal in every mode.
    /// </summary>
    internal const int MaximumEvidence = 4096;
    /// <summary>
    /// The constructor checks the count before adding, so a 17th source is rejected with
    /// operating_rule_source_invalid.
    /// </summary>
    internal const int MaximumSources = 16;
    internal const int MaximumSelections = 16;
    internal const int MaximumSelectedBooks = 4096;
    internal const int MaximumIdentifierLength = 128;
    private readonly NativeOperatingRuleHook hook;
    /// <summary>
    /// Keyed by source id with ordinal comparison. Selections name a source by this id, and an
    /// unknown id makes that selection unavailable rather than throwing.
    /// </summary>
    private readonly FrozenDictionary<string, CompiledSource> sources;

    internal NativeOperatingRuleEvaluator(
        NativeOperatingRuleHook hook,
        IEnumerable<NativeOperatingRuleSource> sources
    )
    {
        ArgumentNullException.ThrowIfNull(hook);
        ArgumentNullException.ThrowIfNull(sources);
        this.hook = hook;
        var compiled = new Dictionary<string, CompiledSource>(StringComparer.Ordinal);
        // Each source is compiled before it is added, so a duplicate id or a parameter compiler
        // that throws also aborts construction.
        foreach (var source in sources)
        {
            ArgumentNullException.ThrowIfNull(source);
            if (
                compiled.Count >= MaximumSources
                || !compiled.TryAdd(source.Id, Compile(source))
            )
                throw new InvalidDataException("operating_rule_source_invalid");
        }

        // An empty source list is an argument error, distinct from the InvalidDataException used
        // for too many or duplicate sources.
        if (compiled.Count == 0)
            throw new ArgumentException("A source is required.", nameof(sources));
        // Frozen after all sources compile, so every evaluation sees the same fixed set.
        this.sources = compiled.ToFrozenDictionary(StringComparer.Ordinal);
    }

    internal NativeOperatingRuleDecision Evaluate(
        NativeOperatingRuleInvocation invocation,
        NativeRuleEvaluationBudget? budget = null
    )
    {
        // Strict mode stops at the first reason, so the call is allowed exactly when no reason
        // came back.
        var decision = EvaluateSelected(
            invocation,
            budget,
            requireAllGranted: true
        );
        return new(
            decision.Reason is null,
            decision.Reason,
            decision.Invocation,
            decision.Evidence,
            decision.Work
        );
    }

    /// <summary>
    /// Non-strict and non-effects: problems are remembered and evaluation continues, and parameters
    /// are checked before a rule runs.
    /// </summary>
    internal NativeOperatingRuleMatchDecision EvaluateMatches(
        NativeOperatingRuleInvocation invocation,
        NativeRuleEvaluationBudget? budget = null
    ) => EvaluateSelected(invocation, budget, requireAllGranted: false);

    /// <summary>
    /// Effects mode skips books and bindings that are not effective instead of reporting them. It
    /// also treats a disabled override as a plain false.
    /// </summary>
    internal NativeOperatingRuleMatchDecision EvaluateEffects(
        NativeOperatingRuleInvocation invocation,
        NativeRuleEvaluationBudget? budget = null
    ) => EvaluateSelected(invocation, budget, requireAllGranted: false, effects: true);

    internal NativeOperatingRuleOutcomes EvaluateOutcomes(
        NativeOperatingRuleInvocation invocation,
        NativeRuleEvaluationBudget? budget = null
    )
    {
        // Collects one outcome per rule evaluated or rejected for trigger mismatch, alongside the
        // usual match decision.
        var outcomes = ImmutableArray.CreateBuilder<NativeOperatingRuleOutcome>();
        var decision = EvaluateSelected(
            invocation,
            budget,
            requireAllGranted: false,
            effects: true,
            outcomes
        );
        return new(decision, outcomes.ToImmutable());
    }

    private NativeOperatingRuleMatchDecision EvaluateSelected(
        NativeOperatingRuleInvocation invocation,
        NativeRuleEvaluationBudget? budget,
        bool requireAllGranted,
        bool effects = false,
        ImmutableArray<NativeOperatingRuleOutcome>.Builder? outcomes = null
    )
    {
        ArgumentNullException.ThrowIfNull(invocation);
        // Without a caller budget each call gets its own million units of work. A shared budget
        // carries its use across calls.
        budget ??= new NativeRuleEvaluationBudget(1_000_000);
        var evidence = ImmutableArray.CreateBuilder<NativeOperatingRuleEvidence>();
        // Work is reported as the difference from this starting point, so a shared budget reports
        // only this call's share.
        var start = budget.Used;
        // The invocation must use this hook's trigger and a supported action before any target is
        // examined. These failures carry no evidence.
        if (invocation.Hook != hook.TriggerType)
            return Result(
                null,
                hook.Reason("trigger_unsupported"),
                invocation,
                evidence,
                budget,
                start
            );
        if (!hook.Supported(invocation.Action))
            return Result(
                null,
                hook.Reason("action_unsupported"),
                invocation,
                evidence,
                budget,
                start
            );
        var permitted = false;
        var denied = false;
        string? noRulebookReason = null;
        var hasNoSelectedRulebook = false;
        // Targets are checked in order. In strict mode each one must be permitted by at least one
        // rule and denied by none.
        foreach (var target in invocation.Targets)
        {
            // One unit per target. Running out ends the call with work_limit in every mode.
            if (!budget.Charge())
                return Result(
                    null,
                    hook.Reason("work_limit"),
                    invocation,
                    evidence,
                    budget,
                    start
                );
            // The target's operating date must equal the UTC calendar date of the invocation time.
            // Every known selected source must also belong to the target's organization and
            // layout, otherwise the whole call fails.
            if (
                target.Scope.OperatingDate
                    != DateOnly.FromDateTime(invocation.OperatingTimeUtc.UtcDateTime)
                || SelectedScopeChanged(target)
            )
                return Result(
                    null,
                    hook.Reason("scope_changed"),
                    invocation,
                    evidence,
                    budget,
                    start
                );
            NativeRuleExpressionContext context;
            try
            {
                // A context that cannot be bound fails the call in every mode, not only in strict
                // mode.
                context = target.BindContext();
            }
            catch (InvalidDataException)
            {
                return Result(
                    null,
                    hook.Reason("context_invalid"),
                    invocation,
                    evidence,
                    budget,
                    start
                );
            }
            // Per-target flags: permitted by a true rule, matched by any rule that produced a
            // value, or left with an unavailability reason.
            var targetPermitted = false;
            var targetMatched = false;
            var targetUnavailable = false;
            foreach (var selection in target.Selections)
            {
                // In the lenient modes a missing source only records a reason and the next
                // selection is tried.
                if (!sources.TryGetValue(selection.SourceId, out var source))
                {
                    if (requireAllGranted)
                        return Result(
                            null,
                            hook.Reason("rulebook_unavailable"),
                            invocation,
                            evidence,
                            budget,
                            start
                        );
                    noRulebookReason = hook.Reason("rulebook_unavailable");
                    targetUnavailable = true;
                    continue;
                }
                // Collects the books that pass status, date and binding checks. As a set it
                // ignores a rulebook id selected twice.
                var effectiveBooks = new HashSet<Guid>();
                foreach (var rulebookId in selection.RulebookIds)
                {
                    // One unit per selected book, whether or not it turns out to be usable.
                    if (!budget.Charge())
                        return Result(
                            null,
                            hook.Reason("work_limit"),
                            invocation,
                            evidence,
                            budget,
                            start
                        );
                    // A hidden, retired, or inactive Book can still carry an
                    // effectual system Rule. Requiring Published here would
                    // withdraw it or reopen selection of a Superseded Book.
                    if (
                        !source.Books.TryGetValue(rulebookId, out var book)
                        || book.Status is not ("Published" or "Superseded")
                    )
                    {
                        if (requireAllGranted)
                            return Result(
                                null,
                                hook.Reason("rulebook_unavailable"),
                                invocation,
                                evidence,
                                budget,
                                start
                            );
                        noRulebookReason = hook.Reason("rulebook_unavailable");
                        targetUnavailable = true;
                        continue;
                    }
                    // The book's own effective range must cover the target's operating date.
                    if (
                        !NativeRuleScopeResolver.Effective(
                            target.Scope.OperatingDate,
                            book.EffectiveFrom,
                            book.EffectiveTo
                        )
                    )
                    {
                        // In effects mode an out-of-date book is skipped silently. The other modes
                        // report it as rulebook_unavailable.
                        if (!effects)
                        {
                            if (requireAllGranted)
                                return Result(
                                    null,
                                    hook.Reason("rulebook_unavailable"),
                                    invocation,
                                    evidence,
                                    budget,
                                    start
                                );
                            noRulebookReason = hook.Reason("rulebook_unavailable");
                            targetUnavailable = true;
                        }
                        continue;
                    }
                    // A book counts as bound when at least one binding is for the source's layout
                    // and effective on the operating date.
                    var bound = false;
                    // The loop does not stop at the first match, so every binding of the book is
                    // charged against the budget.
                    foreach (var binding in source.Bindings.GetValueOrDefault(
                        rulebookId,
                        ImmutableArray<NativeRuleBinding>.Empty))
                    {
                        if (!budget.Charge())
                            return Result(
                                null,
                                hook.Reason("work_limit"),
                                invocation,
                                evidence,
                                budget,
                                start
                            );
                        if (
                            binding.LayoutId == source.LayoutId
                            && NativeRuleScopeResolver.Effective(
                                target.Scope.OperatingDate,
                                binding.EffectiveFrom,
                                binding.EffectiveTo
                            )
                        )
                            bound = true;
                    }
                    // Same pattern as the date check: effects mode skips an unbound book, while
                    // the other modes report rulebook_not_bound.
                    if (!bound)
                    {
                        if (!effects)
                        {
                            if (requireAllGranted)
                                return Result(
                                    null,
                                    hook.Reason("rulebook_not_bound"),
                                    invocation,
                                    evidence,
                                    budget,
                                    start
                                );
                            noRulebookReason = hook.Reason("rulebook_not_bound");
                            targetUnavailable = true;
                        }
                        continue;
                    }
                    // Only books surviving every check are handed to the catalog for rule
                    // resolution.
                    effectiveBooks.Add(rulebookId);
                }
                // A false result from resolution is treated as budget exhaustion and ends the call
                // in every mode.
                if (
                    !source.Catalog.TryResolveEffectiveRules(
                        target.Scope.OperatingDate,
                        effectiveBooks,
                        budget,
                        out var effective
                    )
                )
                    return Result(
                        null,
                        hook.Reason("work_limit"),
                        invocation,
                        evidence,
                        budget,
                        start
                    );
                // Rows not included by the source, or filtered out for this hook at compile time,
                // are ignored without any reason.
                foreach (var row in effective)
                {
                    // Bind the exact declared Rule snapshot, not a mutable
                    // lookup in compiled source, or a retired/superseded row
                    // can inherit another row's compiled expression if its
                    // identifier is ever absent from a future rebuild.
                    if (
                        source.Source.Includes(row)
                        && source.Rules.TryGetValue(row.Id, out var compiled)
                    )
                    {
                    // The compiled expressions and overrides are kept, but Row is replaced by the
                    // resolved row, so later checks and evidence use its fields.
                    var declared = compiled with { Row = row };
                    if (!budget.Charge())
                        return Result(
                            null,
                            hook.Reason("work_limit"),
                            invocation,
                            evidence,
                            budget,
                            start
                        );
                    // Inactive rows and rows outside their own effective range are skipped
                    // silently in all modes.
                    if (
                        !declared.Row.IsActive
                        || !NativeRuleScopeResolver.Effective(
                            target.Scope.OperatingDate,
                            declared.Row.EffectiveFrom,
                            declared.Row.EffectiveTo
                        )
                    )
                        continue;
                    // A row whose action lacks the hook's prefix is a hard action_unsupported,
                    // even in exact mode.
                    if (!declared.Row.ActionType.StartsWith(hook.ActionPrefix, StringComparison.Ordinal))
                    {
                        if (requireAllGranted)
                            return Result(
                                null,
                                hook.Reason("action_unsupported"),
                                invocation,
                                evidence,
                                budget,
                                start
                            );
                        noRulebookReason = hook.Reason("action_unsupported");
                        targetUnavailable = true;
                        continue;
                    }
                    // Strips the prefix to compare with invocation actions. For example, prefix
                    // "p." and action type "p.x" give "x".
                    var ruleAction = declared.Row.ActionType[hook.ActionPrefix.Length..];
                    if (!hook.Supported(ruleAction))
                    {
                        // In exact mode unsupported actions and other triggers are skipped
                        // quietly. Otherwise they are reported.
                        if (hook.ExactTriggerAndAction)
                            continue;
                        if (requireAllGranted)
                            return Result(
                                null,
                                hook.Reason("action_unsupported"),
                                invocation,
                                evidence,
                                budget,
                                start
                            );
                        noRulebookReason = hook.Reason("action_unsupported");
                        targetUnavailable = true;
                        continue;
                    }
                    // Rules for other supported actions do not apply to this invocation and leave
                    // no trace.
                    if (ruleAction != invocation.Action)
                        continue;
                    if (declared.Row.TriggerType != hook.TriggerType)
                    {
                        if (hook.ExactTriggerAndAction)
                            continue;
                        if (requireAllGranted)
                            return Result(
                                null,
                                hook.Reason("trigger_unsupported"),
                                invocation,
                                evidence,
                                budget,
                                start
                            );
                        noRulebookReason = hook.Reason("trigger_unsupported");
                        targetUnavailable = true;
                        // Trigger mismatches appear in the outcome list with no value, so
                        // EvaluateOutcomes callers can see them.
                        outcomes?.Add(new(
                            source.Id,
                            target.TargetId,
                            declared.Row,
                            null,
                            noRulebookReason
                        ));
                        continue;
                    }
                    var ruleContext = context;
                    // In the non-effects modes parameters are checked and bound before evaluation.
                    // Effects mode does this inside EvaluateRule, after override suppression, so a
                    // suppressed rule is not blocked by its parameters.
                    if (!effects)
                    {
                        var parametersReason = declared.ParametersReason;
                        if (parametersReason is not null)
                        {
                            if (requireAllGranted)
                                return Result(
                                    null,
                                    parametersReason,
                                    invocation,
                                    evidence,
                                    budget,
                                    start
                                );
                            noRulebookReason = parametersReason;
                            targetUnavailable = true;
                            continue;
                        }
                        // The hook's binding derives a rule-specific context. The unbound target
                        // context stays in place for the following rules.
                        var parameterBinding = declared.Parameters;
                        if (parameterBinding is not null)
                        {
                            try
                            {
                                ruleContext = parameterBinding.Bind(context);
                            }
                            catch (InvalidDataException)
                            {
                                if (requireAllGranted)
                                    return Result(
                                        null,
                                        hook.Reason("context_invalid"),
                                        invocation,
                                        evidence,
                                        budget,
                                        start
                                    );
                                noRulebookReason = hook.Reason("context_invalid");
                                targetUnavailable = true;
                                continue;
                            }
                        }
                    }
                    // Returns either a boolean value or a reason. Evidence rows are appended
                    // inside it.
                    var (value, fail) = EvaluateRule(
                        source,
                        declared,
                        target,
                        ruleContext,
                        budget,
                        evidence,
                        effects
                    );
                    // Every evaluated rule is recorded, successful or not, before the failure is
                    // handled.
                    outcomes?.Add(new(source.Id, target.TargetId, declared.Row, value, fail));
                    if (fail is not null)
                    {
                        // Budget and evidence exhaustion stop the call even in the lenient modes,
                        // because later results could no longer be charged or recorded.
                        if (requireAllGranted || fail == hook.Reason("work_limit") || fail == hook.Reason("evidence_limit"))
                            return Result(
                                null,
                                fail,
                                invocation,
                                evidence,
                                budget,
                                start
                            );
                        // Effects mode keeps the first failure reason, while match mode keeps the
                        // latest one.
                        if (effects)
                        {
                            noRulebookReason ??= fail;
                        }
                        else
                        {
                            noRulebookReason = fail;
                        }
                        targetUnavailable = true;
                        continue;
                    }

                    // Reached only for a clean boolean result. A failure never marks the target as
                    // matched.
                    targetMatched = true;
                    if (value == true)
                    {
                        permitted = true;
                        targetPermitted = true;
                    }
                    else
                    {
                        // In strict mode a single false rule ends the call as denied with matched
                        // false, even if other targets permitted.
                        denied = true;
                        if (requireAllGranted)
                            return Result(
                                false,
                                hook.Reason("denied"),
                                invocation,
                                evidence,
                                budget,
                                start
                            );
                    }
                    }
                }
            }

            // A target whose selected books yielded no true rule fails strict mode with
            // permission_missing.
            if (requireAllGranted && !targetPermitted)
                return Result(
                    null,
                    hook.Reason("permission_missing"),
                    invocation,
                    evidence,
                    budget,
                    start
                );
            // In match mode a target with no applicable rule and no problem is remembered. It then
            // outranks any permit or deny found on other targets.
            if (!requireAllGranted && !effects && !targetMatched && !targetUnavailable)
                hasNoSelectedRulebook = true;
        }

        // Strict mode only reaches here when every target was permitted and nothing was denied.
        if (requireAllGranted)
            return Result(true, null, invocation, evidence, budget, start);
        // Lenient results rank in this order: a remembered reason, then a target with no rules,
        // then any permit, then any deny. For example, one target permitted and another with an
        // unavailable book yields the unavailable reason, not a permit.
        if (noRulebookReason is not null)
            return Result(null, noRulebookReason, invocation, evidence, budget, start);
        if (hasNoSelectedRulebook)
            return Result(null, hook.Reason("permission_missing"), invocation, evidence, budget, start);
        // A permit on one target wins over a deny on another in the lenient modes.
        if (permitted)
            return Result(true, null, invocation, evidence, budget, start);
        if (denied)
            return Result(false, null, invocation, evidence, budget, start);
        // With no rule matched anywhere, effects mode reports a clean false, while match mode
        // reports permission_missing.
        return effects
            ? Result(false, null, invocation, evidence, budget, start)
            : Result(null, hook.Reason("permission_missing"), invocation, evidence, budget, start);
    }

    /// <summary>
    /// Compares the target scope against each selected source's compiled organization and layout.
    /// </summary>
    private bool SelectedScopeChanged(NativeOperatingRuleTarget target)
    {
        foreach (var selection in target.Selections)
        {
            // Unknown sources are left for the main loop, which reports them as unavailable.
            if (!sources.TryGetValue(selection.SourceId, out var source))
                continue;
            if (
                target.Scope.OrganizationId != source.OrganizationId
                || target.Scope.LayoutId != source.LayoutId
            )
                return true;
        }
        return false;
    }

    private (bool? Value, string? Reason) EvaluateRule(
        CompiledSource source,
        CompiledRule rule,
        NativeOperatingRuleTarget target,
        NativeRuleExpressionContext context,
        NativeRuleEvaluationBudget budget,
        ImmutableArray<NativeOperatingRuleEvidence>.Builder evidence,
        bool effects
    )
    {
        // Holds the overrides tied for the highest specificity seen so far.
        var matched = new List<CompiledOverride>();
        // Starting below zero lets an override with specificity 0 still be selected.
        var bestScore = -1;
        foreach (var entry in rule.Overrides)
        {
            if (!budget.Charge())
                return (null, hook.Reason("work_limit"));
            var row = entry.Row;
            if (!NativeRuleScopeResolver.Effective(
                target.Scope.OperatingDate,
                row.EffectiveFrom,
                row.EffectiveTo
            ))
                continue;
            // Date-effective overrides are matched against the target scope. Non-matching ones are
            // ignored.
            var match = NativeRuleScopeResolver.Match(row, target.Scope);
            if (match == NativeRuleScopeMatch.NoMatch)
                continue;
            var score = NativeRuleScopeResolver.Specificity(row);
            // An override whose scope cannot be resolved stops evaluation of the whole rule. Its
            // evidence records the specificity it would have had.
            if (match == NativeRuleScopeMatch.Unresolved)
                return (
                    null,
                    Evidence(
                        source,
                        target,
                        rule,
                        row,
                        score,
                        null,
                        hook.Reason("scope_unresolved"),
                        evidence
                    )
                        ?? hook.Reason("scope_unresolved")
                );
            // A higher score discards earlier candidates. For example, scores 1, 3, 3 in order
            // leave the two score-3 overrides.
            if (score > bestScore)
            {
                bestScore = score;
                matched.Clear();
            }
            if (score == bestScore)
                matched.Add(entry);
        }

        // The first disabled override among the best-scoring ties, in the compile-time id order,
        // suppresses the rule.
        var disabled = matched.FirstOrDefault(row => row.Row.IsDisabled);
        if (disabled is not null)
        {
            // Effects mode turns suppression into a false value with evidence. The other modes
            // turn it into a suppressed failure.
            if (effects)
            {
                var evidenceFailure = Evidence(
                    source,
                    target,
                    rule,
                    disabled.Row,
                    bestScore,
                    false,
                    hook.Reason("suppressed"),
                    evidence
                );
                return evidenceFailure is null
                    ? (false, null)
                    : (null, evidenceFailure);
            }
            // If the evidence cap is hit, evidence_limit is returned instead of suppressed, so the
            // caller stops the call.
            return (
                null,
                Evidence(
                    source,
                    target,
                    rule,
                    disabled.Row,
                    bestScore,
                    null,
                    hook.Reason("suppressed"),
                    evidence
                ) ?? hook.Reason("suppressed")
            );
        }

        // Parameter checks happen here in effects mode, after suppression has been ruled out. A
        // parameter reason is recorded with no override and score 0.
        if (effects)
        {
            var parametersReason = rule.ParametersReason;
            if (parametersReason is not null)
            {
                return (
                    null,
                    Evidence(source, target, rule, null, 0, null, parametersReason, evidence)
                        ?? parametersReason
                );
            }
            var binding = rule.Parameters;
            if (binding is not null)
            {
                try
                {
                    context = binding.Bind(context);
                }
                catch (InvalidDataException)
                {
                    // This failure returns without adding evidence, unlike the other failure paths
                    // in this method.
                    return (null, hook.Reason("context_invalid"));
                }
            }
        }
        // With no applicable override, the rule's default condition decides, and its evidence
        // carries no override id and score 0.
        if (matched.Count == 0)
        {
            var result = EvaluateExpression(rule.Default, context, budget);
            var evidenceFailure = Evidence(source, target, rule, null, 0, result.Value, result.Reason, evidence);
            if (evidenceFailure is not null)
                return (null, evidenceFailure);
            return result.Reason is not null ? (null, result.Reason) : (result.Value, null);
        }
        // Each tied override is evaluated in id order and recorded. Evaluation stops at the first
        // override that returns a reason.
        bool? selected = null;
        foreach (var row in matched)
        {
            var (value, reason) = EvaluateExpression(row.Expression, context, budget);
            var evidenceFailure = Evidence(
                source,
                target,
                rule,
                row.Row,
                bestScore,
                value,
                reason,
                evidence
            );
            if (evidenceFailure is not null)
                return (null, evidenceFailure);
            if (reason is not null)
                return (null, reason);
            // Tied overrides must agree. For example, true then false records both rows and then
            // returns tie_conflict.
            if (selected is not null && selected != value)
                return (null, hook.Reason("tie_conflict"));
            selected = value;
        }
        return (selected, null);
    }

    private (bool? Value, string? Reason) EvaluateExpression(
        NativeRuleExpressionCompilation? compiled,
        NativeRuleExpressionContext context,
        NativeRuleEvaluationBudget budget
    )
    {
        // A missing compilation or a compilation without an expression counts as invalid, which
        // covers an enabled override with no expression text.
        var expression = compiled?.Expression;
        if (expression is null)
            return (null, hook.Reason("expression_invalid"));
        var result = expression.EvaluateDecision(context, budget);
        if (result.Status == NativeRuleExpressionStatus.Limit)
            return (null, hook.Reason("work_limit"));
        if (result.Status == NativeRuleExpressionStatus.Missing)
            return (null, hook.Reason("input_missing"));
        if (result.Status == NativeRuleExpressionStatus.Unsupported)
            return (null, hook.Reason("expression_unsupported"));
        // Any other non-valid status, or a valid result that is not a boolean, is
        // expression_invalid.
        return result.Status != NativeRuleExpressionStatus.Valid
            || result.Value.Kind != NativeRuleExpressionValueKind.Boolean
                ? (null, hook.Reason("expression_invalid"))
                : (result.Value.BooleanValue, null);
    }

    private CompiledSource Compile(NativeOperatingRuleSource source)
    {
        var catalog = source.Catalog;
        // ToFrozenDictionary throws on repeated keys, so duplicate rulebook ids in a catalog fail
        // construction.
        var books = catalog.Rulebooks.ToFrozenDictionary(row => row.Id);
        var bindings = catalog.Bindings
            .GroupBy(row => row.SystemRulebookId)
            .ToFrozenDictionary(
                group => group.Key,
                group => group.ToImmutableArray()
            );
        // Catalog and overlay overrides are merged per rule and sorted by the ordinal text of
        // their ids. This fixes which disabled override is found first and the order in which tied
        // overrides are evaluated.
        var overrides = catalog.Overrides
            .Concat(source.OverlayOverrides)
            .GroupBy(row => row.RuleId)
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(row => row.Id.ToString("D"), StringComparer.Ordinal)
                    .ToImmutableArray()
            );
        // Only rules relevant to this hook are compiled. Exact mode needs both trigger and action
        // to match. Otherwise the action prefix suffices, or the trigger alone when the hook
        // validates the trigger family.
        var rules = catalog.DeclaredRules
            .Where(row => hook.ExactTriggerAndAction
                ? row.TriggerType == hook.TriggerType && hook.DeclaresExactAction(row.ActionType)
                : row.ActionType.StartsWith(hook.ActionPrefix, StringComparison.Ordinal)
                    || (hook.ValidateTriggerFamily && row.TriggerType == hook.TriggerType))
            .Select(row =>
            {
                // Parameters are compiled once per rule, so later evaluations only reuse the
                // stored reason or binding.
                var parameters = CompileParameters(row);
                return new CompiledRule(
                    row,
                    NativeRuleExpression.Compile(row.ConditionExpressionText),
                    parameters.Reason,
                    parameters.Binding,
                    overrides.GetValueOrDefault(row.Id, ImmutableArray<NativeRuleOverride>.Empty)
                        .Select(item => new CompiledOverride(
                            item,
                            item.IsDisabled || item.OverrideExpression is null
                                ? null
                                : NativeRuleExpression.Compile(item.OverrideExpression)
                        ))
                        .ToImmutableArray()
                );
            })
            .ToFrozenDictionary(row => row.Row.Id);
        // The catalog and the source itself are kept so evaluation can resolve effective rules and
        // check which rows the source includes.
        return new(
            source.Id,
            source.Digest,
            catalog.OrganizationId,
            catalog.LayoutId,
            books,
            bindings,
            rules,
            catalog,
            source
        );
    }

    private (string? Reason, NativeOperatingRuleParameterBinding? Binding) CompileParameters(
        NativeRule row
    )
    {
        // When the hook supplies a parameter compiler, its result must set exactly one of binding
        // or reason. Both or neither give parameters_unsupported.
        var compile = hook.ParameterCompiler;
        if (compile is not null)
        {
            // A null compiler result aborts construction instead of producing a reason.
            var compiled = compile(row) ?? throw new InvalidDataException("operating_rule_parameters_invalid");
            if (compiled.Binding is not null && compiled.Reason is null)
                return (null, compiled.Binding);
            return compiled.Binding is null && compiled.Reason is not null
                ? (compiled.Reason, null)
                : (hook.Reason("parameters_unsupported"), null);
        }
        // Without a compiler, parameters are accepted only if they are absent or form an empty
        // JSON object.
        var parameters = row.ActionParamsJson;
        return (ParametersReason(parameters), null);
    }

    private string? ParametersReason(string? value)
    {
        // Null, empty or whitespace text means no parameters and no reason.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        try
        {
            // Nesting deeper than 8 makes parsing throw, which is reported as
            // parameters_unsupported.
            using var document = JsonDocument.Parse(
                value,
                new JsonDocumentOptions { MaxDepth = 8 }
            );
            // "{}" passes, while "{\"a\":1}" or "[]" gives parameters_unsupported.
            return document.RootElement.ValueKind != JsonValueKind.Object
                || document.RootElement.EnumerateObject().Any()
                    ? hook.Reason("parameters_unsupported")
                    : null;
        }
        catch (JsonException)
        {
            return hook.Reason("parameters_unsupported");
        }
    }

    /// <summary>
    /// Snapshots the evidence gathered so far and reports only the work charged since this call
    /// began.
    /// </summary>
    private static NativeOperatingRuleMatchDecision Result(
        bool? matched,
        string? reason,
        NativeOperatingRuleInvocation invocation,
        ImmutableArray<NativeOperatingRuleEvidence>.Builder evidence,
        NativeRuleEvaluationBudget budget,
        int start
    ) => new(matched, reason, invocation, evidence.ToImmutable(), budget.Used - start);

    private string? Evidence(
        CompiledSource source,
        NativeOperatingRuleTarget target,
        CompiledRule rule,
        NativeRuleOverride? row,
        int score,
        bool? value,
        string? reason,
        ImmutableArray<NativeOperatingRuleEvidence>.Builder evidence
    )
    {
        // Returns a reason instead of adding, so callers can tell an evidence overflow apart from
        // the rule's own result.
        if (evidence.Count >= MaximumEvidence)
            return hook.Reason("evidence_limit");
        evidence.Add(new(
            source.Id,
            source.Digest,
            target.TargetId,
            rule.Row.SystemRulebookId,
            rule.Row.Id,
            row?.Id,
            score,
            value,
            reason,
            rule.Row.Origin,
            rule.Row.BaseSystemRuleId,
            rule.Row.PrimarySourceSectionId,
            rule.Row.SourceCitation,
            rule.Row.OverrideReason,
            rule.Row.IsOrphanedOverride
        ));
        return null;
    }

    /// <summary>
    /// Compiled form of one source. Books, bindings and rules are keyed by id for lookups during
    /// evaluation.
    /// </summary>
    private sealed record CompiledSource(
        string Id,
        string Digest,
        Guid OrganizationId,
        Guid LayoutId,
        FrozenDictionary<Guid, NativeRulebook> Books,
        FrozenDictionary<Guid, ImmutableArray<NativeRuleBinding>> Bindings,
        FrozenDictionary<Guid, CompiledRule> Rules,
        NativeRulebookCatalog Catalog,
        NativeOperatingRuleSource Source
    );
    /// <summary>
    /// Default is the compiled rule condition. Overrides keep their compile-time id order.
    /// </summary>
    private sealed record CompiledRule(
        NativeRule Row,
        NativeRuleExpressionCompilation Default,
        string? ParametersReason,
        NativeOperatingRuleParameterBinding? Parameters,
        ImmutableArray<CompiledOverride> Overrides
    );
    /// <summary>
    /// Expression is null for disabled overrides and for overrides without expression text.
    /// </summary>
    private sealed record CompiledOverride(
        NativeRuleOverride Row,
        NativeRuleExpressionCompilation? Expression
    );
}
