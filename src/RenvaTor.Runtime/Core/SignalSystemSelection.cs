namespace RenvaTor.Runtime.Core;

/// <summary>
/// The flattened topology's signal-system selection, as recorded by the
/// publisher: the selection, its settlement, and the reason that
/// rendering cannot resolve it to a system.
/// </summary>
/// <param name="RequestedCode">
/// The code the route's selection names, even where the library does not
/// hold it; nothing ever silently substitutes the default.
/// </param>
/// <param name="ResolvedCode">
/// The library system the selection uses, or <c>null</c> where no system
/// is accepted.
/// </param>
/// <param name="Source">How the selection arrived.</param>
/// <param name="RefusalReason">
/// Why no system is accepted — never one the operator did not choose:
/// <c>signal_system_unbound</c> (no selection),
/// <c>signal_system_missing</c> (a named code the library lacks), or
/// <c>signal_system_unloadable</c> (a library system the graph refuses).
/// </param>
internal sealed record SignalSystemSelection(
    string? RequestedCode,
    string? ResolvedCode,
    SignalSystemSelectionSource Source,
    string? RefusalReason)
{
    /// <summary>Gets the unspecified selection, for callers simulating no layout.</summary>
    internal static SignalSystemSelection Unspecified { get; } = new(
        RequestedCode: null,
        ResolvedCode: null,
        Source: SignalSystemSelectionSource.Unspecified,
        RefusalReason: "signal_system_unbound");

    /// <summary>
    /// Gets the method-of-operation code this selection answers for: the
    /// requested code when it names a method, otherwise the resolved
    /// code's recorded method.
    /// </summary>
    internal string? MethodOfOperationCode { get; init; }

    /// <summary>Gets how the method-of-operation code arrived.</summary>
    internal SignalSystemSelectionSource MethodSource { get; init; }

    /// <summary>Gets why no method is accepted, or <c>null</c>.</summary>
    internal string? MethodRefusalReason { get; init; }
}
