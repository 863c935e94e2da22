using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RenvaTor.Runtime.Core;
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// Serves the staged phone web bundle from the native listener at the
/// application root, in the same process as <c>/api/v1</c>. The staged
/// bundle is verified as a unit BEFORE any route exists; an absent,
/// incomplete, or unsafe bundle leaves the API process running with no
/// web root.
/// </summary>
internal static class RuntimePhoneWebRoutes
{
    /// <summary>
    /// An unset or whitespace variable falls back to phone-web beside the binaries; a set value is
    /// made absolute against the current directory.
    /// </summary>
    internal static string ResolveRoot()
    {
        var configured = System.Environment.GetEnvironmentVariable("RENVATOR_PHONE_WEB_ROOT");
        return string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(AppContext.BaseDirectory, "phone-web")
            : Path.GetFullPath(configured);
    }

    /// <summary>
    /// Enumerates the staged root and verifies the bundle contract without
    /// mapping a route. This is the single admission decision:
    /// <see cref="Map"/> serves a route only when this returns an accepted,
    /// servable plan, and every refusal leaves the API process running
    /// with no web root.
    /// </summary>
    internal static NativePhoneWebBundle.Plan Read(string root)
    {
        // A missing root is a refusal with an empty asset list, not an exception, so the API keeps
        // starting.
        if (!Directory.Exists(root))
        {
            return new NativePhoneWebBundle.Plan([], "phone_web_bundle_not_staged");
        }

        try
        {
            var files = new List<(string RelativePath, long Length)>();
            foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                // Holds full paths even though the tuple names them relative; PlanRoutes receives
                // root to relate them.
                files.Add((path, new FileInfo(path).Length));
            }

            string? indexMarkup = null;
            var index = Path.Combine(root, "index.html");
            if (File.Exists(index))
            {
                try
                {
                    // Only IOException is swallowed here; UnauthorizedAccessException reaches the
                    // outer catch and refuses the whole bundle.
                    indexMarkup = File.ReadAllText(index);
                }
                catch (IOException)
                {
                    // The subresource scan treats an unreadable index as
                    // containing no references, never as absent proof.
                }
            }

            var plan = NativePhoneWebBundle.PlanRoutes(root, files, indexMarkup);
            if (!plan.IsServable)
            {
                return plan;
            }

            // When the sums file is absent, Verify receives null and decides the outcome itself.
            var sums = Path.Combine(root, "PHONE-WEB-SHA256SUMS.txt");
            var checksums = File.Exists(sums) ? NativePhoneWebBundle.ReadChecksums(File.ReadLines(sums)) : null;
            var refusal = NativePhoneWebBundle.Verify(plan, root, checksums, HashOf);
            // Any verification refusal discards every asset; nothing is partially served.
            return refusal is not null
                ? new NativePhoneWebBundle.Plan([], refusal)
                : plan;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new NativePhoneWebBundle.Plan([], "phone_web_bundle_unreadable");
        }
    }

    private static string? HashOf(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // Uppercase hex digest. Null on read failure lets Verify report a mismatch instead of
            // throwing.
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps exactly the planned identity routes. Every planned asset was
    /// verified byte-exact against the committed checksum file at
    /// admission (<see cref="Read"/>); no file beyond the closed bundle
    /// inventory is ever mapped.
    /// </summary>
    internal static NativePhoneWebBundle.Plan Map(WebApplication app)
    {
        var plan = Read(ResolveRoot());
        if (!plan.IsServable)
        {
            return plan;
        }

        foreach (var asset in plan.Assets)
        {
            // Copied into a loop-local so each route lambda captures its own asset.
            var served = asset;
            app.MapGet(served.RoutePath, context => ServeAsync(context, served));
            if (served.IsIndex)
            {
                // The index asset is also mapped at the root, so it answers on two routes.
                app.MapGet("/", context => ServeAsync(context, served));
            }
        }

        return plan;
    }

    private static async Task ServeAsync(HttpContext context, NativePhoneWebBundle.Asset asset)
    {
        // The index is never cached so a restaged bundle takes effect; other assets get one week
        // (604800 s) as immutable.
        context.Response.Headers.CacheControl = asset.IsIndex
            ? "no-store"
            : "public, max-age=604800, immutable";
        context.Response.Headers.Vary = "Accept-Encoding";
        var encoding = NativePhoneWebBundle.SelectEncoding(
            context.Request.Headers.AcceptEncoding.ToString(),
            asset.BrotliPath is not null,
            asset.GzipPath is not null);
        // 406 when the Accept-Encoding header rules out every variant that exists, including
        // identity.
        if (encoding == NativePhoneWebBundle.ContentEncoding.NotAcceptable)
        {
            context.Response.StatusCode = StatusCodes.Status406NotAcceptable;
            return;
        }

        var source = encoding switch
        {
            NativePhoneWebBundle.ContentEncoding.Brotli => asset.BrotliPath!,
            NativePhoneWebBundle.ContentEncoding.Gzip => asset.GzipPath!,
            _ => asset.IdentityPath,
        };
        var token = NativePhoneWebBundle.EncodingToken(encoding);
        if (token is not null)
        {
            context.Response.Headers.ContentEncoding = token;
        }

        context.Response.ContentType = asset.ContentType;
        try
        {
            await context.Response.SendFileAsync(source, context.RequestAborted).ConfigureAwait(false);
        }
        catch (FileNotFoundException)
        {
            // Once bytes are sent the status can no longer change, so a mid-stream failure just
            // ends the response.
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
            }
        }
        catch (IOException)
        {
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            }
        }
    }
}
