namespace RenvaTor.Runtime.Core;

/// <summary>
/// A non-waiting module call handed to the owner to start: the module, the inputs bound for it and
/// the scope text it runs under.
/// </summary>
internal sealed record NativeAutomationModuleStartRequest(Guid ModuleId, NativeRuleExpressionValue Inputs, string ScopeText);
