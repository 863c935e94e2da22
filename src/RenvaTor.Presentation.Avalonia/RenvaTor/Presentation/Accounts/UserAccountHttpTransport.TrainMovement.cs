/*
 * Sends authenticated train movement, unlink and train placement requests, and checks the JSON
 * shapes of stop geometry, ticket book, track work and train movement payloads. Each send method
 * first checks its request and gets a bearer token that must be issued for the client's base
 * address. It then POSTs a body of at most 4096 bytes and reads the response only after checking
 * its size and media type. The JSON is parsed with a depth limit, checked field by field through
 * CompleteKnownObject, deserialized, and accepted only if it agrees with the request. Failures
 * come back as results carrying reason codes, not as thrown exceptions.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services.Pairing;

namespace RenvaTor.Presentation.Accounts;

/// <summary>Authenticated user-account HTTP transport.</summary>
internal sealed partial class UserAccountHttpTransport
	{
/// <summary>
/// StopFields caches the split per type. For example, a type with a Guid Id and an int? Count
/// yields required ["id"] and optional ["count"].
/// </summary>
private static bool ExactStopObject<T>(JsonElement value)
{
    // Field lists are computed once per type and cached. Only Nullable<T> value-type properties
    // count as optional. Reference-typed properties, including nullable strings, are always
    // required. The names are the wire's (camel case), as the backend writes them.
    var (required, optional) = StopFields.GetOrAdd(
        typeof(T),
        static type => (type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(property => Nullable.GetUnderlyingType(property.PropertyType) is null)
            .Select(property => StopGeometryJson.PropertyNamingPolicy!.ConvertName(property.Name))
            .ToArray(),
         type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(property => Nullable.GetUnderlyingType(property.PropertyType) is not null)
            .Select(property => StopGeometryJson.PropertyNamingPolicy!.ConvertName(property.Name))
            .ToArray()));
    return CompleteKnownObject(value, required, optional, nameof(ExactStopObject));
}

/// <summary>
/// Accepts only strings of 1 to 120 characters with the stop geometry prefix, made only of
/// lowercase ASCII letters and underscores. "organization_stop_geometry_missing" passes, but any
/// digit, capital letter or hyphen fails. Null fails the length pattern.
/// </summary>
private static bool KnownStopGeometryReason(string? reason) =>
    reason is { Length: > 0 and <= 120 } &&
    reason.StartsWith("organization_stop_geometry_", StringComparison.Ordinal) &&
    reason.All(static c => c is >= 'a' and <= 'z' or '_');

/// <summary>
/// Builds a failed result whose account snapshot is PendingAccountAddress. The same reason is
/// stored both in that snapshot and in the result itself, and the result gets an empty files
/// snapshot.
/// </summary>
internal static BlockStopGeometryResult StopGeometryFailure(string reason) => new(
    false,
    new UserAccountSnapshot(UserAccountStatus.PendingAccountAddress, null, null, null, reason),
    OrganizationFilesSnapshot.Empty,
    null,
    reason);

		/// <summary>
		/// The property must be present even when nullable is true, so a missing field always
		/// fails. JSON null passes only when nullable is set. Otherwise the value must be a number
		/// that fits a decimal, so 1e400 fails.
		/// </summary>
		private static bool TicketDecimal(JsonElement row, string name, bool nullable = false) =>
			row.TryGetProperty(name, out var value) && ((nullable && value.ValueKind == JsonValueKind.Null) ||
				(value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out _)));

		/// <summary>
		/// The tariff needs exactly these four fields, with a decimal fare, non-null-flagged
		/// currency and fareBasis strings, and an integer year.
		/// </summary>
		private static bool ValidSerializedTicketTariff(JsonElement tariff) =>
			CompleteKnownObject(tariff, ["farePerPerson", "currency", "nominalYear", "fareBasis"],
				nameof(ValidSerializedTicketTariff)) &&
			TicketDecimal(tariff, "farePerPerson") &&
			OperationsString(tariff, "currency", false) &&
			ScheduleInteger(tariff, "nominalYear") &&
			OperationsString(tariff, "fareBasis", false);

		/// <summary>
		/// A reconciliation needs exactly a decimal reportedTotal and a note string. Callers decide
		/// separately whether the whole reconciliation may be null.
		/// </summary>
		private static bool ValidSerializedTicketReconciliation(JsonElement value) =>
			CompleteKnownObject(value, ["reportedTotal", "note"], nameof(ValidSerializedTicketReconciliation)) &&
			TicketDecimal(value, "reportedTotal") &&
			OperationsString(value, "note", false);

		/// <summary>
		/// Of the ticket fields, only collectionEvidence is checked with the string flag set to
		/// true; the two Guids, three integers, fare and validated flag are all checked strictly.
		/// </summary>
		private static bool ValidSerializedPassengerTicket(JsonElement ticket) =>
			CompleteKnownObject(ticket, ["ticketId", "groupId", "count", "boardLegIndex", "alightLegIndex",
				"totalFare", "collectionEvidence", "validated"], nameof(ValidSerializedPassengerTicket)) &&
			OperationsGuid(ticket, "ticketId") &&
			OperationsGuid(ticket, "groupId") &&
			ScheduleInteger(ticket, "count") &&
			ScheduleInteger(ticket, "boardLegIndex") &&
			ScheduleInteger(ticket, "alightLegIndex") &&
			TicketDecimal(ticket, "totalFare") &&
			OperationsString(ticket, "collectionEvidence", true) &&
			OperationsBoolean(ticket, "validated", false);

		/// <summary>
		/// Walks a list of ticket books and rejects the whole list on the first bad book or event.
		/// An empty array passes.
		/// </summary>
		private static bool ValidSerializedTicketBooks(JsonElement books)
		{
			// A non-array value, or more than AutomationMaximumExcerpt books, fails before any
			// book is looked at.
			if (books.ValueKind != JsonValueKind.Array ||
				books.GetArrayLength() > AutomationMaximumExcerpt) return false;
			foreach (var book in books.EnumerateArray())
			{
				// The chain stops at the first failing test, so each out variable is assigned
				// before it is read. Because && binds tighter than ||, a null reconciliation skips
				// its inner check and passes. groupIds must be GUID strings, and tickets and
				// groupIds share the AutomationMaximumExcerpt cap. Events use the larger tree cap.
				if (!CompleteKnownObject(book,
						["ticketBookId", "stationJobId", "acceptedReportSequence", "legIndex", "tariff",
							"groupIds", "stage", "assignedOperatorId", "assignmentGeneration", "assignmentRequired",
							"tickets", "reconciliation", "salesTotal", "difference", "events",
							"allowedActions", "reason"], nameof(ValidSerializedTicketBooks)) ||
					!OperationsGuid(book, "ticketBookId") ||
					!OperationsGuid(book, "stationJobId") ||
					!OperationsLong(book, "acceptedReportSequence") ||
					!ScheduleInteger(book, "legIndex") ||
					!OperationsString(book, "stage", false) ||
					!OperationsGuid(book, "assignedOperatorId", true) ||
					!OperationsLong(book, "assignmentGeneration") ||
					!OperationsBoolean(book, "assignmentRequired", false) ||
					!TicketDecimal(book, "salesTotal") ||
					!TicketDecimal(book, "difference", true) ||
					!OperationsString(book, "reason", true) ||
					!OperationsStringArray(book, "allowedActions", 6) ||
					!book.TryGetProperty("tariff", out var tariff) ||
					!ValidSerializedTicketTariff(tariff) ||
					!book.TryGetProperty("groupIds", out var groups) ||
					groups.ValueKind != JsonValueKind.Array ||
					groups.GetArrayLength() > AutomationMaximumExcerpt ||
					!groups.EnumerateArray().All(id => id.ValueKind == JsonValueKind.String &&
						id.TryGetGuid(out _)) ||
					!book.TryGetProperty("tickets", out var tickets) ||
					tickets.ValueKind != JsonValueKind.Array ||
					tickets.GetArrayLength() > AutomationMaximumExcerpt ||
					!tickets.EnumerateArray().All(ValidSerializedPassengerTicket) ||
					!book.TryGetProperty("reconciliation", out var reconciliation) ||
					reconciliation.ValueKind != JsonValueKind.Null &&
					!ValidSerializedTicketReconciliation(reconciliation) ||
					!book.TryGetProperty("events", out var events) ||
					events.ValueKind != JsonValueKind.Array ||
					events.GetArrayLength() > AutomationMaximumTreeExcerpt)
					return false;
				// Each event has its own exact field list. Its ticket and reconciliation may each
				// be JSON null, or else must pass the same checks used for the book's own tickets
				// and reconciliation.
				foreach (var entry in events.EnumerateArray())
				{
					if (!CompleteKnownObject(entry,
							["sequence", "sessionId", "tick", "kind", "operatorId", "assignmentGeneration",
								"ticket", "reconciliation"], nameof(ValidSerializedTicketBooks)) ||
						!OperationsLong(entry, "sequence") ||
						!OperationsGuid(entry, "sessionId") ||
						!OperationsLong(entry, "tick") ||
						!OperationsString(entry, "kind", false) ||
						!OperationsGuid(entry, "operatorId") ||
						!OperationsLong(entry, "assignmentGeneration") ||
						!entry.TryGetProperty("ticket", out var sale) ||
						sale.ValueKind != JsonValueKind.Null && !ValidSerializedPassengerTicket(sale) ||
						!entry.TryGetProperty("reconciliation", out var entryReconciliation) ||
						entryReconciliation.ValueKind != JsonValueKind.Null &&
						!ValidSerializedTicketReconciliation(entryReconciliation))
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Checks the root and then each block, work item and work event by their field lists.
		/// Blocks and protectedBlockIds are capped at 4096 entries, work items at
		/// AutomationMaximumTreeExcerpt, and each item's events at MaximumOrganizationRows.
		/// Short-circuiting ensures blocks, work and entries are assigned before they are
		/// enumerated.
		/// </summary>
		private static bool ValidSerializedTrackWork(JsonElement value) =>
			TrackWorkObject(value, ["sessionId", "revision", "savedRevision", "blocks", "work",
				"protectedBlockIds", "canRequest", "requestReason"]) &&
			IndustryArray(value, "blocks", 4096, out var blocks) &&
			IndustryArray(value, "work", AutomationMaximumTreeExcerpt, out var work) &&
			FreightGuidArray(value, "protectedBlockIds", 4096) &&
			!blocks.EnumerateArray().Any(block => !TrackWorkObject(block, ["blockId", "name"])) &&
			!work.EnumerateArray().Any(item => !TrackWorkObject(item,
				["workId", "blockIds", "description", "status", "assignedOperatorId", "assignmentGeneration",
					"allowedActions", "events"]) ||
					!FreightGuidArray(item, "blockIds", AutomationMaximumTreeExcerpt) ||
					!OperationsStringArray(item, "allowedActions", 8) ||
					!IndustryArray(item, "events", MaximumOrganizationRows, out var entries) ||
					entries.EnumerateArray().Any(entry => !TrackWorkObject(entry,
						["eventId", "sequence", "workId", "sessionId", "tick", "operatorId",
						"assignmentGeneration", "action", "role", "text"])));

		/// <summary>
		/// Picks the type test from the field name alone, so a name such as assignmentGeneration is
		/// checked as a long in every object that has it. Array fields are skipped here and left to
		/// the caller.
		/// </summary>
		private static bool TrackWorkObject(JsonElement value, string[] fields)
		{
			if (!CompleteKnownObject(value, fields, nameof(TrackWorkObject))) return false;
			foreach (var field in fields)
			{
				if (field is "revision" or "savedRevision" or "assignmentGeneration" or "sequence" or "tick")
				{
					if (!OperationsLong(value, field)) return false;
				}
				else if (field == "canRequest")
				{
					if (!OperationsBoolean(value, field, false)) return false;
				}
				else if (field is "sessionId" or "workId" or "blockId" or "eventId" or "operatorId")
				{
					if (!OperationsGuid(value, field, false)) return false;
				}
				else if (field == "assignedOperatorId")
				{
					if (!OperationsGuid(value, field, true)) return false;
				}
				else if (field is not ("blocks" or "work" or "protectedBlockIds" or "blockIds" or
					"allowedActions" or "events"))
				{
					if (!OperationsString(value, field, field is "requestReason" or "text")) return false;
				}
			}
			return true;
		}

		/// <summary>
		/// An invalid request returns a completed task at once, without fetching a token or
		/// touching the network. The matches closure captures the intent and path so the response
		/// is compared with what was asked.
		/// </summary>
		internal Task<TrainMovementResult> SendTrainMovementAsync(
			string path, TrainMovementRequest intent, CancellationToken cancellationToken)
		{
			if (!TrainMovementValidation.ValidRequest(intent, path))
				return Task.FromResult(new TrainMovementResult(false, null, null, "train_movement_request_invalid"));
			return PostTrainMovementAsync(path, JsonSerializer.SerializeToUtf8Bytes(intent, AccountProtocol.Json),
				result => TrainMovementValidation.Matches(result, intent, path), cancellationToken);
		}

		/// <summary>
		/// Posts to the fixed unlink-consist endpoint. The response is then judged as if it
		/// answered a diagnose request for the same layout and train, built from the unlink intent.
		/// </summary>
		internal Task<TrainMovementResult> SendTrainMovementUnlinkAsync(
			TrainMovementUnlinkRequest intent, CancellationToken cancellationToken)
		{
			if (!TrainMovementProtocol.ValidUnlink(intent))
				return Task.FromResult(new TrainMovementResult(
					false, null, null, "train_movement_request_invalid"));
			return PostTrainMovementAsync(
				"/api/v1/operate/train-movement/unlink-consist",
				JsonSerializer.SerializeToUtf8Bytes(intent, AccountProtocol.Json),
				result => TrainMovementValidation.Matches(result, new TrainMovementRequest(intent.LayoutId) { TrainId = intent.TrainId },
					"/api/v1/operate/train-movement/diagnose"),
				cancellationToken);
		}

		/// <summary>
		/// Shared pipeline for the movement calls. The caller supplies the already serialized body
		/// and the rule that decides whether a response matches its request.
		/// </summary>
		private async Task<TrainMovementResult> PostTrainMovementAsync(
			string path, byte[] bytes, Func<TrainMovementResult, bool> matches, CancellationToken cancellationToken)
		{
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
				cancellationToken.ThrowIfCancellationRequested();
				var bearer = attempt.Token;
				// With no token, or a token issued for a different base address, nothing is sent
				// and the account counts as unpaired.
				if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
					return new TrainMovementResult(false, null, null, "account_unpaired");
				// The 4096-byte body limit is checked only after the token fetch.
				if (bytes.Length > 4096)
					return new TrainMovementResult(false, null, null, "train_movement_request_invalid");
				using var request = new HttpRequestMessage(HttpMethod.Post, path);
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
				request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
				request.Content = new ByteArrayContent(bytes);
				request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
				// ResponseHeadersRead lets the status and content headers be checked before any of
				// the body is buffered.
				using var response = await httpClient.SendAsync(request,
					HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
				// The exact rejected bearer is invalidated, so a later call can obtain a fresh
				// token instead of reusing this one.
				if (response.StatusCode == HttpStatusCode.Unauthorized)
				{
					tokenProvider.InvalidateRejectedToken(bearer);
					return new TrainMovementResult(false, null, null, "account_unpaired");
				}
				// A declared length over 2 MiB (2,097,152 bytes) or a non-JSON media type is
				// refused. A response with no declared length gets past this check.
				if (response.Content.Headers.ContentLength is > 2L * 1024 * 1024 ||
					response.Content.Headers.ContentType?.MediaType != "application/json")
					return new TrainMovementResult(false, null, null, "account_payload_invalid");
				// Buffering is capped at the same 2 MiB, which also bounds responses that did not
				// declare a length.
				await response.Content.LoadIntoBufferAsync(2L * 1024 * 1024, cancellationToken).ConfigureAwait(false);
				var raw = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
				// Nesting deeper than 12 levels makes Parse throw a JsonException, which the catch
				// below turns into account_payload_invalid.
				using var document = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 12 });
				cancellationToken.ThrowIfCancellationRequested();
				// The shape is checked before deserializing, so unexpected fields or sizes never
				// reach TrainMovementResult.
				if (!TrainMovementShape(document.RootElement))
					return new TrainMovementResult(false, null, null, "account_payload_invalid");
				var result = JsonSerializer.Deserialize<TrainMovementResult>(document.RootElement, TrainMovementJson);
				// A non-2xx response that claims success is rejected. A non-2xx response with
				// Success false passes through, so the server's own error reaches the caller.
				// Every result must also satisfy matches.
				return result is null || (!response.IsSuccessStatusCode && result.Success) ||
					!matches(result) ? new TrainMovementResult(false, null, null, "account_payload_invalid") : result;
			}
			catch (JsonException) { return new TrainMovementResult(false, null, null, "account_payload_invalid"); }
			catch (HttpRequestException error)
			{
				// A ConfigurationLimitExceeded error is reported as a bad payload. Any other
				// transport error is reported as uncertain, since the request may already have
				// reached the server. Cancellation exceptions are not caught.
				return new TrainMovementResult(false, null, null,
					error.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded
						? "account_payload_invalid"
						: "account_outcome_uncertain");
			}
		}

		/// <summary>
		/// The root must carry success, diagnosis, health and errorMessage. The GetProperty calls
		/// depend on that required-field check having passed first.
		/// </summary>
		internal static bool TrainMovementShape(JsonElement root)
		{
			if (!CompleteKnownObject(root, ["success", "diagnosis", "health", "errorMessage"], nameof(TrainMovementShape))) return false;
			var diagnosis = root.GetProperty("diagnosis");
			if (diagnosis.ValueKind != JsonValueKind.Null && !DiagnosisShape(diagnosis)) return false;
			var health = root.GetProperty("health");
			// A null health ends the check as valid, so a reply with no health block needs only a
			// well-formed diagnosis.
			if (health.ValueKind == JsonValueKind.Null) return true;
			if (!CompleteKnownObject(health, ["layoutId", "source", "revision", "atUtc", "trains", "trainCount",
					"summary", "reason"], ["slots", "roster"], nameof(TrainMovementShape)))
				return false;
			var trains = health.GetProperty("trains");
			if (trains.ValueKind != JsonValueKind.Array || trains.GetArrayLength() > 500 ||
				!trains.EnumerateArray().All(DiagnosisShape))
				return false;
			// The additive slots/roster arrays are optional, but, when present, are
			// bounded like the primary trains array and hold exact row shapes.
			if (health.TryGetProperty("slots", out var slots) && (slots.ValueKind != JsonValueKind.Array ||
				slots.GetArrayLength() > 500 ||
				!slots.EnumerateArray().All(slot => CompleteKnownObject(slot,
					["connectionId", "connectionName", "slotNumber", "address", "kind", "text"],
					nameof(TrainMovementShape))))) return false;
			// Roster rows, like slot rows, are capped at 500 and need exactly their listed fields.
			if (health.TryGetProperty("roster", out var roster))
			{
				if (roster.ValueKind != JsonValueKind.Array || roster.GetArrayLength() > 500 ||
					!roster.EnumerateArray().All(row => CompleteKnownObject(row,
						["rollingStockId", "name", "kind", "text"], nameof(TrainMovementShape))))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Each check needs the six core fields and may carry any of the listed location, signal,
		/// rule and consist fields.
		/// </summary>
		private static bool DiagnosisShape(JsonElement diagnosis)
		{
			if (!CompleteKnownObject(diagnosis,
					["layoutId", "trainId", "trainName", "source", "revision", "atUtc", "checks",
						"firstBlocking", "summary", "reason"],
					["askedToMove", "moving", "blockName"], nameof(DiagnosisShape))) return false;
			// The number of checks must equal TrainMovementProtocol.CheckCodes.Length exactly. If
			// that holds N codes, a diagnosis with N-1 or N+1 checks fails.
			var checks = diagnosis.GetProperty("checks");
			return checks.ValueKind == JsonValueKind.Array &&
				checks.GetArrayLength() == TrainMovementProtocol.CheckCodes.Length &&
				checks.EnumerateArray().All(check =>
					CompleteKnownObject(check,
						["code", "title", "verdict", "cause", "text", "next"],
						["blockId", "blockName", "signalId", "signalName", "aspectName", "limitMph",
							"ruleNumber", "ruleName", "virtualAddress", "connectionName",
							"consistMemberAddress", "consistTopSlot", "consistTopAddress"],
						nameof(DiagnosisShape)) &&
					// A check with no step to offer carries a null next (the backend's diagnostician).
					(check.GetProperty("next").ValueKind == JsonValueKind.Null ||
					check.GetProperty("next").GetProperty("kind").ToString() is
						not "" and not null &&
					check.GetProperty("next").GetProperty("text").ToString() is
						not "" and not null));
		}

		/// <summary>
		/// Follows the same steps as PostTrainMovementAsync but inline, with smaller limits:
		/// responses up to 256 KiB (262,144 bytes) and JSON depth 8. Here the body is serialized
		/// after the token is fetched.
		/// </summary>
		internal async Task<TrainPlacementResult> SendTrainPlacementAsync(
			string path, TrainPlacementRequest intent, CancellationToken cancellationToken)
		{
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				// The request is checked inside the try, after the first cancellation check, so a
				// cancelled call throws before validation.
				if (!TrainPlacementValidation.ValidRequest(intent, path))
					return new TrainPlacementResult(false, null, "train_placement_request_invalid");
				var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
				cancellationToken.ThrowIfCancellationRequested();
				var bearer = attempt.Token;
				if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
					return new TrainPlacementResult(false, null, "account_unpaired");
				var bytes = JsonSerializer.SerializeToUtf8Bytes(intent, AccountProtocol.Json);
				if (bytes.Length > 4096)
					return new TrainPlacementResult(false, null, "train_placement_request_invalid");
				using var request = new HttpRequestMessage(HttpMethod.Post, path);
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
				request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
				request.Content = new ByteArrayContent(bytes);
				request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
				using var response = await httpClient.SendAsync(request,
					HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
				if (response.StatusCode == HttpStatusCode.Unauthorized)
				{
					tokenProvider.InvalidateRejectedToken(bearer);
					return new TrainPlacementResult(false, null, "account_unpaired");
				}
				// The declared length and the buffer use the same 256 KiB cap, so responses
				// without a declared length are still bounded.
				if (response.Content.Headers.ContentLength is > 256L * 1024 ||
					response.Content.Headers.ContentType?.MediaType != "application/json")
					return new TrainPlacementResult(false, null, "account_payload_invalid");
				await response.Content.LoadIntoBufferAsync(256L * 1024, cancellationToken).ConfigureAwait(false);
				var raw = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
				using var document = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 8 });
				cancellationToken.ThrowIfCancellationRequested();
				if (!TrainPlacementShape(document.RootElement))
					return new TrainPlacementResult(false, null, "account_payload_invalid");
				var result = JsonSerializer.Deserialize<TrainPlacementResult>(document.RootElement, TrainPlacementJson);
				// The result is compared with the placement intent alone, since placement has no
				// per-call matching rule to pass in.
				return result is null || (!response.IsSuccessStatusCode && result.Success) ||
					!TrainPlacementValidation.Matches(result, intent)
					? new TrainPlacementResult(false, null, "account_payload_invalid")
					: result;
			}
			catch (JsonException) { return new TrainPlacementResult(false, null, "account_payload_invalid"); }
			catch (HttpRequestException error)
			{
				return new TrainPlacementResult(false, null,
					error.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded
						? "account_payload_invalid"
						: "account_outcome_uncertain");
			}
		}
	}
