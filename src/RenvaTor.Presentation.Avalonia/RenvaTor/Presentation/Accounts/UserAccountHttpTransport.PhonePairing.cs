/*
 * Sends authenticated JSON POST requests to the account service for crew paperwork export and for
 * minting and invalidating phone pairing codes, and checks the structure of serialized rosters and
 * passenger state. Each sender follows the same path: it fetches a bearer token from tokenProvider
 * that must match httpClient's base address, posts a no-store JSON body, and reacts to the
 * response. A 401 hands the rejected bearer back to the provider. Other responses must be small
 * JSON, which is buffered under a byte cap, parsed with a depth limit, shape-checked and
 * deserialized. Failures become reason strings in the result record, while cancellation escapes as
 * an exception because no catch clause handles it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using NorraTia.App.Services.Pairing;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountHttpTransport
{
    /// <summary>
    /// Accepts a roster in one of two states: no layout at all, or a bounded snapshot tied to a
    /// non-empty layout and mount. Each limit below is checked before any row is enumerated, so an
    /// oversized roster is rejected without scanning it.
    /// </summary>
    private static bool ValidPackageRoster(PackageRosterSnapshot roster)
    {
        // A roster without a layout must also carry no rolling stock, no consists and no
        // truncation marker, so stray rows cannot arrive without a layout to own them.
        if (roster.LayoutId is null)
        {
            return roster.RollingStock.IsEmpty && roster.Consists.IsEmpty
                && roster.Truncated is null;
        }

        // The property pattern binds mountId only when MountId has a value, so a missing mount and
        // Guid.Empty both fail. A null LayoutName passes; only names longer than 512 characters
        // are refused.
        if (roster.LayoutId == Guid.Empty
            || roster.MountId is not { } mountId || mountId == Guid.Empty
            || roster.RollingStock.Length > 20_000
            || roster.Consists.Length > 4_000
            || roster.LayoutName is { Length: > 512 })
        {
            return false;
        }

        // The truncation marker must agree with the rows that were actually sent. For example,
        // Kept 20000 with 20000 rolling stock rows and Available 25000 passes. Available 20000
        // fails because nothing was really cut, and Kept 19999 fails because it does not match the
        // row count.
        if (roster.Truncated is { } truncation
            && (truncation.Kept != roster.RollingStock.Length
                || truncation.Available <= truncation.Kept))
        {
            return false;
        }

        // IsDefault is tested before Members.Length because reading Length on a default
        // ImmutableArray throws. With the short-circuiting &&, a default member list fails the
        // check instead of raising an exception.
        return roster.RollingStock.All(row => row is not null && row.Name is not null
                   && row.RoadName is not null && row.RoadNumber is not null
                   && row.RollingStockType is not null && row.Scale is not null)
               && roster.Consists.All(row => row is not null && row.Name is not null
                   && row.ConsistType is not null && !row.Members.IsDefault
                   && row.Members.Length <= 256);
    }

    /// <summary>
    /// Builds the failed roster result with no payload and the given reason, in the same success,
    /// payload, reason order that PaperworkFailure uses.
    /// </summary>
    internal static PackageRosterResult PackageRosterFailure(string reason)
    {
        return new PackageRosterResult(false, null, reason);
    }

    /// <summary>
    /// Exports crew paperwork and returns either the server's result, after it is checked against
    /// the request, or a failure whose reason is one of the fixed strings used below. JSON and HTTP
    /// errors become failures, but an OperationCanceledException propagates to the caller.
    /// </summary>
    internal async Task<CrewPaperworkExportResult> SendCrewPaperworkAsync(
        CrewPaperworkExportRequest intent, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Validation runs before the token fetch, so a malformed request never asks
            // tokenProvider for a token or reaches the network.
            if (!CrewPaperworkValidation.ValidRequest(intent))
            {
                return PaperworkFailure("paperwork_request_invalid");
            }

            var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            // Cancellation is checked again after the token await, so a cancel that arrived during
            // the fetch stops the call before any request is sent.
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            // A missing token and a token issued for a different base address are both reported as
            // unpaired, so a bearer never goes to a host it was not issued for.
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
            {
                return PaperworkFailure("account_unpaired");
            }

            var body = JsonSerializer.SerializeToUtf8Bytes(intent, AccountProtocol.Json);
            // The serialized request is capped at 64 KiB. An oversized body is treated as an
            // invalid request, not as a transport error.
            if (body.Length > 65_536)
            {
                return PaperworkFailure("paperwork_request_invalid");
            }

            using var request = new HttpRequestMessage(HttpMethod.Post,
                "/api/v1/crew-paperwork/export");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // ResponseHeadersRead returns as soon as the headers arrive, so the status, length and
            // media type checks below run before any body bytes are read.
            using var response = await httpClient.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // A 401 hands the exact bearer that was sent back to the provider, and the call
            // reports unpaired rather than trying to read a body.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return PaperworkFailure("account_unpaired");
            }

            // A missing Content-Length makes the lifted comparison false, so chunked responses
            // pass this check and rely on the buffer cap below. A missing Content-Type yields a
            // null MediaType, which fails the equality and is rejected.
            if (response.Content.Headers.ContentLength > 65_536
                || response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return PaperworkFailure("account_payload_invalid");
            }

            // Buffering with a 65,536-byte limit bounds memory even when no length header was
            // sent. A larger body surfaces as an HttpRequestException, which the handler below
            // maps to account_payload_invalid.
            await response.Content.LoadIntoBufferAsync(65_536, cancellationToken)
                .ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            // Depth 4 is enough for the root object, the receipt object and their scalar values.
            // Deeper nesting throws JsonException, which is reported as an invalid payload.
            using var document = JsonDocument.Parse(responseBody,
                new JsonDocumentOptions { MaxDepth = 4 });
            cancellationToken.ThrowIfCancellationRequested();
            // The raw structure is checked before deserialization, so the serializer only sees
            // documents with the expected property set and value kinds.
            if (!CrewPaperworkShape(document.RootElement))
            {
                return PaperworkFailure("account_payload_invalid");
            }

            var result = JsonSerializer.Deserialize<CrewPaperworkExportResult>(
                document.RootElement, CrewPaperworkJson);
            // A result that claims success under a non-2xx status is refused. The result must also
            // pass CrewPaperworkValidation.Matches against the original intent before it is
            // returned to the caller.
            if (result is null || (result.Success && !response.IsSuccessStatusCode)
                               || !CrewPaperworkValidation.Matches(result, intent))
            {
                return PaperworkFailure("account_payload_invalid");
            }

            return result;
        }
        catch (JsonException)
        {
            return PaperworkFailure("account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            // Only a configuration limit being exceeded, such as the buffer cap, counts as a bad
            // payload. Any other transport failure leaves it unknown whether the server acted, so
            // it is reported as uncertain.
            return PaperworkFailure(
                exception.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// Requires a root object that passes CompleteKnownObject with the three result names. success
    /// must be a JSON boolean and errorMessage a string or null, and the receipt property must be
    /// present even when it is null.
    /// </summary>
    private static bool CrewPaperworkShape(JsonElement root)
    {
        if (!CompleteKnownObject(root, ["success", "receipt", "errorMessage"],
                nameof(CrewPaperworkShape))
            || !root.TryGetProperty("success", out var success)
            || success.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !root.TryGetProperty("receipt", out var receipt)
            || !root.TryGetProperty("errorMessage", out var error)
            || error.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
        {
            return false;
        }

        // A null receipt is accepted as is. Otherwise the receipt is checked only against its
        // thirteen property names here, and the types of its values are left to deserialization
        // and CrewPaperworkValidation.Matches.
        return receipt.ValueKind == JsonValueKind.Null
               || CompleteKnownObject(receipt,
                   [
                       "documentId", "mode", "organizationId", "mountId", "layoutId",
                       "sessionId", "engineerJobId", "outputPath", "revision",
                       "completedTick", "length", "sha256", "pageCount"
                   ],
                   nameof(CrewPaperworkShape));
    }

    /// <summary>
    /// Wraps a reason string into an unsuccessful export result with no receipt. This is the single
    /// failure constructor used by every exit of SendCrewPaperworkAsync.
    /// </summary>
    internal static CrewPaperworkExportResult PaperworkFailure(string reason)
    {
        return new CrewPaperworkExportResult(false, null, reason);
    }

    /// <summary>
    /// Checks one serialized passenger work element by walking it with the shared property helpers.
    /// The required core comes first: currentStopLegIndex, clearedStops, capacity and groups must
    /// be present. The optional sections follow and are checked only when they are present. The
    /// per-row capacity and group checks come last.
    /// </summary>
    private static bool ValidSerializedPassenger(JsonElement work)
    {
        // currentStopLegIndex must exist but may be null. clearedStops must be an array of at most
        // AutomationMaximumExcerpt items, each readable as Int32. capacity allows up to 32 rows
        // and groups up to AutomationMaximumExcerpt rows.
        if (!UniqueKnownObject(work,
                [
                    "capacity", "groups", "clearedStops", "onboard", "seats",
                    "currentStopLegIndex", "stations", "ticketBooks",
                    "securedForSwitchingLegIndex", "parkedCuts", "coachLocations", "baggage"
                ],
                nameof(ValidSerializedPassenger))
            || !ScheduleInteger(work, "onboard")
            || !ScheduleInteger(work, "seats")
            || !work.TryGetProperty("currentStopLegIndex", out var currentStop)
            || (currentStop.ValueKind != JsonValueKind.Null
                && !ScheduleInteger(work, "currentStopLegIndex"))
            || !work.TryGetProperty("clearedStops", out var clearedStops)
            || clearedStops.ValueKind != JsonValueKind.Array
            || clearedStops.GetArrayLength() > AutomationMaximumExcerpt
            || !clearedStops.EnumerateArray().All(row => row.TryGetInt32(out _))
            || !work.TryGetProperty("capacity", out var capacity)
            || capacity.ValueKind != JsonValueKind.Array
            || capacity.GetArrayLength() > 32
            || !work.TryGetProperty("groups", out var groups)
            || groups.ValueKind != JsonValueKind.Array
            || groups.GetArrayLength() > AutomationMaximumExcerpt)
        {
            return false;
        }

        // securedForSwitchingLegIndex may be absent or null. Only a present, non-null value must
        // pass ScheduleInteger.
        if (work.TryGetProperty("securedForSwitchingLegIndex", out var securedLeg)
            && securedLeg.ValueKind != JsonValueKind.Null
            && !ScheduleInteger(work, "securedForSwitchingLegIndex"))
        {
            return false;
        }

        // parkedCuts and coachLocations are validated only when present. An explicit null reaches
        // their validators, which reject anything that is not an array.
        if ((work.TryGetProperty("parkedCuts", out var parkedCuts)
             && !ValidSerializedParkedPassengerCuts(parkedCuts))
            || (work.TryGetProperty("coachLocations", out var coachLocations)
                && !ValidSerializedPassengerLocations(coachLocations)))
        {
            return false;
        }

        // baggage alone among these optional sections treats an explicit null the same as absence
        // before calling its validator.
        if (work.TryGetProperty("baggage", out var baggage)
            && baggage.ValueKind != JsonValueKind.Null
            && !ValidSerializedBaggage(baggage))
        {
            return false;
        }

        // stations and ticketBooks, when present, are delegated as a whole to their own
        // validators.
        if (work.TryGetProperty("stations", out var stations)
            && !ValidSerializedStationPassengers(stations))
        {
            return false;
        }

        if (work.TryGetProperty("ticketBooks", out var ticketBooks)
            && !ValidSerializedTicketBooks(ticketBooks))
        {
            return false;
        }

        // Each capacity row pairs a rolling stock id with a seat count. Each group entry needs a
        // status and a nested group object with five fields. allocations may be absent, and
        // acceptedCount may be absent or null.
        return capacity.EnumerateArray().All(row =>
                   CompleteKnownObject(row, ["rollingStockId", "seats"],
                       nameof(ValidSerializedPassenger))
                   && OperationsGuid(row, "rollingStockId", false)
                   && ScheduleInteger(row, "seats"))
               && groups.EnumerateArray().All(progress =>
                   UniqueKnownObject(progress, ["group", "status", "acceptedCount", "allocations"],
                       nameof(ValidSerializedPassenger))
                   && (!progress.TryGetProperty("allocations", out var allocations)
                       || ValidSerializedPassengerAllocations(allocations))
                   && (!progress.TryGetProperty("acceptedCount", out var acceptedCount)
                       || acceptedCount.ValueKind == JsonValueKind.Null
                       || ScheduleInteger(progress, "acceptedCount"))
                   && OperationsString(progress, "status", false)
                   && progress.TryGetProperty("group", out var group)
                   && CompleteKnownObject(group,
                       ["groupId", "name", "count", "boardLegIndex", "alightLegIndex"],
                       nameof(ValidSerializedPassenger))
                   && OperationsGuid(group, "groupId", false)
                   && OperationsString(group, "name", false)
                   && ScheduleInteger(group, "count")
                   && ScheduleInteger(group, "boardLegIndex")
                   && ScheduleInteger(group, "alightLegIndex"));
    }

    /// <summary>
    /// Accepts up to 32 allocation rows, each a rolling stock id with a count, matching the cap on
    /// capacity rows.
    /// </summary>
    private static bool ValidSerializedPassengerAllocations(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.Array && value.GetArrayLength() <= 32
               && value.EnumerateArray().All(row =>
                   CompleteKnownObject(row, ["rollingStockId", "count"],
                       nameof(ValidSerializedPassengerAllocations))
                   && OperationsGuid(row, "rollingStockId", false)
                   && ScheduleInteger(row, "count"));
    }

    /// <summary>
    /// Accepts up to 65,536 track spans, each an edge id with fromMm and toMm numbers. The order of
    /// the two ends is not compared here.
    /// </summary>
    private static bool ValidSerializedPassengerSpans(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.Array && value.GetArrayLength() <= 65_536
               && value.EnumerateArray().All(row =>
                   CompleteKnownObject(row, ["edgeId", "fromMm", "toMm"],
                       nameof(ValidSerializedPassengerSpans))
                   && OperationsGuid(row, "edgeId", false)
                   && FormationNumber(row, "fromMm", false)
                   && FormationNumber(row, "toMm", false));
    }

    /// <summary>
    /// Accepts up to 96 parked cuts. Each cut lists at most 512 car ids and carries a setout
    /// sequence read through OperationsLong, a pickup flag, and a required footprint of track
    /// spans.
    /// </summary>
    private static bool ValidSerializedParkedPassengerCuts(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.Array && value.GetArrayLength() <= 96
               && value.EnumerateArray().All(row =>
                   CompleteKnownObject(row,
                       [
                           "cutId", "legIndex", "carIds", "setoutMoveSequence",
                           "securedForPickup", "footprint"
                       ],
                       nameof(ValidSerializedParkedPassengerCuts))
                   && OperationsGuid(row, "cutId", false)
                   && ScheduleInteger(row, "legIndex")
                   && FreightGuidArray(row, "carIds", 512)
                   && OperationsLong(row, "setoutMoveSequence")
                   && OperationsBoolean(row, "securedForPickup", false)
                   && row.TryGetProperty("footprint", out var footprint)
                   && ValidSerializedPassengerSpans(footprint));
    }

    /// <summary>
    /// Accepts up to 32 coach locations. Each must pass the formation equipment check and have a
    /// footprint. serviceLegIndex and onboard must be present but may be null.
    /// </summary>
    private static bool ValidSerializedPassengerLocations(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.Array && value.GetArrayLength() <= 32
               && value.EnumerateArray().All(row =>
                   CompleteKnownObject(row,
                       [
                           "equipment", "trainId", "cutId", "serviceLegIndex", "footprint",
                           "onboard", "reservedConductorJobId", "securedForPickup"
                       ],
                       nameof(ValidSerializedPassengerLocations))
                   && row.TryGetProperty("equipment", out var equipment)
                   && ValidSerializedFormationEquipment(equipment)
                   && OperationsGuid(row, "trainId", true)
                   && OperationsGuid(row, "cutId", true)
                   && row.TryGetProperty("serviceLegIndex", out var serviceLeg)
                   && (serviceLeg.ValueKind == JsonValueKind.Null
                       || ScheduleInteger(row, "serviceLegIndex"))
                   && row.TryGetProperty("footprint", out var footprint)
                   && ValidSerializedPassengerSpans(footprint)
                   && row.TryGetProperty("onboard", out var onboard)
                   && (onboard.ValueKind == JsonValueKind.Null
                       || ScheduleInteger(row, "onboard"))
                   && OperationsGuid(row, "reservedConductorJobId", true)
                   && OperationsBoolean(row, "securedForPickup", false));
    }

    /// <summary>
    /// Checks a reservation object: three job and train ids, at most 96 rolling stock ids, and a
    /// pickup flag.
    /// </summary>
    private static bool ValidSerializedPassengerReservation(JsonElement value)
    {
        return CompleteKnownObject(value,
                   [
                       "engineerJobId", "conductorJobId", "trainId", "rollingStockIds",
                       "securedForPickup"
                   ],
                   nameof(ValidSerializedPassengerReservation))
               && OperationsGuid(value, "engineerJobId", false)
               && OperationsGuid(value, "conductorJobId", false)
               && OperationsGuid(value, "trainId", false)
               && FreightGuidArray(value, "rollingStockIds", 96)
               && OperationsBoolean(value, "securedForPickup", false);
    }

    /// <summary>
    /// Asks the server to mint a phone pairing code. The result carries the minted response only
    /// when the status is 2xx, the body matches MintShape and both code and host are non-blank;
    /// every other path returns a reason string.
    /// </summary>
    internal async Task<PhonePairingMintOutcome> SendPhonePairingMintAsync(
        NativePhonePairingMintRequest intent, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            // Uses the same token rule as paperwork export: no token, or a token for another base
            // address, reports unpaired without sending anything.
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
            {
                return new PhonePairingMintOutcome(false, null, "account_unpaired");
            }

            using var response = await SendPhonePairingAsync("/api/v1/pairing/mint", intent,
                bearer, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return new PhonePairingMintOutcome(false, null, "account_unpaired");
            }

            // Pairing responses are capped at 4 KiB, a much tighter limit than the 64 KiB used for
            // paperwork, both in this header check and in the buffer limit below.
            if (response.Content.Headers.ContentLength > 4_096
                || response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return new PhonePairingMintOutcome(false, null, "account_payload_invalid");
            }

            await response.Content.LoadIntoBufferAsync(4_096, cancellationToken)
                .ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            using var document = JsonDocument.Parse(responseBody,
                new JsonDocumentOptions { MaxDepth = 5 });
            // The body of a non-2xx response is parsed before the status is checked, so a server
            // refusal can pass its reason through. If the body is not valid JSON, parsing throws
            // and the call reports an invalid payload instead.
            if (!response.IsSuccessStatusCode)
            {
                return new PhonePairingMintOutcome(false, null,
                    RefusalReason(document.RootElement));
            }

            // The shape check applies only to successful responses, since refusal bodies are read
            // solely through RefusalReason.
            if (!MintShape(document.RootElement))
            {
                return new PhonePairingMintOutcome(false, null, "account_payload_invalid");
            }

            var mint = JsonSerializer.Deserialize<NativePhonePairingMintResponse>(
                document.RootElement, PhonePairingJson);
            // A response that deserializes but has a blank code or host is still rejected, because
            // such a mint has no usable code or host.
            return mint is null || string.IsNullOrWhiteSpace(mint.Code)
                                || string.IsNullOrWhiteSpace(mint.Host)
                ? new PhonePairingMintOutcome(false, null, "account_payload_invalid")
                : new PhonePairingMintOutcome(true, mint, null);
        }
        catch (JsonException)
        {
            return new PhonePairingMintOutcome(false, null, "account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            return new PhonePairingMintOutcome(false, null,
                exception.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// Revokes a previously minted pairing code. Success requires a 2xx status and an Invalidated
    /// flag of true in the body.
    /// </summary>
    internal async Task<PhonePairingInvalidateOutcome> SendPhonePairingInvalidateAsync(
        string code, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A blank code is refused before any token is fetched, using the request_invalid
            // reason rather than a payload reason.
            if (string.IsNullOrWhiteSpace(code))
            {
                return new PhonePairingInvalidateOutcome(false, "phone_pairing_request_invalid");
            }

            var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
            {
                return new PhonePairingInvalidateOutcome(false, "account_unpaired");
            }

            // The code is wrapped in an invalidate request record and sent through the same helper
            // as mint, so both calls share the same headers and serialization.
            using var response = await SendPhonePairingAsync("/api/v1/pairing/invalidate",
                new NativePhonePairingInvalidateRequest(code), bearer, cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return new PhonePairingInvalidateOutcome(false, "account_unpaired");
            }

            if (response.Content.Headers.ContentLength > 4_096
                || response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return new PhonePairingInvalidateOutcome(false, "account_payload_invalid");
            }

            await response.Content.LoadIntoBufferAsync(4_096, cancellationToken)
                .ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            using var document = JsonDocument.Parse(responseBody,
                new JsonDocumentOptions { MaxDepth = 5 });
            // As with mint, a refusal body must still be valid JSON. Its reason is used when
            // present, and the fallback reason is used otherwise.
            if (!response.IsSuccessStatusCode)
            {
                return new PhonePairingInvalidateOutcome(false,
                    RefusalReason(document.RootElement));
            }

            var result = JsonSerializer.Deserialize<NativePhonePairingInvalidateResponse>(
                document.RootElement, PhonePairingJson);
            // A 2xx body with Invalidated false reports the server's Reason when one is given. A
            // null deserialization result falls back to account_payload_invalid.
            return result is not null && result.Invalidated
                ? new PhonePairingInvalidateOutcome(true, null)
                : new PhonePairingInvalidateOutcome(false,
                    result?.Reason ?? "account_payload_invalid");
        }
        catch (JsonException)
        {
            return new PhonePairingInvalidateOutcome(false, "account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            return new PhonePairingInvalidateOutcome(false,
                exception.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// Builds and sends a pairing POST and hands the undisposed response to the caller, who must
    /// dispose it, as both callers do with using.
    /// </summary>
    private async Task<HttpResponseMessage> SendPhonePairingAsync(string path, object intent,
        string bearer, CancellationToken cancellationToken)
    {
        // Passing intent.GetType() makes PhonePairingJson serialize the concrete request type
        // instead of the declared object parameter.
        var body = JsonSerializer.SerializeToUtf8Bytes(intent, intent.GetType(), PhonePairingJson);
        using var request = new HttpRequestMessage(HttpMethod.Post, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        // The no-store directive mirrors the paperwork request, since both carry a bearer token
        // and account data.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // Headers-only completion lets the callers check the status and content headers before the
        // body is buffered under their own size caps.
        return await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the server's non-empty reason string from an object root. For example,
    /// {"reason":"expired"} yields "expired", while an empty reason, a non-string reason or a
    /// non-object root all yield account_payload_invalid.
    /// </summary>
    private static string RefusalReason(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("reason", out var reason)
            && reason.ValueKind == JsonValueKind.String
            && reason.GetString() is { Length: > 0 } text)
        {
            return text;
        }

        return "account_payload_invalid";
    }

    /// <summary>
    /// Checks a mint response against its fifteen snake_case property names using the same
    /// CompleteKnownObject helper as the paperwork response. The types of the values are left to
    /// deserialization and to the blank checks on code and host.
    /// </summary>
    private static bool MintShape(JsonElement root)
    {
        return CompleteKnownObject(root,
            [
                "code", "host", "port", "ttl_seconds", "expires_at", "role", "consist",
                "device_id", "session_id", "lease_generation", "train_id", "protocol",
                "tls_port", "cert", "cert_sha256"
            ],
            nameof(MintShape));
    }
}
