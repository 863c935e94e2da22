/*
 * Serves one URL for the ops realtime mirror: GET opens a server-sent event stream and POST
 * submits a command. Both handlers authenticate first and take a request-use token from
 * state.Requests. Both then re-authenticate after awaiting the mirror. An ObjectDisposedException,
 * or a cancellation while the runtime is stopping and the client has not aborted, becomes a
 * runtime-stopping refusal sent as JSON. The stream handler always calls Finish on the stream it
 * opened.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RenvaTor.Runtime.Core.Realtime;

namespace RenvaTor.Runtime.Host;

internal static class RuntimeOpsRealtimeRoutes {
	private const string EventStream = "text/event-stream; charset=utf-8";
	private const string Json = "application/json; charset=utf-8";
	private const int MaximumCommandBytes = 262144;

	internal static void Map(WebApplication app, RuntimeProcessState state) {
		app.MapGet("/api/v1/realtime/ops", context => StreamAsync(context, state));
		app.MapPost("/api/v1/realtime/ops", context => CommandAsync(context, state));
	}

	private static async Task<IResult> StreamAsync(HttpContext context, RuntimeProcessState state) {
		var refused = RuntimeEngineStateRoutes.Authenticate(context, state);
		if (refused is not null) {
			return refused;
		}
		// The resume id comes from a single Last-Event-ID header value, falling back to a single
		// last_event_id query value; a repeated header or query key counts as absent.
		var lastEventId = string.Empty;
		if (context.Request.Headers.TryGetValue("Last-Event-ID", out var lastEvent)
			&& lastEvent.Count == 1) {
			lastEventId = lastEvent[0] ?? string.Empty;
		}
		if (lastEventId.Length == 0) {
			var q = context.Request.Query["last_event_id"];
			if (q.Count == 1) {
				lastEventId = q[0] ?? string.Empty;
			}
		}
		// An id over 256 characters is dropped and the stream opens as if no id was given.
		if (lastEventId.Length > 256) {
			lastEventId = string.Empty;
		}
		OpsMirrorStreamOpen open;
		var portUse = state.Requests.RequireUse(context);
		try {
			open = await state.OpsRealtime()
				.OpenStreamAsync(lastEventId, portUse.Token)
				.ConfigureAwait(false);
		} catch (ObjectDisposedException) {
			return Results.Text(StreamRefusal(), Json);
		} catch (OperationCanceledException) when (state.Requests.IsStopping
			&& !context.RequestAborted.IsCancellationRequested) {
			return Results.Text(StreamRefusal(), Json);
		}
		// A refused open is sent as its RefusalJson with the default 200 status, before any
		// event-stream headers are set.
		if (!open.Accepted || open.Stream is not { } stream) {
			return Results.Text(open.RefusalJson, Json);
		}

		// Authentication is checked again after the await; on refusal the opened stream must still
		// be finished.
		refused = RuntimeEngineStateRoutes.Authenticate(context, state);
		if (refused is not null) {
			stream.Finish();
			return refused;
		}
		context.Response.StatusCode = StatusCodes.Status200OK;
		context.Response.ContentType = EventStream;
		context.Response.Headers.CacheControl = "no-cache, no-store";
		context.Response.Headers.Connection = "close";
		// Turns off response buffering in proxies that honour this header, so frames reach the
		// client as they are written.
		context.Response.Headers["X-Accel-Buffering"] = "no";
		try {
			var preamble = System.Text.Encoding.UTF8.GetBytes(open.Preamble);
			await context.Response.Body.WriteAsync(preamble, context.RequestAborted)
				.ConfigureAwait(false);
			await context.Response.Body.FlushAsync(context.RequestAborted).ConfigureAwait(false);
			// Waits for data, writes every frame already queued, then flushes once per batch; the
			// loop ends when the reader reports no more data will come.
			while (await stream.Reader.WaitToReadAsync(context.RequestAborted)
				.ConfigureAwait(false)) {
				while (stream.Reader.TryRead(out var frame)) {
					await context.Response.Body.WriteAsync(frame, context.RequestAborted)
						.ConfigureAwait(false);
					// Reports the written frame's length back to the stream after each write.
					stream.Drained(frame.Length);
				}
				await context.Response.Body.FlushAsync(context.RequestAborted).ConfigureAwait(false);
			}
		} catch (OperationCanceledException) {
		} catch (Exception ex) when (ex is IOException or ObjectDisposedException) {
		} finally {
			stream.Finish();
		}
		// The body has already been written, so nothing more is added.
		return Results.Empty;
	}

	private static async Task<IResult> CommandAsync(HttpContext context, RuntimeProcessState state) {
		// Set before authentication so refusals also carry no-store.
		context.Response.Headers.CacheControl = "no-store";
		var refused = RuntimeEngineStateRoutes.Authenticate(context, state);
		if (refused is not null) {
			return refused;
		}
		// A missing Content-Length compares false here, so such bodies are only limited by the
		// read loop below.
		if (context.Request.ContentLength > MaximumCommandBytes) {
			var oversized = new OpsMirrorCommandResult {
				Outcome = "invalid_request",
				Reason = "body_too_large",
			}.ToJson();
			return Results.Text(oversized, Json);
		}
		string body;
		var portUse = state.Requests.RequireUse(context);
		try {
			using var reader = new StreamReader(context.Request.Body,
				System.Text.Encoding.UTF8, false);
			// One slot more than the limit: filling it proves the body is too long without reading
			// the rest. The count is in decoded characters, not bytes.
			var buffer = new char[MaximumCommandBytes + 1];
			var read = 0;
			while (read < buffer.Length) {
				var chunk = await reader.ReadAsync(buffer.AsMemory(read), portUse.Token)
					.ConfigureAwait(false);
				if (chunk == 0) {
					break;
				}
				read += chunk;
			}
			if (read > MaximumCommandBytes) {
				var oversized = new OpsMirrorCommandResult {
					Outcome = "invalid_request",
					Reason = "body_too_large",
				}.ToJson();
				return Results.Text(oversized, Json);
			}
			body = new string(buffer, 0, read);
		} catch (Exception ex) when (ex is BadHttpRequestException or IOException) {
			var malformed = new OpsMirrorCommandResult {
				Outcome = "invalid_request",
				Reason = "malformed_body",
			}.ToJson();
			return Results.Text(malformed, Json);
		}
		try {
			var result = await state.OpsRealtime()
				.SubmitCommandAsync(body, portUse.Token)
				.ConfigureAwait(false);
			// After the await the request use must still be current and the caller still
			// authenticated before the result is returned.
			state.Requests.RequireCurrent(portUse);
			refused = RuntimeEngineStateRoutes.Authenticate(context, state);
			if (refused is not null) {
				return refused;
			}
			return Results.Text(result.ToJson(), Json);
		} catch (ObjectDisposedException) {
			return Results.Text(CommandRefusal(), Json);
		} catch (OperationCanceledException) when (state.Requests.IsStopping
			&& !context.RequestAborted.IsCancellationRequested) {
			return Results.Text(CommandRefusal(), Json);
		}
	}

	private static string StreamRefusal() =>
		OpsRealtimeMirror.GateToWire(OpsMirrorGate.RuntimeStopping);

	private static string CommandRefusal() => new OpsMirrorCommandResult {
		Outcome = OpsRealtimeMirror.GateToOutcome(OpsMirrorGate.RuntimeStopping),
	}.ToJson();
}
