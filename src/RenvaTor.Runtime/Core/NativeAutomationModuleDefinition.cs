/*
 * Immutable shapes of a parsed module: id, name, typed inputs, scope input name and behavior tree,
 * with each input holding matching type text and kind.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeAutomationModuleDefinition(
    Guid Id,
    string Name,
    ImmutableArray<NativeAutomationModuleInput> Inputs,
    string ScopeParameter,
    NativeAutomationTreeNode BehaviorTree);

internal sealed record NativeAutomationModuleInput(string Name, string Type)
{
    internal NativeRuleExpressionValueKind ValueKind { get; init; }
}
