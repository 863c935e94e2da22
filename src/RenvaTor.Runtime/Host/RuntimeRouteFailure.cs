namespace RenvaTor.Runtime.Host;

/// <summary>
/// The route edge's single fail-closed projection: an unanticipated fault owns exactly one
/// neutral, content-free 500. Refusals with their own deliberate contract — admission and
/// quarantine — keep theirs and never reach here.
/// </summary>
internal static class RuntimeRouteFailure
{
    internal const string Reason = "runtime_internal_fault";

    /// <summary>
    /// Whether an unanticipated route fault owes the single neutral failure. The request edge's
    /// own refusal keeps its contract, and an aborted caller owes nothing.
    /// </summary>
    internal static bool Unexpected(
        Microsoft.AspNetCore.Http.HttpContext context,
        string route,
        Exception error)
    {
        // A cancellation counts as the caller's only when RequestAborted has fired. Any other
        // OperationCanceledException is traced and receives the neutral 500.
        if (error is RuntimeRequestAdmissionException
            or RuntimeStorageUnavailableException
            || (error is OperationCanceledException && context.RequestAborted.IsCancellationRequested))
        {
            return false;
        }

        RenvaTor.Runtime.Core.RuntimeTrace.Write(
            $"route {route} refused {Reason}: {RenvaTor.Runtime.Core.RuntimeTrace.Fault(error)}");
        return true;
    }
}
