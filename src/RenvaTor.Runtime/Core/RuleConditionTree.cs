using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// An operational, nested rule condition: a leaf that reads one piece of layout
/// or schedule state, or an AND, OR, NOT, NAND, NOR, XOR, ATLEAST, EXACTLY,
/// ATMOST group. A lookup the evaluator cannot resolve is unknown, never a throw.
/// The whole tree is bounded in nodes, depth and source size.
/// </summary>
internal sealed class RuleConditionTree
{
    /// <summary>
    /// Passed to the parser along with the UTF-8 bytes of the source, so this bound counts bytes,
    /// not characters.
    /// </summary>
    internal const int MaximumBytes = 65536;
    internal const int MaximumNodes = 4096;
    /// <summary>
    /// The root is read at depth 1, so at most 32 nested levels are accepted. The check runs before
    /// anything else is read, so an over-deep node fails whatever it contains.
    /// </summary>
    internal const int MaximumDepth = 32;

    private readonly string kind;
    private readonly string target;
    private readonly string value;
    private readonly int threshold;
    private readonly RuleConditionTree[] children;

    internal int NodeCount { get; }

    internal string AuthoredJson { get; }

    private RuleConditionTree(JsonElement node, int depth, string authoredJson)
    {
        if (depth > MaximumDepth)
        {
            throw new InvalidDataException("Rule condition tree is too deep.");
        }

        // Upper-casing makes operator and leaf names case-insensitive, so "and" and "AND" take the
        // same branch.
        kind = RuntimeDefinitionJson.Text(node, "type", "", false).ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(kind))
        {
            throw new InvalidDataException("Rule condition type is missing.");
        }

        target = RuntimeDefinitionJson.Text(node, "targetId", "", true);
        value = RuntimeDefinitionJson.Text(node, "value", "", true);
        threshold = RuntimeDefinitionJson.Number(node, "n", 1);
        // Only the root keeps the source text; every child is built with an empty string.
        AuthoredJson = authoredJson;
        if (IsGroup(kind))
        {
            var conditions = RuntimeDefinitionJson.Field(node, "conditions");
            if (conditions.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("Rule group requires a conditions array.");
            }

            // Every child is fully built before the node bound below is checked. For a wide group,
            // the byte bound is what limits this work.
            children = RuntimeDefinitionJson.Rows(conditions)
                .Select(row => new RuleConditionTree(row, depth + 1, "")).ToArray();
        }
        else
        {
            // A leaf is terminal. Nested conditions on a leaf would evaluate only
            // its own primitive and silently discard the rest, so fail instead.
            var conditions = RuntimeDefinitionJson.Field(node, "conditions");
            // On a leaf, an absent field, null and an empty array are all accepted. Anything else
            // is rejected, including a non-array value.
            if (conditions.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
                && (conditions.ValueKind != JsonValueKind.Array || conditions.GetArrayLength() != 0))
            {
                throw new InvalidDataException("A rule leaf cannot silently discard nested conditions.");
            }
        }

