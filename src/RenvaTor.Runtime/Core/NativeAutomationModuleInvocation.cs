/*
 * Requests one module run; TraceScopeId is ScopeText only when it parses to a non-empty GUID.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativeAutomationModuleInvocation(
    Guid ModuleId,
    NativeRuleExpressionValue Inputs,
    string ScopeText)
{
    internal Guid? TraceScopeId =>
        Guid.TryParse(ScopeText, out var value) && value != Guid.Empty ? value : null;
}
