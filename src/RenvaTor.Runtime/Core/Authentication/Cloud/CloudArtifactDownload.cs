/*
 * Rejects a bad destination, size or digest expectation and has CloudArtifactUrlPolicy approve the
 * URL before any request is sent. It then streams the response body straight to disk, feeding each
 * chunk to a SHA-256 hash. Failures surface either as a CloudAuthException reason code or as a
 * cancellation. The HttpClient, and any handler passed in, belong to the instance and are released
 * by Dispose.
 */
namespace RenvaTor.Runtime.Core.Authentication.Cloud;

using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

// Bounded fetch of a server-issued artifact from a short-lived single-blob
// read grant. No client header is attached, so proxy, token and cookie
// configuration is refused: the grant's own URL and expiry are the whole
// authorization. Redirects are refused rather than followed.
internal sealed class CloudArtifactDownload : IDisposable
{
    internal const long MaximumArtifactBytes = 553648128L;

    /// <summary>
    /// Read buffer of 128 KiB, allocated once per fetch and reused for every chunk.
    /// </summary>
    private const int BufferBytes = 128 * 1024;

    private readonly HttpClient client;

    internal CloudArtifactDownload(HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        // A caller-supplied handler replaces all of these settings. MaxResponseHeadersLength
        // counts kilobytes, so response headers are capped at 16 KiB.
        var effective = handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            Credentials = null,
            AutomaticDecompression = DecompressionMethods.None,
            MaxResponseHeadersLength = 16,
            ConnectTimeout = TimeSpan.FromSeconds(30),
        };
        // Passing true makes the client dispose the handler, including a caller-supplied one, when
        // this instance is disposed.
        this.client = new(effective, true) { Timeout = timeout ?? TimeSpan.FromMinutes(30) };
    }

    // Downloads the blob, checking the declared length while transferring and
    // hashing the bytes, and deletes the destination on any failure. Returns
    // the verified byte count.
    internal async Task<long> FetchAsync(
        string url,
        string destination,
        long expectedBytes,
        string expectedSha256,
        Action<long>? progress,
        CancellationToken cancellationToken)
    {
        // A relative path is refused so where the file lands never depends on the current working
        // directory.
        if (!Path.IsPathFullyQualified(destination))
        {
            throw new CloudAuthException("cloud_artifact_destination_invalid");
        }

        // A valid digest is exactly 64 hex characters, that is, the 32 bytes of a SHA-256 hash in
        // either letter case.
        if (expectedBytes <= 0
            || expectedBytes > MaximumArtifactBytes
            || expectedSha256 is null
            || expectedSha256.Length != 64
            || !expectedSha256.All(char.IsAsciiHexDigit))
        {
            throw new CloudAuthException("cloud_artifact_expectation_invalid");
        }

        var uri = CloudArtifactUrlPolicy.Require(url);
        // Declared outside the try so the failure trace can report how many bytes had arrived.
        long transferred = 0;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed instead
            // of buffered in memory.
            using var response = await this.client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // With auto-redirect off, a 3xx answer also lands here and becomes
            // cloud_artifact_unavailable; 403 and 404 are read as an expired grant.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                RuntimeTrace.Write($"cloud artifact fetch answered HTTP {(int)response.StatusCode}");
                var expired = response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound;
                throw new CloudAuthException(expired ? "cloud_artifact_expired" : "cloud_artifact_unavailable");
            }

            // A response without Content-Length skips this check; the loop and the final count
            // still enforce the size.
            if (response.Content.Headers.ContentLength is { } declared
                && declared != expectedBytes)
            {
                throw new CloudAuthException("cloud_artifact_size_mismatch");
            }

            using var digest = SHA256.Create();
            // The file is created only after the status and declared length have passed, and
            // FileMode.Create truncates any existing file.
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false))
            await using (var target = new FileStream(destination, Options()))
            {
                var buffer = new byte[BufferBytes];
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    transferred += read;
                    // Stops at the first chunk that overshoots: with 100 bytes expected, reads of
                    // 64 and 64 give 128 and throw before the second chunk is hashed or written.
                    if (transferred > expectedBytes)
                    {
                        throw new CloudAuthException("cloud_artifact_size_mismatch");
                    }

                    digest.TransformBlock(buffer, 0, read, null, 0);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                        .ConfigureAwait(false);
                    // Reports the running total after each chunk is written.
                    progress?.Invoke(transferred);
                }

                await target.FlushAsync(cancellationToken).ConfigureAwait(false);
                // FlushAsync hands buffered bytes to the OS; Flush(true) also asks it to write
                // them through to storage before the result is returned.
                target.Flush(true);
            }

            // Finalising is required before digest.Hash holds the value.
            digest.TransformFinalBlock([], 0, 0);
            // Catches short bodies, e.g. a connection that closes after 90 of 100 bytes when no
            // Content-Length was sent.
            if (transferred != expectedBytes)
            {
                throw new CloudAuthException("cloud_artifact_size_mismatch");
            }

            // The expectation was checked as hex above, so FromHexString cannot throw here.
            if (!CryptographicOperations.FixedTimeEquals(digest.Hash!, Convert.FromHexString(expectedSha256)))
            {
                throw new CloudAuthException("cloud_artifact_digest_mismatch");
            }

            return transferred;
        }
        catch (Exception failure)
                when (failure is not (CloudAuthException or OperationCanceledException))
        {
            Discard(destination);
            RuntimeTrace.Write(
                $"cloud artifact fetch failed after {transferred} bytes: {failure.GetType().Name}: "
                + RuntimeTrace.Bounded(failure.Message));
            throw new CloudAuthException("cloud_artifact_unavailable");
        }
        catch (CloudAuthException)
        {
            Discard(destination);
            throw;
        }
        catch (OperationCanceledException)
        {
            Discard(destination);
            throw;
        }
    }

    /// <summary>
    /// Opens the file for writing with no sharing; on Unix a newly created file gets owner
    /// read/write only.
    /// </summary>
    private static FileStreamOptions Options()
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
            Options = FileOptions.Asynchronous,
        };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        return options;
    }

    /// <summary>
    /// Best effort: I/O and access errors are swallowed so the exception that triggered the cleanup
    /// is the one that propagates.
    /// </summary>
    internal static void Discard(string destination)
    {
        try
        {
            if (File.Exists(destination))
            {
                File.Delete(destination);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public void Dispose()
    {
        this.client.Dispose();
    }
}
