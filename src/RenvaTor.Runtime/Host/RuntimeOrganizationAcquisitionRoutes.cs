/*
 * Maps the organization acquisition endpoints. GET reports the signed-in account. The open,
 * refresh and acquire POSTs and the demo-railroad POST each take a strict JSON body of one or two
 * GUID or string properties. RunAsync is the shared pipeline: authenticate, take a request use,
 * load the account owner, then after each await require the use to still be current and
 * re-authenticate before running the operation. Failures become JSON answers carrying a
 * ReauthenticationRequired snapshot whose message is the reason code, with 400, 415 or 503
 * statuses.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

internal static partial class RuntimeOrganizationAcquisitionRoutes {
	/// <summary>
	/// These values only select which state operation PostAsync runs.
	/// </summary>
	private const string OpenOrganizationPath = "/api/v1/organization-acquisition/open-organization";
	private const string RefreshOrganizationPath = "/api/v1/organization-acquisition/refresh";
	private const string AcquireOrganizationPath = "/api/v1/organization-acquisition/acquire";

	internal static void Map(WebApplication app, RuntimeProcessState state) {
		// Makes no further call: success is true only when the snapshot status is SignedIn,
		// otherwise the error is auth_required.
		app.MapGet("/api/v1/organization-acquisition", context => RunAsync(context, state,
			(owner, _) => {
				var snapshot = owner.Snapshot;
				return Task.FromResult(new UserAccountResult(
					snapshot.Status == UserAccountStatus.SignedIn,
					snapshot,
					snapshot.Status == UserAccountStatus.SignedIn ? null : "auth_required"));
			}));
		app.MapPost("/api/v1/organization-acquisition/open-organization",
			context => PostAsync(context, state, OpenOrganizationPath));
		app.MapPost("/api/v1/organization-acquisition/refresh",
			context => PostAsync(context, state, RefreshOrganizationPath));
		app.MapPost("/api/v1/organization-acquisition/acquire",
			context => PostAsync(context, state, AcquireOrganizationPath));
		app.MapPost("/api/v1/organization-acquisition/demo-railroad",
			context => DemoRailroadAsync(context, state));
	}

	/// <summary>
	/// Same shape as Refuse but typed as DemoRailroadResult, so demo-railroad refusals keep that
	/// endpoint's response type.
	/// </summary>
	private static IResult RefuseDemo(int status, string reason) => Results.Json(
		new DemoRailroadResult(false, new UserAccountSnapshot(
			UserAccountStatus.ReauthenticationRequired, null, null, null, reason, false),
			OrganizationAcquisitionSnapshot.Empty, ErrorMessage: reason),
		AccountProtocol.Json, statusCode: status);

	/// <summary>
	/// Creates or resets the demo railroad for the signed-in organization: the body is exactly
	/// {action: "create" | "reset", organizationId}; the answer carries the seeding outcome with the
	/// acquisition as it stands afterwards.
	/// </summary>
	private static async Task<IResult> DemoRailroadAsync(HttpContext context, RuntimeProcessState state) {
		context.Response.Headers.CacheControl = "no-store";
		var refused = RuntimeEngineStateRoutes.Authenticate(context, state);
		if (refused is not null) {
			return refused;
		}
		// A body that is not declared as JSON is refused with 415 before it is read.
		if (!context.Request.HasJsonContentType()) {
			return RefuseDemo(415, "account_json_required");
		}
		try {
			var use = state.Requests.RequireUse(context);
			// MaxDepth 2 allows only a flat object of scalar values; deeper nesting throws
			// JsonException and ends as a 400.
			using var document = await JsonDocument.ParseAsync(context.Request.Body,
				new JsonDocumentOptions { MaxDepth = 2 }, use.Token).ConfigureAwait(false);
			var body = document.RootElement;
			// The body must have unique keys and exactly two properties: action as the string
			// create or reset, and organizationId as a non-empty GUID string. For example, adding
			// a third key makes the count 3 and returns 400.
			if (!SidecarJwtSigner.IsUniqueObject(body)
				|| body.EnumerateObject().Count() != 2
				|| !body.TryGetProperty("action", out var action)
				|| action.ValueKind != JsonValueKind.String
				|| action.GetString() is not ("create" or "reset")
				|| !ReadId(body, "organizationId", out var organizationId)) {
				return RefuseDemo(400, "organization_files_request_invalid");
			}
			var reset = action.GetString() == "reset";
			var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
			// After loading the owner and again after seeding, the request use must still be
			// current and authentication is rechecked before anything is returned.
			state.Requests.RequireCurrent(use);
			refused = RuntimeEngineStateRoutes.Authenticate(context, state);
			if (refused is not null) {
				return refused;
			}
			var (result, answer) = await state.SeedDemoRailroadAsync(owner, organizationId, reset, use.Token)
				.ConfigureAwait(false);
			state.Requests.RequireCurrent(use);
			refused = RuntimeEngineStateRoutes.Authenticate(context, state);
			if (refused is not null) {
				return refused;
			}
			// On failure the message is the seeding result's ErrorMessage, falling back to the
			// answer's Reason; on success it is null.
			return Results.Json(new DemoRailroadResult(
				result.Success, result.Account, state.ObserveOrganizationAcquisition(result.Account),
				answer.Outcome, answer.LayoutId, result.Success ? null : result.ErrorMessage ?? answer.Reason,
				answer.OperatorMessage), AccountProtocol.Json);
		} catch (JsonException) {
			return RefuseDemo(400, "organization_files_request_invalid");
		} catch (BadHttpRequestException failure) {
			return RefuseDemo(failure.StatusCode, "organization_files_request_invalid");
		} catch (InvalidOperationException ex) when (ex.Message == "account_cloud_not_configured") {
			return RefuseDemo(503, "account_cloud_not_configured");
		} catch (ObjectDisposedException) {
			return RefuseDemo(503, "account_stopping");
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
			return RefuseDemo(503, "account_storage_unavailable");
		}
	}

	private static async Task<IResult> PostAsync(
		HttpContext context, RuntimeProcessState state, string path) {
		// Acquire needs two properties (organizationId and layoutId); open and refresh need only
		// organizationId.
		var acquire = path == AcquireOrganizationPath;
		context.Response.Headers.CacheControl = "no-store";
		var refused = RuntimeEngineStateRoutes.Authenticate(context, state);
		if (refused is not null) {
			return refused;
		}
		if (!context.Request.HasJsonContentType()) {
			return Refuse(415, "account_json_required");
		}
		try {
			using var document = await JsonDocument.ParseAsync(context.Request.Body,
				new JsonDocumentOptions { MaxDepth = 2 }, state.Requests.RequireUse(context).Token)
				.ConfigureAwait(false);
			var body = document.RootElement;
			// Requires unique keys, the exact property count, and non-empty GUID strings for each
			// required id.
			if (!SidecarJwtSigner.IsUniqueObject(body)
				|| body.EnumerateObject().Count() != (acquire ? 2 : 1)
				|| !ReadId(body, "organizationId", out var organizationId)
				|| acquire && !ReadId(body, "layoutId", out _)) {
				return Refuse(400, "organization_files_request_invalid");
			}
			// GetGuid cannot fail here because ReadId already parsed layoutId; the other paths
			// pass no layout.
			var layout = acquire ? body.GetProperty("layoutId").GetGuid() : Guid.Empty;
			// Any path other than acquire or open falls through to refresh.
			return await RunAsync(context, state, (owner, token) => path switch {
				AcquireOrganizationPath
					=> state.AcquireOrganizationLayoutAsync(owner, organizationId, layout, token),
				OpenOrganizationPath
					=> state.OpenOrganizationAsync(owner, organizationId, token),
				_ => state.RefreshOrganizationAcquisitionAsync(owner, organizationId, token),
			}).ConfigureAwait(false);
		} catch (JsonException) {
			return Refuse(400, "organization_files_request_invalid");
		} catch (BadHttpRequestException failure) {
			return Refuse(failure.StatusCode, "organization_files_request_invalid");
		}
	}

	/// <summary>
	/// RunAsync authenticates again itself, so it also serves the GET route that has no body.
	/// </summary>
	private static async Task<IResult> RunAsync(
		HttpContext context, RuntimeProcessState state,
		Func<OperatorAccountOwner, CancellationToken, Task<UserAccountResult>> operation) {
		context.Response.Headers.CacheControl = "no-store";
		var refused = RuntimeEngineStateRoutes.Authenticate(context, state);
		if (refused is not null) {
			return refused;
		}
		try {
			var request = state.Requests.RequireUse(context);
			var owner = await state.GetAccountAsync(request.Token).ConfigureAwait(false);
			state.Requests.RequireCurrent(request);
			refused = RuntimeEngineStateRoutes.Authenticate(context, state);
			if (refused is not null) {
				return refused;
			}
			var result = await operation(owner, request.Token).ConfigureAwait(false);
			state.Requests.RequireCurrent(request);
			refused = RuntimeEngineStateRoutes.Authenticate(context, state);
			if (refused is not null) {
				return refused;
			}
			// The snapshot is read before and after observing the acquisition. If it changed
			// between the two reads, or no longer equals the operation's result account, the
			// answer reports auth_account_changed with an empty acquisition instead of a possibly
			// mismatched pair.
			var accountAfter = owner.Snapshot;
			var acquisition = state.ObserveOrganizationAcquisition(accountAfter);
			var currentAccount = owner.Snapshot;
			if (currentAccount != accountAfter || accountAfter != result.Account) {
				return Results.Json(new OrganizationAcquisitionResult(
					false, currentAccount, OrganizationAcquisitionSnapshot.Empty,
					"auth_account_changed"), AccountProtocol.Json);
			}
			return Results.Json(new OrganizationAcquisitionResult(
					result.Success, accountAfter, acquisition, result.ErrorMessage), AccountProtocol.Json);
		} catch (InvalidOperationException ex) when (ex.Message == "account_cloud_not_configured") {
			return Refuse(503, "account_cloud_not_configured");
		} catch (ObjectDisposedException) {
			return Refuse(503, "account_stopping");
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
			return Refuse(503, "account_storage_unavailable");
		}
	}

	/// <summary>
	/// Succeeds only for a JSON string that parses as a GUID and is not Guid.Empty; a number or a
	/// malformed string returns false.
	/// </summary>
	private static bool ReadId(JsonElement body, string name, out Guid id) {
		id = Guid.Empty;
		return body.TryGetProperty(name, out var value)
			&& value.ValueKind == JsonValueKind.String
			&& value.TryGetGuid(out id)
			&& id != Guid.Empty;
	}

	/// <summary>
	/// The reason code is both the snapshot's message and the result's error, sent with the given
	/// status.
	/// </summary>
	private static IResult Refuse(int status, string reason) => Results.Json(
		new OrganizationAcquisitionResult(false, new UserAccountSnapshot(
			UserAccountStatus.ReauthenticationRequired, null, null, null, reason, false),
			OrganizationAcquisitionSnapshot.Empty, reason),
		AccountProtocol.Json, statusCode: status);
}
