/*
 * Carries an access token from a grant response, together with the device binding it was checked
 * against, the server's positive expiresIn value and the local time the grant was built.
 */
namespace RenvaTor.Runtime.Core.Authentication.Cloud;

using System.Text.Json;

internal sealed class CloudAccessGrant
{
    public CloudAccessGrant(CloudStoredDeviceBinding stored, string accessToken, int expiresIn, DateTimeOffset receivedAtUtc)
    {
        Stored = stored;
        AccessToken = accessToken;
        ExpiresIn = expiresIn;
        ReceivedAtUtc = receivedAtUtc;
    }

    internal CloudStoredDeviceBinding Stored { get; }

    internal string AccessToken { get; }

    internal int ExpiresIn { get; }

    internal DateTimeOffset ReceivedAtUtc { get; }

    /// <summary>
    /// Fixed text keeps the token out of logs and string interpolation.
    /// </summary>
    public override string ToString()
    {
        return "CloudAccessGrant [redacted]";
    }
}
