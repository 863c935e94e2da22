/*
 * Defines the shapes that operating-rule evaluation passes around: a hook that describes the
 * trigger and the closed set of actions a rule surface accepts, an invocation naming a hook, an
 * action, a UTC time and distinct targets, and records for per-target evidence, outcomes and the
 * overall match decision. The hook and invocation constructors validate every input and throw on
 * the first failure. Code holding these objects can therefore rely on bounded, trimmed,
 * control-free identifiers and on a non-empty target list.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core;

/// Presence and value are independent facts. Do not coalesce absence into false.
internal sealed record NativeOperatingRuleEvidence(
    string SourceId,
    string SourceDigest,
    Guid TargetId,
    Guid? RulebookId,
    Guid RuleId,
    Guid? OverrideId,
    int Specificity,
    bool? Value,
    string Reason,
    string Origin = "System",
    Guid? BaseSystemRuleId = null,
    Guid? PrimarySourceSectionId = null,
    NativeRuleSourceCitation? SourceCitation = null,
    string? OverrideReason = null,
    bool IsOrphanedOverride = false);

/// One constructor validates identity, types, action prefix, and closed vocabulary.
internal sealed class NativeOperatingRuleHook
{
    internal string ActionPrefix { get; }

    internal string TriggerType { get; }

    internal FrozenSet<string> SupportedActions { get; }

    internal string RefusalPrefix { get; }

    /// <summary>
    /// Optional and stored as given; null when the caller passes no compiler.
    /// </summary>
    internal Func<NativeRule, NativeOperatingRuleParameterCompilation>? ParameterCompiler { get; }

    internal bool ExactTriggerAndAction { get; }

    internal bool ValidateTriggerFamily { get; }

    internal NativeOperatingRuleHook(
        string actionPrefix,
        string triggerType,
        IEnumerable<string> supportedActions,
        string refusalPrefix,
        Func<NativeRule, NativeOperatingRuleParameterCompilation>? parameterCompiler = null,
        bool exactTriggerAndAction = false,
        bool validateTriggerFamily = false)
    {
        ArgumentNullException.ThrowIfNull(supportedActions);
        ArgumentNullException.ThrowIfNull(refusalPrefix);
        // Shared identifier rule: non-null, 1 to 128 characters, no leading or trailing whitespace
        // and no control characters. For example, " pay" fails because Trim changes it.
        if (actionPrefix is null || actionPrefix.Length is 0 or > 128 || actionPrefix != actionPrefix.Trim() || actionPrefix.Any(char.IsControl))
        {
            throw new ArgumentException("Action prefix is required.", nameof(actionPrefix));
        }

        if (triggerType is null || triggerType.Length is 0 or > 128 || triggerType != triggerType.Trim() || triggerType.Any(char.IsControl))
        {
            throw new ArgumentException("Trigger is required.", nameof(triggerType));
        }

        // Unlike the other identifiers, the refusal prefix may be empty or padded. Only its length
        // and control characters are checked, and null was already rejected above.
        if (refusalPrefix.Length > 128 || refusalPrefix.Any(char.IsControl))
        {
            throw new ArgumentException("Refusal prefix is invalid.", nameof(refusalPrefix));
        }

        var supported = new HashSet<string>(StringComparer.Ordinal);
        foreach (var action in supportedActions)
        {
            // A false result from Add catches duplicates under ordinal comparison, so "Pay" and
            // "pay" are both accepted while a second "pay" throws.
            if (action is null || action.Length is 0 or > 128 || action != action.Trim() || action.Any(char.IsControl) || !supported.Add(action))
            {
                throw new ArgumentException("A supported action is invalid.", nameof(supportedActions));
            }
        }

        // Checked after the loop so that an empty sequence gets its own message, separate from the
        // message for a bad entry.
        if (supported.Count == 0)
        {
            throw new ArgumentException("A supported action is required.", nameof(supportedActions));
        }

        ActionPrefix = actionPrefix;
        TriggerType = triggerType;
        RefusalPrefix = refusalPrefix;
        // Frozen with the same ordinal comparer, so Supported lookups are case-sensitive.
        SupportedActions = supported.ToFrozenSet(StringComparer.Ordinal);
        ParameterCompiler = parameterCompiler;
        ExactTriggerAndAction = exactTriggerAndAction;
        ValidateTriggerFamily = validateTriggerFamily;
    }

    /// <summary>
    /// Expects the bare action name without ActionPrefix. DeclaresExactAction strips the prefix
    /// first: with prefix "doc." and action "doc.sign", it checks "sign".
    /// </summary>
    internal bool Supported(string action) => SupportedActions.Contains(action);

    /// True when the declared action belongs to this exact hook surface.
    internal bool DeclaresExactAction(string actionType) => actionType.StartsWith(ActionPrefix, StringComparison.Ordinal) && Supported(actionType.Substring(ActionPrefix.Length));

    /// <summary>
    /// Concatenates with no separator: prefix "hook." and key "denied" give "hook.denied".
    /// </summary>
    internal string Reason(string key) => RefusalPrefix + key;
}

/// Required rule-governed invocation envelope with UTC operating time and bounded targets.
internal sealed class NativeOperatingRuleInvocation
{
    internal string Hook { get; }

    internal string Action { get; }

    internal DateTimeOffset OperatingTimeUtc { get; }

    internal ImmutableArray<NativeOperatingRuleTarget> Targets { get; }

    internal NativeOperatingRuleInvocation(
        string hook,
        string action,
        DateTimeOffset operatingTimeUtc,
        IEnumerable<NativeOperatingRuleTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);
        if (hook is null || hook.Length is 0 or > 128 || hook != hook.Trim() || hook.Any(char.IsControl))
        {
            throw new ArgumentException("Hook is required.", nameof(hook));
        }

        if (action is null || action.Length is 0 or > 128 || action != action.Trim() || action.Any(char.IsControl))
        {
            throw new ArgumentException("Action is required.", nameof(action));
        }

        // A zero offset is required, and MinValue is refused as well even though its offset is
        // zero.
        if (operatingTimeUtc.Offset != TimeSpan.Zero || operatingTimeUtc == DateTimeOffset.MinValue)
        {
            throw new ArgumentException("Operating time must be UTC.", nameof(operatingTimeUtc));
        }

        var copied = ImmutableArray.CreateBuilder<NativeOperatingRuleTarget>();
        var seen = new HashSet<Guid>();
        foreach (var target in targets)
        {
            // Null targets and repeated TargetId values raise InvalidDataException with short
            // error codes rather than ArgumentException.
            if (target is null || !seen.Add(target.TargetId))
            {
                throw new InvalidDataException("operating_rule_target_invalid");
            }

            copied.Add(target);
        }

        // Checked after copying, so the caller's sequence is enumerated only once.
        if (copied.Count == 0)
        {
            throw new InvalidDataException("operating_rule_target_required");
        }

        Hook = hook;
        Action = action;
        OperatingTimeUtc = operatingTimeUtc;
        Targets = copied.ToImmutable();
    }
}

/// <summary>
/// Matched is nullable, so a decision can report neither a match nor a non-match while still
/// carrying its reason, the invocation and the gathered evidence.
/// </summary>
internal sealed record NativeOperatingRuleMatchDecision(
    bool? Matched,
    string? Reason,
    NativeOperatingRuleInvocation Invocation,
    ImmutableArray<NativeOperatingRuleEvidence> Evidence,
    int Work);

/// <summary>
/// Value stays nullable here as in the evidence, so a missing result is kept distinct from false
/// for each source and target pair.
/// </summary>
internal sealed record NativeOperatingRuleOutcome(
    string SourceId,
    Guid TargetId,
    NativeRule Row,
    bool? Value,
    string Reason);
