/*
 * Maps the HTTP POST endpoints for reading and saving track measurements, for train-movement
 * diagnose, health and consist unlinking, and for train placement, and defines a storage exception
 * and a verified-request holder. Every handler follows the same gate: it sets no-store,
 * authenticates, requires a JSON content type and caps the body both by its declared length and by
 * the server's request-size limit. It then admits the request through state.Requests.RequireUse,
 * parses with a depth limit and strictly deserializes and validates the body. Before and after the
 * actual work it calls RequireCurrent and authenticates again. Failures become a status code plus
 * a reason string through each class's own Refuse, whose body has that route's result type.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

internal sealed class RuntimeStorageUnavailableException : Exception
{
	/// <summary>
	/// Carries the fixed message runtime_storage_unavailable and keeps the underlying failure as
	/// InnerException.
	/// </summary>
	public RuntimeStorageUnavailableException(Exception inner) : base("runtime_storage_unavailable", inner) { }
}

internal static class RuntimeTrackMeasurementsRoutes
{
	/// <summary>
	/// Copies AccountProtocol.Json and tightens it: quoted numbers and unknown properties make
	/// deserialization throw JsonException, which RunAsync turns into 400. Property names must
	/// match case exactly.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
	{
		NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
		UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
		PropertyNameCaseInsensitive = false,
		MaxDepth = 8
	};

	// One save carries at most 128 edits of two fields each, far below this cap.
	private const long MaximumBodyBytes = 65_536;

	/// <summary>
	/// Both routes share RunAsync and differ only in the save flag, so read and save go through one
	/// validation path.
	/// </summary>
	internal static void Map(WebApplication app, RuntimeProcessState state)
	{
		app.MapPost("/api/v1/organization-files/track-measurements/read",
			(HttpContext context) => RunAsync(context, state, save: false));
		app.MapPost("/api/v1/organization-files/track-measurements/save",
			(HttpContext context) => RunAsync(context, state, save: true));
	}
	/// <summary>
	/// The outer try catches admission failures and disposal thrown by RequireUse. The inner try
	/// maps parse, request, configuration, shutdown and storage errors to their own status codes.
	/// </summary>
	private static async Task<IResult> RunAsync(HttpContext context, RuntimeProcessState state, bool save)
	{
		// no-store tells clients and proxies not to keep the response, including refusals, since
		// every result carries account state.
		context.Response.Headers.CacheControl = "no-store";
		// Authenticate yields null on success; any other value is a finished response and is
		// returned unchanged.
		var authenticated = RuntimeEngineStateRoutes.Authenticate(context, state);
		if (authenticated is not null) return authenticated;
		if (!context.Request.HasJsonContentType()) return Refuse(415, "track_measurements_request_invalid");
		var declared = context.Request.ContentLength;
		// ContentLength is null for bodies without a declared length, and null > 65536 is false,
		// so such bodies pass here. They are then bounded by the limit set below. A declared
		// length of 70000 gets 413 before any reading.
		if (declared > MaximumBodyBytes) return Refuse(413, "track_measurements_request_invalid");
		// The feature can be absent, or read-only once body reading has begun; in either case only
		// the declared-length check above applies. When Kestrel enforces the limit, an oversized
		// stream surfaces as BadHttpRequestException, and its StatusCode is passed through.
		var limits = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
		if (limits is { IsReadOnly: false })
			limits.MaxRequestBodySize = MaximumBodyBytes;
		try
		{
			// The use's token cancels the body parse and the later account calls.
			var use = state.Requests.RequireUse(context);
			try
			{
				// The account is read before parsing, but a null account is refused only after the
				// body validates, so a malformed body still gets 400 rather than 401.
				var account = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
				// Nesting deeper than five levels fails here with JsonException, which becomes
				// 400.
				using var document = await JsonDocument.ParseAsync(
					context.Request.Body, new JsonDocumentOptions { MaxDepth = 5 }, use.Token).ConfigureAwait(false);
				if (!SidecarJwtSigner.IsUniqueObject(document.RootElement)) return Refuse(400, "track_measurements_request_invalid");
				// Each body is parsed as the request it is; a save's own mount, layout and revisions
				// are then checked as a read's would be.
				var edit = save ? document.RootElement.Deserialize<SaveTrackMeasurementsRequest>(Json) : null;
				// A save is reduced to the read request it implies, so mount, layout, revisions,
				// offset and filter are checked the same way for both routes. A null save model
				// leaves request null, which is refused below.
				var request = !save ? document.RootElement.Deserialize<ReadTrackMeasurementsRequest>(Json)
					: edit is null ? null : new ReadTrackMeasurementsRequest(edit.MountId, edit.LayoutId,
						edit.ExpectedCatalogRevision, edit.ExpectedDefinitionRevision, edit.Offset, edit.Filter);
				// ValidObject fixes the exact property set. Empty mount or layout ids and a
				// negative offset are refused; for example, an offset of -1 gives 400.
				if (request is null || !ValidObject(document.RootElement, save) ||
					request.MountId == Guid.Empty || request.LayoutId == Guid.Empty || request.Offset < 0)
					return Refuse(400, "track_measurements_request_invalid");
				// Parsing awaited, so the use must still be current and the caller still
				// authenticated before any account data is touched.
				state.Requests.RequireCurrent(use);
				var still = RuntimeEngineStateRoutes.Authenticate(context, state);
				if (still is not null) return still;
				if (account is null) return Refuse(401, "auth_required");
				var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
				TrackMeasurementsResult result;
				if (!save)
				{
					result = await state.ReadTrackMeasurementsAsync(owner, request, account, use.Token)
						.ConfigureAwait(false);
				}
				else
				{
					// Each edit needs a non-empty block id and a length in (0, 1_000_000]. Block
					// ids must be distinct: two rows naming the same block give a Distinct count
					// of 1 against a length of 2, and the body is refused.
					if (edit is null || edit.Edits.Any(static row => row is null || row.BlockId == Guid.Empty ||
							row.LengthMm <= 0.0 || row.LengthMm > 1_000_000.0) ||
						edit.Edits.Select(static row => row!.BlockId).Distinct().Count() != edit.Edits.Length)
						return Refuse(400, "track_measurements_request_invalid");
					// The owner checks the expected catalog and definition revisions against the
					// mounted files before any edit is queued.
					result = await state.SaveTrackMeasurementsAsync(owner, edit, account, use.Token)
						.ConfigureAwait(false);
				}
				// The same checks run after the work: if the use is no longer current or
				// authentication now fails, that outcome is returned instead of the computed
				// result.
				state.Requests.RequireCurrent(use);
				var done = RuntimeEngineStateRoutes.Authenticate(context, state);
				if (done is not null) return done;
				return Results.Json(result, AccountProtocol.Json);
			}
			catch (JsonException) { return Refuse(400, "track_measurements_request_invalid"); }
			catch (BadHttpRequestException exception) { return Refuse(exception.StatusCode, "track_measurements_request_invalid"); }
			catch (InvalidOperationException exception) when (exception.Message == "account_cloud_not_configured")
			{ return Refuse(503, "account_cloud_not_configured"); }
			catch (ObjectDisposedException) { return Refuse(503, "account_stopping"); }
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{ return Refuse(503, "account_storage_unavailable"); }
		}
		catch (RuntimeRequestAdmissionException exception) { return Refuse(exception.StatusCode, exception.Reason); }
		catch (ObjectDisposedException) { return Refuse(503, "account_stopping"); }
	}

	/// <summary>
	/// Checks the raw body's shape, which the typed model alone does not express. For a read the
	/// body must hold the four names and may add only offset and filter. A save must also carry
	/// edits as an array of 1 to 128 rows. Value types are left to deserialization.
	/// </summary>
	private static bool ValidObject(JsonElement body, bool save)
	{
		if (!SidecarJwtSigner.IsUniqueObject(body)) return false;
		var required = save
			? new[] { "mountId", "layoutId", "expectedCatalogRevision", "expectedDefinitionRevision", "edits" }
			: new[] { "mountId", "layoutId", "expectedCatalogRevision", "expectedDefinitionRevision" };
		// Any property outside the required set and the two optional names fails the body. For
		// example, a read body containing "edits" is refused.
		if (required.Any(name => !body.TryGetProperty(name, out _)) ||
			body.EnumerateObject().Any(row => !required.Contains(row.Name) &&
				row.Name is not ("offset" or "filter")))
			return false;
		if (!save) return true;
		var edits = body.GetProperty("edits");
		if (edits.ValueKind != JsonValueKind.Array) return false;
		var rows = edits.GetArrayLength();
		if (rows is < 1 or > 128) return false;
		// Each row must be an object with exactly two properties, blockId and lengthMm. A row with
		// a third property has a count of 3 and fails.
		return edits.EnumerateArray().All(
			row => SidecarJwtSigner.IsUniqueObject(row) &&
				row.EnumerateObject().Count() == 2 &&
				row.TryGetProperty("blockId", out _) && row.TryGetProperty("lengthMm", out _));
	}

	/// <summary>
	/// Every refusal returns a full TrackMeasurementsResult: a signed-out account snapshot and the
	/// top level both carry the reason, and the file snapshot is empty. It is serialized with this
	/// class's Json options.
	/// </summary>
	private static IResult Refuse(int status, string reason)
		=> Results.Json(new TrackMeasurementsResult(
			false, new UserAccountSnapshot(UserAccountStatus.SignedOut, null, null, null, reason, false),
			OrganizationFilesSnapshot.Empty, null, reason), Json, statusCode: status);
}

internal static class RuntimeTrainMovementRoutes
{
	/// <summary>
	/// RespectRequiredConstructorParameters makes a body that omits a required constructor
	/// parameter throw JsonException, so it gets 400 like any other malformed body.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
	{
		NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
		PropertyNameCaseInsensitive = false,
		UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
		RespectRequiredConstructorParameters = true,
		MaxDepth = 5
	};
	internal static void Map(WebApplication app, RuntimeProcessState state)
	{
		// Each foreach iteration has its own path variable, so each lambda keeps the path it was
		// mapped with. RunAsync branches on that path.
		foreach (var path in new[]
		{ "/api/v1/operate/train-movement/diagnose", "/api/v1/operate/train-movement/health" })
		{
			app.MapPost(path, (HttpContext context) => RunAsync(context, state, path));
		}
		app.MapPost("/api/v1/operate/train-movement/unlink-consist",
			(HttpContext context) => UnlinkAsync(context, state));
	}

	/// <summary>
	/// Unlike RunAsync below, this handler observes the account before parsing and handles
	/// admission failures in its single try block.
	/// </summary>
	private static async Task<IResult> UnlinkAsync(HttpContext context, RuntimeProcessState state)
	{
		context.Response.Headers.CacheControl = "no-store";
		var authenticated = RuntimeEngineStateRoutes.Authenticate(context, state);
		if (authenticated is not null) return authenticated;
		if (!context.Request.HasJsonContentType()) return Refuse(415, "train_movement_request_invalid");
		// The 4096-byte cap works like the track routes' limit: a declared length over it gets
		// 413, and an undeclared length is bounded by the server limit set next.
		if (context.Request.ContentLength > 4096L) return Refuse(413, "train_movement_request_invalid");
		var limits = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
		if (limits is { IsReadOnly: false }) limits.MaxRequestBodySize = 4096L;
		try
		{
			var use = state.Requests.RequireUse(context);
			var account = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
			using var document = await JsonDocument.ParseAsync(
				context.Request.Body, new JsonDocumentOptions { MaxDepth = 5 }, use.Token).ConfigureAwait(false);
			if (!SidecarJwtSigner.IsUniqueObject(document.RootElement)) return Refuse(400, "train_movement_request_invalid");
			var request = document.RootElement.Deserialize<TrainMovementUnlinkRequest>(Json);
			// ValidUnlink decides whether the deserialized request, which may be null, is
			// acceptable.
			if (!TrainMovementProtocol.ValidUnlink(request))
				return Refuse(400, "train_movement_request_invalid");
			state.Requests.RequireCurrent(use);
			var still = RuntimeEngineStateRoutes.Authenticate(context, state);
			if (still is not null) return still;
			var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
			var result = await state.UnlinkConsistAsync(owner, request, account, use.Token)
				.ConfigureAwait(false);
			state.Requests.RequireCurrent(use);
			var done = RuntimeEngineStateRoutes.Authenticate(context, state);
			// A failed final authentication replaces the result.
			return done ?? Results.Json(result, AccountProtocol.Json);
		}
		catch (RuntimeRequestAdmissionException exception) { return Refuse(exception.StatusCode, exception.Reason); }
		catch (JsonException) { return Refuse(400, "train_movement_request_invalid"); }
		catch (BadHttpRequestException exception) { return Refuse(exception.StatusCode, "train_movement_request_invalid"); }
		catch (InvalidOperationException exception) when (exception.Message == "account_cloud_not_configured")
		{ return Refuse(503, "account_cloud_not_configured"); }
		catch (ObjectDisposedException) { return Refuse(503, "account_stopping"); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{ return Refuse(503, "account_storage_unavailable"); }
	}

	/// <summary>
	/// Serves diagnose and health. No sign-in is required: the account is only observed, and only
	/// to pick an optional user id.
	/// </summary>
	private static async Task<IResult> RunAsync(HttpContext context, RuntimeProcessState state, string path)
	{
		context.Response.Headers.CacheControl = "no-store";
		var authenticated = RuntimeEngineStateRoutes.Authenticate(context, state);
		if (authenticated is not null) return authenticated;
		if (!context.Request.HasJsonContentType()) return Refuse(415, "train_movement_request_invalid");
		var declared = context.Request.ContentLength;
		if (declared > 4096L) return Refuse(413, "train_movement_request_invalid");
		var limits = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
		if (limits is { IsReadOnly: false })
			limits.MaxRequestBodySize = 4096L;
		try
		{
			var use = state.Requests.RequireUse(context);
			using var document = await JsonDocument.ParseAsync(
				context.Request.Body, new JsonDocumentOptions { MaxDepth = 5 }, use.Token).ConfigureAwait(false);
			if (!SidecarJwtSigner.IsUniqueObject(document.RootElement))
				return Refuse(400, "train_movement_request_invalid");
			var request = document.RootElement.Deserialize<TrainMovementRequest>(Json);
			if (!TrainMovementProtocol.ValidRequest(request, path))
				return Refuse(400, "train_movement_request_invalid");
			state.Requests.RequireCurrent(use);
			var still = RuntimeEngineStateRoutes.Authenticate(context, state);
			if (still is not null) return still;
			var account = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
			// A user id is passed only when an account exists, operates locally and has a
			// non-empty UserId; otherwise it is null. For example, an account whose UserId is
			// Guid.Empty yields null.
			var userId = account is not null && UserAccountOperating.OperatesLocally(account)
				&& account.UserId is { } active && active != Guid.Empty
				? active : (Guid?)null;
			// Diagnose is chosen by exact path; the health route, and any other path, goes to
			// ObserveLayoutMovementHealth.
			var result = path == "/api/v1/operate/train-movement/diagnose"
				? state.DiagnoseTrainMovement(request, userId)
				: state.ObserveLayoutMovementHealth(request, userId);
			state.Requests.RequireCurrent(use);
			var after = RuntimeEngineStateRoutes.Authenticate(context, state);
			return after ?? Results.Json(result, AccountProtocol.Json);
		}
		catch (JsonException) { return Refuse(400, "train_movement_request_invalid"); }
		catch (BadHttpRequestException exception) { return Refuse(exception.StatusCode, "train_movement_request_invalid"); }
		catch (InvalidOperationException exception) when (exception.Message == "account_cloud_not_configured")
		{ return Refuse(503, "account_cloud_not_configured"); }
		catch (ObjectDisposedException) { return Refuse(503, "account_stopping"); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{ return Refuse(503, "account_storage_unavailable"); }
	}

	private static IResult Refuse(int status, string reason)
		=> Results.Json(new TrainMovementResult(false, null, null, reason), AccountProtocol.Json,
			statusCode: status);
}

internal static class RuntimeTrainPlacementRoutes
{
	private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
	{
		NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
		PropertyNameCaseInsensitive = false,
		UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
		RespectRequiredConstructorParameters = true,
		MaxDepth = 5
	};

	internal static void Map(WebApplication app, RuntimeProcessState state)
	{
		// Maps four placement paths onto one handler. Whether a path mutates is decided by
		// TrainPlacementProtocol.IsMutation.
		foreach (var path in new[]
		{
			"/api/v1/operate/train-placement/board", "/api/v1/operate/train-placement/assign",
			"/api/v1/operate/train-placement/turn", "/api/v1/operate/train-placement/remove"
		})
		{
			app.MapPost(path, (HttpContext context) => RunAsync(context, state, path));
		}
	}

	private static async Task<IResult> RunAsync(HttpContext context, RuntimeProcessState state, string path)
	{
		context.Response.Headers.CacheControl = "no-store";
		var authenticated = RuntimeEngineStateRoutes.Authenticate(context, state);
		if (authenticated is not null) return authenticated;
		if (!context.Request.HasJsonContentType()) return Refuse(415, "train_placement_request_invalid");
		var declared = context.Request.ContentLength;
		if (declared > 4096L) return Refuse(413, "train_placement_request_invalid");
		var limits = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
		if (limits is { IsReadOnly: false })
			limits.MaxRequestBodySize = 4096L;
		try
		{
			var use = state.Requests.RequireUse(context);
			var mutation = TrainPlacementProtocol.IsMutation(path);
			// Only mutating paths observe the account; read paths pass null and never await
			// account state.
			var account = mutation ? await state.ObserveInitializedAccountAsync().ConfigureAwait(false) : null;
			using var document = await JsonDocument.ParseAsync(
				context.Request.Body, new JsonDocumentOptions { MaxDepth = 5 }, use.Token).ConfigureAwait(false);
			if (!SidecarJwtSigner.IsUniqueObject(document.RootElement)) return Refuse(400, "train_placement_request_invalid");
			var request = document.RootElement.Deserialize<TrainPlacementRequest>(Json);
			if (!TrainPlacementProtocol.ValidRequest(request, path))
				return Refuse(400, "train_placement_request_invalid");
			state.Requests.RequireCurrent(use);
			var still = RuntimeEngineStateRoutes.Authenticate(context, state);
			if (still is not null) return still;
			// A mutation fetches the owner and passes it with the path and the observed account to
			// ChangeTrainPlacementAsync. A non-mutating path is answered synchronously from
			// ObserveTrainPlacement.
			var result = mutation
				? await state.ChangeTrainPlacementAsync(
					await state.GetAccountAsync(use.Token).ConfigureAwait(false),
					request, path, account, use.Token).ConfigureAwait(false)
				: state.ObserveTrainPlacement(request);
			state.Requests.RequireCurrent(use);
			var done = RuntimeEngineStateRoutes.Authenticate(context, state);
			return done ?? Results.Json(result, AccountProtocol.Json);
		}
		catch (RuntimeRequestAdmissionException exception) { return Refuse(exception.StatusCode, exception.Reason); }
		catch (JsonException) { return Refuse(400, "train_placement_request_invalid"); }
		catch (BadHttpRequestException exception) { return Refuse(exception.StatusCode, "train_placement_request_invalid"); }
		catch (InvalidOperationException exception) when (exception.Message == "account_cloud_not_configured")
		{ return Refuse(503, "account_cloud_not_configured"); }
		catch (ObjectDisposedException) { return Refuse(503, "account_stopping"); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{ return Refuse(503, "account_storage_unavailable"); }
	}

	/// <summary>
	/// A refusal keeps the reason and leaves the result's other two fields null.
	/// </summary>
	private static IResult Refuse(int status, string reason)
		=> Results.Json(new TrainPlacementResult(false, null, reason), AccountProtocol.Json,
			statusCode: status);
}

/// <summary>
/// Pairs a sidecar identity with the time at which it expires.
/// </summary>
internal sealed class RuntimeVerifiedRequest(
	RenvaTor.Runtime.Core.SidecarIdentity identity,
	DateTimeOffset expiresAtUtc)
{
	internal RenvaTor.Runtime.Core.SidecarIdentity Identity { get; } = identity;
	internal DateTimeOffset ExpiresAtUtc { get; } = expiresAtUtc;

	/// <summary>
	/// Returns fixed text, so formatting an instance shows neither the identity nor the expiry.
	/// </summary>
	public override string ToString() => "RuntimeVerifiedRequest(process request evidence)";
}