        // Counts this node and all its descendants. The check repeats at every level, so the first
        // node whose subtree passes 4096 throws.
        NodeCount = 1 + (children?.Sum(c => c.NodeCount) ?? 0);
        if (NodeCount > MaximumNodes)
        {
            throw new InvalidDataException("Rule condition tree exceeds its node bound.");
        }
    }

    internal static RuleConditionTree Read(string json)
    {
        return new RuleConditionTree(
            RuntimeDefinitionJson.Parse(System.Text.Encoding.UTF8.GetBytes(json), MaximumBytes),
            1,
            json);
    }

    /// <summary>
    /// The sensors that the tree's "sensor active/inactive" leaves read.
    /// Targets are the leaf sensor identifiers, distinct.
    /// </summary>
    internal IEnumerable<string> SensorTargets()
    {
        if (children != null)
        {
            // Distinct is applied at every group level; a leaf yields at most one target.
            return children.SelectMany(child => child.SensorTargets())
                .Distinct(StringComparer.Ordinal);
        }

        return kind is "SENSORACTIVE" or "SENSORINACTIVE" && target.Length > 0
            ? [target]
            : [];
    }

    private static bool IsGroup(string kind)
    {
        return kind is "AND" or "NOT" or "NOR" or "XOR" or "OR" or "NAND"
            or "ATLEAST" or "EXACTLY" or "ATMOST";
    }

    /// <summary>
    /// Whether every leaf of the tree reads only sensor state, is the skipped
    /// marker, or reads a flagman from the given set.
    /// </summary>
    internal bool ReadsOnlySensors(IReadOnlySet<string> flagmen = null)
    {
        if (children != null)
        {
            return children.All(child => child.ReadsOnlySensors(flagmen));
        }

        // A flagman leaf qualifies only when a set is given and holds its target. With no set, any
        // flagman leaf makes the answer false.
        return kind is "SENSORACTIVE" or "SENSORINACTIVE" or "SKIPPED"
            || (kind is "FLAGMANON" && flagmen is not null && flagmen.Contains(target));
    }

    /// <summary>
    /// Evaluates the tree in the handler's context. Returns null when the whole
    /// tree was skipped or its outcome is unknown.
    /// </summary>
    internal bool? Evaluate(RuleConditionContext context, CancellationToken cancellationToken = default)
    {
        var (result, skipped) = EvaluateNode(context, cancellationToken);
        // A group never reports skipped, because an all-skipped group becomes a definite value. So
        // null-for-skip comes only from a root that is itself the skipped marker. Null also stands
        // for an unknown outcome.
        return skipped ? null : result;
    }

    /// <summary>
    /// One bounded traversal: leaves evaluate left-to-right and every decisive
    /// group stops once its outcome is settled; "skipped" is a distinct third
    /// result that never decides an operator. Cancellation is honoured between
    /// nodes.
    /// </summary>
    private (bool? Result, bool Skipped) EvaluateNode(RuleConditionContext context, CancellationToken cancellationToken)
    {
        // Checked on entry to every node, so evaluation stops at the next node after cancellation.
        cancellationToken.ThrowIfCancellationRequested();
        if (children == null)
        {
            return kind == RuleConditionSkips.Kind
                ? (null, true)
                : (EvaluateLeaf(context), false);
        }

        return (EvaluateGroup(context, cancellationToken), false);
    }

    private bool? EvaluateLeaf(RuleConditionContext context)
    {
        // A blank target is unknown for every kind, before the kind is even looked at.
        if (string.IsNullOrWhiteSpace(target))
        {
            return null;
        }

        // A missing context delegate, an unlisted kind or an empty compared value all yield
        // unknown. Invert keeps unknown as unknown.
        return kind switch
        {
            "SENSORACTIVE" => context.IsSensorActive?.Invoke(target),
            "SENSORINACTIVE" => Invert(context.IsSensorActive?.Invoke(target)),
            "BLOCKOCCUPIED" => context.IsBlockOccupied?.Invoke(target),
            "BLOCKCLEAR" => Invert(context.IsBlockOccupied?.Invoke(target)),
            "TURNOUTREVERSE" => context.IsTurnoutReverse?.Invoke(target),
            "TURNOUTNORMAL" => Invert(context.IsTurnoutReverse?.Invoke(target)),
            "SIGNALASPECT" => value.Length == 0 ? null
                : context.SignalAspectCode?.Invoke(target) is { } aspect
                    ? aspect.Equals(value, StringComparison.OrdinalIgnoreCase)
                    : null,
            "METHODOFOPERATION" => value.Length == 0 ? null
                : context.MethodOfOperationCode?.Invoke(target) is { } code
                    ? code.Equals(value, StringComparison.OrdinalIgnoreCase)
                    : null,
            "ROUTELOCKED" => context.IsRouteLocked?.Invoke(target),
            "TURNOUTSETISSET" => context.IsTurnoutSetSet?.Invoke(target),
            "SCHEDULERUNNING" => context.IsScheduleRunning?.Invoke(target),
            "SCHEDULEIDLE" => Invert(context.IsScheduleRunning?.Invoke(target)),
            "SCHEDULEACTIVEOUTWARD" => context.IsScheduleActiveOutward?.Invoke(target),
            "FLAGMANON" => context.IsFlagmanOn?.Invoke(target),
            "FLAGMANOFF" => Invert(context.IsFlagmanOn?.Invoke(target)),
            "VIRTUALCONTACTON" => context.IsVirtualContactOn?.Invoke(target),
            "VIRTUALCONTACTOFF" => Invert(context.IsVirtualContactOn?.Invoke(target)),
            "SWITCHON" => context.IsSwitchOn?.Invoke(target),
            "SWITCHOFF" => Invert(context.IsSwitchOn?.Invoke(target)),
            "PUSHBUTTONPRESSED" => context.IsPushButtonPressed?.Invoke(target),
            "PUSHBUTTONRELEASED" => Invert(context.IsPushButtonPressed?.Invoke(target)),
            "COUNTERON" => context.IsCounterOn?.Invoke(target),
            "COUNTEROFF" => Invert(context.IsCounterOn?.Invoke(target)),
            "COUNTERVALUE" => context.CounterValue?.Invoke(target) is { } counter
                ? Compare(value, counter)
                : null,
            _ => null,
        };
    }

    private bool? EvaluateGroup(RuleConditionContext context, CancellationToken cancellationToken)
    {
        // AND and NAND stop on the first false; OR, NOT and NOR stop on the first true. XOR and
        // the counting operators have no decisive value, so they always visit every child.
        var array = children!;
        // Skipped children never decide an operator and never count toward a
        // threshold; only evaluated outcomes do.
        bool? decided = kind is "AND" or "NAND" ? false
            : kind is "OR" or "NOT" or "NOR" ? true
            : null;
        int trues = 0, evaluableCount = 0, unknowns = 0, skipped = 0;
        foreach (var child in array)
        {
            var (outcome, wasSkipped) = child.EvaluateNode(context, cancellationToken);
            if (wasSkipped)
            {
                ++skipped;
                continue;
            }

            if (outcome is not { } known)
            {
                ++unknowns;
                continue;
            }

            ++evaluableCount;
            if (known)
            {
                ++trues;
            }

            // Every operator's early stop (AND/NAND on false, OR/NOT/NOR on
            // true) is exactly AND/OR short-circuit: once the outcome is
            // decided, further children cannot change it.
            if (decided is { } value && known == value)
            {
                break;
            }
        }

        // Reachable only without an early stop, since a stop needs a known child. An empty group
        // fails this test and falls to the switch with measured at 0.
        if (array.Length > 0 && skipped == array.Length)
        {
            // An all-skipped AND holds, whereas an empty AND evaluates false below.
            return RuleConditionSkips.AllSkipped(kind, threshold);
        }

        // Includes any children left unvisited after an early stop. Here it only distinguishes an
        // empty group.
        int measured = array.Length - skipped;
        int falses = evaluableCount - trues;
        // For an empty group, AND, OR, NOT and XOR give false and NAND gives true. NOT shares
        // NOR's rule: over one child it negates it, and over several it holds only when none is
        // true. XOR means exactly one true child, so three trues give false. Unknown children make
        // a result unknown only when no known child already decides it.
        return kind switch
        {
            "AND" => measured == 0 || falses > 0 ? false : unknowns == 0 ? true : null,
            "OR" => trues > 0 ? true : unknowns == 0 ? false : null,
            "NOT" or "NOR" => trues == 0 && measured > 0 ? unknowns == 0 ? true : null : false,
            "NAND" => measured == 0 || falses > 0 ? true : unknowns == 0 ? false : null,
            "XOR" => Bounded(trues, unknowns, count => count == 1),
            "ATLEAST" => Bounded(trues, unknowns, count => count >= threshold),
            "ATMOST" => Bounded(trues, unknowns, count => count <= threshold),
            "EXACTLY" => Bounded(trues, unknowns, count => count == threshold),
            _ => null,
        };
    }

    /// <summary>
    /// Counting operators over a mix of known and unknown children: the result
    /// is the value every consistent assignment agrees on, else unknown.
    /// </summary>
    private static bool? Bounded(int known, int unknown, Func<int, bool> holds)
    {
        bool any = false, all = true;
        // Each unknown child may be true or false, so the true count can be anything from known to
        // known + unknown. Example: ATLEAST with n 2, one true and two unknown tries counts 1, 2
        // and 3. Count 1 fails and 2 passes, so the result is unknown. With two true and one
        // unknown, both 2 and 3 pass, so it is true.
        for (int fulfilled = known; fulfilled <= known + unknown; ++fulfilled)
        {
            bool value = holds(fulfilled);
            any |= value;
            all &= value;
        }

        return all ? true : any ? null : false;
    }

    /// <summary>
    /// True only when every leaf is a known primitive with a target (and a value
    /// where one is compared) and every group is a known operator.
    /// </summary>
    internal bool Evaluable => IsEvaluable(root: true);

    private bool IsEvaluable(bool root)
    {
        if (children == null)
        {
            // A skipped marker is evaluable only inside a group, never as the
            // whole tree.
            return kind == RuleConditionSkips.Kind ? !root && !string.IsNullOrWhiteSpace(target)
                : !string.IsNullOrWhiteSpace(target) && kind is
                "SENSORACTIVE" or "SENSORINACTIVE" or "BLOCKOCCUPIED" or "BLOCKCLEAR" or
                "TURNOUTREVERSE" or "TURNOUTNORMAL" or "SIGNALASPECT" or "METHODOFOPERATION"
                or "ROUTELOCKED" or "TURNOUTSETISSET" or "SCHEDULERUNNING" or
                "SCHEDULEIDLE" or "SCHEDULEACTIVEOUTWARD" or "FLAGMANON" or "FLAGMANOFF" or
                "VIRTUALCONTACTON" or "VIRTUALCONTACTOFF" or "SWITCHON" or "SWITCHOFF" or
                "PUSHBUTTONPRESSED" or "PUSHBUTTONRELEASED" or "COUNTERON" or "COUNTEROFF" or
                "COUNTERVALUE" && (kind is not "SIGNALASPECT" and not "METHODOFOPERATION"
                    and not "COUNTERVALUE" || value.Length > 0);
        }

        // An empty group has no child that can fail, so it counts as evaluable.
        return IsGroup(kind) && children.All(child => child.IsEvaluable(root: false));
    }

    /// <summary>
    /// The virtual contacts the tree's leaves read, distinct, with GUID targets
    /// in their canonical text form.
    /// </summary>
    internal IEnumerable<string> VirtualContactTargets()
    {
        if (children != null)
        {
            return children.SelectMany(child => child.VirtualContactTargets())
                .Distinct(StringComparer.Ordinal);
        }

        // The "D" form lets differently cased or braced spellings of one GUID collapse under the
        // ordinal Distinct. Other targets pass through unchanged.
        return VirtualContactConditions.IsLeaf(kind) && target.Length > 0
            ? [System.Guid.TryParse(target, out var id) ? id.ToString("D") : target]
            : [];
    }

    private static bool? Invert(bool? value) => value == null ? null : !value.Value;

    /// <summary>
    /// Operand is "&lt;n&gt;" or an operator followed by "&lt;n&gt;".
    /// </summary>
    private static bool? Compare(string expression, int actual)
    {
        string text = expression.Trim();
        int position = 0;
        // Only a leading run of <, >, = and ! forms the operator. Example: " >= 5 " tests actual
        // >= 5, and "7" alone means equality. "=>" or "!5" reach the switch as unlisted operators
        // and give unknown.
        while (position < text.Length && text[position] is '<' or '>' or '=' or '!')
        {
            ++position;
        }

        // Only a leading sign is allowed, so "1,000" or "2.5" gives unknown.
        if (!int.TryParse(text[position..].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int operand))
        {
            return null;
        }

        return text[..position] switch
        {
            "=" or "==" or "" => actual == operand,
            ">=" => actual >= operand,
            "<=" => actual <= operand,
            ">" => actual > operand,
            "<" => actual < operand,
            "<>" or "!=" => actual != operand,
            _ => null,
        };
    }
}

/// <summary>
/// Evaluation-time skip semantics in one place. Skipped is a distinct third
/// result that never decides an operator.
/// </summary>
public static class RuleConditionSkips
{
    public const string Kind = "SKIPPED";

    /// <summary>
    /// The value of a group whose every child was skipped: AND, NOT and NOR
    /// hold, OR, NAND and XOR do not, and the counting operators compare a
    /// count of zero with their threshold.
    /// </summary>
    public static bool AllSkipped(string groupKind, int threshold = 1)
    {
        // A leaf kind or unknown name throws rather than yielding a value. With zero counted
        // children, ATLEAST holds for n 0 and fails for n 1, and EXACTLY holds only for n 0.
        return groupKind.ToUpperInvariant() switch
        {
            "AND" => true,
            "OR" => false,
            "NOT" or "NOR" => true,
            "NAND" => false,
            "XOR" => false,
            "ATLEAST" => threshold <= 0,
            "ATMOST" => threshold >= 0,
            "EXACTLY" => threshold == 0,
            _ => throw new ArgumentException("Not a rule condition group: "
                + groupKind, nameof(groupKind)),
        };
    }
}
