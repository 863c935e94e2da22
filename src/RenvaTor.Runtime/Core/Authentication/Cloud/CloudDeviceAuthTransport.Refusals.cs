using System.Collections.Immutable;
using System.Net;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

/// <summary>
/// The shared status mapping and row readers the catalog pieces use.
/// </summary>
internal sealed partial class CloudDeviceAuthTransport
{
    /// <summary>Property names accepted as the array wrapper around operating-session rows.</summary>
    private static readonly string[] SessionWrappers = ["sessions", "rows", "items", "value"];

    /// <summary>Property names accepted as the array wrapper around participant rows.</summary>
    private static readonly string[] ParticipantWrappers = ["participants", "rows", "items", "value"];

    /// <summary>An editor write the cloud acknowledged without naming anything it created.</summary>
    private static readonly CloudEditorWriteReceipt Acknowledged =
        new(true, Guid.Empty, Guid.Empty, Guid.Empty, false, 0, 0, 0, string.Empty);

    /// <summary>
    /// A refused answer: credentials refused, not permitted, a bad request, rate limiting and the
    /// server being away are told apart. Any other status is uncertain for a write that may have
    /// landed (<paramref name="uncertain"/>) and unavailable for a read.
    /// </summary>
    private static CloudAuthResult<T> Refusal<T>(HttpStatusCode status, bool uncertain = false)
        where T : class => status switch
    {
        HttpStatusCode.Unauthorized => new(CloudAuthDisposition.Rejected, null, "cloud_auth_credential_rejected"),
        HttpStatusCode.Forbidden => new(CloudAuthDisposition.Rejected, null, "cloud_auth_not_permitted"),
        HttpStatusCode.BadRequest => new(CloudAuthDisposition.Rejected, null, "cloud_auth_request_rejected"),
        HttpStatusCode.TooManyRequests => new(CloudAuthDisposition.Unavailable, null, "cloud_auth_rate_limited"),
        HttpStatusCode.RequestTimeout or >= HttpStatusCode.InternalServerError when !uncertain
            => new(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
        _ => uncertain
            ? new(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain")
            : new(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
    };

    /// <summary>
    /// Reads at most <paramref name="maximumRows"/> rows of an array in order; a row the reader
    /// returns null for is withheld.
    /// </summary>
    private static ImmutableArray<T> CatalogList<T>(JsonElement rows, Func<JsonElement, T?> read, int maximumRows = int.MaxValue)
    {
        var builder = ImmutableArray.CreateBuilder<T>();
        foreach (var row in rows.EnumerateArray())
        {
            if (builder.Count >= maximumRows)
            {
                break;
            }
            if (read(row) is { } value)
            {
                builder.Add(value);
            }
        }
        return builder.ToImmutable();
    }

    /// <summary>A request body that is already UTF-8 JSON and is sent as it is.</summary>
    private sealed record RawJson(byte[] Utf8);
}
