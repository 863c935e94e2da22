/*
 * Sends authenticated requests to the account service and turns the JSON replies into typed
 * results, checking every response against a fixed expected layout. Each send method follows the
 * same order: get a bearer token from tokenProvider, confirm it was issued for
 * httpClient.BaseAddress, send with no-store caching, drop the token on a 401, cap and buffer the
 * body, then parse and validate. Token, status, size, JSON and HttpRequestException failures come
 * back as result values carrying short reason codes such as account_unpaired or
 * account_payload_invalid. Cancellation is not caught and propagates to the caller. The static
 * validators walk parsed elements or deserialized snapshots and return false at the first
 * mismatch.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services.Pairing;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountHttpTransport
{
    /// <summary>
    /// Generic authenticated JSON exchange whose result type and error form come from the
    /// delegates: shape checks the raw root element, read maps it to T, agrees compares that T with
    /// whether the HTTP status was a success, and clean transforms an accepted value before it is
    /// returned. Every rejection goes through failure with a reason code, so callers only receive T
    /// values. The body is serialized only when it is non-null, and replies are capped at 32768
    /// bytes and a JSON depth of 6.
    /// </summary>
    private async Task<T> SendNodeCapabilityAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        Func<JsonElement, bool> shape,
        Func<JsonElement, T> read,
        Func<string, T> failure,
        Func<T, bool, bool> agrees,
        Func<T, T> clean,
        CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            // Checking before the token call avoids starting a token fetch for an already
            // cancelled operation.
            cancellationToken.ThrowIfCancellationRequested();
            var attempt = await tokenProvider
                .GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            // Cancellation may arrive while the token fetch is awaited, so it is checked again
            // before any request is built.
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            // A token issued for a different base address is treated as no token, so it is never
            // sent to another host.
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
            {
                return failure("account_unpaired");
            }
            using var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", bearer);
            // no-store asks caches not to keep the authenticated reply.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            if (body is not null)
            {
                request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(
                    body,
                    AccountProtocol.Json));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(
                    "application/json");
            }
            // ResponseHeadersRead returns once headers arrive, so the length and media-type checks
            // below run before any body bytes are read.
            using var response = await httpClient
                .SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The rejected token is dropped so that the next call fetches a new one instead of
                // replaying it.
                tokenProvider.InvalidateRejectedToken(bearer);
                return failure("account_unpaired");
            }
            // When ContentLength is null, as with a chunked reply, the lifted comparison is false
            // and the size limit is enforced only by the buffered read below.
            if (response.Content.Headers.ContentLength > 32768L ||
                response.Content.Headers.ContentType?.MediaType !=
                    "application/json")
            {
                return failure("account_payload_invalid");
            }
            // Buffering with the same 32768 limit bounds bodies that declared no length; an
            // overflow surfaces as an HttpRequestException handled below.
            await response.Content
                .LoadIntoBufferAsync(32768L, cancellationToken)
                .ConfigureAwait(false);
            var bytes = await response.Content
                .ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 6 });
            // The shape check runs on the raw element before read, so read can assume the listed
            // properties are laid out as expected.
            if (!shape(document.RootElement))
            {
                return failure("account_payload_invalid");
            }
            var read_result = read(document.RootElement);
            // A null read result or one that agrees rejects for the given status becomes
            // account_payload_invalid, so for example a body claiming success on an error status
            // is not passed on.
            return read_result is not null && agrees(read_result, response.IsSuccessStatusCode)
                ? clean(read_result)
                : failure("account_payload_invalid");
        }
        catch (JsonException)
        {
            return failure("account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            // ConfigurationLimitExceeded is grouped with malformed payloads; any other transport
            // error is reported as account_outcome_uncertain, because the server may or may not
            // have acted on the request.
            return failure(exception.HttpRequestError ==
                HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// Structural check for a node capability reply: the root and each nested object must pass
    /// CompleteKnownObject with its listed property names. The &amp;&amp; chain is ordered so that
    /// ValueKind is tested before GetArrayLength and EnumerateArray, which throw on non-arrays.
    /// Probe and workload rows may not outnumber NodeCapabilityProtocol.Probes and
    /// NodeCapabilityProtocol.Workloads.
    /// </summary>
    internal static bool NodeCapabilityShape(JsonElement root)
    {
        if (!CompleteKnownObject(root, [
                "success", "errorMessage", "nodeId", "nodeName", "configTier", "state",
                "run", "startedAtUtc", "completedAtUtc", "cpuScore", "gpuScore",
                "memoryMb", "networkLatencyMs", "hasHardware", "probes", "workloads",
                "assignmentApplied", "assignmentReason", "report"], nameof(NodeCapabilityShape)))
        {
            return false;
        }
        var probes = root.GetProperty("probes");
        var workloads = root.GetProperty("workloads");
        return probes.ValueKind == JsonValueKind.Array &&
            probes.GetArrayLength() <= NodeCapabilityProtocol.Probes.Length &&
            probes.EnumerateArray().All(row => CompleteKnownObject(row, [
                "name", "outcome", "value", "unit", "reason"], nameof(NodeCapabilityShape))) &&
            workloads.ValueKind == JsonValueKind.Array &&
            workloads.GetArrayLength() <= NodeCapabilityProtocol.Workloads.Length &&
            workloads.EnumerateArray().All(row => CompleteKnownObject(row, [
                "workload", "placed", "reason"], nameof(NodeCapabilityShape))) &&
            CompleteKnownObject(root.GetProperty("report"), [
                "state", "reason", "reportedAtUtc"], nameof(NodeCapabilityShape));
    }

    /// <summary>
    /// Semantic check on the mapped snapshot. The IsDefault tests come first because enumerating a
    /// default ImmutableArray throws. A failure snapshot needs only a non-empty message and no
    /// probe or workload rows; a success snapshot must have no message and values within the ranges
    /// below.
    /// </summary>
    internal static bool ValidNodeCapability(NodeCapabilitySnapshot read)
    {
        if (read.Probes.IsDefault || read.Workloads.IsDefault || read.Report is null)
        {
            return false;
        }
        if (!read.Success)
        {
            return read.ErrorMessage is { Length: > 0 } && read.Probes.IsEmpty && read.Workloads.IsEmpty;
        }
        // Probe names must be unique (distinct count equals length), probe values must be null or
        // lie within 0 to 1,000,000 so 1500000 fails, and workload names must match
        // NodeCapabilityProtocol.Workloads exactly in count and order.
        return read.ErrorMessage is null && read.NodeId != Guid.Empty &&
            read.NodeName is { Length: >= 1 and <= 256 } &&
            read.ConfigTier is "Auto" or "Guided" or "Expert" &&
            read.State is "not_run" or "running" or "complete" && read.Run >= 0 &&
            Finite(read.CpuScore) && Finite(read.GpuScore) &&
            read.MemoryMb is null or >= 0 && Finite(read.NetworkLatencyMs) &&
            read.Probes.Select(row => row.Name).Distinct().Count() == read.Probes.Length &&
            read.Probes.All(row => NodeCapabilityProtocol.Outcome(row.Outcome) &&
                (row.Reason is null || NodeCapabilityProtocol.IsReason(row.Reason)) && row.Value is null or (>= 0 and <= 1_000_000) &&
                row.Unit is null or { Length: >= 1 and <= 32 }) &&
            read.Workloads.Select(row => row.Workload).SequenceEqual(NodeCapabilityProtocol.Workloads) &&
            read.Workloads.All(row => (row.Reason is null || NodeCapabilityProtocol.IsReason(row.Reason))) &&
            (read.AssignmentReason is null || NodeCapabilityProtocol.IsReason(read.AssignmentReason)) &&
            read.Report.State is "waiting" or "recorded" or "refused" &&
            (read.Report.Reason is null || NodeCapabilityProtocol.IsReason(read.Report.Reason));
    }

    /// <summary>
    /// Validates a serialized operations block. JSON null counts as valid. Otherwise revision and
    /// savedRevision must be Int64 numbers, reason a string or null, and jobs an array no longer
    /// than AutomationMaximumDecisions. The dispatcher, dispatcherRequests, conductorJobs,
    /// yardmasterJobs and hostlerJobs sections are optional and are checked only when present.
    /// </summary>
    private static bool ValidSerializedOperations(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (!UniqueKnownObject(value, [
                "revision", "savedRevision", "jobs", "reason", "dispatcher", "dispatcherRequests",
                "conductorJobs", "yardmasterJobs", "hostlerJobs"], nameof(ValidSerializedOperations)) ||
            !OperationsLong(value, "revision") || !OperationsLong(value, "savedRevision") ||
            !OperationsString(value, "reason", nullable: true) ||
            !value.TryGetProperty("jobs", out var rows) || rows.ValueKind != JsonValueKind.Array ||
            rows.GetArrayLength() > AutomationMaximumDecisions)
        {
            return false;
        }
        if (value.TryGetProperty("dispatcher", out var dispatcher) &&
            !ValidSerializedDispatcher(dispatcher))
        {
            return false;
        }
        if (value.TryGetProperty("dispatcherRequests", out var dispatcher_requests) &&
            !ValidSerializedDispatcherRequests(dispatcher_requests))
        {
            return false;
        }
        if (value.TryGetProperty("conductorJobs", out var conductor) &&
            !ValidSerializedConductorJobs(conductor))
        {
            return false;
        }
        if (value.TryGetProperty(
                "yardmasterJobs",
                out var yardmaster) &&
            !ValidSerializedYardmasterJobs(yardmaster))
        {
            return false;
        }
        if (value.TryGetProperty(
                "hostlerJobs",
                out var hostler) &&
            !ValidSerializedHostlerJobs(hostler))
        {
            return false;
        }

        // Each job row must pass every property check before its events are looked at, so a bad
        // row stops the whole block.
        foreach (var row in rows.EnumerateArray())
        {
            // remainingDistanceMm must be present and be either null or a number readable as a
            // double; notes may hold at most 8 strings, and events at most 512 entries.
            if (!UniqueKnownObject(row, [
                    "jobId", "scheduleId", "trainId", "scheduleName", "briefing", "stage",
                    "legIndex", "legCount", "assignedOperatorId", "assignmentGeneration",
                    "assignmentRequired",
                    "arrivalAcknowledged",
                    "remainingDelayMs", "remainingDistanceMm", "notes", "events",
                    "allowedActions", "reason",
                    "stops",
                    "duty"],
                nameof(ValidSerializedOperations)) ||
                !OperationsGuid(row, "jobId") || !OperationsGuid(row, "scheduleId") ||
                !OperationsGuid(row, "trainId") || !OperationsGuid(row, "assignedOperatorId", nullable: true) ||
                !OperationsString(row, "scheduleName") || !OperationsString(row, "briefing") ||
                !OperationsString(row, "stage") || !OperationsString(row, "reason", nullable: true) ||
                !ScheduleInteger(row, "legIndex") || !ScheduleInteger(row, "legCount") ||
                !OperationsLong(row, "assignmentGeneration") || !ScheduleInteger(row, "remainingDelayMs") ||
                !OperationsBoolean(row, "assignmentRequired") ||
                !OperationsBoolean(row, "arrivalAcknowledged") ||
                !row.TryGetProperty("remainingDistanceMm", out var distance) ||
                (distance.ValueKind != JsonValueKind.Null &&
                 (distance.ValueKind != JsonValueKind.Number || !distance.TryGetDouble(out _))) ||
                !OperationsStringArray(row, "notes", 8) ||
                !OperationsStringArray(
                    row,
                    "allowedActions",
                    MaximumAllowedActionsPerJob,
                    doNotTrim: true) ||
                !row.TryGetProperty("events", out var events) ||
                events.ValueKind != JsonValueKind.Array || events.GetArrayLength() > 512 ||
                (row.TryGetProperty("stops", out var stops) &&
                 !ValidSerializedConductorStops(stops)) ||
                (row.TryGetProperty("duty", out var duty) &&
                 !ValidSerializedEngineerDuty(row, duty)))
            {
                return false;
            }
            // Events must pass CompleteKnownObject with all eight listed properties; only
            // operatorId and text may be null.
            foreach (var entry in events.EnumerateArray())
            {
                if (!CompleteKnownObject(entry, [
                        "sequence", "sessionId", "tick", "kind", "legIndex", "operatorId",
                        "assignmentGeneration", "text"], nameof(ValidSerializedOperations)) ||
                    !OperationsLong(entry, "sequence") || !OperationsGuid(entry, "sessionId") ||
                    !OperationsLong(entry, "tick") || !OperationsString(entry, "kind") ||
                    !ScheduleInteger(entry, "legIndex") || !OperationsGuid(entry, "operatorId", nullable: true) ||
                    !OperationsLong(entry, "assignmentGeneration") || !OperationsString(entry, "text", nullable: true))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Accepts only a JSON number that fits in Int64, so 1.5 and 9223372036854775808 both fail.
    /// </summary>
    private static bool OperationsLong(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt64(out _);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so null is accepted only when nullable is true; true and
    /// false are always accepted.
    /// </summary>
    private static bool OperationsBoolean(JsonElement row, string name, bool nullable = false) =>
        row.TryGetProperty(name, out var value) && (nullable && value.ValueKind == JsonValueKind.Null ||
            value.ValueKind is JsonValueKind.True or JsonValueKind.False);

    /// <summary>
    /// Requires a timestamp string with a zero UTC offset that is not DateTimeOffset.MinValue; with
    /// nullable set, JSON null is also accepted.
    /// </summary>
    private static bool OperationsUtc(JsonElement row, string name, bool nullable = false) =>
        row.TryGetProperty(name, out var value) &&
        (nullable && value.ValueKind == JsonValueKind.Null ||
         value.ValueKind == JsonValueKind.String && value.TryGetDateTimeOffset(out var timestamp) &&
         timestamp.Offset == TimeSpan.Zero && timestamp != DateTimeOffset.MinValue);

    private static bool OperationsString(JsonElement row, string name, bool nullable = false) =>
        row.TryGetProperty(name, out var value) &&
        (nullable && value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.String);

    private static bool OperationsGuid(JsonElement row, string name, bool nullable = false) =>
        row.TryGetProperty(name, out var value) &&
        (nullable && value.ValueKind == JsonValueKind.Null ||
         value.ValueKind == JsonValueKind.String && value.TryGetGuid(out _));

    /// <summary>
    /// The count limit is checked before enumerating, and every entry must be a JSON string; null
    /// entries fail.
    /// </summary>
    private static bool OperationsStringArray(JsonElement row, string name, int maximum) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array &&
        value.GetArrayLength() <= maximum && value.EnumerateArray().All(
            entry => entry.ValueKind == JsonValueKind.String);

    /// <summary>
    /// When doNotTrim is true, each entry must also be 1 to MaximumActionLength characters and
    /// contain no whitespace anywhere, so "go" passes while "go now" and " go" fail. When it is
    /// false, only the base array check applies.
    /// </summary>
    private static bool OperationsStringArray(
        JsonElement row,
        string name,
        int maximum,
        bool doNotTrim)
    {
        if (!OperationsStringArray(row, name, maximum))
        {
            return false;
        }
        return !doNotTrim || row.GetProperty(name).EnumerateArray().All(
            value => value.GetString() is { Length: > 0 and <= MaximumActionLength } action &&
                     action.Trim() == action && !action.Any(char.IsWhiteSpace));
    }

    /// <summary>
    /// Accepts null, or 1 to 120 characters made only of lowercase ASCII letters, digits and
    /// underscores; "node_busy" passes, while "Node" and "" fail.
    /// </summary>
    private static bool OperationsReason(string? reason) =>
        reason is null || reason is { Length: > 0 and <= 120 } &&
        reason.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');

    /// <summary>
    /// Fetches the caller's organization directory, with the same token and 401 handling as the
    /// other sends but a 3145728-byte cap. Unlike the other sends, the media type is checked after
    /// buffering.
    /// </summary>
    internal async Task<UserOrganizationsResult> GetOrganizationsAsync(CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var attempt = await tokenProvider
                .GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
            {
                return DirectoryFailure("account_unpaired");
            }
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                "/api/v1/account/organizations");
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                bearer);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            using var response = await httpClient
                .SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);
            // A cancellation that arrives during the send is reported before the status is
            // inspected.
            cancellationToken.ThrowIfCancellationRequested();
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return DirectoryFailure("account_unpaired");
            }
            // Checking both bounds prevents an attacker controlled local
            // response from triggering an unbounded caller allocation.
            if (response.Content.Headers.ContentLength >
                    3145728L)
            {
                return DirectoryFailure("account_payload_invalid");
            }
            // Bodies with no declared length are bounded here instead; exceeding the cap surfaces
            // as an HttpRequestException.
            await response.Content
                .LoadIntoBufferAsync(
                    3145728L,
                    cancellationToken)
                .ConfigureAwait(false);
            var bytes = await response.Content
                .ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (response.Content.Headers.ContentType?.MediaType !=
                "application/json")
            {
                return DirectoryFailure("account_payload_invalid");
            }
            var result = ReadOrganizations(bytes);
            // A body claiming success on a non-success status is rejected. A failure body is
            // returned whatever the status, so its own reason reaches the caller.
            return !response.IsSuccessStatusCode && result.Success
                ? DirectoryFailure("account_payload_invalid")
                : result;
        }
        catch (JsonException)
        {
            return DirectoryFailure("account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            return DirectoryFailure(
                exception.HttpRequestError ==
                    HttpRequestError.ConfigurationLimitExceeded
                        ? "account_payload_invalid"
                        : "auth_organizations_unavailable");
        }
    }

    /// <summary>
    /// Parses the directory body with a maximum depth of 4. The root must have a boolean success,
    /// an account that ReadAccount accepts, and an organizations array no longer than
    /// MaximumOrganizationRows. errorMessage may be absent, a string or null.
    /// </summary>
    private static UserOrganizationsResult ReadOrganizations(byte[] bytes)
    {
        using var document = JsonDocument.Parse(
            bytes,
            new JsonDocumentOptions { MaxDepth = 4 });
        var root = document.RootElement;
        // When errorMessage is absent, the final && clause is false and the row passes; error then
        // stays a default element whose ValueKind is Undefined, so the result carries no reason.
        if (!UniqueKnownObject(root, [
                "success", "account",
                "organizations",
                "errorMessage"],
                "ReadOrganizations") ||
            !root.TryGetProperty("success", out var success) ||
            success.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
            !root.TryGetProperty("account", out var account_row) ||
            ReadAccount(account_row) is not { } account ||
            !root.TryGetProperty("organizations", out var rows) ||
            rows.ValueKind != JsonValueKind.Array ||
            rows.GetArrayLength() > MaximumOrganizationRows ||
            root.TryGetProperty("errorMessage", out var error) &&
                error.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
        {
            return DirectoryFailure("account_payload_invalid");
        }

        var ok = success.GetBoolean();
        // A success body must carry an Authenticated account, and a failure body must list no
        // organizations.
        if (ok && account.Status != UserAccountStatus.Authenticated ||
            !ok && rows.GetArrayLength() != 0)
        {
            return DirectoryFailure("account_payload_invalid");
        }
        // The builder's capacity equals the row count, and every row is either added or causes an
        // early return, so MoveToImmutable, which requires Count to equal Capacity, never throws
        // here.
        var organizations = ImmutableArray.CreateBuilder<UserOrganizationSummary>(rows.GetArrayLength());
        var identifiers = new HashSet<Guid>();
        foreach (var row in rows.EnumerateArray())
        {
            // Organization ids must be in the hyphenated 36-character "D" form, non-empty and
            // unique; HashSet.Add returns false for a repeated id, which rejects the whole reply.
            // name is required and at most 256 characters, while role, plan and type are optional.
            if (!CompleteKnownObject(row, [
                    "organizationId", "name",
                    "role", "plan",
                    "type",
                    "isHome",
                    "isPrimary"],
                    "ReadOrganizations") ||
                !row.TryGetProperty("organizationId", out var identifier) ||
                identifier.ValueKind != JsonValueKind.String ||
                !Guid.TryParseExact(
                    identifier.GetString(),
                    "D",
                    out var id) ||
                id == Guid.Empty || !identifiers.Add(id) ||
                !OrganizationText(
                    row,
                    "name",
                    256,
                    required: true,
                    out var name) ||
                !OrganizationText(
                    row,
                    "role",
                    AutomationMaximumTreeExcerpt,
                    required: false,
                    out var role) ||
                !OrganizationText(
                    row,
                    "plan",
                    AutomationMaximumTreeExcerpt,
                    required: false,
                    out var plan) ||
                !OrganizationText(
                    row,
                    "type",
                    AutomationMaximumTreeExcerpt,
                    required: false,
                    out var type) ||
                !row.TryGetProperty(
                    "isHome",
                    out var home) ||
                home.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                !row.TryGetProperty(
                    "isPrimary",
                    out var primary) ||
                primary.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return DirectoryFailure("account_payload_invalid");
            }
            // name is non-null here because OrganizationText with required: true succeeds only
            // with a non-empty string.
            organizations.Add(new UserOrganizationSummary(
                id, name!, role, plan, home.GetBoolean(), primary.GetBoolean(), type));
        }
        return new UserOrganizationsResult(
            ok,
            account,
            organizations.MoveToImmutable(),
            error.ValueKind == JsonValueKind.String ? SafeReason(error.GetString()) : null);
    }

    /// <summary>
    /// Reads an optional or required text property. A missing property always fails. JSON null
    /// succeeds only when the property is not required, leaving value null. A string must be
    /// non-empty, within maximum, not blank and free of control characters, so "Ops\n" fails even
    /// though it has visible text.
    /// </summary>
    private static bool OrganizationText(
        JsonElement row,
        string property,
        int maximum,
        bool required,
        out string? value)
    {
        value = null;
        if (!row.TryGetProperty(property, out var element))
        {
            return false;
        }
        if (element.ValueKind == JsonValueKind.Null)
        {
            return !required;
        }
        if (element.ValueKind != JsonValueKind.String ||
            (value = element.GetString())?.Length is null or 0 ||
            value.Length > maximum || string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        return !value.Any(char.IsControl);
    }

    /// <summary>
    /// Builds the failure result used throughout: a NotPaired account snapshot and an empty
    /// organization list, with the same reason code on both the snapshot and the result.
    /// </summary>
    internal static UserOrganizationsResult DirectoryFailure(string reason) =>
        new(
            false,
            new UserAccountSnapshot(UserAccountStatus.NotPaired, null, null, null, reason, false),
            ImmutableArray<UserOrganizationSummary>.Empty,
            reason);

    /// <summary>
    /// Fetches the package roster with a 16777216-byte cap. JSON errors are handled inside
    /// ReadPackageRoster, so only HttpRequestException is caught here, and cancellation propagates
    /// to the caller.
    /// </summary>
    internal async Task<PackageRosterResult> SendPackageRosterAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var attempt = await tokenProvider
                .GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
            {
                return PackageRosterFailure("account_unpaired");
            }
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                "/api/v1/operate/package/roster/list");
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                bearer);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            using var response = await httpClient
                .SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return PackageRosterFailure("account_unpaired");
            }
            if (response.Content.Headers.ContentLength >
                    16777216L ||
                response.Content.Headers.ContentType?.MediaType !=
                    "application/json")
            {
                return PackageRosterFailure("account_payload_invalid");
            }
            await response.Content
                .LoadIntoBufferAsync(
                    16777216L,
                    cancellationToken)
                .ConfigureAwait(false);
            var bytes = await response.Content
                .ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The status flag is passed through so that ReadPackageRoster can reject a roster on
            // an error status.
            return ReadPackageRoster(bytes, response.IsSuccessStatusCode);
        }
        catch (HttpRequestException exception)
        {
            return PackageRosterFailure(
                exception.HttpRequestError ==
                    HttpRequestError.ConfigurationLimitExceeded
                        ? "account_payload_invalid"
                        : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// Deserializes with PackageRosterJson, then checks errorMessage with IsBoundedReasonToken. A
    /// failure body is returned with its roster cleared, whatever ok says. A success body is
    /// accepted only when ok is true and a roster is present and passes ValidPackageRoster.
    /// </summary>
    internal static PackageRosterResult ReadPackageRoster(byte[] bytes, bool ok)
    {
        try
        {
            var value = JsonSerializer.Deserialize<PackageRosterResult>(
                bytes,
                PackageRosterJson);
            if (value is null)
            {
                return PackageRosterFailure("account_payload_invalid");
            }
            if (value.ErrorMessage is { } error && !IsBoundedReasonToken(error))
            {
                return PackageRosterFailure("account_payload_invalid");
            }
            if (!value.Success)
            {
                // Clearing Roster means callers never see roster data next to Success set to
                // false.
                return value with { Roster = null };
            }
            if (!ok || value.Roster is not { } roster || !ValidPackageRoster(roster))
            {
                return PackageRosterFailure("account_payload_invalid");
            }
            return value;
        }
        catch (JsonException)
        {
            return PackageRosterFailure("account_payload_invalid");
        }
    }
}
