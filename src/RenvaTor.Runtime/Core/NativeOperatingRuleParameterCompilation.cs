namespace RenvaTor.Runtime.Core;

/// <summary>
/// Binds a rule's compiled parameters into the expression context it is evaluated with. A
/// binding may throw InvalidDataException when the context cannot take the parameters.
/// </summary>
internal sealed class NativeOperatingRuleParameterBinding(
    Func<NativeRuleExpressionContext, NativeRuleExpressionContext> bind)
{
    private readonly Func<NativeRuleExpressionContext, NativeRuleExpressionContext> bind =
        bind ?? throw new ArgumentNullException(nameof(bind));

    internal NativeRuleExpressionContext Bind(NativeRuleExpressionContext context) => bind(context);
}

/// <summary>
/// The result of compiling one rule's parameters: exactly one of Binding or Reason is set.
/// </summary>
internal sealed record NativeOperatingRuleParameterCompilation(
    NativeOperatingRuleParameterBinding? Binding,
    string? Reason)
{
    internal static NativeOperatingRuleParameterCompilation Bound(NativeOperatingRuleParameterBinding binding) =>
        new(binding ?? throw new ArgumentNullException(nameof(binding)), null);

    internal static NativeOperatingRuleParameterCompilation Refuse(string reason) => new(null, reason);
}
