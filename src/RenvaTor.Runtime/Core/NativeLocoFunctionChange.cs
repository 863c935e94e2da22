using System.Collections.Immutable;
using System.Security.Cryptography;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The outcome of a <c>set_loco_function</c> step: whether the function was changed, and the
/// refusal when it was not.
/// </summary>
internal sealed record NativeLocoFunctionChange(bool Changed, string? Refusal)
{
    /// <summary>
    /// The reason the step finished without acting, when it resolved but had nothing to do.
    /// </summary>
    internal string? NoChange { get; init; }

    /// <summary>
    /// The macro requests the step carries, in order.
    /// </summary>
    internal System.Collections.Immutable.ImmutableArray<NativeFunctionMacroRequest> FunctionMacros
    {
        // The default keeps the array non-default, so readers can enumerate it without an
        // IsDefault check; a record built without setting it carries no macros.
        get;
        init;
    } = System.Collections.Immutable.ImmutableArray<NativeFunctionMacroRequest>.Empty;
}
