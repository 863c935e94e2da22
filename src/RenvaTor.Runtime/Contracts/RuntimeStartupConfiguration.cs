/*
 * Turns an optional cloud origin string into a normalized HTTPS root URI and keeps an optional
 * phone-throttle offer unchanged. The constructor checks the raw text first, then the path shape,
 * then the parsed URI, and finally rebuilds the URI from its host and port. Every rejection throws
 * ArgumentException with the code runtime_cloud_origin_invalid, and a null origin leaves
 * CloudOrigin null.
 */
namespace RenvaTor.Runtime.Contracts;

/// <summary>Explicit, in-memory runtime process configuration.</summary>
public sealed class RuntimeStartupConfiguration
{
    public const int MaximumCloudOriginCharacters = 2048;

    public static RuntimeStartupConfiguration Unconfigured { get; } =
        new(cloudOrigin: null, phoneThrottles: null);

    public Uri? CloudOrigin { get; }
    public PhoneThrottleOffer? PhoneThrottles { get; }

    public RuntimeStartupConfiguration(
        string? cloudOrigin = null,
        PhoneThrottleOffer? phoneThrottles = null)
    {
        // This is assigned before the null-origin return, so the throttle offer is kept even when
        // no origin is given.
        PhoneThrottles = phoneThrottles;
        if (cloudOrigin is null)
            return;

        if (cloudOrigin.Length > MaximumCloudOriginCharacters ||
            cloudOrigin.Length == 0 ||
            cloudOrigin.Any(value => char.IsWhiteSpace(value) || char.IsControl(value)) ||
            cloudOrigin.Contains('\\', StringComparison.Ordinal) ||
            cloudOrigin.Contains('?', StringComparison.Ordinal) ||
            cloudOrigin.Contains('#', StringComparison.Ordinal) ||
            !cloudOrigin.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            throw InvalidOrigin();
        }

        const string prefix = "https://";
        var slash = cloudOrigin.IndexOf('/', prefix.Length);
        if (slash >= 0 && slash != cloudOrigin.Length - 1)
            throw InvalidOrigin();

        if (!Uri.TryCreate(cloudOrigin, UriKind.Absolute, out var parsed) ||
            parsed.Scheme != Uri.UriSchemeHttps ||
            parsed.UserInfo.Length > 0 ||
            parsed.Query.Length > 0 ||
            parsed.Fragment.Length > 0 ||
            parsed.AbsolutePath != "/" ||
            parsed.Port < 1 ||
            parsed.HostNameType is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6))
        {
            throw InvalidOrigin();
        }

        try
        {
            var authority = new UriBuilder(
                Uri.UriSchemeHttps,
                parsed.IdnHost,
                parsed.IsDefaultPort ? -1 : parsed.Port,
                "/").Uri;
            // The length is checked again because the IDN form of the host can be longer than the
            // text that was passed in.
            if (authority.AbsoluteUri.Length > MaximumCloudOriginCharacters)
                throw InvalidOrigin();
            CloudOrigin = authority;
        }
        catch (UriFormatException)
        {
            throw InvalidOrigin();
        }
    }

    private static ArgumentException InvalidOrigin()
        => new("runtime_cloud_origin_invalid", "cloudOrigin");
}
