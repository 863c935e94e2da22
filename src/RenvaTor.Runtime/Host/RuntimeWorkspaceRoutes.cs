/*
 * Serves two authenticated GET endpoints over the runtime's workspace state: one returns the
 * current snapshot, and the other long-polls for a change after a revision the client gives. Each
 * endpoint authenticates, does its work, then confirms the runtime is running through
 * RuntimeEngineStateRoutes.CheckRunningAsync and authenticates again, so a reply is only sent if
 * both checks still pass after the awaited step. The change endpoint validates a strict query
 * string with ReadQuery, bounds the wait with a timeout, and maps wait outcomes and failures to
 * JSON refusals that carry a reason code.
 */
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

/// <summary>Authenticated observational workspace state.</summary>
internal static class RuntimeWorkspaceRoutes {
    internal static void Map(WebApplication app, RuntimeProcessState state) {
        app.MapGet("/api/v1/runtime/workspace", async (HttpContext context) => {
            IResult? denied = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (denied is not null) return denied;
            // The snapshot is taken before the running check, so the reply holds the state as seen
            // at capture time.
            WorkspaceSnapshot capture = state.Workspace.Capture();
            IResult? fault = await RuntimeEngineStateRoutes.CheckRunningAsync(state, context).ConfigureAwait(false);
            if (fault is not null) return fault;
            IResult later = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (later is not null) return later;
            return Results.Json(capture, WorkspaceProtocol.Json);
        });
        app.MapGet("/api/v1/runtime/workspace/changes", async (HttpContext context) => {
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } denied) {
                return denied;
            }
            if (!ReadQuery(context.Request, out Guid instance, out long after, out int timeout)) {
                return Refuse(StatusCodes.Status400BadRequest, "workspace_query_invalid");
            }
            // With a timeout of 0, the source is not linked to the request abort and
            // CancelAfter(0) cancels it at once; otherwise the wait ends on the timeout or when
            // the client disconnects.
            using (CancellationTokenSource limit = timeout == 0 ? new()
                       : CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted)) {
                limit.CancelAfter(timeout);
                WorkspaceWaitResult result;
                try {
                    result = await state.Workspace.WaitForChangeAsync(instance, after, limit.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested) {
                    return Results.Empty;
                }
                catch (InvalidOperationException exception) when (exception.Message == "workspace_wait_capacity") {
                    return Refuse(StatusCodes.Status503ServiceUnavailable, "workspace_wait_capacity");
                }
                IResult? fault = await RuntimeEngineStateRoutes.CheckRunningAsync(state, context).ConfigureAwait(false);
                if (fault is not null) {
                    return fault;
                }
                IResult later = RuntimeEngineStateRoutes.Authenticate(context, state);
                if (later is not null) {
                    return later;
                }
                // A different instance means the client's revision numbers no longer apply, so it
                // is refused and reads the snapshot afresh.
                if (result.Outcome == WorkspaceWaitOutcome.InstanceMismatch) {
                    return Refuse(StatusCodes.Status409Conflict, "runtime_instance_mismatch");
                }
                // A change answers with the new snapshot; a wait that ended with nothing new
                // answers with the snapshot as it stands, and the client polls again.
                return Results.Json(result.Snapshot, WorkspaceProtocol.Json);
            }
        });
    }

    /// <summary>Requires instance_id and after_revision plus optional timeout_ms, nothing else.</summary>
    private static bool ReadQuery(HttpRequest request, out Guid instance, out long revision,
        out int timeout) {
        instance = Guid.Empty;
        revision = 0;
        timeout = 0;
        // Any key besides the three named ones fails the whole query, e.g.
        // ?instance_id=…&after_revision=3&x=1.
        if (request.Query.Keys.Any(key => key is not ("instance_id" or "after_revision" or "timeout_ms"))) {
            return false;
        }
        // There must be exactly one value, in the hyphenated 36-character "D" form, and it must
        // not be the all-zero Guid.
        if (!request.Query.TryGetValue("instance_id", out Microsoft.Extensions.Primitives.StringValues whole)
            || whole.Count != 1 || !Guid.TryParseExact(whole[0], "D", out instance)
            || instance == Guid.Empty) {
            return false;
        }
        // NumberStyles.None accepts digits only, so signs, spaces and negatives fail, as does a
        // value beyond long's range.
        if (!request.Query.TryGetValue("after_revision", out Microsoft.Extensions.Primitives.StringValues number)
            || number.Count != 1 || !long.TryParse(number[0], NumberStyles.None, CultureInfo.InvariantCulture,
                out revision)) {
            return false;
        }
        // timeout_ms is optional and stays 0 when absent; a leading sign is allowed, so "-5"
        // parses and is clamped to 0 below, while a value beyond int's range fails the query.
        if (request.Query.TryGetValue("timeout_ms", out Microsoft.Extensions.Primitives.StringValues wait)) {
            if (wait.Count != 1
                || !int.TryParse(wait[0], NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out timeout)) {
                return false;
            }
        }
        // Clamp rather than refuse an over-long request.
        timeout = Math.Clamp(timeout, 0, 30000);
        return true;
    }

    /// <summary>
    /// The body is a JSON object with a single reason property, e.g.
    /// {"reason":"workspace_query_invalid"}.
    /// </summary>
    private static IResult Refuse(int status, string reason) => Results.Json(new { reason }, statusCode: status);
}
