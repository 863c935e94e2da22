/*
 * Serves one POST that reads hardware layout feedback for a body deserialized strictly into
 * ReadHardwareLayoutFeedbackRequest. The handler authenticates and checks content type and a 64
 * KiB declared size. It then parses the body under a request use's token and rechecks the use and
 * authentication both before and after the asynchronous read in state. Refusals and unsuccessful
 * results both return HardwareLayoutFeedbackResult JSON, the latter with 503.
 */
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Host;

internal static class RuntimeHardwareLayoutFeedbackRoutes
{
    /// <summary>
    /// Copies the shared protocol options but tightens them. Numbers must be JSON numbers, names
    /// must match case exactly, unknown properties are rejected, required constructor parameters
    /// must be present, and nesting stops at depth 4. Each such failure throws JsonException and
    /// ends as a 400.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 4
    };

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost(
            "/api/v1/organization-files/hardware-runtime/layout-feedback/read",
            (HttpContext context) => RunAsync(context, state));
    }

    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authRejection)
            return authRejection;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "hardware_layout_feedback_request_invalid");
        // 64 * 1024 is 65536 bytes, and only a declared length above that is refused with 413.
        if (context.Request.ContentLength is > 64 * 1024)
            return Refuse(413, "hardware_layout_feedback_request_invalid");
        try
        {
            // The parser takes the serializer's depth of 4, so an over-deep body fails in
            // ParseAsync before deserialization. The same token is later passed to the feedback
            // read.
            RuntimeRequestUse authorized = state.Requests.RequireUse(context);
            using JsonDocument document = await JsonDocument.ParseAsync(
                context.Request.Body,
                Json.MaxDepth > 0 ? new JsonDocumentOptions { MaxDepth = Json.MaxDepth } : default,
                authorized.Token).ConfigureAwait(false);
            // The root must be an object naming the runtime scope the read is for.
            if (document.RootElement.ValueKind is not JsonValueKind.Object
                || document.RootElement.Deserialize<ReadHardwareLayoutFeedbackRequest>(Json) is not { } request)
                return Refuse(
                    StatusCodes.Status400BadRequest,
                    "hardware_layout_feedback_request_invalid");
            state.Requests.RequireCurrent(authorized);
            if (RuntimeEngineStateRoutes.Authenticate(context, state)
                is { } afterRequest)
                return afterRequest;
            HardwareLayoutFeedbackResult result =
                await state.ReadHardwareLayoutFeedbackAsync(request, authorized.Token).ConfigureAwait(false);
            // Checked again after the awaited read, so a rejection at this point replaces a result
            // that was already obtained.
            state.Requests.RequireCurrent(authorized);
            if (RuntimeEngineStateRoutes.Authenticate(context, state)
                is { } final)
                return final;
            return result.Success
                ? Results.Json(result, AccountProtocol.Json)
                : Results.Json(
                    result,
                    AccountProtocol.Json,
                    statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (JsonException)
        {
            return Refuse(
                StatusCodes.Status400BadRequest,
                "hardware_layout_feedback_request_invalid");
        }
        catch (BadHttpRequestException rejection)
        {
            return Refuse(
                rejection.StatusCode,
                "hardware_layout_feedback_request_invalid");
        }
        catch (ObjectDisposedException)
        {
            return Refuse(503, "account_stopping");
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
            return Refuse(503, "hardware_layout_feedback_unavailable");
        }
    }

    private static IResult Refuse(int status, string reason)
        => Results.Json(
            new HardwareLayoutFeedbackResult(false, null, ErrorMessage: reason),
            AccountProtocol.Json,
            statusCode: status);
}
